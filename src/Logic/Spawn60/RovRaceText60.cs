using System;
using System.Collections.Generic;
using System.Text;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>
    /// Turns a race page into the card's two lines, "Starts with X" and "Weak to Y".
    /// It reads the page's own compendium lines and its own power sections. It keeps no list
    /// of words for any one race. What is left is sentence shape only: does a line say a race
    /// is weak, does it say what the power unlocks from, and is it a plain named line.
    /// </summary>
    public static class RovRaceText60
    {
        // The line forms, built as whole sentences rather than by joining words.
        public const string TokFromStart = "$vg_l60window_power_start"; // "Starts with {0}."
        public const string TokAfter = "$vg_l60window_power_after"; // "{0}, after the {1}."
        public const string TokPeace = "$vg_l61window_peace"; // "At peace with {0}."
        public const string TokStations = "$vg_l61window_stations"; // "Settlements: {0}."

        /// <summary>
        /// The words after "/ at peace with" on the readme's Factions line that names this race,
        /// or null when there are none.
        /// </summary>
        public static string PeaceFromReadme(string readme, string raceId)
        {
            if (string.IsNullOrEmpty(readme) || string.IsNullOrEmpty(raceId))
            {
                return null;
            }
            int start = readme.IndexOf("## Factions", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            // The search starts past the heading's own opening characters, so the section runs
            // from "## Factions" up to the next line that begins "## ", or to the end of the text
            // when there is none.
            int end = readme.IndexOf("\n## ", start + 5, StringComparison.Ordinal);
            string section = end < 0 ? readme.Substring(start) : readme.Substring(start, end - start);
            const string marker = "/ at peace with";
            foreach (string raw in section.Split(new char[] { '\n' }))
            {
                string line = raw.Trim();
                int at = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // A line with nothing before the marker names no race, so it cannot be this race's
                // line.
                if (at <= 0)
                {
                    continue;
                }
                bool mine = false;
                // The names before the marker are a comma list, compared trimmed and ignoring
                // case. For example, "Human, Dvergar / at peace with Alfar." gives "Alfar" for
                // Dvergar.
                foreach (string race in line.Substring(0, at).Split(new char[] { ',' }))
                {
                    if (string.Equals(race.Trim(), raceId.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        mine = true;
                    }
                }
                if (!mine)
                {
                    continue;
                }
                string with = line.Substring(at + marker.Length).Trim().TrimEnd(new char[] { '.' }).Trim();
                // The first line that names this race decides the result. If its remainder is
                // empty or holds a placeholder, null is returned and no later line is tried.
                if (with.Length == 0 || HasPlaceholder(with))
                {
                    return null;
                }
                return with;
            }
            return null;
        }

        /// <summary>The display names of this race's station pieces out of its localization.</summary>
        public static List<string> StationsFrom(IEnumerable<KeyValuePair<string, string>> texts, string raceId)
        {
            var found = new List<KeyValuePair<string, string>>();
            // Only keys shaped "rov_piece_<race>_..._name" are kept, with or without a leading
            // "$". The prefix is lowered but the key is compared ordinally, so a key with capitals
            // in it never matches.
            string prefix = "rov_piece_" + (raceId ?? "").ToLowerInvariant() + "_";
            if (texts != null && !string.IsNullOrEmpty(raceId))
            {
                foreach (var t in texts)
                {
                    string key = t.Key ?? "";
                    if (key.StartsWith("$", StringComparison.Ordinal))
                    {
                        key = key.Substring(1);
                    }
                    if (!key.StartsWith(prefix, StringComparison.Ordinal) || !key.EndsWith("_name", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(t.Value))
                    {
                        continue;
                    }
                    found.Add(new KeyValuePair<string, string>(key, t.Value.Trim()));
                }
            }
            // The names are given in ordinal key order.
            found.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            var names = new List<string>();
            foreach (var p in found)
            {
                // A display name that occurs under two keys is kept once, at its first place in
                // key order. The comparison is exact and case-sensitive.
                if (!names.Contains(p.Value))
                {
                    names.Add(p.Value);
                }
            }
            return names;
        }

        /// <summary>Compendium localization keys are "rov_compendium_&lt;race&gt;_&lt;word&gt;".</summary>
        public static string CompendiumPrefix(string raceId)
        {
            return "rov_compendium_" + (raceId ?? "").ToLowerInvariant() + "_";
        }

        /// <summary>The intro text key for a race.</summary>
        public static string DescKey(string raceId)
        {
            return "rov_race_" + (raceId ?? "").ToLowerInvariant() + "_desc";
        }

        /// <summary>A Race, Power or Boss section starts with that race's own name.</summary>
        public static string SectionPrefix(string raceId)
        {
            return raceId + " - ";
        }

        /// <summary>
        /// A leftover number marker in the words. We leave out the sentence around any text that
        /// has one rather than show it.
        /// </summary>
        public static bool HasPlaceholder(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            // Only "$" directly followed by a digit counts, as in "$1". A bare "$" or "$ 1" does
            // not count.
            for (int i = 0; i + 1 < s.Length; i++)
            {
                if (s[i] == '$' && char.IsDigit(s[i + 1]))
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ reading a compendium line

        // A compendium line is "[Unlock] Name (subtitle): rest". The name is what stands outside
        // the parentheses before the colon, never one of the words inside the subtitle.
        /// <summary>
        /// Reads one compendium line into its parts. The card reads the rest of the line for the
        /// sentences it holds about being weak.
        /// </summary>
        public static bool ParseEntry(string text, out string name, out string unlock, out string rest)
        {
            name = unlock = rest = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string line = text.Trim();
            if (!line.StartsWith("[", StringComparison.Ordinal))
            {
                return false;
            }
            int close = line.IndexOf(']');
            // The tag must hold at least one character between the brackets, so "[]" is refused.
            if (close < 2)
            {
                return false;
            }
            unlock = line.Substring(1, close - 1).Trim();
            // The colon is searched only after the tag, so a colon inside the brackets is never
            // taken as the end of the name.
            int colon = line.IndexOf(':', close);
            if (colon < 0)
            {
                return false;
            }
            string left = line.Substring(close + 1, colon - close - 1);
            var sb = new StringBuilder();
            int depth = 0;
            // Text inside parentheses is dropped, nesting is counted, and a stray ')' is ignored.
            // For example, "[The Elder Unlock] Mist Form (fast): ..." gives the name "Mist Form"
            // and the unlock "The Elder Unlock".
            foreach (char c in left)
            {
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                }
                else if (depth == 0)
                {
                    sb.Append(c);
                }
            }
            name = sb.ToString().Trim();
            rest = line.Substring(colon + 1).Trim();
            // When the name comes out empty, the method returns false, but unlock and rest are
            // already filled in.
            return name.Length > 0;
        }

        // -------------------------------------------------------------------- the unlock order

        /// <summary>
        /// The boss an unlock phrase names ("The Elder Unlock" is "Elder"). Empty for a phrase
        /// that mentions Base, null for a phrase that names no boss.
        /// </summary>
        public static string UnlockBoss(string unlock)
        {
            if (string.IsNullOrEmpty(unlock))
            {
                return null;
            }
            string u = unlock.Trim();
            // "Base" is tested first and anywhere in the phrase, so "Base Unlock" gives "" and
            // never reaches the boss branch.
            if (u.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "";
            }
            int i = u.IndexOf(" Unlock", StringComparison.OrdinalIgnoreCase);
            // At least one character must come before " Unlock". A phrase that starts with it
            // names no boss.
            if (i <= 0)
            {
                return null;
            }
            string b = u.Substring(0, i).Trim();
            if (b.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
            {
                b = b.Substring(4).Trim();
            }
            return b.Length > 0 ? b : null;
        }

        /// <summary>
        /// Section names that never make a power line, compared whole, trimmed and ignoring case.
        /// </summary>
        public static readonly string[] NotPowers = {
            "Keybinds", "Look", "Appearance", "Visuals", "Model", "Interface", "Access", "Passives", "Passive Combat", "Passive", "Debug"
        };

        /// <summary>
        /// Matched as substrings of the lowered sentence. So "vulnerab" covers "vulnerable" and
        /// "vulnerability", and the trailing space in "but " keeps it from matching inside longer
        /// words such as "butter".
        /// </summary>
        public static readonly string[] WeakWords = {
            "weak", "vulnerab", "frail", "less health", "less max health",
            "half again", "harder from", "burns", "cost double", "as soft as", "but "
        };

        /// <summary>
        /// These are tested before WeakWords and override them. "no weak spots" would otherwise
        /// match "weak".
        /// </summary>
        public static readonly string[] NotWeakWords = { "no specific weak", "no weak" };

        /// <summary>
        /// The ladder that powers are sorted by. A boss's index here is its rank.
        /// </summary>
        public static readonly string[] BossOrder = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };

        /// <summary>
        /// A phrase mentioning Base ("") ranks -1, ahead of every boss. Ladder bosses rank 0 to 6.
        /// An unknown boss ranks 50. Having no boss at all ranks 100, so plain statuses and section
        /// powers always come last.
        /// </summary>
        static int BossRank(string boss)
        {
            if (boss == null)
            {
                return 100;
            }
            if (boss.Length == 0)
            {
                return -1;
            }
            for (int i = 0; i < BossOrder.Length; i++)
            {
                if (string.Equals(BossOrder[i], boss, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return 50;
        }

        // ------------------------------------------------------------------- the weak lines

        /// <summary>
        /// The sentences of one run of text. A number like "1.9 times" has a period that is not
        /// followed by a space, so a sentence ends at a line end or at a period, '!' or '?'
        /// followed by a space, a line end or the end of the text.
        /// </summary>
        public static List<string> Sentences(string text)
        {
            var sentences = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return sentences;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A line break ends a sentence and is not kept in it.
                if (c == '\n' || c == '\r')
                {
                    Flush(sb, sentences);
                    continue;
                }
                sb.Append(c);
                // A period ends a sentence only before a space, a line break or the end of the
                // text. So "1.9 times" stays in one piece, and so does a period followed by a tab.
                if ((c == '.' || c == '!' || c == '?')
                    && (i + 1 >= text.Length || text[i + 1] == ' ' || text[i + 1] == '\n'))
                {
                    Flush(sb, sentences);
                }
            }
            // Whatever is left after the last terminator is still a sentence.
            Flush(sb, sentences);
            return sentences;
        }

        static void Flush(StringBuilder sb, List<string> list)
        {
            // Trimming here means a run of only spaces makes no sentence.
            string line = sb.ToString().Trim();
            sb.Length = 0;
            if (line.Length > 0)
            {
                list.Add(line);
            }
        }

        /// <summary>
        /// A sentence that says the race is weak to something. Absence lines ("no specific weak
        /// spot") and placeholder text are left out rather than shown.
        /// </summary>
        public static bool IsWeakSentence(string s)
        {
            if (string.IsNullOrEmpty(s) || HasPlaceholder(s))
            {
                return false;
            }
            string l = s.ToLowerInvariant();
            // The absence words are checked first, so "no weak spot" is never read as a weakness.
            foreach (string n in NotWeakWords)
            {
                if (l.IndexOf(n, StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }
            foreach (string w in WeakWords)
            {
                if (l.IndexOf(w, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only letters and digits, lowered. So "Weak to fire!" and "weak to fire" share a key and
        /// are taken once.
        /// </summary>
        static string Key(string s)
        {
            var sb = new StringBuilder();
            string t = s == null ? "" : s;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- the plain compendium lines

        /// <summary>
        /// A compendium line without the [Unlock] tag: one of the race's own named statuses,
        /// which has no unlock to order it by.
        /// </summary>
        public static bool ParsePlainEntry(string text, out string name)
        {
            name = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string line = text.Trim();
            // Tagged lines belong to ParseEntry. This pass takes only the untagged ones.
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                return false;
            }
            int colon = line.IndexOf(':');
            // A colon in the first position leaves no name.
            if (colon <= 0)
            {
                return false;
            }
            var sb = new StringBuilder();
            int depth = 0;
            string left = line.Substring(0, colon);
            foreach (char c in left)
            {
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                }
                else if (depth == 0)
                {
                    sb.Append(c);
                }
            }
            string n = sb.ToString().Trim();
            // The name must be 1 to 40 characters, start with a capital, and hold no "$". Anything
            // else reads as prose rather than a status name.
            if (n.Length == 0 || n.Length > 40 || !char.IsUpper(n[0]) || HasPlaceholder(n) || n.IndexOf('$') >= 0)
            {
                return false;
            }
            // Sentence punctuation or a hyphen before the colon marks a sentence, not a name.
            if (n.IndexOfAny(new char[] { ',', '.', '!', '?', '-', '\n' }) >= 0)
            {
                return false;
            }
            // Five or more words is treated as prose. For example, "Bloodlust (passive): ..."
            // passes with "Bloodlust".
            if (n.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 4)
            {
                return false;
            }
            name = n;
            return true;
        }

        // -------------------------------------------------- is a power the same as a race or a boss

        sealed class Power
        {
            public string Name;
            public string Boss;
        }

        // A power that is also another line of the page is that line and is not listed twice.
        static List<string> Words(string s)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            // The added space makes sure the last word is flushed into the list.
            string all = s + " ";
            for (int i = 0; i < all.Length; i++)
            {
                char c = all[i];
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (sb.Length > 0)
                {
                    list.Add(sb.ToString());
                    sb.Length = 0;
                }
            }
            // A leading "the" is dropped only when more words follow. So "The Elder" is "elder",
            // but "The" alone stays "the".
            if (list.Count > 1 && list[0] == "the")
            {
                list.RemoveAt(0);
            }
            return list;
        }

        /// <summary>
        /// Two names are the same thing when one of them is the other reading further, so that
        /// "Summon Wood gatherer near you" is just "Summon Wood gatherer", but
        /// "Summon Wood gatherers from gathered Wood" is a power of its own.
        /// </summary>
        public static bool SameThing(string a, string b)
        {
            var x = Words(a); var y = Words(b);
            if (x.Count == 0 || y.Count == 0)
            {
                return false;
            }
            // Equal as far as the shorter list goes, in either order of arguments. A one-word name
            // therefore matches every name that starts with that word.
            int n = Math.Min(x.Count, y.Count);
            for (int i = 0; i < n; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }
            return true;
        }

        static bool IsBossName(string s)
        {
            // The name must equal a ladder boss exactly once a leading "The " is removed. "Elder
            // Tree" is not a boss name.
            string low = (s ?? "").Trim();
            if (low.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
            {
                low = low.Substring(4).Trim();
            }
            foreach (string b in BossOrder)
            {
                if (string.Equals(b, low, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------- the whole page for one race

        // A power drawn twice is drawn once, and a name from a switched-off section is not drawn.
        struct Built
        {
            public List<string> off;
            public List<Power> powers;
        }

        static bool BlockedBy(string name, ref Built b)
        {
            foreach (string o in b.off)
            {
                if (SameThing(o, name))
                {
                    return true;
                }
            }
            return false;
        }

        static bool DrawnAlready(string name, ref Built b)
        {
            foreach (Power p in b.powers)
            {
                if (SameThing(p.Name, name))
                {
                    return true;
                }
            }
            return false;
        }

        static void AddPower(string name, string boss, ref Built b)
        {
            // A name with no letters or digits is dropped. The switched-off check comes before the
            // duplicate check, so a switched-off name never enters the list at all.
            if (string.IsNullOrEmpty(name) || Key(name).Length == 0 || BlockedBy(name, ref b) || DrawnAlready(name, ref b))
            {
                return;
            }
            b.powers.Add(new Power { Name = name, Boss = boss });
        }

        /// <summary>The finished lines for one race page, with no extras.</summary>
        public static RovRaceData60 Build(string raceId, string about, IList<KeyValuePair<string, string>> compendium, IList<RovSection60> sections)
        {
            return Build(raceId, about, compendium, sections, null);
        }

        /// <summary>
        /// The finished lines for one race page, with the station list and the peace line taken
        /// from the extras.
        /// </summary>
        public static RovRaceData60 Build(string raceId, string about, IList<KeyValuePair<string, string>> compendium, IList<RovSection60> sections, RovExtras60 extras)
        {
            // A section holds the notes that are not a power. A section whose name is a boss or
            // one of NotPowers makes no line of its own.
            var r = new RovRaceData60 { RaceId = raceId };
            // An intro with a placeholder is dropped whole, which also keeps it out of the
            // weakness pool.
            if (!string.IsNullOrEmpty(about) && !HasPlaceholder(about))
            {
                r.About = about.Trim();
            }

            // The compendium lines in ordinal key order.
            var lines = new List<KeyValuePair<string, string>>();
            if (compendium != null)
            {
                lines.AddRange(compendium);
            }
            // A fixed key order gives the same powers and weaknesses whatever order the compendium
            // arrives in.
            lines.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            var secs = sections ?? new List<RovSection60>();

            // Stations and the peace line come from the extras.
            var stations = new List<string>();
            if (extras != null && extras.Stations != null)
            {
                foreach (string s in extras.Stations)
                {
                    if (!string.IsNullOrWhiteSpace(s) && !HasPlaceholder(s) && !stations.Contains(s.Trim()))
                    {
                        stations.Add(s.Trim());
                    }
                }
            }
            // The peace line is drawn only while the truce is on.
            string peaceWith = extras != null && extras.TruceOn
                && !string.IsNullOrWhiteSpace(extras.PeaceWith) && !HasPlaceholder(extras.PeaceWith)
                ? extras.PeaceWith.Trim() : null;
            // Read is false only when there is nothing at all to draw, not even a switched-off
            // section.
            r.Read = r.About != null || lines.Count > 0 || secs.Count > 0 || stations.Count > 0 || peaceWith != null;

            // Switched-off sections first: what the page does not draw is not listed here either.
            var built = new Built();
            built.off = new List<string>();
            foreach (RovSection60 s in secs)
            {
                if (s != null && !s.Enabled && !string.IsNullOrEmpty(s.Name))
                {
                    built.off.Add(s.Name);
                }
            }
            built.powers = new List<Power>();

            // Unlock lines are drawn first, so when the same power also appears as a plain line or
            // a section, the copy with a boss is the one kept.
            foreach (KeyValuePair<string, string> line in lines)
            {
                string name; string unlocks; string after;
                if (!ParseEntry(line.Value, out name, out unlocks, out after))
                {
                    continue;
                }
                string boss = UnlockBoss(unlocks);
                if (boss == null)
                {
                    continue;
                }
                AddPower(name, boss, ref built);
            }

            // A status the race draws by its own name and hangs on no unlock.
            foreach (KeyValuePair<string, string> line in lines)
            {
                string name;
                if (!ParsePlainEntry(line.Value, out name))
                {
                    continue;
                }
                AddPower(name, null, ref built);
            }

            foreach (RovSection60 s in secs)
            {
                if (s == null || string.IsNullOrEmpty(s.Name) || !s.Enabled)
                {
                    continue;
                }
                bool generic = IsBossName(s.Name);
                foreach (string not in NotPowers)
                {
                    if (string.Equals(not, s.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        generic = true;
                    }
                }
                if (generic)
                {
                    continue;
                }
                AddPower(s.Name.Trim(), null, ref built);
            }

            // Sort by the boss ladder, stably.
            var ordered = new List<KeyValuePair<int, Power>>();
            for (int i = 0; i < built.powers.Count; i++)
            {
                ordered.Add(new KeyValuePair<int, Power>(i, built.powers[i]));
            }
            // List.Sort is not stable, so the draw index breaks ties and keeps the draw order
            // within one rank.
            ordered.Sort(delegate (KeyValuePair<int, Power> a, KeyValuePair<int, Power> b)
            {
                int c = BossRank(a.Value.Boss).CompareTo(BossRank(b.Value.Boss));
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });

            foreach (KeyValuePair<int, Power> entry in ordered)
            {
                Power p = entry.Value;
                // No boss gives the bare name. Base gives "Starts with X." A boss gives "X, after
                // the Boss.", with the boss as the unlock phrase spells it.
                r.Powers.Add(p.Boss == null ? p.Name : (p.Boss.Length == 0
                    ? VgLang.T(TokFromStart, p.Name)
                    : VgLang.T(TokAfter, p.Name, p.Boss)));
            }

            // "At peace with X." and the list of settlements, both after the powers above.
            // A station that is switched off or already drawn as a power is left out.
            if (peaceWith != null)
            {
                // Appended after the sorted powers, so neither this line nor the station list
                // takes part in the boss order.
                r.Powers.Add(VgLang.T(TokPeace, peaceWith));
            }
            var kept = new List<string>();
            foreach (string s in stations)
            {
                // Stations are compared with SameThing against switched-off sections and drawn
                // powers, so a station already shown as a power is not listed twice.
                if (!BlockedBy(s, ref built) && !DrawnAlready(s, ref built) && !kept.Contains(s))
                {
                    kept.Add(s);
                }
            }
            if (kept.Count > 0)
            {
                r.Powers.Add(VgLang.T(TokStations, string.Join(", ", kept.ToArray())));
            }

            // The intro comes first, then each compendium line. A tagged line gives only the text
            // after its colon, and any other line gives its whole text.
            var pool = new List<string>();
            if (r.About != null)
            {
                pool.Add(r.About);
            }
            foreach (KeyValuePair<string, string> line in lines)
            {
                string text = line.Value;
                string name; string unlocks; string after;
                if (ParseEntry(text, out name, out unlocks, out after))
                {
                    text = after;
                }
                pool.Add(text);
            }
            var taken = new HashSet<string>();
            foreach (string text in pool)
            {
                foreach (string sentence in Sentences(text))
                {
                    // Once three lines are taken, each remaining text stops at its first sentence.
                    if (r.Weaknesses.Count >= MaxWeak)
                    {
                        break;
                    }
                    // The weak test runs first, so only weak sentences take up a key. A repeat of
                    // a taken weakness is then skipped.
                    if (!IsWeakSentence(sentence) || !taken.Add(Key(sentence)))
                    {
                        continue;
                    }
                    r.Weaknesses.Add(sentence);
                }
            }
            return r;
        }

        /// <summary>The most "Weak to" lines the card says, in the page's own order.</summary>
        public const int MaxWeak = 3;
    }
}
