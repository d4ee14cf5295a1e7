using System;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy
{
    // 25h: server checks for a dark mend report on a non-player — sender online, within 80 m, victim a non-player Character, class mode
    // enabled, per-victim budget. Rejections are silent.
    internal static class DarkMendNpcServer
    {
        private const float MaxSenderDistance = 80f;
        private static readonly HolyBudget Budget = new HolyBudget();

        internal static void Reset() { Budget.Clear(); }

        internal static void OnReport(long sender, ZPackage pkg)
        {
            // The damage float is read before the ZDOID, so this order has to match the order the
            // sender wrote them. The ceiling is 5000.
            float want = HolyRules.ClampDamage(pkg.ReadSingle(), 5000f);
            ZDOID id = pkg.ReadZDOID();
            // A request that clamps to zero or less gets nothing, before any rate or position
            // check runs.
            if (want <= 0f) return;
            if (!VgServer.AllowReport(sender, "heal-npc")) return;

            VgServer.ModuleOnline me = null;
            // The sender must be an online peer running this module and have a ZDO. Anyone else is
            // dropped here.
            foreach (VgServer.ModuleOnline v in VgServer.OnlineForModules()) if (v.Uid == sender) { me = v; break; }
            if (me == null || me.Zdo == null) return;
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            // A ZDO with a nonzero player ID is a player object. NpcServerOk receives this flag so
            // it can turn players away.
            bool playerObj = zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) != 0L;
            long owner = zdo != null ? zdo.GetOwner() : 0L;
            // NaN stands in for the distance when there is no ZDO. Whether the ZDO exists is
            // passed separately.
            float dist = zdo != null ? Vector3.Distance(me.Zdo.GetPosition(), zdo.GetPosition()) : float.NaN;
            bool charPrefab = false;
            // If the prefab lookup throws, charPrefab stays false, so the victim counts as not a
            // Character.
            try { charPrefab = zdo != null && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Character>() != null; } catch { }
            if (!HealRules25H.NpcServerOk(ClassModGate.ClassesOff(me.Zdo), zdo != null, playerObj, charPrefab, owner, dist, MaxSenderDistance)) return;

            bool capped;
            // The budget is kept per holder and per victim, keyed by the victim ZDOID's two parts.
            // A partly spent budget can return less than was asked.
            float dealt = Budget.Allow(me.PlayerId, HealRules25H.NpcBudgetKey(id.UserID, id.ID), want, Time.timeAsDouble, HealRules25H.NpcDamagePerSecond(VgConfig25H.DarkMendNpcBudgetValue), out capped);
            // This warning is logged for every capped report, not once.
            if (capped) Plugin.Log.LogWarning("Healing: " + me.Name + "'s dark mending reports on NPCs exceed the server limit; extra ones are dropped.");
            if (dealt <= 0f) return;

            // The hit goes to the victim ZDO's owner, the client that simulates the NPC. It
            // carries the sender's ZDOID as the attacker.
            VgNet.ToPeer(owner, "VG_DarkMendNpcHit", VgNet.Pkg(dealt, id, me.Zdo.m_uid));
        }
    }

    // 25h: meads on the configured list strip external healing from the player who holds their effect.
    internal static class MeadHeal
    {
        private static System.Collections.Generic.HashSet<int> _hashes;
        private static string _forList;
        private static ObjectDB _forDb;

        // Resolved hash set from the current list + ObjectDB; cached until either changes. The mod's own VG_* effects are excluded;
        // unresolvable names go to the ledger.
        internal static System.Collections.Generic.HashSet<int> Hashes()
        {
            ObjectDB db = ObjectDB.instance;
            string list = VgConfig25H.VanillaMeadsValue;
            // The cache stays valid only while both the ObjectDB instance and the list text are
            // the same. A new database or an edited list forces a rebuild.
            if (_hashes != null && ReferenceEquals(db, _forDb) && list == _forList) return _hashes;
            var set = new System.Collections.Generic.HashSet<int>();
            // An empty database returns an empty set without caching it, so a later call retries
            // once items are loaded.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return set;
            var unknown = new System.Collections.Generic.List<string>();
            var listed = MeadRules25H.ParseList(list);
            foreach (string prefab in listed)
            {
                try
                {
                    ItemDrop d = db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                    // A missing prefab, or one without an ItemDrop, counts as unknown. A found
                    // item with no consume effect is skipped silently.
                    if (d == null) { unknown.Add(prefab); continue; }
                    StatusEffect se = d.m_itemData?.m_shared?.m_consumeStatusEffect;
                    // VG_ effects are never added, so the mod's own effects never strip healing.
                    if (se != null && !IsOwn(se)) set.Add(se.NameHash());
                }
                catch { unknown.Add(prefab); }
            }
            string line = MeadRules25H.UnknownLine(unknown);
            // The ledger report is guarded so that a failure there cannot stop the result from
            // being cached.
            if (line != null) { Plugin.Log.LogWarning(line); try { Health.HealthHooks.Report("config", line); } catch { } }
            ReportSharing(db, listed, set);
            // The cache is stored after the warnings, so they repeat only when the database or the
            // list changes.
            _hashes = set; _forDb = db; _forList = list;
            return set;
        }

        // One ledger line naming every database consume item whose mead effect is on the list, with its own name hash, so the owner can catch
        // items that share a status effect. Visibility only — no gameplay change.
        private static void ReportSharing(ObjectDB db, System.Collections.Generic.List<string> listed, System.Collections.Generic.HashSet<int> set)
        {
            // If no listed mead resolved, the database scan is skipped.
            if (set.Count == 0) return;
            try
            {
                var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
                foreach (GameObject go in db.m_items)
                {
                    if (go == null) continue;
                    StatusEffect se = null;
                    try { se = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect; } catch { }
                    if (se != null) items.Add(new System.Collections.Generic.KeyValuePair<string, int>(go.name, se.NameHash()));
                }
                // Listed names are matched ordinally, so case matters.
                string line = MeadRules25H.SharingLine(MeadRules25H.SharingItems(items, new System.Collections.Generic.HashSet<string>(listed, StringComparer.Ordinal), set));
                if (line == null) return;
                Plugin.Log.LogWarning(line);
                try { Health.HealthHooks.Report("config", line); } catch { }
            }
            catch (Exception e) { HealApi.WarnOnce("mead-share", "Healing: the shared mead effect scan failed (not reported again): " + e.Message); }
        }

        private static bool IsOwn(StatusEffect se) { return se != null && se.name != null && se.name.StartsWith("VG_", StringComparison.Ordinal); }

        // Inputs the rules read: the status effect's name hash and the carrier (null counts as none; non-player never strips).
        internal static bool Strips(StatusEffect se, Character c)
        {
            if (se == null || !(c is Player p)) return false;
            System.Collections.Generic.HashSet<int> set = Hashes();
            // With an empty set, no effect is hashed and nothing strips.
            if (set.Count == 0) return false;
            if (!set.Contains(se.NameHash())) return false;
            return MeadRules25H.StripsHeal(true, IsOwn(se), ClassModGate.ClassesOff(p));
        }

        // Which status effect ticks the heal: the effect itself (SE_Health) or its target (SE_HealthOverTime, whose Update runs external healing).
        internal static bool BlocksHeal(StatusEffect ticking, Character target) { return ticking != null && ReferenceEquals(ticking.m_character, target) && Strips(ticking, target); }

        /// <summary>
        /// Clearing all three fields makes the next Hashes call rebuild the set.
        /// </summary>
        internal static void Reset() { _hashes = null; _forDb = null; _forList = null; }
    }

    [HarmonyLib.HarmonyPatch(typeof(SE_Stats), "ModifyHealthRegen")]
    internal static class MeadRegenPatch
    {
        // A regeneration boost is skipped when the holder's effects strip external healing.
        static bool Prefix(SE_Stats __instance)
        {
            // Written as !(x > 1), so a multiplier of 1 or less, and NaN, runs the original
            // untouched. Only boosts are checked.
            if (!(__instance.m_healthRegenMultiplier > 1f)) return true;
            // Returning false skips the original ModifyHealthRegen. If the check throws,
            // regeneration proceeds.
            try { return !MeadRules25H.SkipsRegen(MeadHeal.Strips(__instance, __instance.m_character), __instance.m_healthRegenMultiplier); }
            catch (Exception e) { HealApi.WarnOnce("mead-regen", "Healing: mead regeneration check failed (not reported again): " + e.Message); return true; }
        }
    }

    // 27h/25h: an attacked dark-mended NPC is provoked at its attacker through its shared ZDO: the NPC's owning client writes the
    // attacker (ProvokerHash = attacker ZDOID) and an expiry (UntilHash = expiry ms), and every peer's IsEnemy check reads them.
    internal static class DarkMendProvoke
    {
        private static readonly System.Collections.Generic.KeyValuePair<int, int> ProvokerHash = ZDO.GetHashZDOID("vg_dm_provoker");
        private static readonly int UntilHash = StringExtensionMethods.GetStableHashCode("vg_dm_provoked_until");

        // From the mended NPC's own client when the attacker's swing connects: flag the NPC's ZDO so every peer's IsEnemy check sees it.
        internal static void Mark(Character npc, ZDOID attacker)
        {
            if (npc == null || attacker.IsNone() || ZNet.instance == null) return;
            ZNetView nv = npc.m_nview;
            // Only the owning client writes the flag, so the ZDO has a single writer.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return; // the ZDO owner is the AI-driving client; everyone else's IsEnemy of it reads the flag
            ZDO z = nv.GetZDO();
            if (z == null) return;
            // s43: a dark-mended villager/settler recruit is its master's — hitting it must not provoke it against them.
            if (z.GetInt("vg_s43_owner_kind", 0) == 2)
            {
                GameObject ag = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(attacker) : null;
                Player ap = ag != null ? ag.GetComponent<Player>() : null;
                // The exemption applies only when the attacker's instance is found here and is the
                // recruiter. Otherwise the provoke proceeds.
                if (ap != null && z.GetLong("vs_recruiter", 0L) == ap.GetPlayerID()) return;
            }
            // The provoke window is 60 seconds of network time.
            double until = DarkMendAttack27H.ProvokedUntil(ZNet.instance.GetTimeSeconds(), 60f);
            z.Set(ProvokerHash, attacker);
            // The expiry is stored in milliseconds as a long. FromMillis in ProvokedBy reverses
            // it.
            z.Set(UntilHash, DarkMendAttack27H.ToMillis(until));
        }

        // Reads the shared ZDO flag: is this NPC currently provoked AT this player — own attacker, unexpired, not its dead body.
        internal static bool ProvokedBy(Character npc, Player p)
        {
            if (npc == null || p == null || npc is Player || ZNet.instance == null) return false;
            ZNetView nv = npc.m_nview;
            if (nv == null || !nv.IsValid()) return false;
            ZDO z = nv.GetZDO();
            if (z == null) return false;
            long ms = z.GetLong(UntilHash, 0L);
            // An unset or zero expiry means the NPC was never provoked.
            if (ms <= 0L) return false;
            double until = DarkMendAttack27H.FromMillis(ms);
            double now = ZNet.instance.GetTimeSeconds();
            if (now > until) return false; // expired
            // Only the recorded attacker is treated as provoking. Other players are unaffected.
            bool own = z.GetZDOID(ProvokerHash) == p.GetZDOID();
            if (!own) return false;
            return DarkMendAttack27H.Provoked(until, now, own, p.IsDead());
        }
    }

    // 27h: reveal the village with the dark mending trigger when the local vampire with Darkmending hits a villager or hunter.
    // Villager/settler/hunter checks reuse the reveal pipeline's scans.
    internal static class DarkMendReveal
    {
        internal static void OnLocalCaster(Character target)
        {
            if (target == null || target is Player) return;
            try
            {
                bool villager = false, hunter = false;
                try { villager = Villages.VvInterop.IsVillager(target) || Settlements.Part43b4.Settlers43b4.IsLiveSettler(target) || Vcb51.Vcb51Game.IsLiveTownsfolk(target); } catch { }
                try { hunter = !villager && Shared.VgRaidNpc.KindOf(target) == "hunters"; } catch { }
                if (!DarkMendAttack27H.RevealsVillage(villager, hunter)) return;
                Villages.VillageClient.Trigger("dark_mending", false);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Dark mending reveal check skipped: " + e.Message); }
        }
    }

    // 25h/27h: vanilla BaseAI.IsEnemy treats same-faction characters as not enemies. A player the NPC is provoked at — judged from
    // the NPC ZDO state its own AI-driving client wrote (DarkMendProvoke) — is accepted as an enemy in this predicate.
    [HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
    // Must run after VikingsVillage's same-faction postfix so healing overrides it.
    [HarmonyLib.HarmonyAfter("modmaker.valheim.vikingsvillage")]
    internal static class DarkMendEnemyPatch
    {
        // Together with HarmonyAfter, this lets the postfix see the other mod's result last.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // The patch only turns false into true. It never clears an enemy result, and it
            // ignores a character compared with itself.
            if (__result || a == null || b == null || ReferenceEquals(a, b)) return;
            try
            {
                // Player on either side: the player vs the other character, independent of argument order.
                if (a is Player pa && !(b is Player))
                {
                    // Two players never change the result: the first branch needs b to be a
                    // non-player, and ProvokedBy rejects a Player as the NPC.
                    if (DarkMendProvoke.ProvokedBy(b, pa)) __result = true;
                }
                else if (b is Player pb && DarkMendProvoke.ProvokedBy(a, pb))
                {
                    __result = true;
                }
            }
            catch (Exception) { }
        }
    }

    internal static class HolyClient
    {
        // Whether a hit target follows the holy rules. Only players can be holy targets.
        internal static bool IsHolyTarget(Character victim)
        {
            if (!(victim is Player p)) return false;
            // The local-player flag is passed so the rules can judge the player's own character
            // separately.
            return HolyRules.IsHolyTarget(true, p == Player.m_localPlayer, VgState.IsVampire(p), p.IsDead(), VgState.InMist(p));
        }

        // Reports a local human player's hit on a holy target to the server.
        internal static bool ReportHit(Player victim, float baseDamage)
        {
            // Written as !(baseDamage > 0), so NaN is rejected as well.
            if (!ClassModGate.LocalIsHuman(Player.m_localPlayer) || !IsHolyTarget(victim) || !(baseDamage > 0f)) return false;
            // The centre is the victim's own position with radius 0. The server accepts the victim
            // within the 3 m margin of that centre.
            Send(victim.transform.position, 0f, baseDamage, new System.Collections.Generic.List<ZDOID> { victim.GetZDOID() });
            return true;
        }

        // Hands the local player's hit to the server; true only when it was reported.
        internal static bool TakeOverHit(Character victim, HitData hit, float baseDamage)
        {
            // Only hits whose attacker is the local player are taken over.
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return false;
            return ReportHit(victim as Player, baseDamage);
        }

        private static void Send(Vector3 center, float radius, float baseDamage, System.Collections.Generic.List<ZDOID> victims)
        {
            if (victims == null || victims.Count == 0 || !(baseDamage > 0f)) return;
            // Package order is centre, radius, damage, count, then the ZDOIDs. HolyServer.OnLight
            // reads them in that order. Damage is capped here and clamped again on the server.
            ZPackage pkg = VgNet.Pkg(center, radius, Mathf.Min(baseDamage, 5000f), victims.Count);
            foreach (ZDOID z in victims) pkg.Write(z);
            VgNet.ToServer("VG_WotgHolyLight", pkg);
        }

        // --- vampire-side: marks and the arrival decision ---
        private static float Factor { get { return VgConfig12.HealToDamageFactor == null ? 1f : VgConfig12.HealToDamageFactor.Value; } }

        internal static bool LocalVampire(out Player p) { p = Player.m_localPlayer; return p != null && VgState.IsVampire(p); }

        // From the server relay: records the mark; a holy heal or buff that already arrived is undone here.
        internal static void OnMark(long sender, ZPackage pkg)
        {
            HolyKind kind = (HolyKind)pkg.ReadInt();
            Vector3 c = pkg.ReadVector3();
            // Fields are read in the order HolyServer.OnCast writes them.
            var m = new HolyMark { Kind = kind, X = c.x, Y = c.y, Z = c.z, Radius = pkg.ReadSingle(), Amount = pkg.ReadSingle(), SeName = pkg.ReadString(), Duration = pkg.ReadSingle(), ExposureSeconds = pkg.ReadSingle() };
            Player p; if (!LocalVampire(out p)) return;
            // AddMark returns a delivery that already arrived before this mark, or null when there
            // is none.
            HolyDelivery early = Book.AddMark(m, Time.timeAsDouble);
            if (early == null) return;
            if (early.Kind == HolyKind.Heal)
            {
                // The heal arrived before its mark: undo only the measured amount, then convert that same amount to holy damage.
                if (early.Healed > 0f && !p.IsDead()) p.SetHealth(Mathf.Max(1f, p.GetHealth() - early.Healed));
                ConvertHeal(p, early.Amount, m.ExposureSeconds);
                Plugin.Log.LogInfo("Holy: a holy heal arrived before its mark; undone and turned into holy damage.");
            }
            else if (early.Kind == HolyKind.Buff && !string.IsNullOrEmpty(early.SeName))
            {
                // The buff is removed by the stable hash of its name.
                p.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode(early.SeName), true);
                Plugin.Log.LogInfo("Holy: a holy buff arrived before its mark; removed.");
            }
        }

        // Exposes the vampire and applies the heal converted to holy damage. A dead vampire, or one while the mist is active, takes none.
        internal static void ConvertHeal(Player p, float healAmount, float exposureSeconds)
        {
            if (p == null || p.IsDead() || VgMist.Active) return;
            VgHunt.Expose(p, "holy", exposureSeconds);
            // Factor falls back to 1 when the config entry is missing.
            VgHunt.HolyDamage(p, HolyHealRules.HealToDamage(healAmount, Factor));
        }

        internal static void Reset()
        {
            Book.Clear();
            ClassModGate.Reset();
        }

        internal static readonly HolyMarkBook Book = new HolyMarkBook();
    }

    // Server side: re-check the module's class switch, the sender's position vs the report (80 m), the radius bound, and the per-holder
    // budget; per victim: online player, vampire flag, not in own mist, within the radius plus 3 m. Marks vampire peers.
    internal static class HolyServer
    {
        private const float MaxSenderDistance = 80f;
        private const float LightMargin = 3f;
        private const float MarkMargin = 2f;
        private const float MaxRadius = 60f;
        private const float ExposureCooldown = 0.5f;
        /// <summary>
        /// IDs beyond 32 are left unread in the package.
        /// </summary>
        private const int MaxVictimsPerReport = 32;
        private static readonly HolyBudget Budget = new HolyBudget();
        private static readonly System.Collections.Generic.Dictionary<long, double> LastExposure = new System.Collections.Generic.Dictionary<long, double>(); // per holder

        internal static void Reset() { LastExposure.Clear(); Budget.Clear(); }

        private static VgServer.ModuleOnline Sender(long uid, out System.Collections.Generic.List<VgServer.ModuleOnline> all)
        {
            all = new System.Collections.Generic.List<VgServer.ModuleOnline>();
            VgServer.ModuleOnline me = null;
            foreach (VgServer.ModuleOnline v in VgServer.OnlineForModules()) // only peers running this module reach this point
            {
                all.Add(v);
                if (v.Uid == uid) me = v;
            }
            if (me == null || me.Zdo == null) return null;
            return me;
        }

        internal static void OnLight(long sender, ZPackage pkg)
        {
            Vector3 c = pkg.ReadVector3();
            float radius = Mathf.Clamp(pkg.ReadSingle(), 0f, MaxRadius);
            float baseDamage = HolyRules.ClampDamage(pkg.ReadSingle(), 5000f);
            // A negative count reads no victims.
            int n = System.Math.Min(pkg.ReadInt(), MaxVictimsPerReport);
            var victims = new System.Collections.Generic.List<ZDOID>();
            // Duplicates are dropped, so one report cannot charge the same victim twice.
            for (int i = 0; i < n; i++) { ZDOID z = pkg.ReadZDOID(); if (!victims.Contains(z)) victims.Add(z); }

            System.Collections.Generic.List<VgServer.ModuleOnline> peers;
            VgServer.ModuleOnline me = Sender(sender, out peers);
            if (me == null || baseDamage <= 0f) return;
            bool off = ClassModGate.ClassesOff(me.Zdo);
            Vector3 mc = me.Zdo.GetPosition();
            // The reported centre must lie within 80 m of the sender's own ZDO position.
            if (Vector3.Distance(mc, c) > MaxSenderDistance) return;

            double now = Time.timeAsDouble; float exposure = VgConfig5.S.HolyExposureSeconds;
            foreach (ZDOID zid in victims)
            {
                ZDO vz = ZDOMan.instance?.GetZDO(zid);
                long playerId = vz?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                VgServer.ModuleOnline target = null;
                // target stays null for a victim that is not an online module peer. The lines
                // below read target.PlayerId, so ServerVictimOk must reject that case.
                if (playerId != 0L) foreach (VgServer.ModuleOnline v in peers) if (v.PlayerId == playerId) { target = v; break; }
                if (vz == null) continue;
                Vector3 tc = vz.GetPosition();
                // The victim must be within 80 m of the sender and within the radius plus 3 m of
                // the centre. For a single hit with radius 0, that means within 3 m.
                if (!HolyRules.ServerVictimOk(off, target != null, VgState.IsVampire(vz), VgState.InMist(vz), Vector3.Distance(mc, tc), MaxSenderDistance, Vector3.Distance(c, tc), radius, LightMargin)) continue;
                bool capped;
                float dealt = Budget.Allow(me.PlayerId, target.PlayerId, baseDamage, now, out capped);
                if (capped) Plugin.Log.LogWarning("Holy: " + me.Name + "'s holy damage reports exceed the server limit; extra hits are dropped.");
                if (dealt <= 0f) continue; // budget exhausted or a non-positive report: no exposure, no damage
                // With no earlier exposure on record, the holder counts as never exposed.
                double last; float sec = HolyRules.ExposureSeconds(exposure, now, LastExposure.TryGetValue(target.PlayerId, out last) ? last : double.NegativeInfinity, ExposureCooldown);
                // The timestamp moves only when exposure is granted, so the 0.5 s cooldown runs
                // from the last granted exposure.
                if (sec > 0f) LastExposure[target.PlayerId] = now;
                // The damage is sent even when the exposure time is 0.
                VgNet.ToPeer(target.Uid, "VG_Expose", VgNet.Pkg("holy", sec, dealt));
                Plugin.Log.LogInfo("Holy: " + me.Name + "'s holy attack hit " + target.Name + ": " + dealt.ToString("0.#") + " holy damage before Holy resistance" + (sec > 0f ? ", Holy Exposure " + sec.ToString("0.#") + " s." : "."));
            }
        }

        // External vampires within radius + 2 m (ground casts: 80 m) receive the mark.
        internal static void OnCast(long sender, ZPackage pkg)
        {
            int kind = pkg.ReadInt();
            Vector3 c = pkg.ReadVector3();
            float radiusA = pkg.ReadSingle();
            float amount = pkg.ReadSingle();
            // A null effect name becomes an empty string, which OnMark treats as no buff to
            // remove.
            string seName = pkg.ReadString() ?? "";
            float duration = pkg.ReadSingle();
            // The kind must be 0 to 2, and the radius must be above 0 and at most 60. NaN is
            // rejected explicitly, and infinity fails the upper bound.
            if (kind < 0 || kind > 2 || float.IsNaN(radiusA) || radiusA <= 0f || radiusA > MaxRadius) return;
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f) return;
            HolyKind k = (HolyKind)kind;
            VgServer.ModuleOnline me; System.Collections.Generic.List<VgServer.ModuleOnline> peers;
            me = Sender(sender, out peers);
            if (me == null || ClassModGate.ClassesOff(me.Zdo)) return;
            // The rate check runs only after the class switch passes.
            if (!VgServer.AllowReport(sender, "holy-cast")) return;
            if (Vector3.Distance(me.Zdo.GetPosition(), c) > MaxSenderDistance) return; // same sender-proximity re-check as the damage report
            // Ground casts reach 80 m whatever their radius. Others reach the radius plus 2 m, so
            // a 10 m cast reaches 12 m.
            float reach = k == HolyKind.Ground ? MaxSenderDistance : radiusA + MarkMargin;
            float exposure = VgConfig5.S.HolyExposureSeconds;
            int recipients = 0;
            foreach (VgServer.ModuleOnline v in peers)
            {
                // The caster, vampires in their own mist and peers with no ZDO never receive the
                // mark.
                if (v.Uid == sender || v.Zdo == null || !VgState.IsVampire(v.Zdo) || VgState.InMist(v.Zdo)) continue;
                if (Vector3.Distance(v.Zdo.GetPosition(), c) > reach) continue;
                // The order here has to match the reads in HolyClient.OnMark.
                VgNet.ToPeer(v.Uid, "VG_WotgHolyMark", VgNet.Pkg((int)k, c, radiusA, amount, seName, duration, exposure));
                recipients++;
            }
            if (recipients > 0) Plugin.Log.LogInfo("Holy: " + me.Name + "'s holy " + k.ToString().ToLowerInvariant() + " marked for " + recipients + " vampire(s).");
        }
    }

    internal static class HolyModule
    {
        // Registers the holy and healing RPCs.
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_WotgHolyLight", HolyServer.OnLight);
            VgNet.Server(rpc, "VG_WotgHolyCast", HolyServer.OnCast);
            VgNet.Client(rpc, "VG_WotgHolyMark", HolyClient.OnMark);
            HealModule.RegisterRpcs(rpc);
        }

        internal static void Reset() { HolyClient.Reset(); HolyServer.Reset(); HealModule.Reset(); }
    }
}
