namespace ZaltaVel.Logic.Quests67
{
    /// <summary>
    /// Every P-VAMP-67 identity. Step titles and hints travel as tokens so they are translated.
    /// Five steps:
    /// 1 fetch kit + read the lectern, 2 put down workbench and bed, 3 survive the first three
    /// nights, 4 plant the alchemy garden and read the scroll, 5 go to a nearby trader.
    /// </summary>
    public static class Ids67Quests
    {
        /// <summary>
        /// Purpose not visible from this file; keep the text stable.
        /// </summary>
        public const string Section = "StarterQuests";

        /// <summary>
        /// RPC names; the receiving side must use the exact same text.
        /// </summary>
        public const string RpcState = "VG_L67q_State";
        public const string RpcGive = "VG_L67q_Give";
        public const string RpcTrader = "VG_L67q_Trader";

        public const string StoreSuffix = ".vampgen.quests67.txt";

        // The admin word.
        public const string CommandWord = "quest";
        /// <summary>
        /// A translated token, not literal help text.
        /// </summary>
        public const string HelpToken = "$vg_cmd_s5_help_quest";

        // Log event names, fixed text.
        public const string LogStart = "starter_quest_start";
        /// <summary>
        /// Quests67Server writes these event names as literal strings, so renaming one here does
        /// not change the log.
        /// </summary>
        public const string LogStep = "starter_quest_step";
        public const string LogDone = "starter_quest_done";
        public const string LogReset = "starter_quest_reset";
        public const string LogRefused = "starter_quest_refused";

        // What step 1 reads ("lectern:"+town) - fixed text.
        public const string LecternPrefix = "lectern:";

        /// <summary>
        /// Filled with the count of finished steps and 5, e.g. "2" of "5" while on step 3.
        /// </summary>
        public const string TokHead = "$vg_l67quests_head";
        public const string TokBoardHead = "$vg_l67quests_board_head";
        public const string TokBoardDone = "$vg_l67quests_board_done";
        /// <summary>
        /// The three marks take the step title token as their argument.
        /// </summary>
        public const string TokMarkDone = "$vg_l67quests_mark_done";
        public const string TokMarkTodo = "$vg_l67quests_mark_todo";
        public const string TokMarkNow = "$vg_l67quests_mark_now";
        /// <summary>
        /// Takes two part tokens, workbench first, then bed.
        /// </summary>
        public const string TokParts = "$vg_l67quests_parts";
        public const string TokPartYes = "$vg_l67quests_part_yes";
        public const string TokPartNo = "$vg_l67quests_part_no";
        /// <summary>
        /// Filled with metres rounded to tens and one of the DirTokens.
        /// </summary>
        public const string TokWhere = "$vg_l67quests_where";
        public const string UiShow = "$vg_l67quests_ui_show";
        public const string UiHide = "$vg_l67quests_ui_hide";

        /// <summary>
        /// MsgStart takes the town name; MsgStep takes the finished step's title and its coins.
        /// </summary>
        public const string MsgStart = "$vg_l67quests_msg_start";
        public const string MsgStep = "$vg_l67quests_msg_step";
        /// <summary>
        /// MsgDone takes coins; MsgDoneStanding takes coins and the town name.
        /// </summary>
        public const string MsgDone = "$vg_l67quests_msg_done";
        public const string MsgDoneStanding = "$vg_l67quests_msg_done_standing";

        public const string Usage = "$vg_l67quests_usage";
        public const string StatusNone = "$vg_l67quests_status_none";
        /// <summary>
        /// Filled with player name, town name, step number and step title.
        /// </summary>
        public const string StatusStep = "$vg_l67quests_status_step";
        public const string StatusDone = "$vg_l67quests_status_done";
        public const string ResetOk = "$vg_l67quests_reset_ok";
        public const string ResetNoTown = "$vg_l67quests_reset_notown";
        public const string Off = "$vg_l67quests_off";

        /// <summary>Step titles, indexed by step-1.</summary>
        public static readonly string[] StepTitles =
        {
            "$vg_l67quests_step1",
            "$vg_l67quests_step2",
            "$vg_l67quests_step3",
            "$vg_l67quests_step4",
            "$vg_l67quests_step5"
        };

        /// <summary>Step hints with {0} = the town's own name, indexed by step-1.</summary>
        public static readonly string[] StepHints =
        {
            "$vg_l67quests_hint1",
            "$vg_l67quests_hint2",
            "$vg_l67quests_hint3",
            "$vg_l67quests_hint4",
            "$vg_l67quests_hint5"
        };

        /// <summary>Eight compass words, N first, clockwise.</summary>
        public static readonly string[] DirTokens =
        {
            "$vg_l67quests_dir_n",
            "$vg_l67quests_dir_ne",
            "$vg_l67quests_dir_e",
            "$vg_l67quests_dir_se",
            "$vg_l67quests_dir_s",
            "$vg_l67quests_dir_sw",
            "$vg_l67quests_dir_w",
            "$vg_l67quests_dir_nw"
        };
    }
}
