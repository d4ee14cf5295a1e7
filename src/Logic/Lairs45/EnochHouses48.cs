/*
 * Describes eight ruined houses by footprint, door side, wall height, roof ridge, windows, damage
 * and chest, and builds each from that data. The lookup helpers turn a house index into its
 * centre, part name, half-sizes and back side, find which house holds a world point, and map world
 * points into a frame aligned with the door. Whole builds an intact house with a Kit: a walled
 * room with openings, a gable roof on top and, for some houses, a chest marker. House builds that
 * intact copy, ruins it with the house's damage and seed, and appends the result to the city kit.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>One ruined house.</summary>
    public sealed class EnochHouseSpec50
    {
        public KitRect    Rect;
        /// <summary>Which side holds the doorway.</summary>
        public Side       DoorSide      = Side.PlusZ;
        public float      DoorWidth     = 2f;
        public float      DoorHeight    = 2f;
        /// <summary>
        /// Whole only checks whether this is above zero, then places one centred window on each
        /// qualifying wall.
        /// </summary>
        public int        WindowsPerSide;
        public float      WallHeight    = 2f;
        /// <summary>The axis the roof ridge runs along, 'z' or 'x'.</summary>
        public char       Ridge         = 'z';
        /// <summary>
        /// Read through the Damage array, which House passes to Ruin.
        /// </summary>
        public float      Damage;
        public bool       Chest;
        public string     Model         = "";
    }

    /// <summary>Eight houses, each with its own model name.</summary>
    public static class EnochHouses48
    {
        /// <summary>
        /// Matches the eight entries in Specs; HouseOf loops up to this count.
        /// </summary>
        public const int    Count = 8;
        public const string Tag   = "house";
        /// <summary>
        /// Each house ruins with Seed + i, so house 3 always gets 5003 and its ruin comes out the
        /// same on every build.
        /// </summary>
        public const int    Seed  = 5000;
        /// <summary>
        /// Whole puts the floor this far above the given height, so h = 10 gives a floor at 10.25.
        /// </summary>
        public const float  FloorTop = 0.25f;

        /// <summary>Eight rectangles, none overlapping another.</summary>
        public static readonly EnochHouseSpec50[] Specs = new EnochHouseSpec50[]
        {
            H("DN_hut01", -22f, -68f, -18f, -64f, 2f, 'z', Side.PlusZ, 2f, 0, 0.15f, chest: true),
            H("northvillage_house1", -32f, -62f, -24f, -54f, 4f, 'x', Side.PlusZ, 2f, 1, 0.45f, chest: true),
            H("northvillage_granary", 16f, -68f, 20f, -60f, 2f, 'z', Side.PlusZ, 2f, 0, 0.70f),
            H("northvillage_stable", 24f, -60f, 36f, -52f, 2f, 'x', Side.PlusZ, 4f, 0, 0.30f),
            H("northvillage_tower", -14f, -36f, -10f, -32f, 8f, 'x', Side.PlusX, 2f, 0, 0.55f),
            H("LumberCamp", -36f, -38f, -20f, -30f, 2f, 'x', Side.MinusZ, 2f, 0, 0.80f),
            H("northvillage_house2", 10f, -38f, 18f, -30f, 6f, 'z', Side.MinusX, 2f, 1, 0.50f),
            H("northvillage_house1", 24f, -40f, 32f, -28f, 4f, 'z', Side.PlusX, 4f, 0, 0.35f),
        };

        /// <summary>
        /// Positional shorthand for the Specs table; door height is always 2 and chest defaults to
        /// false.
        /// </summary>
        private static EnochHouseSpec50 H(string model, float x0, float z0, float x1, float z1,
            float wallH, char ridge, Side door, float doorW, int windows, float damage, bool chest = false)
        {
            return new EnochHouseSpec50
            {
                Model          = model,
                Rect           = new KitRect(x0, z0, x1, z1),
                WallHeight     = wallH,
                Ridge          = ridge,
                DoorSide       = door,
                DoorWidth      = doorW,
                DoorHeight     = 2f,
                WindowsPerSide = windows,
                Damage         = damage,
                Chest          = chest
            };
        }
        public static float CentreX(int i)
        {
            return Specs[i].Rect.CentreX;
        }
        public static float CentreZ(int i)
        {
            return Specs[i].Rect.CentreZ;
        }
        public static string PartOf(int i)
        {
            // Whole tags its kit with this name and House appends under the same name, for example
            // "house-3".
            return "house-" + i;
        }
        /// <summary>Which house a world point is inside of, or -1 when it is in the road between
        /// them.</summary>
        public static int HouseOf(float x, float z)
        {
            // The first house in index order whose rectangle passes Contains wins.
            for (int i = 0; i < Count; i++)
                if (Specs[i].Rect.Contains(x, z, 1f))
                    return i;
            return -1;
        }
        /// <summary>A world point in the house frame — door face at +doorSide, +b to the right.</summary>
        public static void ToHouse(int i, float x, float z, out float a, out float b)
        {
            float dx = x - CentreX(i);
            float dz = z - CentreZ(i);
            // a runs out through the door face and b runs across it. With the door on PlusZ, a
            // point 1 m past the centre in z and 2 m in x gives a = 1 and b = 2. The default
            // branch covers MinusZ.
            switch (Specs[i].DoorSide)
            {
                case Side.PlusX:  a = dx;  b = -dz; break;
                case Side.MinusX: a = -dx; b =  dz; break;
                case Side.PlusZ:  a = dz;  b =  dx; break;
                default:          a = -dz; b = -dx; break;
            }
        }
        /// <summary>Half of the footprint along the door axis and across it.</summary>
        public static void HalfSizes(int i, out float halfA, out float halfB)
        {
            KitRect r = Specs[i].Rect;
            // When the door is on an X side the door axis is x, so halfA comes from Width;
            // otherwise it comes from Depth.
            bool alongX = Specs[i].DoorSide == Side.PlusX || Specs[i].DoorSide == Side.MinusX;
            halfA = (alongX ? r.Width : r.Depth) / 2f;
            halfB = (alongX ? r.Depth : r.Width) / 2f;
        }
        /// <summary>The side opposite the door.</summary>
        public static Side BackSide(int i)
        {
            // Steps two values on in a four-value cycle of Side, which gives the opposite side
            // only while Side lists opposite sides two apart.
            return (Side)(((int)Specs[i].DoorSide + 2) % 4);
        }

        /// <summary>One house, intact, with its doorway, windows and a 45-degree gable roof.</summary>
        public static BuildResult Whole(Catalogue cat, float h, int i, out LayoutMarker47 chest)
        {
            EnochHouseSpec50 s = Specs[i];
            Kit kit = new Kit(cat) { Part = PartOf(i) };
            float floor = h + FloorTop;

            // A door in a Z-facing wall is positioned along x, so it takes the centre x, and the
            // other way round.
            bool doorOnZ = s.DoorSide == Side.PlusZ || s.DoorSide == Side.MinusZ;
            List<RoomOpening> openings = new List<RoomOpening>
                { new RoomOpening { Side = s.DoorSide, At = doorOnZ ? s.Rect.CentreX : s.Rect.CentreZ,
                    Opening = WallOpening.Doorway(float.NaN, s.DoorWidth, s.DoorHeight, 0f) } };
            if (s.WindowsPerSide > 0)
            {
                // Visits every side but the door side. Even side values take Width and centre x,
                // odd values take Depth and centre z.
                for (int side = 0; side < 4; side++)
                {
                    if (side == (int)s.DoorSide)
                        continue;
                    KitRect r = s.Rect;
                    float span = side % 2 == 0 ? r.Width : r.Depth;
                    float at = side % 2 == 0 ? r.CentreX : r.CentreZ;
                    // Walls shorter than 8 get no window; the 0.01 margin keeps an 8 m wall from
                    // being skipped by rounding. House 1 (8 by 8, door PlusZ) gets three windows.
                    if (span < 8f - 0.01f)
                        continue;
                    openings.Add(new RoomOpening { Side = (Side)side, At = at,
                        Opening = WallOpening.Window(float.NaN, s.WallHeight - 2f, "Piece_grausten_window_4x2", float.NaN) });
                }
            }

            // The room result is kept because ChestMarker needs it.
            RoomResult room = kit.Room(s.Rect, floor, s.WallHeight,
                KitMaterials.Grausten, openings,
                false, false, null, null);

            // The roof sits on top of the walls at floor + WallHeight, pitched at 45 degrees along
            // the spec's ridge axis.
            kit.GableRoof(s.Rect, floor + s.WallHeight, s.Ridge, 45, KitMaterials.GraustenRoof, 0f, false);

            chest = null;
            if (s.Chest)
            {
                // The chest goes against the wall opposite the door, and its marker's second
                // coordinate is then set to the floor height.
                chest = kit.ChestMarker(room, BackSide(i), float.NaN, "TreasureChest_charredfortress", EnochCity45.ChestBox);
                chest.Pos[1] = floor;
            }
            return kit.Result;
        }
        public static BuildResult Whole(Catalogue cat, float h, int i)
        {
            LayoutMarker47 unused;
            return Whole(cat, h, i, out unused);
        }

        /// <summary>One ruined house, appended to the city kit; the ruined copy's markers are
        /// dropped.</summary>
        public static List<PlacedPiece> House(Kit city, float h, int i, out LayoutMarker47 chest)
        {
            // The chest marker comes from the intact build.
            BuildResult whole = Whole(city.Catalogue, h, i, out chest);
            BuildResult ruined = new Kit(city.Catalogue)
                .Ruin(whole, Damage[i], Seed + i);
            // The ruined copy's markers are cleared, so the chest returned through Whole is the
            // only marker House hands back.
            ruined.Markers.Clear();
            return city.Append(ruined, PartOf(i));
        }

        /// <summary>
        /// Static initializers run in textual order, so this must stay below Specs; above it, Specs
        /// would still be null when ConvertAll runs.
        /// </summary>
        public static readonly float[] Damage = Array.ConvertAll<EnochHouseSpec50, float>(Specs, s => s.Damage);
    }
}
