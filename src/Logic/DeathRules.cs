using System;

namespace ZaltaVel.Logic
{
    public static class DeathRules
    {
        /// <summary>
        /// Decides what a lethal hit does to a player.  A torpid vampire dies
        /// normally; downedWindow lets a vampire's lethal hit put them down
        /// instead of returning them to the mist, and a hit landing on a
        /// player already down keeps them down.
        /// </summary>
        public static LethalOutcome Decide(bool isVampire, bool lethal,
            bool attackerIsVampirePlayer, bool staked, bool fireOrSun,
            bool escapeBlocked, bool forcedNormalDeath, bool torpid,
            bool downedWindow = false, bool alreadyDowned = false)
        {
            if (!isVampire)
                return lethal ? LethalOutcome.NormalDeath : LethalOutcome.Normal;
            if (forcedNormalDeath)
                return lethal ? LethalOutcome.NormalDeath : LethalOutcome.Normal;
            // Staked is checked before the lethal test, so a staked vampire survives any lethal
            // hit except fire or sun.
            if (staked)
            {
                if (!lethal)
                    return LethalOutcome.Normal;
                if (fireOrSun)
                    return LethalOutcome.FinalDeath;
                return LethalOutcome.StakedSurvive;
            }
            if (!lethal)
                return LethalOutcome.Normal;
            // Torpid comes before the attacker check, so a torpid vampire dies even to another
            // vampire.
            if (torpid)
                return LethalOutcome.NormalDeath;
            // This comes before alreadyDowned, so a downed vampire hit by a vampire player goes
            // into torpor instead of staying down.
            if (attackerIsVampirePlayer)
                return LethalOutcome.Torpor;
            if (alreadyDowned)
                return LethalOutcome.Downed;
            // A blocked escape kills only vampires not already down, and it overrides
            // downedWindow.
            if (escapeBlocked)
                return LethalOutcome.NormalDeath;
            return downedWindow ? LethalOutcome.Downed : LethalOutcome.MistReturn;
        }

        /// <summary>
        /// Damage to apply to a staked player: fire and sun destroy them,
        /// anything else can at most leave a sliver of health.
        /// </summary>
        public static float StakedDamage(float health, float damage, bool fireOrSun)
        {
            if (damage <= 0f)
                return 0f;
            if (fireOrSun)
                return damage;
            // Leaves at least 1 health. For example, health 10 and damage 25 apply 9, and health
            // of 1 or less takes nothing.
            float beyond = health - 1f;
            return beyond > 0f ? Math.Min(damage, beyond) : 0f;
        }
    }
}
