/*
 * Builds a one-off frozen-giant lair for the Irad elder by cloning the vanilla Mistlands_Giant1
 * location through Jotunn. It limits the clone to one prioritized, unique Deep North spot, strips
 * the matching site children, adds terrain levelling and fills a hall child from the "irad-giant"
 * layout. Build is the entry point, installed by Module45_3.Install, and it sets the shared _root
 * and _def that Rebuild, Fill and the layout's rebuild callback depend on. Protection turns known
 * Irad location positions into cached no-build volumes, and Reset drops that cache. Refuse,
 * reached through a Harmony prefix on ZoneSystem.HaveLocationInRange, makes spots near guarded
 * locations count as taken for this lair; both are gated by Registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Lairs45.Part45_3
{
    /// Irad's frozen giant in the Deep North: a clone of the vanilla giant site
    /// Mistlands_Giant1, named after the lair, with the layout irad-giant's hall and altar
    /// chamber added on levelled ground.
    internal static class IradLair45
    {
        /// <summary>
        /// Names of the children Build adds under the cloned prefab: the broad levelling, the
        /// per-pit levellings (suffixed with a pit index) and the group that holds the layout
        /// pieces.
        /// </summary>
        internal const string LevelChild = "vg_l45_irad_level";
        internal const string PitChild = "vg_l50_irad_pit";
        internal const string HallChild = "vg_l48_irad_hall";

        /// <summary>
        /// Read in Build, Line and Refuse with the same literal fallbacks (9000, 10050, 300) used
        /// when Bind has not run.
        /// </summary>
        internal static ConfigEntry<float> MinDistance, MaxDistance, GuardDistance;

        /// True once the copy is registered.
        internal static bool Registered;
        /// <summary>
        /// The layout last read by Rebuild; Protection and AddAt size their volumes from it, so it
        /// must be non-null before any volume is produced.
        /// </summary>
        internal static GiantLayout45 Layout;
        /// <summary>
        /// Parts is the sum of the other two counts, which Fill resets to zero and recounts on
        /// every rebuild.
        /// </summary>
        internal static int Parts;
        internal static int StaticParts;
        internal static int NetworkParts;

        /// <summary>
        /// The cloned location prefab and the def it was built for; both stay null until Build gets
        /// past every check, and Rebuild bails out while either is null.
        /// </summary>
        private static GameObject _root;
        private static ElderDef _def;
        /// <summary>
        /// Shared result list returned by Protection; callers get the same instance, which is
        /// cleared and refilled on each refresh.
        /// </summary>
        private static readonly List<Volume45> Volumes = new List<Volume45>();
        private static float _nextRefresh;

        // Caches for Refuse: the instance map and location list last scanned, and the
        // asset id of the Irad location.
        private static object _spotsFor;
        private static readonly List<GuardSpot43b> GuardSpots = new List<GuardSpot43b>();
        /// <summary>
        /// A count of -1 never equals a real count, so the first Refuse call always scans.
        /// </summary>
        private static int _spotsCount = -1;
        private static List<ZoneSystem.ZoneLocation> _idFor;
        private static int _idCount = -1;
        private static bool _haveId;
        private static SoftReferenceableAssets.AssetID _id;

        /// <summary>
        /// Wraps a description so the config entry is marked admin-only for ConfigurationManager.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            });
        }

        /// <summary>The distance bounds and the guard distance, admin-only; they affect new
        /// worlds only.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Binds three float entries under the Lairs45 section, each clamped by an
            // AcceptableValueRange.
            MinDistance = cfg.Bind("Lairs45", "IradMinDistance", 9000f,
                Admin("P-VAMP-45: the frozen giant is no closer than this to the world centre (metres; outer Deep North band; the Deep North starts about 8000 m north, land ends at 10000 m). New worlds only.",
                    new AcceptableValueRange<float>(0f, 10500f)));
            MaxDistance = cfg.Bind("Lairs45", "IradMaxDistance", 10050f,
                Admin("P-VAMP-45: the frozen giant is no farther than this from the world centre (metres; at least IradMinDistance + 300). New worlds only.",
                    new AcceptableValueRange<float>(0f, 11000f)));
            GuardDistance = cfg.Bind("Lairs45", "IradGuardDistance", 300f,
                Admin("P-VAMP-45: the frozen giant is not placed closer than this (metres) to a settlement, a town site or another lair or boss altar. 0 = no guard. New worlds only.",
                    new AcceptableValueRange<float>(0f, 5000f)));
        }

        internal static bool Build(ElderDef def, out string line)
        {
            line = null;
            // Only the def whose Id is exactly "Irad" is handled; any other def, or null, returns
            // false with a null line.
            if (def == null || def.Id != "Irad") return false;
            // A second call after a successful build rebuilds nothing and just returns the summary
            // line again.
            if (_root != null)
            {
                line = Line(def);
                return true;
            }
            // The clone needs the vanilla site, the layout and the altar; without any of
            // them no lair is built.
            if (ZoneManager.Instance.GetZoneLocation("Mistlands_Giant1") == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the vanilla giant site Mistlands_Giant1 was not found; no lair is built (P-VAMP-91: the older lairs are gone).");
                ZaltaVel.Game.Health.HealthHooks.Report("world", def.Lair + ": vanilla Mistlands_Giant1 not found; Irad's giant is not built (no lair).");
                return false;
            }
            if (ZaltaVel.Game.Layouts47.Layouts47Game.Get("irad-giant") == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the layout irad-giant is not loaded (see the Layouts lines); no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }
            if (PrefabManager.Instance.GetPrefab(def.Altar) == null)
            {
                Plugin.Log.LogError(def.Lair + ": altar " + def.Altar + " missing; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            // The clone, named after the lair before it is ever loaded.
            CustomLocation custom;
            try
            {
                // The clone gets the lair's name from the start; a throw here is logged and
                // treated as no lair.
                custom = ZoneManager.Instance.CreateClonedLocation(def.Lair, "Mistlands_Giant1");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(def.Lair + ": Mistlands_Giant1 could not be copied (" + ex.Message + "); no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }
            ZoneSystem.ZoneLocation z = custom?.ZoneLocation;
            if (z == null || custom.Prefab == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the giant site copy has no ZoneLocation; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }
            // Renaming happens before anything else reads the clone, so the prefab, m_prefabName
            // and the soft reference's name all agree with def.Lair.
            OwnNames(custom, z, def.Lair);
            float min = MinDistance?.Value ?? 9000f;
            // The maximum is derived from the minimum and the configured maximum by
            // IradGiant45.MaxDistance, and Line uses the same call so the summary matches.
            float max = IradGiant45.MaxDistance(min, MaxDistance?.Value ?? 10050f);
            // Only a warning: placement is still configured with this minimum even if little land
            // lies beyond it.
            if (ElderLairRules.LikelyNoLand(min))
            {
                Plugin.Log.LogWarning(string.Format("{0}: IradMinDistance {1:0} m leaves almost no land (land ends at 10000 m); placement may fail.",
                    def.Lair, min));
            }
            // Deep North only, one prioritized unique instance.
            z.m_biome = Heightmap.Biome.DeepNorth;
            z.m_biomeArea = Heightmap.BiomeArea.Everything;
            // Quantity 1 with m_unique and m_prioritized asks the zone system for a single
            // instance placed ahead of ordinary locations.
            z.m_quantity = 1;
            z.m_prioritized = true;
            z.m_unique = true;
            z.m_centerFirst = false;
            z.m_minDistance = min;
            z.m_maxDistance = max;
            z.m_minAltitude = 20f;
            z.m_maxAltitude = 1000f;
            z.m_minTerrainDelta = 0f;
            // Terrain delta capped at 10 m keeps the site off steep ground before the levelling
            // flattens it.
            z.m_maxTerrainDelta = 10f;
            // Exterior radius 64 m, set on the location below as well.
            z.m_exteriorRadius = 64f;
            z.m_clearArea = true;
            z.m_inForest = false;
            z.m_snapToWater = false;
            z.m_surroundCheckVegetation = false;
            // Mod-only spacing group shared with the other elder lairs.
            z.m_group = "vg_elder_lair";
            // Any other location in the vg_elder_lair group must be at least 1000 m away; an empty
            // m_groupMax with a max distance of 0 adds no upper spacing rule.
            z.m_minDistanceFromSimilar = 1000f;
            z.m_groupMax = "";
            z.m_maxDistanceFromSimilar = 0f;
            z.m_randomRotation = false;
            z.m_slopeRotation = false;
            z.m_iconAlways = false;
            z.m_iconPlaced = false;
            z.m_enable = true;

            // _root and _def are set before RemoveSiteChildren, AddLevelling and Rebuild, since
            // Rebuild returns without building while either is null.
            _root = custom.Prefab;
            _def = def;
            // Children are stripped before the levelling children are added, so the prefix match
            // cannot remove those new children.
            int stock = RemoveSiteChildren(_root.transform);
            AddLevelling(_root.transform);
            GiantLayout45 built = Rebuild();
            // No building inside the giant's volume.
            try
            {
                Location loc = custom.Location;
                if (loc != null)
                {
                    loc.m_exteriorRadius = 64f;
                    loc.m_noBuild = true;
                    // The no-build radius is taken from the volume the rebuilt layout gives at the
                    // origin, so it tracks the layout's size.
                    loc.m_noBuildRadiusOverride = IradGiant45.VolumeAt(built, 0f, 0f, 0f).Radius;
                }
            }
            catch (Exception nb)
            {
                // A failure here only loses the no-build settings; the lair is still registered.
                Plugin.Log.LogDebug(def.Lair + ": no-build not set: " + nb.Message);
            }
            // The layout is mapped to the location; a rebuilt layout rebuilds the hall.
            ZaltaVel.Game.Layouts47.Layouts47Game.MapLocation(def.Lair, new[] { "irad-giant" });
            // When the layout is rebuilt, the hall pieces are replaced and the protection cache is
            // cleared so the next Protection call recomputes volumes with the new layout.
            ZaltaVel.Game.Layouts47.Layouts47Game.Built("irad-giant", delegate
            {
                Rebuild();
                Reset();
            });
            // The lair is registered among the used elder citadel names.
            if (!Game.Elders.ElderCitadel34.Used.Contains(def.Lair))
            {
                Game.Elders.ElderCitadel34.Used.Add(def.Lair);
            }
            // From here Protection and Refuse become active.
            Registered = true;
            Plugin.Log.LogInfo(string.Format("{0}: {1} children of {2} left out of the copy (its tick spawners and mist).",
                def.Lair, stock, "Mistlands_Giant1"));
            line = Line(def);
            return true;
        }

        /// The summary line for the lair.
        private static string Line(ElderDef def)
        {
            float min = MinDistance?.Value ?? 9000f;
            float max = IradGiant45.MaxDistance(min, MaxDistance?.Value ?? 10050f);
            return string.Format("{0} (Irad's frozen giant: copy of {1}, DeepNorth, {2:0}-{3:0} m, {4} static + {5} network parts)",
                def.Lair, "Mistlands_Giant1", min, max, StaticParts, NetworkParts);
        }

        /// Removes the copied site's children whose names start with one of the removed
        /// prefixes (its spawners and mist).
        private static int RemoveSiteChildren(Transform root)
        {
            int removed = 0;
            // Walks backwards because DestroyImmediate removes the child at once, shifting the
            // indices after it; a forward loop would skip the next child.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                foreach (string pre in IradGiant45.SiteRemoved)
                {
                    if (child.name.StartsWith(pre, StringComparison.Ordinal))
                    {
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                        removed++;
                        // One matching prefix is enough; break keeps a child from being counted or
                        // destroyed twice.
                        break;
                    }
                }
            }
            return removed;
        }

        // ===== The giant's pieces (the layout, the hall child) =====

        /// The hall child's pieces are rebuilt from the loaded layout.
        private static GiantLayout45 Rebuild()
        {
            // Before Build has set the root, returns the cached layout or an empty one so callers
            // such as the no-build radius still get a value.
            if (_root == null || _def == null) return Layout ?? new GiantLayout45();
            Transform old = _root.transform.Find(HallChild);
            // The previous hall group is destroyed first so repeated rebuilds replace the pieces
            // instead of stacking copies.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            LayoutFile47 file = ZaltaVel.Game.Layouts47.Layouts47Game.Get("irad-giant");
            if (file == null)
            {
                // Without the layout only the giant site is there.
                Plugin.Log.LogError(_def.Lair + ": the layout irad-giant is not loaded (see the Layouts lines); only the giant site is there.");
                ZaltaVel.Game.Health.HealthHooks.Report("world", _def.Lair + ": layout irad-giant not loaded; Irad's hall is not built.");
                // With no layout the counts are zeroed, but Layout keeps its last value.
                Parts = NetworkParts = StaticParts = 0;
                return Layout ?? new GiantLayout45();
            }
            GameObject grp = new GameObject(HallChild);
            grp.transform.SetParent(_root.transform, false);
            // The group is created and parented at local origin before filling, so piece positions
            // from the layout are relative to the site centre.
            Fill(grp.transform, file, _def, out HashSet<string> missing);
            foreach (string pre in missing) Plugin.Log.LogWarning(_def.Lair + ": prefab '" + pre + "' not found, skipped.");
            // The sealed door is the default for sealed-door markers; its absence is reported
            // separately because the altar chamber is then left open.
            if (missing.Contains("VG_LairDoor45"))
            {
                Plugin.Log.LogError(_def.Lair + ": the sealed door VG_LairDoor45 does not exist yet (P-VAMP-45 part 5); the altar chamber has an open doorway.");
                ZaltaVel.Game.Health.HealthHooks.Report("world", _def.Lair + ": sealed door VG_LairDoor45 missing; Irad's altar chamber is open.");
            }
            // Layout is read from the same file after Fill, so volumes and counts describe the
            // same layout.
            Layout = LayoutRead47.ToGiant(file);
            Parts = StaticParts + NetworkParts;
            return Layout;
        }

        private static void Fill(Transform parent, LayoutFile47 file, ElderDef def, out HashSet<string> missing)
        {
            // Collects unresolved prefab names so Rebuild can log each once, however many pieces
            // use it.
            missing = new HashSet<string>();
            StaticParts = NetworkParts = 0;
            foreach (LayoutPiece47 p in file.Pieces)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(p.Prefab);
                if (prefab == null)
                {
                    missing.Add(p.Prefab);
                    continue;
                }
                // Static pieces are renamed with a VG_l48_ prefix and turned into inert scenery;
                // marker prefabs below keep their own names and components.
                GameObject o = Place(parent, prefab, p.Pos, p.Rot, p.Scale);
                o.name = "VG_l48_" + prefab.name;
                MakeScenery(o);
                StaticParts++;
            }
            foreach (LayoutMarker47 m in file.Markers)
            {
                string pre;
                switch (m.Type)
                {
                    case "altar":
                        // Altar and sealed-door markers fall back to the def's altar and
                        // VG_LairDoor45 when the marker names no prefab; chest and spawn markers
                        // must name one.
                        pre = string.IsNullOrEmpty(m.Data) ? def.Altar : m.Data;
                        break;
                    case "sealed-door":
                        pre = string.IsNullOrEmpty(m.Data) ? "VG_LairDoor45" : m.Data;
                        break;
                    case "chest":
                    case "spawn":
                        pre = m.Data;
                        break;
                    default:
                        // Markers of any other type are ignored and counted nowhere.
                        continue;
                }
                GameObject prefab = string.IsNullOrEmpty(pre) ? null : PrefabManager.Instance.GetPrefab(pre);
                if (prefab == null)
                {
                    // Records the looked-up name, or the marker type when that name is null.
                    missing.Add(pre ?? m.Type);
                    continue;
                }
                Place(parent, prefab, m.Pos, m.Rot, 1f);
                // Marker objects keep their scripts, counted as network parts as opposed to
                // scenery.
                NetworkParts++;
            }
        }

        /// <summary>
        /// Places a prefab copy under the parent using local coordinates; pos and rot must hold at
        /// least three values (x, y, z, and Euler degrees).
        /// </summary>
        private static GameObject Place(Transform parent, GameObject prefab, float[] pos, float[] rot, float scale)
        {
            GameObject o = UnityEngine.Object.Instantiate(prefab, parent);
            o.name = prefab.name;
            o.transform.localPosition = new Vector3(pos[0], pos[1], pos[2]);
            o.transform.localRotation = Quaternion.Euler(rot[0], rot[1], rot[2]);
            // Scale multiplies the prefab's own scale; 1, zero or negative leave the instantiated
            // scale as is. For example scale 2 on a prefab scaled (1, 1, 1) gives (2, 2, 2).
            if (scale != 1f && scale > 0f)
            {
                o.transform.localScale = prefab.transform.localScale * scale;
            }
            return o;
        }

        /// The scenery treatment: a fire stays lit with its lights casting no shadows,
        /// pieces show their intact state, and scripts and rigidbodies are removed.
        private static void MakeScenery(GameObject go)
        {
            Fireplace fp = go.GetComponent<Fireplace>();
            // A Fireplace marks the piece as a fire; that flag later spares its light scripts from
            // removal.
            bool lit = fp != null;
            if (lit)
            {
                // Lit for good, without shadows.
                if (fp.m_enabledObject != null) fp.m_enabledObject.SetActive(true);
                if (fp.m_enabledObjectHigh != null) fp.m_enabledObjectHigh.SetActive(true);
                // The high-detail lit object is shown and the low one hidden, so the fire always
                // uses one fixed visual.
                if (fp.m_enabledObjectLow != null) fp.m_enabledObjectLow.SetActive(false);
                foreach (Light l in go.GetComponentsInChildren<Light>(true))
                {
                    l.shadows = LightShadows.None;
                }
            }
            // Only the intact state is shown.
            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt.m_new != null) wnt.m_new.SetActive(true);
                // The worn and broken objects are hidden only when they are not the same object as
                // the intact one, otherwise hiding them would hide the intact state too.
                if (wnt.m_worn != null && wnt.m_worn != wnt.m_new) wnt.m_worn.SetActive(false);
                if (wnt.m_broken != null && wnt.m_broken != wnt.m_new) wnt.m_broken.SetActive(false);
            }
            // Every script goes, in up to four passes, last component first; a lit fire
            // keeps its light scripts.
            for (int pass = 0; pass < 4; pass++)
            {
                int left = 0;
                // The component list is fetched again on each pass because destroyed components
                // drop out, and one that could not go earlier may be removable once the components
                // depending on it are gone.
                MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int k = all.Length - 1; k >= 0; k--)
                {
                    MonoBehaviour m = all[k];
                    // LightLod and LightFlicker are kept on a fire so its light keeps behaving as
                    // a light; everything else is removed.
                    if (m == null || (lit && (m is LightLod || m is LightFlicker))) continue;
                    try { UnityEngine.Object.DestroyImmediate(m); } catch { left++; }
                    // Unity's overloaded null check reports a destroyed component as null, so a
                    // component still alive after the attempt counts as left and triggers another
                    // pass.
                    if (m != null) left++;
                }
                // Stops early once a pass leaves nothing; after four passes any remaining
                // components stay.
                if (left == 0) break;
            }
            // Rigidbodies are removed after the scripts, so scenery pieces are not moved by
            // physics.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
        }

        // ===== The asset identity =====

        /// Names the copy after the lair: the prefab, the zone location's prefab name and
        /// the soft reference's m_name.
        private static void OwnNames(CustomLocation custom, ZoneSystem.ZoneLocation z, string want)
        {
            try
            {
                GameObject go = custom.Prefab;
                // Each step has its own try so a failure renaming the prefab does not stop the
                // zone location from being renamed.
                if (go != null) go.name = want;
            }
            catch { }
            z.m_prefabName = want;
            try
            {
                object sr = z.m_prefab;
                // The name field is found by reflection, public or not, and only written when it
                // is a string.
                System.Reflection.FieldInfo f = sr.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null && f.FieldType == typeof(string))
                {
                    f.SetValue(sr, want);
                    // sr holds the reference boxed; the field is set on that object and it is cast
                    // back and stored, which carries the change into z.m_prefab when the reference
                    // is a value type.
                    z.m_prefab = (SoftReferenceableAssets.SoftReference<GameObject>)sr;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(want + ": the copy's asset name could not be set (" + ex.Message + ").");
            }
        }

        // ===== The levelling =====

        /// One square levelling per pit, then one broad smoothed levelling painted around
        /// the site.
        private static void AddLevelling(Transform parent)
        {
            int i = 0;
            foreach (IradPit50 pit in IradGiant45.Pits)
            {
                // Each pit gets its own child named with a running index, for example
                // vg_l50_irad_pit0, vg_l50_irad_pit1.
                GameObject go = new GameObject(PitChild + (i++));
                go.transform.SetParent(parent, false);
                go.transform.localPosition = new Vector3(pit.X, 0f, pit.Z);
                TerrainModifier tm = go.AddComponent<TerrainModifier>();
                // The pits use sort order 1 against the broad levelling's 0, so they are ordered
                // after it among terrain modifiers.
                tm.m_sortOrder = 1;
                tm.m_level = true;
                // A square, unsmoothed levelling of half-width pit.Half at the pit's height offset
                // pit.Y, giving a flat-bottomed square at that level.
                tm.m_levelRadius = pit.Half;
                tm.m_levelOffset = pit.Y;
                tm.m_square = true;
                tm.m_smooth = false;
                tm.m_paintCleared = false;
            }
            GameObject big = new GameObject(LevelChild);
            big.transform.SetParent(parent, false);
            big.transform.localPosition = Vector3.zero;
            TerrainModifier lt = big.AddComponent<TerrainModifier>();
            lt.m_sortOrder = 0;
            lt.m_level = true;
            // The broad levelling flattens 62 m around the centre slightly below the site origin,
            // blends out to 72 m, and paints up to 64 m, matching the 64 m exterior radius set in
            // Build.
            lt.m_levelRadius = 62f;
            lt.m_levelOffset = -0.3f;
            lt.m_square = false;
            lt.m_smooth = true;
            lt.m_smoothRadius = 72f;
            lt.m_smoothPower = 3f;
            lt.m_paintCleared = true;
            lt.m_paintType = (TerrainModifier.PaintType)5;
            lt.m_paintRadius = 64f;
        }

        // ===== Protection =====

        /// No-build volumes around every Irad location, from the server's instances and
        /// the loaded locations, refreshed every five seconds.
        internal static System.Collections.Generic.IEnumerable<Volume45> Protection()
        {
            // Before registration or before a layout exists, the list is returned as is, with no
            // refresh.
            if (!Registered || Layout == null) return Volumes;
            float t = Time.realtimeSinceStartup;
            if (t < _nextRefresh) return Volumes;
            // Refresh happens at most every five seconds: a call at t = 12 s rebuilds and sets the
            // next refresh to 17 s, so a call at 15 s gets the same list.
            _nextRefresh = t + 5f;
            Volumes.Clear();
            string name = ElderDefs.Irad.Lair;
            try
            {
                // Location instances first, then the loaded Location objects.
                ZoneSystem zs = ZoneSystem.instance;
                if (zs != null && zs.m_locationInstances != null)
                {
                    // Instances are matched on the location prefab's name, which OwnNames set to
                    // the lair name.
                    foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
                    {
                        if (li.m_location != null && li.m_location.m_prefab.name == name)
                            AddAt(li.m_position);
                    }
                }
                // Loaded Location objects cover lairs present in the scene; AddAt skips any
                // already added from an instance.
                foreach (Location loc in Location.s_allLocations)
                {
                    if (loc != null && Utils.GetPrefabName(loc.gameObject) == name)
                        AddAt(loc.transform.position);
                }
            }
            catch (Exception ex)
            {
                // A failing refresh keeps whatever volumes were added before the failure, and the
                // next attempt waits another five seconds.
                Plugin.Log.LogDebug("Irad lair protection refresh: " + ex.Message);
            }
            return Volumes;
        }

        private static void AddAt(Vector3 p)
        {
            foreach (Volume45 have in Volumes)
            {
                // Positions within 1 m on both x and z count as the same lair; an instance at
                // (100, 30, 200) and a loaded location at (100.4, 31, 199.8) yield one volume.
                if (Math.Abs(have.X - p.x) < 1f && Math.Abs(have.Z - p.z) < 1f) return;
            }
            Volumes.Add(IradGiant45.VolumeAt(Layout, p.x, p.y, p.z));
        }

        internal static void Reset()
        {
            Volumes.Clear();
            // A zero next-refresh time makes the next Protection call rebuild the volumes
            // immediately.
            _nextRefresh = 0f;
        }

        // ===== The site guard =====

        /// True when Irad's lair would be placed within the guard distance of a guarded
        /// location.
        internal static bool Refuse(ZoneSystem zs, SoftReferenceableAssets.AssetID assetID, Vector3 p)
        {
            // Before registration nothing is refused, and a guard distance of zero or less, or
            // NaN, turns the guard off.
            if (!Registered) return false;
            float radius = GuardDistance?.Value ?? 300f;
            if (!(radius > 0f)) return false;
            List<ZoneSystem.ZoneLocation> locs = zs.m_locations;
            // The Irad asset id is looked up again only when the location list is replaced or
            // changes size; otherwise the cached id is reused.
            if (locs != _idFor || locs.Count != _idCount)
            {
                _haveId = false;
                foreach (ZoneSystem.ZoneLocation l in locs)
                {
                    if (l != null && LocNames101.Of(l) == ElderDefs.Irad.Lair)
                    {
                        _id = l.m_prefab.m_assetID;
                        _haveId = true;
                        break;
                    }
                }
                _idFor = locs;
                _idCount = locs.Count;
            }
            // Only placements of the Irad location itself are checked; any other asset, or a world
            // without the Irad location, passes.
            if (!_haveId || !assetID.Equals(_id)) return false;
            Dictionary<Vector2s, ZoneSystem.LocationInstance> byPos = zs.m_locationInstances;
            // The guarded spots are rebuilt only when the instance dictionary is replaced or its
            // count changes, so repeated placement tries reuse the same list.
            if (byPos != _spotsFor || byPos.Count != _spotsCount)
            {
                GuardSpots.Clear();
                foreach (ZoneSystem.LocationInstance li in byPos.Values)
                {
                    ZoneSystem.LocationInstance inst = li;
                    string here = inst.m_location?.m_prefab.name;
                    // Instances without a location are skipped, as are other Irad instances, so
                    // the lair does not guard against itself.
                    if (here == null || here == ElderDefs.Irad.Lair) continue;
                    if (IradGiant45.Guarded(here))
                        GuardSpots.Add(new GuardSpot43b(inst.m_position.x, inst.m_position.z, GuardTarget43b.BossOrLair));
                }
                _spotsFor = byPos;
                _spotsCount = byPos.Count;
            }
            // The decision is made on x and z only; height plays no part.
            return IradGiant45.RefuseSpot(p.x, p.z, GuardSpots, radius);
        }
    }

    /// The site guard for Irad's giant: a placement spot too close to a guarded location
    /// counts as taken.
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class IradGuardPatch45
    {
        /// <summary>
        /// Returning false skips the original method with __result true, so the zone system treats
        /// the spot as already having a location in range and tries elsewhere.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, Vector3 p, bool maxGroup, ref bool __result)
        {
            try
            {
                // Calls with maxGroup set run the original unchanged; so does every case Refuse
                // lets through.
                if (maxGroup || !IradLair45.Refuse(__instance, assetID, p)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Irad lair guard skipped: " + ex.Message);
                // Any exception falls back to the original check rather than blocking placement.
                return true;
            }
        }
    }

    /// The module facade.
    internal static class Module45_3
    {
        internal static void Bind(ConfigFile cfg)
        {
            IradLair45.Bind(cfg);
        }

        internal static void Install()
        {
            // The lair module looks builders up by elder Id; this registers Build for "Irad".
            Lairs45Module.Builders["Irad"] = IradLair45.Build;
            // No-build for Irad's own spot.
            ZaltaVel.Logic.Lairs45.Lairs45.AddProtection(IradLair45.Protection);
        }

        internal static void Update()
        {
        }

        /// <summary>
        /// Lists the Harmony patch class for this module so it can be applied with the others.
        /// </summary>
        internal static readonly Type[] Patches = { typeof(IradGuardPatch45) };
    }
}
