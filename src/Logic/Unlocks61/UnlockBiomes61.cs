/*
 * Turns typed biome words into canonical names and display tokens, and checks an unlock condition
 * against a holder's progress record before rendering it as marked requirement text. Met and Lines
 * both walk the condition's groups. Each group holds terms that must all be met, or of which one
 * must be met, and TermMet decides each term by its kind. Lines builds one marked entry per
 * requirement and folds an any-group of several terms into a single entry. Packed wraps those
 * entries into one line or into several lines through localisation tokens. A null record counts as
 * an empty one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>The biomes a condition may name.</summary>
    public static class UnlockBiomes61
    {
        /// <summary>
        /// Order matters: Token reads Ids61Unlocks.BiomeTokens at the same index, so an entry added
        /// here needs its token at the same position there.
        /// </summary>
        public static readonly string[] Ids = new string[] { "Meadows", "BlackForest", "Swamp", "Mountain",
            "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

        /// <summary>The canonical biome name for a word as typed, or null.</summary>
        public static string Canonical(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            // Spaces and underscores are removed before the case-insensitive match, so "black
            // forest" and "Black_Forest" both give "BlackForest"; an input of only spaces becomes
            // "" and matches nothing.
            string w = word.Trim().Replace(" ", "").Replace("_", "");
            foreach (string id in Ids)
                if (string.Equals(id, w, StringComparison.OrdinalIgnoreCase)) return id;
            return null;
        }

        /// <summary>The display token for a canonical biome name; any other name becomes a
        /// <c>$biome_*</c> token.</summary>
        public static string Token(string id)
        {
            // Array.IndexOf compares exactly, so only the canonical spelling finds a table token;
            // "swamp" in lower case falls through to "$biome_swamp", and null gives "$biome_".
            int i = Array.IndexOf(Ids, id);
            return i >= 0 ? Ids61Unlocks.BiomeTokens[i] : ("$biome_" + (id ?? "").ToLowerInvariant());
        }
    }

    /// <summary>Evaluation of a condition against the holder's record, and its rendering.</summary>
    public static class UnlockEval61
    {
        /// <summary>Between the requirements on one line.</summary>
        public const string PartSeparator = " · ";
        /// <summary>Between the alternatives of an "any" requirement.</summary>
        public const string AnySeparator = " / ";

        /// <summary>Whether the holder's record satisfies one term.</summary>
        public static bool TermMet(UnlockTerm61 t, UnlockProgress61 p)
        {
            // Met never passes a null record, so that half of the guard only serves direct
            // callers.
            if (t == null || p == null) return false;
            switch (t.Kind)
            {
                case UnlockKind61.Boss: return p.Bosses.Contains(t.Name);
                case UnlockKind61.Bosses: return p.Bosses.Count >= t.Need;
                // Seconds become hours, and the 1e-9 slack lets a value that rounds a hair under
                // the threshold still count.
                case UnlockKind61.Hours: return p.Seconds / 3600.0 + 1e-9 >= t.Need;
                case UnlockKind61.Missions: return p.Missions >= t.Need;
                // A record without a standing fails even when Need is zero or negative.
                case UnlockKind61.Standing: return p.HasStanding && p.BestStanding >= t.Need;
                case UnlockKind61.Camps: return p.Camps >= t.Need;
                case UnlockKind61.Biome: return p.Biomes.Contains(t.Name);
                default: return false;
            }
        }

        /// <summary>True when the condition is valid and the record satisfies every group.</summary>
        public static bool Met(UnlockCondition61 c, UnlockProgress61 p)
        {
            // A condition with errors, or one marked Never, stays locked; one with no groups skips
            // the loop and is met.
            if (c == null || !c.Valid || c.Never) return false;
            foreach (UnlockGroup61 g in c.Groups)
            {
                // An empty all-group therefore counts as met and an empty any-group as unmet.
                bool any = false, all = !g.Any;
                foreach (UnlockTerm61 t in g.Terms)
                {
                    bool met = TermMet(t, p ?? new UnlockProgress61());
                    if (g.Any) any = any || met; else all = all && met;
                }
                // The first unmet group ends the check, so groups are joined by "and".
                if (!(g.Any ? any : all)) return false;
            }
            return true;
        }

        /// <summary>The requirements one per line, each marked met or not.</summary>
        public static string LockedText(UnlockCondition61 c, UnlockProgress61 p)
        { return Packed(c, p, true); }

        /// <summary>The requirements on a single line, each marked met or not.</summary>
        public static string LockedLine(UnlockCondition61 c, UnlockProgress61 p)
        { return Packed(c, p, false); }

        private static string Packed(UnlockCondition61 c, UnlockProgress61 p, bool lines)
        {
            List<string> l = Lines(c, p);
            // An empty list covers null, invalid and Never conditions, and also conditions whose
            // groups yield no terms.
            if (l.Count == 0) return VgLang.T(Ids61Unlocks.TokWhen, Ids61Unlocks.TokNever);
            return lines
                ? VgLang.T(Ids61Unlocks.TokWhenLines, VgLang.Join("\n", l))
                : VgLang.T(Ids61Unlocks.TokWhen, VgLang.Join(PartSeparator, l));
        }

        /// <summary>Each requirement on its own, marked with whether it is met.</summary>
        public static List<string> Lines(UnlockCondition61 c, UnlockProgress61 p)
        {
            // With no record, every term renders with zero progress and is marked unmet.
            p = p ?? new UnlockProgress61();
            List<string> o = new List<string>();
            if (c == null || !c.Valid || c.Never) return o;
            foreach (UnlockGroup61 g in c.Groups)
            {
                // Only any-groups with two or more terms are folded; a one-term any-group renders
                // like any other term and gets the same mark.
                if (g.Any && g.Terms.Count > 1)
                {
                    List<string> parts = new List<string>();
                    bool any = false;
                    foreach (UnlockTerm61 t in g.Terms) { parts.Add(TermText(t, p)); any = any || TermMet(t, p); }
                    o.Add(Mark(VgLang.T(Ids61Unlocks.TokAny, VgLang.Join(AnySeparator, parts)), any));
                    continue;
                }
                foreach (UnlockTerm61 t in g.Terms) o.Add(Mark(TermText(t, p), TermMet(t, p)));
            }
            return o;
        }

        private static string Mark(string text, bool done)
        {
            return VgLang.T(done ? Ids61Unlocks.TokDone : Ids61Unlocks.TokTodo, text);
        }

        /// <summary>
        /// Progress is capped at the need through Math.Min, so 7 missions against a need of 5 shows
        /// as 5 of 5.
        /// </summary>
        public static string TermText(UnlockTerm61 t, UnlockProgress61 p)
        {
            p = p ?? new UnlockProgress61();
            bool met = TermMet(t, p);
            switch (t.Kind)
            {
                case UnlockKind61.Boss: return VgLang.T(met ? Ids61Unlocks.TokBossDone : Ids61Unlocks.TokBoss, UnlockBosses61.Token(t.Name));
                case UnlockKind61.Bosses: return VgLang.T(Ids61Unlocks.TokBosses, Num(Math.Min(p.Bosses.Count, t.Need)), Num(t.Need));
                // For example, 17940 seconds is 4.983 hours, which Hours floors to "4.9" against
                // "5"; the term stays unmet because 4.983 is below 5.
                case UnlockKind61.Hours: return VgLang.T(Ids61Unlocks.TokHours, Hours(Math.Min(p.Seconds / 3600.0, t.Need)), Num(t.Need));
                case UnlockKind61.Missions: return VgLang.T(Ids61Unlocks.TokMissions, Num(Math.Min(p.Missions, t.Need)), Num(t.Need));
                case UnlockKind61.Standing:
                    // Three renderings: met shows only the need; no standing yet uses its own
                    // token; otherwise the current best, which is not capped, is shown next to the
                    // need.
                    return met ? VgLang.T(Ids61Unlocks.TokStandingDone, Num(t.Need))
                        : (!p.HasStanding ? VgLang.T(Ids61Unlocks.TokStandingNone, Num(t.Need))
                            : VgLang.T(Ids61Unlocks.TokStanding, Num(p.BestStanding), Num(t.Need)));
                case UnlockKind61.Camps: return VgLang.T(Ids61Unlocks.TokCamps, Num(Math.Min(p.Camps, t.Need)), Num(t.Need));
                case UnlockKind61.Biome: return VgLang.T(met ? Ids61Unlocks.TokBiomeDone : Ids61Unlocks.TokBiome, UnlockBiomes61.Token(t.Name));
                default: return "";
            }
        }

        /// <summary>
        /// Shows up to two decimals in invariant culture: 3.0 gives "3", 2.5 gives "2.5", and 1.234
        /// gives "1.23".
        /// </summary>
        public static string Num(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>Hours floored to one decimal.</summary>
        public static string Hours(double h)
        { return (System.Math.Floor(System.Math.Max(0.0, h) * 10.0) / 10.0).ToString("0.#", CultureInfo.InvariantCulture); }
    }
}
