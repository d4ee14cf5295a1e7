/*
 * Mutable settings for the day and night cycle, blood sense, mist escape and return, stakes,
 * garlic, holy water and fonts, the trader, resistances and brewing, starting from the defaults
 * set in the field initialisers. The per-generation blood sense ranges and resistance ratings come
 * from BloodSenseRules and ResistRules defaults.
 */
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public sealed class VgSettings5
    {
        public bool NightSkippable;
        public bool HaldorKeepVanillaStock;
        public bool EqualDayNight = true;
        public float NightShare = 0.5f;
        public bool BloodSenseEnabled = true;
        /// <summary>
        /// BloodSenseRules.DefaultRange supplies the table of blood sense ranges at construction.
        /// </summary>
        public float[] BloodSenseRange = BloodSenseRules.DefaultRange();
        public float BloodSenseActivationCost = 2f;
        public float BloodSensePerMinute = 10f;
        public float BloodSenseRefreshSeconds = 0.5f;
        public int BloodSenseMaxTargets = 40;
        public float MistEscapeHealthFraction = 0.25f;
        public float MistEscapeCooldownMinutes = 30f;
        public float MistTravelSpeed = 40f;
        public float MistMinTravelSeconds = 5f;
        public float MistMaxTravelSeconds = 30f;
        public bool MistReturnKeepsInventory = true;
        public float MistReturnHealthFraction = 0.25f;
        public bool MistReturnAppliesBloodPenalty = true;
        public bool MistReturnAppliesSkillLoss = true;
        public float StakeRange = 2f;
        public float StakeHealthFraction = 0.25f;
        public float StakeChannelSeconds = 2f;
        public float StakeDurationSeconds = 180f;
        public float StakedSunMultiplier = 5f;
        public float StakeRemoveChannelSeconds = 3f;
        public float GarlicBreathMinutes = 10f;
        public float GarlicWreathRadius = 10f;
        public float HolySplashRadius = 3f;
        public float HolySplashDamage = 30f;
        public float HolyExposureSeconds = 8f;
        public float HolyFontRadius = 15f;
        public float HolyFontDamagePerTick = 5f;
        public float HolyFontTickSeconds = 2f;
        public bool HaldorRefusesVampires = true;
        public float MaxReduction = 0.9f;
        /// <summary>
        /// ResistRules.DefaultByGeneration supplies the per-generation resistance ratings at
        /// construction.
        /// </summary>
        public Ratings[] ResistByGeneration = ResistRules.DefaultByGeneration();
        /// <summary>
        /// Each instance starts with its own empty list of gear resistances, so adding to one
        /// settings object does not change another.
        /// </summary>
        public List<GearResistance> GearResistances = new List<GearResistance>();
        public float BrewMinutes = 20f;
        public float BrewAmount = 25f;
    }
}
