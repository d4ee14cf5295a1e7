using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    // Plot picks: a pick that does not fit its plot is retried,
    // and may fall back to a strictly smaller design of the same
    // role (area = W*D of the turned build).
    public static class PlotPicks55_1
    {
        // The retries for a pick that does not fit.
        public const int Retries = 3;

        // The secondary 'smaller survivor' attempts.
        public const int SmallerAttempts = 2;

        /// <summary>Area on the plot = W*D of the ACTUAL build
        /// AABB (the turned width × depth). Pure.</summary>
        public static float Area(HouseDesign51 d)
        {
            if (d == null)
            {
                return 0f;
            }

            float w;
            float dp;
            VillagePlots53_1.Turned(d, out w, out dp);
            // A design turned to 6 × 4 has area 24.
            return w * dp;
        }

        /// <summary>A strictly smaller survivor: an in-role design
        /// smaller than the one that failed, picked by the given
        /// stream. Null when none exists. Pure.</summary>
        public static HouseDesign51 Smaller(
            IList<HouseDesign51> designs,
            string role,
            HouseDesign51 failed,
            Rng51 rng)
        {
            if (designs == null || failed == null || rng == null)
            {
                return null;
            }

            var fa = Area(failed);
            // The pool takes the same role and a different name, and must be smaller by more than
            // 0.01. Against 24, a design of 23.995 is left out.
            var pool = designs
                .Where(x =>
                    x != null
                    && x.Role == role
                    && x.Name != failed.Name
                    && Area(x) < fa - 0.01f)
                .ToList();
            // The stream is only advanced when the pool is non-empty.
            return pool.Count == 0
                ? null
                : pool[rng.Next(pool.Count)];
        }
    }
}
