/*
 * Binds config entries for the downed state, the three elder bosses, lair placement and the
 * vampire HUD. Callers read the ConfigEntry fields directly; there is no cached snapshot or change
 * handler here. Gameplay, boss, lair and discovery entries go through Admin and are marked
 * admin-only. The HUD display switches, scales and offsets use plain descriptions, so they are not
 * marked admin-only. Scale and Offset give each HUD element the same default and range, so the
 * four elements stay alike unless their entries are changed.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class VgConfig10
    {
        internal static ConfigEntry<float> DownedSeconds;
        internal static ConfigEntry<string> EnochSummonRecipe;
        internal static ConfigEntry<string> IradSummonRecipe;
        internal static ConfigEntry<string> ZillahSummonRecipe;
        internal static ConfigEntry<float> PhaseTwoHealthFraction;
        internal static ConfigEntry<float> EnochHealth;
        internal static ConfigEntry<float> EnochDamage;
        internal static ConfigEntry<float> IradHealth;
        internal static ConfigEntry<float> IradDamage;
        internal static ConfigEntry<float> ZillahHealth;
        internal static ConfigEntry<float> ZillahDamage;
        internal static ConfigEntry<float> LairEnochMinDistance;
        internal static ConfigEntry<float> LairZillahMinDistance;

        internal static ConfigEntry<bool> UseHud;
        internal static ConfigEntry<bool> HideVampirizmBloodBar;
        internal static ConfigEntry<bool> HideVampirizmAbilityIcons;
        internal static ConfigEntry<float> FadeAfterSeconds;
        internal static ConfigEntry<bool> RunesEnabled;
        internal static ConfigEntry<bool> StatusFrameEnabled;
        internal static ConfigEntry<bool> StatusRunesEnabled;
        internal static ConfigEntry<bool> CompassEnabled;
        internal static ConfigEntry<float> RunesScale;
        internal static ConfigEntry<float> StatusFrameScale;
        internal static ConfigEntry<float> StatusRunesScale;
        internal static ConfigEntry<float> CompassScale;
        internal static ConfigEntry<float> RunesOffsetX;
        internal static ConfigEntry<float> RunesOffsetY;
        internal static ConfigEntry<float> StatusFrameOffsetX;
        internal static ConfigEntry<float> StatusFrameOffsetY;
        internal static ConfigEntry<float> StatusRunesOffsetX;
        internal static ConfigEntry<float> StatusRunesOffsetY;
        internal static ConfigEntry<float> CompassOffsetX;
        internal static ConfigEntry<float> CompassOffsetY;

        internal static ConfigEntry<float> LairDiscoverRadius;

        internal static void Bind(ConfigFile cfg)
        {
            // Range 1 to 120 seconds.
            DownedSeconds = cfg.Bind("Downed", "Seconds", 10.0f,
                Admin("A vampire who would die (not from vampire damage, escape not blocked) lies downed this long " +
                      "before the Mist Return. During it allies can revive with blood, humans can stake, vampires can force torpor.",
                    new AcceptableValueRange<float>(1f, 120f)));

            // Recipe text in item:amount pairs separated by commas. All three elders start with
            // the same default.
            EnochSummonRecipe = cfg.Bind("Elders", "EnochSummonRecipe", "Bloodbag:10,BlackCore:2",
                Admin("Recipe of Enoch's summon item."));
            IradSummonRecipe = cfg.Bind("Elders", "IradSummonRecipe", "Bloodbag:10,BlackCore:2",
                Admin("Recipe of Irad's summon item."));
            ZillahSummonRecipe = cfg.Bind("Elders", "ZillahSummonRecipe", "Bloodbag:10,BlackCore:2",
                Admin("Recipe of Zillah's summon item."));
            // Accepted range 0.01 to 0.99, so the second form cannot start at full or at zero
            // health.
            PhaseTwoHealthFraction = cfg.Bind("Elders", "PhaseTwoHealthFraction", 0.5f,
                Admin("At this fraction of health an elder changes into its second form.", new AcceptableValueRange<float>(0.01f, 0.99f)));

            // Health and damage are taken as final values per the descriptions. Health has a floor
            // of 1, while damage may be 0.
            EnochHealth = cfg.Bind("Elders", "EnochHealth", 30000f, Admin("Enoch's health (final value, not multiplied again).", new AcceptableValueRange<float>(1f, 10000000f)));
            EnochDamage = cfg.Bind("Elders", "EnochDamage", 120f, Admin("Enoch's weapon damage (final value).", new AcceptableValueRange<float>(0f, 100000f)));
            IradHealth = cfg.Bind("Elders", "IradHealth", 30000f, Admin("Irad's health (final value).", new AcceptableValueRange<float>(1f, 10000000f)));
            IradDamage = cfg.Bind("Elders", "IradDamage", 120f, Admin("Irad's weapon damage (final value).", new AcceptableValueRange<float>(0f, 100000f)));
            ZillahHealth = cfg.Bind("Elders", "ZillahHealth", 30000f, Admin("Zillah's health (final value).", new AcceptableValueRange<float>(1f, 10000000f)));
            ZillahDamage = cfg.Bind("Elders", "ZillahDamage", 120f, Admin("Zillah's weapon damage (final value).", new AcceptableValueRange<float>(0f, 100000f)));

            // Distance from the world centre, capped at 10500.
            LairEnochMinDistance = cfg.Bind("Lairs", "VG_Lair_EnochMinDistance", 9250.0f,
                Admin("Minimum distance from the world centre for Enoch's lair (Ashlands). New worlds only.",
                    new AcceptableValueRange<float>(0f, 10500f)));
            LairZillahMinDistance = cfg.Bind("Lairs", "VG_Lair_ZillahMinDistance", 9250.0f,
                Admin("Minimum distance from the world centre for Zillah's lair (Deep North). New worlds only.",
                    new AcceptableValueRange<float>(0f, 10500f)));

            // Bound with a plain string description: no range and no admin-only mark.
            UseHud = cfg.Bind("HUD", "UseBloodaettHud", true,
                "Master switch: use the Blóðætt vampire HUD (vampires only).");
            HideVampirizmBloodBar = cfg.Bind("HUD", "HideVampirizmBloodBar", true,
                "Hide Vampirizm's own blood bar while our status frame is shown.");
            HideVampirizmAbilityIcons = cfg.Bind("HUD", "HideVampirizmAbilityIcons", true,
                "Hide Vampirizm's own ability icons while our ability runes are shown.");
            // A range without attributes, so 0.5 to 600 seconds is enforced but the entry is not
            // admin-only.
            FadeAfterSeconds = cfg.Bind("HUD", "FadeAfterSeconds", 6f,
                new ConfigDescription("The HUD fades out after this many seconds without combat, ability use or blood change.",
                    new AcceptableValueRange<float>(0.5f, 600f)));
            RunesEnabled = cfg.Bind("HUD", "RunesEnabled", true, "Show the ability runes (bottom right).");
            StatusFrameEnabled = cfg.Bind("HUD", "StatusFrameEnabled", true, "Show the status frame (bottom left).");
            StatusRunesEnabled = cfg.Bind("HUD", "StatusRunesEnabled", true, "Show the status runes.");
            CompassEnabled = cfg.Bind("HUD", "CompassEnabled", true, "Show the compass (top).");

            // Each HUD element gets its own scale entry with the shared default of 1 and range
            // 0.25 to 4.
            RunesScale = Scale(cfg, "RunesScale", "ability runes");
            StatusFrameScale = Scale(cfg, "StatusFrameScale", "status frame");
            StatusRunesScale = Scale(cfg, "StatusRunesScale", "status runes");
            CompassScale = Scale(cfg, "CompassScale", "compass");

            // Offsets default to 0 pixels. Each axis is a separate entry in the HUD section.
            RunesOffsetX = Offset(cfg, "RunesOffsetX");
            RunesOffsetY = Offset(cfg, "RunesOffsetY");
            StatusFrameOffsetX = Offset(cfg, "StatusFrameOffsetX");
            StatusFrameOffsetY = Offset(cfg, "StatusFrameOffsetY");
            StatusRunesOffsetX = Offset(cfg, "StatusRunesOffsetX");
            StatusRunesOffsetY = Offset(cfg, "StatusRunesOffsetY");
            CompassOffsetX = Offset(cfg, "CompassOffsetX");
            CompassOffsetY = Offset(cfg, "CompassOffsetY");

            // Sits in the HUD section but is still bound admin-only, with a range of 5 to 2000
            // metres.
            LairDiscoverRadius = cfg.Bind("HUD", "LairDiscoverRadius", 100f,
                Admin("A vampire lair counts as discovered once a player has been within this many metres of it (or read its Vegvisir).",
                    new AcceptableValueRange<float>(5f, 2000f)));
        }

        /// <summary>
        /// The label is inserted into the description, e.g. "compass" gives "Size of the compass.".
        /// </summary>
        private static ConfigEntry<float> Scale(ConfigFile cfg, string key, string what)
        {
            return cfg.Bind("HUD", key, 1f,
                new ConfigDescription($"Size of the {what}.",
                    new AcceptableValueRange<float>(0.25f, 4f)));
        }

        /// <summary>
        /// The key name is put into the description so each offset entry shows which element and
        /// axis it moves.
        /// </summary>
        private static ConfigEntry<float> Offset(ConfigFile cfg, string key)
        {
            return cfg.Bind("HUD", key, 0f,
                new ConfigDescription($"Position offset in pixels ({key}).",
                    new AcceptableValueRange<float>(-2000f, 2000f)));
        }

        /// <summary>
        /// Same admin-only description helper as in VgConfig, kept separate per class.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
