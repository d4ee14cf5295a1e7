using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Photo94
{
    // The places P-VAMP-94 puts a building, and how even the ground under one is.
    public static class PhotoSpot98
    {
        public const float Step = 8f;
        public const int MaxSpots = 16;
        public const float FlatEnough = .5f;

        // Ground heights are read on a grid, four metres apart.
        public const float GridStep = 4f;
        // Five to seventeen points a side.
        public const int MaxPerSide = 17;
        public static List<float[]> Candidates(float px, float pz, float fx, float fz, float reach)
        {
            List<float[]> o = new List<float[]>();
            float[] first = PhotoPlot94.Centre(px, pz, fx, fz, reach);
            o.Add(first);

            // Along the horizontal part of the way the operator looks, marching forward so a
            // farther spot never lands closer to the player than the one before.
            double m = Math.Sqrt(fx * fx + fz * fz);
            // With no horizontal look direction (straight up, straight down, or NaN), the row runs
            // along +z.
            double ux = 0, uz = 1;
            if (m > .0001 && !double.IsNaN(m)) { ux = fx / m; uz = fz / m; }
            if (double.IsNaN(reach) || reach < 0) { reach = 0; }
            // Later spots march on from the first spot's distance along the look line. A first
            // spot at 10 m with reach 0 gives 18, 26 and so on up to 150, at most 16 spots.
            float along0 = (float)Math.Sqrt((first[0] - px) * (first[0] - px) + (first[1] - pz) * (first[1] - pz));
            float limit = 150f - reach; // never farther than this from the player
            for (int k = 1; o.Count < MaxSpots; k++)
            {
                float d = along0 + Step * k;
                // The .001 keeps a spot that lands exactly on the limit despite float rounding.
                if (d > limit + .001f) { break; }
                o.Add(new float[] { (float)(px + ux * d), (float)(pz + uz * d) });
            }
            return o;
        }

        // Steps that reach to, and never past, a box's edge.
        public static int PerSide(float size)
        {
            if (float.IsNaN(size) || size <= 0) { return 5; }
            // A 20 m box gives 5 + 1 = 6 points, 4 m apart. A 100 m box would want 26 and is held
            // to 17, spacing them wider. Anything up to 16 m gets 5.
            int wanted = (int)Math.Ceiling(size / GridStep) + 1;
            return Math.Max(5, Math.Min(MaxPerSide, wanted));
        }

        public static List<float[]> GridPoints(float cx, float cz, float minX, float maxX, float minZ, float maxZ)
        {
            List<float[]> o = new List<float[]>();
            int nx = PerSide(maxX - minX), nz = PerSide(maxZ - minZ);
            for (int i = 0; i < nx; i++)
            {
                for (int k = 0; k < nz; k++)
                {
                    // nx and nz are at least 5, so the division is never by zero, and the first
                    // and last points lie on the box's edges.
                    o.Add(new float[] { cx + minX + (maxX - minX) * i / (nx - 1), cz + minZ + (maxZ - minZ) * k / (nz - 1) });
                }
            }
            return o;
        }

        // Over the ground a whole plot occupies: the building can lean over any of it.
        public static float Variation(IEnumerable<float> heights)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (float h in heights ?? System.Linq.Enumerable.Empty<float>())
            {
                if (float.IsNaN(h) || float.IsInfinity(h)) { continue; }
                lo = Math.Min(lo, h);
                hi = Math.Max(hi, h);
            }
            // If there is no finite height at all, the result is NaN, which GroundText shows as
            // unknown.
            return hi == float.MinValue ? float.NaN : hi - lo;
        }

        // The first spot when its ground varies at most FlatEnough, else the flattest one, else
        // the first.
        public static int Pick(IList<float> variations)
        {
            if (variations == null || variations.Count == 0) { return 0; }
            if (!float.IsNaN(variations[0]) && variations[0] <= FlatEnough) { return 0; }
            int best = -1;
            for (int i = 0; i < variations.Count; i++)
            {
                float v = variations[i];
                if (float.IsNaN(v)) { continue; }
                // A new best must be lower by more than .0001, so near-ties keep the earlier spot,
                // nearer the player.
                if (best < 0 || v < variations[best] - .0001f) { best = i; }
            }
            return best >= 0 ? best : 0;
        }

        public static string GroundText(float variation)
        {
            return float.IsNaN(variation) || variation < 0
                ? "Ground varies: unknown"
                : "Ground varies " + variation.ToString("0.0", CultureInfo.InvariantCulture) + " m";
        }

        // Says which point along the row was built on.
        public static string SpotText(int index, int count, float step = Step)
        {
            // index counts from zero. Index 2 reads "spot 3 of N, 16 m further" with the default
            // step.
            if (index > 0)
            {
                return "spot " + (index + 1).ToString(CultureInfo.InvariantCulture)
                    + " of " + count.ToString(CultureInfo.InvariantCulture)
                    + ", " + (index * step).ToString("0", CultureInfo.InvariantCulture) + " m further";
            }
            return "spot 1 of " + count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
