/*
 * Runs the starter quests on the server: Quests67Engine lazily loads a Quests67Server for the
 * current world from a text file next to the world save, and the feat, race-choice, spawn-reset,
 * trader and admin command paths all hand their events to it. Before most engine calls the code
 * refreshes _online with CollectOnline. TickQuests67 ticks the engine on every heart pass and
 * every 5 seconds runs the shelter or garlic world checks the engine asks for. TryNearest67 finds
 * the settlement nearest a home town so a trader talk can be matched to the player's home
 * settlement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.Quests67;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Quests67;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;

/* Starter quests. Issuing, progression and rewards are the server's; the client only reports the
   trader it talks to. The quest state is kept beside the world save in <world>.vampgen.quests67.txt. */
namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /* ---- load, save, narration ---- */

        internal static void RegisterRpcs67Quests(ZRoutedRpc rpc)
        {
            // The trader report goes to the server; state and rewards go back to clients.
            VgNet.Server(rpc, "VG_L67q_Trader", OnTrader67Quests);   //  Trader: id
            VgNet.Client(rpc, "VG_L67q_State", QuestsClient67.OnState);
            VgNet.Client(rpc, "VG_L67q_Give", QuestsClient67.OnGive);
        }

        /// <summary>Subscribes the quests to the feats channel and installs the client side.</summary>
        internal static void Install67Quests()
        {
            Feats67.Listen(OnFeat67Quests);
            QuestsClient67.Install();
        }

        private static void OnFeat67Quests(Feat67 f)
        {
            // The engine is null until the register is loaded, so feats arriving earlier are
            // dropped.
            var quests = Quests67Engine();
            if (quests == null) { return; }
            _online = CollectOnline();
            quests.OnFeat(f);
        }

        internal static void Reset67Quests()
        {
            // After a reset the next Quests67Engine call builds a new engine and reads the store
            // from disk again.
            _quests67?.Clear();
            _quests67 = null;
            _quests67World = null;
            _quests67ScanAt = 0;
            Nearest67.Clear();
            QuestsClient67.Reset();
        }

        /// <summary>
        /// Example: _path "a/b.vg" and world "W" give "a/W.vampgen.quests67.txt"; with no _path the
        /// engine starts with an empty store.
        /// </summary>
        private static string Quests67Path() => string.IsNullOrEmpty(_path)
            ? null : Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vampgen.quests67.txt");

        internal static Quests67Server Quests67Engine()
        {
            if (_register == null) { return null; }                 // vampires load first
            // The engine is cached per world; a world change builds a new one.
            if (_quests67 != null && _quests67World == _world) { return _quests67; }
            var store = new QuestStore67();
            string path = Quests67Path();
            try
            {
                if (path != null && File.Exists(path))
                {
                    // A store that fails to read or parse is logged and replaced by an empty one.
                    store = QuestStore67.Parse(File.ReadAllText(path, Encoding.UTF8));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Starter quest store unreadable (chains start again with the next race choice): " + ex.Message); }
            _quests67 = new Quests67Server(new Quests67Host(), store);
            _quests67World = _world;
            Plugin.Log.LogInfo(string.Format("Starter quests: {0} character(s) have a starter chain in this world.", store.Count));
            return _quests67;
        }

        private static void Quests67Chosen(long playerId, string name, string town, string mode)
        {
            _online = CollectOnline();
            Quests67Engine()?.OnChosen(playerId, name, town, mode);
        }

        private static void Quests67SpawnReset(long playerId, string adminName)
        {
            _online = CollectOnline();
            Quests67Engine()?.OnSpawnReset(playerId, adminName);
        }

        /// <summary>Heart pass (server): ticks the quests and, every 5 seconds, runs the world checks the
        /// players' current steps ask for (shelter or garlic).</summary>
        private static void TickQuests67()
        {
            var quests = Quests67Engine();
            if (quests == null) { return; }
            quests.Tick();
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _quests67ScanAt) { return; }
            // The next scan time is set before the settings check, so a disabled quest setting is
            // also checked only every 5 seconds.
            _quests67ScanAt = now + 5.0;
            var settings = Config67Quests.Settings();
            if (!settings.Enabled) { return; }
            // Iterates over a copy so _online may be replaced during the checks.
            foreach (var o in _online.ToArray())
            {
                // NeedsScan reports the kind of check: 2 means shelter and 4 means garlic; other
                // kinds run nothing.
                if (o?.Zdo == null || !quests.NeedsScan(o.PlayerId, out int kind)) { continue; }
                try
                {
                    // Each player's check has its own try, so one failure does not skip the other
                    // players.
                    if (kind == 2) { ScanShelter67(quests, o.PlayerId, quests.Get(o.PlayerId)?.Town, settings.NearHomeRadius, o.Zdo.GetPosition()); }
                    else if (kind == 4) { ScanGarlic67(quests, o.PlayerId, o.Zdo.GetPosition()); }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Starter quests: world check failed: " + ex.Message); }
            }
        }

        /// <summary>Shelter check around the player's home town (or 40 m around the player when the town
        /// is not placed): a workbench built by the player, or a bed built and owned by the player.</summary>
        private static void ScanShelter67(Quests67Server e, long playerId, string town, float radius, Vector3 player)
        {
            // When the home town is not placed, the search moves to the player and the radius is
            // fixed at 40 m.
            if (!TryHome67(town, out var center)) { center = player; radius = 40f; }
            var beds = BedHashes67();
            bool bench = false, bed = false;
            foreach (var z in ZdosNear_b5(center, radius).ToArray())
            {
                // Only pieces the player created count.
                if (z.GetLong(ZDOVars.s_creator, 0) != playerId) { continue; }
                int prefab = z.GetPrefab();
                if (prefab == WorkbenchHash67) { bench = true; }
                else if (beds.Contains(prefab) && z.GetLong(ZDOVars.s_owner, 0) == playerId) { bed = true; }
            }
            // The engine is told only when at least one of the two was found.
            if (bench || bed) { e.OnShelter(playerId, bench, bed); }
        }

        /// <summary>Garlic check: a garlic piece built by the player within 40 m.</summary>
        private static void ScanGarlic67(Quests67Server e, long playerId, Vector3 at)
        {
            // The first matching garlic piece reports the planting and ends the search.
            foreach (var z in ZdosNear_b5(at, 40f).ToArray())
            {
                if (z.GetPrefab() != GarlicHash67 || z.GetLong(ZDOVars.s_creator, 0) != playerId) { continue; }
                e.OnGarlicPlanted(playerId);
                return;
            }
        }

        /// <summary>The bed prefab hashes: "bed", "piece_bed02" and every scene prefab with a Bed
        /// component. Cached once filled.</summary>
        private static HashSet<int> BedHashes67()
        {
            // The set always holds the two named beds, so after the first call it is always
            // returned from the cache.
            if (_bedHashes67 != null && _bedHashes67.Count > 0) { return _bedHashes67; }
            var set = new HashSet<int> { StringExtensionMethods.GetStableHashCode("bed"), StringExtensionMethods.GetStableHashCode("piece_bed02") };
            var scene = ZNetScene.instance;
            if (scene?.m_prefabs != null)
            {
                foreach (var g in scene.m_prefabs)
                {
                    if (g != null && g.GetComponent<Bed>() != null) { set.Add(StringExtensionMethods.GetStableHashCode(g.name)); }
                }
            }
            return _bedHashes67 = set;
        }

        /// <summary>Where the given home town is placed, if it is.</summary>
        private static bool TryHome67(string town, out Vector3 at)
        {
            at = Vector3.zero;
            var def = Logic.HomeTowns60.HomeTowns60.DefOfTown(town);
            return def != null && HomeTowns60Game.HomeTowns60Game.TryPlaced(def, out at);
        }

        /// <summary>The nearest settlement heart or active site to the player's home town (farther than
        /// 64 m), cached per town for 30 seconds.</summary>
        private static bool TryNearest67(string town, out Vector3 at)
        {
            at = Vector3.zero;
            // Needs a town, active settlements and a placed home town.
            if (town == null || !SettlementsModule43.Active || !TryHome67(town, out var home)) { return false; }
            double now = Time.realtimeSinceStartupAsDouble;
            // Results, including "none found", are reused for 30 seconds per town.
            if (Nearest67.TryGetValue(town, out var hit) && now - hit.Key < 30.0)
            {
                if (hit.Value == null) { return false; }
                at = hit.Value.Value;
                return true;
            }
            // Called so that the heart and site lists read below are filled.
            Places43b3();
            Vector3? best = null;
            float bestD = float.MaxValue;
            // Hearts are accepted by prefab; sites only with a site state of 1.
            foreach (var z in _hearts43b3) { Consider67(z, z != null && z.IsValid() && z.GetPrefab() == HeartHash43, home, ref best, ref bestD); }
            foreach (var z in _sites43b3) { Consider67(z, z != null && z.IsValid() && z.GetInt("vg_site_state", 0) == 1, home, ref best, ref bestD); }
            Nearest67[town] = new KeyValuePair<double, Vector3?>(now, best);
            if (best == null) { return false; }
            at = best.Value;
            return true;
        }

        /// <summary>One candidate for TryNearest67: accepted, farther than 64 m from home, and nearer
        /// than the best so far.</summary>
        private static void Consider67(ZDO z, bool ok, Vector3 home, ref Vector3? best, ref float bestD)
        {
            if (!ok) { return; }
            var p = z.GetPosition();
            float d = SettlementServer43.Flat(p.x, p.z, home.x, home.z);
            // Example: home at the origin with candidates at 50, 120 and 90 m flat: 50 is skipped
            // as too close, 120 becomes best, then 90 replaces it.
            if (d <= 64f || d >= bestD) { return; }
            bestD = d;
            best = p;
        }

        private static void OnTrader67Quests(long sender, ZPackage pkg)
        {
            var traderZdoId = pkg.ReadZDOID();
            var quests = Quests67Engine();
            // Nothing is done unless the engine exists, the sender is ready as a player and
            // AllowReport accepts this report key.
            if (quests == null || !Ready(sender, out var o, out var rec) || !AllowReport(sender, "q67-trader")) { return; }
            var tz = traderZdoId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(traderZdoId);
            // Real means the object is a trader prefab and settlements are active; the distance
            // stays NaN otherwise.
            bool real = tz != null && tz.GetPrefab() == TraderHash67 && SettlementsModule43.Active;
            float dist = real && o.Zdo != null ? Vector3.Distance(o.Zdo.GetPosition(), tz.GetPosition()) : float.NaN;
            bool isTrader = false;
            Vector3 at = Vector3.zero;
            // A real trader counts only when its position maps to a mission place with a site, and
            // the site's position is used from then on.
            if (real && PlaceOf43b3(tz.GetPosition(), out var site) != Logic.Settlements43.MissionPlace43.None && site != null)
            {
                isTrader = true;
                at = site.GetPosition();
            }
            string town = quests.Get(o.PlayerId)?.Town;
            // Home means the trader's site lies within 1 m of the settlement nearest the player's
            // home town, that is, it is that settlement.
            bool home = isTrader && TryNearest67(town, out var nearest) && SettlementServer43.Flat(nearest.x, nearest.z, at.x, at.z) < 1f;
            quests.OnTraderTalk(o.PlayerId, real, dist, isTrader, at.x, at.z, home);
        }

        private static string RunCommand67Quests(OnlinePlayer self, string sub, string[] a)
        {
            // Null means this subcommand is not handled here.
            if (sub != "quest") { return null; }
            var quests = Quests67Engine();
            if (quests == null) { return "$vg_cmd_server_not_ready"; }
            string usage = VgLang.T("$vg_l67quests_usage", NameUsage);
            // At least three words are needed: the command word, the operation and a target.
            if (a.Length < 3) { return usage; }
            string op = a[1].ToLowerInvariant();
            if (op != "status" && op != "reset") { return usage; }
            // The target words are rebuilt behind "quest" so Target reads them as a command with
            // the operation removed.
            var rest = new List<string> { "quest" };
            for (int i = 2; i < a.Length; i++) { rest.Add(a[i]); }
            string err = Target(rest.ToArray(), Quest67Spec, usage, out var rec, out _);
            if (err != null) { return err; }
            _online = CollectOnline();
            if (op == "status") { return quests.AdminStatus(rec.PlayerId, rec.Name); }
            // The reset records the admin's name, which is null when no player issued it.
            return quests.AdminReset(rec.PlayerId, rec.Name, self?.Name);
        }
    }
}
