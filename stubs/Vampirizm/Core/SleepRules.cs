// Stand-in for Vampirizm's sleep rule: a vampire who goes to bed sleeps until the next dusk.
using System;

namespace Vampirizm.Core
{
    public static class SleepRules
    {
        // Dusk falls three quarters into the day.
        internal const double DuskFraction = 0.75;

        // The world time (seconds) of the first dusk after now.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static double DuskTime(double now, double dayLength)
        {
            if (dayLength <= 0.0) return now;
            double dayStart = Math.Floor(now / dayLength) * dayLength;
            double dusk = dayStart + dayLength * DuskFraction;
            return dusk > now ? dusk : dusk + dayLength;
        }
    }
}
