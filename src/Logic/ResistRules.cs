/*
 * Builds and combines resistance ratings. A per-generation table comes from DefaultByGeneration or
 * from a config line that Parse reads over those defaults, and gear entries come from ParseGear.
 * Total adds a character's generation row, active brews and matching worn gear into one Ratings
 * through the + operator. Reduction turns a rating into a capped fraction that Reduce and
 * SilverMultiplier apply to values where more is worse. Parse and ParseGear skip bad entries
 * instead of failing, reporting each one into an optional error list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>A magnitude per resistance type.</summary>
    public struct Ratings
    {
        /// <summary>
        /// These are plain fields, so default(Ratings) is all zero, which the sums below start
        /// from.
        /// </summary>
        public float Sun, Garlic, Silver, Holy;

        /// <summary>
        /// Any ResistType other than Sun, Garlic or Silver reads and writes Holy.
        /// </summary>
        public float this[ResistType t]
        {
            get
            {
                switch (t)
                {
                    case ResistType.Sun: return Sun;
                    case ResistType.Garlic: return Garlic;
                    case ResistType.Silver: return Silver;
                    default: return Holy;
                }
            }

            set
            {
                switch (t)
                {
                    case ResistType.Sun: Sun = value; break;
                    case ResistType.Garlic: Garlic = value; break;
                    case ResistType.Silver: Silver = value; break;
                    default: Holy = value; break;
                }
            }
        }

        /// <summary>
        /// Component-wise sum, used to stack generation, brew and gear ratings.
        /// </summary>
        public static Ratings operator +(Ratings a, Ratings b)
        {
            return new Ratings { Sun = a.Sun + b.Sun, Garlic = a.Garlic + b.Garlic, Silver = a.Silver + b.Silver, Holy = a.Holy + b.Holy };
        }

        public override string ToString()
        {
            // Rounds each rating to at most one decimal, using invariant culture.
            return string.Format(CultureInfo.InvariantCulture, "Sun {0:0.#}, Garlic {1:0.#}, Silver {2:0.#}, Holy {3:0.#}", Sun, Garlic, Silver, Holy);
        }
    }

    /// <summary>The ratings a worn item prefab adds.</summary>
    public sealed class GearResistance
    {
        public Ratings Values;
        /// <summary>
        /// Starts empty rather than null; ParseGear sets it trimmed, and Gear matches it
        /// case-insensitively.
        /// </summary>
        public string Prefab = "";
    }

    /// <summary>The generation-ladder tables: one <see cref="Ratings"/> per generation, with brews and gear folded on top.</summary>
    public static class ResistRules
    {
        /// <summary>Defaults: generations 1-3 at 50/40/30, from 4 on 2 points per step below 14; Sun 0.</summary>
        public static Ratings[] DefaultByGeneration()
        {
            // The index equals the generation, so 14 slots cover generations 1-13.
            var table = new Ratings[14]; // [0] stays unused
            for (int generation = 1; generation <= 13; generation++)
            {
                // From generation 4 the value falls by 2 per step: generation 4 gives 2*(14-4)=20,
                // and generation 13 gives 2.
                float v = generation >= 4 ? 2f * (14 - generation) : generation == 3 ? 30f : generation == 2 ? 40f : 50f;
                table[generation] = new Ratings { Sun = 0f, Garlic = v, Silver = v, Holy = v };
            }

            return table;
        }

        /// <summary>The config-line mirror of Parse (newest generation first, points):
        /// "13=0/2/2/2, 12=0/4/4/4, ...".</summary>
        public static string Format(Ratings[] table)
        {
            var parts = new List<string>();
            // Reads indices 1-13, so the table needs at least 14 entries; row 0 is never written.
            for (int g = 13; g >= 1; g--)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1:0.###}/{2:0.###}/{3:0.###}/{4:0.###}", g, table[g].Sun, table[g].Garlic, table[g].Silver, table[g].Holy));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Strict byGeneration parse ("13=0/2/2/2, 12=0/4/4/4, ..." sun/garlic/silver/holy, any
        /// whitespace): every value must parse (InvariantCulture, singles); an entry for 14 is
        /// skipped; a bad entry adds an error naming it. Entries override the defaults.
        /// </summary>
        public static Ratings[] Parse(string text, Ratings[] defaults, List<string> errors = null)
        {
            // Works on a copy so the defaults array keeps its values; later entries for the same
            // generation overwrite earlier ones.
            var result = (Ratings[])defaults.Clone();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string piece in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = piece.Trim();
                int eq = entry.IndexOf('=');
                // An eq of 0 means nothing comes before '=', and -1 means there is no '=' at all.
                if (eq <= 0)
                {
                    errors?.Add("'" + entry + "' is not gen=sun/garlic/silver/holy");
                    continue;
                }

                bool parsed = int.TryParse(entry.Substring(0, eq).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int generation);
                // A parsed 14 is dropped silently without an error, while an unparsable prefix
                // falls through to the error below.
                if (parsed && generation == 14) continue;
                if (!parsed || !GenerationRules.IsValid(generation))
                {
                    errors?.Add("'" + entry + "' has no generation 1-13");
                    continue;
                }

                // Needs exactly four slash-separated values in sun/garlic/silver/holy order; a bad
                // entry leaves that generation at its default.
                string[] parts = entry.Substring(eq + 1).Split('/');
                if (parts.Length != 4 || !TryFloats(parts, out float[] v))
                {
                    errors?.Add("'" + entry + "' needs four numbers sun/garlic/silver/holy");
                    continue;
                }

                result[generation] = new Ratings { Sun = v[0], Garlic = v[1], Silver = v[2], Holy = v[3] };
            }

            return result;
        }

        /// <summary>
        /// Strict gear parse ("ItemPrefab:Sun:Garlic:Silver:Holy" entries). Every value must parse
        /// (InvariantCulture, singles); an empty string is no gear.
        /// </summary>
        public static List<GearResistance> ParseGear(string text, List<string> errors = null)
        {
            var result = new List<GearResistance>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string piece in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = piece.Trim();
                // Needs five colon-separated fields; a blank prefab or any extra colon makes the
                // entry an error.
                string[] parts = entry.Split(':');
                if (parts.Length != 5 || parts[0].Trim().Length == 0)
                {
                    errors?.Add("'" + entry + "' is not ItemPrefab:Sun:Garlic:Silver:Holy");
                    continue;
                }

                if (!TryFloats(new[] { parts[1], parts[2], parts[3], parts[4] }, out float[] v))
                {
                    errors?.Add("'" + entry + "' has a value that is not a number");
                    continue;
                }

                // Duplicate prefabs are both kept, so Gear adds each of them.
                result.Add(new GearResistance { Prefab = parts[0].Trim(), Values = new Ratings { Sun = v[0], Garlic = v[1], Silver = v[2], Holy = v[3] } });
            }

            return result;
        }

        /// <summary>
        /// Parses each string trimmed with invariant culture, and NaN or infinity counts as a
        /// failure. On false, v holds only partly parsed values, and callers drop it.
        /// </summary>
        private static bool TryFloats(string[] s, out float[] v)
        {
            v = new float[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                if (!float.TryParse(s[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || float.IsNaN(v[i]) || float.IsInfinity(v[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The character's effective ratings: generation base + active brews + worn gear.</summary>
        public static Ratings Total(Ratings[] byGeneration, int generation, bool[] activeBrews, float brewAmount, IEnumerable<string> equippedPrefabs, List<GearResistance> gear)
        {
            // Falls back to all-zero base ratings when the generation is invalid, the table is
            // null, or the table is too short to hold it.
            Ratings baseRatings = GenerationRules.IsValid(generation) && byGeneration != null && generation < byGeneration.Length ? byGeneration[generation] : default(Ratings);
            return baseRatings + Brews(activeBrews, brewAmount) + Gear(equippedPrefabs, gear);
        }

        /// <summary>Each active brew adds <paramref name="brewAmount"/> rating of its type.</summary>
        public static Ratings Brews(bool[] activeBrews, float brewAmount)
        {
            var r = new Ratings();
            if (activeBrews == null) return r;
            // Slot i is cast to ResistType, so the array order follows the enum's numeric values;
            // slots past the fourth are ignored.
            for (int i = 0; i < 4 && i < activeBrews.Length; i++)
            {
                if (activeBrews[i])
                {
                    r[(ResistType)i] += brewAmount;
                }
            }

            return r;
        }

        /// <summary>Worn gear adds its <see cref="GearResistance"/> per matching prefab.</summary>
        public static Ratings Gear(IEnumerable<string> equippedPrefabs, List<GearResistance> gear)
        {
            var r = new Ratings();
            if (equippedPrefabs == null || gear == null) return r;
            // Every worn prefab is checked against every entry, so a prefab worn twice, or listed
            // twice, adds its values each time.
            foreach (string prefab in equippedPrefabs)
            {
                foreach (GearResistance g in gear)
                {
                    if (string.Equals(g.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) r += g.Values;
                }
            }

            return r;
        }

        /// <summary>Rating is 0..100; the reduction is capped by <paramref name="maxReduction"/> (clamped to 0..1).</summary>
        public static float Reduction(float rating, float maxReduction)
        {
            // Negative ratings give no reduction, and ratings over 100 are held by the cap, which
            // is at most 1. For example, rating 40 with cap 0.3 gives 0.3.
            float r = rating / 100f;
            if (r < 0f) r = 0f;
            float cap = Math.Max(0f, Math.Min(1f, maxReduction));
            return r > cap ? cap : r;
        }

        /// <summary>Reduction applied to a value where more is worse.</summary>
        public static float Reduce(float value, float rating, float maxReduction)
        {
            // For example, value 10 with rating 40 and cap 1 gives 10 * 0.6 = 6, and a full
            // reduction yields 0.
            return value * (1f - Reduction(rating, maxReduction));
        }

        /// <summary>
        /// A multiplier above 1, reduced toward 1 by the Silver rating. A full reduction returns 1.
        /// </summary>
        public static float SilverMultiplier(float vampirizmMultiplier, float silverRating, float maxReduction)
        {
            if (vampirizmMultiplier <= 1f) return vampirizmMultiplier; // nothing to reduce
            // Only the part above 1 shrinks: multiplier 2 with rating 50 and cap 1 gives 1 + 1 *
            // 0.5 = 1.5.
            return 1f + (vampirizmMultiplier - 1f) * (1f - Reduction(silverRating, maxReduction));
        }
    }
}
