/*
 * Turns a village plan into a layout file. Pieces are produced through a Kit under its current
 * Part name, and markers (flatten pads, streets, houses, people spots) are appended straight to
 * the file. Build runs the builders in a fixed order: centre, wall, towers and yards; in the swamp
 * also walkways, the plot level lift and bridges; then lights and plot fronts. Only after that are
 * the Kit's pieces written out, followed by house and flatten markers for each plot and then
 * street markers. The radius is measured last, so it covers everything added before it. In the
 * swamp, the walkway deck list is shared by walkways and bridges, and spurs add their own decks to
 * it so later plots can reach them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village54;
namespace ZaltaVel.Logic.Build
{
    /// <summary>P-VAMP-51 P: writes a LayoutFile47 from a VillagePlan51 — the parts 'centre', 'wall',
    /// 'tower#i', the yards, 'walk#i', 'lights' and the spurs; flatten markers with shapes and smoothing; street markers
    /// carrying widths, ground heights and painting; bp-house markers (one per plot); stilts under swamp decks.</summary>
    public static class VillageLayout51
    {
        /// <summary>
        /// Part name for the street lights. BuildLights writes no flatten marker for it, so these
        /// lights stand on the ground where they are.
        /// </summary>
        public const string LightsPart = "lights";
        /// <summary>
        /// Passed together with 4 to WallOpening.Doorway for each gate of the Plains stone ring
        /// wall.
        /// </summary>
        public const float StoneGateway = 5f;
        public const float TowerDeck = 6f;
        /// <summary>
        /// A plot whose door has a deck in line within this distance gets a plank bridge straight
        /// to it. Beyond this distance, a spur is searched for.
        /// </summary>
        public const float BridgeMaxGap = 4.5f;
        /// <summary>
        /// Upper limit on the spur's steps out plus its sideways steps plus any planks, and on the
        /// steps out alone.
        /// </summary>
        public const float SpurMaxLength = 24f;
        /// <summary>
        /// Material for the Plains ring wall: the stone material with the given wall pieces.
        /// </summary>
        public static readonly KitMaterial TownStone = Kit.WithWalls(KitMaterials.Stone, "town stone",
            new[] { "stone_wall_4x2" }, new[] { "stone_wall_1x1" });
        /// <summary>
        /// Each builder sets kit.Part before adding pieces and resets it to "" afterwards, so every
        /// piece is tagged with its part. The steps below depend on each other's side effects on
        /// the plan (wall levels, plot levels, notes), so their order matters.
        /// </summary>
        public static LayoutFile47 Build(VillagePlan51 plan, Catalogue cat)
        {
            VillageBiome51 biome = plan.Request.Biome;
            LayoutFile47 file = new LayoutFile47 { Name = plan.Name,
                Kind = plan.Request.Kind == VillageKind51.Camp ? "camp" : "settlement",
                Biome = BiomeName(biome), Ground = "any" };
            Kit kit = new Kit(cat, null);
            // Deck base level for the swamp: the rounded mean of the centre level and the street
            // ends; elsewhere it is 0.
            float level = biome == VillageBiome51.Swamp ? SwampLevel(plan) : 0f;
            // One set is shared by the Stilts calls of the centre and the walkways. Spurs pass
            // their own set.
            HashSet<string> stilts = new HashSet<string>(StringComparer.Ordinal);
            BuildCentre(plan, kit, file, level, stilts);
            if (plan.Walled) BuildWall(plan, kit, file);
            for (int i = 0; i < plan.Towers.Count; i++) BuildTower(plan, kit, file, i);
            foreach (Yard51 yard in plan.Yards) BuildYard(plan, kit, file, yard);
            if (biome == VillageBiome51.Swamp)
            {
                List<KeyValuePair<string, KitRect>> decks = BuildWalkways(plan, kit, file, level, stilts);
                float walkTop = WalkTop(kit, level);
                foreach (Plot51 pl in plan.Plots)
                    if (pl.Role != "tower" && Math.Abs(pl.Level - level) <= 0.05f) pl.Level = Round2(walkTop);
                BuildBridges(plan, kit, file, decks, Round2(walkTop), level);
            }
            BuildLights(plan, kit);
            foreach (Plot51 pl in plan.Plots) BuildPlotFront(plan, kit, file, pl);
            // All piece-producing steps must come before this line. Flatten and centre markers
            // added earlier are already in the file, and the house markers follow here.
            kit.Result.WriteTo(file);
            foreach (Plot51 pl in plan.Plots)
            {
                HouseMarker(plan, file, pl);
                foreach (TerrainMod51 tm in pl.Flatten)
                    FlattenMarker(plan, file, pl.Part, tm, pl.Width + 2f * plan.Sizes.FlattenMargin,
                        pl.Depth + 2f * plan.Sizes.FlattenMargin,
                        (float)Math.Sqrt(pl.Width * pl.Width + pl.Depth * pl.Depth) / 2f + 3f, pl.Level);
            }
            foreach (Street51 s in plan.Streets)
            {
                // Squares get no street marker.
                if (s.Kind == "square") continue;
                // Streets are paved in the Plains and the Mountain, and the main street of a Large
                // village is paved anywhere; all other streets are dirt.
                string paint = biome == VillageBiome51.Plains || biome == VillageBiome51.Mountain
                    || (s.Kind == "main" && plan.Size == VillageSize51.Large) ? "Paved" : "Dirt";
                // The marker sits at the street's start with the street's yaw. Its data holds the
                // end point, the width and both end heights for painting along the ground.
                file.Markers.Add(new LayoutMarker47 { Type = "street", Pos = V(s.From.X, 0f, s.From.Z), Rot = V(0f, s.Yaw, 0f),
                    Data = "kind=" + s.Kind + ";w=" + F(s.Width) + ";to=" + F(s.To.X) + "," + F(s.To.Z)
                        + ";y0=" + F(s.From.Y) + ";y1=" + F(s.To.Y) + ";paint=" + paint + ";follow=1" });
            }
            // The radius is the largest horizontal distance from the origin to any piece, marker
            // or street end, plus 2 m, rounded up. Example: a largest distance of 31.4 gives 34.
            float rad = 0f;
            foreach (LayoutPiece47 p in file.Pieces) rad = Math.Max(rad, (float)Math.Sqrt(p.Pos[0] * p.Pos[0] + p.Pos[2] * p.Pos[2]));
            foreach (LayoutMarker47 m in file.Markers) rad = Math.Max(rad, (float)Math.Sqrt(m.Pos[0] * m.Pos[0] + m.Pos[2] * m.Pos[2]));
            foreach (Street51 s in plan.Streets) rad = Math.Max(rad, KitMath.Flat(s.To).Length);
            file.Radius = (float)Math.Ceiling(rad + 2f);
            file.Notes.Add("P-VAMP-51 P village plan: " + plan.Request.Kind + " in " + biome + ", seed "
                + plan.Request.Seed.ToString(CultureInfo.InvariantCulture) + ", style " + plan.Style + ", "
                + plan.Plots.Count + " buildings, " + F(plan.Diameter) + " m across"
                + (plan.CoreRadius > 0f ? ", Vikings Village core r " + F(plan.CoreRadius) + " m" : "") + ".");
            file.Notes.Add("Heights: each part stands on its pad (a flatten marker: part, shape, size, level above"
                + " the village origin's ground, smoothing, mode level = terrain levelled, hold = left); its pieces"
                + " are written relative to the pad (y 0). Parts without a flatten marker (lights) stand on the"
                + " ground where they are. Street markers: centre line from pos to 'to', width, ground heights y0/y1,"
                + " painted on the ground.");
            file.Notes.Add("Buildings (P-VAMP-81): each bp-house marker is a plot (role, place, middle, size, turn,"
                + " level); the server puts one whole ready-made building on it at run time from its place's"
                + " [VillageBuildings] list (Vikings Village, PlanBuild), unchanged, inside the plot, its door to"
                + " the street, on the levelled pad. Nothing is built piece by piece.");
            foreach (string note in plan.Notes) file.Notes.Add(note);
            return file;
        }
        /// <summary>
        /// Only Ashlands is spelled differently; every other biome uses its enum name.
        /// </summary>
        public static string BiomeName(VillageBiome51 b) { return b == VillageBiome51.Ashlands ? "AshLands" : b.ToString(); }
        /// <summary>
        /// Builds the square at the village middle: the floor, a fire or maypole with benches,
        /// market tables, four corner lights, the people and board markers, and the pad.
        /// </summary>
        static void BuildCentre(VillagePlan51 plan, Kit k, LayoutFile47 l, float swampLevel, ISet<string> stilts)
        {
            VillageBiome51 biome = plan.Request.Biome;
            KitRect r = plan.Centre;
            float cx = r.CentreX, cz = r.CentreZ;
            k.Part = "centre";
            float floor = 0f;
            bool swamp = biome == VillageBiome51.Swamp;
            // In the swamp, the centre is a wooden deck 1 m up on stilts and its props are left
            // out. Elsewhere, every centre except a Wild one gets a stone floor at 0. Props and
            // markers stand on the floor's surface.
            if (swamp)
            {
                FloorResult f = k.Floor(Kit.RectPolygon(r), 1f, "wood_floor");
                k.Stilts(r, 1f, "wood_pole", stilts);
                floor = f.Surface;
            }
            else if (plan.CentreKind != CentreKind51.Wild)
            {
                floor = k.Floor(Kit.RectPolygon(r),
                    0f, "stone_floor_2x2").Surface;
            }
            string fire = biome == VillageBiome51.Mountain ? "bonfire" : "fire_pit";
            // A maypole replaces the fire only for a Wild centre in the Meadows, the Black Forest
            // or the Deep North.
            bool maypole = plan.CentreKind == CentreKind51.Wild
                && (biome == VillageBiome51.Meadows || biome == VillageBiome51.BlackForest || biome == VillageBiome51.DeepNorth);
            // Benches stand 4 m from a bonfire and 3 m from a fire pit, facing each other across
            // it.
            float bench = fire == "bonfire" ? 4f : 3f;
            if (!swamp)
            {
                if (maypole) k.Prop("piece_maypole", new PieceVec(cx, floor, cz), 0f);
                else k.Prop(fire, new PieceVec(cx, floor, cz), 0f);
                k.Prop("piece_bench01", new PieceVec(cx, floor, cz - bench), 0f, "furniture");
                k.Prop("piece_bench01", new PieceVec(cx, floor, cz + bench), 180f, "furniture");
                if (plan.CentreKind == CentreKind51.Market)
                {
                    PieceVec[] sq = { new PieceVec(-1f, 0f, -1f), new PieceVec(1f, 0f, -1f), new PieceVec(1f, 0f, 1f), new PieceVec(-1f, 0f, 1f) };
                    // One table near each corner, 2.5 m in from the X edges and 5 m in from the Z
                    // edges. Example: a 20 by 20 centre puts the tables at x ±7.5 and z ±5 from
                    // its middle.
                    foreach (PieceVec s in sq) k.Prop("piece_table", new PieceVec(cx + s.X * (r.Width / 2f - 2.5f), floor, cz + s.Z * (r.Depth / 2f - 5f)), 0f, "furniture");
                }
            }
            string light = LightOf(biome);
            // Lights sit 1 m inside each corner. In the swamp they sit 0.6 m outside the deck and
            // on the ground at y 0. Example: a 12 m wide centre puts them at ±5, or at ±6.6 in the
            // swamp.
            float m = swamp ? -0.6f : 1f;
            PieceVec[] signs = { new PieceVec(-1f, 0f, -1f), new PieceVec(1f, 0f, -1f), new PieceVec(1f, 0f, 1f), new PieceVec(-1f, 0f, 1f) };
            foreach (PieceVec s in signs) k.Light(light, new PieceVec(cx + s.X * (r.Width / 2f - m), swamp ? 0f : floor, cz + s.Z * (r.Depth / 2f - m)));
            // The people and board markers ring the middle 2.5 m out.
            Marker(l, "heart", cx - 2.5f, floor, cz, 90f, "VS_VillageHeart");
            Marker(l, "board", cx + 2.5f, floor, cz, 270f, "VS_BountyBoard");
            Marker(l, "trader", cx, floor, cz - 2.5f, 0f, "VS_Trader");
            Marker(l, "work-spot", cx + 2.5f, floor, cz - 2.5f, 0f, "centre");
            // For centres other than Core, the stone marker's data carries half the diameter,
            // rounded up.
            if (plan.CentreKind != CentreKind51.Core) Marker(l, "stone-marker", cx, floor, cz + 2.5f, 0f,
                "VV_Mark_stone;r:" + F((float)Math.Ceiling(plan.Diameter / 2f)));
            if (plan.Request.Kind == VillageKind51.Camp) Marker(l, "totem", cx - 2.5f, floor, cz + 2.5f, 0f, "VS_CampTotem");
            // The pad is 1 m wider than the centre on every side. Its clear value is half the
            // longer side plus 6.
            FlattenRect(plan, l, "centre", cx, cz, r.Width + 2f, r.Depth + 2f, 0f, swamp ? swampLevel : plan.CentreLevel, Math.Max(r.Width, r.Depth) / 2f + 6f);
            k.Part = "";
        }
        /// <summary>
        /// In the Plains, one stone ring wall is built as a single 'wall' part. In other biomes,
        /// each side is a separate palisade part named wall#index.
        /// </summary>
        static void BuildWall(VillagePlan51 plan, Kit k, LayoutFile47 l)
        {
            if (plan.Request.Biome == VillageBiome51.Plains)
            {
                k.Part = "wall";
                List<PieceVec> pts = plan.Wall.Select(w => new PieceVec(w.From.X, 0f, w.From.Z)).ToList();
                List<IList<WallOpening>> gates = plan.Wall.Select(w => (IList<WallOpening>)w.Gates.Select(g => WallOpening.Doorway(g, StoneGateway, 4f)).ToList()).ToList();
                // The ring is traced through each side's start point. Each side's gates become
                // doorways.
                k.RingWall(pts, 4f, TownStone, gates);
                // Every side is set to the rounded mean level, so the whole stone ring stands on
                // pads of one height. This changes the plan's wall data.
                float top = Round2(plan.Wall.Average(w => w.Level));
                foreach (WallSide51 s in plan.Wall) s.Level = top;
                foreach (WallSide51 s in plan.Wall) WallPad(plan, l, s, "wall");
            }
            else
                foreach (WallSide51 s in plan.Wall)
                {
                    k.Part = "wall#" + s.Index.ToString(CultureInfo.InvariantCulture);
                    k.Palisade(new PieceVec(s.From.X, 0f, s.From.Z), new PieceVec(s.To.X, 0f, s.To.Z), s.Gates, "stake_wall", "darkwood_gate");
                    WallPad(plan, l, s, k.Part);
                }
            k.Part = "";
        }
        /// <summary>
        /// A pad 4 m wide and 4 m longer than the side, centred on it and turned along it. A clear
        /// value of 0 lets FlattenRect derive one.
        /// </summary>
        static void WallPad(VillagePlan51 plan, LayoutFile47 l, WallSide51 w, string part)
        {
            PieceVec mid = (w.From + w.To) * 0.5f;
            float len = KitMath.Flat(w.To - w.From).Length;
            float yaw = KitMath.YawOfForward(KitMath.Unit(KitMath.Flat(w.To - w.From)));
            FlattenRect(plan, l, part, mid.X, mid.Z, 4f, len + 4f, yaw, w.Level, 0f);
        }
        /// <summary>
        /// Tower parts are numbered from 1. The platform is built at ground height, and its light
        /// goes on the platform's surface.
        /// </summary>
        static void BuildTower(VillagePlan51 plan, Kit k, LayoutFile47 l, int i)
        {
            VillageBiome51 biome = plan.Request.Biome;
            PieceVec t0 = plan.Towers[i];
            k.Part = "tower#" + (i + 1).ToString(CultureInfo.InvariantCulture);
            PieceVec at = new PieceVec(t0.X, 0f, t0.Z);
            FloorResult t = k.WatchPlatform(at, 4f, 6f, "wood_pole2", "wood_floor", "wood_fence");
            k.Light(LightOf(biome), new PieceVec(t0.X, t.Surface, t0.Z));
            // A 6 by 6 pad at the tower's planned height, with clear 7.
            FlattenRect(plan, l, k.Part, t0.X, t0.Z, 6f, 6f, 0f, t0.Y, 7f);
            k.Part = "";
        }
        static void BuildYard(VillagePlan51 plan, Kit k, LayoutFile47 l, Yard51 y)
        {
            // The part is named after the yard's kind and index.
            k.Part = y.Kind + "#" + y.Index.ToString(CultureInfo.InvariantCulture);
            KitRect r = y.Rect;
            PieceVec[] c = { new PieceVec(r.X0, 0f, r.Z0), new PieceVec(r.X1, 0f, r.Z0), new PieceVec(r.X1, 0f, r.Z1), new PieceVec(r.X0, 0f, r.Z1) };
            int gateEdge = y.GateSide == Side.MinusX ? 3 : y.GateSide == Side.PlusX ? 1 : y.GateSide == Side.PlusZ ? 2 : 0;
            // Edges 0 and 2 run along X and the others along Z. MinusX maps to 3, PlusX to 1,
            // PlusZ to 2, and any other side to 0.
            float span = gateEdge == 0 || gateEdge == 2 ? r.Width : r.Depth;   // the gate runs along this edge
            // The gate length is always odd: twice the whole number of 4 m in the edge, plus 1.
            // Example: edges of 8 m and 10 m both give 5.
            float len = 2f * (float)Math.Floor(span / 4f) + 1f;
            KitExt49D.FenceRing(k, c, gateEdge, len, "wood_fence", "wood_gate");
            // Crops are planted on a 1.5 m grid kept 1.5 m inside each edge. The 0.01 lets the
            // last row land exactly on that limit. Example: x from 0 to 6 gives rows at 1.5, 3 and
            // 4.5.
            if (!string.IsNullOrEmpty(y.Crop))
                for (float x = r.X0 + 1.5f; x <= r.X1 - 1.5f + 0.01f; x += 1.5f)
                    for (float z = r.Z0 + 1.5f; z <= r.Z1 - 1.5f + 0.01f; z += 1.5f)
                        KitExt49D.Planted(k, y.Crop, new PieceVec(x, 0f, z), 0f);
            // The pad is 1 m wider on each side and painted Cultivate.
            FlattenRect(plan, l, k.Part, r.CentreX, r.CentreZ, r.Width + 2f, r.Depth + 2f, 0f, y.Level, 0f, "Cultivate");
            k.Part = "";
        }
        /// <summary>
        /// Lays wooden decks along the main streets and lanes at the swamp level. The returned list
        /// starts with the centre and pairs each deck's part name with its rectangle.
        /// </summary>
        static List<KeyValuePair<string, KitRect>> BuildWalkways(VillagePlan51 plan, Kit k, LayoutFile47 l, float level, ISet<string> stilts)
        {
            List<KeyValuePair<string, KitRect>> decks = new List<KeyValuePair<string, KitRect>>();
            List<KitRect> placed = new List<KitRect> { plan.Centre };
            decks.Add(new KeyValuePair<string, KitRect>("centre", plan.Centre));
            foreach (Street51 s in plan.Streets)
            {
                if (s.Kind != "main" && s.Kind != "lane") continue;
                // Main decks are 4 m wide and lane decks 2 m.
                float w = s.Kind == "main" ? 4f : 2f;
                PieceVec start = s.From;
                // A lane with a parent starts back along its direction by the parent's half width
                // minus 2. Example: a parent 8 m wide moves the start 2 m back.
                if (s.Kind == "lane" && s.Parent >= 0) start = s.From - s.Dir * (plan.Streets[s.Parent].Width / 2f - 2f);
                // The length is rounded down to whole 2 m steps, 3 m shorter inside a wall. The
                // 1e-3 keeps exact multiples from slipping down a step. Example: 13 m gives 12, or
                // 10 if walled.
                float len = 2f * (float)Math.Floor((KitMath.Flat(s.To - start).Length - (plan.Walled ? 3f : 0f)) / 2f + 1e-3f);
                // The street direction turned a quarter turn in the ground plane.
                PieceVec across = new PieceVec(s.Dir.Z, 0f, -s.Dir.X);
                KitRect rect;
                while (true)
                {
                    PieceVec e = start + s.Dir * len;
                    PieceVec a = start + across * (w / 2f), b = e - across * (w / 2f);
                    rect = new KitRect(a.X, a.Z, b.X, b.Z);
                    // A deck shortened below 2 m is skipped entirely, and nothing is added for it.
                    if (len < 2f || !placed.Any(r0 => r0.Overlaps(rect))) break;
                    len -= 2f;   // shorten until it no longer overlaps what is already placed
                }
                if (len < 2f) continue;
                placed.Add(rect);
                k.Part = "walk#" + s.Index.ToString(CultureInfo.InvariantCulture);
                decks.Add(new KeyValuePair<string, KitRect>(k.Part, rect));
                k.Floor(Kit.RectPolygon(rect), 1f, "wood_floor");
                k.Stilts(rect, 1f, "wood_pole", stilts);
                KitRect whole = rect;
                if (s.Kind == "main")
                {
                    // the stair down to the ground at the far end; the route widens by the stair
                    PieceVec end = start + s.Dir * len + across * 1f;
                    PieceVec towardGround = end + s.Dir * 2f;
                    k.Stair(new PieceVec(towardGround.X, 0f, towardGround.Z), new PieceVec(end.X, 1f, end.Z), "wood_stair");
                    PieceVec a1 = towardGround + across * 1f, a2 = towardGround - across * (w - 1f);
                    // The bounding box of the deck and the stair foot. It is added to placed so
                    // later decks keep clear of the stair as well.
                    whole = new KitRect(Math.Min(rect.X0, Math.Min(a1.X, a2.X)), Math.Min(rect.Z0, Math.Min(a1.Z, a2.Z)),
                        Math.Max(rect.X1, Math.Max(a1.X, a2.X)), Math.Max(rect.Z1, Math.Max(a1.Z, a2.Z)));
                    placed.Add(whole);
                }
                FlattenRect(plan, l, k.Part, whole.CentreX, whole.CentreZ, whole.Width, whole.Depth, 0f, level, 0f);
            }
            k.Part = "";
            return decks;
        }
        /// <summary>
        /// A rectangle 2×half wide running len along dir from start, with corners rounded to two
        /// places.
        /// </summary>
        static KitRect RectAlong(PieceVec start, PieceVec dir, PieceVec across, float len, float half)
        {
            PieceVec a = start + across * half, b = start + dir * len - across * half;
            return new KitRect(Round2(a.X), Round2(a.Z), Round2(b.X), Round2(b.Z));
        }
        /// <summary>
        /// True if r meets any other plot (grown 1 m on each side, turned by its yaw) or any deck.
        /// r is first shrunk by 0.02, so touching edges do not count.
        /// </summary>
        static bool Blocked(VillagePlan51 plan, Plot51 own, List<KeyValuePair<string, KitRect>> decks, KitRect r)
        {
            Obb2 o = Obb2.Of(new PieceVec(r.CentreX, 0f, r.CentreZ), r.Width - 0.02f, r.Depth - 0.02f, 0f);
            foreach (Plot51 other in plan.Plots)
                if (!ReferenceEquals(other, own) && o.Overlaps(Obb2.Of(other.Centre, other.Width + 2f, other.Depth + 2f, other.Yaw))) return true;
            foreach (var d in decks) if (d.Value.Overlaps(r)) return true;
            return false;
        }
        /// <summary>
        /// The deck base sits 1 m above the swamp level. The rest is how far the floor piece's top
        /// bound rises above its snap box top.
        /// </summary>
        internal static float WalkTop(Kit k, float swampLevel)
        {
            PieceInfo floor = k.Info("wood_floor");
            return swampLevel + 1f + floor.Bounds.Max.Y - Kit.SnapBox(floor).Max.Y;
        }
        /// <summary>
        /// For each plot that is not a tower, finds the deck in line with the point on the plot's
        /// front edge facing its door. If the gap is at most BridgeMaxGap, planks are laid across
        /// it. Otherwise, an L-shaped spur of decks is searched for.
        /// </summary>
        static void BuildBridges(VillagePlan51 plan, Kit k, LayoutFile47 l, List<KeyValuePair<string, KitRect>> decks, float level, float swampLevel)
        {
            float gangplank = level;
            float halfWidth = 1f;
            foreach (Plot51 p in plan.Plots)
            {
                if (p.Role == "tower") continue;
                PieceVec n = KitMath.Unit(KitMath.Flat(p.Front));
                PieceVec t = KitMath.Rot(new PieceVec(1f, 0f, 0f), p.Yaw);
                float d = KitMath.Dot(KitMath.Flat(p.Door - p.Centre), t);
                // g is the middle of the plot's front edge, moved sideways by the door's offset
                // along the plot's X axis.
                PieceVec g = new PieceVec(p.Centre.X, 0f, p.Centre.Z) + n * (p.Depth / 2f) + t * d;
                string walk = null;   // what reaches the point straight ahead of its door
                float gap = float.MaxValue;
                foreach (var d0 in decks)
                {
                    float e = Entry(d0.Value, g, n, t, halfWidth);
                    if (e >= 0f && e < gap) { gap = e; walk = d0.Key; }
                }
                if (Math.Abs(p.Level - level) > 0.05f)
                    plan.Notes.Add(p.Part + ": on another level than the walkways; no bridge");
                else if (walk != null && gap <= BridgeMaxGap)
                {
                    // A gap under 0.05 m means the deck already touches the front, so nothing is
                    // built.
                    if (gap < 0.05f) continue;   // the walkway already runs past its door
                    // The bridge is filed under the deck it reaches.
                    k.Part = walk;
                    k.PlankBridge(new PieceVec(g.X, gangplank, g.Z), n, gap);
                }
                else
                {
                    // Nothing reaches the door straight on: walk out 2 m at a time to the nearest walkway
                    // either ahead or to the side, and put down as much bridge as is left over.
                    string target = null;
                    float stepsOut = 0f, sideSteps = 0f, plankLen = 0f, best = float.MaxValue;
                    PieceVec across = t;
                    // Each step of 2 m out is tried in turn. p1 is the middle of the last 2 m
                    // square of the spur, the point from which a sideways run starts.
                    for (float s = 2f; s <= SpurMaxLength; s += 2f)
                    {
                        PieceVec p1 = g + n * (s - halfWidth);
                        KitRect coveredFromHere = RectAlong(g, n, t, s, halfWidth);
                        // Once a straight run is blocked, every longer run contains it, so the
                        // search stops.
                        if (Blocked(plan, p, decks, coveredFromHere)) break;   // nothing further out is reachable
                        foreach (PieceVec dir in new[] { t, -t })
                            foreach (var d0 in decks)
                            {
                                float gap0 = Entry(d0.Value, p1, dir, n, halfWidth);
                                if (gap0 < 0f) continue;
                                // The spur's own half width is taken off the sideways gap. Whole 2
                                // m deck steps are used, and the remainder becomes planks.
                                // Example: gap0 6.5 gives 5.5, which is 4 m of deck and 1.5 m of
                                // planks.
                                float sidewaySteps = Math.Max(0f, gap0 - halfWidth);
                                float sw = 2f * (float)Math.Floor(sidewaySteps / 2f + 1e-3f);
                                float pl = sidewaySteps - sw;
                                // Keeps the shortest total route within SpurMaxLength.
                                if (s + sw + pl >= best || s + sw + pl > SpurMaxLength) continue;
                                if (sw > 0f && Blocked(plan, p, decks, RectAlong(p1 + dir * halfWidth, dir, n, sw, halfWidth))) continue;
                                best = s + sw + pl;
                                stepsOut = s; sideSteps = sw; plankLen = pl; across = dir;
                                target = d0.Key;
                            }
                    }
                    if (target == null)
                        plan.Notes.Add(p.Part + ": no walkway within " + F(BridgeMaxGap) + " m of its front, nor a free spur of "
                            + F(SpurMaxLength) + " m; no bridge" + (walk == null ? " (none in line with its door)" : " (the nearest in line is " + F(gap) + " m away)"));
                    else
                    {
                        // Spur pieces go under the plot's own part with its own stilt set.
                        k.Part = p.Part + " spur";
                        HashSet<string> once = new HashSet<string>(StringComparer.Ordinal);
                        PieceVec end = g + n * (stepsOut - halfWidth);
                        foreach (KitRect rr in sideSteps > 0f
                            ? new[] { RectAlong(g, n, t, stepsOut, halfWidth), RectAlong(end + across * halfWidth, across, n, sideSteps, halfWidth) }
                            : new[] { RectAlong(g, n, t, stepsOut, halfWidth) })
                        {
                            k.Floor(Kit.RectPolygon(rr), 1f, "wood_floor");
                            k.Stilts(rr, 1f, "wood_pole", once);
                            // Spur pads sit at the swamp level.
                            FlattenRect(plan, l, k.Part, rr.CentreX, rr.CentreZ, rr.Width, rr.Depth, 0f, swampLevel, 0f);
                            // Spurs join the deck list, so later plots can bridge to them.
                            decks.Add(new KeyValuePair<string, KitRect>(k.Part, rr));
                        }
                        if (plankLen > 0.05f)
                        {
                            // The tip is the far end of the sideways run, or the spur's side edge
                            // when there is no sideways run.
                            PieceVec tip = g + n * (stepsOut - halfWidth) + across * (halfWidth + sideSteps);
                            k.PlankBridge(new PieceVec(tip.X, gangplank, tip.Z), across, plankLen);
                        }
                        plan.Notes.Add(p.Part + ": walkway spur to " + target + " (" + F(stepsOut) + " m out, " + F(sideSteps) + " m to the side"
                            + (plankLen > 0.05f ? ", planks " + F(plankLen) + " m" : "") + ")");
                    }
                }
            }
            k.Part = "";
        }
        /// <summary>
        /// dir is treated as running along X when its X part exceeds 0.5, and otherwise along Z.
        /// Returns -1 unless the 2×halfWidth strip around p0 fits within r's extent across dir (to
        /// 0.01). Also returns -1 when r lies behind p0. Otherwise it returns the distance from p0
        /// to r's near edge. Example: r X 10..20, Z 0..4, p0 (7, 2), dir +X, halfWidth 1 gives 3.
        /// </summary>
        static float Entry(KitRect r, PieceVec p0, PieceVec dir, PieceVec across, float halfWidth)
        {
            bool z = Math.Abs(dir.X) > .5f;
            float u = z ? p0.Z : p0.X, lo = z ? r.Z0 : r.X0, hi = z ? r.Z1 : r.X1;
            if (u - halfWidth < lo - 0.01f || u + halfWidth > hi + 0.01f) return -1f;
            float v = z ? p0.X : p0.Z;
            float gap = (z ? dir.X : dir.Z) > 0f ? (z ? r.X0 : r.Z0) - v : v - (z ? r.X1 : r.Z1);
            return gap < -0.01f ? -1f : Math.Max(0f, gap);
        }
        /// <summary>
        /// Lights line the streets other than squares and lanes, every LightSpacing starting half a
        /// spacing in. They sit 0.5 m beyond the street's edge at ground height. Example: spacing
        /// 10 on a 25 m street gives spots at 5, 15 and 25.
        /// </summary>
        static void BuildLights(VillagePlan51 plan, Kit k)
        {
            string light = LightOf(plan.Request.Biome);
            k.Part = LightsPart;
            List<PieceVec> used = new List<PieceVec>();
            int placed = 0;
            foreach (Street51 s in plan.Streets)
            {
                if (s.Kind == "square" || s.Kind == "lane") continue;
                PieceVec across = new PieceVec(s.Dir.Z, 0f, -s.Dir.X);
                float spacing = plan.Sizes.LightSpacing;
                for (float along = spacing / 2f; along <= s.Length; along += spacing)
                {
                    // Sides alternate on one counter across all streets. The counter also advances
                    // for rejected spots.
                    PieceVec at0 = s.From + s.Dir * along + (placed % 2 == 0 ? across : -across) * (s.Width / 2f + 0.5f);
                    at0 = new PieceVec(Round2(at0.X), 0f, Round2(at0.Z));
                    // A spot is dropped if its 1 m box is blocked or another light is within 4 m.
                    if (LightFree(plan, at0) && !used.Any(q => KitMath.Flat(q - at0).Length < 4f))
                    {
                        k.Light(light, at0);
                        used.Add(at0);
                    }
                    placed++;
                }
            }
            k.Part = "";
        }
        /// <summary>
        /// False if the 1 m box at the spot meets any plot grown 1 m, the centre grown 2 m, a tower
        /// within 5 m on both axes, a yard grown 2 m, or a non-square street's box.
        /// </summary>
        static bool LightFree(VillagePlan51 plan, PieceVec at)
        {
            Obb2 box = Obb2.Of(at, 1f, 1f, 0f);
            foreach (Plot51 p in plan.Plots)
                if (box.Overlaps(Obb2.Of(p.Centre, p.Width + 2f, p.Depth + 2f, p.Yaw))) return false;
            if (plan.Centre.Grow(2f).Contains(at.X, at.Z, 1e-3f)) return false;
            // This band reaches 3 m to either side of the wall's rectangle.
            if (plan.Walled && !plan.WallRect.Grow(-3f).Contains(at.X, at.Z, 1e-3f) && plan.WallRect.Grow(3f).Contains(at.X, at.Z, 1e-3f)) return false; // under the palisade
            foreach (PieceVec t in plan.Towers) if (Math.Abs(t.X - at.X) < 5f && Math.Abs(t.Z - at.Z) < 5f) return false;
            foreach (Yard51 y in plan.Yards) if (y.Rect.Grow(2f).Contains(at.X, at.Z, 1e-3f)) return false;
            foreach (Street51 s in plan.Streets)
                if (s.Kind != "square" && VillagePlanner.StreetBox(s, 0.2f).Overlaps(box)) return false;
            // It is also kept 1 m outside the core radius, if there is one.
            if (plan.CoreRadius > 0f && KitMath.Flat(at).Length < plan.CoreRadius + 1f) return false;
            return true;
        }
        /// <summary>
        /// Puts a light 0.5 front-lengths out and 1.8 m to the side of the door. The person marker
        /// stands 0.6 front-lengths out, turned half round from the plot's yaw. Workshops and farms
        /// get a work-spot marker; other plots get a home marker.
        /// </summary>
        static void BuildPlotFront(VillagePlan51 plan, Kit k, LayoutFile47 l, Plot51 p)
        {
            k.Part = p.Part;
            PieceVec front = p.Front;
            PieceVec across = KitMath.Rot(new PieceVec(1f, 0f, 0f), p.Yaw);
            PieceVec door = p.Door - p.Centre;
            PieceVec mid = new PieceVec(p.Centre.X, 0f, p.Centre.Z) + KitMath.Flat(door) + front * 0.5f + across * 1.8f;
            k.Light(LightOf(plan.Request.Biome), new PieceVec(Round2(mid.X), 0f, Round2(mid.Z)));
            PieceVec stand = new PieceVec(p.Centre.X, 0f, p.Centre.Z) + KitMath.Flat(door) + front * 0.6f;
            string role = p.Role == "workshop" || p.Role == "farm" ? "work-spot" : "home";
            Marker(l, role, stand.X, 0f, stand.Z, KitMath.NormYaw(p.Yaw + 180f), p.Part);
            k.Part = "";
        }
        static void HouseMarker(VillagePlan51 plan, LayoutFile47 l, Plot51 p)
        {
            // P-VAMP-81: the plot's place, middle, size and turn; the server puts a whole ready-made building
            // on it at run time.
            l.Markers.Add(new LayoutMarker47 { Type = "bp-house", Pos = V(p.Centre.X, 0f, p.Centre.Z), Rot = V(0f, p.Yaw, 0f),
                Data = "role=" + p.Role + ";place=" + plan.Name + ";plot=" + p.Part + ";x=" + F(p.Centre.X) + ";z=" + F(p.Centre.Z)
                    + ";w=" + F(p.Width) + ";d=" + F(p.Depth) + ";yaw=" + F(p.Yaw) + ";level=" + F(p.Level)
                    + Workshops54_5.MarkerFields(plan, p) });
        }
        /// <summary>
        /// Rect shapes go through FlattenRect with the plot-sized pad and the given base. Other
        /// shapes keep their own radius, smoothing and paint. In the Mistlands, the clear value is
        /// at least the radius plus 3.
        /// </summary>
        static void FlattenMarker(VillagePlan51 plan, LayoutFile47 l, string part, TerrainMod51 t, float w, float d, float clear, float baseLevel)
        {
            bool swamp = plan.Request.Biome == VillageBiome51.Mistlands;
            if (t.Shape == "rect") { FlattenRect(plan, l, part, t.X, t.Z, w, d, t.Rotation, t.Y, clear, "", baseLevel); return; }
            l.Markers.Add(new LayoutMarker47 { Type = "flatten", Pos = V(t.X, 0f, t.Z), Rot = V(0f, t.Rotation, 0f),
                Data = "part=" + part + ";base=" + F(baseLevel) + ";shape=" + t.Shape + ";r=" + F(t.Radius)
                    + ";level=" + F(t.Y) + ";smooth=" + F(t.Smooth) + ";paint=" + t.Paint + ";mode=level;src=design"
                    + (swamp ? ";clear=" + F(Math.Max(clear, t.Radius + 3f)) : "") });
        }
        /// <summary>
        /// The base defaults to the level when none is given, and the smoothing comes from the
        /// plan's sizes. In the Mistlands, a clear value of 0 or less becomes half the longer side
        /// plus 2, rounded up. Example: 4 by 14 gives 9.
        /// </summary>
        static void FlattenRect(VillagePlan51 plan, LayoutFile47 l, string part, float x, float z, float w, float d, float yaw, float level, float clear, string paint = "", float baseLevel = float.NaN)
        {
            bool swamp = plan.Request.Biome == VillageBiome51.Mistlands;
            l.Markers.Add(new LayoutMarker47 { Type = "flatten", Pos = V(x, 0f, z), Rot = V(0f, KitMath.NormYaw(yaw), 0f),
                Data = "part=" + part + ";base=" + F(float.IsNaN(baseLevel) ? level : baseLevel) + ";shape=rect;w=" + F(w) + ";d=" + F(d) + ";level=" + F(level)
                    + ";smooth=" + F(plan.Sizes.FlattenSmooth) + ";paint=" + paint + ";mode=level"
                    + (swamp ? ";clear=" + F(clear > 0f ? clear : (float)Math.Ceiling(Math.Max(w, d) / 2f + 2f)) : "") });
        }
        /// <summary>
        /// Writes a marker at the given point with only a yaw, normalised by KitMath.NormYaw.
        /// </summary>
        static void Marker(LayoutFile47 l, string type, float x, float y, float z, float yaw, string data) =>
            l.Markers.Add(new LayoutMarker47 { Type = type, Pos = V(x, y, z), Rot = V(0f, KitMath.NormYaw(yaw), 0f), Data = data });
        /// <summary>
        /// The light piece used for the centre, towers, streets and doors in each biome.
        /// </summary>
        public static string LightOf(VillageBiome51 b)
        {
            switch (b)
            {
                case VillageBiome51.Swamp: return "piece_groundtorch_green";
                case VillageBiome51.Mountain: return "piece_brazierfloor01";
                case VillageBiome51.Mistlands: return "piece_dvergr_lantern_pole";
                default: return "piece_groundtorch_wood";
            }
        }
        /// <summary>
        /// The mean of the centre level and both end heights of every main street and lane, rounded
        /// by Round2.
        /// </summary>
        static float SwampLevel(VillagePlan51 plan)
        {
            List<float> tops = new List<float> { plan.CentreLevel };
            foreach (Street51 s in plan.Streets)
                if (s.Kind == "main" || s.Kind == "lane") { tops.Add(s.From.Y); tops.Add(s.To.Y); }
            return Round2(tops.Average());
        }
        static float[] V(float x, float y, float z) => new[] { x, y, z };
        static float Round2(float v) => VillagePlanner.Round2(v);
        /// <summary>
        /// Formats with at most two decimals in the invariant culture, so 3.456 becomes "3.46" and
        /// 2 becomes "2". A tiny negative value formats as "-0", which is replaced with "0".
        /// </summary>
        internal static string F(float v) { string r = v.ToString("0.##", CultureInfo.InvariantCulture); return r == "-0" ? "0" : r; }
    }
}
