/*
 * Turns per-stat Vampirizm caps into per-player limits, scaled by a share that depends on the
 * player's generation. ParseCaps reads the "stat=value" config text (such as DefaultCaps) into a
 * dictionary, and Percent picks the player's share from a generation table such as
 * DefaultPercentByGeneration builds. Cap scales one stat's cap by that share, and Effective clamps
 * a live value to the result. FormatCaps writes the dictionary back as config text, and Compare
 * reports which known stats lack a cap and which cap names match no stat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>Each altar grants a share of one stat cap instead of the whole cap. The default table is 25% (worst) to 100% (strongest).</summary>
    public static class AltarCaps32
    {
        /// <summary>
        /// Full caps at a 100% share, written in the comma-separated stat=value form that ParseCaps
        /// reads.
        /// </summary>
        public const string DefaultCaps = "run_speed_percent=10, jump_height_percent=20, drain_damage_percent=15, unarmed_damage_percent=10, max_health_flat=16, max_stamina_flat=40, max_blood_flat=12, max_eitr_flat=20, eitr_regen_flat=1, swim_speed_percent=25, parry_bonus_percent=15, resist_blunt_percent=10, resist_slash_percent=10, resist_pierce_percent=10, resist_fire_percent=10, resist_frost_percent=10, resist_lightning_percent=10, resist_poison_percent=10, resist_spirit_percent=10, damage_blunt_percent=4, damage_slash_percent=4, damage_pierce_percent=4, damage_fire_percent=4, damage_frost_percent=4, damage_lightning_percent=4, damage_poison_percent=4, damage_spirit_percent=4";

        public const float WeakestPercent = 25f;
        public const float StrongestPercent = 100f;
        /// <summary>
        /// Generation numbers at or above this get the weakest share.
        /// </summary>
        public const int WeakGeneration = 12;
        /// <summary>
        /// Generation numbers at or below this get the strongest share.
        /// </summary>
        public const int StrongGeneration = 2;

        /// <summary>13-value default table: generations 12 and worse are weakest (25%), 1 and 2 are strongest (100%), 3 through 11 share a smooth curve. Slot 0 is unused.</summary>
        public static float[] DefaultPercentByGeneration()
        {
            // Fourteen slots so that a generation indexes its own slot directly; slot 0 stays 0.
            float[] table = new float[14];
            for (int generation = 1; generation <= 13; generation++)
            {
                // Generations 12 and 13 get 25, and generations 1 and 2 get 100.
                if (generation >= WeakGeneration) table[generation] = WeakestPercent;
                else if (generation <= StrongGeneration) table[generation] = StrongestPercent;
                else
                {
                    // Linear between the two ends, e.g. generation 7: 25 + 75 * (12 - 7) / 10 =
                    // 62.5; generation 3 gives 92.5 and generation 11 gives 32.5.
                    table[generation] = WeakestPercent +
                        (StrongestPercent - WeakestPercent) * (WeakGeneration - generation) /
                        (float)(WeakGeneration - StrongGeneration);
                }
            }
            return table;
        }

        /// <summary>Share one player gets. An invalid generation takes the table's weakest share; a seat holder gets at least the seat's share.</summary>
        public static float Percent(int generation, bool seatHolder, float[] table, float seatPercent)
        {
            // Any generation that GenerationRules.IsValid rejects falls back to the weakest share
            // this table holds.
            float percent = GenerationRules.IsValid(generation) ? GenTable.Get(table, generation) : WeakestShare(table);
            // Holding a seat can only raise the share, never lower it.
            if (seatHolder) percent = Math.Max(percent, seatPercent);
            // The result stays within 0 to 100, whatever the table or seatPercent hold.
            return Math.Max(0f, Math.Min(StrongestPercent, percent));
        }

        /// <summary>Weakest share the table holds; the built-in weakest when the table has none.</summary>
        private static float WeakestShare(float[] table)
        {
            // Slot 13 is read as the table's weakest share.
            float weakest = GenTable.Get(table, 13);
            // A missing, zero or negative entry there falls back to the built-in 25.
            return weakest > 0f ? weakest : WeakestPercent;
        }

        /// <summary>Scaled cap for one stat, or null when no cap is set for that stat.</summary>
        public static float? Cap(IDictionary<string, float> caps, string stat, float percent)
        {
            if (caps == null || string.IsNullOrEmpty(stat)) return null;

            float cap;
            if (!caps.TryGetValue(stat, out cap)) return null;

            // A negative configured cap scales to 0; e.g. max_health_flat=16 at a 62.5 share gives
            // 16 * 62.5 / 100 = 10.
            return Math.Max(0f, cap) * percent / StrongestPercent;
        }

        /// <summary>Clamp a Vampirizm value to its cap; without a cap the value is unchanged.</summary>
        public static float Effective(float vampirizm, float? cap)
        {
            // NaN and any value at or below the cap come back as they are, so only values above
            // the cap change.
            if (!cap.HasValue || float.IsNaN(vampirizm) || vampirizm <= cap.Value) return vampirizm;

            return cap.Value;
        }

        public static Dictionary<string, float> ParseCaps(string text, List<string> errors = null)
        {
            // Keys are case-sensitive, so "Run_Speed_percent" is a separate stat.
            Dictionary<string, float> caps = new Dictionary<string, float>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return caps;

            // Both ',' and ';' separate entries, so decimals must use '.', as the invariant
            // culture expects.
            string[] entries = text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawEntry in entries)
            {
                string entry = rawEntry.Trim();
                if (entry.Length == 0) continue;

                int separator = entry.IndexOf('=');
                // A missing '=' or an empty name ("=5") is reported and skipped.
                if (separator <= 0)
                {
                    if (errors != null) errors.Add("'" + entry + "' is not stat=value");
                    continue;
                }

                string stat = entry.Substring(0, separator).Trim();
                string number = entry.Substring(separator + 1).Trim();
                float value;
                // NaN and infinities are refused; negative numbers are accepted here and clamped
                // later by Cap.
                if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                    float.IsNaN(value) || float.IsInfinity(value))
                {
                    if (errors != null) errors.Add("'" + entry + "' has no number");
                    continue;
                }

                // A repeated stat overwrites the earlier one, so the last entry wins.
                caps[stat] = value;
            }

            return caps;
        }

        public static string FormatCaps(IDictionary<string, float> caps)
        {
            StringBuilder line = new StringBuilder();
            foreach (KeyValuePair<string, float> pair in caps)
            {
                if (line.Length > 0) line.Append(", ");
                // At most three decimals are kept, so 0.12345 is written as 0.123 and a parse
                // round-trip gives 0.123.
                line.Append(pair.Key).Append('=').Append(pair.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }

            return line.ToString();
        }

        /// <summary>Which Vampirizm stats have no cap, and which cap names match no stat.</summary>
        public static void Compare(IEnumerable<string> vampirizmStats, IDictionary<string, float> caps,
                                   List<string> uncapped, List<string> unknown)
        {
            // Null and empty names are dropped, and duplicates collapse in the set.
            HashSet<string> stats = new HashSet<string>(StringComparer.Ordinal);
            if (vampirizmStats != null)
            {
                foreach (string stat in vampirizmStats)
                {
                    if (!string.IsNullOrEmpty(stat)) stats.Add(stat);
                }
            }

            foreach (string stat in stats)
            {
                // With no caps dictionary at all, every stat counts as uncapped.
                if (caps == null || !caps.ContainsKey(stat)) uncapped?.Add(stat);
            }

            // Unknown names are only reported when there is at least one stat to check against.
            if (caps != null && stats.Count > 0)
            {
                foreach (string name in caps.Keys)
                {
                    if (!stats.Contains(name)) unknown?.Add(name);
                }
            }

            // Results are appended to the caller's lists without clearing them, then sorted
            // ordinally; a null list is skipped.
            uncapped?.Sort(StringComparer.Ordinal);
            unknown?.Sort(StringComparer.Ordinal);
        }
    }
}
