using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Lairs45
{
    // A field of floating islands ringed round the world at one height.
    // A spot missing for longer than its window is refilled.
    public static class SkyRing45
    {
        public const string Section = "SkyIslands";

        // The play space. An island near the rim pushes the player out.
        public const float WorldRadius    = 10000f;
        public const float EdgePush       = 10420f;
        public const float WaterEdge      = 10500f;
        public const float PushMaxY       = 30f;      // no pushing once the player is up above this
        public const float SectorLimit    = 16384f;

        public const float MapHalfExtent  = 12288f;

        // The ring, and where it sits.
        public const int DefaultCount   = 13;
        public const int MinCount       = 13;
        public const int MaxCount       = 64;

        public const float DefaultRadius = 10300f;
        public const float MinRadius     = 9000f;
        public const float MaxRadius     = 12000f;

        public const float DefaultHeight = 300f;
        public const float MinHeight     = 100f;
        public const float MaxHeight     = 1000f;

        public const float DefaultStartAngle = 0f;

        // Island size in world units.
        public const float DefaultIslandRadius = 24f;
        public const float MinIslandRadius     = 12f;
        public const float MaxIslandRadius     = 48f;
        public const int   DefaultSeed    = 4501;

        // Spawn tables.
        public const int   DefaultTrees    = 14;
        public const int   DefaultBushes   = 6;
        public const int   DefaultBerries  = 4;
        public const int   DefaultPickables = 8;
        public const int   DefaultRocks    = 3;
        public const int   DefaultOre      = 2;

        public const int   DefaultGreydwarfs = 3;
        public const int   DefaultBrutes     = 1;
        public const int   DefaultShamans    = 1;
        public const int   DefaultTrolls     = 1;
        public const int   DefaultSkeletons  = 2;
        public const float DefaultCreatureRespawnSeconds = 300f;
        public const float DefaultCreatureRange          = 150f;
        public const float DefaultSpawnCheckSeconds      = 10f;

        // Regrowth: a spot regrows once it has been empty for RegrowMinutes; a
        // stub of the same resource is removed first so the new tree does not
        // sit on top of it.
        public const float DefaultRegrowMinutes = 60f;
        public const float DefaultRegrowCheckSeconds = 60f;
        public const float DefaultRegrowClearance = 12f;

        // The island appears on a map once a player is within this of its centre.
        public const float DefaultPinRange = 100f;

        // Global key = on, as with the other lair flags.
        public const string GlobalKey = "vg_l45_sky";

        public const string KeyNoSupport = "vg_l45_nosupport";
        public const string KeyIsle      = "vg_l45_isle";
        public const string KeySpot      = "vg_l45_spot";

        public const int    RaisedKind  = 4501;
        public const string CommandWord = "sky";
        public const string ProtectionOwnerPrefix = "Sky";

        public const string DeckPiece = "Piece_grausten_floor_4x4";

        public static IEnumerable<string> AllNames()
        {
            yield return DeckPiece;
            // Names can repeat, for example Pinetree_01, so callers must accept duplicates.
            foreach (string[] group in new[] {
                BodyRocks, TreePrefabs, BushPrefabs, BerryPrefabs,
                PickablePrefabs, RockPrefabs, OrePrefabs, Creatures })
                foreach (string name in group) yield return name;
        }

        // RPCs the feature registers: none at the moment.
        public static readonly string[] Rpcs = new string[0];

        public static EdgeZone45 Zone(float distance)
        {
            // Each bound belongs to the inner zone: exactly 10000 is Land and exactly 10420 is
            // EdgeWater.
            if (distance <= WorldRadius) return EdgeZone45.Land;
            if (distance <= EdgePush)    return EdgeZone45.EdgeWater;
            if (distance <= WaterEdge)   return EdgeZone45.PushOut;
            return EdgeZone45.Beyond;
        }

        // The push applies only once the player is either swimming or is below
        // PushMaxY.
        public static bool EdgePushes(float distance, float y, bool swimming)
        {
            // Swimming pushes at any height; otherwise only below PushMaxY.
            return distance > EdgePush && (swimming || y < PushMaxY);
        }

        public static bool MapShows(float distance, float islandRadius)
        {
            // The whole island must fit inside the map. Even the widest ring, 12000 + 48 = 12048,
            // stays within 12288.
            return distance + islandRadius <= MapHalfExtent;
        }

        public static bool SectorsHold(float x, float z)
        {
            // Both axes must be strictly inside ±16320.
            return Math.Abs(x) < 16320f && Math.Abs(z) < 16320f;
        }

        public static float ClampRadius(float r)
        {
            // Math.Max and Math.Min pass NaN straight through, so NaN has to be caught first.
            if (float.IsNaN(r)) return DefaultRadius;
            return Math.Max(MinRadius, Math.Min(MaxRadius, r));
        }

        public static int ClampCount(int n)
        {
            return Math.Max(MinCount, Math.Min(MaxCount, n));
        }

        public static void Position(SkySpec45 s, int i, out float x, out float y, out float z)
        {
            // Islands are evenly spaced by 360/Count degrees from StartAngle. Example: with Count
            // 13, island 1 is about 27.7° round.
            double angle = (s.StartAngle + 360.0 * i / s.Count) * Math.PI / 180.0;
            x = (float)(Math.Cos(angle) * s.Radius);
            z = (float)(Math.Sin(angle) * s.Radius);
            y = s.Height;
        }

        // The chord between two next-door islands, in metres.
        public static float Spacing(SkySpec45 s)
        {
            // Example: radius 10300 and 13 islands give 2·10300·sin(π/13), about 4930 m.
            return (float)(2.0 * s.Radius * Math.Sin(Math.PI / s.Count));
        }

        public static int Nearest(SkySpec45 s, float x, float z, out float distance)
        {
            int best = -1;
            distance = float.MaxValue;
            if (s == null) return -1;
            for (int i = 0; i < s.Count; i++)
            {
                float ix, iy, iz;
                Position(s, i, out ix, out iy, out iz);
                float d = (float)Math.Sqrt((ix - x) * (ix - x) + (iz - z) * (iz - z));
                // Strict < keeps the lower index on a tie. Distance is horizontal only. A null
                // spec, or one with no islands, returns -1 with distance float.MaxValue.
                if (d < distance) { distance = d; best = i; }
            }
            return best;
        }

        // Shape of an island: a flat deck on top of a rock body, with a peak above.
        public static float BodyDepth(SkySpec45 s)  { return s.IslandRadius * 1.25f; }
        public static float PeakHeight(SkySpec45 s) { return s.IslandRadius * 0.75f; }

        // Where one island may be read or its rock may hurt a player: the deck
        // sits at its position and the body runs ~1.25 r under it, so the box is
        // r + 4 on the sides, (peak minus depth) plus or minus a small margin.
        public static Volume45 Volume(SkySpec45 s, int i)
        {
            float x, y, z;
            Position(s, i, out x, out y, out z);
            float r = s.IslandRadius;
            // Example with r 24 and height 300: a half-width of 28 and y from 262 to 326. The
            // owner name is 1-based and uses invariant digits, so island 0 is "Sky1" on every
            // peer.
            return new Volume45(x, z, r + 4f, y - BodyDepth(s) - 8f, y + PeakHeight(s) + 8f,
                ProtectionOwnerPrefix + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The peak is off centre, not over the deck's middle, so the two faces
        // of one island do not match. The offset is deterministic per island.
        public static void PeakCentre(SkySpec45 s, int i, out float dx, out float dz)
        {
            double a = Hash01(s.Seed, i, 9001) * Math.PI * 2.0;
            dx = (float)(Math.Cos(a) * s.IslandRadius * 0.45f);
            dz = (float)(Math.Sin(a) * s.IslandRadius * 0.45f);
        }

        // Every piece of island i, deck first. Deterministic in (s, i): same
        // answer on every peer.
        // deckTile is the floor piece's footprint and deckTop is how far the
        // deck is sunk.
        public static System.Collections.Generic.List<SkyPart45> Layout(SkySpec45 s, int i, float deckTile = 4f, float deckTop = 0f)
        {
            var parts = new System.Collections.Generic.List<SkyPart45>();
            float cx, cy, cz;
            Position(s, i, out cx, out cy, out cz);
            float r = s.IslandRadius;

            // Walk deck, on a grid of the grausten floor.
            if (deckTile < 1f) deckTile = 4f;
            // half is one tile more than the radius needs. Example: r 24 and tile 4 give half 7, a
            // 15 x 15 grid, and tiles are kept only where the centre is within 23 m.
            int half = (int)Math.Ceiling(r / deckTile) + 1;
            for (int gx = -half; gx <= half; gx++)
            {
                for (int gz = -half; gz <= half; gz++)
                {
                    float tx = gx * deckTile;
                    float tz = gz * deckTile;
                    if (tx * tx + tz * tz > (r - deckTile * 0.25f) * (r - deckTile * 0.25f)) continue;
                    parts.Add(new SkyPart45 {
                        Prefab = DeckPiece,
                        X = cx + tx, Y = cy - deckTop, Z = cz + tz,
                        RotY = 0f, Role = SkyRole45.Deck, Spot = -1,
                        NoSupport = true
                    });
                }
            }

            // Belly and the base that keeps the deck its height.
            float depth = BodyDepth(s);
            int salt = 0;
            int rings = 5;
            for (int ring = 0; ring < rings; ring++)
            {
                // Rings shrink inward and sink as they go. Example with r 24: ring 0 lies at band
                // 22, 3 m down, with 10.08 m rocks, and round(2π·22 / 7.56) gives 18 rocks.
                float band = (r - 2f) * (1f - ring / (float)rings);
                float y = 3f + depth * ring / (float)rings;
                float rock = Math.Max(6f, r * 0.42f * (1f - ring * 0.12f));
                int count = Math.Max(3, (int)Math.Round(2.0 * Math.PI * band / (rock * 0.75f)));
                double phase = Hash01(s.Seed, i, 100 + ring) * Math.PI * 2.0;
                for (int k = 0; k < count; k++)
                {
                    double a = phase + Math.PI * 2.0 * k / count;
                    // salt runs on across all rings, so the prefabs keep cycling and each rock
                    // gets its own rotation draw.
                    parts.Add(new SkyPart45 {
                        Prefab = BodyRocks[salt++ % BodyRocks.Length],
                        X = cx + (float)(Math.Cos(a) * band),
                        Y = cy - y,
                        Z = cz + (float)(Math.Sin(a) * band),
                        RotY = (float)(Hash01(s.Seed, i, 200 + salt) * 360.0),
                        Size = rock, Role = SkyRole45.Body, Spot = -1
                    });
                }
            }
            // One deep rock under the middle.
            parts.Add(new SkyPart45 {
                Prefab = BodyRocks[0], X = cx, Y = cy - depth - 2f, Z = cz, RotY = 0f,
                Size = Math.Max(6f, r * 0.35f), Role = SkyRole45.Body, Spot = -1
            });

            // The peak: off centre, so the two faces do not match. Three stacked
            // smaller rocks read as a summit rather than another cone.
            float px, pz;
            PeakCentre(s, i, out px, out pz);
            float ph = PeakHeight(s);
            // The three peak rocks rise by thirds of PeakHeight and shrink as they go; with r 24
            // they are 12, 8.88 and 5.76 m.
            for (int k = 0; k < 3; k++)
            {
                parts.Add(new SkyPart45 {
                    Prefab = BodyRocks[(k + i) % BodyRocks.Length],
                    X = cx + px, Y = cy + ph * k / 3f, Z = cz + pz,
                    RotY = (float)(Hash01(s.Seed, i, 300 + k) * 360.0),
                    Size = r * (0.5f - k * 0.13f), Role = SkyRole45.Peak, Spot = -1
                });
            }

            // Spots: seedable, deterministic, laid out far enough apart that no
            // two collide and away from the peak.
            var placed = new System.Collections.Generic.List<float[]>();
            int spot = 0;
            void Spots(int count, string[] names, SkyRole45 role, float gap, int salt2)
            {
                for (int k = 0; k < count; k++)
                {
                    for (int attempt = 0; attempt < 160; attempt++)
                    {
                        double a = Hash01(s.Seed, i, salt2 * 1000 + k * 41 + attempt) * Math.PI * 2.0;
                        // The square root of a uniform value spreads spots evenly over the disc's
                        // area instead of bunching them at the centre. The +500000 offset keeps
                        // the radius draws apart from the angle draws.
                        double rr = Math.Sqrt(Hash01(s.Seed, i, salt2 * 1000 + k * 41 + attempt + 500000)) * r * 0.85;
                        float x = (float)(Math.Cos(a) * rr);
                        float z = (float)(Math.Sin(a) * rr);
                        // Spots stay out of a circle of r*0.3 plus the gap around the peak. The
                        // next line also keeps them out of the middle 4 m.
                        if ((x - px) * (x - px) + (z - pz) * (z - pz) < (r * 0.3f + gap) * (r * 0.3f + gap)) continue;
                        if (x * x + z * z < 4f * 4f) continue;
                        bool ok = true;
                        foreach (var p in placed)
                        {
                            // Two spots must be at least the larger of their two gaps apart, so a
                            // tree keeps 4.5 m from a later pickable even though the pickable's
                            // own gap is 1.5 m.
                            float need = Math.Max(gap, p[2]);
                            if ((p[0] - x) * (p[0] - x) + (p[1] - z) * (p[1] - z) < need * need) { ok = false; break; }
                        }
                        if (!ok) continue;
                        placed.Add(new float[] { x, z, gap });
                        parts.Add(new SkyPart45 {
                            Prefab = names[k % names.Length],
                            X = cx + x, Y = cy, Z = cz + z,
                            RotY = (float)(Hash01(s.Seed, i, salt2 * 7 + k) * 360.0),
                            Role = role, Spot = spot++
                        });
                        // A spot that fails all 160 attempts is skipped without taking a number,
                        // so the next placed spot gets the next consecutive number. Spot numbers
                        // are therefore consecutive only over the spots actually placed.
                        break;
                    }
                }
            }
            // Spot numbers come from the order of these calls and from which earlier spots were
            // placed. Reordering the calls or changing a count renumbers every later spot, and
            // regrowth tracks spots by that number. Pinetree_01 is listed twice in TreePrefabs, so
            // names[k % length] makes every second tree a pine.
            Spots(s.Trees, TreePrefabs, SkyRole45.Tree, 4.5f, 1);
            Spots(s.Rocks, RockPrefabs, SkyRole45.Rock, 4f, 2);
            Spots(s.Ore, OrePrefabs, SkyRole45.Ore, 4f, 3);
            Spots(s.Bushes, BushPrefabs, SkyRole45.Bush, 2.5f, 4);
            Spots(s.Berries, BerryPrefabs, SkyRole45.Berry, 2.5f, 5);
            Spots(s.Pickables, PickablePrefabs, SkyRole45.Pickable, 1.5f, 6);
            return parts;
        }

        // Only the spots, in spot order. What regrowth looks at.
        public static System.Collections.Generic.List<SkyPart45> Spots(SkySpec45 s, int i)
        {
            var all = Layout(s, i);
            var spots = new System.Collections.Generic.List<SkyPart45>();
            foreach (var p in all) if (p.IsSpot) spots.Add(p);
            return spots;
        }

        // A walking spawn near an island, on its walk deck.
        public static void SpawnPoint(SkySpec45 s, int i, int salt, out float x, out float y, out float z)
        {
            float cx, cy, cz;
            Position(s, i, out cx, out cy, out cz);
            float px, pz;
            PeakCentre(s, i, out px, out pz);
            // The loop always ends, because attempt 20 skips the peak test. Spawns fall between
            // 0.2 r and 0.65 r from the centre, and the first 20 attempts keep out of a circle of
            // radius 0.4 r (0.16 = 0.4²) around the peak.
            for (int attempt = 0; ; attempt++)
            {
                double a = Hash01(s.Seed, i, 800000 + salt * 13 + attempt) * Math.PI * 2.0;
                double rr = (0.2 + 0.45 * Hash01(s.Seed, i, 900000 + salt * 13 + attempt)) * s.IslandRadius;
                float tx = (float)(Math.Cos(a) * rr);
                float tz = (float)(Math.Sin(a) * rr);
                // Not on the peak, unless the attempts are used up.
                if (attempt < 20 && (tx - px) * (tx - px) + (tz - pz) * (tz - pz) < s.IslandRadius * s.IslandRadius * 0.16f) continue;
                x = cx + tx; y = cy + 0.5f; z = cz + tz;
                return;
            }
        }
        // An integer mix over (seed, island, salt); stable everywhere, unlike String.GetHashCode.
        public static double Hash01(int seed, int island, int salt)
        {
            // Multiplications wrap on purpose; unchecked keeps this true even in a checked build.
            // Island is offset by one so that island 0 still changes the hash.
            unchecked
            {
                int h = seed * -1640531535;
                h ^= (island + 1) * -2048144777;
                h ^= salt * -1028477379;
                uint u = (uint)h;
                u = (u ^ (u >> 15)) * 0x85EBCA77;
                u = (u ^ (u >> 13)) * 0xC2B2AE3D;
                u = (u ^ (u >> 16));
                // Keeps the low 24 bits and divides by 2^24, so the result is in [0, 1) and never
                // reaches 1.
                return (u & 0xFFFFFF) / (double)0x1000000;
            }
        }

        public static SkyBlocker45 Blocker(string prefabName, bool isItemDrop, bool isCharacter, bool isIslandObject)
        {
            // Item drops, characters, the island's own objects and a null or empty name never
            // block regrowth.
            if (isItemDrop || isCharacter || isIslandObject || string.IsNullOrEmpty(prefabName))
                return SkyBlocker45.None;
            // The suffix match is ordinal and case-sensitive.
            if (prefabName.EndsWith("_Stub", StringComparison.Ordinal) || prefabName == "stubbe")
                return SkyBlocker45.Stub;
            return SkyBlocker45.Other;
        }

        public static SkyRegrow45 Regrow(bool present, double missingSince, double now,
            float regrowMinutes, float nearestPlayer, float clearance, SkyBlocker45 blocker)
        {
            // The order matters. A present resource resets nothing, the first miss only starts the
            // timer, and a stub is cleared before other blockers or nearby players are considered.
            // A negative regrowMinutes counts as zero; 60 minutes means 3600 s.
            if (present) return SkyRegrow45.Present;
            if (missingSince < 0) return SkyRegrow45.StartTimer;
            if (now - missingSince < Math.Max(0f, regrowMinutes) * 60.0) return SkyRegrow45.Waiting;
            if (blocker == SkyBlocker45.Stub) return SkyRegrow45.ClearStub;
            if (blocker == SkyBlocker45.Other) return SkyRegrow45.Blocked;
            if (nearestPlayer < clearance) return SkyRegrow45.PlayerNear;
            return SkyRegrow45.Regrow;
        }

        // Spawn topping: first fill goes straight to the cap, then one at a time
        // up to it. Nobody near means nothing spawns at all.
        public static bool ShouldSpawn(bool playerNear, int alive, int cap, double lastSpawn, double now, float respawnSeconds)
        {
            return SpawnCount(playerNear, alive, cap, lastSpawn, now, respawnSeconds) > 0;
        }

        public static int SpawnCount(bool playerNear, int alive, int cap, double lastSpawn, double now, float respawnSeconds)
        {
            // No nearby player, a cap of zero or less, or a full count all mean nothing spawns,
            // whatever the timers say.
            if (!playerNear || cap <= 0 || alive >= cap) return 0;
            // A negative lastSpawn marks the first visit. Example: cap 3 with 1 alive spawns 2 at
            // once.
            if (lastSpawn < 0) return cap - alive;     // first visit: fill
            // After the first visit at most one spawns per interval, and the interval is never
            // shorter than 1 s.
            return now - lastSpawn >= Math.Max(1f, respawnSeconds) ? 1 : 0;
        }

        public static bool OnIsland(SkySpec45 s, int i, float x, float y, float z)
        {
            float cx, cy, cz;
            Position(s, i, out cx, out cy, out cz);
            // With IslandRadius 24 this is 34 m across the ground, and from 40 m below the deck to
            // 58 m above it.
            float r = s.IslandRadius + DefaultSpawnCheckSeconds;
            return (x - cx) * (x - cx) + (z - cz) * (z - cz) <= r * r
                && y >= cy - BodyDepth(s) - 10f && y <= cy + PeakHeight(s) + 40f;
        }

        // A ring pin is shown while the player is within PinRange of the island
        // and the map can show it at all.
        public static bool ShouldPin(float dx, float dz, float range, bool alreadyPinned, bool mapShows)
        {
            // Once a pin exists this never asks for another, and the range bound is inclusive.
            return mapShows && !alreadyPinned && dx * dx + dz * dz <= range * range;
        }

        /// <summary>
        /// A creator of 0 marks a piece the island wrote. Player-placed pieces never get the
        /// no-support treatment, even when flagged.
        /// </summary>
        public static bool NoSupportApplies(bool flagged, long creator) { return flagged && creator == 0; }

        // Whose build damage we absorb: only what the island itself wrote.
        public static bool WritesNoSupport(SkyPart45 p, bool prefabHasWearNTear)
        {
            // Only prefabs in BuildingPieces qualify, which is just the deck piece.
            return p.NoSupport && prefabHasWearNTear
                && Array.IndexOf(BuildingPieces, p.Prefab) >= 0;
        }

        // Creatures take plain kinds; the controller maps them to their prefabs.
        public static int Cap(int kind, int greydwarfs, int brutes, int shamans, int trolls, int skeletons)
        {
            // Kinds 0 to 4 follow the order of Creatures. Any other kind gets a cap of 0, so it
            // never spawns.
            switch (kind)
            {
                case 0: return greydwarfs;
                case 1: return brutes;
                case 2: return shamans;
                case 3: return trolls;
                case 4: return skeletons;
                default: return 0;
            }
        }

        // Rocks for the body and the peak.
        public static readonly string[] BodyRocks = new[] {
            "rock1_mountain", "rock2_mountain", "rock3_mountain" };

        // Trees, ore, bushes, berries, pickables.
        public static readonly string[] TreePrefabs    = new[] { "FirTree", "Pinetree_01", "FirTree_small", "Pinetree_01" };
        public static readonly string[] BushPrefabs    = new[] { "Bush01", "shrub_2" };
        public static readonly string[] BerryPrefabs   = new[] { "BlueberryBush" };
        public static readonly string[] PickablePrefabs = new[] {
            "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Thistle", "Pickable_SeedCarrot",
            "Pickable_Stone", "Pickable_Branch" };
        public static readonly string[] RockPrefabs    = new[] { "rock4_forest", "Rock_4" };
        public static readonly string[] OrePrefabs     = new[] { "rock4_copper", "MineRock_Tin" };

        // Creatures: hard-coded names, never data-driven.
        public static readonly string[] Creatures = new[] {
            "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton" };
        /// <summary>
        /// Keep this list in step with the NoSupport flags set in Layout; WritesNoSupport requires
        /// both.
        /// </summary>
        public static readonly string[] BuildingPieces = new[] {
            DeckPiece
        };
    }

    // The spiral staircase: laid to a height and a radius you choose.
    public sealed class StairPlan48
    {
        public int   Steps;
        public int   Landings;
        public int   Corners;
        public int   Sides;
        public float Rise;
        public float Run;
        public float FootRadius;
        public float TopRadius;
        public float SweepDegrees;
        public float FootX, FootY, FootZ;
        public float TopX, TopY, TopZ;
        public float FootDirX, FootDirZ;

        public float Turns { get { return SweepDegrees / 360f; } }
        public int Count { get { return Pieces.Count; } }
        public readonly List<StairPiece48> Pieces = new List<StairPiece48>();
    }

    public static class SpiralStair48
    {
        public const float MaxRise             = 1f;    // rise per step, metres
        public const float Run                 = 2f;    // run along the climb per step, metres
        public const float Width               = 2f;    // the track, metres
        public const float LandingEvery        = 25f;   // metres of climb per landing
        public const int   LandingPieces       = 2;      // ring pieces along the arc
        public const float LandingTop          = 0.25f;
        public const float Headroom            = 2.5f;   // roof above the landing face

        // The side rail, local x, metres.
        public const float RailLocalX  = -95f / 100f;
        public const float RailHeight                   = 1f;      // the rail top, metres above the walk
        public const float RailThickness                = 0.1f;    // the rail, metres

        public const int   DefaultMaxPieces    = 600;

        public const float AxisX = 0f;
        public const float AxisZ = 0f;

        public static StairPlan48 Plan(float baseX, float baseY, float baseZ,
            float topX, float topY, float topZ, float maxRise = MaxRise,
            float run = Run, int maxPieces = DefaultMaxPieces)
        {
            return ZaltaVel.Logic.Build.PolySpiral49A.Plan(
                baseY, topX, topY, topZ, maxRise, run, Width, RailHeight,
                LandingTop, maxPieces, LandingEvery, LandingPieces,
                10f, 90f,
                AxisX, AxisZ);
        }

        public static int LandingCount(float h, float rise, int steps)
        {
            int count = 0;
            for (int i = 1; i < steps; i++)
            {
                // The 0.001 nudge lets a height that is a whole multiple of LandingEvery, but
                // reads slightly under it in floats, still count. Example: rise 1 and 60 steps
                // cross 25 and 50, giving 2. The last step is never counted.
                int before = (int)Math.Floor(((i - 1) * rise + 0.001) / LandingEvery);
                int after  = (int)Math.Floor((i * rise + 0.001) / LandingEvery);
                if (after > before) count++;
            }
            return count;
        }

        // World to piece space: translate to the piece, then rotate by its yaw.
        public static void ToPiece(StairPiece48 s, float px, float pz, out float lx, out float lz)
        {
            double yaw = s.Yaw * Math.PI / 180.0;
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            float dx = px - s.X;
            float dz = pz - s.Z;
            // This applies the inverse of the rotation in Stair45.ToWorld, so ToPiece undoes
            // FromPiece. Change the two together.
            lx = (float)(dx * cos - dz * sin);
            lz = (float)(dx * sin + dz * cos);
        }

        public static void FromPiece(StairPiece48 s, float lx, float ly, float lz,
            out float x, out float y, out float z)
        {
            Stair45.ToWorld(lx, ly, lz, s.X, s.Y, s.Z, s.Yaw, out x, out y, out z);
        }

        // World to a frame at (ox, oy, oz) turned by yawDeg.
        public static void ToLocal(float wx, float wy, float wz, float ox, float oy, float oz, float yawDeg,
            out float x, out float y, out float z)
        {
            double a = yawDeg * Math.PI / 180.0;
            float c = (float)Math.Cos(a), si = (float)Math.Sin(a);
            float dx = wx - ox, dz = wz - oz;
            x = dx * c - dz * si;
            y = wy - oy;
            z = dx * si + dz * c;
        }

        // The walking surface under a piece-space point: WalkIn on the back row,
        // WalkOut on the front row, interpolated over the piece depth.
        public static float WalkAt(StairPiece48 s, float lz)
        {
            // lz of +1 gives WalkIn, lz of -1 gives WalkOut and 0 gives their mean. Points past
            // the piece are clamped to the nearer edge.
            float v = (1f - lz) * 0.5f;
            if (v < 0f) v = 0f; else if (v > 1f) v = 1f;
            return s.WalkIn + (s.WalkOut - s.WalkIn) * v;
        }

        // Within a metre of the piece centre on both axes, plus the margin.
        public static bool Over(StairPiece48 s, float px, float pz, float margin)
        {
            float lx, lz;
            ToPiece(s, px, pz, out lx, out lz);
            return Math.Abs(lx) <= 1f + margin && Math.Abs(lz) <= 1f + margin;
        }

        public static bool OnStair(StairPlan48 plan, float px, float py, float pz, float width)
        {
            if (plan == null) return false;
            // Standing at the foot is not on the run.
            if (py <= plan.FootY + 1.5f) return false;
            // The allowed sideways reach only widens when width is more than the 2 m track; a
            // narrower width never shrinks it.
            float wall = Math.Max(0f, (width - Width) / 2f);
            foreach (StairPiece48 p in plan.Pieces)
            {
                float lx, lz;
                ToPiece(p, px, pz, out lx, out lz);
                if (Math.Abs(lx) > 1f + wall) continue;
                if (Math.Abs(lz) > 1.05f) continue;        // 1 m deep and a touch of slop
                float walk = WalkAt(p, lz);
                // The same bands as Stair45: 1.5 m below the walk surface to 4 m above it.
                if (py < walk - 1.5f || py > walk + 4f) continue;
                return true;
            }
            return false;
        }

        // Three metres back from the foot, half a metre above it.
        public static void LowerTarget(StairPlan48 plan, out float x, out float y, out float z)
        {
            // FootDirX and FootDirZ are used as a unit vector; their length scales the 3 m.
            x = plan.FootX - plan.FootDirX * 3f;
            z = plan.FootZ - plan.FootDirZ * 3f;
            y = plan.FootY + 0.5f;
        }

        // The rail: at RailLocalX on the piece, half a metre above the mean walk height.
        public static void Rail(StairPiece48 s, out float x, out float y, out float z)
        {
            float railY;
            FromPiece(s, RailLocalX, 0f, 0f, out x, out railY, out z);
            // The height comes from the mean walk level, not from the y that FromPiece returns.
            y = (s.WalkIn + s.WalkOut) * 0.5f + 0.5f;
        }
    }

    // A stair that rises on a blood moon and sinks after it.

    public sealed class StairState45
    {
        public StairPhase45 Phase;
        public double Since;
        public int From;
    }

    public static class Stair45
    {
        // How long the climb takes to come up.
        public const float DefaultRiseSeconds = 30f;
        // How long the climb takes to come away.
        public const float DefaultFallSeconds = 30f;
        public const float DefaultStepRise = 1f, DefaultStepRun = 2f;
        public const float DefaultWidth    = 4f;
        public const int   DefaultMaxSteps = 600;
        public const float OnAbove = 4f;
        public const float OnBelow = 1.5f;
        public const float GroundBand = 1.5f;
        public const float LowerBack = 3f;
        public const float LowerUp = 0.5f;
        public const float LowerRepeatSeconds = 3f;
        public const float DownGraceSeconds = 5f;

        // Number of pieces for a run of (dx, dy, dz) at the given step size:
        // horizontal distance over the step run, or the height over the step
        // rise if that is more.
        public static int StepCount(float dx, float dy, float dz, float stepRise, float stepRun, int maxSteps)
        {
            float horiz = (float)Math.Sqrt(dx * dx + dz * dz);
            float byRun = stepRun > 0.01f ? horiz / stepRun : 0f;
            float byRise = stepRise > 0.01f ? Math.Abs(dy) / stepRise : 0f;
            // Subtracting 0.0001 stops a float that lands just above a whole number from adding a
            // step. Example: a 10 m run at 2 m per step gives 5 steps, not 6. With dx 30, dz 40
            // and dy 30 at the defaults, the horizontal run gives 25 and the height gives 30, so
            // the answer is 30.
            int n = (int)Math.Ceiling(Math.Max(byRun, byRise) - 0.0001);
            // Always at least 1, and a maxSteps of zero or less is treated as 1.
            return Math.Max(1, Math.Min(Math.Max(1, maxSteps), n));
        }

        // Where step i stands, on the straight line from base to top.
        public static void StepAt(int i, int n, float bx, float by, float bz, float tx, float ty, float tz,
            out float x, out float y, out float z)
        {
            // f runs from 0 at i = 0 up to 1 at i = n. With n of 1 or less every step sits at the
            // base.
            float f = n <= 1 ? 0f : (float)i / n;
            x = bx + (tx - bx) * f;
            y = by + (ty - by) * f;
            z = bz + (tz - bz) * f;
        }

        // Which way the face points, near enough.
        public static float Yaw(float dx, float dz)
        {
            if (dx * dx + dz * dz < 0.000001f) return 0f;
            // Atan2(dx, dz) makes yaw 0 face +z and yaw 90 face +x. A zero vector returns 0.
            return (float)(Math.Atan2(dx, dz) * 180.0 / Math.PI);
        }

        // Local to world: rotate by yaw, then translate.
        public static void ToWorld(float lx, float ly, float lz, float ox, float oy, float oz, float yawDeg,
            out float x, out float y, out float z)
        {
            double a = yawDeg * Math.PI / 180.0;
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            x = ox + lx * c + lz * s;
            y = oy + ly;
            z = oz - lx * s + lz * c;
        }

        public static bool WantUp(bool bloodMoon, StairOverride45 o)
        {
            if (o == StairOverride45.Up) return true;
            if (o == StairOverride45.Down) return false;
            return bloodMoon;
        }

        // Visible steps at time now. Up and Down show everything or nothing; an
        // animation shows a count that climbs for Rising and falls for Sinking,
        // with a step at each end so no frame is blank.
        public static int Visible(StairState45 s, double now, int n, float riseSeconds, float fallSeconds)
        {
            if (s == null || n <= 0) return 0;
            // A clock that reads earlier than Since counts as zero elapsed time, so the count
            // never runs backwards.
            double dt = Math.Max(0, now - s.Since);
            switch (s.Phase)
            {
                case StairPhase45.Up: return n;
                case StairPhase45.Rising:
                    if (riseSeconds <= 0f) return n;
                    // One step shows from the first moment. Example: with n 60 and a rise of 30 s,
                    // two steps are added per second, so at dt 10 s from From 0 the count is
                    // 0+20+1 = 21. A rise time of zero or less shows everything at once.
                    return Math.Min(n, Math.Max(0, s.From) + (int)Math.Floor(dt * n / riseSeconds) + 1);
                case StairPhase45.Sinking:
                    if (fallSeconds <= 0f) return 0;
                    // Example: sinking from 60 with a fall of 30 s, at dt 10 s the count is
                    // 60-20-1 = 39. A fall time of zero or less hides everything at once.
                    return Math.Max(0, Math.Min(n, s.From) - (int)Math.Floor(dt * n / fallSeconds) - 1);
                default: return 0;
            }
        }

        // Advance the phase machine. True if the phase changed this beat.
        public static bool Step(StairState45 s, double now, bool wantUp, int n, float riseSeconds, float fallSeconds)
        {
            if (s == null) return false;
            // Visible is evaluated under the old phase before switching. From then carries the
            // current count into the new phase, so a stair that reverses mid-animation continues
            // from the steps already shown instead of jumping.
            int shown = Visible(s, now, n, riseSeconds, fallSeconds);
            StairPhase45 before = s.Phase;
            switch (s.Phase)
            {
                case StairPhase45.Down:
                    // Reaching the full count or zero only changes the phase on a later call to
                    // Step. Until then Visible caps the count at n or at 0.
                    if (wantUp) { s.Phase = StairPhase45.Rising; s.Since = now; s.From = 0; }
                    break;
                case StairPhase45.Rising:
                    if (!wantUp) { s.Phase = StairPhase45.Sinking; s.Since = now; s.From = shown; }
                    else if (shown >= n) { s.Phase = StairPhase45.Up; s.Since = now; s.From = n; }
                    break;
                case StairPhase45.Up:
                    if (!wantUp) { s.Phase = StairPhase45.Sinking; s.Since = now; s.From = n; }
                    break;
                case StairPhase45.Sinking:
                    if (wantUp) { s.Phase = StairPhase45.Rising; s.Since = now; s.From = shown; }
                    else if (shown <= 0) { s.Phase = StairPhase45.Down; s.Since = now; s.From = 0; }
                    break;
            }
            return s.Phase != before;
        }

        // The player only counts if they are along the run AND inside the
        // stair's width, not merely near the axis.
        public static bool OnStair(float px, float py, float pz, float bx, float by, float bz, float tx, float ty, float tz, float width)
        {
            float hdx = tx - bx, hdz = tz - bz;
            float h2 = hdx * hdx + hdz * hdz;
            float qx, qy, qz, dist, diff;
            // With no horizontal run the stair is a vertical column: a circle of radius width/2
            // around the base, with the height fraction clamped into the run.
            if (h2 < 0.0001f)
            {
                dist = (px - bx) * (px - bx) + (pz - bz) * (pz - bz);
                if (dist > width * width * 0.25f) return false;
                diff = Math.Abs(ty - by) < 0.0001f ? 0f
                    : Math.Max(0f, Math.Min(1f, (py - by) / (ty - by)));
                qx = bx; qy = by + (ty - by) * diff; qz = bz;
            }
            else
            {
                // diff is the player's position projected onto the horizontal run, with 0 at the
                // base and 1 at the top. Anything beyond either end is not on the stair.
                diff = ((px - bx) * hdx + (pz - bz) * hdz) / h2;
                if (diff < 0f || diff > 1f) return false;
                qx = bx + hdx * diff;
                qy = by + (ty - by) * diff;
                qz = bz + hdz * diff;
                dist = (px - qx) * (px - qx) + (pz - qz) * (pz - qz);
                if (dist > width * width * 0.25f) return false;
            }
            // Tight bands: 4 m above the run, 1.5 m below it, and clear of the
            // ground at the base.
            return py <= qy + 4.0f && py >= qy - 1.5f && py > by + 1.5f;
        }

        // Whether the player has to be dropped to the ground: while the climb is
        // going away, and for a short grace after it has gone.
        public static bool MustLower(StairPhase45 phase, double secondsInPhase, bool onStair)
        {
            // While sinking the player is lowered at any time. Once the stair is down, only for
            // the first DownGraceSeconds.
            return onStair && (phase == StairPhase45.Sinking
                || (phase == StairPhase45.Down && secondsInPhase < DownGraceSeconds));
        }

        // The ground point the player is set down at: LowerBack metres back
        // down the run from the base, LowerUp above it. With no run to speak
        // of, LowerBack along x.
        public static void LowerTarget(float bx, float by, float bz, float tx, float tz, out float x, out float y, out float z)
        {
            float hdx = tx - bx;
            float hdz = tz - bz;
            float horiz = (float)Math.Sqrt(hdx * hdx + hdz * hdz);
            // With almost no run there is no direction to step back along, so +x is used.
            if (horiz < 0.001f)
            {
                x = bx + LowerBack; z = bz;
            }
            else
            {
                // Back DOWN the run: the way you came up is the way back.
                x = bx - hdx / horiz * LowerBack;
                z = bz - hdz / horiz * LowerBack;
            }
            y = by + LowerUp;
        }
    }
}
