/*
 * Binds the [Paths], [Eir], [BloodGift], [Keys] and [GraveBrew] entries, and turns the
 * per-generation path-strength text into a float array on demand. StrengthTable re-parses only
 * when the entry's text differs from the text it last parsed. Repeated reads therefore reuse one
 * array, and an edit is picked up on the next read without needing any event. Only the Eir altar
 * and Grave brew recipe entries get change handlers, and both raise RecipesChanged.
 */
using ZaltaVel.Logic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZaltaVel.Game
{
    // P-VAMP-24 B2/B3: the path-strength table ([Paths], Logic/Paths24Rules) and the mechanics' own configs
    // (Surtr heal, Eir altar, Blood Gift, Grave brew).
    internal static class VgConfig24B
    {
        /// <summary>
        /// Holds the table as text. Its default is produced by formatting the built-in strength
        /// array.
        /// </summary>
        internal static ConfigEntry<string> StrengthByGeneration;
        /// <summary>
        /// A percent, like the table values. It defaults to 100 and may go up to 1000, so a seat
        /// path can be set above full strength.
        /// </summary>
        internal static ConfigEntry<float> SeatPathStrength;
        internal static ConfigEntry<float> SwitchCooldownHours;
        internal static ConfigEntry<float> FounderSwitchCooldownHours;
        internal static ConfigEntry<float> AltarRange;
        /// <summary>
        /// Three independent switches, one each for the damage, the heals and the status-effect
        /// stats that path strength scales.
        /// </summary>
        internal static ConfigEntry<bool> ScaleDamage;
        internal static ConfigEntry<bool> ScaleHealing;
        internal static ConfigEntry<bool> ScaleEffects;
        internal static ConfigEntry<float> DrainHealPercent;
        internal static ConfigEntry<bool> SurtrDrainNeedsDrainBlood;
        internal static ConfigEntry<bool> EirAltarEnabled;
        internal static ConfigEntry<string> EirAltarRecipe;
        internal static ConfigEntry<bool> BloodGiftEnabled;
        /// <summary>
        /// The four Blood Gift numbers are blood spent, health healed, seconds between gifts and
        /// reach in metres. Only the reach has a lower bound above 0 (1 metre).
        /// </summary>
        internal static ConfigEntry<float> BloodGiftCost;
        internal static ConfigEntry<float> BloodGiftHeal;
        internal static ConfigEntry<float> BloodGiftCooldownSeconds;
        internal static ConfigEntry<float> BloodGiftRange;
        internal static ConfigEntry<KeyCode> BloodGiftKey;
        internal static ConfigEntry<string> GraveBrewRecipe;
        /// <summary>
        /// Grave brew effects depend on the drinker: health back for a vampire, poison damage over
        /// time for a mortal.
        /// </summary>
        internal static ConfigEntry<float> GraveBrewVampireHeal;
        internal static ConfigEntry<float> GraveBrewMortalPoison;

        /// <summary>
        /// Together with _table this forms the cache: the text that was last parsed and the array
        /// it produced.
        /// </summary>
        private static string _tableText;
        private static float[] _table;

        // The strength table, cached on the config text.
        internal static float[] StrengthTable
        {
            // Before Bind the entry is null, so text is null. The first read still parses once,
            // because _table is null. Later reads parse again only when the text changes, and the
            // string comparison is by value, so re-saving identical text reuses the cached array.
            get
            {
                var text = StrengthByGeneration != null ? StrengthByGeneration.Value : null;
                if (_table == null || text != _tableText)
                {
                    _tableText = text;
                    // Passes the built-in strength array to the parser along with the text.
                    _table = GenTable.Parse(text, Paths24Rules.DefaultStrength(), null);
                }
                return _table;
            }
        }

        /// <summary>
        /// Falls back to 100 percent, the bound default, until Bind has run.
        /// </summary>
        internal static float SeatPercent => SeatPathStrength != null ? SeatPathStrength.Value : 100f;

        internal static void Bind(ConfigFile cfg)
        {
            StrengthByGeneration = cfg.Bind("Paths", "StrengthByGeneration", GenTable.Format(Paths24Rules.DefaultStrength()),
                Admin("P-VAMP-24 B2/B3: strength of a vampire's demigod path, in percent of NorseDemigods' full strength, per generation, as gen=value pairs (Robin: 50 at the 12th rising by 5 per generation to 90 at the 4th; 3rd generation: 90 for paths other than the own seat path; 2nd: 100). The 13th gets 40. Scales the damage and healing of NorseDemigods abilities and the stats of its status effects on the vampire (see LIMITS.md for what cannot be scaled)."));
            SeatPathStrength = cfg.Bind("Paths", "SeatPathStrength", 100f,
                Admin("P-VAMP-24 B2: strength in percent of a 3rd-generation seat holder's OWN seat path (Robin: 100). Only while they hold the seat; whoever takes the seat (boss drain, diablerie) gets the seat's path.", new AcceptableValueRange<float>(0f, 1000f)));
            // Ordinary vampires wait this many in-game hours between switches. The founders use
            // FounderSwitchCooldownHours, whose default is only 1 hour.
            SwitchCooldownHours = cfg.Bind("Paths", "SwitchCooldownHours", 24f,
                Admin("P-VAMP-24 B2: in-game hours (one in-game day = 24) a vampire must wait after choosing a demigod path at a blood altar before switching again. The first choice of a life has no wait.", new AcceptableValueRange<float>(0f, 10000f)));
            FounderSwitchCooldownHours = cfg.Bind("Paths", "FounderSwitchCooldownHours", 1f,
                Admin("P-VAMP-24 B2: in-game hours the 2nd generation (Enoch, Irad, Zillah) waits between switches; they switch anywhere, not only at a blood altar.", new AcceptableValueRange<float>(0f, 10000f)));
            AltarRange = cfg.Bind("Paths", "AltarRange", 6f,
                Admin("P-VAMP-24 B2: a vampire chooses or switches a demigod path only within this many metres of a Vampirizm blood altar ([Gear] BloodAltarPrefab). The server checks it.", new AcceptableValueRange<float>(1f, 50f)));
            ScaleDamage = cfg.Bind("Paths", "ScaleDamage", true,
                Admin("P-VAMP-24 B3: scale the damage of a vampire's NorseDemigods ability hits by their path strength (the hit is found by name at runtime: see LIMITS.md)."));
            ScaleHealing = cfg.Bind("Paths", "ScaleHealing", true,
                Admin("P-VAMP-24 B3: scale the heals NorseDemigods makes for a vampire by their path strength."));
            ScaleEffects = cfg.Bind("Paths", "ScaleEffects", true,
                Admin("P-VAMP-24 B3: scale the stat bonuses (regeneration, damage, armour, speed, carry weight) of NorseDemigods status effects on a vampire by their path strength."));
            // Stored as a percent of the damage dealt, so 100 heals as much as a hit dealt and 50
            // heals half; 0 turns it off.
            DrainHealPercent = cfg.Bind("Paths", "DrainHealPercent", 100f,
                Admin("P-VAMP-24 B5 S2: Hel's death powers and Surtr's blood drain heal the vampire who uses them by this percent of the damage their hits deal (0 = off).", new AcceptableValueRange<float>(0f, 1000f)));
            SurtrDrainNeedsDrainBlood = cfg.Bind("Paths", "SurtrDrainNeedsDrainBlood", true,
                Admin("P-VAMP-24 B5 S2: true = a Surtr vampire heals from their ability hits only while Surtr's Drain Blood is active (its status effect found by name); false = from every Surtr ability hit. If Drain Blood's effect is not found at runtime, every Surtr ability hit counts."));
            EirAltarEnabled = cfg.Bind("Eir", "AltarEnabled", true,
                Admin("P-VAMP-24 B4: mortals may receive NorseDemigods' Eir at an Eir altar (a Hammer piece, mortals only). false = the altar refuses everyone (existing Eir paths stay)."));
            // Both recipes here, Eir altar and Grave brew, are stored as plain Item:Amount text.
            // This class does not parse them.
            EirAltarRecipe = cfg.Bind("Eir", "AltarRecipe", "Stone:20,Resin:10,Dandelion:5",
                Admin("P-VAMP-24 B4: Hammer cost of the Eir altar, as Item:Amount pairs (vanilla prefab names). Needs a workbench nearby."));
            BloodGiftEnabled = cfg.Bind("BloodGift", "Enabled", true,
                Admin("P-VAMP-24 B5 S3: vampires may give some of their own blood to heal another vampire (key [Keys] BloodGift)."));
            BloodGiftCost = cfg.Bind("BloodGift", "BloodCost", 20f,
                Admin("P-VAMP-24 B5 S3: Vampirizm blood the giver spends on one Blood Gift.", new AcceptableValueRange<float>(0f, 1000f)));
            BloodGiftHeal = cfg.Bind("BloodGift", "HealAmount", 50f,
                Admin("P-VAMP-24 B5 S3: health one Blood Gift heals on the other vampire.", new AcceptableValueRange<float>(0f, 10000f)));
            BloodGiftCooldownSeconds = cfg.Bind("BloodGift", "CooldownSeconds", 30f,
                Admin("P-VAMP-24 B5 S3: seconds between two Blood Gifts of the same giver (the server keeps it).", new AcceptableValueRange<float>(0f, 3600f)));
            BloodGiftRange = cfg.Bind("BloodGift", "Range", 10f,
                Admin("P-VAMP-24 B5 S3: metres to the other vampire: the one under the crosshair, else the nearest in front of the giver.", new AcceptableValueRange<float>(1f, 50f)));
            // This is the only entry in the class bound with a plain string description, so it
            // carries no admin flag and no range.
            BloodGiftKey = cfg.Bind("Keys", "BloodGift", KeyCode.H, "Key for 'Vampire: blood gift' (local). Default H (Robin's approved key map, P-VAMP-25 Part 3: Vampirizm's Invisibility moved from H to U).");
            GraveBrewRecipe = cfg.Bind("GraveBrew", "Recipe", "Bloodbag:2,BoneFragments:4,Thistle:2",
                Admin("P-VAMP-24 B5 S4: Grave brew recipe at the Blood forge (vampires only, near a blood altar), as Item:Amount pairs."));
            GraveBrewVampireHeal = cfg.Bind("GraveBrew", "VampireHeal", 60f,
                Admin("P-VAMP-24 B5 S4: health a vampire regains when drinking a Grave brew (dark healing).", new AcceptableValueRange<float>(0f, 10000f)));
            GraveBrewMortalPoison = cfg.Bind("GraveBrew", "MortalPoison", 40f,
                Admin("P-VAMP-24 B5 S4: poison damage a mortal takes (over time, vanilla poison) when drinking a Grave brew.", new AcceptableValueRange<float>(0f, 10000f)));
            // Both handlers raise the same event without saying which recipe changed, so a
            // subscriber has to read the current values. They are attached after all entries are
            // bound, so binding itself raises nothing.
            EirAltarRecipe.SettingChanged += (s, e) => { if (RecipesChanged != null) RecipesChanged(); };
            GraveBrewRecipe.SettingChanged += (s, e) => { if (RecipesChanged != null) RecipesChanged(); };
        }

        // P-VAMP-24: fires when the Eir altar or Grave brew recipe changes.
        internal static event System.Action RecipesChanged;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
