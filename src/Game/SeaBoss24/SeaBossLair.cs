/*
 * Registers a single sea-altar lair location with the zone manager, then checks after world
 * generation whether each placed lair has deep water near it. Register builds the lair's prefab in
 * memory: a square floor of islet blocks whose tops sit at one height, with the altar placed so
 * the bottom of its mesh rests on that top. MeshBounds supplies the geometry for both steps.
 * CheckOnce runs once per world, re-armed by Reset, and only after locations are generated. It
 * samples generator heights on three rings around each lair instance. RingHeights and RingPoints
 * share one ring layout so that heights and points line up by index.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SeaBoss24
{
    internal static class SeaBossLair
    {
        /// <summary>
        /// Set the first time CheckOnce gets past its readiness guard and cleared by Reset, so the
        /// world check runs once per world.
        /// </summary>
        private static bool _checked;
        /// <summary>
        /// Tiles per side of the floor, so 3 gives a 3x3 floor of 9 blocks.
        /// </summary>
        private const int DaisTiles = 3;
        /// <summary>
        /// Local height of the floor's top above the container origin; the altar's base is placed
        /// at this height.
        /// </summary>
        private const float DaisTop = 0.3f;

        /// <summary>
        /// Each failure is logged and reported to the health hooks instead of throwing, so a broken
        /// lair never stops the other registrations.
        /// </summary>
        internal static void Register()
        {
            try
            {
                // With the sea boss off, nothing is registered, and CheckOnce also returns early
                // on the same flag.
                if (!VgConfig24S.SeaBossEnabled.Value)
                {
                    Plugin.Log.LogInfo("P-VAMP-24 A7: sea lair off ([SeaBoss] Enabled = false).");
                    return;
                }
                // A lair of this name that already exists makes a repeated call do nothing.
                if (CustomLocations.Exists("VG_Lair_Serpent"))
                {
                    return;
                }
                // The altar prefab has to be registered before this runs; without it, no location
                // is created at all.
                var altar = Jotunn.Managers.PrefabManager.Instance.GetPrefab("VG_SeaAltar");
                if (altar == null)
                {
                    Plugin.Log.LogError("P-VAMP-24 A7: altar prefab missing; sea lair not registered.");
                    ZaltaVel.Game.Health.HealthHooks.Report("world",
                        "P-VAMP-24 A7: the sea lair was not registered (altar prefab missing).");
                    return;
                }

                var container = Jotunn.Managers.ZoneManager.Instance.CreateLocationContainer("VG_Lair_Serpent");
                // the island-builder floor: a raised dais of islet blocks the altar stands on
                float top = BuildFloor(container.transform, DaisTiles, DaisTop);
                var piece = Object.Instantiate(altar, container.transform);
                piece.name = "VG_SeaAltar";
                // The y offset top - min.y puts the lowest mesh point on the floor's top. For
                // example, with top 0.3 and min.y -0.2 the altar sits at 0.5. If BuildFloor found
                // no block it returns 0, and the altar's base sits at the container origin.
                piece.transform.localPosition = new Vector3(0f, top - MeshBounds(altar).min.y, 0f);
                piece.transform.localRotation = Quaternion.identity;

                // Band turns the two configured distances into the min and max distances used in
                // the location config below.
                SeaBoss24Rules.Band(VgConfig24S.SeaLairMinDistance.Value, VgConfig24S.SeaLairMaxDistance.Value, out float minD, out float maxD);
                // This only reports a warning; registration goes on with the same band.
                if (SeaBoss24Rules.LikelyNoShore(minD))
                {
                    ZaltaVel.Game.Health.HealthHooks.Report("config",
                        $"[SeaBoss] LairMinDistance = {minD:0} leaves almost no shore (land ends at about 10000 m); the sea lair may not be placed.");
                }

                // One prioritized instance with a 16 m exterior radius and a cleared area, limited
                // to the listed land biomes, low altitudes and steep terrain, and kept 2000 m from
                // any other location in the same group.
                var config = new LocationConfig
                {
                    Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands,
                    Quantity = 1,
                    Priotized = true,
                    ExteriorRadius = 16f,
                    ClearArea = true,
                    MinAltitude = 1f,
                    MaxAltitude = 5f,
                    MinTerrainDelta = 8f,
                    MaxTerrainDelta = 60f,
                    MinDistance = minD,
                    MaxDistance = maxD,
                    SnapToWater = false,
                    RandomRotation = true,
                    Group = "vg_sea_lair",
                    MinDistanceFromSimilar = 2000f,
                };
                var location = new Jotunn.Entities.CustomLocation(container, false, config);
                // Location can be null, so the no-build settings are applied only when it exists.
                if (location.Location != null)
                {
                    location.Location.m_noBuild = true;
                    // The no-build radius matches the 16 m exterior radius.
                    location.Location.m_noBuildRadiusOverride = 16f;
                }
                Jotunn.Managers.ZoneManager.Instance.AddCustomLocation(location);
                // Registered collects one description per successful registration, and the log
                // line joins every entry collected so far.
                Registered.Add($"VG_Lair_Serpent (shore facing deep water, {config.Biome}, {minD:0}-{maxD:0} m)");
                Plugin.Log.LogInfo("P-VAMP-24 A7 sea lair: " + string.Join("; ", Registered.ToArray()));
            }
            catch (System.Exception e)
            {
                // The log gets the full exception, while the health report gets only its message.
                Plugin.Log.LogError("P-VAMP-24 A7: sea lair not registered: " + e);
                ZaltaVel.Game.Health.HealthHooks.Report("world",
                    "P-VAMP-24 A7: the sea lair was not registered: " + e.Message);
            }
        }

        // a square of VG_SeaIsletBlock tiles, stepped by the block's mesh width, with the top of every tile at `top`
        private static float BuildFloor(Transform parent, int tiles, float top)
        {
            // When the block prefab is missing, no tiles are placed and the altar stands alone at
            // the container origin.
            var block = Jotunn.Managers.PrefabManager.Instance.GetPrefab("VG_SeaIsletBlock");
            if (block == null)
            {
                Plugin.Log.LogWarning("P-VAMP-24 A7: VG_SeaIsletBlock missing; the altar floats alone.");
                return 0f;
            }
            var size = MeshBounds(block);
            // A minimum of 0.5 m keeps the tiles stepped apart even when a mesh has zero width on
            // an axis.
            float wx = Mathf.Max(0.5f, size.size.x);
            float wz = Mathf.Max(0.5f, size.size.z);
            // half centres the grid on the origin: with 3 tiles, half is 1 and the offsets are -1,
            // 0 and 1 widths.
            float half = (tiles - 1) / 2f;
            for (int i = 0; i < tiles; i++)
            {
                for (int j = 0; j < tiles; j++)
                {
                    var tile = Object.Instantiate(block, parent);
                    tile.name = "VG_SeaIsletBlock";
                    // Subtracting the mesh centre puts each tile's centre on its grid spot, and
                    // top - max.y puts each tile's highest point at top. For example, with wx 4,
                    // center.x 0.5 and i 0, x is -4 - 0.5 = -4.5.
                    tile.transform.localPosition = new Vector3((i - half) * wx - size.center.x, top - size.max.y, (j - half) * wz - size.center.z);
                    tile.transform.localRotation = Quaternion.identity;
                }
            }
            // The requested top comes back unchanged, so the caller places the altar on the same
            // height the tiles were aligned to.
            return top;
        }

        // bounds from the meshes, not from the renderers: mesh bounds scaled by lossyScale, relative to the prefab root; a 2x1x2 box when there are no meshes
        internal static Bounds MeshBounds(GameObject go)
        {
            // The first usable mesh replaces the default box instead of being merged with it, so
            // the 2x1x2 box survives only when no mesh is found.
            bool first = false;
            var b = new Bounds(new Vector3(0.0f, 0.5f, 0.0f), new Vector3(2f, 1f, 2f));
            if (go == null)
            {
                return b;
            }
            // The true argument also includes inactive children, so hidden parts of the prefab
            // count toward the bounds.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                var mb = mf.sharedMesh.bounds;
                var s = mf.transform.lossyScale;
                // Absolute scales keep mirrored parts from giving a negative size. The extents
                // come from the mesh's own axes times lossyScale, while only the centre goes
                // through the child's full transform.
                var size = Vector3.Scale(mb.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                // The centre goes from mesh-local space to world space and then into the prefab
                // root's local space, so the bounds are relative to the root.
                var center = go.transform.InverseTransformPoint(mf.transform.TransformPoint(mb.center));
                var piece = new Bounds(center, size);
                if (!first)
                {
                    b = piece;
                    first = true;
                    continue;
                }
                b.Encapsulate(piece);
            }
            return b;
        }
        internal static readonly List<string> Registered = new List<string>();

        // re-armed for a new world (SeaBossModule.Reset); the check runs once the world's locations are generated
        internal static void Reset() { _checked = false; }

        /// <summary>
        /// Called on each server tick. Until the zone system exists, locations are generated and at
        /// least one instance exists, it returns without setting _checked, so it retries on later
        /// ticks.
        /// </summary>
        internal static void CheckOnce()
        {
            if (_checked || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated ||
                ZoneSystem.instance.m_locationInstances == null || ZoneSystem.instance.m_locationInstances.Count == 0)
            {
                return;
            }
            // This is set before the enabled check and the scan, so a disabled boss or a thrown
            // exception still ends the check for this world.
            _checked = true;
            if (!VgConfig24S.SeaBossEnabled.Value)
            {
                return;   // with the sea boss off no lair was registered
            }
            try
            {
                bool found = false;
                // Each lair instance found is checked and logged on its own; a world with several
                // would give several lines.
                foreach (var kv in ZoneSystem.instance.m_locationInstances.Values)
                {
                    string prefab = kv.m_location?.m_prefab.name;
                    if (prefab != "VG_Lair_Serpent")
                    {
                        continue;
                    }
                    found = true;
                    var pos = kv.m_position;
                    // Heights come from the world generator, so zones around a far-away lair need
                    // not be loaded.
                    var heights = RingHeights(pos, VgConfig24S.SeaSpawnRadius.Value);
                    float level = ZoneSystem.instance.m_waterLevel;
                    bool deep = SeaBoss24Rules.HasDeepWater(heights, level, VgConfig24S.SeaSpawnMinDepth.Value);
                    // The biome is logged as 0 when there is no world generator.
                    var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : 0;
                    Plugin.Log.LogInfo($"P-VAMP-24 A7: sea lair at ({pos.x:0},{pos.z:0}), {new Vector2(pos.x, pos.z).magnitude:0} m from the centre, {biome}; deep water ({VgConfig24S.SeaSpawnMinDepth.Value:0.#} m) within {VgConfig24S.SeaSpawnRadius.Value:0} m: {(deep ? "yes" : "NO")}.");
                    if (!deep)
                    {
                        ZaltaVel.Game.Health.HealthHooks.Report("world",
                            $"P-VAMP-24 A7: the sea lair at ({pos.x:0},{pos.z:0}) has no water {VgConfig24S.SeaSpawnMinDepth.Value:0.#} m deep within {VgConfig24S.SeaSpawnRadius.Value:0} m; the serpent will spawn in the deepest water nearby.");
                    }
                }
                if (!found)
                {
                    Plugin.Log.LogWarning("P-VAMP-24 A7: this world has no sea lair (generated before 0.19.0, or no valid spot was found).");
                    ZaltaVel.Game.Health.HealthHooks.Report("world",
                        "P-VAMP-24 A7: no sea lair in this world (generated before 0.19.0, or no valid spot); the Njord seat cannot be fought for here.");
                }
            }
            catch (System.Exception e)
            {
                // The failure is only warned about, and because _checked is already set there is
                // no retry in this world.
                Plugin.Log.LogWarning("P-VAMP-24 A7: sea lair check failed: " + e.Message);
            }
        }

        // ground heights around the lair from the world generator: three rings of 12 points, no zone loading
        internal static List<float> RingHeights(Vector3 centre, float radius)
        {
            // Without a world generator the list stays empty, and callers get no samples.
            var h = new List<float>();
            if (WorldGenerator.instance == null)
            {
                return h;
            }
            // There are three rings at 0.6, 1 and 1.5 times the radius, 12 points each, for 36
            // heights with the inner ring first. For example, a radius of 40 gives rings at 24, 40
            // and 60 m.
            foreach (float scale in new[] { 0.6f, 1f, 1.5f })
            {
                for (int i = 0; i < 12; i++)
                {
                    SeaBoss24Rules.RingPoint(i, 12, radius * scale, out float dx, out float dz);
                    h.Add(WorldGenerator.instance.GetHeight(centre.x + dx, centre.z + dz));
                }
            }
            return h;
        }

        // the same ring as RingHeights, as points
        internal static List<Vector3> RingPoints(Vector3 centre, float radius)
        {
            // The same ring order and count as RingHeights, so index i here matches index i in a
            // height list. WaterSpot relies on this when it maps its pick back to a point. Each
            // point keeps centre.y, not the ground height.
            var points = new List<Vector3>();
            foreach (float scale in new[] { 0.6f, 1f, 1.5f })
            {
                for (int i = 0; i < 12; i++)
                {
                    SeaBoss24Rules.RingPoint(i, 12, radius * scale, out float dx, out float dz);
                    points.Add(new Vector3(centre.x + dx, centre.y, centre.z + dz));
                }
            }
            return points;
        }
    }
}
