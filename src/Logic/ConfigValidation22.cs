/*
 * Checks config values given as raw strings and turns each problem into a readable message that
 * starts with "[Section] Key" and says what happens instead. ParseCfgFile flattens a .cfg text
 * into a dictionary keyed by RawKey. A caller can then pass raw values to CheckNumber, CheckBool
 * and CheckList, or to CheckTable, which asks KindOf for the key's table kind and runs the
 * matching check. CheckNames tests the names a table mentions, gathered through ItemNames and
 * CheckSource, against two lookups the caller supplies. No state is kept between calls: the check
 * methods either return a new list or string, or append to the list passed in, and null or an
 * empty list means nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Checks config values taken as raw text and describes every value that cannot be used as written:
    /// the section and key it sits under, what it is, and what is used instead. Everything here takes
    /// the keys and the values as strings and never reads a file of its own.
    /// </summary>
    public static class ConfigValidation22
    {
        /// <summary>
        /// The kind KindOf assigns to a key; CheckTable, ItemNames and CheckNames each switch on
        /// it, and a kind with no case in one of those switches gets no check there. None is the
        /// result for any key KindOf does not recognise.
        /// </summary>
        public enum TableKind
        {
            None,           // nothing special to check: an item name or a plain number
            Recipe,         // "Item:amount,Item:amount"
            ArmorRecipes,   // four recipes joined with |
            ArmorSources,   // one source per piece, separated by ','
            WeaponSource,   // one source with its fallbacks
            GenTable,       // a value per generation
            ResistTable,    // resistance ratings per generation
            GearResist,     // resistances per gear prefab
            StarredDrops,   // five fields separated by ':'
            NpcDrops,       // item:min-max:chance
            Gates,          // generation gates per gear tier
            EpicLootRange,  // Rarity=min-max per rarity
            Sls,            // Boss=value, Boss=value
            VampirizmCover, // None / All / Vanilla
            ItemList,       // a list of item names
            PrefabName,     // one prefab name
        }

        /// <summary>"[Section] Key".</summary>
        public static string Where(string section, string key)
        {
            // Prefix of every message built here, e.g. Where("Sun", "SunFactorByGeneration") gives
            // "[Sun] SunFactorByGeneration". A null part concatenates as empty text, so a null
            // section gives "[] Key".
            return "[" + section + "] " + key;
        }

        // ---------------------------
        // 1. pull back the raw text

        private static string Q(string s)
        {
            // Quotes a raw value in messages so that blanks and trailing spaces stay visible; a
            // null string concatenates as empty, giving ''.
            return "'" + s + "'";
        }

        /// <summary>A number the way a config writes one: "140", "0.5", never "0,5", never "120.".</summary>
        public static string Num(double v)
        {
            // The invariant culture keeps '.' as the decimal point whatever the machine's locale,
            // and "0.###" drops trailing zeros and rounds to three places: 140 gives "140", 0.5
            // gives "0.5", 0.12345 gives "0.123".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>The lookup key for a section and a key, both trimmed.</summary>
        public static string RawKey(string section, string key)
        {
            return (section ?? "").Trim() + "\u0001" + (key ?? "").Trim();
        }

        /// <summary>
        /// Every "Key = Value" line of a .cfg, read as written; blank lines, comments and section
        /// headers are skipped. Keyed by <see cref="RawKey"/>.
        /// </summary>
        public static Dictionary<string, string> ParseCfgFile(string text)
        {
            // The ordinal comparer makes lookups case-sensitive, so a caller must build the key
            // with the same casing as the file.
            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return raw;
            }
            // Lines before the first header are filed under the empty section.
            string section = "";
            // The two-character Windows line end is listed first so that it counts as one break;
            // bare LF and CR cover the other endings.
            foreach (string lineRaw in text.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string line = lineRaw.Trim();
                // Only '#' marks a comment, and only at the start of the trimmed line; a '#' later
                // in a line stays part of the value.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // The text between the brackets is kept untrimmed here; RawKey trims it when
                    // the key is built, so "[ Sun ]" and "[Sun]" file under the same section.
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                // Splitting at the first '=' only lets a value contain '=' itself: "SlsModifier =
                // A=1, B=2" keeps "A=1, B=2" as the value. A line without '=' is dropped without a
                // message.
                string[] pair = line.Split(new char[] { '=' }, 2);
                if (pair.Length == 2)
                {
                    // A key repeated within a section overwrites the earlier line, so the last one
                    // in the file wins.
                    raw[RawKey(section, pair[0].Trim())] = pair[1].Trim();
                }
            }
            return raw;
        }

        // ---------------------------
        // 2. the number row: int and float

        /// <summary>
        /// One number: returns the findings and puts the value that is actually used in <paramref name="used"/>.
        /// </summary>
        public static List<string> CheckNumber(string section, string key, string raw, bool isInt, double? min, double? max, double defaultValue, out double used)
        {
            var w = new List<string>();
            // used starts as the default so that every early return below leaves a defined value;
            // callers read used even when the list holds a warning.
            used = defaultValue;
            if (raw == null)
            {
                return w; // the file simply has not got the key, so the default is in use
            }
            string where = Where(section, key);
            double v;
            if (isInt)
            {
                int i;
                // NumberStyles.Integer allows surrounding blanks and a leading sign but no decimal
                // point or thousands separator, so "1.5" or "1,000" fall back to the default,
                // which is returned without clamping.
                if (!int.TryParse(raw, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
                {
                    w.Add(where + " = " + Q(raw) + " is not a whole number; the default " + Num(defaultValue) + " is used.");
                    return w;
                }
                v = i;
            }
            else
            {
                float f;
                // AllowThousands is what lets "2,5" parse at all, and the branch below reports it.
                // Float parsing also accepts exponents such as "1e3" and the invariant symbols
                // "NaN" and "Infinity".
                if (!float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out f))
                {
                    w.Add(where + " = " + Q(raw) + " is not a number; the default " + Num(defaultValue) + " is used.");
                    return w;
                }
                v = f;
                if (raw.IndexOf(',') >= 0)
                {
                    // a ',' is read as a thousands separator, so "2,5" becomes 25
                    double c = Clamp(v, min, max);
                    w.Add(where + " = " + Q(raw) + ": ',' is not a decimal point (use '.'); it was read as " + Num(v) + (c != v ? " and clamped to " + Num(c) : "") + ".");
                    // The clamped thousands reading is used, not the default: "2,5" with a maximum
                    // of 10 is read as 25, and used becomes 10.
                    used = c;
                    return w;
                }
                if (double.IsNaN(v) || double.IsInfinity(v))
                {
                    // NaN becomes negative infinity before clamping, so it lands on the minimum
                    // when one is set: with range 0 to 10, "NaN" gives 0 and "Infinity" gives 10.
                    // With no bound at all, the message says the value is used as written.
                    double c = Clamp(double.IsNaN(v) ? double.NegativeInfinity : v, min, max);
                    w.Add(where + " = " + Q(raw) + " is not a usable number; " + ((min.HasValue || max.HasValue) ? "clamped to " + Num(c) : "used as written") + ".");
                    used = c;
                    return w;
                }
            }
            // Normal path for both kinds. With range 0 to 100, raw "140" gives used 100 and "... =
            // 140 is outside 0 to 100; clamped to 100."; raw "50" gives no warning.
            used = Clamp(v, min, max);
            if (used != v)
            {
                w.Add(where + " = " + Num(v) + " is outside " + RangeText(min, max) + "; clamped to " + Num(used) + ".");
            }
            return w;
        }

        /// <summary>
        /// Describes the bounds for messages: (0, 100) gives "0 to 100", (1, null) gives "at least
        /// 1", and (null, null) gives "any".
        /// </summary>
        public static string RangeText(double? min, double? max)
        {
            if (min.HasValue && max.HasValue)
            {
                return Num(min.Value) + " to " + Num(max.Value);
            }
            if (min.HasValue)
            {
                return "at least " + Num(min.Value);
            }
            if (max.HasValue)
            {
                return "at most " + Num(max.Value);
            }
            return "any";
        }

        /// <summary>
        /// A null bound leaves that side open. The maximum is tested first, so a value above it
        /// returns the maximum even when a minimum is also given.
        /// </summary>
        private static double Clamp(double v, double? min, double? max)
        {
            if (max.HasValue && v > max.Value)
            {
                return max.Value;
            }
            if (min.HasValue && v < min.Value)
            {
                return min.Value;
            }
            return v;
        }

        // ---------------------------
        // 3. the flags and the lists

        public static string CheckBool(string section, string key, string raw, bool defaultValue)
        {
            bool b;
            // A missing key (null) is not a finding. bool.TryParse ignores case, so "True" and
            // "FALSE" pass, and with the trim " true " passes too, while "yes" or "1" are
            // reported.
            if (raw == null || bool.TryParse(raw.Trim(), out b))
            {
                return null;
            }
            // Returns a single message rather than a list; the caller gets null when the value is
            // fine.
            return Where(section, key) + " = " + Q(raw) + " is not true or false; the default " + (defaultValue ? "true" : "false") + " is used.";
        }

        /// <summary>A value that must be one of <paramref name="allowed"/>; the first one is the fallback.</summary>
        public static string CheckList(string section, string key, string raw, IList<string> allowed)
        {
            // Contains uses the list's default string equality, which is case-sensitive and does
            // not trim, so "vanilla" fails against "Vanilla". A null or empty allowed list turns
            // the check off.
            if (raw == null || allowed == null || allowed.Count == 0 || allowed.Contains(raw))
            {
                return null;
            }
            // allowed[0] is named as the fallback, so callers must put the default first.
            return Where(section, key) + " = " + Q(raw) + " is not one of " + string.Join(", ", allowed) + "; " + Q(allowed[0]) + " is used.";
        }

        /// <summary>A value that will not read at all (CheckTable explains a table that is partly readable).</summary>
        public static string Unreadable(string section, string key, string raw, string typeName, string defaultText)
        {
            // Only builds the text; the caller decides that the value is unreadable and supplies
            // the type name and the default shown.
            return Where(section, key) + " = " + Q(raw) + " is not a valid " + typeName + "; the default " + Q(defaultText) + " is used.";
        }

        /// <summary>Which kind of table a key holds, by its section and name.</summary>
        public static TableKind KindOf(string section, string key)
        {
            // A null section or key becomes empty, so the switch and the string tests below never
            // see null.
            string sec = section ?? "";
            string k = key ?? "";
            // Exact "Section/Key" pairs are tried first, e.g. "Resist/ByGeneration"; case and
            // spelling must match exactly.
            switch (sec + "/" + k)
            {
                case "Sun/SunFactorByGeneration":
                case "Stats/MaxHealthByGeneration":
                case "Stats/BloodCapacityByGeneration":
                case "Stats/DamagePercentByGeneration":
                case "Paths/StrengthByGeneration":
                case "BloodSense/RangeByGeneration":
                    return TableKind.GenTable;
                case "Resist/ByGeneration":
                    return TableKind.ResistTable;
                case "Resist/GearResistances":
                    return TableKind.GearResist;
                case "BossItems/StarredDrops":
                    return TableKind.StarredDrops;
                case "Raids/RaiderDrops":
                case "Raids/HunterDrops":
                    return TableKind.NpcDrops;
                case "Gear/VampireGenerationGates":
                    return TableKind.Gates;
                case "Bosses/SlsModifier":
                    return TableKind.Sls;
                case "Gear/SilverStrikeVampirizmCovers":
                    return TableKind.VampirizmCover;
                case "Gear/SilverBurnPieces":
                case "Gear/SilverStrikeWeapons":
                    return TableKind.ItemList;
                case "Gear/BloodAltarPrefab":
                    return TableKind.PrefabName;
            }
            // Any Gear key of the form EpicLoot...Values, e.g. "EpicLootMagicValues", holds rarity
            // ranges.
            if (sec == "Gear" && k.StartsWith("EpicLoot", StringComparison.Ordinal) && k.EndsWith("Values", StringComparison.Ordinal))
            {
                return TableKind.EpicLootRange;
            }
            // The prefix rules from here on ignore the section. They run before the general Recipe
            // test, so a key that fits both gets the more specific kind.
            if (k.StartsWith("VampireRecipes_", StringComparison.Ordinal) || k.StartsWith("HunterRecipes_", StringComparison.Ordinal))
            {
                return TableKind.ArmorRecipes;
            }
            if (k.StartsWith("VampireSources_", StringComparison.Ordinal) || k.StartsWith("HunterSources_", StringComparison.Ordinal))
            {
                return TableKind.ArmorSources;
            }
            if (k.StartsWith("VampireWeaponSource_", StringComparison.Ordinal) || k.StartsWith("HunterWeaponSource_", StringComparison.Ordinal))
            {
                return TableKind.WeaponSource;
            }
            // Any other key that ends in "Recipe" or contains "Recipe_" counts as a single recipe,
            // e.g. "AltarRecipe".
            if (k.EndsWith("Recipe", StringComparison.Ordinal) ||
                k.Contains("Recipe_"))
            {
                return TableKind.Recipe;
            }
            // Every other key, including plain numbers and flags, gets no table check.
            return TableKind.None;
        }

        // ---------------------------
        // 4. the per-key checks

        /// <summary>One table value checked in its own terms.</summary>
        public static List<string> CheckTable(string section, string key, string value)
        {
            // Kinds without a case below, such as None and ItemList, leave the list empty; names
            // in an item list are checked by CheckNames.
            var w = new List<string>();
            string where = Where(section, key);
            switch (KindOf(section, key))
            {
                case TableKind.Recipe:
                    CheckRecipe(where, value, w);
                    break;
                case TableKind.ArmorRecipes:
                    // This raw split only counts pieces for the overflow warning:
                    // "A:1|B:1|C:1|D:1|E:1" gives 5, and the fifth is reported as ignored.
                    string[] armorRecipes = (value ?? "").Split('|');
                    if (armorRecipes.Length > 4)
                    {
                        w.Add(where + ": " + armorRecipes.Length + " pieces separated by '|' (helmet | chest | legs | cape); the parts after the fourth are ignored.");
                    }
                    // each piece is a recipe of its own, named in its own message
                    string[] recipes = GearRules.SplitPieces(value, 4);
                    string[] ar = { "helmet", "chest", "legs", "cape" };
                    for (int i = 0; i < 4; i++)
                    {
                        // The loop reads four entries from the SplitPieces result; an empty piece
                        // returns from CheckRecipe without a message, and each message names its
                        // piece, e.g. "(chest)".
                        CheckRecipe(where + " (" + ar[i] + ")", recipes[i], w);
                    }
                    break;
                case TableKind.ArmorSources:
                    // As with the recipes, this raw split only counts fields for the overflow
                    // warning; the pieces themselves come from SplitSources.
                    string[] fields = (value ?? "").Split(',');
                    if (fields.Length > 4)
                    {
                        w.Add(where + ": " + fields.Length + " prefabs (helmet, chest, legs, cape); the ones after the fourth are ignored.");
                    }
                    string[] sources = GearRules.SplitSources(value, 4);
                    string[] pieces = { "helmet", "chest", "legs", "cape" };
                    for (int i = 0; i < 4; i++)
                    {
                        // A piece whose source yields no alternatives is reported here;
                        // CheckSource returns early for such a source, so it is reported only
                        // once.
                        if (GearRules.Alternatives(sources[i]).Length == 0)
                        {
                            w.Add(where + ": no prefab for the " + pieces[i] + "; that piece is skipped.");
                        }
                    }
                    break;
                case TableKind.WeaponSource:
                    // An empty weapon source is reported only here; CheckSource returns early for
                    // it in CheckNames.
                    if (GearRules.Alternatives(value).Length == 0)
                    {
                        w.Add(where + ": no prefab given; that weapon is skipped.");
                    }
                    break;
                case TableKind.GenTable:
                    var genWarnings = new List<string>();
                    // A 14-slot buffer receives the parsed values. Only the messages
                    // GenTable.Parse adds are used here, and the buffer is then dropped.
                    float[] genValues = new float[14];
                    GenTable.Parse(value, genValues, genWarnings);
                    foreach (string m in genWarnings)
                    {
                        // Each parser message states the cause, and this fixed tail adds the
                        // consequence.
                        w.Add(where + ": " + m + "; that entry is ignored (that generation keeps its default).");
                    }
                    // a negative value in these two tables is most likely a mistake
                    if (key == "SunFactorByGeneration" || key == "RangeByGeneration")
                    {
                        // Only the key is compared, not the section. GenEntries reparses the text
                        // independently of GenTable.Parse and yields only entries it can read; a
                        // negative value is flagged but stays in use.
                        foreach (KeyValuePair<int, float> e in GenEntries(value))
                        {
                            if (e.Value < 0f)
                            {
                                w.Add(where + ": generation " + e.Key + " = " + Num(e.Value) + " is below 0; used as written (check it).");
                            }
                        }
                    }
                    break;
                case TableKind.ResistTable:
                    var resistWarnings = new List<string>();
                    // The parsed table is discarded; Parse runs against the default table only to
                    // collect its messages.
                    ResistRules.Parse(value, ResistRules.DefaultByGeneration(), resistWarnings);
                    foreach (string m in resistWarnings)
                    {
                        w.Add(where + ": " + m + "; that entry is ignored (that generation keeps its default).");
                    }
                    break;
                case TableKind.GearResist:
                    var gearWarnings = new List<string>();
                    // As above, the parsed gear entries are discarded and only the messages are
                    // kept.
                    ResistRules.ParseGear(value, gearWarnings);
                    foreach (string m in gearWarnings)
                    {
                        w.Add(where + ": " + m + "; that entry is ignored.");
                    }
                    break;
                case TableKind.StarredDrops:
                    CheckStarredDrops(where, value, w);
                    break;
                case TableKind.NpcDrops:
                    CheckNpcDrops(where, value, w);
                    break;
                case TableKind.Gates:
                    var gateWarnings = new List<string>();
                    GearRules.ParseGates(value, gateWarnings);
                    foreach (string m in gateWarnings)
                    {
                        w.Add(where + ": " + m + "; that entry is ignored (that tier has no gate).");
                    }
                    break;
                case TableKind.EpicLootRange:
                    CheckEpicLoot(where, value, w);
                    break;
                case TableKind.Sls:
                    // ',' and ';' both separate pairs; the split removes empty pieces, and the
                    // trim check below catches pieces made only of blanks.
                    foreach (string p in (value ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string pair = p.Trim();
                        if (pair.Length == 0)
                        {
                            continue;
                        }
                        int eq = pair.IndexOf('=');
                        // eq is -1 when there is no '=' and 0 when the text starts with it, e.g.
                        // "=2" names no boss; both cases are reported as malformed.
                        if (eq <= 0)
                        {
                            w.Add(where + ": " + Q(pair) + " is not Clone=Modifier; it is ignored (that boss gets no StarLevelSystem modifier from it).");
                        }
                        else if (pair.Substring(eq + 1).Trim().Length == 0)
                        {
                            // E.g. "Eikthyr=" has a name but nothing after the '='.
                            w.Add(where + ": " + Q(pair) + " has no modifier; that boss gets none.");
                        }
                    }
                    break;
                case TableKind.VampirizmCover:
                    // The comparison ignores case and surrounding blanks, so " all " passes; a
                    // null value is treated as empty and reported.
                    string cover = (value ?? "").Trim();
                    if (!string.Equals(cover, "None", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(cover, "All", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(cover, "Vanilla", StringComparison.OrdinalIgnoreCase))
                    {
                        w.Add(where + " = " + Q(value) + " is not None, Vanilla or All; " + Q("Vanilla") + " is used.");
                    }
                    break;
                case TableKind.PrefabName:
                    // Only blank text is reported here; whether the name exists is checked in
                    // CheckNames.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        w.Add(where + " is empty; no prefab can match (check it).");
                    }
                    break;
            }
            return w;
        }

        /// <summary>
        /// Reads "gen=value" pairs for the negative-value check. A leading "gen" is stripped
        /// regardless of case, so "Gen5=-1" and "5=-1" both yield (5, -1). Entries with no name, an
        /// invalid generation or an unreadable value are skipped without a message. Nothing is read
        /// until the result is enumerated.
        /// </summary>
        private static IEnumerable<KeyValuePair<int, float>> GenEntries(string text)
        {
            foreach (string raw in (text ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string field = raw.Trim();
                int eq = field.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string name = field.Substring(0, eq).Trim();
                if (name.StartsWith("gen", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(3);
                }
                int gen;
                float v;
                // GenerationRules.IsValid decides which generation numbers count; a pair that
                // fails it yields nothing.
                if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out gen) &&
                    GenerationRules.IsValid(gen) &&
                    float.TryParse(field.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    yield return new KeyValuePair<int, float>(gen, v);
                }
            }
        }

        // "Item:amount, Item:amount": the LAST ':' separates the amount, it is read as a whole number,
        // and Item is whatever text is left.
        public static void CheckRecipe(string where, string text, List<string> w)
        {
            // Blank text gives no message at all, not even the closing no-usable-ingredient one.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // Counts the parts that survive; if none do, the closing warning fires.
            int usable = 0;
            foreach (string raw in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (raw.Trim().Length == 0)
                {
                    continue;
                }
                // The last ':' splits, so "Item:Sub:3" is item "Item:Sub" with amount 3; with no
                // ':' at all the amount stays 1.
                int i = raw.LastIndexOf(':');
                string item = (i > 0 ? raw.Substring(0, i) : raw).Trim();
                int amount = 1;
                // A failed TryParse writes 0 into amount, so it is reset to 1 after the warning:
                // "Wood:x" and "Wood:" are reported but still counted as usable, with amount 1.
                if (i > 0 && !int.TryParse(raw.Substring(i + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    w.Add(where + ": " + Q(raw.Trim()) + " has no whole-number amount; amount 1 is used.");
                    amount = 1;
                }
                if (item.Length == 0)
                {
                    w.Add(where + ": " + Q(raw.Trim()) + " names no item; that part is left out.");
                }
                else if (i == 0)
                {
                    // In a part like ":5" the ':' sits at index 0, so the whole text ':5' becomes
                    // the item name; the part is reported and not counted.
                    w.Add(where + ": " + Q(raw.Trim()) + " names no item (it is read as an item called " + Q(item) + ", which the game does not have); that part is left out.");
                }
                else if (amount <= 0)
                {
                    // E.g. "Wood:0" or "Wood:-2" is reported and not counted.
                    w.Add(where + ": " + Q(raw.Trim()) + " has amount " + amount + "; that part is left out.");
                }
                else
                {
                    usable++;
                }
            }
            if (usable == 0)
            {
                // Fires when every part was dropped, e.g. "Wood:0, :3".
                w.Add(where + " = " + Q(text) + " has no usable ingredient; the recipe ends up empty (free) or uses its default.");
            }
        }

        private static void CheckStarredDrops(string where, string text, List<string> w)
        {
            // StarredDrops.Parse gets its own list so that each of its messages can take the
            // suffix before going into the shared list.
            var bad = new List<string>();
            StarredDrops.Parse(text, bad);
            foreach (string m in bad)
            {
                w.Add(where + ": " + m + "; that entry is ignored.");
            }
            // entries that read but hold values out of range are reported too
            foreach (string raw in (text ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // This pass splits on ':' itself and looks only at entries with exactly five
                // fields: MinStars comes from field 1, the chance from field 3 and the amount from
                // field 4, while fields 0 and 2 are not inspected here.
                string[] f = raw.Trim().Split(new char[] { ':' });
                if (f.Length != 5)
                {
                    continue;
                }
                int stars;
                if (int.TryParse(f[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stars) && stars < 0)
                {
                    w.Add(where + ": " + Q(raw.Trim()) + " has MinStars " + stars + "; 0 is used.");
                }
                float chance;
                if (float.TryParse(f[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chance) && (chance < 0f || chance > 1f))
                {
                    // The reported replacement is the chance limited to the range 0 to 1: 1.5
                    // gives 1, and -0.2 gives 0.
                    w.Add(where + ": " + Q(raw.Trim()) + " has chance " + Num(chance) + " (chances are 0 to 1); " + Num(Math.Max(0f, Math.Min(1f, chance))) + " is used.");
                }
                int amount;
                if (int.TryParse(f[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && amount < 1)
                {
                    // An amount of 0 or below is reported as raised to 1.
                    w.Add(where + ": " + Q(raw.Trim()) + " has amount " + amount + "; 1 is used.");
                }
            }
        }

        private static void CheckNpcDrops(string where, string text, List<string> w)
        {
            // Null or empty text yields nothing. Only ',' separates entries here, unlike the other
            // tables, which also accept ';'.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (string raw in text.Split(new char[] { ',' }))
            {
                string field = raw.Trim();
                string[] parts = field.Split(new char[] { ':' });
                // Empty fields from a trailing or doubled comma are skipped without a message;
                // only a field with text but no item before ':' is reported, e.g. ":1-2".
                if (parts.Length < 1 || parts[0].Trim().Length == 0)
                {
                    if (field.Length > 0)
                    {
                        w.Add(where + ": " + Q(field) + " names no item; it is ignored.");
                    }
                    continue;
                }
                // Defaults for parts left out: "Coins" means 1 to 1 at chance 1, and "Coins:3"
                // means exactly 3 at chance 1.
                int min = 1, max = 1;
                float chance = 1f;
                if (parts.Length > 1)
                {
                    // The amount is split on '-', so "Coins:2-5" gives min 2 and max 5; with no
                    // '-' the maximum copies the minimum.
                    string[] mm = parts[1].Split('-');
                    if (!int.TryParse(mm[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out min))
                    {
                        w.Add(where + ": " + Q(field) + " has no whole-number amount (item:min-max:chance); it is ignored.");
                        continue;
                    }
                    max = min;
                    if (mm.Length > 1 && !int.TryParse(mm[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max))
                    {
                        w.Add(where + ": " + Q(field) + " has no whole-number maximum; it is ignored.");
                        continue;
                    }
                }
                // This chain stops at the first rule that fails, so each entry gets at most one
                // message: an unreadable chance, then a negative minimum, then a maximum below the
                // minimum, then a chance of 0 or less, then one above 1. "Coins:5-2:0.5" gives the
                // max-below-min message.
                if (parts.Length > 2 && !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chance))
                {
                    w.Add(where + ": " + Q(field) + " has no number for the chance; it is ignored.");
                }
                else if (min < 0)
                {
                    w.Add(where + ": " + Q(field) + " has a minimum below 0; it is ignored.");
                }
                else if (max < min)
                {
                    w.Add(where + ": " + Q(field) + " has its maximum below its minimum; it is ignored.");
                }
                else if (chance <= 0f)
                {
                    // A chance of exactly 0 also lands here, and the message reports that the
                    // entry never drops.
                    w.Add(where + ": " + Q(field) + " has chance " + Num(chance) + "; it is ignored (never drops).");
                }
                else if (chance > 1f)
                {
                    w.Add(where + ": " + Q(field) + " has chance " + Num(chance) + " (chances are 0 to 1); 1 is used.");
                }
            }
        }

        private static void CheckEpicLoot(string where, string text, List<string> w)
        {
            var bad = new List<string>();
            // Null is passed as the second argument; only the messages collected in bad are used.
            GearEpicLoot.ParseValues(text, null, bad);
            foreach (string m in bad)
            {
                w.Add(where + ": " + m + "; that entry is ignored (that rarity keeps its default).");
            }
            // a range whose minimum is above its maximum
            foreach (string raw in (text ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string field = raw.Trim();
                int eq = field.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                // Only the text after the first '=' is examined, and anything from the first '/'
                // onward is cut off.
                string line = field.Substring(eq + 1).Trim();
                int slash = line.IndexOf('/');
                if (slash >= 0)
                {
                    line = line.Substring(0, slash); // only the part before '/' is the range
                }
                // The dash search starts at index 1 so that a leading minus belongs to the
                // minimum: "-5-10" splits into -5 and 10. A one-character range has no separator.
                int dash = line.Length > 1 ? line.IndexOf('-', 1) : -1;
                float a, b;
                if (dash >= 0 && float.TryParse(line.Substring(0, dash).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                    float.TryParse(line.Substring(dash + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b) &&
                    b < a)
                {
                    // "Rare=30-10" yields "... has min above max; they are swapped (10-30)."; a
                    // range with equal ends is not reported.
                    w.Add(where + ": " + Q(field) + " has min above max; they are swapped (" + Num(b) + "-" + Num(a) + ").");
                }
            }
        }

        /// <summary>A min/max pair read from two keys: reports a minimum above the maximum.</summary>
        public static string CheckMinMax(string section, string minKey, double min, string maxKey, double max, string whatHappens)
        {
            // Equal values are accepted; only a strictly larger minimum produces a message, and
            // the caller's whatHappens text ends its sentence.
            if (min <= max)
            {
                return null;
            }
            return Where(section, minKey) + " = " + Num(min) + " is above " + Where(section, maxKey) + " = " + Num(max) + "; " + whatHappens + ".";
        }

        // ---------------------------
        // 5. item names named out of the tables

        // every item name a table names, for the caller to look up, each once.
        public static List<string> ItemNames(TableKind kind, string value)
        {
            var names = new List<string>();
            string v = value ?? "";
            switch (kind)
            {
                case TableKind.Recipe:
                    AddRecipeItems(v, names);
                    break;
                case TableKind.ArmorRecipes:
                    // "helmet | chest | legs | cape": each piece is a recipe
                    foreach (string piece in GearRules.SplitPieces(v, 4))
                    {
                        AddRecipeItems(piece, names);
                    }
                    break;
                case TableKind.GearResist:
                    // A null message list is passed, since only the parsed prefab names are wanted
                    // here.
                    foreach (GearResistance gr in ResistRules.ParseGear(v, null))
                    {
                        names.Add(gr.Prefab);
                    }
                    break;
                case TableKind.StarredDrops:
                    foreach (StarredDrop d in StarredDrops.Parse(v, null))
                    {
                        names.Add(d.Item);
                    }
                    break;
                case TableKind.NpcDrops:
                    foreach (string raw in v.Split(new char[] { ',' }))
                    {
                        // Unlike recipes, the item is the text before the first ':', as in
                        // CheckNpcDrops.
                        string item = raw.Split(new char[] { ':' })[0].Trim();
                        if (item.Length > 0)
                        {
                            names.Add(item);
                        }
                    }
                    break;
                case TableKind.ItemList:
                    // HunterArmor is not a prefab name, so it is never looked up
                    foreach (string raw in v.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string name = raw.Trim();
                        if (name.Length > 0 && !string.Equals(name, "HunterArmor", StringComparison.OrdinalIgnoreCase))
                        {
                            names.Add(name);
                        }
                    }
                    break;
                // prefabs only (CheckSource): nothing to look up as an item
                case TableKind.ArmorSources:
                case TableKind.WeaponSource:
                // numbers and ratings: no item names live here
                case TableKind.GenTable:
                case TableKind.ResistTable:
                    break;
            }
            // Distinct keeps the order of first occurrence and compares case-sensitively, so
            // "Wood" and "wood" are both returned. Kinds with no case above, such as Gates or Sls,
            // return an empty list.
            return names.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Mirrors CheckRecipe's item parsing: the text before the last ':', or the whole part. A
        /// part with an unusable amount, e.g. "Wood:0", still adds "Wood", so that name is looked
        /// up too.
        /// </summary>
        private static void AddRecipeItems(string text, List<string> list)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            foreach (string raw in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = raw.LastIndexOf(':');
                string item = (i > 0 ? raw.Substring(0, i) : raw).Trim();
                // a part that starts with ':' names no item, so there is nothing to look up
                if (item.Length > 0 && i != 0)
                {
                    list.Add(item);
                }
            }
        }

        /// <summary>
        /// One table checked against the names the game has: a name counts as present when
        /// <paramref name="itemExists"/> or <paramref name="prefabExists"/> knows it. Every missing
        /// name is reported once, with what happens instead.
        /// </summary>
        public static List<string> CheckNames(string section, string key, string value, Func<string, bool> itemExists, Func<string, bool> prefabExists)
        {
            var warnings = new List<string>();
            string where = Where(section, key);
            TableKind kind = KindOf(section, key);
            // A name counts when either lookup accepts it; a null lookup counts as no, so with
            // both null every name is reported.
            Func<string, bool> exists = n => (itemExists != null && itemExists(n)) || (prefabExists != null && prefabExists(n));
            switch (kind)
            {
                case TableKind.ArmorSources:
                    // Each of the four source slots is checked on its own, and messages call it a
                    // "piece".
                    foreach (string s in GearRules.SplitSources(value, 4))
                    {
                        CheckSource(where, s, exists, "piece", warnings);
                    }
                    break;
                case TableKind.WeaponSource:
                    CheckSource(where, value, exists, "weapon", warnings);
                    break;
                case TableKind.PrefabName:
                    if (!string.IsNullOrWhiteSpace(value) && !exists(value.Trim()))
                    {
                        warnings.Add(where + ": " + Q(value.Trim()) + " does not exist in this game; nothing can match it.");
                    }
                    break;
                case TableKind.StarredDrops:
                    foreach (StarredDrop d in StarredDrops.Parse(value, null))
                    {
                        // The creature of each starred drop is checked here; its item is checked
                        // in the loop below through ItemNames.
                        if (!exists(d.Creature))
                        {
                            warnings.Add(where + ": creature " + Q(d.Creature) + " does not exist in this game; that entry never applies.");
                        }
                    }
                    break;
            }
            // The consequence wording depends on the kind; StarredDrops, NpcDrops and every other
            // kind fall through to the drop wording.
            string then = kind == TableKind.Recipe || kind == TableKind.ArmorRecipes ? "that ingredient is left out"
                : kind == TableKind.ItemList ? "that name has no effect"
                : kind == TableKind.GearResist ? "that entry has no effect"
                : "that drop is left out";
            // Runs for every kind, including those handled in the switch, and adds nothing for
            // kinds where ItemNames returns an empty list; because the names are distinct, each
            // missing name is reported once.
            foreach (string item in ItemNames(kind, value))
            {
                if (!exists(item))
                {
                    warnings.Add(where + ": item " + Q(item) + " does not exist in this game; " + then + ".");
                }
            }
            return warnings;
        }

        private static void CheckSource(string where, string source, Func<string, bool> exists, string what, List<string> w)
        {
            // An empty alternative list is left to CheckTable, which has already reported it.
            string[] prefabs = GearRules.Alternatives(source);
            if (prefabs.Length == 0)
            {
                return; // reported by CheckTable
            }
            // PickSource gets the combined lookup. A null result means no alternative was
            // accepted, and a name other than the first alternative means a fallback is in use: if
            // PickSource returns B for alternatives A and B, the message says 'A' is missing and
            // 'B' is used.
            string found = GearRules.PickSource(source, exists);
            if (found == null)
            {
                w.Add(where + ": none of " + Q(string.Join("/", prefabs)) + " exists in this game; that " + what + " is skipped.");
            }
            else if (found != prefabs[0])
            {
                w.Add(where + ": " + Q(prefabs[0]) + " does not exist in this game; the fallback " + Q(found) + " is used.");
            }
        }
    }
}
