using System.Linq;
using ZaltaVel.Logic;
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-21: the Hammer costs of the Blood forge and Hunter's bench extensions, and how the upgrade materials of
    // vampire and hunter gear are calculated.
    internal static class VgConfig21U
    {
        // the six Blood forge extension pieces (and the four Hunter's bench ones) each have their Hammer cost as a
        // config entry; the defaults are Gear21U's arrays.
        internal static readonly ConfigEntry<string>[] BloodForgeExtRecipe = new ConfigEntry<string>[6];
        /// <summary>
        /// Both arrays must hold at least as many slots as the loops below fill (6 and 4).
        /// Gear21U's default arrays need at least as many items, or Bind indexes past them.
        /// </summary>
        internal static readonly ConfigEntry<string>[] HunterBenchExtRecipe = new ConfigEntry<string>[4];
        internal static ConfigEntry<bool> UpgradeCostFromVanilla;

        internal static void Bind(ConfigFile cfg)
        {
            const string forgeExtText = "Hammer cost of this Blood forge extension ([Items] format 'Item:amount, Item:amount'). Vampires only; each one raises the Blood forge's level by 1.";
            const string benchExtText = "Hammer cost of this Hunter's bench extension ([Items] format 'Item:amount, Item:amount'). Humans only; each one raises the Hunter's bench's level by 1.";
            // Keys are numbered from 1 (BloodForgeExtension1Recipe to BloodForgeExtension6Recipe).
            // Renaming them would detach the values already saved in server files.
            for (var i = 0; i < 6; i++)
                BloodForgeExtRecipe[i] = cfg.Bind("Gear", "BloodForgeExtension" + (i + 1) + "Recipe",
                    Gear21U.BloodForgeExtRecipeDefaults[i], Admin(forgeExtText));
            for (var i = 0; i < 4; i++)
                HunterBenchExtRecipe[i] = cfg.Bind("Gear", "HunterBenchExtension" + (i + 1) + "Recipe",
                    Gear21U.HunterBenchExtRecipeDefaults[i], Admin(benchExtText));
            // Per the text, a material vanilla lacks with a craft amount of 5 costs 3 per level
            // (half of 5, rounded up).
            UpgradeCostFromVanilla = cfg.Bind("Gear", "UpgradeCostFromVanilla", true,
                Admin("Upgrading vampire and hunter gear (quality 2 to 4): true = each material costs per level what the vanilla piece it was cloned from costs per level, plus that piece's upgrade-only materials; materials vanilla does not have (blood, garlic, others) cost half their craft amount per level, rounded up. false = every material costs half its craft amount per level. Quality 4 costs 4 times the per-level amount, as in vanilla."));
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
