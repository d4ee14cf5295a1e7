/*
 * Works out which level of an underground city a point belongs to, and gives each level's floor
 * height, climate, name token and the spawn spot. Callers snap a gate position to a city corner
 * with Origin or Corner, then pass that corner and a world point to LevelAt, which moves the point
 * into corner-local x and z before LevelAtLocal tests it. Inside the 128-metre square centred on
 * the corner, height alone picks the level, and the lake box splits the forge band. Outside that
 * square, points within 192 metres that lie low enough count as mines. FloorOf, ClimateOf,
 * EnvironmentOf and NameToken then map the level that was found.
 */
using System;
using System.Globalization;

namespace ZaltaVel.Logic.Nidavellir100
{
    // An axis-aligned box in coordinates local to the city's corner; every maximum is
    // exclusive.
    public struct CityBox100
    {
        public CityLevel100 Level;
        public float X0;
        public float X1;
        public float Y0;
        public float Y1;
        public float Z0;
        public float Z1;

        public CityBox100(CityLevel100 level, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            Level = level;
            X0 = x0;
            X1 = x1;
            Y0 = y0;
            Y1 = y1;
            Z0 = z0;
            Z1 = z1;
        }

        /// <summary>
        /// The minimum edges are inclusive and the maximum edges exclusive, so boxes that share a
        /// face never both claim a point on it. A NaN coordinate fails every comparison and counts
        /// as outside.
        /// </summary>
        public bool Contains(float x, float y, float z)
        {
            return x >= X0 && x < X1 && y >= Y0 && y < Y1 && z >= Z0 && z < Z1;
        }
    }

    // The levels of the dwarven city. Every box is axis-aligned, so no inside or outside
    // question outlasts one comparison.
    public static class City100
    {
        /// <summary>
        /// Corner snaps positions to a grid of this size.
        /// </summary>
        public const float ZoneSize = 64f;
        public const float Half = 64f;

        // Floor heights of the levels.
        public const float LayoutBase = 4000f;
        public const float GateHallFloor = 4100f;
        public const float MarketFloor = 4078f;
        public const float LivingFloor = 4056f;
        public const float ForgeFloor = 4030f;
        public const float LakeSurface = 4026f;
        public const float MinesBottom = 4010f;
        public const float Top = 4130f;
        public const float Bottom = 4000f;

        // Where each level starts, below its floor.
        public const float GateHallFrom = GateHallFloor - 8f;
        /// <summary>
        /// With the floors above, the bands start at 4092 for the gate hall, 4070 for the market,
        /// 4048 for the living halls and 4020 for the forge. LevelAtLocal tests them from the top
        /// down.
        /// </summary>
        public const float MarketFrom = MarketFloor - 8f;
        public const float LivingFrom = LivingFloor - 8f;
        public const float ForgeFrom = ForgeFloor - 10f;
        public const float MineReach = 128f;
        public const float MinesOutsideTop = LivingFloor - 8f;

        /// <summary>
        /// Its height of 4020 to 4048 is exactly the forge band, so inside that band only its x and
        /// z decide between lake and forge.
        /// </summary>
        public static readonly CityBox100 LakeBox = new CityBox100(
            CityLevel100.Lake, -60f, -12f,
            4020f, 4048f, 22f, 58f);

        public static readonly CityBox100 LakeWater = new CityBox100(
            CityLevel100.Lake, -60f, -12f,
            4021f, 4026f,
            26f, 58f);

        public static readonly CityBox100 AncestorsBox = new CityBox100(CityLevel100.Market,
            -54f, -26f,
            4076f, 4092f,
            -8f, 8f);

        /// <summary>
        /// Ordered from top to bottom, the same order in which LevelAtLocal tests the bands.
        /// </summary>
        public static readonly CityLevel100[] Levels = new CityLevel100[]
        {
            CityLevel100.GateHall, CityLevel100.Market, CityLevel100.LivingHalls,
            CityLevel100.ForgeDeep, CityLevel100.Lake, CityLevel100.Mines
        };

        // Where a player arrives, relative to the city's corner.
        public const float SpawnX = -40f;
        public const float SpawnZ = 0f;
        /// <summary>
        /// The local point (-40, 0) at 4078 falls in the market band and also inside AncestorsBox.
        /// </summary>
        public const float SpawnY = 4078f;

        public static void Origin(float gateX, float gateZ, out float ox, out float oz)
        {
            ox = Corner(gateX); oz = Corner(gateZ);
        }

        public static float Corner(float v)
        {
            // Rounds to the nearest grid line offset by 32, with halves rounding away from zero.
            // For example, v = 100 gives 68 / 64 = 1.06, which rounds to 1 and yields 96, while v
            // = 0 gives -0.5, which rounds to -1 and yields -32.
            return (float)(Math.Round((v - 32.0) / ZoneSize, MidpointRounding.AwayFromZero) * ZoneSize + 32.0);
        }

        public static bool InCity(float ox, float oz, float x, float y, float z)
        {
            return LevelAt(ox, oz, x, y, z) != CityLevel100.None;
        }

        public static CityLevel100 LevelAt(float ox, float oz, float x, float y, float z)
        {
            return LevelAtLocal(x - ox, y, z - oz);
        }

        public static CityLevel100 LevelAtLocal(float lx, float y, float lz)
        {
            // Comparisons with NaN are false, so without this check a NaN height inside the square
            // would pass the range test and fall through to Mines.
            if (float.IsNaN(lx) || float.IsNaN(y) || float.IsNaN(lz)) { return CityLevel100.None; }

            // Both ends are inclusive, so y = 4130 still counts as the gate hall.
            if (y < Bottom || y > Top) { return CityLevel100.None; }

            bool square = lx >= -Half && lx < Half && lz >= -Half && lz < Half;
            if (!square)
            {
                // Around the city's square only the mines reach out, and only below the
                // living halls.
                return lx >= -192f && lx < 192f && lz >= -192f && lz < 192f
                    && y < MinesOutsideTop
                    ? CityLevel100.Mines : CityLevel100.None;
            }
            // For example, (lx -30, y 4025, lz 40) is inside the square and at or above 4020. It
            // lies within LakeBox on every axis, so it is Lake; at lz 0 it would be ForgeDeep.
            if (y >= GateHallFrom) { return CityLevel100.GateHall; }
            if (y >= MarketFrom) { return CityLevel100.Market; }
            if (y >= LivingFrom) { return CityLevel100.LivingHalls; }
            if (y >= ForgeFrom)
            {
                return LakeBox.Contains(lx, y, lz) ? CityLevel100.Lake : CityLevel100.ForgeDeep;
            }
            return CityLevel100.Mines;
        }

        public static float FloorOf(CityLevel100 level)
        {
            switch (level)
            {
                case CityLevel100.GateHall: return GateHallFloor;
                case CityLevel100.Market: return MarketFloor;
                case CityLevel100.LivingHalls: return LivingFloor;
                case CityLevel100.ForgeDeep: return ForgeFloor;
                case CityLevel100.Lake: return LakeSurface;
                case CityLevel100.Mines: return MinesBottom;
                // None, or any value not listed, has no floor, so this returns NaN rather than a
                // height.
                default: return float.NaN;
            }
        }

        public static Climate100 ClimateOf(CityLevel100 level)
        {
            switch (level)
            {
                case CityLevel100.GateHall:
                case CityLevel100.Mines:
                    return Climate100.Cold;
                case CityLevel100.Market:
                case CityLevel100.LivingHalls:
                case CityLevel100.Lake:
                    return Climate100.Mild;
                case CityLevel100.ForgeDeep:
                    return Climate100.Warm;
                default:
                    return Climate100.None;
            }
        }

        public static string EnvironmentOf(CityLevel100 level, string cold, string mild)
        {
            switch (ClimateOf(level))
            {
                case Climate100.Cold: return cold;
                case Climate100.Mild:
                // Warm has no string of its own and shares the mild one, while None yields null.
                case Climate100.Warm: return mild;
                default: return null;
            }
        }

        // Localisation keys for the place names.
        public static string NameToken(CityLevel100 level)
        {
            switch (level)
            {
                case CityLevel100.GateHall: return "$vg_p100_place_gatehall";
                case CityLevel100.Market: return "$vg_p100_place_market";
                case CityLevel100.LivingHalls: return "$vg_p100_place_living";
                case CityLevel100.ForgeDeep: return "$vg_p100_place_forge";
                case CityLevel100.Lake: return "$vg_p100_place_lake";
                case CityLevel100.Mines: return "$vg_p100_place_mines";
                // None gets an empty token rather than null.
                default: return "";
            }
        }

        public static void SpawnSpot(float ox, float oz, out float x, out float y, out float z)
        {
            // Only x and z are offset by the corner; the height is absolute.
            x = ox + SpawnX; y = SpawnY; z = oz + SpawnZ;
        }

        internal static string F(float v)
        {
            // Writes at most two decimals with a dot regardless of the machine's culture, so 1.5f
            // becomes "1.5" and 2f becomes "2".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
