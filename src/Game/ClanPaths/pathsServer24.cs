/*
 * Runs the server side of demigod path selection and adds one client hover patch. The RPC handlers
 * for the lair altar, blood altar and Eir altar each drop rate-limited or unknown senders. They
 * build facts from the player's record and from what the server itself finds at the named altar,
 * then reply. Lair and blood altar requests go through Decide, which applies the rules, sets the
 * cooldown, saves, logs and pushes. PushStates sends each online player their mode, path,
 * strength, remaining cooldown and offer, and skips a state that is unchanged for up to a minute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Elders;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Gift77;

namespace ZaltaVel.Game.ClanPaths
{
    /// <summary>
    /// [24] The lair gift's line in the offering bowl's hover text, on the
    /// client, only while NorseDemigods is installed.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    internal static class LairGiftHoverPatch77
    {
        /// <summary>
        /// Harmony skips this patch entirely when NorseDemigods is not installed.
        /// </summary>
        private static bool Prepare() { return NdInterop.Installed; }

        // Postfix: the existing text is kept, the gift's line is added once.
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            try
            {
                VgElderAltar altar = __instance != null
                    ? __instance.GetComponent<VgElderAltar>() : null;
                if (altar == null
                    || !LairGift77Client.ShowsFor(Player.m_localPlayer, altar))
                    return;
                string line = LairGift77Client.HoverLine();
                // This check stops a hover text that already carries the line from getting it
                // twice.
                if (__result != null && __result.Contains(line))
                    return;
                __result += line;
            }
            catch { }
        }
    }

    /// <summary>
    /// [24] Demigod paths on the server: choosing, the poll, the state push
    /// and the admin command.
    /// </summary>
    internal static class PathsServer24
    {
        /// <summary>
        /// One poll instance is shared by every Step call; Reset clears it.
        /// </summary>
        private static readonly Paths24Rules.Poll Poll = new Paths24Rules.Poll();
        /// <summary>
        /// Keyed by peer uid: the last pushed state signature and when it went out, which
        /// PushStates uses to skip repeats.
        /// </summary>
        private static readonly Dictionary<long, string> SentSig = new Dictionary<long, string>();
        private static readonly Dictionary<long, float> SentAt = new Dictionary<long, float>();
        /// <summary>
        /// Keyed by sender: the real time of the last accepted request, used by RateLimited.
        /// </summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();

        /// <summary>
        /// An unchanged state is sent again once this many real seconds have passed since the last
        /// push.
        /// </summary>
        private const float ResendSeconds = 60f;
        private const float RequestGapSeconds = 0.75f;

        // ---- the client's push and request -----------------------------------

        // The lair altar path: the offering bowl of a clan's lair altar earns
        // its dark path over RPC.
        internal static void OnLairChoose(long sender, ZPackage pkg)
        {
            // The read order, ZDO id and then path name, has to match the order the client wrote
            // them.
            ZDOID id = pkg.ReadZDOID();
            string wanted = pkg.ReadString() ?? "";
            VgServer.ModuleOnline online;
            PlayerRecord record;
            if (RateLimited(sender) || !Find(sender, out online, out record))
                return;

            // The request names the altar by its ZDO id; only what the server
            // finds there counts.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // The altar is identified by its prefab hash, and its distance is measured from the
            // sender's own ZDO, both from server-side data. A missing ZDO gives an empty altar
            // name and a NaN distance, which LairGift77.Check receives as they are, along with 9f.
            string altar = zdo != null ? LairAltarPrefab(zdo.GetPrefab()) : "";
            float distance = zdo != null
                ? Vector3.Distance(zdo.GetPosition(), online.Zdo.GetPosition())
                : float.NaN;

            LairGiftCheck gate = LairGift77.Check(
                record.IsVampire, record.Generation, record.Bloodline ?? "",
                altar, distance, 9f);
            // A refusal is answered on the same reply RPC as a choice, with false and the
            // localized reason.
            if (gate != LairGiftCheck.Ok)
            {
                VgNet.ToPeer(sender, "VG_PathChooseReply",
                    VgNet.Pkg(false, VgLang.T(LairGift77.RefusalToken(gate))));
                return;
            }

            // NearAltar is true here because the lair gate above has already checked the altar and
            // its distance.
            PathFacts facts = new PathFacts
            {
                IsVampire = record.IsVampire, Generation = record.Generation,
                Clan = record.Bloodline ?? "", SeatId = record.SeatId,
                CurrentPath = record.DemigodPath ?? "", NearAltar = true,
                FounderAnywhere = false, Now = VgServer.GameNow,
                ReadyAt = record.PathReadyGameTime
            };
            Decide(sender, record, facts, wanted,
                "chosen at the lair altar " + altar);
        }

        private static string LairAltarPrefab(int hash)
        {
            // Scans every elder definition and compares the stable hash of its altar prefab name;
            // no match returns "".
            foreach (ElderDef d in ElderDefs.All)
            {
                if (StringExtensionMethods.GetStableHashCode(d.Altar) == hash)
                    return d.Altar;
            }
            return "";
        }

        internal static bool Step(PlayerRecord r)
        {
            if (r == null) return false;
            // The path is captured before Poll.Step, which may change it on the record; only a
            // step that reports a change is logged.
            string before = r.DemigodPath ?? "";
            string why;
            if (!Poll.Step(r, out why))
                return false;
            Log(r, before, r.DemigodPath ?? "", why);
            return true;
        }

        private static void Log(PlayerRecord r, string before, string after, string why)
        {
            // Empty paths are shown as "-". The same change goes to the module log as a
            // tab-separated line with a UTC timestamp, and to the plugin log as a sentence.
            string b = before.Length > 0 ? before : "-";
            string a = after.Length > 0 ? after : "-";
            VgServer.LogForModules(string.Format(
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tdemigod_path\t{1}({2})\t{3} -> {4}\t{5}",
                DateTime.UtcNow, r.Name, r.PlayerId, b, a, why));
            Plugin.Log.LogInfo(string.Format(
                "Demigod path: {0} ({1}) {2} -> {3} ({4}).", r.Name, r.PlayerId, b, a, why));
        }

        internal static PathMode ModeOf(PlayerRecord r)
        {
            return r != null
                ? Paths24Rules.Mode(r.IsVampire, r.Generation, r.SeatId)
                : PathMode.None;
        }

        internal static float PercentOf(PlayerRecord r)
        {
            return r != null
                ? Paths24Rules.StrengthPercent(r.IsVampire, r.Generation, r.SeatId,
                    r.DemigodPath, VgConfig24B.StrengthTable, VgConfig24B.SeatPercent)
                : 0f;
        }

        internal static string DebugNote(PlayerRecord r)
        {
            // Empty for a null record and for a non-vampire with no path.
            if (r == null || (!r.IsVampire && string.IsNullOrEmpty(r.DemigodPath)))
                return "";
            return Paths24Rules.DebugNote(ModeOf(r), r.DemigodPath, PercentOf(r),
                Paths24Rules.SecondsLeft(VgServer.GameNow, r.PathReadyGameTime),
                VgServer.DayLengthSec);
        }

        // ---- pushing ----------------------------------------------------------

        internal static void PushStates()
        {
            GenerationRegister reg = VgServer.RegisterForModules;
            if (reg == null) return;
            float now = Time.realtimeSinceStartup;
            // Every online uid is noted, even one without a record, so the cleanup below keeps its
            // entries.
            HashSet<long> seen = new HashSet<long>();
            foreach (VgServer.ModuleOnline online in VgServer.OnlineForModules())
            {
                seen.Add(online.Uid);
                PlayerRecord r = reg.Get(online.PlayerId);
                if (r == null) continue;
                PathMode mode = ModeOf(r);
                float percent = PercentOf(r);
                string offer = Paths24Rules.OfferText(r.IsVampire, r.Generation,
                    r.Bloodline, r.SeatId, VgConfig24B.StrengthTable, VgConfig24B.SeatPercent);
                // The signature joins every pushed value. Invariant culture keeps numbers
                // formatted the same in any server locale, so equal states give equal strings.
                string sig = ((int)mode) + "|" + r.DemigodPath + "|"
                    + percent.ToString(CultureInfo.InvariantCulture) + "|"
                    + r.PathReadyGameTime.ToString(CultureInfo.InvariantCulture) + "|" + offer;
                string prevSig; float prevAt;
                // A state is skipped only when the signature matches and the last send is under
                // ResendSeconds old. If it was sent at 100 s, an equal state is skipped at 130 s
                // and sent again at 161 s.
                if (SentSig.TryGetValue(online.Uid, out prevSig) && prevSig == sig
                    && SentAt.TryGetValue(online.Uid, out prevAt)
                    && now - prevAt < ResendSeconds)
                    continue;
                SentSig[online.Uid] = sig;
                SentAt[online.Uid] = now;
                double secondsLeft = Paths24Rules.SecondsLeft(
                    VgServer.GameNow, r.PathReadyGameTime);
                VgNet.ToPeer(online.Uid, "VG_PathState",
                    VgNet.Pkg((int)mode, r.DemigodPath ?? "", percent,
                        secondsLeft, offer));
            }
            // The keys are copied before entries are removed. Peers no longer online lose their
            // signature, send time and rate-limit entry.
            List<long> gone = new List<long>(SentSig.Keys);
            foreach (long uid in gone)
            {
                if (seen.Contains(uid)) continue;
                SentSig.Remove(uid);
                SentAt.Remove(uid);
                LastRequest.Remove(uid);
            }
        }

        // ---- the player's request --------------------------------------------

        private static bool Find(long sender, out VgServer.ModuleOnline online,
            out PlayerRecord record)
        {
            online = null;
            record = null;
            GenerationRegister reg = VgServer.RegisterForModules;
            if (reg == null) return false;
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
            {
                if (o.Uid != sender) continue;
                online = o;
                break;
            }
            // A peer without a ZDO is refused because the handlers need its position for altar
            // distances.
            if (online == null || online.Zdo == null) return false;
            record = reg.Get(online.PlayerId);
            return record != null;
        }

        private static bool RateLimited(long sender)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            // A request less than RequestGapSeconds after the last accepted one is dropped without
            // updating the stamp: accepted at 10.0 s, dropped at 10.5 s, accepted at 10.8 s.
            if (LastRequest.TryGetValue(sender, out last)
                && now - last < RequestGapSeconds)
                return true;
            // The stamp is set before the caller looks up the sender, so a request from an unknown
            // sender still counts.
            LastRequest[sender] = now;
            return false;
        }

        internal static void OnChoose(long sender, ZPackage pkg)
        {
            string wanted = pkg.ReadString() ?? "";
            VgServer.ModuleOnline online;
            PlayerRecord record;
            if (RateLimited(sender) || !Find(sender, out online, out record))
                return;

            // The blood altar must lie within the configured range of the sender's own position,
            // found by a server-side scan.
            PathFacts facts = new PathFacts
            {
                IsVampire = record.IsVampire, Generation = record.Generation,
                Clan = record.Bloodline ?? "", SeatId = record.SeatId,
                CurrentPath = record.DemigodPath ?? "",
                NearAltar = BloodAltarNear(online.Zdo.GetPosition(),
                    VgConfig24B.AltarRange.Value),
                Now = VgServer.GameNow, ReadyAt = record.PathReadyGameTime,
                FounderAnywhere = false
            };
            Decide(sender, record, facts, wanted, "chosen at a blood altar");
        }

        // One decision for every ritual: apply, answer, and when it did apply,
        // forget the last push so the new state goes out at once.
        internal static void Decide(long sender, PlayerRecord r, PathFacts facts,
            string wanted, string where)
        {
            string applied;
            // Check returns the outcome and, on success, the path to store in applied.
            PathChoice choice = Paths24Rules.Check(facts, wanted, out applied);
            string message;
            if (choice == PathChoice.Ok)
            {
                string before = r.DemigodPath ?? "";
                // The mode depends on vampire status, generation and seat. It is passed with both
                // the switch and the founder-switch cooldown settings, and a founder's change is
                // logged as a founder switch.
                PathMode mode = ModeOf(r);
                r.DemigodPath = applied;
                // The path becomes switchable again at the current game time plus that cooldown.
                r.PathReadyGameTime = VgServer.GameNow
                    + Paths24Rules.CooldownSeconds(mode, VgServer.DayLengthSec,
                        VgConfig24B.SwitchCooldownHours.Value,
                        VgConfig24B.FounderSwitchCooldownHours.Value);
                VgServer.SaveForModules();
                Log(r, before, applied,
                    mode == PathMode.Founder ? "founder switch, " + where : where);
                // The success message carries the gift token for the new path and its strength
                // percent, with at most one decimal (for example 37.5).
                message = VgLang.T(Paths24Rules.ChoiceToken(choice),
                    DarkGifts35.Token(applied),
                    PercentOf(r).ToString("0.#", CultureInfo.InvariantCulture));
            }
            else if (choice == PathChoice.Cooldown)
            {
                message = VgLang.T(Paths24Rules.ChoiceToken(choice),
                    Paths24Rules.HoursText(
                        Paths24Rules.SecondsLeft(facts.Now, facts.ReadyAt),
                        VgServer.DayLengthSec));
            }
            else if (choice == PathChoice.NotClanPath)
            {
                // A path outside the clan's set is answered with the list of paths the clan
                // allows.
                message = VgLang.T(Paths24Rules.ChoiceToken(choice),
                    DarkGifts35.List(Paths24Rules.AllowedPaths(true, facts.Clan)));
            }
            else
                message = VgLang.T(Paths24Rules.ChoiceToken(choice));

            VgNet.ToPeer(sender, "VG_PathChooseReply",
                VgNet.Pkg(choice == PathChoice.Ok, message));
            // Dropping this sender's signature forces PushStates to send its new state now instead
            // of waiting out ResendSeconds. Other peers are still pushed only if their state
            // changed or has grown old.
            if (choice == PathChoice.Ok)
            {
                SentSig.Remove(sender);
                PushStates();
            }
        }

        // The Eir ritual, at the Eir altar near the caster
        // (Paths24Rules.CheckEir keeps the rest).
        internal static void OnEir(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            VgServer.ModuleOnline online;
            PlayerRecord record;
            if (RateLimited(sender) || !Find(sender, out online, out record))
                return;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // The altar must be a VG_EirAltar prefab within 8 units of the sender's ZDO; anything
            // else, including an unknown id, gets the no-altar reply.
            if (zdo == null || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode(
                    "VG_EirAltar")
                || Vector3.Distance(zdo.GetPosition(), online.Zdo.GetPosition()) > 8f)
            { // the request names a place by ZDO id; the altar supplies its own facts
                VgNet.ToPeer(sender, "VG_EirReply",
                    VgNet.Pkg(false, VgLang.T("$vg_msg_eir_no_altar")));
                return;
            }
            EirChoice choice = Paths24Rules.CheckEir(VgConfig24B.EirAltarEnabled.Value,
                record.IsVampire, record.DemigodPath);
            if (choice == EirChoice.Ok)
            {
                string before = record.DemigodPath ?? "";
                // An accepted Eir ritual sets the path directly and leaves PathReadyGameTime as it
                // was.
                record.DemigodPath = "Eir";
                VgServer.SaveForModules();
                Log(record, before, record.DemigodPath, "Eir altar");
            }
            VgNet.ToPeer(sender, "VG_EirReply",
                VgNet.Pkg(choice == EirChoice.Ok, VgLang.T(Paths24Rules.EirToken(choice))));
        }

        /// <summary>
        /// These buffers are reused by the zone scan; BloodAltarNear clears both before scanning
        /// and empties the list afterwards.
        /// </summary>
        private static readonly List<ZDO> ScanList = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited =
            new HashSet<ZoneSystem.SectorIndex>();

        internal static bool BloodAltarNear(Vector3 pos, float range)
        {
            if (ZDOMan.instance == null || VgConfig19.BloodAltarPrefab == null)
                return false;
            // The configured prefab name is hashed the same way ZDOs store prefabs, so the scan
            // compares ints.
            int hash = StringExtensionMethods.GetStableHashCode(
                VgConfig19.BloodAltarPrefab.Value);
            ScanList.Clear();
            Visited.Clear();
            try
            {
                Vector2s zone = ZoneSystem.GetZone(pos);
                // Zones are searched in a square around the player's zone, with reach = max(1,
                // ceil(range / 64)). A range of 10 gives reach 1 and a 3 by 3 block; a range of
                // 100 gives reach 2 and a 5 by 5 block.
                int reach = Mathf.Max(1, Mathf.CeilToInt(range / 64f));
                for (int dx = -reach; dx <= reach; dx++)
                    for (int dy = -reach; dy <= reach; dy++)
                        ZDOMan.instance.FindObjects(
                            new Vector2s(zone.x + dx, zone.y + dy), ScanList, Visited);
                foreach (ZDO zdo in ScanList)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (zdo.GetPrefab() != hash) continue;
                    // Zones only narrow the search; the exact distance decides, and the range is
                    // inclusive.
                    if (Vector3.Distance(zdo.GetPosition(), pos) <= range)
                        return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // A failed scan counts as no altar nearby.
                Plugin.Log.LogWarning("Demigod path: blood altar check failed: " + e.Message);
                return false;
            }
            finally { ScanList.Clear(); }
        }

        // ---- the admin command -----------------------------------------------

        internal const string Usage = "$vg_cmd_path_usage";
        internal static string AdminCommand(string[] a)
        {
            PlayerRecord target; string[] rest;
            // Target resolves the named player and returns a message instead when that fails; rest
            // holds the remaining arguments.
            string problem = VgServer.Target(a, Paths24Rules.Command, Usage,
                out target, out rest);
            if (problem != null) return problem;
            string arg = rest.Length > 0 ? rest[0].Trim() : "";
            string before = target.DemigodPath ?? "";
            // "ready" clears the cooldown by setting the ready time to 0 and leaves the path
            // unchanged.
            if (string.Equals(arg, "ready", StringComparison.OrdinalIgnoreCase))
            {
                target.PathReadyGameTime = 0;
                VgServer.SaveForModules();
                return VgLang.T("$vg_cmd_path_ready", target.Name);
            }
            if (string.Equals(arg, "none", StringComparison.OrdinalIgnoreCase))
            {
                target.DemigodPath = "";
                VgServer.SaveForModules();
                Log(target, before, "", "vg path");
                return VgLang.T("$vg_cmd_path_set", target.Name,
                    "$vg_cmd_path_status_none");
            }
            // Any other argument must name a known path. An unknown one returns the usage text;
            // one the player's vampire status and bloodline forbid returns the allowed list, shown
            // with their admin names.
            string chosen = ClanPathRules.CanonicalPath(arg);
            if (chosen == null) return VgLang.T(Usage);
            if (!Paths24Rules.Allowed(chosen, target.IsVampire, target.Bloodline))
                return VgLang.T("$vg_cmd_path_not_allowed", target.Name,
                    DarkGifts35.AdminName(chosen), string.Join(", ",
                    new List<string>(Paths24Rules.AllowedPaths(
                        target.IsVampire, target.Bloodline)).ConvertAll(
                        DarkGifts35.AdminName).ToArray()));
            // An admin set leaves PathReadyGameTime unchanged.
            target.DemigodPath = chosen;
            VgServer.SaveForModules();
            Log(target, before, chosen, "vg path");
            return VgLang.T("$vg_cmd_path_set_strength", target.Name,
                DarkGifts35.AdminName(chosen),
                PercentOf(target).ToString("0.#", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The world-state command's way into the same record: allowed or empty
        /// paths take effect, anything else is reported unchanged.
        /// </summary>
        internal static bool SetByAdmin(PlayerRecord t, string path, string why)
        {
            if (t == null) return false;
            string before = t.DemigodPath ?? "";
            // An empty path clears the path. Otherwise the name is canonicalized, and an unknown
            // or disallowed path returns false without a change.
            string chosen = string.IsNullOrEmpty(path)
                ? "" : ClanPathRules.CanonicalPath(path);
            if (chosen == null || (chosen.Length > 0
                && !Paths24Rules.Allowed(chosen, t.IsVampire, t.Bloodline)))
                return false;
            // Setting the path the player already has returns true without saving or logging.
            if (chosen == before) return true;
            t.DemigodPath = chosen;
            VgServer.SaveForModules();
            Log(t, before, chosen, why);
            return true;
        }

        internal static void Reset()
        {
            // Clears the poll and all per-peer caches, so the next PushStates sends every state
            // afresh.
            Poll.Clear();
            SentSig.Clear();
            SentAt.Clear();
            LastRequest.Clear();
        }
    }
}
