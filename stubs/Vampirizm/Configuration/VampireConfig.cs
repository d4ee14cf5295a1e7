// Stand-in for Vampirizm's settings: the entries it binds in its own .cfg file.
using BepInEx.Configuration;

namespace Vampirizm.Configuration
{
    public class VampireConfig
    {
        public ConfigEntry<bool> BiteConversion { get; }
        public ConfigEntry<bool> AcceptBiteConversion { get; }
        public ConfigEntry<float> WeaknessMultiplier { get; }
        public ConfigEntry<bool> SpiritDamageRule { get; }

        internal ConfigEntry<float> BloodCapacity { get; }
        internal ConfigEntry<float> SunDamagePerSecond { get; }
        internal ConfigEntry<float> TwilightSeconds { get; }
        internal ConfigEntry<float> SilverDamagePerSecond { get; }
        internal ConfigEntry<float> DrainBlood { get; }
        internal ConfigEntry<float> DrainSeconds { get; }
        internal ConfigEntry<float> DashLevel { get; }
        internal ConfigEntry<float> DashCooldown { get; }
        internal ConfigEntry<float> BloodRageLevel { get; }
        internal ConfigEntry<float> InvisibilityLevel { get; }
        internal ConfigEntry<float> InvisibilityCooldown { get; }
        internal ConfigEntry<float> BatFormLevel { get; }
        internal ConfigEntry<float> BatFormCooldown { get; }

        public VampireConfig(ConfigFile cfg)
        {
            BiteConversion = cfg.Bind("Conversion", "Bite conversion", true, "A vampire's bite can turn a human.");
            AcceptBiteConversion = cfg.Bind("Conversion", "Accept bite conversion", true, "A bitten human accepts the conversion.");
            WeaknessMultiplier = cfg.Bind("Weakness", "Weakness multiplier", 2f, "Damage multiplier of silver on a vampire.");
            SpiritDamageRule = cfg.Bind("Weakness", "Spirit damage is a weakness", true, "Spirit damage also takes the weakness multiplier.");
            BloodCapacity = cfg.Bind("Blood", "Blood capacity", 100f, "Blood a vampire can hold before bonuses.");
            SunDamagePerSecond = cfg.Bind("Sun", "Sun damage per second", 5f, "Fire damage per second of full sunlight.");
            TwilightSeconds = cfg.Bind("Sun", "Twilight seconds", 60f, "Seconds of harmless light after dawn and before dusk.");
            SilverDamagePerSecond = cfg.Bind("Weakness", "Silver contact damage per second", 2f, "Damage per second of carried silver.");
            DrainBlood = cfg.Bind("Drain", "Drain blood", 20f, "Blood one full drain gives.");
            DrainSeconds = cfg.Bind("Drain", "Drain seconds", 3f, "Seconds one drain lasts.");
            DashLevel = cfg.Bind("Abilities", "Dash level", 10f, "Vampirism level that unlocks Dash.");
            DashCooldown = cfg.Bind("Abilities", "Dash cooldown", 2f, "Seconds between dashes.");
            BloodRageLevel = cfg.Bind("Abilities", "Blood rage level", 20f, "Vampirism level that unlocks Blood Rage.");
            InvisibilityLevel = cfg.Bind("Abilities", "Invisibility level", 25f, "Vampirism level that unlocks Invisibility.");
            InvisibilityCooldown = cfg.Bind("Abilities", "Invisibility cooldown", 2f, "Seconds between uses of Invisibility.");
            BatFormLevel = cfg.Bind("Abilities", "Bat form level", 50f, "Vampirism level that unlocks Bat Form.");
            BatFormCooldown = cfg.Bind("Abilities", "Bat form cooldown", 2f, "Seconds between uses of Bat Form.");
        }

        internal static VampireConfig Current => Plugin.Instance != null ? Plugin.Instance.Settings : null;

        // A setting's value, or its default while the plug-in has not bound its settings.
        internal static float Get(System.Func<VampireConfig, ConfigEntry<float>> pick, float fallback)
        {
            VampireConfig c = Current;
            return c != null ? pick(c).Value : fallback;
        }

        internal static bool Get(System.Func<VampireConfig, ConfigEntry<bool>> pick, bool fallback)
        {
            VampireConfig c = Current;
            return c != null ? pick(c).Value : fallback;
        }
    }
}
