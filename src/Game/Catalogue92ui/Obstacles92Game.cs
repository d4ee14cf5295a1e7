/*
 * Build indexes, once per ZNetScene, the stable name hash of each prefab that Obstacles92 treats
 * as an obstacle, together with its component flags. Find and Clear both collect the ZDOs of a
 * square of zones around the design origin into the shared Scan list and filter them by those
 * hashes. Find returns the positions inside the footprint, rotated by yaw; Clear hands flags,
 * creator and position to Clear93.Select and destroys the ZDOs it picks. Text turns blocker
 * positions into Obstacles92's text form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.Catalogue92ui
{
    // P-VAMP-92+93: which trees, stumps and rocks stand in a design's footprint. TreeBase and TreeLog are the standing tree and its log; MineRock and MineRock5 the rocks a pickaxe breaks; Destructible and Piece are passed on as well, and Obstacles92 decides what counts. Collected once per scene by prefab name, and read from the ZDOs near the design.
    internal static class Obstacles92Game
    {
        /// <summary>
        /// Stable hashes of obstacle prefab names, compared with ZDO.GetPrefab.
        /// </summary>
        private static readonly HashSet<int> Hashes = new HashSet<int>();
        /// <summary>
        /// The same hashes mapped to each prefab's component flags, which Clear copies per ZDO.
        /// </summary>
        private static readonly Dictionary<int, ClearThing93> Kinds = new Dictionary<int, ClearThing93>();
        private static readonly List<ZDO> Scan = new List<ZDO>();
        /// <summary>
        /// Zone sectors already scanned, handed to FindObjects with the list.
        /// </summary>
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// The scene the tables were built for; a new ZNetScene instance makes Build start over.
        /// </summary>
        private static ZNetScene _builtFor;

        private static void Build()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene == _builtFor) return;
            _builtFor = scene;
            Hashes.Clear();
            Kinds.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // A prefab that throws is skipped, and the rest are still indexed.
                try
                {
                    ClearThing93 kind = new ClearThing93
                    {
                        Prefab = prefab.name,
                        TreeBase = prefab.GetComponent<TreeBase>() != null,
                        TreeLog = prefab.GetComponent<TreeLog>() != null,
                        MineRock = prefab.GetComponent<MineRock>() != null,
                        MineRock5 = prefab.GetComponent<MineRock5>() != null,
                        Destructible = prefab.GetComponent<Destructible>() != null,
                        Piece = prefab.GetComponent<Piece>() != null,
                        WearNTear = prefab.GetComponent<WearNTear>() != null
                    };
                    // WearNTear is recorded but not passed here; it only reaches Clear93 through
                    // Kinds.
                    if (!Obstacles92.IsObstacle(prefab.name, kind.TreeBase, kind.TreeLog, kind.MineRock, kind.MineRock5, kind.Destructible, kind.Piece)) continue;
                    int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
                    Hashes.Add(hash);
                    Kinds[hash] = kind;
                }
                catch
                {
                }
            }
            Plugin.Log.LogInfo("P-VAMP-92 catalogue: " + Hashes.Count + " tree, stump and rock prefabs block designs.");
        }

        /// <summary>Every tree, stump or rock standing where a design’s footprint is (at most 64); nothing while there is no ZDO manager.</summary>
        internal static List<Vector3> Find(Box92 box, Vector3 origin, float yaw)
        {
            List<Vector3> blockers = new List<Vector3>();
            if (box.Empty) return blockers;
            if (ZDOMan.instance == null) return blockers;
            Build();
            if (Hashes.Count == 0) return blockers;
            Scan.Clear();
            Visited.Clear();
            try
            {
                // Reach of the footprint plus a half-metre margin.
                float reach = Footprint92.Reach(box) + 0.5f;
                Vector2s centre = ZoneSystem.GetZone(origin);
                // Example: a reach of 70 gives ceil(70/64) = 2, so zones -2 to 2 on each axis, 25
                // zones; any reach up to 64 scans 3 by 3.
                int zones = Mathf.Max(1, Mathf.CeilToInt(reach / 64f));
                for (int dx = -zones; dx <= zones; dx++)
                    for (int dy = -zones; dy <= zones; dy++)
                        ZDOMan.instance.FindObjects(new Vector2s(centre.x + dx, centre.y + dy), Scan, Visited);
                foreach (ZDO zdo in Scan)
                {
                    // The hash test drops non-obstacles before any position is read.
                    if (zdo == null || !zdo.IsValid() || !Hashes.Contains(zdo.GetPrefab())) continue;
                    Vector3 position = zdo.GetPosition();
                    if (!Footprint92.Contains(box, origin.x, origin.z, yaw, position.x, position.z, 0.5f)) continue;
                    blockers.Add(position);
                    // The list stops growing at 64 blockers.
                    if (blockers.Count >= 64) break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-92 catalogue: obstacle check failed: " + e.Message);
            }
            finally { Scan.Clear(); }
            return blockers;
        }

        /// <summary>P-VAMP-93: destroys the trees, stumps and rocks in the footprint that Clear93 selects. Only on the server, where the ZDOs are real; returns how many went.</summary>
        internal static int Clear(Box92 box, Vector3 origin, float yaw)
        {
            if (box.Empty || ZDOMan.instance == null) return 0;
            // Clients get 0; only the server destroys.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return 0;
            Build();
            if (Hashes.Count == 0) return 0;
            Scan.Clear();
            Visited.Clear();
            int removed = 0;
            try
            {
                Vector2s centre = ZoneSystem.GetZone(origin);
                // Unlike Find, no half-metre margin is added to the reach here.
                int zones = Mathf.Max(1, Mathf.CeilToInt(Footprint92.Reach(box) / 64f));
                for (int dx = -zones; dx <= zones; dx++)
                    for (int dy = -zones; dy <= zones; dy++)
                        ZDOMan.instance.FindObjects(new Vector2s(centre.x + dx, centre.y + dy), Scan, Visited);
                List<ZDO> zdos = new List<ZDO>();
                List<ClearThing93> things = new List<ClearThing93>();
                foreach (ZDO zdo in Scan)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    // The Kinds lookup both filters non-obstacles and supplies the flags.
                    if (!Kinds.TryGetValue(zdo.GetPrefab(), out ClearThing93 kind)) continue;
                    Vector3 position = zdo.GetPosition();
                    // zdos and things stay index-aligned, so an index from Select addresses both.
                    zdos.Add(zdo);
                    // A fresh record per ZDO keeps the shared Kinds entry free of per-object
                    // creator and position.
                    things.Add(new ClearThing93
                    {
                        Prefab = kind.Prefab,
                        TreeBase = kind.TreeBase,
                        TreeLog = kind.TreeLog,
                        MineRock = kind.MineRock,
                        MineRock5 = kind.MineRock5,
                        Destructible = kind.Destructible,
                        Piece = kind.Piece,
                        WearNTear = kind.WearNTear,
                        Creator = zdo.GetLong(ZDOVars.s_creator, 0L),
                        X = position.x,
                        Z = position.z
                    });
                }
                foreach (int index in Clear93.Select(things, box, origin.x, origin.z, yaw))
                {
                    try
                    {
                        // The server takes ownership of the ZDO before destroying it.
                        zdos[index].SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdos[index]);
                        removed++;
                    }
                    catch (Exception e)
                    {
                        // A failed removal is logged at debug level and not counted.
                        Plugin.Log.LogDebug("Catalogue: a tree or rock was not removed: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-93 catalogue: clearing the footprint failed: " + e.Message);
            }
            finally { Scan.Clear(); }
            return removed;
        }

        internal static string Text(List<Vector3> blockers)
        {
            // Each blocker becomes an x, z pair; height is dropped.
            List<float[]> at = new List<float[]>();
            foreach (Vector3 blocker in blockers) at.Add(new[] { blocker.x, blocker.z });
            return Obstacles92.Write(at);
        }
    }
}
