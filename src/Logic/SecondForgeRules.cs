using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>Placement policy and name checks for the second forge location.</summary>
    public static class SecondForgeRules
    {
        public const int Quantity = 10;
        public const bool Unique = true;
        public const float MinDistanceFromCenter = 2500f;
        public const float MinDistance = 200f;
        public const float MinDistanceFromSimilar = 400f;

        /// <summary>Copies actually registered by the event manager.</summary>
        public static int PlacedCopies(bool unique, int candidates, int placed)
        {
            // Nothing is placed when placed is 0 or less, whatever the candidates.
            if (placed <= 0)
            {
                return 0;
            }

            // A unique location counts at most one copy. Otherwise the count never exceeds the
            // number of candidates.
            return unique ? 1 : Math.Min(candidates, placed);
        }

        /// <summary>"placed" when registered, else "candidates" when any exist, else "missing".</summary>
        public static string State(int placed, int candidates)
        {
            // A placed count wins over candidates.
            return placed > 0 ? "placed" : (candidates > 0 ? "candidates" : "missing");
        }

        /// <summary>Ordinal same-name match; an empty name never matches.</summary>
        public static bool CountedTogether(string a, string b)
        {
            // Case-sensitive. Null or empty never matches, even against another empty name.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);
        }
        /// <summary>The three GameObject/prefab/reference names that must hold the wanted key at startup, and the subset of them
        /// that disagrees with it. Empty wanted, or all three names already equal, means there is nothing to repair.</summary>
        public static List<string> NamesToFix(string wanted, string gameObjectName, string zonePrefabName, string referenceName)
        {
            // The returned labels name which of the three names differs. Null names count as
            // mismatches.
            var fix = new List<string>();
            if (string.IsNullOrEmpty(wanted))
            {
                return fix;
            }

            if (!string.Equals(gameObjectName, wanted, StringComparison.Ordinal))
            {
                fix.Add("prefab");
            }

            if (!string.Equals(zonePrefabName, wanted, StringComparison.Ordinal))
            {
                fix.Add("prefabName");
            }

            if (!string.Equals(referenceName, wanted, StringComparison.Ordinal))
            {
                fix.Add("reference");
            }

            return fix;
        }

        /// <summary>True only when the wanted key is both counted as distinct from its vanilla twin and every event name matches it.</summary>
        public static bool NamesOk(string wanted, string vanillaName, string gameObjectName, string zonePrefabName, string referenceName)
        {
            // A wanted key equal to the vanilla name would be counted together with it, so it
            // fails here even when all three names match.
            return !string.IsNullOrEmpty(wanted)
                && !CountedTogether(wanted, vanillaName)
                && NamesToFix(wanted, gameObjectName, zonePrefabName, referenceName).Count == 0;
        }
    }
}
