/*
 * Two Harmony prefixes on ZoneSystem shape where settlement places go during world generation
 * while SettlementsModule43 is active. The HaveLocationInRange prefix reports a guarded place as
 * already in range when WorldGen43b.RefuseSpot says a point is too near placed town sites, so the
 * game rejects that point. It relies on static caches: a map from asset ID to name, rebuilt when
 * the location list object or its count changes; a spot list, rebuilt when the instance dictionary
 * object or its count changes; and a target kind per location, kept by reference. The
 * GenerateLocations prefix reorders the location list by WorldGen43b.PlaceOrder before generation
 * starts. Both log and swallow exceptions and let the game's method run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Part43b1
{
    // Keeps a guarded place from spawning within range of the town sites
    // already placed.
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class HaveLocationInRangeGuard43b
    {
        private static readonly Dictionary<SoftReferenceableAssets.AssetID, string> Names =
            new Dictionary<SoftReferenceableAssets.AssetID, string>();
        /// <summary>
        /// -1 never equals a real count, so the first call builds the map.
        /// </summary>
        private static int _namesCount = -1;
        private static readonly List<GuardSpot43b> Spots =
            new List<GuardSpot43b>();
        private static object _spotsFor;
        private static int _spotsCount = -1;
        /// <summary>
        /// Keyed by reference identity and never cleared, so each location's target is worked out
        /// once per session.
        /// </summary>
        private static readonly Dictionary<ZoneSystem.ZoneLocation, GuardTarget43b>
            Kinds = new Dictionary<ZoneSystem.ZoneLocation, GuardTarget43b>(
                HaveLocationInRangeGuard43b.RefEq.Instance);
        private static List<ZoneSystem.ZoneLocation> _namesFor;

        private sealed class RefEq
            : IEqualityComparer<ZoneSystem.ZoneLocation>
        {
            internal static readonly RefEq Instance = new RefEq();

            public bool Equals(
                ZoneSystem.ZoneLocation a, ZoneSystem.ZoneLocation b)
            {
                return object.ReferenceEquals(a, b);
            }

            public int GetHashCode(ZoneSystem.ZoneLocation o)
            {
                // An identity hash that ignores any Equals or GetHashCode override, matching the
                // reference compare above.
                return RuntimeHelpers.GetHashCode(o);
            }
        }

        private static bool Prefix(
            ZoneSystem __instance,
            SoftReferenceableAssets.AssetID assetID,
            Vector3 p,
            bool maxGroup,
            ref bool __result)
        {
            try
            {
                // Calls with maxGroup set, and all calls while the module is inactive, go to the
                // game's method unchanged.
                if (!maxGroup && SettlementsModule43.Active)
                {
                    // With no config entry the guard distance is 300. A configured 0 or less turns
                    // the guard off.
                    float distance = BiomeSettlements43b.GuardDistance == null
                        ? 300f
                        : BiomeSettlements43b.GuardDistance.Value;
                    if (distance > 0f)
                    {
                        string name = NameOf(__instance, assetID);
                        if (WorldGen43b.IsGuardedPlace(name))
                        {
                            RefreshSpots(__instance);
                            if (WorldGen43b.RefuseSpot(
                                name, p.x, p.z, Spots, distance))
                            {
                                // A true result with false returned skips the game's method and
                                // tells the caller a location is in range, so this point is
                                // refused.
                                __result = true;
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug(
                    "P-VAMP-43b distance guard skipped: " + e.Message);
                // On an exception the game's own check runs.
                return true;
            }
        }

        // Cached per location list; rebuilt when the list changes
        private static string NameOf(
            ZoneSystem zs, SoftReferenceableAssets.AssetID id)
        {
            List<ZoneSystem.ZoneLocation> list = zs.m_locations;
            // The same list object with the same count reuses the map. Any other list, or a
            // changed count, rebuilds it.
            if (!object.ReferenceEquals(list, _namesFor)
                || list.Count != _namesCount)
            {
                Names.Clear();
                foreach (ZoneSystem.ZoneLocation prefab in list)
                {
                    if (prefab == null)
                        continue;
                    string name = LocNames101.Of(prefab);
                    if (name == null)
                        continue;
                    // Two places of one asset - the guarded name wins
                    if (!Names.ContainsKey(prefab.m_prefab.m_assetID)
                        || WorldGen43b.IsGuardedPlace(name))
                    {
                        // The first name seen for an asset is kept unless a later name is guarded.
                        // A later unguarded name never replaces it.
                        Names[prefab.m_prefab.m_assetID] = name;
                    }
                }
                _namesFor = list;
                _namesCount = list.Count;
            }
            string found;
            // An asset ID with no known name gives null.
            return Names.TryGetValue(id, out found) ? found : null;
        }

        // The placed instances that count as town sites
        private static void RefreshSpots(ZoneSystem zs)
        {
            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances =
                zs.m_locationInstances;
            // The spots are reused while the game keeps the same instance dictionary with the same
            // count.
            if (object.ReferenceEquals(instances, _spotsFor)
                && instances.Count == _spotsCount)
            {
                return;
            }
            Spots.Clear();
            foreach (ZoneSystem.LocationInstance pair in instances.Values)
            {
                ZoneSystem.LocationInstance instance = pair;
                ZoneSystem.ZoneLocation placed = instance.m_location;
                if (placed == null)
                    continue;
                GuardTarget43b target;
                if (!Kinds.TryGetValue(placed, out target))
                {
                    // Looked up once per location
                    target = WorldGen43b.TargetOf(LocNames101.Of(placed));
                    Kinds[placed] = target;
                }
                // Instances whose target is None are left out of Spots, so only guarded kinds
                // count as town sites.
                if (target != GuardTarget43b.None)
                {
                    // Only x and z are kept, so distances are on the ground plane.
                    Spots.Add(new GuardSpot43b(
                        instance.m_position.x, instance.m_position.z, target));
                }
            }
            _spotsFor = instances;
            _spotsCount = instances.Count;
        }
    }

    // Reorders the locations so the settlement places are generated after
    // the town sites and lairs. Only the order changes.
    [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
    internal static class GenerateLocationsOrder43b
    {
        private static void Prefix(ZoneSystem __instance)
        {
            try
            {
                // No reorder while a generation coroutine is already running, so the list is not
                // changed mid-pass.
                if (!SettlementsModule43.Active
                    || __instance.m_generateLocationsCoroutine != null)
                {
                    return;
                }
                List<ZoneSystem.ZoneLocation> list = __instance.m_locations;
                List<string> names = new List<string>(list.Count);
                foreach (ZoneSystem.ZoneLocation prefab in list)
                {
                    names.Add(LocNames101.Of(prefab));
                }
                // order[i] is the old index of the entry that goes at i. For example, order {2, 0,
                // 1} on [A, B, C] gives [C, A, B].
                int[] order = WorldGen43b.PlaceOrder(names);
                if (WorldGen43b.InOrder(order))
                    return;
                // A copy is needed because writing into the list would overwrite entries still to
                // be read.
                List<ZoneSystem.ZoneLocation> moved =
                    new List<ZoneSystem.ZoneLocation>(list);
                for (int i = 0; i < order.Length; i++)
                {
                    list[i] = moved[order[i]];
                }
                Plugin.Log.LogInfo(
                    "P-VAMP-43b: settlement places are generated after the town sites"
                    + " and lairs.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "P-VAMP-43b: location order unchanged: " + e.Message);
            }
        }
    }
}
