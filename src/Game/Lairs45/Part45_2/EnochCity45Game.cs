/*
 * Turns a cloned copy of the vanilla Charred Fortress location into Enoch's lair and builds a city
 * layout as a child of that clone. TryBuildEnoch clones and renames the fortress, strips its
 * gravestones, sets the clone's placement rules and no-build radius, records the asset id for the
 * placement guard, then calls Rebuild. Rebuild replaces the city child: layout pieces become
 * stripped static copies or a SettlementLayout, and markers become networked prefabs. _root, _def
 * and _height are shared by Rebuild, Line and Volumes, so Rebuild does nothing until TryBuildEnoch
 * has succeeded.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Elders;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Game.Lairs45.Part45_2
{
    /// <summary>CP45.2 - Enoch's city on a copy of the vanilla Charred Fortress.</summary>
    internal static class EnochCity45Game
    {
        /// <summary>
        /// Rebuild finds and destroys the child with this name before building, so each rebuild
        /// replaces the city instead of stacking a second one.
        /// </summary>
        internal const string CityChild = "VG_l45_EnochCity";

        private const string FortressPrefab = "CharredFortress";

        /// <summary>
        /// The cloned fortress prefab; non-null means the lair was built, which Registered reports
        /// and Rebuild requires together with _def.
        /// </summary>
        private static GameObject _root;
        private static ZaltaVel.Logic.ElderDef _def;

        /// Counts printed in the health report.
        internal static int LastStatic, LastNetwork, LastMissing;

        /// <summary>
        /// _volumesFinal turns true once a placed lair Location was found, after which Volumes
        /// stops looking; _nextLook is the Time.time before which a new look is skipped.
        /// </summary>
        private static bool _volumesFinal;
        private static float _nextLook;

        internal static bool Registered { get { return _root != null; } }

        // =====================================================================
        //  BUILD - copies the Charred Fortress as Enoch's lair and puts the
        //  city on it.
        // =====================================================================
        internal static bool TryBuildEnoch(ZaltaVel.Logic.ElderDef def, out string line)
        {
            line = null;
            // Any other elder returns false with line still null. After a successful build, a
            // later call only rebuilds the description line, so the fortress is cloned once.
            if (def == null || def.Id != "Enoch") return false;
            if (_root != null) { line = Line(def); return true; }

            // Cloning needs the vanilla fortress to be registered; without it the lair is skipped
            // and the problem goes to the health report.
            if (ZoneManager.Instance.GetZoneLocation(FortressPrefab) == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the vanilla location " + FortressPrefab + " was not found; no lair is built (P-VAMP-91: the older lairs are gone).");
                HealthHooks.Report("world", def.Lair + ": vanilla " + FortressPrefab + " not found; Enoch's city is not built (no lair).");
                return false;
            }

            Jotunn.Entities.CustomLocation custom;
            ZoneSystem.ZoneLocation z;
            try
            {
                // Any exception from the clone is logged and ends the build with no lair.
                custom = ZoneManager.Instance.CreateClonedLocation(def.Lair, FortressPrefab);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(def.Lair + ": the Charred Fortress could not be copied (" + e.Message + "); no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }
            z = custom?.ZoneLocation;

            // A clone without a zone location or prefab cannot be placed or decorated, so the
            // build stops here.
            if (z == null || custom.Prefab == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the fortress copy has no ZoneLocation; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            // Own identity: the registry key = the copy's object name = the asset name.
            OwnNames(custom, z, def.Lair);

            // Gravestones are removed from the clone prefab itself, so every placed instance lacks
            // them.
            int gravestones = RemoveGravestones(custom.Prefab.transform);
            Plugin.Log.LogInfo(string.Format("{0}: {1} twitcher-nest gravestones left out of the {2} copy.", def.Lair, gravestones, FortressPrefab));

            float min = ElderLairs.MinDistance(def);
            float max = ElderLairRules.MaxDistance(min);
            // Placement rules: one unique, prioritized instance in the Ash Lands, at least 1000 m
            // from other vg_elder_lair locations. The empty groupMax and zero
            // maxDistanceFromSimilar switch off the max-group rule, fixed rotation keeps the city
            // aligned with the fortress, and no map icon is shown.
            z.m_biome = Heightmap.Biome.AshLands;
            z.m_biomeArea = Heightmap.BiomeArea.Everything;
            z.m_quantity = 1;
            z.m_prioritized = true;
            z.m_unique = true;
            z.m_minDistance = min;
            z.m_maxDistance = max;
            z.m_group = "vg_elder_lair";
            z.m_minDistanceFromSimilar = 1000f;
            z.m_groupMax = "";
            z.m_maxDistanceFromSimilar = 0f;
            z.m_randomRotation = false;
            z.m_slopeRotation = false;
            z.m_iconAlways = false;
            z.m_iconPlaced = false;
            z.m_enable = true;
            if (ElderLairRules.LikelyNoLand(min))
                HealthHooks.Report("config", string.Format("[Lairs] {0}MinDistance = {1:0} leaves almost no land; Enoch's city may not be placed.", def.Lair, min));

            // No building around the lair.
            try
            {
                Location loc = custom.Location;
                // A missing Location or a failing setter only logs at debug level and the build
                // goes on; the radius is 110 m when the config entry is unbound.
                if (loc != null) { loc.m_noBuild = true; loc.m_noBuildRadiusOverride = Module45_2.NoBuildRadius?.Value ?? 110f; }
            }
            catch (Exception e) { Plugin.Log.LogDebug(def.Lair + ": no-build not set: " + e.Message); }

            // The guard patch compares placement requests against this id, so it is taken from the
            // zone location after renaming.
            EnochGuard45_2.SetLairAsset(z.m_prefab.m_assetID);
            // Both fields must be set before Rebuild, which returns at once while either is null.
            _root = custom.Prefab;
            _def = def;
            Rebuild();

            if (!ElderCitadel34.Used.Contains(def.Lair)) ElderCitadel34.Used.Add(def.Lair);
            line = Line(def);
            return true;
        }

        /// <summary>Removes the fortress children and gravestones listed in EnochCity45; returns the number of gravestones.</summary>
        internal static int RemoveGravestones(Transform root)
        {
            // Top-level children named in FortressRemoved are removed whole, counting the
            // gravestones inside them (the child itself included when its name matches); then
            // every other gravestone in the tree is removed alone. Example: one removed child
            // holding 3 gravestones plus 2 loose ones gives n = 5 and three objects in gone.
            int n = 0;
            var gone = new List<GameObject>();
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform c = root.GetChild(i);
                if (Array.IndexOf(EnochCity45.FortressRemoved, c.name) >= 0)
                {
                    foreach (Transform t in c.GetComponentsInChildren<Transform>(true)) if (IsGravestone(t.name)) n++;
                    gone.Add(c.gameObject);
                }
            }
            // GetComponentsInChildren includes root, which is skipped; a gravestone under an
            // already listed child is not added, so nothing is counted or destroyed twice.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root) continue;
                if (!IsGravestone(t.name)) continue;
                bool inside = false;
                foreach (GameObject g in gone) if (t.IsChildOf(g.transform)) { inside = true; break; }
                if (!inside) { gone.Add(t.gameObject); n++; }
            }
            // Destruction waits until both scans are done; the null check skips an object already
            // destroyed with an earlier entry, such as a gravestone nested inside another.
            foreach (GameObject g in gone) if (g != null) UnityEngine.Object.DestroyImmediate(g);

            return n;
        }

        private static bool IsGravestone(string name)
        {
            foreach (string prefix in EnochCity45.FortressRemovedPrefixes)
                if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        private static string Line(ZaltaVel.Logic.ElderDef def)
        {
            float min = ElderLairs.MinDistance(def);
            // The height and counts come from the most recent Rebuild; before any build they read
            // 200 and zeros.
            return string.Format("{0} (Enoch's city over a copy of {1}, AshLands, {2:0}-{3:0} m, ", def.Lair, FortressPrefab, min, ElderLairRules.MaxDistance(min))
                 + string.Format("city {0:0} m up, {1} static + {2} network parts, {3} missing)", _height, LastStatic, LastNetwork, LastMissing);
        }

        // =====================================================================
        //  REBUILD - clears the city child and instantiates it from the layout
        //  "enoch-city".  "altar", "sealed-door", "chest" and "spawn" markers
        //  are network objects; pieces marked part = "underside" are always
        //  built static.
        // =====================================================================
        internal static void Rebuild()
        {
            if (_root == null || _def == null) return;

            // Destroying the previous city child first is what makes repeated calls safe to run.
            Transform old = _root.transform.Find(CityChild);
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            // _height is stored before the layout is read, so Line and Volumes use the new value
            // even when the layout is missing, and ResetVolumes forces the no-build volumes to be
            // recomputed for it.
            float h = EnochCity45.ClampHeight(Module45_2.Height?.Value ?? 200f);
            bool staticCity = Module45_2.StaticCity?.Value ?? true;
            string id = "enoch-city";
            _height = h;
            ResetVolumes();

            LayoutFile47 layout = Layouts47Game.Get(id);
            // Registration with the layout registry and the lair mapping happen before the null
            // check, so they exist even when the layout is not loaded yet.
            Layouts47Game.Built(id, Rebuild);
            Layouts47Game.MapLocation(_def.Lair, new[] { id });
            if (layout == null)
            {
                LastStatic = LastNetwork = 0;
                LastMissing = 0;
                Plugin.Log.LogError(_def.Lair + ": the layout " + id + " is not loaded (see the Layouts lines); only the fortress is there.");
                HealthHooks.Report("world", _def.Lair + ": layout " + id + " not loaded; Enoch's city is not built.");
                return;
            }

            LayoutFile47 l = LayoutRead47.EnochAt(layout, h);
            Module45_2.SetAnchors(l);

            // Zero local offset and rotation make every piece and marker position relative to the
            // fortress origin.
            GameObject city = new GameObject(CityChild);
            city.transform.SetParent(_root.transform, false);
            city.transform.localPosition = Vector3.zero;
            city.transform.localRotation = Quaternion.identity;

            int made = 0, net = 0, missing = 0;
            var static_ = new SettlementLayout(CityChild);
            HashSet<string> missingNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (LayoutPiece47 p in l.Pieces)
            {
                try
                {
                    // With StaticCity false, all pieces except underside ones are queued in a
                    // SettlementLayout built after the loop; the rest become stripped static
                    // copies. A missing prefab or an exception counts as missing without stopping
                    // the loop.
                    if (p.Part != "underside" && !staticCity) { static_.Add(p.Prefab, V(p.Pos), V(p.Rot), p.Scale); continue; }
                    if (AddStatic(city.transform, p)) made++;
                    else { missing++; missingNames.Add(p.Prefab); }
                }
                catch (Exception e) { missing++; Plugin.Log.LogWarning(_def.Lair + ": piece " + p.Prefab + " (" + p.Part + ") not built: " + e.Message); }
            }
            foreach (LayoutMarker47 m in l.Markers)
            {
                try
                {
                    // Markers of other types, such as the stair anchors, are skipped without
                    // counting. A null name from NetName counts as missing, listed under the
                    // marker's data.
                    if (!IsNetMarker(m.Type)) continue;
                    string name = NetName(m);
                    if (name != null && AddNet(city.transform, name, m)) net++;
                    else { missing++; missingNames.Add(name ?? m.Data); }
                }
                catch (Exception e) { missing++; Plugin.Log.LogWarning(_def.Lair + ": marker " + m.Type + " (" + m.Data + ") not built: " + e.Message); }
            }
            if (!staticCity && static_.Parts.Count > 0)
            {
                // BuildInto's return counts as network objects and the remainder as missing.
                // Example: 40 queued parts with 38 built adds 38 to net and 2 to missing.
                int b = LayoutBuilder.BuildInto(city.transform, static_);
                net += b;
                missing += static_.Parts.Count - b;
            }

            LastStatic = made; LastNetwork = net; LastMissing = missing;
            // missingNames is a set, so each absent prefab is listed once however many pieces use
            // it.
            if (missingNames.Count > 0) Plugin.Log.LogWarning(_def.Lair + ": parts not found, skipped: " + string.Join(", ", missingNames));
            Plugin.Log.LogInfo(string.Format("{0}: Enoch's city built {1:0} m above the fortress from layout {2} ({3} pieces): {4} static, {5} network, {6} missing.",
                _def.Lair, h, id, staticCity ? "static" : "network", made, net, missing));
        }

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }

        /// <summary>Marker types that are real network objects (everything else is ignored).</summary>
        private static bool IsNetMarker(string type)
        {
            return type == "altar" || type == "sealed-door" || type == "chest" || type == "spawn";
        }

        /// Networked object a marker builds, or null when it has nothing to build (spawn marker without a spawner).
        private static string NetName(LayoutMarker47 m)
        {
            switch (m.Type)
            {
                // The marker's data overrides the elder's default altar.
                case "altar": return !string.IsNullOrEmpty(m.Data) ? m.Data : _def.Altar;
                case "sealed-door":
                {
                    string door = string.IsNullOrEmpty(m.Data) ? "VG_LairDoor45" : m.Data;
                    // A door name that resolves to no prefab returns null, which Rebuild counts as
                    // missing, leaving the throne chamber without a door.
                    if (Find(door) == null)
                    {
                        Plugin.Log.LogError(_def.Lair + ": the sealed door " + door + " does not exist (part 5); the throne chamber stays open.");
                        HealthHooks.Report("world", _def.Lair + ": sealed door " + door + " missing; the throne chamber of Enoch's city is open.");
                        return null;
                    }
                    return door;
                }
                case "spawn":
                    // The marker's own prefab is used only if it carries a CreatureSpawner; null
                    // comes back when Spawner_Skeleton has none either.
                    if (!string.IsNullOrEmpty(m.Data) && Find(m.Data)?.GetComponent<CreatureSpawner>() != null) return m.Data;
                    // Otherwise the generic vanilla spawner.
                    return Find("Spawner_Skeleton")?.GetComponent<CreatureSpawner>() != null ? "Spawner_Skeleton" : null;
                // Chest markers land here: the data names the prefab, and nothing is built when it
                // is empty.
                default: return string.IsNullOrEmpty(m.Data) ? null : m.Data;
            }
        }

        private static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Jotunn's PrefabManager is asked first, then the ZNetScene prefab list when a scene
            // exists.
            GameObject g = PrefabManager.Instance.GetPrefab(name);
            if (g == null && ZNetScene.instance != null) g = ZNetScene.instance.GetPrefab(name);
            return g;
        }

        /// Network object with its authored position (altar, chest, door, spawner).
        private static bool AddNet(Transform parent, string name, LayoutMarker47 m)
        {
            GameObject prefab = Find(name);
            // Only prefabs with a ZNetView are accepted, so a marker always creates a networked
            // object.
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) return false;
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Resetting the name drops the "(Clone)" suffix that Instantiate adds.
            go.name = prefab.name;
            go.transform.localPosition = V(m.Pos);
            go.transform.localRotation = Quaternion.Euler(V(m.Rot));
            return true;
        }

        /// Clone, strip every network piece, place.
        private static bool AddStatic(Transform parent, LayoutPiece47 p)
        {
            GameObject prefab = Find(p.Prefab);
            if (prefab == null) return false;
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "VG_l45_" + prefab.name;
            StripToStatic(go);
            go.transform.localRotation = Quaternion.Euler(V(p.Rot));
            // Scale multiplies the prefab's own scale and applies only to positive values other
            // than 1. Example: a prefab at scale 2 with Scale 1.5 becomes 3.
            if (p.Scale != 1f && p.Scale > 0f)
                go.transform.localScale = prefab.transform.localScale * p.Scale;
            go.transform.localPosition = V(p.Pos);
            return true;
        }

        internal static void StripToStatic(GameObject go)
        {
            // The new WearNTear visual is shown and worn or broken ones hidden, so the piece keeps
            // its intact look once the script is gone; a state object shared with m_new stays
            // active.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (w.m_new != null) w.m_new.SetActive(true);
                if (w.m_worn != null && w.m_worn != w.m_new) w.m_worn.SetActive(false);
                if (w.m_broken != null && w.m_broken != w.m_new) w.m_broken.SetActive(false);
            }
            // Every MonoBehaviour except ZNetView is destroyed. Unity's null check reports a
            // destroyed object as null, so destroyedAny is true only when some script survived,
            // and up to four passes retry those.
            for (int pass = 0; pass < 4; pass++)
            {
                bool destroyedAny = false;
                MonoBehaviour[] scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    MonoBehaviour mb = scripts[i];
                    if (mb == null || mb is ZNetView) continue;
                    UnityEngine.Object.DestroyImmediate(mb);
                    destroyedAny |= mb != null;
                }
                if (!destroyedAny) break;
            }

            // ZNetView goes after the other scripts, then every Rigidbody, leaving meshes and
            // colliders that neither sync nor move.
            foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>(true))
                if (v != null) UnityEngine.Object.DestroyImmediate(v);

            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
        }

        // -----------------------------------------------------------------
        //  Names: the copy's object, zone location and asset carry the lair name.
        // -----------------------------------------------------------------
        private static void OwnNames(Jotunn.Entities.CustomLocation custom, ZoneSystem.ZoneLocation z, string want)
        {
            // The clone prefab, the zone location's prefab name and the soft reference's asset
            // name all take the lair name; a failure on the prefab name is ignored.
            try { if (custom.Prefab != null) custom.Prefab.name = want; } catch { }
            z.m_prefabName = want;
            try
            {
                // m_name is set by reflection on the boxed reference; assigning the box back into
                // z.m_prefab keeps the change when the reference is a value type. A missing or
                // non-string field changes nothing.
                object asset = z.m_prefab;
                System.Reflection.FieldInfo f = asset.GetType().GetField("m_name",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(string))
                {
                    f.SetValue(asset, want);
                    z.m_prefab = (SoftReferenceableAssets.SoftReference<GameObject>)asset;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(want + ": the copy's asset name could not be set (" + e.Message + ").");
            }
        }

        // =====================================================================
        //  NO-BUILD VOLUMES - cached; re-read every 5 seconds until the placed
        //  lair location is found.
        // =====================================================================
        internal static void ResetVolumes()
        {
            // The next Volumes call looks again at once.
            _volumes = new Volume45[0];
            _volumesFinal = false;
            _nextLook = 0f;
        }

        internal static IEnumerable<Volume45> Volumes()
        {
            // Between looks, and for good once a placed Location was found, the cached array is
            // returned unchanged.
            if (_volumesFinal || Time.time < _nextLook) return _volumes;
            _nextLook = Time.time + 5f;

            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return _volumes;
            // The height of the last Rebuild is used while the lair is registered, else the
            // configured height through ClampHeight.
            float h = _root != null ? _height : EnochCity45.ClampHeight(Module45_2.Height?.Value ?? 200f);
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                if (li.m_location == null) continue;
                // Only a VG_Lair_Enoch instance counts; the first match decides the volumes and
                // the loop stops.
                if (li.m_location.m_prefab.name != "VG_Lair_Enoch") continue;

                Vector3 pos = li.m_position;
                bool placed = false;
                // A live Location with that prefab name gives the real placed position and makes
                // the result final; otherwise the instance's recorded position is used.
                foreach (Location loc in Location.s_allLocations)
                {
                    if (loc == null) continue;
                    if (Utils.GetPrefabName(loc.gameObject) != "VG_Lair_Enoch") continue;
                    pos = loc.transform.position;
                    placed = true;
                    break;
                }
                // An unplaced instance with y near 0 takes the terrain height from WorldGenerator;
                // that result stays provisional and is looked up again after 5 s.
                if (!placed && Mathf.Abs(pos.y) < 0.01f && WorldGenerator.instance != null)
                    pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);

                _volumes = EnochCity45.Volumes(pos.x, pos.y, pos.z, h);
                _volumesFinal = placed;
                break;
            }
            return _volumes;
        }

        /// <summary>
        /// Read by Line and Volumes; 200 until a build happens.
        /// </summary>
        private static float _height = 200f;
        private static Volume45[] _volumes = new Volume45[0];
    }
}
