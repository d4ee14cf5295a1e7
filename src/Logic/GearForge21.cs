/*
 * Holds the Forge of Potential's result enums, two default recipe strings and its localized
 * message tokens, as constants only.
 */
namespace ZaltaVel.Logic {
    public enum ForgeOfPotentialSide { None, Vampire, Hunter }
    public enum ForgeUpgradeCheck { Ok, NotOurGear, VampiresOnly, HumansOnly, GenerationTooWeak, BelowQuality, Sealed, MissingCost } // Forge of Potential
    public enum ForgeUse { Ok, HumansRefused, NoAltar } // at the altar
    public static class Gear21PDefaults {
        /// <summary>
        /// Comma-separated Name:count pairs; HunterForgeRecipe repeats the first four and ends in
        /// VG_Garlic:20 instead of GiantBloodSack:10.
        /// </summary>
        public const string BloodForgeRecipe = "Eitr:10, BlackMarble:20, YggdrasilWood:20, Carapace:10, GiantBloodSack:10";
        public const string HunterForgeRecipe = "Eitr:10, BlackMarble:20, YggdrasilWood:20, Carapace:10, VG_Garlic:20";
    }
    public static class Gear21PText {
        /// <summary>
        /// Build and use refusals come in blood and hunter pairs, followed by the seal messages and
        /// the sealed or unsealed hover tokens.
        /// </summary>
        public const string BloodRefusedBuild = "$vg_msg_forge_pot_bloodrefusedbuild";
        public const string HunterRefusedBuild = "$vg_msg_forge_pot_hunterrefusedbuild";
        public const string BloodRefusedUse = "$vg_msg_forge_pot_bloodrefuseduse";
        public const string HunterRefusedUse = "$vg_msg_forge_pot_hunterrefuseduse";
        public const string SealBroken = "$vg_msg_forge_sealbroken";
        public const string SealAlreadyBroken = "$vg_msg_forge_sealalreadybroken";
        public const string OpenedSealed = "$vg_msg_forge_sealed";
        public const string HoverSealed = "$vg_hover_forge_sealed";
        public const string HoverUnsealed = "$vg_hover_forge_unsealed";
    }
}
