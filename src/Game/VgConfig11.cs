/*
 * Binds the admin-only settings for the humans' warning bell: its recipe, detection radius,
 * cooldown and whether invisible vampires trigger it. Callers read the ConfigEntry fields directly
 * after Bind.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    internal static class VgConfig11
    {
        internal static ConfigEntry<string> WarningBellRecipe;
        internal static ConfigEntry<float> BellRadius;
        internal static ConfigEntry<float> BellCooldownSeconds;
        internal static ConfigEntry<bool> BellDetectsInvisible;

        internal static void Bind(ConfigFile cfg)
        {
            // Recipe text in item:amount pairs separated by commas.
            WarningBellRecipe = cfg.Bind("Items", "WarningBellRecipe", "Bronze:5,Wood:4",
                Admin("Warning bell recipe (Hammer, near a workbench; humans only). item:amount, comma separated."));

            // Radius range 5 to 500 metres. The cooldown below ranges from 1 to 3600 seconds.
            BellRadius = cfg.Bind("Bell", "Radius", 100f,
                Admin("A warning bell rings when a vampire player comes within this many metres.",
                    new AcceptableValueRange<float>(5f, 500f)));
            BellCooldownSeconds = cfg.Bind("Bell", "CooldownSeconds", 30f,
                Admin("A warning bell rings at most once per this many seconds.",
                    new AcceptableValueRange<float>(1f, 3600f)));
            BellDetectsInvisible = cfg.Bind("Bell", "DetectsInvisible", true,
                Admin("Vampires in Mist or Vampirizm invisibility still trigger warning bells."));
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
