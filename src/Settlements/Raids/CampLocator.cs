/*
 * Finds the "VS_ClanlessCamp" location nearest a given position through the game's ZoneSystem, and
 * reports success with a bool.
 */
using UnityEngine;

namespace ZaltaVel.Settlements.Raids
{
    /// <summary>Resolves the nearest clanless camp.</summary>
    internal static class CampLocator
    {
        public const string CampToken = "$vs_clan0";

        /// <summary>Closest clanless camp location to <paramref name="position"/>.</summary>
        public static bool Nearest(Vector3 position, out Vector3 campPosition)
        {
            // The out value must be assigned on every path, so a failed lookup leaves it at
            // Vector3.zero.
            campPosition = Vector3.zero;
            // This returns false before the zone system exists or when no matching location is
            // found.
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.FindClosestLocation("VS_ClanlessCamp", position,
                    out ZoneSystem.LocationInstance loc))
                return false;
            campPosition = loc.m_position;
            return true;
        }
    }
}
