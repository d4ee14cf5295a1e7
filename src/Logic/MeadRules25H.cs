namespace ZaltaVel.Logic
{
    /// <summary>
    /// Which meads do not heal a vampire.
    /// </summary>
    public static class MeadRules25H
    {
        /// <summary>The vanilla meads and barley wine listed by default.</summary>
        public const string DefaultVanillaMeads =
            "MeadHealthMinor, MeadHealthMedium, MeadHealthMajor, MeadHealthLingering, " +
            "MeadStaminaMinor, MeadStaminaMedium, MeadStaminaLingering, MeadEitrMinor, " +
            "MeadEitrLingering, MeadPoisonResist, MeadFrostResist, MeadTasty, MeadBugRepellent, " +
            "MeadBzerker, MeadHasty, MeadLightfoot, MeadStrength, MeadSwimmer, MeadTamer, " +
            "MeadTrollPheromones, BarleyWine";

        public const string OwnPrefix = "VG_";

        /// <summary>
        /// Trimmed and deduplicated, in order, without this mod's own items. An unknown name
        /// is kept, so it can be reported rather than deleted.
        /// </summary>
        public static System.Collections.Generic.List<string> ParseList(string list)
        {
            var result = new System.Collections.Generic.List<string>();
            // Null or empty input yields an empty list, not null.
            if (string.IsNullOrEmpty(list)) return result;
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Commas and semicolons both separate names; empty pieces are skipped below.
            foreach (var raw in list.Split(new[] { ',', ';' }))
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;
                // The own-item prefix is matched without case, so "vg_" items are dropped too.
                if (name.StartsWith(OwnPrefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Duplicates are found by exact, case-sensitive comparison, so "MeadTasty" and
                // "meadtasty" both stay.
                if (!seen.Add(name)) continue;
                result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Whether one heal is from a listed mead and therefore must not reach a vampire.
        /// </summary>
        public static bool StripsHeal(bool listedMeadEffect, bool ownEffect, bool vampire)
        {
            // This mod's own effects are never stripped, even when listed.
            return vampire && listedMeadEffect && !ownEffect;
        }

        /// <summary>
        /// Whether a health-restore multiplier is skipped: only a raising one, and only for
        /// a stripped heal.
        /// </summary>
        public static bool SkipsRegen(bool strips, float multiplier)
        {
            // A multiplier at or below 1 still applies, so a stripped heal keeps its slowing
            // effects.
            return strips && multiplier > 1f;
        }

        /// <summary>
        /// The line reported when listed names match no item, or null when all are known.
        /// </summary>
        public static string UnknownLine(System.Collections.Generic.IList<string> unknown)
        {
            if (unknown == null || unknown.Count == 0) return null;
            return "[Healing] VanillaMeads: no item named " + string.Join(", ", unknown)
                + " in this game (those names do nothing).";
        }

        /// <summary>
        /// Items not on the list that use the status effect of a listed mead, going on the
        /// effect hashes; sorted and without duplicates.
        /// </summary>
        public static System.Collections.Generic.List<string> SharingItems(
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> items,
            System.Collections.Generic.ICollection<string> listed,
            System.Collections.Generic.ICollection<int> hashes)
        {
            var result = new System.Collections.Generic.List<string>();
            // Without effect hashes no item can share one, so the result is empty.
            if (items == null || hashes == null || hashes.Count == 0) return result;
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var item in items)
            {
                // Each pair is an item name and the hash of the status effect it uses.
                if (string.IsNullOrEmpty(item.Key) || !hashes.Contains(item.Value)) continue;
                // Membership uses the listed collection's own comparer.
                if (listed != null && listed.Contains(item.Key)) continue;
                if (seen.Add(item.Key)) result.Add(item.Key);
            }
            // Ordinal sorting keeps the report order stable across runs and cultures.
            result.Sort(System.StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// The line reported for items that share a listed mead's effect, or null when there are none.
        /// </summary>
        public static string SharingLine(System.Collections.Generic.IList<string> items)
        {
            if (items == null || items.Count == 0) return null;
            return "[Healing] VanillaMeads: " + string.Join(", ", items)
                + " (not in the list) use the status effect of a listed mead, so they do not heal a vampire either.";
        }
    }
}
