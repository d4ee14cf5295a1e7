/*
 * Holds the first-start config values for the faction gear and forge pieces, plus
 * UpgradeOldDefault, which replaces a stored value only while it still equals an old default.
 * Recipe text follows the ParseRecipe grammar of comma-separated Item:amount parts. A set line
 * joins one such recipe per piece with "|". Source rows list prefabs with commas between pieces
 * and "/" between alternatives. UpgradeOldDefault compares the trimmed value ordinally, so "
 * MaceDeepNorth/MaceNeedle " matches OldHunterMaceSource, while a case change or one edited amount
 * keeps the user's text; a null value or null old default comes back as given.
 */
namespace ZaltaVel.Logic
{
    /// Recommended first-start config values -- one place to change them.
    /// These go in as default values only.
    public static class GearDefaults
    {
        /// <summary>
        /// One armor set as four prefabs, in the same helmet, chest, legs, cape order as the rows
        /// of ArmorSourceDefaults.
        /// </summary>
        public const string RootArmorSourceDefault =
            "HelmetRoot, ArmorRootChest, ArmorRootLegs, CapeTrollHide";

        /// <summary>
        /// Four "|" segments, one recipe per piece in the order of RootArmorSourceDefault; each
        /// segment must reach ParseRecipe alone, since it splits only on ',' and ';' and a whole
        /// line would yield the item name "Bloodbag:4 | Root" with amount 10. Bloodbag is in
        /// Gear21U.AlwaysHalfRuleItems, so UpgradeLines keeps it on the half rule, e.g. Bloodbag:5
        /// gives (5+1)/2 = 3 per level.
        /// </summary>
        public const string VampireRootRecipeDefault =
            "Root:10, ElderBark:10, LeatherScraps:4, Bloodbag:4 | Root:10, ElderBark:10, DeerHide:2, Bloodbag:5 | "
            + "Root:10, ElderBark:10, DeerHide:2, Bloodbag:5 | TrollHide:10, Root:4, ElderBark:4, Bloodbag:3";

        /// <summary>
        /// The hunter counterpart, with the same pieces and base items and VG_Garlic in place of
        /// Bloodbag; VG_Garlic is also a half-rule item, so VG_Garlic:4 gets 2 per level.
        /// </summary>
        public const string HunterRootRecipeDefault =
            "Root:10, ElderBark:10, LeatherScraps:4, VG_Garlic:3 | Root:10, ElderBark:10, DeerHide:2, VG_Garlic:3 | "
            + "Root:10, ElderBark:10, DeerHide:2, VG_Garlic:4 | TrollHide:10, Root:4, ElderBark:4, VG_Garlic:3";

        /// <summary>
        /// A single recipe with no "|" segments.
        /// </summary>
        public const string HunterBenchRecipeDefault = "Wood:10, Flint:4";

        /// Earlier defaults, kept so that a config line still holding one of them
        /// can be moved to the current default.
        public const string OldDeepNorthArmorSources = "HelmetDeepNorthHeavy, ArmorDeepNorthHeavyChest, ArmorDeepNorthHeavylegs, CapeDeepNorth";
        /// <summary>
        /// "/" joins alternative prefabs for one weapon slot; these old values serve only as the
        /// oldDefault side of UpgradeOldDefault.
        /// </summary>
        public const string OldVampireClawSource = "FistDeepNorthClaw/FistFenrirClaw";
        public const string OldHunterMaceSource = "MaceDeepNorth/MaceNeedle";
        /// <summary>
        /// Same "|" layout as the current armor lines; it is matched as one whole trimmed string,
        /// so a stored value with one changed amount no longer counts as the old default.
        /// </summary>
        public const string OldVampireDeepNorthRecipes =
            "FlametalNew:14, GiantBloodSack:8 | FlametalNew:16, GiantBloodSack:10 | "
            + "FlametalNew:16, GiantBloodSack:10 | AskHide:8, GiantBloodSack:6";
        public const string OldHunterDeepNorthRecipes =
            "FlametalNew:14, Garlic:8 | FlametalNew:16, Garlic:9 | FlametalNew:16, Garlic:10 | AskHide:8, Garlic:8";
        public const string OldVampireClawRecipe = "FlametalNew:12, GiantBloodSack:10";
        public const string OldHunterMaceRecipe = "FlametalNew:12, Silver:10, Garlic:6";

        public const string BloodForgeRecipeDefault = "Stone:10, Wood:10, Bloodbag:2";

        /// Returns the new default when the value (trimmed) still equals the old
        /// default exactly; any other value is returned unchanged.
        public static string UpgradeOldDefault(string value, string oldDefault, string newDefault)
            => value == null || oldDefault == null || !string.Equals(value.Trim(), oldDefault, System.StringComparison.Ordinal)
                ? value : newDefault;

        /// <summary>
        /// Eight set rows of helmet, chest, legs, cape. VampireArmorRecipeDefaults and
        /// HunterArmorRecipeDefaults each also hold eight lines of four "|" segments, matching
        /// these eight rows of four pieces.
        /// </summary>
        public static readonly string[] ArmorSourceDefaults =
        {
            "HelmetLeather, ArmorLeatherChest, ArmorLeatherLegs, CapeDeerHide",
            "HelmetTrollLeather, ArmorTrollLeatherChest, ArmorTrollLeatherLegs, CapeTrollHide",
            "HelmetIron, ArmorIronChest, ArmorIronLegs, CapeTrollHide",
            "HelmetDrake, ArmorWolfChest, ArmorWolfLegs, CapeWolf",
            "HelmetPadded, ArmorPaddedCuirass, ArmorPaddedGreaves, CapeLox",
            "HelmetCarapace, ArmorCarapaceChest, ArmorCarapaceLegs, CapeFeather",
            "HelmetFlametal, ArmorFlametalChest, ArmorFlametalLegs, CapeAsh",
            "HelmetDNHeavy, ArmorDeepNorthHeavyChest, ArmorDeepNorthHeavylegs, CapeDeepNorth",
        };

        // Weapon source rows, one per weapon piece; "/" separates alternative prefabs.
        public static readonly string[] VampireWeaponSourceDefaults =
        {
            "KnifeCopper",
            "SwordSilver",
            "AtgeirHimminAfl",
            "FistGold/FistFenrirClaw",
        };

        /// <summary>
        /// Four hunter weapon rows, as many as HunterWeaponRecipeDefaults;
        /// SpearWolfFang/SpearElderbark names two alternative prefabs for one slot.
        /// </summary>
        public static readonly string[] HunterWeaponSourceDefaults =
        {
            "BowFineWood",
            "SpearWolfFang/SpearElderbark",
            "SwordMistwalker",
            "MaceGold/MaceNeedle",
        };

        // Per side, one line per armor set; "|" separates the pieces' recipes.
        public static readonly string[] VampireArmorRecipeDefaults =
        {
            "DeerHide:6, Bloodbag:1 | DeerHide:6, Bloodbag:2 | DeerHide:6, Bloodbag:2 | DeerHide:4, BoneFragments:5, Bloodbag:1",
            "TrollHide:5, BoneFragments:3, Bloodbag:2 | TrollHide:5, BoneFragments:3, Bloodbag:3 | TrollHide:5, BoneFragments:3, Bloodbag:3 | TrollHide:10, BoneFragments:10, Bloodbag:2",
            "Iron:20, Bloodbag:4 | Iron:20, Bloodbag:5 | Iron:20, Bloodbag:5 | TrollHide:10, BoneFragments:10, Bloodbag:3",
            "Silver:20, DragonTear:2, Bloodbag:5 | Silver:20, WolfPelt:5, Chain:1, Bloodbag:6 | Silver:20, WolfPelt:5, WolfFang:4, Bloodbag:6 | Silver:4, WolfPelt:6, TrophyWolf:1, Bloodbag:4",
            "Iron:10, LinenThread:15, Bloodbag:6 | Iron:10, LinenThread:20, Bloodbag:8 | Iron:10, LinenThread:15, Bloodbag:8 | LoxPelt:6, Silver:2, Bloodbag:4",
            "Carapace:16, Eitr:10, GiantBloodSack:4 | Carapace:20, Eitr:4, ScaleHide:5, GiantBloodSack:6 | Carapace:20, Eitr:4, ScaleHide:5, GiantBloodSack:6 | Feathers:10, Eitr:5, ScaleHide:5, GiantBloodSack:3",
            "FlametalNew:10, CharredBone:5, GiantBloodSack:6 | FlametalNew:12, AskHide:6, GiantBloodSack:8 | FlametalNew:12, AskHide:6, GiantBloodSack:8 | AskHide:6, FlametalNew:4, GiantBloodSack:4",
            "Gold:20, MooseHide:4, GiantBloodSack:8 | Gold:20, MooseHide:8, Leatherstraps:4, GiantBloodSack:10 | Gold:20, MooseHide:8, Leatherstraps:4, GiantBloodSack:10 | MooseHide:6, MooseSinew:2, Gold:5, GiantBloodSack:6",
        };

        /// <summary>
        /// Same layout as the vampire lines, with Garlic, and VG_Garlic in the last set, where
        /// those use Bloodbag or GiantBloodSack. Garlic is not in AlwaysHalfRuleItems, so with game
        /// lines on it takes a matching game line's per-level value; VG_Garlic stays on the half
        /// rule.
        /// </summary>
        public static readonly string[] HunterArmorRecipeDefaults =
        {
            "DeerHide:6, Garlic:1 | DeerHide:6, Garlic:1 | DeerHide:6, Garlic:2 | DeerHide:4, BoneFragments:5, Garlic:1",
            "TrollHide:5, BoneFragments:3, Garlic:2 | TrollHide:5, BoneFragments:3, Garlic:2 | TrollHide:5, BoneFragments:3, Garlic:3 | TrollHide:10, BoneFragments:10, Garlic:2",
            "Iron:20, Garlic:3 | Iron:20, Garlic:3 | Iron:20, Garlic:4 | TrollHide:10, BoneFragments:10, Garlic:3",
            "Silver:20, DragonTear:2, Garlic:3 | Silver:20, WolfPelt:5, Chain:1, Garlic:4 | Silver:20, WolfPelt:5, WolfFang:4, Garlic:5 | Silver:4, WolfPelt:6, TrophyWolf:1, Garlic:3",
            "Iron:10, LinenThread:15, Garlic:4 | Iron:10, LinenThread:20, Garlic:5 | Iron:10, LinenThread:15, Garlic:6 | LoxPelt:6, Silver:2, Garlic:4",
            "Carapace:16, Eitr:10, Garlic:5 | Carapace:20, Eitr:4, ScaleHide:5, Garlic:6 | Carapace:20, Eitr:4, ScaleHide:5, Garlic:7 | Feathers:10, Eitr:5, ScaleHide:5, Garlic:5",
            "FlametalNew:10, CharredBone:5, Garlic:6 | FlametalNew:12, AskHide:6, Garlic:7 | FlametalNew:12, AskHide:6, Garlic:8 | AskHide:6, FlametalNew:4, Garlic:6",
            "Gold:20, MooseHide:4, VG_Garlic:8 | Gold:20, MooseHide:8, Leatherstraps:4, VG_Garlic:9 | Gold:20, MooseHide:8, Leatherstraps:4, VG_Garlic:10 | MooseHide:6, MooseSinew:2, Gold:5, VG_Garlic:8",
        };

        /// <summary>
        /// One recipe per vampire weapon row, with no "|" since each weapon is a single piece.
        /// </summary>
        public static readonly string[] VampireWeaponRecipeDefaults =
        {
            "Copper:8, Wood:2, Bloodbag:2",
            "Silver:40, Wood:2, Iron:5, Bloodbag:6",
            "YggdrasilWood:10, Eitr:15, Carapace:10, GiantBloodSack:5",
            "Gold:20, Frostwood:10, GiantBloodSack:10",
        };

        /// <summary>
        /// Hunter weapon recipes in the order of HunterWeaponSourceDefaults; only the last uses
        /// VG_Garlic instead of Garlic.
        /// </summary>
        public static readonly string[] HunterWeaponRecipeDefaults =
        {
            "Wood:10, Copper:4, Silver:1, Garlic:2",
            "Wood:10, Silver:10, WolfFang:4, Garlic:3",
            "YggdrasilWood:5, Eitr:15, Silver:10, Garlic:4",
            "Gold:20, Frostwood:10, VG_Garlic:6",
        };
    }
}
