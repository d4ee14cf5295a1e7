using System;

namespace ZaltaVel.Logic
{
    /// <summary>Being downed: held at one health for a window, then settled.</summary>
    public static class DownedRules
    {
        /// <summary>The floor the hit is capped at while downed.</summary>
        public const float HeldHealth = 1f;

        /// <summary>The end of the down window in .NET ticks (10 per microsecond), floored at one second.</summary>
        public static long Until(long nowTicks, float seconds)
            => nowTicks + (long)(Math.Max(HeldMinimum, seconds) * 10000000f);

        /// <summary>
        /// A zero or negative end means not downed. At the end tick itself the player no longer
        /// counts as downed.
        /// </summary>
        public static bool IsDowned(long untilTicks, long nowTicks) => untilTicks > 0 && nowTicks < untilTicks;

        /// <summary>
        /// Never negative. It is 0 after expiry and also when no end is set.
        /// </summary>
        public static float RemainingSeconds(long untilTicks, long nowTicks)
            => untilTicks > 0 ? (float)Math.Max(0d, TimeSpan.FromTicks(untilTicks - nowTicks).TotalSeconds) : 0f;

        /// <summary>
        /// The floor that Until applies: Until(now, 0.2f) still ends ten million ticks, one second,
        /// later.
        /// </summary>
        const float HeldMinimum = 1f;

        /// <summary>What the first settle to run decides. Later settles for the same life see finished and do nothing.</summary>
        public static DownedOutcome Resolve(bool dead, bool revived, bool staked, bool torpid, long untilTicks, long nowTicks, bool escapeBlockedNow)
        {
            // Order is priority: death beats revive, revive beats stake, stake beats torpor, and
            // torpor beats timeout.
            if (dead) return DownedOutcome.Dead;
            if (revived) return DownedOutcome.Revived;
            if (staked) return DownedOutcome.Staked;
            if (torpid) return DownedOutcome.Torpor;
            if (untilTicks > 0 && nowTicks >= untilTicks)
            {
                // Expiry returns the player as mist unless escape is blocked at that moment, which
                // gives a normal death. Before expiry with no flag set, the result is None.
                return escapeBlockedNow ? DownedOutcome.NormalDeath : DownedOutcome.MistReturn;
            }
            return DownedOutcome.None;
        }

        /// <summary>Whether a revive may go ahead: refused while the reviver is holy-exposed, else as decided by ReviveRules.Check.</summary>
        public static ReviveCheck CanRevive(bool samePlayer, bool reviverVampire, bool targetVampire, bool targetDowned,
            float reviverBlood, float cost, bool holyExposed)
            => holyExposed ? ReviveCheck.HolyExposed : ReviveRules.Check(samePlayer, reviverVampire, targetVampire, targetDowned, reviverBlood, cost);
    }
}
