/*
 * Binds the single admin-only Raids toggle AllowAdminEvents, which stays null until Bind runs; its
 * description ties it to DisableVanillaRaids.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-24 A7/A8 (0.19.0): the console event path under DisableVanillaRaids.
    internal static class VgConfig13
    {
        internal static ConfigEntry<bool> AllowAdminEvents;

        internal static void Bind(ConfigFile cfg)
        {
            AllowAdminEvents = cfg.Bind("Raids", "AllowAdminEvents", true, Admin("While DisableVanillaRaids is on, admins may still start events by hand with the console commands event and randomevent (and StarLevelSystem's sls-raid-spawn). Automatic random events stay blocked."));
        }

        /// <summary>
        /// Same admin-only description helper as in the other config classes; a null range leaves
        /// the value unrestricted.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
