using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.Villages;
using static ZaltaVel.Game.Villages.VvInterop;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game.Vcb51
{
    /// <summary>
    /// P-VAMP-51/52: the game side of the ValheimCityBuilder bridge. The towns the
    /// builder made are read from their ZDOs (no reference to that mod). A
    /// Bloodreaver raid on a watched town waits until the next night, and the
    /// town's townsfolk can witness a vampire.
    /// Everything is off while the mod is missing, so not installing it changes
    /// nothing.
    /// </summary>
    internal static class Vcb51Game
    {
        /// <summary>The key the builder writes on the ZDOs of its buildings.</summary>
        private static readonly int BuildingHash = "anno_bld".GetStableHashCode();

        /// <summary>
        /// Built once on first use and never rebuilt, not even by Reset.
        /// </summary>
        private static int[] _roleHashes;

        internal static bool On => Config51V.On;

        /// <summary>P-VAMP-52: the world builder is installed (safe).</summary>
        internal static bool CityBuilderInstalled => Installed("rusty.valheimcitybuilder");

        /// <summary>P-VAMP-52: World Edit is installed (safe).</summary>
        internal static bool WorldEditInstalled => Installed("rusty.worldedit");

        private static bool Installed(string guid)
        {
            // Any failure while reading the plugin list counts as not installed.
            try { return Chainloader.PluginInfos.ContainsKey(guid); }
            catch { return false; }
        }

        /// <summary>P-VAMP-51: the configured ValheimCityBuilder townsfolk; parsed again when the config value changes.</summary>
        private static List<string> _names;
        /// <summary>
        /// The config text that _names and _prefabHashes were built from. Each call compares
        /// against it, so an edited value is picked up without a restart.
        /// </summary>
        private static string _namesFrom;
        /// <summary>
        /// ServerTick does its work at most once every 5 seconds of Time.time. Reset sets this to 0
        /// so the next tick runs at once.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Keeps NoCreatorKey to one run per server session. Reset clears it.
        /// </summary>
        private static bool _keyDone;
        internal static List<string> Names()
        {
            // A missing config entry reads as empty text, so only the built-in prefab list is
            // used.
            string s = Config51V.ExtraTownsfolkPrefabs?.Value ?? "";
            if (_names == null || _namesFrom != s)
            {
                // The name list and the hash set are rebuilt together, so IsLiveTownsfolk and
                // IsTownsfolkZdo always match the same prefabs.
                _names = Vcb51V.Names(Vcb51V.TownsfolkPrefabs, s);
                _prefabHashes = new HashSet<int>(_names.Select(n => n.GetStableHashCode()));
                _namesFrom = s;
            }
            return _names;
        }
        private static HashSet<int> _prefabHashes;
        private static HashSet<int> PrefabHashes()
        {
            // Called only for its side effect: it refreshes _prefabHashes when the config text has
            // changed.
            Names();
            return _prefabHashes;
        }
        private static int[] RoleHashes()
        {
            if (_roleHashes == null)
                _roleHashes = Vcb51V.RoleKeys.Select(k => k.GetStableHashCode()).ToArray();
            return _roleHashes;
        }

        /// <summary>Any of the builder's role keys set on this character.</summary>
        internal static bool HasRole(ZDO z)
        {
            if (z == null) return false;
            foreach (int h in RoleHashes())
            {
                // A role key may be stored as int, long, string or float. Each form is read with
                // its own sentinel default, and the key counts as set when any form differs from
                // that sentinel. An empty string counts as unset.
                if (z.GetInt(h, int.MinValue) != int.MinValue) return true;
                if (z.GetLong(h, long.MinValue) != long.MinValue) return true;
                if (z.GetString(h, "").Length > 0) return true;
                if (!float.IsNaN(z.GetFloat(h, float.NaN))) return true;
            }
            return false;
        }

        /// <summary>
        /// P-VAMP-51 (41b4): is a live character a townsman: an NPC (no player),
        /// one of the builder's prefabs, and (if the config says so) owns a role.
        /// </summary>
        internal static bool IsLiveTownsfolk(Character c)
        {
            if (c == null || !On || c is Player) return false;
            try
            {
                // The prefab check comes first, before any ZDO access.
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (!Vcb51V.IsListed(prefab, Names())) return false;
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid()) return false;
                ZDO z = nv.GetZDO();
                // A missing config entry means a role key is required.
                bool need = Config51V.RequireRoleKey?.Value ?? true;
                return Vcb51V.IsTownsfolk(true, true, false, c.IsDead(), need,
                    !need || HasRole(z));
            }
            catch { return false; }
        }

        /// <summary>
        /// P-VAMP-52: one ZDO's building type (0 other, 1 warehouse), read from the
        /// builder's key in any of its forms.
        /// </summary>
        internal static int BuildingType(ZDO z)
        {
            // A null ZDO, or any read failure, gives 0 (other).
            if (z == null) return 0;
            try
            {
                return Vcb51V.BuildingType(
                    z.GetInt(BuildingHash, int.MinValue),
                    z.GetLong(BuildingHash, long.MinValue),
                    z.GetString(BuildingHash, ""));
            }
            catch { return 0; }
        }

        /// <summary>P-VAMP-52: a ZDO of a town's warehouse.</summary>
        internal static bool IsWarehouseZdo(ZDO z)
            => On && z != null && BuildingType(z) == 1;

        internal static float Radius
            => Config51V.TownRadius?.Value ?? 45f;

        /// <summary>
        /// P-VAMP-52: the builder's buildings and the Seers within the radius.
        /// Also fills the warehouses when a list is given (for the raids).
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly List<Camps43b.Waiting> Waits = new List<Camps43b.Waiting>();

        /// <summary>
        /// Scan and Visited are shared static buffers. They are cleared on entry, so this must not
        /// be called again while a call is still running.
        /// </summary>
        internal static List<Vcb51V.TownZdo> TownZdos(Vector3 pos, float radius, List<ZDO> warehouses = null)
        {
            var found = new List<Vcb51V.TownZdo>();
            if (ZDOMan.instance == null) return found;
            Scan.Clear();
            Visited.Clear();
            Vector2s pzc = ZoneSystem.GetZone(pos);
            // The zones are 64 m wide, and the loop covers every zone the radius can reach. For
            // example, radius 45 gives span 1 (3x3 zones), and radius 90 gives span 2 (5x5 zones).
            int span = Mathf.CeilToInt(radius / 64f);
            for (int dx = -span; dx <= span; dx++)
                for (int dz = -span; dz <= span; dz++)
                    ZDOMan.instance.FindObjects(
                        new Vector2s(pzc.x + dx, pzc.y + dz), Scan, Visited);
            foreach (ZDO z in Scan)
            {
                if (z == null || !z.IsValid()) continue;
                Vector3 o = z.GetPosition();
                // The scanned zones reach past the circle at their corners, so each ZDO is
                // filtered again by flat distance.
                if (Vcb51V.Flat(o.x, o.z, pos.x, pos.z) > radius) continue;
                // P-VAMP-52C/57: a Seer counts too, unless it is held captive.
                bool seer = SettlerPrefabs.IsSeerHash(z.GetPrefab()) && !Settlers43b4.IsCaptiveZdo(z);
                // A Seer is kept with type 0. Any other ZDO whose type is 0 is dropped.
                int type = seer ? 0 : BuildingType(z);
                if (type == 0 && !seer) continue;
                found.Add(new Vcb51V.TownZdo { X = o.x, Y = o.y, Z = o.z, Type = type, Seer = seer });
                // Only warehouses go into the list. Seers never do.
                if (warehouses != null && type == 1) warehouses.Add(z);
            }
            // The buffer is emptied so it holds no ZDO references between calls.
            Scan.Clear();
            return found;
        }

        /// <summary>
        /// P-VAMP-52: the nearest builder warehouse within the radius as a town
        /// anchor, when the player has no anchor of their own.
        /// </summary>
        internal static bool FindTownAnchor(Vector3 playerPos, float radius, bool hasOwnAnchor, out Vector3 anchor)
        {
            // The anchor is Vector3.zero whenever this returns false.
            anchor = Vector3.zero;
            // The player's own anchor always wins over a builder warehouse.
            if (!On || hasOwnAnchor) return false;
            List<Vcb51V.TownZdo> all = TownZdos(playerPos, radius);
            // -1 when no warehouse lies within the radius.
            int wi = Vcb51V.NearestOfType(all, playerPos.x, playerPos.z, radius, 1);
            if (!Vcb51V.UseTownAnchor(true, false, wi >= 0)) return false;
            anchor = new Vector3(all[wi].X, all[wi].Y, all[wi].Z);
            return true;
        }

        private static int Day => EnvMan.instance == null ? 0 : EnvMan.instance.GetCurrentDay();

        /// <summary>
        /// P-VAMP-51 P.5/52: a Bloodreaver raid held until the next night when the
        /// target player's town is watched (by a Seer or by watchtowers near its
        /// warehouse). True: the town is warned and the raid waits; false: the
        /// raid goes on as usual.
        /// </summary>
        internal static bool WatchHolds(string kind, RaidTarget t, string baseKey)
        {
            // Only raids of kind "raiders" can be held.
            if (!On || t == null || kind != "raiders") return false;
            float r = Radius;
            var ws = new List<ZDO>();
            // The scan uses twice the radius because the warehouse may be up to r from the anchor,
            // and its watchers may be a further r beyond it. For example, with r = 45, a warehouse
            // 40 m out can have a watcher 85 m from the anchor.
            List<Vcb51V.TownZdo> all = TownZdos(t.AnchorPos, r * 2f, ws);
            int wi = Vcb51V.NearestOfType(all, t.AnchorPos.x, t.AnchorPos.z, r, 1);
            if (wi < 0) return false;
            Vcb51V.TownZdo w = all[wi];
            // TownZdo holds only coordinates, so the warehouse's ZDO is matched by position,
            // within 0.01 m.
            ZDO wz = ws.FirstOrDefault(z => Vcb51V.Flat(z.GetPosition().x, z.GetPosition().z,
                w.X, w.Z) < 0.01f);
            // The town is keyed by the warehouse ZDO's uid. When no ZDO matched, it falls back to
            // a key built from the position.
            string town = wz != null ? wz.m_uid.ToString()
                : Vcb51V.TownKey(w.X, w.Z).ToString(CultureInfo.InvariantCulture);
            // Only one wait per town. A further raid on a town that is already waiting is held
            // again, but it adds no new entry and sends no second warning.
            bool waiting = Waits.Any(x => x.Banner == town);
            int seers = Vcb51V.CountWithin(all, w.X, w.Z, r, 0, true);
            int towers = Vcb51V.CountWithin(all, w.X, w.Z, r, 24, false);
            // A town that is already waiting is not checked for watchers again.
            bool watches = !waiting
                && Vcb51V.TownWatches(seers, towers, Config51V.WatchtowersWarn?.Value ?? true);
            Camps43b.SeerVerdict v = Camps43b.SeerCheck(true, true, watches, waiting);
            if (v == Camps43b.SeerVerdict.NotWatched) return false;
            if (v == Camps43b.SeerVerdict.AlreadyWaiting) return true;
            Waits.Add(new Camps43b.Waiting
            {
                Banner = town,
                BaseKey = baseKey ?? "",
                TargetName = t.Name ?? "",
                TargetPlayerId = t.PlayerId,
                AnchorX = t.AnchorPos.x, AnchorY = t.AnchorPos.y, AnchorZ = t.AnchorPos.z,
                RaidNight = VgServer.HeldRaidNight87()
            });
            // The warning goes out only when the wait is first created.
            Warn(new Vector3(w.X, w.Y, w.Z), t.PlayerId);
            Plugin.Log.LogInfo("ValheimCityBuilder town watch (" +
                (seers > 0 ? "seer" : "watchtower") + "): the Bloodreaver raid on " +
                t.Name + "'s town waits until the next night (warned).");
            return true;
        }

        /// <summary>P-VAMP-51: warns the players near the town and the raid's target.</summary>
        private static void Warn(Vector3 warehouse, long targetPlayerId)
        {
            // A missing config entry gives 60 m.
            float r = Module43b4.SeerWarningRadius?.Value ?? 60f;
            // The target is warned wherever they are. Other players are warned only when they are
            // near the warehouse.
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
                if ((o.Zdo != null && Vector3.Distance(o.Zdo.GetPosition(), warehouse) <= r) ||
                    o.PlayerId == targetPlayerId)
                    VgNet.ToPeer(o.Uid, "VG_Message",
                        VgNet.Pkg("$vg_l51v_town_watch"));
        }

        /// <summary>P-VAMP-51: starts held raids when their night comes; without the bridge, the waits end.</summary>
        internal static void ServerTick()
        {
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 5f;
            // This runs before the empty check, so the key is handled even when nothing waits.
            NoCreatorKey();
            if (Waits.Count == 0) return;
            // Turning the bridge off drops the held raids without starting them.
            if (!On)
            {
                Waits.Clear();
                return;
            }
            int day = Day;
            bool night = EnvMan.IsNight();
            IRaidKind kind = RaidScheduler.KindOf("raiders");
            GenerationRegister gen = VgServer.RegisterForModules;
            // The loop walks a copy because entries are removed during it.
            foreach (Camps43b.Waiting w in Waits.ToList())
            {
                if (Camps43b.WaitExpired(day, w.RaidNight)) { Waits.Remove(w); continue; }
                if (!Camps43b.WaitOver(day, night, w.RaidNight)) continue;
                // The wait is kept until the raid kind and the register are available.
                if (kind == null || gen == null) continue;
                VgServer.ModuleOnline target = VgServer.OnlineForModules()
                    .FirstOrDefault(x => x.PlayerId == w.TargetPlayerId);
                // An offline target keeps the wait, until it expires.
                if (target == null || target.Zdo == null) continue;
                // A target who has become a vampire is no longer raided, and the wait is dropped.
                if (VgState.IsVampire(target.Zdo) || VgState.VampirizmVampire(target.Zdo))
                { Waits.Remove(w); continue; }
                // A raid already active on the same base holds this one back until that raid ends.
                if (RaidScheduler.Active.Exists(a => a.BaseKey == w.BaseKey)) continue;
                var tgt = new RaidTarget
                {
                    Uid = target.Uid,
                    PlayerId = target.PlayerId,
                    Name = target.Name,
                    PlayerPos = target.Zdo.GetPosition(),
                    AnchorPos = new Vector3(w.AnchorX, w.AnchorY, w.AnchorZ),
                    IsVampire = false
                };
                // The wait is removed before the start, so each wait starts at most one raid.
                Waits.Remove(w);
                RaidScheduler.Start(gen, kind, tgt, w.BaseKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }

        /// <summary>P-VAMP-52: once on the server, checks (and when configured sets) the cb_nocreator world key and reports it.</summary>
        private static void NoCreatorKey()
        {
            // This runs on the server only, and only once per session.
            if (_keyDone || ZoneSystem.instance == null || ZNet.instance == null
                || !ZNet.instance.IsServer()) return;
            _keyDone = true;
            try
            {
                ZoneSystem z = ZoneSystem.instance;
                bool on = z.GetGlobalKey("cb_nocreator");
                bool set = false;
                // The key is set only when it is missing and the config allows it. A missing
                // config entry means it is not set.
                if (!on && (Config51V.ServerSetsNoCreatorKey?.Value ?? false))
                {
                    z.SetGlobalKey("cb_nocreator");
                    set = true;
                }
                // Nothing is reported when the key was not set here and neither World Edit nor the
                // bridge is in use, even if the key is already on.
                if (!set && !WorldEditInstalled && !On)
                    return;
                string line = Vcb51V.NoCreatorLine(on || set, set);
                if (line != null)
                    HealthHooks.Report("world", line);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("World Edit key check failed: " + e.Message);
            }
        }

        internal static void Reset()
        {
            Waits.Clear();
            _keyDone = false;
            _nextTick = 0f;
            // Clearing _names also rebuilds the prefab hash set on its next use.
            _names = null;
        }

        /// <summary>
        /// P-VAMP-52: the facts of a vampire report inside a builder town, with its
        /// witnesses; the range is the configured town radius.
        /// </summary>
        internal static VillageRules.RevealReportFacts TownReportFacts(
            VillageRules.RevealReportFacts reported, ZDO warehouse,
            Vector3 vampire, List<ZDOID> witnesses)
        {
            // warehouse must not be null.
            Vector3 anchor = warehouse.GetPosition();
            float radius = Radius;
            var f = Vcb51V.TownReport(reported.SenderIsVampire, reported.Reason,
                reported.ReportedKey, true, anchor.x, anchor.z, radius,
                VillageRules.Distance2D(vampire.x, vampire.z, anchor.x, anchor.z),
                reported.ExtraMeters);
            foreach (ZDOID zid in witnesses)
            {
                // A missing witness ZDO still counts as a witness, reported as not existing, at
                // distance measured from (0, 0).
                ZDO z = zid.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(zid);
                Vector3 p = z != null ? z.GetPosition() : Vector3.zero;
                f.Witnesses.Add(Vcb51V.Witness(z != null, z != null && z.GetLong(ZDOVars.s_playerID, 0L) != 0L,
                        IsTownsfolkZdo(z),
                        VillageRules.Distance2D(p.x, p.z, anchor.x, anchor.z)));
            }
            return f;
        }

        /// <summary>P-VAMP-52: the townsfolk check on a bare ZDO (no components on a distant ZDO).</summary>
        internal static bool IsTownsfolkZdo(ZDO z)
        {
            if (z == null || !On) return false;
            try
            {
                // A distant ZDO has no components, so the prefab is matched by hash.
                if (!PrefabHashes().Contains(z.GetPrefab())) return false;
                bool need = Config51V.RequireRoleKey?.Value ?? true;
                // A ZDO with a player id is never townsfolk. The dead flag is read from the ZDO.
                return Vcb51V.IsTownsfolk(true, true,
                    z.GetLong(ZDOVars.s_playerID, 0L) != 0L, z.GetBool(ZDOVars.s_dead, false),
                    need, !need || HasRole(z));
            }
            catch { return false; }
        }

        /// <summary>
        /// P-VAMP-51 (41b4): townsfolk of a builder town who see the player are
        /// reported as witnesses, like those of a village. Adds nothing while the
        /// mod is off.
        /// </summary>
        internal static void AddTownWitnesses(Player p, float extraMeters, List<VillageClient.WitnessReport> into)
        {
            if (p == null || into == null || !On) return;
            try
            {
                Vector3 pos = p.transform.position;
                float r = Radius;
                var all = new List<ZDO>();
                // The scan is widened by extraMeters and collects warehouses only. Each warehouse
                // then acts as the centre of its own town.
                TownZdos(pos, r + extraMeters, all);
                if (all.Count == 0) return;
                List<Character> chars = null;
                foreach (ZDO z in all)
                {
                    Vector3 a = z.GetPosition();
                    if (!Vcb51V.InBand(
                            VillageRules.Distance2D(pos.x, pos.z, a.x, a.z), r, extraMeters))
                        continue;
                    VillageInfo v = new VillageInfo
                    {
                        Stone = z.m_uid, // the ZDO uid doubles as a village id
                        Key = Vcb51V.TownKey(a.x, a.z),
                        Center = a,
                        Radius = r,
                        Name = ""
                    };
                    VillageClient.WitnessReport found = null;
                    // All characters are fetched once, and only when a warehouse passes the band
                    // check.
                    chars = chars ?? Character.GetAllCharacters();
                    foreach (Character c in chars)
                    {
                        if (c == null || c == p || !IsLiveTownsfolk(c)) continue;
                        Vector3 q = c.transform.position;
                        if (!VillageRules.WitnessInside(VillageRules.Distance2D(q.x, q.z, a.x, a.z), r))
                            continue;
                        BaseAI ai = c.GetComponent<BaseAI>();
                        if (ai == null || !ai.CanSeeTarget(p)) continue;
                        // One report per town, created only when the first townsman sees the
                        // player.
                        if (found == null)
                        {
                            found = new VillageClient.WitnessReport { Village = v };
                            into.Add(found);
                        }
                        // At most 8 witness ids go into each town's report.
                        if (found.Witnesses.Count < 8)
                            found.Witnesses.Add(c.m_nview.GetZDO().m_uid);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("VCB town witness check: " + e.Message);
            }
        }

        internal static void ReportHealth()
        {
            try
            {
                bool installed = CityBuilderInstalled;
                bool edit = WorldEditInstalled;
                // Nothing is reported when neither mod is installed and the bridge is off.
                if (!installed && !edit && !On)
                    return;
                HealthHooks.Report("partner",
                    Vcb51V.HealthLine(installed, edit, On));
            }
            catch (Exception e)
            {
                HealthHooks.Report("partner",
                    "ValheimCityBuilder: check failed (" + e.GetBaseException().Message + ")");
            }
        }
    }
}
