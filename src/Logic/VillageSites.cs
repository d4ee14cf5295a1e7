/*
 * Holds the site kinds the mod places, the counts a parsed template promises, and the static rules
 * that decide where a village may go and how it is named and turned. CanOrder runs a fixed chain
 * of checks for one marker against its state, its claim, the sender's distance and the locations
 * around it, and SkipsForGood then says which refusals are final. ParseTemplate reads a template's
 * lines into counts and marker positions. Yaw uses those marker positions to choose a rotation,
 * and Rotate turns template-local offsets by that angle. PickName and the fallback yaw both hash
 * the chosen point, so the same point always gives the same name and turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic
{
    // One kind of site the mod itself places. Pure data, so the placement rules can see
    // everything the configuration offers without importing Jotunn or the game.
    public sealed class VillageSiteDef
    {
        public VillageKind Kind;
        public string Location = "";
        public string Biomes = "";       // comma-separated biome names
        public int DefaultCount;
        public float MinAltitude;        // metres above the water surface
        public float MaxAltitude;
        public float MaxTerrainDelta;
        /// <summary>
        /// Template name shared by kinds; both hamlet sites use the same one.
        /// </summary>
        public string Template = "";
        public float DefaultRadius;
    }

    // What a parsed template promises. Counted, never placed: no mod object exists here.
    public sealed class VillageTemplate
    {
        public string Name = "";
        /// <summary>
        /// Set only from a stone line whose data field reads "r:" with a positive number, and left
        /// at 0 when no such line exists.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Counts every line whose x and z parse, including the board, fish, stone and home
        /// markers.
        /// </summary>
        public int Pieces;
        public int Homes;
        public bool HasBoard;
        public bool HasFish;
        public bool HasStone;
        /// <summary>
        /// Template-local positions of the first board, fish and stone lines, meaningful only when
        /// the matching Has flag is set.
        /// </summary>
        public float BoardX, BoardZ, FishX, FishZ, StoneX, StoneZ;
    }

    // Rules for the village sites the mod itself places.
    public static class VillageSites41
    {
        public const string MarkerPrefab     = "VG_VillageSite";
        public const string LocationGroup    = "VG_VillageSite";
        public const string RpcReady         = "VG_VillageSiteReady";
        public const string RpcOrder         = "VG_VillageSiteOrder";
        public const string RpcResult        = "VG_VillageSiteResult";
        public const string CommandWord      = "village";

        public const string KeyState         = "vg_site_state";
        public const string KeyName          = "vg_site_name";
        public const string KeyClaim         = "vg_site_claim";
        public const string KeyClaimAt       = "vg_site_claim_at";
        public const string KeyReason        = "vg_site_reason";

        /// <summary>
        /// CanOrder refuses Built and Skipped outright, and any other value goes on to the
        /// remaining checks.
        /// </summary>
        public const int StateNone    = 0;
        public const int StateBuilt   = 1;
        public const int StateSkipped = 2;

        public const float DefaultCentreMin     = 300f;
        public const float DefaultBetweenMin    = 600f;
        public const float DefaultBossLairMin   = 300f;
        public const float DefaultOverlapMargin = 20f;
        public const float DefaultPinRadius    = 100f;
        public const float DefaultReportRange  = 120f;
        public const float DefaultBuildRange   = 200f;

        /// <summary>
        /// Exact ordinal match against the four Sites entries, giving null for any other name;
        /// CanOrder uses this to recognise a marker's own location entry.
        /// </summary>
        public static VillageSiteDef ByLocation(string location)
        {
            foreach (var s in Sites)
                if (string.Equals(s.Location, location, StringComparison.Ordinal)) return s;
            return null;
        }

        /// <summary>
        /// Kind decides before biome, so a fishing site gets coast names even in the Black Forest.
        /// Only hamlets look at the biome: "BlackForest" in any case gives forest names, and any
        /// other value, null included, gives meadow names.
        /// </summary>
        public static string[] NamesFor(VillageKind kind, string biome)
        {
            if (kind == VillageKind.Fishing) return CoastNames;
            if (kind == VillageKind.Market)  return PlainsNames;
            return string.Equals(biome, "BlackForest", StringComparison.OrdinalIgnoreCase) ? ForestNames : MeadowNames;
        }

        // Pure maths: an FNV-1a over the quantised chosen-point coordinates. Never string.GetHashCode.
        public static uint Hash(float x, float z)
        {
            // Standard FNV-1a offset basis and prime, with each coordinate rounded to the nearest
            // whole metre first, so points that round the same hash the same.
            uint h = 2166136261u;
            h = (h ^ (uint)Math.Round(x)) * 16777619u;
            h = (h ^ (uint)Math.Round(z)) * 16777619u;
            // Folds the high bits into the low ones, which matter because PickName and Yaw keep
            // only a small remainder.
            return h ^ (h >> 15);
        }

        // Start at the hash, walk the list, skip anything already taken, no jitter.
        public static string PickName(VillageKind kind, string biome, float x, float z, ICollection<string> used)
        {
            var pool = NamesFor(kind, biome);
            // Every pool holds eight names, so the start is the hash modulo 8, and the walk wraps
            // with the modulo below.
            int start = (int)(Hash(x, z) % (uint)pool.Length);
            for (int i = 0; i < pool.Length; i++)
            {
                var candidate = pool[(start + i) % pool.Length];
                // A null used set takes the first candidate. For example, with start 5 and pool[5]
                // and pool[6] taken, the walk returns pool[7].
                if (used == null || !used.Contains(candidate)) return candidate;
            }

            // Reached only when every name in the pool is taken; the suffix is the
            // swapped-coordinate hash mapped into 10 to 99, so the result stays fixed for the
            // point.
            return pool[start] + " " + (Hash(z, x) % 90 + 10).ToString(CultureInfo.InvariantCulture);
        }

        public static SiteCheck CanOrder(bool isSite, int state, long claimedBy, double claimedAt,
                                         long sender, double now, float senderDistance,
                                         float x, float z, float radius,
                                         IEnumerable<PlacedLocation> others,
                                         float centreMin, float bossLairMin, float overlapMargin, float buildRange)
        {
            // Checks run in this order and the first failure is returned, so a built site reports
            // AlreadyBuilt even when it is also near the centre.
            if (!isSite)                       return SiteCheck.NotSite;
            if (state == StateBuilt)           return SiteCheck.AlreadyBuilt;
            if (state == StateSkipped)         return SiteCheck.Skipped;
            // Any non-zero claimant blocks the order here, whatever the claim time.
            if (claimedBy != 0)                return SiteCheck.Claimed;
            // A NaN distance counts as too far, since a NaN comparison alone would pass.
            if (float.IsNaN(senderDistance) || senderDistance > buildRange) return SiteCheck.TooFar;
            // Distance from the world origin, measured in x and z only.
            if (Math.Sqrt(x * x + z * z) < centreMin) return SiteCheck.NearCentre;

            if (others != null)
                foreach (var o in others)
                {
                    float dx = o.X - x, dz = o.Z - z;
                    double d = Math.Sqrt(dx * dx + dz * dz);
                    // A location within a metre whose name is a known site is taken to be this
                    // marker itself and skipped.
                    if (d < 1 && ByLocation(o.Name) != null) continue;               // the marker's own entry

                    // Boss and lair distance is tested before overlap, so a boss location close by
                    // reports NearBossOrLair rather than OverlapsLocation.
                    if (IsBossOrLair(o.Name) && d < bossLairMin) return SiteCheck.NearBossOrLair;
                    // Both radii plus the margin, with a negative radius counted as 0. For
                    // example, radius 40, other radius 30 and margin 20 reject any location closer
                    // than 90 metres.
                    if (d < radius + Math.Max(0f, o.Radius) + overlapMargin) return SiteCheck.OverlapsLocation;
                }

            return SiteCheck.Ok;
        }

        public static bool IsBossOrLair(string location)
        {
            if (string.IsNullOrEmpty(location)) return false;
            // Mod lairs match by prefix, while game boss locations must match a BossLocations
            // entry exactly.
            if (location.StartsWith("VG_Lair", StringComparison.Ordinal) || location.StartsWith("VG_SeaLair", StringComparison.Ordinal)) return true;
            return Array.IndexOf(BossLocations, location) >= 0;
        }

        // A decision that can never change.
        public static bool SkipsForGood(SiteCheck c)
        {
            // Only these four results return true; any other, such as TooFar or Claimed, returns
            // false.
            return c == SiteCheck.NearCentre || c == SiteCheck.NearBossOrLair
                || c == SiteCheck.OverlapsLocation || c == SiteCheck.Ashlands;
        }

        // Null when buildable.
        public static string Blocked(bool centreUnderWater, bool insideWard, bool onClanLand)
        {
            // Only the first reason is reported, in the order water, ward, clan land.
            if (centreUnderWater) return "water";
            if (insideWard) return "ward";
            if (onClanLand) return "clan_land";
            return null;
        }

        // ---- template parsing --------------------------------------------
        // One object per non-blank, non-# line: "prefab;x;y;z;rotY;scale;flags;hash[;data]".

        public static VillageTemplate ParseTemplate(string text)
        {
            var t = new VillageTemplate();
            // Empty or null text yields a template with zero counts and no markers.
            if (string.IsNullOrEmpty(text)) return t;
            foreach (var raw in text.Split('\n'))
            {
                // Trim also strips a trailing carriage return, so CRLF text parses the same as LF.
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // "# name:" is seven characters long, hence Substring(7); a later name header
                    // overwrites an earlier one.
                    if (line.StartsWith("# name:", StringComparison.Ordinal)) t.Name = line.Substring(7).Trim();
                    continue;
                }

                var parts = line.Split(';');
                // Lines with fewer than eight fields are dropped and not counted.
                if (parts.Length < 8) continue;
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) continue;
                // The y field in parts[2] is never read, because only the flat x/z layout is used.
                if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;

                t.Pieces++;
                var prefab = parts[0];
                var data = parts.Length > 8 ? parts[8] : "";
                if (prefab == "VV_Mark_stone")
                {
                    // The first stone fixes the position, but every stone with valid radius data
                    // overwrites Radius. For example, "VV_Mark_stone;0;0;0;0;1;0;7;r:42" sets
                    // Radius to 42.
                    if (!t.HasStone) { t.HasStone = true; t.StoneX = x; t.StoneZ = z; }
                    if (data.StartsWith("r:", StringComparison.Ordinal)
                        && float.TryParse(data.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) && r > 0) t.Radius = r;
                }
                else if (prefab == "VV_Board")     { if (!t.HasBoard) { t.HasBoard = true; t.BoardX = x; t.BoardZ = z; } }
                else if (prefab == "VV_Mark_fish") { if (!t.HasFish)  { t.HasFish  = true; t.FishX  = x; t.FishZ  = z; } }
                else if (prefab == "VV_Mark_home") t.Homes++;
            }

            return t;
        }

        // Fishing-village rotation: the fish marker faces the water. Otherwise a quarter turn
        // picked by the hash of the point.
        public static float Yaw(VillageTemplate t, bool fishing, float waterAngle, float x, float z)
        {
            // The water path needs a fishing site, a fish marker and a real water angle; if any is
            // missing, the hash quarter turn is used.
            if (fishing && t != null && t.HasFish && !float.IsNaN(waterAngle))
            {
                // Atan2(x, z) measures degrees from +Z toward +X. For example, a fish marker at
                // (10, 0) gives 90, and water at 180 then gives a yaw of 90.
                float fishAngle = (float)(Math.Atan2(t.FishX, t.FishZ) * 180.0 / Math.PI);
                return Norm(waterAngle - fishAngle);
            }
            // One of 0, 90, 180 or 270, fixed for the point.
            return (float)(Hash(x, z) % 4) * 90f;
        }

        public static float Norm(float deg)
        {
            // C# remainder keeps the dividend's sign, so -90 gives -90 here and the next line
            // turns it into 270.
            float y = deg % 360f;
            return y < 0 ? y + 360f : y;
        }

        public static void Rotate(float yaw, float lx, float lz, out float x, out float z)
        {
            double r = yaw * Math.PI / 180.0;
            // Uses the same angle convention as Yaw. For example, yaw 90 moves (10, 0) to (0,
            // -10), which lies at 180.
            x = (float)(lx * Math.Cos(r) + lz * Math.Sin(r));
            z = (float)(-lx * Math.Sin(r) + lz * Math.Cos(r));
        }

        // Angle of the lowest sample; NaN for an empty list.
        public static float LowestAngle(IList<float> heights)
        {
            if (heights == null || heights.Count == 0) return float.NaN;
            int at = 0;
            // Strict less-than keeps the first of equal lowest samples.
            for (int k = 1; k < heights.Count; k++) if (heights[k] < heights[at]) at = k;
            // Samples are taken as evenly spaced around a full circle; for example, the lowest of
            // eight samples at index 3 gives 135 degrees.
            return at * 360f / heights.Count;
        }

        public static bool Pins(bool built, float distance, float pinRadius)
        {
            // The pin radius is inclusive, and a NaN distance never pins.
            return built && !float.IsNaN(distance) && distance <= pinRadius;
        }

        // Label token for a kind.
        public static string KindToken(VillageKind k)
        {
            switch (k)
            {
                case VillageKind.Market:  return "$vg_name_p41_kind_market";
                case VillageKind.Fishing: return "$vg_name_p41_kind_fishing";
                // Hamlet and any other kind value share the hamlet token.
                default:                  return "$vg_name_p41_kind_hamlet";
            }
        }

        // The four site kinds.
        public static readonly VillageSiteDef[] Sites = new[]
        {
            new VillageSiteDef { Location="VG_VillageSite_HamletMeadows", Kind=VillageKind.Hamlet,  Biomes="Meadows",    DefaultCount=4, MinAltitude=4,   MaxAltitude=60, MaxTerrainDelta=4, Template="Village - Template - Hamlet",       DefaultRadius=40 },
            new VillageSiteDef { Location="VG_VillageSite_HamletForest",  Kind=VillageKind.Hamlet,  Biomes="BlackForest", DefaultCount=3, MinAltitude=4,   MaxAltitude=80, MaxTerrainDelta=4, Template="Village - Template - Hamlet",       DefaultRadius=40 },
            new VillageSiteDef { Location="VG_VillageSite_Fishing",       Kind=VillageKind.Fishing, Biomes="Meadows,BlackForest", DefaultCount=3, MinAltitude=1, MaxAltitude=6,  MaxTerrainDelta=5, Template="Village - Template - Fishing village", DefaultRadius=45 },
            new VillageSiteDef { Location="VG_VillageSite_Market",        Kind=VillageKind.Market,  Biomes="Plains",       DefaultCount=3, MinAltitude=4,   MaxAltitude=60, MaxTerrainDelta=4, Template="Village - Template - Market town",    DefaultRadius=60 },
        };

        /// <summary>
        /// Matched whole and ordinal by IsBossOrLair.
        /// </summary>
        public static readonly string[] BossLocations = new[]
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation"
        };

        /// <summary>
        /// Each pool holds eight names, which PickName's modulo relies on.
        /// </summary>
        public static readonly string[] MeadowNames  = { "Eikdal", "Grenvik", "Holmstad", "Lyngby", "Bergvik", "Brekka", "Sauðvellir", "Haugar" };
        public static readonly string[] ForestNames  = { "Myrkvid", "Granholt", "Ulfsdal", "Barkarstad", "Skogheim", "Ravnås", "Tjarnholt", "Elgvik" };
        public static readonly string[] CoastNames   = { "Saltvik", "Sjoholm", "Strandir", "Mavaberg", "Hafsnes", "Fiskvik", "Bryggja", "Skerjafjord" };
        public static readonly string[] PlainsNames  = { "Hrafnfell", "Kornstad", "Torgvellir", "Hvitavik", "Sandbu", "Gullbrekka", "Kaupang", "Heidrun" };
    }
}
