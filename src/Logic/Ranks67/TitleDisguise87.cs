namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>#87 — keeps the rank a title shows while its holder is a
    /// vampire, and ends the freeze on cure.</summary>
    public static class TitleDisguise87
    {
        /// <summary>Nothing frozen — the live rank is shown.</summary>
        public const int NotFrozen = -1;

        /// <summary>The rank a reader is allowed to SEE: the frozen
        /// one while one is kept, the live one otherwise.</summary>
        public static int ShownRank(int rank, int frozen)
        {
            // Any value of 0 or above counts as frozen, so a frozen rank 0 shows as unranked.
            return frozen >= 0 ? frozen : rank;
        }

        /// <summary>What to store as the frozen rank before a rank
        /// changes: a vampire with nothing frozen yet freezes the current
        /// rank; otherwise the frozen value stays.</summary>
        public static int FreezeBeforeChange(bool isVampire, int rank,
            int frozen)
        {
            // An existing freeze is never overwritten, so the rank held before the first change is
            // the one kept.
            return isVampire && frozen < 0 ? rank : frozen;
        }

        /// <summary>True when the holder is no longer a vampire while a
        /// rank is still frozen — the moment the kept title must end.</summary>
        public static bool CureDue(bool isVampire, int frozen)
        {
            return !isVampire && frozen >= 0;
        }

        /// <summary>The points a cure leaves: the frozen rank's threshold
        /// when the points read another rank, the points as they are
        /// otherwise.</summary>
        public static int PointsAtCure(int points, int frozen,
            RankRules67 rules)
        {
            // With the default thresholds, frozen rank 4 and 200 points (which read rank 7) leave
            // 50 points. If the points already read rank 4, they are kept.
            return rules != null && rules.RankFor(points) != frozen
                ? rules.ThresholdOf(frozen) : points;
        }
    }
}
