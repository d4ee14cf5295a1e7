/*
 * Holds the fixed values of the photo command: the command word, the language tokens for every
 * message it can show, the picture settings, the game-time limits and the piece that the booth is
 * built from. All of these are compile-time constants, apart from the token array, and none of
 * them are changed at run time.
 */
namespace ZaltaVel.Logic.Photo94
{
    public static class Ids94photo
    {
        // Command word, without the marker.
        public const string CommandWord = "photo";

        /// <summary>
        /// Each Tok value is a language key and not display text. AllTokens lists every Tok
        /// constant declared here, so a new token needs adding in both places.
        /// </summary>
        public const string TokHelp = "$vg_cmd_s5_help_photo";
        public const string TokUsage = "$vg_l94photo_usage";
        public const string TokRefusedAdmin = "$vg_l94photo_refused_admin";
        public const string TokRefusedDedicated = "$vg_l94photo_refused_dedicated";
        public const string TokRefusedHost = "$vg_l94photo_refused_host";
        /// <summary>
        /// PhotoRules94.Refusal formats this one through VgLang.T with the number of other players,
        /// rather than returning it bare.
        /// </summary>
        public const string TokRefusedAlone = "$vg_l94photo_refused_alone";
        public const string TokRefusedBusy = "$vg_l94photo_refused_busy";
        public const string TokStarted = "$vg_l94photo_started";
        public const string TokNothing = "$vg_l94photo_nothing";
        public const string TokNoDesign = "$vg_l94photo_no_design";
        public const string TokNoLayout = "$vg_l94photo_no_layout";
        public const string TokNoResume = "$vg_l94photo_no_resume";
        public const string TokStopping = "$vg_l94photo_stopping";
        public const string TokNotRunning = "$vg_l94photo_not_running";
        public const string TokStatusRunning = "$vg_l94photo_status_running";
        public const string TokStatusIdle = "$vg_l94photo_status_idle";
        public const string TokStatusNone = "$vg_l94photo_status_none";
        public const string TokProgress = "$vg_l94photo_progress";
        public const string TokFinished = "$vg_l94photo_finished";
        public const string TokStopped = "$vg_l94photo_stopped";
        public const string TokStoppedPeer = "$vg_l94photo_stopped_peer";
        public const string TokCleaned = "$vg_l98photo_cleaned";

        // The picture.
        public const int ShotWidth = 1024;
        /// <summary>
        /// These match the Width and Height defaults in PhotoState94. PhotoState94.Read also falls
        /// back to 1024 by 768 when a saved run has no settings.
        /// </summary>
        public const int ShotHeight = 768;
        public const float FieldOfView = 40f;
        public const float Elevation = 25f;
        public const float Fill = 0.9f;
        public const float PhotoTimeOfDay = 0.42f;
        public const string PhotoEnvironment = "Clear";

        // Timing, in seconds of game time.
        public const float LoadTimeout = 30f;
        /// <summary>
        /// These are measured in game time rather than wall time, so a paused or slowed game
        /// stretches them.
        /// </summary>
        public const float SettleSeconds = 2f;
        public const float EnvironmentSeconds = 2f;

        // The piece the off-map booth is built from.
        public const string KeyBoothPiece = "vg_p94_photo";

        // Every language token the command uses.
        public static readonly string[] AllTokens = new[]
        {
            TokHelp, TokUsage, TokRefusedAdmin, TokRefusedDedicated, TokRefusedHost,
            TokRefusedAlone, TokRefusedBusy, TokStarted, TokNothing, TokNoDesign, TokNoLayout, TokNoResume,
            TokStopping, TokNotRunning, TokStatusRunning, TokStatusIdle, TokStatusNone,
            TokProgress, TokFinished, TokStopped, TokStoppedPeer, TokCleaned
        };
    }
}
