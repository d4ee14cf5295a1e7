/*
 * Gathers the string ids the mod shares outside itself: crafting piece ids with their $-tokens,
 * effect type names, Epic Loot method names, ZDO keys and item id tables. The armor tables repeat
 * one layout, four slots per tier in Tiers order, so a position maps back to a tier and slot.
 * Changing any value changes which external item, effect or stored value is matched.
 */
namespace ZaltaVel.Logic
{
    /// <summary>
    /// String keys that reach outside the mod, kept together so a rename is one edit. In a pure-logic
    /// assembly — these are ids Epic Loot and the ZDO read, not Unity calls.
    /// </summary>
    public static class GearIds
    {
        /// <summary>
        /// Appended to a tier name in root-set ids, e.g. "Swamp" plus "Root" gives the tail of
        /// "VG_VampHelmet_SwampRoot".
        /// </summary>
        public const string RootSetSuffix = "Root";

        /// <summary>
        /// Piece id paired with its $-prefixed token on the next line; the bench below follows the
        /// same pattern.
        /// </summary>
        public const string HunterBench = "VG_HunterBench";
        public const string HunterBenchToken = "$vg_piece_hunterbench";

        public const string BloodForge = "VG_BloodForge";
        public const string BloodForgeToken = "$vg_piece_bloodforge";

        /// <summary>
        /// Same text as the HunterArmor field name below.
        /// </summary>
        public const string SilverListAllHunterArmor = "HunterArmor";

        /// <summary>
        /// Seven effect type names, all with the VG_ prefix.
        /// </summary>
        public const string EffectSunResist = "VG_SunResist";
        public const string EffectGarlicResist = "VG_GarlicResist";
        public const string EffectSilverResist = "VG_SilverResist";
        public const string EffectHolyResist = "VG_HolyResist";
        public const string EffectBonusVsVampires = "VG_BonusVsVampires";
        public const string EffectSilverStrike = "VG_SilverStrike";
        public const string EffectHolyWard = "VG_HolyWard";

        /// <summary>
        /// The same method names EpicLootBridge binds, taking 1, 1, 4, 2 and 1 parameters in this
        /// order.
        /// </summary>
        public const string ElAddMagicEffect = "AddMagicEffect";
        public const string ElGetDefinition = "GetMagicItemEffectDefinition";
        public const string ElTotalPlayerValue = "GetTotalPlayerActiveMagicEffectValue";
        public const string ElAddTooltipEditor = "AddTooltipEditor";
        public const string ElHasEndpoint = "HasEndpoint";
        public const string TooltipEditorId = "maker.example.zaltavel.gear";

        /// <summary>
        /// ZDO keys; renaming one makes values stored under the old key unreadable.
        /// </summary>
        public const string ZdoDrainReduction = "vg_gear_drain_red";
        public const string ZdoVsVampireBonus = "vg_gear_vs_vamp";
        public const string ZdoSilverStrike = "vg_gear_silver_strike";
        public const string ZdoGarlicBoost = "vg_gear_garlic_boost";
        public const string ZdoMistWard = "vg_gear_mist_ward";

        /// <summary>
        /// Eight tiers; the armor tables follow this order.
        /// </summary>
        public static readonly string[] Tiers = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };

        /// <summary>
        /// 32 ids, helmet, chest, legs and cape for each tier, so index is tier index times 4 plus
        /// slot, e.g. Swamp (2) helmet sits at 8.
        /// </summary>
        public static readonly string[] VampireArmor =
        {
            "VG_VampHelmet_Meadows", "VG_VampChest_Meadows", "VG_VampLegs_Meadows", "VG_VampCape_Meadows",
            "VG_VampHelmet_BlackForest", "VG_VampChest_BlackForest", "VG_VampLegs_BlackForest", "VG_VampCape_BlackForest",
            "VG_VampHelmet_Swamp", "VG_VampChest_Swamp", "VG_VampLegs_Swamp", "VG_VampCape_Swamp",
            "VG_VampHelmet_Mountain", "VG_VampChest_Mountain", "VG_VampLegs_Mountain", "VG_VampCape_Mountain",
            "VG_VampHelmet_Plains", "VG_VampChest_Plains", "VG_VampLegs_Plains", "VG_VampCape_Plains",
            "VG_VampHelmet_Mistlands", "VG_VampChest_Mistlands", "VG_VampLegs_Mistlands", "VG_VampCape_Mistlands",
            "VG_VampHelmet_Ashlands", "VG_VampChest_Ashlands", "VG_VampLegs_Ashlands", "VG_VampCape_Ashlands",
            "VG_VampHelmet_DeepNorth", "VG_VampChest_DeepNorth", "VG_VampLegs_DeepNorth", "VG_VampCape_DeepNorth"
        };

        /// <summary>
        /// Same layout with the Hunt prefix, entry by entry parallel to VampireArmor.
        /// </summary>
        public static readonly string[] HunterArmor =
        {
            "VG_HuntHelmet_Meadows", "VG_HuntChest_Meadows", "VG_HuntLegs_Meadows", "VG_HuntCape_Meadows",
            "VG_HuntHelmet_BlackForest", "VG_HuntChest_BlackForest", "VG_HuntLegs_BlackForest", "VG_HuntCape_BlackForest",
            "VG_HuntHelmet_Swamp", "VG_HuntChest_Swamp", "VG_HuntLegs_Swamp", "VG_HuntCape_Swamp",
            "VG_HuntHelmet_Mountain", "VG_HuntChest_Mountain", "VG_HuntLegs_Mountain", "VG_HuntCape_Mountain",
            "VG_HuntHelmet_Plains", "VG_HuntChest_Plains", "VG_HuntLegs_Plains", "VG_HuntCape_Plains",
            "VG_HuntHelmet_Mistlands", "VG_HuntChest_Mistlands", "VG_HuntLegs_Mistlands", "VG_HuntCape_Mistlands",
            "VG_HuntHelmet_Ashlands", "VG_HuntChest_Ashlands", "VG_HuntLegs_Ashlands", "VG_HuntCape_Ashlands",
            "VG_HuntHelmet_DeepNorth", "VG_HuntChest_DeepNorth", "VG_HuntLegs_DeepNorth", "VG_HuntCape_DeepNorth"
        };

        /// <summary>
        /// The four Swamp root pieces in the same slot order as the main tables.
        /// </summary>
        public static readonly string[] VampireRootArmor = { "VG_VampHelmet_SwampRoot", "VG_VampChest_SwampRoot", "VG_VampLegs_SwampRoot", "VG_VampCape_SwampRoot" };
        /// <summary>
        /// Hunter counterpart of VampireRootArmor, same slot order.
        /// </summary>
        public static readonly string[] HunterRootArmor =
        {
            "VG_HuntHelmet_SwampRoot", "VG_HuntChest_SwampRoot", "VG_HuntLegs_SwampRoot", "VG_HuntCape_SwampRoot"
        };

        /// <summary>
        /// One weapon for each of four tiers, BlackForest, Mountain, Mistlands and DeepNorth, named
        /// by tier suffix.
        /// </summary>
        public static readonly string[] VampireWeapons = { "VG_VampDagger_BlackForest", "VG_VampSword_Mountain", "VG_VampPolearm_Mistlands", "VG_VampClaw_DeepNorth" };
        /// <summary>
        /// Same four tiers in the same order as VampireWeapons.
        /// </summary>
        public static readonly string[] HunterWeapons = { "VG_HuntCrossbow_BlackForest", "VG_HuntStakeSpear_Mountain", "VG_HuntSilverSword_Mistlands", "VG_HuntHolyMace_DeepNorth" };

        /// <summary>
        /// Six rarity names.
        /// </summary>
        public static readonly string[] EpicLootRarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
    }
}
