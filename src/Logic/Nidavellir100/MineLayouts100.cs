using System;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// P-VAMP-100. The two mines of Nidavellir stand under the
    /// mountain, next to the forge-deep. Walking out of the mouth and into the gallery,
    /// the tunnel is: the mouth, the shaft (a stair down to the drift floor), the drift,
    /// the drift's stair down to the adit floor, the adit, and the gallery where the ore
    /// lies. The west mine (sign -1) is the east one mirrored. +X is east, +Z north, Y up.
    /// </summary>
    public static class MineLayouts100
    {
        public const int StairLines = 3;
        public const float StairSpacing = 1f;
        public const string RockTile = "Piece_grausten_floor_4x4";
        public const string RockStair = "ashwood_stair";
        public const string Brazier = "piece_brazierfloor01";

        private static KitMaterial Rock { get { return KitMaterials49A.GraustenCity; } }

        /// <summary>
        /// The mines as a layout: the show forge's props, then each mine's tunnel sections,
        /// roofs and gallery, its ore spots (ore:&lt;mine&gt;-&lt;n&gt;), its breach spot
        /// (breach:&lt;mine&gt;), two scenery props and the gallery's braziers.
        /// </summary>
        public static LayoutFile47 Mines(Catalogue cat)
        {
            Kit kit = new Kit(cat, null);
            // Twice the top of the tile's bounds is taken as its thickness. Each roof is laid one
            // such thickness above its ceiling height.
            float rock = cat.Get(RockTile).Bounds.Max.Y * 2f;
            foreach (Mark100 m in CityLayouts100.ShowForge)
            {
                kit.Part = "anchor#showforge-" + m.Data;
                // Only the text before the first '-' of Data names the prop, so a piece name must
                // not contain '-'. The part keeps the whole Data, so two of the same piece still
                // get distinct parts.
                kit.Prop(m.Data.Split('-')[0], new PieceVec(m.X, CityPlan100.ForgeY, m.Z), m.Yaw, "prop");
            }
            foreach (Mine100 m in MinePlan100.All())
            {
                Mine(kit, m, rock);
            }

            LayoutFile47 layout = new LayoutFile47()
            {
                Name = "nidavellir-mines",
                Kind = "addition",
                Biome = "Mountain",
                Radius = 91f,
                Ground = "air", // the tunnels are under the mountain
            };
            // The pieces exist only after WriteTo, so NoCollapse has to be set after it.
            kit.Result.WriteTo(layout);
            // Every piece of a mine is scenery that never collapses.
            foreach (LayoutPiece47 p in layout.Pieces) p.NoCollapse = true;
            layout.Notes.Add("P-VAMP-100 stage 4 (S71, N20 A): the two mines of Nidavellir under the mountain. From the forge-deep's south wall (doorways at x -10 and x 10, 4,030 m) a tunnel runs south 4 m, down a stair to 4,018 m (the Mines level: cold), on to a turn, west (the Iron Mine) or east (the Marble Mine) down a second stair to 4,010 m and along an adit to a gallery of 16 x 20 m where the ore lies. About 87 m from the mouth to the far end. The whole mine stays inside the 128 m footprint (under the city), so it loads with the city. City frame as nidavellir-city. Plain scenery (no network object, no wear).");
            layout.Notes.Add("Gateway markers: ore:iron-1..12 and ore:marble-1..12 = the ore piles' spots (network objects the server makes: the vanilla iron scrap pile mudpile; Calravia's black marble rock VG_MarblePile100, a clone of mudpile2 that drops BlackMarble; missing piles come back every [Nidavellir] OreRefillDays in-game days); breach:iron / breach:marble = the mines' far ends, where Bloodreavers break in (N8 A, N10 A) and the board's clear job spawns them. deco:dvergrprops_* = Dvergr props placed by name as scenery.");
            layout.Notes.Add(
                "The show forge (S67, N16 A): along the forge-deep's west wall (4,030 m) a charcoal kiln, a blast furnace and three smelters, and round forge:show the forge with four of its vanilla extensions (forge_ext1, 2, 3, 5), parts anchor#showforge-<piece> (anchors for the layout checks: they stand on nidavellir-forge's floor): scenery whose fires the game lights, with a warm area round each fire (Warmth100). Its goods (Iron, Black metal, iron tools) are made as data by the server (Forge100). Written here, not in nidavellir-forge, so that file stays under 90 % of the piece cap.");
            layout.Notes.Add("Lights (N18 A): lights the game makes along the tunnels (MinePlan100.Glows: no gap over about 10 m), two braziers in each gallery. Ceilings are in this file (grausten 4 x 4 tiles on the walls' top); a stair part's ceiling is at its top end's height and a header wall closes the step down to the next part.");
            layout.Notes.Add("Photo sheet: vg photo layout nidavellir-mines (" + CityLayouts100.Shows("nidavellir-mines") + "). Drafts for Evvetia's house review: the look, the length, the gallery size.");
            return layout;
        }

        /// <summary>One mine: its mouth, shaft, drift, drift stair and adit (floor, walls and
        /// a roof each), its gallery with its roof, then its markers and lights. Coordinates
        /// are written for the west mine and mirrored for the east one.</summary>
        private static void Mine(Kit kit, Mine100 m, float tile)
        {
            // These literals repeat MinePlan100.Make: sides 8 and 12 are MouthU ∓ Half, tunS and
            // tunN are TurnZ ∓ Half, and the drift floor is 18. They must stay equal, or the
            // boxes, paths and lights drift off the built rock.
            int s = m.Sign;
            string w = "mine-" + m.Id;
            float h0 = MinePlan100.MouthFloor;
            float t0 = 18f; // the drift floor
            float h1 = MinePlan100.AditFloor;
            float tunnelTall = 4f;
            float tunS = -56f, tunN = -52f;
            float sideX = 8f, westX = 12f;
            float tunCap = h0 + tunnelTall, driftCap = t0 + tunnelTall, aditCap = h1 + tunnelTall;

            kit.Part = "anchor#" + w + "-mouth";
            // The mouth has no wall at z -16, where it opens on the forge-deep, and none at z -20,
            // where the shaft goes on.
            MFloor(kit, s, -westX, -sideX, -20f, -16f, h0);
            Wall(kit, s, -sideX, -20f, -sideX, -16f, h0, tunnelTall);
            Wall(kit, s, -westX, -16f, -westX, -20f, h0, tunnelTall);

            kit.Part = "anchor#" + w + "-shaft";
            MFloor(kit, s, -westX, -sideX, -44f, -20f, t0);
            // The shaft's walls rise from the drift floor to the mouth's ceiling, because a stair
            // part's ceiling is at its top end's height.
            Wall(kit, s, -sideX, -44f, -sideX, -20f, t0, tunCap - t0);
            Wall(kit, s, -westX, -20f, -westX, -44f, t0, tunCap - t0);
            // The stair runs from its foot at z -44 up to z -20 along the tunnel's centre line
            // (|x| 10): a 24 m run.
            kit.WideStair50IR(new PieceVec(s * 10f, t0, -44f), new PieceVec(s * 10f, h0, -20f), StairLines, StairSpacing, RockStair);
            kit.Part = "anchor#" + w + "-roof-shaft";
            // A single roof covers the mouth and the shaft, from z -44 to -16, since both share
            // the mouth's ceiling.
            MFloor(kit, s, -westX, -sideX, -44f, -16f, tunCap + tile);

            kit.Part = "anchor#" + w + "-drift";
            MFloor(kit, s, -westX, -sideX, tunS, -44f, t0);
            Wall(kit, s, -sideX, tunS, -sideX, -44f, t0, tunnelTall);
            // The outer wall stops at tunN, leaving z -52..-56 open where the drift stair leaves
            // sideways.
            Wall(kit, s, -westX, -44f, -westX, tunN, t0, tunnelTall);
            Wall(kit, s, -westX, tunS, -sideX, tunS, t0, tunnelTall);
            // The header wall closes the step between the shaft's roof and the drift's.
            Wall(kit, s, -westX, -44f, -sideX, -44f, driftCap + tile, tunCap - driftCap);
            kit.Part = "anchor#" + w + "-roof-drift";
            MFloor(kit, s, -westX, -sideX, tunS, -44f, driftCap + tile);

            kit.Part = "anchor#" + w + "-drift-stair";
            // The drift stair's floor lies at the adit level under its whole length. Its walls run
            // 12 m (22 - 10) up to the drift's ceiling.
            MFloor(kit, s, -28f, -westX, tunS, tunN, h1);
            Wall(kit, s, -westX, tunN, -28f, tunN, h1, driftCap - h1);
            Wall(kit, s, -28f, tunS, -westX, tunS, h1, driftCap - h1);
            // This climbs from |x| 28 at the adit floor (10) to |x| 12 at the drift floor (18): 8
            // m up over a 16 m run, on z -54.
            kit.WideStair50IR(new PieceVec(s * 28f, h1, -54f), new PieceVec(s * westX, t0, -54f), StairLines, StairSpacing, RockStair);
            kit.Part = "anchor#" + w + "-roof-drift-stair";
            MFloor(kit, s, -28f, -westX, tunS, tunN, driftCap + tile);

            kit.Part = "anchor#" + w + "-adit";
            MFloor(kit, s, -44f, -28f, tunS, tunN, h1);
            Wall(kit, s, -28f, tunN, -44f, tunN, h1, tunnelTall);
            Wall(kit, s, -44f, tunS, -28f, tunS, h1, tunnelTall);
            // The header wall closes the step between the drift stair's roof and the adit's.
            Wall(kit, s, -28f, tunS, -28f, tunN, aditCap + tile, driftCap - aditCap);
            kit.Part = "anchor#" + w + "-roof-adit";
            MFloor(kit, s, -44f, -28f, tunS, tunN, aditCap + tile);

            kit.Part = "anchor#" + w + "-gallery";
            KitRect gall = m.Gallery.Rect;
            RoomOpening mouth = new RoomOpening
            {
                Side = s < 0 ? Side.East : Side.West,
                At = -54f,
                Opening = WallOpening.Doorway(float.NaN, 4f, 4f, 0f),
            };
            kit.Room(gall, h1, 6f, Rock, new[] { mouth }, true);
            kit.Part = "anchor#" + w + "-roof-gallery";
            kit.Floor(Kit.RectPolygon(gall), h1 + 6f + tile, RockTile, null);

            kit.Part = w + "-spots";
            for (int n = 0; n < m.Ore.Count; n++)
                kit.Marker("gateway", new PieceVec(m.Ore[n].X, h1, m.Ore[n].Z), n * 37f % 360f, Ore100.Role(m.Id, n + 1));
            kit.Marker("gateway", new PieceVec(m.Breach.X, h1, m.Breach.Z), m.BreachYaw, "breach:" + m.Id);
            // Both props stand in the adit, 0.9 m in from its south wall (x 32) and its north wall
            // (x 38).
            kit.Marker("gateway", new PieceVec(s * 32f, h1, tunS + 0.9f), 0f, "deco:dvergrprops_crate");
            kit.Marker("gateway", new PieceVec(s * 38f, h1, tunN - 0.9f), 0f, "deco:dvergrprops_barrel");

            kit.Part = w + "-lights";
            // Two braziers by the gallery's far wall.
            foreach (float z in new[] { -60f, -48f })
                kit.Light(Brazier, new PieceVec(s * 58.5f, h1, z), 0f);
        }

        /// <summary>A wall written for the west mine (s -1), mirrored for the east one by
        /// negating x and swapping its ends.</summary>
        private static void Wall(Kit kit, int s, float ax, float az, float bx, float bz, float baseY, float height)
        {
            // Mirroring reverses a wall's direction. Swapping its ends turns it back, so each wall
            // faces the same side in both mines.
            if (s < 0)
                kit.Wall(new PieceVec(ax, baseY, az), new PieceVec(bx, baseY, bz), height, Rock);
            else
                kit.Wall(new PieceVec(-bx, baseY, bz), new PieceVec(-ax, baseY, az), height, Rock);
        }

        private static KitRect Span(int s, float x0, float x1, float z0, float z1)
        {
            // The mirror negates and swaps the x ends. West -12..-8 becomes 8..12, so X0 stays the
            // smaller.
            return s < 0 ? new KitRect(x0, z0, x1, z1) : new KitRect(-x1, z0, -x0, z1);
        }

        /// <summary>A rectangular rock floor (or roof), written for the west mine and
        /// mirrored for the east one.</summary>
        private static void MFloor(Kit kit, int s, float x0, float x1, float z0, float z1, float level)
        {
            kit.Floor(Kit.RectPolygon(Span(s, x0, x1, z0, z1)), level, RockTile, null);
        }
    }
}
