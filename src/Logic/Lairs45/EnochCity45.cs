/*
 * Builds the complete layout for a floating island city at a clamped height, and supplies the
 * helpers that decide where such a city may go. Build creates one Kit and lays, in order, the
 * floor, ring walls, gate towers, gate, street pillars, houses and the palace. It sets kit.Part
 * before each group, and that name is later copied into every structure part taken from
 * kit.Result. Palace has to run before the door and altar are appended, because it is what fills
 * layout.Door and layout.Altar. After that come chests, spawners, the hung underside rocks and the
 * stairway. Volumes, RefuseLairSpot and GuardKindOf are standalone checks built on the same
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// Enoch's City.
    ///
    /// An island city in the Ashlands with Enoch's own lair.
    ///
    /// ## The island
    ///
    /// It hangs in the sky rather than sitting on the ground; the rock goes on down
    /// for up to thirty four metres and its far end is a narrowing spike.
    ///
    /// ## Enoch's palace
    ///
    /// Enoch's throne room is entered at the back of his arena.
    /// </summary>
    public static class EnochCity45
    {
        // ------------------------------------------------------------------ //
        // Prefabs
        // ------------------------------------------------------------------ //

        /// <summary>The fortress location at the centre of the city.</summary>
        public const string FortressLocation = "CharredFortress";

        public const int FortressGravestones = 105;

        public static readonly string[] FortressRemoved = { "gravestones", "gravestones_outside" };

        public static readonly string[] FortressRemovedPrefixes =
        {
            "GraveStone_CharredTwitcherNest",
            "GraveStone_Broken_CharredTwitcherNest",
        };

        /// <summary>
        /// WidthOf maps these wall and floor pieces to spans of 4, 2 and 1 metres.
        /// </summary>
        public const string Wall4x2 = "Piece_grausten_wall_4x2";
        public const string Wall2x2 = "Piece_grausten_wall_2x2";
        public const string Wall1x2 = "Piece_grausten_wall_1x2";
        public const string Window4x2 = "Piece_grausten_window_4x2";
        public const string Floor4x4 = "Piece_grausten_floor_4x4";
        public const string Floor2x2 = "Piece_grausten_floor_2x2";
        public const string PillarMedium = "Piece_grausten_pillarbase_medium";
        public const string PillarTapered = "Piece_grausten_pillarbase_tapered";
        public const string PillarArch = "Piece_grausten_pillar_arch";
        public const string PillarArchSmall = "Piece_grausten_pillar_arch_small";
        public const string Stair = "piece_grausten_stonestair";
        public const string Chest = "TreasureChest_charredfortress";

        /// <summary>
        /// Bounds of the chest: 1.3547 m each way in X, 0.8791 m each way in Z, from just below the
        /// pivot up to 1.7094 m. Build uses Max.Z to set the two throne chests back from the
        /// chamber walls.
        /// </summary>
        public static readonly PieceBox ChestBox = new PieceBox(
            new PieceVec(-1.3547f, -0.0444f, -0.8791f),
            new PieceVec(1.3547f, 1.7094f, 0.8791f));

        /// <summary>The mage spawner for the rooms, thrones, gate and street.</summary>
        public const string SpawnerGround = "Spawner_Charred_Mage";

        public const string SpawnerFallback = "Spawner_Skeleton";

        /// <summary>Spawner on the tower roofs.</summary>
        public const string SpawnerTower = "Spawner_Volture";

        /// <summary>City section.</summary>
        public const string Section = "EnochCity";

        /// <summary>
        /// Underside takes ring rocks by index modulo Rocks.Length - 1, so only the first eight
        /// names appear in the rings. The last entry is reserved for the spire.
        /// </summary>
        public static readonly string[] Rocks =
        {
            "cliff_ashlands1", "cliff_ashlands2", "Ashlands_rock1", "rock4_coast", "Rock_3",
            "Rock_4", "rock1_mountain", "Rock_7", "RockFinger",
        };

        // ------------------------------------------------------------------ //
        // Sizes
        // ------------------------------------------------------------------ //

        /// <summary>The height the city defaults to.</summary>
        public const float DefaultHeight = 200f;
        /// <summary>
        /// ClampHeight keeps every requested height within these bounds.
        /// </summary>
        public const float MinHeight = 80f;
        public const float MaxHeight = 500f;

        public const float DefaultNoBuildRadius = 110f;

        public const bool DefaultStaticCity = true;

        // ------------------------------------------------------------------ //
        // The ring
        // ------------------------------------------------------------------ //

        public const float RingHalfX = 44f;

        /// <summary>
        /// The island runs from z -72 to z 40, which makes it 112 m deep and, with RingHalfX, 88 m
        /// wide. The gate sits on this south edge.
        /// </summary>
        public const float RingSouthZ = -72f;

        public const float RingNorthZ = 40f;

        /// <summary>
        /// Each of the 4 straight sides keeps its two end points, and each of the 4 cut corners
        /// adds two more points, so RingCorners returns 8 + 8 = 16 corners.
        /// </summary>
        public const int RingSides = 16;

        /// <summary>
        /// How far each corner is cut back along both of its edges: 20 m at the two south corners
        /// and 12 m at the two north corners.
        /// </summary>
        public const float RingSouthCut = 20f;

        public const float RingNorthCut = 12f;

        public const float RingWallHeight = 6f;

        /// <summary>
        /// Each corner pillar is a 2 m tapered base plus five 1 m medium sections, which comes to
        /// these 7 m.
        /// </summary>
        public const float RingPillarHeight = 7f;

        public const float KerbInset = 0.62f;

        public const string KerbBlock = "Piece_grausten_pillarbeam_medium";

        public const string Floor1x1 = "Piece_grausten_floor_1x1";

        public const float CornerWallClear = 0.1f;

        /// <summary>
        /// Part tags are stored in kit.Part before each group is placed, and they end up on the
        /// exported structure parts.
        /// </summary>
        public const string RingPillarPart = "ring-pillars";

        public const string KerbPart = "kerb";

        /// <summary>The distance of the island's farthest corner from its centre.</summary>
        public static readonly float IslandRadius =
            RingCorners(0f).Max(c => (float)Math.Sqrt(c.X * c.X + c.Z * c.Z));

        // ------------------------------------------------------------------ //
        // The gate and the towers
        // ------------------------------------------------------------------ //

        public const float GateZ = RingSouthZ;

        /// <summary>
        /// The gate opening runs from x -4 to 4, and the towers stand directly on either side of
        /// it.
        /// </summary>
        public const float GateWidth = 8f;
        public const float GateHeight = 8f;

        public const float TowerSize = 8f;

        /// <summary>
        /// Height of the tower walls. It also sets where the tower roof floors and the tower
        /// spawners go, at floor top + 12.
        /// </summary>
        public const float TowerHeight = 12f;

        public const int GateTowers = 2;

        /// <summary>
        /// The gate arch spans x -2 to 2 and is placed at tower height above the floor.
        /// </summary>
        public const float GateArchPivotX = 2f;
        public const float GateArchY = 12.25f;

        // ------------------------------------------------------------------ //
        // Pillars and stairs
        // ------------------------------------------------------------------ //

        public const float PillarMediumHeight = 1f;

        public const float PillarTaperedHeight = 2f;

        /// <summary>
        /// Build lays a spiral stair only when the height is a whole multiple of this rise.
        /// StairPlan uses this rise together with StairRun.
        /// </summary>
        public const float StairRise = 1f;

        public const float StairRun = 2f;

        // ------------------------------------------------------------------ //
        // The street
        // ------------------------------------------------------------------ //

        public const float AvenueHalfWidth = 4f;

        /// <summary>
        /// Street columns stand at x = ±5 at each of the four AvenuePillarZ values, which gives
        /// eight columns.
        /// </summary>
        public const float AvenuePillarX = 5f;

        public static readonly float[] AvenuePillarZ = { -60f, -52f, -36f, -30f };

        /// <summary>
        /// CrossStreetZ0 positions the street spawners at z -46.
        /// </summary>
        public const float CrossStreetZ0 = -52f;
        public const float CrossStreetZ1 = -40f;

        // ------------------------------------------------------------------ //
        // Enoch's Sanctum
        // ------------------------------------------------------------------ //

        public const float ArenaMinX = -32f;
        /// <summary>
        /// The arena is a 64 × 64 m square from x -32 to 32 and from z -24 to 40. Its back edge
        /// coincides with the ring's north straight edge.
        /// </summary>
        public const float ArenaMaxX = 32f;
        public const float ArenaMinZ = -24f;

        /// <summary>The throne room is reached at the back of the arena.</summary>
        public const float ArenaMaxZ = 40f;

        /// <summary>
        /// Also the height of the throne-room roof floor, which Palace lays at floor top +
        /// ArenaWallHeight.
        /// </summary>
        public const float ArenaWallHeight = 12f;

        public const float ArenaGateWidth = 8f;
        public const float ArenaGateHeight = 8f;

        /// <summary>
        /// The throne room is 16 m wide (x -8 to 8) and runs from z 40 to z 52, behind the arena's
        /// back wall.
        /// </summary>
        public const float ChamberHalfX = 8f;
        public const float ChamberMaxZ = 52f;
        public const float ChamberHeight = 12f;

        /// <summary>
        /// The wall shared by the arena and the throne room. Its centred doorway is 2 m wide and 4
        /// m high.
        /// </summary>
        public const float DoorWallZ = 40f;
        public const float DoorOpeningWidth = 2f;
        public const float DoorOpeningHeight = 4f;

        public const float DoorClearHeight = 2.594f;

        /// <summary>
        /// Floor top is h + 0.25, and pieces are placed at that height. The palace boxes and the
        /// stair top use h itself. DoorLift raises the door 0.4 m above the floor top.
        /// </summary>
        public const float FloorTop = 0.25f;
        public const float DoorLift = 0.4f;

        public const float AltarZ = 47f;

        /// <summary>
        /// Two six-metre columns stand at x = ±3, z = 47, one on each side of the altar at x = 0.
        /// </summary>
        public const float StatePillarX = 3f;

        public const float StatePillarZ = 47f;

        public const int StatePillarBases = 6;

        // ------------------------------------------------------------------ //
        // The Blood Stairway
        // ------------------------------------------------------------------ //

        public const float StairFootRadius = 10f;

        public const float StairFootY = 0f;

        /// <summary>
        /// The porch is an 8 × 8 m floor outside the gate, from z -80 to -72. The stair top at (-4,
        /// -78) lies on its west edge.
        /// </summary>
        public const float PorchDepth = 8f;

        public const float StairTopX = -4f;

        public const float StairTopZ = -78f;

        // ------------------------------------------------------------------ //
        // Budget
        // ------------------------------------------------------------------ //

        public const int PartBudget = 2406;
        public const int NetworkBudget = 2301;

        public const int NetworkBudgetStatic = 24;

        /// <summary>
        /// Tolerance for the floor edge. It is passed to FloorConvex, and PavedArea uses it as the
        /// inside distance a cell corner may fall short by and still count.
        /// </summary>
        public const float ArenaFace = 0.2f;

        public const float PavingOutset = 0.2f;

        public const float ChamberChestZ = ChamberMaxZ - 8f;

        // ------------------------------------------------------------------ //
        // The underside
        // ------------------------------------------------------------------ //

        public const float UndersideCentreZ = -12f;

        /// <summary>
        /// The spire hangs 29 m under the city height and is sized to 9 m.
        /// </summary>
        public const float SpireDepth = 29f;

        public const float SpireSize = 9f;

        /// <summary>
        /// No underside rock may reach lower than h - 34. Any rock whose lowest point would go
        /// deeper is lifted until that point sits exactly at this depth.
        /// </summary>
        public const float UndersideMaxDepth = 34f;

        /// <summary>
        /// Rock tops sit 0.3 m below the city height. PillarSpot reuses the same 0.3 m as its
        /// outward nudge.
        /// </summary>
        public const float RockTopBelow = 0.3f;

        /// <summary>
        /// These five arrays describe the same four rings and are indexed together by ring number.
        /// Underside loops over RingDepth.Length, so the others must be at least as long. The rings
        /// hold 28 + 25 + 20 + 14 = 87 rocks, plus one spire.
        /// </summary>
        public static readonly float[] RingDepth = { 5f, 12f, 19f, 25f };
        public static readonly float[] RingRadiusX = { 36f, 30f, 23f, 14f };
        public static readonly float[] RingRadiusZ = { 48f, 41f, 32f, 20f };
        public static readonly float[] RingSize = { 14f, 13f, 12f, 10f };
        public static readonly int[] RingCount = { 28, 25, 20, 14 };

        // ------------------------------------------------------------------ //
        // Volumes
        // ------------------------------------------------------------------ //

        public const float FortressRadius = 40f;

        /// <summary>
        /// The fortress volume is measured from the y passed to Volumes. The city volume is
        /// measured from y + clamped height.
        /// </summary>
        public const float FortressMinY = -10f;

        public const float FortressMaxY = 45f;

        /// <summary>
        /// City volume: radius 88 m, reaching from 40 m below the floor height to 26 m above it.
        /// </summary>
        public const float CityRadius = 88f;
        public const float CityBelow = 40f;

        public const float CityAbove = 26f;

        // ------------------------------------------------------------------ //
        // Helpers
        // ------------------------------------------------------------------ //

        public static float ClampHeight(float h)
        {
            // A NaN height would pass straight through Math.Max and Math.Min, so it is replaced by
            // the 200 m default first.
            if (float.IsNaN(h)) return DefaultHeight;
            // For example, 50 becomes 80, 600 becomes 500, and 200 stays 200.
            return Math.Max(MinHeight, Math.Min(MaxHeight, h));
        }

        /// <summary>The along-wall span a piece covers.</summary>
        public static float WidthOf(string prefab)
        {
            switch (prefab)
            {
                case Wall4x2:
                case Window4x2:
                case Floor4x4:
                    return 4f;
                case Wall2x2:
                case Floor2x2:
                    return 2f;
                case Wall1x2:
                    return 1f;
                // Any other prefab, including pillars and stairs, counts as 1 m, the same as
                // Wall1x2.
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Turns an angle into a yaw by -(theta + 90). For example, 0 gives -90 and 90 gives -180.
        /// </summary>
        public static float TangentRotY(float thetaDeg)
        {
            return -(thetaDeg + 90f);
        }

        /// <summary>
        /// The island's outline: a rectangle with each corner cut back in two
        /// 22.5 degree steps, sixteen corners in all.
        /// </summary>
        public static PieceVec[] RingCorners(float y)
        {
            // Corners run counterclockwise when seen with x to the right and z up. The order is
            // the south edge, the SE cut, the east side, the NE cut, the north edge, the NW cut,
            // the west side and the SW cut, so edges 0, 4, 8 and 12 are the straight sides.
            float x = RingHalfX;
            float zMin = RingSouthZ;
            float zMax = RingNorthZ;
            List<PieceVec> corners = new List<PieceVec>();

            void Cut(PieceVec from, float baseDeg, float cut)
            {
                // The three cut segments head 22.5°, 45° and 67.5° off the base direction. Their
                // cosines and sines sum to the same value, about 2.0137, so three steps of cut /
                // 2.0137 move exactly cut metres along both axes. For the south corners that is 20
                // / 2.0137 ≈ 9.93 m.
                float unitSum = (float)(Math.Cos(Math.PI / 8.0) + Math.Cos(Math.PI / 4.0) + Math.Cos(3.0 * Math.PI / 8.0));
                float step = cut / unitSum;
                PieceVec p = from;
                // Only the two bends between the segments are added here. The caller adds the
                // corner where the third segment ends.
                for (int s = 1; s <= 2; s++)
                {
                    double a = (baseDeg + 22.5 * s) * Math.PI / 180.0;
                    p = new PieceVec(p.X + step * (float)Math.Cos(a), y, p.Z + step * (float)Math.Sin(a));
                    corners.Add(p);
                }
            }

            // With the constants, a0 = (-24, -72), b0 = (24, -72), e = (44, -52), e2 = (44, 28),
            // c2 = (32, 40), w2 = (-32, 40), a2 = (-44, 28) and w0 = (-44, -52).
            PieceVec a0 = new PieceVec(-x + RingSouthCut, y, zMin);
            PieceVec b0 = new PieceVec(x - RingSouthCut, y, zMin);
            PieceVec e = new PieceVec(x, y, zMin + RingSouthCut);
            PieceVec e2 = new PieceVec(x, y, zMax - RingNorthCut);
            PieceVec c2 = new PieceVec(x - RingNorthCut, y, zMax);
            PieceVec w2 = new PieceVec(-x + RingNorthCut, y, zMax);
            PieceVec a2 = new PieceVec(-x, y, zMax - RingNorthCut);
            PieceVec w0 = new PieceVec(-x, y, zMin + RingSouthCut);
            corners.Add(a0);
            corners.Add(b0);
            Cut(b0, 0f, RingSouthCut);
            corners.Add(e);
            corners.Add(e2);
            Cut(e2, 90f, RingNorthCut);
            corners.Add(c2);
            corners.Add(w2);
            Cut(w2, 180f, RingNorthCut);
            corners.Add(a2);
            corners.Add(w0);
            Cut(w0, 270f, RingSouthCut);
            return corners.ToArray();
        }

        /// <summary>The floor outline: the ring with the throne room spliced in.</summary>
        public static PieceVec[] FloorOutline(float y)
        {
            List<PieceVec> corners = RingCorners(y).ToList();
            // Index 9 is w2, so the four throne-room corners go between c2 (32, 40) and w2. The
            // outline then runs west along z 40 to x 8, goes round the room and rejoins at x -8.
            // The result has 20 points.
            corners.InsertRange(9, new[]
            {
                new PieceVec(ChamberHalfX, y, DoorWallZ),
                new PieceVec(ChamberHalfX, y, ChamberMaxZ),
                new PieceVec(-ChamberHalfX, y, ChamberMaxZ),
                new PieceVec(-ChamberHalfX, y, DoorWallZ),
            });
            return corners.ToArray();
        }

        /// <summary>Moves a pillar standing on a back corner of the arena a little out of it.</summary>
        public static PieceVec PillarSpot(PieceVec c)
        {
            // Only the two ring corners at (±32, 40), where the ring meets the arena's back
            // corners, are moved. Every other point is returned unchanged.
            if (Math.Abs(c.Z - ArenaMaxZ) > 0.01f || Math.Abs(Math.Abs(c.X) - ArenaMaxX) > 0.01f)
            {
                return c;
            }

            float r = RockTopBelow;
            // For example, (32, y, 40) becomes (32.3, y, 40.3): outward in x and north in z.
            return new PieceVec(c.X + Math.Sign(c.X) * r, c.Y, c.Z + r);
        }

        /// <summary>
        /// True for the twelve cut-corner edges. False for the straight sides 0, 4, 8 and 12.
        /// </summary>
        public static bool CornerSide(int i) => i % 4 != 0;

        /// <summary>How far inside the island a point is, in metres.</summary>
        public static float RingDistance(float x, float z) => Kit.InsideDistance(RingCorners(0f), x, z);

        /// <summary>
        /// The result is the floor area in square metres, counted on a 1 m grid over x -45..45 and
        /// z -73..41.
        /// </summary>
        public static float PavedArea()
        {
            PieceVec[] corners = RingCorners(0f);
            int inside = 0;
            for (int xi = -45; xi <= 44; xi++)
                for (int zi = (int)RingSouthZ - 1; zi <= (int)RingNorthZ; zi++)
                {
                    // A cell counts only when all four of its corners have an inside distance of
                    // at least -ArenaFace, with a 0.001 tolerance.
                    if (Kit.InsideDistance(corners, xi, zi) >= -ArenaFace - 0.001f
                        && Kit.InsideDistance(corners, xi + 1, zi) >= -ArenaFace - 0.001f
                        && Kit.InsideDistance(corners, xi + 1, zi + 1) >= -ArenaFace - 0.001f
                        && Kit.InsideDistance(corners, xi, zi + 1) >= -ArenaFace - 0.001f) inside++;
                }

            // 192 and 64 equal the areas of the two floors Build lays outside the ring outline:
            // the 16 × 12 throne room and the 8 × 8 porch.
            return inside + 192f + 64f;
        }

        /// <summary>One of the two gate towers, one on each side of the gate.</summary>
        public static KitRect GateTower(int k) => k == 0
            ? new KitRect(-GateWidth / 2f - TowerSize, GateZ, -GateWidth / 2f, GateZ + TowerSize)
            : new KitRect(GateWidth / 2f, GateZ, GateWidth / 2f + TowerSize, GateZ + TowerSize);

        /// <summary>
        /// Builds with the default catalogue.
        /// </summary>
        public static EnochLayout45 Build(float height)
        {
            return Build(height, KitCatalogue49A.Default);
        }

        /// <summary>
        /// The height is clamped once here. Everything below uses the clamped value h, and the
        /// layout stores it.
        /// </summary>
        public static EnochLayout45 Build(float height, Catalogue cat)
        {
            float h = ClampHeight(height);
            EnochLayout45 layout = new EnochLayout45 { Height = h };
            // parts is the layout's own list, so every Add below goes straight into the returned
            // layout.
            List<EnochPart45> parts = layout.Parts;
            Kit kit = new Kit(cat, null);
            KitMaterial m = KitMaterials49A.GraustenCity;

            // All floors, walls and spawners sit on this floor top rather than on h.
            float top = h + FloorTop;

            PieceVec P(float ex, float fy)
            {
                return new PieceVec(ex, top, fy);
            }

            // The first argument is x and the second is z. The spawner is placed on the floor top
            // with the ground mage prefab.
            void Spot(float fz, float gi, string tag)
            {
                parts.Add(new EnochPart45(EnochPartKind45.Spawner, SpawnerGround, fz, top, gi, 0f, tag, 0f, 0f));
            }

            kit.Part = "floor";

            // The ring floor is tiled with 4 m, 2 m and 1 m pieces starting from the south-west
            // bounding corner (-44, -72). The throne room, which lies outside the ring outline,
            // gets its own rectangular floor next.
            kit.FloorConvex(
                RingCorners(top), top, Floor4x4, Floor2x2, Floor1x1,
                new PieceVec(-RingHalfX, top, RingSouthZ), ArenaFace);
            kit.Floor(new KitRect(-ChamberHalfX, DoorWallZ, ChamberHalfX, ChamberMaxZ), top, m, null);

            kit.Part = "porch";
            kit.Floor(new KitRect(-GateWidth / 2f, RingSouthZ - PorchDepth,
                                  GateWidth / 2f, RingSouthZ), top, m, null);

            kit.Part = "ringwall";

            PieceVec[] ringCorners = RingCorners(top);
            KitRect gateTowerW = GateTower(0);
            KitRect gateTowerE = GateTower(1);
            WallResult[] ringWalls = new WallResult[RingSides];
            for (int i = 0; i < RingSides; i++)
            {
                PieceVec from = ringCorners[i];
                PieceVec to = ringCorners[(i + 1) % RingSides];
                // The north edge, from (32, 40) to (-32, 40), is exactly the arena's back wall.
                // Palace builds that wall, so the ring leaves this edge empty.
                if (i == 8)
                {
                    continue;
                }

                // The south edge stops at the west tower (x -12). The matching east piece, ringE,
                // is built after the loop from the east tower (x 12) to b0, which leaves x -12..12
                // free for the towers and the gate.
                if (i == 0)
                {
                    ringWalls[i] = kit.Wall(from, P(gateTowerW.X0, RingSouthZ), RingWallHeight, m);
                }
                else if (!CornerSide(i))
                {
                    ringWalls[i] = kit.Wall(from, to, RingWallHeight, m);
                }
                else
                {
                    PieceVec u = KitMath.Unit(KitMath.Flat(to - from));
                    float a = KitMath.Flat(to - from).Length;
                    // On a cut edge the wall covers a whole number of metres, centred on the edge,
                    // with at least about 0.2 m left over. For example, a 9.93 m south cut gives a
                    // 9 m wall with 0.47 m gaps, and a 5.96 m north cut gives 5 m with 0.48 m
                    // gaps.
                    float whole = (float)Math.Floor(a - 0.2f + 0.001f);
                    float halfGap = (a - whole) / 2f;

                    ringWalls[i] = kit.Wall(
                        from + u * halfGap, to - u * halfGap, RingWallHeight, m);
                }
            }

            // These four walls are kept for corner joins. ringNE ends at (32, 40) and ringNW
            // starts at (-32, 40), the points where Palace joins them to the arena's side walls.
            WallResult ringW = ringWalls[0];
            WallResult ringE = kit.Wall(
                P(gateTowerE.X1, RingSouthZ), ringCorners[1], RingWallHeight, m);
            WallResult ringNE = ringWalls[7];
            WallResult ringNW = ringWalls[9];
            kit.Part = RingPillarPart;
            foreach (PieceVec corner in ringCorners)
            {
                List<PlacedPiece> col = kit.Pillar(
                    PillarSpot(corner), PillarTaperedHeight, PillarTapered, "post");
                // One medium section goes on the tapered base, then four more, for five in total.
                PlacedPiece last = kit.PlaceOnSnap(col[col.Count - 1],
                    "top-centre", PillarMedium, "bottom-centre", 0f, "post");
                for (int k = 1; k < 5; k++)
                {
                    last = kit.PlaceOnSnap(last,
                        "top-centre", PillarMedium, "bottom-centre", 0f, "post");
                }
            }

            kit.Part = KerbPart;
            // The arena rectangle, shrunk 0.2 m on each side, is passed to every kerb call.
            KitRect roof = new KitRect(
                ArenaMinX + 0.2f, ArenaMinZ + 0.2f,
                ArenaMaxX - 0.2f, ArenaMaxZ - 0.2f);
            for (int i = 0; i < RingSides; i++)
            {
                // Kerbs are laid only along the cut-corner edges.
                if (CornerSide(i))
                {
                    kit.Kerb(ringCorners, i, top, KerbBlock, KerbInset, roof);
                }
            }

            List<PieceVec> roofs = new List<PieceVec>();
            KitRect[] towers = new[] { gateTowerW, gateTowerE };
            for (int k = 0; k < GateTowers; k++)
            {
                kit.Part = "tower-" + (k + 1);
                KitRect t = towers[k];
                // Tower corners in order (X0,Z0), (X1,Z0), (X1,Z1), (X0,Z1). Wall i runs from
                // corner i to corner i+1, and the joins below use that shared corner.
                PieceVec[] tc = { P(t.X0, t.Z0), P(t.X1, t.Z0), P(t.X1, t.Z1), P(t.X0, t.Z1) };
                WallResult[] tw = new WallResult[4];
                for (int i = 0; i < 4; i++)
                {
                    tw[i] = kit.Wall(tc[i], tc[(i + 1) % 4], TowerHeight, m);
                }

                for (int i = 0; i < 4; i++)
                {
                    kit.AllowWallCorner(tw[i], tw[(i + 1) % 4], tc[(i + 1) % 4]);
                }

                kit.Floor(t, top + TowerHeight, m, null);
                roofs.Add(new PieceVec(t.CentreX, top + TowerHeight, t.CentreZ));

                // The west tower's first corner is where ringW ends (-12, -72). The east tower's
                // second corner is where ringE starts (12, -72).
                if (k == 0)
                {
                    kit.AllowWallCorner(ringW, tw[0], tc[0]);
                }
                else
                {
                    kit.AllowWallCorner(tw[0], ringE, tc[1]);
                }
            }

            kit.Part = "gate";
            float gateHalf = GateWidth / 2f;
            // A 4 m wall from 8 m to 12 m above the floor spans the 8 m opening, closing it above
            // the gate up to tower height. The arch then sits at that 12 m level.
            kit.Wall(
                P(-gateHalf, RingSouthZ) + new PieceVec(0f, GateHeight, 0f),
                P(gateHalf, RingSouthZ) + new PieceVec(0f, GateHeight, 0f),
                4f,
                m);
            kit.Arch(
                P(-GateArchPivotX, RingSouthZ) + new PieceVec(0f, TowerHeight, 0f),
                P(GateArchPivotX, RingSouthZ) + new PieceVec(0f, TowerHeight, 0f),
                PillarArch);

            kit.Part = "street";
            foreach (float ez in AvenuePillarZ)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    List<PlacedPiece> col = kit.Pillar(
                        P(side * AvenuePillarX, ez), PillarTaperedHeight, PillarTapered, "post");
                    PlacedPiece last = kit.PlaceOnSnap(col[col.Count - 1],
                        "top-centre", PillarMedium, "bottom-centre", 0f, "post");
                    // Street columns get three medium sections on their base: one before the loop
                    // and two in it.
                    for (int k = 1; k < 3; k++)
                    {
                        last = kit.PlaceOnSnap(last,
                            "top-centre", PillarMedium, "bottom-centre", 0f, "post");
                    }
                }
            }

            List<LayoutMarker47> houses = new List<LayoutMarker47>();
            for (int house = 0; house < 8; house++)
            {
                // Eight houses are built. A house may produce no marker, and only non-null markers
                // become chests.
                EnochHouses48.House(kit, h, house, out LayoutMarker47 marker);
                if (marker != null) houses.Add(marker);
            }

            // Palace must run before kit.Result is read so its pieces are exported. It also sets
            // layout.Door and layout.Altar, which are added a few lines below.
            Palace(layout, kit, h, ringNE, ringNW);

            layout.Kit = kit.Result;
            foreach (PlacedPiece n in kit.Result.Pieces)
            {
                parts.Add(new EnochPart45(
                    EnochPartKind45.Structure, n.Prefab, n.Pos.X, n.Pos.Y, n.Pos.Z, n.Yaw, n.Part, n.TiltX, 0f));
            }

            for (int i = 0; i < houses.Count; i++)
            {
                LayoutMarker47 c = houses[i];
                // The chest takes the marker's position and Y rotation. Its part name comes from
                // whichever house lies at the marker's x and z.
                parts.Add(new EnochPart45(EnochPartKind45.Chest, Chest,
                    c.Pos[0], c.Pos[1], c.Pos[2], c.Rot[1], EnochHouses48.PartOf(EnochHouses48.HouseOf(c.Pos[0], c.Pos[2])), 0f, 0f));
            }

            parts.Add(layout.Door);
            parts.Add(layout.Altar);

            // 7.65 - 0.8791 = 6.7709. The chests are turned 90° and 270°, so their Z extent lies
            // along x, and each back face ends at x = ±7.65, just inside the ±8 m chamber walls.
            float chestX = 7.65f - ChestBox.Max.Z;
            parts.Add(new EnochPart45(EnochPartKind45.Chest, Chest, -chestX, top, 44f, 90f, "throne", 0f, 0f));
            parts.Add(new EnochPart45(EnochPartKind45.Chest, Chest, +chestX, top, 44f, 270f, "throne", 0f, 0f));

            foreach (PieceVec ft in roofs)
            {
                parts.Add(new EnochPart45(EnochPartKind45.Spawner, SpawnerTower, ft.X, ft.Y, ft.Z, 0f, "tower", 0f, 0f));
            }

            // Twelve ground spawners: two 2 m north of the towers' inner face at z -62, two in the
            // cross street, two 4 m outside the arena's side walls, four in the arena and two in
            // the throne room.
            Spot(-GateWidth / 4f, RingSouthZ + TowerSize + 2f, "gate");
            Spot(+GateWidth / 4f, RingSouthZ + TowerSize + 2f, "gate");
            Spot(-12f, CrossStreetZ0 + 6f, "street");
            Spot(12f, CrossStreetZ0 + 6f, "street");
            Spot(-ArenaMaxX - 4f, 0f, "street");
            Spot(+ArenaMaxX + 4f, 0f, "street");
            Spot(-16f, -8f, "arena");
            Spot(16f, -8f, "arena");
            Spot(-16f, 24f, "arena");
            Spot(16f, 24f, "arena");
            Spot(-4f, 44f, "throne");
            Spot(4f, 44f, "throne");

            Underside(parts, cat, h);
            layout.StairTopX = StairTopX;
            layout.StairTopY = h;
            layout.StairTopZ = StairTopZ;
            // When h is a whole number of rises above the foot, for example 200, a polygon spiral
            // is laid and the foot is read from its base. Otherwise, for example at 200.5, only a
            // plan is computed to find the foot, and layout.Stair is left unset.
            if (KitMath.IsMultiple(h - StairFootY, StairRise, 0.001f))
            {
                layout.Stair = new Kit(cat, null).PolygonSpiral(
                    new PieceVec(StairTopX, h, StairTopZ), 0f,
                    "VG_BloodStair45", "VG_BloodLanding48",
                    25f,
                    2, StairFootRadius, 90f);
                layout.StairBaseX = layout.Stair.Base.Pos[0];
                layout.StairBaseZ = layout.Stair.Base.Pos[2];
            }
            else
            {
                StairPlan48 fallback = SpiralStair48.Plan(
                    0f, StairFootY, 0f, StairTopX, h, StairTopZ, 1f, 2f, 600);
                layout.StairBaseX = fallback.FootX;
                layout.StairBaseZ = fallback.FootZ;
            }

            // Whichever way the foot was found, it is rounded to three decimals, and the foot
            // height is always 0.
            layout.StairBaseX = (float)Math.Round(layout.StairBaseX, 3);
            layout.StairBaseY = 0f;
            layout.StairBaseZ = (float)Math.Round(layout.StairBaseZ, 3);
            return layout;
        }

        /// <summary>The Blood Stairway for a layout.</summary>
        public static StairPlan48 StairPlan(EnochLayout45 L)
        {
            // Re-plans the stair from the values stored on the layout, using the file's own rise
            // and run and the same 600 limit as Build's fallback.
            return SpiralStair48.Plan(L.StairBaseX, L.StairBaseY, L.StairBaseZ, L.StairTopX, L.StairTopY, L.StairTopZ,
                StairRise, StairRun, 600);
        }

        /// <summary>Enoch's arena and throne room.</summary>
        private static void Palace(EnochLayout45 L, Kit kit, float h, WallResult ringNE, WallResult ringNW)
        {
            KitMaterial m = KitMaterials49A.GraustenCity;
            float top = h + FloorTop;

            PieceVec P(float x, float z)
            {
                return new PieceVec(x, top, z);
            }

            kit.Part = "palace";
            float span = ArenaMaxX - ArenaMinX;
            // Windows sit 10, 26, 38 and 54 m along each 64 m side wall, the first two values
            // taken from StairFootRadius and CityAbove. Each side wall is given its own clones of
            // the list.
            WallOpening[] windows = new[] { StairFootRadius, CityAbove, 38f, 54f }.Select(
                x => WallOpening.Window(x, 8f, Window4x2, float.NaN)).ToArray();
            // The arena walls go round south (+x), east (+z), back (-x) and west (-z). The south
            // wall has the 8 × 8 m gate at its midpoint, 32 m along.
            WallResult southWall = kit.Wall(P(-ArenaMaxX, ArenaMinZ), P(ArenaMaxX, ArenaMinZ),
                ArenaWallHeight, m, WallOpening.Doorway(span / 2f, ArenaGateWidth, ArenaGateHeight, 0f));
            WallResult eastWall = kit.Wall(P(+ArenaMaxX, ArenaMinZ), P(+ArenaMaxX, ArenaMaxZ),
                ArenaWallHeight, m, windows.Select(w => w.Clone()).ToArray());
            // Despite its name, this is the arena's back wall at z 40, shared with the throne
            // room. Its 2 × 4 m doorway at x = 0 is where the lair door is placed.
            WallResult chamberSouthWall = kit.Wall(P(+ArenaMaxX, ArenaMaxZ), P(-ArenaMaxX, ArenaMaxZ),
                ArenaWallHeight, m, WallOpening.Doorway(span / 2f, DoorOpeningWidth, DoorOpeningHeight, 0f));
            WallResult westWall = kit.Wall(P(-ArenaMaxX, ArenaMaxZ), P(-ArenaMaxX, ArenaMinZ),
                ArenaWallHeight, m, windows.Select(w => w.Clone()).ToArray());
            kit.AllowWallCorner(westWall, southWall, P(-ArenaMaxX, ArenaMinZ));
            kit.AllowWallCorner(southWall, eastWall, P(+ArenaMaxX, ArenaMinZ));
            kit.AllowWallCorner(eastWall, chamberSouthWall, P(+ArenaMaxX, ArenaMaxZ));
            kit.AllowWallCorner(chamberSouthWall, westWall, P(-ArenaMaxX, ArenaMaxZ));
            // These two joins link the arena's back corners to the ring's cut walls, which the
            // ring loop left open by skipping edge 8.
            kit.AllowWallCorner(ringNE, eastWall, P(+ArenaMaxX, ArenaMaxZ));
            kit.AllowWallCorner(westWall, ringNW, P(-ArenaMaxX, ArenaMaxZ));

            kit.Part = "throne";
            WallResult chamberEastWall = kit.Wall(
                P(ChamberHalfX, ArenaMaxZ), P(ChamberHalfX, ChamberMaxZ), ChamberHeight, m);
            WallResult chamberNorthWall = kit.Wall(
                P(ChamberHalfX, ChamberMaxZ), P(-ChamberHalfX, ChamberMaxZ), ChamberHeight, m);
            WallResult chamberWestWall = kit.Wall(
                P(-ChamberHalfX, ChamberMaxZ), P(-ChamberHalfX, ArenaMaxZ), ChamberHeight, m);
            kit.AllowWallCorner(chamberSouthWall, chamberEastWall, P(ChamberHalfX, ArenaMaxZ));
            kit.AllowWallCorner(chamberEastWall, chamberNorthWall, P(ChamberHalfX, ChamberMaxZ));
            kit.AllowWallCorner(chamberNorthWall, chamberWestWall, P(-ChamberHalfX, ChamberMaxZ));
            kit.AllowWallCorner(chamberWestWall, chamberSouthWall, P(-ChamberHalfX, ArenaMaxZ));
            // The throne-room roof floor is laid at arena wall height.
            kit.Floor(new KitRect(
                -ChamberHalfX, ArenaMaxZ, ChamberHalfX, ChamberMaxZ),
                top + ArenaWallHeight, m, null);

            L.Door = new EnochPart45(EnochPartKind45.Door, "VG_LairDoor45",
                0f, top + DoorLift, ArenaMaxZ, 0f, "throne", 0f, 0f);
            DoorInfo leaf = kit.Catalogue.Get("VG_LairDoor45").Door;
            // The lintel's z offset is the sum of the two wall pieces' Bounds.Max.Z values from
            // the catalogue.
            float lintelTop = kit.Catalogue.Get(Wall4x2).Bounds.Max.Z
                + kit.Catalogue.Get(Wall2x2).Bounds.Max.Z;
            kit.Part = "lintel";
            // A 2 × 2 wall piece is snapped by its bottom at the door's Y plus the leaf top, and
            // turned to the back wall's yaw.
            kit.PlaceSnapsAt(Wall2x2, "bottom",
                new PieceVec(0f, L.Door.Y + leaf.LeafTop, ArenaMaxZ + lintelTop),
                chamberSouthWall.Yaw, "wall");

            kit.Part = "throne";
            foreach (float ex in new[] { -StatePillarX, +StatePillarX })
            {
                // Each column is six 1 m medium sections tall.
                kit.Pillar(P(ex, StatePillarZ), 6f * PillarMediumHeight, PillarMedium, "post");
            }

            // The altar is raised by its catalogue bottom-below-pivot value so that it rests on
            // the floor top, and it is turned 180°.
            L.Altar = new EnochPart45(EnochPartKind45.Altar, ElderDefs.Enoch.Altar,
                0f, top + kit.Catalogue.Get(ElderDefs.Enoch.Altar).BottomBelowPivot, AltarZ, 180f, "throne", 0f, 0f);

            // Both boxes run from h to h + 12, starting at h itself rather than the floor top.
            L.Palace = new EnochBox45(
                -ArenaMaxX, ArenaMaxX, h, h + ArenaWallHeight, ArenaMinZ, ArenaMaxZ);
            L.ThroneRoom = new EnochBox45(
                -ChamberHalfX, ChamberHalfX, h, h + ChamberHeight, ArenaMaxZ, ChamberMaxZ);
        }

        public static float RingReach(int r)
        {
            // An upper bound on how far a ring's rocks lie from the island origin: the ellipse's
            // larger radius plus the 12 m offset of its centre. Ring 0 gives max(36, 48) + 12 =
            // 60.
            return Math.Max(RingRadiusX[r], RingRadiusZ[r]) + Math.Abs(UndersideCentreZ);
        }

        /// <summary>The rings of rock under the island and the spire at its tip.</summary>
        private static void Underside(List<EnochPart45> parts, Catalogue cat, float h)
        {
            float topY = h - RockTopBelow;
            for (int r = 0; r < RingDepth.Length; r++)
            {
                for (int i = 0; i < RingCount[r]; i++)
                {
                    // Rocks are evenly spaced on an ellipse centred at (0, -12). Each ring is
                    // turned a further 0.37 rad so the rings don't line up.
                    double angle = 2.0 * Math.PI * i / RingCount[r] + r * 0.37;
                    float x = (float)(RingRadiusX[r] * Math.Cos(angle));
                    float z = UndersideCentreZ + (float)(RingRadiusZ[r] * Math.Sin(angle));
                    // (2r + i) mod 8 cycles through the first eight rock names. Ring 1, rock 3,
                    // for example, uses index 5.
                    string prefab = Rocks[(r * 2 + i) % (Rocks.Length - 1)];
                    float yaw = (i * 137.5f + r * 40f) % 360f;
                    PieceInfo info = cat.Get(prefab);
                    // The scale that makes the prefab match the ring's size is rounded to four
                    // decimals. The same rounded value is used for placing the rock and stored on
                    // the part.
                    float scale = (float)Math.Round(
                        KitProps49A.ScaleFor(info, RingSize[r]), 4);
                    // The top ring is hung by its top at topY. Deeper rings are hung at their ring
                    // depth, with topY passed as a limit.
                    PieceVec p = (r == 0)
                        ? KitProps49A.HangTop(info, x, topY, z, yaw, 0f, scale)
                        : KitProps49A.Hang(
                            info, x, h - RingDepth[r], z, yaw, 0f, scale, topY);

                    float low = p.Y + KitProps49A.TurnedBox(info, yaw, 0f, scale).Min.Y;
                    // For example, a rock whose lowest point would be at h - 36 is raised 2 m so
                    // that it ends at h - 34.
                    if (low < h - UndersideMaxDepth)
                    {
                        p = new PieceVec(p.X, p.Y + (h - UndersideMaxDepth - low), p.Z);
                    }

                    parts.Add(new EnochPart45(
                        EnochPartKind45.Rock,
                        prefab,
                        p.X, p.Y, p.Z,
                        yaw,
                        "underside",
                        0f,
                        RingSize[r]) { Scale = scale });
                }
            }

            PieceInfo spireInfo = cat.Get(Rocks[Rocks.Length - 1]);
            float spireScale = (float)Math.Round(
                KitProps49A.ScaleFor(spireInfo, SpireSize), 4);
            // The spire is the last rock, hung under the underside's centre at h - 29 and turned
            // 180° about x. It is limited to the same depth as the rings.
            PieceVec spire = KitProps49A.Hang(
                spireInfo, 0f, h - SpireDepth, UndersideCentreZ, 0f, 180f, spireScale, topY);

            float spireLow = spire.Y + KitProps49A.TurnedBox(spireInfo, 0f, 180f, spireScale).Min.Y;
            if (spireLow < h - UndersideMaxDepth)
            {
                spire = new PieceVec(spire.X, spire.Y + (h - UndersideMaxDepth - spireLow), spire.Z);
            }

            parts.Add(new EnochPart45(
                EnochPartKind45.Rock,
                Rocks[Rocks.Length - 1],
                spire.X, spire.Y, spire.Z,
                0f,
                "underside",
                180f,
                SpireSize) { Scale = spireScale });
        }

        /// <summary>The fortress and the city, one volume each.</summary>
        public static Volume45[] Volumes(float x, float y, float z, float height)
        {
            // The height is clamped in the same way as in Build, so the city volume matches the
            // built floor height.
            float h = ClampHeight(height);
            return new[]
            {
                new Volume45(x, z, FortressRadius, y + FortressMinY, y + FortressMaxY, "Enoch"),
                new Volume45(x, z, CityRadius, y + h - CityBelow, y + h + CityAbove, "Enoch"),
            };
        }

        /// <summary>Whether a guarded spot lies closer to the point than the guard distance.</summary>
        public static bool RefuseLairSpot(float x, float z, IList<GuardSpot43b> spots, float guardDistance)
        {
            // A null list, or a guard distance that is zero, negative or NaN, never refuses a
            // spot.
            if (spots == null || !(guardDistance > 0f))
            {
                return false;
            }

            // Squared distances are compared, so no square root is needed. Spots of kind None are
            // ignored.
            float limit = guardDistance * guardDistance;
            for (int i = 0; i < spots.Count; i++)
            {
                GuardSpot43b spot = spots[i];
                if (spot.Kind != GuardTarget43b.None)
                {
                    float dx = spot.X - x;
                    float dz = spot.Z - z;
                    // The test is strict. With a guard distance of 10, a spot 6 m by 8 m away is
                    // exactly 10 m off and does not refuse.
                    if (dx * dx + dz * dz < limit)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>What kind of guarded place a location is, if any.</summary>
        public static GuardTarget43b GuardKindOf(string location)
        {
            // An empty name, or this lair's own location name, is never treated as guarded.
            if (string.IsNullOrEmpty(location) || location == "VG_Lair_Enoch")
            {
                return GuardTarget43b.None;
            }

            // A specific target kind from the world generator wins. A location it only marks as
            // guarded falls back to BossOrLair.
            GuardTarget43b target = WorldGen43b.TargetOf(location);
            if (target != GuardTarget43b.None)
            {
                return target;
            }

            if (!WorldGen43b.IsGuardedPlace(location))
            {
                return GuardTarget43b.None;
            }

            return GuardTarget43b.BossOrLair;
        }
    }
}
