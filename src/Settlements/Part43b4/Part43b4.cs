/*
 * Harmony patches and helpers for settlers, captives and deaths in settlements.
 * RevealHostilityPatch44 turns an IsEnemy result between a player and a non-player to true when
 * the player's reveal marks make them hostile. CaptiveAIPatch stops the AI of captive settlers and
 * traders and adds them to Settlers43b4.Captives. CaptiveEnemyPatch reads that set to cancel
 * hostility between a captive and non-players, and SweepCaptives prunes it. Settlers43b4 also
 * tests characters and ZDOs for settlers, hearts and the captive flag, and gathers heart witnesses
 * for reveal reports. Captured settlers get a tag in their hover text, and the owner of a dying
 * settler or villager reports the death to the server.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Village54;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Settlements.Net;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Settlements.Part43b4
{
    // P-VAMP-43b-4b: a vampire player's own reveal marks make what they reveal
    // hostile between the vampire and the revealed character.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    static class RevealHostilityPatch44
    {
        /// <summary>
        /// Only turns false into true; an existing true, a pair of two players or a pair of two
        /// non-players stays as it is. Any exception leaves the result unchanged.
        /// </summary>
        static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result || a == null || b == null || !SettlementsModule43.Active) return;
            try
            {
                var aP = a as Player;
                var bP = b as Player;
                if (bP != null && aP == null)
                {
                    // From the vampire's side: the vampire hates what their own reveal marks.
                    if (VillageClient.HasAnyReveal(bP) && Reveals44.Hostile(a, bP)) __result = true;
                }
                else if (aP != null && bP == null)
                {
                    // From a revealed settler's side.
                    if (VillageClient.HasAnyReveal(aP) && Reveals44.Hostile(b, aP)) __result = true;
                }
            }
            catch (Exception) { }
        }
    }

    // P-VAMP-43b-4b: the settler view over the live Characters and their ZDOs.
    static class Settlers43b4
    {
        /// <summary>
        /// Stable hashes of the settler prefab names, compared against ZDO prefab hashes without
        /// reading names.
        /// </summary>
        static readonly HashSet<int> PersonHashes = new HashSet<int>();
        static readonly int HeartHash = "VS_VillageHeart".GetStableHashCode();
        static readonly int StateHash = "vs_state".GetStableHashCode();
        static readonly int CaptiveHash = "vg_s43_captive".GetStableHashCode();

        /// <summary>
        /// Filled once from Places43b.SettlerPrefabs when the class is first used.
        /// </summary>
        static Settlers43b4()
        {
            foreach (var prefab in Places43b.SettlerPrefabs) PersonHashes.Add(prefab.GetStableHashCode());
        }

        internal static bool IsPersonHash(int prefabHash) => PersonHashes.Contains(prefabHash);

        // A live settler: a non-player person prefab that is not dead. Without
        // a valid view it counts as alive.
        internal static bool IsLiveSettler(Character c)
        {
            if (c == null || c is Player || !SettlementsModule43.Active) return false;
            try
            {
                if (!SettlerRules43b.IsPersonPrefab(Utils.GetPrefabName(c.gameObject))) return false;
                var nv = c.m_nview;
                if (nv == null || !nv.IsValid()) return true;
                return !c.IsDead();
            }
            catch { return false; }
        }

        // The settler test over a ZDO: the prefab tells the kinds apart.
        internal static bool IsPersonZdo(ZDO z) => z != null && SettlementsModule43.Active
                                                  && PersonHashes.Contains(z.GetPrefab());

        /// <summary>
        /// A ZDO is captive when its vg_s43_captive string is not empty.
        /// </summary>
        internal static bool IsCaptiveZdo(ZDO z) => z != null
                                                   && z.GetString(CaptiveHash, "").Length > 0;

        // The village heart test over a ZDO.
        internal static bool IsHeartZdo(ZDO z) => z != null && SettlementsModule43.Active
                                                 && z.GetPrefab() == HeartHash;

        /// <summary>
        /// Gives -1 for a missing ZDO and 0 for one without vs_state, so callers can tell the two
        /// apart.
        /// </summary>
        internal static int StateOf(ZDO z) => z?.GetInt(StateHash, 0) ?? -1;

        /// <summary>
        /// Builds report facts from the heart's position and the vampire's 2D distance to it, then
        /// adds one Witness entry per listed id, in list order.
        /// </summary>
        internal static ZaltaVel.Logic.VillageRules.RevealReportFacts HeartReportFacts(
            ZaltaVel.Logic.VillageRules.RevealReportFacts reported, ZDO heart,
            Vector3 vampire, List<ZDOID> witnesses, long vampirePlayer = 0)
        {
            var pos = heart.GetPosition();
            var facts = SettlerRules43b.HeartReport(
                reported.SenderIsVampire, reported.Reason, reported.ReportedKey, true,
                pos.x, pos.z, ZaltaVel.Logic.VillageRules.Distance2D(vampire.x, vampire.z, pos.x, pos.z),
                reported.ExtraMeters);
            foreach (var id in witnesses)
            {
                // An id that is None, or whose ZDO is not found, still adds an entry, with the
                // first flag false.
                var wz = id.IsNone() || ZDOMan.instance == null
                    ? (ZDO)null
                    : ZDOMan.instance.GetZDO(id);
                // Without a ZDO the witness position is the origin, so its distance is measured
                // from there.
                var wp = wz != null ? wz.GetPosition() : Vector3.zero;
                facts.Witnesses.Add(ZaltaVel.Logic.Settlements43.Thralls43c1.Witness(
                    wz != null,
                    wz != null && wz.GetLong(ZDOVars.s_playerID, 0L) != 0L,
                    IsPersonZdo(wz), StateOf(wz), IsCaptiveZdo(wz),
                    ZaltaVel.Logic.VillageRules.Distance2D(wp.x, wp.z, pos.x, pos.z),
                    wz != null ? wz.GetInt("vg_s43_owner_kind", 0) : 0,
                    wz != null ? wz.GetLong("vs_recruiter", 0L) : 0L, vampirePlayer));
            }
            return facts;
        }

        /// <summary>
        /// Gives an empty name for every heart.
        /// </summary>
        internal static string HeartName(ZDO heart) => "";

        /// <summary>
        /// For each valid heart whose 2D distance from the player passes InRevealBand with a
        /// 48-metre radius, collects live, non-captive settlers that pass WitnessState, stand
        /// inside that radius and can see the player. Each heart with at least one witness adds one
        /// report to into. An error on one heart is logged at debug level and only skips that
        /// heart.
        /// </summary>
        internal static void AddHeartWitnesses(
            Player p, float extraMeters, List<VillageClient.WitnessReport> into)
        {
            if (p == null || into == null || !SettlementsModule43.Active
                || VillageHeart.Instances.Count == 0) return;
            var pos = p.transform.position;
            // One character list per call, walked once per heart.
            List<Character> chars = null;
            foreach (var heart in VillageHeart.Instances)
            {
                try
                {
                    if (heart == null) continue;
                    var nv = heart.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    var hp = heart.transform.position;
                    if (!VillageRules.InRevealBand(VillageRules.Distance2D(pos.x, pos.z, hp.x, hp.z), 48f, extraMeters)) continue;
                    var info = new VvInterop.VillageInfo
                    {
                        Stone = nv.GetZDO().m_uid,
                        Key = SettlerRules43b.HeartKey(hp.x, hp.z),
                        Center = hp,
                        Radius = 48f,
                        Name = ""
                    };
                    VillageClient.WitnessReport report = null;
                    // The character list is fetched only once a heart is in band, and is then
                    // reused for the other hearts.
                    chars = chars ?? Character.GetAllCharacters();
                    foreach (var c in chars)
                    {
                        if (c == null || c == p || !IsLiveSettler(c)) continue;
                        var cz = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                        if (cz == null || IsCaptiveZdo(cz)
                            || !Thralls43c1.WitnessState(StateOf(cz), cz.GetInt("vg_s43_owner_kind", 0), cz.GetLong("vs_recruiter", 0L), p.GetPlayerID(), out _)) continue;
                        var cp = c.transform.position;
                        if (!VillageRules.WitnessInside(VillageRules.Distance2D(cp.x, cp.z, hp.x, hp.z), 48f)) continue;
                        var ba = c.GetComponent<BaseAI>();
                        if (ba == null || !Trader54_1.CanSee(ba, p, nv.GetZDO())) continue;
                        // The report is created at the first witness, so hearts without one add
                        // nothing.
                        if (report == null)
                        {
                            report = new VillageClient.WitnessReport { Village = info };
                            into.Add(report);
                        }
                        // At most 8 witness ids go into one report; further witnesses are ignored.
                        if (report.Witnesses.Count < 8) report.Witnesses.Add(cz.m_uid);
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("VS village witness check: " + e.Message); }
            }
        }

        /// <summary>
        /// Earliest Time.time for the next captive sweep.
        /// </summary>
        static float _nextCaptiveSweep;

        /// <summary>
        /// Filled by CaptiveAIPatch and read by CaptiveEnemyPatch; entries are removed here only by
        /// SweepCaptives and Reset.
        /// </summary>
        internal static readonly HashSet<Character> Captives = new HashSet<Character>();
        /// <summary>
        /// Runs at most every 10 seconds and drops destroyed or dead characters.
        /// </summary>
        internal static void SweepCaptives()
        {
            if (Time.time < _nextCaptiveSweep) return;
            _nextCaptiveSweep = Time.time + 10f;
            if (Captives.Count > 0) Captives.RemoveWhere(c => c == null || c.IsDead());
        }
        internal static void Reset() => Captives.Clear();
    }

    // P-VAMP-43b-4b: a captured settler or trader stands still; its AI update is skipped
    // and the character joins the captive set.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    static class CaptiveAIPatch
    {
        static readonly int CaptiveHash = "vg_s43_captive".GetStableHashCode();
        static readonly int TraderHash = Takeover43b.TraderPrefab.GetStableHashCode();

        /// <summary>
        /// Returning false skips the original UpdateAI and reports false; returning true runs it as
        /// normal, and it also does so on any exception.
        /// </summary>
        static bool Prefix(BaseAI __instance, ref bool __result)
        {
            try
            {
                var nv = __instance.m_nview;
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Prefabs that are no settler or trader, and those without the captive flag, run
                // their AI as normal.
                if (z == null || !Settlers43b4.IsPersonHash(z.GetPrefab()) && z.GetPrefab() != TraderHash) return true;
                if (z.GetString(CaptiveHash, "").Length == 0) return true;
                var ch = __instance.m_character;
                // Runs on every AI update of a captive; the HashSet keeps a single entry.
                if (ch != null) Settlers43b4.Captives.Add(ch);
                // A failing StopMoving is ignored so that the AI is still skipped.
                try { __instance.StopMoving(); } catch { }
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    // P-VAMP-43b-4b: a captive and a non-player are no enemies of each other.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    [HarmonyPriority(Priority.Last)]
    static class CaptiveEnemyPatch
    {
        /// <summary>
        /// Priority.Last makes this run after other IsEnemy postfixes, so it sees the result they
        /// leave.
        /// </summary>
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only clears a true result, and only when some captive is known.
            if (!__result || Settlers43b4.Captives.Count == 0 || a == null || b == null) return;
            if ((Settlers43b4.Captives.Contains(a) && !(b is Player))
                || (Settlers43b4.Captives.Contains(b) && !(a is Player)))
                __result = false;
        }
    }

    // P-VAMP-43b-4b: hovering a captured settler says so; the result is then
    // wrapped by the feed hover suffix (FeedClient.WithHoverSuffix).
    [HarmonyPatch(typeof(SettlerRecruitable), nameof(SettlerRecruitable.GetHoverText))]
    static class SettlerHoverPatch
    {
        /// <summary>
        /// The captive tag is added before WithHoverSuffix, so the suffix wraps text that already
        /// carries the tag.
        /// </summary>
        static void Postfix(SettlerRecruitable __instance, ref string __result)
        {
            if (__instance == null || __result == null) return;
            try
            {
                var ch = __instance.GetComponent<Character>();
                if (ch == null) return;
                if (Settlers43b4.IsCaptiveZdo(ch.m_nview != null && ch.m_nview.IsValid() ? ch.m_nview.GetZDO() : null))
                    __result += Localization.instance.Localize("\n<color=orange>$vg_s43b4_captive_tag</color>");
                __result = FeedClient.WithHoverSuffix(__result, ch);
            }
            catch { }
        }
    }

    // ---- P-VAMP-43b-4b: the settler death report -----------------------------
    // The owner of a dying settler or villager reports the death and its
    // attacker to the server.

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class PersonDeathPatch
    {
        static HitData LastHit(Character c) => c == null ? null : c.m_lastHit;
        /// <summary>
        /// Runs before OnDeath. Only the peer that owns the ZDO sends a report, so other clients
        /// seeing the same death stay silent.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player || !SettlementsModule43.Active) return;
                var nv = __instance.m_nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var z = nv.GetZDO();
                var personPrefab = Settlers43b4.IsPersonHash(z.GetPrefab());
                if (!personPrefab)
                {
                    // Characters that are not settler prefabs count only if VvInterop calls them a
                    // villager; an exception there counts as no.
                    try { personPrefab = VvInterop.IsVillager(__instance); }
                    catch { personPrefab = false; }
                }
                if (!personPrefab) return;
                HitData hit = LastHit(__instance);
                Character who = null;
                // The attacker comes from the last hit, and ZDOID.None is sent when there is no
                // hit or no attacker.
                try { who = hit?.GetAttacker(); } catch { who = null; }
                VgNet.ToServer("VG_S43PersonDied",
                    VgNet.Pkg(z.m_uid, who != null ? who.GetZDOID() : ZDOID.None));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Person death report skipped: " + e.Message); }
        }
    }
}
