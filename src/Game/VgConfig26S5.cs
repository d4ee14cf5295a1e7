/*
 * Registers the two admin-only item lists handed out by the vampire and hunter testkit commands;
 * their defaults come from AdminTools26 when Bind runs.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-26 S5: <c>vg testkit vampire|hunter</c>. Lists are
    /// "Prefab:Amount" entries separated by commas (a prefab alone = 1).
    /// </summary>
    internal static class VgConfig26S5
    {
        /// <summary>
        /// Raw list text; nothing in this class parses it or checks the prefab names.
        /// </summary>
        internal static ConfigEntry<string> TestkitVampire;
        internal static ConfigEntry<string> TestkitHunter;

        internal static void Bind(ConfigFile cfg)
        {
            // The default is computed once at bind time, and BepInEx keeps a value already saved
            // in the file, so a changed built-in kit only shows up where no value is saved yet.
            TestkitVampire = cfg.Bind("AdminTools", "TestkitVampire", AdminTools26.DefaultVampireKit(),
                Admin("P-VAMP-26 S5: what 'vg testkit vampire' gives the admin, 'Prefab:Amount' entries "
                    + "separated by commas (a prefab alone = 1). Default: Grave brew, the Sealbreaker, every Battle and "
                    + "Protection idol, the vampire weapons and the vampire armour of every tier. What does not fit "
                    + "in the inventory is dropped at the admin's feet; unknown prefabs are skipped and named in the reply."));
            TestkitHunter = cfg.Bind("AdminTools", "TestkitHunter", AdminTools26.DefaultHunterKit(),
                Admin("P-VAMP-26 S5: what 'vg testkit hunter' gives the admin, 'Prefab:Amount' entries separated by "
                    + "commas (a prefab alone = 1). Default: holy water, wooden stakes, garlic, every Battle and "
                    + "Protection idol, the hunter weapons and the hunter armour of every tier. What does not fit is "
                    + "dropped at the admin's feet; unknown prefabs are skipped and named in the reply."));
        }

        /// <summary>
        /// Same admin-only helper as the other config classes; no entry here passes a range.
        /// </summary>
        private static ConfigDescription Admin(string text,
            AcceptableValueBase range = null) =>
            new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
