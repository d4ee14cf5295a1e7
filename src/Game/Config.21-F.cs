/*
 * Binds the admin-only [Gear] entries that price Forge of Potential upgrades above quality 4 and
 * switch on the second forge, and packs the two cost entries into a ForgeUpgradeSettings snapshot
 * through S. Until Bind has run, S falls back to 3 idols and exponent 2, which are the same values
 * as the bound defaults.
 */
using ZaltaVel.Logic;
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // Forge of Potential upgrades (P-VAMP-21 Part F): the cost curve of upgrading gear above quality 4, and whether a
    // second Forge of Potential - Blóðætt's own copy of the location - is added to the world (read at start-up).
    internal static class VgConfig21F
    {
        internal static ConfigEntry<int> UpgradeBaseIdols;
        internal static ConfigEntry<float> UpgradeExponent;
        internal static ConfigEntry<bool> SecondForgeOfPotential;

        internal static void Bind(ConfigFile cfg)
        {
            UpgradeBaseIdols = cfg.Bind("Gear", "ForgeUpgradeBaseIdols", 3,
                Admin("P-VAMP-21: idols for the first Forge of Potential upgrade above quality 4 (to quality 5). Level L costs this x (L-4)^ForgeUpgradeExponent idols.", new AcceptableValueRange<int>(0, 1000)));
            UpgradeExponent = cfg.Bind("Gear", "ForgeUpgradeExponent", 2f,
                Admin("P-VAMP-21: exponent of the Forge of Potential cost multiplier m = (L-4)^this; idols, the piece's base recipe and its blood/garlic line are each multiplied by m (2: x1, x4, x9, x16 for L5-L8).", new AcceptableValueRange<float>(0f, 5f)));
            SecondForgeOfPotential = cfg.Bind("Gear", "SecondForgeOfPotential", true,
                Admin("P-VAMP-21: place a second Forge of Potential (Blóðætt's own copy of the vanilla location, Mountain, same placement rules) in new worlds / unexplored areas. Read at start-up."));
        }

        /// <summary>
        /// Builds a new settings object on every read, so a caller sees a live edit of either entry
        /// the next time it reads S. By the entry text, base 3 and exponent 2 make the upgrade to
        /// level 6 cost 3 x (6-4)^2 = 12 idols.
        /// </summary>
        internal static ForgeUpgradeSettings S => new ForgeUpgradeSettings
        {
            BaseIdols = UpgradeBaseIdols != null ? UpgradeBaseIdols.Value : 3,
            Exponent = UpgradeExponent != null ? UpgradeExponent.Value : 2f,
        };

        /// <summary>
        /// Marks every entry here as admin-only for the configuration manager. The range argument
        /// is optional, so the bool entry passes none.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
