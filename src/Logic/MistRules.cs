/*
 * Rules for fleeing as mist: whether it is allowed now, when its cooldown ends, how long travel
 * takes, where it lands and with how much health.
 */
using System;

namespace ZaltaVel.Logic
{
    public static class MistRules
    {
        public static MistEscapeCheck CanEscape(bool isVampire, bool dead, float health,
            float maxHealth, float thresholdFraction, bool escapeBlocked,
            long cooldownUntilUtc, long nowUtc, bool inMist, bool holyExposed,
            bool downed = false)
        {
            // Checks run in order and the first failure is reported, so a downed player already in
            // mist gets Downed.
            if (!isVampire) return MistEscapeCheck.NotVampire;
            if (dead) return MistEscapeCheck.Dead;
            if (downed) return MistEscapeCheck.Downed;
            if (inMist) return MistEscapeCheck.AlreadyInMist;
            if (escapeBlocked) return MistEscapeCheck.EscapeBlocked;
            if (holyExposed) return MistEscapeCheck.HolyExposure;
            // Health may sit 0.001 over the cut: with 100 max and 0.25, 25.0005 passes but 25.01
            // does not. A non-positive max always fails here.
            if (maxHealth <= 0f || health > maxHealth * thresholdFraction + 0.001f)
                return MistEscapeCheck.HealthTooHigh;
            if (cooldownUntilUtc > nowUtc) return MistEscapeCheck.OnCooldown;
            return MistEscapeCheck.Ok;
        }

        public static long CooldownUntil(long nowUtc, float cooldownMinutes)
        {
            // Minutes become rounded whole seconds added to nowUtc, so 1.5 gives +90.
            return nowUtc + (long)Math.Round(Math.Max(0f, cooldownMinutes) * 60f);
        }

        public static float TravelSeconds(float distance, float speed,
            float minSeconds, float maxSeconds)
        {
            if (maxSeconds < minSeconds)
                maxSeconds = minSeconds;
            // A near-zero speed takes the longest time allowed. 100 units at 20 per second is 5 s
            // before clamping.
            float seconds = speed > 0.01f ? Math.Max(0f, distance) / speed : maxSeconds;
            if (seconds < minSeconds)
                return minSeconds;
            if (seconds > maxSeconds)
                return maxSeconds;
            return seconds;
        }

        public enum Destination
        {
            Coffin,
            Bed,
            WorldSpawn
        }

        public static Destination PickDestination(bool haveCustomSpawn,
            bool customSpawnIsCoffin)
        {
            if (!haveCustomSpawn)
                return Destination.WorldSpawn;
            return customSpawnIsCoffin ? Destination.Coffin : Destination.Bed;
        }

        public static float ReturnHealth(float maxHealth, float fraction)
        {
            // The fraction is clamped to 0..1 and the result is at least 1, so 200 max at 0.3
            // gives 60.
            return Math.Max(1f, maxHealth * Math.Max(0f, Math.Min(1f, fraction)));
        }

        public static bool IsEscapeBlocked(long blockedUntilTicks, long nowTicks)
        {
            // A zero or negative end means no block at all.
            return blockedUntilTicks > 0L && nowTicks < blockedUntilTicks;
        }
    }
}
