/*
 * Does the health-threshold maths for multi-phase Elder fights and the distance bounds for placing
 * Elder lairs. EndFraction gives the health share at which a phase ends, and ShouldChange compares
 * current health with it. CarriedFraction then sets the share the next phase starts at.
 * ElderLairRules bounds placement by distance from the world centre.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZaltaVel.Logic
{
    public static class ElderPhaseRules
    {
        public const float MinStartFraction = 0.01f;
        public static float EffectiveThirdFraction(float phaseTwo, float phaseThree)
        {
            float p2 = Clamp(phaseTwo, MinStartFraction, 0.99f);
            // Keeps the third threshold at least one hundredth below the second: phaseTwo 0.5 and
            // phaseThree 0.6 give min(0.6, 0.49) = 0.49.
            return Math.Min(Clamp(phaseThree, MinStartFraction, 0.99f), Math.Max(MinStartFraction, p2 - MinStartFraction));
        }
        public static float EndFraction(int phase, int phaseCount, float phaseTwo, float phaseThree)
        {
            // The last phase, and any phase out of range, gets 0, which ShouldChange reads as
            // never change. With two phases, only phase 1 has a threshold.
            if (phase < 1 || phase >= phaseCount) return 0f;
            if (phase == 1) return Clamp(phaseTwo, MinStartFraction, 0.99f);
            if (phase == 2) return EffectiveThirdFraction(phaseTwo, phaseThree);
            return 0f;
        }
        public static bool ShouldChange(float health, float maxHealth, float endFraction)
        {
            if (endFraction <= 0f || maxHealth <= 0f) return false;
            // Zero health always forces the change. As an example, 400 of 1000 is 0.4, which meets
            // an end fraction of 0.5.
            return health <= 0f || (health / maxHealth) <= endFraction;
        }
        public static float CarriedFraction(float currentFraction, float endFraction, float nextEndFraction)
        {
            float floor = nextEndFraction > 0f ? nextEndFraction + MinStartFraction : MinStartFraction;
            // The result is capped at the end fraction and floored just above the next threshold.
            // Current 0.1, end 0.5 and next 0.25 give 0.26, so the new phase does not start
            // already at its own end.
            return Clamp(Math.Max(Math.Min(currentFraction, endFraction), floor), MinStartFraction, 1f);
        }
        public static float DamageFactor(float configDamage, float referenceDamage)
        {
            // A reference at or below 0.01, or a negative config value, gives a factor of 1.
            // Config 150 over reference 100 gives 1.5.
            if (referenceDamage <= MinStartFraction || configDamage < 0f) return 1f;
            return configDamage / referenceDamage;
        }
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }

    /// <summary>Where elder lairs may be placed.</summary>
    public static class ElderLairRules
    {
        public const float WorldRadius = 10000f;

        /// <summary>Recommended minimum placement distances.</summary>
        public const float RecommendedAshlandsMin = 9250f;
        public const float RecommendedDeepNorthMin = 9250f;

        /// <summary>Upper placement distance: minDistance + 300, at least 10050.</summary>
        public static float MaxDistance(float minDistance)
            => Math.Max(10050f, minDistance + 300f);

        /// <summary>True above 9900, where there is likely no land left to place on.</summary>
        public static bool LikelyNoLand(float minDistance) => minDistance > 9900f;

        /// <summary>Ashlands approximated as more than 12000 from the point (0, 4000).</summary>
        public static bool IsAshlandsApprox(double x, double z)
            => Math.Sqrt(x * x + (z - 4000.0) * (z - 4000.0)) > 12000.0;

        /// <summary>Deep North approximated as more than 12000 from the point (0, -4000).</summary>
        public static bool IsDeepNorthApprox(double x, double z)
            => Math.Sqrt(x * x + (z + 4000.0) * (z + 4000.0)) > 12000.0;
    }
}
