using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Build
{
    using System.Linq;
    using Village54;
    using Layouts47;
    using Village56;

    /// <summary>
    /// Turns a plan into world placements: whole buildings for house markers, flatten ops and street
    /// paint ops. This is the deterministic conversion from a plan to pieces.
    /// </summary>
    public static class VillageRealise51R
    {
        public const float PickSlack = 1f;

        /// <summary>
        /// One terrain line: shape, centre, radius, rotation, smoothing, paint. A line that will not
        /// read comes back null.
        /// </summary>
        public static TerrainMod51 TerrainLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            string[] t = line.Trim().Split(';');
            // Missing or unreadable fields become 0. A decimal comma reads as a point, so "1,5"
            // gives 1.5; fields split on ';', so a comma never ends one.
            Func<int, float> F = i => i < t.Length && float.TryParse(t[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            // Shape, X, Y, Z and radius must be present; rotation, smoothing and paint may be left
            // off.
            if (t.Length < 5) return null;
            string shape = t[0].Trim().ToLowerInvariant();
            if (shape != "square" && shape != "circle") return null;
            // Radius is never negative and smoothing is held to 0..1. Field 6 is smoothing, field
            // 7 the paint.
            return new TerrainMod51
            {
                Shape = shape, X = F(1), Y = F(2), Z = F(3),
                Radius = Math.Max(0, F(4)), Rotation = (int)Math.Round(F(5)),
                Smooth = Math.Max(0, Math.Min(1, F(6))),
                Paint = t.Length > 7 ? t[7].Trim() : ""
            };
        }
        /// <summary>
        /// The width and depth of a design, swapped when its door is on an X side.
        /// </summary>
        public static void TurnedSize(HouseDesign51 d, out float w, out float dd)
        {
            // An 8 wide, 6 deep design with its door on PlusX gives w 6 and dd 8.
            bool turned = d.DoorSide == Side.MinusX || d.DoorSide == Side.PlusX;
            w = turned ? d.Depth : d.Width;
            dd = turned ? d.Width : d.Depth;
        }
        /// <summary>A house for one role in one biome.</summary>
        public static HouseBuild51R Realise(BpHouse51R m, VillageBiome51 biome, IBlueprintSource51R designs, int seed, Catalogue cat = null)
        {
            // One built thing per plot. A workshop that fits is placed and stops; one that does not stays a house.
            if (m != null && Village54.Workshops54_5.TryRealise(m, biome, designs, seed, cat, out HouseBuild51R ws)) return ws;
            // A null marker skips the workshop and gets a "no marker" note from RealiseFrom.
            return RealiseFrom(m, biome, designs,
                VillageBuildings81.For(VillageTypes81.Of(m?.Place), m?.Role), seed, "", cat);
        }

        /// <summary>One marker, realised from an explicit list of design names.</summary>
        /// <param name="role">The role the keys and the footprint are read for. Defaults to the marker's own role.</param>
        public static HouseBuild51R RealiseFrom(BpHouse51R m, VillageBiome51 biome, IBlueprintSource51R designs,
            IEnumerable<string> keys, int seed, string salt = "", Catalogue cat = null, string role = null)
        {
            HouseBuild51R build = new HouseBuild51R { Marker = m };
            if (m == null) { build.Notes.Add("no marker"); return build; }
            if (!Village56.NoAshlands56_1.IsSettlementBiome(biome))
            { build.Notes.Add(string.Format(CultureInfo.InvariantCulture, "no village in the {0}", biome.ToString())); return build; }
            IWholeBuildings81 lib = (designs as WholeBuildingSource81)?.Library;
            List<string> problems = new List<string>();
            // Every listed building that is installed and allowed is a candidate, and the same plot picks
            // the same one every time the village is rebuilt.
            var choice = VillageBuildings81.Candidates(keys, role ?? m.Role, biome, lib, problems);
            // Seed, plot name and salt make the pick repeatable; another salt may pick differently
            // for the same plot.
            BuildingInfo81 info = Placement81.Pick(choice, m.W, m.D, seed, m.Plot + salt);
            ZaltaVel.Logic.Layouts47.BlueprintFile47 b = info != null ? lib.Load(info.Key) : null;
            // A failed pick and a building that will not load both end here with no pieces. The
            // note tells an empty list apart from one where nothing fits.
            if (info == null || b == null)
            { build.Notes.Add(choice.Count == 0
                ? "no listed whole building is installed and allowed" + (problems.Count > 0 ? " (" + string.Join("; ", problems.Take(4)) + ")" : "")
                : "no listed whole building fits the " + F(m.W) + " x " + F(m.D) + " m plot"); return build; }
            HouseDesign51 d = info.Design;
            {
                build.Source = "design"; build.DesignName = info.Key;
                build.Picked = true;
                float yaw = Placement81.Yaw(d, m.Yaw);
                PieceVec o = Placement81.Origin(d, m.X, m.Z, m.Yaw, m.D);
                build.OriginX = o.X; build.OriginZ = o.Z; build.Yaw = yaw;
                // The floor keeps the marker's level; the design's own terrain lines bring the ground to it.
                float pad = VillageGround98.PadY(d.BaseY); build.PadY = pad; build.OriginY = m.Level - pad;
                build.Terrain.AddRange(DesignGround96.Mods(b.TerrainLines));
                Q47 rot = Q47.Yaw(yaw);
                foreach (BlueprintPiece47 p in b.Pieces)
                {
                    if (string.IsNullOrEmpty(p.Name)) continue;
                    // Only X and Z are turned by the yaw; a piece's height is used as saved.
                    PieceVec r = KitMath.Rot(new PieceVec(p.PosX, 0, p.PosZ), yaw);
                    // Y is OriginY + PosY, so pieces and origin agree on the pad shift.
                    build.Pieces.Add(new RealPiece51R { Prefab = p.Name, X = o.X + r.X, Y = m.Level + p.PosY - pad, Z = o.Z + r.Z,
                        Rot = rot.Mul(p.Rot).Normalized(), Scale = Blueprint47.UniformScale(p) });
                }
                // The marker stands on the plot's front edge; the centre lies half the depth
                // behind it along the marker's yaw.
                PieceVec c = new PieceVec(m.X, 0, m.Z) + KitMath.Rot(new PieceVec(0, 0, -m.D / 2f), m.Yaw); // the plot centre
                build.Roles = HouseRoles51R.Map(build.Pieces, c.X, c.Z, cat);
                // The design's door side is used only when no piece was mapped as the main door.
                if (build.Roles.MainDoor == null) build.Roles.MainDoor = Doorway(d, m, o, yaw);
                build.Notes.Add(BuildingSources81.Label(info.Source) + " " + info.Name + " (" + info.DoorBy + ")");
            }
            return build;
        }
        /// <summary>A doorway where the design says the door is, facing out of that side.</summary>
        public static HouseSpot51R Doorway(HouseDesign51 d, BpHouse51R m, PieceVec origin, float yaw)
        {
            // The offset is half the depth for a Z side and half the width for an X side, so the
            // spot lands on that wall's line through the design centre.
            float half = d.DoorSide == Side.MinusZ || d.DoorSide == Side.PlusZ ? d.Depth / 2f : d.Width / 2f;
            PieceVec local = new PieceVec(d.CentreX, 0, d.CentreZ) + KitMath.Normal(d.DoorSide) * half;
            PieceVec w = origin + KitMath.Rot(local, yaw);
            // Position is rounded to two decimals; the yaw is the building's plus the side's,
            // normalised.
            return new HouseSpot51R { Prefab = "doorway", X = R2(w.X), Y = m.Level, Z = R2(w.Z), Yaw = KitMath.NormYaw(yaw + KitMath.Yaw(d.DoorSide)) };
        }

        /// <summary>
        /// Flatten ops and street paint for a saved plan.
        /// </summary>
        public static List<TerrainOp51R> TerrainOps(LayoutFile47 l)
        {
            List<TerrainOp51R> ops = new List<TerrainOp51R>();
            if (l == null) return ops;
            // Plot pads go in before any marker op; marker ops follow in marker order.
            foreach (BpHouse51R h in Houses(l))
                ops.AddRange(Support72.PlotPadOps(h, 0.5f)); // the building's own raise of its plot
            foreach (LayoutMarker47 m in l.Markers)
            {
                // Markers of any other type give no ops.
                if (m.Type == "flatten") ops.AddRange(FlattenOps(m));
                else if (m.Type == "street") ops.AddRange(StreetOps(m));
            }
            return ops;
        }

        /// <summary>A flatten: square, circle or rect, with level, smoothing and paint. Mode 'hold' writes nothing.</summary>
        public static List<TerrainOp51R> FlattenOps(LayoutMarker47 m)
        {
            List<TerrainOp51R> ops = new List<TerrainOp51R>();
            Dictionary<string, string> kv = BpHouse51R.Fields(m.Data);
            kv.TryGetValue("mode", out string mode);
            if (mode == "hold") return ops; // not written into the game
            kv.TryGetValue("shape", out string shape);
            kv.TryGetValue("part", out string part);
            kv.TryGetValue("paint", out string paint);
            float F(string k, float def) => kv.TryGetValue(k, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
            float level = F("level", 0f);
            // Smoothing defaults to 0.5 and is held to 0..1. The smoothing radius is r * (1 +
            // smooth), so r 2 with smooth 0.5 gives 3.
            float smooth = Math.Max(0f, Math.Min(1f, F("smooth", 0.5f)));
            float cx = m.Pos[0], cz = m.Pos[2];
            // Rot[1] is read as the yaw; without it the flatten is unturned.
            float yaw = m.Rot != null && m.Rot.Length > 1 ? m.Rot[1] : 0f;
            void Add(float x, float z, float r)
            {
                // A flatten always levels; with no paint its paint radius is 0.
                ops.Add(new TerrainOp51R { Part = part ?? "", X = R2(x), Z = R2(z), Radius = R2(r), Level = level, LevelOn = true,
                    SmoothRadius = R2(r * (1f + smooth)), Paint = paint ?? "", PaintRadius = string.IsNullOrEmpty(paint) ? 0f : R2(r) });
            }
            if (shape == "rect")
            {
                // A long flatten is covered by a row of circles along its long axis, each reaching to the
                // corners of its own share of the rectangle.
                float w = F("w", 2f), dep = F("d", 2f);
                // The circle size comes from the short side, never under 1 m; the count comes from
                // the long side.
                float r = Math.Max(1f, Math.Min(w, dep));
                float range = Math.Max(w, dep);
                // The 0.001 stops an exact multiple from gaining an extra circle through float
                // error. With w 10 and d 4: r is 4, cnt is 3, step is 3.33, each radius is sqrt(4
                // + 2.78) ≈ 2.6, and the centres sit at -3.33, 0 and 3.33.
                int cnt = Math.Max(1, (int)Math.Ceiling(range / r - 0.001f));
                float step = range / cnt;
                // The long axis is X when w is at least d, else Z, turned by the marker's yaw.
                PieceVec lin = KitMath.Rot(w >= dep ? new PieceVec(1f, 0f, 0f) : new PieceVec(0f, 0f, 1f), yaw);
                // This is half the diagonal of an r by step cell, so each circle reaches the
                // corners of its own cell.
                float circ = (float)Math.Sqrt(r * r / 4f + step * step / 4f);
                for (int k = 0; k < cnt; k++)
                {
                    float off = -range / 2f + step * (k + 0.5f);
                    Add(cx + lin.X * off, cz + lin.Z * off, circ);
                }
            }
            else if (shape == "square") Add(cx, cz, F("r", 1f) * (float)Math.Sqrt(2.0)); // square kernel extends to its diagonal
            else Add(cx, cz, F("r", 1f));
            return ops;
        }

        /// <summary>A 'street' marker is a straight paved stroke. It becomes a run of paint
        /// circles along its line at half the width, and nothing else — no flatten, so it follows the
        /// ground.</summary>
        public static List<TerrainOp51R> StreetOps(LayoutMarker47 m)
        {
            List<TerrainOp51R> ops = new List<TerrainOp51R>();
            Dictionary<string, string> kv = BpHouse51R.Fields(m.Data);
            kv.TryGetValue("paint", out string paint);
            // A street never levels, so with no paint it writes nothing.
            if (string.IsNullOrEmpty(paint)) return ops;
            float w = kv.TryGetValue("w", out string ws) && float.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out float wv) ? wv : 3f;
            float x0 = m.Pos[0], z0 = m.Pos[2];
            float x1 = x0, z1 = z0;
            // 'to' must be exactly two comma-separated numbers, or the end stays at the start. A
            // part that does not read is set to 0 by TryParse.
            if (kv.TryGetValue("to", out string to))
            { string[] t = to.Split(','); if (t.Length == 2)
              { float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x1);
                float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z1); } }
            float dx = x1 - m.Pos[0], dz = z1 - m.Pos[2];
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Circles along the stroke at half the width.
            float spacing = w / 2f;
            // Circles sit at most max(1, w/2) apart. A 10 m stroke with w 3 gives spacing 1.5, n
            // 7, and 8 circles 1.43 m apart. A stroke of zero length still gives two circles at
            // its start.
            int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(1f, spacing)));
            // i runs to n inclusive, so both ends are painted.
            for (int i = 0; i <= n; i++)
            {
                float f = (float)i / n;
                ops.Add(new TerrainOp51R { Part = "street", X = R2(m.Pos[0] + dx * f), Z = R2(m.Pos[2] + dz * f),
                    Radius = R2(spacing), LevelOn = false, Paint = paint, PaintRadius = R2(spacing) });
            }
            return ops;
        }

        /// <summary>A building anchored at one of its pieces, carried to the design's own frame.</summary>
        public static void FrameFromAnchor(float localX, float localZ, float localYaw, float worldX, float worldZ, float worldYaw,
            out float originX, out float originZ, out float originYaw)
        {
            // This is the inverse of ToWorld: the origin and the anchor's local position give
            // worldX and worldZ back.
            originYaw = KitMath.NormYaw(worldYaw - localYaw);
            PieceVec rel = KitMath.Rot(new PieceVec(localX, 0, localZ), originYaw);
            originX = worldX - rel.X; originZ = worldZ - rel.Z;
        }

        /// <summary>A piece in its owner's frame, in the world it is built in.</summary>
        public static void ToWorld(float originX, float originZ, float originYaw, float x, float z, out float wx, out float wz)
        {
            PieceVec p = KitMath.Rot(new PieceVec(x, 0, z), originYaw);
            wx = originX + p.X; wz = originZ + p.Z;
        }

        /// <summary>Every house a layout holds.</summary>
        public static List<BpHouse51R> Houses(LayoutFile47 l, List<string> problems = null)
        {
            List<BpHouse51R> h = new List<BpHouse51R>();
            if (l == null) return h;
            foreach (LayoutMarker47 m in l.Markers)
            {
                // Markers that do not read as houses are skipped; their reasons go to problems
                // when a list is given.
                BpHouse51R b = BpHouse51R.Read(m, problems);
                if (b != null) h.Add(b);
            }
            return h;
        }
        static float R2(float v)
        {
            return (float)Math.Round((double)v, 2);
        }
        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }

    public sealed class StreetLinks53_3
    {
        public int Linked;
        public readonly List<string> Moved = new List<string>();
        public readonly List<string> Dropped = new List<string>();
        public readonly List<int> Streets = new List<int>();
    }

    /// <summary>
    /// Links a built village's plots to its streets. The square is the heart; every street joined to it
    /// through a street or a ring counts, roads excepted. A plot whose door does not stand on such a street
    /// is moved to the nearest grid-aligned place along one, inside the wall and off the towers, and is
    /// dropped where no such place holds.
    /// </summary>
    public static class VillageStreets53_3
    {
        public const float JoinTolerance = 0.5f;   // how close two street edges must come to join
        public const float DoorTolerance = 0.05f;  // how far a door may stand past a street's edge and the plot gap

        /// <summary>Indices of the streets the heart is connected to: the square, then every street touching
        /// one already in, through a street or a ring.</summary>
        public static List<int> Network(VillagePlan51 plan)
        {
            List<int> net = new List<int>();
            if (plan == null || plan.Streets.Count == 0) return net;
            Queue<int> q = new Queue<int>(); HashSet<int> seen = new HashSet<int>();
            // Only the first square is the root; any other square joins only by touching.
            int root = plan.Streets.FindIndex(s => s.Kind == "square");
            // With no square the network is empty, and every plot counts as unlinked.
            if (root < 0) return net;
            q.Enqueue(root); seen.Add(root);
            // With a core radius every ring joins at once, whether or not it touches the square.
            if (plan.CoreRadius > 0)
                for (int i = 0; i < plan.Streets.Count; i++)
                    if (plan.Streets[i].Kind == "ring" && seen.Add(i)) q.Enqueue(i);
            while (q.Count > 0)
            {
                int i = q.Dequeue(); net.Add(i); Street51 a = plan.Streets[i];
                for (int j = 0; j < plan.Streets.Count; j++)
                {
                    if (seen.Contains(j)) continue; Street51 b = plan.Streets[j];
                    // A road is never added by touch.
                    if (b.Kind == "road") continue;
                    if (Touch(a, b)) { seen.Add(j); q.Enqueue(j); }
                }
            }
            return net;
        }
        /// <summary>Whether two streets' edges come within the tolerance. Crossing counts as zero.</summary>
        public static bool Touch(Street51 a, Street51 b)
        {
            // Distance is measured between centre lines, so half of each width is added. Widths 3
            // and 4 join when the lines come within 4 m.
            return SegmentDistance(a.From, a.To, b.From, b.To) <= (a.Width + b.Width) / 2f + JoinTolerance;
        }
        /// <summary>Whether a plot door stands on a street of the network: the street is in the network and
        /// the door sits inside that street's width plus the plot gap.</summary>
        public static bool IsLinked(VillagePlan51 plan, Plot51 p, ICollection<int> network)
        {
            // The plot must name a street in the network; standing near a different networked
            // street does not count.
            if (p == null || p.Street < 0 || p.Street >= plan.Streets.Count || !network.Contains(p.Street)) return false;
            Street51 s = plan.Streets[p.Street];
            // Measured from the centre line, the door may stand up to half the width, the plot gap
            // and 0.05 m out.
            return VillagePlanner.DistToSegment(p.Door, s.From, s.To) <= s.Width / 2f + plan.Sizes.PlotGap + DoorTolerance;
        }
        /// <summary>The plots the network does not serve, in plot order.</summary>
        public static List<Plot51> Unlinked(VillagePlan51 plan)
        {
            HashSet<int> net = new HashSet<int>(Network(plan));
            return plan.Plots.Where(p => !IsLinked(plan, p, net)).ToList();
        }

        /// <summary>
        /// Links the village: moves every plot the heart's network does not serve to the nearest place it
        /// does, in order, each move counted against what the ones before it took.
        /// </summary>
        public static StreetLinks53_3 Link(VillagePlan51 plan, Func<float, float, float> h, VillageSizes51 sizes, float bound, bool towers)
        {
            StreetLinks53_3 links = new StreetLinks53_3();
            if (plan == null) return links;
            // No height function means flat ground at 0.
            if (h == null) h = (x, z) => 0f;
            List<int> net = Network(plan);
            links.Streets.AddRange(net);
            HashSet<int> netSet = new HashSet<int>(net);
            // The unlinked list is taken once, before any move.
            List<Plot51> unlinked = plan.Plots.Where(p => !IsLinked(plan, p, netSet)).ToList();
            links.Linked = plan.Plots.Count - unlinked.Count;
            foreach (Plot51 p in unlinked)
            {
                // IndexOf finds the plot itself, because drops earlier in the loop have shifted
                // it.
                int at = plan.Plots.IndexOf(p);
                // The old plot is out of the plan while Move searches, and it stays out when
                // nothing holds.
                plan.Plots.RemoveAt(at);
                // A moved plot keeps its place in the plan's order.
                Plot51 m = Move(plan, p, net, h, sizes, bound, towers);
                if (m == null) { links.Dropped.Add(p.Part); continue; } // nowhere that holds: the old plot is not put back
                m.Index = p.Index; plan.Plots.Insert(at, m);
                links.Moved.Add(p.Part);
            }
            // Indices are renumbered 1..n after drops. They stay contiguous, and the index copied
            // above lasts only until here.
            for (int i = 0; i < plan.Plots.Count; i++) plan.Plots[i].Index = i + 1;
            // A note is added only when something moved or dropped.
            if (links.Moved.Count > 0 || links.Dropped.Count > 0)
                plan.Notes.Add("P-VAMP-53 3 streets to the heart: " + links.Moved.Count.ToString(CultureInfo.InvariantCulture)
                    + " plot(s) moved onto a street joined to the centre (" + string.Join(", ", links.Moved) + "), "
                    + links.Dropped.Count.ToString(CultureInfo.InvariantCulture) + " dropped ("
                    + string.Join(", ", links.Dropped) + ")");
            return links;
        }
        /// <summary>Whether a plot stands inside the wall's inner margin; an unwalled plan holds every plot.</summary>
        internal static bool InsideWall(VillagePlan51 plan, Plot51 p, VillageSizes51 sizes)
        {
            if (!plan.Walled) return true;
            KitRect inner = plan.WallRect.Shrink(sizes.WallMargin);
            // Every corner must lie in the wall rect shrunk by the margin, with 0.001 m slack.
            return p.Corners().All(q => inner.Contains(q.X, q.Z, 0.001f));
        }
        static bool HitsTower(VillagePlan51 plan, Plot51 p, VillageSizes51 sizes)
        {
            Obb2 o = Obb2.Of(p.Centre, p.Width, p.Depth, p.Yaw, false);
            foreach (PieceVec t in plan.Towers)
                if (o.Overlaps(Obb2.Of(t, 4f + 2f * sizes.PlotGap, 4f + 2f * sizes.PlotGap, 0f, false))) return true;
            return false;
        }
        /// <summary>The nearest grid-aligned place beside a networked street that holds: it fits, stands inside
        /// the wall and off every tower, keeps the footprint and faces the street.</summary>
        static Plot51 Move(VillagePlan51 plan, Plot51 old, List<int> net, Func<float, float, float> h,
            VillageSizes51 sizes, float bound, bool towers)
        {
            float w = old.Width, d = old.Depth;
            Plot51 best = null; float bestDist = float.MaxValue;
            foreach (int si in net)
            {
                Street51 s = plan.Streets[si];
                // The square and roads never take a moved plot.
                if (s.Kind == "square" || s.Kind == "road") continue;
                // normal is the street direction turned a quarter in the floor; both sides are
                // tried.
                PieceVec along = s.Dir, normal = new PieceVec(along.Z, 0, -along.X);
                foreach (PieceVec side in new[] { normal, -normal })
                {
                    // The plot's near edge stands one plot gap off the street's edge.
                    float off = s.Width / 2f + sizes.PlotGap + d / 2f;
                    // Places start at the street's From and step by the grid. The 0.01 lets a plot
                    // end exactly at the street's end.
                    for (float t = w / 2f + sizes.PlotGap; t <= s.Length - w / 2f + 0.01f; t += sizes.Grid)
                    {
                        PieceVec centre = s.From + s.Dir * t + side * off;
                        float dist = KitMath.Flat(centre - old.Centre).Length;
                        // Distance is checked before the plot is built, so only nearer places pay
                        // for the fit tests. An equal distance keeps the earlier place.
                        if (dist >= bestDist) continue;
                        Plot51 p = VillagePlanner.MakePlot(plan, old.Role, old.Design, plan.Request.Biome, new PieceVec(centre.X, 0, centre.Z),
                            KitMath.YawOfForward(side), w, d, s, h, sizes);
                        if (!VillagePlanner.Fits(plan, p, h, sizes, bound, towers, true)) continue;
                        if (!InsideWall(plan, p, sizes)) continue;
                        if (HitsTower(plan, p, sizes)) continue;
                        best = p; bestDist = dist;
                    }
                }
            }
            return best;
        }
        /// <summary>Shortest distance between two segments in the floor, counting a cross as zero.</summary>
        public static float SegmentDistance(PieceVec a0, PieceVec a1, PieceVec b0, PieceVec b1)
        {
            // Floor segments that do not cross are nearest at an endpoint of one of them, so four
            // endpoint distances give the exact minimum.
            if (Cross(a0, a1, b0, b1)) return 0f;
            return Math.Min(Math.Min(VillagePlanner.DistToSegment(a0, b0, b1), VillagePlanner.DistToSegment(a1, b0, b1)),
                    Math.Min(VillagePlanner.DistToSegment(b0, a0, a1), VillagePlanner.DistToSegment(b1, a0, a1)));
        }
        static bool Cross(PieceVec a0, PieceVec a1, PieceVec b0, PieceVec b1)
        {
            float d1 = Orient(b0, b1, a0), d2 = Orient(b0, b1, a1), d3 = Orient(a0, a1, b0), d4 = Orient(a0, a1, b1);
            // Signs are strict, so a touch or a collinear overlap is not a cross. An endpoint then
            // lies on the other segment, and the distance is 0 anyway.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        /// <summary>
        /// This is twice the signed area of a, b, c. Its sign tells which side of a→b c lies on,
        /// and 0 means collinear.
        /// </summary>
        static float Orient(PieceVec a, PieceVec b, PieceVec c) { return (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X); }
    }
}
