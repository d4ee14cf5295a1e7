using System;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>Build-protection predicates: where Dvergar may build in the city and
    /// what a denial says. No Unity, no I/O.</summary>
    public static class BuildRules100
    {
        /// <summary>How far inside a rect's edge a point must be to count.</summary>
        public const float WallMargin = 0.5f;
        /// <summary>Half the side of the well keep at the city's centre.</summary>
        public const float WellKeepHalf = 7.5f;
        public const float BelowFloor = 0.5f;
        /// <summary>
        /// Coordinates are in the CityPlan100 frame, with the well keep centred on the origin.
        /// </summary>
        public static bool InLivingHalls(float lx, float y, float lz)
        {
            if (float.IsNaN(lx) || float.IsNaN(y) || float.IsNaN(lz))
            {
                // NaN in any coordinate never counts as inside the halls.
                return false;
            }
            // The living halls' height band.
            if (y < 4055.5f || y >= 4064f)
            {
                return false;
            }
            // The well keep in the middle stays clear.
            if (Math.Abs(lx) < WellKeepHalf && Math.Abs(lz) < WellKeepHalf)
            {
                return false;
            }
            // The ring and the feast hall.
            if (Inside(CityPlan100.Ring, lx, lz) || Inside(CityPlan100.Feast, lx, lz))
            {
                return true;
            }
            // And each house.
            foreach (HouseHall100 h in CityPlan100.Houses)
            {
                if (Inside(h.Rect, lx, lz))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Strictly inside the walls.</summary>
        static bool Inside(KitRect r, float x, float z) =>
            x > r.X0 + WallMargin && x < r.X1 - WallMargin && z > r.Z0 + WallMargin && z < r.Z1 - WallMargin;

        /// <summary>The verdict for a placement.</summary>
        public static BuildVerdict100 Verdict(bool inCity, bool isDvergar, bool inLivingHalls)
        {
            // Order matters. Outside the city everything is allowed, and an outsider is refused
            // before the halls check, so it gets the no-build token even inside the halls.
            if (!inCity)
            {
                return BuildVerdict100.Allowed;
            }
            if (!isDvergar)
            {
                return BuildVerdict100.Outsider;
            }
            if (!inLivingHalls)
            {
                return BuildVerdict100.NotLivingHalls;
            }
            return BuildVerdict100.Allowed;
        }

        /// <summary>True only inside the city where the placement is allowed.</summary>
        public static bool LiftInteriorBlock(bool inCity, bool isDvergar, bool inLivingHalls) =>
            inCity && Verdict(inCity, isDvergar, inLivingHalls) == BuildVerdict100.Allowed;

        /// <summary>A no-build circle counts only outside the city; a ward reaches only
        /// points on its own side of the city's bounds.</summary>
        public static bool NoBuildCircleCounts(bool pointInCity) => !pointInCity;
        /// <summary>
        /// A ward inside the city never reaches points outside it, and the reverse also holds.
        /// </summary>
        public static bool WardReaches(bool wardInCity, bool pointInCity) => wardInCity == pointInCity;

        /// <summary>The token for a denial, or null when there is nothing to say.</summary>
        public static string Token(BuildVerdict100 v)
        {
            // Allowed yields null, meaning there is no message.
            switch (v)
            {
                case BuildVerdict100.Outsider: return "$vg_p100_no_build";
                case BuildVerdict100.NotLivingHalls: return "$vg_p100_build_living";
                default: return null;
            }
        }
    }
}
