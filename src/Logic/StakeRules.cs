namespace ZaltaVel.Logic
{
    /// <summary>Pure stake logic.</summary>
    public static class StakeRules
    {
        /// <summary>
        /// Every way staking can fail, as one verdict. Kept free of Unity types.
        /// </summary>
        public static StakeCheck CanStake(
            bool samePlayer,
            bool stakerIsVampire,
            bool holdsStake,
            bool targetIsVampire,
            bool targetDead,
            bool targetStaked,
            bool targetInMist,
            float distance,
            float range,
            float targetHealth,
            float targetMaxHealth,
            float thresholdFraction)
        {
            // This overload treats the target as not downed, so the health threshold always
            // applies.
            return CanStake(samePlayer, stakerIsVampire, holdsStake, targetIsVampire, targetDead, targetStaked,
                targetInMist, distance, range, targetHealth, targetMaxHealth, thresholdFraction, false);
        }

        /// <summary>
        /// <paramref name="targetDowned"/>: a target already downed is stakeable at any health.
        /// </summary>
        public static StakeCheck CanStake(
            bool samePlayer,
            bool stakerIsVampire,
            bool holdsStake,
            bool targetIsVampire,
            bool targetDead,
            bool targetStaked,
            bool targetInMist,
            float distance,
            float range,
            float targetHealth,
            float targetMaxHealth,
            float thresholdFraction,
            bool targetDowned)
        {
            // The order of the checks picks the verdict when several fail. For example, a vampire
            // staker out of range gets StakerNotHuman.
            if (samePlayer) return StakeCheck.SamePlayer;
            if (stakerIsVampire) return StakeCheck.StakerNotHuman;
            if (!holdsStake) return StakeCheck.NoStake;
            if (!targetIsVampire) return StakeCheck.TargetNotVampire;
            if (targetDead) return StakeCheck.TargetDead;
            if (targetStaked) return StakeCheck.AlreadyStaked;
            if (targetInMist) return StakeCheck.TargetInMist;

            // a whisker of slack for reach edges only
            if (distance > range + 0.35f) return StakeCheck.OutOfRange;
            // A downed target skips the health test entirely, even when max health is 0.
            if (!targetDowned)
            {
                // Max health of 0 or less always fails. Example: max 100 at threshold 0.25 accepts
                // health up to 25.001.
                if (targetMaxHealth <= 0f || targetHealth > targetMaxHealth * thresholdFraction + 0.001f)
                    return StakeCheck.HealthTooHigh;
            }

            return StakeCheck.Ok;
        }

        /// <summary>
        /// Channel re-check while holding: moved distance, range and health threshold.
        /// </summary>
        public static StakeCheck CheckChannel(float distance, float range, float movedFromStart,
            float targetHealth, float targetMaxHealth, float thresholdFraction)
        {
            return CheckChannel(distance, range, movedFromStart, targetHealth, targetMaxHealth,
                thresholdFraction, false);
        }

        public static StakeCheck CheckChannel(float distance, float range, float movedFromStart,
            float targetHealth, float targetMaxHealth, float thresholdFraction, bool targetDowned)
        {
            // Moving more than 1.35 from where the channel began breaks it, whatever the current
            // distance is.
            if (movedFromStart > 1.35f) return StakeCheck.OutOfRange;
            if (distance > range + 0.35f) return StakeCheck.OutOfRange;
            if (!targetDowned)
            {
                if (targetMaxHealth <= 0f || targetHealth > targetMaxHealth * thresholdFraction + 0.001f)
                    return StakeCheck.HealthTooHigh;
            }

            return StakeCheck.Ok;
        }

        /// <summary>Is the wooden stake still through its vampire.</summary>
        public static bool IsStaked(long untilTicks, long nowTicks)
        {
            // An until-time of 0 means not staked. Reaching the until-time exactly counts as
            // expired.
            return untilTicks > 0L && nowTicks < untilTicks;
        }

        /// <summary>
        /// The stored health when a record carries it, else the full <paramref name="max"/>.
        /// </summary>
        public static float HealthOrFull(bool hasKey, float stored, float max)
        {
            return hasKey ? stored : max;
        }

        /// <summary>The staked time to save: the live countdown, else the pause hold,
        /// never more than the cap, nothing for a human.</summary>
        public static long RemainingToSave(bool isVampire, bool active, long untilTicks, long nowTicks,
            bool paused, long pausedTicks, long previousTicks, long maxTicks)
        {
            if (!isVampire) return 0L;
            // When the countdown is active but nowTicks is 0, the previous saved value is kept.
            // When inactive, the paused hold is used, or else nothing.
            long left = active ? (nowTicks > 0L ? untilTicks - nowTicks : previousTicks)
                : paused ? pausedTicks : 0L;
            if (left <= 0L) return 0L;
            // A cap of 0 or less means no cap.
            return maxTicks > 0L && left > maxTicks ? maxTicks : left;
        }

        /// <summary>What a staked vampire takes back on re-entering the game: the saved
        /// remainder, never more than the cap, nothing for a human.</summary>
        public static long ResumeAfterRestart(bool isVampire, long storedTicks, long maxTicks)
        {
            if (!isVampire) return 0L;
            // A stored value of 0 or less means nothing to resume.
            if (storedTicks <= 0L) return 0L;
            return maxTicks > 0L && storedTicks > maxTicks ? maxTicks : storedTicks;
        }
    }
}
