/*
 * Binds the admin-only settings for generation tables, diablerie, PvP protection and seat
 * inactivity, and exposes them as one cached VgSettings snapshot. Bind must run before Settings is
 * first read, because Build reads each entry's Value. Any setting change or reload of the file
 * clears the cache, so the next read of Settings rebuilds it. On each rebuild the four generation
 * tables are parsed by GenTable against their defaults, and each rejected table entry is logged as
 * a warning.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class VgConfig
    {
        /// <summary>
        /// Stores the embrace rule as text; only "Refuse" and "NextFree" are accepted, and
        /// EmbraceRules.ParseRule turns the text into the rule used by VgSettings.
        /// </summary>
        internal static ConfigEntry<string> FullGenerationRuleEntry;
        /// <summary>
        /// Generation tables are kept as gen=value text, with GenTable.Format of the defaults as
        /// the initial text. They are parsed only in Build.
        /// </summary>
        internal static ConfigEntry<string> SunTable;
        internal static ConfigEntry<string> MaxHealthTable;
        internal static ConfigEntry<string> BloodCapacityTable;
        internal static ConfigEntry<string> DamagePercentTable;

        /// <summary>
        /// Plain numeric and boolean entries are copied unchanged into the snapshot.
        /// </summary>
        internal static ConfigEntry<float> DiablerieRange;
        internal static ConfigEntry<float> DiablerieChannelSeconds;
        internal static ConfigEntry<bool> TakeVictimBloodline;
        internal static ConfigEntry<float> WeakVictimBloodLossFraction;
        internal static ConfigEntry<float> StainMinutes;

        internal static ConfigEntry<bool> SpawnZoneProtectsVampires;

        internal static ConfigEntry<float> InactiveHoursOnline;
        internal static ConfigEntry<int> DemoteToGeneration;

        /// <summary>
        /// Null means stale: set by the change and reload handlers, filled lazily by Settings.
        /// </summary>
        private static VgSettings _snapshot;

        /// <summary>
        /// A snapshot of the settings. Rebuilt after a config value changes.
        /// </summary>
        internal static VgSettings Settings => _snapshot ?? (_snapshot = Build());

        /// <summary>
        /// Each entry's section and key form its identity in the config file, so renaming one
        /// starts a fresh entry at its default.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            FullGenerationRuleEntry = cfg.Bind("Conversion", "FullGenerationRule", "Refuse",
                Admin("Embrace rule when the childe's generation (sire + 1) would be 2 or 3 and that generation has no free seat. " +
                      "Refuse = the bite is refused and the human stays human. " +
                      "NextFree = the childe becomes the first weaker generation with room.",
                    new AcceptableValueList<string>("Refuse", "NextFree")));

            // Generations missing from the text fall back to GenTable's default values when
            // parsed.
            SunTable = cfg.Bind("Sun", "SunFactorByGeneration", GenTable.Format(GenTable.DefaultSun()),
                Admin("Multiplier applied to Vampirizm's sun burn intensity, per generation, as gen=value pairs. " +
                      "1 = full burn, 0 = immune. Missing generations use the default."));

            MaxHealthTable = cfg.Bind("Stats", "MaxHealthByGeneration", GenTable.Format(GenTable.DefaultMaxHealth()),
                Admin("Extra maximum health per generation (added to Vampirizm's max_health_flat bonus, on top of Blood Altar bonuses), as gen=value pairs."));

            BloodCapacityTable = cfg.Bind("Stats", "BloodCapacityByGeneration", GenTable.Format(GenTable.DefaultBloodCapacity()),
                Admin("Extra blood capacity per generation (added to Vampirizm's max_blood_flat bonus), as gen=value pairs."));

            DamagePercentTable = cfg.Bind("Stats", "DamagePercentByGeneration", GenTable.Format(GenTable.DefaultDamagePercent()),
                Admin("Extra damage in percent per generation (added to each of Vampirizm's damage_<type>_percent bonuses: " +
                      "blunt, slash, pierce, fire, frost, lightning, poison, spirit), as gen=value pairs."));

            // BepInEx's AcceptableValueRange clamps an out-of-range value into the range, here 0.5
            // to 10 metres.
            DiablerieRange = cfg.Bind("Diablerie", "Range", 2.0f,
                Admin("Maximum distance in metres between the diablerist and the torpid victim.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            DiablerieChannelSeconds = cfg.Bind("Diablerie", "ChannelSeconds", 10.0f,
                Admin("How long the diablerist must channel. Timed by the server.",
                    new AcceptableValueRange<float>(1f, 120f)));

            TakeVictimBloodline = cfg.Bind("Diablerie", "TakeVictimBloodline", false,
                Admin("If true, a diablerist who takes a stronger victim's generation also takes the victim's bloodline. " +
                      "If false, they keep their own."));

            WeakVictimBloodLossFraction = cfg.Bind("Diablerie", "WeakVictimBloodLossFraction", 0.5f,
                Admin("Fraction of current blood a diablerist loses when the victim's generation was equal or weaker.",
                    new AcceptableValueRange<float>(0f, 1f)));

            StainMinutes = cfg.Bind("Diablerie", "StainMinutes", 30.0f,
                Admin("Real-time minutes the Diablerist's Stain lasts after diablerizing an equal or weaker victim.",
                    new AcceptableValueRange<float>(0f, 1440f)));

            SpawnZoneProtectsVampires = cfg.Bind("PvP", "SpawnZoneProtectsVampires", true,
                Admin("If true, the ClanWars world-spawn safe zone still stops vampire-vs-vampire damage and diablerie (ClanWars is required since P-VAMP-25)."));

            // Range 0.1 to 100000 hours, counted against server uptime as the description states.
            InactiveHoursOnline = cfg.Bind("Seats", "InactiveHoursOnline", 50f,
                Admin("Hours of server uptime a seat holder (generation 1-3) may be offline before the seat returns to its elder.",
                    new AcceptableValueRange<float>(0.1f, 100000f)));

            DemoteToGeneration = cfg.Bind("Seats", "DemoteToGeneration", 4,
                Admin("Generation a seat holder drops to after losing the seat to inactivity (4-13).",
                    new AcceptableValueRange<int>(4, 13)));

            // Both events fire for any entry of this ConfigFile, not only those bound here, so any
            // change forces a rebuild on the next read.
            cfg.SettingChanged += (_, __) => _snapshot = null;
            cfg.ConfigReloaded += (_, __) => _snapshot = null;
        }

        /// <summary>
        /// Attaches the range (optional) and marks the entry admin-only through
        /// ConfigurationManagerAttributes.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Reads every bound entry into a new VgSettings; calling it before Bind would hit
        /// unassigned entries.
        /// </summary>
        private static VgSettings Build()
        {
            // GenTable.Parse appends a message here for each table entry it ignores instead of
            // failing the whole table.
            var issues = new List<string>();

            var settings = new VgSettings
            {
                FullGenerationRule = EmbraceRules.ParseRule(FullGenerationRuleEntry.Value),

                SunFactor = GenTable.Parse(SunTable.Value, GenTable.DefaultSun(), issues),
                MaxHealth = GenTable.Parse(MaxHealthTable.Value, GenTable.DefaultMaxHealth(), issues),
                BloodCapacity = GenTable.Parse(BloodCapacityTable.Value, GenTable.DefaultBloodCapacity(), issues),
                DamagePercent = GenTable.Parse(DamagePercentTable.Value, GenTable.DefaultDamagePercent(), issues),

                DiablerieRange = DiablerieRange.Value,
                DiablerieChannelSeconds = DiablerieChannelSeconds.Value,
                TakeVictimBloodline = TakeVictimBloodline.Value,
                WeakVictimBloodLossFraction = WeakVictimBloodLossFraction.Value,
                StainMinutes = StainMinutes.Value,

                SpawnZoneProtectsVampires = SpawnZoneProtectsVampires.Value,

                InactiveHoursOnline = InactiveHoursOnline.Value,
                DemoteToGeneration = DemoteToGeneration.Value,
            };

            // One warning per ignored entry. Because Build reruns after each change, the same bad
            // entry is reported again on every rebuild.
            foreach (var issue in issues)
            {
                ZaltaVel.Plugin.Log.LogWarning("Config table entry ignored: " + issue);
            }

            return settings;
        }
    }
}
