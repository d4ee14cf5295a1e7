/*
 * Lays out a village in the ground plane around the origin from a VillageRequest51. Plan draws a
 * building count, a starting diameter and a street style from a seeded generator, then runs up to
 * eight TryPlan attempts at growing diameters and keeps the best-scoring one. Each attempt fills
 * one VillagePlan51 in a fixed order: the centre square or a ring round a mound, main streets
 * grown outward by Grow, side lanes, then plots placed role by role and accepted by Fits, then the
 * wall with gates and towers, the street links and the yards outside. Later steps read the streets
 * and plots that earlier steps added, so that order cannot be shuffled. The height function h is
 * only sampled, for levels and slope limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// Planned villages 5.1 (paradise.md §5): a set of buildings drawn from the design pool and
    /// placed along the streets round the village's centre, a wall with gates and towers for the
    /// larger sizes, and fields and pens outside. Everything is planned from the request's seed
    /// and functions of position only, so the same request on the same ground gives the same
    /// village.
    /// </summary>
    public static class VillagePlanner
    {
        /// <summary>Streets grow in steps of this many metres.</summary>
        public const float StreetStep = 8f;

        /// <summary>Lanes branch off the main streets this many metres apart.</summary>
        public const float LaneSpacing = 26f;

        /// <summary>Walled villages keep this zone at each corner for a tower (paradise.md §5.3).</summary>
        public const float TowerZone = 8f;

        /// <summary>Free space kept between a tower and the wall's corner.</summary>
        public const float TowerGap = 1.5f;

        /// <summary>Side, in metres, of a tower's footprint.</summary>
        public const float TowerSize = 4f;

        /// <summary>Extra bed spaces a mountain house gets (paradise.md §4.2).</summary>
        public const int MountainHouseExtra = 2;

        /// <summary>Bed spaces a mountain house is granted.</summary>
        public const int MountainHouseBeds = 2;

        /// <summary>Plans a village (paradise.md §5.1).</summary>
        /// <param name="req">What to plan and with which ground.</param>
        /// <returns>The village's data, with <c>Planned</c> clear.</returns>
        public static VillagePlan51 Plan(VillageRequest51 req)
        {
            if (req == null)
            {
                throw new ArgumentNullException(nameof(req));
            }

            ZaltaVel.Logic.Village56.NoAshlands56_1.Refuse(req);
            // A null from SizesFor falls back to a default VillageSizes51; Clamped is applied
            // either way before any limit below is read.
            var sizes = (VillagePlots53_1.SizesFor(req.Kind, req.Sizes) ?? new VillageSizes51()).Clamped();
            var size = VillageSizes51.SizeOf(req.Kind);
            // The generator is seeded from the request's seed, kind and biome, and the draws that
            // follow come in a fixed order (building count, diameter, then the style picks), so
            // inserting or reordering a draw changes every village planned from the same request.
            var rng = new Rng51(Mix(req.Seed, (int)req.Kind, (int)req.Biome));
            // Without a height function the ground counts as flat at height zero, so every slope
            // test below passes and street growth stops only at its length limits.
            Func<float, float, float> h = req.Height ?? ((x, z) => 0f);
            var minBuildings = sizes.MinBuildings(size);
            var maxBuildings = sizes.MaxBuildings(size);
            // The +1 lets the draw reach maxBuildings when Next(k) returns values below k: with 6
            // and 10, Next(5) gives 0 to 4 and the target is 6 to 10.
            var target = minBuildings + rng.Next(maxBuildings - minBuildings + 1);
            var minDiameter = sizes.MinDiameter(size);
            var maxDiameter = sizes.MaxDiameter(size);
            // A uniform value between the two diameters; it survives only when no design matches,
            // because a non-empty design list resets the starting diameter further down.
            var diameter = minDiameter + (float)(rng.NextDouble() * (maxDiameter - minDiameter));

            // a Large village loops its streets round its single mound; the drawn-out diameter
            // is raised to leave room round it, up to Large's largest (paradise.md §5.2)
            var core = size == VillageSize51.Large
                ? (float.IsNaN(req.CoreRadius) ? sizes.CoreRadius : Math.Max(0f, req.CoreRadius))
                : 0f;
            // core is zero for every size but Large; for Large a NaN CoreRadius takes the sizes'
            // default and a negative one becomes zero, which turns the mound off. Example: core 12
            // asks for 2 × (12 + 30) = 84 m, and with a largest diameter of 80 the diameter
            // becomes at least 80.
            if (core > 0f)
            {
                diameter = Math.Max(diameter, Math.Min(maxDiameter, 2f * (core + 30f)));
            }

            var style = req.Style;
            // Auto picks by size: Small swamps take Zigzag or Spiral, other Small villages Star,
            // Street or Cross; Medium takes Street, Cross or Grid; Large takes Ring round a mound
            // and Grid without one. Small and Medium picks consume one draw from rng, Large picks
            // none.
            if (style == StreetStyle51.Auto)
            {
                var swampy = req.Biome == VillageBiome51.Swamp;
                style = size == VillageSize51.Small
                    ? (swampy ? (rng.Next(2) == 0 ? StreetStyle51.Zigzag : StreetStyle51.Spiral)
                        : new[] { StreetStyle51.Star, StreetStyle51.Street, StreetStyle51.Cross }[rng.Next(3)])
                    : size == VillageSize51.Medium
                        ? new[] { StreetStyle51.Street, StreetStyle51.Cross, StreetStyle51.Grid }[rng.Next(3)]
                        : (core > 0f ? StreetStyle51.Ring : StreetStyle51.Grid);
            }
            // Ring is only built round a mound, so a Ring with core zero (a smaller size, or a
            // Large request with no mound) becomes Grid.
            if (style == StreetStyle51.Ring && core <= 0f) // the requested mound never showed
            {
                style = StreetStyle51.Grid;
            }

            if (style == StreetStyle51.Star && VillageSizes51.Walled(size)) // too many forced openings
            {
                style = StreetStyle51.Cross;
            }

            // the usable designs made for this biome, in a fixed order
            var all = (req.Designs ?? DesignList51.Empty).Designs().Where(x =>
            {
                // A design counts only if it is non-null, passes NameUsable and Usable, is at
                // least 2 m each way and names the request's biome, compared case-insensitively
                // with the enum's name. Sorting by name with ordinal comparison makes the list,
                // and so every rng pick from it, independent of the order the design source
                // returns.
                return x != null && x.NameUsable && x.Width >= 2f && x.Depth >= 2f
                    && string.Equals(x.Biome, req.Biome.ToString(), StringComparison.OrdinalIgnoreCase)
                        && VillagePlots53_1.Usable(x, null);
            }).OrderBy(x => x.Name, StringComparer.Ordinal).ToList();

            // with designs to build from, the attempts start from the smallest size
            // (paradise.md §5.2)
            if (all.Count > 0)
            {
                // Matching designs restart the attempts at the smallest diameter, or at the
                // mound's minimum of core plus 30 m each side kept within the size range; the
                // diameter drawn above has still consumed its random value, so later draws are
                // unchanged.
                diameter = core > 0f
                    ? Math.Max(minDiameter, Math.Min(maxDiameter, 2f * (core + 30f)))
                    : minDiameter;
            }

            // best holds the highest-scoring attempt; TryPlan always returns a plan and the first
            // pass finds best null, so best is set after the first attempt.
            VillagePlan51 best = null;
            var bestScore = float.MinValue;
            for (var attempt = 0; attempt < 8; attempt++)
            {
                // Each attempt widens by a quarter of the gap left to the largest diameter: from
                // 40 with a largest of 80 the attempts use 40, 50, 60, 70, then 80 for attempts
                // four to seven.
                var d = Math.Min(maxDiameter, diameter + (attempt * (maxDiameter - diameter) / 4f));
                // Each attempt gets its own generator seeded from the attempt number, so its draws
                // do not depend on how many values earlier attempts consumed. Attempts six and
                // seven pass smaller = true, letting a plot that does not fit retry with up to
                // three smaller designs.
                var plan = TryPlan(req, sizes, size, style, core, target, d, all, h,
                    new Rng51(Mix(req.Seed, 7919 + attempt, (int)req.Kind)), attempt >= 6);
                var min = plan.Diameter;
                // The plan's reported diameter counts as inside from 0.01 m below the smallest to
                // 2.01 m above the largest.
                var inside = min >= minDiameter - 0.01f && min <= maxDiameter + 2.01f;
                // Ten points per placed plot, less the distance to the nearer size bound when
                // outside: 12 plots at diameter 85 with bounds 40 and 80 score 120 − 5 = 115.
                var score = plan.Plots.Count * 10f - (inside ? 0f :
                    Math.Min(Math.Abs(min - minDiameter), Math.Abs(min - maxDiameter)));

                // a village that had to drop designs is worse than one that kept them
                // (paradise.md §5.2)
                var dropped = VillagePlots53_1.DroppedDesigns(plan, all);
                // Three points per dropped design: one more plot (+10) still outweighs three
                // dropped designs (−9) but not four (−12).
                score -= 3f * dropped;
                // The strict comparison keeps the earlier, smaller attempt on a tie.
                if (best == null || score > bestScore)
                {
                    best = plan;
                    bestScore = score;
                }

                // the attempt already built at least the minimum count inside the needed size, so the larger versions only add cost
                if (plan.Plots.Count >= minBuildings && inside && dropped == 0)
                {
                    best = plan;
                    break;
                }
            }

            // target is the count drawn before the attempts, recorded on the plan whichever
            // attempt won.
            best.TargetBuildings = target;

            // the workshops, before the notes below
            ZaltaVel.Logic.Village54.Workshops54_5.Assign(best, null);
            // The shortfall is checked after Assign, against the chosen plan's plots; the note
            // quotes the street slope limit formatted by F.
            if (best.Plots.Count < minBuildings)
            {
                best.Notes.Add("only " + best.Plots.Count + " of at least " + minBuildings
                    + " buildings fit the ground (streets end at slopes over " + F(sizes.StreetMaxSlope) + ")");
            }

            return best;
        }

        /// <summary>
        /// One planning attempt at diameter d for n buildings. The street list starts with the
        /// square at index 0, and every later street's Index is its position in that list, which
        /// lanes, roads, plots and the hall lookup rely on.
        /// </summary>
        private static VillagePlan51 TryPlan(VillageRequest51 req, VillageSizes51 sizes, VillageSize51 size,
            StreetStyle51 style, float core, int n, float d, List<HouseDesign51> designs,
            Func<float, float, float> h, Rng51 rng, bool smaller = false)
        {
            var plan = new VillagePlan51
            {
                Request = req,
                Sizes = sizes,
                Size = size,
                Style = style,
                CoreRadius = core,
                TargetDiameter = d,
            };
            // A request without a name gets one built from kind, biome and seed, the seed written
            // in invariant culture so the name does not change with the machine's locale.
            plan.Name = string.IsNullOrEmpty(req.Name)
                ? "village-" + req.Kind.ToString().ToLowerInvariant() + "-"
                    + req.Biome.ToString().ToLowerInvariant() + "-" + req.Seed.ToString(CultureInfo.InvariantCulture)
                : req.Name;
            var walled = VillageSizes51.Walled(size);
            var hasTowers = VillageSizes51.Towers(size);
            // half is the square bound around the origin that every plot corner and lane must stay
            // within: for diameter 60 and a wall margin of 3, a walled village gets 30 − 5 = 25,
            // an unwalled one 30.
            var half = d / 2f - (walled ? sizes.WallMargin + 2f : 0f);

            var centreSize = sizes.CentreSize(size);
            var mainW = sizes.MainStreetWidth;
            var laneW = sizes.LaneWidth;
            var gap = sizes.PlotGap;

            // the central feature and the grid it draws
            var mid = new List<PieceVec>();
            var meshOff = 0f;
            PieceVec hallDir;
            if (core > 0f)
            {
                // Mound centre: meshOff is the distance from the origin to the middle of the ring
                // street, leaving 2 m plus half a lane outside the mound. The three spokes run
                // back and to both sides, and the hall faces +Z, the one side without a spoke.
                plan.CentreKind = CentreKind51.Core;
                meshOff = core + 2f + laneW / 2f;
                var back = new PieceVec(0f, 0f, -1f);
                hallDir = new PieceVec(0f, 0f, 1f);
                mid.Add(back);
                mid.Add(new PieceVec(1f, 0f, 0f));
                mid.Add(new PieceVec(-1f, 0f, 0f));
                // The square's near edge lies half a lane plus one plot gap beyond the ring on the
                // −Z side: core 10, lane 4 and gap 2 give meshOff 14 and backC −18, so the square
                // spans from −18 − centreSize to −18 in z.
                var backC = -(meshOff + laneW / 2f + gap);

                // the square sits behind the mound
                plan.Centre = new KitRect(-centreSize / 2f, backC - centreSize, centreSize / 2f, backC);
            }
            else
            {
                // Without a mound, Large villages get a market; Medium villages in Plains,
                // Mountain or Mistlands get a hall, and the rest an empty square.
                plan.CentreKind = size == VillageSize51.Large
                    ? CentreKind51.Market
                    : (size == VillageSize51.Medium
                        && (req.Biome == VillageBiome51.Plains || req.Biome == VillageBiome51.Mountain || req.Biome == VillageBiome51.Mistlands)
                        ? CentreKind51.Hall : CentreKind51.Empty);
                plan.Centre = KitRect.Centred(0f, 0f, centreSize, centreSize);

                // the hall side: always the hill-most of the four faces (paradise.md §5.1)
                var card = new[] { new PieceVec(0f, 0f, 1f), new PieceVec(1f, 0f, 0f),
                    new PieceVec(0f, 0f, -1f), new PieceVec(-1f, 0f, 0f) };
                // The faces are compared by the ground height 10 m beyond the square's edge along
                // each axis.
                var probe = centreSize / 2f + 10f;
                // The highest probe wins; ties keep the earlier entry of card, so flat ground puts
                // the hall side at +Z.
                hallDir = card.OrderByDescending(v => h(v.X * probe, v.Z * probe))
                    .ThenBy(v => Array.IndexOf(card, v)).First();
                if (style == StreetStyle51.Star)
                {
                    // Star: of the eight directions at 45° steps, four or five are kept, those
                    // whose probe height differs least from the centre's; the tiny random term
                    // only breaks near ties. A Star village has no hall.
                    var all8 = Enumerable.Range(0, 8).Select(k => KitMath.Rot(new PieceVec(0f, 0f, 1f), k * 45f)).ToList();
                    var count = 4 + rng.Next(2);
                    mid.AddRange(all8.OrderBy(v => Math.Abs(h(v.X * probe, v.Z * probe) - h(0f, 0f))
                        + 0.01f * (float)rng.NextDouble()).Take(count));
                    hallDir = PieceVec.Zero;
                }
                else if (style == StreetStyle51.Street)
                {
                    // the flatter axis carries the street, the hall looks down on it from the higher side (paradise.md §5.2)
                    var xSlope = Math.Abs(h(probe, 0f) - h(-probe, 0f));
                    var zSlope = Math.Abs(h(0f, probe) - h(0f, -probe));
                    // The street runs along the axis whose two probes differ less; equal
                    // differences are settled by a coin, and the short-circuit means that draw is
                    // only consumed on a tie.
                    var useX = xSlope < zSlope || (xSlope == zSlope && rng.Next(2) == 0);
                    mid.Add(useX ? card[1] : card[0]);
                    mid.Add(useX ? card[3] : card[2]);
                    var hi = useX ? card[0] : card[1];
                    var lo = useX ? card[2] : card[3];
                    // The hall takes the higher end of the crossing axis, +Z or +X winning a tie.
                    hallDir = h(hi.X * probe, hi.Z * probe) >= h(lo.X * probe, lo.Z * probe) ? hi : lo;
                }
                else
                {
                    // Every other style (Cross, Grid and any remaining one) sends spokes out on
                    // the three faces other than the hall side.
                    mid.AddRange(card.Where(v => !Same(v, hallDir)));
                }

                // Small villages keep their spokes but lose the hall: a zero hallDir later means
                // no hall role.
                if (size == VillageSize51.Small)
                {
                    hallDir = PieceVec.Zero;
                }
            }

            // The square's level is the mean of its four corners and centre, rounded to
            // centimetres.
            plan.CentreLevel = Mean(h, plan.Centre);
            // The square is stored as a street across its full X span at its centre line, as wide
            // as the square is deep, so the street's box covers the square; Fits and YardFits skip
            // it by kind, and PlaceHall without a mound attaches the hall to it.
            var squareSt = new Street51
            {
                Index = 0,
                Kind = "square",
                From = new PieceVec(plan.Centre.X0, plan.CentreLevel, plan.Centre.CentreZ),
                To = new PieceVec(plan.Centre.X1, plan.CentreLevel, plan.Centre.CentreZ),
                Width = plan.Centre.Depth,
            };
            plan.Streets.Add(squareSt);

            // Mains may run to half the diameter, walled ones 10 m further so they can cross the
            // wall line; PlanWall later cuts them back or turns their ends into gates.
            var endCap = d / 2f + (walled ? 10f : 0f);
            // mainIdx collects the street indices of the mains, which the lane pass walks.
            var mainIdx = new List<int>();
            if (core > 0f)
            {
                // the central ring: eight corners at 45 degrees round the mound (paradise.md §5.2); too steep a side is left out
                var circ = meshOff / (float)Math.Cos(22.5 * Math.PI / 180);
                // circ is the corner radius of a regular octagon whose edges lie meshOff from the
                // origin (meshOff / cos 22.5°, so 14 gives about 15.15). Corners at 22.5° + 45°·k
                // put the middle of each edge on an axis or diagonal, with angle 0 at +Z, and each
                // corner takes the ground height there.
                var ringPt = Enumerable.Range(0, 8).Select(k =>
                {
                    var a = (22.5 + (45.0 * k)) * Math.PI / 180;
                    var x = (float)(circ * Math.Sin(a));
                    var z = (float)(circ * Math.Cos(a));
                    return new PieceVec(x, h(x, z), z);
                }).ToList();
                for (var k = 0; k < 8; k++)
                {
                    // Edge k joins corner k to the next, the last wrapping back to the first.
                    var ring = new Street51 { Index = plan.Streets.Count, Kind = "ring", From = ringPt[k], To = ringPt[(k + 1) % 8], Width = laneW };
                    // An edge steeper than the street limit is left out, leaving a gap in the
                    // ring.
                    if (MaxStepSlope(h, ring.From, ring.To) <= sizes.StreetMaxSlope)
                    {
                        plan.Streets.Add(ring);
                    }
                }

                foreach (var step in mid)
                {
                    var start = step * meshOff;
                    start.Y = h(start.X, start.Z);
                    // A spoke starts on the ring edge crossing its axis; if that edge was dropped
                    // for slope, no kept ring street lies within 0.5 m and the spoke is skipped.
                    if (!plan.Streets.Any(s => s.Kind == "ring" && DistToSegment(start, s.From, s.To) < 0.5f))
                    {
                        continue; // a step blocked by the slope: no spoke there
                    }

                    // The spoke's length budget is what endCap leaves after the ring radius; Grow
                    // returns null when not even one 8 m step fits, and the spoke is then dropped.
                    var g = Grow(h, start, step, endCap - meshOff, sizes.StreetMaxSlope);
                    if (g == null)
                    {
                        continue;
                    }

                    g.Index = plan.Streets.Count;
                    g.Kind = "main";
                    g.Width = mainW;
                    g.Parent = -1;
                    plan.Streets.Add(g);
                    mainIdx.Add(g.Index);
                }
            }
            else
            {
                foreach (var step in mid)
                {
                    // Spokes start on the square's edge: with centreSize 20 the +Z spoke starts at
                    // (0, 10). A diagonal Star direction starts at the square's corner, (10, 10)
                    // for a 45° spoke, since its scaled position (7.07, 7.07) would fall inside
                    // the square.
                    var start = new PieceVec(step.X * (centreSize / 2f), 0f, step.Z * (centreSize / 2f));
                    if (Math.Abs(step.X) > 0.1f && Math.Abs(step.Z) > 0.1f)
                    {
                        start = new PieceVec(Math.Sign(step.X) * (centreSize / 2f), 0f, Math.Sign(step.Z) * (centreSize / 2f));
                    }

                    start.Y = h(start.X, start.Z);
                    // The budget subtracts the start's flat distance from the origin, about 14.1 m
                    // for that corner start.
                    var g = Grow(h, start, step, endCap - KitMath.Flat(start).Length, sizes.StreetMaxSlope);
                    if (g == null)
                    {
                        continue;
                    }

                    g.Index = plan.Streets.Count;
                    g.Kind = "main";
                    g.Width = mainW;
                    g.Parent = -1;
                    plan.Streets.Add(g);
                    mainIdx.Add(g.Index);
                }
            }

            // the lanes, every 'lane spacing' off the mains
            if (style == StreetStyle51.Grid || style == StreetStyle51.Ring || (style == StreetStyle51.Cross && walled))
            {
                // Lanes come off the mains only for Grid, Ring and walled Cross villages.
                foreach (var mi in mainIdx.ToList())
                {
                    var m = plan.Streets[mi];
                    // sideways is the main's direction turned a quarter turn in the ground plane;
                    // lanes go out on both sides.
                    var sideways = new PieceVec(m.Dir.Z, 0f, -m.Dir.X);
                    // The first lane pair sits 19.5 m along the main, then one every 26 m while
                    // more than 6 m of main remains: a 48 m main gets one pair at 19.5 m, since
                    // 45.5 is past 42.
                    for (var dFt = LaneSpacing - 6.5f; dFt < m.Length - 6f; dFt += LaneSpacing)
                    {
                        foreach (var sd in new[] { sideways, -sideways })
                        {
                            // A lane starts at the main's edge, half the main's width out from its
                            // centre line.
                            var start = m.From + (m.Dir * dFt) + (sd * (mainW / 2f));
                            start.Y = h(start.X, start.Z);
                            // A lane may reach at most 92% of the smaller of half and endCap from
                            // its start.
                            var max = Math.Min(half, endCap) * 0.92f;
                            var lane = Grow(h, start, sd, max, sizes.StreetMaxSlope);
                            // Grow yields whole 8 m steps, so the 12 m test needs at least two
                            // steps; the same test after clipping removes lanes that the bound cut
                            // short.
                            if (lane == null || lane.Length < 12f)
                            {
                                continue;
                            }

                            // ClipToBound cuts the lane at the square bound half and returns null
                            // below 1 m.
                            lane = ClipToBound(h, lane, half);
                            if (lane == null || lane.Length < 12f)
                            {
                                continue;
                            }

                            // Round a mound, a lane passing within one lane width of the mound's
                            // edge is left out.
                            if (core > 0f && SegmentCircleHit(lane.From, lane.To, core + laneW))
                            {
                                continue;
                            }

                            lane.Index = plan.Streets.Count;
                            lane.Kind = "lane";
                            lane.Width = laneW;
                            // Parent holds the index of the main the lane branches from.
                            lane.Parent = mi;
                            plan.Streets.Add(lane);
                        }
                    }
                }
            }

            // the plots: a hall where there is a hall side, then houses, roughly one workshop in
            // five and one farm in ten (paradise.md section 5.1)
            var roles = new List<string>();
            // A hall is planned only where hallDir survived; Star and Small villages zeroed it.
            var halls = hallDir.Length > 0.5f ? 1 : 0;
            var rest = n - halls;
            // Shares of the rest: n 20 with a hall leaves 19, giving 4 workshops (3.8 rounded), 2
            // farms (1.9) and 13 houses. Small villages get one workshop from four buildings up
            // and no farms. Because houses, and outside Small villages workshops and farms, each
            // have a floor of one, very small targets can yield more roles than n.
            var workshops = size == VillageSize51.Small
                ? (rest >= 4 ? 1 : 0) : Math.Max(1, (int)Math.Round(rest * 0.2));
            var farms = size == VillageSize51.Small ? 0
                : Math.Max(1, (int)Math.Round(rest * 0.1));
            var houses = Math.Max(1, rest - workshops - farms);
            // Roles are placed in list order, hall first and farms last, so earlier roles get the
            // first choice of space.
            if (halls == 1)
            {
                roles.Add("hall");
            }

            for (var i = 0; i < houses; i++)
            {
                roles.Add("house");
            }

            for (var i = 0; i < workshops; i++)
            {
                roles.Add("workshop");
            }

            for (var i = 0; i < farms; i++)
            {
                roles.Add("farm");
            }

            // edge is the inner radius house targets start from: 6 m past the ring's middle plus
            // half a lane round a mound, else 6 m past the square's edge.
            var edge = core > 0f ? meshOff + (laneW / 2f) + 6f : centreSize / 2f + 6f;
            var houseSeq = 0; // which house in a row band comes next (paradise.md section 5.2)
            foreach (var role in roles)
            {
                // The design is drawn per role before placement; it is null when no design has
                // this role, and the plot is then laid out at its fall-back size.
                var design = PickDesign(designs, role, rng);
                var original = design;
                Plot51 plot = null;
                if (role == "hall")
                {
                    // The hall sits against the ring's outer edge round a mound, else against the
                    // square's edge.
                    plot = PlaceHall(plan, design, hallDir, core > 0f ? meshOff + (laneW / 2f) : centreSize / 2f,
                        h, sizes, req.Biome, half, hasTowers);
                    var g = 0;
                    // Only attempts six and seven, where smaller is set, try up to three smaller
                    // designs; a null from Smaller ends the loop.
                    while (plot == null && design != null && g < (smaller ? 3 : 0))
                    {
                        if ((design = ZaltaVel.Logic.Village55.PlotPicks55_1.Smaller(designs, role, design, rng)) != null)
                        {
                            plot = PlaceHall(plan, design, hallDir, core > 0f ? meshOff + (laneW / 2f) : centreSize / 2f,
                                h, sizes, req.Biome, half, hasTowers);
                        }

                        g++;
                    }

                    // A last try at the bare fall-back size, only when a design was drawn; with
                    // none drawn, the first try already used the fall-back.
                    if (plot == null && original != null)
                    {
                        plot = PlaceHall(plan, null, hallDir, core > 0f ? meshOff + (laneW / 2f) : centreSize / 2f,
                            h, sizes, req.Biome, half, hasTowers);
                    }
                }
                else
                {
                    // a house's target distance steps out from the centre towards the edge with
                    // each house; the other roles aim for the edge (paradise.md section 5.2)
                    var first = size == VillageSize51.Small ? half - 5f : half - 10f;
                    // Small villages aim every house at first, 5 m inside the bound; larger ones
                    // spread house targets evenly from edge to first, 10 m inside: edge 16 and
                    // first 30 with 8 houses give 16, 18, … 30, and a single house aims at 23.
                    // Workshops and farms aim at half, the bound itself.
                    var target = role == "house"
                        ? (size == VillageSize51.Small ? first
                            : edge + Math.Max(0f, first - edge) * (houses <= 1 ? 0.5f : (float)houseSeq / (houses - 1)))
                        : half;
                    plot = PlaceOnStreets(plan, role, design, target, h, sizes, req.Biome, half, hasTowers, rng);
                    var g = 0;
                    while (plot == null && design != null && g < (smaller ? 3 : 0))
                    {
                        if ((design = ZaltaVel.Logic.Village55.PlotPicks55_1.Smaller(designs, role, design, rng)) != null)
                        {
                            plot = PlaceOnStreets(plan, role, design, target, h, sizes, req.Biome, half, hasTowers, rng);
                        }

                        g++;
                    }

                    if (plot == null && original != null)
                    {
                        plot = PlaceOnStreets(plan, role, null, target, h, sizes, req.Biome, half, hasTowers, rng);
                    }

                    if (role == "house")
                    {
                        // houseSeq advances even when a house found no room, so later houses keep
                        // their planned radii.
                        houseSeq++;
                    }
                }

                // A role that found no room is skipped here; Plan notes the overall shortfall.
                if (plot != null)
                {
                    plan.Plots.Add(plot);
                }
            }

            // After the plots, in this order: DropEmptyLanes, the wall for walled sizes (it sizes
            // itself round the plots' corners and gives mains their gates and roads), Link, then
            // the yards, which read the wall rectangle, the roads and the plots built before them.
            VillagePlots53_1.DropEmptyLanes(plan);
            if (walled)
            {
                PlanWall(plan, h, sizes, hasTowers);
            }

            VillageStreets53_3.Link(plan, h, sizes, half, hasTowers);
            PlanYards(plan, h, sizes, rng);
            return plan;
        }

        private static HouseDesign51 PickDesign(List<HouseDesign51> designs, string role, Rng51 rng)
        {
            // A uniform pick among the designs of this role; the generator is drawn only when that
            // pool is not empty.
            var pool = designs.Where(x => x.Role == role).ToList();
            return pool.Count == 0 ? null : pool[rng.Next(pool.Count)];
        }

        /// <summary>
        /// The placeholder box a plot is built as until its design reports back (paradise.md §5.3):
        /// a role's intended size and a biome's material.
        /// </summary>
        /// <param name="role">The role.</param>
        /// <param name="biome">The biome.</param>
        /// <param name="design">The preferred design, whose size the fall-back is held within.</param>
        /// <returns>The fall-back spec.</returns>
        public static FallbackSpec51 FallbackFor(string role, VillageBiome51 biome, HouseDesign51 design)
        {
            // Base sizes by role, in whole metres: hall 8 × 12, workshop 6 × 6, farm 6 × 8, tower
            // 4 × 4 with two floors and no roof, and any other role, houses included, 6 × 8, or 6
            // × 10 in the Mountain biome.
            var f = new FallbackSpec51 { Role = role };
            switch (role)
            {
                case "hall":
                    f.Width = 8;
                    f.Depth = 12;
                    break;
                case "workshop":
                    f.Width = 6;
                    f.Depth = 6;
                    break;
                case "farm":
                    f.Width = 6;
                    f.Depth = 8;
                    break;
                case "tower":
                    f.Width = 4;
                    f.Depth = 4;
                    f.Floors = 2;
                    f.Roof = RoofKind.None;
                    break;
                default:
                    f.Width = 6;
                    f.Depth = biome == VillageBiome51.Mountain ? 10 : 8;
                    break;
            }

            // With a design, unless FallbackKeepsSize is set, the box shrinks to the design: ends
            // is its extent along the door face and front its extent back from it, each rounded
            // down to even metres (the 0.001 lets 5.9999 count as 6) and kept between 4 and the
            // base size. A hall design 7.3 × 10.9 with its door on a Z side gives 6 × 10; one 5
            // wide gives 4, raised to the hall floor of 6.
            if (design != null && !VillagePlots53_1.FallbackKeepsSize)
            {
                var sides = design.DoorSide == Side.MinusX || design.DoorSide == Side.PlusX;
                var ends = sides ? design.Depth : design.Width; // along the facing
                var front = sides ? design.Width : design.Depth;
                var w = Math.Max(4, Math.Min(f.Width, 2 * (int)Math.Floor(ends / 2f + 0.001f)));
                var d = Math.Max(4, Math.Min(f.Depth, 2 * (int)Math.Floor(front / 2f + 0.001f)));
                if (role == "hall" && w < 6)
                {
                    w = 6;
                }

                f.Width = w;
                f.Depth = d;
            }

            // Material by biome: stone in Plains and Mistlands, core wood in Black Forest, Swamp
            // and Deep North, wood everywhere else.
            switch (biome)
            {
                case VillageBiome51.Plains:
                case VillageBiome51.Mistlands:
                    f.Material = "stone";
                    break;
                case VillageBiome51.Mountain:
                    f.Material = "wood";
                    break;
                case VillageBiome51.BlackForest:
                case VillageBiome51.Swamp:
                case VillageBiome51.DeepNorth:
                    f.Material = "core wood";
                    break;
                default:
                    f.Material = "wood";
                    break;
            }

            return f;
        }

        /// <summary>The slot a plot of this role is laid out in: its design's size, or the fall-back's grown to the request's reserve for the role (paradise.md section 5.2).</summary>
        private static void PlotSize(VillagePlan51 plan, string role, HouseDesign51 design, FallbackSpec51 f,
            out float w, out float dd)
        {
            // The slot comes from PlotSizeCore; only a design-less plot is grown to the request's
            // PlotReserve entry for its role, and only when that entry holds exactly two values,
            // width then depth, each taken as a floor. A reserve of 8 × 10 turns a 6 × 8 house box
            // into 8 × 10.
            PlotSizeCore(design, f, out w, out dd);
            float[] rv;
            if (design == null && plan.Request.PlotReserve != null
                && plan.Request.PlotReserve.TryGetValue(role, out rv) && rv != null && rv.Length == 2)
            {
                w = Math.Max(w, rv[0]);
                dd = Math.Max(dd, rv[1]);
            }
        }

        /// <summary>
        /// With a design, VillagePlots53_1.PlotSize sets both extents from the design and
        /// fall-back; without one they are the fall-back's whole-metre width and depth.
        /// </summary>
        private static void PlotSizeCore(HouseDesign51 design, FallbackSpec51 f, out float w, out float dd)
        {
            if (design != null)
            {
                VillagePlots53_1.PlotSize(design, f, out w, out dd, null);
                return;
            }

            w = f.Width;
            dd = f.Depth;
        }

        /// <summary>The yaw a design is built at for a plot's centre line, facing the plot's front (paradise.md §5.3).</summary>
        public static float DesignYawFor(HouseDesign51 design, float plotYaw)
        {
            // The design turns by the plot's yaw plus 180° less the yaw of its own door side,
            // normalised: a plot at yaw 90 with a door side at yaw 0 gives 270.
            return KitMath.NormYaw(plotYaw + 180f - KitMath.Yaw(design.DoorSide));
        }

        /// <summary>
        /// Builds a candidate plot with its level, door, street point, design origin and flatten
        /// data; it does not add the plot to the plan, so callers test it with Fits first.
        /// </summary>
        internal static Plot51 MakePlot(VillagePlan51 plan, string role, HouseDesign51 design, VillageBiome51 biome,
            PieceVec centre, float yaw, float w, float dd, Street51 street, Func<float, float, float> h, VillageSizes51 sizes)
        {
            // Index is one more than the plots already placed; rejected candidates are never
            // added, so kept plots are numbered from 1 in placement order.
            var plot = new Plot51
            {
                Index = plan.Plots.Count + 1,
                Role = role,
                Design = design,
                Centre = centre,
                Yaw = KitMath.NormYaw(yaw),
                Width = w,
                Depth = dd,
                Street = street.Index,
            };
            plot.Fallback = FallbackFor(role, biome, design);
            var corners = plot.Corners();
            // The level is the mean ground height at the four corners and the centre, rounded to
            // centimetres, and becomes the centre's Y.
            plot.Level = Round2(corners.Select(q => h(q.X, q.Z)).Concat(new[] { h(centre.X, centre.Z) }).Average());
            plot.Centre = new PieceVec(centre.X, plot.Level, centre.Z);

            // the door on the front face and the nearest point of the street to it (paradise.md §5.3)
            var towardStreet = plot.Front;
            var at = design != null && !float.IsNaN(design.DoorAt) ? design.DoorAt : 0f;
            var sideways = KitMath.Rot(new PieceVec(1f, 0f, 0f), plot.Yaw);
            // The door lies on the front face, Front scaled by half the depth from the centre,
            // shifted sideways by the design's DoorAt; no design or a NaN DoorAt puts it in the
            // face's middle.
            plot.Door = plot.Centre + (towardStreet * (dd / 2f)) + (sideways * at);
            // StreetPoint is the point of the given street's segment nearest the door in the
            // ground plane, its height interpolated along the street.
            plot.StreetPoint = ClosestOnSegment(plot.Door, street.From, street.To);

            // the design's origin on the ground plane and the yaw it is built at (paradise.md §5.3)
            if (design != null)
            {
                plot.DesignYaw = DesignYawFor(design, plot.Yaw);
                // The origin removes the design's own centre, turned to the design yaw, from the
                // plot centre; it is then set to the plot level and moved along the plot's local Z
                // by BackShift for the plot depth.
                plot.DesignOrigin = plot.Centre - KitMath.Rot(new PieceVec(design.CentreX, 0f, design.CentreZ), plot.DesignYaw);
                plot.DesignOrigin = new PieceVec(plot.DesignOrigin.X, plot.Level, plot.DesignOrigin.Z);
                plot.DesignOrigin = plot.DesignOrigin + KitMath.Rot(new PieceVec(0f, 0f,
                    VillagePlots53_1.BackShift(design, dd)), plot.Yaw);
            }

            // the plot's flatten data: the design's own terrain markers, or the plot's rectangle over the centre
            if (design != null && design.Flatten && design.Terrain.Count > 0)
            {
                // Each design terrain marker is carried into the world: its offset, with height
                // measured from the design's BaseY, turns by the design yaw about the design
                // origin, and its rotation adds the design yaw, normalised and rounded to whole
                // degrees.
                plot.FromDesignMarkers = true;
                foreach (var t in design.Terrain)
                {
                    var p = plot.DesignOrigin + KitMath.Rot(new PieceVec(t.X, t.Y - design.BaseY, t.Z), plot.DesignYaw);
                    plot.Flatten.Add(new TerrainMod51
                    {
                        Shape = t.Shape,
                        X = p.X,
                        Y = p.Y,
                        Z = p.Z,
                        Radius = t.Radius,
                        Smooth = t.Smooth,
                        Paint = t.Paint,
                        Rotation = (int)Math.Round((double)KitMath.NormYaw(t.Rotation + plot.DesignYaw)),
                    });
                }
            }
            else
            {
                // Otherwise a single rect mod at the plot centre and level, at the plot yaw
                // rounded to whole degrees, with the sizes' FlattenSmooth.
                plot.Flatten.Add(new TerrainMod51
                {
                    Shape = "rect",
                    X = plot.Centre.X,
                    Y = plot.Level,
                    Z = plot.Centre.Z,
                    Radius = 0f,
                    Smooth = sizes.FlattenSmooth,
                    Rotation = (int)Math.Round((double)plot.Yaw),
                });
            }

            return plot;
        }

        private static Plot51 PlaceHall(VillagePlan51 plan, HouseDesign51 design, PieceVec dir, float edge,
            Func<float, float, float> h, VillageSizes51 sizes, VillageBiome51 biome, float bound, bool towers)
        {
            var f = FallbackFor("hall", biome, design);
            PlotSize(plan, "hall", design, f, out var w, out var dd);
            // The hall's centre lies along dir, one plot gap plus half its depth beyond edge, and
            // the plot's yaw is taken from the same direction.
            var centre = dir * (edge + sizes.PlotGap + (dd / 2f));
            var yaw = KitMath.YawOfForward(dir);
            // Round a mound the hall attaches to the ring street nearest its centre, and gives up
            // when slope left no ring street; otherwise it attaches to the square at index 0.
            var street = plan.CentreKind == CentreKind51.Core
                ? plan.Streets.Where(x => x.Kind == "ring").OrderBy(x => DistToSegment(centre, x.From, x.To)).FirstOrDefault()
                : plan.Streets[0];
            if (street == null)
            {
                return null;
            }

            var plot = MakePlot(plan, "hall", design, biome, centre, yaw, w, dd, street, h, sizes);
            // checkCentre is false for the hall, so only the bound, spacing, street, mound and
            // slope tests apply.
            return Fits(plan, plot, h, sizes, bound, towers, false) ? plot : null;
        }

        private static Plot51 PlaceOnStreets(VillagePlan51 plan, string role, HouseDesign51 design, float target,
            Func<float, float, float> h, VillageSizes51 sizes, VillageBiome51 biome, float bound, bool towers, Rng51 rng)
        {
            var f = FallbackFor(role, biome, design);
            PlotSize(plan, role, design, f, out var w, out var dd);
            Plot51 best = null;
            var bestScore = float.MaxValue;
            // Every street but the square and roads is sampled on both sides: plots are set back
            // half the street width plus a plot gap plus half their depth, and stepped along by
            // sizes.Grid from half their width plus a gap while their half width still fits before
            // the street's end.
            foreach (var st in plan.Streets)
            {
                if (st.Kind == "square" || st.Kind == "road")
                {
                    continue; // no plots along the square or the roads outside the wall
                }

                var sideways = new PieceVec(st.Dir.Z, 0f, -st.Dir.X);
                for (var side = 0; side < 2; side++)
                {
                    var sd = side == 0 ? sideways : -sideways;
                    var set = st.Width / 2f + sizes.PlotGap + dd / 2f;
                    var s = w / 2f + sizes.PlotGap;
                    while (s <= st.Length - w / 2f + 0.01f)
                    {
                        var at = st.From + (st.Dir * s) + (sd * set);
                        var rad = KitMath.Flat(at).Length;
                        var clear = plan.Plots.Count == 0 ? 25f
                            : Math.Min(25f, plan.Plots.Min(o => KitMath.Flat(o.Centre - at).Length));
                        // Lower is better: the distance from the target radius, less a fifth of
                        // the clearance to the nearest plot (capped at 25 m), plus up to 0.75 of
                        // noise. Target 30 at radius 28 with a neighbour 10 m away scores 2 − 2
                        // plus the noise. The noise is drawn for every candidate.
                        var score = Math.Abs(rad - target) - 0.2f * clear + 0.75f * (float)rng.NextDouble();
                        // A plot is built and tested only when its score would win; a candidate
                        // failing Fits leaves bestScore unchanged, so a worse-scoring spot can
                        // still be taken later.
                        if (score < bestScore)
                        {
                            // The plot's yaw comes from the side direction, which points from the
                            // street to the plot.
                            var plot = MakePlot(plan, role, design, biome,
                                new PieceVec(at.X, 0f, at.Z), KitMath.YawOfForward(sd), w, dd, st, h, sizes);
                            if (Fits(plan, plot, h, sizes, bound, towers, true))
                            {
                                best = plot;
                                bestScore = score;
                            }
                        }

                        s += sizes.Grid;
                    }
                }
            }

            return best;
        }

        internal static bool Fits(VillagePlan51 plan, Plot51 p, Func<float, float, float> h,
            VillageSizes51 sizes, float bound, bool towers, bool checkCentre)
        {
            var corners = p.Corners();
            foreach (var c in corners)
            {
                // Every corner must stay within the square bound around the origin, with 1 mm of
                // tolerance.
                if (Math.Abs(c.X) > bound + 0.001f || Math.Abs(c.Z) > bound + 0.001f)
                {
                    return false;
                }

                // With towers, a corner beyond bound − 6 m on both axes lies in a corner tower
                // zone: at bound 25 a corner at (20, 22) is refused while (20, 18) passes.
                if (towers && Math.Abs(c.X) > bound - TowerZone + TowerSize / 2f && Math.Abs(c.Z) > bound - TowerZone + TowerSize / 2f)
                {
                    return false;
                }
            }

            // the plots get room between them (paradise.md §5.2)
            var gap = sizes.PlotGap;
            // Both boxes grow by the full gap, half on each side, so the two footprints keep a
            // plot gap apart; the 0.02 m trim lets plots exactly one gap apart pass.
            var outer = Obb2.Of(p.Centre, p.Width + gap - 0.02f, p.Depth + gap - 0.02f, p.Yaw, false);
            foreach (var q in plan.Plots)
            {
                if (outer.Overlaps(Obb2.Of(q.Centre, q.Width + gap, q.Depth + gap, q.Yaw, false)))
                {
                    return false;
                }
            }

            var inner = Obb2.Of(p.Centre, p.Width, p.Depth, p.Yaw, false);
            foreach (var st in plan.Streets)
            {
                if (st.Kind == "square")
                {
                    continue;
                }

                // Street boxes grow by almost a full gap on every side and at both ends, so plots
                // keep a plot gap from street edges and ends.
                if (inner.Overlaps(StreetBox(st, gap - 0.02f)))
                {
                    return false;
                }
            }

            // the village centre and the mound stay free (paradise.md §5.2)
            if (checkCentre
                && inner.Overlaps(Obb2.Of(new PieceVec(plan.Centre.CentreX, 0f, plan.Centre.CentreZ),
                    plan.Centre.Width + (2 * gap) - 0.04f, plan.Centre.Depth + (2 * gap) - 0.04f, 0f, false)))
            {
                return false;
            }

            // Round a mound no corner or centre may lie within a plot gap of its edge; the
            // box-distance test after it also catches a side passing the mound between corners.
            if (plan.CoreRadius > 0f && corners.Concat(new[] { p.Centre }).Any(q => KitMath.Flat(q).Length < plan.CoreRadius + gap))
            {
                return false;
            }

            if (plan.CoreRadius > 0f && inner.DistanceToOrigin() < plan.CoreRadius + gap)
            {
                return false;
            }

            // slope (paradise.md §5.2)
            var heights = corners.Select(q => h(q.X, q.Z)).Concat(new[] { h(p.Centre.X, p.Centre.Z) }).ToList();
            // The height spread over corners and centre may be at most PlotMaxSlope times the
            // diagonal: a 6 × 8 plot has a 10 m diagonal, so a limit of 0.15 allows 1.5 m.
            var diag = (float)Math.Sqrt((p.Width * p.Width) + (p.Depth * p.Depth));
            return heights.Max() - heights.Min() <= sizes.PlotMaxSlope * diag;
        }

        internal static Obb2 StreetBox(Street51 s, float grow)
        {
            // The box is centred on the street's midpoint, width across and length along, both
            // grown by grow on each side, at the street's yaw.
            return Obb2.Of((s.From + s.To) * 0.5f, s.Width + (2 * grow), s.Length + (2 * grow), s.Yaw, true);
        }

        // ---------------------------------------------------------- the wall

        private static void PlanWall(VillagePlan51 plan, Func<float, float, float> h, VillageSizes51 sizes, bool towers)
        {
            // The two half-extents (paradise.md §5.3): wide enough for the centre square, every
            // plot's corners and the mound, plus the wall margin.
            var hx = plan.Centre.X1;
            // The half-extents start at the square's farthest edge from the origin on each axis,
            // which matters round a mound, where the square lies wholly on the −Z side.
            var hz = plan.Centre.Z1;
            hx = Math.Max(hx, Math.Max(Math.Abs(plan.Centre.X0), plan.Centre.X1));
            hz = Math.Max(Math.Max(Math.Abs(plan.Centre.Z0), plan.Centre.Z1), hz);
            foreach (var p in plan.Plots)
            {
                foreach (var c in p.Corners())
                {
                    hx = Math.Max(hx, Math.Abs(c.X));
                    hz = Math.Max(hz, Math.Abs(c.Z));
                }
            }

            // Round a mound the wall stands at least the tower zone beyond the mound's radius.
            if (plan.CoreRadius > 0f)
            {
                hx = Math.Max(hx, plan.CoreRadius + TowerZone); // the mound is the hill village's centre
                hz = Math.Max(hz, plan.CoreRadius + TowerZone);
            }

            hx += sizes.WallMargin;
            hz += sizes.WallMargin;

            // At least the size drawn out, rounded up to even metres; with towers, grown by two
            // metres a step while a tower would hit a plot or a street, no larger than the
            // largest of that size (paradise.md section 5.2).
            var min = plan.Sizes.MinDiameter(plan.Size);
            var max = plan.Sizes.MaxDiameter(plan.Size);
            // Below the smallest diameter only the larger half-extent is raised to it: 18 and 15
            // with a smallest of 50 become 25 and 15.
            if (2f * Math.Max(hx, hz) < min)
            {
                if (hx >= hz)
                {
                    hx = min / 2f;
                }
                else
                {
                    hz = min / 2f;
                }
            }

            // Rounded up to even metres, 25 to 26; the 0.001 keeps a value a hair over an even
            // number, such as 24.0005, at 24.
            hx = 2f * (float)Math.Ceiling(hx / 2f - 0.001f);
            hz = 2f * (float)Math.Ceiling(hz / 2f - 0.001f);

            if (towers)
            {
                // Up to eight 2 m steps: the narrower side grows first while its full width stays
                // within the largest diameter, otherwise the other side; the loop stops once no
                // tower overlaps or neither side can grow.
                for (var grow = 0; grow < 8 && TowerHitsPlot(plan, hx, hz); grow++)
                {
                    if (hx <= hz && 2f * (hx + 2f) <= max)
                    {
                        hx += 2f;
                    }
                    else if (2f * (hz + 2f) <= max)
                    {
                        hz += 2f;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            plan.WallRect = new KitRect(-hx, -hz, hx, hz);
            // the four corners of the wall, the sides running from each to the next
            var corner = new[]
            {
                new PieceVec(-hx, 0f, -hz),
                new PieceVec(hx, 0f, -hz),
                new PieceVec(hx, 0f, hz),
                new PieceVec(-hx, 0f, hz),
            };
            for (var i = 0; i < 4; i++)
            {
                // Sides run corner to corner in the order −Z, +X, +Z, −X, each from its From
                // corner; side i is the side number the gates below use.
                var side = new WallSide51 { Index = i, From = corner[i], To = corner[(i + 1) % 4] };
                var u = KitMath.Unit(side.To - side.From);
                var len = KitMath.Flat(side.To - side.From).Length;
                var pts = new List<float>();
                // The side's level averages ground samples every 4 m from its start to its end
                // corner, rounded to centimetres.
                for (var s = 0f; s <= len + 0.01f; s += 4f)
                {
                    var p = side.From + (u * s);
                    pts.Add(h(p.X, p.Z));
                }

                side.Level = Round2(pts.Average());
                plan.Wall.Add(side);
            }

            // the gates at the end of every main street (paradise.md §5.3, §5.2 walled villages)
            var mains = plan.Streets.Where(s => s.Kind == "main").ToList();
            foreach (var st in mains)
            {
                var d = st.Dir;
                // A main's direction picks its side: mostly −Z is 0, +X is 1, +Z is 2, anything
                // else 3, matching the corner order above.
                var onSide = d.Z < -0.5f ? 0 : d.X > 0.5f ? 1 : d.Z > 0.5f ? 2 : 3;
                var side = plan.Wall[onSide];
                // mid is the half-extent across to that side: hz for the Z sides, hx for the X
                // sides.
                var mid = onSide == 0 || onSide == 2 ? hz : hx;
                // A main whose end stops more than 10 m short of its wall line gets no gate and is
                // cut back to a square bound 2 m inside it.
                if (Math.Abs(onSide == 0 || onSide == 2 ? st.To.Z : st.To.X) < mid - 10f)
                {
                    TrimStreet(st, mid - 2f, h);
                    continue;
                }

                // The gate's position is measured along the side from its From corner in the
                // side's running direction: a main leaving along −Z at x = 0 sits hx along side 0.
                var along = onSide == 0 ? st.From.X - side.From.X
                    : (onSide == 1 ? st.From.Z - side.From.Z : (onSide == 2 ? side.From.X - st.From.X : side.From.Z - st.From.Z));
                side.Gates.Add(Round2(along));
                // The main is set to end on the wall line and a road grows outward from there;
                // Grow's 8 m steps let the 22 m budget reach 16 m at most, and the road keeps the
                // main's width with the main as parent.
                var planEnd = st.From + (d * (mid - Math.Abs(onSide == 0 || onSide == 2 ? st.From.Z : st.From.X)));
                planEnd.Y = h(planEnd.X, planEnd.Z);
                st.To = planEnd;
                var road = Grow(h, planEnd, d, 22f, sizes.StreetMaxSlope);
                if (road != null)
                {
                    road.Index = plan.Streets.Count;
                    road.Kind = "road";
                    road.Width = st.Width;
                    road.Parent = st.Index;
                    plan.Streets.Add(road);
                }
            }

            // With no gate anywhere, one opens midway along the side the first main points to, or
            // side 0 without mains: hx is the middle of the 2hx-long Z sides and hz of the X
            // sides.
            if (plan.Wall.All(w => w.Gates.Count == 0))
            {
                // a village every street of which ended short of the walls has no way through; open one
                var st = mains.FirstOrDefault();
                var onSide = st == null ? 0 : st.Dir.Z < -0.5f ? 0 : st.Dir.X > 0.5f ? 1 : st.Dir.Z > 0.5f ? 2 : 3;
                plan.Wall[onSide].Gates.Add(onSide == 0 || onSide == 2 ? hx : hz);
                plan.Notes.Add("no main street reaches the wall; one gate on side " + onSide);
            }

            foreach (var l in plan.Streets.Where(x => x.Kind == "lane"))
            {
                // Lanes are cut to the final wall rectangle by TrimLane.
                VillagePlots53_1.TrimLane(l, hx, hz, h);
            }

            if (towers)
            {
                // Towers stand 3.5 m in from each corner on both axes, the same points
                // TowerHitsPlot tests, and each takes the rounded ground height there.
                var t = TowerSize / 2f + TowerGap; // the tower's centre, in from each corner
                plan.Towers.Add(new PieceVec(-hx + t, 0f, -hz + t));
                plan.Towers.Add(new PieceVec(hx - t, 0f, -hz + t));
                plan.Towers.Add(new PieceVec(hx - t, 0f, hz - t));
                plan.Towers.Add(new PieceVec(-hx + t, 0f, hz - t));
                for (var i = 0; i < plan.Towers.Count; i++)
                {
                    var pp = plan.Towers[i];
                    plan.Towers[i] = new PieceVec(pp.X, Round2(h(pp.X, pp.Z)), pp.Z);
                }
            }
        }

        /// <summary>
        /// Tests the four tower points for the given half-extents: a tower box grown by one plot
        /// gap on each side against every plot footprint and every street except the square.
        /// </summary>
        private static bool TowerHitsPlot(VillagePlan51 plan, float hx, float hz)
        {
            var t = TowerSize / 2f + TowerGap;
            foreach (var c in new[]
            {
                new PieceVec(-hx + t, 0f, -hz + t), new PieceVec(hx - t, 0f, -hz + t),
                new PieceVec(hx - t, 0f, hz - t), new PieceVec(-hx + t, 0f, hz - t),
            })
            {
                var box = Obb2.Of(c, TowerSize + (2 * plan.Sizes.PlotGap), TowerSize + (2 * plan.Sizes.PlotGap), 0f, false);
                if (plan.Plots.Any(p => box.Overlaps(Obb2.Of(p.Centre, p.Width, p.Depth, p.Yaw, false))))
                {
                    return true;
                }

                if (plan.Streets.Any(s => s.Kind != "square" && box.Overlaps(StreetBox(s, 0f))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the street in 0.5 m steps and ends it at the last sample inside the square bound;
        /// a street that stays inside is left untouched. A street from the origin along +X with
        /// bound 20 ends at 20, since 20.5 is the first sample out; a start already outside gives a
        /// zero-length street.
        /// </summary>
        private static void TrimStreet(Street51 s, float bound, Func<float, float, float> h)
        {
            var len = s.Length;
            var to = len;
            for (var t = 0f; t <= len; t += 0.5f)
            {
                var p = s.From + (s.Dir * t);
                if (Math.Abs(p.X) > bound || Math.Abs(p.Z) > bound)
                {
                    to = Math.Max(0f, t - 0.5f);
                    break;
                }
            }

            if (to < len - 0.01f)
            {
                var end = s.From + (s.Dir * to);
                end.Y = h(end.X, end.Z);
                s.To = end;
            }
        }

        // ---------------------------------------------------------- yards

        private static void PlanYards(VillagePlan51 plan, Func<float, float, float> h, VillageSizes51 sizes, Rng51 rng)
        {
            // the biome's crop and its yard count (paradise.md §5.2)
            var biome = plan.Request.Biome;
            // Fields grow only in Meadows, Black Forest, Plains and Deep North; pens go everywhere
            // but Mistlands.
            var nFields = biome == VillageBiome51.Meadows || biome == VillageBiome51.BlackForest
                || biome == VillageBiome51.Plains || biome == VillageBiome51.DeepNorth ? sizes.Fields(plan.Size) : 0;
            var nPens = biome == VillageBiome51.Mistlands ? 0 : sizes.Pens(plan.Size);
            // Plains and Deep North have their own crop names; every other biome with fields uses
            // the carrot one.
            var crop = biome == VillageBiome51.Plains ? "Pickable_Barley"
                : biome == VillageBiome51.DeepNorth ? "Pickable_Turnip" : "Pickable_Carrot";

            // the yards in the order they are tried: fields and pens in turn
            // (paradise.md section 5.2)
            var yardKinds = new List<string>();
            // Fields and pens alternate, the longer list's extras at the end: 3 fields and 1 pen
            // give field, pen, field, field.
            for (var i = 0; i < Math.Max(nFields, nPens); i++)
            {
                if (i < nFields)
                {
                    yardKinds.Add("field");
                }

                if (i < nPens)
                {
                    yardKinds.Add("pen");
                }
            }

            if (yardKinds.Count == 0)
            {
                return;
            }

            // Yards line the roads outside the gates; with no roads (an unwalled village, or a
            // wall whose mains grew no road) they line the mains.
            var atRoads = plan.Streets.Where(s => s.Kind == "road").ToList();
            if (atRoads.Count == 0)
            {
                atRoads = plan.Streets.Where(s => s.Kind == "main").ToList();
            }

            // Unwalled yards keep their centres at least half the plan's diameter from the origin;
            // walled ones are kept off the wall by YardFits instead, so the limit goes unused
            // there.
            var clearOfWalls = plan.Walled ? 0f : plan.Diameter / 2f;
            foreach (var kind in yardKinds)
            {
                // Fields are 10 × 8 m, pens 6 × 6 m.
                var w = kind == "field" ? 10f : 6f;
                var dd = kind == "field" ? 8f : 6f;
                Yard51 best = null;
                var bestScore = float.MaxValue;
                foreach (var st in atRoads)
                {
                    var d = st.Dir;
                    // Only streets running along X or Z are used.
                    if (Math.Abs(d.X) >= 0.01f && Math.Abs(d.Z) >= 0.01f)
                    {
                        continue;
                    }

                    var sideways = new PieceVec(d.Z, 0f, -d.X);
                    // The yard's long side runs along the street: an X street gives a rect w wide
                    // in X, a Z street gives w in Z. Either way the set-back uses dd, the extent
                    // across the street, plus 1 m more than a plot's.
                    var wide = Math.Abs(d.X) > 0.5f;
                    var alongW = wide ? w : dd;
                    var perpW = wide ? dd : w;
                    foreach (var sd in new[] { sideways, -sideways })
                    {
                        var set = st.Width / 2f + sizes.PlotGap + (wide ? perpW : alongW) / 2f + 1f;
                        // Candidates step 2 m at a time from 2 m to the street length, but at
                        // least to 26 m, so short streets are sampled past their ends.
                        for (var s = 2f; s <= Math.Max(st.Length, LaneSpacing); s += 2f)
                        {
                            var at = st.From + (st.Dir * s) + (sd * set);
                            // Centres are snapped to even metres.
                            var rx = 2f * (float)Math.Round(at.X / 2f);
                            var rz = 2f * (float)Math.Round(at.Z / 2f);
                            var rect = KitRect.Centred(rx, rz, alongW, perpW);
                            if (!YardFits(plan, rect, h, sizes, clearOfWalls))
                            {
                                continue;
                            }

                            // The fitting spot closest to the origin wins, with up to 0.5 of noise
                            // drawn only for fitting spots; the gate faces back towards the
                            // street.
                            var score = KitMath.Flat(new PieceVec(rx, 0f, rz)).Length + (0.5f * (float)rng.NextDouble());
                            if (score < bestScore)
                            {
                                bestScore = score;
                                best = new Yard51 { Kind = kind, Rect = rect, GateSide = SideFacing(-sd), Crop = kind == "field" ? crop : "" };
                            }
                        }
                    }
                }

                if (best == null)
                {
                    plan.Notes.Add("no room for a " + kind + " outside the village");
                    continue;
                }

                // Yards are numbered from 1 in the order they are kept; the level is the mean of
                // corners and centre.
                best.Index = plan.Yards.Count + 1;
                best.Level = Mean(h, best.Rect);
                plan.Yards.Add(best);
            }
        }

        private static bool YardFits(VillagePlan51 plan, KitRect r, Func<float, float, float> h,
            VillageSizes51 sizes, float limit)
        {
            var box = Obb2.Of(new PieceVec(r.CentreX, 0f, r.CentreZ), r.Width, r.Depth, 0f, false);
            if (plan.Walled)
            {
                // Walled: the yard must stay clear of the wall rectangle grown by 3 m.
                var keep = plan.WallRect.Grow(TowerGap + 1.5f);
                if (keep.Overlaps(r, 0.001f))
                {
                    return false;
                }
            }
            else
            {
                // Unwalled villages keep yard centres outside half the village's diameter.
                if (KitMath.Flat(new PieceVec(r.CentreX, 0f, r.CentreZ)).Length < limit)
                {
                    return false;
                }

                foreach (var p in plan.Plots)
                {
                    if (box.Overlaps(Obb2.Of(p.Centre, p.Width + 4f, p.Depth + 4f, p.Yaw, false)))
                    {
                        return false;
                    }
                }

                if (box.Overlaps(Obb2.Of(new PieceVec(plan.Centre.CentreX, 0f, plan.Centre.CentreZ),
                    plan.Centre.Width + 4f, plan.Centre.Depth + 4f, 0f, false)))
                {
                    return false;
                }
            }

            foreach (var st in plan.Streets)
            {
                // Streets are kept almost a plot gap away, and other yards' rects are grown by
                // twice the plot gap before the overlap test.
                if (st.Kind != "square" && box.Overlaps(StreetBox(st, sizes.PlotGap - 0.02f)))
                {
                    return false;
                }
            }

            foreach (var y in plan.Yards)
            {
                if (y.Rect.Grow(sizes.PlotGap * 2f).Overlaps(r, 0.001f))
                {
                    return false;
                }
            }

            var corner = new[] { h(r.X0, r.Z0), h(r.X1, r.Z0), h(r.X1, r.Z1), h(r.X0, r.Z1), h(r.CentreX, r.CentreZ) };
            var diag = (float)Math.Sqrt((r.Width * r.Width) + (r.Depth * r.Depth));
            // The same slope rule as plots: the height spread over corners and centre within
            // PlotMaxSlope times the diagonal, about 12.8 m for a 10 × 8 field.
            return corner.Max() - corner.Min() <= sizes.PlotMaxSlope * diag;
        }

        private static Side SideFacing(PieceVec dir)
        {
            // The dominant axis decides; an exact tie goes to a Z side.
            if (Math.Abs(dir.X) > Math.Abs(dir.Z))
            {
                return dir.X > 0f ? Side.PlusX : Side.MinusX;
            }

            return dir.Z > 0f ? Side.PlusZ : Side.MinusZ;
        }

        // ---------------------------------------------------------- helpers

        /// <summary>Extends a street from <paramref name="start"/> in <paramref name="dir"/> in 8-metre steps while the slope along it stays bounded.</summary>
        internal static Street51 Grow(Func<float, float, float> h, PieceVec start, PieceVec dir, float maxLen, float maxSlope)
        {
            // The direction is flattened and made unit length. Steps are 8 m from start, each
            // tested against the last accepted point, until the next would pass maxLen or be too
            // steep: a 22 m budget stops at 16 m, a 24 m one reaches 24. No accepted step gives
            // null.
            dir = KitMath.Unit(KitMath.Flat(dir));
            var len = 0f;
            var end = start;
            while (len + 8f <= maxLen + 0.01f)
            {
                var next = start + (dir * (len + 8f));
                next.Y = h(next.X, next.Z);
                if (MaxStepSlope(h, end, next) > maxSlope)
                {
                    break;
                }

                len += 8f;
                end = next;
            }

            // From keeps the start as given, Y included; To carries the ground height.
            return len < 7.99f ? null : new Street51 { From = start, To = end };
        }

        /// <summary>The steepest slope between samples 2 metres apart along a segment (paradise.md §5.2).</summary>
        internal static float MaxStepSlope(Func<float, float, float> h, PieceVec a, PieceVec b)
        {
            // Samples every 2 m from a and returns the largest height change per 2 m; a 5 m
            // segment is compared at 0, 2 and 4 m, and one under about 2 m has no samples and
            // gives 0.
            var len = KitMath.Flat(b - a).Length;
            var u = KitMath.Unit(KitMath.Flat(b - a));
            var worst = 0f;
            var prev = h(a.X, a.Z);
            for (var s = 2f; s <= len + 0.01f; s += 2f)
            {
                var p = a + (u * Math.Min(s, len));
                var hh = h(p.X, p.Z);
                worst = Math.Max(worst, Math.Abs(hh - prev) / 2f);
                prev = hh;
            }

            return worst;
        }

        private static Street51 ClipToBound(Func<float, float, float> h, Street51 s, float bound)
        {
            // A clip leaving under 1 m counts as no street.
            TrimStreet(s, bound, h);
            return s.Length < 1f ? null : s;
        }

        private static bool SegmentCircleHit(PieceVec a, PieceVec b, float r)
        {
            // True when the segment passes within r of the origin in the ground plane.
            return DistToSegment(PieceVec.Zero, a, b) < r;
        }

        internal static PieceVec ClosestOnSegment(PieceVec p, PieceVec a, PieceVec b)
        {
            var ab = KitMath.Flat(b - a);
            // Projection onto the segment in the ground plane, clamped to its ends; a segment
            // under about 1 mm returns a. The returned point interpolates Y between the ends.
            var t = KitMath.Dot(ab, ab) < 1e-6f ? 0f
                : Math.Max(0f, Math.Min(1f, KitMath.Dot(KitMath.Flat(p - a), ab) / KitMath.Dot(ab, ab)));
            return a + ((b - a) * t);
        }

        internal static float DistToSegment(PieceVec p, PieceVec a, PieceVec b)
        {
            return KitMath.Flat(p - ClosestOnSegment(p, a, b)).Length;
        }

        private static float Mean(Func<float, float, float> h, KitRect r)
        {
            // Mean ground height of a rectangle's four corners and centre, rounded to centimetres.
            return Round2(new[] { h(r.X0, r.Z0), h(r.X1, r.Z0), h(r.X1, r.Z1), h(r.X0, r.Z1), h(r.CentreX, r.CentreZ) }.Average());
        }

        private static bool Same(PieceVec a, PieceVec b)
        {
            // Equal in the ground plane to within 1 cm; Y is ignored.
            return KitMath.Flat(a - b).Length < 0.01f;
        }

        internal static float Round2(float v)
        {
            // Rounds to centimetres for stored levels and gate positions.
            return (float)Math.Round(v, 2);
        }

        private static string F(float v)
        {
            // Up to two decimals in invariant culture with trailing zeros dropped: 0.35 stays 0.35
            // and 1.50 prints as 1.5.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mixes integers into a non-negative seed (FNV-1a), so the same seed, kind and biome
        /// give the same village.
        /// </summary>
        internal static int Mix(int a, int b, int c)
        {
            // Each value is XORed into the state, multiplied by the 32-bit FNV prime, wrapping
            // modulo 2^32 under C#'s default unchecked arithmetic, then folded with its own bits
            // shifted down 13; the final mask clears the sign bit so the seed is never negative.
            var h = 2166136261u;
            foreach (var x in new[] { a, b, c })
            {
                h ^= (uint)x;
                h *= 16777619u;
                h ^= h >> 13;
            }

            return (int)(h & int.MaxValue);
        }
    }
}
