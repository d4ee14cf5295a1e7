/*
 * Binds the server's backup retention count in [Backup] and exposes it through KeepValue.
 * KeepValue reads 14, the bound default, while Bind has not run yet.
 */
using ZaltaVel.Logic;
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-22: how many backups of the world's generation register the server keeps.
    internal static class VgConfig22B
    {
        internal static ConfigEntry<int> Keep;

        internal static void Bind(ConfigFile cfg)
        {
            // The range runs from 1 to 1000, so at least one backup is always kept.
            Keep = cfg.Bind("Backup", "Keep", 14,
                new ConfigDescription("P-VAMP-22 S15: how many backups of the generation register (\"<world>.vampgen.backup-YYYYMMDD-HHMMSS.json\", next to the world's register file) the server keeps; older ones are deleted. Backups are made before every save-format migration, once per real day while the server runs, by \"vg backup\" and before \"vg restore\". Server only.", new AcceptableValueRange<int>(1, 1000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static int KeepValue => Keep != null ? Keep.Value : 14;
    }
}
