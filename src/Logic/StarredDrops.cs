/*
 * Holds a table of bonus drops keyed by creature and star count, written in config as
 * "Creature:MinStars:Item:Chance:Amount" entries. Parse and Format convert between that text and
 * StarredDrop rows. Roll walks a table for one kill and draws from a caller-supplied die, so the
 * result is repeatable in tests. EggRules.TearsFromBreaking clamps the tears returned for a broken
 * egg so they are never negative.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// One table row: when this creature has at least MinStars stars, Item drops Amount times with
    /// probability Chance.
    /// </summary>
    public sealed class StarredDrop
    {
        public int MinStars;
        /// <summary>
        /// Compared as roll() &lt; Chance, so 0 never drops and 1 drops on any draw from a die
        /// below 1.
        /// </summary>
        public float Chance;
        public string Creature = "";
        public string Item = "";
        public int Amount = 1;
    }

    /// <summary>Bonus drops from killing a starred creature; nothing for an unstarred one.</summary>
    public static class StarredDrops
    {
        /// <summary>
        /// Each row is rolled on its own, so a three-star TrollFrost can drop both of its items
        /// from one kill.
        /// </summary>
        public static readonly StarredDrop[] Defaults =
        {
            new StarredDrop { Creature = "Deer", MinStars = 3, Item = "HardAntler", Chance = 0.25f, Amount = 1 },
            new StarredDrop { Creature = "Draugr_Elite", MinStars = 3, Item = "Wishbone", Chance = 0.10f, Amount = 1 },
            new StarredDrop { Creature = "GoblinShaman", MinStars = 3, Item = "YagluthDrop", Chance = 0.15f, Amount = 1 },
            new StarredDrop { Creature = "SeekerBrute", MinStars = 3, Item = "QueenDrop", Chance = 0.10f, Amount = 1 },
            new StarredDrop { Creature = "Charred_Melee", MinStars = 3, Item = "FaderDrop", Chance = 0.10f, Amount = 1 },
            new StarredDrop { Creature = "TrollFrost", MinStars = 3, Item = "FrozenKingDrop", Chance = 0.10f, Amount = 1 },
            new StarredDrop { Creature = "TrollFrost", MinStars = 3, Item = "CrownJewel", Chance = 0.10f, Amount = 1 },
        };

        /// <summary>Star count of a creature level: level 2 is one star, so stars = level - 1.</summary>
        public static int Stars(int level) { return level >= 1 ? level - 1 : 0; }

        public static string Format(IEnumerable<StarredDrop> drops)
        {
            List<string> parts = new List<string>();
            foreach (StarredDrop d in drops)
            {
                // Uses the same field order and colon separator that Parse expects, with invariant
                // numbers.
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}",
                                        d.Creature, d.MinStars, d.Item, d.Chance, d.Amount));
            }

            return string.Join(", ", parts);
        }

        public static List<StarredDrop> Parse(string text, List<string> errors = null)
        {
            List<StarredDrop> drops = new List<StarredDrop>();
            if (string.IsNullOrWhiteSpace(text)) return drops;

            string[] entries = text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in entries)
            {
                // Each entry needs exactly five colon-separated fields, so a creature or item name
                // containing ':' cannot be written.
                string[] f = raw.Trim().Split(':');
                int stars, amount;
                float chance;
                if (f.Length != 5 || f[0].Trim() == "" || f[2].Trim() == "" ||
                    !int.TryParse(f[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stars) ||
                    !float.TryParse(f[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chance) ||
                    !int.TryParse(f[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    // A malformed entry is reported when an error list is given and always
                    // skipped.
                    if (errors != null) errors.Add("'" + raw.Trim() + "' is not Creature:MinStars:Item:Chance:Amount");
                    continue;
                }

                // Values are clamped instead of refused: "Deer:-1:HardAntler:1.5:0" becomes
                // MinStars 0, Chance 1 and Amount 1.
                drops.Add(new StarredDrop { Creature = f[0].Trim(), MinStars = Math.Max(0, stars),
                                            Item = f[2].Trim(), Chance = Math.Max(0f, Math.Min(1f, chance)),
                                            Amount = Math.Max(1, amount) });
            }

            return drops;
        }

        /// <summary>Pure roll: every row for this creature whose threshold the level meets, in order; `roll` is the 0-1 die.</summary>
        public static List<KeyValuePair<string, int>> Roll(string creature, int level, IEnumerable<StarredDrop> table, Func<double> roll)
        {
            List<KeyValuePair<string, int>> dropped = new List<KeyValuePair<string, int>>();
            // Level 4 gives 3 stars, which meets the MinStars 3 of the default rows.
            int stars = Stars(level);
            foreach (StarredDrop d in table)
            {
                // The die is thrown only for rows whose creature and stars match, so each matching
                // row takes one draw; e.g. a level 4 Deer with roll() = 0.2 drops HardAntler,
                // since 0.2 < 0.25.
                if (string.Equals(d.Creature, creature, StringComparison.Ordinal) && stars >= d.MinStars && roll() < d.Chance)
                {
                    dropped.Add(new KeyValuePair<string, int>(d.Item, d.Amount));
                }
            }

            return dropped;
        }
    }

    public static class EggRules
    {
        /// <summary>Tears returned when an egg is broken; never negative.</summary>
        public static int TearsFromBreaking(int tearsPerEgg) { return Math.Max(0, tearsPerEgg); }
    }
}
