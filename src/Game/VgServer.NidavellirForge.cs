/*
 * Runs the server side of Nidavellir, the underground city: the forge's goods, the ore piles in
 * its mines, the board's mine missions, Bloodreaver break-ins, the Dark Lake's boat and fish, and
 * the people pass. TickForge100 makes goods on every call. At most once every ten seconds it also
 * gathers the role strings of nearby ZDOs and passes them, with the current day, to the station,
 * ore, spot and break-in passes, each in its own try block. Progress lives in static fields and in
 * string-keyed values on the heart ZDO. World points are built from the city origin's x and z,
 * with heights measured from a base of 4000.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using UnityEngine;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ===== Nidavellir, the forge =====

        // every tick the forge-heart makes iron, black metal and tools into the heart's
        // trader stock; every ten seconds the player forge, the ore piles, the mine
        // missions' spots and the break-in are seen to
        // ([ZaltaVel.Logic/Nidavellir100/Forge100.cs]).
        private static void TickForge100(UnityEngine.Vector3 origin, float step)
        {
            // Nothing runs until the ZDO, scene and environment managers exist and the settlements
            // module is active.
            if (ZDOMan.instance == null || ZNetScene.instance == null || EnvMan.instance == null
                || !ZaltaVel.Settlements.SettlementsModule43.Active) return;
            var heart = _people100Heart;
            // The heart must also be marked seeded, so that none of the forge's passes run before
            // the city's people are set up.
            if (heart == null || !heart.IsValid() || !heart.GetBool("vg_p100_seeded", false)) return;

            // The unscaled real-time clock drives both production's elapsed time and the
            // ten-second throttle below.
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            try { Produce100(heart, origin, now); }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100 forge goods: " + e.Message); }

            // Setting the next pass ten seconds ahead means the passes below run at most once per
            // ten seconds, however often this is called.
            if (now < _forge100Pass) return;
            _forge100Pass = now + 10d;
            HashSet<string> roles;
            // The scan centre keeps the origin's x and z but puts y at 0, with a radius of 96.
            List<ZDO> near = new List<ZDO>(ZdosNear_b5(new UnityEngine.Vector3(origin.x, 0f, origin.z), 96f));
            // Roles are the non-empty vg role strings of the scanned ZDOs, compared ordinally with
            // duplicates merged. The station and ore passes use them to skip things that already
            // stand.
            roles = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZDO z in near)
            {
                string r = z.GetString(RoleHash100, "");
                if (r.Length > 0) roles.Add(r);
            }
            // The day is read once, so the ore and break-in passes see the same day within a pass.
            long day = EnvMan.instance.GetCurrentDay();
            // Each pass has its own try block, so a failure is logged and the passes after it
            // still run.
            try { Station100(origin, roles); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the player forge: " + e.Message); }
            try { Ore100Pass(origin, heart, roles, day); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the ore piles: " + e.Message); }
            try { Spots100(origin, heart); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the mine missions' spots: " + e.Message); }
            try { BreakIn100Pass(origin, heart, day); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the break-in: " + e.Message); }
        }

        private static UnityEngine.Vector3 W100(UnityEngine.Vector3 origin, float x, float y, float z)
        {
            // The origin's own height is ignored. For example, origin (100, 30, 200) with offsets
            // (5, 2, -3) gives (105, 4002, 197).
            return new UnityEngine.Vector3(origin.x + x, 4000f + y, origin.z + z);
        }

        // the player forge, once: a "forge" at the forge layout's "forge:station" mark, so a
        // login finds it still standing
        // ([ZaltaVel.Logic/Nidavellir100/CityPlan100.cs]).
        private static void Station100(UnityEngine.Vector3 origin, HashSet<string> roles)
        {
            // If a ZDO with the "forge:station" role is already near, nothing is made. This is
            // what keeps the forge to a single copy.
            if (roles.Contains("forge:station")) return;
            // If the layout has no "forge:station" mark, the method returns without a message.
            CityMark100 m; if (!Layouts100.Marks(Layouts47.Layouts47Game.Get("nidavellir-forge")).TryGetValue("forge:station", out m)) return;
            // Make100 returns something other than null on success, and only then is the placement
            // logged.
            if (Make100("forge", W100(origin, m.X, m.Y, m.Z), m.Yaw, "forge:station", false) != null)
                Plugin.Log.LogInfo(string.Format("P-VAMP-100: the player forge ({0}) stands in the forge-deep at ({1:0},{2:0}).",
                    "forge", origin.x + m.X, origin.z + m.Z));
        }

        // the heart decides: the output lands in the trader stock, at a pace set by the
        // nearest player's distance
        // ([ZaltaVel.Logic.Nidavellir100/Forge100.cs]).
        private static void Produce100(ZDO heart, UnityEngine.Vector3 origin, double now)
        {
            // The state is parsed from the heart only once. After that the in-memory copy is
            // authoritative and is written back below.
            if (_forge100State == null) _forge100State = ForgeState100.Parse(heart.GetString("vg_p100_forge", ""));
            // While _forge100Last is negative, as before the first call, dt is 0, so time from
            // before the first call yields nothing.
            double dt = _forge100Last < 0 ? 0d : now - _forge100Last; _forge100Last = now;
            // This is the nearest online player's flat distance to the origin. It stays at
            // float.MaxValue when no one is online.
            float near = float.MaxValue;
            foreach (var o in _online) if (o != null && o.Zdo != null)
            { var q = o.Zdo.GetPosition(); near = Math.Min(near, (float)SettlementServer43.Flat(q.x, q.z, origin.x, origin.z)); }
            float delay = Forge100.Pace(60f, VillageLife54.TickSeconds(60f, near));
            // If the environment reports a day length of zero or less, 1800 seconds is used
            // instead.
            double len = (EnvMan.instance.m_dayLengthSec > 0) ? (double)EnvMan.instance.m_dayLengthSec : 1800d;
            var made = Forge100.Make(_forge100State, dt, len, delay, Config100Forge.IronPerDay, Config100Forge.BlackMetalPerDay, Config100Forge.ToolsPerDay);
            long day = EnvMan.instance.GetCurrentDay();
            // On the first call after the day changes, the previous day's totals are logged and
            // then cleared. The first day seen (_forge100Day < 0) logs nothing.
            if (_forge100Day != day)
            {
                if (_forge100Day >= 0 && Forge100Today.Count > 0)
                {
                    // For example, totals {Iron: 3, Tools: 1} read "3 Iron, 1 Tools". Tabs are
                    // replaced below so the log line keeps its tab-separated fields.
                    string s = string.Join(", ", Forge100Today.Select(kv => kv.Value + " " + kv.Key));
                    Plugin.Log.LogInfo(string.Format("P-VAMP-100: Nidavellir's forge-heart made {0} on day {1} (into the stores; the trader sells them).", s, _forge100Day));
                    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tnidavellir_forge\tday={1}\tmade={2}", DateTime.UtcNow, _forge100Day, s.Replace('\t', ' ')));
                }
                Forge100Today.Clear(); _forge100Day = day;
            }
            if (made.Count > 0)
            {
                string siteId = SiteIdOfAnchor54_6(heart, false);
                // Each item goes into the site's trader stock tagged "chain" and is added to the
                // day's running total.
                foreach (var kv in made) { VillageLife54.AddTraderStock(siteId, kv.Key, kv.Value, "chain"); int p; Forge100Today[kv.Key] = (Forge100Today.TryGetValue(kv.Key, out p) ? p : 0) + kv.Value; }
            }
            // The state is packed when something was made, or at least every 60 seconds. The heart
            // is written only when the packed text differs from what it holds.
            if (made.Count > 0 || now - _forge100Saved >= 60)
            {
                _forge100Saved = now; string s = _forge100State.Pack();
                if (heart.GetString("vg_p100_forge", "") != s) { Own43(heart); heart.Set("vg_p100_forge", s); }
            }
        }

        // the mines' ore piles: when a refill is due, the missing ones come back (mudpiles
        // for iron, marble piles otherwise)
        // ([ZaltaVel.Logic/Nidavellir100/Ore100.cs]).
        private static void Ore100Pass(UnityEngine.Vector3 origin, ZDO heart, HashSet<string> roles, long day)
        {
            // The default of -1 stands for never refilled.
            long last = heart.GetLong("vg_p100_ore_day", -1L);
            if (!Ore100.RefillDue(day, last, Config100Forge.RefillDays)) return;
            // Only layout marks whose data starts with "ore:" count as pile spots.
            List<CityMark100> wanted = Layouts100.Marks(Layouts47.Layouts47Game.Get("nidavellir-mines")).Values
                .Where(m => m.Data.StartsWith("ore:", StringComparison.Ordinal)).ToList();
            if (wanted.Count == 0) return;
            int made = 0, skipped = 0;
            foreach (string role in Ore100.Missing(wanted.Select(m => m.Data), roles))
            {
                // If two marks share the same role, each missing role uses the first mark found.
                CityMark100 m = wanted.First(x => x.Data == role);
                // Roles starting with "ore:iron" get a mudpile, and every other ore role gets a
                // marble pile.
                string prefab = role.StartsWith("ore:iron", StringComparison.Ordinal) ? "mudpile" : "VG_MarblePile100";
                if (ZNetScene.instance.GetPrefab(prefab) == null) { skipped++; continue; }  // absent prefabs are skipped
                if (Make100(prefab, W100(origin, m.X, m.Y, m.Z), m.Yaw, role, false) != null) made++;
            }
            // The day is recorded even when piles were skipped or none were made, so skipped piles
            // wait for the next due refill.
            Own43(heart); heart.Set("vg_p100_ore_day", day);
            if (made > 0 || skipped > 0)
            {
                Plugin.Log.LogInfo(string.Format("P-VAMP-100: the mines were filled on day {0}: {1} ore pile(s) came back{2}; next fill in {3} in-game days.",
                    day, made, skipped > 0 ? (", " + skipped + " skipped (prefab missing)") : "", Config100Forge.RefillDays));
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tnidavellir_ore\tday={1}\tmade={2}\tskipped={3}",
                    DateTime.UtcNow, day, made, skipped));
            }
        }

        // the board's mine missions point at the Iron Mine and the Marble Mine
        // ([ZaltaVel.Logic/Nidavellir100/Missions100.cs]).
        private static void Spots100(UnityEngine.Vector3 origin, ZDO heart)
        {
            // The spot text is rebuilt every pass but written only when it changes, so unchanged
            // settings cost no writes.
            string text = WorkSpots53_3.Text(Missions100.Spots(origin.x, origin.z,
                Config100Forge.BringIron, Config100Forge.BringMarble, Config100Forge.ClearCount));
            if (heart.GetString("vg_p53_3_workspots", "") == text) return;
            Own43(heart); heart.Set("vg_p53_3_workspots", text);
            Plugin.Log.LogInfo("P-VAMP-100: the board's mine missions point at the Iron Mine and the Marble Mine (bring and clear jobs).");
        }

        internal static bool CitySite100(IEnumerable<WorkSpot53_3> spots)
        {
            // Returns true when any spot's Source parses as a Nidavellir mine mission. A null
            // sequence gives false.
            return spots != null && spots.Any(s => { string k, i; int at; return Missions100.Parse(s.Source, out k, out i, out at); });
        }

        internal static UnityEngine.Vector3? CitySpot100(float x, float z)
        {
            // anything but a Nidavellir mine spot reads as not-from-here
            UnityEngine.Vector3 gate;
            // Without a city gate there is no origin, so the answer is null.
            if (!CityGame100.TryGate(out gate)) return null;
            float ox, oz; City100.Origin(gate.x, gate.z, out ox, out oz);
            // Every mine's breach and work spots are checked, within 0.6 on each axis. For
            // example, with ox 500 and a breach X of 12, an x of 512.4 matches. A match keeps x
            // and z and sets y to 0.30 above the adit floor.
            foreach (Mine100 m in MinePlan100.All()) foreach (Spot100 t in new[] { m.Breach, m.Work })
                if (Math.Abs(ox + t.X - x) < 0.6f && Math.Abs(oz + t.Z - z) < 0.6f)
                    return new UnityEngine.Vector3(x, 4000f + MinePlan100.AditFloor + 0.30f, z);
            return null;
        }

        // the mines, Bloodreavers' side: a roll once a day, and not while a city raid is on.
        // Breaking in comes through a mine's far end, with a player in the city as the
        // raid's target
        // ([ZaltaVel.Logic/Nidavellir100/BreakIn100.cs]).
        private static void BreakIn100Pass(UnityEngine.Vector3 origin, ZDO heart, long day)
        {
            long last = heart.GetLong("vg_p100_breakin_day", -1L);
            var inside = new List<VgServer.OnlinePlayer>();
            // Only online players with a non-zero player id who stand inside the city count as
            // inside.
            foreach (var o in _online) if (o != null && o.Zdo != null && o.PlayerId != 0L) { var q = o.Zdo.GetPosition(); if (City100.InCity(origin.x, origin.z, q.x, q.y, q.z)) inside.Add(o); }
            // A raid flagged as a city raid blocks the break-in roll.
            bool raiding = System.Linq.Enumerable.Any(ZaltaVel.Game.Raids.RaidScheduler.Active, r => r.City);
            // RollSpent decides whether today's roll is used up. If it is, the day is stored
            // before rolling, so a failed roll, a missing register or a failed start all still use
            // up the day.
            if (!BreakIn100.RollSpent(inside.Count > 0, raiding, day, last)) return;
            Own43(heart); heart.Set("vg_p100_breakin_day", day);
            if (!BreakIn100.Roll(true, false, day, last, Config100Forge.BreakInDays, Forge100Rng.NextDouble())) return;
            var register = RegisterForModules; if (register == null) return;
            // a vampire in the city is the break-in's target only when there is no one else
            var candidates = inside.Where(o => !VgState.IsVampire(o.Zdo) && !VgState.VampirizmVampire(o.Zdo)).ToList();
            var pool = candidates.Count > 0 ? candidates : inside;
            var target = pool[Forge100Rng.Next(candidates.Count > 0 ? candidates.Count : inside.Count)];
            Mine100 mine = MinePlan100.Get(BreakIn100.Pick(Forge100Rng.NextDouble()));
            var breach = W100(origin, mine.Breach.X, MinePlan100.AditFloor, mine.Breach.Z);
            // The anchor sits 10 back on z from the origin, half a unit above the forge level.
            var anchor = W100(origin, 0f, CityPlan100.ForgeY + 0.5f, -10f);  // the hall's middle
            // The target is always passed with IsVampire false, even when the pool fell back to
            // vampires.
            var t = new ZaltaVel.Game.Raids.RaidTarget{ Uid = target.Uid, PlayerId = target.PlayerId, Name = target.Name, PlayerPos = target.Zdo.GetPosition(), AnchorPos = anchor, IsVampire = false };
            var raid = ZaltaVel.Game.Raids.RaidScheduler.StartBreakIn(register, t, breach, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // When StartBreakIn returns null, nothing is logged. The day has already been spent.
            if (raid == null) return;
            Plugin.Log.LogInfo(string.Format("P-VAMP-100: Bloodreavers break into Nidavellir through the {0} mine's far end ({1} of them; {2}'s game makes them).", mine.Id, raid.Size, target.Name));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tnidavellir_breakin\tday={1}\tmine={2}\tsize={3}\ttarget={4}", DateTime.UtcNow, day, mine.Id, raid.Size, target.PlayerId));
        }

        // the Dark Lake's boat and its fish: the town's Karve put back at the pier when it
        // has been missing long enough, and the lake's fish coming up again while a player
        // is in the city
        // ([ZaltaVel.Logic/Nidavellir100/Lake100.cs]).
        private static void TickLake100(UnityEngine.Vector3 origin, float step,
            List<ZDO> boatScan = null, List<ZDO> fishScan = null)
        {
            // Only the ZDO and scene managers are needed here, not the settlements module.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            // the boat
            try
            {
                // Scans passed in by the caller are used when given. Otherwise every Karve is
                // listed, and only those marked vg_p100_boat count.
                int present = 0; foreach (ZDO z in boatScan ?? AllWithPrefab43("Karve"))
                    if (z != null && z.IsValid() && z.GetBool("vg_p100_boat", false)) present++;
                // The missing time grows by step while no marked boat exists and drops to 0 once
                // one does. For example, three calls with step 5 give 15.
                _lake100BoatMissing = present > 0 ? 0f : _lake100BoatMissing + step;
                if (Lake100.PlaceBoat(present, _lake100BoatMissing, Config100.BoatDelay))
                {
                    // The pier spot is fixed: 48 west and 40 north of the origin, at a height of
                    // 4026.
                    var at = new UnityEngine.Vector3(origin.x + -48f, 4026f, origin.z + 40f);
                    if (MakeZdo100("Karve", at, 0f, "vg_p100_boat"))
                    {
                        _lake100BoatMissing = 0; Plugin.Log.LogInfo("P-VAMP-100: the town boat (" + "Karve" + ") was put at the Dark Lake's pier (" + at.x.ToString("0") + "," + at.y.ToString("0") + "," + at.z.ToString("0") + ").");
                    }
                }
                // the fish
                bool someone = false;
                foreach (var o in _online) if (o != null && o.Zdo != null) { var q = o.Zdo.GetPosition(); if (City100.InCity(origin.x, origin.z, q.x, q.y, q.z)) { someone = true; break; } }
                // Fish count only when their position relative to the origin, with height taken
                // from 4000, lies in the lake's water.
                int fishNow = 0; foreach (ZDO z in fishScan ?? AllWithPrefab43("Fish4_cave")) if (z != null && z.IsValid()) { var p = z.GetPosition(); if (Lake100.InWater(p.x - origin.x, p.y - 4000f, p.z - origin.z)) fishNow++; }
                // At most one fish is made per call, and only when FishToAdd asks for any. This
                // timer uses Time.time rather than the real-time clock the forge uses.
                if (Lake100.FishToAdd(fishNow, Config100.Fish, UnityEngine.Time.time - _lake100FishLast, Config100.FishSeconds, someone) > 0)
                {
                    // The spot index advances on every attempt, even when making the fish fails.
                    var spot = Lake100.FishSpot(_lake100FishNext++);      // the spawn points, rotated through for variety
                    var at = new UnityEngine.Vector3(origin.x + spot.X, 4000f + CityPlan100.FishY, origin.z + spot.Z);
                    // The last-fish time moves on only when a fish was actually made, so a failure
                    // is retried on the next call.
                    if (MakeZdo100("Fish4_cave", at, UnityEngine.Random.Range(0f, 360f), null)) _lake100FishLast = UnityEngine.Time.time;
                }
                // The lake summary is logged once, on the first pass that gets this far.
                if (!_lake100Logged) { _lake100Logged = true; Plugin.Log.LogInfo("P-VAMP-100: the Dark Lake: " + present + " town boat(s), " + fishNow + " cave fish (at most " + Config100.Fish + ")."); }
            }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100 lake tick: " + e.Message); }
        }

        // make an instance of a network prefab by hand, as a ZDO with the prefab's
        // persistence, type and distance, set rotated and, given a key, marked with it
        // ([ZaltaVel.Logic/Nidavellir100/Lake100.cs]).
        private static bool MakeZdo100(string prefab, UnityEngine.Vector3 at, float yaw, string key)
        {
            var gp = ZNetScene.instance.GetPrefab(prefab);
            var net = gp != null ? gp.GetComponent<ZNetView>() : null;
            // Prefabs without a ZNetView, or missing from the scene, are refused with a warning
            // and false.
            if (net == null) { Plugin.Log.LogWarning("P-VAMP-100: " + prefab + " is not a network prefab here; the Dark Lake cannot have it."); return false; }
            // the prefab's stable name hash
            int hash = StringExtensionMethods.GetStableHashCode(prefab);
            var z = ZDOMan.instance.CreateNewZDO(at, hash);
            // Persistence, type and distance are copied from the prefab's ZNetView, so the
            // hand-made ZDO is saved and sent the way the prefab's own instances are.
            z.Persistent = net.m_persistent; z.Type = net.m_type; z.Distant = net.m_distant;
            z.SetPrefab(hash); z.SetRotation(UnityEngine.Quaternion.Euler(0f, yaw, 0f));
            // The key is stored as a bool true. The boat count above looks for this mark.
            if (key != null) z.Set(key, true);
            return true;
        }

        // ===== Nidavellir, the people =====

        internal static void Reset100People()
        {
            // Clears the timer, the heart, the watchmen count, the garlic and waiting flags, and
            // the guard game's own state.
            _people100Next = 0; People100EmptySince.Clear();
            _people100Heart = null; _people100Watchmen = 0; _people100Garlic = null; _people100Waiting = false;
            ZaltaVel.Game.Nidavellir100.GuardGame100.Reset();
        }

        // the people: every ten seconds the people pass, and every tick the watchmen's own
        // tick ([ZaltaVel.Game/Nidavellir100/GuardGame100.cs]).
        private static void TickPeople100(UnityEngine.Vector3 gate, UnityEngine.Vector3 origin)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || !ZaltaVel.Settlements.SettlementsModule43.Active) return;
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // The people pass runs at most every ten seconds, on the real-time clock.
            if (now >= _people100Next)
            {
                _people100Next = now + 10;
                try { People100Pass(gate, origin, now, false); }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: Nidavellir's people pass failed: " + e.Message); }
            }
            // The watchmen tick runs on every call, and its failures are logged only at debug
            // level.
            try { Watch100Tick(origin); }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100 watchmen: " + e.Message); }
        }

        // whether a point is in the ancestors' box: within the city's safe height and inside
        // the box around the city's origin.
        internal static bool InAncestors100(UnityEngine.Vector3 p)
        {
            // Both must hold: the height passes CitySafe100, and a gate exists. x and z are then
            // made relative to the origin, while y stays absolute.
            UnityEngine.Vector3 gate; if (!ZaltaVel.Logic.Nidavellir100.CitySafe100.Inside(p.y) || !ZaltaVel.Game.Nidavellir100.CityGame100.TryGate(out gate)) return false;
            float ox, oz; City100.Origin(gate.x, gate.z, out ox, out oz);
            return City100.AncestorsBox.Contains(p.x - ox, p.y, p.z - oz);
        }

        // runs the people pass at once from the gate's points; returns what the pass
        // returns, or 0 with no city
        // ([ZaltaVel.Logic/Nidavellir100/Children100.cs]).
        internal static int Repopulate100City()
        {
            UnityEngine.Vector3 gate, sw, sh, forge, lake;
            // This needs both the gate and its points. The second point from TryPoints goes in as
            // the origin, and the last argument is true, unlike the timed pass's false.
            if (!ZaltaVel.Game.Nidavellir100.CityGame100.TryGate(out gate) || !ZaltaVel.Game.Nidavellir100.CityGame100.TryPoints(gate, out sw, out sh, out forge, out lake))
                return 0;
            return People100Pass(gate, sw, UnityEngine.Time.realtimeSinceStartupAsDouble, true);
        }
    }
}
