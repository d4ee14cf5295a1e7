/*
 * Turns a copy of the vanilla MorkBorg location into a lair and stacks a tower on it. Build checks
 * its inputs, clones the location, renames the copy and sets where it may appear in the world.
 * Rebuild then removes the copy's dungeon interior, replaces the fort's gate with a sealed door
 * and its guard nests with spawners. Fill then builds the tower from the "zillah-tower" layout.
 * The static fields carry state between these steps and are used later: Refill rebuilds the tower
 * when the layout reloads, Volumes reports protection areas around every known instance, and
 * Nearest finds the closest loaded one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Elders;
using ZaltaVel.Game.Layouts47;

namespace ZaltaVel.Game.Lairs45.Part45_4
{
    internal static class ZillahTower45Game
    {
        /// <summary>
        /// The tower layout from the last Fill; Volumes returns only the cached list while it is
        /// null.
        /// </summary>
        internal static TowerLayout45 Built;
        /// <summary>
        /// Count of ZNetView components left in the fort copy after Rebuild has stripped it, before
        /// the tower is added.
        /// </summary>
        internal static int FortNetworkObjects;

        /// <summary>
        /// Counters for the last Fill: scenery pieces, networked marker objects, and pieces or
        /// markers whose prefab was not found. Fill sets all three to zero before counting.
        /// </summary>
        internal static int StaticPieces;
        internal static int NetworkPieces;
        internal static int MissingPieces;

        /// <summary>
        /// Set by Build before Rebuild runs; Refill does nothing until both _root and _def are set.
        /// </summary>
        private static GameObject _root;
        private static ElderDef _def;
        /// <summary>
        /// The inner half of the gateway pair, moved to the copy's root; Fill places it at the
        /// layout's gateway spot.
        /// </summary>
        private static Teleport _inside;
        /// <summary>
        /// The clone of _inside that Fill places at the layout's exit; Refill destroys it before
        /// the next Fill.
        /// </summary>
        private static GameObject _exit;
        private const string TowerChild = "VG_ZillahTower45";
        private const string NetChild = "VG_ZillahTower45_net";

        /// <summary>
        /// Per-floor light values from the stacked layout, or null when the layout lists none.
        /// </summary>
        internal static float[] FloorLight;
        /// <summary>
        /// Where the sealed door was put over the fort's gate; valid only while HasFortDoor is
        /// true.
        /// </summary>
        internal static ZillahFort50.Placement FortDoor;
        internal static bool HasFortDoor;

        /// <summary>
        /// realtimeSinceStartup time after which Volumes may rebuild its cache; zero makes the next
        /// call rebuild.
        /// </summary>
        private static float _nextVolumes;

        /// <summary>
        /// Replaced by the base location's interior environment when it has one.
        /// </summary>
        internal static string BaseEnvironment = "Crypt";
        /// <summary>
        /// The prefab name used to recognise lair instances in Volumes and Nearest; Build sets it
        /// to def.Lair.
        /// </summary>
        internal static string LairName = "VG_Lair_Zillah";
        /// <summary>
        /// The list that Volumes returns; it is cleared and refilled in place, not replaced.
        /// </summary>
        private static readonly List<Volume45> Cached = new List<Volume45>();

        /// <summary>
        /// Returns true and a summary in line only after every check passes and the copy is
        /// rebuilt. Each failed check returns false and leaves line null. The checks are a null
        /// def, a missing MorkBorg, no gateway pair, no altar prefab, an unloaded layout, or a
        /// failed clone.
        /// </summary>
        internal static bool Build(ElderDef def, out string line)
        {
            line = null;
            if (def == null)
            {
                return false;
            }

            // The vanilla location is looked up first so HasGateways can inspect it before
            // anything is cloned.
            ZoneSystem.ZoneLocation vanilla = ZoneManager.Instance.GetZoneLocation("MorkBorg");
            if (vanilla == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the vanilla Deep North fort MorkBorg was not found; no lair is built "
                    + "(P-VAMP-91: the older lairs are gone).");
                HealthHooks.Report("world", def.Lair 
                    + ": vanilla MorkBorg not found; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            if (!HasGateways(vanilla))
            {
                Plugin.Log.LogWarning(def.Lair + ": MorkBorg has no entrance gateway pair; no lair is built "
                    + "(P-VAMP-91: the older lairs are gone).");
                return false;
            }

            if (PrefabManager.Instance.GetPrefab(def.Altar) == null)
            {
                // A lair without its altar is not built.
                Plugin.Log.LogError(def.Lair + ": altar prefab " + def.Altar 
                    + " missing; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            // Checked here as well as in Fill, so that a missing layout stops the build before a
            // clone is created.
            if (Layouts47Game.Get("zillah-tower") == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the layout zillah-tower is not loaded (see the Layouts lines); "
                    + "no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            CustomLocation custom;
            try
            {
                custom = ZoneManager.Instance.CreateClonedLocation(def.Lair, "MorkBorg");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(def.Lair + ": MorkBorg could not be copied (" + e.Message
                    + "); no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            // Each part of the clone is read with ?. so that a null CustomLocation falls through
            // to the single check below.
            ZoneSystem.ZoneLocation z = custom?.ZoneLocation;
            GameObject root = custom?.Prefab;
            Location loc = custom?.Location;
            if (z == null || root == null || loc == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the copy has no location; no lair is built (P-VAMP-91: the older lairs are gone).");
                return false;
            }

            // Renaming has to happen before placement and Volumes, which match instances by the
            // lair's name.
            OwnNames(custom, z, def.Lair);

            if (!string.IsNullOrEmpty(loc.m_interiorEnvironment))
            {
                // Adopt the base's interior environment before the tower is built.
                BaseEnvironment = loc.m_interiorEnvironment;
            }

            // Stored before Rebuild so the Refill callback registered below can rebuild the same
            // copy.
            _root = root;
            _def = def;
            Rebuild(root, loc, def);
            // Rebuild ends in Fill, which sets Built; the local keeps that layout for the summary
            // and for the assignment further down.
            TowerLayout45 layout = Built;

            Layouts47Game.MapLocation(def.Lair, new[] { "zillah-tower" });
            // Registers Refill, so that a later reload of this layout regenerates the tower in the
            // copy.
            Layouts47Game.Built("zillah-tower", Refill);

            // The placement band starts at the elder's minimum distance, and ElderLairRules
            // derives the maximum from it.
            float min = ElderLairs.MinDistance(def);
            float max = ElderLairRules.MaxDistance(min);
            z.m_biome = Heightmap.Biome.DeepNorth;
            z.m_biomeArea = Heightmap.BiomeArea.Everything;
            // One unique, prioritized instance in the DeepNorth biome.
            z.m_quantity = 1;
            z.m_prioritized = true;
            z.m_unique = true;
            z.m_minDistance = min;
            z.m_maxDistance = max;
            z.m_minAltitude = 2f;
            z.m_maxAltitude = 1000f;
            z.m_group = "vg_elder_lair";
            z.m_groupMax = "";
            // Both Max calls reduce to their larger constant: 1000 m from similar locations and a
            // 64 m no-build radius.
            z.m_minDistanceFromSimilar = Math.Max(1000f, 300f);
            z.m_maxDistanceFromSimilar = 0f;
            z.m_iconAlways = false;
            z.m_iconPlaced = false;
            z.m_enable = true;
            loc.m_noBuild = true;
            loc.m_noBuildRadiusOverride = Math.Max(64f, 36f);

            Built = layout;
            LairName = def.Lair;
            // Adds the lair name to ElderCitadel34.Used at most once.
            if (!ElderCitadel34.Used.Contains(def.Lair))
            {
                ElderCitadel34.Used.Add(def.Lair);
            }

            // Passes the Volumes method itself, so protection areas are read on demand and use the
            // cache below.
            ZaltaVel.Logic.Lairs45.Lairs45.AddProtection(Volumes);

            line = def.Lair + " (Zillah's tower: copy of MorkBorg, DeepNorth, "
                + min.ToString("0") + "-" + max.ToString("0") + " m, " + layout.Settings.Floors + " floors, "
                + StaticPieces + " scenery pieces, " + NetworkPieces + " network objects in the tower, "
                + FortNetworkObjects + " in the fort)";
            Plugin.Log.LogInfo(def.Lair + ": tower built (" + layout.Settings.Floors + " floors, top at +"
                + layout.Top.ToString("0") + " m, dark environment from '" + BaseEnvironment + "', "
                + MissingPieces + " missing pieces).");
            return true;
        }

        /// <summary>
        /// Loads the vanilla asset only to look for a gateway pair. The finally block releases the
        /// asset on every path, including the early return, and ignores any error from the release.
        /// </summary>
        private static bool HasGateways(ZoneSystem.ZoneLocation vanilla)
        {
            try
            {
                vanilla.m_prefab.Load();
                GameObject asset = vanilla.m_prefab.Asset;
                if (asset == null)
                {
                    return false;
                }

                // The out values are discarded; only whether a pair exists matters here.
                return PickGateways(asset, out Teleport outside, out Teleport inside);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Zillah's tower: gateway check failed: " + e.Message);
                return false;
            }
            finally
            {
                try { vanilla.m_prefab.Release(); } catch { }
            }
        }

        // The entrance pair: a gateway below 1000 m whose target lies above 1000 m inside the same prefab.
        private static bool PickGateways(GameObject root, out Teleport outside, out Teleport inside)
        {
            // Returns the first pair found in GetComponentsInChildren order. Heights are measured
            // in the root's local space. For example, a gateway at local y 2 whose target is at y
            // 5002 is picked, while a target at y 800 is skipped.
            outside = null;
            inside = null;
            Transform rootT = root.transform;
            Teleport[] teleports = root.GetComponentsInChildren<Teleport>(true);
            for (int i = 0; i < teleports.Length; i++)
            {
                Teleport gateway = teleports[i];
                if (gateway == null)
                {
                    continue;
                }

                if (rootT.InverseTransformPoint(gateway.transform.position).y > 1000f)
                {
                    continue;
                }

                Teleport target = gateway.m_targetPoint;
                if (target == null)
                {
                    continue;
                }

                if (rootT.InverseTransformPoint(target.transform.position).y <= 1000f)
                {
                    continue;
                }

                // The target must sit under the same root, so a pair that points outside the
                // prefab is not used.
                if (!target.transform.IsChildOf(rootT))
                {
                    continue;
                }

                outside = gateway;
                inside = target;
                return true;
            }

            return false;
        }

        // The copy's prefab, its ZoneLocation.m_prefabName and its asset name all carry the lair's name.
        private static void OwnNames(CustomLocation custom, ZoneSystem.ZoneLocation z, string want)
        {
            // Any error while renaming the prefab object is ignored; the ZoneLocation name below
            // is still set.
            try
            {
                GameObject p = custom.Prefab;
                if (p != null)
                {
                    p.name = want;
                }
            }
            catch
            {
            }

            z.m_prefabName = want;
            try
            {
                // The asset reference has no public setter for its name, so its m_name field is
                // found by reflection. It is written on the object copy, and the copy is stored
                // back into z.m_prefab so the field holds the renamed value.
                object asset = z.m_prefab;
                FieldInfo name = asset.GetType().GetField("m_name",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (name != null && name.FieldType == typeof(string))
                {
                    name.SetValue(asset, want);
                    z.m_prefab = (SoftReferenceableAssets.SoftReference<GameObject>)asset;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(want + ": the copy's asset name could not be set (" + e.Message + ").");
            }
        }

        private static void Rebuild(GameObject root, Location loc, ElderDef def)
        {
            // Order matters: the gateway pair is found and its inner half is re-parented before
            // any destruction, then the interior is cleared, the fort is edited, and the tower is
            // generated last.
            Transform rt = root.transform;

            // Find the vanilla gateway pair BEFORE clearing the children.
            PickGateways(root, out Teleport outside, out _);

            // The inner half is kept and moved to the copy's root.
            Teleport inside = null;
            if (outside != null)
            {
                inside = outside.m_targetPoint;
                // With worldPositionStays false the half keeps its old local offset, which can be
                // far off; Fill's Place moves it to the layout's gateway.
                inside.transform.SetParent(rt, false);
            }

            // 1. The dungeon generators and the interior go.
            foreach (DungeonGenerator gen in root.GetComponentsInChildren<DungeonGenerator>(true))
            {
                if (gen == null)
                {
                    continue;
                }

                // IsChildOf also counts the transform itself, so a generator on a gateway's own
                // object also keeps its object.
                if (gen.gameObject == root 
                    || (outside != null && outside.transform.IsChildOf(gen.transform))
                    || (inside != null && inside.transform.IsChildOf(gen.transform)))
                {
                    // The generator host itself, or a child that carries a kept gateway: only its component goes.
                    UnityEngine.Object.DestroyImmediate(gen);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(gen.gameObject);
                }
            }

            // The interior object is destroyed only when it is not the root and holds neither
            // gateway half.
            Transform interior = loc.m_interiorTransform;
            if (interior != null && interior != rt)
            {
                if (inside == null || !inside.transform.IsChildOf(interior))
                {
                    if (outside == null || !outside.transform.IsChildOf(interior))
                    {
                        UnityEngine.Object.DestroyImmediate(interior.gameObject);
                    }
                }
            }

            // Whatever children are left above 1000 m go, except the kept gateway half.
            for (int i = rt.childCount - 1; i >= 0; i--)
            {
                Transform child = rt.GetChild(i);
                if (inside != null && child == inside.transform)
                {
                    continue;
                }

                if (rt.InverseTransformPoint(child.position).y > 1000f)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // These fields are cleared so the location no longer points at the generator and
            // interior that were destroyed.
            loc.m_generator = null;
            loc.m_hasInterior = false;
            loc.m_useCustomInteriorTransform = false;
            loc.m_interiorTransform = null;

            // 2. The fort's Morkhalla_jotun_gate pieces are removed; the first one's place is closed by a sealed door.
            List<GameObject> fortGates = new List<GameObject>();
            // Gates are collected first so the first gate's position and rotation can be read
            // before any gate is destroyed.
            foreach (Transform th in root.GetComponentsInChildren<Transform>(true))
            {
                if (th == rt)
                {
                    continue;
                }

                if (th.name.StartsWith("Morkhalla_jotun_gate", StringComparison.Ordinal))
                {
                    fortGates.Add(th.gameObject);
                }
            }

            bool gateGeomTaken = false;
            Vector3 gatePos = Vector3.zero;
            float gateYaw = 0f;
            float gateScale = 1f;
            foreach (GameObject gate in fortGates)
            {
                // Only the first non-null gate supplies the door's position.
                if (gate == null || gateGeomTaken)
                {
                    continue;
                }

                gatePos = rt.InverseTransformPoint(gate.transform.position);
                // Yaw and scale are taken relative to the root. For example, a gate with lossy
                // scale 1.5 under a root at 1.0 gives gateScale 1.5. Mathf.Max avoids dividing by
                // zero for a root with zero scale.
                gateYaw = (Quaternion.Inverse(rt.rotation) * gate.transform.rotation).eulerAngles.y;
                gateScale = gate.transform.lossyScale.y / Mathf.Max(0.0001f, rt.lossyScale.y);
                gateGeomTaken = true;
            }

            foreach (GameObject gate in fortGates)
            {
                // A gate nested under an earlier one is already destroyed and compares equal to
                // null, so it is skipped.
                if (gate != null)
                {
                    UnityEngine.Object.DestroyImmediate(gate);
                }
            }

            if (gateGeomTaken)
            {
                CloseFortDoorway(rt, def, gatePos, gateYaw, gateScale, outside);
            }
            else
            {
                Plugin.Log.LogWarning(def.Lair + ": the fort copy has no Morkhalla_jotun_gate; its doorway is not closed by a sealed door.");
            }

            // 3. The fort's guard nests are replaced by guard spawners.
            ReplaceFortBlobs(rt, def);

            // 3b. The outer gateway carries the tower's enter text.
            if (outside != null)
            {
                outside.m_enterText = "$vg_l45_zillah_enter";
            }

            // 4. What the fort keeps networked is counted.
            FortNetworkObjects = root.GetComponentsInChildren<ZNetView>(true).Length;
            _inside = inside;

            // 5. The tower, generated from the layout.
            Fill(rt, def);
        }

        // The fort's doorway is closed by the sealed door VG_LairDoor45, placed and scaled from the fort's gate.
        private static void CloseFortDoorway(Transform rt, ElderDef def, Vector3 gatePos, float gateYaw, float gateScale, Teleport entrance)
        {
            // Set to false first, so that a missing door prefab leaves no stale placement marked
            // as valid.
            HasFortDoor = false;
            GameObject door = PrefabManager.Instance.GetPrefab("VG_LairDoor45");
            if (door == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": the sealed door VG_LairDoor45 is missing; the fort's doorway stays open.");
                HealthHooks.Report("world", def.Lair + ": the sealed door VG_LairDoor45 is missing; the fort's doorway is open.");
                return;
            }

            // The entrance position in root space, or the gate's own spot when there is no
            // gateway, goes to ZillahFort50.Place together with the gate's transform.
            Vector3 theirs = (entrance != null)
                ? rt.InverseTransformPoint(entrance.transform.position)
                : gatePos;
            ZillahFort50.Placement p = ZillahFort50.Place(
                gatePos.x, gatePos.y, gatePos.z, gateYaw, gateScale,
                theirs.x, theirs.z);

            GameObject d = UnityEngine.Object.Instantiate(door, rt);
            d.name = door.name;
            d.transform.localPosition = new Vector3(p.X, p.Y, p.Z);
            d.transform.localRotation = Quaternion.Euler(0f, p.Yaw, 0f);
            // The door's scale multiplies the prefab's own scale, so a Placement scale of 1 keeps
            // the prefab as authored.
            d.transform.localScale = door.transform.localScale * p.Scale;

            FortDoor = p;
            HasFortDoor = true;
            Plugin.Log.LogInfo(def.Lair + ": the fort's key-gate doorway is closed by VG_LairDoor45 (scale " + p.Scale.ToString("0.00") + ", "
                + p.DoorWidth.ToString("0.00") + " m wide for the gate's " + p.GateWidth.ToString("0.00") + " m, bottom " + p.Bottom.ToString("0.00")
                + ", mesh top " + p.MeshTop.ToString("0.00") + ").");

            // The alcove is widened only after a door has actually been placed.
            WidenAlcove(rt, def);
        }

        // The walls and pillars around the gateway alcove are moved out so the sealed door swings free.
        private static void WidenAlcove(Transform rt, ElderDef def)
        {
            int moved = 0;
            // Each entry of AlcoveMoves can move at most one transform. Each transform uses the
            // first entry that is still untaken and matches its prefab name and root-local
            // position within 0.05.
            bool[] taken = new bool[ZillahFort50.AlcoveMoves.Length];
            foreach (Transform th in rt.GetComponentsInChildren<Transform>(true))
            {
                if (th == rt)
                {
                    continue;
                }

                Vector3 pos = rt.InverseTransformPoint(th.position);
                string name = Utils.GetPrefabName(th.gameObject);
                for (int i = 0; i < taken.Length; i++)
                {
                    ZillahFort50.FortMove m = ZillahFort50.AlcoveMoves[i];
                    if (taken[i] || !m.Matches(name, pos.x, pos.y, pos.z, 0.05f))
                    {
                        continue;
                    }

                    // The offset is added in root-local space and converted back to world space.
                    th.position = rt.TransformPoint(pos + new Vector3(m.DX, m.DY, m.DZ));
                    taken[i] = true;
                    moved++;
                    break;
                }
            }

            // Success means every entry matched once. Any shortfall only logs a warning; pieces
            // already moved stay moved.
            if (moved == taken.Length)
            {
                Plugin.Log.LogInfo(def.Lair + ": the fort's gateway alcove widened (" + moved + " walls and pillars moved out) so the sealed door swings free.");
                return;
            }

            Plugin.Log.LogWarning(def.Lair + ": only " + moved + " of " + taken.Length + " alcove pieces found in the fort copy; the sealed door may swing through stone.");
        }

        // Each outermost guard nest in the fort copy is replaced by a Spawner_Draugr at its spot and yaw.
        private static void ReplaceFortBlobs(Transform rt, ElderDef def)
        {
            // GetComponentsInChildren lists parents before their children. Checking each match
            // against the targets kept so far therefore keeps only matches with no matching
            // ancestor.
            List<Transform> targets = new List<Transform>();
            foreach (Transform th in rt.GetComponentsInChildren<Transform>(true))
            {
                if (th == rt)
                {
                    continue;
                }

                string name = Utils.GetPrefabName(th.gameObject);
                // Which prefab names count as guard nests is decided by
                // ZillahTower45.FortReplacement.
                if (ZillahTower45.FortReplacement(name) == null)
                {
                    continue;
                }

                bool nested = false;
                foreach (Transform kept in targets)
                {
                    if (th.IsChildOf(kept))
                    {
                        nested = true;
                        break;
                    }
                }

                if (!nested)
                {
                    targets.Add(th);
                }
            }

            if (targets.Count == 0)
            {
                Plugin.Log.LogInfo(def.Lair + ": the fort copy has no BlobMorkBig; nothing to replace.");
                return;
            }

            // The nests are destroyed even when this prefab is not found, leaving no spawner in
            // their place.
            GameObject draugr = PrefabManager.Instance.GetPrefab("Spawner_Draugr");
            int placed = 0;
            foreach (Transform th in targets)
            {
                if (th == null)
                {
                    continue;
                }

                Vector3 pos = rt.InverseTransformPoint(th.position);
                // Position and yaw are read before the nest is destroyed; the spawner gets the yaw
                // only, so any pitch or roll is dropped.
                float yaw = (Quaternion.Inverse(rt.rotation) * th.rotation).eulerAngles.y;
                UnityEngine.Object.DestroyImmediate(th.gameObject);

                if (draugr == null)
                {
                    continue;
                }

                GameObject g = UnityEngine.Object.Instantiate(draugr, rt);
                g.name = draugr.name;
                g.transform.localPosition = pos;
                g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                placed++;
            }

            if (draugr == null)
            {
                Plugin.Log.LogWarning(def.Lair + ": Spawner_Draugr not found; the fort's BlobMorkBig was removed without a guard in its place.");
                return;
            }

            Plugin.Log.LogInfo(def.Lair + ": " + placed + " BlobMorkBig in the fort copy replaced by a Zillah guard spot (Spawner_Draugr).");
        }

        /// <summary>
        /// Does nothing when the layout is not loaded, leaving the previous tower as it was.
        /// Otherwise it stacks the layout for the interior height, converts it to a TowerLayout45,
        /// and places the pieces and markers. It then moves the gateway halves, publishes Built and
        /// clears the volume cache.
        /// </summary>
        private static void Fill(Transform rt, ElderDef def)
        {
            LayoutFile47 authored = Layouts47Game.Get("zillah-tower");
            if (authored == null)
            {
                Plugin.Log.LogError(def.Lair + ": the layout zillah-tower is not loaded; the tower stays as it was.");
                return;
            }

            TowerSettings45 settings = Module45_4.Settings();
            LayoutFile47 stacked = LayoutRead47.ZillahAt(authored, settings.InteriorHeight);
            TowerLayout45 layout = LayoutRead47.ToTower(stacked, settings);
            FloorLight = stacked.FloorLight.Count > 0 ? stacked.FloorLight.ToArray() : null;

            // Scenery goes under one host and networked markers under another. Refill finds both
            // by these exact names, so the names must stay in step.
            GameObject towerHost = new GameObject("VG_ZillahTower45");
            towerHost.transform.SetParent(rt, false);
            GameObject towerNet = new GameObject("VG_ZillahTower45_net");
            towerNet.transform.SetParent(rt, false);

            NetworkPieces = StaticPieces = MissingPieces = 0;
            HashSet<string> missing = new HashSet<string>();
            // Each missing piece adds to MissingPieces, but the HashSet logs each missing name
            // only once. Three pieces of the same absent prefab give a count of 3 and one warning.
            foreach (LayoutPiece47 piece in stacked.Pieces)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(piece.Prefab);
                if (prefab == null)
                {
                    MissingPieces++;
                    missing.Add(piece.Prefab);
                    continue;
                }

                GameObject g = UnityEngine.Object.Instantiate(prefab, towerHost.transform);
                g.name = piece.Prefab;
                g.transform.localPosition = new Vector3(piece.Pos[0], piece.Pos[1], piece.Pos[2]);
                g.transform.localRotation = Quaternion.Euler(piece.Rot[0], piece.Rot[1], piece.Rot[2]);
                // The scale is applied only when it is positive and not 1; zero, negative or 1
                // keeps the prefab's scale.
                if (piece.Scale != 1f && piece.Scale > 0f)
                {
                    g.transform.localScale = prefab.transform.localScale * piece.Scale;
                }

                // Pieces with a Fireplace are treated as lights: they are lit and keep their
                // flicker and level-of-detail behaviours.
                MakeScenery(g, g.GetComponent<Fireplace>() != null);
                StaticPieces++;
            }

            foreach (LayoutMarker47 marker in stacked.Markers)
            {
                string prefabName;
                // Altar and sealed-door markers fall back to a default prefab when Data is empty.
                // Spawn and chest markers need Data. Any other marker type is skipped and is not
                // counted as missing.
                switch (marker.Type)
                {
                    case "altar":
                        prefabName = string.IsNullOrEmpty(marker.Data) ? def.Altar : marker.Data;
                        break;
                    case "sealed-door":
                        prefabName = string.IsNullOrEmpty(marker.Data) ? "VG_LairDoor45" : marker.Data;
                        break;
                    case "spawn":
                    case "chest":
                        prefabName = marker.Data;
                        break;
                    default:
                        continue;
                }

                GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    MissingPieces++;
                    missing.Add(prefabName ?? marker.Type);
                    continue;
                }

                // Markers are not passed through MakeScenery, so they keep their behaviours.
                GameObject g = UnityEngine.Object.Instantiate(prefab, towerNet.transform);
                g.name = prefab.name;
                g.transform.localPosition = new Vector3(marker.Pos[0], marker.Pos[1], marker.Pos[2]);
                g.transform.localRotation = Quaternion.Euler(marker.Rot[0], marker.Rot[1], marker.Rot[2]);
                NetworkPieces++;
            }

            foreach (string name in missing)
            {
                Plugin.Log.LogWarning(def.Lair + ": tower piece '" + name + "' not found, skipped.");
                // Only a missing sealed door is also reported to HealthHooks.
                if (name == "VG_LairDoor45")
                {
                    HealthHooks.Report("world", def.Lair + ": the sealed door " + name + " is missing; the shrine's chamber is open.");
                }
            }

            // The inner half is placed first and then cloned, so the exit is a copy of the gateway
            // as it now stands. It is then moved to the layout's exit.
            if (_inside != null)
            {
                Place(_inside.transform, layout.Gateway);
                _exit = UnityEngine.Object.Instantiate(_inside.gameObject, rt);
                _exit.name = _inside.gameObject.name;
                Place(_exit.transform, layout.Exit);
            }

            Built = layout;
            // Clearing the cache makes the next Volumes call rebuild the protection areas from the
            // new layout.
            ResetCache();
        }

        // A layout loaded later rebuilds the tower: the tower, its network host and the exit copy are
        // taken out and generated again from the current layout.
        internal static void Refill()
        {
            if (_root == null || _def == null)
            {
                return;
            }

            Transform rt = _root.transform;
            // _inside is a direct child of the root and sits outside both hosts, so it survives
            // here and Fill moves it again.
            foreach (string child in new[] { "VG_ZillahTower45", "VG_ZillahTower45_net" })
            {
                Transform found = rt.Find(child);
                if (found != null)
                {
                    UnityEngine.Object.DestroyImmediate(found.gameObject);
                }
            }

            // The old exit copy is removed; otherwise every Refill would add another one.
            if (_exit != null)
            {
                UnityEngine.Object.DestroyImmediate(_exit);
                _exit = null;
            }

            Fill(rt, _def);
        }

        /// <summary>
        /// The position is local to the parent; only the yaw from the gate is applied, so the
        /// transform stays level.
        /// </summary>
        private static void Place(Transform t, TowerGate45 g)
        {
            t.localPosition = new Vector3(g.X, g.Y, g.Z);
            t.localRotation = Quaternion.Euler(0f, g.RotY, 0f);
        }

        // Scenery: behaviours and rigidbodies are stripped; for lights the fire is lit, shadows are off and
        // LightLod / LightFlicker stay. Removal is retried for behaviours that could not go at once.
        internal static void MakeScenery(GameObject go, bool light)
        {
            // The Fireplace's lit objects are switched on and its low variant off before the
            // Fireplace, itself a behaviour, is removed below.
            if (light)
            {
                Fireplace ignition = go.GetComponent<Fireplace>();
                if (ignition != null)
                {
                    if (ignition.m_enabledObject != null)
                    {
                        ignition.m_enabledObject.SetActive(true);
                    }

                    if (ignition.m_enabledObjectHigh != null)
                    {
                        ignition.m_enabledObjectHigh.SetActive(true);
                    }

                    if (ignition.m_enabledObjectLow != null)
                    {
                        ignition.m_enabledObjectLow.SetActive(false);
                    }
                }

                foreach (Light spotLight in go.GetComponentsInChildren<Light>(true))
                {
                    spotLight.shadows = LightShadows.None;
                }
            }

            // Up to four passes run. A behaviour that another one still depends on may not be
            // removable in the first pass, so later passes retry once the dependants are gone.
            const int passes = 4;
            for (int pass = 0; pass < passes; pass++)
            {
                int failed = 0;
                MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour == null)
                    {
                        continue;
                    }

                    if (light && behaviour is LightLod)
                    {
                        continue;
                    }

                    if (light && behaviour is LightFlicker)
                    {
                        continue;
                    }

                    try
                    {
                        // After DestroyImmediate, Unity's overloaded null check reports a
                        // destroyed object as null. A behaviour that still compares non-null was
                        // therefore not removed and counts as failed.
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    }
                    catch
                    {
                        failed++;
                    }

                    if (behaviour != null)
                    {
                        failed++;
                    }
                }

                // The loop stops as soon as a pass removes everything it tried; after four passes
                // any leftovers stay.
                if (failed == 0)
                {
                    break;
                }
            }

            // Rigidbodies are removed only after the behaviour passes.
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        // Protection volumes of every known instance of the lair, refreshed at most every 10 seconds.
        internal static IEnumerable<Volume45> Volumes()
        {
            // Returns the same cached list between refreshes, and the list is empty until a lair
            // has been built.
            if (Built == null)
            {
                return Cached;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextVolumes)
            {
                return Cached;
            }

            // The next refresh time is set before the work, so a refresh that throws is not
            // retried for 10 seconds.
            _nextVolumes = now + 10f;
            Cached.Clear();

            HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
            try
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (zones != null && zones.m_locationInstances != null)
                {
                    // Placed instances from the zone system are found whether or not they are
                    // loaded, and loaded Location objects are added below.
                    foreach (ZoneSystem.LocationInstance li in zones.m_locationInstances.Values)
                    {
                        if (li.m_location != null && li.m_location.m_prefabName == LairName)
                        {
                            Add(li.m_position, seen);
                        }
                    }
                }

                foreach (Location loc in Location.s_allLocations)
                {
                    if (loc != null && Utils.GetPrefabName(loc.gameObject) == LairName)
                    {
                        Add(loc.transform.position, seen);
                    }
                }
            }
            catch (Exception e)
            {
                // On an error the cache keeps whatever was added before it.
                Plugin.Log.LogDebug("Zillah's tower volumes: " + e.Message);
            }

            return Cached;
        }

        private static void Add(Vector3 p, HashSet<Vector2Int> seen)
        {
            // Instances are told apart by x and z rounded to whole metres. For example, positions
            // (1200.4, -850.6) and (1200.2, -850.9) both give (1200, -851), so only one set of
            // volumes is added.
            if (!seen.Add(new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z))))
            {
                return;
            }

            Cached.AddRange(ZillahTower45.Volumes(p.x, p.y, p.z, Built));
        }

        // The nearest loaded instance of the lair within the given distance; null when there is none.
        internal static Location Nearest(Vector3 point, float within)
        {
            Location best = null;
            // Distances are compared squared and only horizontally. With within 50 the bound is
            // 2500, so a location 30 m east and 40 m north, at exactly 2500, still counts.
            float bestDist = within * within;
            foreach (Location loc in Location.s_allLocations)
            {
                if (loc == null)
                {
                    continue;
                }

                Vector3 p = loc.transform.position;
                float dx = p.x - point.x;
                float dz = p.z - point.z;
                float dist = dx * dx + dz * dz;
                // Because the comparison is a strict greater-than, a later location at the same
                // distance replaces the earlier one.
                if (dist > bestDist || Utils.GetPrefabName(loc.gameObject) != LairName)
                {
                    continue;
                }

                best = loc;
                bestDist = dist;
            }

            return best;
        }

        internal static void ResetCache()
        {
            Cached.Clear();
            // realtimeSinceStartup is never below zero, so the next Volumes call rebuilds the
            // cache.
            _nextVolumes = 0f;
        }
    }
}
