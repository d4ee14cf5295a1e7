using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// Which prefabs a layout file may name: the vanilla list, plus the prefabs this mod adds, and nothing else.
    /// </summary>
    public static class LayoutPrefabs47
    {
        /// <summary>The file name of the vanilla prefab list.</summary>
        public const string ListFile = "vanilla-prefabs.txt";

        /// <summary>One name per line; blank lines are skipped and '#' begins a comment line.</summary>
        public static HashSet<string> Parse(string text)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return set;
            }

            // Splits on '\n' only. Trim then strips a trailing '\r', so a CRLF list reads the same
            // as an LF one.
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length == 0 || t[0] == '#')
                {
                    continue;
                }

                // The set is ordinal and case-sensitive, so a name listed twice is kept once.
                set.Add(t);
            }

            return set;
        }

        /// <summary>VS_ and VG_ prefabs are this mod's. Everything else is vanilla, matched against the list or against nothing.</summary>
        public static bool IsZenmenia(string name)
        {
            return name != null && ZenmeniaRule.IsMatch(name);
        }
        /// <summary>
        /// Case-sensitive, and at least one character must follow the underscore: "VS_" alone or
        /// "vs_Hut" is not this mod's.
        /// </summary>
        private static readonly Regex ZenmeniaRule = new Regex(@"^(VS|VG)_[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);

        public static Func<string, bool> Known(HashSet<string> vanilla)
        {
            // A null or empty name is never known. A null vanilla set leaves only this mod's
            // prefabs known.
            return n => !string.IsNullOrEmpty(n) && (IsZenmenia(n) || (vanilla != null && vanilla.Contains(n)));
        }
    }
}
