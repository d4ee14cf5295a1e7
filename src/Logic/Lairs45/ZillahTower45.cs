/*
 * Lays out a descending gothic tower as plain data and answers where a point sits in it. Build
 * clamps the settings and drives a Kit: a ceiling over floor 0, 32 m hall rooms with stair
 * openings, a 64 m arena with a walled boss chamber on the last floor, then stairs, railings,
 * pilasters, the door, the altar and both gates. It then copies the kit's pieces into the layout
 * and adds torches, guard spawners and chests, recording each footprint in its room's Occupied
 * list; chest markers are placed last, from copies of those rooms. FloorOf, LightFactor, Ambient,
 * Check, Dim and Volumes use the same storey constants to place a point on a floor and dim it.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// Zillah's gothic tower prefabs and pure layout.  No Unity types and no
    /// Jotunn calls.
    /// </summary>
    public static class ZillahTower45
    {
        public const string BaseLocation = "MorkBorg";
        public const string Krigen = "JotunWarrior";
        public const string KrigenSpawner = "Spawner_JotunWarrior";
        public const string FortKeyGate = "Morkhalla_jotun_gate";

        /// <summary>
        /// Floor and Ceiling name the same prefab, so VanillaNames holds that value twice.
        /// </summary>
        public const string Floor = "Piece_grausten_floor_4x4";
        public const string Wall = "Piece_grausten_wall_4x2";
        public const string Wall2 = "Piece_grausten_wall_2x2";
        public const string Wall1 = "Piece_grausten_wall_1x2";
        public const string Ceiling = "Piece_grausten_floor_4x4";
        public const string Stair = "piece_grausten_stonestair";
        public const string Railing = "blackmarble_2x1x1";
        public const string Lintel = "darkwood_beam";
        public const string PillarFoot = "Piece_grausten_pillarbase_tapered";
        public const string PillarShaft = "Piece_grausten_pillarbase_medium";
        public const string PillarHead = "Piece_grausten_pillarbase_tapered_inverted";
        public const string Torch = "piece_groundtorch_wood";
        public const string GuardSpawner = "Spawner_Draugr";
        public const string Chest = "TreasureChest_morkhalla";
        public const string FallbackEnvironment = "Crypt";
        public const string FortBlob = "BlobMorkBig";

        /// <summary>Storey height of every floor but the last.</summary>
        public const float FloorHeight = 10f;
        /// <summary>The last floor is this much taller than the others.</summary>
        public const float LastFloorExtra = 2f;
        /// <summary>Half-width of the hall floors.</summary>
        public const float HallHalf = 16f;
        /// <summary>Side of the last floor's square arena.</summary>
        public const float ArenaSize = 64f;
        /// <summary>Boss chamber beyond the arena's +z wall.</summary>
        public const float ChamberWidth = 16f;
        public const float ChamberDepth = 12f;
        public const float StairNear = 4f;
        public const float StairFar = 12f;
        public const float StairTopZ = -12f;
        public const float StairFootZ = 8f;
        /// <summary>Foot of the run that climbs to the last floor.</summary>
        public const float ArenaStairFootZ = 12f;
        /// <summary>
        /// Four lanes across an 8 m strip put lane centres 2 m apart.
        /// </summary>
        public const int StairLanes = 4;
        public const float GateLift = 1f;
        /// <summary>Gate standoff from the wall.</summary>
        public const float GateFromWall = 0.6f;
        public const float MinDoorwayWidth = 2f;
        public const int DefaultFloors = 7;
        public const int MinFloors = 4;
        public const int MaxFloors = 12;
        public const int DefaultDarkFloors = 2;
        public const int DefaultGuardsPerFloor = 3;
        public const int DefaultChestEveryFloors = 2;
        public const float DefaultInteriorHeight = 6000f;
        public const float MinInteriorHeight = 3500f;
        public const float MaxInteriorHeight = 9000f;
        public const float DefaultMinAmbient = 0f;
        public const float DefaultLightRefreshSeconds = 0.5f;
        public const float DefaultLightRadius = 64f;
        public const float FortRadius = 36f;
        public const float FortBelow = 40f;
        public const float FortAbove = 120f;
        public const float LayoutRadius = 70f;
        public const int StaticBudget = 5642;
        public const int NetworkBudget = 69;
        public const int DefaultStaticBudget = 3740;
        public const int DefaultNetworkBudget = 30;
        /// <summary>
        /// Arena pilasters stand at 8, 16 … 56 m along each wall, seven candidates per side; the
        /// exit gate is also offset from the arena centre by this step.
        /// </summary>
        public const float PilasterStep = 8f;
        /// <summary>
        /// FortBlob is left out of this list; it only appears as the name FortReplacement swaps
        /// out.
        /// </summary>
        public static readonly string[] VanillaNames =
        {
            BaseLocation, Krigen, KrigenSpawner, FortKeyGate,
            Floor, Wall, Wall2, Wall1, Ceiling, Stair, Railing, Lintel,
            PillarFoot, PillarShaft, PillarHead, Torch, GuardSpawner,
            Chest, FallbackEnvironment
        };
        /// <summary>
        /// The chest's bounds, given directly and handed to every ChestMarker call in Build.
        /// </summary>
        public static readonly PieceBox ChestBox = new PieceBox(
            new PieceVec(-1.3074f, 0.03f, -0.784f),
            new PieceVec(1.3072f, 1.0881f, 0.799f));
        public static readonly string[] Rpcs = new string[0];
        public static readonly string[] ZdoKeys = new string[0];

        /// <summary>
        /// Ordinal match: only the exact FortBlob name maps to the guard spawner; every other
        /// prefab, null included, gives null.
        /// </summary>
        public static string FortReplacement(string prefab)
        {
            return string.Equals(prefab, FortBlob, StringComparison.Ordinal) ? GuardSpawner : null;
        }

        /// <summary>Even floors' stairs run on +x, odd floors' on -x.</summary>
        public static int RampSide(int floor)
        {
            // Uses the low bit, so negative floors also alternate: -1 gives -1, -2 gives 1.
            return (floor & 1) == 0 ? 1 : -1;
        }

        /// <summary>Ordinary floors are x[-16,16], z[-16,16]; the last reaches 60 m out to cover arena and chamber.</summary>
        public static float HalfOf(int floor, int floors)
        {
            // Only the last floor widens: with 7 floors, floor 6 gets 60 and floors 0 to 5 get 16;
            // 60 is the arena's far z (48) plus the chamber's 12 m depth.
            return floor >= floors - 1 ? 60f : HallHalf;
        }

        /// <summary>
        /// Guard spots as x,z pairs along the hall's centre line: (0,-6), (0,4), (0,13), (0,-11).
        /// </summary>
        static readonly float[] HallSpots = { 0f, -6f, 0f, 4f, 0f, 13f, 0f, -11f };
        /// <summary>
        /// Six torch positions as x,z pairs, four near the ±x walls and two near the ±z walls.
        /// </summary>
        static readonly float[] HallTorches = { -15f, -10f, 15f, -10f, -15f, 10f, 15f, 10f, 2f, -15f, -2f, 15f };

        /// <summary>One stair run; the run up to the last floor ends further toward +z.</summary>
        public static KitRect StairStrip(int floor, int floors)
        {
            // Floor 0 gives x 4 to 12, z -12 to 8; the run into the last floor reaches z 12
            // instead of 8.
            int side = RampSide(floor);
            return new KitRect(side * StairNear, StairTopZ, side * StairFar,
                floor == floors - 2 ? ArenaStairFootZ : StairFootZ);
        }

        /// <summary>Zillah's 64 m square, its -z side on the hall's -z wall.</summary>
        public static KitRect ArenaRect(int floors)
        {
            // The arena's x edge sits on the hall wall on the side of the last stair run. With 7
            // floors RampSide(5) is -1, so x runs -16 to 48 and z -16 to 48; with 8 floors it runs
            // -48 to 16.
            float x0 = RampSide(floors - 2) < 0 ? -HallHalf : -ArenaSize + HallHalf;
            return new KitRect(x0, -HallHalf, x0 + ArenaSize, ArenaSize - HallHalf);
        }

        /// <summary>Boss chamber beyond the arena wall, centred on the arena.</summary>
        public static KitRect ChamberRect(int floors)
        {
            // The 8 and 12 here equal half of ChamberWidth and ChamberDepth. With 7 floors cx is
            // 16, so the chamber is x 8 to 24, z 48 to 60.
            KitRect arena = ArenaRect(floors);
            float cx = (arena.X0 + arena.X1) / 2f;
            return new KitRect(cx - 8f, arena.Z1, cx + 8f, arena.Z1 + 12f);
        }

        public static TowerLayout45 Build(TowerSettings45 settings, Catalogue cat, string altarPrefab, string doorPrefab)
        {
            // Everything below reads the clamped copy s, not the settings passed in.
            TowerSettings45 s = settings.Clamped();
            var t = new TowerLayout45 { Settings = s, Top = s.InteriorHeight, Half = new float[s.Floors] };
            for (int f = 0; f < s.Floors; f++) t.Half[f] = HalfOf(f, s.Floors);

            int last = s.Floors - 1;
            // The run that climbs to the last floor belongs to the floor before it, so its side
            // decides the arena's placement, the exit gate and ChamberSide.
            int lastRunSide = RampSide(last - 1);
            KitRect arena = ArenaRect(s.Floors);
            KitRect chamber = ChamberRect(s.Floors);
            float cx = (arena.X0 + arena.X1) / 2f, cz = (arena.Z0 + arena.Z1) / 2f;
            t.ChamberSide = -lastRunSide;

            // t.Built shares the kit's result, so pieces added by the kit calls below show up in
            // it.
            var kit = new Kit(cat, null);
            t.Built = kit.Result;
            KitMaterial tower = KitMaterials49A.GraustenCity;

            // The ceiling slab over floor 0.
            KitRect hollow = KitRect.Centred(0, 0, HallHalf * 2f, HallHalf * 2f);
            // yLower is the tower's top, and the ceiling slab lies one storey above it.
            float yLower = t.Top;
            kit.Part = "ceiling"; kit.FloorIndex = 0;
            kit.Floor(Kit.RectPolygon(hollow), yLower + FloorHeight, Ceiling, null);

            // Lower floors: slab, open stair strip, walls.
            var rooms = new RoomResult[s.Floors];
            // Hall floors only; the last floor is built separately as arena and chamber.
            for (int f = 0; f < last; f++)
            {
                kit.Part = "floor-" + f; kit.FloorIndex = f;
                // Each hall room gets its own floor's stair strip as the extra rectangle; the
                // stair runs themselves are added later.
                rooms[f] = kit.Room(hollow, t.FloorY(f), FloorHeight, tower, null, true, false,
                    new[] { StairStrip(f, s.Floors) }, null);
            }

            // The last floor: the 64 m arena with a doorway in its +z wall, then the chamber beyond it.
            kit.Part = "floor-" + last; kit.FloorIndex = last;
            float lastBase = t.FloorY(last), lastHeight = FloorHeight + LastFloorExtra;
            // The doorway height is a whole number of wall courses (courses × wallSpan), and the
            // lintel below is placed at that same height.
            float wallSpan = kit.Info(Wall).SnapSpan(1);
            PieceInfo door = kit.Info(doorPrefab);
            float doorWidth = door.Collider.Max.X - door.Collider.Min.X;
            int courses = kit.DoorwayCourses(doorPrefab, lastBase, wallSpan);
            // Only the +z wall gets an opening, centred on the arena's x centre cx, where the
            // chamber lies.
            var arenaRoom = kit.Room(arena, lastBase, lastHeight, tower,
                new[]
                {
                    new RoomOpening
                    {
                        Side = Side.PlusZ, At = cx,
                        Opening = WallOpening.Doorway(float.NaN, doorWidth, courses * wallSpan, 0f)
                    }
                }, true, false, null, null);
            rooms[last] = arenaRoom;

            // Three walls (+x, back, -x) close the chamber; its fourth side is the arena's +z
            // wall, which holds the doorway.
            kit.Part = "chamber"; kit.FloorIndex = last;
            WallResult chamberEast = kit.Wall(new PieceVec(chamber.X1, lastBase, chamber.Z0),
                new PieceVec(chamber.X1, lastBase, chamber.Z1), lastHeight, tower, new WallOpening[0]);
            WallResult chamberBack = kit.Wall(new PieceVec(chamber.X1, lastBase, chamber.Z1),
                new PieceVec(chamber.X0, lastBase, chamber.Z1), lastHeight, tower, new WallOpening[0]);
            WallResult chamberWest = kit.Wall(new PieceVec(chamber.X0, lastBase, chamber.Z1),
                new PieceVec(chamber.X0, lastBase, chamber.Z0), lastHeight, tower, new WallOpening[0]);
            // Four corners are allowed: two at the chamber's back and two where its side walls
            // meet the arena's +z wall.
            kit.AllowWallCorner(chamberEast, chamberBack, new PieceVec(chamber.X1, lastBase, chamber.Z1));
            kit.AllowWallCorner(chamberBack, chamberWest, new PieceVec(chamber.X0, lastBase, chamber.Z1));
            kit.AllowWallCorner(arenaRoom.Walls[Side.PlusZ], chamberEast, new PieceVec(chamber.X1, lastBase, chamber.Z0));
            kit.AllowWallCorner(arenaRoom.Walls[Side.PlusZ], chamberWest, new PieceVec(chamber.X0, lastBase, chamber.Z0));
            FloorResult chamberFloor = kit.Floor(chamber, lastBase, tower, null);
            // Built by hand because the chamber has no Room call; it borrows the arena's InnerFace
            // so chest placement treats both walls alike.
            var chamberRoom = new RoomResult
            {
                Rect = chamber,
                FloorTop = lastBase,
                Height = lastHeight,
                Surface = chamberFloor.Surface,
                InnerFace = arenaRoom.InnerFace,
                Material = tower
            };
            kit.Part = "floor-" + last;
            // The arena ceiling is passed the hall square as a further rectangle, while the
            // chamber ceiling below passes none.
            kit.Floor(Kit.RectPolygon(arena), lastBase + lastHeight, Ceiling, new[] { hollow });
            kit.Part = "chamber";
            kit.Floor(Kit.RectPolygon(chamber), lastBase + lastHeight, Ceiling, null);

            // Stairs: four lanes per run, railings on both sides and across the top.
            float railDepth = kit.Info(Railing).Collider.Max.Z;
            for (int f = 0; f < last; f++)
            {
                kit.Part = "floor-" + f; kit.FloorIndex = f;
                KitRect strip = StairStrip(f, s.Floors);
                float baseY = t.FloorY(f);
                for (int lane = 0; lane < StairLanes; lane++)
                {
                    // Lane centres at one eighth, three eighths, five eighths and seven eighths of
                    // the strip width: for floor 0 (x 4 to 12) that is 5, 7, 9 and 11.
                    float lx = strip.X0 + (strip.X1 - strip.X0) * (lane + 0.5f) / StairLanes;
                    // The run starts at the next floor's height at the strip's Z1 end and ends at
                    // this floor's height at Z0.
                    kit.Stair(new PieceVec(lx, t.FloorY(f + 1), strip.Z1), new PieceVec(lx, baseY, strip.Z0), Stair);
                }
                // The strip is blocked on the next floor, where the run stands, so nothing else is
                // placed under it.
                rooms[f + 1].Occupied.Add(strip);
                // Railings stand at this floor's height on both long sides and across the Z1 end,
                // leaving the Z0 end, where the run meets this floor's height, open.
                kit.Railing(new PieceVec(strip.X0 - railDepth, baseY, strip.Z0),
                    new PieceVec(strip.X0 - railDepth, baseY, strip.Z1), Railing);
                kit.Railing(new PieceVec(strip.X1 + railDepth, baseY, strip.Z1),
                    new PieceVec(strip.X1 + railDepth, baseY, strip.Z0), Railing);
                kit.Railing(new PieceVec(strip.X0 - 2f * railDepth, baseY, strip.Z1 + railDepth),
                    new PieceVec(strip.X1 + 2f * railDepth, baseY, strip.Z1 + railDepth), Railing);
                // On this floor the reserved area is the strip widened by two railing depths on
                // each side and lengthened past the cross railing.
                rooms[f].Occupied.Add(new KitRect(strip.X0 - 2f * railDepth, strip.Z0,
                    strip.X1 + 2f * railDepth, strip.Z1 + 2f * railDepth));
            }

            // Wall-centre pilasters on the hall floors.
            float inset = kit.Info(Wall).Collider.Max.Z + kit.Info(PillarShaft).Collider.Max.X;
            for (int f = 0; f < last; f++)
            {
                kit.Part = "floor-" + f; kit.FloorIndex = f;
                // The inset keeps each pilaster clear of the wall by the wall's depth plus the
                // shaft's half-width.
                float baseY = t.FloorY(f), off = HallHalf - inset;
                foreach (PieceVec foot in new[]
                {
                    new PieceVec(0f, baseY, off),
                    new PieceVec(0f, baseY, -off),
                    new PieceVec(off, baseY, 0f),
                    new PieceVec(-off, baseY, 0f)
                })
                    Pilaster(kit, rooms[f], foot, FloorHeight);
            }

            // Arena pilasters every 8 m, clear of the doorway, the exit gate and the stair.
            kit.Part = "floor-" + last; kit.FloorIndex = last;
            // With 7 floors cx is 16 and lastRunSide is -1, so the exit gate sits at x 24.
            float exitX = cx - lastRunSide * PilasterStep;
            // The last run's strip grown by 4 m on every side; pilasters falling in it are
            // skipped.
            KitRect stairClear = StairStrip(last - 1, s.Floors).Grow(4f);
            // The 63.99 bound stops before 64, so no pilaster lands on a corner.
            for (float along = PilasterStep; along < 63.99f; along += PilasterStep)
            {
                foreach (PieceVec foot in new[]
                {
                    new PieceVec(arena.X0 + along, lastBase, arena.Z0 + inset),
                    new PieceVec(arena.X0 + along, lastBase, arena.Z1 - inset),
                    new PieceVec(arena.X0 + inset, lastBase, arena.Z0 + along),
                    new PieceVec(arena.X1 - inset, lastBase, arena.Z0 + along)
                })
                {
                    // Near the +z wall, feet within 4 m of the door's x are dropped; near the -z
                    // wall, those within 4 m of the exit gate's x.
                    if (foot.Z > arena.Z1 - 1f && Math.Abs(foot.X - cx) < 4f) continue;
                    if (foot.Z < arena.Z0 + 1f && Math.Abs(foot.X - exitX) < 4f) continue;
                    if (stairClear.Contains(foot.X, foot.Z, 0.001f)) continue;
                    Pilaster(kit, arenaRoom, foot, lastHeight);
                }
            }

            // The door and lintel on the arena's +z wall, the altar in the chamber.
            kit.Part = "floor-" + last; kit.FloorIndex = last;
            // The door sits in the +z wall plane at the arena centre, its y taken from the kit for
            // the arena surface.
            PieceVec doorFoot = new PieceVec(cx, kit.DoorStandY(doorPrefab, arenaRoom.Surface), arena.Z1);
            // The beams sit at the doorway's top, lastBase plus courses × wallSpan, matching the
            // opening cut above.
            kit.LintelBeams(doorPrefab, doorFoot, 0, lastBase + courses * wallSpan, Lintel);
            t.Door = new TowerPart45(doorPrefab, TowerPartKind45.Door, last, doorFoot.X,
                doorFoot.Y, doorFoot.Z, 0, 0);
            // The door's OpeningWidth serves as the clearance depth on each side of the wall.
            float doorDepth = door.Door.OpeningWidth;
            KitRect doorClear = new KitRect(cx - doorWidth / 2f, arena.Z1 - doorDepth,
                cx + doorWidth / 2f, arena.Z1 + doorDepth);
            // The same zone goes to both rooms because it straddles the wall they share.
            arenaRoom.DoorZones.Add(doorClear);
            chamberRoom.DoorZones.Add(doorClear);
            var altar = kit.Info(altarPrefab);
            // The altar stands 2 m in front of the chamber's back wall, turned 180°, its base
            // lifted by BottomBelowPivot so it rests on the surface.
            t.Altar = new TowerPart45(altarPrefab, TowerPartKind45.Altar, last, cx,
                chamberRoom.Surface + altar.BottomBelowPivot, chamber.Z1 - 2f, 180f, 0);
            chamberRoom.Occupied.Add(Kit.Footprint(altar,
                new PieceVec(t.Altar.X, t.Altar.Y, t.Altar.Z), t.Altar.RotY));

            // The entrance gate is on the hall's +z wall, 0.6 m in, on the side away from floor
            // 0's stair: RampSide(0) is 1, so x is -6.
            t.Gateway = new TowerGate45(-RampSide(0) * 6f, yLower + GateLift,
                HallHalf - GateFromWall, 180f);
            // The exit faces the other way (yaw 0) from just inside the arena's -z wall.
            t.Exit = new TowerGate45(exitX, lastBase + GateLift, arena.Z0 + GateFromWall, 0);
            // A 3 m wide, 2 m deep zone against the wall is kept free in front of each gate.
            rooms[0].Occupied.Add(new KitRect(t.Gateway.X - 1.5f, HallHalf - 2f,
                t.Gateway.X + 1.5f, HallHalf));
            arenaRoom.Occupied.Add(new KitRect(t.Exit.X - 1.5f, arena.Z0,
                t.Exit.X + 1.5f, arena.Z0 + 2f));

            // Structure pieces are copied first; lights, spawners, the door, the altar and chests
            // are added after them.
            foreach (var p in kit.Result.Pieces)
                t.Parts.Add(new TowerPart45(p.Prefab, TowerPartKind45.Structure, p.Floor,
                    p.Pos.X, p.Pos.Y, p.Pos.Z, p.Yaw, 0) { Part = p.Part });

            for (int f = 0; f < s.Floors; f++)
            {
                RoomResult room = rooms[f];
                float fy = room.Surface;
                // The arena gets eight torches, 0.8 m from the walls at 12 m and 52 m along each
                // side; each torch reserves a 0.6 m square.
                float[] torches = f < last ? HallTorches : new[]
                {
                    arena.X0 + 12f, arena.Z0 + 0.8f, arena.X0 + 52f, arena.Z0 + 0.8f,
                    arena.X0 + 12f, arena.Z1 - 0.8f, arena.X0 + 52f, arena.Z1 - 0.8f,
                    arena.X0 + 0.8f, arena.Z0 + 12f, arena.X0 + 0.8f, arena.Z0 + 52f,
                    arena.X1 - 0.8f, arena.Z0 + 12f, arena.X1 - 0.8f, arena.Z0 + 52f
                };
                for (int j = 0; j < torches.Length; j += 2)
                {
                    t.Parts.Add(new TowerPart45(Torch, TowerPartKind45.Light, f,
                        torches[j], fy, torches[j + 1], 0, 0) { Part = "floor-" + f });
                    room.Occupied.Add(new KitRect(torches[j] - 0.3f, torches[j + 1] - 0.3f,
                        torches[j] + 0.3f, torches[j + 1] + 0.3f));
                }

                // Floor 0, the entrance floor, never gets guards.
                if (f >= 1 && s.GuardsPerFloor > 0)
                {
                    // On the last floor the guards stand on the diagonals 8 m from the arena
                    // centre; with 7 floors that centre is (16, 16).
                    float[] spots = f < last ? HallSpots : new[]
                    {
                        cx - 8f, cz - 8f, cx + 8f, cz + 8f, cx - 8f, cz + 8f, cx + 8f, cz - 8f
                    };
                    // Hall floors use GuardsPerFloor; the arena gets one more, capped at 4. The
                    // loop also stops when spots run out, so at most four guards are placed per
                    // floor: with the default 3, halls get 3 and the arena 4.
                    int n = f < last ? s.GuardsPerFloor : Math.Min(4, s.GuardsPerFloor + 1);
                    for (int j = 0; j < n && 2 * j + 1 < spots.Length; j++)
                    {
                        t.Parts.Add(new TowerPart45(GuardSpawner, TowerPartKind45.Spawner, f,
                            spots[2 * j], fy, spots[2 * j + 1], 0, 0) { Part = "floor-" + f });
                        room.Occupied.Add(new KitRect(spots[2 * j] - 0.5f, spots[2 * j + 1] - 0.5f,
                            spots[2 * j] + 0.5f, spots[2 * j + 1] + 0.5f));
                    }
                }

                // Chests go on hall floors from floor 1 on, where f and 1 share a remainder: every
                // 2 gives 1, 3, 5; every 3 gives 1, 4, 7; every 1 gives every hall floor.
                if (f >= 1 && f < last && s.ChestEveryFloors > 0 && f % s.ChestEveryFloors == 1 % s.ChestEveryFloors)
                    t.Parts.Add(ChestPart(kit.ChestMarker(ChestRoom(kit, room),
                        Side.MinusZ, float.NaN, Chest, ChestBox), f));
            }

            t.Parts.Add(t.Door);
            t.Parts.Add(t.Altar);
            // The chamber always gets a chest on its +x side, whatever ChestEveryFloors is.
            t.Parts.Add(ChestPart(kit.ChestMarker(ChestRoom(kit, chamberRoom),
                Side.PlusX, float.NaN, Chest, ChestBox), last));
            return t;
        }

        /// <summary>
        /// Stacks base, shaft and cap at one spot, then reserves a square as wide as the shaft's
        /// collider around it.
        /// </summary>
        static void Pilaster(Kit kit, RoomResult room, PieceVec v, float height)
        {
            float foot = kit.Info(PillarFoot).SnapSpan(1);
            float cap = kit.Info(PillarHead).SnapSpan(1);
            kit.Pillar(v, foot, PillarFoot, "post");
            // The shaft fills what the base and cap leave: height minus both snap spans, starting
            // on top of the base.
            kit.Pillar(v + KitMath.Up * foot, height - foot - cap,
                PillarShaft, "post");
            kit.Pillar(v + KitMath.Up * (height - cap), cap, PillarHead, "post");
            float r = kit.Info(PillarShaft).Collider.Max.X;
            room.Occupied.Add(new KitRect(v.X - r, v.Z - r, v.X + r, v.Z + r));
        }

        /// <summary>
        /// A room copy whose inner face is at least the depth of a full wall box, so chest markers
        /// keep at least that far from the walls.
        /// </summary>
        static RoomResult ChestRoom(Kit kit, RoomResult room)
        {
            // A copy of the room whose inner face is at least a full wall's depth.
            PieceBox b = KitMath.FullBox(kit.Info(Wall));
            var r = new RoomResult
            {
                Rect = room.Rect,
                FloorTop = room.FloorTop,
                Height = room.Height,
                Surface = room.Surface,
                InnerFace = Math.Max(room.InnerFace, -b.Min.Z),
                Material = room.Material
            };
            // The copy's lists are filled by AddRange from the room's lists rather than sharing
            // them.
            r.Occupied.AddRange(room.Occupied);
            r.DoorZones.AddRange(room.DoorZones);
            r.Fires.AddRange(room.Fires);
            return r;
        }

        /// <summary>
        /// The marker's Data is used as the prefab, and Rot[1] as the yaw.
        /// </summary>
        static TowerPart45 ChestPart(LayoutMarker47 m, int floor)
        {
            return new TowerPart45(m.Data, TowerPartKind45.Chest, floor,
                m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1], 0) { Part = "floor-" + floor };
        }

        /// <summary>0 is the top floor; each floor below lies FloorHeight further down,
        /// clamped to the last floor.</summary>
        public static int FloorOf(float yRelTop, int floors)
        {
            if (floors <= 1) return 0;
            // The extra 1 m moves each boundary up: yRelTop -9 gives d = 1.0 (floor 1), -8.9 gives
            // 0.99 (floor 0).
            float d = (-yRelTop + 1f) / FloorHeight;
            // The negated test also sends NaN, and any point more than 1 m above the top, to floor
            // 0.
            if (!(d > 0f)) return 0;
            int f = (int)d;
            // Points deeper than the hall storeys all count as the last floor, which is taller.
            return f < floors ? f : floors - 1;
        }

        /// <summary>Hall floors from the top bright; the last darkFloors all black.</summary>
        public static float LightFactor(int floor, int floors, int darkFloors)
        {
            if (floors <= 1) return 1;
            // At least one floor is black, and floor 0 never is.
            darkFloors = Math.Max(1, Math.Min(floors - 1, darkFloors));
            int firstBlack = floors - darkFloors;
            if (floor <= 0) return 1;
            if (floor >= firstBlack) return 0;
            // Linear fade to the first black floor: 7 floors, 2 dark gives 1, 0.8, 0.6, 0.4, 0.2,
            // then 0 for floors 5 and 6.
            return 1f - (float)floor / firstBlack;
        }

        /// <summary>The environment ramp: 1 on floor 0, minAmbient on the last floor.</summary>
        public static float Ambient(int floor, int floors, float minAmbient)
        {
            if (floors <= 1) return 1f;
            minAmbient = Math.Max(0f, Math.Min(1f, minAmbient));
            // d runs 0 to 1 from floor 0 to the last floor: 7 floors, floor 3, minAmbient 0.2
            // gives 1 - 0.5 × 0.8 = 0.6.
            float d = Math.Max(0f, Math.Min(1f, (float)floor / (floors - 1)));
            return 1f - d * (1f - minAmbient);
        }

        /// <summary>Whether a point is inside the tower: x/z from the tower centre,
        /// y relative to the tower's top; gives its floor and light factor.</summary>
        public static bool Check(float dx, float yRelTop, float dz, int floors, int darkFloors,
                                 float maxHalf, out int floor, out float factor)
        {
            // The outputs are set even when the point is outside and false is returned.
            floor = 0; factor = 1f;
            // 1.4143 is about √2, so the reach is the half-diagonal of a square with half-width
            // maxHalf, plus 1 m.
            float reach = maxHalf * 1.4143f + 1f;
            if (dx * dx + dz * dz > reach * reach) return false;
            // Allowed range: 13 m above the top down to the lowest hall storey, the last floor's
            // extra 2 m, and 6 m more; with 7 floors that bottom is -68.
            if (yRelTop > 13f || yRelTop < -(floors - 1) * FloorHeight - (floors > 1 ? 2f : 0f) - 6f)
                return false;
            floor = FloorOf(yRelTop, floors);
            factor = LightFactor(floor, floors, darkFloors);
            return true;
        }

        public static float Dim(float intensity, float factor)
        {
            // Factors at or below 0 give darkness, 1 and above the full intensity, between them a
            // scale: 2.0 at 0.4 gives 0.8.
            return factor <= 0 ? 0 : factor >= 1 ? intensity : intensity * factor;
        }

        /// <summary>
        /// One environment name per floor index, so each floor can get its own ambient.
        /// </summary>
        public static string EnvironmentName(int floor) { return "VG_Zillah45_Floor" + floor; }

        /// <summary>The keeper's volumes: one around the fort and one over the tower,
        /// both centred on (x, z).</summary>
        public static Volume45[] Volumes(float x, float y, float z, TowerLayout45 t)
        {
            // Same half-diagonal reach as Check, but 4 m wider instead of 1 m.
            float reach = t.MaxHalf * 1.4143f + 4f;
            float last = t.FloorY(t.Settings.Floors - 1);
            // The fort volume spans 40 m below y to 120 m above within FortRadius; the tower
            // volume runs from one storey below the last floor's y to two storeys above the top.
            return new[]
            {
                new Volume45(x, z, FortRadius, y - FortBelow, y + FortAbove, "Zillah"),
                new Volume45(x, z, reach, y + last - FloorHeight,
                    y + t.Top + FloorHeight + FloorHeight, "Zillah")
            };
        }
    }
}
