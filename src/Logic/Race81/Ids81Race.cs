namespace ZaltaVel.Logic.Race81
{
    /// <summary>RPC names, log keys and text tokens of the race lock.</summary>
    public static class Ids81Race
    {
        public const string RpcAsk = "VG_L81RaceAsk";
        /// <summary>The host's race lock list, sent to peers.</summary>
        public const string RpcLocks = "VG_L81RaceLocks";

        /// <summary>Log key of a reverted race pick, and the seconds a
        /// revert holds off the next one.</summary>
        public const string LogRevert = "race_locked_revert";
        /// <summary>
        /// These are seconds, compared against now minus the last revert in RovPicker81.Cooling.
        /// </summary>
        public const double RevertCooldownSeconds = 15;

        public const string TokMenuClosed = "$vg_l81race_menu_closed";
        public const string TokWaiting = "$vg_l81race_waiting";
        public const string TokReverted = "$vg_l81race_reverted";

        /// <summary>
        /// Lists every Tok constant declared above.
        /// </summary>
        public static readonly string[] AllTokens = {
            TokMenuClosed, TokWaiting, TokReverted,
        };
    }
}
