/*
 * Builds the decorations of an underground city under a given city transform: a lake copied from
 * the zone prefab's water volume and resized to a planned box, point lights from the city and mine
 * plans, and cave rooms copied from the dungeon room database with unwanted children stripped.
 * Decorate is the entry point. It first deletes earlier copies by their child names, then runs
 * each of the three builders in its own try. Water and Rooms instantiate into an inactive holding
 * object, adjust the copy, move it under the city and then destroy the holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using ZaltaVel.Game.Lairs45.Part45_4;
using ZaltaVel.Logic.Nidavellir100;

namespace ZaltaVel.Game.Nidavellir100
{
    // P-VAMP-100: the decorating half of the city builder. The cave rooms are
    // stamped out of the game's own dungeon-room prefabs, stripped of what does not
    // belong in a city cave; the Dark Lake's water is stamped out of the world's own
    // water volume; the streets and the mines get glow-lights.
    internal static class CityBuild100
    {
        // The children this places, all removed first: stamping the build out
        // twice would put a second city (and a second Dark Lake) on top of the first.
        internal const string WaterChild = "VG_City100_lake";
        internal const string GlowChild = "VG_City100_lights";
        internal const string RoomsChild = "VG_City100_rooms";

        /// <summary>
        /// Warm orange, shared by every light that Glows makes.
        /// </summary>
        private static Color GlowColour { get; } = new Color(1f, 0.55f, 0.2f);

        /// <summary>
        /// Names of rooms whose prefab Load has already been called. The set is static, so a room's
        /// asset is loaded once for the life of the process, even across rebuilds.
        /// </summary>
        private static readonly HashSet<string> LoadedRooms = new HashSet<string>();
        /// <summary>
        /// Each flag is set after that builder's first summary log, so rebuilding the city does not
        /// repeat the long report lines.
        /// </summary>
        private static bool _roomsLogged;
        private static bool _waterLogged;

        internal static void Decorate(Transform city)
        {
            if (city == null) return;

            // Clears earlier builds by their fixed child names, so Decorate can be called again on
            // the same city. Each name is looked up once, so only the first child with that name
            // is removed.
            foreach (string name in new[] { WaterChild, GlowChild, RoomsChild })
            {
                Transform stale = city.Find(name);
                if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
            }

            // Each builder is caught on its own: a failure is logged as a warning, and the
            // remaining builders still run.
            try { Water(city); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the Dark Lake's water was not made: " + e.Message); }

            try { Glows(city); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the city's lights were not made: " + e.Message); }

            try { Rooms(city); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the cave rooms were not placed: " + e.Message); }
        }

        // ---------------------------------------------------------------- the Dark Lake

        private static void Water(Transform city)
        {
            // The template is the first WaterVolume anywhere under the zone prefab, inactive
            // children included. With no ZoneSystem yet, or no volume found, no lake is made.
            GameObject zone = ZoneSystem.instance != null ? ZoneSystem.instance.m_zonePrefab : null;
            WaterVolume template = zone != null ? zone.GetComponentInChildren<WaterVolume>(true) : null;
            if (template == null)
            {
                Plugin.Log.LogWarning("P-VAMP-100: no water volume in the zone prefab; the Dark Lake stays dry.");
                return;
            }

            CityBox100 water = City100.LakeWater;

            // The parent is kept inactive so the copy stays inactive while its fields are changed.
            // In Unity its Awake and OnEnable do not run until it sits under an active parent.
            GameObject hold = new GameObject("VG_City100_hold");
            hold.SetActive(false);
            try
            {
                GameObject lake = UnityEngine.Object.Instantiate(template.gameObject, hold.transform);
                lake.name = WaterChild;

                // The world's own water, freed from the world's heightmap, wind and offset.
                WaterVolume lakeWater = lake.GetComponent<WaterVolume>();
                // These four fields tie the template to the world's sea. They are cleared or
                // zeroed on the copy only.
                lakeWater.m_heightmap = null;
                lakeWater.m_forceDepth = 0f;
                lakeWater.m_useGlobalWind = false;
                lakeWater.m_surfaceOffset = 0f;

                // The zone's own water is a small square; the surface mesh and the
                // collider are both stretched to the box: sideways to the box's
                // footprint, the collider up and down as well.
                MeshFilter surface = lakeWater.m_waterSurface != null ? lakeWater.m_waterSurface.GetComponent<MeshFilter>() : null;
                // With no surface mesh, a 64 by 64 footprint is assumed. Example: a lake box 192 m
                // wide on a 64 m mesh gives sx = 3. A mesh size under 0.01 leaves the scale at 1
                // rather than dividing by almost zero.
                Bounds meshBounds = surface != null && surface.sharedMesh != null
                    ? surface.sharedMesh.bounds
                    : new Bounds(Vector3.zero, new Vector3(64f, 0f, 64f));
                float sx = meshBounds.size.x > 0.01f ? (water.X1 - water.X0) / meshBounds.size.x : 1f;
                float sz = meshBounds.size.z > 0.01f ? (water.Z1 - water.Z0) / meshBounds.size.z : 1f;
                // If the mesh sits on a child object, only that child is scaled and the lake root
                // keeps its copied scale. If the mesh sits on the root, or there is none, the root
                // itself is scaled.
                if (surface != null && surface.gameObject != lake)
                    surface.transform.localScale = Vector3.Scale(surface.transform.localScale, new Vector3(sx, 1f, sz));
                else
                    lake.transform.localScale = new Vector3(sx, 1f, sz);

                BoxCollider trigger = lake.GetComponent<BoxCollider>();
                // The collider size is in the root's local units, so each box extent is divided by
                // the root's scale to keep the box's world size. Example: a box 192 wide with root
                // scale 3 gives size 64. Max guards against a zero scale.
                Vector3 l = lake.transform.localScale;
                if (trigger != null)
                {
                    trigger.size = new Vector3((water.X1 - water.X0) / Mathf.Max(0.01f, l.x),
                                               (water.Y1 - water.Y0) / Mathf.Max(0.01f, l.y),
                                               (water.Z1 - water.Z0) / Mathf.Max(0.01f, l.z));
                    // The centre is moved down by half the depth, so the collider's top lies at
                    // the lake's origin and the volume hangs below it.
                    trigger.center = new Vector3(0f, -(water.Y1 - water.Y0) / 2f / Mathf.Max(0.01f, l.y), 0f);
                    trigger.isTrigger = true;
                }

                // worldPositionStays is false, so the position set next is measured in the city's
                // frame. Leaving the inactive hold lets the copy activate with the city.
                lake.transform.SetParent(city, false);
                lake.transform.localPosition = new Vector3((water.X0 + water.X1) / 2f, water.Y1 - 4000f, (water.Z0 + water.Z1) / 2f);
                lake.transform.localRotation = Quaternion.identity;

                if (!_waterLogged)
                {
                    _waterLogged = true;
                    Plugin.Log.LogInfo(string.Format(
                        "P-VAMP-100: the Dark Lake's water: {0:0} x {1:0} m, {2:0} m deep, surface at {3:0} m "
                        + "(zone water mesh {4:0.#} x {5:0.#}, scaled {6:0.###} x {7:0.###}; trigger {8}).",
                        water.X1 - water.X0, water.Z1 - water.Z0, water.Y1 - water.Y0, water.Y1,
                        meshBounds.size.x, meshBounds.size.z, sx, sz,
                        trigger != null ? "box" : "not a box: as copied"));
                }
            }
            finally
            {
                // This runs even on an exception. After a successful build the hold is empty;
                // otherwise the half-made copy is destroyed along with it.
                UnityEngine.Object.Destroy(hold);
            }
        }

        // ---------------------------------------------------------------- the glow-lights

        private static void Glows(Transform city)
        {
            // A fresh root is made on each build; Decorate removed the old one by the same name.
            GameObject root = new GameObject(GlowChild);
            root.transform.SetParent(city, false);
            // City street lights and mine lights are made in one pass. Each is an unshadowed point
            // light at its plan position, relative to the city.
            foreach (Glow100 g in CityPlan100.Glows().Concat(MinePlan100.Glows()))
            {
                GameObject lamp = new GameObject("VG_City100_" + g.Name);
                lamp.transform.SetParent(root.transform, false);
                lamp.transform.localPosition = new Vector3(g.X, g.Y, g.Z);
                Light l = lamp.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = GlowColour;
                l.range = g.Range;
                l.intensity = g.Intensity;
                l.shadows = LightShadows.None;
            }
        }

        // ---------------------------------------------------------------- the cave rooms

        private static void Rooms(Transform city)
        {
            // With no room database yet, nothing is placed; a later Decorate call can place the
            // rooms.
            DungeonDB db = DungeonDB.instance;
            if (db == null)
            {
                Plugin.Log.LogInfo("P-VAMP-100: the room list is not loaded yet; no cave rooms this time.");
                return;
            }

            GameObject root = new GameObject(RoomsChild);
            root.transform.SetParent(city, false);

            // The hold is inactive, as in Water, so copied rooms stay inactive while they are
            // stripped and turned into scenery.
            GameObject hold = new GameObject("VG_City100_roomhold");
            hold.SetActive(false);

            // The keep-out boxes are fetched once and shared by every fit check.
            List<CityBox100> keepOut = CityPlan100.KeepOut();
            int placed = 0, skipped = 0, stripped = 0;
            // Collects one report entry per room, whether placed or not, for the first summary
            // log.
            List<string> missing = new List<string>();
            try
            {
                foreach (CaveRoom100 spot in CityPlan100.CaveRooms)
                {
                    // Rooms are looked up by the stable hash of their name. An unknown name is
                    // counted as skipped and reported.
                    DungeonDB.RoomData data = db.GetRoom(spot.Name.GetStableHashCode());
                    if (data == null)
                    {
                        skipped++;
                        missing.Add(spot.Name + ": not in the game");
                        continue;
                    }

                    // Load once per room, not once per placement.
                    if (LoadedRooms.Add(spot.Name)) data.m_prefab.Load();

                    // The asset is read right after Load. A null asset, or one without a Room
                    // component, is skipped.
                    GameObject asset = data.m_prefab.Asset;
                    Room room = asset != null ? asset.GetComponent<Room>() : null;
                    if (room == null)
                    {
                        skipped++;
                        missing.Add(spot.Name + ": no room");
                        continue;
                    }

                    // Checked against the city's own keep-out boxes.
                    string refused;
                    // Fits tests the room's size against the spot and the keep-out boxes. On
                    // refusal it gives the reason that goes into the report.
                    if (!CaveRooms100.Fits(spot, room.m_size.x, room.m_size.y, room.m_size.z, keepOut, out refused))
                    {
                        skipped++;
                        missing.Add(spot.Name + " " + room.m_size + ": " + refused);
                        continue;
                    }

                    GameObject piece = UnityEngine.Object.Instantiate(asset, hold.transform);
                    piece.name = spot.Name;
                    // Stripping happens before MakeScenery and while the copy is still inactive,
                    // so removed children never activate.
                    stripped += Strip(piece.transform);
                    ZillahTower45Game.MakeScenery(piece, false);

                    // The room is moved under the rooms root, placed at the spot's offset and
                    // turned only about the vertical axis by its yaw.
                    piece.transform.SetParent(root.transform, false);
                    piece.transform.localPosition = new Vector3(spot.X, spot.Y, spot.Z);
                    piece.transform.localRotation = Quaternion.Euler(0f, spot.Yaw, 0f);
                    placed++;
                    missing.Add(spot.Name + " " + room.m_size + ": placed");
                }
            }
            finally
            {
                // Destroys the hold, along with any copy left in it, when an exception breaks the
                // loop.
                UnityEngine.Object.Destroy(hold);
            }

            if (!_roomsLogged)
            {
                _roomsLogged = true;
                Plugin.Log.LogInfo("P-VAMP-100: cave rooms: " + placed + " placed, " + skipped + " left out, "
                    + stripped + " objects stripped (" + string.Join("; ", missing.ToArray()) + ").");
            }
        }

        // Removes, depth first, every child the room rules say does not belong in a
        // city cave; returns how many were removed.
        private static int Strip(Transform t)
        {
            // Walks the children from last to first. DestroyImmediate removes a child at once, so
            // going backwards keeps the remaining indices valid.
            int removed = 0;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform c = t.GetChild(i);
                // Null components are skipped before their type names are read.
                IEnumerable<string> types = c.GetComponents<Component>()
                    .Where(x => x != null)
                    .Select(x => x.GetType().Name);
                // A non-null answer from the room rules marks the child for removal. A removed
                // child counts once, and its own children are neither visited nor counted.
                if (CaveRooms100.Strip(c.name, types) != null)
                {
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
                    removed++;
                    continue;
                }
                // Kept children are searched in turn, adding whatever their subtrees lose.
                removed += Strip(c);
            }
            return removed;
        }
    }
}
