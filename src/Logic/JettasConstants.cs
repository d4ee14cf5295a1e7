/*
 * Gathers string constants by feature group: Ids28 for torpor, frenzy and Behead, Ids29 for the
 * admin panel, Ids30 for ash pile and stake text, Ids31 and Ids32S for spawners, golems, cairns
 * and taming, Ids35 for den text, plus the InputRoute enum and two LegendsText messages. Each
 * string's shape shows its kind: VG_ names for RPCs and for one prefab and one status effect,
 * lowercase vg_ keys, bare words for command words and log tags, one unprefixed prefab name, and
 * $vg_ tokens for localized text. Everything here is a constant, so nothing holds state.
 */
namespace ZaltaVel.Logic {
    /// <summary>
    /// Torpor, frenzy and Behead strings; its tokens read $vg_, then a kind such as msg, se, hover,
    /// cmd or ui, then p28, and only HelpWake and HelpFrenzy use s5 instead.
    /// </summary>
    public static class Ids28 {
        /// <summary>
        /// RpcTorporResumeLog begins with this value's text, so only a whole-name match tells the
        /// two RPCs apart.
        /// </summary>
        public const string RpcTorporResume = "VG_TorporResume";
        public const string RpcTorporResumeLog = "VG_TorporResumeLog"; // the client's half of the resume log line
        public const string RpcTorporWake = "VG_TorporWake"; // client -> the sleeper's server: pull the stake out
        public const string RpcHungerTorpor = "VG_HungerTorpor";
        /// <summary>
        /// Frenzy state and frenzy force are two RPC names; an RPC name has to match exactly on
        /// sender and receiver.
        /// </summary>
        public const string RpcFrenzyState = "VG_FrenzyState";
        public const string RpcFrenzyForce = "VG_FrenzyForce";
        /// <summary>
        /// Three Behead RPC names that differ only after VG_Behead; each one is a separate channel.
        /// </summary>
        public const string RpcBehead = "VG_Behead";
        public const string RpcBeheaded = "VG_Beheaded";
        public const string RpcBeheadFx = "VG_BeheadFx";
        /// <summary>
        /// A lowercase vg_ key, not FrenzySE's VG_Frenzy below; the two strings differ in case and
        /// suffix.
        /// </summary>
        public const string FrenzyKey = "vg_frenzy_until";
        public const string AshTierKey = "vg_ash_tier";
        /// <summary>
        /// Shares the VG_ prefix of the RPC names yet names a prefab, so the prefix alone does not
        /// mark an RPC.
        /// </summary>
        public const string AshPilePrefab = "VG_AshPile";
        /// <summary>
        /// The only value in Ids28 with neither a VG_ nor a vg_ prefix; it follows no prefix scheme
        /// and must be kept exactly as written.
        /// </summary>
        public const string VanillaTombstone = "Player_tombstone";
        public const string FrenzySE = "VG_Frenzy";
        /// <summary>
        /// LogTorpor equals CommandTorpor, and the wake and resume tags extend it as torpor_wake
        /// and torpor_resume.
        /// </summary>
        public const string LogTorpor = "torpor"; public const string LogWake = "torpor_wake"; public const string LogResume = "torpor_resume";
        public const string LogFrenzy = "frenzy";
        public const string LogBehead = "behead";
        /// <summary>
        /// Bare command words with no prefix; torpor and frenzy share their text with log tags, but
        /// each is a separate constant to change on its own.
        /// </summary>
        public const string CommandTorpor = "torpor";
        public const string CommandWake = "wake";
        public const string CommandFrenzy = "frenzy";
        // Command messages.
        public const string MsgTorporHunger = "$vg_msg_p28_torpor_hunger";
        public const string MsgTorporAdmin = "$vg_msg_p28_torpor_admin";
        /// <summary>
        /// One wake message per cause named in the suffix: timer, stake, blood and admin.
        /// </summary>
        public const string MsgWakeTimer = "$vg_msg_p28_wake_timer";
        public const string MsgWakeStake = "$vg_msg_p28_wake_stake";
        public const string MsgWakeBlood = "$vg_msg_p28_wake_blood";
        public const string MsgWakeAdmin = "$vg_msg_p28_wake_admin";
        public const string MsgResumed = "$vg_msg_p28_torpor_resumed";
        public const string MsgResumedCoffin = "$vg_msg_p28_torpor_resumed_coffin";
        /// <summary>
        /// Same suffix as CmdOnlyHelp further down but under the msg kind, so the two are distinct
        /// tokens.
        /// </summary>
        public const string MsgOnlyHelp = "$vg_msg_p28_only_help";
        public const string MsgNoInventory = "$vg_msg_p28_no_inventory";
        public const string MsgStakePulledYou = "$vg_msg_p28_stake_pulled_you";
        /// <summary>
        /// Five frenzy messages, begin, end, fed, blocked and seen, all sharing the p28_frenzy_
        /// stem.
        /// </summary>
        public const string MsgFrenzyBegin = "$vg_msg_p28_frenzy_begin";
        public const string MsgFrenzyEnd = "$vg_msg_p28_frenzy_end";
        public const string MsgFrenzyFed = "$vg_msg_p28_frenzy_fed";
        public const string MsgFrenzyBlocked = "$vg_msg_p28_frenzy_blocked";
        public const string MsgFrenzySeen = "$vg_msg_p28_frenzy_seen";
        // The status effect.
        public const string SeFrenzyName = "$vg_se_p28_frenzy";
        /// <summary>
        /// Pairs with SeFrenzyName as the effect's localized tip; both use the se kind, while the
        /// effect's own name is the FrenzySE string.
        /// </summary>
        public const string SeFrenzyTip = "$vg_se_p28_frenzy_tip";
        public const string MsgBeheaded = "$vg_msg_p28_beheaded";
        public const string MsgBeheadDone = "$vg_msg_p28_behead_done";
        public const string HoverFrenzy = "$vg_hover_p28_frenzy_tag";
        public const string HoverGiveBlood = "$vg_hover_p28_give_blood";
        public const string HoverBehead = "$vg_hover_p28_behead";
        // Command results in chat and as warnings.
        public const string CmdTorporUsage = "$vg_cmd_p28_torpor_usage";
        public const string CmdTorporDone = "$vg_cmd_p28_torpor_done";
        public const string CmdNotVampire = "$vg_cmd_p28_not_vampire";
        public const string CmdAlreadyTorpid = "$vg_cmd_p28_already_torpid";
        public const string CmdInMist = "$vg_cmd_p28_in_mist";
        public const string CmdWakeUsage = "$vg_cmd_p28_wake_usage";
        public const string CmdWakeDone = "$vg_cmd_p28_wake_done";
        public const string CmdNotTorpid = "$vg_cmd_p28_not_torpid";
        public const string CmdFrenzyUsage = "$vg_cmd_p28_frenzy_usage";
        public const string CmdFrenzyDone = "$vg_cmd_p28_frenzy_done";
        public const string CmdFrenzyHelpless = "$vg_cmd_p28_frenzy_helpless";
        public const string CmdOnlyHelp = "$vg_cmd_p28_only_help";
        /// <summary>
        /// Help entries carry s5 instead of p28, the same tag as Ids29.HelpPanel and
        /// Ids31.HelpSpawner; two constants share this line.
        /// </summary>
        public const string HelpWake = "$vg_cmd_s5_help_wake"; public const string HelpFrenzy = "$vg_cmd_s5_help_frenzy";
        public const string UiTorpor = "$vg_ui_p28_torpor"; public const string UiWake = "$vg_ui_p28_wake"; public const string UiFrenzy = "$vg_ui_p28_frenzy";
        public const string SumTorpor = "$vg_ui_p28_sum_torpor"; public const string SumWake = "$vg_ui_p28_sum_wake"; public const string SumFrenzy = "$vg_ui_p28_sum_frenzy";
        /// <summary>
        /// These use the ui kind, while CmdNotTorpid and CmdAlreadyTorpid above are separate
        /// cmd-kind tokens for the same two states.
        /// </summary>
        public const string ReasonNotTorpid = "$vg_ui_p28_reason_not_torpid";
        public const string ReasonAlreadyTorpid = "$vg_ui_p28_reason_already_torpid";
        /// <summary>
        /// Unlike the two reasons above, this refusal uses the cmd kind.
        /// </summary>
        public const string RefuseTorpidState = "$vg_cmd_p28_refuse_state";
    }
    /// <summary>
    /// Admin panel strings: four RPC names that all start with VG_AdminPanel, one log tag, one
    /// command word and p29 tokens.
    /// </summary>
    public static class Ids29 {
        /// <summary>
        /// Blood changes have an RPC of their own, RpcPanelBlood, along with the SetBlood label and
        /// the BloodSent command token.
        /// </summary>
        public const string RpcPanelOpen = "VG_AdminPanelOpen";
        public const string RpcPanelAction = "VG_AdminPanelAction";
        public const string RpcPanelResult = "VG_AdminPanelResult";
        public const string RpcPanelBlood = "VG_AdminPanelBlood";
        public const string LogAdminPanel = "admin_panel";
        /// <summary>
        /// Ids31 also has a CommandWord, with the value spawner, so code must name the class to
        /// tell the two apart.
        /// </summary>
        public const string CommandWord = "panel";
        public const string CmdOpened = "$vg_cmd_p29_panel_opened";
        public const string CmdNoGui = "$vg_cmd_p29_panel_no_gui";
        public const string CmdBloodSent = "$vg_cmd_p29_blood_sent";
        public const string HelpPanel = "$vg_cmd_s5_help_panel";
        public const string UiTitle = "$vg_ui_p29_title";
        /// <summary>
        /// Eight UI labels on one line: target, clan, generation, seat, path, sire, blood and set
        /// blood.
        /// </summary>
        public const string UiTarget = "$vg_ui_p29_target"; public const string UiClan = "$vg_ui_p29_clan"; public const string UiGeneration = "$vg_ui_p29_generation"; public const string UiSeat = "$vg_ui_p29_seat"; public const string UiPath = "$vg_ui_p29_path"; public const string UiSire = "$vg_ui_p29_sire"; public const string UiBlood = "$vg_ui_p29_blood"; public const string UiSetBlood = "$vg_ui_p29_set_blood";
        /// <summary>
        /// Six button and status tokens on one line: make, apply, cure, close, waiting and the
        /// default hint.
        /// </summary>
        public const string UiMake = "$vg_ui_p29_make"; public const string UiApply = "$vg_ui_p29_apply"; public const string UiCure = "$vg_ui_p29_cure"; public const string UiClose = "$vg_ui_p29_close"; public const string UiWaiting = "$vg_ui_p29_waiting"; public const string UiHintDefault = "$vg_ui_p29_hint_default";
        public const string UiGenerationLabel = "$vg_ui_p29_generation_label";
        public const string UiSeatLabel = "$vg_ui_p29_seat_label"; public const string UiSeatLabelVacant = "$vg_ui_p29_seat_label_vacant";
        public const string UiSireAdmin = "$vg_ui_p29_sire_admin"; public const string UiSireLabel = "$vg_ui_p29_sire_label";
        public const string UiSireCurrentOffline = "$vg_ui_p29_sire_current_offline";
        public const string UiPathNone = "$vg_ui_p29_path_none";
        public const string UiPathLabel = "$vg_ui_p29_path_label";
        public const string UiPlayerMortal = "$vg_ui_p29_player_mortal";
        public const string UiPlayerUnrecorded = "$vg_ui_p29_player_unrecorded";
        public const string UiPlayerVampire = "$vg_ui_p29_player_vampire";
        public const string UiMakeNeedsMortal = "$vg_ui_p29_make_needs_mortal";
        public const string UiNeedsVampire = "$vg_ui_p29_needs_vampire";
        // Disabled-button reasons.
        public const string ReasonPickClan = "$vg_ui_p29_reason_pick_clan";
        /// <summary>
        /// Disabled-button reasons stay under the ui kind, while the Refuse tokens further down use
        /// cmd.
        /// </summary>
        public const string ReasonNoFounderSeat = "$vg_ui_p29_reason_no_founder_seat";
        public const string ReasonFounderTaken = "$vg_ui_p29_reason_founder_taken";
        public const string ReasonNoFreeSeat = "$vg_ui_p29_reason_no_free_seat";
        public const string ReasonSeatHeld = "$vg_ui_p29_reason_seat_held";
        public const string ReasonSireOtherClan = "$vg_ui_p29_reason_sire_other_clan";
        public const string ReasonSireNotStronger = "$vg_ui_p29_reason_sire_not_stronger";
        // Compact row summaries.
        public const string SumMake = "$vg_ui_p29_sum_make"; public const string SumApply = "$vg_ui_p29_sum_apply"; public const string SumCure = "$vg_ui_p29_sum_cure"; public const string SumSeat = "$vg_ui_p29_sum_seat"; public const string SumPath = "$vg_ui_p29_sum_path"; public const string SumNoPath = "$vg_ui_p29_sum_no_path"; public const string SumSire = "$vg_ui_p29_sum_sire"; public const string SumBlood = "$vg_ui_p29_sum_blood";
        // Applied results.
        public const string DoneMake = "$vg_cmd_p29_done_make"; public const string DoneApply = "$vg_cmd_p29_done_apply"; public const string DoneCure = "$vg_cmd_p29_done_cure"; public const string PartlyDone = "$vg_cmd_p29_partly_done";
        // Refusals, shared by the panel and the commands.
        public const string RefuseNotAdmin = "$vg_cmd_p29_refuse_not_admin"; public const string RefuseNoTarget = "$vg_cmd_p29_refuse_no_target"; public const string RefuseOffline = "$vg_cmd_p29_refuse_offline";
        /// <summary>
        /// The refusals run on over this line and the next, five and six tokens, each under
        /// $vg_cmd_p29_refuse_.
        /// </summary>
        public const string RefuseMakeVampire = "$vg_cmd_p29_refuse_make_vampire"; public const string RefuseMakeVampirizm = "$vg_cmd_p29_refuse_make_vampirizm"; public const string RefuseNeedsVampire = "$vg_cmd_p29_refuse_needs_vampire"; public const string RefuseClan = "$vg_cmd_p29_refuse_clan"; public const string RefuseGeneration = "$vg_cmd_p29_refuse_generation";
        public const string RefuseSeat = "$vg_cmd_p29_refuse_seat"; public const string RefuseSire = "$vg_cmd_p29_refuse_sire"; public const string RefusePath = "$vg_cmd_p29_refuse_path"; public const string RefuseBlood = "$vg_cmd_p29_refuse_blood"; public const string RefuseNothing = "$vg_cmd_p29_refuse_nothing"; public const string RefuseFailed = "$vg_cmd_p29_refuse_failed";
    }
    /// <summary>
    /// Three strings: a lowercase vg_ key ending in until, and two hover tokens tagged p30.
    /// </summary>
    public static class Ids30 {
        public const string EmptyPileUntilKey = "vg_ash_empty_until";
        public const string HoverPullStake = "$vg_hover_p30_pull_stake";
        public const string HoverDrag = "$vg_hover_p30_drag";
    }
    /// <summary>
    /// Spawner strings: lowercase keys under vg_sp_, one RPC, a command word and a log tag that
    /// share the text spawner, and p31 tokens.
    /// </summary>
    public static class Ids31 {
        public const string SpawnerBuilderKey = "vg_sp_builder";
        public const string SpawnerClanKey = "vg_sp_clan";
        public const string SpawnerPlacedKey = "vg_sp_placed";
        public const string SpawnerLastRaiseKey = "vg_sp_last_raise";
        /// <summary>
        /// The r in vg_sp_rclan and vg_sp_rbuilder is all that keeps those keys apart from
        /// SpawnerClanKey and SpawnerBuilderKey.
        /// </summary>
        public const string RaisedFromUserKey = "vg_sp_from_u";
        public const string RaisedFromIdKey = "vg_sp_from_i";
        public const string RaisedClanKey = "vg_sp_rclan";
        public const string RaisedBuilderKey = "vg_sp_rbuilder";
        public const string RaisedTierKey = "vg_sp_tier";
        /// <summary>
        /// The only RPC name in Ids31; Ids32S adds one of the same shape, VG_HunterBuilders.
        /// </summary>
        public const string RpcBuilders = "VG_SpawnerBuilders";
        /// <summary>
        /// Same text as LogSpawner, but the command word and the log tag are separate constants.
        /// </summary>
        public const string CommandWord = "spawner";
        public const string LogSpawner = "spawner";
        public const string MsgNotVampire = "$vg_msg_p31_not_vampire";
        public const string MsgNoForge = "$vg_msg_p31_no_forge";
        public const string MsgLimit = "$vg_msg_p31_limit";
        public const string MsgRemovedOverLimit = "$vg_msg_p31_removed_over_limit";
        public const string HoverSpawner = "$vg_hover_p31_spawner"; public const string HoverSpawnerOff = "$vg_hover_p31_spawner_off";
        public const string CmdUsage = "$vg_cmd_p31_usage";
        public const string CmdListHead = "$vg_cmd_p31_list_head";
        public const string CmdListLine = "$vg_cmd_p31_list_line";
        public const string CmdListNone = "$vg_cmd_p31_list_none";
        public const string CmdCleared = "$vg_cmd_p31_cleared";
        public const string HelpSpawner = "$vg_cmd_s5_help_spawner";
        public const string UiSpawners = "$vg_ui_p31_spawners";
    }
    /// <summary>
    /// Extends the vg_sp_ key set of Ids31 with side, kind and count, which must not clash with the
    /// keys there, then adds golem, cairn and tamer strings.
    /// </summary>
    public static class Ids32S {
        public const string RaisedSideKey = "vg_sp_side"; public const string RaisedKindKey = "vg_sp_kind";
        // The golems, cairns and hunter forges: ZDO keys, RPCs and messages.
        public const string GolemHomeXKey = "vg_g_hx";
        /// <summary>
        /// Paired with GolemHomeXKey: the X and Z parts go under separate keys, and the class has
        /// no Y key.
        /// </summary>
        public const string GolemHomeZKey = "vg_g_hz";
        /// <summary>
        /// Under vg_sp_, like the Ids31 keys, not under the golem keys' vg_g_ prefix.
        /// </summary>
        public const string SpawnerCountKey = "vg_sp_count";
        public const string CairnDrawnKey = "vg_g_drawn";
        public const string CairnRaiseKey = "vg_g_raise";
        public const string TamerKey = "vg_tamer";
        public const string RpcHunterBuilders = "VG_HunterBuilders";
        /// <summary>
        /// Four RPC names on one line: tamer vampires, tamed, golem raise and owner set.
        /// </summary>
        public const string RpcTamerVampires = "VG_TamerVampires"; public const string RpcTamed = "VG_Tamed"; public const string RpcGolemRaise = "VG_GolemRaise"; public const string RpcOwnerSet = "VG_OwnerSet";
        public const string LogGolem = "golem";
        public const string LogTame = "tame";
        public const string MsgNotMortal = "$vg_msg_p32_not_mortal";
        public const string MsgNotOwnLand = "$vg_msg_p32_not_own_land";
        public const string MsgNotInWater = "$vg_msg_p32_not_in_water";
        public const string MsgGolemLimit = "$vg_msg_p32_golem_limit"; public const string MsgGolemRising = "$vg_msg_p32_golem_rising"; public const string MsgGolemRefused = "$vg_msg_p32_golem_refused"; public const string MsgRouteRefused = "$vg_msg_p32_route_refused";
        public const string HoverCairnDraw = "$vg_hover_p32_cairn_draw"; public const string HoverCairnRaise = "$vg_hover_p32_cairn_raise"; public const string HoverCairnRising = "$vg_hover_p32_cairn_rising";
        public const string HoverGolemRoute = "$vg_hover_p32_golem_route"; public const string HoverHunterSpawner = "$vg_hover_p32_hunter_spawner"; public const string HoverNightOnly = "$vg_hover_p32_night_only";
    }
    /// <summary>
    /// Two den strings, a hover token and a too-far route message, both tagged p35.
    /// </summary>
    public static class Ids35 {
        public const string HoverDenDraw = "$vg_hover_p35_den_draw";
        public const string MsgTooFarDen = "$vg_msg_p35_route_too_far_den";
    }
    /// <summary>
    /// Two input routes; Feed comes first, so it is the default value.
    /// </summary>
    public enum InputRoute { Feed, Embrace }
    /// <summary>
    /// Two messages for a refused or a removed class; the tokens use a legends tag instead of a p
    /// number.
    /// </summary>
    public static class LegendsText {
        public const string ClassRefused = "$vg_msg_legends_class_refused";
        public const string ClassRemoved = "$vg_msg_legends_class_removed";
    }
}
