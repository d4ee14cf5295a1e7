/*
 * Estimates how many sites of each kind fit on a simplified world. ModelWorld sorts a 100 m grid
 * of cells into biomes using seeded Perlin noise and a height curve. Drop then scatters each kind
 * in list order by random trials, rejecting points that break the ring, spacing, size, guard or
 * lair-circle rules. Estimate runs Drop twice per seed, with and without lair circles, while
 * EstimateVillages compares sized kinds against plain ones; both fold every seed into FitRow50
 * rows as minimums, totals and loss flags. Table and TableVillages print those rows as Markdown,
 * and because earlier kinds constrain later ones, list order changes the counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    // The distance rule as a model of the world: the kinds, a seeded biome noise and a height curve.
    // Each placed point is recorded with its own radius.
    public static partial class LairFit50
    {
        /// <summary>
        /// R is the keep-clear radius a point carries: sky spots use 0, and placed sites use half
        /// their kind's diameter.
        /// </summary>
        private struct Pt { public float X, Z, R; public Pt(float x, float z, float r = 0) { X = x; Z = z; R = r; } }

        private static bool Near(List<Pt> pts, float x, float z, float d)
        {
            // Squared distances avoid a square root; the test is strict, so a point exactly d away
            // is not near, and an empty list is never near.
            float d2 = d * d;
            foreach (var q in pts)
            {
                float dx = q.X - x, dz = q.Z - z;
                if (dx * dx + dz * dz < d2) return true;
            }
            return false;
        }

        // A point stops another by its own radius around its own centre, plus the extra distance.
        private static bool NearR(List<Pt> pts, float x, float z, float extra)
        {
            foreach (var q in pts)
            {
                float dx = q.X - x, dz = q.Z - z;
                // Each stored point adds its own R, so two sized sites clash when their circles
                // overlap: with R 300 and extra 450, a point 700 m away is near and one 800 m away
                // is not.
                float d = q.R + extra;
                if (dx * dx + dz * dz < d * d) return true;
            }
            return false;
        }

        // Places every kind in turn on one model world and counts how many of each fit.
        public static Dictionary<string, int> Drop(int seed, IList<FitKind50> kinds, float lairCircle, Lairs45.SkySpec45 sky,
            Dictionary<string, float> circleShare = null, float guard = 0f)
        {
            var world = new ModelWorld(seed);
            // 210 cells of Cell (100 m) span 21000 m, exactly -World to +World on each axis.
            int n = 210;
            var cells = new Dictionary<int, List<int>>();
            for (int ix = 0; ix < n; ix++)
            {
                for (int iz = 0; iz < n; iz++)
                {
                    float x = -World + (ix + 0.5f) * Cell;
                    float z = -World + (iz + 0.5f) * Cell;
                    // Cells whose centre lies outside the world circle are never home to anything;
                    // a cell is stored as ix * n + iz so that / n and % n recover its column and
                    // row.
                    if (x * x + z * z > World * World) continue;
                    int biome = world.Biome(x, z);
                    List<int> list;
                    if (!cells.TryGetValue(biome, out list))
                        cells[biome] = list = new List<int>();
                    list.Add(ix * n + iz);
                }
            }

            // Sky spots carry no radius and only matter to lair kinds when lairCircle is on.
            var skyPts = new List<Pt>();
            if (sky != null)
            {
                foreach (SpacingSpot50 q in LairSpacing50.SkySpots(sky))
                    skyPts.Add(new Pt(q.X, q.Z, 0f));
            }

            var lairs = new List<Pt>();
            var guarded = new List<Pt>();
            var groups = new Dictionary<string, List<Pt>>();
            var placed = new Dictionary<string, int>();
            int index = 0;
            foreach (var kind in kinds)
            {
                // Each kind gets its own generator from the seed and its 1-based position (++index
                // runs first), so its draws do not depend on how many earlier kinds used; seed 1
                // and the second kind give 7919 + 209458 = 217377.
                var rng = new Random(seed * 7919 + 104729 * ++index);
                var home = new List<int>();
                foreach (var pair in cells)
                {
                    // Each cell key is a single biome flag, so a cell joins home when that flag is
                    // in the kind's mask; a mask of 0 leaves home empty and the count at 0.
                    if ((pair.Key & kind.Biomes) != 0)
                        home.AddRange(pair.Value);
                }
                List<Pt> group;
                // Kinds with the same Group string share one list, so spacing and size checks run
                // across all of them, not only within one kind.
                if (!groups.TryGetValue(kind.Group, out group))
                    groups[kind.Group] = group = new List<Pt>();

                int count = 0;
                // Prioritized kinds get five times as many trials.
                int tries = kind.Prioritized ? 60000 : 12000;
                // Stops at the configured count, when the trial budget runs out, or at once when
                // no cell matches the biome.
                for (int t = 0; t < tries && count < kind.Count && home.Count > 0; t++)
                {
                    int cell = home[rng.Next(home.Count)];
                    // Adding a uniform fraction to the column and row spreads the point over its
                    // whole cell, so a point in an edge cell can fall slightly past World and
                    // still pass if it lies within MaxR.
                    float x = -World + (cell / n + (float)rng.NextDouble()) * Cell;
                    float z = -World + (cell % n + (float)rng.NextDouble()) * Cell;
                    float r = (float)Math.Sqrt(x * x + z * z);
                    if (r < kind.MinR || r > kind.MaxR) continue;
                    // Spacing is measured centre to centre against every point already in the
                    // group.
                    if (kind.Spacing > 0f && Near(group, x, z, kind.Spacing)) continue;
                    float half = kind.Diameter / 2f;
                    // The size test rejects a point whose circle of radius half overlaps any group
                    // member's own circle.
                    if (half > 0f && NearR(group, x, z, half)) continue;
                    // Guarded kinds keep half plus guard clear of each guard target's own radius,
                    // but only targets already placed are seen.
                    if (guard > 0f && kind.Guarded && NearR(guarded, x, z, half + guard)) continue;
                    // With lair circles on, lair kinds stay lairCircle from sky spots, and every
                    // kind, lairs included, keeps lairCircle plus its own half from each placed
                    // lair's centre; the lair's own R is not used here.
                    if (lairCircle > 0f && ((kind.Lair && Near(skyPts, x, z, lairCircle)) || Near(lairs, x, z, lairCircle + half))) continue;

                    var pt = new Pt(x, z, half);
                    group.Add(pt);
                    count++;
                    if (kind.Lair) lairs.Add(pt);
                    // Lairs and guard targets become the points that later guarded kinds must keep
                    // clear of.
                    if (kind.GuardTarget || kind.Lair) guarded.Add(pt);
                }
                // Counts are keyed by name, so two kinds with the same name leave only the later
                // count.
                placed[kind.Name] = count;
            }

            // For each non-lair kind, every home cell whose centre lies in the kind's distance
            // ring counts as ground, and those within lairCircle of a placed lair count as inside;
            // 400 ground cells with 60 inside give 0.15, and no ground gives 0.
            if (circleShare != null && lairCircle > 0f)
            {
                foreach (var kind in kinds)
                {
                    if (kind.Lair) continue;
                    int ground = 0, inCircle = 0;
                    foreach (var pair in cells)
                    {
                        if ((pair.Key & kind.Biomes) == 0) continue;
                        foreach (int cell in pair.Value)
                        {
                            float x = -World + (cell / n + 0.5f) * Cell;
                            float z = -World + (cell % n + 0.5f) * Cell;
                            float r = (float)Math.Sqrt(x * x + z * z);
                            if (r < kind.MinR || r > kind.MaxR) continue;
                            ground++;
                            if (Near(lairs, x, z, lairCircle)) inCircle++;
                        }
                    }
                    circleShare[kind.Name] = ground > 0 ? (float)inCircle / ground : 0f;
                }
            }
            return placed;
        }

        // Drops every kind on each seed with lair circles and without, keeping the fewest and the totals.
        public static List<FitRow50> Estimate(IList<int> seeds, IList<FitKind50> kinds, float lairCircle, Lairs45.SkySpec45 sky)
        {
            // Minimums start at int.MaxValue so the first seed's count replaces them; with no
            // seeds they stay there, and Table prints that value.
            var rows = new List<FitRow50>();
            foreach (var kind in kinds)
                rows.Add(new FitRow50 { Name = kind.Name, Count = kind.Count, PlacedWith = int.MaxValue, PlacedWithout = int.MaxValue });

            foreach (int seed in seeds)
            {
                var share = new Dictionary<string, float>();
                var placedWith = Drop(seed, kinds, lairCircle, sky, share, 0f);
                // A lairCircle of 0 and a null sky turn off the lair-circle test entirely, so this
                // pass follows the old rules while still placing the lairs.
                var placedWithout = Drop(seed, kinds, 0f, null, null, 0f);
                foreach (var row in rows)
                {
                    row.PlacedWith = Math.Min(row.PlacedWith, placedWith[row.Name]);
                    row.PlacedWithout = Math.Min(row.PlacedWithout, placedWithout[row.Name]);
                    row.TotalWith += placedWith[row.Name];
                    row.TotalWithout += placedWithout[row.Name];
                    row.Worlds++;
                    float s;
                    if (share.TryGetValue(row.Name, out s) && s > row.MaxCircleShare)
                        row.MaxCircleShare = s;
                    // LostFull marks a kind that reached its configured count under the old rules
                    // on some seed but fell short with lair circles on that same seed.
                    if (placedWithout[row.Name] >= row.Count && placedWith[row.Name] < row.Count)
                        row.LostFull = true;
                }
            }
            return rows;
        }

        // Compares the sized villages against the plain points on each seed.
        public static List<FitRow50> EstimateVillages(IList<int> seeds, IList<FitKind50> kinds51, IList<FitKind50> kinds50, float lairCircle, Lairs45.SkySpec45 sky, float guard)
        {
            var rows = new List<FitRow50>();
            foreach (var kind in kinds51)
                rows.Add(new FitRow50 { Name = kind.Name, Count = kind.Count, PlacedWith = int.MaxValue, PlacedWithout = int.MaxValue });

            foreach (int seed in seeds)
            {
                // Both passes keep lair circles and sky spots, and only the first applies the
                // guard distance, so the rows show what sizes and guards cost.
                var placedWith = Drop(seed, kinds51, lairCircle, sky, null, guard);
                var placedWithout = Drop(seed, kinds50, lairCircle, sky, null, 0f);
                foreach (var row in rows)
                {
                    row.PlacedWith = Math.Min(row.PlacedWith, placedWith[row.Name]);
                    int without;
                    // A kind missing from kinds50 counts as 0 placed without, and it can never set
                    // LostFull, since that test below needs the name present.
                    if (!placedWithout.TryGetValue(row.Name, out without)) without = 0;
                    row.PlacedWithout = Math.Min(row.PlacedWithout, without);
                    row.TotalWith += placedWith[row.Name];
                    row.TotalWithout += without;
                    row.Worlds++;
                    int old;
                    if (placedWithout.TryGetValue(row.Name, out old) && old >= row.Count && placedWith[row.Name] < row.Count)
                        row.LostFull = true;
                }
            }
            return rows;
        }

        public static string TableVillages(IList<FitRow50> rows, IList<FitKind50> kinds51)
        {
            // Invariant culture keeps the numbers free of culture-specific separators.
            string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }

            var sb = new StringBuilder("| Kind | Across (m) | Configured | Fewest placed, P-VAMP-51 villages | Fewest placed, P-VAMP-50 points | Total, P-VAMP-51 | Total, P-VAMP-50 |\n|---|---|---|---|---|---|---|\n");
            foreach (var row in rows)
            {
                float across = 0f;
                // The last kind with a matching name supplies the width, and 0 prints as "-".
                foreach (var kind in kinds51)
                {
                    if (kind.Name == row.Name)
                        across = kind.Diameter;
                }
                sb.Append("| ").Append(row.Name)
                  .Append(" | ").Append(across > 0f ? across.ToString("0", CultureInfo.InvariantCulture) : "-")
                  .Append(" | ").Append(I(row.Count))
                  .Append(" | ").Append(I(row.PlacedWith))
                  .Append(" | ").Append(I(row.PlacedWithout))
                  .Append(" | ").Append(I(row.TotalWith))
                  .Append(" | ").Append(I(row.TotalWithout))
                  .Append(" |\n");
            }
            return sb.ToString();
        }

        public static string Table(IList<FitRow50> rows)
        {
            string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }

            // The last column prints MaxCircleShare as a percentage with one decimal, so 0.153
            // becomes "15.3 %".
            var sb = new StringBuilder("| Kind | Configured | Fewest placed, lair circles | Fewest placed, old rules | Total, lair circles | Total, old rules | Ground in lair circles (max) |\n|---|---|---|---|---|---|---|\n");
            foreach (var row in rows)
            {
                sb.Append("| ").Append(row.Name)
                  .Append(" | ").Append(I(row.Count))
                  .Append(" | ").Append(I(row.PlacedWith))
                  .Append(" | ").Append(I(row.PlacedWithout))
                  .Append(" | ").Append(I(row.TotalWith))
                  .Append(" | ").Append(I(row.TotalWithout))
                  .Append(" | ").Append((row.MaxCircleShare * 100f).ToString("0.0", CultureInfo.InvariantCulture))
                  .Append(" % |\n");
            }
            return sb.ToString();
        }

        // A seeded Perlin noise, scaled into 0..1.
        public sealed class Perlin
        {
            /// <summary>
            /// Spread is static and writable, so changing it alters every Perlin and every
            /// ModelWorld at once; it scales the raw noise before the 0.5 shift and the clamp to
            /// 0..1.
            /// </summary>
            public static double Spread = 0.7;

            /// <summary>
            /// The permutation is stored twice so indices such as _p[X] + Y + 1, which reach 511,
            /// need no wrap.
            /// </summary>
            private readonly int[] _p = new int[512];

            public Perlin(int seed)
            {
                var rng = new Random(seed);
                var perm = new int[256];
                for (int i = 0; i < 256; i++) perm[i] = i;
                // A Fisher–Yates shuffle driven by the seeded Random, so the same seed always
                // gives the same table.
                for (int i = 255; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    int t = perm[i]; perm[i] = perm[j]; perm[j] = t;
                }
                for (int i = 0; i < 512; i++) _p[i] = perm[i & 255];
            }

            /// <summary>
            /// The quintic fade 6t^5 - 15t^4 + 10t^3 is 0 at 0 and 1 at 1, with flat slopes at both
            /// ends.
            /// </summary>
            private static double Fade(double t) { return t * t * t * (t * (t * 6 - 15) + 10); }
            private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

            private static double Grad(int h, double x, double y)
            {
                // The low three bits pick one of eight gradients: four diagonal and four along the
                // axes.
                switch (h & 7)
                {
                    case 0: return x + y;
                    case 1: return -x + y;
                    case 2: return x - y;
                    case 3: return -x - y;
                    case 4: return x;
                    case 5: return -x;
                    case 6: return y;
                    default: return -y;
                }
            }

            public float Noise(double x, double y)
            {
                int X = (int)Math.Floor(x);
                int Y = (int)Math.Floor(y);
                double fx = x - X;
                double fy = y - Y;
                // Fractions are taken before masking; masking to 0..255 makes the noise repeat
                // every 256 units on each axis.
                X &= 255;
                Y &= 255;
                double u = Fade(fx);
                double v = Fade(fy);
                int aa = _p[_p[X] + Y];
                int ab = _p[_p[X] + Y + 1];
                int ba = _p[_p[X + 1] + Y];
                int bb = _p[_p[X + 1] + Y + 1];
                double x1 = Lerp(Grad(aa, fx, fy), Grad(ba, fx - 1, fy), u);
                double x2 = Lerp(Grad(ab, fx, fy - 1), Grad(bb, fx - 1, fy - 1), u);
                double n = Lerp(x1, x2, v);
                return (float)Math.Max(0.0, Math.Min(1.0, n * Spread + 0.5));
            }
        }

        public sealed class ModelWorld
        {
            /// <summary>
            /// LerpStep is a clamped ramp from 0 at a to 1 at b, and SmoothStep eases that ramp
            /// with 3t² - 2t³.
            /// </summary>
            static float LerpStep(float a, float b, float v) { return Math.Max(0f, Math.Min(1f, (v - a) / (b - a))); }
            static float SmoothStep(float a, float b, float v) { float t = LerpStep(a, b, v); return t * t * (3f - 2f * t); }

            public static float WorldAngle(float x, float z)
            {
                // Makes 20 full cycles around the centre, ranging over -1..1; it is what gives
                // biome edges their wobble.
                return (float)Math.Sin(Math.Atan2(x, z) * 20.0);
            }

            public static bool IsAshlands(float x, float z)
            {
                // Ashlands lies beyond about 12000 m from (0, 4000), give or take 100 m. For (0,
                // -8500) the distance is 12500 and WorldAngle is about 0, so the point is
                // Ashlands.
                double a = Math.Sqrt(x * x + (double)(z - 4000) * (z - 4000));
                return a > 12000.0 + WorldAngle(x, z) * 100.0;
            }

            public static bool IsDeepNorth(float x, float z)
            {
                double a = Math.Sqrt(x * x + (double)(z + 4000) * (z + 4000));
                // The mirror test around (0, -4000), which catches ground far out on positive z.
                return a > 12000.0 + WorldAngle(x, z) * 100.0;
            }

            private readonly Perlin _n;
            private readonly float _o0, _o1, _o2, _o4;

            public ModelWorld(int seed)
            {
                _n = new Perlin(seed);
                // Whole-number offsets from a separate generator shift where each noise layer is
                // sampled, so each seed gets its own layout.
                var r = new Random(seed * 31 + 7);
                _o0 = r.Next(-10000, 10000);
                _o1 = r.Next(-10000, 10000);
                _o2 = r.Next(-10000, 10000);
                // The fourth draw is taken and dropped, so _o4 comes from the fifth value of the
                // sequence.
                r.Next(-10000, 10000);
                _o4 = r.Next(-10000, 10000);
            }

            float P(double x, double z) { return _n.Noise(x, z); }

            // The base height: layered noise, flattened in places, and sunk towards the sea past Land.
            public float BaseHeight(float wx, float wy)
            {
                float dist = (float)Math.Sqrt(wx * wx + wy * wy);
                // The 100000 shift keeps the sample coordinates positive for every point within
                // World.
                double nx = wx + 100000.0 + _o0;
                double ny = wy + 100000.0 + _o1;

                float vh = 0f;
                // The first layer multiplies two low-frequency samples; the next two are
                // multiplied by the running vh, so they add relief mainly where the ground is
                // already high.
                vh += P(nx * 0.002 * 0.5, ny * 0.002 * 0.5) * P(nx * 0.003 * 0.5, ny * 0.003 * 0.5);
                vh += P(nx * 0.002, ny * 0.002) * P(nx * 0.003, ny * 0.003) * vh * 0.9f;
                vh += P(nx * 0.005, ny * 0.005) * P(nx * 0.01, ny * 0.01) * 0.5f * vh;
                vh -= 0.07f;

                float flatness = P(nx * 0.002 * 0.25 + 0.123, ny * 0.002 * 0.25 + 0.15123);
                float flatness2 = P(nx * 0.002 * 0.25 + 0.321, ny * 0.002 * 0.25 + 0.231);
                // Flattening is full where the two flatness samples lie within 0.02 of each other
                // and fades to none at 0.12 apart. It is weighted so nothing flattens inside 744 m
                // and it is full past 1000 m; scaling vh toward 0 pushes these patches to the
                // ocean threshold of 0.02 in Biome.
                float flatten = (1f - LerpStep(0.02f, 0.12f, Math.Abs(flatness - flatness2))) * SmoothStep(744f, 1000f, dist);
                vh *= (1f - flatten);
                // Past Land, vh blends toward -0.2; at 10250 m it is halfway there.
                if (dist > Land)
                    vh += (-0.2f - vh) * LerpStep(Land, World, dist);
                return vh;
            }

            // The biome at a point, which is what decides whether a site has a home.
            public int Biome(float wx, float wy)
            {
                float dist = (float)Math.Sqrt(wx * wx + wy * wy);
                float hm = BaseHeight(wx, wy);
                // The wobble moves the distance-based edges by up to 100 m.
                float edgeWobble = WorldAngle(wx, wy) * Cell;

                // The order of these tests sets precedence: Ashlands wins even over sea, and ocean
                // wins over DeepNorth and every land biome.
                if (IsAshlands(wx, wy)) return BiomeAshLands;
                if (hm <= 0.02f) return BiomeOcean;
                if (IsDeepNorth(wx, wy)) return BiomeDeepNorth;
                if (hm > 0.4f) return BiomeMountain;
                float swampNoise = P((_o0 + wx) * 0.001, (_o0 + wy) * 0.001);
                // Swamp needs high swamp noise, a distance between 2000 and 6000 m, and low but
                // dry ground.
                if (swampNoise > 0.6f && dist > 2000f && dist < 6000f && hm > 0.05f && hm < 0.25f) return BiomeSwamp;
                float mistlandsNoise = P((_o4 + wx) * 0.001, (_o4 + wy) * 0.001);
                if (mistlandsNoise > 0.4f && dist > 6000f + edgeWobble && dist < Land) return BiomeMistlands;
                float plainsNoise = P((_o1 + wx) * 0.001, (_o1 + wy) * 0.001);
                if (plainsNoise > 0.4f && dist > 3000f + edgeWobble && dist < 8000f) return BiomePlains;
                float blackForestNoise = P((_o2 + wx) * 0.001, (_o2 + wy) * 0.001);
                if (blackForestNoise > 0.4f && dist > 600f + edgeWobble && dist < 6000f) return BiomeBlackForest;
                // Land left unclaimed past about 5000 m becomes BlackForest; anything nearer is
                // Meadows.
                if (dist > 5000f + edgeWobble) return BiomeBlackForest;
                return BiomeMeadows;
            }
        }

    }
}
