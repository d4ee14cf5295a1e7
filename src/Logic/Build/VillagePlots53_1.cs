/*
 * Sizes village plots and tidies plans. PlotSettings53 holds the plot cap and yard width, clamped
 * on each use. Turned, FitsMax and Usable decide whether a house design can be placed, while
 * PlotSide, PlotSize and BackShift derive plot dimensions on a 2 m grid. The other helpers drop
 * unused lanes, trim lanes at the map bound, adjust swamp diameters and measure a layout's overall
 * span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    public sealed class PlotSettings53
    {
        public const string Section = "VillagePlanner";
        public float MaxPlotSize = 80f;
        public float PlotYard    = 2f;

        /// <summary>
        /// Returns a new instance on each read, so changing it never alters later defaults.
        /// </summary>
        public static PlotSettings53 Defaults { get { return new PlotSettings53(); } }

        /// <summary>
        /// Returns a copy with MaxPlotSize held to 12–80 and PlotYard to 0–8; the original stays as
        /// set.
        /// </summary>
        public PlotSettings53 Clamped()
        {
            PlotSettings53 s = (PlotSettings53)MemberwiseClone();
            s.MaxPlotSize = Math.Max(12f, Math.Min(80f, s.MaxPlotSize));
            s.PlotYard    = Math.Max(0f, Math.Min(8f, s.PlotYard));
            return s;
        }
    }

    /// <summary>Plot sizing, plot corners, turned extents, swamp sizes.</summary>
    public static class VillagePlots53_1
    {
        /// <summary>
        /// Shared default used wherever a settings argument is null.
        /// </summary>
        public static PlotSettings53 Settings = PlotSettings53.Defaults;
        public static readonly bool FallbackKeepsSize = true;
        public const  string MountainFallbackMaterial = "wood";
        public const float SwampMinDiameter = 90f, SwampMaxDiameter = 150f;
        public const  string PlotCornerPart = "plot-corner";

        public static VillageSizes51 SizesFor(VillageKind51 kind, VillageSizes51 sizes)
        {
            // Other kinds get sizes back unchanged, even null. For example, clamped swamp
            // diameters of 100–200 become 90–150, and the max never drops below the min.
            if (kind != VillageKind51.SwampSettlement) return sizes;
            VillageSizes51 s = (sizes ?? VillageSizes51.Defaults).Clamped();
            s.MediumMinDiameter = Math.Min(s.MediumMinDiameter, SwampMinDiameter);
            s.MediumMaxDiameter = Math.Max(s.MediumMinDiameter, Math.Min(s.MediumMaxDiameter, SwampMaxDiameter));
            return s;
        }

        /// <summary>Plots left without a design although a design of their role exists.</summary>
        public static int DroppedDesigns(VillagePlan51 plan, IList<HouseDesign51> designs)
        {
            // A plot without a design counts only when some design has exactly its role.
            if (plan == null || designs == null || designs.Count == 0) return 0;
            HashSet<string> roles = new HashSet<string>(designs.Select(d => d.Role));
            return plan.Plots.Count(p => p.Design == null && roles.Contains(p.Role));
        }

        /// <summary>A lane with no plot that is no street's parent is removed;
        /// indices are compacted.</summary>
        public static void DropEmptyLanes(VillagePlan51 plan)
        {
            // Parents are gathered from all streets before removal, and only kind "lane" can be
            // dropped. Kept streets keep their order and are renumbered by position; a parent or
            // plot street not among the kept indices becomes -1.
            HashSet<int> used = new HashSet<int>(plan.Plots.Select(p => p.Street));
            HashSet<int> parents = new HashSet<int>(plan.Streets.Select(s => s.Parent));
            List<Street51> keep = plan.Streets.Where(
                s => s.Kind != "lane" || used.Contains(s.Index) || parents.Contains(s.Index)).ToList();
            // When nothing is removed, indices are left untouched.
            if (keep.Count == plan.Streets.Count) return;
            Dictionary<int, int> remap = new Dictionary<int, int>();
            for (int i = 0; i < keep.Count; i++) remap[keep[i].Index] = i;
            foreach (Street51 s in keep)
            {
                s.Index = remap[s.Index];
                int p;
                s.Parent = s.Parent >= 0 && remap.TryGetValue(s.Parent, out p) ? p : -1;
            }
            foreach (Plot51 p in plan.Plots)
            {
                int n;
                p.Street = remap.TryGetValue(p.Street, out n) ? n : -1;
            }
            plan.Streets.Clear();
            plan.Streets.AddRange(keep);
        }

        /// <summary>Cut a lane where it reaches the map bound; height is re-read.</summary>
        public static void TrimLane(Street51 s, float hx, float hz, Func<float, float, float> h)
        {
            // Samples every 0.5 along Dir, and the first sample within 2 of the bound makes the
            // previous sample the end. For example, starting at x 0, z 0 along +X with hx 10 and
            // length 12, t 8.5 passes 8, so To moves to t 8 with a fresh height.
            float len = s.Length, end = len;
            for (float t = 0f; t <= len; t += 0.5f)
            {
                PieceVec p = s.From + s.Dir * t;
                if (Math.Abs(p.X) > hx - 2f || Math.Abs(p.Z) > hz - 2f) { end = Math.Max(0f, t - 0.5f); break; }
            }
            if (end >= len - 0.01f) return;
            PieceVec q = s.From + s.Dir * end; q.Y = h(q.X, q.Z);
            s.To = q;
        }

        /// <summary>Extent turned so that the door side faces the lane.</summary>
        public static void Turned(HouseDesign51 d, out float w, out float dd)
        {
            // A door on a ±X side swaps the extents: width 10 and depth 6 with the door on PlusX
            // give w 6 and dd 10.
            bool acrossZ = d.DoorSide == Side.MinusX || d.DoorSide == Side.PlusX;
            w = acrossZ ? d.Depth : d.Width; dd = acrossZ ? d.Width : d.Depth;
        }

        public static bool FitsMax(HouseDesign51 d, PlotSettings53 s = null)
        {
            s = (s ?? Settings).Clamped();
            float w, dd; Turned(d, out w, out dd);
            // The 0.01 slack lets a design exactly at the cap pass despite float error.
            return w <= s.MaxPlotSize + 0.01f && dd <= s.MaxPlotSize + 0.01f;
        }

        /// <summary>A house that will not fit the cap is unusable, not silently
        /// dropped later; workshops with no sleeping plans are untouched.</summary>
        public static bool Usable(HouseDesign51 d, PlotSettings53 s = null)
        {
            // Null is unusable, and a house must also sleep someone.
            return d != null && FitsMax(d, s) && (d.Role != "house" || Sleeps(d));
        }

        public static bool Sleeps(HouseDesign51 d)
        {
            // Either a bed count or listed bed spots is enough.
            return d != null && (d.Beds > 0 || d.BedSpots.Count > 0);
        }

        /// <summary>Plot side from footprint + yards, 2 m grid, capped.</summary>
        public static float PlotSide(float footprint, float least, PlotSettings53 s = null, int yards = 2)
        {
            s = (s ?? Settings).Clamped();
            float grid = Grid(footprint + yards * s.PlotYard);
            // Larger plans must still fit: the cap never forces a
            // build off the end of its plot. Normal designs are unchanged.
            float cap = Math.Max(s.MaxPlotSize, Grid(footprint));
            // For example, footprint 11 with yard 2 and two yards gives Grid(15) = 16 under cap
            // 80, so 16 unless least is larger. Footprint 85 gives Grid(89) = 90, cut to the cap
            // max(80, 86) = 86.
            return Math.Max(least, Math.Min(grid, cap));
        }

        /// <summary>
        /// Width adds a yard on both sides, depth only one, and each side is at least the fallback
        /// spec size.
        /// </summary>
        public static void PlotSize(HouseDesign51 d, FallbackSpec51 f, out float w, out float dd, PlotSettings53 s = null)
        {
            float ew, ed; Turned(d, out ew, out ed);
            w  = PlotSide(ew, f.Width, s);
            dd  = PlotSide(ed, f.Depth, s, 1);
        }

        /// <summary>Half the depth slack, rounded — equal front and back strips.</summary>
        public static float BackShift(HouseDesign51 d, float plotDepth)
        {
            // The out arguments are reversed here, so ew receives the turned depth. For example,
            // plot depth 16 and turned depth 11 give 2.5.
            float ew, ed; Turned(d, out ed, out ew);
            return (float)Math.Round(Math.Max(0f, (plotDepth - ew) / 2f), 3);
        }

        /// <summary>
        /// Rounds up to a multiple of 2; the 0.001 slack keeps 12.001 at 12, while 12.5 gives 14.
        /// </summary>
        private static float Grid(float v) { return 2f * (float)Math.Ceiling(v / 2f - 0.001f); }

        /// <summary>Corners of every house marker's plot rectangle.</summary>
        public static List<PieceVec> PlotCorners(LayoutFile47 l)
        {
            // Each house adds the four corners of its W×D rectangle, turned by Yaw about X,Z, with
            // Y set to 0.
            List<PieceVec> c = new List<PieceVec>();
            foreach (BpHouse51R h in VillageRealise51R.Houses(l, null))
            {
                float w2 = h.W / 2f, d2 = h.D / 2f;
                foreach (PieceVec corner in new[]
                {
                    new PieceVec(-w2, 0f, -d2), new PieceVec( w2, 0f, -d2),
                    new PieceVec( w2, 0f,  d2), new PieceVec(-w2, 0f,  d2)
                })
                {
                    PieceVec r = KitMath.Rot(corner, h.Yaw);
                    c.Add(new PieceVec(h.X + r.X, 0f, h.Z + r.Z));
                }
            }
            return c;
        }

        public static float AcrossOf(LayoutFile47 l)
        {
            if (l == null) return 0f;
            float lox = float.MaxValue, hix = float.MinValue, loz = float.MaxValue, hiz = float.MinValue;
            foreach (LayoutPiece47 p in l.Pieces) { lox = Math.Min(lox, p.Pos[0]); hix = Math.Max(hix, p.Pos[0]); loz = Math.Min(loz, p.Pos[2]); hiz = Math.Max(hiz, p.Pos[2]); }
            foreach (PieceVec c in PlotCorners(l)) { lox = Math.Min(lox, c.X); hix = Math.Max(hix, c.X); loz = Math.Min(loz, c.Z); hiz = Math.Max(hiz, c.Z); }
            // Larger of the X and Z spans, rounded to 0.1; 0 when there are neither pieces nor
            // corners.
            return lox == float.MaxValue ? 0f : (float)Math.Round(Math.Max(hix - lox, hiz - loz), 1);
        }

        /// <summary>
        /// Rounds to two decimals in invariant culture and drops trailing zeros: 3.456 gives "3.46"
        /// and 2 gives "2".
        /// </summary>
        private static string F(float v) { return ((float)Math.Round(v, 2)).ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
