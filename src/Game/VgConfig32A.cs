/*
 * Binds the four admin-only settings in the AltarCaps section that AltarCaps32Game reads. Bind
 * must run before those entries are used; until then Apply leaves every boost unchanged, because
 * Enabled is null.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class VgConfig32A
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Caps;
        internal static ConfigEntry<string> PercentByGeneration;
        internal static ConfigEntry<float> SeatHolderPercent;

        /// <summary>
        /// Marks each entry admin-only for the configuration manager, with an optional range for
        /// its value.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("AltarCaps", "Enabled", true,
                Admin("P-VAMP-32 1.3: limit Vampirizm's permanent blood altar boosts by generation (Blóðætt lowers the effective value; Vampirizm's saved boosts are never changed)."));
            // This default must match the fallback text in AltarCaps32Game.Refresh. Otherwise
            // unbound and freshly bound configs would cap differently.
            Caps = cfg.Bind("AltarCaps", "Caps", "run_speed_percent=10, jump_height_percent=20, drain_damage_percent=15, unarmed_damage_percent=10, max_health_flat=16, max_stamina_flat=40, max_blood_flat=12, max_eitr_flat=20, eitr_regen_flat=1, swim_speed_percent=25, parry_bonus_percent=15, resist_blunt_percent=10, resist_slash_percent=10, resist_pierce_percent=10, resist_fire_percent=10, resist_frost_percent=10, resist_lightning_percent=10, resist_poison_percent=10, resist_spirit_percent=10, damage_blunt_percent=4, damage_slash_percent=4, damage_pierce_percent=4, damage_fire_percent=4, damage_frost_percent=4, damage_lightning_percent=4, damage_poison_percent=4, damage_spirit_percent=4",
                Admin("P-VAMP-32 1.3: the full caps (100 %), as Vampirizm stat=value pairs (the proposal in proposals\\" +
                      "P-VAMP-30-blood-altar-caps.yaml). A stat not listed is not capped."));
            // The default text is formatted from the same table that Refresh falls back to when
            // parsing.
            PercentByGeneration = cfg.Bind("AltarCaps", "PercentByGeneration",
                GenTable.Format(AltarCaps32.DefaultPercentByGeneration()),
                Admin("P-VAMP-32 1.3: share of the full caps per generation, gen=percent (25 % for the 12th-13th, " +
                      "rising evenly to 100 % for the 2nd)."));
            // The range keeps the seat holder share between 0 and 100 percent.
            SeatHolderPercent = cfg.Bind("AltarCaps", "SeatHolderPercent", 100f,
                Admin("P-VAMP-32 1.3: share of the full caps for a seat holder (or their generation's share, " +
                      "if that is more).", new AcceptableValueRange<float>(0f, 100f)));
        }
    }
}
