using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    // Annexes on houses: a second build placed off one of the
    // house's three yard edges — back, the left side, or the
    // right side — clear of the house and of the village.
    public static class Annexes55_2
    {
        /// <summary>
        /// The role string every annex candidate is drawn under.
        /// </summary>
        public const string AnnexRole = "annex";

        // The yard edges an annex may take, in preference
        // order: back, then the sides.
        public enum SideOf
        {
            Back,
            Left,
            Right
        }

        /// <summary>
        /// Back is tried first. SiteFor returns the first side in this order that fits, so
        /// reordering changes which side wins.
        /// </summary>
        public static readonly SideOf[] Order =
            new[] { SideOf.Back, SideOf.Left, SideOf.Right };

        static void InPlot(
            Obb2 fp,
            float plotYaw,
            out PieceVec mid,
            out float ex,
            out float ez,
            out PieceVec u,
            out PieceVec v)
        {
            // The plot frame: u runs across the plot
            // (so the X extent counts across it), v runs
            // through the plot and out the back (so the
            // Z extent counts through it).
            u = KitMath.Rot(new PieceVec(1f, 0f, 0f), plotYaw);
            v = KitMath.Rot(new PieceVec(0f, 0f, 1f), plotYaw);
            mid = new PieceVec(fp.Cx, 0f, fp.Cz);
            // These are the house box's half-extents projected onto the plot axes. A box with Hw=3
            // and Hd=5 lying square with the plot gives ex=3 and ez=5. Turned 90° it gives ex=5
            // and ez=3.
            ex = fp.Hw * Math.Abs(fp.Ux * u.X + fp.Uz * u.Z)
                + fp.Hd * Math.Abs(fp.Vx * u.X + fp.Vz * u.Z);
            ez = fp.Hw * Math.Abs(fp.Ux * v.X + fp.Uz * v.Z)
                + fp.Hd * Math.Abs(fp.Vx * v.X + fp.Vz * v.Z);
        }

        // An annex parked on `fp`'s edge `side`, yawed as
        // the plot.
        public static AnnexSite53_3 SiteAt(
            BpHouse51R m,
            Obb2 fp,
            SideOf side,
            BuildingInfo81 annex)
        {
            InPlot(fp, m.Yaw, out var mid, out var ex, out var ez, out var u, out var v);
            float aw;
            float ad;
            Placement81.Turned(annex.Design, out aw, out ad);
            PieceVec o;
            switch (side)
            {
                case SideOf.Left:
                    // The side annex centre is the house half-extent, plus a 1-unit gap, plus half
                    // the annex's turned width. With ex=4 and aw=6 the centre sits 8 from mid,
                    // leaving exactly 1 between the two boxes.
                    o = mid - (u) * (ex + 1f + aw / 2f);
                    break;
                case SideOf.Right:
                    o = mid + (u) * (ex + 1f + aw / 2f);
                    break;
                // Back, and any value not listed, goes out through the plot along v, using the
                // annex's turned depth.
                default:
                    o = mid + (v) * (ez + 1f + ad / 2f);
                    break;
            }
            // The site copies the house's plot, role and level. Its position is rounded to two
            // decimals, and its yaw is the plot's yaw, normalised.
            return new AnnexSite53_3
            {
                Plot = m.Plot,
                Role = m.Role,
                Key = annex.Key,
                X = R2(o.X),
                Z = R2(o.Z),
                Yaw = KitMath.NormYaw(m.Yaw),
                Level = m.Level,
                W = aw,
                D = ad
            };
        }

        // The annex for plot m (its biome-blended pick,
        // deterministic).
        public static BuildingInfo81 AnnexFor(
            BpHouse51R m,
            VillageBiome51 biome,
            IWholeBuildings81 library,
            int seed)
        {
            var cand = VillageBuildings81.Candidates(
                VillageBuildings81.Keys(VillageBuildings81.Annexes, null),
                AnnexRole,
                biome,
                library,
                null);
            // There is no size limit on the pick. The salt is the plot name plus "#annex", so each
            // plot's pick is repeatable and independent of the others. A null marker salts with
            // "#annex" alone.
            return Placement81.Pick(cand, float.MaxValue, float.MaxValue, seed, (m != null ? m.Plot : null) + "#annex");
        }

        // The footprint actually standing: the placed design's
        // box. Null while there is nothing to sit on.
        public static Obb2? HouseFootprint(
            BpHouse51R m,
            HouseBuild51R b,
            IWholeBuildings81 library)
        {
            // Only a build that realised as a design has a footprint. A missing marker, a missing
            // build, or a non-design build stands for nothing.
            if (m == null || b == null || !b.IsDesign)
            {
                return null;
            }

            var info = library != null ? library.Get(b.DesignName) : null;
            if (info == null)
            {
                return null;
            }

            var fp = Placement81.Footprint(info.Design, m.X, m.Z, m.Yaw, m.D);

            return fp;
        }

        // Every legal annex site over the village's own
        // plots; why collects the skipped plots with their
        // reasons.
        public static List<AnnexSite53_3> Sites(
            ZaltaVel.Logic.Layouts47.LayoutFile47 village,
            IDictionary<string, HouseBuild51R> builds,
            VillageBiome51 biome,
            IBlueprintSource51R designs,
            int seed,
            List<string> why = null)
        {
            var sites = new List<AnnexSite53_3>();
            if (village == null)
            {
                return sites;
            }

            // The library is null unless the source is a WholeBuildingSource81. Then every plot
            // reports "nothing stands there".
            var library = (designs as WholeBuildingSource81) ?.Library;
            foreach (var marker in village.Markers)
            {
                var m = BpHouse51R.Read(marker, null);
                if (m == null)
                {
                    continue;
                }

                HouseBuild51R b = null;
                // A null map, or a plot with no build, leaves b null.
                builds?.TryGetValue(m.Plot, out b);
                var fp = HouseFootprint(m, b, library);
                AnnexSite53_3 site = null;
                string reason;
                if (fp == null)
                {
                    reason = "nothing stands there";
                }
                else
                {
                    var annex = AnnexFor(m, biome, library, seed);
                    site = SiteFor(m, fp.Value, annex, village, out reason);
                }

                if (site != null)
                {
                    sites.Add(site);
                }
                else
                {
                    // The reason is always set here, because SiteFor fills why on every null
                    // return.
                    why?.Add(m.Plot + ": " + reason);
                }
            }

            return sites;
        }

        // Where the annex should go on `fp` — the first
        // legal yard edge for `annex`, back then the sides.
        // Null (with the first side's reason) when none
        // fits.
        public static AnnexSite53_3 SiteFor(
            BpHouse51R m,
            Obb2 fp,
            BuildingInfo81 annex,
            ZaltaVel.Logic.Layouts47.LayoutFile47 village,
            out string why)
        {
            why = null;
            if (m == null)
            {
                why = "no plot";
                return null;
            }

            if (annex == null)
            {
                why = "no annex building is installed and allowed";
                return null;
            }

            // Production-chain plots never get an annex.
            if (Workshops54_5.IsChainPlot(m))
            {
                why = "a production-chain workshop (P-VAMP-54 5): its yard holds the workshop";
                return null;
            }

            string first = null;
            foreach (var side in Order)
            {
                var site = SiteAt(m, fp, side, annex);
                // A site within the 0.99 test of the house box fails before the village is
                // checked. Otherwise Blocked's reason decides, and null means clear.
                var reason = Placement81.TooClose(site.Box(), fp, 0.99f)
                    ? "reaches the house"
                    : Annexes53_3.Blocked(site, village);
                if (reason == null)
                {
                    return site;
                }

                // Only the first failing side's reason is kept, which is the back's when Order is
                // unchanged.
                if (first == null)
                {
                    first = side.ToString().ToLowerInvariant() + ": " + reason;
                }
            }

            // first is set here, because every side failed and each failure records it when first
            // is still empty.
            why = "no side has room (" + first + ")";
            return null;
        }

        // True when nothing stands where the edit's new
        // design would go.
        public static bool DesignClear(
            BpHouse51R m,
            HouseDesign51 d,
            IList<Obb2> annexes)
        {
            // Missing inputs, or no annexes, count as clear.
            if (m == null || d == null || annexes == null || annexes.Count == 0)
            {
                return true;
            }

            var box = Placement81.Footprint(d, m.X, m.Z, m.Yaw, m.D);
            // This uses the same 0.99 test SiteFor applies, so both checks agree on what touches.
            return annexes.All(a => !Placement81.TooClose(a, box, 0.99f));
        }

        // The site boxes of a plot whose annex the saved
        // state holds.
        public static List<Obb2> BoxesOn(
            string plot,
            AnnexState53_3 state,
            IList<AnnexSite53_3> sites)
        {
            var keep = new List<Obb2>();
            if (state == null || sites == null || string.IsNullOrEmpty(plot))
            {
                return keep;
            }

            // Only plots the saved state holds contribute. Every site listed for that plot is
            // included, not just the first.
            if (state.Has(plot))
            {
                foreach (var s in sites)
                {
                    if (s.Plot == plot)
                    {
                        keep.Add(s.Box());
                    }
                }
            }

            return keep;
        }

        /// <summary>
        /// Two-decimal rounding keeps stored site coordinates short.
        /// </summary>
        static float R2(float v) => (float)Math.Round(v, 2);
    }
}
