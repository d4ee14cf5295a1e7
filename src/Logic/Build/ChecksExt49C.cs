using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // Findings for things that point the wrong way:
    //   stake-facing  A row of standalone stakes along a ring: the spike of
    //                 each one (the side that is longer than the other half)
    //                 should stand out of the ring. A stake whose spike points
    //                 into the ring, or along it, is reported.
    //
    // How the stakes are found: pieces of role 'n' whose prefab name contains
    // "stakes", grouped by part. The ring's middle is the mean of the stake
    // positions on the ground plane (y removed), and it is only accepted when
    // the stakes are spaced evenly: the nearest at least 1 m away and the
    // farthest not more than 1.5x the nearest. Each stake's spike direction is
    // its longer local x or z half, rotated; the cosine against the direction
    // from the ring's middle to the stake decides it. A stake whose spike
    // direction is edge-on is skipped.
    public static class ChecksExt49C
    {
        public const string StakeFacing = "stake-facing";

        public const int MinRing = 3;
        public const double MinOutward = 0.5;
        public const double MinReach = 0.3;   // off the ground plane: the spike side is clear
        public const double MinRadius = 1.0;
        public const double MaxRadiusRatio = 1.5;

        /// <summary>
        /// Sums Min and Max on local x and z, which is twice the shape's offset from the pivot on
        /// that axis. The larger sum wins, and x wins a tie. Example: x from -0.2 to 1.0 gives 0.8,
        /// so the spike is +x.
        /// </summary>
        public static bool SpikeSide(Shape49 s, out int axis, out double sign)
        {
            axis = -1; sign = 0.0;
            if (s == null) return false;
            double best = 0.0;
            foreach (int d in new[] { 0, 2 })
            {
                double sum = s.Max[d] + s.Min[d];
                if (Math.Abs(sum) > Math.Abs(best)) { best = sum; axis = d; }
            }
            // MinReach is compared with that sum, so the shape's centre must sit at least 0.15 m
            // off the pivot. A shape centred on both axes has no spike side.
            if (axis < 0 || Math.Abs(best) < MinReach) return false;
            sign = best > 0.0 ? 1.0 : -1.0;
            return true;
        }

        public static bool IsStake(Checks49.Placed p)
        {
            return p.Ok && p.Role == 'n'
                && p.Prefab.IndexOf("stakes", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Run(List<Checks49.Placed> pieces, Action<Checks49.Placed, V49, string> add)
        {
            // Stakes are grouped by Part with an exact, case-sensitive key, and each part is one
            // ring.
            var rings = new Dictionary<string, List<Checks49.Placed>>(StringComparer.Ordinal);
            foreach (var p in pieces)
            {
                if (!IsStake(p)) continue;
                // A stake with no spike side is left out of the ring's middle as well as out of
                // the check.
                if (SpikeSide(p.Shape, out _, out _) != true) continue;
                List<Checks49.Placed> list;
                if (!rings.TryGetValue(p.Part, out list)) rings[p.Part] = list = new List<Checks49.Placed>();
                list.Add(p);
            }
            var centres = new Dictionary<string, V49>(StringComparer.Ordinal);
            foreach (var kv in rings)
            {
                // A part with fewer than MinRing stakes gets no middle, so none of its stakes are
                // reported.
                if (kv.Value.Count < MinRing) continue;
                V49 sum = new V49(0, 0, 0);
                foreach (var p in kv.Value) sum += new V49(p.Pos.X, 0, p.Pos.Z);
                V49 c = sum * (1.0 / kv.Value.Count);
                double nearest = double.PositiveInfinity, farthest = 0.0;
                foreach (var p in kv.Value)
                {
                    double d = new V49(p.Pos.X - c.X, 0, p.Pos.Z - c.Z).Length;
                    nearest = Math.Min(nearest, d);
                    farthest = Math.Max(farthest, d);
                }
                // Example: a nearest of 2 m allows a farthest of up to 3 m. Because nearest is at
                // least MinRadius, every reach below is at least 1 m, so the cosine never divides
                // by zero.
                if (nearest < MinRadius || farthest > MaxRadiusRatio * nearest) continue;
                centres[kv.Key] = c;
            }
            foreach (var p in pieces)
            {
                if (!IsStake(p)) continue;
                int axis; double sign;
                if (SpikeSide(p.Shape, out axis, out sign) != true) continue;
                V49 c;
                if (!centres.TryGetValue(p.Part, out c)) continue;
                V49 outward = new V49(p.Pos.X - c.X, 0, p.Pos.Z - c.Z);
                double reach = outward.Length;
                // The spike's world direction is the box axis of the same index, turned by the
                // sign.
                V49 spike = p.Box.Ax[axis] * sign;
                // y is dropped so a tilted stake is judged by where its spike points on the
                // ground.
                spike = new V49(spike.X, 0, spike.Z);
                double spikeG = spike.Length;
                if (spikeG < 1e-6) continue;
                double cos = spike.Dot(outward) / (spikeG * reach);
                // At 0.5 the spike must lie within 60 degrees of outward. At -0.5 or lower it is
                // reported as pointing into the ring, and anything between is reported as along
                // it.
                if (cos >= MinOutward) continue;
                add(p, p.Pos,
                    "its spikes point " + (cos <= -MinOutward ? "into the ring" : "along the ring")
                    + " (" + Checks49.F2(cos) + " of outward); stakes face out of their ring"
                    + " (turn it so its spike side points away from the ring's middle)");
            }
        }
    }
}
