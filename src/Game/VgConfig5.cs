/*
 * Declares the P-VAMP-5 settings across the DayNight, BloodSense, Mist, Stake, Garlic, Holy,
 * Traders, Resist, Items and Keys sections of a BepInEx config file. All are tagged admin-only
 * except the highlight mode and the two keys. S exposes the values as a VgSettings5 snapshot,
 * built on first read, that copies the numbers and switches and parses the per-generation and gear
 * tables, logging each rejected entry. Any setting change or reload clears the snapshot so the
 * next read rebuilds it. Changes in the Items section, and every reload, also raise
 * RecipesChanged, since recipe text is not part of the snapshot.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-5 admin-configurable settings. Every value is in the normal
    /// config file, marked IsAdminOnly where it shapes server behaviour. Key
    /// bindings and the highlight mode are local preferences. The parsed
    /// snapshot is cleared on any config change or reload.
    /// </summary>
    internal static class VgConfig5
    {
        /// <summary>
        /// Day and night settings; NightShare is bounded to 0.1 through 0.9, so neither part of the
        /// cycle can be set to nothing.
        /// </summary>
        internal static ConfigEntry<bool> EqualDayNight;
        internal static ConfigEntry<float> NightShare;
        internal static ConfigEntry<bool> NightSkippable;

        /// <summary>
        /// Blood Sense settings; the range is stored as text and parsed by GenTable.Parse when the
        /// snapshot is built.
        /// </summary>
        internal static ConfigEntry<bool> BloodSenseEnabled;
        internal static ConfigEntry<string> BloodSenseRange;
        internal static ConfigEntry<float> BloodSenseActivationCost;
        internal static ConfigEntry<float> BloodSensePerMinute;
        internal static ConfigEntry<float> BloodSenseRefreshSeconds;
        internal static ConfigEntry<int> BloodSenseMaxTargets;
        /// <summary>Local display choice: Overlay (through walls) or Marker (screen box).</summary>
        internal static ConfigEntry<string> BloodSenseMode;

        internal static ConfigEntry<float> MistEscapeHealthFraction;
        internal static ConfigEntry<float> MistEscapeCooldownMinutes;
        internal static ConfigEntry<float> MistTravelSpeed;
        internal static ConfigEntry<float> MistMinTravelSeconds;
        internal static ConfigEntry<float> MistMaxTravelSeconds;
        internal static ConfigEntry<float> MistReturnHealthFraction;
        internal static ConfigEntry<bool> MistReturnKeepsInventory;
        internal static ConfigEntry<bool> MistReturnAppliesBloodPenalty;
        internal static ConfigEntry<bool> MistReturnAppliesSkillLoss;
        internal static ConfigEntry<float> MistReturnRepeatWindowSeconds;

        internal static ConfigEntry<float> StakeRange;
        internal static ConfigEntry<float> StakeHealthFraction;
        internal static ConfigEntry<float> StakeChannelSeconds;
        internal static ConfigEntry<float> StakedSunMultiplier;
        internal static ConfigEntry<float> StakeRemoveChannelSeconds;

        internal static ConfigEntry<float> GarlicBreathMinutes;
        internal static ConfigEntry<float> GarlicWreathRadius;

        internal static ConfigEntry<float> HolySplashRadius;
        internal static ConfigEntry<float> HolySplashDamage;
        internal static ConfigEntry<float> HolyExposureSeconds;
        internal static ConfigEntry<float> HolyFontRadius;
        internal static ConfigEntry<float> HolyFontDamagePerTick;
        internal static ConfigEntry<float> HolyFontTickSeconds;

        internal static ConfigEntry<bool> HaldorRefusesVampires;
        internal static ConfigEntry<bool> HaldorKeepVanillaStock;

        /// <summary>
        /// MaxReduction, BrewMinutes and BrewAmount are copied as numbers; ResistByGeneration and
        /// GearResistances are text that Build parses and may partly reject.
        /// </summary>
        internal static ConfigEntry<float> MaxReduction;
        internal static ConfigEntry<float> BrewMinutes;
        internal static ConfigEntry<float> BrewAmount;
        internal static ConfigEntry<string> ResistByGeneration;
        internal static ConfigEntry<string> GearResistances;

        /// <summary>
        /// The recipe strings are not copied into the snapshot; all seven are bound in the Items
        /// section, so a change to any of them raises RecipesChanged.
        /// </summary>
        internal static ConfigEntry<string> StakeRecipe;
        internal static ConfigEntry<string> GarlicWreathRecipe;
        internal static ConfigEntry<string> FontRecipe;
        internal static ConfigEntry<string> SunBrewRecipe;
        internal static ConfigEntry<string> GarlicBrewRecipe;
        internal static ConfigEntry<string> SilverBrewRecipe;
        internal static ConfigEntry<string> HolyBrewRecipe;

        /// <summary>
        /// Local keys, bound without the admin tag and not part of the snapshot.
        /// </summary>
        internal static ConfigEntry<KeyCode> BloodSenseKey;
        internal static ConfigEntry<KeyCode> MistEscapeKey;

        /// <summary>
        /// Cached result of Build; null means stale, and the next read of S rebuilds it, so parse
        /// warnings are logged again after each change or reload.
        /// </summary>
        private static VgSettings5 _snapshot;

        /// <summary>Parsed settings. Rebuilt lazily; cleared on any config change.</summary>
        internal static VgSettings5 S => _snapshot ?? (_snapshot = Build());

        /// <summary>Fires when a setting in the Items section changes or the config is reloaded.</summary>
        internal static event Action RecipesChanged;

        /// <summary>
        /// Must run before S is first read, because Build reads Value on every entry it copies and
        /// a null field there would fail. It also hooks the change and reload events that keep the
        /// snapshot current.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            EqualDayNight = cfg.Bind("DayNight", "EqualDayNight", true, Admin(
                "If true, night lasts as long as day in real time (see NightShare). The total cycle length is unchanged."));
            NightShare = cfg.Bind("DayNight", "NightShare", 0.5f, Admin(
                "Share of the full real-time cycle that is night when EqualDayNight is true. 0.5 = equal day and night. Vanilla is 0.3.",
                new AcceptableValueRange<float>(0.1f, 0.9f)));
            NightSkippable = cfg.Bind("DayNight", "NightSkippable", false, Admin(
                "If false, sleeping never skips the night (beds still set the spawn point and give Rested). Vampirizm's vampire day sleep still works."));

            BloodSenseEnabled = cfg.Bind("BloodSense", "Enabled", true, Admin(
                "Vampires can use Blood Sense."));
            // The default text is formatted from the same BloodSenseRules.DefaultRange table that
            // Build passes as the fallback when parsing, so the saved default and the fallback
            // agree.
            BloodSenseRange = cfg.Bind("BloodSense", "RangeByGeneration", GenTable.Format(BloodSenseRules.DefaultRange()), Admin(
                "Blood Sense range in metres per generation, as gen=value pairs."));
            BloodSenseActivationCost = cfg.Bind("BloodSense", "ActivationCost", 2f, Admin(
                "Blood spent when Blood Sense is switched on.",
                new AcceptableValueRange<float>(0f, 1000f)));
            BloodSensePerMinute = cfg.Bind("BloodSense", "BloodPerMinute", 10f, Admin(
                "Blood spent per real minute while Blood Sense is on.",
                new AcceptableValueRange<float>(0f, 1000f)));
            BloodSenseRefreshSeconds = cfg.Bind("BloodSense", "RefreshSeconds", 0.5f, Admin(
                "How often the list of highlighted targets is rebuilt.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            BloodSenseMaxTargets = cfg.Bind("BloodSense", "MaxTargets", 40, Admin(
                "Maximum number of highlighted targets (nearest first).",
                new AcceptableValueRange<int>(1, 500)));
            // Not admin-only: a plain ConfigDescription with an AcceptableValueList, so only
            // Overlay or Marker is accepted. It is not copied into the snapshot.
            BloodSenseMode = cfg.Bind("BloodSense", "HighlightMode", "Overlay", new ConfigDescription(
                "Local display choice. Overlay = targets drawn as a red silhouette on top of walls and terrain (shader 'Hidden/Internal-Colored' with ZTest Always). Marker = a red screen-space box at each target. If the overlay shader is missing the marker is used.",
                new AcceptableValueList<string>("Overlay", "Marker")));

            // At the default 0.25, by the setting's text, a vampire at 25 of 100 max health can
            // use Mist Escape and one at 26 cannot.
            MistEscapeHealthFraction = cfg.Bind("Mist", "EscapeHealthFraction", 0.25f, Admin(
                "Mist Escape is usable only at or below this fraction of max health.",
                new AcceptableValueRange<float>(0.01f, 1f)));
            MistEscapeCooldownMinutes = cfg.Bind("Mist", "EscapeCooldownMinutes", 30f, Admin(
                "Real minutes between Mist Escapes. Stored per character on the server.",
                new AcceptableValueRange<float>(0f, 10000f)));
            MistTravelSpeed = cfg.Bind("Mist", "TravelSpeed", 40f, Admin(
                "Mist travel speed in m/s (travel time = distance / speed).",
                new AcceptableValueRange<float>(1f, 10000f)));
            // Minimum and maximum travel times share the 0 to 600 range. By the TravelSpeed text,
            // a 600 m trip at the default 40 m/s takes 15 s, inside the default 5 to 30 s bounds.
            MistMinTravelSeconds = cfg.Bind("Mist", "MinTravelSeconds", 5f, Admin(
                "Shortest mist travel time.",
                new AcceptableValueRange<float>(0f, 600f)));
            MistMaxTravelSeconds = cfg.Bind("Mist", "MaxTravelSeconds", 30f, Admin(
                "Longest mist travel time.",
                new AcceptableValueRange<float>(0f, 600f)));
            MistReturnKeepsInventory = cfg.Bind("Mist", "ReturnKeepsInventory", true, Admin(
                "Mist Return (instead of death): the vampire keeps the inventory. If false, the items are left in a grave at the death spot."));
            MistReturnHealthFraction = cfg.Bind("Mist", "ReturnHealthFraction", 0.25f, Admin(
                "Health (fraction of max) after reforming from a Mist Return.",
                new AcceptableValueRange<float>(0.01f, 1f)));
            // The two return penalties are separate switches, so a Mist Return can cost blood but
            // no skills, or the reverse.
            MistReturnAppliesBloodPenalty = cfg.Bind("Mist", "ReturnAppliesBloodPenalty", true, Admin(
                "Mist Return applies Vampirizm's normal death blood penalty."));
            // Per its text, 0 turns the repeat check off; with the default 60, a vampire killed
            // again within a minute of reforming dies normally.
            MistReturnRepeatWindowSeconds = cfg.Bind("Mist", "ReturnRepeatWindowSeconds", 60f, Admin(
                "A vampire killed again within this many seconds after reforming from a Mist Return dies normally (stops an endless death loop at a lethal home, e.g. the world spawn by day). 0 = never.",
                new AcceptableValueRange<float>(0f, 3600f)));
            MistReturnAppliesSkillLoss = cfg.Bind("Mist", "ReturnAppliesSkillLoss", true, Admin(
                "Mist Return applies vanilla's skill loss on death."));

            StakeRange = cfg.Bind("Stake", "Range", 2f, Admin(
                "Maximum staking distance in metres.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            StakeHealthFraction = cfg.Bind("Stake", "HealthFraction", 0.25f, Admin(
                "A vampire can be staked at or below this fraction of max health.",
                new AcceptableValueRange<float>(0.01f, 1f)));
            StakeChannelSeconds = cfg.Bind("Stake", "ChannelSeconds", 2f, Admin(
                "Staking channel time (timed by the server).",
                new AcceptableValueRange<float>(0f, 60f)));
            StakedSunMultiplier = cfg.Bind("Stake", "StakedSunMultiplier", 5f, Admin(
                "Vampirizm's sun damage multiplier on a staked vampire.",
                new AcceptableValueRange<float>(1f, 100f)));
            StakeRemoveChannelSeconds = cfg.Bind("Stake", "RemoveChannelSeconds", 3f, Admin(
                "Channel time for another vampire to pull the stake out.",
                new AcceptableValueRange<float>(0f, 60f)));

            GarlicBreathMinutes = cfg.Bind("Garlic", "BreathMinutes", 10f, Admin(
                "Real minutes Garlic breath lasts after a human eats garlic.",
                new AcceptableValueRange<float>(0.1f, 600f)));
            GarlicWreathRadius = cfg.Bind("Garlic", "WreathRadius", 10f, Admin(
                "Garlic wreath aura radius in metres.",
                new AcceptableValueRange<float>(0.5f, 100f)));

            HolySplashRadius = cfg.Bind("Holy", "SplashRadius", 3f, Admin(
                "Holy water splash radius in metres.",
                new AcceptableValueRange<float>(0.5f, 50f)));
            HolySplashDamage = cfg.Bind("Holy", "SplashDamage", 30f, Admin(
                "Holy damage of a holy water splash (dealt as spirit damage).",
                new AcceptableValueRange<float>(0f, 10000f)));
            HolyExposureSeconds = cfg.Bind("Holy", "ExposureSeconds", 8f, Admin(
                "Holy Exposure from a holy water splash, before Holy resistance.",
                new AcceptableValueRange<float>(0f, 3600f)));
            HolyFontRadius = cfg.Bind("Holy", "FontRadius", 15f, Admin(
                "Consecrated font aura radius in metres.",
                new AcceptableValueRange<float>(0.5f, 100f)));
            HolyFontDamagePerTick = cfg.Bind("Holy", "FontDamagePerTick", 5f, Admin(
                "Holy damage per tick inside a consecrated font's aura.",
                new AcceptableValueRange<float>(0f, 10000f)));
            HolyFontTickSeconds = cfg.Bind("Holy", "FontTickSeconds", 2f, Admin(
                "Seconds between consecrated font damage ticks.",
                new AcceptableValueRange<float>(0.1f, 600f)));

            HaldorRefusesVampires = cfg.Bind("Traders", "HaldorRefusesVampires", true, Admin(
                "Haldor refuses to trade with vampires."));
            HaldorKeepVanillaStock = cfg.Bind("Traders", "HaldorKeepVanillaStock", false, Admin(
                "If false, Haldor sells only the anti-vampire stock. If true, it is added to his vanilla stock."));

            // Caps resistance reduction as a fraction from 0 to 1; per its text the default 0.9
            // means 90 %.
            MaxReduction = cfg.Bind("Resist", "MaxReduction", 0.9f, Admin(
                "Highest reduction any resistance can give (0.9 = 90 %).",
                new AcceptableValueRange<float>(0f, 1f)));
            // The default text comes from ResistRules.DefaultByGeneration, the same table Build
            // hands to ResistRules.Parse as its fallback.
            ResistByGeneration = cfg.Bind("Resist", "ByGeneration", ResistRules.Format(ResistRules.DefaultByGeneration()), Admin(
                "Resistance ratings per generation as gen=Sun/Garlic/Silver/Holy. Rating = percent reduction."));
            BrewMinutes = cfg.Bind("Resist", "BrewMinutes", 20f, Admin(
                "Real minutes a resistance brew lasts. Drinking again refreshes it.",
                new AcceptableValueRange<float>(0.1f, 600f)));
            BrewAmount = cfg.Bind("Resist", "BrewAmount", 25f, Admin(
                "Rating a resistance brew adds to its type.",
                new AcceptableValueRange<float>(0f, 100f)));
            // Parsed by ResistRules.ParseGear in Build; its rejected entries go into the same list
            // as those of the table parsers and are logged as warnings.
            GearResistances = cfg.Bind("Resist", "GearResistances", "", Admin(
                "Equipped items that add resistance, as ItemPrefab:Sun:Garlic:Silver:Holy entries separated by commas, e.g. HelmetDrake:10:0:5:0."));

            // Every entry from here down to the keys is in the Items section, so the
            // SettingChanged handler raises RecipesChanged when any of them changes.
            StakeRecipe = cfg.Bind("Items", "StakeRecipe", "Wood:4,Resin:1", Admin(
                "Wooden stake recipe at the Workbench (item:amount, comma separated)."));
            GarlicWreathRecipe = cfg.Bind("Items", "GarlicWreathRecipe", "Garlic:5,Wood:2", Admin(
                "Garlic wreath piece cost."));
            FontRecipe = cfg.Bind("Items", "FontRecipe", "Stone:10,Holy water:3", Admin(
                "Consecrated font piece cost."));
            SunBrewRecipe = cfg.Bind("Items", "SunBrewRecipe", "Resin:5,Honey:2", Admin(
                "Sun brew recipe at the Mead cauldron."));
            GarlicBrewRecipe = cfg.Bind("Items", "GarlicBrewRecipe", "Garlic:5,Honey:2", Admin(
                "Garlic brew recipe at the Mead cauldron."));
            SilverBrewRecipe = cfg.Bind("Items", "SilverBrewRecipe", "Silver:1,Honey:2", Admin(
                "Silver brew recipe at the Mead cauldron."));
            HolyBrewRecipe = cfg.Bind("Items", "HolyBrewRecipe", "Holy water:1,Honey:2", Admin(
                "Holy brew recipe at the Mead cauldron."));

            // Uses the Bind overload that takes a plain description string, so the keys carry no
            // admin tag and no range.
            BloodSenseKey = cfg.Bind("Keys", "BloodSense", KeyCode.N, "Key for 'Vampire: blood sense' (local). Default N: V is vanilla Auto-pickup.");
            MistEscapeKey = cfg.Bind("Keys", "MistEscape", KeyCode.Y, "Key for 'Vampire: mist escape' (local). Default Y: M is vanilla Map; J/K/U/O are used by RacesOfValheim.");

            // Any change drops the snapshot, not just Items changes, since most settings feed it.
            // Through the null-conditional chain, an event without a setting or definition still
            // clears the snapshot but raises no RecipesChanged.
            cfg.SettingChanged += (_, e) =>
            {
                _snapshot = null;
                if (e?.ChangedSetting?.Definition?.Section == "Items")
                    RecipesChanged?.Invoke();
            };
            // A reload may change any entry at once, so it clears the snapshot and raises
            // RecipesChanged every time, with no section check.
            cfg.ConfigReloaded += (_, __) =>
            {
                _snapshot = null;
                RecipesChanged?.Invoke();
            };
        }

        /// <summary>
        /// Same helper as in the village-site settings: text, optional range and an IsAdminOnly
        /// tag.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Reads each bound value once. The three text settings go through GenTable.Parse,
        /// ResistRules.Parse and ResistRules.ParseGear; the first two get the same default tables
        /// used for the config defaults, and all three add rejects to the shared bad list.
        /// </summary>
        private static VgSettings5 Build()
        {
            List<string> bad = new List<string>();
            var s = new VgSettings5
            {
                EqualDayNight = EqualDayNight.Value,
                NightShare = NightShare.Value,
                NightSkippable = NightSkippable.Value,

                BloodSenseEnabled = BloodSenseEnabled.Value,
                BloodSenseRange = GenTable.Parse(BloodSenseRange.Value, BloodSenseRules.DefaultRange(), bad),
                BloodSenseActivationCost = BloodSenseActivationCost.Value,
                BloodSensePerMinute = BloodSensePerMinute.Value,
                BloodSenseRefreshSeconds = BloodSenseRefreshSeconds.Value,
                BloodSenseMaxTargets = BloodSenseMaxTargets.Value,

                MistEscapeHealthFraction = MistEscapeHealthFraction.Value,
                MistEscapeCooldownMinutes = MistEscapeCooldownMinutes.Value,
                MistTravelSpeed = MistTravelSpeed.Value,
                MistMinTravelSeconds = MistMinTravelSeconds.Value,
                MistMaxTravelSeconds = MistMaxTravelSeconds.Value,
                MistReturnKeepsInventory = MistReturnKeepsInventory.Value,
                MistReturnHealthFraction = MistReturnHealthFraction.Value,
                MistReturnAppliesBloodPenalty = MistReturnAppliesBloodPenalty.Value,
                MistReturnAppliesSkillLoss = MistReturnAppliesSkillLoss.Value,

                StakeRange = StakeRange.Value,
                StakeHealthFraction = StakeHealthFraction.Value,
                StakeChannelSeconds = StakeChannelSeconds.Value,
                StakedSunMultiplier = StakedSunMultiplier.Value,
                StakeRemoveChannelSeconds = StakeRemoveChannelSeconds.Value,

                GarlicBreathMinutes = GarlicBreathMinutes.Value,
                GarlicWreathRadius = GarlicWreathRadius.Value,

                HolySplashRadius = HolySplashRadius.Value,
                HolySplashDamage = HolySplashDamage.Value,
                HolyExposureSeconds = HolyExposureSeconds.Value,
                HolyFontRadius = HolyFontRadius.Value,
                HolyFontDamagePerTick = HolyFontDamagePerTick.Value,
                HolyFontTickSeconds = HolyFontTickSeconds.Value,

                HaldorRefusesVampires = HaldorRefusesVampires.Value,
                HaldorKeepVanillaStock = HaldorKeepVanillaStock.Value,

                MaxReduction = MaxReduction.Value,
                ResistByGeneration = ResistRules.Parse(ResistByGeneration.Value, ResistRules.DefaultByGeneration(), bad),
                BrewMinutes = BrewMinutes.Value,
                BrewAmount = BrewAmount.Value,
                GearResistances = ResistRules.ParseGear(GearResistances.Value, bad),
            };
            // Logged only after all parsing, one warning per rejected entry; because S caches the
            // result, each rejected entry is logged once per rebuild, not on every read.
            foreach (string entry in bad)
                Plugin.Log.LogWarning("Config entry ignored: " + entry);
            return s;
        }
    }
}
