using System.Globalization;
using UnityEngine;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Raids
{
    /// <summary>Whether a camp has been cleared: a broken totem stamps its place as a world key
    /// (Camps43b.StampKey), and a stamp within the camp match radius clears the camp.</summary>
    internal static class Abduction
    {
        internal static bool CampClearedNear(Vector3 camp)
        {
            if (ZoneSystem.instance == null) return false;
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key == null || !key.StartsWith(Camps43b.StampPrefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                string[] xz = key.Substring(Camps43b.StampPrefix.Length).Split('_');
                int x, z;
                if (xz.Length != 2 || !int.TryParse(xz[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                    || !int.TryParse(xz[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)) continue;
                if (Camps43b.StampMatches(camp.x, camp.z, x, z)) return true;
            }
            return false;
        }
    }
}
