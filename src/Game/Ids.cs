/*
 * Gathers the string constants the plugin's features share, grouped into small static classes, so
 * each place that sends, stores, looks up or shows one of them uses the same spelling. The values
 * come in a few forms: $-prefixed localization tokens, VG_-prefixed names, lowercase vg_ keys,
 * dotted identifiers of other mods, and bare type and member names kept as text. Nothing here runs
 * or holds state; every member is a compile-time constant, so each use is replaced by the literal
 * when built.
 */
namespace ZaltaVel.Game;

/// <summary>
/// Holds a lone localization token outside the numbered groups.
/// </summary>
internal static class BuildModeRageTexts
{
    internal const string CannotStartWhileBuilding = "$vg_msg_rage_building";
}

/// <summary>
/// The Summon, Altar and Lair names here each cover Enoch, Irad and Zillah, the same three that
/// ElderIds uses for its weapon names, so the sets line up by elder name.
/// </summary>
internal static class Ids10
{
    internal const string DownedSE = "VG_Downed";
    /// <summary>
    /// Keys ending in _until follow the naming of vg_boss_torpor_until, which
    /// AdminClient26.OnBossSpawn stores on a boss's ZDO as VgState.NowTicks() plus the span in
    /// ticks; for 5 seconds it adds 5 × 10,000,000 = 50,000,000 ticks.
    /// </summary>
    internal const string DownedKey = "vg_downed_until";
    internal const string MistCooldownKey = "vg_mist_cd_until";
    internal const string RegnantOfKey = "vg_regnant_of";
    internal const string BossPhaseKey = "vg_boss_phase";
    internal const string SummonEnoch = "VG_SummonEnoch";
    internal const string SummonIrad = "VG_SummonIrad";
    internal const string SummonZillah = "VG_SummonZillah";
    internal const string AltarEnoch = "VG_Altar_Enoch";
    internal const string AltarIrad = "VG_Altar_Irad";
    internal const string AltarZillah = "VG_Altar_Zillah";
    internal const string LairEnoch = "VG_Lair_Enoch";
    internal const string LairIrad = "VG_Lair_Irad";
    internal const string LairZillah = "VG_Lair_Zillah";
    /// <summary>
    /// RPC names share the VG_ prefix with the names above, so only the Rpc in the constant's name
    /// tells them apart.
    /// </summary>
    internal const string RpcDownedLog = "VG_DownedLog";
    internal const string RpcLairVegvisir = "VG_LairVegvisir";
    internal const string RpcLairList = "VG_LairList";
    internal const string RpcDownedReviveRequest = "VG_DownedReviveRequest";
    internal const string RpcDownedRevived = "VG_DownedRevived";
    /// <summary>
    /// Another mod's identifier, given next to the two piece names that belong with it; it is
    /// lowercase and dotted, unlike this plugin's own names.
    /// </summary>
    internal const string UndercroftGuid = "gravebear.odinsundercroft";
    internal const string UndercroftPiece = "OdinsUndercroft";
    internal const string MinicroftPiece = "OdinsMinicroft";
}

internal static class Ids11
{
    internal const string NorseDemigodsGuid = "NorseDemigods";
    /// <summary>
    /// BellText holds the bell's display tokens; its name, last-ring key and the ring and ping RPC
    /// names are kept here.
    /// </summary>
    internal const string WarningBell = "VG_WarningBell";
    internal const string BellLastRingKey = "vg_bell_last_ring";
    /// <summary>
    /// RPC names here come in pairs, each reply being its request's name with Reply appended.
    /// </summary>
    internal const string RpcAltarSummon = "VG_AltarSummon";
    internal const string RpcAltarSummonReply = "VG_AltarSummonReply";
    internal const string RpcEggBreak = "VG_EggBreak";
    internal const string RpcEggBreakReply = "VG_EggBreakReply";
    internal const string RpcBondList = "VG_BondList";
    internal const string RpcDemigodPath = "VG_DemigodPath";
    internal const string RpcBellRing = "VG_BellRing";
    internal const string RpcBellPing = "VG_BellPing";
}

internal static class Ids12
{
    /// <summary>
    /// Another mod's identifier, whose second part is the namespace that the type names in Ids14A
    /// and Ids24S begin with.
    /// </summary>
    internal const string StarLevelSystemGuid = "MidnightsFX.StarLevelSystem";
    internal const string SabbatVampire = "VG_SabbatVampire";
    internal const string Hunter = "VG_Hunter";
    /// <summary>
    /// Five keys share the vg_npc_ prefix; the flee key ends in _since, unlike the _until keys
    /// elsewhere.
    /// </summary>
    internal const string NpcKindKey = "vg_npc_kind";
    internal const string NpcRaidKey = "vg_npc_raid";
    internal const string NpcBloodlineKey = "vg_npc_bloodline";
    internal const string NpcGenerationKey = "vg_npc_generation";
    internal const string NpcFleeSinceKey = "vg_npc_flee_since";
    internal const string EmbraceChoiceUntilKey = "vg_embrace_choice_until";
    internal const string RpcRaidAnnounce = "VG_RaidAnnounce";
    internal const string RpcRaidSpawn = "VG_RaidSpawn";
    internal const string RpcRaidSpawned = "VG_RaidSpawned";
    internal const string RpcEmbraceOffer = "VG_EmbraceOffer";
    internal const string RpcEmbraceChoice = "VG_EmbraceChoice";
}

/// <summary>
/// A namespace-qualified type name and a method name kept as text, so nothing here needs a
/// compile-time reference to the other mod.
/// </summary>
internal static class Ids14A
{
    internal const string SlsTerminalNetworkType = "StarLevelSystem.common.TerminalNetwork";
    internal const string SlsServerCommandMethod = "OnServerReceiveCommandRequest";
}

internal static class Ids14B
{
    internal const string RpcFed = "VG_Fed";
    internal const string RpcCureWindow = "VG_CureWindow";
    /// <summary>
    /// Shares the VG_ form and SE ending with DownedSE and FaintedSE.
    /// </summary>
    internal const string EmbraceWindowSE = "VG_EmbraceWindow";
}

internal static class Ids15C
{
    internal const string RpcBiteStart = "VG_BiteStart";
    internal const string RpcBiteHold = "VG_BiteHold";
    internal const string RpcBiteStop = "VG_BiteStop";
    internal const string RpcFeedApply = "VG_FeedApply";
    internal const string RpcFeedBlood = "VG_FeedBlood";
    internal const string FaintKey = "vg_faint_until";
    internal const string FaintedSE = "VG_Fainted";
    internal const string VzRequestBite = "RequestBite";
    /// <summary>
    /// Ids15D repeats VzBatFormKeyField and VzBloodRageKeyField with equal values, so a change to
    /// one copy must be made to the other too.
    /// </summary>
    internal const string VzBloodRageKeyField = "BloodRageKey";
    internal const string VzBatFormKeyField = "BatFormKey";
}

/// <summary>
/// Type names under one shared namespace, then member names whose constant prefix shows the type
/// they go with (Villager, Identity, Village, Marker, Server, Saga). Several values are short words
/// shared across types, such as All, Radius and ZKey, so the constant's name, not its value, says
/// which one is meant.
/// </summary>
internal static class Ids15D
{
    internal const string RpcRevealReport = "VG_RevealReport";
    internal const string RpcRevealCheck = "VG_RevealCheck";
    internal const string RpcRevealed = "VG_Revealed";
    internal const string RpcVillageList = "VG_VillageList";
    internal const string RevealedKey = "vg_revealed";
    /// <summary>
    /// Another mod's identifier; the seven type names after it all start with the same namespace.
    /// </summary>
    internal const string VikingsVillageGuid = "adrian.valheim.vikingsvillage";
    internal const string VillagerType = "VikingsVillage.Villager";
    internal const string VillageType = "VikingsVillage.Village";
    internal const string VillageMarkerType = "VikingsVillage.VillageMarker";
    internal const string IdentityType = "VikingsVillage.Identity";
    internal const string VillageServerType = "VikingsVillage.VillageServer";
    internal const string SagaType = "VikingsVillage.Saga";
    internal const string VillagerAiType = "VikingsVillage.VillagerAI";
    internal const string VillagerAiUpdateAI = "UpdateAI";
    internal const string VillagerGetHoverText = "GetHoverText";
    internal const string VillagerAll = "All";
    internal const string VillagerIsGuard = "IsGuard";
    internal const string VillagerOpenShop = "OpenShop";
    internal const string VillagerZKey = "ZKey";
    internal const string VillagerZHomeU = "ZHomeU";
    internal const string IdentityZRole = "ZRole";
    internal const string IdentityZName = "ZName";
    internal const string VillageOf = "Of";
    internal const string VillageCenter = "Center";
    internal const string VillageRadius = "Radius";
    internal const string VillageName = "Name";
    internal const string VillageStone = "Stone";
    internal const string MarkerStoneFor = "StoneFor";
    /// <summary>
    /// MarkerAll and MarkerRadius hold the same text as VillagerAll and VillageRadius but are
    /// separate constants, so changing one leaves the other as is.
    /// </summary>
    internal const string MarkerAll = "All";
    internal const string MarkerKey = "Key";
    internal const string MarkerRadius = "Radius";
    internal const string MarkerVillageName = "VillageName";
    internal const string MarkerZdo = "Zdo";
    internal const string MarkerZKey = "ZKey";
    internal const string MarkerZVName = "ZVName";
    internal const string MarkerZVRadius = "ZVRadius";
    internal const string ServerEnsureLoaded = "EnsureLoaded";
    internal const string ServerGet = "Get";
    internal const string ServerGrantRep = "GrantRep";
    internal const string ServerMarkDirty = "MarkDirty";
    internal const string ServerSendState = "SendState";
    internal const string SagaRep = "Rep";
    internal const string NdAbilityExecute = "Execute";
    internal const string NdAbilityOwner = "Owner";
    /// <summary>
    /// These two repeat the values in Ids15C under the same names.
    /// </summary>
    internal const string VzBatFormKeyField = "BatFormKey";
    internal const string VzBloodRageKeyField = "BloodRageKey";
    internal const string VzDashTryStart = "TryStart";
}

internal static class Ids16
{
    /// <summary>
    /// A request/reply pair like those in Ids11.
    /// </summary>
    internal const string RpcEmbraceBite = "VG_EmbraceBite";
    internal const string RpcEmbraceBiteReply = "VG_EmbraceBiteReply";
    internal const string CrouchAnimParam = "crouching";
}

internal static class Ids17
{
    internal const string VzBloodRageToggle = "Toggle";
    /// <summary>
    /// Member name kept as text; the leading underscore is part of the name.
    /// </summary>
    internal const string VzBloodRagePlayerField = "_player";
    internal const string VzBloodRageActive = "Active";
}

internal static class Ids18
{
    /// <summary>
    /// A localization token without the vg_ part that the plugin's own tokens carry.
    /// </summary>
    internal const string NdRunestoneItemName = "$item_demigodrunestone";
}

internal static class Ids19
{
    internal const string EpicLootGuid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Written as a type name, a comma, then an assembly name, the assembly-qualified form
    /// Type.GetType accepts; the other type names in this file carry no assembly part.
    /// </summary>
    internal const string EpicLootApiType = "EpicLoot.API, EpicLoot";
    /// <summary>
    /// The three names here carry no VG_ or vg_ prefix, unlike the plugin's own names.
    /// </summary>
    internal const string VampirizmAltarPrefab = "blood_altar";
    internal const string HunterBenchSource = "piece_workbench";
    internal const string BloodForgeSource = "forge";
}

internal static class Ids19R
{
    /// <summary>
    /// Another mod's identifier, then type names under its namespace with the member names used on
    /// each; RovWardPrefab is the one bare name among them.
    /// </summary>
    internal const string RovGuid = "com.nandor.racesofvalheim";
    /// <summary>
    /// A set/result pair named like RpcBloodSet and RpcBloodResult in Ids26S5.
    /// </summary>
    internal const string RpcRaceSet = "VG_RaceSet";
    internal const string RpcRaceResult = "VG_RaceResult";
    internal const string RovPluginType = "RacesOfValheim.RacesOfValheim";
    internal const string RovInstanceField = "Instance";
    internal const string RovShowSelectionMenu = "ShowRaceSelectionMenu";
    internal const string RovResetRace = "ResetRace";
    internal const string RovWardType = "RacesOfValheim.RaceMenuWard";
    internal const string RovWardTryPlaceAtSpawn = "TryPlaceAtSpawn";
    internal const string RovWardPrefab = "RaceMenuWard";
    internal const string RovWardBehaviourType = "RacesOfValheim.RaceMenuWardBehavior";
    internal const string RovWardInteract = "Interact";
    internal const string RovWardUseItem = "UseItem";
    internal const string RovWardUiType = "RacesOfValheim.RaceMenuWardUI";
    internal const string RovWardUiShow = "Show";
    internal const string RovResetCommandType = "RacesOfValheim.ResetRaceCommand";
    internal const string RovCommandRun = "Run";
    internal const string RovRadialType = "RacesOfValheim.RaceRadial";
    internal const string RovRaceOf = "RaceOf";
    internal const string RovClawSetType = "RacesOfValheim.RaceClawSet";
    internal const string RovGetRace = "GetRace";
}

internal static class Ids21F
{
    /// <summary>
    /// VanillaForgeLocation and ForgeLocationGroup hold the same text, and SecondForgeLocation is
    /// that text with a VG_ prefix.
    /// </summary>
    internal const string VanillaForgeLocation = "AncientUpgradeStation";
    internal const string SecondForgeLocation = "VG_AncientUpgradeStation";
    internal const string ForgeLocationGroup = "AncientUpgradeStation";
}

internal static class Ids21P
{
    internal const string ForgeOfPotentialSource = "UpgradeStation";
    internal const string ForgeOfPotentialIconSource = "forge";
    /// <summary>
    /// Each forge name comes with its $vg_piece_ token, and the sealbreaker name with an $item_
    /// token outside the vg_ set.
    /// </summary>
    internal const string BloodForgeOfPotential = "VG_BloodForgeOfPotential";
    internal const string BloodForgeOfPotentialToken = "$vg_piece_bloodforgeofpotential";
    internal const string HunterForgeOfPotential = "VG_HunterForgeOfPotential";
    internal const string HunterForgeOfPotentialToken = "$vg_piece_hunterforgeofpotential";
    internal const string SealbreakerPrefab = "DvergrKey";
    internal const string SealbreakerToken = "$item_dvergrkey";
    internal const string ZdoForgeUnsealed = "vg_forge_unsealed";
}

internal static class Ids22B
{
    /// <summary>
    /// Pieces of backup file names: the infix starts with a dot and ends with a hyphen, and the
    /// extension keeps its dot; LogBackup and HealthCategory hold the same text.
    /// </summary>
    internal const string BackupInfix = ".vampgen.backup-";
    internal const string BackupExt = ".json";
    internal const string LogRestore = "backup_restore";
    internal const string LogBackup = "backup";
    internal const string HealthCategory = "backup";
}

internal static class Ids22D
{
    /// <summary>
    /// Identifiers of two other mods.
    /// </summary>
    internal const string ZenRaidsGuid = "ZenDragon.ZenRaids";
    internal const string ExtraSlotsGuid = "shudnal.ExtraSlots";
}

internal static class Ids23A
{
    internal const string ZdoMistGrave = "vg_mist_grave";
}

internal static class Ids23V
{
    /// <summary>
    /// Another mod's identifier without dots, alongside a vg_ key named after it.
    /// </summary>
    internal const string LegendsGuid = "ValheimLegends";
    internal const string ZdoLegendsClass = "vg_legends_class";
}

internal static class Ids24A
{
    /// <summary>
    /// Three plain lowercase names with no $ prefix, next to one localization token.
    /// </summary>
    internal const string LogClanLeader = "clan_leader";
    internal const string LogClanAdmin = "clan_admin";
    internal const string LogMigration = "migration";
    internal const string TextBottomCannotEmbrace = "$vg_msg_embrace_bottom_generation";
}

internal static class Ids24B
{
    /// <summary>
    /// Three request/reply pairs; BloodGiftButton is written VgBloodGift, in a different case from
    /// the VG_ names.
    /// </summary>
    internal const string RpcPathChoose = "VG_PathChoose";
    internal const string RpcPathChooseReply = "VG_PathChooseReply";
    internal const string RpcPathState = "VG_PathState";
    internal const string RpcEirRequest = "VG_EirRequest";
    internal const string RpcEirReply = "VG_EirReply";
    internal const string RpcBloodGift = "VG_BloodGift";
    internal const string RpcBloodGiftReply = "VG_BloodGiftReply";
    internal const string EirAltarPrefab = "VG_EirAltar";
    internal const string GraveBrewPrefab = "VG_GraveBrew";
    internal const string BloodGiftButton = "VgBloodGift";
}

internal static class Ids24C
{
    /// <summary>
    /// Each pair here is a name and the same name with Hit or Note appended.
    /// </summary>
    internal const string RpcHealHarm = "VG_HealHarm";
    internal const string RpcHealHarmHit = "VG_HealHarmHit";
    internal const string RpcHealSeCaster = "VG_HealSeCaster";
    internal const string RpcHealSeCasterNote = "VG_HealSeCasterNote";
}

internal static class Ids24D
{
    internal const string RpcRaceReport = "VG_RaceReport";
    /// <summary>
    /// LogRace and LogRaceClan are plain names; the rest are localization tokens.
    /// </summary>
    internal const string LogRace = "race";
    internal const string LogRaceClan = "race_clan";
    internal const string TextRaceNotAllowed = "$vg_cmd_race_not_allowed";
    internal const string TextJoinedRaceClan = "$vg_msg_raceclan_joined";
    internal const string TextMovedToRaceClan = "$vg_msg_raceclan_moved";
    internal const string TextCuredRaceClan = "$vg_msg_raceclan_cured";
}

internal static class Ids24E
{
    internal const string RpcMistGraveRefund = "VG_MistGraveRefund";
}

internal static class Ids24S
{
    internal const string SeaLairLocation = "VG_Lair_Serpent";
    internal const string SeaAltarPrefab = "VG_SeaAltar";
    internal const string SeaLairGroup = "vg_sea_lair";
    internal const string RpcSeaSummon = "VG_SeaAltarSummon";
    internal const string RpcSeaSummonReply = "VG_SeaAltarSummonReply";
    internal const string ZdoSeaBossLevel = "vg_seaboss_level";
    internal const string AltarSource = "blackmarble_2x2x1";
    internal const string SeaIsletBlock = "VG_SeaIsletBlock";
    /// <summary>
    /// A type name and three method names kept as text, in the namespace that Ids14A's type name
    /// also starts with; the type name is kept exactly as written.
    /// </summary>
    internal const string SlsApiType = "StarLevelSystem.modules.APIReciever";
    internal const string SlsSetLevel = "SetCreatureLevel";
    internal const string SlsApplyUpdates = "ApplyCreatureUpdates";
    internal const string SlsSpawnManaged = "SetCreatureSpawnManaged";
    internal const string HildirPrefab = "Hildir";
}

internal static class Ids25C
{
    internal const string TextSeatOtherClan = "$vg_msg_seat_other_clan";
    internal const string TextBossWrongClan = "$vg_reason_boss_wrong_clan";
    internal const string TextSeatCommandWrongClan = "$vg_cmd_server_seat_wrong_clan";
    internal const string TextEmbraceNeedClan = "$vg_cmd_server_embrace_need_clan";
    /// <summary>
    /// The one plain log name among tokens drawn from the msg, reason and cmd_server groups.
    /// </summary>
    internal const string LogSeatReturnedOtherClan = "seat_returned_other_clan";
    internal const string TextSetCommandWrongClan = "$vg_cmd_server_set_wrong_clan";
}

internal static class Ids25H
{
    /// <summary>
    /// A name and the same name with Hit appended, as in Ids24C.
    /// </summary>
    internal const string RpcDarkMendNpc = "VG_DarkMendNpc";
    internal const string RpcDarkMendNpcHit = "VG_DarkMendNpcHit";
}

internal static class Ids26Fix
{
    /// <summary>
    /// Shares the $vg_cmd_s5_blood_ prefix with the tokens AdminClient26.SetBlood returns, though
    /// this one is not among those.
    /// </summary>
    internal const string TextBloodBusy = "$vg_cmd_s5_blood_busy";
}

internal static class Ids26S5
{
    internal const string RpcBossSpawn = "VG_AdminBossSpawn";
    internal const string RpcTeleport = "VG_AdminTeleport";
    internal const string RpcGiveItems = "VG_AdminGiveItems";
    internal const string RpcBloodSet = "VG_AdminBloodSet";
    /// <summary>
    /// AdminClient26.OnBloodSet sends its notice under this name through VgNet.ToServer, packed by
    /// VgNet.Pkg; it is whichever text SetBlood chose, or the failed text when that threw, the same
    /// string the client logs after VgText.Resolve.
    /// </summary>
    internal const string RpcBloodResult = "VG_AdminBloodResult";
    /// <summary>
    /// A plain log name, like those in Ids24A.
    /// </summary>
    internal const string LogAdminCommand = "admin_command";
}

internal static class Ids27H
{
    internal const string ProvokerKey = "vg_dm_provoker";
    /// <summary>
    /// Ends in _until, like the timed keys in Ids10.
    /// </summary>
    internal const string ProvokedUntilKey = "vg_dm_provoked_until";
}

internal static class Ids27N
{
    /// <summary>
    /// Three localization tokens sharing p27 in their names, one message and two command replies.
    /// </summary>
    internal const string TextNoSireReverted = "$vg_msg_p27_no_sire_reverted";
    internal const string TextSetNotVampire = "$vg_cmd_p27_set_not_vampire";
    internal const string TextSeatNotVampire = "$vg_cmd_p27_seat_not_vampire";
}
