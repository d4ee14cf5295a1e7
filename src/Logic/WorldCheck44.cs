/*
 * Builds the data behind the world check report: a rule table per place kind, the mapping from
 * location ids to kinds, state words for towns, lairs and stones, flat distance measurement, rule
 * checks that turn places into a sorted problem list, and the CSV, Markdown and map palette
 * outputs. The usual path is to classify each location with KindOf into WorldPlace44 records, run
 * Measure, then run Problems (and optionally AddLairSpacingProblems), and finally write Csv,
 * Markdown and the map through the pixel and palette helpers. Measure must run before Problems and
 * Csv, because the centre rule and the distance columns read the fields it fills. The class holds
 * no mutable state, and Measure is the only method here that changes the places it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZaltaVel.Logic.HomeTowns60;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Logic
{
    // The pure half of the world check: classifying, measuring, judging and writing the report files.
    public static class WorldCheck44
    {
        /// <summary>
        /// The words of the console command and the config section name; they are only declared
        /// here, and other code does the parsing.
        /// </summary>
        public const string CommandWord = "world";
        public const string SubCheck = "check";
        public const string Section = "WorldCheck";

        /// <summary>
        /// Map sizes are in pixels per side. ClampMapSize holds any requested size between the
        /// minimum and the maximum.
        /// </summary>
        public const int DefaultMapSize = 2048;
        public const int MinMapSize = 256;
        public const int MaxMapSize = 8192;
        public const int DefaultMarkerSize = 0;                 // 0 = auto (mapSize / MinMapSize)
        public const int MaxMarkerSize = 64;
        public const float WorldRadius = 10500f;                // land ends at 10000 m, the edge water at 10500 m
        public const string CsvSuffix = ".vg_worldcheck.csv";
        public const string MdSuffix = ".vg_worldcheck.md";
        public const string PngSuffix = ".vg_worldcheck.png";
        public const string ElderLairLabel = "Elder lair (2nd generation)";
        public const string SkyIslandLabel = "Sky island";
        public const string ElderLairNote =
            "Elder lairs: Enoch's lair is a copy of the Ashlands Charred Fortress (his city floats " +
            "above it, 200 m up by default: [EnochCity] Height) and Zillah's is a copy of the Deep " +
            "North Mörk borg fort (her tower is behind its gate). The fortress and the fort ARE these " +
            "lair locations, so each is one row (VG_Lair_Enoch, VG_Lair_Zillah), not a separate " +
            "place. Irad's lair (VG_Lair_Irad) is a copy of the Mistlands giant remains " +
            "(Mistlands_Giant1) moved into the Deep North and half buried in snow and ice; it too " +
            "is one row.";
        public const string SkyIslandNote =
            "Sky islands: no world-generation location; the server builds the ring once per world " +
            "past the land edge (default 13 islands at 10300 m from the centre, 300 m up) and " +
            "stores it in the world key vg_l45_sky. Before that they are listed as unbuilt, where " +
            "the config would put them.";
        /// <summary>
        /// The colour is shared by the sky island rule in DefaultRules. The location id matches the
        /// world key named in SkyIslandNote, so the CSV location column shows where the ring is
        /// stored.
        /// </summary>
        public const uint SkyIslandColour = 0x87CEEB;
        public const string SkyIslandLocation = "vg_l45_sky";

        /// <summary>
        /// The rule id for problems that come from LairSpacing50. It is last in RuleIds, so those
        /// problems sort after all the others.
        /// </summary>
        public const string LairSpacingRule = "lair_spacing";

        // kind,location,name,biome,x,z,centre_m,nearest_kind,nearest_m,state,stone,clan,reason,altitude_m
        public const string CsvHeader =
            "kind,location,name,biome,x,z,centre_m,nearest_kind,nearest_m,state,stone,clan,reason,altitude_m";

        // map colours
        public const uint OutsideColour = 0x141414;
        /// <summary>
        /// Grey is also the fill for every palette slot that Palette does not set on purpose.
        /// </summary>
        public const uint UnknownBiomeColour = 0x808080;       // in the world, but not in the biome list
        public const uint OutlineColour = 0x000000;
        public const uint CentreColour = 0xFFFFFF;             // the world centre cross

        // palette indices
        public const byte IndexOutside = 0;
        public const byte IndexUnknown = 1;
        public const byte IndexOutline = 2;
        public const byte IndexCentre = 3;
        public const byte IndexBiomeFirst = 4;                 // + index in Biomes
        public const byte IndexMarkerFirst = 32;               // + (int)WorldKind44

        // The three ring entries just below the first marker index.
        public const byte IndexVanillaNear = IndexMarkerFirst - 3;
        /// <summary>
        /// These three indices sit in the gap between the biome slots (4 to 12) and the first
        /// marker slot (32). Palette fills them, but nothing in this class draws with them.
        /// </summary>
        public const byte IndexRingOk = IndexMarkerFirst - 2;
        public const byte IndexRingFlag = IndexMarkerFirst - 1;
        public const uint VanillaNearColour = 0x00FF7F;
        public const uint RingOkColour = 0xFFFFFF;
        public const uint RingFlagColour = 0xFF0000;

        // The place kinds the check knows, with their counts, distances and map markers.
        // A threshold of 0 means 'no limit'.
        public static KindRule44[] DefaultRules()
        {
            // The array order is also the row order of the 'Places per kind' table and the map
            // legend in Markdown. Any rule that does not set a value keeps the default of
            // KindRule44's fields.
            return new[]
            {
                Town44(WorldKind44.TownHamletMeadows, "town_hamlet_meadows", "Town site: Meadows hamlet", 4,
                    0xFF00FF, WaterRule44.Land),
                Town44(WorldKind44.TownHamletForest, "town_hamlet_forest", "Town site: Black Forest hamlet", 3,
                    0x9B30FF, WaterRule44.Land),
                Town44(WorldKind44.TownFishing, "town_fishing", "Town site: fishing village", 3,
                    0x00FFFF, WaterRule44.Shore),
                Town44(WorldKind44.TownMarket, "town_market", "Town site: market town", 3,
                    0xFF8C00, WaterRule44.Land),
                Place44(WorldKind44.MeadowsVillage, "meadows_village", "VS Meadows village", "vs_settlements",
                    35, 700f, 900f, 0xFFFF00, WaterRule44.Land,
                    "[Settlements] MeadowsVillages, MeadowsVillageMinDistance, MeadowsVillageSpacing"),
                Place44(WorldKind44.ForestOutpost, "forest_outpost", "VS Black Forest outpost", "vs_settlements",
                    80, 600f, 600f, 0x7CFC00, WaterRule44.Land,
                    "[Settlements] ForestOutposts, ForestOutpostMinDistance, ForestOutpostSpacing"),
                Place44(WorldKind44.PlainsSteading, "plains_steading", "VS Plains steading", "vs_settlements",
                    50, 1500f, 800f, 0x1E90FF, WaterRule44.Land,
                    "[Settlements] PlainsSteadings, PlainsSteadingMinDistance, PlainsSteadingSpacing"),
                Biome44(WorldKind44.SwampSettlement, "swamp_settlement", "Swamp settlement",
                    "VG_SwampSettlement", 0xFF69B4, WaterRule44.OverWater),
                Biome44(WorldKind44.MountainSettlement, "mountain_settlement", "Mountain settlement",
                    "VG_MountainSettlement", 0xFF0000, WaterRule44.Land),
                Biome44(WorldKind44.MistlandsSettlement, "mistlands_settlement", "Mistlands settlement",
                    "VG_MistlandsSettlement", 0xFFFFFF, WaterRule44.Land),
                new KindRule44
                {
                    Kind = WorldKind44.Camp, Id = "camp", Label = "Bloodreaver camp", Group = "vs_camps",
                    Configured = 60, MinCentre = 900f, Spacing = 700f, Guarded = true,
                    Water = WaterRule44.Land, Shape = MarkerShape44.Cross, Colour = 0xFF4500,
                    ConfigText = "[Settlements] ClanlessCamps, ClanlessCampMinDistance, ClanlessCampSpacing",
                },
                Lair44(WorldKind44.BossAltar, "boss_altar", "Vanilla boss altar", 0xF5F5F5),
                Lair44(WorldKind44.ElderCitadel, "elder_citadel", ElderLairLabel, 0x8B008B),
                Lair44(WorldKind44.SeaReef, "sea_reef", "Hafgufa's reef (sea lair)", 0xFFD700),
                Lair44(WorldKind44.VampireLair, "vampire_lair", "Vampire boss lair", 0xC00000),
                new KindRule44
                {
                    Kind = WorldKind44.HomeTown, Id = "home_town", Label = "Race home town",
                    Group = "vg_hometowns", Configured = HomeTowns60.HomeTowns60.Defs.Length,
                    MinCentre = 200f, Spacing = 400f, GuardTarget = true, Water = WaterRule44.Shore,
                    Shape = MarkerShape44.Diamond, Colour = 0x40E0D0,
                    ConfigText = "[HomeTowns] <Town>MinDistance, <Town>MaxDistance, Spacing (P-VAMP-60)",
                },
                // Sky islands have no generation location; the check lists them from the ring the server builds.
                new KindRule44
                {
                    Kind = WorldKind44.SkyIsland, Id = "sky_island", Label = SkyIslandLabel,
                    Configured = 13, Water = WaterRule44.Exempt, Shape = MarkerShape44.Disc,
                    Colour = SkyIslandColour, ConfigText = "[SkyIslands] Count, Radius (built once per world; world key vg_l45_sky)",
                },
            };
        }

        // The sky islands of a ring spec, 'built' or 'unbuilt' (with the reason).
        public static List<WorldPlace44> SkyPlaces(SkySpec45 spec, bool built, string reason = "")
        {
            // A null spec gives an empty list rather than an exception. Each island gets its
            // position from SkyRing45.Position for its index.
            var result = new List<WorldPlace44>();
            if (spec == null) return result;
            for (var i = 0; i < spec.Count; i++)
            {
                float x, y, z;
                SkyRing45.Position(spec, i, out x, out y, out z);
                result.Add(new WorldPlace44
                {
                    Kind = WorldKind44.SkyIsland,
                    Location = SkyIslandLocation,
                    Name = "Sky island " + (i + 1).ToString(CultureInfo.InvariantCulture),
                    X = x, Z = z,
                    State = built ? "built" : "unbuilt",
                    Reason = built ? "" : (reason ?? ""),
                });
            }
            return result;
        }

        /// <summary>
        /// The test is a strict square, not a circle: (10400, 10400) counts as on the map, and any
        /// point with |x| or |z| of 10500 or more does not.
        /// </summary>
        public static bool OnMap(float x, float z)
        {
            return Math.Abs(x) < WorldRadius && Math.Abs(z) < WorldRadius;
        }

        // ------------------------------------------------------------------ rules

        private static KindRule44 Town44(WorldKind44 kind, string id, string label, int count, uint colour,
            WaterRule44 water)
        {
            // All four town kinds share the group "VG_VillageSite", so the spacing rule in
            // PairProblems compares town sites of different kinds with each other too, at 600 m.
            return new KindRule44
            {
                Kind = kind, Id = id, Label = label, Group = "VG_VillageSite", Configured = count,
                MinCentre = 300f, Spacing = 600f, GuardTarget = true, IsTown = true,
                Water = water, Shape = MarkerShape44.Diamond, Colour = colour,
                ConfigText = "[VillageSites] count, MinDistanceFromCentre, MinDistanceBetween, MinDistanceFromBosses",
            };
        }

        /// <summary>
        /// Settlement places are 'Guarded'. PairProblems reports them when they come within
        /// GuardDistance of a 'GuardTarget' kind (a town site, home town or lair).
        /// </summary>
        private static KindRule44 Place44(WorldKind44 kind, string id, string label, string group, int count,
            float minCentre, float spacing, uint colour, WaterRule44 water, string config)
        {
            return new KindRule44
            {
                Kind = kind, Id = id, Label = label, Group = group, Configured = count,
                MinCentre = minCentre, Spacing = spacing, Guarded = true, Water = water,
                Shape = MarkerShape44.Square, Colour = colour, ConfigText = config,
            };
        }

        private static KindRule44 Biome44(WorldKind44 kind, string id, string label, string location, uint colour,
            WaterRule44 water)
        {
            // The group, default count, minimum distance and spacing come from WorldGen43b's site
            // info for the location. The config text is built from its Key, so the three setting
            // names follow that key.
            var info = WorldGen43b.SiteOf(location);
            return Place44(kind, id, label, info.Group, info.DefaultCount, info.DefaultMinDistance,
                info.DefaultSpacing, colour, water,
                "[SettlementBiomes] " + info.Key + "Settlements, " + info.Key + "MinDistance, " + info.Key + "Spacing");
        }

        /// <summary>
        /// Lair rules set no Group, Configured, MinCentre or Spacing, so those keep the KindRule44
        /// defaults. Exempt water means UnderWater never flags a lair.
        /// </summary>
        private static KindRule44 Lair44(WorldKind44 kind, string id, string label, uint colour)
        {
            return new KindRule44
            {
                Kind = kind, Id = id, Label = label, GuardTarget = true, IsBossOrLair = true,
                Water = WaterRule44.Exempt, Shape = MarkerShape44.Disc, Colour = colour,
                ConfigText = "(not counted against config)",
            };
        }

        // ------------------------------------------------------------------ classifying locations

        // The kind of a location, from its id.
        public static WorldKind44 KindOf(string location)
        {
            // The order of the tests decides ties. The four explicit town ids come first, then
            // anything Places43b recognises, then the named elder and sea lairs, the fixed boss
            // list, and last any location that WorldGen43b treats as a boss or lair target, which
            // is read as a vampire lair.
            if (string.IsNullOrEmpty(location)) return WorldKind44.None;
            switch (location)
            {
                case "VG_VillageSite_HamletMeadows": return WorldKind44.TownHamletMeadows;
                case "VG_VillageSite_HamletForest": return WorldKind44.TownHamletForest;
                case "VG_VillageSite_Fishing": return WorldKind44.TownFishing;
                case "VG_VillageSite_Market": return WorldKind44.TownMarket;
            }
            switch (Places43b.KindOf(location))
            {
                case PlaceKind43.MeadowsVillage: return WorldKind44.MeadowsVillage;
                case PlaceKind43.ForestOutpost: return WorldKind44.ForestOutpost;
                case PlaceKind43.PlainsSteading: return WorldKind44.PlainsSteading;
                case PlaceKind43.SwampSettlement: return WorldKind44.SwampSettlement;
                case PlaceKind43.MountainSettlement: return WorldKind44.MountainSettlement;
                case PlaceKind43.MistlandsSettlement: return WorldKind44.MistlandsSettlement;
                case PlaceKind43.Camp: return WorldKind44.Camp;
                // Places43b's VvTown kind is counted as a Meadows hamlet town site, so it shares
                // that rule, its marker and the town-boss check.
                case PlaceKind43.VvTown: return WorldKind44.TownHamletMeadows;
                case PlaceKind43.HomeTown: return WorldKind44.HomeTown;
            }
            // These three ids are matched before the boss list and the generic boss/lair test, so
            // they always classify as elder citadels.
            if (location == "VG_Lair_Enoch" || location == "VG_Lair_Irad" || location == "VG_Lair_Zillah")
                return WorldKind44.ElderCitadel; // the fortress/fort itself is the lair
            if (location == "VG_Lair_Serpent"
                || location.StartsWith("VG_SeaLair", StringComparison.Ordinal))
                return WorldKind44.SeaReef;
            // Ordinal array search: the id must equal an entry of VillageSites41.BossLocations
            // exactly.
            if (Array.IndexOf(VillageSites41.BossLocations, location) >= 0)
                return WorldKind44.BossAltar;
            if (WorldGen43b.TargetOf(location) == GuardTarget43b.BossOrLair)
                return WorldKind44.VampireLair;
            return WorldKind44.None;
        }

        /// <summary>
        /// The range tests in IsTown, IsPeopled and IsBossOrLair depend on the declared order of
        /// WorldKind44. Inserting a kind between the ends of a range changes what these return.
        /// </summary>
        public static bool IsTown(WorldKind44 kind)
        {
            return kind >= WorldKind44.TownHamletMeadows && kind <= WorldKind44.TownMarket;
        }

        /// <summary>
        /// Home towns count as peopled even though they are outside the settlement range of the
        /// enum.
        /// </summary>
        public static bool IsPeopled(WorldKind44 kind)
        {
            return (kind >= WorldKind44.MeadowsVillage && kind <= WorldKind44.MistlandsSettlement)
                || kind == WorldKind44.HomeTown;
        }

        public static bool IsBossOrLair(WorldKind44 kind)
        {
            return kind >= WorldKind44.BossAltar && kind <= WorldKind44.VampireLair;
        }

        // ------------------------------------------------------------------ state words

        private static string Num(long v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        // Any other per-site value is written as its number.
        public static string TownState(bool hasMarker, int siteState, int placeState)
        {
            // Without a marker the site is 'unbuilt', whatever the stored values say. With one,
            // siteState 2 gives 'skipped', 1 'built', 0 'unbuilt', and any other number is written
            // as that number.
            if (!hasMarker) return "unbuilt";
            string site;
            switch (siteState)
            {
                case 2: site = "skipped"; break;
                case 1: site = "built"; break;
                case 0: site = "unbuilt"; break;
                default: site = Num(siteState); break;
            }
            // Only a built site looks at placeState. Example: siteState 1 with placeState 1 gives
            // "taken"; siteState 2 ignores placeState and stays "skipped".
            return site != "built" ? site : PlaceStateOver(site, placeState);
        }

        // The lair beds (an elder citadel, a sea reef, a vampire lair).
        public static string PlaceState(bool hasAnchor, int placeState)
        {
            // Lair beds have no site state, so an anchor counts as built and the place state
            // decides the word through PlaceStateOver.
            return hasAnchor ? PlaceStateOver("built", placeState) : "unbuilt";
        }

        /// <summary>
        /// placeState 0 keeps the given word, 1 is 'taken' and 2 is 'freed'. An unknown value is
        /// appended, so placeState 7 on a built site gives "built/7".
        /// </summary>
        private static string PlaceStateOver(string built, int placeState)
        {
            switch (placeState)
            {
                case 0: return built;
                case 1: return "taken";
                case 2: return "freed";
                default: return built + "/" + Num(placeState);
            }
        }

        /// <summary>
        /// With no heart the stone is 'none'. Raw states outside 0 to 2 are written as their number
        /// before ListState is asked, so Stones43b only sees the three known states plus the claim
        /// and start values.
        /// </summary>
        public static string StoneState(bool hasHeart, int state, long claim, long started)
        {
            if (!hasHeart) return "none";
            if (state != 0 && state != 1 && state != 2)
                return Num(state);
            // The default branch covers any StoneListState44 value not named above and reports it
            // as 'none'.
            switch (Stones43b.ListState(state, claim, started))
            {
                case StoneListState44.Waiting: return "waiting";
                case StoneListState44.Building: return "building";
                case StoneListState44.Built: return "built";
                case StoneListState44.Skipped: return "skipped";
                default: return "none";
            }
        }

        // The old signature: a waiting stone with a claim reads as 'building'.
        public static string StoneState(bool hasHeart, int state, long claim)
        {
            // The three-argument form does not use a start time. State 0 reads 'building' when a
            // claim is stored and 'none' otherwise; for example, (true, 0, 42) gives "building".
            if (!hasHeart) return "none";
            switch (state)
            {
                case 0: return claim == 0 ? "none" : "building";
                case 1: return "built";
                case 2: return "skipped";
                default: return Num(state);
            }
        }

        // ------------------------------------------------------------------ measuring

        public static float Flat(float ax, float az, float bx, float bz)
        {
            // Height is ignored: only x and z are used, in metres.
            var dx = ax - bx;
            var dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // Flat distance to the nearest other place (grid-bucketed) and to the world centre.
        // Fills CentreDistance / Nearest / NearestDistance.
        public static void Measure(IList<WorldPlace44> places)
        {
            // The places are put into 1000 m square buckets keyed by cell, and each place then
            // searches outward ring by ring from its own cell, so it does not compare against
            // every other place.
            if (places == null) return;
            var grid = new Dictionary<long, List<WorldPlace44>>();
            // Math.Floor keeps negative coordinates in the right cell: -200 m is cell -1, not 0.
            // For example, a place at (1500, -200) lands in cell (1, -1).
            Func<float, int> cell = v => (int)Math.Floor(v / 1000f);
            // The x cell goes in the high 32 bits and the z cell is zero-extended into the low 32
            // bits, so each (cx, cz) pair gives its own key, negative cells included.
            Func<int, int, long> key = (cx, cz) => ((long)cx << 32) ^ (uint)cz;
            foreach (var place in places)
            {
                place.CentreDistance = Flat(place.X, place.Z, 0f, 0f);
                place.Nearest = null;
                place.NearestDistance = float.NaN;
                var k = key(cell(place.X), cell(place.Z));
                List<WorldPlace44> bucket;
                if (!grid.TryGetValue(k, out bucket)) grid[k] = bucket = new List<WorldPlace44>();
                bucket.Add(place);
            }
            // With WorldRadius 10500 this is 22 rings, enough to span the whole map from any cell
            // on it.
            var ring = (int)Math.Ceiling(WorldRadius * 2f / 1000f) + 1;
            foreach (var place in places)
            {
                var cx = cell(place.X);
                var cz = cell(place.Z);
                var best = float.MaxValue;
                WorldPlace44 bestPlace = null;
                for (var r = 0; r <= ring; r++)
                {
                    // A place in ring r is at least (r - 1) * 1000 m away, since r - 1 whole cells
                    // lie in between. Once that lower bound passes the best distance found, no
                    // outer ring can hold a closer place. Example: with a best of 1800 m, the
                    // search stops at r = 3, which is 2000 m or more away.
                    if (bestPlace != null && (r - 1) * 1000f > best) break;
                    for (var dx = -r; dx <= r; dx++)
                    for (var dz = -r; dz <= r; dz++)
                    {
                        // Only the cells on the border of the square of radius r are visited, so
                        // each cell is scanned once over all rings.
                        if (Math.Abs(dx) != r && Math.Abs(dz) != r) continue;
                        List<WorldPlace44> bucket;
                        if (!grid.TryGetValue(key(cx + dx, cz + dz), out bucket)) continue;
                        foreach (var other in bucket)
                        {
                            // A place never counts as its own nearest. Two different places at the
                            // same point are each other's nearest, at 0 m.
                            if (ReferenceEquals(other, place)) continue;
                            var d = Flat(place.X, place.Z, other.X, other.Z);
                            // Strict less-than keeps the first place found at a tied distance.
                            if (d < best)
                            {
                                best = d;
                                bestPlace = other;
                            }
                        }
                    }
                }
                // A lone place, or one with no neighbour within the scanned rings, keeps Nearest
                // null and NearestDistance NaN. The CSV then writes both cells empty.
                if (bestPlace != null)
                {
                    place.Nearest = bestPlace;
                    place.NearestDistance = best;
                }
            }
        }

        // ------------------------------------------------------------------ problems

        // Problems, sorted in the order of 'RuleIds'.
        public static List<Problem44> Problems(IList<WorldPlace44> places, WorldCheckSettings44 s)
        {
            // A null list or null settings gives an empty list, not an exception.
            var list = new List<Problem44>();
            if (places == null || s == null) return list;
            var rules = new Dictionary<WorldKind44, KindRule44>();
            // Looks up the rule for a place's kind. A place whose kind has no rule gets no
            // per-place or pair checks.
            KindRule44 R(WorldPlace44 p) { KindRule44 r; return rules.TryGetValue(p.Kind, out r) ? r : null; }
            // If two rules name the same kind, the later one wins for the per-place and pair
            // checks. The shortfall loop below still runs over every rule.
            foreach (var rule in s.Rules) rules[rule.Kind] = rule;

            foreach (var place in places)
            {
                var rule = R(place);
                if (rule == null) continue;
                // The centre rule is off when MinCentre is 0 or less. It reads CentreDistance as
                // Measure left it.
                if (rule.MinCentre > 0f && place.CentreDistance < rule.MinCentre)
                {
                    list.Add(new Problem44 { Rule = "centre", A = place, Kind = place.Kind, Distance = place.CentreDistance, Limit = rule.MinCentre,
                        Text = Where(place, rule) + " is " + M(place.CentreDistance) + " from the world centre (min " + M(rule.MinCentre) + ")." });
                }
                // A NaN altitude means no height is known, and the water check is skipped.
                // Example: a Land place at -3.2 m is below the 0 m limit, and the text reads '3 m
                // under the water line'.
                if (!float.IsNaN(place.Altitude) && UnderWater(rule.Water, place.Altitude))
                {
                    list.Add(
                        new Problem44
                        {
                            Rule = "water", A = place, Kind = place.Kind, Distance = place.Altitude,
                            Limit = WaterLimit(rule.Water),
                            Text = Where(place, rule) + " stands " + M(-place.Altitude) + " under the water line (rule: " +
                                   rule.Water + ", limit " + M(WaterLimit(rule.Water)) + ").",
                        });
                }
                // The stored reason is used for both a skipped site and a skipped stone. When it
                // is empty, the text says 'no reason stored'.
                if (place.State == "skipped")
                    list.Add(new Problem44 { Rule = "skipped", A = place, Kind = place.Kind,
                        Text = Where(place, rule) + " was skipped: " + (string.IsNullOrEmpty(place.Reason) ? "no reason stored" : place.Reason) + "." });
                // NoAshlands56_1 decides both the flag and the wording of the Ashlands problem.
                if (NoAshlands56_1.Flagged(place))
                    list.Add(new Problem44 { Rule = "ashlands", A = place, Kind = place.Kind,
                        Text = NoAshlands56_1.WorldText(Where(place, rule)) });
                if (place.Stone == "skipped")
                    list.Add(new Problem44 { Rule = "stone_skipped", A = place, Kind = place.Kind,
                        Text = Where(place, rule) + ": its Vikings Village stone was skipped: " + (string.IsNullOrEmpty(place.Reason) ? "no reason stored" : place.Reason) + "." });
            }

            // Pairs closer than the biggest limit (guard distance, town-boss minimum or a spacing) are judged.
            var span = Math.Max(s.GuardDistance, s.TownBossMin);
            // The grid cell must be at least as wide as the largest distance any pair rule can
            // test. Then any pair that could break a rule lies in the same cell or in one of the
            // eight around it.
            foreach (var rule in s.Rules) span = Math.Max(span, rule.Spacing);
            if (span > 0f)
            {
                // A floor of 100 m keeps the cells from getting tiny when every limit is small.
                var cellSize = Math.Max(100f, span);
                var grid = new Dictionary<long, List<int>>();
                Func<float, int> cell = v => (int)Math.Floor(v / cellSize);
                for (var i = 0; i < places.Count; i++)
                {
                    // Same key packing as in Measure, but on cells of cellSize and storing list
                    // indices, which the j <= i test below relies on.
                    var k = ((long)cell(places[i].X) << 32) ^ (uint)cell(places[i].Z);
                    List<int> bucket;
                    if (!grid.TryGetValue(k, out bucket)) grid[k] = bucket = new List<int>();
                    bucket.Add(i);
                }
                for (var i = 0; i < places.Count; i++)
                {
                    var a = places[i];
                    var ra = R(a);
                    if (ra == null) continue;
                    var cx = cell(a.X);
                    var cz = cell(a.Z);
                    // Only the 3 by 3 block of cells is scanned; that is enough because the cell
                    // size is at least the span.
                    for (var dx = -1; dx <= 1; dx++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        List<int> bucket;
                        if (!grid.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cz + dz), out bucket)) continue;
                        foreach (var j in bucket)
                        {
                            // Each unordered pair is judged once, from its lower index. A place is
                            // never paired with itself.
                            if (j <= i) continue;
                            var b = places[j];
                            var rb = R(b);
                            if (rb == null) continue;
                            var d = Flat(a.X, a.Z, b.X, b.Z);
                            PairProblems(list, a, ra, b, rb, d, s);
                        }
                    }
                }
            }

            // Places are counted by kind against each rule's configured number. A negative
            // Configured turns the shortfall check off, and 0 can never fall short.
            foreach (var rule in s.Rules)
            {
                if (rule.Configured < 0) continue;
                var placed = places.Count(p => p.Kind == rule.Kind);
                if (placed < rule.Configured)
                    list.Add(
                        new Problem44
                        {
                            Rule = "shortfall", Kind = rule.Kind, Distance = placed,
                            Limit = rule.Configured,
                            Text = rule.Label + ": " + placed.ToString(CultureInfo.InvariantCulture) + " placed, " +
                                   rule.Configured.ToString(CultureInfo.InvariantCulture) +
                                   " configured (" + rule.ConfigText +
                                   "). The generator found no more spots (or the world is older than the config).",
                        });
            }

            // Problems sort by the position of their rule in RuleIds, then by kind. Rules not in
            // that array go last.
            list.Sort((x, y) =>
            {
                var order = RuleOrder(x.Rule).CompareTo(RuleOrder(y.Rule));
                return order != 0 ? order : x.Kind.CompareTo(y.Kind);
            });
            return list;
        }

        /// <summary>
        /// One pair can add up to three problems: spacing, guard and town-boss. Their order in the
        /// list is settled later by the sort.
        /// </summary>
        private static void PairProblems(List<Problem44> list, WorldPlace44 a, KindRule44 ra, WorldPlace44 b, KindRule44 rb,
            float d, WorldCheckSettings44 s)
        {
            // Spacing applies only when both places have the same non-empty group. The limit is
            // the smaller spacing, so a Meadows village (900 m) next to a forest outpost (600 m)
            // is checked at 600 m, and 650 m apart passes.
            if (ra.Group.Length > 0 && ra.Group == rb.Group)
            {
                var limit = Math.Min(ra.Spacing, rb.Spacing);
                if (limit > 0f && d < limit)
                    list.Add(new Problem44 { Rule = "spacing", A = a, B = b, Kind = a.Kind, Distance = d, Limit = limit,
                        Text = Where(a, ra) + " and " + Where(b, rb) + " are " + M(d) + " apart (min " + M(limit) + ", group " + ra.Group + ")." });
            }
            // The guard rule is reported at most once per pair. The direction with 'a' guarded is
            // tried first, and the guarded place becomes the problem's A.
            if (s.GuardDistance > 0f && d < s.GuardDistance)
            {
                if (ra.Guarded && rb.GuardTarget) Guard(list, a, ra, b, rb, d, s.GuardDistance);
                else if (rb.Guarded && ra.GuardTarget) Guard(list, b, rb, a, ra, d, s.GuardDistance);
            }
            // This return only ends the town-boss test; the spacing and guard checks above have
            // already run.
            if (s.TownBossMin <= 0f || d >= s.TownBossMin) return;
            // A skipped town site is not reported here, since the text says it will be skipped
            // anyway. The town always becomes A and the boss or lair B.
            if (ra.IsTown && rb.IsBossOrLair && a.State != "skipped") TownBoss(list, a, ra, b, rb, d, s.TownBossMin);
            else if (rb.IsTown && ra.IsBossOrLair && b.State != "skipped") TownBoss(list, b, rb, a, ra, d, s.TownBossMin);
        }

        /// <summary>
        /// The problem is filed under the guarded place's kind, so the sort groups it with that
        /// kind.
        /// </summary>
        private static void Guard(List<Problem44> list, WorldPlace44 p, KindRule44 rp, WorldPlace44 t, KindRule44 rt,
            float d, float limit)
        {
            list.Add(
                new Problem44
                {
                    Rule = "guard", A = p, B = t, Kind = p.Kind, Distance = d, Limit = limit,
                    Text = Where(p, rp) + " is " + M(d) + " from " + Where(t, rt) +
                           " (guard distance " + M(limit) + ", [SettlementBiomes] GuardDistance).",
                });
        }

        /// <summary>
        /// The problem is filed under the town site's kind, which decides where it sorts within the
        /// town-boss group.
        /// </summary>
        private static void TownBoss(List<Problem44> list, WorldPlace44 t, KindRule44 rt, WorldPlace44 b, KindRule44 rb,
            float d, float limit)
        {
            list.Add(
                new Problem44
                {
                    Rule = "town_boss", A = t, B = b, Kind = t.Kind, Distance = d, Limit = limit,
                    Text = Where(t, rt) + " is " + M(d) + " from " + Where(b, rb) +
                           " ([VillageSites] MinDistanceFromBosses " + M(limit) +
                           "; it will be skipped when a player comes near).",
                });
        }

        // Adds the lair spacing problems from 'LairSpacing50' and sorts the list again.
        public static void AddLairSpacingProblems(List<Problem44> problems, IList<LairSpacing50.Row> rows)
        {
            // Every lair spacing text becomes a problem with no places attached, filed under the
            // elder citadel kind. Re-sorting keeps the list in the same order Problems gives.
            if (problems == null || rows == null) return;
            foreach (var text in LairSpacing50.ProblemTexts(rows))
                problems.Add(new Problem44
                {
                    Rule = LairSpacingRule, Kind = WorldKind44.ElderCitadel, Text = text,
                });
            problems.Sort((x, y) =>
            {
                var order = RuleOrder(x.Rule).CompareTo(RuleOrder(y.Rule));
                return order != 0 ? order : x.Kind.CompareTo(y.Kind);
            });
        }

        /// <summary>
        /// Unknown rule ids get RuleIds.Length, so they sort after every known rule.
        /// </summary>
        private static int RuleOrder(string rule)
        {
            var i = Array.IndexOf(RuleIds, rule);
            return i >= 0 ? i : RuleIds.Length;
        }

        /// <summary>
        /// These are altitude limits in metres relative to the water level. For example, a Shore
        /// place at -0.6 m passes and one at -1.2 m does not. Exempt, and any other value, gives
        /// negative infinity, which nothing is below.
        /// </summary>
        public static float WaterLimit(WaterRule44 w)
        {
            switch (w)
            {
                case WaterRule44.OverWater: return -2f;
                case WaterRule44.Shore: return -1f;
                case WaterRule44.Land: return 0f;
                default: return float.NegativeInfinity;
            }
        }

        /// <summary>
        /// The Exempt test and the NaN test both make the answer false, apart from the limit.
        /// </summary>
        public static bool UnderWater(WaterRule44 w, float altitude)
        {
            return w != WaterRule44.Exempt && !float.IsNaN(altitude) && altitude < WaterLimit(w);
        }

        /// <summary>
        /// Rounds to whole metres for problem texts, for example 612.7 gives "613 m".
        /// </summary>
        private static string M(float v)
        {
            return v.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Uses the rule's label when there is a rule, otherwise the enum name. The coordinates are
        /// rounded to whole metres.
        /// </summary>
        private static string Where(WorldPlace44 p, KindRule44 r)
        {
            var name = string.IsNullOrEmpty(p.Name) ? "" : " '" + p.Name + "'";
            return (r != null ? r.Label : p.Kind.ToString()) + name + " at (" +
                   p.X.ToString("0", CultureInfo.InvariantCulture) + ", " +
                   p.Z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        // ------------------------------------------------------------------ writing files

        // 'CsvField(null)' is "". A text cell that begins with = + - or @ gets a leading apostrophe so a
        // spreadsheet does not read it as a formula; 'text: false' is for numeric cells.
        public static string CsvField(string s, bool text = true)
        {
            // Null gives an empty cell. An empty string is returned as it is.
            if (s == null) return "";
            // The apostrophe is added before the quoting test. Example: the text "-5" becomes
            // "'-5", while numbers written by F0 and F1 never pass through here and stay plain.
            if (text && s.Length > 0 && (s[0] == '=' || s[0] == '+' || s[0] == '-' || s[0] == '@')) s = "'" + s;
            // Quotes are needed only when a comma, a double quote or a line break is present.
            // Inner quotes are doubled, so a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// NaN is written as an empty cell, so a missing distance or altitude is blank in the CSV.
        /// </summary>
        private static string F0(float v)
        {
            return float.IsNaN(v) ? "" : v.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string F1(float v)
        {
            return float.IsNaN(v) ? "" : v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the rule's short id (such as "camp") when the settings have a rule for the kind,
        /// and the enum name otherwise.
        /// </summary>
        public static string IdOf(WorldKind44 k, WorldCheckSettings44 s)
        {
            return s != null ? s.Rule(k)?.Id ?? k.ToString() : k.ToString();
        }

        /// <summary>
        /// The fields are written in the same order as CsvHeader's fourteen columns. The
        /// nearest-kind cell is empty when Measure found no neighbour.
        /// </summary>
        public static string CsvRow(WorldPlace44 p, WorldCheckSettings44 s)
        {
            var fields = new[]
            {
                CsvField(IdOf(p.Kind, s)), CsvField(p.Location), CsvField(p.Name), CsvField(p.Biome),
                F0(p.X), F0(p.Z), F0(p.CentreDistance),
                p.Nearest != null ? CsvField(IdOf(p.Nearest.Kind, s)) : "", F0(p.NearestDistance),
                CsvField(p.State), CsvField(p.Stone), CsvField(p.Clan), CsvField(p.Reason), F1(p.Altitude),
            };
            return string.Join(",", fields);
        }

        /// <summary>
        /// Rows are ordered by kind value, then nearest to the centre first, then by x as a
        /// tie-break.
        /// </summary>
        public static List<WorldPlace44> Sorted(IEnumerable<WorldPlace44> places)
        {
            return places.OrderBy(p => (int)p.Kind).ThenBy(p => p.CentreDistance).ThenBy(p => p.X).ToList();
        }

        /// <summary>
        /// Rows end with a bare '\n'. The builder's starting size is only a guess at about 96
        /// characters per row.
        /// </summary>
        public static string Csv(IList<WorldPlace44> places, WorldCheckSettings44 s)
        {
            var sb = new StringBuilder(CsvHeader.Length + places.Count * 96);
            sb.Append(CsvHeader).Append('\n');
            foreach (var p in Sorted(places)) sb.Append(CsvRow(p, s)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the low 24 bits as six upper-case hex digits, for example 0xFF00FF gives
        /// "#FF00FF".
        /// </summary>
        public static string Hex(uint c)
        {
            return "#" + c.ToString("X6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Markdown report is built as a string; the caller writes it to a file. The problem
        /// count in the header is problems.Count, so lair spacing problems are counted only when
        /// they are already in the list passed in.
        /// </summary>
        public static string Markdown(string world, string utc, IList<WorldPlace44> places,
            IList<Problem44> problems, WorldCheckSettings44 s, string csvFile, string pngFile, int mapSize,
            string lairSpacingSection = null)
        {
            var sb = new StringBuilder();
            sb.Append("# World check: ").Append(world).Append("\n\n");
            sb.Append("Written ").Append(utc).Append(" by `vg world check` (Blóðætt). ")
                .Append(places.Count.ToString(CultureInfo.InvariantCulture)).Append(" places, ")
                .Append(problems.Count.ToString(CultureInfo.InvariantCulture)).Append(" problems.\n\n");
            sb.Append("Files: the table `").Append(csvFile).Append("` (one row per place), the map `")
                .Append(pngFile).Append("` (")
                .Append(mapSize.ToString(CultureInfo.InvariantCulture)).Append(" x ")
                .Append(mapSize.ToString(CultureInfo.InvariantCulture))
                .Append(" pixels, north up, the whole world; it is drawn a little after this file).\n\n");

            // There is one table row per rule, in rule order. 'Per biome' lists the biomes with
            // the most places first, and places with no biome are counted under '?'.
            sb.Append("## Places per kind\n\n");
            sb.Append("| Kind | Placed | Configured | Per biome | Config |\n|---|---|---|---|---|\n");
            foreach (var rule in s.Rules)
            {
                var mine = places.Where(p => p.Kind == rule.Kind).ToList();
                var biomes = string.Join(", ", mine.GroupBy(p => string.IsNullOrEmpty(p.Biome) ? "?" : p.Biome)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => g.Key + " " + g.Count().ToString(CultureInfo.InvariantCulture)));
                // The state counts are put in brackets after the placed count, for example '5
                // (built 3, unbuilt 2)'.
                var states = string.Join(", ", mine.GroupBy(p => p.State).OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => g.Key + " " + g.Count().ToString(CultureInfo.InvariantCulture)));
                sb.Append("| ").Append(rule.Label).Append(" (`").Append(rule.Id).Append("`) | ")
                    .Append(mine.Count.ToString(CultureInfo.InvariantCulture));
                if (states.Length > 0) sb.Append(" (").Append(states).Append(')');
                // A negative Configured is shown as '-'. The centre and spacing limits are added
                // only when they are above 0.
                sb.Append(" | ").Append(rule.Configured >= 0
                        ? rule.Configured.ToString(CultureInfo.InvariantCulture)
                        : "-")
                    .Append(" | ")
                    .Append(biomes.Length > 0 ? biomes : "-")
                    .Append(" | ")
                    .Append(rule.ConfigText)
                    .Append(rule.MinCentre > 0f ? "; min from centre " + M(rule.MinCentre) : "")
                    .Append(rule.Spacing > 0f ? "; spacing " + M(rule.Spacing) : "").Append(" |\n");
            }
            sb.Append('\n');

            sb.Append("## Problems\n\n");
            // Problem headings follow the RuleIds order and skip empty rules. A problem whose rule
            // is not in RuleIds is counted in the header but gets no section.
            if (problems.Count == 0) sb.Append("None found.\n\n");
            else
                foreach (var rule in RuleIds)
                {
                    var mine = problems.Where(p => p.Rule == rule).ToList();
                    if (mine.Count == 0) continue;
                    sb.Append("### ").Append(RuleTitle(rule)).Append(" (")
                        .Append(mine.Count.ToString(CultureInfo.InvariantCulture)).Append(")\n\n");
                    foreach (var p in mine) sb.Append("- ").Append(p.Text).Append('\n');
                    sb.Append('\n');
                }
            // The lair spacing section is inserted unchanged after the problem lists, so the
            // caller must supply its own heading and spacing.
            if (!string.IsNullOrEmpty(lairSpacingSection))
                sb.Append(lairSpacingSection);

            sb.Append("## How the problems are found\n\n");
            sb.Append("- Distances are flat (x, z) metres between location centres, from the server's location list.\n");
            sb.Append(
                    "- Spacing: two places of one location group (Viking Settlements' `vs_settlements` for every place with people, `vs_camps`, Blóðætt's town sites) closer than the smaller of their two spacings.\n")
                .Append("- Guard: a Viking Settlements place, camp or Swamp / Mountain / Mistlands settlement closer than ")
                .Append(M(s.GuardDistance)).Append(" ([").Append("SettlementBiomes")
                .Append("] GuardDistance) to a town site or a boss altar or lair. Town sites closer than ")
                .Append(M(s.TownBossMin)).Append(" ([VillageSites] MinDistanceFromBosses) to a boss altar or lair.\n")
                .Append("- Water (the generator's height at the centre minus the water level): towns, settlements and camps below 0 m; fishing villages below -1 m (they stand on the shore); Swamp settlements below -2 m (they stand on stilts over up to 1 m of water); altars, lairs and Hafgufa's reef are not checked. Levelled ground can differ a little from the generator's height.\n")
                .Append(
                        "- \"unbuilt\" with the reason \"zone not loaded\" means no player has been near yet: its state is not known until then.\n")
                .Append("- ").Append(ElderLairNote).Append('\n')
                .Append("- ").Append(SkyIslandNote).Append('\n')
                .Append("- The map shows ").Append(M(-WorldRadius)).Append(" to ").Append(M(WorldRadius))
                .Append(" on both axes (land ends at 10000 m, the edge water at 10500 m). A place outside that square is drawn on the map's edge.\n\n");

            sb.Append("## Map legend\n\n");
            sb.Append("| Marker | Shape | Colour | Kind |\n|---|---|---|---|\n");
            // The legend uses each rule's shape and colour, the same values Palette and InShape
            // use for the markers.
            foreach (var rule in s.Rules)
                sb.Append("| ").Append(ShapeGlyph(rule.Shape)).Append(" | ").Append(rule.Shape.ToString().ToLowerInvariant())
                    .Append(" | ").Append(Hex(rule.Colour)).Append(" | ").Append(rule.Label).Append(" |\n");
            sb.Append("\nEvery marker has a black outline; a small white cross marks the world centre. Biomes:\n\n");
            sb.Append("| Biome | Colour |\n|---|---|\n");
            foreach (var b in Biomes) sb.Append("| ").Append(b.Name).Append(" | ").Append(Hex(b.Colour)).Append(" |\n");
            sb.Append("| outside the world | ").Append(Hex(OutsideColour)).Append(" |\n");
            return sb.ToString();
        }

        /// <summary>
        /// Section headings for the problem rules. An unknown id is used as its own heading.
        /// </summary>
        private static string RuleTitle(string rule)
        {
            switch (rule)
            {
                case "ashlands": return "ERROR: places with settlers in the Ashlands";
                case "centre": return "Too close to the world centre";
                case "spacing": return "Too close to each other";
                case "guard": return "Settlements near a town site, boss altar or lair";
                case "town_boss": return "Town sites near a boss altar or lair";
                case "water": return "On water";
                case "skipped": return "Skipped town sites";
                case "stone_skipped": return "Skipped Vikings Village stones";
                case "shortfall": return "Fewer places than configured";
                case LairSpacingRule: return "Elder lairs too close to a dungeon, fort, boss altar or Blóðætt place";
                default: return rule;
            }
        }

        /// <summary>
        /// The default covers Disc and any other shape, matching InShape, which draws every other
        /// shape as a disc.
        /// </summary>
        private static string ShapeGlyph(MarkerShape44 s)
        {
            switch (s)
            {
                case MarkerShape44.Cross: return "✕";
                case MarkerShape44.Diamond: return "◆";
                case MarkerShape44.Square: return "■";
                default: return "●";
            }
        }

        /// <summary>
        /// Value holds the biome's number as an int, so BiomeIndex can match it against any biome
        /// value passed in as an int.
        /// </summary>
        public struct BiomeColour44 { public int Value; public string Name; public uint Colour;
            public BiomeColour44(int v, string n, uint c) { Value = v; Name = n; Colour = c; } }

        /// <summary>
        /// The order here sets both the sort order of problems and the order of the headings in the
        /// report.
        /// </summary>
        public static readonly string[] RuleIds =
        {
            "ashlands", "centre", "spacing", "guard", "town_boss", "water", "skipped", "stone_skipped",
            "shortfall", LairSpacingRule,
        };

        // The biome colours of the map.
        public static readonly BiomeColour44[] Biomes =
        {
            new BiomeColour44((int)Heightmap.Biome.Meadows, "Meadows", 0x8DB255),
            new BiomeColour44((int)Heightmap.Biome.Swamp, "Swamp", 0x6B5A3A),
            new BiomeColour44((int)Heightmap.Biome.Mountain, "Mountain", 0xDCDCE6),
            new BiomeColour44((int)Heightmap.Biome.BlackForest, "BlackForest", 0x3E5A2E),
            new BiomeColour44((int)Heightmap.Biome.Plains, "Plains", 0xD8C36A),
            new BiomeColour44((int)Heightmap.Biome.AshLands, "AshLands", 0x9B3A2A),
            new BiomeColour44((int)Heightmap.Biome.DeepNorth, "DeepNorth", 0xBFD8EA),
            new BiomeColour44((int)Heightmap.Biome.Ocean, "Ocean", 0x2A4D80),
            new BiomeColour44((int)Heightmap.Biome.Mistlands, "Mistlands", 0x6E6480),
        };

        /// <summary>
        /// The palette slot is 4 plus the position in Biomes: Meadows gets 4 and Mistlands 12. A
        /// biome value not in the list, including a combined or zero value, gets the grey unknown
        /// slot.
        /// </summary>
        public static byte BiomeIndex(int biome)
        {
            for (var i = 0; i < Biomes.Length; i++)
                if (Biomes[i].Value == biome) return (byte)(IndexBiomeFirst + i);
            return IndexUnknown;
        }

        /// <summary>
        /// Each kind's slot is 32 plus its enum value, so the palette has to be at least that long.
        /// Palette makes room for one slot per declared kind.
        /// </summary>
        public static byte MarkerIndex(WorldKind44 k)
        {
            return (byte)(IndexMarkerFirst + (int)k);
        }

        // R,G,B per palette entry: outside, unknown, outline, centre, the nine biomes, the ring entries, then one per kind.
        public static byte[] Palette(KindRule44[] rules)
        {
            // The palette has 32 fixed slots plus one per WorldKind44 value, and each slot takes
            // three bytes.
            var kinds = Enum.GetValues(typeof(WorldKind44)).Length;
            var n = IndexMarkerFirst + kinds;
            var p = new byte[n * 3];
            Action<int, uint> set = (i, h) => { p[i * 3] = (byte)(h >> 16); p[i * 3 + 1] = (byte)(h >> 8); p[i * 3 + 2] = (byte)h; };
            // Slots left unset, such as 13 to 28 between the biomes and the ring entries, stay
            // grey.
            for (var i = 0; i < n; i++) set(i, UnknownBiomeColour);
            set(IndexOutside, OutsideColour);
            set(IndexUnknown, UnknownBiomeColour);
            set(IndexOutline, OutlineColour);
            set(IndexCentre, CentreColour);
            for (var i = 0; i < Biomes.Length; i++) set(IndexBiomeFirst + i, Biomes[i].Colour);
            set(IndexVanillaNear, VanillaNearColour);
            set(IndexRingOk, RingOkColour);
            set(IndexRingFlag, RingFlagColour);
            // A null rule array gives the fixed colours only. A rule whose kind falls outside the
            // palette is skipped instead of writing past the end.
            foreach (var rule in rules ?? new KindRule44[0])
                if ((int)rule.Kind >= 0 && (int)rule.Kind + IndexMarkerFirst < n) set(MarkerIndex(rule.Kind), rule.Colour);
            return p;
        }

        /// <summary>
        /// Example: 100 becomes 256, 10000 becomes 8192, and 3000 stays 3000.
        /// </summary>
        public static int ClampMapSize(int size)
        {
            return Math.Max(MinMapSize, Math.Min(MaxMapSize, size));
        }

        // The auto marker size (1024 -> 4, 2048 -> 8, 4096 -> 16), up to MaxMarkerSize.
        public static int MarkerRadius(int mapSize, int configured)
        {
            // Auto size is one pixel of radius per 256 map pixels, at least 2, so a 256-pixel map
            // gets 2. A configured size is kept but capped, so 100 gives 64.
            return configured <= 0 ? Math.Max(2, mapSize / MinMapSize) : Math.Min(MaxMarkerSize, configured);
        }

        // World -> pixel: x right, north up, the whole square map. Positions are clamped onto the edge.
        public static void WorldToPixel(float x, float z, int size, out int px, out int py)
        {
            // The map covers 21000 m on each axis. Example at 2048 pixels: the world centre maps
            // to pixel (1024, 1024), and z = 10500 maps to row 0 because north is up.
            var span = (double)WorldRadius * 2d;
            var fx = (x + WorldRadius) / span * size;
            // y grows downward in the image, so z is flipped: larger z means a smaller row.
            var fy = (WorldRadius - z) / span * size;
            px = (int)Math.Floor(fx);
            py = (int)Math.Floor(fy);
            // Clamping draws far-out places on the border instead of outside the bitmap. z =
            // -10500 would give row 2048, which is clamped to 2047.
            if (px < 0) px = 0;
            else if (px >= size) px = size - 1;
            if (py < 0) py = 0;
            else if (py >= size) py = size - 1;
        }

        /// <summary>
        /// Returns the world point at the centre of the pixel. Example at 2048 pixels: pixel 0 maps
        /// to x of about -10494.9 m, not -10500.
        /// </summary>
        public static void PixelToWorld(int px, int py, int size, out float x, out float z)
        {
            x = (float)((px + 0.5) / size * 2d * WorldRadius - WorldRadius);
            z = (float)(WorldRadius - (py + 0.5) / size * 2d * WorldRadius);
        }

        /// <summary>
        /// dx and dy are offsets from the marker's centre pixel, and r is the marker radius from
        /// MarkerRadius.
        /// </summary>
        public static bool InShape(MarkerShape44 shape, int dx, int dy, int r)
        {
            var ax = Math.Abs(dx);
            var ay = Math.Abs(dy);
            switch (shape)
            {
                case MarkerShape44.Square:
                    return ax <= r && ay <= r;
                case MarkerShape44.Diamond:
                    return ax + ay <= r;
                case MarkerShape44.Cross:
                    // The cross keeps points near either diagonal: |ax - ay| may be at most r / 3,
                    // but never less than 1. With r = 8 the band is 2, so (3, 1) is inside and (3,
                    // 0) is not.
                    return ax <= r && ay <= r && Math.Abs(ax - ay) <= Math.Max(1, r / 3);
                default:
                    // Any shape not named above is a filled disc of radius r, tested without a
                    // square root.
                    return dx * dx + dy * dy <= r * r;
            }
        }
    }
}
