/*
 * Binds the two admin-only [Legends] entries that decide which ability hits on a vampire count as
 * holy: a comma-separated class list, and a switch for the spirit part of any ability hit. Nothing
 * here parses the list. VgConfig24C.Bind rewrites an outdated HolyClasses value in place, but only
 * if this Bind has already run, so the order of the two calls matters.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-23 Valheim Legends rules: which classes' hits are holy (the Blóðætt way - exposure, server-checked).
    internal static class VgConfig23V
    {
        /// <summary>
        /// The class list is stored as raw text. By its description, unknown names are warned about
        /// and ignored wherever the list is read.
        /// </summary>
        internal static ConfigEntry<string> HolyClasses;
        internal static ConfigEntry<bool> SpiritDamageIsHoly;

        internal static void Bind(ConfigFile cfg)
        {
            HolyClasses = cfg.Bind("Legends", "HolyClasses", "Priest, Valkyrie, Shaman",
                Admin("Valheim Legends classes whose ability hits on a vampire are holy as a whole (comma separated class names: Berserker, Druid, Metavoker, Mage, Priest, Monk, Ranger, Duelist, Enchanter, Rogue, Shaman, Valkyrie). Holy hits of a mortal caster go through Blóðætt's holy path (Holy Exposure, damage reduced by Holy resistance, server-checked) regardless of PvP and ClanWars peace, also against vampire NPCs (as spirit damage), and these classes' heals on a vampire become holy damage ([Holy] HealToDamageFactor). Weapon hits outside an ability are never holy. Unknown names are ignored with a warning. P-VAMP-24: default Priest, Valkyrie, Shaman (a file still holding the old default Priest, Valkyrie is upgraded once)."));
            // When this is true, a class that is not listed still has the spirit part of its hit
            // treated as holy. When it is false, only the classes in HolyClasses count.
            SpiritDamageIsHoly = cfg.Bind("Legends", "SpiritDamageIsHoly", true,
                Admin("Also treat the spirit part of ANY Valheim Legends ability hit on a vampire as holy (for example the Shaman's and the Monk's spirit damage); the rest of such a hit stays a normal hit under the usual PvP rules. False = only the classes in HolyClasses."));
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
