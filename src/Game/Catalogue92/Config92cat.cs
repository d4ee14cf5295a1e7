/*
 * Binds the house catalogue's one on/off setting under the HouseCatalogue section, flagged
 * admin-only for the configuration manager, and exposes its current value as On.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game.Catalogue92
{
    internal static class Config92cat
    {
        internal const string Section = "HouseCatalogue";
        internal static ConfigEntry<bool> Enabled;

        private static ConfigDescription Admin(string text)
        {
            // IsAdminOnly marks the entry as admin-only for the configuration manager's settings
            // window.
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The host's switch: off sends admins an empty catalogue and no designs.
            Enabled = cfg.Bind(Section, "Enabled", true, Admin(
                "P-VAMP-92: the admin house catalogue. Off: the server sends admins an empty catalogue "
                + "and no designs. Villages still use the same list of PlanBuild designs (Evvetia's own, "
                + "and others' only with a record in BepInEx\\config\\Zenmenia\\blueprint-permissions.json)."));
        }

        internal static bool On
        {
            // Before Bind has run, Enabled is null and On reads true, so the catalogue counts as
            // on by default.
            get { return Enabled?.Value ?? true; }
        }
    }
}
