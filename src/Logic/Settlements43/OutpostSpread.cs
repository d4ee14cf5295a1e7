using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Settlements43
{
    // Keeps settler standing spots at least a minimum gap apart, measured in XZ.
    public struct SpreadPoint72
    {
        public float X, Z;
        public SpreadPoint72(float x, float z) { X = x; Z = z; }
        public override string ToString()
        {
            return X.ToString("0.##", CultureInfo.InvariantCulture) + "," +
                   Z.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    public static class SettlerSpread72
    {
        /// <summary>The default smallest gap between two spots.</summary>
        public const float MinGap = 3.0f;

        public const float SquareRing = 6f;

        /// <summary>Rounds to 2 decimals.</summary>
        static float R2(float v) { return (float)Math.Round((double)v, 2); }

        /// <summary>Horizontal distance, judged on X and Z.</summary>
        public static float Dist(SpreadPoint72 a, SpreadPoint72 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt((double)(dx * dx + dz * dz));
        }

        /// <summary>Free when no taken spot lies under the gap, measured in XZ.</summary>
        public static bool IsFree(SpreadPoint72 p, IEnumerable<SpreadPoint72> taken,
                                  float gap)
        {
            // A null taken means nothing is held.
            if (taken != null)
                foreach (SpreadPoint72 t in taken)
                    if (Dist(p, t) < gap) return false;
            return true;
        }

        /// <summary>
        /// Move every wanted spot to a place nobody else is, one by one.
        /// <para><paramref name="taken"/> is everything already held.
        /// <paramref name="village"/> is the camp's own places, tried when a spot
        /// cannot be placed beside itself.</para></summary>
        public static List<SpreadPoint72> Spread(IList<SpreadPoint72> wanted,
                                                IEnumerable<SpreadPoint72> taken,
                                                IList<SpreadPoint72> village,
                                                float cx, float cz,
                                                float gap = MinGap)
        {
            // held is a copy of taken, so the caller's sequence is not changed while spots are
            // added.
            List<SpreadPoint72> moved = new List<SpreadPoint72>();
            List<SpreadPoint72> held = new List<SpreadPoint72>();
            if (taken != null) held.AddRange(taken);
            // A zero or negative gap falls back to MinGap.
            if (gap <= 0f) gap = MinGap;
            if (wanted == null) return moved;
            // Order matters: earlier wanted spots claim places first, and each placed one is busy
            // for the rest.
            foreach (SpreadPoint72 w in wanted)
            {
                SpreadPoint72 to = Find(w, held, village, cx, cz, gap);
                held.Add(to);  // later spots keep clear of this one
                moved.Add(to);
            }
            return moved;
        }

        /// <summary>
        /// Where a spot belongs: the spot itself if nobody else is there, one beside
        /// it, then a free place of the camp's own or beside one, then the centre,
        /// else a ring around the centre.
        /// </summary>
        public static SpreadPoint72 Find(SpreadPoint72 w, IList<SpreadPoint72> busy,
                                         IList<SpreadPoint72> village,
                                         float cx, float cz, float gap = MinGap)
        {
            // Beside the spot first.
            foreach (SpreadPoint72 near in Around(w, cx, cz, gap))
                if (IsFree(near, busy, gap)) return near;

            // The camp's own places, then beside them.
            if (village != null)
            {
                // A camp place given to one settler is busy for the next, since Spread adds each
                // result to held.
                foreach (SpreadPoint72 home in village)
                    if (IsFree(home, busy, gap)) return home;
                foreach (SpreadPoint72 home in village)
                    foreach (SpreadPoint72 near in Around(home, cx, cz, gap))
                        if (IsFree(near, busy, gap)) return near;
            }

            // The centre itself, then rings around it.
            SpreadPoint72 centre = new SpreadPoint72(cx, cz);
            if (IsFree(centre, busy, gap)) return centre;

            // Ring k has radius k*gap and floor(2*pi*k) points, at least 6. For example, k=1 gives
            // 6 points, k=2 gives 12 and k=3 gives 18, whatever the gap, so neighbouring points
            // sit about one gap apart.
            for (int k = 1; k < 1000; k++)
            {
                float r = k * gap;
                int steps = Math.Max(6, (int)Math.Floor(2 * Math.PI * r / gap));
                for (int j = 0; j < steps; j++)
                {
                    double aa = 2 * Math.PI * j / steps;
                    SpreadPoint72 cand = new SpreadPoint72(
                        R2(cx + (float)(Math.Cos(aa) * r)),
                        R2(cz + (float)(Math.Sin(aa) * r)));
                    if (IsFree(cand, busy, gap)) return cand;
                }
            }
            // When this happens, w comes back unmoved and may lie within gap of another spot.
            return w;  // not one free place within a thousand gaps; leave it be
        }

        /// <summary>Degrees off the toward-centre bearing, inside out.</summary>
        static readonly float[] Turns = new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

        /// <summary>
        /// The spot itself, then alternatives at two distances, turning away from the
        /// bearing toward the camp centre.
        /// </summary>
        public static IEnumerable<SpreadPoint72> Around(SpreadPoint72 p,
                                                        float cx, float cz,
                                                        float gap = MinGap)
        {
            // The spot itself comes first, so Find returns a spot that is already free without
            // moving it.
            yield return p;
            double toCentre = Math.Atan2(cz - p.Z, cx - p.X);
            // Within 1e-4 of the centre the bearing is meaningless, so the turns start from angle
            // 0.
            if (Math.Abs(cz - p.Z) < 1e-4 && Math.Abs(cx - p.X) < 1e-4) toCentre = 0;
            // The two distances give 16 candidates after the spot itself. The extra 0.05 keeps the
            // inner ones at least gap from p after rounding moves each coordinate by up to 0.005.
            foreach (float d in new float[] { gap + 0.05f, gap * 2f })
                foreach (float turn in Turns)
                {
                    double a = toCentre + turn * Math.PI / 180;
                    yield return new SpreadPoint72(
                        R2(p.X + (float)(Math.Cos(a) * d)),
                        R2(p.Z + (float)(Math.Sin(a) * d)));
                }
        }

        /// <summary>Smallest horizontal gap between any two of these spots.</summary>
        public static float MinDistance(IList<SpreadPoint72> points)
        {
            // Fewer than two points leave the result at positive infinity.
            float min = float.PositiveInfinity;
            if (points == null) return min;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    min = Math.Min(min, Dist(points[i], points[j]));
            return min;
        }

        /// <summary>
        /// The camp's own places from a layout: a home one unit along its facing,
        /// a work spot where it stands, and eight points on a ring of radius 6
        /// around the origin.
        /// </summary>
        public static List<SpreadPoint72> VillageSpots(LayoutFile47 layout)
        {
            List<SpreadPoint72> spots = new List<SpreadPoint72>();
            if (layout == null) return spots;
            foreach (LayoutMarker47 m in layout.Markers)
            {
                // Markers without a full x, y, z position are skipped. Only x and z are used.
                if (m.Pos == null || m.Pos.Length != 3) continue;
                if (m.Type == "home")
                {
                    // Rot[1] is taken as the yaw; a missing rotation counts as 0.
                    float fy = m.Rot != null && m.Rot.Length > 1 ? m.Rot[1] : 0f;
                    PieceVec seat = KitMath.Rot(new PieceVec(0f, 0f, 1f), fy);
                    spots.Add(new SpreadPoint72(R2(m.Pos[0] + seat.X), R2(m.Pos[2] + seat.Z)));
                }
                else if (m.Type == "work-spot")
                    spots.Add(new SpreadPoint72(m.Pos[0], m.Pos[2]));
            }
            // There are eight fallback points on a radius-6 ring around the layout origin, not
            // around cx, cz. For example, k=1 gives (4.24, 4.24).
            for (int k = 0; k < 8; k++)
            {
                double a = 2 * Math.PI * k / 8;
                spots.Add(new SpreadPoint72(R2((float)(Math.Cos(a) * 6)),
                                            R2((float)(Math.Sin(a) * 6))));
            }
            return spots;
        }

        /// <summary>
        /// The spots of a layout's spawn, seer and trader markers, in layout order.
        /// </summary>
        public static List<SpreadPoint72> LayoutPeople(LayoutFile47 layout)
        {
            List<SpreadPoint72> spots = new List<SpreadPoint72>();
            if (layout == null) return spots;
            foreach (LayoutMarker47 m in layout.Markers)
                if ((m.Type == "spawn" || m.Type == "seer" || m.Type == "trader")
                    && m.Pos != null && m.Pos.Length == 3)
                    spots.Add(new SpreadPoint72(m.Pos[0], m.Pos[2]));
            return spots;
        }

        /// <summary>
        /// Each settler's spot moved free of the others and of the taken spots,
        /// keeping everything else of the settler as it was.
        /// </summary>
        public static List<SettlerSpot52_2> SpreadSpots(IList<SettlerSpot52_2> place,
                                                       IEnumerable<SpreadPoint72> taken,
                                                       IList<SpreadPoint72> village,
                                                       float cx = 0f, float cz = 0f)
        {
            List<SettlerSpot52_2> out_ = new List<SettlerSpot52_2>();
            if (place == null || place.Count == 0) return out_;
            // Spread uses the default MinGap here. found[i] belongs to place[i], because Spread
            // returns one spot per wanted spot, in order.
            List<SpreadPoint72> found = Spread(
                place.Select(s => new SpreadPoint72(s.X, s.Z)).ToList(),
                taken, village, cx, cz);
            for (int i = 0; i < place.Count; i++)
            {
                SettlerSpot52_2 from = place[i];
                // Only X and Z change; the height, yaw, home and the rest are copied.
                out_.Add(new SettlerSpot52_2 {
                    X = found[i].X, Y = from.Y, Z = found[i].Z, Yaw = from.Yaw,
                    HomeX = from.HomeX, HomeY = from.HomeY, HomeZ = from.HomeZ,
                    House = from.House, Bed = from.Bed });
            }
            return out_;
        }

        /// <summary>
        /// A world XZ point in the frame of an origin and yaw: the offset from the
        /// origin rotated by the negative yaw.
        /// </summary>
        public static SpreadPoint72 ToLocal(float originX, float originZ, float originYaw,
                                            float wx, float wz)
        {
            PieceVec v = KitMath.Rot(
                new PieceVec(wx - originX, 0f, wz - originZ), -originYaw);
            return new SpreadPoint72(v.X, v.Z);
        }
    }
}
