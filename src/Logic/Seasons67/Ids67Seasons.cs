namespace ZaltaVel.Logic.Seasons67
{
    /// <summary>
    /// Slice 67 names: config section, command word, store suffix, RPC names and
    /// localisation tokens of the seasons feature.
    /// </summary>
    public static class Ids67Seasons
    {
        /// <summary>Configuration section name for the seasons feature.</summary>
        public const string Section = "Seasons";

        /// <summary>The chat command word.</summary>
        public const string CommandWord = "season";

        /// <summary>World-server store suffix.</summary>
        public const string StoreSuffix = ".vampgen.seasons67.json";

        /// <summary>A client asks for the season sheet.</summary>
        public const string RpcSheetAsk = "VG_Season67_SheetAsk";

        /// <summary>The server answers with the season sheet.</summary>
        public const string RpcSheet = "VG_Season67_Sheet";

        /// <summary>The season results pushed to a player's home board.</summary>
        public const string RpcHomeBoard = "VG_Season67_HomeBoard";

        /// <summary>The command's help token.</summary>
        public const string HelpToken = "$vg_cmd_s5_help_season";

        /// <summary>Usage and replies.</summary>
        public const string Usage = "$vg_l67seasons_usage";
        /// <summary>
        /// Each value is a localisation key looked up by its literal text, so renaming one means
        /// renaming its translation entries too. All keys here share the $vg_l67seasons_ prefix
        /// except HelpToken, which uses the command help prefix.
        /// </summary>
        public const string StartOk = "$vg_l67seasons_start_ok";
        public const string StartRunning = "$vg_l67seasons_start_running";
        public const string EndNone = "$vg_l67seasons_end_none";
        public const string EndOk = "$vg_l67seasons_end_ok";
        public const string StatusNever = "$vg_l67seasons_status_never";
        public const string StatusNone = "$vg_l67seasons_status_none";
        public const string StatusHead = "$vg_l67seasons_status_head";
        public const string BoardVampire = "$vg_l67seasons_board_vampire";
        public const string BoardRace = "$vg_l67seasons_board_race";
        public const string BoardPlayers = "$vg_l67seasons_board_players";
        public const string Row = "$vg_l67seasons_row";
        public const string RowNone = "$vg_l67seasons_row_none";
        public const string PointsPlayer = "$vg_l67seasons_points_player";
        public const string PointsClan = "$vg_l67seasons_points_clan";
        public const string PointsLine = "$vg_l67seasons_points_line";
        public const string HistoryNone = "$vg_l67seasons_history_none";
        public const string HistorySeason = "$vg_l67seasons_history_season";
        public const string HistoryTitle = "$vg_l67seasons_history_title";

        /// <summary>Why a season ended.</summary>
        public const string EndedByTime = "$vg_l67seasons_ended_time";
        /// <summary>
        /// Pairs with EndedByTime. These are the only two end reasons given a text.
        /// </summary>
        public const string EndedByAdmin = "$vg_l67seasons_ended_admin";

        /// <summary>Server-wide notes.</summary>
        public const string MsgStarted = "$vg_l67seasons_msg_started";
        /// <summary>
        /// These notes are sent server-wide, so every client needs translations for them, not only
        /// the one issuing the command.
        /// </summary>
        public const string MsgEnded = "$vg_l67seasons_msg_ended";
        public const string MsgDaily = "$vg_l67seasons_msg_daily";
        public const string MsgTitle = "$vg_l67seasons_msg_title";
        public const string Nobody = "$vg_l67seasons_nobody";
        public const string NoClan = "$vg_l67seasons_no_clan";
        public const string TimeLeft = "$vg_l67seasons_time_left";
        public const string NameTitled = "$vg_l67seasons_name_titled";
        public const string NamePoints = "$vg_l67seasons_name_points";
        public const string PointsFor = "$vg_l67seasons_points_for";

        /// <summary>Who holds which title.</summary>
        public const string TitleLine = "$vg_l67seasons_title_line";

        /// <summary>The board's seasons button.</summary>
        public const string UiButton = "$vg_l67seasons_ui_button";

        /// <summary>Board page title.</summary>
        public const string UiTitle = "$vg_l67seasons_ui_title";

        /// <summary>Board page title when no season runs.</summary>
        public const string UiTitleNone = "$vg_l67seasons_ui_title_none";

        /// <summary>Board page: the time left in the season, or none.</summary>
        public const string UiLeft = "$vg_l67seasons_ui_left";
        /// <summary>
        /// Shown in place of UiLeft when no season is running.
        /// </summary>
        public const string UiNone = "$vg_l67seasons_ui_none";

        /// <summary>Board page: the last season.</summary>
        public const string UiLast = "$vg_l67seasons_ui_last";

        /// <summary>Board page: the player's own standing.</summary>
        public const string UiYours = "$vg_l67seasons_ui_yours";
        /// <summary>
        /// Shown in place of UiYours when the player has no standing.
        /// </summary>
        public const string UiYoursNone = "$vg_l67seasons_ui_yours_none";

        /// <summary>Board page: the titles.</summary>
        public const string UiTitles = "$vg_l67seasons_ui_titles";

        /// <summary>Board page button.</summary>
        public const string UiBack = "$vg_l67seasons_ui_back";

        /// <summary>Board page: the player is too far away.</summary>
        public const string UiFar = "$vg_l67seasons_ui_far";

        /// <summary>The title names.</summary>
        public const string TitleFirst = "$vg_l67seasons_title_first";
        /// <summary>
        /// Five titles in all: three ranked places and the two clan titles below.
        /// </summary>
        public const string TitleSecond = "$vg_l67seasons_title_second";
        public const string TitleThird = "$vg_l67seasons_title_third";
        public const string TitleVClan = "$vg_l67seasons_title_vclan";
        public const string TitleRClan = "$vg_l67seasons_title_rclan";

        /// <summary>Nameplate tags, one per title.</summary>
        public const string TagFirst = "$vg_l67seasons_tag_first";
        /// <summary>
        /// Each tag shares its suffix with one title: first, second, third, vclan, rclan. Add or
        /// rename a title and its tag together so the pairing holds.
        /// </summary>
        public const string TagSecond = "$vg_l67seasons_tag_second";
        public const string TagThird = "$vg_l67seasons_tag_third";
        public const string TagVClan = "$vg_l67seasons_tag_vclan";
        public const string TagRClan = "$vg_l67seasons_tag_rclan";

        /// <summary>Prefix of the source labels.</summary>
        public const string SourcePrefix = "$vg_l67seasons_src_";

        /// <summary>The twelve season sources.</summary>
        public static readonly string[] SourceTokens =
        {
            "$vg_l67seasons_src_seathour",
            "$vg_l67seasons_src_diablerie",
            "$vg_l67seasons_src_raidbeaten",
            "$vg_l67seasons_src_campfreed",
            "$vg_l67seasons_src_captiverescued",
            "$vg_l67seasons_src_bountystake",
            "$vg_l67seasons_src_bountyfinaldeath",
            "$vg_l67seasons_src_missionfinished",
            "$vg_l67seasons_src_caravanescorted",
            "$vg_l67seasons_src_settlementupgraded",
            "$vg_l67seasons_src_bloodmoonsurvived",
            "$vg_l67seasons_src_bloodhunt",
        };
    }
}
