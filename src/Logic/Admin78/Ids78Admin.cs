namespace ZaltaVel.Logic.Admin78
{
    /// <summary>
    /// 7.8 names in one place, so a rename here reaches every user of them.
    /// The word "player" for an admin means: play the server as everyone
    /// else would.
    /// </summary>
    public static class Ids78Admin
    {
        /// <summary>
        /// IsCommand compares this case-insensitively.
        /// </summary>
        public const string CommandWord = "testas";
        /// <summary>
        /// Decide lowercases the typed word before comparing, so both words must stay lowercase.
        /// </summary>
        public const string WordPlayer = "player";
        public const string WordAdmin = "admin";

        // ---- the calls ----
        public const string RpcAsk = "VG_L78TestAsAsk";
        public const string RpcSet = "VG_L78TestAsSet";
        public const string RpcState = "VG_L78TestAsState";
        public const string RegisterField = "testAsPlayer";

        /// <summary>
        /// The leading space is needed because this is appended straight onto the audit line.
        /// </summary>
        public const string AuditMark = " [testing as player]";

        // ---- localisation tokens ----
        public const string TokHud = "$vg_l78_hud";
        public const string TokNowPlayer = "$vg_l78_now_player";
        public const string TokNowAdmin = "$vg_l78_now_admin";
        public const string TokStatePlayer = "$vg_l78_state_player";
        public const string TokStateAdmin = "$vg_l78_state_admin";
        public const string TokUsage = "$vg_l78_usage";
        public const string TokRefused = "$vg_l78_refused";
        public const string TokBtnPlayer = "$vg_l78_btn_player";
        public const string TokBtnAdmin = "$vg_l78_btn_admin";
        public const string TokBtnHint = "$vg_l78_btn_hint";
        public const string TokHelp = "$vg_cmd_s5_help_testas";

        /// <summary>
        /// Every token constant above appears here once.
        /// </summary>
        public static readonly string[] AllTokens =
        {
            TokHud, TokNowPlayer, TokNowAdmin, TokStatePlayer, TokStateAdmin,
            TokUsage, TokRefused, TokBtnPlayer, TokBtnAdmin, TokBtnHint, TokHelp
        };
    }
}
