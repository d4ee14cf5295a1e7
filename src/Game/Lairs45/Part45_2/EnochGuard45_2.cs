/*
 * Harmony prefix on ZoneSystem.HaveLocationInRange that keeps Enoch's lair away from guarded sites
 * during world generation. SetLairAsset stores the lair's asset id; for that id, Prefix gathers
 * guarded location instances through Refresh and, when RefuseLairSpot rejects the spot, answers
 * true so vanilla treats it as occupied. Other assets, max-group checks, a guard distance of 0 or
 * less and any exception run the vanilla method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZaltaVel.Game.Lairs45.Part45_2
{
    // =====================================================================
    //  ENOCH LAIR GUARD - SetLairAsset records the city's asset id once; the
    //  guard then refuses any phase-one spot for it within GuardDistance of
    //  a guarded site (see EnochCity45.GuardKindOf).
    // =====================================================================
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class EnochGuard45_2
    {
        private static SoftReferenceableAssets.AssetID _lair;
        private static bool _haveLair;
        private static readonly List<ZaltaVel.Logic.Settlements43.GuardSpot43b> Spots
            = new List<ZaltaVel.Logic.Settlements43.GuardSpot43b>();
        // Cached per instances dictionary and its count.
        private static object _spotsFor;
        private static int _spotsCount = -1;

        internal static void SetLairAsset(SoftReferenceableAssets.AssetID id) { _lair = id; _haveLair = true; }

        private static bool Prefix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, Vector3 p,
            bool maxGroup, ref bool __result)
        {
            try
            {
                if (maxGroup) return true;
                // Until SetLairAsset has run, _haveLair is false and every call passes through.
                if (!_haveLair || !assetID.Equals(_lair)) return true;
                float d = Module45_2.GuardDistance?.Value ?? 300f;
                // The negated comparison also passes through when the distance is NaN, not only
                // when it is 0 or negative.
                if (!(d > 0f)) return true;
                Refresh(__instance);
                if (!ZaltaVel.Logic.Lairs45.EnochCity45.RefuseLairSpot(p.x, p.z, Spots, d)) return true;
                // Setting __result true and returning false skips the original method and reports
                // a location in range, so this spot is refused.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-45 Enoch lair guard skipped: " + e.Message);
                return true;                              // any failure of ours falls back to vanilla
            }
        }

        private static void Refresh(ZoneSystem zs)
        {
            Dictionary<Vector2s, ZoneSystem.LocationInstance> source = zs.m_locationInstances;
            // Spots are rebuilt only when the instances dictionary is a different object or its
            // count changed. Only instances that GuardKindOf classifies are kept, as x/z positions
            // with their kind.
            if (!ReferenceEquals(source, _spotsFor) || source.Count != _spotsCount)
            {
                Spots.Clear();
                foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in source)
                {
                    ZoneSystem.LocationInstance li = kv.Value;
                    ZoneSystem.ZoneLocation loc = li.m_location;
                    if (loc == null) continue;
                    ZaltaVel.Logic.Settlements43.GuardTarget43b kind
                        = ZaltaVel.Logic.Lairs45.EnochCity45.GuardKindOf(LocNames101.Of(loc));
                    if (kind == ZaltaVel.Logic.Settlements43.GuardTarget43b.None) continue;
                    Spots.Add(new ZaltaVel.Logic.Settlements43.GuardSpot43b(
                        li.m_position.x, li.m_position.z, kind));
                }
                _spotsFor = source;
                _spotsCount = source.Count;
            }
        }
    }
}
