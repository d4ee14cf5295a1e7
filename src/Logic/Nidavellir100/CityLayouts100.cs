/*
 * Builds the nine scenery layouts of an underground city as LayoutFile47 objects, and names what
 * each one shows. Build picks a level method by name. Each method makes its own Kit over the
 * shared Catalogue, sets kit.Part before each group of pieces, and lays floors, walls, stairs,
 * markers and lights from the rectangles and heights in CityPlan100, using the helpers further
 * down. Finish is always the last step: it wraps the kit's result into a file and marks every
 * piece so it will not collapse. Nothing mutable is shared between layouts except the Kit in hand,
 * so layouts can be built in any order. The well railings do depend on the spiral stair, which
 * Arrival rebuilds on a throwaway kit for each level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// P-VAMP-100: the layouts of Nidavellir. City frame: x, z from the footprint's centre
    /// (the zone's corner nearest the Great Gate, City100.Origin), y = height - 4,000 m; every piece
    /// is scenery at 4,000 m + y on every machine (no network object, no wear; the spots the NPC
    /// logic needs are markers in the layouts).
    ///
    /// The levels (CityPlan100): the upper city (gate hall, market, Hall of Ancestors)
    /// with the passages to the cave ramp, the lower city (the living halls: the ring hall with
    /// the well, six house halls and the feast hall round it; the forge-deep: the lake stair with
    /// the quay, the pier, the lake bed and the cavern round the water) with its passages, the cave
    /// ramp (nidavellir-ramp), the shaft (nidavellir-shaft), two ceiling layouts and the mines
    /// (MineLayouts100): the stairs join the levels, so the whole inside is closed with a black
    /// marble ceiling. Every fittable piece is by name (Kit); props are placed by name as scenery.
    /// </summary>
    public static class CityLayouts100
    {
        /// <summary>
        /// Every entry needs a case in Build, or Build throws for it, and a case in Shows, or its
        /// photo note gets an empty description. All builds them in exactly this order.
        /// </summary>
        public static readonly string[] Names = { "nidavellir-city", "nidavellir-market",
            "nidavellir-living", "nidavellir-forge", "nidavellir-shaft", "nidavellir-ramp",
            "nidavellir-roofs-upper", "nidavellir-roofs-lower", "nidavellir-mines" };

        /// <summary>
        /// Finish writes this one radius into every file, whatever the size of the level inside it.
        /// </summary>
        public const float Radius = 91f;

        /// <summary>
        /// Prefab names passed as strings. Lantern poles light the gate hall, market, ring hall,
        /// houses and quay. Braziers light the Hall of Ancestors and the forge-deep. WellRailing
        /// uses the fence, the wide stairs use the stair piece, and the king pillars and pier
        /// pillars use the column.
        /// </summary>
        public const string LanternPole = "piece_dvergr_lantern_pole";
        public const string Brazier = "piece_brazierfloor01";
        public const string Fence = "stone_fence";
        public const string Stair = "blackmarble_stair";
        /// <summary>Black marble floor tile.</summary>
        public const string CeilingTile = "blackmarble_floor";
        /// <summary>The floor and ceiling of Dark Lake and its cavern: rock.</summary>
        public const string RockCeilingTile = "Piece_grausten_floor_4x4";
        public const string Column = "blackmarble_column_2";
        /// <summary>
        /// Short description of each layout, used only in the photo note Finish appends. Any name
        /// not listed gets the empty string rather than an error.
        /// </summary>
        public static string Shows(string name)
        {
            switch (name)
            {
                case "nidavellir-city": return "the gate hall (4,100 m)";
                case "nidavellir-market": return "the market and the Hall of Ancestors (4,078 m)";
                case "nidavellir-living": return "the living halls (4,056 m)";
                case "nidavellir-forge": return "the forge-deep (4,030 m) and the Dark Lake (4,026 m)";
                case "nidavellir-shaft": return "the stair shaft (4,030 - 4,100 m)";
                case "nidavellir-ramp": return "the cave ramp (4,030 - 4,100 m)";
                case "nidavellir-roofs-upper": return "the ceilings of the gate hall, market, Hall of Ancestors and cave ramp";
                case "nidavellir-roofs-lower": return "the ceilings of the living halls, forge-deep and Dark Lake";
                case "nidavellir-mines": return "the show forge in the forge-deep and the two mines under the city, 4,010 - 4,034 m";
                default: return "";
            }
        }

        // Garlic: the two wreaths beside the gate hall's inside door.
        public const float GarlicX = 4.5f;
        /// <summary>The wreath's height over the floor.</summary>
        public const float WreathHeight = 2.5f;
        /// <summary>
        /// Taken off the gate hall's Z1 line together with a further 0.5 m to give the wreath's z,
        /// so the wreath stands at Z1 - 0.646.
        /// </summary>
        public const float WreathBack = 0.146f;
        /// <summary>
        /// Prefix of the per-king part names: king 3's column, head marker and plate go in part
        /// "kings#3".
        /// </summary>
        public const string KingPart = "kings#";

        /// <summary>
        /// Shorthands for the two wall materials: black marble for the halls, grausten rock for the
        /// lake cavern and the ramp cavern.
        /// </summary>
        private static KitMaterial BM { get { return KitMaterials.BlackMarble; } }
        private static KitMaterial Rock { get { return KitMaterials49A.GraustenCity; } }

        /// <summary>Any one layout by name.</summary>
        public static LayoutFile47 Build(Catalogue cat, string name)
        {
            // Each branch starts a fresh Kit, so building one layout never adds pieces to another.
            switch (name)
            {
                case "nidavellir-city": return GateHall(cat);
                case "nidavellir-market": return MarketLevel(cat);
                case "nidavellir-living": return LivingLevel(cat);
                case "nidavellir-forge": return ForgeLevel(cat);
                case "nidavellir-shaft": return Shaft(cat);
                case "nidavellir-ramp": return Ramp(cat);
                case "nidavellir-roofs-upper": return RoofsUpper(cat);
                case "nidavellir-roofs-lower": return RoofsLower(cat);
                case "nidavellir-mines": return MineLayouts100.Mines(cat);
            }
            // Reached for any name outside the switch, including null and the empty string.
            throw new ArgumentException("not a city layout: " + name);
        }

        /// <summary>
        /// One Build call per entry of Names, in order. The first unknown name would throw before
        /// any list is returned.
        /// </summary>
        public static List<LayoutFile47> All(Catalogue cat) { return Names.Select(n => Build(cat, n)).ToList(); }

        public static LayoutFile47 GateHall(Catalogue cat)
        {
            // The gate hall is the top level: its floor sits at GateY, where the spiral stair
            // ends.
            var kit = new Kit(cat);
            var y = CityPlan100.GateY;
            kit.Part = "anchor#gatehall";
            // A 14 m high hall with one doorway, in the +X wall at z = 0, toward the passage. The
            // well rectangle is handed to Room here as well; it is the same rectangle FreeHall
            // cuts from the lower floors.
            kit.Room(CityPlan100.GateHall, y, 14f, BM, new[] { Doorway(Side.PlusX, 0f) }, true, null, new[] { CityPlan100.Well }, null);
            // The inside door's marker stands 1.5 m above the floor at z = 11 with yaw 180, which
            // faces -z by the yaw table that DoorYaw and DoorDir share.
            kit.Marker("gateway", new PieceVec(0f, y + 1.5f, 11f), 180f, "gate-in");
            // Guard and garlic spots sit near the inside door (z 9 and 10) and face -z. The two
            // rune spots face +z from z = -8 near the side walls.
            var marks = new List<Mark100> { new Mark100(-3f, 9f, 180f, "guard:hall-1"), new Mark100(3f, 9f, 180f, "guard:hall-2"),
                new Mark100(-GarlicX, 10f, 180f, "garlic:1"), new Mark100(GarlicX, 10f, 180f, "garlic:2"),
                new Mark100(-14f, -8f, 0f, "rune:1"), new Mark100(14f, -8f, 0f, "rune:2") };
            // Marker spots go at floor height y. Their data strings are what later stages look up.
            Spots(kit, y, marks);
            kit.Part = "gatehall-archers";
            var hall = CityPlan100.GateHall;
            // The west deck is given from Z1 to Z0 and the east deck from Z0 to Z1, so the two
            // decks run the walls in opposite senses. Each result's Posts[0] and Facing are used
            // again for the archer markers and for the lights' avoid list.
            var archerW = kit.ArcherPlatform54_3(new PieceVec(hall.X0, y, hall.Z1), new PieceVec(hall.X0, y, hall.Z0), 4f);
            var archerE = kit.ArcherPlatform54_3(new PieceVec(hall.X1, y, hall.Z0), new PieceVec(hall.X1, y, hall.Z1), 18f);
            kit.Marker("gateway", archerW.Posts[0], archerW.Facing, "archer:1");
            kit.Marker("gateway", archerE.Posts[0], archerE.Facing, "archer:2");
            kit.Part = "gatehall-garlic";
            // One wreath at each of x = ±GarlicX, 2.5 m up, yaw 270, with the wall offset from
            // WreathBack.
            foreach (var gx in new[] { -GarlicX, GarlicX })
                kit.PlaceAt("VG_GarlicWreath",
                    new PieceVec(gx, y + WreathHeight, hall.Z1 - 0.5f - WreathBack), 270f, "decoration", "wreath", -1);
            // The rune stones go on exactly the rune marker spots. Decos always gives them yaw 0.
            Decos(kit, y, new[] { new Mark100(-14f, -8f, 0f, "dverger_guardstone"), new Mark100(14f, -8f, 0f, "dverger_guardstone") });
            kit.Part = "gatehall-well";
            // The railing's gap depends on where the spiral stair arrives at GateY, which
            // WellRailing recomputes by rebuilding the stair.
            WellRailing(kit, cat, y);
            kit.Part = "anchor#passage-gatehall";
            // First throws if CityPlan100 lists no passage whose Level is "gatehall".
            Passage(kit, CityPlan100.Passages().First(p => p.Level == "gatehall"));
            kit.Part = "gatehall-lights";
            // Spots the lights must keep 2.5 m from. These are every marker, four spots per archer
            // post at that post's x with z = 4, 6, 8 and 10, and the inside door at (0, 11). A
            // post at x = -20, for example, adds (-20, 4), (-20, 6), (-20, 8) and (-20, 10).
            var avoid = marks.Select(m => new Spot100(m.X, m.Z)).Concat(
                new[] { archerW.Posts[0], archerE.Posts[0] }.SelectMany(
                    p => new[] { 4f, 6f, 8f, 10f }.Select(d => new Spot100(p.X, d)))).Concat(new[] { new Spot100(0f, 11f) });
            HallLights(kit, CityPlan100.GateHall, y, LanternPole, well: true, avoid: avoid);
            // These two poles flank the inside door and are placed directly, so they skip
            // HallLights' clearance checks.
            kit.Light(LanternPole, new PieceVec(-6f, y, 10.5f));
            kit.Light(LanternPole, new PieceVec(6f, y, 10.5f));
            return Finish(kit, "nidavellir-city",
                "P-VAMP-100 stage 1 + 2: Nidavellir under the mountain (S66, option A), the gate hall level. City frame: x, z from the footprint's centre (the zone corner nearest the Great Gate, City100.Origin), y = height - 4,000 m. Built at 4,000 m + y as plain scenery on every machine (no network object, no wear).",
                "Stage 2: the gate hall (40 x 24 x 14 m) round the stair shaft's well (railing, a gap where the stair arrives), the passage east to the cave ramp, lantern poles about every 10 m (N18 A). The ceiling is in nidavellir-roofs-upper. Stage 1's way out (exit) is gone: the stairs join the levels now.",
                "Gateway markers: gate-in = the inside door (stage 1); guard:hall-1/2, archer:1/2, garlic:1/2, rune:1/2 = spots for stage 3 (N13 A, N15 A).",
                "Stage 3: the archers' two decks (wood, Kit.ArcherPlatform54_3) on the west and east walls with archer:1/2 on their first tile; two garlic wreaths (VG_GarlicWreath) on the north wall beside the inside door; the Dvergr rune stones (deco:dverger_guardstone) at the rune spots. The game gives the wreaths the garlic aura and the rune stones the consecrated font's holy aura (scenery that counts as placed). The guards, watchmen and archers are network objects the server makes at their markers.");
        }

        public static LayoutFile47 MarketLevel(Catalogue cat)
        {
            var kit = new Kit(cat);
            // The market floor is at MarketY. Shows gives 4,078 m, so y = 78 in the city frame.
            var y = CityPlan100.MarketY;
            var ancestors = CityPlan100.Ancestors;
            kit.Part = "anchor#market";
            // A 12 m high hall with doorways at z = 0 in both its -X wall (toward the Hall of
            // Ancestors) and its +X wall (toward the passage).
            kit.Room(CityPlan100.Market, y, 12f, BM,
                new[] { Doorway(Side.MinusX, 0f), Doorway(Side.PlusX, 0f) }, true, null, new[] { CityPlan100.Well }, null);
            // The Hall of Ancestors, a box off the market's west wall (City100.AncestorsBox):
            kit.Part = "anchor#ancestors";
            kit.Floor(ancestors, y, BM);
            kit.Wall(new PieceVec(ancestors.X0, y, ancestors.Z0), new PieceVec(ancestors.X1, y, ancestors.Z0), 14f, BM);           // the north wall
            kit.Wall(new PieceVec(ancestors.X1, y, ancestors.Z1), new PieceVec(ancestors.X0, y, ancestors.Z1), 14f, BM);           // the south wall
            kit.Wall(new PieceVec(ancestors.X0, y, ancestors.Z1), new PieceVec(ancestors.X0, y, ancestors.Z0), 14f, BM);           // the west wall
            // The east side of the Hall of Ancestors gets only a 2 m strip, from 12 m to 14 m up.
            // That covers the gap between the market's 12 m height and this hall's 14 m; below the
            // strip the side is left open toward the market.
            kit.Wall(new PieceVec(ancestors.X1, y + 12f, ancestors.Z0), new PieceVec(ancestors.X1, y + 12f, ancestors.Z1), 2f,
                BM);                                                                                                                // above the doorway

            // The rows at z = -12 face yaw 0 (+z) and the rows at z = 12 face yaw 180 (-z), so the
            // stalls face across the hall. The statues stand in two rows at z = ±5.5 and face each
            // other.
            var marks = new List<Mark100>
            {
                new Mark100(12f, -11f, 0f, "trader"), new Mark100(-12f, -13f, 0f, "board"), new Mark100(-12f, 12f, 180f, "seer"),
                new Mark100(16f, 12f, 180f, "chest"),
                new Mark100(4f, -12f, 0f, "stall:1"), new Mark100(-4f, -12f, 0f, "stall:2"),
                new Mark100(4f, 12f, 180f, "stall:3"), new Mark100(-4f, 12f, 180f, "stall:4"),
                new Mark100(-50f, 0f, 90f, "lectern"),
                new Mark100(-32f, -5.5f, 0f, "statue:1"), new Mark100(-40f, -5.5f, 0f, "statue:2"), new Mark100(-48f, -5.5f, 0f, "statue:3"),
                new Mark100(-32f, 5.5f, 180f, "statue:4"), new Mark100(-40f, 5.5f, 180f, "statue:5"), new Mark100(-48f, 5.5f, 180f, "statue:6")
            };
            Spots(kit, y, marks);
            // Written with the literal height 78, not y. x = -40 lies midway between the statue
            // rows, and HallLights keeps lights off that spot too.
            kit.Marker("gateway", new PieceVec(-40f, 78f, 0f), 90f, "ancestors-spawn");
            // A crate and a barrel 8.5 m off the axis, each beside a stall pair. Their spots are
            // kept free of lights below.
            Decos(kit, y, new[] { new Mark100(8.5f, -12f, 0f, "dvergrprops_crate"), new Mark100(-8.5f, 12f, 0f, "dvergrprops_barrel") });
            // The six kings: a 3 m black marble column at each statue spot, the
            // head on it (deco:<Head>), the name plate on the column's face (the game writes it).
            foreach (var king in People100.Kings)
            {
                // First throws unless each king's N matches a "statue:N" mark, so kings must be
                // numbered 1 to 6.
                var m = marks.First(x => x.Data == "statue:" + king.N);
                kit.Part = KingPart + king.N;
                kit.Pillar(new PieceVec(m.X, y, m.Z), 3f, Column);
                // The head marker sits on the column's top, 3 m above the floor, and takes the
                // statue's yaw.
                kit.Marker("gateway", new PieceVec(m.X, y + 3f, m.Z), m.Yaw, "deco:" + king.Head);
                // The unit vector the statue faces. Yaw 0 leaves (0, 0, 1) unchanged, and yaw 180
                // gives roughly (0, 0, -1).
                var outward = KitMath.Rot(new PieceVec(0f, 0f, 1f), m.Yaw);
                const float PlateGap = 1.02f;   // the plate's distance from the column's centre
                // The plate goes 1.02 m out along that vector at half the column's height, rounded
                // to 3 decimals to drop tiny residues from the rotation. For statue:1 at (-32,
                // -5.5), yaw 0, that puts the plate at (-32, y + 1.5, -4.48).
                kit.PlaceAt("sign",
                    new PieceVec(m.X + (float)Math.Round(outward.X * PlateGap, 3), y + 1.5f,
                        m.Z + (float)Math.Round(outward.Z * PlateGap, 3)), m.Yaw, "plate", "plate", -1);

            }

            kit.Part = "market-well";
            WellRailing(kit, cat, y);
            kit.Part = "anchor#passage-market";
            Passage(kit, CityPlan100.Passages().First(p => p.Level == "market"));
            kit.Part = "market-lights";
            // The avoid list holds every marker, the middle of the Hall of Ancestors at (-40, 0)
            // and the two props.
            var avoid = marks.Select(m => new Spot100(m.X, m.Z)).Concat(new[] { new Spot100(-40f, 0f), new Spot100(8.5f, -12f), new Spot100(-8.5f, 12f) }).ToList();
            HallLights(kit, CityPlan100.Market, y, LanternPole, well: true, avoid: avoid);
            // Both HallLights calls copy avoid rather than add to it, so the braziers keep clear
            // of the markers but not of the market's poles.
            HallLights(kit, ancestors, y, Brazier, well: false, avoid: avoid); // braziers in the Hall of Ancestors
            return Finish(kit, "nidavellir-market",
                "P-VAMP-100 stage 2: the market level (4,078 m): the market (48 x 32 x 12 m) round the stair shaft's well and the Hall of Ancestors (28 x 16 x 14 m, City100.AncestorsBox) off its west wall through a 4 m doorway; the passage east to the cave ramp. City frame as nidavellir-city. Plain scenery.",
                "Gateway markers for stage 3: trader, board, seer, chest, stall:1-4 (the market), lectern, statue:1-6 (the kings' heads on columns, N22 A), ancestors-spawn (City100's spawn spot: new Dvergar and Dvergar without a bed wake here). deco:dvergrprops_* = Dvergr props placed by name as scenery.",
                "Lights (N18 A): lantern poles about every 10 m in the market, braziers in the Hall of Ancestors. Ceilings in nidavellir-roofs-upper.",
                "Stage 3 (N22 A, N23 A): the six kings: a 3 m black marble column at each statue spot with a big carved head on top (deco:blackmarble_head_big01/02, by name) and a name plate (sign, parts kings#1..6; the game writes the king's name, a draft placeholder). The trader, board, seer, drop chest, codex lectern and the heart are network objects the server makes at their markers.");
        }

        public static LayoutFile47 LivingLevel(Catalogue cat)
        {
            var kit = new Kit(cat);
            // The living halls level, with its floor at LivingY.
            var y = CityPlan100.LivingY;
            // Wall height shared by every living-level wall. RoofsLower repeats it as LivingY + 8.
            const float h = 8f;
            var ring = CityPlan100.Ring;
            var openings = new List<RoomOpening>();
            // One doorway per house, on the ring wall its RingSide names, centred at its At
            // coordinate.
            foreach (var house in CityPlan100.Houses) openings.Add(Doorway(house.RingSide, house.At));
            // Two more doorways: one in the ring's Z0 wall at x = -12, and one in its X1 wall at z
            // = 0 toward the passage.
            openings.Add(Doorway(Side.MinusZ, -12f));
            openings.Add(Doorway(Side.PlusX, 0f));
            kit.Part = "anchor#ring";
            // The ring hall's floor keeps the well open, and its four walls carry every doorway
            // gathered above.
            FreeHall(kit, ring, y, h, openings, new[] { CityPlan100.Well });
            kit.Part = "anchor#north";
            // The north block runs across the ring's full width, from its Z1 wall out to z = 28.
            // Three outer walls enclose it, and the two walls at x = -8 and x = 8 split it into
            // three rooms.
            kit.Floor(new KitRect(ring.X0, ring.Z1, ring.X1, 28f), y, BM);
            kit.Wall(new PieceVec(ring.X0, y, 28f), new PieceVec(ring.X0, y, ring.Z1), h, BM);
            kit.Wall(new PieceVec(ring.X1, y, 28f), new PieceVec(ring.X0, y, 28f), h, BM);
            kit.Wall(new PieceVec(ring.X1, y, ring.Z1), new PieceVec(ring.X1, y, 28f), h, BM);
            kit.Wall(new PieceVec(-8f, y, ring.Z1), new PieceVec(-8f, y, 28f), h, BM);
            kit.Wall(new PieceVec(8f, y, ring.Z1), new PieceVec(8f, y, 28f), h, BM);
            kit.Part = "anchor#west";
            // The west block runs from x = -36 to the ring's X0 wall. The wall at z = 0 splits it
            // into two rooms.
            kit.Floor(new KitRect(-36f, ring.Z0, ring.X0, ring.Z1), y, BM);
            kit.Wall(new PieceVec(ring.X0, y, ring.Z1), new PieceVec(-36f, y, ring.Z1), h, BM);
            kit.Wall(new PieceVec(-36f, y, ring.Z1), new PieceVec(-36f, y, ring.Z0), h, BM);
            kit.Wall(new PieceVec(-36f, y, ring.Z0), new PieceVec(ring.X0, y, ring.Z0), h, BM);
            kit.Wall(new PieceVec(-36f, y, 0f), new PieceVec(ring.X0, y, 0f), h, BM);
            var feast = CityPlan100.Feast;
            // Houses[5] is built here with the feast hall rather than with the north or west
            // block.
            var west = CityPlan100.Houses[5].Rect;
            kit.Part = "anchor#south";
            kit.Floor(feast, y, BM);
            kit.Floor(west, y, BM);
            // The feast hall gets walls on its X0, Z0 and X1 sides, and Houses[5] only on its Z0
            // and X1 sides. No other sides are walled in this block.
            kit.Wall(new PieceVec(feast.X0, y, feast.Z1), new PieceVec(feast.X0, y, feast.Z0), h, BM);
            kit.Wall(new PieceVec(feast.X0, y, feast.Z0), new PieceVec(feast.X1, y, feast.Z0), h, BM);
            kit.Wall(new PieceVec(feast.X1, y, feast.Z0), new PieceVec(feast.X1, y, feast.Z1), h, BM);
            kit.Wall(new PieceVec(west.X0, y, west.Z0), new PieceVec(west.X1, y, west.Z0), h, BM);
            kit.Wall(new PieceVec(west.X1, y, west.Z0), new PieceVec(west.X1, y, west.Z1), h, BM);

            var marks = new List<Mark100>();
            foreach (var house in CityPlan100.Houses)
                marks.Add(new Mark100(house.Rect.CentreX, house.Rect.CentreZ, DoorYaw(house.RingSide), "plot:" + house.Name));
            marks.Add(new Mark100(feast.CentreX, feast.CentreZ, 0f, "plot:feast"));
            Spots(kit, y, marks);
            // Bed markers go at floor height with the bed's own yaw, and the bed Id serves as the
            // marker data.
            foreach (var bed in People100.Beds()) kit.Marker("gateway", new PieceVec(bed.X, y, bed.Z), bed.Yaw, bed.Id);
            Decos(kit, y, new[] { new Mark100(feast.CentreX, feast.CentreZ - GarlicX, 0f, "dvergrprops_table") });
            kit.Part = "living-well";
            WellRailing(kit, cat, y);
            kit.Part = "anchor#passage-living";
            Passage(kit, CityPlan100.Passages().First(p => p.Level == "living"));
            kit.Part = "living-lights";
            var avoid = marks.Select(m => new Spot100(m.X, m.Z)).Concat(new[] { new Spot100(feast.CentreX, feast.CentreZ - GarlicX) }).ToList();
            HallLights(kit, ring, y, LanternPole, well: true, avoid: avoid);
            // One pole per house, 3 m from the centre toward the doorway and 3 m to the side. For
            // a house on the ring's PlusZ side, DoorDir gives (0, -1), so the pole stands at
            // (centre x - 3, centre z - 3).
            foreach (var house in CityPlan100.Houses)
            {
                float dx, dz;
                DoorDir(house.RingSide, out dx, out dz);
                kit.Light(LanternPole, new PieceVec(house.Rect.CentreX + dx * 3f + dz * 3f, y,
                    house.Rect.CentreZ + dz * 3f - dx * 3f));
            }
            // Two poles on the feast hall's centre line, each 6 m in from an end wall.
            kit.Light(LanternPole, new PieceVec(feast.X0 + 6f, y, feast.CentreZ));
            kit.Light(LanternPole, new PieceVec(feast.X1 - 6f, y, feast.CentreZ));
            return Finish(kit, "nidavellir-living",
                "P-VAMP-100 stage 2: the living halls level (4,056 m): the ring hall (48 x 32 x 8 m) round the stair shaft's well, six house halls (16 x 12 m) and the feast hall (24 x 16 m) round it, each through a 4 m doorway in the ring hall's wall (no doors: stage 3 may add them); the passage east to the cave ramp. City frame as nidavellir-city. Plain scenery.",
                "Gateway markers for stage 3: plot:house1-6 and plot:feast (each hall's middle, turned toward its doorway). Dvergar may build here only (N5 A, stage 5: CityPlan100.Houses and Feast hold the halls' rectangles).",
                "Lights (N18 A): lantern poles about every 10 m in the ring hall, one in each house hall, two in the feast hall. Ceilings in nidavellir-roofs-lower.",
                "Stage 3: bed:<house>-<n> markers = the settlers' beds (3 in each north house hall, 2 in the others; a network object the server makes, head to the back wall), each settler 2.5 m in front of its bed.");
        }

        public static LayoutFile47 ForgeLevel(Catalogue cat)
        {
            var kit = new Kit(cat);
            // ForgeY is the lowest hall floor. Below it lie the quay (QuayY), the lake bed (BedY)
            // and the rock cavern's top (LakeTopY).
            var y = CityPlan100.ForgeY;
            var quayY = CityPlan100.QuayY;
            var bedY = CityPlan100.BedY;
            var topY = CityPlan100.LakeTopY;
            var forge = CityPlan100.Forge;
            kit.Part = "anchor#forge";
            // No floor holes: the spiral stair starts on this floor. The doorways are at x = -16
            // in the Z1 wall (the lake stair), z = 0 in the X1 wall (the passage), and x = ±10 in
            // the Z0 wall, matching the two mine markers.
            FreeHall(kit, forge, y, 18f, new[] { Doorway(Side.PlusZ, -16f), Doorway(Side.PlusX, 0f), Doorway(Side.MinusZ, -10f), Doorway(Side.MinusZ, 10f) });
            var marks = new List<Mark100>
            {
                new Mark100(-10f, -8f, 0f, "forge:show"), new Mark100(10f, -8f, 0f, "forge:station"),
                new Mark100(-10f, -14f, 180f, "mine:iron"), new Mark100(10f, -14f, 180f, "mine:marble")
            };
            // Both mine markers face yaw 180 from z = -14, toward the Z0 wall where the mine
            // doorways are.
            Spots(kit, y, marks);
            kit.Part = "anchor#passage-forge";
            Passage(kit, CityPlan100.Passages().First(p => p.Level == "forge"));
            kit.Part = "anchor#lake-passage";
            var lp = CityPlan100.LakePassage;
            // The lake passage floor lies at quay height. Its side walls are 8 m high, which
            // RoofsLower matches with QuayY + 8.
            kit.Floor(lp, quayY, BM);
            kit.Wall(new PieceVec(lp.X0, quayY, lp.Z1), new PieceVec(lp.X0, quayY, lp.Z0), 8f, BM);
            kit.Wall(new PieceVec(lp.X1, quayY, lp.Z0), new PieceVec(lp.X1, quayY, lp.Z1), 8f, BM);
            // The wall fills from the quay up to 1 m below the forge floor's height. With ForgeY
            // 30 and QuayY 27 (Shows and the notes give 4,030 m and 4,027 m), it is 2 m high.
            kit.Wall(new PieceVec(lp.X0, quayY, lp.Z0), new PieceVec(lp.X1, quayY, lp.Z0), y - 1f - quayY, BM); // over the wide stair's end
            // The stair runs along x = -16 from quay height at the passage's Z1 end up to forge
            // height at its Z0 end. That is the x of the forge doorway at -16.
            kit.WideStair50IR(new PieceVec(-16f, quayY, lp.Z1), new PieceVec(-16f, y, lp.Z0), 2, 2f, Stair);

            // The Dark Lake: quay level under the rock, wide stair down from the forge-deep,
            // the pier railing-free.
            var quay = CityPlan100.Quay;
            var water = CityPlan100.Water;
            kit.Part = "anchor#quay";
            kit.Floor(quay, quayY, BM);
            // The quay's Z0 wall rises from the quay to the cavern top. Its opening is measured
            // from the wall's X0 start, so -16 - quay.X0 puts it at x = -16, under the lake stair.
            kit.Wall(new PieceVec(quay.X0, quayY, quay.Z0), new PieceVec(quay.X1, quayY, quay.Z0), topY - quayY, Rock,
                new[] { WallOpening.Doorway(-16f - quay.X0, 4f, 4f, 0f) });
            kit.Wall(new PieceVec(quay.X0, quayY, quay.Z1), new PieceVec(quay.X0, quayY, quay.Z0), topY - quayY, Rock);
            kit.Wall(new PieceVec(quay.X1, quayY, quay.Z0), new PieceVec(quay.X1, quayY, quay.Z1), topY - quayY, Rock);
            kit.Part = "anchor#lake";
            // The lake bed uses the rock tile as a polygon floor at BedY. Its walls on the X0, Z1
            // and X1 sides rise from the bed to the cavern top.
            kit.Floor(Kit.RectPolygon(water), bedY, RockCeilingTile);                                                              // the lake bed
            kit.Wall(new PieceVec(water.X0, bedY, water.Z1), new PieceVec(water.X0, bedY, water.Z0), topY - bedY, Rock);
            kit.Wall(new PieceVec(water.X1, bedY, water.Z1), new PieceVec(water.X0, bedY, water.Z1), topY - bedY, Rock);
            kit.Wall(new PieceVec(water.X1, bedY, water.Z0), new PieceVec(water.X1, bedY, water.Z1), topY - bedY, Rock);
            // The Z0 side under the quay is marble, from the bed up to 1 m below the quay height.
            kit.Wall(new PieceVec(water.X0, bedY, water.Z0), new PieceVec(water.X1, bedY, water.Z0), quayY - 1f - bedY, BM);    // the wall under the passage ceiling
            var pier = CityPlan100.Pier;
            kit.Part = "anchor#pier";
            kit.Floor(pier, quayY, BM);
            // The pier's two columns stand 1 m in from each side and 1 m from its Z1 end. They
            // rise from the lake bed to 1 m below the pier floor.
            foreach (var px in new[] { pier.X0 + 1f, pier.X1 - 1f })        // the pier's two columns
                kit.Pillar(new PieceVec(px, bedY, pier.Z1 - 1f), quayY - 1f - bedY, Column);
            Decos(kit, quayY, new[] { new Mark100(-56f, 24f, 0f, "dvergrprops_barrel"), new Mark100(-50f, 24f, 0f, "dvergrprops_crate") });
            kit.Part = "forge-lights";
            // Braziers keep clear of the four marks and of (0, 0), the shaft's foot. The well flag
            // is off because this floor has no opening.
            HallLights(kit, forge, y, Brazier, well: false, avoid: marks.Select(m => new Spot100(m.X, m.Z)).Concat(new[] { new Spot100(0f, 0f) }));
            kit.Part = "lake-lights";
            // Five poles in a row 1.5 m in from the quay's Z0 wall.
            foreach (var lx in new[] { -57f, -50f, -43f, -31f, -24f })
                kit.Light(LanternPole, new PieceVec(lx, quayY, quay.Z0 + 1.5f));
            kit.Light(LanternPole, new PieceVec(pier.X0 + 1.5f, quayY, pier.Z1 - 3f));
            return Finish(kit, "nidavellir-forge",
                "P-VAMP-100 stage 2: the forge-deep level (4,030 m): the forge-deep (40 x 32 x 18 m; the stair shaft starts on its floor, the forge glow at the shaft's foot is a light the game makes, CityPlan100.Glows), the passage east to the cave ramp, and the Dark Lake (N19 A): a stair 4 m wide down to the quay (4,027 m), the quay, the pier (6 x 12 m on two columns), the lake bed 5 m under the surface and the cavern round the water (grausten rock). City frame as nidavellir-city. Plain scenery.",
                "The water (48 x 32 m, City100.LakeWater) is a flat water volume the game makes; the one town boat (a Karve) and the cave fish (Fish4_cave) are network objects the server keeps (Lake100; spots in CityPlan100). Gateway markers for stage 4: forge:show (the show forge), forge:station (the player forge), mine:iron and mine:marble (the mine mouths in the south wall; stage 4 opens them).",
                "Lights (N18 A): braziers in the forge-deep, lantern poles along the quay and on the pier. Ceilings in nidavellir-roofs-lower.",
                "Stage 4 (S67, S71, N16 A): the two mine mouths are 4 m doorways in the south wall at x -10 and x 10; the tunnels and the show forge along this hall's west wall are in nidavellir-mines. The one real player forge is a network object the server keeps at forge:station. The game puts a warm area round each brazier of the forge-deep (Warmth100).");
        }

        /// <summary>The spiral stair of black marble from the forge-deep to the gate hall.</summary>
        public static StairResult Spiral(Kit kit)
        {
            // Each call builds the full stair into the kit it is given. Shaft keeps the pieces in
            // its layout; Arrival builds them into a throwaway kit only to measure them.
            return kit.SpiralStair(new PieceVec(0f, CityPlan100.ForgeY, 0f), 5f,
                CityPlan100.ForgeY, CityPlan100.GateY, BM);
        }

        /// <summary>Where the spiral stair arrives at a level: the middle of its pieces whose top is that level.</summary>
        public static Spot100 Arrival(Catalogue cat, float level)
        {
            // Keeps the stair pieces whose top lies within 0.01 m of the level.
            var ends = Spiral(new Kit(cat)).Pieces.Where(p => Math.Abs(p.WorldBounds.Max.Y - level) < 0.01f).ToList();
            // A level the stair never reaches is an error, never a default spot.
            if (ends.Count == 0) throw new InvalidOperationException("the stair never reaches " + level);
            // The average of the kept pieces' footprint centres in x and z. Heights are ignored.
            return new Spot100(ends.Average(p => (p.WorldBounds.Min.X + p.WorldBounds.Max.X) / 2f),
                ends.Average(p => (p.WorldBounds.Min.Z + p.WorldBounds.Max.Z) / 2f));
        }

        /// <summary>The stair shaft: the spiral stair and the shaft walls between the levels.</summary>
        public static LayoutFile47 Shaft(Catalogue cat)
        {
            var kit = new Kit(cat);
            kit.Part = "anchor#spiral";
            Spiral(kit);
            // A 16 m square round the well, the same for all three gaps between levels.
            var core = new KitRect(-8f, -8f, 8f, 8f);
            var levels = new[] { "forge", "living", "market" };
            // Each pair runs from 1 m above one hall's wall top to 1 m below the next floor. With
            // heights 30, 56, 78 and 100, the gaps are 49–55, 65–77 and 91–99 m.
            var floors = new[] { new[] { CityPlan100.ForgeY + 18f + 1f, CityPlan100.LivingY - 1f },   // every level closed the
                                  new[] { CityPlan100.LivingY + 8f + 1f, CityPlan100.MarketY - 1f },   // way the halls are
                                  new[] { CityPlan100.MarketY + 12f + 1f, CityPlan100.GateY - 1f } };  // black marble, like the halls
            for (int i = 0; i < levels.Length; i++)
            {
                kit.Part = "anchor#shaft-" + levels[i];
                // The shaft room's height is the gap between each pair's two values, for example 6
                // m for the forge-to-living gap above. No openings are given.
                kit.Room(core, floors[i][0], floors[i][1] - floors[i][0], BM, null, false, null, null, null);     // no doors: the spiral and the well are the way
            }
            return Finish(kit, "nidavellir-shaft",
                "P-VAMP-100 stage 2: the stair shaft (S66): one square spiral stair of black marble (radius 5 m: flights of four stairs, 1 m up per 2 m along, a landing at each corner) from the forge-deep's floor (4,030 m) through the well in every floor up to the gate hall (4,100 m), 70 m; the shaft walls (16 x 16 m) close the rock between the levels. In each hall the well has a railing with a gap where the stair arrives (in the level's own layout). City frame as nidavellir-city. Plain scenery.",
                "The forge glow at the shaft's foot (a light the game makes) is seen up the well (N18 A). Settlers walk the cave ramp (nidavellir-ramp); the spiral is for players (to check in game).");
        }

        /// <summary>The cave ramp: the second way between the levels, the one settlers walk.</summary>
        public static LayoutFile47 Ramp(Catalogue cat)
        {
            var kit = new Kit(cat);
            // The ramp cavern runs from the forge floor up to 106.
            var p = CityPlan100.RampCavern;
            var forgeY = CityPlan100.ForgeY;
            var openings = new List<RoomOpening>();
            foreach (var passage in CityPlan100.Passages())
                openings.Add(Doorway(Side.MinusX, 0f, passage.Floor - forgeY, rock: true));
            kit.Part = "anchor#ramp";
            // With ForgeY 30 the cavern is 76 m high. Its top at 106 is the height RoofsUpper uses
            // for the ramp ceiling.
            kit.Room(p, forgeY, 106f - forgeY, Rock, openings, true, null, null, CeilingTile);
            // Each pair climbs east, turns on a 2 m landing and climbs back west to the next level's landing.
            var pairs = CityPlan100.RampPairs();
            // Counts the pairs from 1 so each pair gets its own part name.
            int n = 0;
            foreach (var pr in pairs)
            {
                n++;
                // z holds the pair's starting height, not a horizontal coordinate.
                var z = pr.From;
                var rise = pr.Rise;
                var half = rise / 2f;
                const float x0 = 32f;
                kit.Part = "anchor#ramp-" + n;
                // The first flight runs east along z = -2 for `rise` metres while climbing half of
                // it. For Rise 26 it runs x 32 → 58 and climbs 13 m.
                kit.WideStair50IR(new PieceVec(x0, z, -2f), new PieceVec(x0 + rise, z + half, -2f), 2, 2f, Stair);
                // The turn landing: 2 m beyond the first flight's end, 8 m across, at the halfway
                // height.
                kit.Floor(new KitRect(x0 + rise, -4f, x0 + rise + 2f, 4f), z + half, BM);
                // The return flight runs west along z = 2 back to x = 32, climbing the other half.
                kit.WideStair50IR(new PieceVec(x0 + rise, z + half, 2f), new PieceVec(x0, z + rise, 2f), 2, 2f, Stair);
                kit.Floor(new KitRect(x0 - 2f, -4f, x0, 4f), z + rise, BM);     // the next level's landing
                kit.Floor(new KitRect(28f, -2f, x0 - 2f, 2f), z + rise, BM); // over the flight's lower end
            }
            return Finish(kit, "nidavellir-ramp",
                "P-VAMP-100 stage 2: the cave ramp (S66: the second way between the levels, the one settlers walk): a cavern 34 x 12 m east of the halls (grausten rock walls) with three pairs of flights 4 m wide (1 m up per 2 m along, the vanilla stair slope): forge-deep -> living halls (26 m), living halls -> market (22 m), market -> gate hall (22 m); each pair climbs east, turns on a 2 m landing and climbs back west to the next level's landing, which meets that level's passage at a doorway. City frame as nidavellir-city. Plain scenery.",
                "Frost Cave slope rooms (cave_new_sloperoom01-03) stand as rock beside it when they fit (CityPlan100.CaveRooms, placed by the game, never into a hall). Lamps on every landing and turn are lights the game makes (CityPlan100.Glows). No railings: the lanes are 4 m wide with 2 m to the walls (to check in game).");
        }

        public static LayoutFile47 RoofsUpper(Catalogue cat)
        {
            var kit = new Kit(cat);
            // The gate hall's ceiling has no well hole: the stair ends on this level.
            Ceiling(kit, "gatehall", CityPlan100.GateHall, CityPlan100.GateY + 14f, well: false);
            // The market's ceiling keeps the well open so the stair can pass up through it.
            Ceiling(kit, "market", CityPlan100.Market, CityPlan100.MarketY + 12f, well: true);
            Ceiling(kit, "ancestors", CityPlan100.Ancestors, CityPlan100.MarketY + 14f, well: false);
            // 106 matches the top of the room built in Ramp.
            Ceiling(kit, "ramp", CityPlan100.RampCavern, 106f, well: false);
            // floor + 4 matches the 4 m passage walls built in Passage.
            foreach (var p in CityPlan100.Passages().Where(x => x.Level == "gatehall" || x.Level == "market"))
                Ceiling(kit, "passage-" + p.Level, p.Rect, p.Floor + 4f, well: false);
            return Finish(kit, "nidavellir-roofs-upper",
                "P-VAMP-100 stage 2: the ceilings of the upper city: the gate hall, the market (with the well), the Hall of Ancestors, the cave ramp's cavern and the passages of the two upper levels. Black marble floor tiles laid on the walls' tops (S66: every level closed, no gap to the rock). City frame as nidavellir-city. Plain scenery.");
        }

        public static LayoutFile47 RoofsLower(Catalogue cat)
        {
            var kit = new Kit(cat);
            // LivingY + 8 matches LivingLevel's wall height h.
            var top = CityPlan100.LivingY + 8f;
            var ring = CityPlan100.Ring;
            Ceiling(kit, "ring", ring, top, well: true);
            // These two rectangles repeat the north and west blocks of LivingLevel.
            Ceiling(kit, "north", new KitRect(ring.X0, ring.Z1, ring.X1, 28f), top, false);
            Ceiling(kit, "west", new KitRect(-36f, ring.Z0, ring.X0, ring.Z1), top, false);
            Ceiling(kit, "feast", CityPlan100.Feast, top, false);
            Ceiling(kit, "house6", CityPlan100.Houses[5].Rect, top, false);
            // The forge's ceiling keeps the well open for the stair above.
            Ceiling(kit, "forge", CityPlan100.Forge, CityPlan100.ForgeY + 18f, well: true);
            foreach (var p in CityPlan100.Passages().Where(x => x.Level == "living" || x.Level == "forge"))
                Ceiling(kit, "passage-" + p.Level, p.Rect, p.Floor + 4f, well: false);

            Ceiling(kit, "lake-passage", CityPlan100.LakePassage, CityPlan100.QuayY + 8f, well: false);
            kit.Part = "anchor#roof-lake"; // Dark Lake's cavern: the rock ceiling
            var lake = City100.LakeBox;
            // The lake cavern's rock ceiling is laid on City100.LakeBox. It is raised above
            // LakeTopY by twice the rock tile's top bound from the catalogue, rather than the
            // fixed 1 m Ceiling adds.
            kit.Floor(Kit.RectPolygon(new KitRect(lake.X0, lake.Z0, lake.X1, lake.Z1)), CityPlan100.LakeTopY + cat.Get(RockCeilingTile).Bounds.Max.Y * 2f, RockCeilingTile);
            return Finish(kit, "nidavellir-roofs-lower",
                "P-VAMP-100 stage 2: the ceilings of the lower city: the living halls (ring hall with the well, the house halls, the feast hall), the forge-deep (with the well), the passages of the two lower levels and the lake stair, and the Dark Lake's cavern (grausten rock). Laid on the walls' tops (S66: every level closed). City frame as nidavellir-city. Plain scenery.");
        }

        // ---------------------------------------------------- pieces

        /// <summary>A doorway in one side of a hall, its centre at `at` in the city frame.</summary>
        private static RoomOpening Doorway(Side side, float at, float bottom = 0f, bool rock = false)
        {
            // Centre is left NaN, for the code that places the wall to fill in. The second
            // argument is 4 for rock openings and 5 otherwise. `bottom` raises the opening above
            // the wall's foot.
            return new RoomOpening { Side = side, At = at, Opening = WallOpening.Doorway(float.NaN, rock ? 4f : 5f, 4f, bottom) };
        }

        /// <summary>A hall with its four walls free-standing (no shared room walls in the city).</summary>
        private static void FreeHall(Kit kit, KitRect r, float y, float h, IList<RoomOpening> openings, IList<KitRect> holes = null)
        {
            // The floor keeps the holes open. The corners run in order Z0 edge, X1 edge, Z1 edge,
            // X0 edge.
            kit.Floor(r, y, BM, holes);
            var c = new[] { new PieceVec(r.X0, y, r.Z0), new PieceVec(r.X1, y, r.Z0), new PieceVec(r.X1, y, r.Z1), new PieceVec(r.X0, y, r.Z1) };
            for (int s = 0; s < 4; s++)
            {
                var op = new List<WallOpening>();
                // The numeric value of Side picks the wall: 0 is the Z0 wall, 1 the X1 wall, 2 the
                // Z1 wall, and 3 the X0 wall.
                foreach (var o in openings.Where(o => (int)o.Side == s))
                {
                    var w = o.Opening.Clone();
                    // Every doorway here is 4 m wide, whatever Doorway set.
                    w.Width = 4f;
                    // The centre is measured along the wall from its start corner. On the Z1 wall,
                    // which runs from X1 to X0, a doorway at x = -16 in a hall with X1 = 20 sits
                    // 36 m along.
                    w.Centre = s == 0 ? o.At - r.X0 : s == 1 ? o.At - r.Z0 : s == 2 ? r.X1 - o.At : r.Z1 - o.At;
                    op.Add(w);
                }
                // Each wall runs from one corner to the next, carrying only its own openings.
                kit.Wall(c[s], c[(s + 1) % 4], h, BM, op.ToArray());
            }
        }

        /// <summary>A ceiling: black marble floor tiles on the walls' tops.</summary>
        private static void Ceiling(Kit kit, string name, KitRect rect, float wallTop, bool well)
        {
            kit.Part = "anchor#roof-" + name;
            // Tiles sit 1 m above the wall top. The well rectangle is cut out only when asked.
            kit.Floor(rect, wallTop + 1f, BM, well ? new[] { CityPlan100.Well } : null);
        }

        /// <summary>A 50 IR passage and its walls (the halls' east extensions).</summary>
        private static void Passage(Kit kit, Passage100 p)
        {
            // Only the two walls along x are built. The two x ends stay open for the hall's +X
            // doorway and the ramp cavern's doorway.
            var r = p.Rect;
            kit.Floor(r, p.Floor, BM);
            kit.Wall(new PieceVec(r.X0, p.Floor, r.Z0), new PieceVec(r.X1, p.Floor, r.Z0), 4f, BM);
            kit.Wall(new PieceVec(r.X1, p.Floor, r.Z1), new PieceVec(r.X0, p.Floor, r.Z1), 4f, BM);
        }

        /// <summary>
        /// The railing round the well: stone fence runs along a 14 m square, each run ending where
        /// a stretch comes within 3 m of the spot where the spiral stair arrives at this level.
        /// </summary>
        private static void WellRailing(Kit kit, Catalogue cat, float level)
        {
            // Every call rebuilds the whole stair through Arrival to find where it lands on this
            // level.
            var arrive = Arrival(cat, level);
            var ax = arrive.X;
            var az = arrive.Z;
            // The railing follows a square of ±7 m round the frame's origin.
            const float c = 7f;
            var square = new[] { new PieceVec(-c, level, -c), new PieceVec(c, level, -c), new PieceVec(c, level, c), new PieceVec(-c, level, c) };
            const float step = 2f;
            for (int s = 0; s < 4; s++)
            {
                var p = square[s];
                var q = square[(s + 1) % 4];
                var d = KitMath.Unit(KitMath.Flat(q - p));
                // Each side is 14 m long, so run = 7 segments of 2 m.
                var run = (int)Math.Round(KitMath.Flat(q - p).Length / step);
                var start = -1;
                // i == run is never open, so any run still going is closed off at the corner.
                for (int i = 0; i <= run; i++)
                {
                    // a run stops 3 m short of the stair's arrival (and restarts after it)
                    bool open = false;
                    if (i < run)
                    {
                        // Each segment is tested at its midpoint.
                        var probe = p + d * ((i + 0.5f) * step);
                        var dx = probe.X - ax;
                        var dz = probe.Z - az;
                        // A segment stays railed only if its midpoint is more than 3 m from the
                        // arrival spot.
                        open = Math.Sqrt(dx * dx + dz * dz) > 3.0;
                    }
                    if (open && start < 0) start = i;
                    if (!open && start >= 0)
                    {
                        // Railing from the first open segment's start to this segment's start.
                        // With the arrival at (5, -7) on the Z0 side, midpoints -6 to 0 are open
                        // and 2 is exactly 3 m off, so the fence runs x -7 → 1 and leaves 1 → 7
                        // open.
                        kit.Railing(p + d * (start * step), p + d * (i * step), Fence);
                        start = -1;
                    }
                }
            }
        }

        /// <summary>The marker spots of a level.</summary>
        private static void Spots(Kit kit, float y, IEnumerable<Mark100> marks)
        {
            // Every marker is a "gateway" marker at floor height y, with the mark's yaw and data.
            foreach (var m in marks) kit.Marker("gateway", new PieceVec(m.X, y, m.Z), m.Yaw, m.Data);
        }

        /// <summary>Props as deco: markers; the game places them by name as scenery.</summary>
        private static void Decos(Kit kit, float y, IEnumerable<Mark100> decos)
        {
            // Every deco marker gets yaw 0, whatever yaw its Mark100 carries, and "deco:" in front
            // of its name.
            foreach (var d in decos) kit.Marker("gateway", new PieceVec(d.X, y, d.Z), 0f, "deco:" + d.Data);
        }

        /// <summary>
        /// Lights about every 10 m a hall's floor, each moved the least way to a
        /// clear spot (no light within 2.5 m of another or of an avoided spot, none within the
        /// well's footprint). `avoid` = the spots to keep off.
        /// </summary>
        private static void HallLights(Kit kit, KitRect hall, float y, string prefab, bool well, IEnumerable<Spot100> avoid)
        {
            // Lights keep 2 m in from every wall.
            var inside = hall.Shrink(2f);
            // A copy, so lights placed here are added to it without changing the caller's list.
            var used = avoid.ToList();
            foreach (var g in Lights100.Grid(inside))
            {
                var x = g.X;
                var z = g.Z;
                // Grid points inside the 9 m half-square round the origin are pushed out to ±9.5
                // along their larger axis, so (4, -2) becomes (9.5, -2).
                if (well && Math.Abs(x) < 9f && Math.Abs(z) < 9f)
                {
                    const float side = 9.5f;
                    if (Math.Abs(x) >= Math.Abs(z)) x = (x < 0 ? -1f : 1f) * side;
                    else z = (z < 0 ? -1f : 1f) * side;
                }
                float px = float.NaN, pz = float.NaN;
                // Nudges are tried in their listed order; the first spot that passes all checks
                // wins.
                foreach (var nudge in Nudges)
                {
                    var tx = x + nudge.X;
                    var tz = z + nudge.Z;
                    // A nudge may not leave the shrunk hall (0.001 m tolerance) or fall back into
                    // the well square.
                    if (!inside.Contains(tx, tz, 0.001f)) continue;
                    if (well && Math.Abs(tx) < 9f && Math.Abs(tz) < 9f) continue;
                    // 6.25 is 2.5 squared: the candidate must be at least 2.5 m from every avoided
                    // spot and every light already placed.
                    if (used.Any(s => (s.X - tx) * (s.X - tx) + (s.Z - tz) * (s.Z - tz) < 6.25f)) continue;
                    px = tx;
                    pz = tz;
                    break;
                }
                // A grid point with no clear nudge gets no light.
                if (float.IsNaN(px)) continue;
                kit.Light(prefab, new PieceVec(px, y, pz));
                used.Add(new Spot100(px, pz));
            }
        }

        // ---------------------------------------------------- orientation helpers

        /// <summary>The yaw that turns a house's plot marker toward its doorway in the ring hall.</summary>
        private static float DoorYaw(Side ringSide)
        {
            // 0 faces +z, 90 faces +x, 180 faces -z and 270 faces -x, the same pairs DoorDir
            // gives. Any value other than the three named cases, PlusX included, yields 270.
            switch (ringSide)
            {
                case Side.PlusZ: return 180f;
                case Side.MinusZ: return 0f;
                case Side.MinusX: return 90f;
                default: return 270f;
            }
        }

        private static void DoorDir(Side ringSide, out float dx, out float dz)
        {
            // The unit step from a house toward its doorway in the ring wall. PlusX and any
            // unnamed value give (-1, 0).
            dx = 0f;
            dz = 0f;
            switch (ringSide)
            {
                case Side.PlusZ: dz = -1f; break;
                case Side.MinusZ: dz = 1f; break;
                case Side.MinusX: dx = 1f; break;
                default: dx = -1f; break;
            }
        }

        private static LayoutFile47 Finish(Kit kit, string name, params string[] notes)
        {
            // Kind, biome, ground and radius are the same for every city layout.
            var file = new LayoutFile47
            {
                Name = name,
                Kind = "addition",
                Biome = "Mountain",
                Radius = Radius,
                Ground = "air"
            };
            // Finish is the last call on each kit. It writes kit.Result into the file before
            // setting flags or adding notes.
            kit.Result.WriteTo(file);
            // Nidavellir is scenery as built (P-VAMP-100): the placer must never collapse over it
            foreach (var p in file.Pieces) p.NoCollapse = true;
            foreach (var n in notes) file.Notes.Add(n);
            // A final note naming the photo command and, through Shows, what the layout shows.
            file.Notes.Add("Photo sheet: vg photo layout " + name + " (" + Shows(name) + "). Drafts for Evvetia's house review: the look, the sizes, the lights.");
            return file;
        }

        // ---------------------------------------------------- the marks

        /// <summary>The show forge's props: the game places them by name as scenery.</summary>
        public static readonly Mark100[] ShowForge =
        {
            new Mark100(-16.5f, -11.5f, 0f, "charcoal_kiln"),
            new Mark100(-17f, -4.5f, 0f, "blastfurnace"),
            new Mark100(-17.5f, 0.5f, 0f, "smelter-1"),
            new Mark100(-17.5f, 4.5f, 0f, "smelter-2"),
            new Mark100(-17.5f, 8.5f, 0f, "smelter-3"),
            new Mark100(-10f, -8f, 0f, "forge"),
            new Mark100(-10f, -5.5f, 0f, "forge_ext1"),
            new Mark100(-7.8f, -8f, 0f, "forge_ext2"),
            new Mark100(-12.2f, -8f, 0f, "forge_ext3"),
            new Mark100(-10f, -10.5f, 0f, "forge_ext5")
        };

        /// <summary>
        /// Seven tries for HallLights: the spot itself first, then 3 m along each axis, then two
        /// diagonals.
        /// </summary>
        private static readonly Spot100[] Nudges =
        {
            new Spot100(0f, 0f), new Spot100(3f, 0f), new Spot100(-3f, 0f), new Spot100(0f, 3f),
            new Spot100(0f, -3f), new Spot100(3f, 3f), new Spot100(-3f, -3f)
        };
    }
}
