using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    // Pure human-settlement standing gating/scaling: static readonly lists, static methods,
    // no instance state, no Unity/Valheim dependency.
    public static class HumanStanding62
    {
        /// <summary>
        /// Carry for the fractional part of scaled gains.
        /// </summary>
        public const string CarryKey = "vg_l62human_carry";

        // GAIN sources: mission complete, hunter bounty, donation, defense, needs delivery,
        // upgrade delivery, escort, work job, starter quest.
        public static readonly StandingSource62[] GainSources = new[]
        {
            StandingSource62.Mission,
            StandingSource62.HunterBounty,
            StandingSource62.Donation,
            StandingSource62.Defense,
            StandingSource62.NeedsDelivery,
            StandingSource62.UpgradeDelivery,
            StandingSource62.Escort,
            StandingSource62.WorkJob,
            StandingSource62.StarterQuest,
        };

        // LOSS sources: NOT part of GainSources, therefore never race-scaled (no matter the race).
        public static readonly StandingSource62[] LossSources = new[]
        {
            StandingSource62.Recruit,
            StandingSource62.PlayerHit,
            StandingSource62.PlayerKill,
            StandingSource62.CaravanAmbush,
            StandingSource62.DrainKill,
            StandingSource62.RaidAttackOrLoot,
        };

        public static bool IsGain(StandingSource62 s) => Array.IndexOf(GainSources, s) >= 0;

        // Nearby-player factor: same mapping for all races -> Races37.StandingFactor unchanged.
        public static float PlayerFactor(string race, bool isVampire, bool vampireRacePowers,
            float configFactor)
            => Races37.StandingFactor(race, isVampire, vampireRacePowers, configFactor);

        // Settlement faction = average of nearby players' factors; empty input -> neutral 1 (avoids NaN).
        public static float SharedFactor(IList<float> playerFactors)
        {
            if (playerFactors == null || playerFactors.Count == 0) return 1f;
            double sum = 0; int n = 0;
            foreach (float f in playerFactors)
            {
                // A NaN entry counts as neutral 1, so one bad player factor cannot turn the whole
                // average into NaN.
                sum += float.IsNaN(f) ? 1f : Races37.ClampStandingFactor(f);
                n++;
            }
            // Clamped again so the average stays within the same range as the individual factors.
            return Races37.ClampStandingFactor((float)(sum / n));
        }

        /// <summary>
        /// Any carry outside [0, 1), or NaN, resets to 0, so a corrupt stored value can never add a
        /// whole point.
        /// </summary>
        public static float CleanCarry(float c) => float.IsNaN(c) || c < 0 || c >= 1f ? 0f : c;

        public static int Scale(StandingSource62 source, int delta, float factor,
            float carryIn, out float carryOut)
        {
            float carry = CleanCarry(carryIn);
            carryOut = carry;                               // default: unchanged (non-gain / no-op)
            // Losses, zero and negative deltas pass through unscaled, and the carry stays as it
            // was.
            if (!IsGain(source) || delta <= 0) return delta;
            float f = Races37.ClampStandingFactor(factor);
            // A factor at or below 1 never shrinks a gain; only bonuses are scaled.
            if (f <= 1f) return delta;

            // Only the bonus above 1x is added. Example: delta 10, factor 1.25, carry 0.5 gives
            // total 3.0, so 13 is returned and carryOut is 0.
            double total = delta * (double)(f - 1f) + carry;
            if (total > 100000) total = 100000;             // upper cap
            int whole = (int)Math.Floor(total + 1e-6);      // deliberate Floor
            double rest = total - whole;
            carryOut = rest < 1e-6 ? 0f : CleanCarry((float)rest);

            // Long sum so a large delta plus bonus clamps to int.MaxValue instead of wrapping.
            long sum = (long)delta + whole;
            return sum > int.MaxValue ? int.MaxValue : (int)sum;
        }
    }
}
