/*
 * Turns comma- or semicolon-separated type lists into case-sensitive sets, and decides whether an
 * effect may land: debuffs on another player need PvP on both sides.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public static class LegendsBuffRules24
    {
        public const string DefaultDebuffs = "SE_Weaken, SE_Charm, SE_Slow";

        public static HashSet<string> ParseTypeList(string list)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(list)) return result;
            foreach (var raw in list.Split(new char[] { ',', ';' }))
            {
                string trimmed = raw.Trim();
                // Blank pieces are skipped, and duplicates collapse in the set.
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result;
        }

        public static bool Allow(
            bool isDebuff,
            bool targetIsOtherPlayer,
            bool casterPvp,
            bool targetPvp)
        {
            return !isDebuff || !targetIsOtherPlayer || (casterPvp && targetPvp);
        }
    }
}
