using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    // Sea boss (Serpent): star level, forced-spawn distance band, swim depth, torpor drift
    // towards the altar and the summon gate.
    public static class SeaBoss24Rules
    {
        public const string SourceCreature = "Serpent";
        public const float WaterLevel = 30f;

        // → level = stars + 1 (StarredDrops.Stars(level) = level - 1).
        public const int DefaultStars = 10;

        // Biome bit values.
        public const int BiomeMeadows = 1;
        public const int BiomeSwamp = 2;
        public const int BiomeMountain = 4;
        public const int BiomeBlackForest = 8;
        public const int BiomePlains = 16;
        public const int BiomeAshLands = 32;
        public const int BiomeDeepNorth = 64;
        public const int BiomeOcean = 256;
        public const int BiomeMistlands = 512;

        // Shore band: the biomes whose land may border the sea boss's water.
        public const int ShoreBiomes = BiomeMeadows | BiomeSwamp | BiomeMountain | BiomeBlackForest |
            BiomePlains | BiomeMistlands;

        // Shore selection: altitude window above the water surface.
        public const float MinAltitude = 1f;
        public const float MaxAltitude = 5f;

        public const float ExteriorRadius = 16f;

        // Terrain-variation band: accept land beside the water that has more relief
        // than a sandbank.
        public const float MinTerrainDelta = 8f;
        public const float MaxTerrainDelta = 60f;

        // Forced-spawn distance band from the altar, in metres.
        public const float DefaultMinDistance = 9000f;
        public const float DefaultMaxDistance = 10000f;
        public const float LandEdge = 10000f;
        public const float WorldEdge = 10500f;

        // Altar seat of the sea boss, resolved from Contract24.Seats by boss prefab.
        public static readonly string SeatId = FindSeatId();

        static string FindSeatId()
        {
            foreach (var s in Contract24.Seats)
                if (s.BossPrefab == "VG_SeaSerpent") return s.SeatId;
            return null;
        }

        // --- star level -------------------------------------------------------------------

        // vg_level = stars + 1, floored to 1.
        public static int LevelForStars(int stars)
        {
            // 10 stars gives level 11. Any stars value of -1 or below gives level 1.
            return Math.Max(1, stars + 1);
        }

        // --- forced-spawn distance band ----------------------------------------------------

        // Effective altar-distance band: min is clamped to [0, LandEdge] so land exists in the
        // band; max beats the min by at least SpawnSlack and stays within WorldEdge.
        public static void Band(float min, float max, out float effectiveMin, out float effectiveMax)
        {
            // Band(9800, 9900) gives 9800..10300, since max is raised to min + 500. Band(12000, 0)
            // gives 10000..10500. A negative min becomes 0.
            effectiveMin = Math.Max(0f, Math.Min(min, LandEdge));
            effectiveMax = Math.Min(WorldEdge, Math.Max(max, effectiveMin + SpawnSlack));
        }

        const float SpawnSlack = 500f;

        // A min distance this far out likely leaves no shore inside the band.
        public static bool LikelyNoShore(float min)
        {
            return min > 9700f;
        }

        // Water depth above a ground sample, never negative.
        public static float Depth(float groundY, float waterLevel)
        {
            // Ground above the water surface gives 0, not a negative depth.
            return Math.Max(0f, waterLevel - groundY);
        }

        // World coordinates of ring arc i of n around a point at distance radius (angle 0 is east).
        public static void RingPoint(int i, int n, float radius, out float dx, out float dz)
        {
            // n of zero or less gives angle 0, the point (radius, 0). With i = 1 and n = 4 the
            // point is (≈0, radius).
            double a = n <= 0 ? 0.0 : 2.0 * Math.PI * i / n;
            dx = (float)(Math.Cos(a) * radius);
            dz = (float)(Math.Sin(a) * radius);
        }

        // --- Swim Depth --------------------------------------------------------------------

        // Deepest sample of a ring that is at least minDepth deep (-1 if none).
        public static int PickSpawn(IList<float> groundY, float waterLevel, float minDepth)
        {
            int best = -1;
            float bestDepth = -1f;
            if (groundY == null) return -1;
            for (int i = 0; i < groundY.Count; i++)
            {
                float d = Depth(groundY[i], waterLevel);
                // Strict greater-than keeps the first of equal depths. A minDepth of 0 would also
                // accept dry samples, whose depth is 0.
                if (d >= minDepth && d > bestDepth) { best = i; bestDepth = d; }
            }
            return best;
        }

        // Deepest sample overall (-1 for an empty list): the last-resort floor pick when no
        // sample beats the slider.
        public static int Deepest(IList<float> groundY)
        {
            int best = -1;
            if (groundY == null) return -1;
            for (int i = 0; i < groundY.Count; i++)
                if (best < 0 || groundY[i] < groundY[best]) best = i;
            return best;
        }

        public static bool HasDeepWater(IList<float> groundY, float waterLevel, float minDepth)
        {
            return PickSpawn(groundY, waterLevel, minDepth) >= 0;
        }

        // Spawn height: swimDepth below the water surface.
        public static float SpawnY(float waterLevel, float swimDepth)
        {
            // A negative swim depth puts the spawn at the surface.
            return waterLevel - Math.Max(0f, swimDepth);
        }

        // --- torpor drift ------------------------------------------------------------------

        // A torpid, undrained boss drifts towards the altar while no vampire is in reach and
        // the water ahead stays deep enough.
        public static bool ShouldDrift(bool torpid, bool drained, float distanceToAltar, float stopDistance,
            bool vampireInReach, float nextDepth, float minFloatDepth)
        {
            // Every condition must hold; an ongoing drift stops as soon as any one fails.
            return torpid && !drained && !vampireInReach && distanceToAltar > stopDistance &&
                nextDepth >= minFloatDepth;
        }

        public static void DriftStep(float x, float z, float tx, float tz, float speed, float dt,
            float stopDistance, out float nx, out float nz)
        {
            // From (0,0) towards (10,0) at speed 2 for dt 1 with stop distance 5, the boss moves
            // to (2,0). With stop distance 9 only the 1 m left is covered, to (1,0), so it never
            // enters the stop circle.
            float dx = tx - x, dz = tz - z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            float step = Math.Max(0f, speed) * Math.Max(0f, dt);
            float remaining = d - Math.Max(0f, stopDistance);
            // This guards the division by d and keeps a boss already inside the stop distance in
            // place.
            if (d <= 0.0001f || remaining <= 0f) { nx = x; nz = z; return; }
            float move = Math.Min(step, remaining);
            nx = x + dx / d * move; nz = z + dz / d * move;
        }

        // --- level setter choice (seam 2) --------------------------------------------------

        public enum LevelPath { StarLevelSystem, VanillaFallback, StarLevelSystemRefused }

        public static LevelPath ChoosePath(bool slsAvailable, bool slsAccepted)
        {
            if (!slsAvailable) return LevelPath.VanillaFallback;
            return slsAccepted ? LevelPath.StarLevelSystem : LevelPath.StarLevelSystemRefused;
        }

        // Log wording: star count for both levels (StarredDrops.Stars mapping).
        public static string LevelLine(LevelPath path, int wantedLevel, int actualLevel)
        {
            // Invariant culture keeps the log wording identical on every locale.
            string levels = string.Format(CultureInfo.InvariantCulture,
                "level {0} ({1} stars) wanted, level {2} ({3} stars) now",
                wantedLevel, StarredDrops.Stars(wantedLevel), actualLevel, StarredDrops.Stars(actualLevel));
            switch (path)
            {
                case LevelPath.StarLevelSystem:
                    return "StarLevelSystem set the sea boss's level: " + levels + ".";
                case LevelPath.StarLevelSystemRefused:
                    return "StarLevelSystem did not accept the sea boss's level; the vanilla level is used: " + levels + ".";
                default:
                    return "StarLevelSystem is not installed; the sea boss uses the vanilla level (vanilla health x level, no star visuals past 2): " + levels + ".";
            }
        }

        // --- summon gate (same thresholds as ElderRules, one boss) -------------------------

        public static ElderSummonCheck CheckSummon(bool isVampire, int generation, bool seatHeldByPlayer, bool serpentAliveNear)
        {
            return ElderRules.CheckSummon(SeatId, isVampire, generation, seatHeldByPlayer, serpentAliveNear);
        }
    }
}
