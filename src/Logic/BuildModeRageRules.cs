namespace ZaltaVel.Logic
{
    public static class BuildModeRageRules
    {
        public const double MessageInterval = 0.5;

        /// <summary>
        /// Refuse a local action in place mode while rage is not active.
        /// </summary>
        public static bool Refuse(bool isLocal, bool rageActive, bool inPlaceMode)
        {
            // Only the local player's actions are refused, and active rage lifts the refusal.
            return isLocal && !rageActive && inPlaceMode;
        }

        /// <summary>
        /// At most one banner per half second, so a refusal repeated every
        /// frame does not cover the screen.
        /// </summary>
        public static bool ShowMessage(bool refused, double now, double lastShownAt)
        {
            // Example: last shown at 10.0, a refusal at 10.4 stays silent and one at 10.5 shows.
            return refused && now - lastShownAt >= MessageInterval;
        }
    }
}
