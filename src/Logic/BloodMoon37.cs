using System;

using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic
{
    /// <summary>Blood moon: a rhythm night, or a manual override; every rule a small static method, testable without the game.</summary>
    public static class BloodMoon37
    {
        public enum Override { None, On, Off }

        public const int DefaultEvery = 7;
        public const string GlobalKey = "vg_bloodmoon";

        public const float DefaultDamage = 1.2f;
        public const float DefaultSpeed = 1.1f;
        public const float DefaultPackFactor = 2.0f;
        public const float DefaultGarlicBuild = 0.5f;
        public const float DefaultHoly = 0.7f;

        public sealed class Effects
        {
            public float Damage = DefaultDamage;
            public float Speed = DefaultSpeed;
            public float PackFactor = DefaultPackFactor;
            public float GarlicBuild = DefaultGarlicBuild;
            public float Holy = DefaultHoly;
        }

        /// <summary>
        /// With every 7 this gives days 7, 14 and 21. A day of 0 or below, or an `every` of 0 or
        /// below, never qualifies.
        /// </summary>
        public static bool ByRhythm(int day, int every) { return every > 0 && day > 0 && day % every == 0; }

        /// <summary>`day` is the game day, so "every seventh night" is days 7, 14, ..</summary>
        public static bool Active(int day, bool night, int every, Override o)
        {
            // Nothing is active by day, not even with the override On.
            if (!night) return false;
            // On and Off ignore the rhythm.
            if (o == Override.On) return true;
            if (o == Override.Off) return false;
            return ByRhythm(day, every);
        }

        /// <summary>Game day at a game time, as counted by the settlements' night index.</summary>
        public static int NightDay(double timeSeconds, double dayLengthSeconds)
        {
            return Thralls43c1.NightIndex(timeSeconds, dayLengthSeconds);
        }

        /// <summary>A manual override never outlives the night it was set on.</summary>
        public static Override AtDawn(Override o)
        {
            // Always None, whatever was set.
            return Override.None;
        }

        /// <summary>True when the following day is a blood moon by rhythm.</summary>
        public static bool WarnAtDusk(int day, int every) { return ByRhythm(day + 1, every); }

        /// <summary>The next blood moon day from `day`; today counts while its night is not over. -1 while rhythm moons are disabled.</summary>
        public static int NextDay(int day, bool nightOver, int every)
        {
            if (every <= 0) return -1; // nothing announced ahead while rhythm moons are disabled - Active also says no on a zero rhythm
            // Day 0 or below is treated as day 1.
            int d = Math.Max(1, day);
            // With every 7, day 7 returns 7 while its night is still running, and 14 once that
            // night is over.
            if (ByRhythm(d, every) && !nightOver) return d;
            d++;
            while (!ByRhythm(d, every)) d++;
            // The loop ends within `every` steps because `every` is positive here.
            return d;
        }

        /// <summary>Packs grow wholesale rather than gaining one more.</summary>
        public static void Pack(int min, int max, bool active, float factor, out int outMin, out int outMax)
        {
            // A factor below 1 counts as 1, so packs never shrink.
            float f = active ? Math.Max(1f, factor) : 1f;
            // Math.Round rounds halves to even, so min 3 at factor 1.5 gives 4.5 and becomes 4.
            // Min 2 and max 3 at factor 2 give 4 and 6. Min is at least 1, and max is at least
            // min.
            outMin = Math.Max(1, (int)Math.Round(min * f));
            outMax = Math.Max(outMin, (int)Math.Round(max * f));
        }

        public static float VampireDamage(bool active, bool attackerIsVampire, Effects e)
        {
            // Negative multipliers clamp to 0, and 1 leaves the value unchanged.
            return active && attackerIsVampire ? Math.Max(0f, e.Damage) : 1f;
        }

        public static float VampireSpeed(bool active, bool isVampire, Effects e)
        {
            return active && isVampire ? Math.Max(0f, e.Speed) : 1f;
        }

        /// <summary>Garlic build multiplier. 1.0 while inactive.</summary>
        public static float GarlicBuild(bool active, Effects e)
        {
            return active ? Math.Max(0f, e.GarlicBuild) : 1f;
        }

        /// <summary>Holy multiplier on vampires. 1.0 while inactive.</summary>
        public static float HolyOnVampire(bool active, Effects e)
        {
            return active ? Math.Max(0f, e.Holy) : 1f;
        }
    }
}
