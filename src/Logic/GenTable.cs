/*
 * Builds and edits per-generation float tables that are indexed directly by generation number,
 * with slot 0 left for non-vampires. The Default methods fill either fixed values or values scaled
 * by GenerationRules.Steps. Parse lays a config string of gen=value entries over a copy of such
 * defaults, Format writes a table back out, and Get reads one slot with bounds checks. Every table
 * has Size slots, so generation 13 is a valid index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    public static class GenTable
    {
        /// <summary>
        /// There are 14 slots: index 0 plus generations 1..13, so a generation is used as an index
        /// with no offset.
        /// </summary>
        public const int Size = GenerationRules.Weakest + 1;

        /// <summary>Default sun factor per generation.</summary>
        public static float[] DefaultSun()
        {
            var t = new float[Size];
            // The literal has exactly Size values, and index 0 stays 0 for a mortal.
            Array.Copy(new[] { 0f, 0f, 0.2f, 0.35f, 0.5f, 0.55f, 0.6f, 0.65f, 0.7f, 0.75f, 0.8f, 0.85f, 0.9f, 0.95f },
                       t, Size);
            return t;
        }

        public static float[] DefaultMaxHealth()
        {
            var t = new float[Size];

            for (var generation = 1; generation <= GenerationRules.Weakest; generation++)
            {
                // Steps is 14 minus the generation, so gen 13 gets 4 and gen 4 gets 40. The
                // bonuses below lift gen 3 to 64, gen 2 to 88 and gen 1 to 112.
                var health = 4.0f * GenerationRules.Steps(generation);
                if (generation == 3) health += 20f;
                else if (generation == 2) health += 40f;
                else if (generation == 1) health += 60f;
                t[generation] = health;
            }

            return t;
        }

        /// <summary>
        /// Gen 13 holds 3 and gen 1 holds 39, matching the Format example.
        /// </summary>
        public static float[] DefaultBloodCapacity() => PerStep(3f);

        public static float[] DefaultDamagePercent() => PerStep(1f);

        /// <summary>
        /// Index 0 is never written, so it stays 0.
        /// </summary>
        private static float[] PerStep(float perStep)
        {
            var t = new float[Size];
            for (var generation = 1; generation <= GenerationRules.Weakest; generation++)
                t[generation] = perStep * GenerationRules.Steps(generation);
            return t;
        }

        /// <summary>"13=3, 12=6, ..., 1=39" - weakest first, all values.</summary>
        public static string Format(float[] table)
        {
            var sb = new StringBuilder();
            // Reads indices 1..13, so the table must have at least Size slots.
            for (var generation = GenerationRules.Weakest; generation >= GenerationRules.Strongest; generation--)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(generation.ToString(CultureInfo.InvariantCulture))
                  .Append('=')
                  .Append(table[generation].ToString("0.###", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses "1=60, 12=5" over the defaults: 1..13 set gen N, 'genN' works too. A bad
        /// entry is reported and skipped, so a typo never zeroes a value.
        /// </summary>
        public static float[] Parse(string text, float[] defaults, List<string> errors = null)
        {
            // Works on a copy, so the caller's defaults are never changed. A later entry for the
            // same generation overwrites an earlier one.
            var table = (float[])defaults.Clone();

            if (string.IsNullOrWhiteSpace(text)) return table;

            foreach (var raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;

                var eq = entry.IndexOf('=');
                // Rejects both an entry with no '=' and one with an empty key such as "=5".
                if (eq <= 0)
                {
                    errors?.Add($"'{entry}' is not gen=value");
                    continue;
                }

                var key = entry.Substring(0, eq).Trim();
                if (key.StartsWith("gen", StringComparison.OrdinalIgnoreCase)) key = key.Substring(3);

                // A key equal to Size (14) is dropped silently, with no error. Any other key must
                // parse as 1..13, or it is reported.
                if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var generation)
                    || generation != Size)
                {
                    if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plain)
                        || !GenerationRules.IsValid(plain))
                    {
                        errors?.Add($"'{entry}' has no generation 1-{GenerationRules.Weakest}");
                        continue;
                    }
                    generation = plain;
                }
                else
                {
                    continue;
                }

                // Uses invariant culture, so "0.5" parses the same in any locale. NaN and infinity
                // are refused, so they never reach a slot.
                if (!float.TryParse(entry.Substring(eq + 1).Trim(), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out var value)
                    || float.IsNaN(value) || float.IsInfinity(value))
                {
                    errors?.Add($"'{entry}' has no number");
                    continue;
                }

                table[generation] = value;
            }

            return table;
        }

        /// <summary>0 for a generation outside the 1..13 vampire range.</summary>
        public static float Get(float[] table, int generation)
        {
            // Returns 0 for a null table, for generation 0 or anything outside 1..13, and for a
            // table shorter than Size.
            if (table == null || !GenerationRules.IsValid(generation) || generation >= table.Length)
                return 0f;

            return table[generation];
        }
    }
}
