using System;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>
    /// Parses one race's "Race Unlocks" config value into an UnlockCondition61.
    /// The parser NEVER throws for bad config text: a bad line becomes a
    /// "Race: reason" entry in <see cref="UnlockCondition61.Errors"/> and the condition
    /// keeps no groups. An invalid value can never select a permitted race for a player.
    ///
    /// Grammar, one group the parts joined with ';' (AND between the groups):
    ///   value   := group (';' group)*
    ///   group   := 'all:' term (',' term)*   all the terms
    ///            | 'any:' term (',' term)*   at least one term
    ///            | term (',' term)*          all (the default)
    ///   term    := key '=' value              exactly one '=' per term
    ///   keys    := boss | bosses | hours | missions | standing | camps | biome
    ///
    /// A group word or a key is one of its exact spellings.
    /// </summary>
    public static class UnlockParse61
    {
        /// <summary>A condition text longer than this is not read at all.</summary>
        public const int MaxLength = 400;

        /// <summary>At most this many terms in one condition (a sanity bound: a config row must stay small).</summary>
        public const int MaxTerms = 12;

        /// <summary>At most this many hours can be required for one race.</summary>
        public const double MaxHours = 10000;

        /// <summary>At most this many missions / camps can be required (a sanity bound).</summary>
        public const int MaxCount = 1000;

        /// <summary>A standing requirement is at most this.</summary>
        public const int MaxStanding = 100;

        /// <summary>The word that is always locked. Only an admin gives the race then.</summary>
        public const string NeverWord = "never";

        /// <summary>
        /// The terms every group key can use, e.g. for an error message. A fixed array: nothing here
        /// depends on a config, so it is safe from any thread.
        /// </summary>
        public static readonly string[] Keys = { "boss", "bosses", "hours", "missions", "standing", "camps", "biome" };

        /// <summary>
        /// Parse one race's value. <paramref name="race"/> is needed only for the error
        /// message. Errors are appended to the returned condition's
        /// <see cref="UnlockCondition61.Errors"/> as "Race: reason".
        ///
        /// A bad term can only make its whole race LOCKED. It never adds a race to
        /// anyone or grants anything.
        /// </summary>
        public static UnlockCondition61 Parse(string race, string text)
        {
            // Null race or text become "" here, so error lines and the admin readout never see
            // null.
            UnlockCondition61 c = new UnlockCondition61 { Race = race ?? "", Text = text ?? "" };
            string s = (text ?? "").Trim();
            // An empty or all-whitespace value returns with no groups and no errors.
            if (s.Length == 0) return c; // free
            // The length is measured after trimming, so surrounding spaces do not count toward the
            // 400.
            if (s.Length > MaxLength)
            {
                Err(c, "the text is " + s.Length + " characters long; at most " + MaxLength);
                return c;
            }
            // Only the whole value matches, in any case; "never" inside a group is read as a term
            // and reported.
            if (string.Equals(s, NeverWord, StringComparison.OrdinalIgnoreCase))
            {
                c.Never = true;
                return c;
            }
            int terms = 0;
            // Split keeps empty entries, so "a=1;;b=2" yields an empty second group that is
            // reported, not silently skipped.
            string[] groups = s.Split(';');
            for (int g = 0; g < groups.Length; g++)
            {
                string body = groups[g].Trim();
                if (body.Length == 0)
                {
                    Err(c, "group " + (g + 1) + " is empty (two ';' in a row, or a ';' at the start or the end)");
                    // Parsing goes on after an error, so one pass reports every bad group and
                    // term.
                    continue;
                }
                UnlockGroup61 gr = new UnlockGroup61();
                // An optional group word: 'all:' (the default) or 'any:'. A ':' after the first '=' is
                // not a group word, so it falls through to "not key=value" below.
                int colon = body.IndexOf(':');
                int eq0 = body.IndexOf('=');
                if (colon >= 0 && (eq0 < 0 || colon < eq0))
                {
                    // The group word is lowercased and trimmed, so " Any :" counts as 'any:'.
                    string kind = body.Substring(0, colon).Trim().ToLowerInvariant();
                    if (kind == "any") gr.Any = true;
                    else if (kind != "all")
                    {
                        Err(c, "group " + (g + 1) + ": '" + Short(kind) + ":' is not a group word (use 'all:' or 'any:')");
                        // An unknown group word drops the whole group, not just its first term.
                        continue;
                    }
                    body = body.Substring(colon + 1).Trim();
                    if (body.Length == 0)
                    {
                        Err(c, "group " + (g + 1) + ": no conditions after '" + kind + ":'");
                        continue;
                    }
                }
                // As with ';', empty pieces are kept so a stray ',' is reported.
                string[] parts = body.Split(',');
                foreach (string part in parts)
                {
                    string t = part.Trim();
                    if (t.Length == 0)
                    {
                        Err(c, "group " + (g + 1) + ": an empty condition (two ',' in a row, or a ',' at the start or the end)");
                        continue;
                    }
                    // ParseTerm has already reported the error when it returns null.
                    UnlockTerm61 term = ParseTerm(c, g + 1, t);
                    if (term == null) continue;
                    // A term listed twice is a typo, and deduping it keeps "the same number twice"
                    // from passing as "two of them".
                    bool dup = false;
                    foreach (UnlockTerm61 e in gr.Terms)
                    {
                        // Boss and biome names are already canonical, so "boss=X, boss=x" match as
                        // duplicates; "hours=2, hours=3" differ in Need and both stay.
                        if (e.Kind == term.Kind && e.Name == term.Name && e.Need == term.Need)
                        {
                            dup = true;
                            Err(c, "group " + (g + 1) + ": '" + Short(t) + "' is listed twice");
                            break;
                        }
                    }
                    if (dup) continue;
                    gr.Terms.Add(term);
                    // Counts accepted terms across all groups, not per group.
                    terms++;
                }
                // A group whose terms all failed is not added; its errors already mark the
                // condition.
                if (gr.Terms.Count > 0) c.Groups.Add(gr);
            }
            // Checked only after every group, so 13 good terms give one error and the whole
            // condition is cleared below.
            if (terms > MaxTerms)
                Err(c, terms + " conditions; at most " + MaxTerms);
            if (c.Valid && c.Groups.Count == 0)
                Err(c, "no conditions (leave the value empty for a free race, or write 'never')");
            // Any error empties every group, so the good groups of a half-bad value are never
            // evaluated on their own.
            if (!c.Valid) c.Groups.Clear();
            return c;
        }

        /// <summary>Parse one "key=value" term, or report it and return null.</summary>
        private static UnlockTerm61 ParseTerm(UnlockCondition61 c, int group, string term)
        {
            int eq = term.IndexOf('=');
            // eq <= 0 rejects a missing '=' and an empty key ("=5"); a second '=' rejects
            // "hours=1=2".
            if (eq <= 0 || term.IndexOf('=', eq + 1) >= 0)
            {
                Err(c, "group " + group + ": '" + Short(term) + "' is not 'key=value' (keys: " + string.Join(", ", Keys) + ")");
                return null;
            }
            // The key is compared lowercase; the value keeps its spelling for the boss and biome
            // lookups.
            string key = term.Substring(0, eq).Trim().ToLowerInvariant();
            string val = term.Substring(eq + 1).Trim();
            if (val.Length == 0)
            {
                Err(c, "group " + group + ": '" + Short(key) + "=' has no value");
                return null;
            }
            switch (key)
            {
                case "boss":
                {
                    string boss = UnlockBosses61.Canonical(val);
                    if (boss == null)
                    {
                        Err(c, "group " + group + ": unknown boss or elder '" + Short(val) + "' (known: " + string.Join(", ", UnlockBosses61.Ids) + "; also TheElder, Moder, Yagluth, Queen, Brenna, Geirrhafa, Thungr, Zil)");
                        return null;
                    }
                    return new UnlockTerm61 { Kind = UnlockKind61.Boss, Name = boss };
                }
                case "biome":
                {
                    string biome = UnlockBiomes61.Canonical(val);
                    if (biome == null)
                    {
                        Err(c, "group " + group + ": unknown biome '" + Short(val) + "' (known: " + string.Join(", ", UnlockBiomes61.Ids) + ")");
                        return null;
                    }
                    return new UnlockTerm61 { Kind = UnlockKind61.Biome, Name = biome };
                }
                case "hours":
                    return Hours(c, group, key, val);
                case "bosses":
                    // The most bosses that can be required is the number of known boss ids, so a
                    // count no one could reach is an error.
                    return Count(c, group, key, val, UnlockKind61.Bosses, UnlockBosses61.Ids.Length);
                case "missions":
                    return Count(c, group, key, val, UnlockKind61.Missions, MaxCount);
                case "camps":
                    return Count(c, group, key, val, UnlockKind61.Camps, MaxCount);
                case "standing":
                    // Count needs at least 1, so standing=0 or a negative standing cannot be
                    // required.
                    return Count(c, group, key, val, UnlockKind61.Standing, MaxStanding);
                default:
                    Err(c, "group " + group + ": unknown condition '" + Short(key) + "' (keys: " + string.Join(", ", Keys) + ")");
                    return null;
            }
        }

        private static UnlockTerm61 Hours(UnlockCondition61 c, int group, string key, string val)
        {
            double h;
            // Invariant Float accepts "1.5" and "1e3" (1000); "NaN" and "Infinity" can parse,
            // hence the explicit checks; 0 is rejected.
            if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                || double.IsNaN(h) || double.IsInfinity(h) || h <= 0 || h > MaxHours)
            {
                Err(c, "group " + group + ": hours=" + Short(val) + " must be a number above 0 and at most " + MaxHours + " (a '.' for decimals)");
                return null;
            }
            return new UnlockTerm61 { Kind = UnlockKind61.Hours, Need = h };
        }

        /// <summary>A whole number, 1 to <paramref name="max"/>.</summary>
        private static UnlockTerm61 Count(UnlockCondition61 c, int group, string key, string val, UnlockKind61 kind, int max)
        {
            int n;
            // Integer style has no decimal point, so "2.0" fails; a value past the int range fails
            // TryParse.
            if (!int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1 || n > max)
            {
                Err(c, "group " + group + ": " + key + "=" + Short(val) + " must be a whole number from 1 to " + max);
                return null;
            }
            return new UnlockTerm61 { Kind = kind, Need = n };
        }

        private static void Err(UnlockCondition61 c, string line)
        {
            c.Errors.Add(c.Race + ": " + line);
        }

        private static string Short(string s)
        {
            // Cuts at 40 characters and marks the cut with "...", so one long term cannot swell
            // the error list.
            return s == null ? "" : s.Length <= 40 ? s : s.Substring(0, 40) + "...";
        }
    }
}
