/*
 * Binds the admin-only [Healing] factors that turn a heal across the vampire/mortal line into
 * damage, plus two [Legends] entries, and then rewrites an outdated HolyClasses value in place.
 * MortalFactor and DarkFactor return 1 before Bind, the same as the bound defaults. The rewrite
 * reads VgConfig23V.HolyClasses, so it runs only if that entry was bound first. Otherwise it is
 * skipped without a message.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-24 C4/C5/C7: what a heal does across the vampire/mortal line, which Valheim Legends effects are
    // debuffs, and Dying Light's place among Blóðætt's death hooks; Bind also upgrades the old HolyClasses default.
    internal static class VgConfig24C
    {
        internal static ConfigEntry<float> MortalHealDamageFactor;
        internal static ConfigEntry<float> DarkMendingDamageFactor;
        internal static ConfigEntry<string> DebuffEffects;
        internal static ConfigEntry<bool> DyingLightFirst;

        /// <summary>
        /// The factor multiplies the heal amount. With the default 1, a 30-point heal deals 30
        /// damage; with 0.5 it deals 15, and with 0 it deals none.
        /// </summary>
        internal static float MortalFactor => MortalHealDamageFactor != null ? MortalHealDamageFactor.Value : 1f;
        internal static float DarkFactor => DarkMendingDamageFactor != null ? DarkMendingDamageFactor.Value : 1f;

        internal static void Bind(ConfigFile cfg)
        {
            MortalHealDamageFactor = cfg.Bind("Healing", "MortalHealDamageFactor", 1f,
                Admin("P-VAMP-24 C4: a mortal's heal on a vampire that is not holy (for example a Druid's) deals this many times the heal amount as damage instead of healing (generic damage, no armour). It always lands, regardless of PvP (P-VAMP-25 2.1). Holy heals (Priest, Valkyrie, Shaman, Eir) use [Holy] HealToDamageFactor instead.", new AcceptableValueRange<float>(0f, 100f)));
            DarkMendingDamageFactor = cfg.Bind("Healing", "DarkMendingDamageFactor", 1f,
                Admin("P-VAMP-24 B5 S1 dark mending: a vampire's heal on a mortal player or a human NPC (a Vikings Village villager or a hunter; P-VAMP-25 2.2) deals this many times the heal amount as damage instead of healing (generic damage, no armour). It always lands, regardless of PvP and ClanWars peace.", new AcceptableValueRange<float>(0f, 100f)));
            // Holds the debuff list as raw comma-separated type names. Nothing here splits or
            // checks it.
            DebuffEffects = cfg.Bind("Legends", "DebuffEffects", "SE_Weaken, SE_Charm, SE_Slow",
                Admin("P-VAMP-24 C5: Valheim Legends status-effect types (comma separated type names) that are debuffs. A Legends debuff cast on ANOTHER player lands only when both have PvP on; every other Legends buff or debuff lands normally on everyone, vampires included."));
            DyingLightFirst = cfg.Bind("Legends", "DyingLightFirst", true,
                Admin("P-VAMP-24 C7: at start-up, move Valheim Legends' Dying Light (its Character.CheckDeath prefix) ahead of Blóðætt's own death hooks (the NPC Embrace choice, the downed state, Mist Return), so a Priest's Dying Light also saves them from a vampire's killing blow. Restart needed."));
            // The helper's result is compared with the stored value. The entry is written and the
            // change logged only when they differ, so an unchanged result touches nothing. Setting
            // Value raises the file's SettingChanged just as an edit would.
            if (VgConfig23V.HolyClasses != null)
            {
                var upgraded = Logic.LegendsHolyNpcRules24.UpgradeHolyClasses(VgConfig23V.HolyClasses.Value);
                if (upgraded != VgConfig23V.HolyClasses.Value)
                {
                    VgConfig23V.HolyClasses.Value = upgraded;
                    Plugin.Log.LogInfo("[Legends] HolyClasses: the P-VAMP-23 default was replaced by the P-VAMP-24 default (" + upgraded + ").");
                }
            }
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
