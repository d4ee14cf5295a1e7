using System;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// Nidavellir sits high above ordinary terrain, so a Y above InsideAbove is
    /// inside the city; below it the ordinary terrain rules apply.
    /// </summary>
    public static class CitySafe100
    {
        /// <summary>Above this Y a position counts as inside the city.</summary>
        public const float InsideAbove = 3000f;
        /// <summary>
        /// Strictly greater, so a Y of exactly 3000 counts as outside. NaN is outside too, since
        /// any comparison with NaN is false.
        /// </summary>
        public static bool Inside(float y) => y > InsideAbove;

        /// <summary>Inside the city the reference Y stands; outside, never below the
        /// terrain.</summary>
        public static float Ground(float referenceY, float terrainY) =>
            Inside(referenceY) ? referenceY : Math.Max(referenceY, terrainY);

        /// <summary>Inside the city the reference Y; outside, the terrain's.</summary>
        public static float GroundOnly(float referenceY, float terrainY) =>
            Inside(referenceY) ? referenceY : terrainY;
    }
}
