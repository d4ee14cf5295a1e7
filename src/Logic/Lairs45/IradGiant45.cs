/*
 * Sets out a group of rooms sunk below a fixed site of four prefab parts. Constants fix the site,
 * the room boxes two storeys below the entry level and the tables of prop positions. Build takes a
 * catalogue and the altar and door prefab names. It checks that the stone wall and grausten tile
 * have the sizes the numbers assume, has a Kit lay the hall, shrine, stair hall and deck, then
 * copies every kit piece into a GiantLayout45. After that it adds the door, altar, chests, spawn
 * spots, lights, snow and ice worked out from the tables. The other static members answer
 * placement questions: which room or deck a point lies in, how far each prefab reaches, the volume
 * a finished layout fills around a world point, the terrain pits under the rooms, and whether a
 * spot is too near a guarded centre.
 */
namespace ZaltaVel.Logic.Lairs45
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using KitP = ZaltaVel.Logic.Build.Kit;
    using Pc = ZaltaVel.Logic.Build.PieceVec;
    using Rect = ZaltaVel.Logic.Build.KitRect;

    /// <summary>
    /// Irad's lair under the giant's ribs: the plan, its numbers and the placement checks.
    /// </summary>
    public static class IradGiant45
    {
        /// <summary>
        /// Passed as the last argument of every Volume45 that VolumeAt returns.
        /// </summary>
        public const string Elder = "Irad";

        public const string Biome = "DeepNorth";

        public const string SiteLocation = "Mistlands_Giant1";

        public const string Ribs = "giant_ribs";
        public const string Skull = "giant_skull";
        public const string Brain = "giant_brain";
        public const string Sword1 = "giant_sword1";

        public const int SiteChildren = 26;
        public const int SiteVines = 12;
        public const int SiteTickSpawners = 5;
        public const int SiteObjects = 79;

        /// <summary>
        /// Shared by InRibcage and the ribs' entry in Site, so changing them moves both the point
        /// test and the site's extent.
        /// </summary>
        public const float RibMinX = -8.45270f, RibMaxX = 8.45270f;
        public const float RibMinZ = -17.09180f, RibMaxZ = 2.19320f;
        public const float RibBottom = -4.06630f, RibTop = 7.63810f;
        public const float SwordPointX = -0.21000f, SwordPointZ = -12.27000f;

        // Ice and snow.
        public const string Drift1 = "WallSnow1", Drift2 = "WallSnow2", Drift3 = "WallSnow3", Drift4 = "WallSnow4";
        public const string IceRock = "ice_rock1", IcePillar = "caverock_ice_pillar_wall", IceSpike = "caverock_ice_stalagmite", IceSheet = "Ice_floor";

        public const string Wall4x2 = "stone_wall_4x2", Wall2x1 = "stone_wall_2x1", Wall1x1 = "stone_wall_1x1";
        public const string Floor2x2 = "stone_floor_2x2", Floor4x4 = "Piece_grausten_floor_4x4", Stair = "stone_stair";
        /// <summary>
        /// Rails round the stair opening use the same prefab as Wall1x1, so Reach gives them the
        /// default 1.5 m.
        /// </summary>
        public const string Railing = "stone_wall_1x1";

        public const string BlueTorch = "piece_groundtorch_blue", Brazier = "MountainKit_brazier";
        public const string ChamberChest = "TreasureChest_dvergrtown", HallChest = "TreasureChest_mountaincave";
        public const string SpotPrefab = "Spawner_Ulv";

        public const float DefaultMinDistance = 9000f;
        public const float DefaultMaxDistance = 10050f;

        /// <summary>
        /// MaxDistance adds this to the minimum. With the defaults, 9000 + 300 = 9300, which is
        /// below 10050, so the default maximum stands.
        /// </summary>
        public const float DefaultGuardDistance = 300f;

        public const float ExteriorRadius = 64f;
        public const float MaxTerrainDelta = 10f;
        public const float MinAltitude = 20f, MaxAltitude = 1000f;
        public const float MinDistanceFromSimilar = 1000f;

        // Levelling.
        public const float LevelRadius = 62f;
        public const float SmoothRadius = 72f;
        public const float SnowRadius = 64f;
        public const float LevelOffset = -0.3f;
        public const float GroundY = -0.3f;

        // Storeys below the entry level.
        public const float DeckTop = 0f, DeckBottom = -0.5f;
        /// <summary>
        /// Walls start 0.5 m below the floor top and rise HallHeight: -16.5 + 16 = -0.5, which is
        /// DeckBottom. The wall tops therefore meet the underside of the 0.5 m deck tile that Build
        /// checks for, and Build records DeckBottom as the layout's WallTop.
        /// </summary>
        public const float FloorTop = -16f, WallBottom = -16.5f, HallHeight = 16f;
        /// <summary>
        /// Every pit from Pits takes this depth, 0.1 m below WallBottom.
        /// </summary>
        public const float PitY = -16.6f;

        /// <summary>
        /// Half the wall thickness. Build throws unless the 4 x 2 wall's collider ends at this Z,
        /// and ArenaClear uses it to find the inner wall face.
        /// </summary>
        public const float WallFace = 0.5f;

        // The hall.
        public const float ArenaMinX = -32f, ArenaMaxX = 32f, ArenaMinZ = -20f, ArenaMaxZ = 44f;

        // The shrine at the back of the hall.
        public const float ShrineMinX = -7.5f, ShrineMaxX = 8.5f, ShrineMinZ = 44f, ShrineMaxZ = 52f;
        /// <summary>
        /// DoorX is the shrine's centre line, (-7.5 + 8.5) / 2 = 0.5, and DoorZ is the hall's north
        /// wall, which the hall and the shrine share.
        /// </summary>
        public const float DoorX = 0.5f, DoorZ = ArenaMaxZ;
        public const float MinHeadroom = 0.2f;

        // The altar sits on the centre line of the room between the two braziers.
        public const float AltarX = 0.5f, AltarZ = ShrineMinZ + 4.5f;

        // The stair hall and its stair.
        public const float StairHallMinX = -28f, StairHallMaxX = 16f, StairHallMinZ = -29f, StairHallMaxZ = -20f;
        public const int StairLines = 4;
        public const float StairSpacing = 2f;
        public const float StairTopX = StairHallMaxX - 4f, StairFootX = StairHallMinX + 8f, StairMidZ = (StairHallMinZ + StairHallMaxZ) / 2f;

        // The passage from the hall to the stair hall.
        public const float PassageX = ArenaMinX + 8.5f, PassageWidth = 6f, PassageHeight = 10f;

        // The network budget is the need plus the site's five tick spawners: 24 + 5 = 29.
        public const int NetworkNeed = 24, NetworkBudget = 29;
        public const int StaticBudget = 2006;

        // Scales of the ice pillars and the deck drifts.
        public const float IcePillarScale = 0.7f, ArenaIceScale = 0.8f;
        public const float DeckDrift3 = 0.7f, DeckDrift4 = 0.9f;

        /// <summary>A scattered loose object.</summary>
        private struct Loose
        {
            public string Prefab;
            public GiantKind45 Kind;
            public float X, Z, Yaw, Scale;
        }

        /// <summary>
        /// Short factory so the SnowAndIce and ArenaIce tables stay one call per object.
        /// </summary>
        private static Loose L(string p, GiantKind45 k, float x, float z, float yaw, float scale) => new Loose { Prefab = p, Kind = k, X = x, Z = z, Yaw = yaw, Scale = scale };

        /// <summary>Where a prop on the deck must stand: the pivot offset from the base, read from the
        /// catalogue.  A prop whose mesh would show under the deck is refused.</summary>
        public static float DeckPropY(ZaltaVel.Logic.Build.PieceInfo info, float scale)
        {
            // Pivot height for a prop of this scale standing on a surface at 0, the deck top. The
            // lowest point of the scaled mesh is then pivot + Renderer.Min.Y * scale. It must stay
            // at or above -0.48, 0.02 m above the deck's underside, or the method throws and Build
            // ends without a layout. Props without a renderer skip the test.
            float pivot = KitP.PropPivotY(info, 0f, scale);
            if (info.HasRenderer && pivot + info.Renderer.Min.Y * scale < DeckBottom + 0.02f)
            {
                throw new InvalidOperationException("Irad: " + info.Name + " at scale " + scale + " shows its mesh under the deck");
            }

            return pivot;
        }

        /// <summary>The terrain pits under the rooms, one per covering square.</summary>
        public static IradPit50[] Pits
        {
            // Each PitRects box is split by Cover into squares, and each square becomes one pit at
            // PitY. The array is rebuilt on every read, in PitRects order: hall, shrine, stair
            // hall.
            get
            {
                List<IradPit50> pits = new List<IradPit50>();
                foreach (Rect area in PitRects)
                {
                    foreach (ZaltaVel.Logic.Build.PitSquare50IR tile in ZaltaVel.Logic.Build.KitTerrain50IR.Cover(area, 33f))
                    {
                        pits.Add(new IradPit50(tile.X, tile.Z, tile.Half, PitY));
                    }
                }

                return pits.ToArray();
            }
        }

        /// <summary>
        /// Order matters here. The catalogue checks come first. The door headroom is settled before
        /// the hall, because the north opening is headroom * segment high. The hall is built before
        /// the shrine and stair hall, because they take its north and south walls. Every structural
        /// piece is placed before the loop that copies k.Result.Pieces into the layout. Door,
        /// altar, chests, spots, lights, snow and ice are then added straight to the layout with
        /// l.Add, not through the kit.
        /// </summary>
        public static GiantLayout45 Build(ZaltaVel.Logic.Build.Catalogue cat, string altar, string door)
        {
            GiantLayout45 l = new GiantLayout45();
            KitP k = new KitP(cat);
            l.Built = k.Result;
            ZaltaVel.Logic.Build.KitMaterial stone = KitP.WithWalls(ZaltaVel.Logic.Build.KitMaterials49A.GraustenCity, "irad-stone", new[] { Wall4x2, Wall2x1 }, new[] { Wall1x1 });
            ZaltaVel.Logic.Build.PieceInfo wallB = k.Info(Wall4x2);
            // One snap span of the 4 x 2 wall must be 2 m, and its collider must end 0.5 m from
            // the pivot in Z. Later steps use segment for door heights and down as the wall
            // half-thickness.
            float segment = wallB.SnapSpan(1);
            float down = wallB.Collider.Max.Z;
            if (Math.Abs(down - WallFace) > 0.001f || Math.Abs(segment - 2f) > 0.001f)
            {
                throw new InvalidOperationException("Irad: stone_wall_4x2 is not 4 x 2 x 1 m in the catalogue");
            }

            // The grausten deck tile must be 0.5 m thick.
            ZaltaVel.Logic.Build.PieceInfo floorB = k.Info(Floor4x4);
            // The deck runs from DeckTop 0 to DeckBottom -0.5, so the 4 x 4 tile's bounds must be
            // exactly 0.5 m tall.
            if (Math.Abs(floorB.Bounds.Max.Y - floorB.Bounds.Min.Y - 0.5f) > 0.001f)
            {
                throw new InvalidOperationException("Irad: the grausten 4 x 4 tile is not 0.5 m thick");
            }

            float lintel;
            int headroom;
            float allowed;

            // The lintel height, the whole number of segments of headroom and the headroom allowed
            // come back together. The hall's north opening is later cut headroom * segment high;
            // for example, 3 segments of 2 m give a 6 m opening.
            lintel = k.HeadroomDoorway50IR(door, FloorTop, WallBottom, segment, MinHeadroom, out headroom, out allowed);
            l.FloorTop = FloorTop;
            l.WallBottom = WallBottom;
            l.WallTop = DeckBottom;
            l.DoorY = k.DoorStandY(door, FloorTop);
            l.LintelY = lintel;
            l.Headroom = allowed;

            ZaltaVel.Logic.Build.PieceInfo doorB = k.Info(door);
            // The door opening in the wall is as wide as the door collider's X extent. The door's
            // own opening width, clear, only sets how deep the door zones reach.
            float extra = doorB.Collider.Max.X - doorB.Collider.Min.X;

            // The hall: a 64 x 64 sunk room with the door on the centre line of its north wall and
            // the passage to the stair hall in its south wall.
            k.Part = "arena";
            // The south opening is centred at PassageX = -32 + 8.5 = -23.5 and is 6 m wide and 10
            // m high. The north opening is centred at DoorX and is as wide as the door collider.
            ZaltaVel.Logic.Build.RoomResult arena = k.SunkRoom(new Rect(ArenaMinX, ArenaMinZ, ArenaMaxX, ArenaMaxZ), WallBottom, FloorTop, HallHeight, stone,
                new[]
                {
                    new ZaltaVel.Logic.Build.RoomOpening { Side = ZaltaVel.Logic.Build.Side.MinusZ, At = PassageX, Opening = ZaltaVel.Logic.Build.WallOpening.Doorway(float.NaN, PassageWidth, PassageHeight, 0f) },
                    new ZaltaVel.Logic.Build.RoomOpening { Side = ZaltaVel.Logic.Build.Side.PlusZ, At = DoorX, Opening = ZaltaVel.Logic.Build.WallOpening.Doorway(float.NaN, extra, headroom * segment, 0f) },
                });

            // Door zones keep the doorway and the passage clear.
            float clear = doorB.Door.OpeningWidth;
            // The zone spans the door width and reaches clear in front of and behind the wall line
            // at Z 44.
            arena.DoorZones.Add(new Rect(DoorX - extra / 2f, DoorZ - clear, DoorX + extra / 2f, DoorZ + clear));
            // The passage zone is the opening's 6 m width, X -26.5 to -20.5, and runs 3 m into the
            // hall from its south wall.
            arena.DoorZones.Add(new Rect(PassageX - PassageWidth / 2f, ArenaMinZ, PassageX + PassageWidth / 2f, ArenaMinZ + 3f));

            // The shrine at the back of the hall is its own room with its own door.
            k.Part = "shrine";
            // Only the east, north and west walls are built. The south side is the hall's north
            // wall, fetched as shrHall, and the four AllowWallCorner calls join all four corners,
            // including the two where shrine walls meet that shared wall.
            ZaltaVel.Logic.Build.WallResult shrE = k.Wall(new ZaltaVel.Logic.Build.PieceVec(ShrineMaxX, WallBottom, ShrineMinZ), new ZaltaVel.Logic.Build.PieceVec(ShrineMaxX, WallBottom, ShrineMaxZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult shrN = k.Wall(new ZaltaVel.Logic.Build.PieceVec(ShrineMaxX, WallBottom, ShrineMaxZ), new ZaltaVel.Logic.Build.PieceVec(ShrineMinX, WallBottom, ShrineMaxZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult shrW = k.Wall(new ZaltaVel.Logic.Build.PieceVec(ShrineMinX, WallBottom, ShrineMaxZ), new ZaltaVel.Logic.Build.PieceVec(ShrineMinX, WallBottom, ShrineMinZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult shrHall = arena.Walls[ZaltaVel.Logic.Build.Side.PlusZ];
            k.AllowWallCorner(shrE, shrN, new ZaltaVel.Logic.Build.PieceVec(ShrineMaxX, WallBottom, ShrineMaxZ));
            k.AllowWallCorner(shrN, shrW, new ZaltaVel.Logic.Build.PieceVec(ShrineMinX, WallBottom, ShrineMaxZ));
            k.AllowWallCorner(shrHall, shrE, new ZaltaVel.Logic.Build.PieceVec(ShrineMaxX, WallBottom, ShrineMinZ));
            k.AllowWallCorner(shrHall, shrW, new ZaltaVel.Logic.Build.PieceVec(ShrineMinX, WallBottom, ShrineMinZ));
            // The shrine has no SunkRoom of its own. Its floor comes from ShrineFloor, and its
            // room result is built separately by Shell50IR from the shrine box, that floor's
            // surface and the wall half-thickness.
            ZaltaVel.Logic.Build.FloorResult shrF = k.Floor(ShrineFloor, FloorTop, stone);
            ZaltaVel.Logic.Build.RoomResult shrine = KitP.Shell50IR(new Rect(ShrineMinX, ShrineMinZ, ShrineMaxX, ShrineMaxZ), FloorTop, shrF.Surface, down, HallHeight, stone);
            // This zone lies on the same line, Z 44, as the hall's door zone, so the door is also
            // kept clear on the shrine side.
            shrine.DoorZones.Add(new Rect(DoorX - extra / 2f, ShrineMinZ - clear, DoorX + extra / 2f, ShrineMinZ + clear));

            // The stair hall climbs from the hall floor to the deck.
            k.Part = "stair-hall";
            // West, south and east walls enclose X -28 to 16 and Z -29 to -20. The north side is
            // the hall's south wall, which already holds the passage opening.
            ZaltaVel.Logic.Build.WallResult stairW = k.Wall(new ZaltaVel.Logic.Build.PieceVec(StairHallMinX, WallBottom, ArenaMinZ), new ZaltaVel.Logic.Build.PieceVec(StairHallMinX, WallBottom, StairHallMinZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult stairS = k.Wall(new ZaltaVel.Logic.Build.PieceVec(StairHallMinX, WallBottom, StairHallMinZ), new ZaltaVel.Logic.Build.PieceVec(StairHallMaxX, WallBottom, StairHallMinZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult stairE = k.Wall(new ZaltaVel.Logic.Build.PieceVec(StairHallMaxX, WallBottom, StairHallMinZ), new ZaltaVel.Logic.Build.PieceVec(StairHallMaxX, WallBottom, ArenaMinZ), HallHeight, stone);
            ZaltaVel.Logic.Build.WallResult stairHall = arena.Walls[ZaltaVel.Logic.Build.Side.MinusZ];
            k.AllowWallCorner(stairW, stairS, new ZaltaVel.Logic.Build.PieceVec(StairHallMinX, WallBottom, StairHallMinZ));
            k.AllowWallCorner(stairS, stairE, new ZaltaVel.Logic.Build.PieceVec(StairHallMaxX, WallBottom, StairHallMinZ));
            k.AllowWallCorner(stairHall, stairW, new ZaltaVel.Logic.Build.PieceVec(StairHallMinX, WallBottom, ArenaMinZ));
            k.AllowWallCorner(stairHall, stairE, new ZaltaVel.Logic.Build.PieceVec(StairHallMaxX, WallBottom, ArenaMinZ));
            ZaltaVel.Logic.Build.FloorResult stairF = k.Floor(VestibuleFloor, FloorTop, stone);
            k.WideStair50IR(new ZaltaVel.Logic.Build.PieceVec(StairFootX, FloorTop, StairMidZ), new ZaltaVel.Logic.Build.PieceVec(StairTopX, DeckTop, StairMidZ), StairLines, StairSpacing, Stair);
            // This room result covers only X -28 to -19.5, StairFootX plus the wall
            // half-thickness, which is the floor space west of the stair foot. The stair hall's
            // brazier stands on its surface.
            ZaltaVel.Logic.Build.RoomResult stairShell = KitP.Shell50IR(new Rect(StairHallMinX, StairHallMinZ, StairFootX + down, ArenaMinZ), FloorTop, stairF.Surface, down, HallHeight, stone);

            // The grausten deck over the rooms, with the stair opening left out and a rail round
            // three sides of it.
            k.Part = "deck";
            // Deck tiles fill both Deck boxes at DeckTop except where they would cover
            // StairOpening, X 0 to 12, Z -28.5 to -20.5. Rails run along the opening's north,
            // south and west edges. The east edge at X 12, where the stair tops out onto
            // TopLanding, stays open.
            List<ZaltaVel.Logic.Build.PlacedPiece> deckFloors = k.Floors50IR(Deck, DeckTop, Floor4x4, new[] { StairOpening });
            List<ZaltaVel.Logic.Build.PlacedPiece> rail = new List<ZaltaVel.Logic.Build.PlacedPiece>();
            rail.AddRange(k.Railing(new Pc(StairOpening.X0, DeckTop, StairOpening.Z1), new Pc(StairOpening.X1, DeckTop, StairOpening.Z1), Railing));
            rail.AddRange(k.Railing(new Pc(StairOpening.X1, DeckTop, StairOpening.Z0), new Pc(StairOpening.X0, DeckTop, StairOpening.Z0), Railing));
            rail.AddRange(k.Railing(new Pc(StairOpening.X0, DeckTop, StairOpening.Z0), new Pc(StairOpening.X0, DeckTop, StairOpening.Z1), Railing));
            k.Part = string.Empty;

            // Holds the deck tiles so the copy loop can tell them apart from other floor pieces.
            HashSet<ZaltaVel.Logic.Build.PlacedPiece> deckSet = new HashSet<ZaltaVel.Logic.Build.PlacedPiece>(deckFloors);

            foreach (ZaltaVel.Logic.Build.PlacedPiece p in k.Result.Pieces)
            {
                // Deck tiles become Deck, other pieces with the floor role become Grausten, and
                // every other piece becomes Stone. Pitch and roll are zero and scale is 1.
                GiantKind45 kind = deckSet.Contains(p) ? GiantKind45.Deck : p.Role == "floor" ? GiantKind45.Grausten : GiantKind45.Stone;
                l.Add(p.Prefab, kind, p.Pos.X, p.Pos.Y, p.Pos.Z, 0f, p.Yaw, 0f, 1f, p.Part);
            }

            // The door stands at the height DoorStandY gave for the hall floor, with no yaw, and
            // is tagged as part of the shrine.
            l.Add(door, GiantKind45.Door, DoorX, l.DoorY, DoorZ, 0f, 0f, 0f, 1f, "shrine");
            ZaltaVel.Logic.Build.PieceInfo altarB = k.Info(altar);
            // The altar's base rests on the shrine floor, turned 180 degrees. Its footprint goes
            // into shrine.Occupied before the chest markers are asked for in the same room.
            Pc altarAt = new Pc(AltarX, shrine.Surface + altarB.BottomBelowPivot, AltarZ);
            shrine.Occupied.Add(KitP.Footprint(altarB, altarAt, 180f));
            l.Add(altar, GiantKind45.Altar, altarAt.X, altarAt.Y, altarAt.Z, 0f, 180f, 0f, 1f, "shrine");

            // Chests, snapped to a wall face, opening to the room.
            foreach (float bx in ShrineChestX)
            {
                // ChestMarker sets each chest against the shrine's north wall at X -4 and 5, and
                // Rot[1] carries the yaw it chose.
                ZaltaVel.Logic.Layouts47.LayoutMarker47 ck = k.ChestMarker(shrine, ZaltaVel.Logic.Build.Side.PlusZ, bx, ChamberChest);
                l.Add(ChamberChest, GiantKind45.Chest, ck.Pos[0], ck.Pos[1], ck.Pos[2], 0f, ck.Rot[1], 0f, 1f, "shrine");
            }

            // bz holds X positions, -26 and 26, along the hall's north wall. The hall chest also
            // passes HallChestBox as its bounds.
            foreach (float bz in ArenaChestX)
            {
                ZaltaVel.Logic.Layouts47.LayoutMarker47 hk = k.ChestMarker(arena, ZaltaVel.Logic.Build.Side.PlusZ, bz, HallChest, HallChestBox);
                l.Add(HallChest, GiantKind45.Chest, hk.Pos[0], hk.Pos[1], hk.Pos[2], 0f, hk.Rot[1], 0f, 1f, "arena");
            }

            // The two hall chests stand on the deck.
            foreach (float[] hc in HallChests)
            {
                // Y = -HallChestBox.Min.Y = 0.0004 puts the chest's lowest point on the deck top
                // at 0. Each entry holds X, Z and yaw.
                l.Add(HallChest, GiantKind45.Chest, hc[0], -HallChestBox.Min.Y, hc[1], 0f, hc[2], 0f, 1f, "hall");
            }

            foreach (float[] a in HallSpots)
            {
                // Spawn spots carry no rotation. Each group stands on its own floor: deck top,
                // stair hall floor and hall floor, for 4 + 2 + 10 = 16 spots in all.
                l.Add(SpotPrefab, GiantKind45.Spot, a[0], DeckTop, a[1], 0f, 0f, 0f, 1f, "hall");
            }

            foreach (float[] a in VestibuleSpots)
            {
                l.Add(SpotPrefab, GiantKind45.Spot, a[0], stairF.Surface, a[1], 0f, 0f, 0f, 1f, "stair-hall");
            }

            foreach (float[] a in ArenaSpots)
            {
                l.Add(SpotPrefab, GiantKind45.Spot, a[0], arena.Surface, a[1], 0f, 0f, 0f, 1f, "arena");
            }

            // Braziers stand on the floor of their room.
            ZaltaVel.Logic.Build.PieceInfo brazierB = k.Info(Brazier);

            foreach (float[] br in ArenaBraziers)
            {
                // PropPivotY turns each room's floor surface into the brazier pivot height at
                // scale 1. That gives 13 in the hall, 2 in the shrine and 1 in the stair hall.
                l.Add(Brazier, GiantKind45.Light, br[0], KitP.PropPivotY(brazierB, arena.Surface, 1f), br[1], 0f, 0f, 0f, 1f, "arena");
            }

            foreach (float[] br in ShrineBraziers)
            {
                l.Add(Brazier, GiantKind45.Light, br[0], KitP.PropPivotY(brazierB, shrine.Surface, 1f), br[1], 0f, 0f, 0f, 1f, "shrine");
            }

            foreach (float[] br in VestibuleBraziers)
            {
                l.Add(Brazier, GiantKind45.Light, br[0], KitP.PropPivotY(brazierB, stairShell.Surface, 1f), br[1], 0f, 0f, 0f, 1f, "stair-hall");
            }

            // Ground torches on the deck and in the shrine.
            ZaltaVel.Logic.Build.PieceInfo torchB = k.Info(BlueTorch);
            foreach (float[] t in DeckTorches)
            {
                // Deck torches are set so their mesh bottom sits at DeckTop - 0.48, the same limit
                // DeckPropY enforces, without going through DeckPropY. For example, a renderer
                // minimum of -0.1 gives Y = -0.38. Shrine torches stand directly on the shrine
                // surface.
                l.Add(BlueTorch, GiantKind45.Light, t[0], DeckTop - 0.48f - torchB.Renderer.Min.Y, t[1], 0f, 0f, 0f, 1f, "hall");
            }

            foreach (float[] t in ShrineTorches)
            {
                l.Add(BlueTorch, GiantKind45.Light, t[0], shrine.Surface, t[1], 0f, 0f, 0f, 1f, "shrine");
            }

            // Snow and ice on the deck, raised so no mesh shows under it.
            foreach (Loose o in SnowAndIce)
            {
                ZaltaVel.Logic.Build.PieceInfo pb = k.Info(o.Prefab);
                // Every drift and deck ice piece goes through DeckPropY at its own scale, so a
                // single prop whose scaled mesh dips under the deck throws and Build returns no
                // layout. Snow is tagged "snow" and everything else "ice".
                l.Add(o.Prefab, o.Kind, o.X, DeckPropY(pb, o.Scale), o.Z, 0f, o.Yaw, 0f, o.Scale, o.Kind == GiantKind45.Snow ? "snow" : "ice");
            }

            // Arena ice stands on the hall floor.
            foreach (Loose o in ArenaIce)
            {
                ZaltaVel.Logic.Build.PieceInfo pb = k.Info(o.Prefab);
                // Hall ice is lifted onto arena.Surface by PropPivotY at its own scale, with no
                // under-deck test.
                l.Add(o.Prefab, o.Kind, o.X, KitP.PropPivotY(pb, arena.Surface, o.Scale), o.Z, 0f, o.Yaw, 0f, o.Scale, "ice");
            }

            return l;
        }

        /// <summary>Whether a point lies inside the shrine.</summary>
        public static bool InShrine(float x, float z)
        {
            // Strict bounds: points exactly on a wall line, such as Z 44 shared with the hall,
            // count as outside both InShrine and InArena.
            return x > ShrineMinX && x < ShrineMaxX && z > ShrineMinZ && z < ShrineMaxZ;
        }

        public static bool InArena(float x, float z)
        {
            return x > ArenaMinX && x < ArenaMaxX && z > ArenaMinZ && z < ArenaMaxZ;
        }

        /// <summary>The walkable floor of the hall, half a metre inside its walls.</summary>
        public static Rect ArenaClear
        {
            // Each edge moves 1 m inward and WallFace back out, a net 0.5 m. That gives X -31.5 to
            // 31.5 and Z -19.5 to 43.5, an area 63 x 63 m.
            get { return new Rect(ArenaMinX - WallFace + 1f, ArenaMinZ - WallFace + 1f, ArenaMaxX + WallFace - 1f, ArenaMaxZ + WallFace - 1f); }
        }

        /// <summary>The middle third of the hall's walkable floor, away from doors and walls.</summary>
        public static Rect ArenaMiddleThird
        {
            get
            {
                Rect c = ArenaClear;
                // With ArenaClear 63 m each way, a third is 21 m, which gives X -10.5 to 10.5 and
                // Z 1.5 to 22.5.
                float dx = (c.X1 - c.X0) / 3f, dz = (c.Z1 - c.Z0) / 3f;
                return new Rect(c.X0 + dx, c.Z0 + dz, c.X1 - dx, c.Z1 - dz);
            }
        }

        public static bool InStairHall(float x, float z)
        {
            // The north bound is ArenaMinZ, which equals StairHallMaxZ at -20. Strict bounds leave
            // the shared wall line outside.
            return x > StairHallMinX && x < StairHallMaxX && z > StairHallMinZ && z < ArenaMinZ;
        }

        /// <summary>The exterior deck, without the stair opening.</summary>
        public static bool OnDeck(float x, float z)
        {
            // A point counts if either Deck box contains it and the stair opening does not.
            return Deck.Any(r => r.Contains(x, z)) && !StairOpening.Contains(x, z);
        }

        /// <summary>The space inside the ribcage, from the renderer bounds.</summary>
        public static bool InRibcage(float x, float y, float z)
        {
            // Unlike the room tests, the bounds here are inclusive and also test height.
            return x >= RibMinX && x <= RibMaxX && z >= RibMinZ && z <= RibMaxZ
                && y >= RibBottom && y <= RibTop;
        }

        /// <summary>How far a part reaches from its own origin, from the prefab bounds.</summary>
        public static float Reach(string prefab)
        {
            // Fixed radii at scale 1. Any prefab not listed, such as Wall1x1 and so Railing, the
            // torch, brazier, chests and spawner, gets 1.5 m.
            switch (prefab)
            {
                case Drift1: return 5.7f;
                case Drift2: return 4.4f;
                case Drift3: return 3.4f;
                case Drift4: return 4.5f;
                case IcePillar: return 10.7f;
                case IceSpike: return 4.1f;
                case IceSheet: return 3.6f;
                case IceRock: return 26.1f;
                case Ribs: return 15.7f;
                case Sword1: return 16.0f;
                case Skull: return 10.0f;
                case Brain: return 6.2f;
                case Wall4x2: return 4.5f;
                case Wall2x1:
                case Floor2x2: return 2.3f;
                case Floor4x4: return 2.9f;
                case Stair: return 1.8f;
                default: return 1.5f;
            }
        }

        /// <summary>A part's reach at its own scale.</summary>
        public static float Reach(GiantPart45 p)
        {
            // A scale of zero or below counts as 1. For example, an ice pillar at 0.7 reaches 10.7
            // * 0.7 = 7.49 m.
            return Reach(p.Prefab) * (p.Scale > 0 ? p.Scale : 1f);
        }

        /// <summary>The volume the site and all placed parts take up around a point.</summary>
        public static Volume45 VolumeAt(GiantLayout45 l, float x, float y, float z)
        {
            // lo and hi start at 0, so the volume always spans the origin's height. Each site part
            // widens the radius to its farthest XZ corner and lo and hi to its Y bounds. Each
            // layout part then adds its reach around its own position; a part at (30, -16, 40)
            // reaching 4.5 m gives radius 50 + 4.5 = 54.5 and lo -20.5. The result is centred on
            // (x, z), with a 2 m margin on the radius, bottom and top, and heights offset by y.
            float radius = 0f, lo = 0f, hi = 0f;

            foreach (SitePart45 s in Site)
            {
                foreach (float cx in new[] { s.MinX, s.MaxX })
                {
                    foreach (float cz in new[] { s.MinZ, s.MaxZ })
                    {
                        radius = Math.Max(radius, (float)Math.Sqrt(cx * cx + cz * cz));
                    }
                }

                lo = Math.Min(lo, s.MinY);
                hi = Math.Max(hi, s.MaxY);
            }

            foreach (GiantPart45 p in l.Parts)
            {
                float reach = Reach(p);
                float along = (float)Math.Sqrt(p.X * p.X + p.Z * p.Z) + reach;
                if (along > radius)
                {
                    radius = along;
                }

                if (p.Y - reach < lo)
                {
                    lo = p.Y - reach;
                }

                if (p.Y + reach > hi)
                {
                    hi = p.Y + reach;
                }
            }

            return new Volume45(x, z, radius + 2f, y + lo - 2f, y + hi + 2f, Elder);
        }

        /// <summary>Whether a location is a settlement target or a guarded place.</summary>
        public static bool Guarded(string location)
        {
            // True when WorldGen43b maps the location to any guard target other than None, or
            // reports it as a guarded place.
            return ZaltaVel.Logic.Settlements43.WorldGen43b.TargetOf(location) != ZaltaVel.Logic.Settlements43.GuardTarget43b.None
                || ZaltaVel.Logic.Settlements43.WorldGen43b.IsGuardedPlace(location);
        }

        /// <summary>Whether a spot falls inside the guard radius of any centre.</summary>
        public static bool RefuseSpot(float x, float z, IList<ZaltaVel.Logic.Settlements43.GuardSpot43b> spots, float guard)
        {
            // A null list, or a guard that is zero, negative or NaN, refuses nothing. Squared
            // distances are compared with guard squared. With guard 300, a centre 200 m east and
            // 250 m north gives 40000 + 62500 = 102500, not below 90000, so the spot passes. A
            // spot exactly on the radius also passes, and the first centre found inside ends the
            // search.
            if (spots == null || !(guard > 0f))
            {
                return false;
            }

            float reach = guard * guard;
            for (int i = 0; i < spots.Count; i++)
            {
                float dx = spots[i].X - x, dz = spots[i].Z - z;
                if (dx * dx + dz * dz < reach)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The requested maximum distance, at least the minimum plus the guard distance.</summary>
        public static float MaxDistance(float min, float max)
        {
            // For example, min 9000 and max 9100 give 9300, while a max of 10050 is kept.
            return Math.Max(max, min + DefaultGuardDistance);
        }

        /// <summary>The digsite's own objects that are removed.</summary>
        public static readonly string[] SiteRemoved = new[] { "Spawner_Tick", "MIST AREA" };

        /// <summary>The vanilla parts of the site: the ribs, the skull, the brain and the sword.</summary>
        public static readonly SitePart45[] Site = new[]
        {
            new SitePart45(Ribs, 0f, -1.26f, -7.62f, 0f, 180f, 0f, RibMinX, RibBottom, RibMinZ, RibMaxX, RibTop, RibMaxZ),
            new SitePart45(Skull, 1.95f, -1.96f, 10.36f, 340.4751f, 190.2489f, 348.2279f, -6.0324f, -6.5671f, 0.9737f, 8.3490f, 11.7270f, 21.9301f),
            new SitePart45(Brain, 1.95f, -1.96f, 10.36f, 340.4751f, 190.2489f, 348.2279f, -3.3426f, -4.3136f, 8.7989f, 6.6948f, 7.8228f, 20.2715f),
            new SitePart45(Sword1, 0.39f, 2.42f, -13.38f, 349.4818f, 274.4878f, 15.6136f, -0.9920f, -2.2950f, -20.9649f, 3.4859f, 17.6590f, -8.9301f),
        };

        /// <summary>
        /// Prefab names the layout refers to: the site location, its four parts, and the ice, snow,
        /// stone, light, chest and spawner prefabs named above.
        /// </summary>
        public static readonly string[] VanillaNames = new[]
        {
            "Mistlands_Giant1", Ribs, Skull, Brain, Sword1,
            Drift1, Drift2, Drift3, Drift4, IcePillar, IceSpike, IceSheet,
            IceRock, Wall4x2, Wall2x1, Wall1x1, Floor2x2, Floor4x4, Stair, BlueTorch, Brazier, ChamberChest, HallChest, SpotPrefab,
        };

        /// <summary>The deck over the rooms.</summary>
        public static readonly Rect[] Deck =
        {
            new Rect(-36f, -32.5f, 36f, 47.5f),
            new Rect(-12f, 47.5f, 12f, 55.5f),
        };

        /// <summary>The opening in the deck over the head of the stair.</summary>
        public static readonly Rect StairOpening = new Rect(0f, StairHallMinZ + 0.5f, StairTopX, ArenaMinZ - 0.5f);

        // The floors of the new rooms.
        public static readonly Rect ArenaFloor = new Rect(ArenaMinX, ArenaMinZ, ArenaMaxX, ArenaMaxZ);
        /// <summary>
        /// Build lays the shrine floor from this box: 16 m wide, X -8 to 8, over the shrine's Z
        /// range.
        /// </summary>
        public static readonly Rect ShrineFloor = new Rect(-8f, ShrineMinZ, 8f, ShrineMaxZ);
        /// <summary>
        /// The stair hall floor runs from its west wall at X -28 to -16, and from Z -32 to the
        /// hall's south wall. The two vestibule spots stand on its surface.
        /// </summary>
        public static readonly Rect VestibuleFloor = new Rect(StairHallMinX, -32f, -16f, ArenaMinZ);
        public static readonly Rect WayIn = new Rect(-4f, -20.5f, StairHallMaxX, -16f);
        /// <summary>
        /// The strip between the stair's top at X 12 and the stair hall's east wall at 16, inset
        /// 0.5 m from the hall's north and south walls like StairOpening.
        /// </summary>
        public static readonly Rect TopLanding = new Rect(StairTopX, StairHallMinZ + 0.5f, StairHallMaxX, ArenaMinZ - 0.5f);

        /// <summary>Spawn spots on the deck.</summary>
        public static readonly float[][] HallSpots =
        {
            new[] { -5f, -7.5f },
            new[] { 5f, -7.5f },
            new[] { -5.5f, -12f },
            new[] { 5.5f, -12f },
        };

        /// <summary>Spawn spots in the stair hall.</summary>
        public static readonly float[][] VestibuleSpots = { new[] { -25.5f, -26.5f }, new[] { -22f, -26.5f } };

        /// <summary>
        /// Ten hall spots: three along each side wall at X ±26.5, two near the north wall at Z 38.5
        /// and two near the south wall at Z -14.5. Build stands them on arena.Surface.
        /// </summary>
        public static readonly float[][] ArenaSpots =
        {
            new[] { -26.5f, -10f }, new[] { -26.5f, 8f }, new[] { -26.5f, 26f },
            new[] { 26.5f, -10f }, new[] { 26.5f, 8f }, new[] { 26.5f, 26f },
            new[] { -12f, 38.5f },
            new[] { 13f, 38.5f },
            new[] { -8f, -14.5f }, new[] { 9f, -14.5f },
        };

        /// <summary>The hall's two chests on the deck, with their yaw.</summary>
        public static readonly float[][] HallChests = { new[] { -5.5f, -1.5f, 90f }, new[] { 6.5f, -1.5f, 270f } };

        /// <summary>The arena chests, snapped to its north wall.</summary>
        public static readonly float[] ArenaChestX = new[] { -26f, 26f };

        /// <summary>The shrine chests, snapped to its north wall.</summary>
        public static readonly float[] ShrineChestX = new[] { -4f, 5f };

        /// <summary>The bounds of the hall chest.</summary>
        public static readonly ZaltaVel.Logic.Build.PieceBox HallChestBox = new ZaltaVel.Logic.Build.PieceBox(new ZaltaVel.Logic.Build.PieceVec(-1.0092f, -0.0004f, -0.4430f), new ZaltaVel.Logic.Build.PieceVec(1.0092f, 0.6454f, 0.4246f));

        /// <summary>The hall's braziers: three along each side wall, three along the south wall and
        /// four along the north wall.</summary>
        public static readonly float[][] ArenaBraziers =
        {
            new[] { -29.9f, -6f }, new[] { -29.9f, 12f }, new[] { -29.9f, 30f },
            new[] { 29.9f, -6f }, new[] { 29.9f, 12f }, new[] { 29.9f, 30f },
            new[] { -18f, -17.9f }, new[] { 0f, -17.9f }, new[] { 18f, -17.9f },
            new[] { -18f, 41.9f }, new[] { -3.5f, 41.9f }, new[] { 4.5f, 41.9f }, new[] { 18f, 41.9f },
        };

        /// <summary>
        /// The two shrine braziers sit either side of the shrine's centre line X 0.5, at -5.5 and
        /// 6.5.
        /// </summary>
        public static readonly float[][] ShrineBraziers = { new[] { -5.5f, 46.2f }, new[] { 6.5f, 46.2f } };

        /// <summary>
        /// A single brazier in the stair hall's north-west corner, set on the stair shell's
        /// surface.
        /// </summary>
        public static readonly float[][] VestibuleBraziers = { new[] { -26.4f, -21.6f } };

        /// <summary>
        /// Also symmetric about X 0.5, standing directly on shrine.Surface.
        /// </summary>
        public static readonly float[][] ShrineTorches = { new[] { -2.5f, 47f }, new[] { 3.5f, 47f } };

        /// <summary>
        /// Two torches at X 17.5, beside the stair hall's east end, and two at Z -15.5 either side
        /// of X 0. Build sets all four so their mesh bottom meets the same deck limit.
        /// </summary>
        public static readonly float[][] DeckTorches = { new[] { 17.5f, -21.5f }, new[] { 17.5f, -27.5f }, new[] { -4f, -15.5f }, new[] { 4f, -15.5f } };

        /// <summary>The snow drifts and ice on the deck.</summary>
        private static readonly Loose[] SnowAndIce =
        {
            L(Drift1, GiantKind45.Snow, -11.5f, -11f, 90f, 1.5f), L(Drift1, GiantKind45.Snow, 11.5f, -9f, 270f, 1.5f),
            L(Drift1, GiantKind45.Snow, -11.5f, 0.5f, 90f, 1.5f), L(Drift1, GiantKind45.Snow, 11.5f, 1.5f, 270f, 1.5f),
            L(Drift1, GiantKind45.Snow, -9.5f, 12f, 90f, 1.2f), L(Drift1, GiantKind45.Snow, 11f, 14f, 270f, 1.2f),
            L(Drift4, GiantKind45.Snow, 2f, 23f, 0f, DeckDrift4),

            L(Drift2, GiantKind45.Snow, -8f, -20.5f, 0f, 1.2f), L(Drift2, GiantKind45.Snow, -10.5f, -15f, 90f, 1.2f),
            L(Drift3, GiantKind45.Snow, -5f, 4.5f, 22.5f, DeckDrift3), L(Drift3, GiantKind45.Snow, 3.5f, 5f, 202.5f, DeckDrift3),

            L(Drift1, GiantKind45.Snow, -30f, 18f, 90f, 1.5f), L(Drift1, GiantKind45.Snow, 30f, HallHeight + 6f, 270f, 1.5f),

            L(Drift1, GiantKind45.Snow, -22f, 40f, 0f, 1.5f), L(Drift1, GiantKind45.Snow, 22f, 38f, 180f, 1.5f),
            L(Drift4, GiantKind45.Snow, -26f, 6f, 45f, DeckDrift4), L(Drift4, GiantKind45.Snow, 26f, 8f, 315f, DeckDrift4),

            L(Drift4, GiantKind45.Snow, -18f, 30f, 0f, DeckDrift4), L(Drift4, GiantKind45.Snow, 18f, 30f, 0f, DeckDrift4),

            L(IcePillar, GiantKind45.Ice, -15.5f, -6f, 90f, IcePillarScale), L(IcePillar, GiantKind45.Ice, 15.5f, -4f, 270f, IcePillarScale),
            L(IcePillar, GiantKind45.Ice, -13f, 16f, 67.5f, IcePillarScale), L(IcePillar, GiantKind45.Ice, 13f, 15f, 292.5f, IcePillarScale),
            L(IcePillar, GiantKind45.Ice, -30f, 40f, 45f, IcePillarScale), L(IcePillar, GiantKind45.Ice, 30f, 42f, 315f, IcePillarScale),
            L(IcePillar, GiantKind45.Ice, -28f, -27f, 135f, IcePillarScale), L(IcePillar, GiantKind45.Ice, 29f, -24f, 225f, IcePillarScale),

            L(IceSpike, GiantKind45.Ice, -9.5f, -19f, 0f, 1.5f), L(IceSpike, GiantKind45.Ice, 20f, -17f, 45f, 1.5f),
            L(IceSpike, GiantKind45.Ice, -13f, 7f, 90f, 1.5f), L(IceSpike, GiantKind45.Ice, 13.5f, 8f, 135f, 1.5f),
            L(IceSpike, GiantKind45.Ice, -6f, 19f, 202.5f, 1.5f), L(IceSpike, GiantKind45.Ice, 7f, 21f, 292.5f, 1.5f),
            L(IceSpike, GiantKind45.Ice, -22f, -30f, 0f, 1.5f), L(IceSpike, GiantKind45.Ice, 32f, 8f, 67.5f, 1.5f),
            L(IceSpike, GiantKind45.Ice, -33f, 4f, 157.5f, 1.5f),

            L(IceSheet, GiantKind45.Ice, -12f, -26f, 22.5f, 1f), L(IceSheet, GiantKind45.Ice, 24f, -14f, 337.5f, 1f),
            L(IceSheet, GiantKind45.Ice, -2f, 32f, 45f, 1f),
        };

        /// <summary>
        /// Placed on the hall floor by PropPivotY at ArenaIceScale or 1.5. Pillars flank the
        /// passage and the door at Z -18 and 42, 2 m inside the south and north walls, and spikes
        /// stand near the four corners.
        /// </summary>
        private static readonly Loose[] ArenaIce =
        {
            // Ice pillars along the side walls and either side of the passage and the door.
            L(IcePillar, GiantKind45.Ice, -30f, 3f, 90f, ArenaIceScale), L(IcePillar, GiantKind45.Ice, -30f, 21f, 90f, ArenaIceScale),
            L(IcePillar, GiantKind45.Ice, 30f, 3f, 270f, ArenaIceScale), L(IcePillar, GiantKind45.Ice, 30f, 21f, 270f, ArenaIceScale),
            L(IcePillar, GiantKind45.Ice, -9f, ArenaMinZ + 2f, 0f, ArenaIceScale), L(IcePillar, GiantKind45.Ice, 9f, ArenaMinZ + 2f, 0f, ArenaIceScale),
            L(IcePillar, GiantKind45.Ice, -11f, ArenaMaxZ - 2f, 180f, ArenaIceScale), L(IcePillar, GiantKind45.Ice, 11.5f, ArenaMaxZ - 2f, 180f, ArenaIceScale),

            L(IceSpike, GiantKind45.Ice, -29.5f, ArenaMinZ + 2.5f, 0f, 1.5f), L(IceSpike, GiantKind45.Ice, 29.5f, ArenaMinZ + 2.5f, 90f, 1.5f),
            L(IceSpike, GiantKind45.Ice, -29.5f, ArenaMaxZ - 2.5f, 180f, 1.5f), L(IceSpike, GiantKind45.Ice, 29.5f, ArenaMaxZ - 2.5f, 270f, 1.5f),
        };

        /// <summary>The terrain pits under the rooms, each a metre wider than its room.</summary>
        public static readonly Rect[] PitRects =
        {
            // Under the hall.
            new Rect(ArenaMinX - 1f, ArenaMinZ - 1f, ArenaMaxX + 1f, ArenaMaxZ + 1f),

            // Under the shrine.
            new Rect(ShrineMinX - 1f, ShrineMinZ, ShrineMaxX + 1f, ShrineMaxZ + 1f),

            // Under the stair hall.
            new Rect(StairHallMinX - 1f, StairHallMinZ - 1f, StairHallMaxX + 1f, ArenaMinZ),
        };
    }
}
