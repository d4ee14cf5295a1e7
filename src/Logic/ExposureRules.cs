using System;

namespace ZaltaVel.Logic
{
    /// <summary>The pure exposure arithmetic: amounts scaled by the resistance ratings.</summary>
    public static class ExposureRules
    {
        /// <summary>Multiplier applied to harm taken while exposed; 1 (unchanged) when unexposed.</summary>
        public static float GarlicDamageTakenMultiplier(bool exposed, float bonus, float garlicRating, float maxReduction)
        {
            if (!exposed) return 1f;
            // Resistance shrinks only the extra harm. Example: bonus 0.5, rating 40, cap 0.8 gives
            // 1 + 0.5 * 0.6 = 1.3.
            return 1f + ResistRules.Reduce(Math.Max(0f, bonus), garlicRating, maxReduction);
        }

        /// <summary>Multiplier applied to regeneration while exposed; 1 (unchanged) when unexposed.</summary>
        public static float GarlicRegenMultiplier(bool exposed, float penalty, float garlicRating, float maxReduction)
        {
            if (!exposed) return 1f;
            // The penalty is clamped to 0..1, so the multiplier stays in 0..1. Example: penalty
            // 0.5, rating 40 gives 1 - 0.3 = 0.7.
            return 1f - ResistRules.Reduce(Math.Max(0f, Math.Min(1f, penalty)), garlicRating, maxReduction);
        }

        /// <summary>Holy exposure time, reduced by the Holy rating.</summary>
        public static float HolyExposureSeconds(float baseSeconds, float holyRating, float maxReduction)
        {
            return ResistRules.Reduce(baseSeconds, holyRating, maxReduction);
        }

        /// <summary>Holy damage, reduced by the Holy rating.</summary>
        public static float HolyDamage(float damage, float holyRating, float maxReduction)
        {
            return ResistRules.Reduce(damage, holyRating, maxReduction);
        }

        /// <summary>
        /// Intensity driving the sun effect: the generation's value, times the staked multiplier
        /// (at least 1) while staked, reduced by the Sun rating.
        /// </summary>
        public static float SunIntensity(float intensityAfterGeneration, bool staked, float stakedMultiplier, float sunRating, float maxReduction)
        {
            // A staked multiplier below 1 never lowers the intensity. Example: 1.0 staked at x2
            // with Sun 50, cap 0.8 gives 2 * 0.5 = 1.0.
            return ResistRules.Reduce(intensityAfterGeneration * (staked ? Math.Max(1f, stakedMultiplier) : 1f), sunRating, maxReduction);
        }
    }
}
