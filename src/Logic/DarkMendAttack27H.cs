namespace ZaltaVel.Logic
{
    /// <summary>
    /// How long a villager hurt by a vampire's heal stays provoked against that player.
    /// </summary>
    public static class DarkMendAttack27H
    {
        public const float ProvokeSeconds = 60f;

        public static bool RevealsVillage(bool villager, bool hunter)
        {
            return villager || hunter;
        }

        public static bool UseAttacker(bool hasAttackerId, bool attackerLoaded)
        {
            return hasAttackerId && attackerLoaded;
        }

        /// <summary>A duration outside 0..3600 seconds falls back to <see cref="ProvokeSeconds"/>.</summary>
        public static double ProvokedUntil(double now, float seconds)
        {
            // NaN, zero, negative and over-an-hour values all use 60 seconds.
            return now + (seconds > 0f && seconds <= 3600f ? seconds : ProvokeSeconds);
        }

        public static bool Provoked(double until, double now, bool samePlayer, bool playerDead)
        {
            // An until of 0 means never provoked; FromMillis returns 0 for a stored 0.
            return until > 0d && now <= until && samePlayer && !playerDead;
        }

        /// <summary>0 for a NaN, infinite, zero or negative time.</summary>
        public static long ToMillis(double seconds)
        {
            if (!(seconds > 0d) || double.IsInfinity(seconds)) return 0L;
            // Example: 61.5 seconds is stored as 61500.
            return (long)System.Math.Round(seconds * 1000d);
        }

        public static double FromMillis(long millis)
        {
            return millis <= 0L ? 0d : millis / 1000d;
        }

        /// <summary>What a companion mod's damage guard does with one hit: left out, run as it is, or run with the attacker cleared.</summary>
        public enum CompanionGuard { Skip, Theirs, TheirsWithoutAttacker }

        /// <summary>A hit at least as large as the health left is lethal.</summary>
        public static bool Lethal(float damage, float health)
        {
            return damage >= health;
        }

        /// <summary>
        /// A dark mending on a companion passes the guard unless it would kill him, when the guard
        /// keeps its say; any other hit that may pass the companion rules reaches the guard without
        /// its attacker, and the rest is the guard's.
        /// </summary>
        public static CompanionGuard Guard(bool applying, bool companion, bool lethal, bool letThrough)
        {
            if (applying && companion) return lethal ? CompanionGuard.Theirs : CompanionGuard.Skip;
            return letThrough ? CompanionGuard.TheirsWithoutAttacker : CompanionGuard.Theirs;
        }
    }
}
