/*
 * Builds a ring of sky islands from layout files, one island per server update. When every island
 * is placed, it publishes the packed spec as the world key vg_l45_sky. Server and clients both
 * read the ring back through Built, which caches the parsed spec until the key's value changes.
 * Once the key exists, the server's Tick raises creatures at spawner markers on islands that have
 * a player nearby. It also re-creates spot-marked pieces after they have been missing long enough.
 * On clients, ClientUpdate pins the nearest island on the minimap, and the Harmony postfix on
 * WearNTear.Awake clears no-support wear on pieces the builder flagged.
 */
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Game.Lairs45.Part45_1
{
    /// <summary>
    /// A ring of sky islands built from layout files, recorded in a world key, kept stocked with creatures
    /// near players and regrown where parts were taken.
    /// </summary>
    internal static class SkyIslands45
    {
        /// <summary>
        /// ZDO int key holding the 1-based island number stamped on every piece and creature
        /// written here. It is 1-based because an unset int reads 0, which means "not part of any
        /// island".
        /// </summary>
        private static readonly int IsleHash = StringExtensionMethods.GetStableHashCode("vg_l45_isle");
        /// <summary>
        /// ZDO int key holding a layout piece's spot index plus one. Only pieces with a spot get
        /// it, and Present reads it back to tell which spots are still standing.
        /// </summary>
        private static readonly int SpotHash = StringExtensionMethods.GetStableHashCode("vg_l45_spot");
        /// <summary>
        /// Bool ZDO key read by SkyNoSupportPatch45, which hashes the same string on its own, so
        /// the two strings must stay identical.
        /// </summary>
        private static readonly int NoSupportHash = StringExtensionMethods.GetStableHashCode("vg_l45_nosupport");
        /// <summary>
        /// Key written on every creature raised by CreateCreature.
        /// </summary>
        private static readonly int RaisedKindHash = StringExtensionMethods.GetStableHashCode("vg_sp_kind");
        /// <summary>
        /// Shared scratch list refilled by each IslandZdos call. Its contents are valid only until
        /// the next call, and RegrowTick depends on it still holding the result of Present.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> Scan = new System.Collections.Generic.List<ZDO>();
        /// <summary>
        /// Passed to FindObjects together with Scan and cleared at the start of every scan.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ZoneSystem.SectorIndex> Visited =
            new System.Collections.Generic.HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// Keys of warnings already logged, so each distinct problem is logged once. Reset does not
        /// clear it, so warnings stay silenced after a reset too.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Warned =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Shared empty result returned by Volumes when there is no ring, so callers never receive
        /// null.
        /// </summary>
        private static readonly Volume45[] NoVolumes = new Volume45[0];

        // what the key says once it has landed
        private static string _raw;
        /// <summary>
        /// Parsed form of _raw; null when the key is absent or could not be parsed.
        /// </summary>
        private static SkySpec45 _spec;
        /// <summary>
        /// Built lazily by Volumes from _spec, and dropped whenever _raw changes.
        /// </summary>
        private static System.Collections.Generic.List<Volume45> _volumes;

        // server: the next island to build, and when the key was last sent
        private static SkySpec45 _building;
        /// <summary>
        /// Index of the next island ServerUpdate builds from _building; equal to Count once every
        /// island is placed.
        /// </summary>
        private static int _next;
        /// <summary>
        /// Game time at which the world key was last set, or -1 when it has not been set; it keeps
        /// ServerUpdate from setting the key again every frame.
        /// </summary>
        private static float _keySent = -1f;
        /// <summary>
        /// These four timers are compared with Time.time; a value of 0 means the action is due on
        /// the next call.
        /// </summary>
        private static float _nextTick;
        private static float _nextRegrow;
        private static float _nextSpawn;
        private static float _nextPin;
        /// <summary>
        /// A single layout piece, already moved into world coordinates; Spot is negative for pieces
        /// that have no spot.
        /// </summary>
        private struct IslePart { public string Prefab; public Vector3 Pos, Euler; public float Scale; public int Spot; public bool NoCollapse; }

        /// <summary>
        /// Returns false with value null when ZoneSystem is not up yet; otherwise returns whatever
        /// GetGlobalKey returns for vg_l45_sky.
        /// </summary>
        internal static bool HasKey(out string value)
        {
            value = null;
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGlobalKey("vg_l45_sky", out value);
        }

        /// <summary>The ring the key describes, or null when none has been built.</summary>
        internal static SkySpec45 Built()
        {
            string value;
            if (!HasKey(out value))
            {
                // Clears the caches only if a key had been read before, so a ring whose key was
                // removed stops being reported.
                if (_raw != null) { _raw = null; _spec = null; _volumes = null; }
                return null;
            }
            // When the value is unchanged the cached spec is returned, even a null one from a
            // failed parse, so a bad key is neither parsed again nor warned about again.
            if (object.ReferenceEquals(value, _raw) || value == _raw) return _spec;
            _raw = value;
            // Any volumes cached from the previous spec no longer match and must be rebuilt.
            _volumes = null;
            // On failure _raw still holds the unreadable value, which is what stops the parse from
            // being retried on every call.
            if (!SkySpec45.TryParse(value, out _spec))
            {
                _spec = null;
                WarnOnce("spec", "Sky islands: the world key vg_l45_sky could not be read: " + value);
            }
            return _spec;
        }

        /// <summary>Every island as a surface.</summary>
        internal static System.Collections.Generic.IEnumerable<Volume45> Volumes()
        {
            SkySpec45 s = Built();
            if (s == null) return NoVolumes;
            // Builds one Volume per island index from 0 to Count-1 and keeps the list until the
            // key changes.
            if (_volumes == null)
            {
                System.Collections.Generic.List<Volume45> made =
                    new System.Collections.Generic.List<Volume45>(s.Count);
                for (int i = 0; i < s.Count; i++) made.Add(SkyRing45.Volume(s, i));
                _volumes = made;
            }
            return _volumes;
        }

        /// <summary>Island <paramref name="i"/>'s centre in the world, for the markers and the report.</summary>
        internal static Vector3 Centre(SkySpec45 s, int i)
        {
            float x, z, y;
            // The outputs are passed as x, y, z, even though the locals are declared in x, z, y
            // order.
            SkyRing45.Position(s, i, out x, out y, out z);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Returns all caches, timers and the build cursor to their starting state (but not
        /// Warned), so after a reset ServerUpdate starts a fresh build if the key is absent.
        /// </summary>
        internal static void Reset()
        {
            _raw = null;
            _spec = null;
            _volumes = null;
            _building = null;
            _next = 0;
            _keySent = -1f;
            Missing.Clear();
            LastSpawn.Clear();
            _pinned.Clear();
            _nextTick = 0f; _nextRegrow = 0f; _nextSpawn = 0f; _nextPin = 0f;
        }

        private static void WarnOnce(string key, string text)
        {
            if (Warned.Add(key)) Plugin.Log.LogWarning(text);
        }

        private static SkySpec45 FromConfig()
        {
            // Count and Radius are clamped by SkyRing45, while height, start angle and island
            // radius are used exactly as configured.
            return new SkySpec45
            {
                Count = SkyRing45.ClampCount(Module45_1.Count.Value),
                Radius = SkyRing45.ClampRadius(Module45_1.Radius.Value),
                Height = Module45_1.Height.Value,
                StartAngle = Module45_1.StartAngle.Value,
                IslandRadius = Module45_1.IslandRadius.Value,
                // the same seed every time it is built, wherever it is built, so the ring never shifts
                Seed = 4501
            };
        }

        /// <summary>
        /// The server's pass: build; make sure what is standing is right; and only then keep topping it back up.
        /// </summary>
        internal static void ServerUpdate()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Nothing happens until this process is the server and location generation has
            // finished.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || zones == null || ZDOMan.instance == null ||
                ZNetScene.instance == null || !zones.LocationsGenerated)
            {
                return;
            }

            string value;
            // Once the key exists, any build still in progress is dropped and only upkeep runs;
            // with the module disabled, even upkeep stops.
            if (HasKey(out value))
            {
                _building = null;
                SkySpec45 s = Built();
                if (s != null && Module45_1.Enabled.Value) Tick(s);
                return;
            }

            if (!Module45_1.Enabled.Value) return;
            // After the key is set it can take a moment to show up in HasKey. If it is still
            // missing after 30 s, _keySent goes back to -1; since _next already equals Count, the
            // next call sets the key again without rebuilding.
            if (_keySent >= 0f)
            {
                if (Time.time - _keySent > 30f) _keySent = -1f;
                return;
            }
            if (_building == null)
            {
                // The spec is captured once per build, so config changes made partway through do
                // not mix two layouts in one ring.
                _building = FromConfig();
                _next = 0;
                Plugin.Log.LogInfo("Sky islands: building " + _building.Count + " islands on a ring of "
                    + _building.Radius.ToString("0") + " m at " + _building.Height.ToString("0") + " m up (spacing "
                    + SkyRing45.Spacing(_building).ToString("0") + " m, edge zone " + SkyRing45.Zone(_building.Radius)
                    + ") from the layout files sky-island-NN.");
            }
            // Only one island is built per call, which spreads the work over frames. A failing
            // island is logged and _next still advances, so the build cannot stall. Example: with
            // Count 3, calls one to three build islands 0, 1 and 2, and the fourth call sets the
            // key.
            if (_next < _building.Count)
            {
                try { BuildIsland(_building, _next); }
                catch (System.Exception e) { Plugin.Log.LogError("Sky islands: island " + (_next + 1) + " failed: " + e); }
                _next++;
                return;
            }

            // The key name and the packed spec go into one string separated by a space; Built
            // later parses this same packed form back into a SkySpec45.
            zones.SetGlobalKey("vg_l45_sky " + _building.Pack());
            _keySent = Time.time;
            Plugin.Log.LogInfo("Sky islands: ring built, world key vg_l45_sky " + _building.Pack());
        }

        // ------------------------------------------------------------------ the islands

        private static LayoutFile47 IslandLayout(int i)
        {
            string name = LayoutNames47.SkyFor(i, 13);
            LayoutFile47 file = Layouts47Game.Get(name);
            // Warns once per layout name; a missing layout produces an island with no pieces and
            // no spots.
            if (file == null) WarnOnce("layout " + name, "Sky islands: the layout " + name +
                " is not loaded (see the Layouts lines); island " + (i + 1) + " gets nothing from it.");
            return file;
        }

        /// <summary>
        /// Every piece's position is offset from the island's centre. With spotsOnly set, pieces
        /// whose SpotOf is negative are dropped, which leaves exactly the pieces that can regrow.
        /// </summary>
        private static System.Collections.Generic.List<IslePart> Parts(SkySpec45 s, int i, bool spotsOnly)
        {
            System.Collections.Generic.List<IslePart> list = new System.Collections.Generic.List<IslePart>();
            LayoutFile47 layout = IslandLayout(i);
            if (layout == null) return list;
            Vector3 centre = Centre(s, i);
            foreach (LayoutPiece47 p in layout.Pieces)
            {
                int spot = LayoutRead47.SpotOf(p.Part);
                if (spotsOnly && spot < 0) continue;
                list.Add(new IslePart
                {
                    Prefab = p.Prefab,
                    Pos = centre + new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]),
                    Euler = new Vector3(p.Rot[0], p.Rot[1], p.Rot[2]),
                    Scale = p.Scale,
                    Spot = spot,
                    NoCollapse = p.NoCollapse
                });
            }
            return list;
        }

        /// <summary>Every object already on island <paramref name="i"/>, by its zones.</summary>
        private static System.Collections.Generic.List<ZDO> IslandZdos(SkySpec45 s, int i)
        {
            Scan.Clear();
            Visited.Clear();
            Vector2s here = ZoneSystem.GetZone(Centre(s, i));
            // Zones are 64 m wide, and the reach covers the island radius plus 12 m, with a
            // minimum of 1. Example: an IslandRadius of 40 gives ceil(52/64) = 1, a 3x3 block of
            // zones; a radius of 120 gives ceil(132/64) = 3, a 7x7 block.
            int reach = Mathf.Max(1, Mathf.CeilToInt((s.IslandRadius + 12f) / 64f));
            for (int dx = -reach; dx <= reach; dx++)
                for (int dz = -reach; dz <= reach; dz++)
                    ZDOMan.instance.FindObjects(new Vector2s(here.x + dx, here.y + dz), Scan, Visited);
            return Scan;
        }

        /// <summary>
        /// Any single valid object stamped with this island's number counts as the island being
        /// present.
        /// </summary>
        private static bool IslandExists(SkySpec45 s, int i)
        {
            foreach (ZDO z in IslandZdos(s, i))
                if (z != null && z.IsValid() && z.GetInt(IsleHash) == i + 1) return true;
            return false;
        }

        private static void BuildIsland(SkySpec45 s, int i)
        {
            // Skipping an island that already has stamped objects means a repeated build, for
            // example after the key was lost, does not place its pieces twice.
            if (IslandExists(s, i))
            {
                Plugin.Log.LogInfo("Sky islands: island " + (i + 1) + " is already there, skipped.");
                return;
            }
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            int written = 0, hung = 0;
            Vector3 centre = Centre(s, i);
            foreach (IslePart p in Parts(s, i, false))
            {
                bool weak;
                if (CreatePart(i, p, out weak) != null) { written++; if (weak) hung++; }
            }
            Plugin.Log.LogInfo("Sky islands: island " + (i + 1) + " at (" + centre.x.ToString("0") + ", "
                + centre.y.ToString("0") + ", " + centre.z.ToString("0") + ") from " + LayoutNames47.SkyFor(i, 13)
                + ": " + written + " objects (" + hung
                + " without support/collapse) in " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms.");
        }

        /// <summary>
        /// Writes the ZDO directly instead of instantiating the prefab. Persistent, Type and
        /// Distant come from the prefab's ZNetView, and Persistent defaults to true when the prefab
        /// has no ZNetView. Returns null only when the prefab is unknown.
        /// </summary>
        private static ZDO CreatePart(int i, IslePart p, out bool noSupport)
        {
            noSupport = false;
            GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
            if (prefab == null)
            {
                WarnOnce("missing " + p.Prefab, "Sky islands: vanilla prefab " + p.Prefab + " not found, skipped.");
                return null;
            }
            ZNetView proto = prefab.GetComponent<ZNetView>();
            int hash = StringExtensionMethods.GetStableHashCode(p.Prefab);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(p.Pos, hash);
            zdo.Persistent = proto == null || proto.m_persistent;
            zdo.Type = proto != null ? proto.m_type : ZDO.ObjectType.Default;
            zdo.Distant = proto != null && proto.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(p.Euler));
            // Scale is written only when Fit45.StoresScale accepts the value.
            if (ZaltaVel.Logic.Lairs45.Fit45.StoresScale(p.Scale)) zdo.Set(ZDOVars.s_scaleScalarHash, p.Scale);
            zdo.Set(IsleHash, i + 1, false);
            if (p.Spot >= 0) zdo.Set(SpotHash, p.Spot + 1, false);
            // Only WearNTear prefabs get the flag, because SkyNoSupportPatch45 is the only code
            // that reads it.
            if (p.NoCollapse && prefab.GetComponent<WearNTear>() != null)
            {
                zdo.Set(NoSupportHash, true);
                noSupport = true;
            }
            // The object is left with no owner (0).
            zdo.SetOwner(0);
            return zdo;
        }

        // ------------------------------------------------------------------ the upkeep

        private static void Tick(SkySpec45 s)
        {
            // The whole upkeep runs at most once a second; spawning and regrowing then each follow
            // their own interval.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            bool doSpawn = Time.time >= _nextSpawn, doRegrow = Time.time >= _nextRegrow;
            if (!doSpawn && !doRegrow) return;
            // The configured intervals have floors: a SpawnCheckSeconds of 1 becomes 2 s, and a
            // RegrowCheckSeconds of 3 becomes 5 s.
            if (doSpawn) _nextSpawn = Time.time + Mathf.Max(2f, Module45_1.SpawnCheckSeconds.Value);
            if (doRegrow) _nextRegrow = Time.time + Mathf.Max(5f, Module45_1.RegrowCheckSeconds.Value);

            PlayerPositions();
            // Upkeep timestamps use network time rather than Time.time, and these are the values
            // stored in Missing and LastSpawn.
            double now = ZNet.instance.GetTimeSeconds();
            for (int i = 0; i < s.Count; i++)
            {
                try
                {
                    float near = NearestPlayer(Centre(s, i));
                    // Distances are measured on X/Z only. Creatures are raised only with a player
                    // inside CreatureRange, while regrowth is checked on every island.
                    if (doSpawn && near <= Module45_1.CreatureRange.Value) SpawnTick(s, i, now);
                    if (doRegrow) RegrowTick(s, i, now);
                }
                catch (System.Exception e) { WarnOnce("tick " + i, "Sky islands: island " + (i + 1) + " tick failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Maps an island/spot key to the network time the spot was first seen empty; RegrowTick's
        /// StartTimer and Present cases add and remove entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, double> Missing =
            new System.Collections.Generic.Dictionary<long, double>();
        /// <summary>
        /// Maps an island/kind key to the network time that kind was last raised on that island.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, double> LastSpawn =
            new System.Collections.Generic.Dictionary<long, double>();
        private static readonly System.Collections.Generic.List<Vector3> Players = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Kept in the same order as SkyRing45.Creatures, so index k refers to the same kind in
        /// both arrays.
        /// </summary>
        private static readonly int[] CreatureHashes = System.Array.ConvertAll(SkyRing45.Creatures,
            n => StringExtensionMethods.GetStableHashCode(n));

        private static void PlayerPositions()
        {
            Players.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null) Players.Add(peer.m_refPos);
            // The server's own player position is added only when the server is not dedicated.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                Players.Add(Player.m_localPlayer.transform.position);
        }

        private static float NearestPlayer(Vector3 at)
        {
            // Returns float.MaxValue when there are no players, so every range test fails.
            float best = float.MaxValue;
            foreach (Vector3 q in Players)
            {
                float dx = q.x - at.x, dz = q.z - at.z;
                best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        /// <summary>How many of each creature kind island <paramref name="i"/> has on it right now.</summary>
        internal static int[] Alive(SkySpec45 s, int i)
        {
            // Counts only objects stamped with this island whose prefab is a known creature and
            // whose position passes OnIsland. A creature that fell or wandered off therefore stops
            // counting, and the cap can raise a replacement.
            int[] counts = new int[SkyRing45.Creatures.Length];
            foreach (ZDO z in IslandZdos(s, i))
            {
                if (z == null || !z.IsValid() || z.GetInt(IsleHash) != i + 1) continue;
                int k = System.Array.IndexOf(CreatureHashes, z.GetPrefab());
                if (k < 0) continue;
                Vector3 at = z.GetPosition();
                if (!SkyRing45.OnIsland(s, i, at.x, at.y, at.z)) continue;
                counts[k]++;
            }
            return counts;
        }

        private static int Cap(int k)
        {
            // Passes every configured cap, and SkyRing45.Cap picks the one for kind k.
            return SkyRing45.Cap(k, Module45_1.Greydwarfs.Value, Module45_1.Brutes.Value,
                Module45_1.Shamans.Value, Module45_1.Trolls.Value, Module45_1.Skeletons.Value);
        }

        private static void SpawnTick(SkySpec45 s, int i, double now)
        {
            int[] counts = Alive(s, i);
            for (int k = 0; k < counts.Length; k++)
            {
                // The island goes in the upper bits and the kind in the low 8 bits; for example,
                // island 2 and kind 3 give 2<<8 | 3 = 515.
                long key = ((long)i << 8) | (uint)k;
                double last;
                // -1 tells SpawnCount that this kind has never been raised on this island.
                double timight = LastSpawn.TryGetValue(key, out last) ? last : -1d;
                int n = SkyRing45.SpawnCount(true, counts[k], Cap(k), timight, now, Module45_1.CreatureRespawnSeconds.Value);
                if (n <= 0) continue;
                // The time is recorded before any creature is made, so a failed creation still
                // waits out the respawn time.
                LastSpawn[key] = now;
                for (int j = 0; j < n; j++)
                {
                    // the seed has to move a little every wakeup, or it would keep picking the same spot
                    Vector3 at;
                    // Example salt: with now = 123456.7 the first term is 23456, and kind 1, draw
                    // 2 adds 7 + 202, giving 23665. A layout with no markers ends this kind's
                    // draws.
                    if (!SpawnerAt(s, i, (int)(now % 100000) + k * 7 + j * 101, out at)) break;
                    if (CreateCreature(SkyRing45.Creatures[k], at, i) != null)
                        Plugin.Log.LogDebug("Sky islands: island " + (i + 1) + ": " + SkyRing45.Creatures[k]
                            + " raised (" + (counts[k] + j + 1) + "/" + Cap(k) + ").");
                }
            }
        }

        /// <summary>
        /// Writes a creature ZDO the same way CreatePart writes a piece, but with a random yaw, the
        /// island stamp and the kind key, and with no spot.
        /// </summary>
        private static ZDO CreateCreature(string name, Vector3 pos, int i)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                WarnOnce("missing " + name, "Sky islands: vanilla creature " + name + " not found.");
                return null;
            }
            ZNetView proto = prefab.GetComponent<ZNetView>();
            int hash = StringExtensionMethods.GetStableHashCode(name);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = proto == null || proto.m_persistent;
            zdo.Type = proto != null ? proto.m_type : ZDO.ObjectType.Default;
            zdo.Distant = proto != null && proto.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            zdo.Set(IsleHash, i + 1, false);
            zdo.Set(RaisedKindHash, 4501, false);
            zdo.SetOwner(0);
            return zdo;
        }

        // ------------------------------------------------------------------ the islands' spots

        private static System.Collections.Generic.List<IslePart> SpotsOf(SkySpec45 s, int i)
        {
            return Parts(s, i, true);
        }

        /// <summary>
        /// A point at one of island <paramref name="i"/>'s spawner markers.
        /// <paramref name="salt"/> spreads the creatures out between draws.
        /// </summary>
        private static bool SpawnerAt(SkySpec45 s, int i, int salt, out Vector3 at)
        {
            at = default(Vector3);
            // The markers are read from the layout again on every call.
            System.Collections.Generic.List<LayoutMarker47> made =
                LayoutRead47.Markers(IslandLayout(i), "island-spawner");
            if (made.Count == 0)
            {
                WarnOnce("spawners " + i, "Sky islands: the layout " + LayoutNames47.SkyFor(i, 13)
                    + " has no island-spawner markers; no creatures appear on island " + (i + 1) + ".");
                return false;
            }
            // Keeps the index non-negative even for a negative salt: with salt -3 and 4 markers,
            // (-3 % 4 + 4) % 4 = 1.
            LayoutMarker47 mark = made[(salt % made.Count + made.Count) % made.Count];
            at = Centre(s, i) + new Vector3(mark.Pos[0], mark.Pos[1], mark.Pos[2]);
            return true;
        }

        /// <summary>How many things were taken off island <paramref name="i"/> that are not back yet.</summary>
        internal static int MissingCount(SkySpec45 s, int i)
        {
            // Counts the spot pieces in the layout whose spot index has no stamped object left on
            // the island.
            System.Collections.Generic.HashSet<int> present = Present(s, i);
            int missing = 0;
            foreach (IslePart p in SpotsOf(s, i))
                if (!present.Contains(p.Spot)) missing++;
            return missing;
        }

        private static System.Collections.Generic.HashSet<int> Present(SkySpec45 s, int i)
        {
            System.Collections.Generic.HashSet<int> have = new System.Collections.Generic.HashSet<int>();
            foreach (ZDO z in IslandZdos(s, i))
            {
                if (z == null || !z.IsValid() || z.GetInt(IsleHash) != i + 1) continue;
                int spot = z.GetInt(SpotHash);
                // Objects without a spot read 0 and are skipped; the stored value is shifted back
                // to the layout's 0-based index.
                if (spot > 0) have.Add(spot - 1);
            }
            return have;
        }

        private static void RegrowTick(SkySpec45 s, int i, double now)
        {
            System.Collections.Generic.List<IslePart> parts = SpotsOf(s, i);
            // Present is the last call that fills Scan, and the loop below reads Scan directly, so
            // no IslandZdos call may be placed between the two.
            System.Collections.Generic.HashSet<int> present = Present(s, i);
            // collected once per island per check; used to find anything else sitting where a piece would land
            System.Collections.Generic.List<ZDO> others = new System.Collections.Generic.List<ZDO>();
            // Collects everything in the island's zones that is not stamped with this island, such
            // as player things, drops or another island's objects.
            foreach (ZDO z in Scan)
                if (z != null && z.IsValid() && z.GetInt(IsleHash) != i + 1) others.Add(z);
            // Blockers are searched at the centre's height rather than at each piece's own height.
            Vector3 floor = Centre(s, i);

            foreach (IslePart part in parts)
            {
                IslePart p = part;
                // The island goes above bit 16 and the spot in the low 16 bits. This packing
                // differs from LastSpawn's, but the two live in separate dictionaries, so their
                // keys never mix.
                long key = ((long)i << 16) | (uint)p.Spot;
                bool back = present.Contains(p.Spot);
                double missingSince;
                double since = Missing.TryGetValue(key, out missingSince) ? missingSince : -1d;
                Vector3 at = new Vector3(p.Pos.x, floor.y, p.Pos.z);
                ZDO stub;
                SkyBlocker45 hits = BlockerAt(others, at, out stub);
                // SkyRing45.Regrow chooses the action from whether the spot is filled, how long it
                // has been empty, the configured wait, the nearest player and any blocker.
                SkyRegrow45 what = SkyRing45.Regrow(back, since, now, Module45_1.RegrowMinutes.Value,
                    NearestPlayer(at), Module45_1.RegrowClearance.Value, hits);
                switch (what)
                {
                    case SkyRegrow45.Present:
                        Missing.Remove(key);
                        break;
                    case SkyRegrow45.StartTimer:
                        Missing[key] = now;
                        break;
                    case SkyRegrow45.ClearStub:
                        if (stub != null)
                        {
                            // A stub is destroyed only when it has no owner or this session owns
                            // it; ownership is taken before DestroyZDO. A stub owned by someone
                            // else stays until a later check.
                            if (stub.GetOwner() == 0 || stub.GetOwner() == ZDOMan.GetSessionID())
                            {
                                stub.SetOwner(ZDOMan.GetSessionID());
                                ZDOMan.instance.DestroyZDO(stub);
                            }
                        }
                        break;
                    case SkyRegrow45.Regrow:
                        bool weak;
                        // The Missing entry is removed only when creation succeeds, so a failed
                        // attempt is retried on the next check with the original timer.
                        if (CreatePart(i, p, out weak) != null)
                        {
                            Missing.Remove(key);
                            Plugin.Log.LogDebug("Sky islands: island " + (i + 1) + ": " + p.Prefab + " grew back (spot " + (p.Spot + 1) + ").");
                        }
                        break;
                }
            }
        }

        private static SkyBlocker45 BlockerAt(System.Collections.Generic.List<ZDO> others, Vector3 at, out ZDO stub)
        {
            stub = null;
            SkyBlocker45 worst = SkyBlocker45.None;
            foreach (ZDO z in others)
            {
                Vector3 p = z.GetPosition();
                float dx = p.x - at.x, dz = p.z - at.z;
                // Only objects within 1.5 m horizontally and 4 m vertically of the landing point
                // count as blockers.
                if (dx * dx + dz * dz > 1.5f * 1.5f || Mathf.Abs(p.y - at.y) > 4f) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab == null) continue;
                SkyBlocker45 one = SkyRing45.Blocker(prefab.name, prefab.GetComponent<ItemDrop>() != null,
                    prefab.GetComponent<Character>() != null, false);
                // a stub may be cleared away; anything else keeps the spot blocked
                if (one == SkyBlocker45.Stub && worst == SkyBlocker45.None) { worst = one; stub = z; }
                else if (one == SkyBlocker45.Other) { worst = one; stub = null; }
            }
            return worst;
        }

        // ------------------------------------------------------------------ the minimap pin

        private static readonly System.Collections.Generic.HashSet<int> _pinned = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Runs at most once a second. Each island is pinned at most once per session, tracked by
        /// _pinned, which Reset clears.
        /// </summary>
        internal static void ClientUpdate()
        {
            if (Time.time < _nextPin) return;
            _nextPin = Time.time + 1f;
            Player me = Player.m_localPlayer;
            if (me == null || Minimap.instance == null) return;
            SkySpec45 s = Built();
            if (s == null) return;
            Vector3 at = me.transform.position;
            float across;
            int best = SkyRing45.Nearest(s, at.x, at.z, out across);
            // Nearest returns -1 when there is no island to offer.
            if (best < 0 || _pinned.Contains(best)) return;
            Vector3 c = Centre(s, best);
            // A saved pin already close to the centre marks the island as pinned without adding a
            // second pin.
            if (HasPin(c)) { _pinned.Add(best); return; }
            if (!SkyRing45.ShouldPin(at.x - c.x, at.z - c.z, Module45_1.PinRange.Value, false,
                SkyRing45.MapShows(s.Radius, s.IslandRadius))) return;
            // The pin is added as saved, and the label shows the 1-based island number.
            Minimap.instance.AddPin(c, Minimap.PinType.Icon3, VgText.L("$vg_l45_sky_pin", new object[] { best + 1 }), true, false, 0L, default(Splatform.PlatformUserID));
            _pinned.Add(best);
            me.Message(MessageHud.MessageType.TopLeft, VgText.L("$vg_l45_sky_found", new object[] { best + 1 }));
        }

        private static bool HasPin(Vector3 c)
        {
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                if (pin == null || !pin.m_save) continue;
                float dx = pin.m_pos.x - c.x, dz = pin.m_pos.z - c.z;
                // 100 is the squared distance, so only saved pins within 10 m of the centre count.
                if (dx * dx + dz * dz < 100f) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Turns off the no-support wear of pieces the sky islands flagged, where the ring's rule says it applies.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class SkyNoSupportPatch45
    {
        /// <summary>
        /// Must hash the same string as SkyIslands45.NoSupportHash, or flagged pieces will not be
        /// recognised.
        /// </summary>
        private static readonly int Hash = StringExtensionMethods.GetStableHashCode("vg_l45_nosupport");

        /// <summary>
        /// Runs after WearNTear.Awake. The creator is 0 when the object has no Piece, and
        /// NoSupportApplies decides from the flag and the creator whether to turn off no-support
        /// wear.
        /// </summary>
        private static void Postfix(WearNTear __instance)
        {
            try
            {
                ZNetView view = __instance.m_nview;
                ZDO z = view != null ? view.GetZDO() : null;
                if (z == null) return;
                long by = __instance.m_piece != null ? __instance.m_piece.GetCreator() : 0L;
                if (!ZaltaVel.Logic.Lairs45.SkyRing45.NoSupportApplies(z.GetBool(Hash), by)) return;
                __instance.m_noSupportWear = false;
            }
            catch { /* never raise from the engine's own callback */ }
        }
    }
}
