using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{

    public static class Placement81
    {
        // plot margin a footprint is padded by
        public const float PadMargin = 1.5f;

        // minimum gap the spacing check grants two neighbours in metres
        public const float MinGap = 1f;

        // the building's width and depth as turned on the plot
        public static void Turned(HouseDesign51 d, out float w, out float dd)
        {
            VillageRealise51R.TurnedSize(d, out w, out dd);
        }

        // whether the building fits a plot this size (and is not smaller than 2 m either way)
        public static bool Fits(HouseDesign51 d, float plotW, float plotD)
        {
            if (d == null)
            {
                return false;
            }
            Turned(d, out var w, out var dd);
            // The 0.01 m allowance absorbs float rounding, so a 4.005 m wide building still fits a
            // 4 m plot. Anything under 2 m either way is refused.
            return w <= plotW + 0.01f && dd <= plotD + 0.01f && w >= 2 && dd >= 2;
        }

        // the yaw the building actually gets on a plot with this yaw
        public static float Yaw(HouseDesign51 d, float plotYaw)
        {
            return VillagePlanner.DesignYawFor(d, plotYaw);
        }

        // where the design's origin goes so that the building stands at the front of its plot
        public static PieceVec Origin(HouseDesign51 d, float plotX, float plotZ, float plotYaw, float plotD)
        {
            var yaw = Yaw(d, plotYaw);
            Turned(d, out var w, out var dd);
            // The offset sets the building's back edge on the plot's back edge: plot depth 10 and
            // depth 6 give -5 + 3 = -2, so it spans -5..1 along the plot. The design's own centre
            // is then taken off, turned by the design yaw rather than the plot yaw.
            return new PieceVec(plotX, 0f, plotZ)
                 + KitMath.Rot(new PieceVec(0f, 0f, -plotD / 2f + dd / 2f), plotYaw)
                 - KitMath.Rot(new PieceVec(d.CentreX, 0f, d.CentreZ), yaw);
        }

        // the building's footprint on its plot
        public static Obb2 Footprint(HouseDesign51 d, float plotX, float plotZ, float plotYaw, float plotD)
        {
            Turned(d, out var w, out var dd);
            // This is the same centre as in Origin, so footprint and building line up.
            var centre = new PieceVec(plotX, 0f, plotZ) + KitMath.Rot(new PieceVec(0f, 0f, -plotD / 2f + dd / 2f), plotYaw);
            return Obb2.Of(centre, w, dd, plotYaw, false);
        }

        // a footprint widened by a margin on every side
        public static Obb2 Pad(Obb2 footprint, float margin = PadMargin)
        {
            footprint.Hw += margin;
            footprint.Hd += margin;
            return footprint;
        }

        public static PieceVec DoorFacing(HouseDesign51 d, float plotYaw)
        {
            var yaw = Yaw(d, plotYaw);
            return KitMath.Rot(KitMath.Normal(d.DoorSide), yaw);
        }


        // whether two building footprints are closer than the gap
        public static bool TooClose(Obb2 a, Obb2 b, float gap = MinGap)
        {
            // Each footprint takes half the gap, so together the pair keeps the whole gap.
            a.Hw += gap / 2;
            a.Hd += gap / 2;
            b.Hw += gap / 2;
            b.Hd += gap / 2;
            return a.Overlaps(b);
        }

        // every pair of footprints that clash, by index
        public static List<int[]> Clashes(IList<Obb2> footprints, float gap = MinGap)
        {
            var clashes = new List<int[]>();
            // Each pair is tested once, with i < j. Fewer than two footprints give no clashes.
            for (var i = 0; i < footprints.Count; i++)
            {
                for (var j = i + 1; j < footprints.Count; j++)
                {
                    if (TooClose(footprints[i], footprints[j], gap))
                    {
                        clashes.Add(new[] { i, j });
                    }
                }
            }
            return clashes;
        }

        // which of the candidate designs is built in a plot of this size - deterministically
        // among the ones that fit (the plot's name and the seed pick one), nothing if none fits
        public static BuildingInfo81 Pick(IList<BuildingInfo81> candidates, float plotW, float plotD, int seed, string plot)
        {
            var ok = (candidates ?? new List<BuildingInfo81>()).Where(c => Fits(c.Design, plotW, plotD)).ToList();
            if (ok.Count == 0)
            {
                return null;
            }
            // 32-bit FNV-1a offset basis and prime. Unlike string.GetHashCode, the result does not
            // depend on the runtime. A null plot is joined as empty text.
            uint h = 2166136261;
            var text = plot + "#" + seed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (var c in text)
            {
                // Each UTF-16 char is hashed, not UTF-8 bytes, so non-ASCII names hash differently
                // from byte-wise FNV.
                h ^= c;
                h *= 16777619;
            }
            // The multiplication wraps without error. The unsigned remainder keeps the index in
            // 0..Count-1, and the same candidates in another order give another pick.
            return ok[(int)(h % (uint)ok.Count)];
        }
    }
}
