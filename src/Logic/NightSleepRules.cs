namespace ZaltaVel.Logic
{
    /// <summary>
    /// What the night does to sleep: the vanilla skip is blocked unless the night may be skipped or the player
    /// already sleeps, and vampires skip the day only when every player is a vampire in bed.
    /// </summary>
    public static class NightSleepRules
    {
        /// <summary>
        /// The vanilla skip is allowed once either condition holds.
        /// </summary>
        public static bool BlockVanillaSkip(bool nightSkippable, bool alreadySleeping) => !nightSkippable && !alreadySleeping;

        /// <summary>
        /// Zero players never skips, even though "every player is a vampire in bed" holds with
        /// nobody present.
        /// </summary>
        public static bool VampireDaySkip(bool everyPlayerIsVampireInBed, bool inDaySleepWindow, int playerCount)
            => playerCount > 0 && everyPlayerIsVampireInBed && inDaySleepWindow;
    }
}
