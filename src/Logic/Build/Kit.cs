/*
 * Places catalogue pieces into a BuildResult and records how they join. Every placement ends in
 * PlaceAt, which rejects yaws off the 22.5 degree grid and appends the piece with its list
 * position as Index. It then links the piece's snap points to nearby snaps of earlier pieces,
 * found through a spatial hash, and adds its own snaps to that hash. The builders for walls,
 * floors, pillars, beams, arches, stairs, roofs, rooms, houses, palisades and furniture check
 * lengths and heights as whole piece multiples and turn snap-box corners into anchors for
 * PlaceAnchored; most then call RequireSnapped and record the overlaps they expect. Part and
 * FloorIndex are shared mutable state copied onto each piece at placement, and Ruin replays a
 * result into a fresh Kit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The building kit. A recipe composes pieces on the catalogue's snap points; the kit
    /// checks every join with a snap-point rule (two points' world distance within
    /// SnapTolerance) and records the links found. What the recipe commits to - the
    /// materials - is the catalogue's; everything else is arithmetic on its bounds.
    /// </summary>
    public sealed class Kit
    {
        /// <summary>
        /// Pieces already in the given result have their snaps hashed, so new placements can link
        /// to them. Links among those earlier pieces are not searched again. With no result given,
        /// the kit starts from an empty one.
        /// </summary>
        public Kit(Catalogue catalogue, BuildResult into = null)
        {
            // A null catalogue fails here rather than at the first Info call.
            Catalogue = catalogue ?? throw new ArgumentNullException("catalogue");
            Result = into ?? new BuildResult();
            foreach (PlacedPiece placed in Result.Pieces)
                Hash(placed);
        }

        public Catalogue Catalogue { get; }
        public BuildResult Result { get; }

        /// <summary>The recipe part each piece is attributed to.</summary>
        public string Part = "";

        /// <summary>The floor the pieces are for (0 ground, 1 upper, ...).</summary>
        public int FloorIndex = -1;

        /// <summary>Rounding for the snap and grid checks; yaws run on the 22.5 degree grid.</summary>
        public const float SnapTolerance = 0.01f;
        /// <summary>
        /// Every placed yaw must be a multiple of this within SnapTolerance, which gives 16
        /// headings per turn. A yaw of 45 passes, while 30 makes PlaceAt throw.
        /// </summary>
        public const float YawStep = 22.5f;

        /// <summary>The highest rise per step a climber's feet clear.</summary>
        public const float MaxStepRise = 0.7f;

        /// <summary>A stair may lean at most this far, in degrees.</summary>
        public const float MaxStairSlope = 45.5f;

        /// <summary>
        /// Space left between consecutive beds that BedRow lines up away from the head wall.
        /// </summary>
        public const float BedRowGap = 0.02f;
        /// <summary>
        /// BrazierIfFar adds a brazier only when a bed's flat distance to the fire is more than
        /// this many metres.
        /// </summary>
        public const float FarBed = 5f;
        /// <summary>
        /// Prefab that BrazierIfFar places beside a distant bed through FireIn.
        /// </summary>
        public const string BedBrazier = "piece_brazierfloor01";
        /// <summary>
        /// PlankSectionWidth always keeps at least this much width for the middle section before it
        /// gives whole logs to the sides.
        /// </summary>
        public const float PlankSectionMin = 4f;
        /// <summary>
        /// Archers' platform layout in metres. The deck top is this far above the wall foot. The
        /// deck starts ArcherGap54_3 in from the wall and runs ArcherDeckLength54_3 along it,
        /// ArcherDeckDepth54_3 deep. The ladder foot lies ArcherLadderRun54_3 before the deck
        /// start.
        /// </summary>
        public const float ArcherDeckTop54_3 = 2f;
        public const float ArcherGap54_3 = 1f;
        public const float ArcherDeckLength54_3 = 4f;
        public const float ArcherDeckDepth54_3 = 2f;
        public const float ArcherLadderRun54_3 = 2f;

        /// <summary>Gap between the walls and the furnishing that stands in the room.</summary>
        public const float FurnitureWallGap = 0.15f;
        /// <summary>
        /// Smallest clear gap Fits allows between a fire footprint and any other footprint.
        /// BrazierIfFar adds it to its side offset so the brazier passes that test.
        /// </summary>
        public const float FireClearance = 1f;

        /// <summary>The plank bridge: its width, planks per row, the plank piece and how far it sinks.</summary>
        public const float PlankBridgeWidth = 2f;
        /// <summary>
        /// Planks per row. PlankBridge spaces them 0.4 m apart, centred on the bridge line, at
        /// offsets -0.8, -0.4, 0, 0.4 and 0.8 m.
        /// </summary>
        public const int PlankBridgePlanks = 5;
        public const string PlankPrefab = "darkwood_beam";
        /// <summary>
        /// PlankBridge puts the point this far below the plank's bounds top onto the start height,
        /// so plank tops stand this much above the start point.
        /// </summary>
        public const float PlankLift = 0.02f;

        /// <summary>
        /// Reason texts stored with allowed overlaps or unsnapped records. They travel into the
        /// result as data alongside the pieces they explain.
        /// </summary>
        private const string SpiralCornerReason = "the next flight's foot rests on the corner landing, turned 45° (PolySpiral49A: the foot edge's outer end on the slab's far outer corner)";
        internal const string StepGableReason = "a roof slope or ridge cap ends in a stepped gable column (RECIPES.md, Gables; checks: gable-end)";
        internal const string KerbReason = "a kerb block laid from the side's line (a 22.5-degree side is not whole blocks long: the last block overlaps the one before it)";
        private const string CornerReason = "wall corner: both walls end on the crossing of their centre lines and overlap in a small square (RECIPES.md, Corners)";
        private const string PostReason = "corner post on the crossing of the wall centre lines (RECIPES.md, Corners)";
        private const string DoorOnFloorReason = "door standing on the floor's edge off the tile grid (door in the middle of a 4 m wall; RECIPES.md, Doors)";
        private const string LadderReason = "stepladder set against the wall, reaching the next floor (RECIPES.md, Stairs)";

        /// <summary>
        /// Counter behind NewBlock. It is shared by every block kind, so block names are unique
        /// within one kit.
        /// </summary>
        private int _blocks;
        /// <summary>
        /// Scale per piece index for props placed at a scale other than 1; a missing entry means
        /// scale 1. The snap link search in PlaceAt never reads it, so links use unscaled snaps.
        /// </summary>
        private readonly Dictionary<int, float> _scale49E = new Dictionary<int, float>();

        /// <summary>
        /// Every placement computes anchors from the catalogue's measured bounds, so this lookup
        /// insists on them. An empty name, or a piece without bounds, throws ArgumentException.
        /// </summary>
        public PieceInfo Info(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                throw new ArgumentException("kit: no piece given");
            PieceInfo info = Catalogue.Get(prefab);
            if (!info.HasBounds)
                throw new ArgumentException("kit: " + prefab + " has no measured geometry");
            return info;
        }

        /// <summary>
        /// Block names are the kind plus a running number. After NewBlock("wall") gives "wall#1",
        /// NewBlock("floor") gives "floor#2". All pieces of one builder call usually share one
        /// block name.
        /// </summary>
        internal string NewBlock(string kind)
        {
            return kind + "#" + (++_blocks).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places a free-standing piece: the prefab's pivot at the given world point under the
        /// given yaw. Snap links are found and recorded.
        /// </summary>
        internal PlacedPiece PlaceAt(string prefab, PieceVec pos, float yaw, string role,
                                     string block, int course = -1)
        {
            // Every placement in the kit funnels through here. The prefab must have measured
            // bounds, and the normalised yaw must sit on the 22.5 degree grid, or the call throws
            // before anything is recorded.
            PieceInfo info = Info(prefab);
            float y = KitMath.NormYaw(yaw);
            if (!KitMath.IsMultiple(y, YawStep, SnapTolerance))
            {
                throw new ArgumentException("kit: yaw "
                    + y.ToString(CultureInfo.InvariantCulture) + " of " + prefab
                    + " is not a multiple of " + YawStep);
            }

            // Index equals the piece's position in Result.Pieces. Link, RequireSnapped and Ruin
            // read pieces back by that index, so pieces are only ever appended. Part and
            // FloorIndex are copied from the kit's current values.
            PlacedPiece placed = new PlacedPiece
            {
                Index = Result.Pieces.Count,
                Prefab = prefab,
                Info = info,
                Pos = pos,
                Yaw = y,
                Role = role,
                Block = block,
                Part = Part ?? "",
                Floor = FloorIndex,
                Course = course,
            };
            // The piece is added first because Link reads neighbours through Result.Pieces. Link
            // runs before Hash, so the search sees only earlier pieces and each join is recorded
            // once, with the earlier piece as A.
            Result.Pieces.Add(placed);
            Link(placed);
            Hash(placed);
            return placed;
        }

        /// <summary>
        /// Places a piece at the given yaw so that its local-bounds anchor point lands on a
        /// world target: the piece's pivot sits the anchor's offset away, rotated.
        /// </summary>
        internal PlacedPiece PlaceAnchored(string prefab, float yaw, PieceVec localAnchor,
                                           PieceVec worldTarget, string role, string block,
                                           int course = -1)
        {
            // The pivot is the target minus the anchor rotated by the yaw. With yaw 0, an anchor
            // of (1,0,0) and a target of (5,0,5), the pivot lands at (4,0,5).
            return PlaceAt(prefab, worldTarget - KitMath.Rot(localAnchor, yaw), yaw, role,
                           block, course);
        }

        /// <summary>
        /// Places a piece against another through a named snap pair: the new piece's pivot is
        /// placed so its snap coincides with the other piece's, yaw free.
        /// </summary>
        public PlacedPiece PlaceOnSnap(PlacedPiece neighbour, string neighbourSnap,
                                       string prefab, string mySnap, float yaw, string role)
        {
            // Both snaps are looked up by name, and a missing name on either piece throws. The new
            // piece gets a block of its own and no course.
            SnapPoint theirs = neighbour.Info.Snap(neighbourSnap)
                ?? throw new ArgumentException("kit: " + neighbour.Prefab + " has no snap '"
                    + neighbourSnap + "'");
            SnapPoint mine = Info(prefab).Snap(mySnap)
                ?? throw new ArgumentException("kit: " + prefab + " has no snap '" + mySnap + "'");
            return PlaceAnchored(prefab, yaw, mine.Pos, neighbour.SnapWorld(theirs), role,
                                 NewBlock("snap"), course: -1);
        }

        /// <summary>
        /// Props (chests, pallets, rubble): no snaps, so the piece is set by its measured
        /// bottom on the given point.
        /// </summary>
        public PlacedPiece Prop(string prefab, PieceVec groundPoint, float yaw,
                                string role = "prop")
        {
            // Props rest on their measured bottom. BottomBelowPivot is added to the ground height
            // to get the pivot height. The piece still goes through the yaw check and the link
            // search.
            PieceInfo info = Info(prefab);
            return PlaceAt(prefab, groundPoint + new PieceVec(0f, info.BottomBelowPivot, 0f),
                           yaw, role, NewBlock("prop"));
        }

        /// <summary>Records that two pieces may overlap in space, with the reason.</summary>
        public void AllowOverlap(PlacedPiece a, PlacedPiece b, string reason)
        {
            // Overlaps are stored by piece index, so they only stay meaningful while those indices
            // refer to this result's piece list.
            Result.AddAllowed(a.Index, b.Index, reason);
        }

        /// <summary>
        /// A layout marker: kind, world position, yaw and data travel with it for the spawner.
        /// </summary>
        public LayoutMarker47 Marker(string type, PieceVec pos, float yaw = 0f,
                                     string data = "")
        {
            // The yaw is normalised and stored as the Y component of Rot. Floor is read from
            // FloorIndex at call time, so markers made while House builds a storey carry that
            // storey's number.
            LayoutMarker47 marker = new LayoutMarker47
            {
                Type = type,
                Pos = new float[] { pos.X, pos.Y, pos.Z },
                Rot = new float[] { 0f, KitMath.NormYaw(yaw), 0f },
                Data = data ?? "",
                Floor = FloorIndex,
            };
            Result.Markers.Add(marker);
            return marker;
        }

        // ----- the snap-point connection hash -----

        private const float HashCell = 0.05f;

        /// <summary>
        /// Maps a packed cell key to the snaps in that cell. Each entry is {piece index, snap index
        /// within that piece's Info.Snaps}.
        /// </summary>
        private readonly Dictionary<long, List<int[]>> _snapHash = new Dictionary<long, List<int[]>>();

        /// <summary>
        /// Packs three cell coordinates into 21 bits each. The mask keeps the low two's-complement
        /// bits of negative coordinates, so cells 2^21 apart share a key. Link checks the true
        /// distance, so such collisions only add candidates.
        /// </summary>
        private static long CellKey(long x, long y, long z)
        {
            return ((x & 0x1FFFFF) << 42) | ((y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
        }

        /// <summary>
        /// Uses floor, not truncation, so values just below zero fall in cell -1. For example,
        /// -0.01 gives -1 and 0.01 gives 0.
        /// </summary>
        private static long Q(float v)
        {
            return (long)Math.Floor(v / HashCell);
        }

        /// <summary>
        /// Adds each snap's world position to its cell. The position is taken at the moment of
        /// hashing, so later changes to the piece are not reflected in the hash.
        /// </summary>
        private void Hash(PlacedPiece p)
        {
            for (int i = 0; i < p.Info.Snaps.Count; i++)
            {
                PieceVec w = p.SnapWorld(p.Info.Snaps[i]);
                long key = CellKey(Q(w.X), Q(w.Y), Q(w.Z));
                List<int[]> bucket;
                if (!_snapHash.TryGetValue(key, out bucket))
                    _snapHash[key] = bucket = new List<int[]>();
                bucket.Add(new[] { p.Index, i });
            }
        }

        /// <summary>
        /// For each of this piece's snaps, finds snaps of earlier pieces within SnapTolerance and
        /// records a link for each match. Searching the 3x3x3 cells around the snap's own cell is
        /// enough: a cell is 0.05 m and the tolerance 0.01 m, so a match always lies in the same or
        /// an adjacent cell.
        /// </summary>
        private void Link(PlacedPiece p)
        {
            for (int s = 0; s < p.Info.Snaps.Count; s++)
            {
                SnapPoint mine = p.Info.Snaps[s];
                PieceVec w = p.SnapWorld(mine);
                long qx = Q(w.X), qy = Q(w.Y), qz = Q(w.Z);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            List<int[]> bucket;
                            if (!_snapHash.TryGetValue(CellKey(qx + dx, qy + dy, qz + dz), out bucket))
                                continue;
                            foreach (int[] hit in bucket)
                            {
                                // A piece never links to itself.
                                if (hit[0] == p.Index)
                                    continue;
                                PlacedPiece other = Result.Pieces[hit[0]];
                                SnapPoint theirs = other.Info.Snaps[hit[1]];
                                float d = other.SnapWorld(theirs).DistanceTo(w);
                                // Every pair within tolerance is recorded with both snap names and
                                // the measured distance. A snap that meets two others therefore
                                // gives two links.
                                if (d <= SnapTolerance)
                                    Result.AddLink(new SnapLink { A = other.Index, B = p.Index, SnapA = theirs.Name, SnapB = mine.Name, Distance = d });
                            }
                        }
            }
        }

        /// <summary>
        /// Every piece after the first must meet a snap point of a neighbour, unless it has no
        /// snaps, is already recorded as unsnapped, or the exemption gives a reason.
        /// </summary>
        internal void RequireSnapped(IList<PlacedPiece> pieces, string what,
                                     Func<PlacedPiece, string> exempt = null)
        {
            // The list's first piece is exempt, as the one the others are built onto. For the
            // rest, any connection counts, including one to a piece outside the list or one placed
            // earlier by another builder.
            for (int i = 1; i < pieces.Count; i++)
            {
                PlacedPiece p = pieces[i];
                // Pieces without snaps cannot join anything. Pieces already marked unsnapped keep
                // the reason they were first given.
                if (p.Info.Snaps.Count == 0 || Result.IsUnsnapped(p.Index)
                    || Result.ConnectionsOf(p.Index).Any())
                {
                    continue;
                }
                // The exemption returns a reason text or null. With a reason, the piece is
                // recorded as unsnapped; without one, the whole build fails with
                // InvalidOperationException.
                string reason = exempt?.Invoke(p);
                if (reason != null)
                    Result.AddUnsnapped(p.Index, reason);
                else
                    throw new InvalidOperationException("kit: " + what + ": " + p + " does not meet a "
                        + "snap point of its neighbour");
            }
        }

        /// <summary>
        /// Doors and windows in a wall whose snap points lie on its faces can't meet a snap
        /// point; they are exempted with a reason. The walls beside them are checked as usual.
        /// </summary>
        internal static Func<PlacedPiece, string> FaceSnappedOpenings(bool bonded)
        {
            // Only bonded walls, whose course snaps lie off the centre plane, exempt their door
            // and window pieces. In any other wall those pieces must meet a snap like every other
            // wall piece.
            return p => bonded && (p.Role == "door" || p.Role == "window")
                ? p.Prefab + " in a wall whose snap points lie on its faces: no snap point can meet the "
                    + p.Role + "'s; placed on the opening from the wall line"
                : null;
        }

        // =====================================================================
        // Pieces on the grid (yaw in multiples of 22.5, snap points on the piece's own faces).
        // =====================================================================

        /// <summary>A snap span measured off the piece's own snap points (width, height, depth).</summary>
        internal static float SpanX(PieceInfo p) { return p.SnapSpan(0); }
        internal static float SpanY(PieceInfo p) { return p.SnapSpan(1); }
        internal static float SpanZ(PieceInfo p) { return p.SnapSpan(2); }

        internal static bool Near(float a, float b, float tol = SnapTolerance)
        {
            return Math.Abs(a - b) <= tol;
        }

        /// <summary>
        /// Returns every snap within SnapTolerance of the lowest snap height, so a bottom edge with
        /// slightly uneven snaps still counts as one layer. Min throws on an empty snap list, so
        /// callers need a piece that has snaps.
        /// </summary>
        internal static IEnumerable<SnapPoint> Lowest(PieceInfo p)
        {
            float y = p.Snaps.Min(s => s.Pos.Y);
            return p.Snaps.Where(s => Near(s.Pos.Y, y));
        }

        internal static IEnumerable<SnapPoint> Highest(PieceInfo p)
        {
            float y = p.Snaps.Max(s => s.Pos.Y);
            return p.Snaps.Where(s => Near(s.Pos.Y, y));
        }

        /// <summary>
        /// Average position of the given snaps, used as one anchor for a whole edge or face. An
        /// empty sequence throws in Average.
        /// </summary>
        internal static PieceVec Mean(IEnumerable<SnapPoint> s)
        {
            var list = s.ToList();
            return new PieceVec(list.Average(x => x.Pos.X), list.Average(x => x.Pos.Y), list.Average(x => x.Pos.Z));
        }

        /// <summary>
        /// The snap at the extreme of a direction, among snaps already filtered to a layer.
        /// The secondary direction picks among snaps that tie on the first.
        /// </summary>
        internal static SnapPoint Extreme(IEnumerable<SnapPoint> snaps, float yaw,
                                          PieceVec dir, PieceVec dir2)
        {
            // Ranks snaps by how far their rotated position reaches along dir. All snaps within
            // SnapTolerance of the best count as tied, and among those the one reaching farthest
            // along dir2 wins. With dir2 pointing up, a tie along an eave edge picks the higher
            // snap.
            var list = snaps.ToList();
            float best = list.Max(s => KitMath.Dot(KitMath.Rot(s.Pos, yaw), dir));
            return list.Where(s => KitMath.Dot(KitMath.Rot(s.Pos, yaw), dir) >= best - SnapTolerance)
                       .OrderByDescending(s => KitMath.Dot(KitMath.Rot(s.Pos, yaw), dir2))
                       .First();
        }

        /// <summary>The piece's snap box (its snap span where it has snaps, else its measured bounds).</summary>
        internal static PieceBox SnapBox(PieceInfo p)
        {
            return KitMath.SnapBox(p);
        }

        private static void Need(bool ok, string message)
        {
            if (!ok)
                throw new ArgumentException("kit: " + message);
        }

        /// <summary>
        /// Formats numbers for messages with at most three decimals in the invariant culture. For
        /// example, 1.5 gives "1.5", 2 gives "2" and 0.12345 gives "0.123".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // =====================================================================
        // Walls
        // =====================================================================

        public WallResult Wall(PieceVec from, PieceVec to, float height, KitMaterial mat,
                               params WallOpening[] openings)
        {
            // A null openings array counts as no openings. A free-standing wall checks its own
            // snaps at the end; ring builders call WallCore in ring mode instead and check all
            // sides together.
            return WallCore(from, to, height, mat, openings ?? new WallOpening[0], false, null);
        }

        internal WallResult WallCore(PieceVec from, PieceVec to, float height, KitMaterial mat,
                                     IList<WallOpening> openings, bool ring, string course)
        {
            // A wall must be level, because its course pieces are laid upward from from.Y.
            Need(Near(from.Y, to.Y), "a wall must be level (from.y = to.y)");
            PieceVec dir = KitMath.Unit(KitMath.Flat(to - from));
            float length = KitMath.Flat(to - from).Length;
            Need(length > 0.1f, "wall too short");
            // outward is dir turned a quarter in the ground plane; for dir (1,0,0) it is (0,0,-1).
            // Every wall piece faces it, so the wall direction must give a yaw on the 22.5 degree
            // grid.
            PieceVec outward = new PieceVec(dir.Z, 0f, -dir.X);
            float yaw = KitMath.YawOfForward(outward);
            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance),
                 "wall direction gives yaw " + F(yaw) + ", not a multiple of 22.5");

            // Resolve works on clones. Centres found below are written to the copies, and the
            // caller's openings stay unchanged.
            List<WallOpening> resolved = openings.Select(o => Resolve(o, mat)).ToList();
            // Ring builders pass one course for all sides so the courses line up at the corners. A
            // lone wall takes the first course that fits its height and openings.
            string coursePrefab = course ?? ChooseCourse(mat, height, resolved);
            PieceInfo courseInfo = Info(coursePrefab);
            // Openings without a centre are placed in list order, and each one only sees those
            // already placed. Earlier openings therefore get the spots nearest the middle.
            for (int i = 0; i < resolved.Count; i++)
            {
                if (float.IsNaN(resolved[i].Centre))
                    resolved[i].Centre = FindCentre(length, height, courseInfo, mat, resolved, i, ring);
            }

            string error;
            // A null plan means the height or the openings cannot be filled with whole pieces.
            // PlanWall's error text becomes the exception message.
            List<Seg> segs = PlanWall(length, height, courseInfo, mat, resolved, ring, out error);
            Need(segs != null, error);

            string block = NewBlock("wall");
            // InnerFace is the distance from the wall line to the course piece's inner face, taken
            // as minus its bounds' minimum Z. Room keeps the largest of these to hold furniture
            // off the walls.
            WallResult result = new WallResult
            {
                Block = block,
                From = from,
                To = to,
                Dir = dir,
                Outward = outward,
                Length = length,
                Yaw = yaw,
                BaseY = from.Y,
                Height = height,
                CoursePiece = coursePrefab,
                Openings = resolved,
                InnerFace = -courseInfo.Bounds.Min.Z,
                Material = mat,
            };

            foreach (Seg seg in segs)
            {
                PieceBox box = SnapBox(Info(seg.Prefab));
                // Each segment puts its snap-box corner (maximum X, bottom, mid-depth) on the
                // point seg.A metres along the wall, at seg.Y above the wall base.
                PieceVec anchor = new PieceVec(box.Max.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f);
                // Segments are measured from from along dir, so seg.A can be negative or beyond
                // the length when a bonded ring course starts or ends past the corner.
                PieceVec target = from + dir * seg.A + KitMath.Up * seg.Y;
                PlacedPiece wall = PlaceAnchored(seg.Prefab, yaw, anchor, target, "wall", block, seg.Course);
                result.Walls.Add(wall);
                result.Pieces.Add(wall);
            }

            foreach (WallOpening o in resolved)
            {
                if (o.Prefab == null)
                    continue;
                PieceInfo info = Info(o.Prefab);
                PieceBox box = SnapBox(info);
                PieceVec anchor = new PieceVec(box.Max.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f);
                float left = o.Centre - o.Width / 2f;
                float right = o.Centre + o.Width / 2f;
                if (o.Kind == "door" || o.Kind == "gate")
                {
                    // A paired door has two leaves. The first is anchored at the opening's start
                    // edge. The second is turned 180 degrees and anchored at the end edge, so the
                    // two leaves mirror each other across the opening.
                    if (o.Leaves == 2)
                    {
                        PlacedPiece first = PlaceAnchored(o.Prefab, yaw, anchor, from + dir * left + KitMath.Up * o.Bottom, "door", block);
                        PlacedPiece second = PlaceAnchored(o.Prefab, yaw + 180f, anchor, from + dir * right + KitMath.Up * o.Bottom, "door", block);
                        result.Doors.Add(first);
                        result.Doors.Add(second);
                        result.Pieces.Add(first);
                        result.Pieces.Add(second);
                    }
                    else
                    {
                        // A single leaf is anchored at the opening's start edge, at the opening's
                        // bottom.
                        PlacedPiece door = PlaceAnchored(o.Prefab, yaw, anchor, from + dir * left + KitMath.Up * o.Bottom, "door", block);
                        result.Doors.Add(door);
                        result.Pieces.Add(door);
                    }
                }
                else
                {
                    float paneWidth = SpanX(info);
                    float paneHeight = SpanY(info);
                    // Windows are tiled with panes. across and up count pane spans in the
                    // opening's width and height, and each pane steps one span along or up from
                    // the opening's lower start corner.
                    int across = KitMath.Count(o.Width, paneWidth);
                    int up = KitMath.Count(o.Height, paneHeight);
                    for (int row = 0; row < up; row++)
                    {
                        for (int col = 0; col < across; col++)
                        {
                            PlacedPiece window = PlaceAnchored(o.Prefab, yaw, anchor,
                                from + dir * (left + col * paneWidth) + KitMath.Up * (o.Bottom + row * paneHeight),
                                "window", block);
                            result.Windows.Add(window);
                            result.Pieces.Add(window);
                        }
                    }
                }
            }

            // A wall is bonded when its course piece has snaps off the centre plane, that is, on
            // its faces. This flag decides both the door and window exemption and the staggered
            // courses in PlanWall.
            result.Bonded = courseInfo.Snaps.Any(s => Math.Abs(s.Pos.Z) > SnapTolerance);
            // Ring walls skip the check here, because a side's end pieces may only join sides
            // built after it. The ring builder checks all sides together.
            if (!ring)
                RequireSnapped(result.Pieces, "wall", FaceSnappedOpenings(result.Bonded));
            return result;
        }

        private WallOpening Resolve(WallOpening o, KitMaterial mat)
        {
            // Works on a clone and fills in prefab, width, height and bottom, with separate rules
            // for doors and gates, windows, and bare doorways. Any size the caller gave is checked
            // against the piece.
            WallOpening r = o.Clone();
            if (o.Kind == "door" || o.Kind == "gate")
            {
                // A door or gate without a prefab of its own takes the material's gate or door. A
                // material without one fails with a message naming it.
                r.Prefab = o.Prefab ?? (o.Kind == "gate" ? mat.Gate : mat.Door);
                Need(r.Prefab != null, mat.Name + " has no " + o.Kind);
                PieceInfo door = Info(r.Prefab);
                Need(door.Door != null, r.Prefab + " is not a door in the catalogue");
                // A door with a pairing is laid as two leaves, so the opening is two leaf spans
                // wide; a 1 m leaf with a pairing needs a 2 m opening.
                r.Leaves = door.Door.Pairing != null ? 2 : 1;
                float width = SpanX(door) * r.Leaves;
                float height = SpanY(door);
                // NaN means take the door's own size. A width or height the caller did give must
                // match the door's snap span within SnapTolerance.
                Need(float.IsNaN(o.Width) || Near(o.Width, width),
                     r.Prefab + " needs an opening " + F(width) + " m wide, not " + F(o.Width));
                Need(float.IsNaN(o.Height) || Near(o.Height, height),
                     r.Prefab + " needs an opening " + F(height) + " m high, not " + F(o.Height));
                // The leaf's opening width times the number of leaves must fit the opening within
                // SnapTolerance, and its opening height within 5 cm.
                Need(door.Door.OpeningWidth * r.Leaves <= width + SnapTolerance,
                     r.Prefab + "'s leaf (" + F(door.Door.OpeningWidth) + " m) is wider than its opening");
                Need(door.Door.OpeningHeight <= height + 0.05f,
                     r.Prefab + "'s leaf (" + F(door.Door.OpeningHeight) + " m) is taller than its opening");
                r.Width = width;
                r.Height = height;
                r.Bottom = float.IsNaN(o.Bottom) ? 0f : o.Bottom;
            }
            else if (o.Kind == "window")
            {
                r.Prefab = o.Prefab ?? mat.Window;
                // A window without a pane prefab becomes an open hole. Unless given, it is 1 by 1
                // m with its bottom 1 m above the wall base.
                if (r.Prefab == null)
                {
                    r.Width = float.IsNaN(o.Width) ? 1f : o.Width;
                    r.Height = float.IsNaN(o.Height) ? 1f : o.Height;
                    r.Bottom = float.IsNaN(o.Bottom) ? 1f : o.Bottom;
                }
                else
                {
                    PieceInfo pane = Info(r.Prefab);
                    bool wallPane = pane.Category == "wall";
                    float wallWidth = SpanX(Info(mat.Walls[0]));
                    // The default width is as many whole panes as fit in one span of the
                    // material's first wall piece, but at least one pane. A 2 m wall piece with
                    // 0.9 m panes gives 1.8 m; with 2.5 m panes it gives 2.5 m.
                    float width = Math.Max(SpanX(pane), (float)Math.Floor(wallWidth / SpanX(pane) + 0.001f) * SpanX(pane));
                    r.Width = float.IsNaN(o.Width) ? width : o.Width;
                    r.Height = float.IsNaN(o.Height) ? SpanY(pane) : o.Height;
                    // Panes in the wall category stand on the wall base by default, other panes 1
                    // m up. Any width or height must be a whole number of panes.
                    r.Bottom = float.IsNaN(o.Bottom) ? (wallPane ? 0f : 1f) : o.Bottom;
                    Need(KitMath.IsMultiple(r.Width, SpanX(pane), SnapTolerance) && KitMath.IsMultiple(r.Height, SpanY(pane), SnapTolerance),
                         r.Prefab + " fills openings of " + F(SpanX(pane)) + " x " + F(SpanY(pane)) + " m");
                }
            }
            else
            {
                // Any other kind is a bare doorway with no piece, so its width and height must be
                // given. Its bottom defaults to the wall base.
                Need(!float.IsNaN(o.Width) && !float.IsNaN(o.Height), "a doorway needs a width and a height");
                r.Prefab = null;
                r.Bottom = float.IsNaN(o.Bottom) ? 0f : o.Bottom;
            }
            return r;
        }

        internal string ChooseCourse(KitMaterial mat, float height, IEnumerable<WallOpening> resolved)
        {
            // Returns the first of the material's wall pieces whose snap height divides the wall
            // height and every opening's bottom and top, so no opening edge falls inside a course.
            // With 2 m and 1 m pieces listed in that order, a 4 m wall with a window from 1 m to 2
            // m takes the 1 m piece. Throws when none fits.
            List<WallOpening> list = resolved.ToList();
            foreach (string wall in mat.Walls)
            {
                float h = SpanY(Info(wall));
                if (KitMath.IsMultiple(height, h, SnapTolerance)
                    && list.All(o => KitMath.IsMultiple(o.Bottom, h, SnapTolerance) && KitMath.IsMultiple(o.Bottom + o.Height, h, SnapTolerance)))
                {
                    return wall;
                }
            }
            throw new ArgumentException("kit: no " + mat.Name + " wall course fits a height of " + F(height) + " m with these openings");
        }

        private float FindCentre(float L, float height, PieceInfo course, KitMaterial mat,
                                 List<WallOpening> res, int i, bool ring)
        {
            // Tries centres in half-metre steps out from the middle, in the order mid, mid+0.5,
            // mid-0.5, mid+1, mid-1 and so on. It keeps the candidate whose trial plan needs the
            // fewest pieces other than the course piece; ties keep the earlier, more central one.
            WallOpening o = res[i];
            float mid = L / 2f;
            float best = float.NaN;
            int fewest = int.MaxValue;
            // On the first pass, the margin keeps openings half the course piece's depth away from
            // each end. A course piece with neither collider nor renderer has no margin.
            float margin = course.HasCollider || course.HasRenderer ? course.Bounds.Size.Z / 2f : 0f;
            // The second pass, without the margin, runs only when the first pass found nothing.
            for (int pass = 0; pass < 2 && float.IsNaN(best); pass++)
            {
                for (int step = 0; step <= (int)(L * 2f) + 1; step++)
                {
                    float c = mid + (step % 2 == 1 ? 1 : -1) * 0.5f * ((step + 1) / 2);
                    // Candidates must lie within the wall, with 1 mm allowed.
                    if (c - o.Width / 2f < -0.001f || c + o.Width / 2f > L + 0.001f)
                        continue;
                    if (pass == 0 && (c - o.Width / 2f < margin - 0.001f || c + o.Width / 2f > L - margin + 0.001f))
                        continue;
                    // The candidate is written into the opening itself so PlanWall sees it. At the
                    // end the opening holds the best centre, or NaN if the search failed.
                    o.Centre = c;
                    // Rejects a candidate that overlaps an already placed opening by more than 1
                    // mm. Two 1 m openings may sit with their centres 1 m apart.
                    if (res.Where((x, j) => j != i && !float.IsNaN(x.Centre))
                           .Any(x => Math.Abs(x.Centre - c) < (x.Width + o.Width) / 2f - 0.001f))
                        continue;
                    // The trial plan includes this opening and those placed before it. Openings
                    // still without a centre are left out.
                    List<WallOpening> placed = res.Where(x => !float.IsNaN(x.Centre)).ToList();
                    string error;
                    List<Seg> plan = PlanWall(L, height, course, mat, placed, ring, out error);
                    if (plan == null)
                        continue;
                    // odd counts narrow fill pieces, so the chosen spot leaves whole course pieces
                    // beside the opening wherever that is possible.
                    int odd = plan.Count(s => s.Prefab != course.Name);
                    if (odd < fewest)
                    {
                        fewest = odd;
                        best = c;
                    }
                }
            }
            o.Centre = best;
            if (!float.IsNaN(best))
                return best;
            throw new ArgumentException("kit: no place on a " + F(L) + " m " + mat.Name + " wall for a " + F(o.Width) + " m " + o.Kind);
        }

        internal List<Seg> PlanWall(float L, float height, PieceInfo course, KitMaterial mat,
                                    IList<WallOpening> ops, bool ring, out string error)
        {
            error = null;
            // Lays out each course from left to right. Stretches between openings take whole
            // course pieces on a grid set by the course's phase, with narrow pieces at the stretch
            // ends. Returns null with an error text when something cannot be filled.
            float W = SpanX(course);
            float H = SpanY(course);
            if (!KitMath.IsMultiple(height, H, SnapTolerance))
            {
                error = "wall height " + F(height) + " is not a multiple of " + course.Name + "'s " + F(H) + " m";
                return null;
            }
            // For a bonded course, offset is how far its face snaps sit from the centre plane.
            // Openings may reach that far past either end, and ring courses shift their start by
            // it.
            bool bonded = course.Snaps.Any(s => Math.Abs(s.Pos.Z) > SnapTolerance);
            float offset = bonded ? course.Snaps.Max(s => Math.Abs(s.Pos.Z)) : 0f;
            // The narrow piece is the first in the material's list whose height divides the course
            // height and that is narrower than the course piece. Without one, any stretch that is
            // not whole course pieces fails.
            PieceInfo narrow = mat.Narrow.Select(Info)
                .FirstOrDefault(x => KitMath.IsMultiple(H, SpanY(x), SnapTolerance) && SpanX(x) < W - SnapTolerance);
            float nW = narrow == null ? 0f : SpanX(narrow);
            float nH = narrow == null ? 0f : SpanY(narrow);

            foreach (WallOpening o in ops)
            {
                // Every opening must lie within the wall widened by offset at both ends, and must
                // not rise above the wall top.
                if (o.Centre - o.Width / 2f < -offset - 0.001f || o.Centre + o.Width / 2f > L + offset + 0.001f)
                {
                    error = o.Kind + " at " + F(o.Centre) + " does not fit in the " + F(L) + " m wall";
                    return null;
                }
                if (o.Bottom + o.Height > height + 0.001f)
                {
                    error = o.Kind + " is taller than the wall";
                    return null;
                }
            }

            var segs = new List<Seg>();
            int courses = KitMath.Count(height, H);
            for (int k = 0; k < courses; k++)
            {
                float yb = k * H;
                float start = 0f;
                float end = L;
                float phase = 0f;
                // In a ring, bonded courses alternately start offset before the wall's start and
                // offset after it, so every other course overlaps the crossing wall at each
                // corner. The grid phase follows the start.
                if (bonded && ring)
                {
                    start = k % 2 == 0 ? -offset : offset;
                    end = start + L;
                    phase = start;
                }
                else if (bonded && narrow != null && k % 2 == 1)
                {
                    // A lone bonded wall with a narrow piece shifts every odd course by one narrow
                    // width to stagger the joints. Narrow pieces then make up the ends of those
                    // courses.
                    phase = nW;
                }

                // Openings crossing this course are those that overlap its height band by more
                // than 1 mm. Their edges become gaps, sorted by their start.
                List<WallOpening> crossing = ops.Where(o => o.Bottom < yb + H - 0.001f && o.Bottom + o.Height > yb + 0.001f).ToList();
                List<float[]> gaps = crossing.Select(o => new[] { o.Centre - o.Width / 2f, o.Centre + o.Width / 2f })
                                             .OrderBy(x => x[0]).ToList();
                foreach (WallOpening o in crossing)
                {
                    // An opening must cover the whole band of every course it crosses; a 1 m
                    // window bottom inside a 2 m course is rejected. ChooseCourse picks courses so
                    // this does not happen.
                    if (o.Bottom > yb + 0.001f || o.Bottom + o.Height < yb + H - 0.001f)
                    {
                        error = o.Kind + " edge is inside a " + F(H) + " m course";
                        return null;
                    }
                }

                // at walks along the course. Each stretch runs from at to the next gap's start,
                // and then at jumps past the gap. A zero-width gap at end closes the last stretch.
                float at = start;
                foreach (float[] gap in gaps.Concat(new[] { new[] { end, end } }))
                {
                    // Stretches of 1 mm or less, such as between two touching openings, are
                    // skipped.
                    float stop = Math.Min(gap[0], end);
                    if (stop - at > 0.001f
                        && !Fill(at, stop, phase, W, course.Name, nW, nH, H, narrow?.Name, yb, k, segs, out error))
                    {
                        return null;
                    }
                    // Max keeps at from moving backwards when gaps overlap.
                    at = Math.Max(at, gap[1]);
                }
            }
            return segs;
        }

        private static bool Fill(float s, float e, float phase, float W, string full, float nW, float nH,
                                 float H, string narrow, float yb, int k, List<Seg> segs, out string error)
        {
            // a is the first point at or after s on the grid phase + n·W; the 0.001 keeps a
            // stretch that already starts on the grid from skipping a step. With phase 0, W = 2
            // and s = 0.5, a is 2, so the first 1.5 m goes to narrow pieces.
            float a = phase + (float)Math.Ceiling((s - phase) / W - 0.001f) * W;
            // Narrow pieces fill from s to the first grid point, or to e when the stretch ends
            // before it.
            if (!FillNarrow(s, Math.Min(a, e), nW, nH, H, narrow, yb, k, segs, out error))
                return false;
            // Whole course pieces follow for as long as they fit, with 1 mm to spare.
            while (a + W <= e + 0.001f)
            {
                segs.Add(new Seg { A = a, Y = yb, Prefab = full, Course = k });
                a += W;
            }
            // When the stretch is shorter than one step to the grid, a stays beyond e. Max then
            // keeps the tail call empty, and it returns true.
            return FillNarrow(Math.Max(a, s), e, nW, nH, H, narrow, yb, k, segs, out error);
        }

        private static bool FillNarrow(float s, float e, float nW, float nH, float H, string narrow,
                                       float yb, int k, List<Seg> segs, out string error)
        {
            error = null;
            // A gap of 1 mm or less counts as filled.
            float gap = e - s;
            if (gap <= 0.001f)
                return true;
            // The gap must be a whole number of narrow widths. A 1.5 m gap with 0.5 m narrow
            // pieces takes three columns; a 1.2 m gap fails.
            if (narrow == null || !KitMath.IsMultiple(gap, nW, SnapTolerance))
            {
                error = "a " + F(gap) + " m gap in course " + k + " cannot be filled ("
                    + (narrow == null ? "no narrow piece" : narrow + " is " + F(nW) + " m") + ")";
                return false;
            }
            // Narrow pieces may be lower than the course, so they are stacked to its full height.
            // A 2 m course of 1 m narrow pieces gets two per column, all tagged with the course
            // index.
            int across = KitMath.Count(gap, nW);
            int up = KitMath.Count(H, nH);
            for (int d = 0; d < across; d++)
                for (int f = 0; f < up; f++)
                    segs.Add(new Seg { A = s + d * nW, Y = yb + f * nH, Prefab = narrow, Course = k });
            return true;
        }

        // =====================================================================
        // Floors, pillars, beams, railings, arches
        // =====================================================================

        public FloorResult Floor(KitRect rect, float level, KitMaterial mat, IList<KitRect> holes = null)
        {
            // Rectangle floors use the material's floor piece.
            return Floor(RectPolygon(rect), level, mat.Floor, holes);
        }

        /// <summary>
        /// The corners go round the rectangle from (X0,Z0) through (X1,Z0) and (X1,Z1) to (X0,Z1),
        /// at height 0. Room walks its walls in the same order.
        /// </summary>
        public static PieceVec[] RectPolygon(KitRect rect)
        {
            return new PieceVec[]
            {
                new PieceVec(rect.X0, 0f, rect.Z0), new PieceVec(rect.X1, 0f, rect.Z0),
                new PieceVec(rect.X1, 0f, rect.Z1), new PieceVec(rect.X0, 0f, rect.Z1),
            };
        }

        public FloorResult Floor(IList<PieceVec> polygon, float level, string prefab, IList<KitRect> holes = null)
        {
            // Tiles the polygon's bounding box from its minimum corner, on the piece's own snap
            // spans, and keeps only cells lying wholly inside. The grid is tied to the polygon,
            // not to world coordinates.
            PieceInfo info = Info(prefab);
            float tx = SpanX(info);
            float tz = SpanZ(info);
            // A piece without floor snaps gives no tile size to lay out.
            Need(tx > 0.1f && tz > 0.1f, prefab + " has no floor snap points");
            float minX = polygon.Min(p => p.X);
            float minZ = polygon.Min(p => p.Z);
            float maxX = polygon.Max(p => p.X);
            float maxZ = polygon.Max(p => p.Z);
            PieceBox box = SnapBox(info);
            // Each tile's snap-box corner at minimum X and Z and at its top goes onto the cell's
            // minimum corner at the given level. So level is the height of the tiles' top snaps.
            PieceVec anchor = new PieceVec(box.Min.X, box.Max.Y, box.Min.Z);
            string block = NewBlock("floor");
            // Surface is where the tiles' bounds top ends up. With top snaps at 0 and bounds
            // reaching 0.1, it is level plus 0.1.
            FloorResult result = new FloorResult
            {
                Block = block,
                Level = level,
                TileX = tx,
                TileZ = tz,
                Prefab = prefab,
                Surface = level + info.Bounds.Max.Y - box.Max.Y,
            };
            // Only whole tiles are counted; a 5 m side with 2 m tiles gets two tiles and leaves a
            // 1 m strip bare.
            int nx = (int)Math.Floor((maxX - minX) / tx + 0.001f);
            int nz = (int)Math.Floor((maxZ - minZ) / tz + 0.001f);
            for (int z = 0; z < nz; z++)
            {
                for (int x = 0; x < nx; x++)
                {
                    KitRect cell = new KitRect(minX + x * tx, minZ + z * tz, minX + (x + 1) * tx, minZ + (z + 1) * tz);
                    // A cell needs its four corners and its centre inside the polygon. Points on
                    // the boundary count as inside, so cells along a rectangle's edge are kept.
                    if (!(Inside(polygon, cell.X0, cell.Z0) && Inside(polygon, cell.X1, cell.Z0)
                          && Inside(polygon, cell.X1, cell.Z1) && Inside(polygon, cell.X0, cell.Z1)
                          && Inside(polygon, cell.CentreX, cell.CentreZ)))
                        continue;
                    // A cell overlapping a hole by more than SnapTolerance stays empty and is
                    // listed in Holes instead.
                    if (holes != null && holes.Any(h => h.Overlaps(cell, SnapTolerance)))
                    {
                        result.Holes.Add(cell);
                    }
                    else
                    {
                        PlacedPiece tile = PlaceAnchored(prefab, 0f, anchor, new PieceVec(cell.X0, level, cell.Z0), "floor", block);
                        result.Pieces.Add(tile);
                        result.Cells.Add(cell);
                    }
                }
            }
            // Tiles meet at their edge snaps; any tile after the first that touches none fails the
            // build.
            RequireSnapped(result.Pieces, "floor");
            return result;
        }

        private static bool Inside(IList<PieceVec> poly, float x, float z)
        {
            // Even-odd test: a ray is cast towards +X and edge crossings are counted. A point
            // within 1 mm of an edge's line and inside that edge's extent returns true at once, so
            // boundary points count as inside.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                PieceVec a = poly[i];
                PieceVec b = poly[j];
                if (Math.Abs((b.X - a.X) * (z - a.Z) - (b.Z - a.Z) * (x - a.X)) < 0.001f
                    && x >= Math.Min(a.X, b.X) - 0.001f && x <= Math.Max(a.X, b.X) + 0.001f
                    && z >= Math.Min(a.Z, b.Z) - 0.001f && z <= Math.Max(a.Z, b.Z) + 0.001f)
                {
                    return true;
                }
                // The comparison counts a vertex lying exactly at the ray height for only one of
                // its two edges, so it does not flip the result twice.
                if ((a.Z > z) != (b.Z > z) && x < (b.X - a.X) * (z - a.Z) / (b.Z - a.Z) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        public List<PlacedPiece> Pillar(PieceVec basePoint, float height, KitMaterial mat)
        {
            return Pillar(basePoint, height, mat.Pillar, "post");
        }

        public List<PlacedPiece> Pillar(PieceVec basePoint, float height, string prefab, string role = "post")
        {
            // Stacks the prefab from basePoint in steps of its snap height, and the height must be
            // whole steps. The mean of each piece's lowest snaps lands on the top of the piece
            // below; a 4 m pillar of 2 m pieces has pieces at 0 and 2 m.
            PieceInfo info = Info(prefab);
            float step = SpanY(info);
            Need(step > 0.1f && KitMath.IsMultiple(height, step, SnapTolerance),
                 prefab + " stacks in " + F(step) + " m, not to " + F(height) + " m");
            PieceVec anchor = Mean(Lowest(info));
            string block = NewBlock("pillar");
            var pieces = new List<PlacedPiece>();
            for (int i = 0; i < KitMath.Count(height, step); i++)
                pieces.Add(PlaceAnchored(prefab, 0f, anchor, basePoint + KitMath.Up * (i * step), role, block));
            RequireSnapped(pieces, "pillar");
            return pieces;
        }

        public List<PlacedPiece> Beam(PieceVec from, PieceVec to, KitMaterial mat)
        {
            return Beam(from, to, mat.Beam);
        }

        /// <summary>
        /// A beam runs level from from to to in whole snap spans. The anchor is the centre of the
        /// snaps on the piece's minimum-X end, so the first piece's end sits on from.
        /// </summary>
        public List<PlacedPiece> Beam(PieceVec from, PieceVec to, string prefab)
        {
            Need(Near(from.Y, to.Y), "a beam must be level");
            PieceInfo info = Info(prefab);
            PieceBox box = SnapBox(info);
            // Snaps whose X equals the snap box's minimum form the end face. An empty face makes
            // Average throw.
            List<SnapPoint> end = info.Snaps.Where(s => Near(s.Pos.X, box.Min.X)).ToList();
            PieceVec anchor = new PieceVec(box.Min.X, end.Average(s => s.Pos.Y), end.Average(s => s.Pos.Z));
            return LineRun(prefab, from, to, anchor, "beam", "beam");
        }

        public List<PlacedPiece> Railing(PieceVec from, PieceVec to, KitMaterial mat)
        {
            return Railing(from, to, mat.Railing);
        }

        public List<PlacedPiece> Railing(PieceVec from, PieceVec to, string prefab)
        {
            Need(Near(from.Y, to.Y), "a railing must be level");
            PieceBox box = SnapBox(Info(prefab));
            return LineRun(prefab, from, to, new PieceVec(box.Min.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f), "railing", "railing");
        }

        private List<PlacedPiece> LineRun(string prefab, PieceVec from, PieceVec to, PieceVec anchor, string role, string kind)
        {
            // Shared by beams, railings and full arches. The flat length must be whole snap spans
            // and the direction must give a grid yaw; pieces are then laid end to end, each one
            // span further along.
            float span = SpanX(Info(prefab));
            PieceVec flat = KitMath.Flat(to - from);
            float length = flat.Length;
            Need(span > 0.1f && KitMath.IsMultiple(length, span, SnapTolerance),
                 "a " + F(length) + " m " + kind + " is not a multiple of " + prefab + "'s " + F(span) + " m");
            PieceVec dir = KitMath.Unit(flat);
            // The yaw comes from KitMath.YawOfRight of the line direction, whereas walls use
            // KitMath.YawOfForward of the perpendicular.
            float yaw = KitMath.YawOfRight(dir);
            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance), kind + " direction gives yaw " + F(yaw));
            string block = NewBlock(kind);
            var pieces = new List<PlacedPiece>();
            for (int i = 0; i < KitMath.Count(length, span); i++)
                pieces.Add(PlaceAnchored(prefab, yaw, anchor, from + dir * (i * span), role, block));
            RequireSnapped(pieces, kind);
            return pieces;
        }

        public ArchResult Arch(PieceVec from, PieceVec to, KitMaterial mat)
        {
            return Arch(from, to, mat.Arch);
        }

        public ArchResult Arch(PieceVec from, PieceVec to, string prefab)
        {
            // A piece without arch data, or whose two reaches differ by 0.5 m or less, is laid end
            // to end like a beam. Otherwise it is a quarter arch placed in mirrored pairs.
            PieceInfo info = Info(prefab);
            Need(info.Arch != null || info.Category == "arch", prefab + " is not an arch");
            Need(Near(from.Y, to.Y), "an arch must be level");
            PieceVec flat = KitMath.Flat(to - from);
            float width = flat.Length;
            PieceVec dir = KitMath.Unit(flat);
            ArchResult result = new ArchResult { Prefab = prefab, From = from, To = to, Width = width };

            bool oneSided = info.Arch != null && Math.Abs(info.Arch.ReachNeg.X - info.Arch.ReachPos.X) > 0.5f;
            if (!oneSided)
            {
                PieceBox box = SnapBox(info);
                result.Span = SpanX(info);
                result.Pieces.AddRange(LineRun(prefab, from, to, new PieceVec(box.Min.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f), "arch", "arch"));
                return result;
            }

            // side is the sign of the X direction the quarter arch reaches further in. reach is
            // the farthest snap X on that side, and one pair spans twice that.
            int side = info.Arch.ReachPos.X > info.Arch.ReachNeg.X ? 1 : -1;
            float reach = info.Snaps.Max(x => side * x.Pos.X);
            // The foot is the lowest snap closest to the piece's centre line. It anchors both
            // pieces of every pair.
            SnapPoint foot = Lowest(info).OrderBy(x => Math.Abs(x.Pos.X)).ThenBy(x => Math.Abs(x.Pos.Z)).First();
            // With a reach of 2 m a pair spans 4 m, and an 8 m arch takes two pairs, four pieces
            // in all.
            result.Span = 2f * reach;
            Need(KitMath.IsMultiple(width, result.Span, SnapTolerance),
                 "a " + F(width) + " m arch is not a multiple of " + prefab + "'s span (" + F(result.Span) + " m, two pieces)");
            float yaw = KitMath.YawOfRight(dir * (float)side);
            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance), "arch direction gives yaw " + F(yaw));
            string block = NewBlock("arch");
            int count = KitMath.Count(width, result.Span);
            PlacedPiece previous = null;
            for (int n = 0; n < count; n++)
            {
                // The left piece stands at the start of its pair's span. The right piece, turned
                // 180 degrees, stands at the end, so the two lean in towards the middle.
                PlacedPiece left = PlaceAnchored(prefab, yaw, foot.Pos, from + dir * (n * result.Span), "arch", block);
                PlacedPiece right = PlaceAnchored(prefab, yaw + 180f, foot.Pos, from + dir * ((n + 1) * result.Span), "arch", block);
                // The right piece of one pair and the left piece of the next share a foot point,
                // so their overlap is allowed.
                if (previous != null)
                    AllowOverlap(previous, left, "back-to-back quarter arches share one pillar foot (catalogue: one-sided arch)");
                result.Pieces.Add(left);
                result.Pieces.Add(right);
                previous = right;
            }
            RequireSnapped(result.Pieces, "arch");
            return result;
        }

        // =====================================================================
        // Stairs
        // =====================================================================

        public StairResult Stair(PieceVec from, PieceVec to, KitMaterial mat, bool ladder = false)
        {
            return Stair(from, to, ladder ? mat.Ladder : mat.Stair);
        }

        public StairResult Stair(PieceVec from, PieceVec to, string prefab)
        {
            // The rise must be whole piece rises, and the flat run must equal count times the
            // piece run within 2 cm. With a 2 m rise and 2 m run per piece, a 4 m climb takes two
            // pieces and needs a 4 m run.
            PieceInfo info = Info(prefab);
            // Only stairs climbing along local Z, and not diagonally, can be laid along a line.
            // CheckWalkable then limits step rise and slope.
            Need(info.Stair != null && info.Stair.ClimbsTowards.Axis == 2 && !info.Stair.ClimbsTowards.Diagonal,
                 prefab + " is not a straight stair");
            CheckWalkable(info);
            float rise = to.Y - from.Y;
            PieceVec flat = KitMath.Flat(to - from);
            List<SnapPoint> low, high;
            StairEdges(info, out low, out high);
            // Rise and run per piece come from the snaps: the height from the low edge to the high
            // edge, and the distance between their mean Z values.
            float pieceRise = high[0].Pos.Y - low[0].Pos.Y;
            float pieceRun = Math.Abs(high.Average(x => x.Pos.Z) - low.Average(x => x.Pos.Z));
            Need(rise > SnapTolerance && KitMath.IsMultiple(rise, pieceRise, SnapTolerance),
                 "a stair rises in " + F(pieceRise) + " m pieces, not " + F(rise) + " m");
            int count = KitMath.Count(rise, pieceRise);
            Need(Near(flat.Length, count * pieceRun, 0.02f),
                 prefab + " needs a run of " + F(count * pieceRun) + " m for " + F(rise) + " m up, not " + F(flat.Length));
            PieceVec dir = KitMath.Unit(flat);
            float climbYaw = KitMath.YawOfForward(dir);
            // The piece is turned so its climb points along the run. Stairs that climb towards
            // local -Z get 180 degrees more.
            float yaw = climbYaw + (info.Stair.ClimbsTowards.Sign < 0 ? 180f : 0f);
            // The anchor is the middle of the low edge. It is placed on from for the first piece,
            // and one run along and one rise up for each next piece.
            PieceVec anchor = new PieceVec(low.Average(x => x.Pos.X), low[0].Pos.Y, low.Average(x => x.Pos.Z));
            string block = NewBlock("stair");
            StairResult result = NewStairResult(prefab, info, from, to, climbYaw, KitMath.NormYaw(yaw));
            string role = info.Type == "ladder" ? "ladder" : "stair";
            for (int p = 0; p < count; p++)
                result.Pieces.Add(PlaceAnchored(prefab, yaw, anchor, from + dir * (p * pieceRun) + KitMath.Up * (p * pieceRise), role, block));
            RequireSnapped(result.Pieces, "stair");
            // Markers record both ends with the climbing yaw, and the prefab as data.
            Marker("stair-base", from, climbYaw, prefab);
            Marker("stair-top", to, climbYaw, prefab);
            return result;
        }

        internal static void StairEdges(PieceInfo info, out List<SnapPoint> low, out List<SnapPoint> high)
        {
            // A stair with no climbing sign is treated as climbing towards -Z.
            int climb = info.Stair.ClimbsTowards.Sign == 0 ? -1 : info.Stair.ClimbsTowards.Sign;
            List<SnapPoint> lowest = Lowest(info).ToList();
            // low is the lowest snap layer at the foot end, the end opposite the climb. high is
            // the highest layer at the far end in the climb direction.
            float foot = lowest.Max(x => -climb * x.Pos.Z);
            low = lowest.Where(x => Near(-climb * x.Pos.Z, foot)).ToList();
            List<SnapPoint> highest = Highest(info).ToList();
            float top = highest.Max(x => climb * x.Pos.Z);
            high = highest.Where(x => Near(climb * x.Pos.Z, top)).ToList();
        }

        private static void CheckWalkable(PieceInfo info)
        {
            // Steps higher than MaxStepRise, or a slope beyond MaxStairSlope, are rejected. A NaN
            // slope is not checked.
            Need(info.Stair.RisePerStep <= MaxStepRise,
                 info.Name + "'s steps rise " + F(info.Stair.RisePerStep) + " m (walkable up to " + F(MaxStepRise) + ")");
            Need(float.IsNaN(info.Stair.SlopeDeg) || info.Stair.SlopeDeg <= MaxStairSlope,
                 info.Name + " is " + F(info.Stair.SlopeDeg) + "° steep");
        }

        private static StairResult NewStairResult(string prefab, PieceInfo info, PieceVec from, PieceVec to,
                                                  float climbYaw, float yaw)
        {
            return new StairResult
            {
                Prefab = prefab,
                From = from,
                To = to,
                ClimbYaw = climbYaw,
                PieceYaw = yaw,
                StepRise = info.Stair.RisePerStep,
                StepsPerPiece = info.Stair.Steps,
            };
        }

        public StairResult SpiralStair(PieceVec centre, float radius, float fromY, float toY, KitMaterial mat,
                                       bool clockwise = false, float startYaw = 0f)
        {
            // Uses the material's spiral prefab for this turning direction when its outer foot
            // radius is within 0.5 m of the requested radius. Otherwise, or without such a prefab,
            // it builds a square spiral of straight flights and landings.
            string prefab = clockwise ? mat.SpiralRight : mat.SpiralLeft;
            if (prefab != null)
            {
                PieceInfo info = Info(prefab);
                List<SnapPoint> low = Lowest(info).ToList();
                float outer = KitMath.Flat(low.OrderByDescending(x => KitMath.Flat(x.Pos).Length).First().Pos).Length;
                if (Math.Abs(outer - radius) <= 0.5f)
                    return DvergrSpiral(centre, fromY, toY, prefab, info, startYaw);
            }
            return SquareSpiral(centre, radius, fromY, toY, mat, clockwise, startYaw);
        }

        private StairResult DvergrSpiral(PieceVec centre, float fromY, float toY, string prefab, PieceInfo info, float startYaw)
        {
            // Stacks one spiral prefab around a vertical axis through centre, with each piece's
            // innermost low snap on the axis. Each piece turns by the angle between its outer low
            // and outer high snaps and rises by their height difference.
            CheckWalkable(info);
            List<SnapPoint> low = Lowest(info).ToList();
            List<SnapPoint> high = Highest(info).ToList();
            SnapPoint inner = low.OrderBy(x => KitMath.Flat(x.Pos).Length).First();
            SnapPoint outerLow = low.OrderByDescending(x => KitMath.Flat(x.Pos).Length).First();
            SnapPoint outerHigh = high.OrderByDescending(x => KitMath.Flat(x.Pos).Length).First();
            float pieceRise = outerHigh.Pos.Y - outerLow.Pos.Y;
            // turn is the yaw from the outer foot snap to the outer top snap, brought into the
            // range (-180, 180]; a piece that winds backwards gives a negative turn.
            float turn = KitMath.NormYaw(KitMath.YawOfForward(outerHigh.Pos) - KitMath.YawOfForward(outerLow.Pos));
            if (turn > 180f)
                turn -= 360f;
            Need(KitMath.IsMultiple(toY - fromY, pieceRise, SnapTolerance) && toY > fromY,
                 prefab + " rises " + F(pieceRise) + " m per piece, not to " + F(toY - fromY));
            int count = KitMath.Count(toY - fromY, pieceRise);
            // The first yaw turns the piece so its outer foot snap points along startYaw.
            float yaw = KitMath.NormYaw(startYaw - KitMath.YawOfForward(outerLow.Pos));
            string block = NewBlock("spiral");
            PieceVec axis = new PieceVec(centre.X, fromY, centre.Z);
            StairResult result = new StairResult
            {
                Prefab = prefab,
                From = axis + KitMath.Rot(outerLow.Pos, yaw),
                PieceYaw = yaw,
                StepRise = info.Stair.RisePerStep,
                StepsPerPiece = info.Stair.Steps,
                TurnPerPiece = turn,
                Radius = KitMath.Flat(outerLow.Pos).Length,
            };
            // Piece n is turned by n times turn and lifted by n times the rise. Each of these yaws
            // must still lie on the 22.5 degree grid, or PlaceAt throws.
            for (int n = 0; n < count; n++)
                result.Pieces.Add(PlaceAnchored(prefab, yaw + n * turn, inner.Pos, axis + KitMath.Up * (n * pieceRise), "spiral", block));
            PlacedPiece last = result.Pieces[count - 1];
            result.To = last.SnapWorld(outerHigh);
            // The climbing yaw is the flat direction from the first piece's outer foot snap to its
            // outer top snap.
            result.ClimbYaw = KitMath.YawOfForward(KitMath.Flat(result.Pieces[0].SnapWorld(outerHigh) - result.From));
            RequireSnapped(result.Pieces, "spiral stair");
            Marker("stair-base", result.From, result.PieceYaw, prefab);
            Marker("stair-top", result.To, last.Yaw, prefab);
            return result;
        }

        private StairResult SquareSpiral(PieceVec centre, float radius, float fromY, float toY, KitMaterial mat,
                                         bool clockwise, float startYaw)
        {
            // Winds straight flights round a square, with landing slabs at the corners. radius is
            // half the side length, and each flight is one side less one landing tile.
            PieceInfo stair = Info(mat.Stair);
            PieceInfo landing = Info(mat.Floor);
            float tile = SpanX(landing);
            float stairWidth = SpanX(stair);
            List<SnapPoint> low, high;
            StairEdges(stair, out low, out high);
            float pieceRise = high[0].Pos.Y - low[0].Pos.Y;
            float pieceRun = Math.Abs(high.Average(x => x.Pos.Z) - low.Average(x => x.Pos.Z));
            // The landing slab and the stair must be equally wide so a flight fits exactly between
            // corner slabs.
            Need(Near(tile, stairWidth), "the landing tile and the stair must be equally wide");
            Need(KitMath.IsMultiple(startYaw, 90f, SnapTolerance), "a square spiral starts on a side (startYaw a multiple of 90)");
            // flight = 2·radius − tile must be whole runs. With a 2 m tile and 2 m runs, radius 3
            // gives 4 m flights of two pieces.
            float flight = 2f * radius - tile;
            Need(flight > SnapTolerance && KitMath.IsMultiple(flight, pieceRun, SnapTolerance),
                 "a square spiral of radius " + F(radius) + " m does not fit " + mat.Stair + " flights (" + F(pieceRun)
                 + " m per piece; radius = 1 + whole pieces / 2 · " + F(pieceRun) + ")");
            Need(KitMath.IsMultiple(toY - fromY, pieceRise, SnapTolerance) && toY > fromY,
                 "the spiral rises in " + F(pieceRise) + " m pieces");
            // perFlight pieces per side and total pieces overall. The last flight stops early once
            // total is reached.
            int perFlight = KitMath.Count(flight, pieceRun);
            int total = KitMath.Count(toY - fromY, pieceRise);
            string block = NewBlock("spiral");
            PieceBox landingBox = SnapBox(landing);
            PieceVec landingAnchor = new PieceVec(landingBox.Min.X, landingBox.Max.Y, landingBox.Min.Z);
            PieceVec stairAnchor = new PieceVec(low.Average(x => x.Pos.X), low[0].Pos.Y, low.Average(x => x.Pos.Z));
            StairResult result = new StairResult
            {
                Prefab = mat.Stair,
                StepRise = stair.Stair.RisePerStep,
                StepsPerPiece = stair.Stair.Steps,
                Radius = radius,
                TurnPerPiece = 0f,
            };
            // first is the outward direction of the starting side, taken from startYaw.
            PieceVec first = KitMath.Forward(startYaw);
            float y = fromY;
            int placed = 0;
            int side = 0;
            // turn sets the direction in which the sides follow one another; clockwise reverses
            // the quarter turns.
            float turn = clockwise ? -1f : 1f;
            while (placed < total)
            {
                // Each side turns the first outward direction a further quarter turn. along runs
                // along that side, a quarter turn from outward.
                PieceVec outward = KitMath.Rot(first, -turn * 90f * side);
                PieceVec along = KitMath.Rot(outward, -turn * 90f);
                // corner lies radius outward and radius back along the side from the centre. The
                // flight's foot sits half a tile past it.
                PieceVec corner = new PieceVec(centre.X, 0f, centre.Z) + outward * radius - along * radius;
                PieceVec flightStart = corner + along * (tile / 2f);
                // From the second side on, a landing slab goes at the corner at the current height
                // before the flight, with its minimum corner half a tile back on X and Z. It joins
                // the previous flight's top to this flight's foot.
                if (side > 0)
                {
                    PlacedPiece slab = PlaceAnchored(mat.Floor, 0f, landingAnchor,
                        new PieceVec(corner.X - tile / 2f, y, corner.Z - tile / 2f), "landing", block);
                    result.Pieces.Add(slab);
                }
                float climbYaw = KitMath.YawOfForward(along);
                float yaw = climbYaw + (stair.Stair.ClimbsTowards.Sign < 0 ? 180f : 0f);
                for (int k = 0; k < perFlight && placed < total; k++, placed++)
                {
                    PieceVec at = flightStart + along * (k * pieceRun) + new PieceVec(0f, y, 0f);
                    if (placed == 0)
                    {
                        result.From = at;
                        result.ClimbYaw = climbYaw;
                        result.PieceYaw = KitMath.NormYaw(yaw);
                    }
                    result.Pieces.Add(PlaceAnchored(mat.Stair, yaw, stairAnchor, at, "stair", block));
                    y += pieceRise;
                    // To is updated after every piece, so it ends at the top of the last piece
                    // placed.
                    result.To = at + along * pieceRun + new PieceVec(0f, pieceRise, 0f);
                }
                side++;
            }
            RequireSnapped(result.Pieces, "spiral stair");
            Marker("stair-base", result.From, result.ClimbYaw, mat.Stair);
            Marker("stair-top", result.To, result.ClimbYaw, mat.Stair);
            return result;
        }

        public PolySpiralResult PolygonSpiral(PieceVec top, float footY, string stairPrefab, string landingPrefab,
                                              float landingEvery, int landingPieces, float footApothem = 10f,
                                              float arriveYaw = 90f)
        {
            // Places stair pieces and landing slabs where PolySpiral49A.Plan puts them, arriving
            // at top. The kit validates the pieces, computes anchors and places each planned
            // piece. It then checks that each pivot landed where the plan says.
            PieceInfo stair = Info(stairPrefab);
            Need(stair.Stair != null && stair.Stair.ClimbsTowards.Axis == 2 && !stair.Stair.ClimbsTowards.Diagonal,
                 stairPrefab + " is not a straight stair");
            CheckWalkable(stair);
            List<SnapPoint> low, high;
            StairEdges(stair, out low, out high);
            float pieceRise = high[0].Pos.Y - low[0].Pos.Y;
            float pieceRun = Math.Abs(high.Average(x => x.Pos.Z) - low.Average(x => x.Pos.Z));
            float width = SpanX(stair);
            PieceInfo landing = Info(landingPrefab);
            // The landing must be a square slab exactly as wide as the stair.
            Need(Near(SpanX(landing), width) && Near(SpanZ(landing), width),
                 landingPrefab + " must be a square slab as wide as " + stairPrefab + " (" + F(width) + " m)");
            PieceBox landingBox = SnapBox(landing);
            float rise = top.Y - footY;
            Need(rise > SnapTolerance && KitMath.IsMultiple(rise, pieceRise, SnapTolerance),
                 "a polygon spiral rises in whole " + F(pieceRise) + " m pieces, not " + F(rise) + " m");
            StairPlan48 plan = PolySpiral49A.Plan(footY, top.X, top.Y, top.Z, pieceRise, pieceRun, width, pieceRise,
                landingBox.Max.Y, int.MaxValue, landingEvery, landingPieces, footApothem, arriveYaw, 0f, 0f);
            int climbSign = stair.Stair.ClimbsTowards.Sign < 0 ? -1 : 1;
            PieceVec stairAnchor = new PieceVec(low.Average(x => x.Pos.X), low[0].Pos.Y, low.Average(x => x.Pos.Z));
            // The landing's anchor is the mean of its top snaps on the near edge, the edge lying
            // against the climb direction, so the slab's entry edge meets the stair top.
            List<SnapPoint> nearEdge = landing.Snaps
                .Where(s => Near(s.Pos.Y, landingBox.Max.Y) && Near(s.Pos.Z, -climbSign * landingBox.Max.Z)).ToList();
            Need(nearEdge.Count >= 2, landingPrefab + " has no top snaps on its near edge");
            PieceVec landingAnchor = new PieceVec(nearEdge.Average(s => s.Pos.X), landingBox.Max.Y, nearEdge.Average(s => s.Pos.Z));
            string block = NewBlock("polyspiral");
            PolySpiralResult result = new PolySpiralResult { Plan = plan, StairPrefab = stairPrefab, LandingPrefab = landingPrefab };
            PlacedPiece corner = null;
            foreach (StairPiece48 step in plan.Pieces)
            {
                PlacedPiece piece = step.Landing
                    ? PlaceAnchored(landingPrefab, step.Yaw, landingAnchor, new PieceVec(step.InX, step.WalkIn, step.InZ), "landing", block)
                    : PlaceAnchored(stairPrefab, step.Yaw, stairAnchor, new PieceVec(step.InX, step.WalkIn, step.InZ), "stair", block);
                PieceVec planned = new PieceVec(step.X, step.Y, step.Z);
                // Each placed pivot must match the plan within 2 mm; a larger gap means anchors
                // and plan disagree, and the build stops.
                if (piece.Pos.DistanceTo(planned) > 0.002f)
                    throw new InvalidOperationException("kit: polygon spiral piece " + piece + " is not where the plan says " + planned);
                // A corner piece and the piece right after it may overlap. corner is reset to null
                // after any piece that is not a corner, so only the piece directly after a corner
                // is covered.
                if (corner != null)
                    AllowOverlap(corner, piece, SpiralCornerReason);
                corner = step.Corner ? piece : null;
                result.Pieces.Add(piece);
            }
            RequireSnapped(result.Pieces, "polygon spiral");
            result.Base = Marker("stair-base", new PieceVec(plan.FootX, plan.FootY, plan.FootZ),
                KitMath.YawOfForward(new PieceVec(plan.FootDirX, 0f, plan.FootDirZ)), stairPrefab);
            result.Top = Marker("stair-top", top, arriveYaw, stairPrefab);
            return result;
        }

        // =====================================================================
        // Polygon floors
        // =====================================================================

        public FloorResult FloorPolygon45(IList<PieceVec> polygon, float level, string big, string small, string triangle,
                                          PieceVec origin, IList<KitRect> holes = null)
        {
            // Floors a polygon that may have 45 degree edges, on a square grid tied to origin.
            // Whole cells get square tiles, and 2 by 2 blocks of whole cells get the big tile when
            // one is given. Cells cut diagonally get a triangle tile with its right angle at the
            // inside corner.
            PieceInfo smallInfo = Info(small);
            float tile = SpanX(smallInfo);
            Need(tile > 0.1f && Near(SpanZ(smallInfo), tile), small + " is not a square tile");
            PieceInfo bigInfo = big == null ? null : Info(big);
            Need(bigInfo == null || Near(SpanX(bigInfo), 2f * tile) && Near(SpanZ(bigInfo), 2f * tile),
                 big + " must be two " + small + " wide");
            PieceInfo triInfo = Info(triangle);
            SnapPoint rightAngle = triInfo.Snap("top-right-front");
            // The triangle tile needs a snap named top-right-front at its right angle; that snap
            // is its anchor.
            Need(rightAngle != null && Near(SpanX(triInfo), tile) && Near(SpanZ(triInfo), tile),
                 triangle + " must be a " + F(tile) + " m triangle tile with a top-right-front snap at its right angle");
            float minX = polygon.Min(p => p.X);
            float minZ = polygon.Min(p => p.Z);
            float maxX = polygon.Max(p => p.X);
            float maxZ = polygon.Max(p => p.Z);
            // The index range covers every grid cell touching the polygon's bounding box, measured
            // from origin. The 1 mm slack keeps edges lying on grid lines from adding an empty
            // row.
            int i0 = (int)Math.Floor((minX - origin.X) / tile + 0.001f);
            int i1 = (int)Math.Ceiling((maxX - origin.X) / tile - 0.001f);
            int j0 = (int)Math.Floor((minZ - origin.Z) / tile + 0.001f);
            int j1 = (int)Math.Ceiling((maxZ - origin.Z) / tile - 0.001f);
            int nx = i1 - i0;
            int nz = j1 - j0;
            // kind per cell: 0 empty, 1 whole tile, 2 triangle. corners holds each triangle cell's
            // right-angle corner.
            int[,] kind = new int[nx, nz];
            PieceVec[,] corners = new PieceVec[nx, nz];
            string block = NewBlock("floor");
            FloorResult result = new FloorResult
            {
                Block = block,
                Level = level,
                TileX = tile,
                TileZ = tile,
                Prefab = small,
                Surface = level + smallInfo.Bounds.Max.Y - SnapBox(smallInfo).Max.Y,
            };

            for (int x = 0; x < nx; x++)
            {
                for (int z = 0; z < nz; z++)
                {
                    float cx0 = origin.X + (i0 + x) * tile;
                    float cz0 = origin.Z + (j0 + z) * tile;
                    KitRect cell = new KitRect(cx0, cz0, cx0 + tile, cz0 + tile);
                    PieceVec[] cellCorners =
                    {
                        new PieceVec(cx0, 0f, cz0), new PieceVec(cx0 + tile, 0f, cz0),
                        new PieceVec(cx0 + tile, 0f, cz0 + tile), new PieceVec(cx0, 0f, cz0 + tile),
                    };
                    bool[] inside = cellCorners.Select(q => Inside(polygon, q.X, q.Z)).ToArray();
                    // A cell overlapping a hole is never tiled. It is listed as a hole only when
                    // all its corners are inside the polygon.
                    if (holes != null && holes.Any(h => h.Overlaps(cell, SnapTolerance)))
                    {
                        if (inside.All(b => b))
                            result.Holes.Add(cell);
                    }
                    else if (inside.All(b => b) && Inside(polygon, cell.CentreX, cell.CentreZ))
                    {
                        kind[x, z] = 1;
                    }
                    else if (inside.Count(b => b) == 3)
                    {
                        // With three corners inside, a cell counts as cut diagonally only when the
                        // two corners beside the outside one lie on the polygon's edge, and the
                        // centre is outside or on the edge. The triangle then takes the corner
                        // opposite the outside one.
                        int outside = Array.IndexOf(inside, false);
                        int next = (outside + 1) % 4;
                        int prev = (outside + 3) % 4;
                        int opposite = (outside + 2) % 4;
                        if (OnEdge(polygon, cellCorners[next]) && OnEdge(polygon, cellCorners[prev])
                            && (!Inside(polygon, cell.CentreX, cell.CentreZ) || OnEdge(polygon, new PieceVec(cell.CentreX, 0f, cell.CentreZ))))
                        {
                            kind[x, z] = 2;
                            corners[x, z] = cellCorners[opposite];
                        }
                    }
                }
            }

            bool[,] covered = new bool[nx, nz];
            if (bigInfo != null)
            {
                PieceBox bigBox = SnapBox(bigInfo);
                PieceVec bigAnchor = new PieceVec(bigBox.Min.X, bigBox.Max.Y, bigBox.Min.Z);
                for (int x = 0; x < nx - 1; x++)
                {
                    for (int z = 0; z < nz - 1; z++)
                    {
                        // Big tiles start only on even grid indices counted from origin. The
                        // double modulo handles negative indices, so -2 counts as even and -1 as
                        // odd.
                        if (((i0 + x) % 2 + 2) % 2 != 0 || ((j0 + z) % 2 + 2) % 2 != 0)
                            continue;
                        // All four cells must be whole. Cells marked covered then skip their small
                        // tiles.
                        if (kind[x, z] != 1 || kind[x + 1, z] != 1 || kind[x, z + 1] != 1 || kind[x + 1, z + 1] != 1)
                            continue;
                        float bx = origin.X + (i0 + x) * tile;
                        float bz = origin.Z + (j0 + z) * tile;
                        PlacedPiece piece = PlaceAnchored(big, 0f, bigAnchor, new PieceVec(bx, level, bz), "floor", block);
                        result.Pieces.Add(piece);
                        result.Cells.Add(new KitRect(bx, bz, bx + 2f * tile, bz + 2f * tile));
                        covered[x, z] = covered[x + 1, z] = covered[x, z + 1] = covered[x + 1, z + 1] = true;
                    }
                }
            }

            PieceBox smallBox = SnapBox(smallInfo);
            PieceVec smallAnchor = new PieceVec(smallBox.Min.X, smallBox.Max.Y, smallBox.Min.Z);
            for (int x = 0; x < nx; x++)
            {
                for (int z = 0; z < nz; z++)
                {
                    float cx0 = origin.X + (i0 + x) * tile;
                    float cz0 = origin.Z + (j0 + z) * tile;
                    if (kind[x, z] == 1 && !covered[x, z])
                    {
                        PlacedPiece piece = PlaceAnchored(small, 0f, smallAnchor, new PieceVec(cx0, level, cz0), "floor", block);
                        result.Pieces.Add(piece);
                        result.Cells.Add(new KitRect(cx0, cz0, cx0 + tile, cz0 + tile));
                    }
                    else if (kind[x, z] == 2)
                    {
                        PieceVec ra = corners[x, z];
                        // The right-angle corner's direction from the cell centre picks the yaw:
                        // (+X,+Z) gives 0, (+X,-Z) 90, (-X,-Z) 180 and (-X,+Z) 270 degrees.
                        float sx = Math.Sign(ra.X - (cx0 + tile / 2f));
                        float sz = Math.Sign(ra.Z - (cz0 + tile / 2f));
                        float yaw = sx > 0f && sz > 0f ? 0f : sx > 0f ? 90f : sz < 0f ? 180f : 270f;
                        PlacedPiece piece = PlaceAnchored(triangle, yaw, rightAngle.Pos, new PieceVec(ra.X, level, ra.Z), "floor", block);
                        result.Pieces.Add(piece);
                        result.Cells.Add(new KitRect(cx0, cz0, cx0 + tile, cz0 + tile));
                    }
                }
            }
            RequireSnapped(result.Pieces, "polygon floor");
            return result;
        }

        /// <summary>
        /// True when q lies within 1 mm of an edge's line and inside that edge's extent. Inside
        /// uses the same test for its boundary case.
        /// </summary>
        private static bool OnEdge(IList<PieceVec> poly, PieceVec q)
        {
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                PieceVec a = poly[i];
                PieceVec b = poly[j];
                if (Math.Abs((b.X - a.X) * (q.Z - a.Z) - (b.Z - a.Z) * (q.X - a.X)) < 0.001f
                    && q.X >= Math.Min(a.X, b.X) - 0.001f && q.X <= Math.Max(a.X, b.X) + 0.001f
                    && q.Z >= Math.Min(a.Z, b.Z) - 0.001f && q.Z <= Math.Max(a.Z, b.Z) + 0.001f)
                {
                    return true;
                }
            }
            return false;
        }

        public WallResult WallLine(PieceVec from, PieceVec to, float height, KitMaterial mat, float step, float anchor,
                                   float maxOverrun, params WallOpening[] openings)
        {
            // Rounds the length to the nearest whole number of steps. anchor spreads the
            // difference: 0 moves only the end, 1 only the start, and values in between move both.
            // A split difference may be up to twice maxOverrun.
            PieceVec dir = KitMath.Unit(KitMath.Flat(to - from));
            float length = KitMath.Flat(to - from).Length;
            float whole = (float)Math.Round(length / step) * step;
            Need(Math.Abs(whole - length) <= maxOverrun * (anchor > 0f && anchor < 1f ? 2f : 1f) + 0.001f,
                 "a " + F(length) + " m wall line is " + F(Math.Abs(whole - length)) + " m from whole " + F(step)
                 + " m pieces (at most " + F(maxOverrun) + " m)");
            // A 7.8 m line with 2 m steps becomes 8 m. With anchor 0.5 the start moves back 0.1 m,
            // and the end lands 0.1 m past the original end.
            PieceVec start = from - dir * ((whole - length) * anchor);
            PieceVec end = start + dir * whole;
            return Wall(new PieceVec(start.X, from.Y, start.Z), new PieceVec(end.X, from.Y, end.Z), height, mat, openings);
        }

        /// <summary>
        /// Allows overlaps between the walls and doors of two walls where they meet near the given
        /// corner.
        /// </summary>
        public void AllowWallCorner(WallResult a, WallResult b, PieceVec corner)
        {
            AllowCorner(a.Walls.Concat(a.Doors), b.Walls.Concat(b.Doors), corner, CornerReason);
        }

        public List<PlacedPiece> Append(BuildResult other, string part = null)
        {
            // Replays another result's pieces through PlaceAt, so they get new indices and are
            // linked and hashed against this kit. Part comes from the argument or from the source
            // piece, and is restored afterwards. Overlaps are remapped by index, and markers and
            // notes are copied as they are.
            int[] map = new int[other.Pieces.Count];
            var placed = new List<PlacedPiece>();
            string previous = Part;
            for (int i = 0; i < other.Pieces.Count; i++)
            {
                PlacedPiece source = other.Pieces[i];
                Part = part ?? source.Part;
                PlacedPiece copy = PlaceAt(source.Prefab, source.Pos, source.Yaw, source.Role, source.Block, source.Course);
                // Tilts and floor are set after PlaceAt, so placement and the link search run
                // without the source tilts.
                copy.TiltX = source.TiltX;
                copy.TiltZ = source.TiltZ;
                copy.Floor = source.Floor;
                map[i] = copy.Index;
                placed.Add(copy);
            }
            Part = previous;
            foreach (AllowedOverlap overlap in other.AllowedOverlaps)
                Result.AddAllowed(map[overlap.A], map[overlap.B], overlap.Reason);
            foreach (LayoutMarker47 marker in other.Markers)
                Result.Markers.Add(marker);
            foreach (string note in other.Notes)
                Result.Notes.Add(note);
            return placed;
        }

        public PlacedPiece PlaceSnapAt(string prefab, string mySnap, PieceVec target, float yaw, string role)
        {
            // Places the prefab so that its named snap lands on target; a missing snap name
            // throws.
            SnapPoint mine = Info(prefab).Snap(mySnap)
                ?? throw new ArgumentException("kit: " + prefab + " has no snap '" + mySnap + "'");
            return PlaceAnchored(prefab, yaw, mine.Pos, target, role, NewBlock("snap"));
        }

        public PlacedPiece PlaceSnapsAt(string prefab, string snapPrefix, PieceVec target, float yaw, string role)
        {
            // Anchors on the mean of every snap SnapsWhere returns for the prefix; a prefix
            // matching nothing throws.
            List<SnapPoint> snaps = Info(prefab).SnapsWhere(snapPrefix).ToList();
            Need(snaps.Count > 0, prefab + " has no snap '" + snapPrefix + "...'");
            return PlaceAnchored(prefab, yaw, Mean(snaps), target, role, NewBlock("snap"));
        }

        // =====================================================================
        // Doors, props and helpers
        // =====================================================================

        public float DoorStandY(string door, float floorTop)
        {
            // The pivot height that puts the door's catalogue piece bottom on floorTop. Pieces
            // without door data throw.
            PieceInfo info = Info(door);
            if (info.Door == null)
                throw new ArgumentException("kit: " + door + " is not a door in the catalogue");
            return floorTop - info.Door.PieceBottom;
        }

        public void LeafTopOnCourse(string door, float floorTop, float courseHeight, out float wallBottom, out int doorwayCourses)
        {
            // Picks a wall bottom so that a course line falls exactly on the door leaf's top. With
            // the leaf top 2.3 m above the floor and 1 m courses, three courses are needed and the
            // wall bottom lies 0.7 m below floorTop.
            if (!(courseHeight > SnapTolerance))
                throw new ArgumentException("kit: course height " + courseHeight);
            PieceInfo info = Info(door);
            if (info.Door == null || !info.Door.HasLeaf)
                throw new ArgumentException("kit: " + door + " has no measured leaf");
            float leafTop = DoorStandY(door, floorTop) + info.Door.LeafTop;
            doorwayCourses = (int)Math.Ceiling((leafTop - floorTop) / courseHeight - 0.001f);
            wallBottom = leafTop - doorwayCourses * courseHeight;
        }

        public LayoutMarker47 ChestMarker(RoomResult room, Side wall, float at, string prefab, PieceBox localBox)
        {
            // Fits a chest against the wall using only the given local box, wrapped in a fresh
            // PieceInfo as its collider. The footprint is reserved in the room, and only a marker
            // is recorded.
            PieceInfo info = new PieceInfo { Name = prefab, HasCollider = true, Collider = localBox };
            Spot spot = FindAgainstWall(room, wall, at, info, "chest");
            room.Occupied.Add(spot.Footprint);
            return Marker("chest", spot.Pos, spot.Yaw, prefab);
        }

        public static float PropPivotY(PieceInfo info, float groundY, float scale = 1f)
        {
            // Takes the higher of the renderer and collider bottoms as the prop's bottom and
            // raises the pivot so that bottom sits on groundY; a scale of zero or less counts as
            // 1. Renderer bottom -0.2 and collider bottom -0.1, at scale 2 on ground 5, give a
            // pivot at 5.2.
            if (info == null || !info.HasBounds)
                throw new ArgumentException("kit: no measured geometry for the prop");
            float bottom = float.NegativeInfinity;
            if (info.HasRenderer)
                bottom = Math.Max(bottom, info.Renderer.Min.Y);
            if (info.HasCollider)
                bottom = Math.Max(bottom, info.Collider.Min.Y);
            return groundY - bottom * (scale > 0f ? scale : 1f);
        }

        public static KitRect PropFootprint(PieceInfo info, PieceVec pos, float yaw, float scale = 1f)
        {
            // Ground rectangle of the renderer box, or of the bounds without a renderer, after
            // scaling, turning by yaw and moving to pos. The four XZ corners are enough, since
            // height plays no part.
            PieceBox box = info.HasRenderer ? info.Renderer : info.Bounds;
            float s = scale > 0f ? scale : 1f;
            float minX = float.MaxValue;
            float minZ = float.MaxValue;
            float maxX = float.MinValue;
            float maxZ = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                PieceVec c = KitMath.Rot(new PieceVec(((i & 1) == 0 ? box.Min.X : box.Max.X) * s, 0f,
                                                      ((i & 2) == 0 ? box.Min.Z : box.Max.Z) * s), yaw) + pos;
                minX = Math.Min(minX, c.X);
                maxX = Math.Max(maxX, c.X);
                minZ = Math.Min(minZ, c.Z);
                maxZ = Math.Max(maxZ, c.Z);
            }
            return new KitRect(minX, minZ, maxX, maxZ);
        }

        public static KitMaterial WithWalls(KitMaterial mat, string name, string[] walls, string[] narrow)
        {
            // Copies a material under a new name with its own wall and narrow lists. All other
            // piece choices come from the source material.
            return new KitMaterial
            {
                Name = name,
                Walls = walls,
                Narrow = narrow,
                Floor = mat.Floor,
                UpperFloor = mat.UpperFloor,
                Pillar = mat.Pillar,
                Beam = mat.Beam,
                Door = mat.Door,
                Gate = mat.Gate,
                Window = mat.Window,
                Stair = mat.Stair,
                Ladder = mat.Ladder,
                SpiralLeft = mat.SpiralLeft,
                SpiralRight = mat.SpiralRight,
                Arch = mat.Arch,
                Railing = mat.Railing,
                Roof = mat.Roof,
                CornerPosts = mat.CornerPosts,
                Bed = mat.Bed,
                Table = mat.Table,
                Chest = mat.Chest,
                Hearth = mat.Hearth,
                Workstation = mat.Workstation,
            };
        }

        public RoomResult SunkRoom(KitRect rect, float wallBottom, float floorTop, float height, KitMaterial mat,
                                   IList<RoomOpening> openings = null, IList<KitRect> floorHoles = null)
        {
            // The floor must lie between the wall bottom and the wall top. Walls are built from
            // wallBottom without a floor, and the floor is then laid at floorTop; it supplies the
            // surface and the reserved holes.
            if (!(floorTop >= wallBottom - 0.001f) || floorTop > wallBottom + height)
                throw new ArgumentException("kit: the floor must lie between the wall bottom and its top");
            RoomResult room = Room(rect, wallBottom, height, mat, openings, floor: false);
            room.FloorTiles = Floor(rect, floorTop, mat, floorHoles);
            room.Pieces.AddRange(room.FloorTiles.Pieces);
            room.Surface = room.FloorTiles.Surface;
            foreach (KitRect hole in room.FloorTiles.Holes)
                room.Occupied.Add(hole);
            return room;
        }

        public PlacedPiece StandIn(RoomResult room, string prefab, float x = float.NaN, float z = float.NaN,
                                   float yaw = 0f, string what = "furniture")
        {
            // Places a piece free-standing in the room at the given spot, or at the first free one
            // near the centre.
            return Free(room, x, z, yaw, prefab, what, false);
        }

        public PlacedPiece FireIn(RoomResult room, string prefab, float x = float.NaN, float z = float.NaN)
        {
            // Fire pieces are recorded among the room's fires, and Fits holds other furniture
            // FireClearance away from them.
            return Free(room, x, z, 0f, prefab, "fire", true);
        }

        public static List<PlacedPiece> SmokeHole(RoofResult roof, PlacedPiece fire, float reach = 1f)
        {
            // Picks the ridge pieces within reach of the fire along the ridge axis and within 1.5
            // m across it.
            var hole = new List<PlacedPiece>();
            foreach (PlacedPiece ridge in roof.Ridges)
            {
                float along = roof.RidgeAxis == 'x' ? Math.Abs(ridge.Pos.X - fire.Pos.X) : Math.Abs(ridge.Pos.Z - fire.Pos.Z);
                float across = roof.RidgeAxis == 'x' ? Math.Abs(ridge.Pos.Z - fire.Pos.Z) : Math.Abs(ridge.Pos.X - fire.Pos.X);
                if (along < reach + 0.001f && across < 1.5f)
                    hole.Add(ridge);
            }
            return hole;
        }

        internal PlacedPiece PlaceAtPublic(string prefab, PieceVec pos, float yaw, string role)
        {
            // Places the piece with a fresh block named after its role.
            return PlaceAt(prefab, pos, yaw, role, NewBlock(role));
        }

        internal PlacedPiece PlaceAnchoredPublic(string prefab, float yaw, PieceVec localAnchor, PieceVec worldTarget, string role)
        {
            return PlaceAnchored(prefab, yaw, localAnchor, worldTarget, role, NewBlock(role));
        }

        public float ScaleOf49E(PlacedPiece p)
        {
            float scale;
            // Returns the scale recorded by the nature prop methods, or 1 for a null piece or one
            // placed at scale 1.
            if (p == null || !_scale49E.TryGetValue(p.Index, out scale))
                return 1f;
            return scale;
        }

        public static PieceBox VisualBox49E(PieceInfo info)
        {
            return info.HasRenderer ? info.Renderer : info.Bounds;
        }

        public static float StandBottom49E(PieceInfo info)
        {
            // The height where the prop stands: the higher of the collider and renderer bottoms
            // when both are measured, else the bounds bottom.
            if (!info.HasCollider || !info.HasRenderer)
                return info.Bounds.Min.Y;
            return Math.Max(info.Collider.Min.Y, info.Renderer.Min.Y);
        }

        public static float SnapYaw49E(double degrees)
        {
            // Rounds to the nearest 22.5 degree step: 30 gives 22.5 and 34 gives 45. Math.Round
            // sends halves to the even number, so 11.25 gives 0.
            return KitMath.NormYaw((float)(Math.Round(degrees / 22.5) * 22.5));
        }

        public PlacedPiece NatureProp49E(string prefab, PieceVec groundPoint, float yaw, float scale = 1f,
                                         bool centreOnBox = false, float sink = 0f, string role = "prop")
        {
            // Stands a prop on groundPoint. The anchor is the stand bottom under the pivot, or
            // under the visual box centre with centreOnBox, times the scale; the target is lowered
            // by sink. Scale must be above 0.01 and below 100, and any scale other than 1 is
            // recorded.
            PieceInfo info = Info(prefab);
            Need(scale > SnapTolerance && scale < 100f && !float.IsNaN(scale), prefab + ": scale " + scale + " is out of range");
            Need(sink >= 0f, prefab + ": a negative sink would float the prop");
            PieceBox box = VisualBox49E(info);
            PieceVec centre = box.Center;
            PieceVec anchor = new PieceVec(centreOnBox ? centre.X : 0f, StandBottom49E(info), centreOnBox ? centre.Z : 0f) * scale;
            PieceVec target = new PieceVec(groundPoint.X, groundPoint.Y - sink, groundPoint.Z);
            PlacedPiece placed = PlaceAt(prefab, target - KitMath.Rot(anchor, yaw), yaw, role, NewBlock("nature"));
            if (Math.Abs(scale - 1f) > 1e-06f)
                _scale49E[placed.Index] = scale;
            return placed;
        }

        public PlacedPiece HangingProp49E(string prefab, PieceVec centre, float topLimit, float yaw, float scale = 1f,
                                          string role = "prop")
        {
            // Hangs the prop by its visual box centre at centre, lowered if needed so its scaled
            // top stays at or below topLimit. A box centred 1 m up with its top at 1.5 m, at scale
            // 2 and topLimit 4, can have its centre no higher than 3.
            PieceInfo info = Info(prefab);
            Need(scale > SnapTolerance && scale < 100f && !float.IsNaN(scale), prefab + ": scale " + scale + " is out of range");
            PieceBox box = VisualBox49E(info);
            PieceVec anchor = box.Center * scale;
            float y = Math.Min(centre.Y, topLimit - (box.Max.Y - box.Center.Y) * scale);
            PieceVec target = new PieceVec(centre.X, y, centre.Z);
            PlacedPiece placed = PlaceAt(prefab, target - KitMath.Rot(anchor, yaw), yaw, role, NewBlock("nature"));
            if (Math.Abs(scale - 1f) > 1e-06f)
                _scale49E[placed.Index] = scale;
            return placed;
        }

        public PieceBox ScaledWorldBox49E(PlacedPiece p, PieceBox local)
        {
            // Scales the local box about the pivot by the recorded scale before taking it to world
            // space.
            float scale = ScaleOf49E(p);
            return p.WorldBox(new PieceBox(local.Min * scale, local.Max * scale));
        }

        public PieceBox VisualWorldBox49E(PlacedPiece p)
        {
            return ScaledWorldBox49E(p, VisualBox49E(p.Info));
        }

        public LayoutPiece47 ToLayout49E(PlacedPiece p)
        {
            // The layout entry carries the recorded scale rounded to four decimals.
            LayoutPiece47 layout = p.ToLayout();
            layout.Scale = (float)Math.Round(ScaleOf49E(p), 4);
            return layout;
        }

        public float HeadroomDoorway50IR(string door, float floorTop, float wallBottom, float courseHeight,
                                         float minHeadroom, out int courses, out float headroom)
        {
            // Returns the first course line, counted in whole courses from wallBottom, at or above
            // the door collider's top plus minHeadroom, and reports the headroom it gives. Wall
            // bottom 0, door top 2.2, minimum 0.3 and 1 m courses give three courses, a line at 3
            // and a headroom of 0.8.
            if (!(courseHeight > SnapTolerance))
                throw new ArgumentException("kit: course height " + courseHeight);
            if (minHeadroom < 0f)
                throw new ArgumentException("kit: a negative headroom");
            if (floorTop < wallBottom - 0.001f)
                throw new ArgumentException("kit: the floor is below the wall bottom");
            PieceInfo info = Info(door);
            if (info.Door == null || !info.HasCollider)
                throw new ArgumentException("kit: " + door + " is not a measured door");
            float doorTop = DoorStandY(door, floorTop) + info.Collider.Max.Y;
            courses = (int)Math.Ceiling((doorTop + minHeadroom - wallBottom) / courseHeight - 0.001f);
            float line = wallBottom + courses * courseHeight;
            headroom = line - doorTop;
            return line;
        }

        public List<StairResult> WideStair50IR(PieceVec footMid, PieceVec topMid, int lines, float spacing, string prefab)
        {
            if (lines < 1)
                throw new ArgumentException("kit: a flight needs at least one line");
            PieceInfo info = Info(prefab);
            float width = SpanX(info) > SnapTolerance ? SpanX(info) : info.Bounds.Size.X;
            if (width - spacing > 0.051f)
                throw new ArgumentException("kit: " + prefab + " lines " + spacing + " m apart overlap by " + (width - spacing) + " m (at most 0.05)");
            PieceVec dir = KitMath.Unit(KitMath.Flat(topMid - footMid));
            // side is dir turned a quarter, the same perpendicular WallCore uses for outward.
            PieceVec side = new PieceVec(dir.Z, 0f, -dir.X);
            var flights = new List<StairResult>();
            for (int i = 0; i < lines; i++)
            {
                float offset = (i - (lines - 1) / 2f) * spacing;
                flights.Add(Stair(footMid + side * offset, topMid + side * offset, prefab));
            }
            return flights;
        }

        public static RoomResult Shell50IR(KitRect rect, float floorTop, float surface, float innerFace, float height, KitMaterial mat)
        {
            // A room record with no pieces or walls, holding only the values the furniture helpers
            // read.
            return new RoomResult
            {
                Block = "shell",
                Rect = rect,
                FloorTop = floorTop,
                Surface = surface,
                InnerFace = innerFace,
                Height = height,
                Material = mat,
            };
        }

        public List<PlacedPiece> Floors50IR(IList<KitRect> rects, float level, string prefab, IList<KitRect> holes = null)
        {
            // Floors each rectangle on its own grid with the same holes, and returns all tiles
            // together.
            var pieces = new List<PlacedPiece>();
            foreach (KitRect rect in rects)
                pieces.AddRange(Floor(RectPolygon(rect), level, prefab, holes).Pieces);
            return pieces;
        }

        public List<PlacedPiece> BedRow(RoomResult room, Side headWall, Side sideWall, int count, string prefab = null)
        {
            // The first bed goes against headWall and is slid into the corner that wall forms with
            // sideWall. Each next bed stands one bed length plus BedRowGap further from the head
            // wall, with the same yaw.
            if (room == null)
                throw new ArgumentException("kit: BedRow needs a room");
            if (count < 1)
                throw new ArgumentException("kit: BedRow needs at least one bed");
            bool headOnX = headWall == Side.MinusX || headWall == Side.PlusX;
            bool sideOnX = sideWall == Side.MinusX || sideWall == Side.PlusX;
            // Head and side walls must be perpendicular: one on an X side and the other on a Z
            // side.
            if (headOnX == sideOnX)
                throw new ArgumentException("kit: BedRow's side wall must meet its head wall at a corner (" + headWall + " / " + sideWall + ")");
            prefab = prefab ?? room.Material.Bed;
            PieceInfo info = Info(prefab);
            PieceBox box = KitMath.FullBox(info);
            // The first fit against the head wall only provides the yaw and footprint. at then
            // shifts the bed so its footprint edge touches the side wall's inner face less
            // FurnitureWallGap.
            Spot spot = FindAgainstWall(room, headWall, float.NaN, info, "bed");
            KitRect fp = Footprint(info, spot.Pos, spot.Yaw);
            KitRect inner = room.Inner.Shrink(FurnitureWallGap);
            float at;
            if (!headOnX)
                at = sideWall == Side.MinusX ? inner.X0 + (spot.Pos.X - fp.X0) : inner.X1 - (fp.X1 - spot.Pos.X);
            else
                at = sideWall == Side.MinusZ ? inner.Z0 + (spot.Pos.Z - fp.Z0) : inner.Z1 - (fp.Z1 - spot.Pos.Z);
            var beds = new List<PlacedPiece> { Bed(room, headWall, at, prefab) };
            float length = box.Max.Z - box.Min.Z;
            // -Normal points into the room, the way FindAgainstWall pulls furniture off the wall,
            // so the row grows away from the head wall.
            PieceVec step = KitMath.Normal(headWall) * -(length + BedRowGap);
            for (int i = 1; i < count; i++)
            {
                PlacedPiece last = beds[i - 1];
                PieceVec next = last.Pos + step;
                // Later beds get one exact spot each. If it does not fit, Free throws and the
                // whole row fails.
                beds.Add(Free(room, next.X, next.Z, last.Yaw, prefab, "bed", false));
            }
            return beds;
        }

        public int DoorwayCourses(string door, float floorTop, float courseHeight)
        {
            // Whole courses from floorTop up to the door collider's top, rounded up with 1 mm
            // allowed.
            if (!(courseHeight > SnapTolerance))
                throw new ArgumentException("kit: course height " + courseHeight);
            PieceInfo info = Info(door);
            if (info.Door == null || !info.HasCollider)
                throw new ArgumentException("kit: " + door + " has no measured door collider");
            return (int)Math.Ceiling((DoorStandY(door, floorTop) + info.Collider.Max.Y - floorTop) / courseHeight - 0.001f);
        }

        public List<PlacedPiece> LintelBeams(string door, PieceVec doorPivot, float yaw, float courseLine, string beam)
        {
            // Fills the gap between a door leaf's top and courseLine with beams on both faces of
            // the door. The beam collider must be exactly as long as the door collider is wide.
            // Rows stack from the leaf top until they reach or pass the course line.
            PieceInfo doorInfo = Info(door);
            if (doorInfo.Door == null || !doorInfo.Door.HasLeaf || !doorInfo.HasCollider)
                throw new ArgumentException("kit: " + door + " has no measured leaf and collider");
            PieceInfo beamInfo = Info(beam);
            if (!beamInfo.HasCollider)
                throw new ArgumentException("kit: " + beam + " has no measured collider");
            float doorWidth = doorInfo.Collider.Max.X - doorInfo.Collider.Min.X;
            float beamLength = beamInfo.Collider.Max.X - beamInfo.Collider.Min.X;
            float beamHeight = beamInfo.Collider.Max.Y - beamInfo.Collider.Min.Y;
            PieceBox doorBox = KitMath.FullBox(doorInfo);
            PieceBox beamBox = KitMath.FullBox(beamInfo);
            float beamDepth = beamBox.Max.Z - beamBox.Min.Z;
            if (Math.Abs(doorWidth - beamLength) > SnapTolerance)
                throw new ArgumentException("kit: " + beam + " (" + F(beamLength) + " m) does not span the " + F(doorWidth) + " m doorway");
            float leafTop = doorPivot.Y + doorInfo.Door.LeafTop;
            float gap = courseLine - leafTop;
            // With no gap above the leaf, no beams are placed.
            if (!(gap > SnapTolerance))
                return new List<PlacedPiece>();
            // With the leaf top at 2.2, the line at 3 and 0.3 m beams, three rows are needed on
            // each face: six beams, the top row ending at 3.1.
            int rows = (int)Math.Ceiling(gap / beamHeight - 0.001f);
            string block = NewBlock("lintel");
            var beams = new List<PlacedPiece>();
            float midX = (doorInfo.Collider.Min.X + doorInfo.Collider.Max.X) / 2f;
            PieceVec anchor = new PieceVec((beamInfo.Collider.Min.X + beamInfo.Collider.Max.X) / 2f, beamInfo.Collider.Min.Y,
                                           (beamInfo.Collider.Min.Z + beamInfo.Collider.Max.Z) / 2f);
            foreach (int face in new[] { 1, -1 })
            {
                // Beams sit just outside the door's full box, half a beam depth beyond its front
                // or back, centred on the middle of the door collider's X extent.
                float z = face > 0 ? doorBox.Max.Z + beamDepth / 2f : doorBox.Min.Z - beamDepth / 2f;
                for (int row = 0; row < rows; row++)
                {
                    float y = leafTop + row * beamHeight;
                    PieceVec target = doorPivot + KitMath.Rot(new PieceVec(midX, 0f, z), yaw) + KitMath.Up * (y - doorPivot.Y);
                    beams.Add(PlaceAnchored(beam, yaw, anchor, target, "beam", block));
                }
            }
            return beams;
        }

        public static List<PlacedPiece> SmokeVent(RoofResult roof, PlacedPiece fire, float reach = 1f)
        {
            // Uses the ridge pieces near the fire when there are any. Otherwise it falls back to
            // one top-row slope on the positive side of the roof's centre line, the one nearest
            // the fire along the ridge, if that is within 2 m.
            List<PlacedPiece> vent = roof == null ? new List<PlacedPiece>() : SmokeHole(roof, fire, reach);
            if (vent.Count > 0 || roof == null || roof.Slopes.Count == 0)
                return vent;
            float topY = float.MinValue;
            foreach (PlacedPiece slope in roof.Slopes)
                topY = Math.Max(topY, slope.Pos.Y);
            bool alongX = roof.RidgeAxis == 'x';
            float centre = alongX ? roof.Walls.CentreZ : roof.Walls.CentreX;
            PlacedPiece best = null;
            float bestDistance = float.MaxValue;
            float bestAlong = float.MaxValue;
            foreach (PlacedPiece slope in roof.Slopes)
            {
                // Only slopes at the top row height count.
                if (Math.Abs(slope.Pos.Y - topY) > SnapTolerance)
                    continue;
                if ((alongX ? slope.Pos.Z : slope.Pos.X) - centre <= 0f)
                    continue;
                float along = alongX ? slope.Pos.X : slope.Pos.Z;
                float distance = Math.Abs(along - (alongX ? fire.Pos.X : fire.Pos.Z));
                // Ties within 1 mm go to the slope with the smaller along coordinate, so the
                // choice does not depend on list order.
                if (distance < bestDistance - 0.001f || Math.Abs(distance - bestDistance) <= 0.001f && along < bestAlong)
                {
                    best = slope;
                    bestDistance = distance;
                    bestAlong = along;
                }
            }
            if (best != null && bestDistance < 2.001f)
                vent.Add(best);
            return vent;
        }

        public List<PlacedPiece> Palisade(PieceVec from, PieceVec to, IList<float> gates, string panel = "stake_wall",
                                          string gate = "darkwood_gate")
        {
            // Builds a level fence of whole panels with double gates centred at the given
            // distances along it. Panels inside a gate are left out, and the gate leaves fill the
            // gap.
            Need(Near(from.Y, to.Y), "a palisade must be level (from.y = to.y)");
            PieceVec dir = KitMath.Unit(KitMath.Flat(to - from));
            float length = KitMath.Flat(to - from).Length;
            float yaw = KitMath.YawOfForward(new PieceVec(dir.Z, 0f, -dir.X));
            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance), "palisade direction gives yaw " + F(yaw) + ", not a multiple of 22.5");
            PieceInfo panelInfo = Info(panel);
            float pw = SpanX(panelInfo);
            Need(KitMath.IsMultiple(length, pw, SnapTolerance),
                 "a palisade of " + F(length) + " m is not whole " + panel + " pieces (" + F(pw) + " m)");
            PieceInfo gateInfo = Info(gate);
            // The gate prefab must be one leaf of a pair, so a gate is two leaf spans wide.
            Need(gateInfo.Door != null && gateInfo.Door.Pairing != null, gate + " is not one leaf of a double gate");
            float gateWidth = 2f * SpanX(gateInfo);
            var spans = new List<float[]>();
            foreach (float at in gates ?? new float[0])
            {
                float a = at - gateWidth / 2f;
                float b = at + gateWidth / 2f;
                Need(a >= -0.01f && b <= length + SnapTolerance,
                     "a gate at " + F(at) + " m does not fit the palisade (" + F(length) + " m)");
                // Gate edges must fall on panel joints so that whole panels are left out. With 2 m
                // panels and a 4 m gate, centres at 2, 4 or 6 m work, while 3 m does not.
                Need(KitMath.IsMultiple(a, pw, SnapTolerance),
                     "the gate at " + F(at) + " m does not start on the " + F(pw) + " m panel grid");
                Need(spans.All(s => b <= s[0] + SnapTolerance || a >= s[1] - SnapTolerance), "two gates overlap");
                spans.Add(new[] { a, b });
            }
            string block = NewBlock("palisade");
            var pieces = new List<PlacedPiece>();
            PieceBox panelBox = SnapBox(panelInfo);
            PieceVec panelAnchor = new PieceVec(panelBox.Max.X, panelBox.Min.Y, (panelBox.Min.Z + panelBox.Max.Z) / 2f);
            int panels = KitMath.Count(length, pw);
            for (int i = 0; i < panels; i++)
            {
                float a = i * pw;
                // A panel is left out only when it lies entirely within a gate span.
                if (spans.Any(s => a >= s[0] - SnapTolerance && a + pw <= s[1] + SnapTolerance))
                    continue;
                pieces.Add(PlaceAnchored(panel, yaw, panelAnchor, from + dir * a, "wall", block));
            }
            PieceBox gateBox = SnapBox(gateInfo);
            PieceVec gateAnchor = new PieceVec(gateBox.Max.X, gateBox.Min.Y, (gateBox.Min.Z + gateBox.Max.Z) / 2f);
            foreach (float[] span in spans)
            {
                // The second leaf is turned 180 degrees and anchored at the far end of the span.
                pieces.Add(PlaceAnchored(gate, yaw, gateAnchor, from + dir * span[0], "door", block));
                pieces.Add(PlaceAnchored(gate, yaw + 180f, gateAnchor, from + dir * span[1], "door", block));
            }
            RequireSnapped(pieces, "palisade");
            return pieces;
        }

        public List<PlacedPiece> Stilts(KitRect rect, float top, string pole = "wood_pole", ISet<string> taken = null)
        {
            // Sets poles every 2 m over the rectangle, edges included, each a pillar of whole pole
            // heights from ground level 0 up to top. A taken set shared across calls skips grid
            // points that already hold a pole, keyed by coordinates rounded to centimetres.
            float step = SpanY(Info(pole));
            Need(KitMath.IsMultiple(top, step, SnapTolerance),
                 "stilts of " + F(top) + " m are not whole " + pole + " pieces (" + F(step) + " m)");
            var poles = new List<PlacedPiece>();
            for (float x = rect.X0; x <= rect.X1 + SnapTolerance; x += 2f)
            {
                for (float z = rect.Z0; z <= rect.Z1 + SnapTolerance; z += 2f)
                {
                    string key = Math.Round(x, 2).ToString(CultureInfo.InvariantCulture) + ","
                        + Math.Round(z, 2).ToString(CultureInfo.InvariantCulture);
                    if (taken == null || taken.Add(key))
                        poles.AddRange(Pillar(new PieceVec(x, 0f, z), top, pole, "post"));
                }
            }
            return poles;
        }

        public FloorResult WatchPlatform(PieceVec centre, float size, float deckTop, string pole = "wood_pole2",
                                         string floor = "wood_floor", string fence = "wood_fence")
        {
            // Four corner pillars deckTop high, a deck floor at centre.Y plus deckTop, and a fence
            // ring around the deck corners through KitExt49D.FenceRing. Only the deck is returned;
            // the other pieces are still in Result.
            float half = size / 2f;
            PieceVec[] corners =
            {
                new PieceVec(centre.X - half, centre.Y, centre.Z - half), new PieceVec(centre.X + half, centre.Y, centre.Z - half),
                new PieceVec(centre.X + half, centre.Y, centre.Z + half), new PieceVec(centre.X - half, centre.Y, centre.Z + half),
            };
            foreach (PieceVec corner in corners)
                Pillar(corner, deckTop, pole, "post");
            FloorResult deck = Floor(RectPolygon(new KitRect(centre.X - half, centre.Z - half, centre.X + half, centre.Z + half)),
                                     centre.Y + deckTop, floor, null);
            KitExt49D.FenceRing(this, corners.Select(p => new PieceVec(p.X, centre.Y + deckTop, p.Z)).ToList(),
                                -1, float.NaN, fence, "wood_gate");
            return deck;
        }

        public CourtyardResult RingWall(IList<PieceVec> corners, float height, KitMaterial mat,
                                        IList<IList<WallOpening>> openings)
        {
            // Every side shares one course chosen for all openings. Sides are built in ring mode
            // so courses alternate over the corners, and are snap-checked together before corner
            // overlaps are allowed.
            Need(corners.Count >= 3, "a ring wall needs at least three corners");
            Need(openings != null && openings.Count == corners.Count, "a ring wall needs one opening list per side");
            CourtyardResult result = new CourtyardResult();
            List<WallOpening> all = openings.SelectMany(o => o ?? new WallOpening[0]).Select(o => Resolve(o, mat)).ToList();
            string course = ChooseCourse(mat, height, all);
            var pieces = new List<PlacedPiece>();
            for (int i = 0; i < corners.Count; i++)
            {
                WallResult wall = WallCore(corners[i], corners[(i + 1) % corners.Count], height, mat,
                                           (openings[i] ?? new WallOpening[0]).ToList(), true, course);
                result.Walls.Add(wall);
                result.Pieces.AddRange(wall.Pieces);
                pieces.AddRange(wall.Pieces);
                result.Gate.AddRange(wall.Doors);
            }
            RequireSnapped(pieces, "ring wall", FaceSnappedOpenings(result.Walls.Any(w => w.Bonded)));
            for (int i = 0; i < corners.Count; i++)
            {
                WallResult next = result.Walls[(i + 1) % corners.Count];
                AllowCorner(result.Walls[i].Walls.Concat(result.Walls[i].Doors), next.Walls.Concat(next.Doors),
                            corners[(i + 1) % corners.Count], CornerReason);
            }
            return result;
        }

        public PlacedPiece Light(string prefab, PieceVec ground, float yaw = 0f)
        {
            // Ground torches go through KitExt49D.Planted; any other prefab is set as a prop on
            // its measured bottom.
            if (!prefab.StartsWith("piece_groundtorch", StringComparison.Ordinal))
                return Prop(prefab, ground, yaw, "prop");
            return KitExt49D.Planted(this, prefab, ground, yaw, "prop");
        }

        // =====================================================================
        // Stepped gables
        // =====================================================================

        private void StepGables(RoofResult rr, KitRoofMaterial roof, Eave[] eaves, float h, int rows, float rem, string block)
        {
            // Closes both ends of a gable roof with stepped columns. For each slope row on each
            // eave, a column one run wide rises from the wall top to (row + 1) rises. A half-run
            // ridge gap adds one more column on the first eave, and step pieces may then overlap
            // slopes and ridges.
            float rise = rr.Rise;
            float run = rr.Run;
            // Step pieces must be one slope run wide, and they are tried tallest first.
            List<PieceInfo> steps = roof.StepCourse.Select(Info).Where(i => Near(SpanX(i), run))
                                        .OrderByDescending(i => SpanY(i)).ToList();
            Need(steps.Count > 0, roof.Name + ": no stepped gable piece is one slope run (" + F(run) + " m) wide");
            for (int end = 0; end < 2; end++)
            {
                PieceVec along = eaves[0].Along;
                PieceVec outward = end == 0 ? along * -1f : along;
                float at = end == 0 ? 0f : eaves[0].AlongLen;
                float wallYaw = KitMath.YawOfForward(outward);
                for (int j = 0; j < eaves.Length; j++)
                {
                    Eave eave = eaves[j];
                    PieceVec toRidge = eave.N * -1f;
                    PieceVec foot = eave.LinePoint + along * at;
                    for (int row = 0; row < rows; row++)
                        StepColumn(rr, steps, foot + toRidge * (row * run), toRidge, wallYaw, rr.WallTop, (row + 1) * rise, block);
                }
                if (rem > SnapTolerance)
                {
                    Eave eave = eaves[0];
                    PieceVec toRidge = eave.N * -1f;
                    PieceVec start = eave.LinePoint + along * at + toRidge * (h - rem);
                    // The ridge column reaches half a run further. With rise 1, run 2, two rows
                    // and rem 1, it is 2.5 m high.
                    StepColumn(rr, steps, start, toRidge, wallYaw, rr.WallTop, rows * rise + rem * rise / run, block);
                }
            }
            foreach (PlacedPiece step in rr.Gables.Where(g => g.Role == "gable-step"))
            {
                foreach (PlacedPiece other in rr.Slopes.Concat(rr.Ridges))
                {
                    if (Intersect(step, other))
                        AllowOverlap(step, other, StepGableReason);
                }
            }
        }

        private void StepColumn(RoofResult rr, List<PieceInfo> steps, PieceVec colStart, PieceVec toRidge, float wallYaw,
                                float y0, float height, string block)
        {
            // Fills a column greedily with the tallest step piece that still fits and divides the
            // remaining height. The smallest piece always qualifies, because the height must be
            // whole multiples of it. With 2 m and 1 m pieces and 3 m to fill, 2 does not divide 3,
            // so a 1 m piece goes first and a 2 m piece above it.
            float smallest = steps.Min(i => SpanY(i));
            Need(KitMath.IsMultiple(height, smallest, SnapTolerance),
                 "a stepped gable column of " + F(height) + " m is not whole " + F(smallest) + " m courses");
            // The anchor is the piece's minimum or maximum X, whichever way the wall's right
            // points relative to the ridge, so the column grows from colStart towards the ridge.
            bool rightToRidge = KitMath.Dot(KitMath.Right(wallYaw), toRidge) > 0f;
            float done = 0f;
            int course = 0;
            while (done < height - 0.001f)
            {
                PieceInfo step = steps.First(i => SpanY(i) <= height - done + 0.001f
                                                  && KitMath.IsMultiple(height - done, SpanY(i), SnapTolerance));
                PieceBox box = SnapBox(step);
                PieceVec anchor = new PieceVec(rightToRidge ? box.Min.X : box.Max.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f);
                PlacedPiece piece = PlaceAnchored(step.Name, wallYaw, anchor, colStart + KitMath.Up * (y0 + done), "gable-step", block, course++);
                rr.Gables.Add(piece);
                rr.Pieces.Add(piece);
                done += SpanY(step);
            }
        }

        // =====================================================================
        // Convex floors and kerbs
        // =====================================================================

        public static float EdgeDistance(IList<PieceVec> poly, int i, float x, float z)
        {
            // Signed distance from (x, z) to the line of edge i, positive on the side of the
            // normal (-dz, dx). For an edge from (0,0) to (1,0) it is simply z.
            PieceVec a = poly[i];
            PieceVec b = poly[(i + 1) % poly.Count];
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            return ((x - a.X) * -dz + (z - a.Z) * dx) / length;
        }

        public static float InsideDistance(IList<PieceVec> poly, float x, float z)
        {
            // Smallest signed distance over all edges. For a convex polygon wound with its inside
            // on the positive side, it is zero or more exactly inside and tells how deep the point
            // lies.
            float d = float.MaxValue;
            for (int i = 0; i < poly.Count; i++)
                d = Math.Min(d, EdgeDistance(poly, i, x, z));
            return d;
        }

        public FloorResult FloorConvex(IList<PieceVec> polygon, float level, string big, string mid, string small,
                                       PieceVec origin, float outset)
        {
            // Tiles a convex polygon grown by outset with up to three square sizes on one grid
            // tied to origin. A cell is free when each corner's InsideDistance is at least
            // -outset. Each size, largest first, takes every free n by n block aligned to
            // multiples of n in grid index.
            PieceInfo smallInfo = Info(small);
            float tile = SpanX(smallInfo);
            Need(tile > 0.1f && Near(SpanZ(smallInfo), tile), small + " is not a square tile");
            var sizes = new List<PieceInfo>();
            foreach (string name in new[] { big, mid })
            {
                if (name == null)
                    continue;
                PieceInfo info = Info(name);
                // Bigger tiles must be square and a whole number of small tiles wide, so they fit
                // the small-tile grid.
                Need(Near(SpanX(info), SpanZ(info)) && KitMath.IsMultiple(SpanX(info), tile, SnapTolerance),
                     name + " is not a square of whole " + small + " tiles");
                sizes.Add(info);
            }
            sizes.Add(smallInfo);
            float minX = polygon.Min(p => p.X);
            float minZ = polygon.Min(p => p.Z);
            float maxX = polygon.Max(p => p.X);
            float maxZ = polygon.Max(p => p.Z);
            int i0 = (int)Math.Floor((minX - outset - origin.X) / tile);
            int i1 = (int)Math.Ceiling((maxX + outset - origin.X) / tile);
            int j0 = (int)Math.Floor((minZ - outset - origin.Z) / tile);
            int j1 = (int)Math.Ceiling((maxZ + outset - origin.Z) / tile);
            int nx = i1 - i0;
            int nz = j1 - j0;
            bool[,] free = new bool[nx, nz];
            for (int x = 0; x < nx; x++)
            {
                for (int z = 0; z < nz; z++)
                {
                    float u = origin.X + (i0 + x) * tile;
                    float v = origin.Z + (j0 + z) * tile;
                    free[x, z] = InsideDistance(polygon, u, v) >= -outset - 0.001f
                        && InsideDistance(polygon, u + tile, v) >= -outset - 0.001f
                        && InsideDistance(polygon, u + tile, v + tile) >= -outset - 0.001f
                        && InsideDistance(polygon, u, v + tile) >= -outset - 0.001f;
                }
            }
            string block = NewBlock("floor");
            FloorResult result = new FloorResult
            {
                Block = block,
                Level = level,
                TileX = tile,
                TileZ = tile,
                Prefab = small,
                Surface = level + smallInfo.Bounds.Max.Y - SnapBox(smallInfo).Max.Y,
            };
            foreach (PieceInfo info in sizes)
            {
                int n = KitCount(SpanX(info), tile);
                PieceBox box = SnapBox(info);
                PieceVec anchor = new PieceVec(box.Min.X, box.Max.Y, box.Min.Z);
                for (int x = 0; x + n <= nx; x++)
                {
                    for (int z = 0; z + n <= nz; z++)
                    {
                        // Blocks start only on grid indices divisible by n; the double modulo
                        // handles negative indices. Floors sharing an origin therefore line up
                        // their big tiles.
                        if (((i0 + x) % n + n) % n != 0 || ((j0 + z) % n + n) % n != 0)
                            continue;
                        bool fits = true;
                        for (int a = 0; a < n && fits; a++)
                            for (int b = 0; b < n && fits; b++)
                                fits = free[x + a, z + b];
                        if (!fits)
                            continue;
                        float px = origin.X + (i0 + x) * tile;
                        float pz = origin.Z + (j0 + z) * tile;
                        result.Pieces.Add(PlaceAnchored(info.Name, 0f, anchor, new PieceVec(px, level, pz), "floor", block));
                        result.Cells.Add(new KitRect(px, pz, px + n * tile, pz + n * tile));
                        for (int a = 0; a < n; a++)
                            for (int b = 0; b < n; b++)
                                free[x + a, z + b] = false;
                    }
                }
            }
            // Every tile without a link is accepted with a reason, so this check never fails the
            // build.
            RequireSnapped(result.Pieces, "convex floor",
                p => "a tile on the " + F(tile) + " m grid beside bigger tiles: its corners lie on their edges between their snap points");
            return result;
        }

        private static int KitCount(float a, float b)
        {
            // Rounds the ratio to the nearest whole number: 4 m over 2 m gives 2.
            return (int)Math.Round(a / b);
        }

        public List<PlacedPiece> Kerb(IList<PieceVec> polygon, int edge, float level, string blockPrefab, float inset,
                                      KitRect? avoid = null)
        {
            // Lays kerb blocks along edge edge of the polygon, set inset towards the inside with
            // their middle at level. The last block is pulled back to end on the edge's end.
            // Blocks that would poke into avoid are shifted, or dropped when no free place is
            // near.
            PieceBox bounds = Info(blockPrefab).Bounds;
            float len = bounds.Max.X - bounds.Min.X;
            PieceVec a = polygon[edge];
            PieceVec b = polygon[(edge + 1) % polygon.Count];
            PieceVec dir = KitMath.Unit(KitMath.Flat(b - a));
            float length = KitMath.Flat(b - a).Length;
            PieceVec inward = new PieceVec(-dir.Z, 0f, dir.X);
            float yaw = KitMath.YawOfRight(dir);

            // True when any corner of the block's square footprint, len on each side around its
            // centre, lies strictly inside avoid. Without avoid nothing collides.
            bool Into(float t)
            {
                if (!avoid.HasValue)
                    return false;
                KitRect rect = avoid.Value;
                PieceVec centre = a + dir * t + inward * inset;
                foreach (PieceVec corner in new[]
                {
                    new PieceVec(-len / 2f, 0f, -len / 2f), new PieceVec(len / 2f, 0f, -len / 2f),
                    new PieceVec(len / 2f, 0f, len / 2f), new PieceVec(-len / 2f, 0f, len / 2f),
                })
                {
                    PieceVec w = centre + KitMath.Rot(corner, yaw);
                    if (w.X > rect.X0 + SnapTolerance && w.X < rect.X1 - SnapTolerance
                        && w.Z > rect.Z0 + SnapTolerance && w.Z < rect.Z1 - SnapTolerance)
                        return true;
                }
                return false;
            }

            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance), "kerb direction gives yaw " + F(yaw));
            // At least one block. A 5 m edge with 2 m blocks takes three, centred at 1, 3 and 4 m;
            // the last overlaps the second by 1 m.
            int count = Math.Max(1, (int)Math.Ceiling(length / len - 0.001f));
            string block = NewBlock("kerb");
            var blocks = new List<PlacedPiece>();
            float midY = (bounds.Min.Y + bounds.Max.Y) / 2f;
            for (int j = 0; j < count; j++)
            {
                float t = Math.Min(j * len + len / 2f, length - len / 2f);
                if (Into(t))
                {
                    // Tries shifts in 0.05 m steps up to one block length, backward before forward
                    // at each distance, keeping the block on the edge. If none is free, the block
                    // is left out.
                    float freeAt = float.NaN;
                    for (float shift = 0.05f; shift <= len + 0.001f && float.IsNaN(freeAt); shift += 0.05f)
                    {
                        foreach (float sign in new[] { -1f, 1f })
                        {
                            float s = t + sign * shift;
                            if (s < len / 2f - 0.001f || s > length - len / 2f + 0.001f || Into(s))
                                continue;
                            freeAt = s;
                            break;
                        }
                    }
                    if (float.IsNaN(freeAt))
                        continue;
                    t = freeAt;
                }
                PieceVec at = a + dir * t + inward * inset;
                PieceVec anchor = new PieceVec((bounds.Min.X + bounds.Max.X) / 2f, midY, (bounds.Min.Z + bounds.Max.Z) / 2f);
                blocks.Add(PlaceAnchored(blockPrefab, yaw, anchor, new PieceVec(at.X, level, at.Z), "beam", block));
            }
            // Blocks without any link are recorded as unsnapped with KerbReason rather than
            // failing the build.
            foreach (PlacedPiece piece in blocks)
            {
                if (!Result.ConnectionsOf(piece.Index).Any())
                    Result.AddUnsnapped(piece.Index, KerbReason);
            }
            return blocks;
        }

        /// <summary>
        /// A plank bridge from a start point along a direction: rows of planks across the
        /// bridge, the last row pulled back to end on the length.
        /// </summary>
        public List<PlacedPiece> PlankBridge(PieceVec start, PieceVec dir, float length)
        {
            Need(length > SnapTolerance, "a plank bridge needs a length");
            PieceInfo plank = Info(PlankPrefab);
            PieceBox box = SnapBox(plank);
            float span = SpanX(plank);
            // The planks are turned with YawOfRight so their snap span runs along dir, which is
            // why rows step by span.
            float yaw = KitMath.YawOfRight(dir);
            Need(KitMath.IsMultiple(yaw, YawStep, SnapTolerance), "plank bridge direction gives yaw " + F(yaw));
            PieceVec across = new PieceVec(-dir.Z, 0f, dir.X);
            PieceVec anchor = new PieceVec(box.Min.X, plank.Bounds.Max.Y - PlankLift, (box.Min.Z + box.Max.Z) / 2f);
            int count = Math.Max(1, (int)Math.Ceiling(length / span - 0.001f));
            string block = NewBlock("bridge");
            var planks = new List<PlacedPiece>();
            for (int j = 0; j < count; j++)
            {
                // count rounds up so the rows cover the length, and the last row moves back to end
                // exactly on it. A length of 5 with 2 m planks gives rows at 0, 2 and 3 m.
                float along = count > 1 && j == count - 1 ? length - span : j * span;
                for (int row = 0; row < PlankBridgePlanks; row++)
                {
                    float offset = (row - 2f) * 0.4f;
                    planks.Add(PlaceAnchored(PlankPrefab, yaw, anchor, start + dir * along + across * offset, "beam", block));
                }
            }
            return planks;
        }

        public PlacedPiece BrazierIfFar(RoomResult room, PlacedPiece bed, PlacedPiece fire)
        {
            // Adds a brazier beside a bed lying more than FarBed from the fire. Six spots are
            // tried, 0.6 m in from either end of the bed and at its middle, on both sides; the
            // first one FireIn accepts is returned, else null.
            if (bed == null || fire == null || KitMath.Flat(bed.Pos - fire.Pos).Length <= FarBed)
                return null;
            PieceBox bedBox = KitMath.FullBox(bed.Info);
            PieceBox brazierBox = KitMath.FullBox(Info(BedBrazier));
            // side clears half the bed's width, FireClearance and half the brazier's width, so the
            // brazier can pass Fits beside the bed.
            float side = Math.Max(bedBox.Max.X, -bedBox.Min.X) + FireClearance + SnapTolerance
                + Math.Max(brazierBox.Max.X, -brazierBox.Min.X);
            foreach (float along in new[] { bedBox.Min.Z + 0.6f, 0f, bedBox.Max.Z - 0.6f })
            {
                foreach (float sign in new[] { -1f, 1f })
                {
                    PieceVec at = bed.Pos + KitMath.Rot(new PieceVec(sign * side, 0f, along), bed.Yaw);
                    // FireIn throws ArgumentException when a spot does not fit, which here only
                    // means the next spot is tried.
                    try
                    {
                        return FireIn(room, BedBrazier, at.X, at.Z);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return null;
        }

        public static float PlankSectionWidth(float length, float log = 2f)
        {
            // Gives each side a whole number of logs while leaving at least PlankSectionMin in the
            // middle. Length 10 with 2 m logs leaves a 6 m section; length 3 gives no sides and a
            // 3 m section.
            float side = log * (float)Math.Floor((length - PlankSectionMin) / 2f / log + 0.001f);
            return Math.Max(0f, length - 2f * Math.Max(0f, side));
        }

        /// <summary>
        /// Rebuilds a built wall with a plank door section in the middle: the old pieces go to
        /// the skip list, the partial tiles either side stand in the wall's material and the
        /// middle is a wood wall with a door. Returns the door.
        /// </summary>
        public PlacedPiece PlankDoorSection(WallResult wall, List<PlacedPiece> skip)
        {
            // The old pieces are only listed in skip; they stay in Result with their links.
            Need(wall != null && wall.Material != null, "a plank door section needs a built wall");
            float len = wall.Length;
            float h = wall.Height;

            // x0 and x1 centre the plank section on the wall.
            float ow = PlankSectionWidth(len);
            float x0 = (len - ow) / 2, x1 = x0 + ow;

            skip.AddRange(wall.Walls);
            skip.AddRange(wall.Doors);
            skip.AddRange(wall.Windows);

            PieceVec from = wall.From, dir = wall.Dir;
            PieceVec At(float t) { return new PieceVec(from.X + dir.X * t, wall.BaseY, from.Z + dir.Z * t); }

            // Side walls in the wall's own material are built only where the section leaves room;
            // each is a new wall and passes Wall's checks.
            if (x0 > SnapTolerance)
                Wall(At(0), At(x0), h, wall.Material);
            // The middle is a wood wall with a door at its centre.
            WallResult mid = Wall(At(x0), At(x1), h, KitMaterials.Wood,
                WallOpening.Door(ow / 2, null));
            if (x0 > SnapTolerance)
                Wall(At(x1), At(len), h, wall.Material);
            return mid.Doors.FirstOrDefault();
        }

        public List<PlacedPiece> FittedStakeRing(PieceVec centre, float radius, string stake, float outYaw,
                                                 IList<float> gates, float gateWidth = 2f)
        {
            // Rings stakes around centre on a regular 16-sided outline whose sides lie radius from
            // it, one side per 22.5 degree step. Each side holds as many evenly spaced stakes as
            // fit between margins at its ends. Stakes within reach of a gate angle are left out.
            PieceInfo info = Info(stake);
            PieceBox bounds = info.Bounds;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (PieceVec corner in new[]
            {
                new PieceVec(bounds.Min.X, 0f, bounds.Min.Z), new PieceVec(bounds.Max.X, 0f, bounds.Min.Z),
                new PieceVec(bounds.Max.X, 0f, bounds.Max.Z), new PieceVec(bounds.Min.X, 0f, bounds.Max.Z),
            })
            {
                // The stake's bounds are turned by outYaw first, so width and the centre offset
                // are measured as the stake will face.
                PieceVec r = KitMath.Rot(corner, outYaw);
                minX = Math.Min(minX, r.X);
                maxX = Math.Max(maxX, r.X);
                minZ = Math.Min(minZ, r.Z);
                maxZ = Math.Max(maxZ, r.Z);
            }
            float width = Math.Max(0.5f, maxX - minX);
            float midX = (minX + maxX) / 2f;
            float midZ = (minZ + maxZ) / 2f;
            // margin keeps stakes clear of the corners, where neighbouring sides meet at 22.5
            // degrees. It is the turned stake's depth times tan(π/16), plus 0.1 m.
            float margin = 2f * (maxZ - minZ) / 2f * (float)Math.Tan(Math.PI / 16) + 0.1f;
            float lift = info.HasCollider ? -info.Collider.Min.Y : info.BottomBelowPivot;
            // Half a side of a 16-gon with apothem radius. At 10 m, tan(11.25°) ≈ 0.199 gives
            // about 1.99 m, so a side is about 3.98 m long.
            float halfSide = radius * (float)Math.Tan(Math.PI / 16);
            int perSide = Math.Max(1, (int)Math.Floor((2f * halfSide - 2f * margin) / width + 0.001f));
            string block = NewBlock("stakes");
            var stakes = new List<PlacedPiece>();
            for (int s = 0; s < 16; s++)
            {
                float t = YawStep * s;
                PieceVec outward = KitMath.Rot(new PieceVec(0f, 0f, 1f), t);
                PieceVec along = KitMath.Rot(new PieceVec(1f, 0f, 0f), t);
                for (int w = 0; w < perSide; w++)
                {
                    float offset = -halfSide + 2f * halfSide * (w + 0.5f) / perSide;
                    PieceVec spot = centre + outward * radius + along * offset;
                    float ang = KitMath.YawOfForward(KitMath.Unit(KitMath.Flat(spot - centre)));
                    float arc = (float)Math.Sqrt(radius * radius + offset * offset);
                    // The gate test wraps the angle difference into [-180, 180) and turns it into
                    // an arc length at the stake's distance from the centre. It compares that with
                    // half the gate plus half a stake.
                    if ((gates ?? new float[0]).Any(g =>
                            Math.Abs(((ang - g) % 360f + 540f) % 360f - 180f) * Math.PI / 180d * arc
                            < gateWidth / 2f + width / 2f - SnapTolerance))
                        continue;
                    // The pivot is moved back by the turned bounds' centre, so the stake's
                    // footprint, not its pivot, is centred on the spot. lift puts its collider
                    // bottom, or measured bottom, on centre.Y.
                    PieceVec pivot = spot - outward * midZ - along * midX;
                    stakes.Add(PlaceAt(stake, new PieceVec(pivot.X, centre.Y + lift, pivot.Z), KitMath.NormYaw(t + outYaw), "fence", block));
                }
            }
            return stakes;
        }

        public ArcherDeck54_3 ArcherPlatform54_3(PieceVec from, PieceVec to, float at, string pole = "wood_pole2",
                                                 string floor = "wood_floor", string fence = "wood_fence",
                                                 string ladder = "wood_stepladder")
        {
            // Builds an archers' deck against an axis-aligned wall from from to to. It has pole
            // pillars on a 2 m grid, a floor at ArcherDeckTop54_3, a railing across the far end, a
            // ladder up to the near end, and firing posts at the tile centres.
            PieceVec flat = KitMath.Flat(to - from);
            float length = flat.Length;
            PieceVec dir = KitMath.Unit(flat);
            Need(Math.Abs(dir.X) < 0.001f || Math.Abs(dir.Z) < 0.001f, "an archers' platform needs a wall along x or z");
            Need(KitMath.IsMultiple(at, 2f, SnapTolerance), "an archers' platform starts on the 2 m grid, not at " + F(at));
            // The ladder foot lies ArcherLadderRun54_3 before at, so the ladder and the deck must
            // both fit on the wall.
            Need(at - ArcherLadderRun54_3 >= -0.01f && at + ArcherDeckLength54_3 <= length + SnapTolerance,
                 "an archers' platform at " + F(at) + " m does not fit the " + F(length) + " m wall");
            // inw is dir turned a quarter the other way from WallCore's outward; for dir (1,0,0)
            // it is (0,0,1). The deck is built on that side.
            PieceVec inw = new PieceVec(-dir.Z, 0f, dir.X);

            PieceVec Point(float along, float inward, float y)
            {
                return new PieceVec(from.X + dir.X * along + inw.X * inward, y, from.Z + dir.Z * along + inw.Z * inward);
            }

            float baseY = from.Y;
            float deckY = baseY + ArcherDeckTop54_3;
            ArcherDeck54_3 deck = new ArcherDeck54_3
            {
                From = from,
                Dir = dir,
                Inward = inw,
                At = at,
                Facing = KitMath.YawOfForward(inw),
            };
            float gap = ArcherGap54_3;
            float depth = ArcherDeckDepth54_3;
            float deckLength = ArcherDeckLength54_3;
            // Poles stand at every 2 m grid point from the deck's near corner to its far corner:
            // three along and two deep for a 4 by 2 m deck.
            for (float a = 0f; a <= deckLength + SnapTolerance; a += 2f)
                for (float i = 0f; i <= depth + SnapTolerance; i += 2f)
                    deck.Poles.AddRange(Pillar(Point(at + a, gap + i, baseY), ArcherDeckTop54_3, pole, "post"));
            PieceVec c0 = Point(at, gap, 0f);
            PieceVec c1 = Point(at + deckLength, gap + depth, 0f);
            deck.Deck = Floor(RectPolygon(new KitRect(c0.X, c0.Z, c1.X, c1.Z)), deckY, floor, null);
            // The deck must come out as (length/2)·(depth/2) tiles, two for the 4 by 2 m deck,
            // which holds for 2 m floor tiles.
            Need(deck.Deck.Pieces.Count == (int)(deckLength / 2f * (depth / 2f)),
                 "the deck needs " + F(deckLength) + " × " + F(depth) + " m of " + floor + " tiles");
            deck.Fence.AddRange(Railing(Point(at + deckLength, gap, deckY), Point(at + deckLength, gap + depth, deckY), fence));
            deck.Ladder = Stair(Point(at - ArcherLadderRun54_3, gap + depth / 2f, baseY), Point(at, gap + depth / 2f, deckY), ladder);
            foreach (KitRect cell in deck.Deck.Cells)
                deck.Posts.Add(new PieceVec(cell.CentreX, deck.Deck.Surface, cell.CentreZ));
            // Posts are ordered by their distance along the wall from from.
            deck.Posts.Sort((p, q) => KitMath.Dot(p - from, dir).CompareTo(KitMath.Dot(q - from, dir)));
            List<KitRect> footprints = deck.Pieces.Select(p => Footprint(p.Info, p.Pos, p.Yaw)).ToList();
            deck.Footprint = new KitRect(footprints.Min(f => f.X0), footprints.Min(f => f.Z0),
                                         footprints.Max(f => f.X1), footprints.Max(f => f.Z1));
            return deck;
        }

        // =====================================================================
        // Furniture
        // =====================================================================

        public PlacedPiece Bed(RoomResult room, Side wall, float at = float.NaN, string prefab = null)
        {
            // Beds, chests and workstations go against a wall, while tables and hearths stand
            // free. Each defaults to the room material's piece.
            return AgainstWall(room, wall, at, prefab ?? room.Material.Bed, "bed");
        }

        public PlacedPiece Chest(RoomResult room, Side wall, float at = float.NaN, string prefab = null)
        {
            return AgainstWall(room, wall, at, prefab ?? room.Material.Chest, "chest");
        }

        public LayoutMarker47 ChestMarker(RoomResult room, Side wall, float at = float.NaN, string prefab = null)
        {
            // Same fit as Chest, but only a marker is recorded. The footprint is still reserved.
            prefab = prefab ?? room.Material.Chest;
            Spot spot = FindAgainstWall(room, wall, at, Info(prefab), "chest");
            room.Occupied.Add(spot.Footprint);
            return Marker("chest", spot.Pos, spot.Yaw, prefab);
        }

        public PlacedPiece Workstation(RoomResult room, Side wall, float at = float.NaN, string prefab = null)
        {
            return AgainstWall(room, wall, at, prefab ?? room.Material.Workstation, "workstation");
        }

        public PlacedPiece Table(RoomResult room, float x = float.NaN, float z = float.NaN, float yaw = 0f, string prefab = null)
        {
            return Free(room, x, z, yaw, prefab ?? room.Material.Table, "table", false);
        }

        public PlacedPiece Hearth(RoomResult room, float x = float.NaN, float z = float.NaN, string prefab = null)
        {
            return Free(room, x, z, 0f, prefab ?? room.Material.Hearth, "hearth", true);
        }

        private PlacedPiece AgainstWall(RoomResult room, Side wall, float at, string prefab, string what)
        {
            // Reserves the footprint in Occupied and lists the piece as furniture, so later pieces
            // keep clear of it.
            PieceInfo info = Info(prefab);
            Spot spot = FindAgainstWall(room, wall, at, info, what);
            PlacedPiece placed = PlaceAt(prefab, spot.Pos, spot.Yaw, "furniture", NewBlock(what));
            room.Occupied.Add(spot.Footprint);
            room.Furniture.Add(placed);
            return placed;
        }

        private Spot FindAgainstWall(RoomResult room, Side wall, float at, PieceInfo info, string what)
        {
            // Finds a spot where the piece faces into the room, stands on the room surface, and
            // has its back FurnitureWallGap off the wall's inner face. With at given only that
            // spot is tried; otherwise spots 0.25 m apart going out from the wall's middle.
            PieceVec n = KitMath.Normal(wall);
            // The yaw faces away from the wall. A piece whose front is local -Z is turned a
            // further 180 degrees.
            float yaw = KitMath.YawOfForward(n * -1f) + (info.Front.Axis == 2 && info.Front.Sign < 0 ? 180f : 0f);
            // depth is how far the turned box reaches from the pivot towards the wall. The pivot
            // is pulled in by that much plus the wall's inner face and the gap.
            float depth = Corners(KitMath.FullBox(info)).Max(c => KitMath.Dot(KitMath.Rot(c, yaw), n));
            KitRect rect = room.Rect;
            float toFace = room.InnerFace + FurnitureWallGap + depth;
            bool alongX = wall == Side.MinusZ || wall == Side.PlusZ;
            float lo = alongX ? rect.X0 : rect.Z0;
            float hi = alongX ? rect.X1 : rect.Z1;
            float mid = (lo + hi) / 2f;
            // A 4 m wall gives 18 tries: the middle, then +0.25, -0.25, +0.5 and so on, out to -2
            // and +2.25 m. Spots whose footprints leave the room fail Fits.
            IEnumerable<float> tries = !float.IsNaN(at)
                ? new[] { at }
                : Enumerable.Range(0, (int)((hi - lo) * 4f) + 2).Select(k => mid + (k % 2 == 1 ? 1 : -1) * 0.25f * ((k + 1) / 2));
            foreach (float t in tries)
            {
                // pos is the point on the wall line pulled inward by toFace, at the height that
                // puts the bounds bottom on the surface.
                PieceVec pos = (alongX
                        ? new PieceVec(t, 0f, wall == Side.MinusZ ? rect.Z0 : rect.Z1)
                        : new PieceVec(wall == Side.MinusX ? rect.X0 : rect.X1, 0f, t))
                    - n * toFace + new PieceVec(0f, room.Surface - info.Bounds.Min.Y, 0f);
                KitRect fp = Footprint(info, pos, yaw);
                if (Fits(room, fp, false))
                    return new Spot { Pos = pos, Yaw = yaw, Footprint = fp };
            }
            throw new ArgumentException("kit: no free place for a " + what + " (" + info.Name + ") on the " + wall + " wall"
                + (float.IsNaN(at) ? "" : " at " + F(at)));
        }

        private PlacedPiece Free(RoomResult room, float x, float z, float yaw, string prefab, string what, bool fire)
        {
            // With x and z both missing, tries the room centre and then square rings 0.25 m apart,
            // out to 40 rings (10 m). With either one given, only that spot is tried, the missing
            // coordinate taken from the room centre.
            PieceInfo info = Info(prefab);
            KitRect rect = room.Rect;
            float cx = float.IsNaN(x) ? rect.CentreX : x;
            float cz = float.IsNaN(z) ? rect.CentreZ : z;
            var tries = new List<PieceVec> { new PieceVec(cx, 0f, cz) };
            if (float.IsNaN(x) && float.IsNaN(z))
            {
                for (int ring = 1; ring <= 40; ring++)
                    for (int i = -ring; i <= ring; i++)
                        for (int j = -ring; j <= ring; j++)
                            if (Math.Max(Math.Abs(i), Math.Abs(j)) == ring)
                                tries.Add(new PieceVec(cx + i * 0.25f, 0f, cz + j * 0.25f));
            }
            foreach (PieceVec t in tries)
            {
                PieceVec pos = t + new PieceVec(0f, room.Surface - info.Bounds.Min.Y, 0f);
                KitRect fp = Footprint(info, pos, yaw);
                if (!Fits(room, fp, fire))
                    continue;
                PlacedPiece placed = PlaceAt(prefab, pos, yaw, "furniture", NewBlock(what));
                // Fires go to their own list so Fits can keep everything else FireClearance away
                // from them.
                if (fire)
                    room.Fires.Add(fp);
                else
                    room.Occupied.Add(fp);
                room.Furniture.Add(placed);
                return placed;
            }
            throw new ArgumentException("kit: no free place for a " + what + " (" + prefab + ") in the room " + rect);
        }

        private static bool Fits(RoomResult room, KitRect fp, bool fire)
        {
            // A footprint fits when it lies inside the room's Inner rectangle shrunk by
            // FurnitureWallGap, misses every door zone and stays FireClearance from every fire. A
            // fire must also stay that far from every occupied footprint, while other furniture
            // only needs to avoid overlap.
            KitRect inner = room.Inner.Shrink(FurnitureWallGap);
            if (!inner.ContainsRect(fp, 0.001f))
                return false;
            if (room.DoorZones.Any(d => d.Overlaps(fp, 0.001f)))
                return false;
            if (room.Fires.Any(f => f.Gap(fp) < FireClearance))
                return false;
            if (fire)
                return room.Occupied.All(o => o.Gap(fp) >= FireClearance);
            return !room.Occupied.Any(o => o.Overlaps(fp, 0.001f));
        }

        internal static KitRect Footprint(PieceInfo info, PieceVec pos, float yaw)
        {
            // Ground rectangle of the piece's full box after turning by yaw and moving to pos. At
            // 45 degrees it is larger than the box itself.
            List<PieceVec> corners = Corners(KitMath.FullBox(info)).Select(c => pos + KitMath.Rot(c, yaw)).ToList();
            return new KitRect(corners.Min(c => c.X), corners.Min(c => c.Z), corners.Max(c => c.X), corners.Max(c => c.Z));
        }

        private static IEnumerable<PieceVec> Corners(PieceBox b)
        {
            // The eight box corners, taking min or max on each axis from the bits of i.
            for (int i = 0; i < 8; i++)
            {
                yield return new PieceVec((i & 1) == 0 ? b.Min.X : b.Max.X,
                                          (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                                          (i & 4) == 0 ? b.Min.Z : b.Max.Z);
            }
        }

        // =====================================================================
        // Rooms, houses, towers, courtyards
        // =====================================================================

        public RoomResult Room(KitRect rect, float floorTop, float height, KitMaterial mat, IList<RoomOpening> openings = null,
                               bool floor = true, bool? posts = null, IList<KitRect> floorHoles = null, string floorPrefab = null)
        {
            // Builds a walled rectangle: an optional floor, four walls walked round the corners
            // with openings per side, corner overlap allowances, door zones that keep furniture
            // clear, and optional corner posts. The walls are built in ring mode with one shared
            // course and snap-checked together.
            openings = openings ?? new RoomOpening[0];
            RoomResult room = new RoomResult { Block = NewBlock("room"), Rect = rect, FloorTop = floorTop, Height = height, Material = mat };
            if (floor)
            {
                // With a floor, the room surface is the tiles' top, and floor holes are reserved
                // so no furniture stands over them.
                room.FloorTiles = Floor(RectPolygon(rect), floorTop, floorPrefab ?? mat.Floor, floorHoles);
                room.Pieces.AddRange(room.FloorTiles.Pieces);
                room.Surface = room.FloorTiles.Surface;
                foreach (KitRect hole in room.FloorTiles.Holes)
                    room.Occupied.Add(hole);
            }
            else
            {
                room.Surface = floorTop;
            }

            PieceVec[] corners =
            {
                new PieceVec(rect.X0, floorTop, rect.Z0), new PieceVec(rect.X1, floorTop, rect.Z0),
                new PieceVec(rect.X1, floorTop, rect.Z1), new PieceVec(rect.X0, floorTop, rect.Z1),
            };
            var sides = new List<WallOpening>[4];
            for (int i = 0; i < 4; i++)
                sides[i] = new List<WallOpening>();
            foreach (RoomOpening opening in openings)
            {
                WallOpening o = opening.Opening.Clone();
                // Side values double as wall indices, wall q running from corners[q] to
                // corners[q+1]. The switch turns the world coordinate At into a distance from that
                // wall's start. MinusZ and PlusX walls run towards +X and +Z, PlusZ and MinusX
                // walls run back; a door at X 13 on the MinusZ wall of a room starting at X 10
                // gets centre 3.
                int side = (int)opening.Side;
                if (!float.IsNaN(opening.At))
                {
                    switch (opening.Side)
                    {
                        case Side.MinusZ:
                            o.Centre = opening.At - rect.X0;
                            break;
                        case Side.PlusX:
                            o.Centre = opening.At - rect.Z0;
                            break;
                        case Side.PlusZ:
                            o.Centre = rect.X1 - opening.At;
                            break;
                        default:
                            o.Centre = rect.Z1 - opening.At;
                            break;
                    }
                }
                sides[side].Add(o);
            }

            // One course serves all four walls so the courses meet at the corners. It must fit
            // every opening on every side.
            string course = ChooseCourse(mat, height, sides.SelectMany(l => l).Select(o => Resolve(o, mat)));
            var wallPieces = new List<PlacedPiece>();
            for (int q = 0; q < 4; q++)
            {
                WallResult wall = WallCore(corners[q], corners[(q + 1) % 4], height, mat, sides[q], true, course);
                room.Walls[(Side)q] = wall;
                room.Pieces.AddRange(wall.Pieces);
                wallPieces.AddRange(wall.Pieces);
                room.Doors.AddRange(wall.Doors);
                foreach (WallOpening o in wall.Openings.Where(x => x.Kind == "door" || x.Kind == "gate"))
                {
                    // Each door reserves a zone as wide as its opening, reaching the leaf's
                    // opening width out on both sides of the wall, so furniture leaves the swing
                    // free.
                    float swing = Info(o.Prefab).Door.OpeningWidth;
                    PieceVec a = wall.From + wall.Dir * (o.Centre - o.Width / 2f);
                    PieceVec b = wall.From + wall.Dir * (o.Centre + o.Width / 2f);
                    PieceVec c = a + wall.Outward * swing;
                    PieceVec d = b - wall.Outward * swing;
                    room.DoorZones.Add(new KitRect(
                        Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Z, b.Z), Math.Min(c.Z, d.Z)),
                        Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Z, b.Z), Math.Max(c.Z, d.Z))));
                }
            }
            RequireSnapped(wallPieces, "room walls", FaceSnappedOpenings(room.Walls.Values.Any(w => w.Bonded)));
            // The thickest inner face sets how far furniture keeps from every wall.
            room.InnerFace = room.Walls.Values.Max(w => w.InnerFace);
            for (int q = 0; q < 4; q++)
            {
                WallResult wall = room.Walls[(Side)q];
                WallResult next = room.Walls[(Side)((q + 1) % 4)];
                AllowCorner(wall.Walls.Concat(wall.Doors), next.Walls.Concat(next.Doors), corners[(q + 1) % 4], CornerReason);
            }

            if (room.FloorTiles != null)
            {
                foreach (PlacedPiece door in room.Doors)
                {
                    // Door pieces on the floor edge may overlap tiles they are not linked to.
                    foreach (PlacedPiece tile in room.FloorTiles.Pieces.Where(x => Intersect(x, door) && !Result.AreConnected(x.Index, door.Index)))
                        AllowOverlap(tile, door, DoorOnFloorReason);
                }
            }

            // Posts are added when asked for, or by the material's default, provided the material
            // has a pillar that stacks to the wall height. They may overlap any wall piece they
            // intersect.
            if ((posts ?? mat.CornerPosts) && mat.Pillar != null && KitMath.IsMultiple(height, SpanY(Info(mat.Pillar)), SnapTolerance))
            {
                foreach (PieceVec corner in corners)
                {
                    List<PlacedPiece> pillar = Pillar(corner, height, mat.Pillar, "post");
                    room.Posts.AddRange(pillar);
                    room.Pieces.AddRange(pillar);
                    foreach (PlacedPiece post in pillar)
                    {
                        foreach (PlacedPiece wall in wallPieces.Where(x => Intersect(x, post)))
                            AllowOverlap(post, wall, PostReason);
                    }
                }
            }
            return room;
        }

        private void AllowCorner(IEnumerable<PlacedPiece> a, IEnumerable<PlacedPiece> b, PieceVec corner, string reason)
        {
            // Allows overlaps between pieces of two walls only where both pieces lie near the
            // shared corner, so a clash elsewhere along the walls is still not covered.
            List<PlacedPiece> others = b.ToList();
            foreach (PlacedPiece p in a)
            {
                foreach (PlacedPiece q in others)
                {
                    if (Intersect(p, q) && NearCorner(p, corner) && NearCorner(q, corner))
                        AllowOverlap(p, q, reason);
                }
            }
        }

        private static bool NearCorner(PlacedPiece p, PieceVec c)
        {
            // Near means within 0.6 m of the piece's world bounds in X and Z.
            PieceBox box = p.WorldBounds;
            return c.X >= box.Min.X - 0.6f && c.X <= box.Max.X + 0.6f && c.Z >= box.Min.Z - 0.6f && c.Z <= box.Max.Z + 0.6f;
        }

        internal static bool Intersect(PlacedPiece a, PlacedPiece b, float shrink = 0.02f)
        {
            // Boxes count as intersecting only when they overlap by more than shrink on every
            // axis. Pieces that merely touch, or overlap by 2 cm or less, do not.
            PieceBox c = a.WorldBounds;
            PieceBox d = b.WorldBounds;
            return Math.Min(c.Max.X, d.Max.X) - Math.Max(c.Min.X, d.Min.X) > shrink
                && Math.Min(c.Max.Y, d.Max.Y) - Math.Max(c.Min.Y, d.Min.Y) > shrink
                && Math.Min(c.Max.Z, d.Max.Z) - Math.Max(c.Min.Z, d.Min.Z) > shrink;
        }

        public HouseResult House(HouseSpec spec)
        {
            // Stacks spec.Floors rooms on one rectangle, joined by ladders that alternate corners
            // and cut a hole in the floor above. Each storey starts one storey height plus the
            // upper floor's thickness above the last. The house ends in a roof or, with a roof
            // ladder, a flat deck.
            KitMaterial mat = spec.Material ?? KitMaterials.Wood;
            KitRect rect = KitRect.Centred(spec.Origin.X, spec.Origin.Z, spec.Width, spec.Depth);
            HouseResult house = new HouseResult { Spec = spec, Rect = rect };
            string part = Part;
            int floorIndex = FloorIndex;
            KitRect? ladderHole = null;
            string upperFloor = mat.UpperFloor ?? mat.Floor;
            float upperRise = SpanY(Info(upperFloor));
            float level = spec.Origin.Y;
            for (int f = 0; f < spec.Floors; f++)
            {
                // Storeys are numbered only in houses with more than one floor; a single storey
                // keeps the caller's FloorIndex, which is restored after the loop.
                FloorIndex = spec.Floors > 1 ? f : floorIndex;
                if (f > 0)
                    level += spec.StoreyHeight + upperRise;
                var openings = new List<RoomOpening>();
                // Only the ground floor gets the door. Windows go on every side, except the door
                // side on the ground floor.
                if (f == 0)
                    openings.Add(new RoomOpening { Side = spec.DoorSide, At = spec.DoorAt, Opening = WallOpening.Door(float.NaN, spec.DoorPrefab) });
                if (spec.WindowsPerSide > 0)
                {
                    for (int side = 0; side < 4; side++)
                    {
                        if (f == 0 && side == (int)spec.DoorSide)
                            continue;
                        for (int w = 0; w < spec.WindowsPerSide; w++)
                            openings.Add(new RoomOpening { Side = (Side)side, Opening = WallOpening.Window(float.NaN, float.NaN, null, float.NaN) });
                    }
                }
                // The previous storey's ladder cell becomes a hole in this storey's floor.
                RoomResult storey = Room(rect, level, spec.StoreyHeight, mat, openings, true, spec.CornerPosts,
                                         ladderHole.HasValue ? new[] { ladderHole.Value } : null, f > 0 ? upperFloor : mat.Floor);
                house.Storeys.Add(storey);
                house.Pieces.AddRange(storey.Pieces);
                house.Doors.AddRange(storey.Doors);
                ladderHole = null;
                // A ladder rises from every storey but the top one, and from the top one too when
                // it leads to a roof deck.
                if (f < spec.Floors - 1 || spec.LadderToRoof)
                {
                    // The ladder stands against PlusZ when the door is on MinusZ, and against
                    // MinusZ otherwise.
                    StairResult ladder = StoreyLadder(storey, f, mat, spec.DoorSide == Side.MinusZ ? Side.PlusZ : Side.MinusZ);
                    house.Ladders.Add(ladder);
                    house.Pieces.AddRange(ladder.Pieces);
                    ladderHole = storey.LadderCell;
                }
            }
            FloorIndex = floorIndex;
            float top = level + spec.StoreyHeight;
            KitRoofMaterial roof = KitExt521.GableFor(spec.RoofMaterial ?? mat.Roof, mat);
            if (spec.Roof != RoofKind.None)
            {
                // Without a set axis the ridge runs along the longer side: x when Width is larger
                // than Depth.
                char axis = spec.RidgeAxis != '\0' ? spec.RidgeAxis : spec.Width > spec.Depth ? 'x' : 'z';
                // Hip roofs are 26 or 45 degrees. Gable roofs are 26, 45, or 67 for any other
                // gable kind.
                house.Roof = spec.Roof == RoofKind.Hip26 || spec.Roof == RoofKind.Hip45
                    ? HipRoof(rect, top, spec.Roof == RoofKind.Hip26 ? 26 : 45, roof)
                    : GableRoof(rect, top, axis, spec.Roof == RoofKind.Gable26 ? 26 : spec.Roof == RoofKind.Gable45 ? 45 : 67, roof, spec.Overhang, true);
                house.Pieces.AddRange(house.Roof.Pieces);
            }
            else if (ladderHole.HasValue)
            {
                // The deck counts as the floor above the top storey.
                FloorIndex = spec.Floors > 1 ? spec.Floors : floorIndex;
                house.Deck = Floor(RectPolygon(rect), top + upperRise, upperFloor, new[] { ladderHole.Value });
                house.Pieces.AddRange(house.Deck.Pieces);
                FloorIndex = floorIndex;
            }
            foreach (StairResult ladder in house.Ladders)
            {
                foreach (PlacedPiece p in ladder.Pieces)
                {
                    // Ladder pieces may pass through walls, floors and posts they touch, unless
                    // they are linked to them.
                    foreach (PlacedPiece w in house.Pieces.Where(x => (x.Role == "wall" || x.Role == "floor" || x.Role == "post")
                                                                     && Intersect(x, p) && !Result.AreConnected(x.Index, p.Index)))
                        AllowOverlap(p, w, LadderReason);
                }
            }
            Part = part;
            return house;
        }

        private StairResult StoreyLadder(RoomResult room, int floor, KitMaterial mat, Side wall)
        {
            // Places a ladder whose single piece rises one storey plus the floor above, in a
            // one-tile cell against the given wall. The cell alternates between left and right
            // corners by floor parity, so stacked ladders never share a hole.
            PieceInfo info = Info(mat.Ladder);
            Need(info.Stair != null, mat.Ladder + " is not a stair");
            float tile = room.FloorTiles.TileX;
            float halfWidth = SpanX(info) / 2f;
            List<SnapPoint> low, high;
            StairEdges(info, out low, out high);
            float rise = high[0].Pos.Y - low[0].Pos.Y;
            float floorRise = SpanY(Info(mat.UpperFloor ?? mat.Floor));
            Need(Near(rise, room.Height + floorRise),
                 "a storey of " + F(room.Height) + " m needs a ladder of that rise (" + mat.Ladder + ": " + F(rise) + " m)");
            KitRect rect = room.Rect;
            Need(rect.Width >= 2f * tile - SnapTolerance && rect.Depth >= tile - SnapTolerance, "the room is too small for a ladder cell");
            bool left = floor % 2 == 0;
            // The ladder's side is flush with the cell's inner edge. Its foot is one tile from the
            // wall, and it climbs to the top at the wall.
            float x = left ? rect.X0 + tile - halfWidth : rect.X1 - tile + halfWidth;
            bool minusZ = wall == Side.MinusZ;
            float wallZ = minusZ ? rect.Z0 : rect.Z1;
            float footZ = minusZ ? rect.Z0 + tile : rect.Z1 - tile;
            KitRect cell = new KitRect(left ? rect.X0 : rect.X1 - tile, wallZ, left ? rect.X0 + tile : rect.X1, footZ);
            StairResult ladder = Stair(new PieceVec(x, room.FloorTop, footZ), new PieceVec(x, room.FloorTop + rise, wallZ), mat.Ladder);
            room.LadderCell = cell;
            // The cell is reserved so furniture keeps off it, and House turns it into the hole in
            // the floor above.
            room.Occupied.Add(cell);
            return ladder;
        }

        public HouseResult Tower(PieceVec origin, float size, int floors, KitMaterial mat, RoofKind roof = RoofKind.None,
                                 Side doorSide = Side.MinusZ)
        {
            // A square house. Without a roof it climbs to a flat deck, which then gets railings on
            // all four edges, and railing pieces overlapping at the corners are allowed.
            HouseSpec spec = new HouseSpec
            {
                Origin = origin,
                Width = size,
                Depth = size,
                Floors = floors,
                Material = mat,
                Roof = roof,
                DoorSide = doorSide,
                LadderToRoof = roof == RoofKind.None,
            };
            HouseResult tower = House(spec);
            if (roof == RoofKind.None && tower.Deck != null && mat.Railing != null)
            {
                KitRect rect = tower.Rect;
                float y = tower.Deck.Level;
                PieceVec[] corners =
                {
                    new PieceVec(rect.X0, y, rect.Z0), new PieceVec(rect.X1, y, rect.Z0),
                    new PieceVec(rect.X1, y, rect.Z1), new PieceVec(rect.X0, y, rect.Z1),
                };
                for (int i = 0; i < 4; i++)
                {
                    List<PlacedPiece> rail = Railing(corners[i], corners[(i + 1) % 4], mat.Railing);
                    tower.Railings.AddRange(rail);
                    tower.Pieces.AddRange(rail);
                }
                for (int i = 0; i < tower.Railings.Count; i++)
                {
                    for (int j = i + 1; j < tower.Railings.Count; j++)
                    {
                        if (Intersect(tower.Railings[i], tower.Railings[j]) && !Result.AreConnected(tower.Railings[i].Index, tower.Railings[j].Index))
                            AllowOverlap(tower.Railings[i], tower.Railings[j], "railing pieces meet at a deck corner (the fence mesh is wider than its snap span)");
                    }
                }
            }
            return tower;
        }

        public CourtyardResult CourtyardWall(IList<PieceVec> corners, float height, KitMaterial mat, int gateSegment = 0,
                                             float gateAt = float.NaN, string gatePrefab = null, bool? posts = null)
        {
            // A closed wall like RingWall with one gate on one side, plus corner posts like Room.
            Need(corners.Count >= 3, "a courtyard needs at least three corners");
            CourtyardResult result = new CourtyardResult();
            WallOpening gate = WallOpening.Gate(gateAt, gatePrefab ?? mat.Gate);
            string course = ChooseCourse(mat, height, new[] { Resolve(gate, mat) });
            var pieces = new List<PlacedPiece>();
            for (int i = 0; i < corners.Count; i++)
            {
                var openings = new List<WallOpening>();
                if (i == gateSegment)
                    openings.Add(gate);
                WallResult wall = WallCore(corners[i], corners[(i + 1) % corners.Count], height, mat, openings, true, course);
                result.Walls.Add(wall);
                result.Pieces.AddRange(wall.Pieces);
                pieces.AddRange(wall.Pieces);
                result.Gate.AddRange(wall.Doors);
            }
            RequireSnapped(pieces, "courtyard wall", FaceSnappedOpenings(result.Walls.Any(w => w.Bonded)));
            for (int i = 0; i < corners.Count; i++)
            {
                WallResult next = result.Walls[(i + 1) % corners.Count];
                AllowCorner(result.Walls[i].Walls.Concat(result.Walls[i].Doors), next.Walls.Concat(next.Doors),
                            corners[(i + 1) % corners.Count], CornerReason);
            }
            if ((posts ?? mat.CornerPosts) && mat.Pillar != null && KitMath.IsMultiple(height, SpanY(Info(mat.Pillar)), SnapTolerance))
            {
                foreach (PieceVec corner in corners)
                {
                    List<PlacedPiece> pillar = Pillar(corner, height, mat.Pillar, "post");
                    result.Posts.AddRange(pillar);
                    result.Pieces.AddRange(pillar);
                    foreach (PlacedPiece post in pillar)
                    {
                        foreach (PlacedPiece wall in pieces.Where(x => Intersect(x, post)))
                            AllowOverlap(post, wall, PostReason);
                    }
                }
            }
            return result;
        }

        // =====================================================================
        // Ruins
        // =====================================================================

        public BuildResult Ruin(BuildResult source, float damage, int seed)
        {
            // Damage is clamped to 0..1 and scales each role group's removal share between its low
            // and high bound. At 0.5, roof pieces lose share(0.38, 1) = 0.69 of their number.
            damage = Math.Max(0f, Math.Min(1f, damage));
            // A seeded Random makes the ruin repeatable for the same source, damage and seed. The
            // order of the draws below is part of that, so reordering them changes the result.
            Random rnd = new Random(seed);
            List<PlacedPiece> pieces = source.Pieces;
            bool[] removed = new bool[pieces.Count];
            List<PlacedPiece> structural = pieces.Where(p => p.Role == "wall" || p.Role == "post" || p.Role == "door" || p.Role == "stair").ToList();
            // ground is the lowest bottom of walls, posts, doors and stairs, or of all pieces when
            // there are none. Upper floors are those more than 0.5 m above the lowest floor.
            float ground = (structural.Count > 0 ? structural : pieces).Select(p => p.WorldBounds.Min.Y).DefaultIfEmpty(0f).Min();
            float lowestFloor = pieces.Where(p => p.Role == "floor").Select(p => p.Pos.Y).DefaultIfEmpty(ground).Min();
            Func<float, float, float> share = (lo, hi) => lo + (hi - lo) * damage;

            RemoveShare(pieces, removed, p => p.Role == "slope" || p.Role == "ridge" || p.Role == "roof-corner", share(0.38f, 1f), false, rnd);
            RemoveShare(pieces, removed, p => p.Role == "beam", share(0.47f, 1f), false, rnd);
            RemoveShare(pieces, removed, p => p.Role == "gable" || p.Role == "gable-fill" || p.Role == "gable-top", share(0.2f, 1f), true, rnd);
            RemoveShare(pieces, removed, p => p.Role == "wall" || p.Role == "window" || p.Role == "railing" || p.Role == "arch", share(0.13f, 0.48f), true, rnd);
            RemoveShare(pieces, removed, p => p.Role == "post", share(0.15f, 0.5f), true, rnd);
            RemoveShare(pieces, removed, p => p.Role == "floor" && p.Pos.Y > lowestFloor + 0.5f, share(0f, 0.58f), false, rnd);
            RemoveShare(pieces, removed, p => p.Role == "stair" || p.Role == "ladder" || p.Role == "spiral" || p.Role == "landing", share(0f, 0.33f), true, rnd);

            bool[] supported = new bool[pieces.Count];
            var queue = new Queue<int>();
            for (int i = 0; i < pieces.Count; i++)
            {
                // Support spreads from kept pieces with snaps whose bottom or pivot is within 0.15
                // m of ground.
                if (!removed[i] && pieces[i].Info.Snaps.Count > 0
                    && Math.Min(pieces[i].WorldBounds.Min.Y, pieces[i].Pos.Y) <= ground + 0.15f)
                {
                    supported[i] = true;
                    queue.Enqueue(i);
                }
            }
            var links = new List<int>[pieces.Count];
            for (int i = 0; i < pieces.Count; i++)
                links[i] = new List<int>();
            foreach (SnapLink link in source.Connections)
            {
                links[link.A].Add(link.B);
                links[link.B].Add(link.A);
            }
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                foreach (int x in links[v])
                {
                    // Support passes along a snap link only from a piece whose bottom is not above
                    // the neighbour's, so a piece hanging below a supported one is not held by it.
                    if (!removed[x] && !supported[x] && pieces[v].WorldBounds.Min.Y <= pieces[x].WorldBounds.Min.Y + SnapTolerance)
                    {
                        supported[x] = true;
                        queue.Enqueue(x);
                    }
                }
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                PlacedPiece p = pieces[i];
                // Pieces without snaps stand only if they reach the ground, or sit within 0.25 m
                // on top of a supported floor or landing that covers their pivot.
                if (removed[i] || p.Info.Snaps.Count > 0)
                    continue;
                PieceBox box = p.WorldBounds;
                supported[i] = box.Min.Y <= ground + 0.15f || pieces.Any(q =>
                    !removed[q.Index] && supported[q.Index] && (q.Role == "floor" || q.Role == "landing")
                    && q.WorldBounds.Min.X <= p.Pos.X && q.WorldBounds.Max.X >= p.Pos.X
                    && q.WorldBounds.Min.Z <= p.Pos.Z && q.WorldBounds.Max.Z >= p.Pos.Z
                    && Math.Abs(q.WorldBounds.Max.Y - box.Min.Y) < 0.25f);
            }

            // Kept pieces are replayed into a fresh kit, so they get new indices and links found
            // again from their positions. map holds the new index, or -1.
            Kit ruin = new Kit(Catalogue);
            int[] map = new int[pieces.Count];
            int kept = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                map[i] = -1;
                PlacedPiece p = pieces[i];
                if (removed[i] || !supported[i])
                    continue;
                ruin.Part = p.Part;
                ruin.FloorIndex = p.Floor;
                map[i] = ruin.PlaceAt(p.Prefab, p.Pos, p.Yaw, p.Role, p.Block, p.Course).Index;
                kept++;
            }
            foreach (AllowedOverlap overlap in source.AllowedOverlaps)
            {
                // An allowed overlap carries over only when both of its pieces survive.
                if (map[overlap.A] >= 0 && map[overlap.B] >= 0)
                    ruin.Result.AddAllowed(map[overlap.A], map[overlap.B], overlap.Reason);
            }
            ruin.Result.Markers.AddRange(source.Markers);
            ruin.Result.Notes.AddRange(source.Notes);

            var rubbleBoxes = new List<PieceBox>();
            int rubble = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                PlacedPiece p = pieces[i];
                // Removed or unsupported stone or marble walls each have a 35 percent chance to
                // fall as rubble in front of where they stood.
                if (map[i] >= 0 || p.Role != "wall" || p.Info.Wear == null)
                    continue;
                if (p.Info.Wear.MaterialType != "Stone" && p.Info.Wear.MaterialType != "Marble")
                    continue;
                if (rnd.NextDouble() > 0.35)
                    continue;
                PieceVec forward = KitMath.Forward(p.Yaw);
                PlacedPiece fallen = new PlacedPiece
                {
                    Prefab = p.Prefab,
                    Info = p.Info,
                    Yaw = p.Yaw,
                    Role = "rubble",
                    Block = "ruin",
                    Part = p.Part,
                    Floor = p.Floor,
                };
                // Sixty percent lie flat; the rest lean 10 to 40 degrees either way and sink 45 to
                // 65 percent of their height into the ground.
                bool flat = rnd.NextDouble() < 0.6;
                if (flat)
                    fallen.TiltZ = 270f;
                else
                    fallen.TiltX = (rnd.Next(0, 2) == 0 ? 1 : -1) * (10f + 30f * (float)rnd.NextDouble());
                float reach = 1f + 1.5f * (float)rnd.NextDouble();
                // The piece falls forward, beyond its bounds' front face by 1 to 2.5 m.
                fallen.Pos = new PieceVec(p.Pos.X, 0f, p.Pos.Z) + forward * (p.Info.Bounds.Max.Z + reach);
                PieceBox box = fallen.WorldBounds;
                float sink = flat ? 0f : (0.45f + 0.2f * (float)rnd.NextDouble()) * (box.Max.Y - box.Min.Y);
                fallen.Pos = fallen.Pos + new PieceVec(0f, ground - box.Min.Y - sink, 0f);
                box = fallen.WorldBounds;
                // Rubble is dropped when its ground footprint overlaps earlier rubble or its box
                // intersects a kept piece.
                if (rubbleBoxes.Any(r => Math.Min(r.Max.X, box.Max.X) > Math.Max(r.Min.X, box.Min.X)
                                         && Math.Min(r.Max.Z, box.Max.Z) > Math.Max(r.Min.Z, box.Min.Z)))
                    continue;
                if (ruin.Result.Pieces.Any(k => k.Role != "rubble" && Intersect(k, fallen)))
                    continue;
                rubbleBoxes.Add(box);
                // Rubble goes straight into the list without PlaceAt, so it is not yaw-checked,
                // linked or hashed.
                fallen.Index = ruin.Result.Pieces.Count;
                ruin.Result.Pieces.Add(fallen);
                rubble++;
            }
            ruin.Result.Notes.Add("ruin (damage " + F(damage) + ", seed " + seed + "): kept " + kept + " of " + pieces.Count
                + " pieces, " + rubble + " stone rubble");
            return ruin.Result;
        }

        private static void RemoveShare(List<PlacedPiece> pieces, bool[] removed, Func<PlacedPiece, bool> which, float share,
                                        bool upperFirst, Random rnd)
        {
            // Marks round(share · candidates) of the matching, not yet removed pieces as removed.
            // With upperFirst the highest go first, ties broken by the random key; otherwise the
            // order is random. Each candidate draws one number whether or not it is removed.
            var candidates = pieces.Where(p => !removed[p.Index] && which(p))
                                   .Select(p => new { p, r = rnd.NextDouble() }).ToList();
            int count = (int)Math.Round(candidates.Count * share);
            var order = upperFirst
                ? candidates.OrderByDescending(x => Math.Round((double)x.p.WorldBounds.Min.Y, 2)).ThenBy(x => x.r)
                : candidates.OrderBy(x => x.r);
            foreach (var x in order.Take(count))
                removed[x.p.Index] = true;
        }

        // =====================================================================
        // Roofs
        // =====================================================================

        private SlopeGeo Slope(string prefab)
        {
            // Reads a roof slope's geometry from its snaps: span along X, rise and run between the
            // lowest and highest layers, and whether the low edge lies towards +Z. Only slopes
            // whose low edge runs along local Z, not diagonally, are accepted.
            PieceInfo info = Info(prefab);
            Need(info.Slope != null && info.Slope.LowEdge.Axis == 2 && !info.Slope.LowEdge.Diagonal, prefab + " is not a roof slope");
            SlopeGeo geo = new SlopeGeo
            {
                Info = info,
                Low = Lowest(info).ToList(),
                High = Highest(info).ToList(),
                Span = SpanX(info),
            };
            geo.Rise = geo.High[0].Pos.Y - geo.Low[0].Pos.Y;
            geo.Run = Math.Abs(geo.High.Average(s => s.Pos.Z) - geo.Low.Average(s => s.Pos.Z));
            geo.LowOnPlusZ = geo.Low.Average(s => s.Pos.Z) > geo.High.Average(s => s.Pos.Z);
            return geo;
        }

        private static Eave[] Eaves(KitRect r, char ridgeAxis)
        {
            // The two eaves beside the ridge. N is the outward normal, Along the direction along
            // the eave, LinePoint its start and AlongLen its length. A z ridge has eaves on X1 and
            // X0 running +Z; an x ridge has them on Z1 and Z0 running +X.
            if (ridgeAxis == 'z')
            {
                return new[]
                {
                    new Eave { N = new PieceVec(1f, 0f, 0f), Along = new PieceVec(0f, 0f, 1f), LinePoint = new PieceVec(r.X1, 0f, r.Z0), AlongLen = r.Depth },
                    new Eave { N = new PieceVec(-1f, 0f, 0f), Along = new PieceVec(0f, 0f, 1f), LinePoint = new PieceVec(r.X0, 0f, r.Z0), AlongLen = r.Depth },
                };
            }
            return new[]
            {
                new Eave { N = new PieceVec(0f, 0f, 1f), Along = new PieceVec(1f, 0f, 0f), LinePoint = new PieceVec(r.X0, 0f, r.Z1), AlongLen = r.Width },
                new Eave { N = new PieceVec(0f, 0f, -1f), Along = new PieceVec(1f, 0f, 0f), LinePoint = new PieceVec(r.X0, 0f, r.Z0), AlongLen = r.Width },
            };
        }

        public RoofResult GableRoof(KitRect walls, float wallTop, char ridgeAxis, int pitch, KitRoofMaterial roof,
                                    float overhang = 0f, bool gableEnds = true)
        {
            // Half the width across the ridge must be whole runs, where the high edges meet, or
            // whole runs plus half a run, closed by ridge caps. A 6 m wide roof with 2 m runs has
            // one row per side and a 1 m gap for the cap.
            ridgeAxis = char.ToLowerInvariant(ridgeAxis);
            Need(ridgeAxis == 'x' || ridgeAxis == 'z', "the ridge axis is 'x' or 'z'");
            string slopePrefab = roof.Get(roof.Slope, pitch);
            Need(slopePrefab != null, roof.Name + " has no " + pitch + "° slope");
            SlopeGeo geo = Slope(slopePrefab);
            Eave[] eaves = Eaves(walls, ridgeAxis);
            float half = (ridgeAxis == 'z' ? walls.Width : walls.Depth) / 2f;
            int rows = (int)Math.Floor(half / geo.Run + 0.001f);
            float rem = half - rows * geo.Run;
            bool cap = rem > SnapTolerance;
            Need(!cap || Near(rem, geo.Run / 2f),
                 "a " + F(2f * half) + " m wide gable roof needs a width of whole " + F(geo.Run) + " m runs (high edges meet) or half a run more (ridge cap)");
            // Slopes repeat by span along each eave, so the ridge length must be whole spans. An
            // overhang must be whole runs; it adds rows below the wall top.
            Need(KitMath.IsMultiple(eaves[0].AlongLen, geo.Span, SnapTolerance),
                 "the ridge length " + F(eaves[0].AlongLen) + " is not a multiple of " + slopePrefab + "'s " + F(geo.Span) + " m");
            Need(KitMath.IsMultiple(overhang, geo.Run, SnapTolerance) && overhang >= 0f,
                 "an overhang is whole slope runs (" + F(geo.Run) + " m)");
            int overhangRows = KitMath.Count(overhang, geo.Run);
            string block = NewBlock("roof");
            RoofResult result = new RoofResult
            {
                Block = block,
                Kind = pitch == 26 ? RoofKind.Gable26 : pitch == 45 ? RoofKind.Gable45 : RoofKind.Gable67,
                Pitch = pitch,
                Walls = walls,
                WallTop = wallTop,
                RidgeAxis = ridgeAxis,
                Rise = geo.Rise,
                Run = geo.Run,
            };
            // The ridge height counts only the rows inside the walls, not the overhang rows.
            result.RidgeY = wallTop + rows * geo.Rise;

            for (int k = 0; k < eaves.Length; k++)
            {
                Eave eave = eaves[k];
                // Each slope faces its eave's outward normal, turned 180 degrees more when its low
                // edge lies towards local -Z.
                float yaw = KitMath.YawOfForward(eave.N) + (geo.LowOnPlusZ ? 0f : 180f);
                // The anchor is the low snap reaching farthest back along the eave, the higher one
                // on a tie, so the first piece starts at the eave's LinePoint.
                SnapPoint low = Extreme(geo.Low, yaw, eave.Along * -1f, KitMath.Up);
                for (int row = -overhangRows; row < rows; row++)
                {
                    for (int p = 0; p < KitMath.Count(eave.AlongLen, geo.Span); p++)
                    {
                        // Row r moves r runs towards the ridge and r rises up. Negative overhang
                        // rows move outward and down past the wall.
                        PieceVec at = eave.LinePoint + eave.Along * (p * geo.Span) - eave.N * (row * geo.Run) + KitMath.Up * (wallTop + row * geo.Rise);
                        PlacedPiece slope = PlaceAnchored(slopePrefab, yaw, low.Pos, at, "slope", block, row);
                        result.Slopes.Add(slope);
                        result.Pieces.Add(slope);
                    }
                }
            }

            if (cap)
            {
                string ridgePrefab = roof.Get(roof.Ridge, pitch);
                Need(ridgePrefab != null, roof.Name + " has no " + pitch + "° ridge cap");
                PieceInfo ridge = Info(ridgePrefab);
                Need(Near(SpanZ(ridge) / 2f, rem),
                     ridgePrefab + "'s snaps are " + F(SpanZ(ridge) / 2f) + " m from its ridge, the slopes' high edges " + F(rem));
                float yaw = KitMath.YawOfForward(eaves[0].N) + (geo.LowOnPlusZ ? 0f : 180f);
                PieceVec anchor = Mean(Lowest(ridge));
                float span = SpanX(ridge);
                // The cap line runs along the middle of the roof, half the width in from eave 0,
                // at the ridge height, with caps centred on each span.
                PieceVec line = eaves[0].LinePoint - eaves[0].N * half;
                for (int i = 0; i < KitMath.Count(eaves[0].AlongLen, span); i++)
                {
                    PlacedPiece piece = PlaceAnchored(ridgePrefab, yaw, anchor,
                        line + eaves[0].Along * ((i + 0.5f) * span) + KitMath.Up * result.RidgeY, "ridge", block);
                    result.Ridges.Add(piece);
                    result.Pieces.Add(piece);
                }
            }

            // A material with a stepped course closes the ends with steps, otherwise with gable
            // triangles and fill pieces.
            if (gableEnds && roof.StepCourse != null)
                StepGables(result, roof, eaves, half, rows, rem, block);
            else if (gableEnds)
                Gables(result, roof, pitch, eaves, half, rows, rem, block);
            RequireSnapped(result.Pieces, "roof");
            // Roof pieces seated on the wall tops may overlap them.
            AllowSeated(result);
            return result;
        }

        private void Gables(RoofResult rr, KitRoofMaterial roof, int pitch, Eave[] eaves, float h, int rows, float rem, string block)
        {
            // Closes both ends of a gable roof. On each eave and row, a gable triangle one run
            // wide and one rise high stands on a column of fill rising from the wall top. A
            // ridge-cap roof adds a middle fill column and, if the material has one, a top piece.
            string gablePrefab = roof.Get(roof.Gable, pitch);
            Need(gablePrefab != null, roof.Name + " has no " + pitch + "° gable");
            PieceInfo gable = Info(gablePrefab);
            Need(gable.Slope != null && gable.Slope.RisesTowards.Axis == 0, gablePrefab + " is not a gable triangle rising along X");
            float rise = rr.Rise;
            float run = rr.Run;
            Need(Near(SpanX(gable), run) && Near(SpanY(gable), rise), gablePrefab + " does not match the " + pitch + "° slope rows");
            // The fill is the first piece one run wide whose height divides one rise. FillColumn
            // fails only when fill is needed and none matched.
            string fill = roof.GableFill.FirstOrDefault(f => Near(SpanX(Info(f)), run) && KitMath.IsMultiple(rise, SpanY(Info(f)), SnapTolerance));
            for (int end = 0; end < 2; end++)
            {
                PieceVec along = eaves[0].Along;
                PieceVec outward = end == 0 ? along * -1f : along;
                float at = end == 0 ? 0f : eaves[0].AlongLen;
                float wallYaw = KitMath.YawOfForward(outward);
                for (int j = 0; j < eaves.Length; j++)
                {
                    Eave eave = eaves[j];
                    PieceVec toRidge = eave.N * -1f;
                    PieceVec foot = eave.LinePoint + along * at;
                    // The triangle is turned so it rises towards the ridge, using the sign of the
                    // axis it rises along.
                    float yaw = KitMath.YawOfRight(toRidge * (float)gable.Slope.RisesTowards.Sign);
                    SnapPoint low = Extreme(Lowest(gable), yaw, eave.N, KitMath.Up);
                    for (int row = 0; row < rows; row++)
                    {
                        float y0 = rr.WallTop;
                        // Row 0 stands directly on the wall top; row r needs r rises of fill below
                        // it.
                        if (row > 0)
                            FillColumn(rr, fill, rise, foot + toRidge * (row * run), toRidge, wallYaw, y0, row * rise, block);
                        PlacedPiece piece = PlaceAnchored(gablePrefab, yaw, low.Pos, foot + toRidge * (row * run) + KitMath.Up * (y0 + row * rise), "gable", block, row);
                        rr.Gables.Add(piece);
                        rr.Pieces.Add(piece);
                    }
                }
                if (rem > SnapTolerance)
                {
                    Eave eave = eaves[0];
                    PieceVec toRidge = eave.N * -1f;
                    PieceVec start = eave.LinePoint + along * at + toRidge * (h - rem);
                    FillColumn(rr, fill, rise, start, toRidge, wallYaw, rr.WallTop, rows * rise, block);
                    string topPrefab = roof.Get(roof.GableTop, pitch);
                    if (topPrefab != null)
                    {
                        PieceBox box = SnapBox(Info(topPrefab));
                        bool rightToRidge = KitMath.Dot(KitMath.Right(wallYaw), toRidge) > 0f;
                        PieceVec anchor = new PieceVec(rightToRidge ? box.Min.X : box.Max.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f);
                        PlacedPiece piece = PlaceAnchored(topPrefab, wallYaw, anchor, start + KitMath.Up * rr.RidgeY, "gable-top", block);
                        rr.Gables.Add(piece);
                        rr.Pieces.Add(piece);
                    }
                }
            }
        }

        private void AllowSeated(RoofResult rr)
        {
            // Seats are pieces of other blocks whose tops lie within 0.12 m of the wall top. Roof
            // pieces reaching below the wall top that intersect a seat without a link may overlap
            // it.
            List<PlacedPiece> seats = Result.Pieces.Where(q => q.Block != rr.Block && Math.Abs(q.WorldBounds.Max.Y - rr.WallTop) <= 0.12f).ToList();
            foreach (PlacedPiece piece in rr.Pieces.Where(x => x.WorldBounds.Min.Y < rr.WallTop + SnapTolerance))
            {
                foreach (PlacedPiece seat in seats)
                {
                    if (Intersect(piece, seat) && !Result.AreConnected(piece.Index, seat.Index))
                        AllowOverlap(piece, seat, "roof piece seated on the wall top; its collider reaches below its snap line (catalogue bounds; RECIPES.md, Eaves)");
                }
            }
        }

        private void FillColumn(RoofResult rr, string fill, float rise, PieceVec colStart, PieceVec toRidge, float wallYaw,
                                float y0, float height, string block)
        {
            // A column of no height needs no fill.
            if (height <= SnapTolerance)
                return;
            Need(fill != null, "no gable fill piece matches the roof rows");
            PieceInfo info = Info(fill);
            float step = SpanY(info);
            Need(KitMath.IsMultiple(height, step, SnapTolerance), fill + " cannot fill " + F(height) + " m");
            PieceBox box = SnapBox(info);
            bool rightToRidge = KitMath.Dot(KitMath.Right(wallYaw), toRidge) > 0f;
            PieceVec anchor = new PieceVec(rightToRidge ? box.Min.X : box.Max.X, box.Min.Y, (box.Min.Z + box.Max.Z) / 2f);
            for (int i = 0; i < KitMath.Count(height, step); i++)
            {
                PlacedPiece piece = PlaceAnchored(fill, wallYaw, anchor, colStart + KitMath.Up * (y0 + i * step), "gable-fill", block);
                rr.Gables.Add(piece);
                rr.Pieces.Add(piece);
            }
        }

        public RoofResult HipRoof(KitRect walls, float wallTop, int pitch, KitRoofMaterial roof)
        {
            // Builds rings of four outer corners with slopes between them, each ring one run
            // further in and one rise higher, until the ring collapses. That last height is the
            // ridge height.
            string slopePrefab = roof.Get(roof.Slope, pitch);
            string cornerPrefab = roof.Get(roof.Corner, pitch);
            Need(slopePrefab != null && cornerPrefab != null, roof.Name + " has no " + pitch + "° slope and outer corner");
            SlopeGeo geo = Slope(slopePrefab);
            PieceInfo corner = Info(cornerPrefab);
            List<SnapPoint> cornerLow = Lowest(corner).ToList();
            List<SnapPoint> cornerHigh = Highest(corner).ToList();
            Need(cornerLow.Count == 3 && cornerHigh.Count == 1, cornerPrefab + " is not an outer corner with three low snaps and one high snap");
            // The tip is the low snap farthest from the single high snap. Its flat offset must be
            // one run on both axes, and it must lie one rise below the high snap.
            SnapPoint tip = cornerLow.OrderByDescending(s => KitMath.Flat(s.Pos - cornerHigh[0].Pos).Length).First();
            PieceVec diagonal = KitMath.Flat(tip.Pos - cornerHigh[0].Pos);
            Need(Near(Math.Abs(diagonal.X), geo.Run) && Near(Math.Abs(diagonal.Z), geo.Run) && Near(cornerHigh[0].Pos.Y - tip.Pos.Y, geo.Rise),
                 cornerPrefab + " does not match " + slopePrefab);
            float tipYaw = KitMath.YawOfForward(diagonal);
            // The short side must be whole double runs so opposite slopes meet; the long side must
            // be whole runs.
            Need(KitMath.IsMultiple(Math.Min(walls.Width, walls.Depth), 2f * geo.Run, SnapTolerance)
                 && KitMath.IsMultiple(Math.Max(walls.Width, walls.Depth), geo.Run, SnapTolerance),
                 "a hip roof needs the shorter side a multiple of " + F(2f * geo.Run) + " m and the longer a multiple of " + F(geo.Run));
            string block = NewBlock("roof");
            RoofResult result = new RoofResult
            {
                Block = block,
                Kind = pitch == 26 ? RoofKind.Hip26 : RoofKind.Hip45,
                Pitch = pitch,
                Walls = walls,
                WallTop = wallTop,
                RidgeAxis = walls.Width >= walls.Depth ? 'x' : 'z',
                Rise = geo.Rise,
                Run = geo.Run,
            };
            for (int k = 0; ; k++)
            {
                KitRect ring = walls.Shrink(k * geo.Run);
                if (ring.Width <= SnapTolerance || ring.Depth <= SnapTolerance)
                {
                    result.RidgeY = wallTop + k * geo.Rise;
                    break;
                }
                float y = wallTop + k * geo.Rise;
                foreach (PieceVec at in new[]
                {
                    new PieceVec(ring.X1, y, ring.Z1), new PieceVec(ring.X1, y, ring.Z0),
                    new PieceVec(ring.X0, y, ring.Z0), new PieceVec(ring.X0, y, ring.Z1),
                })
                {
                    PieceVec outward = new PieceVec(Math.Sign(at.X - walls.CentreX), 0f, Math.Sign(at.Z - walls.CentreZ));
                    // Each corner is turned so its tip points diagonally out from the walls'
                    // centre; tipYaw is the tip's own direction in local space.
                    PlacedPiece piece = PlaceAnchored(cornerPrefab, KitMath.YawOfForward(outward) - tipYaw, tip.Pos, at, "roof-corner", block, k);
                    result.Corners.Add(piece);
                    result.Pieces.Add(piece);
                }
                foreach (Eave eave in Eaves(ring, 'z').Concat(Eaves(ring, 'x')))
                {
                    float yaw = KitMath.YawOfForward(eave.N) + (geo.LowOnPlusZ ? 0f : 180f);
                    SnapPoint low = Extreme(geo.Low, yaw, eave.Along * -1f, KitMath.Up);
                    // Slopes fill each eave between the corner pieces, which take one run at each
                    // end.
                    int count = KitMath.Count(eave.AlongLen - 2f * geo.Run, geo.Span);
                    for (int x = 0; x < count; x++)
                    {
                        PlacedPiece piece = PlaceAnchored(slopePrefab, yaw, low.Pos,
                            eave.LinePoint + eave.Along * (geo.Run + x * geo.Span) + KitMath.Up * y, "slope", block, k);
                        result.Slopes.Add(piece);
                        result.Pieces.Add(piece);
                    }
                }
            }
            RequireSnapped(result.Pieces, "hip roof");
            AllowSeated(result);
            return result;
        }

        /// <summary>
        /// Slope geometry, read once per roof from the catalogue snaps.
        /// </summary>
        private sealed class SlopeGeo
        {
            public PieceInfo Info;
            public List<SnapPoint> Low;
            public List<SnapPoint> High;
            public float Rise;
            public float Run;
            public float Span;
            public bool LowOnPlusZ;
        }

        /// <summary>
        /// One eave of a roof rectangle, as produced by Eaves.
        /// </summary>
        private struct Eave
        {
            public PieceVec N;
            public PieceVec Along;
            public PieceVec LinePoint;
            public float AlongLen;
        }

        /// <summary>
        /// One planned wall piece. A is the distance along the wall where its snap-box maximum-X
        /// corner goes, Y the height above the wall base, and Course the course it belongs to.
        /// </summary>
        internal struct Seg
        {
            public float A;
            public float Y;
            public string Prefab;
            public int Course;
        }

        /// <summary>
        /// A place found for furniture against a wall: pivot, yaw and the footprint to reserve.
        /// </summary>
        private struct Spot
        {
            public PieceVec Pos;
            public float Yaw;
            public KitRect Footprint;
        }
    }
}
