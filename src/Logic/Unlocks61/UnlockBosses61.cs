using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>SOURCE boss identifiers.</summary>
    public static class UnlockBosses61
    {
        /// <summary>The accepted ids, in the order of their display tokens.</summary>
        public static readonly string[] Ids = new string[] { "Eikthyr", "gd_king", "Bonemass", "Dragon",
            "GoblinKing", "SeekerQueen", "Fader", "Skeleton_Hildir", "Fenring_Cultist_Hildir",
            "GoblinBrute_Hildir", "GoblinShaman_Hildir", "Enoch", "Irad", "Zillah", "SeaSerpent" };

        // These bosses count only under a phase suffix (_p2 or _p3); every other boss only without one.
        private static readonly string[] Phased = new string[] { "Enoch", "Irad", "Zillah" };

        // Other spellings accepted when a condition is typed.
        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"TheElder", "gd_king"}, {"Elder", "gd_king"}, {"gdking", "gd_king"},
            {"Moder", "Dragon"}, {"Yagluth", "GoblinKing"}, {"Queen", "SeekerQueen"},
            {"TheQueen", "SeekerQueen"}, {"Brenna", "Skeleton_Hildir"}, {"Geirrhafa", "Fenring_Cultist_Hildir"},
            {"Thungr", "GoblinBrute_Hildir"}, {"Zil", "GoblinShaman_Hildir"}, {"Serpent", "SeaSerpent"} };

        /// <summary>The canonical SOURCE id for a word as typed, or null.</summary>
        public static string Canonical(string word)
        {
            // An exact id, in any case, wins before the aliases are consulted. Every alias maps to
            // a member of Ids.
            if (string.IsNullOrEmpty(word)) return null;
            word = word.Trim();
            foreach (string id in Ids)
                if (string.Equals(id, word, StringComparison.OrdinalIgnoreCase)) return id;
            string a; return Aliases.TryGetValue(word, out a) ? a : null;
        }

        /// <summary>The SOURCE id for a boss prefab name, or null for anything that is not one of
        /// them. "(Clone)", a "VG_" prefix and a phase suffix fall away before the table is read.</summary>
        public static string FromPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            string p = prefab.Trim();
            // 7 is the length of "(Clone)". The steps run in this order, so "VG_Enoch_p2(Clone)"
            // ends as "Enoch".
            if (p.EndsWith("(Clone)", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 7);
            if (p.StartsWith("VG_", StringComparison.Ordinal)) p = p.Substring("VG_".Length);
            bool phased = false;
            if (p.EndsWith("_p2", StringComparison.Ordinal) || p.EndsWith("_p3", StringComparison.Ordinal))
            {
                p = p.Substring(0, p.Length - 3);
                phased = true;
            }
            // A phased boss needs its suffix; any other boss must come without one.
            if ((Array.IndexOf(Phased, p) >= 0) != phased) return null;
            // Case must match exactly here, unlike in Canonical.
            foreach (string id in Ids)
                if (string.Equals(id, p, StringComparison.Ordinal)) return id;
            return null;
        }

        /// <summary>The display token for a SOURCE id. Unknown ids render as themselves.</summary>
        public static string Token(string id)
        {
            int i = Array.IndexOf(Ids, id);
            // This relies on Ids and BossTokens sharing one order.
            return i >= 0 ? Ids61Unlocks.BossTokens[i] : (id ?? "");
        }
    }
}
