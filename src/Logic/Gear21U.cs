using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// Pure rules for the forge pieces: the station-quality gate (quality needs
    /// station level quality+1, counted over the attached extensions), the
    /// per-quality resource cost, the faction gate on station extensions, and
    /// the per-side extension recipes.
    public struct UpgradeLine
    {
        public string Item;
        public int Amount;
        public int PerLevel;
        public UpgradeLine(string item, int amount, int perLevel) { Item = item; Amount = amount; PerLevel = perLevel; }
    }

    public struct VanillaLine
    {
        public string Item;
        public int Amount;
        public int PerLevel;
        /// <summary>
        /// Upgrader lines never lend their per-level value and are never added as extra upgrade
        /// rows.
        /// </summary>
        public bool Upgrader;
        public VanillaLine(string item, int amount, int perLevel, bool upgrader = false)
        { Item = item; Amount = amount; PerLevel = perLevel; Upgrader = upgrader; }
    }

    /// One placed station extension. MaxDistance is the extension piece's own
    /// reach (default 5).
    public struct ExtensionProbe
    {
        public string PieceName;     // prefab name
        public string StationName;   // the station it connects to
        public float Distance;       // to the station
        public float MaxDistance;
        public bool Stack;           // counts again when the same piece repeats
        public ExtensionProbe(string pieceName, string stationName, float distance,
                              float maxDistance = 5f, bool stack = false)
        { PieceName = pieceName; StationName = stationName; Distance = distance; MaxDistance = maxDistance; Stack = stack; }
    }

    public static class Gear21U
    {
        public const int MaxQuality = 4;
        public const int GearMinStationLevel = 1;
        /// <summary>
        /// These counts equal the number of default recipe lines per side below (six and four).
        /// </summary>
        public const int BloodForgeExtensionCount = 6;
        public const int HunterBenchExtensionCount = 4;

        /// <summary>
        /// Every side other than Vampire maps to the hunter bench.
        /// </summary>
        public static string StationNameFor(GearSide side)
            => side == GearSide.Vampire ? "$vg_piece_bloodforge" : "$vg_piece_hunterbench";

        /// Attachment: the piece connects when its station name matches and the
        /// distance is strictly under its reach.
        public static bool Attaches(string extensionStationName, string stationName,
                                    float distance, float maxDistance)
            => !string.IsNullOrEmpty(stationName) && extensionStationName == stationName && distance < maxDistance;

        /// Station level: 1 + attached extensions. A non-stacking piece counts
        /// once however many copies stand nearby.
        public static int StationLevel(string stationName, IEnumerable<ExtensionProbe> nearby)
        {
            // Piece names compare ordinally. A null name shares the "" key with an empty one.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int added = 0;
            if (nearby != null)
                foreach (ExtensionProbe e in nearby)
                {
                    // Reach is exclusive: an extension at distance 5 with reach 5 does not attach.
                    if (!Attaches(e.StationName, stationName, e.Distance, e.MaxDistance)) continue;
                    // Stacking pieces are still recorded. Two copies of a non-stacking piece add
                    // 1, two stacking copies add 2, and a non-stacking copy after a stacking one
                    // of the same name adds nothing.
                    if (!e.Stack && seen.Contains(e.PieceName ?? "")) continue;
                    seen.Add(e.PieceName ?? "");
                    added++;
                }
            // A bare station is level 1.
            return 1 + added;
        }

        /// The quality gate: the minimum station level (at least 1) plus one per
        /// quality above the first.
        public static int RequiredStationLevel(int minStationLevel, int quality)
            => Math.Max(1, minStationLevel) + (quality - 1);

        /// How many extensions a quality needs standing around the station.
        public static int ExtensionsNeeded(int minStationLevel, int quality)
            => Math.Max(0, RequiredStationLevel(minStationLevel, quality) - 1);

        /// Inverse of the gate: the highest quality a station level allows.
        public static int MaxQualityAt(int stationLevel, int minStationLevel, int maxQuality)
            => Math.Max(0, Math.Min(maxQuality, stationLevel - Math.Max(1, minStationLevel) + 1));

        /// Per-quality cost: quality <= 1 costs the base amount; quality N costs
        /// floor(((N<4 ? N-1 : 4 + (N-4)/2) * PerLevel) + (upgraders ? Amount : 0)).
        public static int AmountAt(int quality, int amount, int perLevel, bool upgraderResource = false)
        {
            // Quality 1, and any value below it, bills the base amount unchanged.
            if (quality <= 1) return amount;
            // The multiplier steps 1, 2 for qualities 2 and 3, then jumps to 4 at quality 4 and
            // grows by 0.5 per quality after that. With PerLevel 3, quality 5 costs floor(4.5*3) =
            // 13.
            float mult = quality >= 4 ? 4f + (quality - 4) / 2f : quality - 1;
            return (int)Math.Floor(mult * perLevel + (upgraderResource ? amount : 0));
        }

        /// <summary>
        /// Rounds half up: 5 gives 3, 1 gives 1, and 0 or below gives 0.
        /// </summary>
        public static int HalfRule(int amount) => amount > 0 ? (amount + 1) / 2 : 0;

        /// The set's upgrade rows: the config's own lines, each taking the game
        /// item's per-level value when game lines are used (except the half-rule
        /// items), then the game's lines that have no base amount; with game lines
        /// off every line uses the half rule (PerLevel = ceil(amount/2)).
        public static List<UpgradeLine> UpgradeLines(IList<KeyValuePair<string, int>> ours,
                                                     IList<VanillaLine> vanilla, bool useVanilla)
        {
            var lines = new List<UpgradeLine>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Game lines only count when asked for and actually supplied.
            bool inherit = useVanilla && vanilla != null;
            if (ours != null)
                foreach (KeyValuePair<string, int> kv in ours)
                {
                    int perLevel = HalfRule(kv.Value);
                    if (inherit && !AlwaysHalfRuleItems.Contains(kv.Key ?? ""))
                        foreach (VanillaLine v in vanilla)
                            if (!v.Upgrader && v.Item == kv.Key)
                            { perLevel = Math.Max(0, v.PerLevel); break; }
                    lines.Add(new UpgradeLine(kv.Key, kv.Value, perLevel));
                    // Recorded so the game-only pass below cannot add our items a second time.
                    seen.Add(kv.Key ?? "");
                }
            if (inherit)
                foreach (VanillaLine v in vanilla)
                    if (!v.Upgrader && v.Amount <= 0 && v.PerLevel > 0
                        && !string.IsNullOrEmpty(v.Item) && seen.Add(v.Item))
                        lines.Add(new UpgradeLine(v.Item, 0, v.PerLevel));
            // A set where no line has a per-level value falls back to the half
            // rule on every line.
            bool anyBaseline = false;
            foreach (UpgradeLine l in lines)
                if (l.PerLevel > 0) { anyBaseline = true; break; }
            // Runs after inheriting, so a set whose inherited values are all 0 gets the half rule
            // back on every line. Appended game-only lines always have PerLevel above 0, so this
            // never runs once one was added.
            if (!anyBaseline)
                for (int i = 0; i < lines.Count; i++)
                    lines[i] = new UpgradeLine(lines[i].Item, lines[i].Amount, HalfRule(lines[i].Amount));
            return lines;
        }

        /// The cost a set bills at its quality, summed per item. Items whose cost
        /// is 0 are dropped.
        public static Dictionary<string, int> CostAt(IEnumerable<UpgradeLine> lines, int quality)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (lines == null) return result;
            foreach (UpgradeLine l in lines)
            {
                // Lines taken only from the game have Amount 0. At quality 1 they bill 0 and are
                // dropped.
                int amount = AmountAt(quality, l.Amount, l.PerLevel, false);
                if (amount <= 0) continue;
                // Repeated items add up. Two Wood lines billing 3 and 4 give Wood 7.
                result[l.Item] = result.TryGetValue(l.Item, out int old) ? old + amount : amount;
            }
            return result;
        }

        /// The side an extension belongs to: one taught to a side's station is
        /// that side's only; one taught to neither side stays open to both.
        public static GearSide? ExtensionSide(string prefab,
                                              ICollection<string> bloodForgeExtensions,
                                              ICollection<string> hunterBenchExtensions)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // The blood forge list is checked first, so a prefab taught to both stations counts as
            // vampire-only.
            if (bloodForgeExtensions != null && bloodForgeExtensions.Contains(prefab)) return GearSide.Vampire;
            if (hunterBenchExtensions != null && hunterBenchExtensions.Contains(prefab)) return GearSide.Hunter;
            return null;
        }

        public static bool MayBuildExtension(string prefab, bool isVampire,
                                             ICollection<string> bloodForgeExtensions,
                                             ICollection<string> hunterBenchExtensions)
        {
            GearSide? side = ExtensionSide(prefab, bloodForgeExtensions, hunterBenchExtensions);
            // A prefab taught to neither station may be built by both sides.
            return side == null || (side == GearSide.Vampire) == isVampire;
        }

        /// The items that keep the half rule even with game lines on.
        public static readonly HashSet<string> AlwaysHalfRuleItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "Bloodbag", "GiantBloodSack", "VG_Garlic",
        };

        /// Per-side extension recipes, one config line each, comma-separated.
        public static readonly string[] BloodForgeExtRecipeDefaults =
        {
            "Wood:5, DeerHide:5, Chain:4",
            "Wood:5, Bronze:2",
            "Wood:25, SharpeningStone:1",
            "Iron:20, Wood:5",
            "FineWood:25, Copper:10",
            "Iron:15, Wood:10",
        };

        public static readonly string[] HunterBenchExtRecipeDefaults =
        {
            "Wood:10, Flint:10",
            "Wood:10, Flint:15, LeatherScraps:20, DeerHide:5",
            "FineWood:10, Bronze:3",
            "Iron:4, FineWood:10, Obsidian:4",
        };
    }
}
