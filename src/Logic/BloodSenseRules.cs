/*
 * Stateless rules for a blood-fuelled sense: a per-generation range table, which entities it picks
 * out, why it turns itself off, and what activation and upkeep cost in blood.
 */
using System;

namespace ZaltaVel.Logic
{
    public static class BloodSenseRules
    {
        public static float[] DefaultRange()
        {
            // Indexed by generation, so slot 0 stays 0. Generations 4 to 13 lose 3 m per step, so
            // 13 gives 18 m and 4 gives 45 m, while 1 to 3 are set by hand.
            float[] meters = new float[14];
            for (int generation = 4; generation <= 13; generation++)
                meters[generation] = 15f + 3f * (14 - generation);
            meters[3] = 52f;
            meters[2] = 58f;
            meters[1] = 65f;
            return meters;
        }

        public static bool IsTarget(bool isPlayer, bool isSelf, bool isDead, bool isVampire)
        {
            if (isSelf || isDead)
                return false;
            if (!isPlayer)
                return true;  // monsters (and NPCs) are always targets
            return !isVampire;
        }

        public enum OffReason
        {
            None,
            NotVampire,
            NoBlood,
            Dead,
            Torpor,
            Staked,
            Mist,
            HolyExposure,
            Disabled
        }

        public static OffReason AutoOff(bool enabled, bool isVampire, float blood,
            bool dead, bool torpor, bool staked, bool inMist, bool holyExposed)
        {
            // The first matching reason wins, and blood is checked last, so a dead vampire with no
            // blood reports Dead.
            if (!enabled) return OffReason.Disabled;
            if (!isVampire) return OffReason.NotVampire;
            if (dead) return OffReason.Dead;
            if (torpor) return OffReason.Torpor;
            if (staked) return OffReason.Staked;
            if (inMist) return OffReason.Mist;
            if (holyExposed) return OffReason.HolyExposure;
            if (blood <= 0f) return OffReason.NoBlood;
            return OffReason.None;
        }

        public static bool CanActivate(float blood, float activationCost)
        {
            // A zero or negative cost still needs some blood.
            return blood > 0f && blood >= activationCost;
        }

        public static float DrainFor(float seconds, float bloodPerMinute)
        {
            // Negative inputs count as zero, so 30 s at 4 per minute drains 2.
            return Math.Max(0f, seconds) * Math.Max(0f, bloodPerMinute) / 60f;
        }
    }
}
