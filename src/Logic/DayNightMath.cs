using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Day/night timing between real time and the game's visible clock, where sunrise sits at 0.25 and
    /// sunset at 0.75. Kept free of game state so the math is pure.
    /// </summary>
    public static class DayNightMath
    {
        /// <summary>Where Valheim's day/night segments begin, in visible time. Sunrise 25%, sunset 75%.</summary>
        public const float VisibleSunrise = 0.25f;
        public const float VisibleSunset = 0.75f;
        /// <summary>Vanilla's real-time day window, 15%..85%. Equal-night mode moves it.</summary>
        public const float VanillaRealDayStart = 0.15f;
        public const float VanillaRealDayEnd = 0.85f;

        /// <summary>The real-time day window for a night share. Vanilla keeps 15%..85% (night 30%); the equal
        /// mode centres the day so the night takes exactly the given share.</summary>
        public static float RealDayStart(bool equal, float nightShare)
            => equal ? ClampShare(nightShare) * 0.5f : VanillaRealDayStart;

        /// <summary>
        /// The window is symmetric, ending as far before 1 as it starts after 0. Equal mode with
        /// share 0.4: start 0.2, end 0.8, day 0.6.
        /// </summary>
        public static float RealDayEnd(bool equal, float nightShare) => 1f - RealDayStart(equal, nightShare);

        public static float DayShare(bool equal, float nightShare) => RealDayEnd(equal, nightShare) - RealDayStart(equal, nightShare);

        /// <summary>The night share, clamped to 5%..95%.</summary>
        public static float ClampShare(float nightShare) => Math.Max(0.05f, Math.Min(0.95f, nightShare));

        /// <summary>
        /// The game splits day and night at different real-time points: the vanilla day is 15%..85%, the night
        /// 85%..15%, and both are plotted over half the clock, so night reads as faster ticking.
        /// </summary>
        public static float Rescale(float real, float dayStart, float dayEnd)
        {
            // Wraps the input into one day first, so 1.3 reads as 0.3 and -0.1 as 0.9.
            real = Frac(real);
            if (real >= dayStart && real <= dayEnd)
            {
                // The real day window fills visible 0.25..0.75. Vanilla: real 0.5 gives 0.25 +
                // 0.35 / 0.7 * 0.5 = 0.5.
                return VisibleSunrise + (real - dayStart) / (dayEnd - dayStart) * 0.5f;
            }
            if (real < dayStart)
            {
                // Pre-dawn 0..dayStart is stretched onto 0..0.25. Vanilla: real 0.075 gives 0.125.
                return (real / dayStart) * VisibleSunrise;
            }
            // Post-dusk dayEnd..1 maps onto 0.75..1. Vanilla: real 0.925 gives 0.875.
            return VisibleSunset + (real - dayEnd) / (1f - dayEnd) * VisibleSunrise;
        }

        public static float Rescale(float real, bool equal, float nightShare)
            => Rescale(real, RealDayStart(equal, nightShare), RealDayEnd(equal, nightShare));

        /// <summary>Exact inverse of Rescale.</summary>
        public static float Inverse(float visible, float dayStart, float dayEnd)
        {
            visible = Frac(visible);
            if (visible >= VisibleSunrise && visible <= VisibleSunset)
            {
                // Mirrors the day branch of Rescale. Both ends are inclusive, so sunrise and
                // sunset map back to dayStart and dayEnd exactly.
                return dayStart + (visible - VisibleSunrise) / 0.5f * (dayEnd - dayStart);
            }
            if (visible < VisibleSunrise)
            {
                return visible / VisibleSunrise * dayStart;
            }
            return dayEnd + (visible - VisibleSunset) / VisibleSunrise * (1f - dayEnd);
        }

        /// <summary>
        /// Exactly 0.25 or 0.75 counts as day. The input is not wrapped, so it must already lie in
        /// 0..1.
        /// </summary>
        public static bool IsVisibleNight(float visible) => visible < VisibleSunrise || visible > VisibleSunset;

        /// <summary>
        /// The real-time instant of the next dusk (the end of the real-time day window), a hundredth of a day past it.
        /// </summary>
        public static double DuskWakeTime(double nowSeconds, double dayLengthSeconds, bool equal, float nightShare)
        {
            // A non-positive day length has no dusk to find. Returning now avoids dividing by
            // zero.
            if (dayLengthSeconds <= 0d)
            {
                return nowSeconds;
            }
            // A sliver past the analytic dusk so floating point cannot park the close one sample short of it.
            double epsilon = dayLengthSeconds * 0.01;
            double duskReal = RealDayEnd(equal, nightShare);
            // Dusk of the current day plus one percent of a day. Day 1200 s, vanilla end 0.85, now
            // 1500: (1 + 0.85) * 1200 + 12 = 2232.
            double close = (Math.Floor(nowSeconds / dayLengthSeconds) + duskReal) * dayLengthSeconds + epsilon;
            // Already past this day's dusk, so the next day's is used. With now 2300, 2232 becomes
            // 3432.
            if (close <= nowSeconds)
            {
                close += dayLengthSeconds;
            }
            return close;
        }

        /// <summary>Real-time instant the day window opens on a given world day.</summary>
        public static double MorningStartSeconds(long day, double dayLengthSeconds, bool equal, float nightShare)
            => day * dayLengthSeconds + dayLengthSeconds * RealDayStart(equal, nightShare);

        /// <summary>
        /// The visible-time width of a twilight lasting a given number of real seconds, measured over the
        /// real-time day window that fills half the visible day.
        /// </summary>
        public static float TwilightVisibleWindow(float graceRealSeconds, float dayLengthSeconds, bool equal, float nightShare)
        {
            if (dayLengthSeconds <= 0f)
            {
                return 0f;
            }
            // Half the visible clock is spread over the real day window. Vanilla with a 1800 s
            // day: 0.7 * 1800 = 1260 s, so a 60 s grace is about 0.0238.
            return graceRealSeconds * 0.5f / (DayShare(equal, nightShare) * dayLengthSeconds);
        }

        /// <summary>True before sunrise plus the twilight window or after sunset minus it.</summary>
        public static bool IsTwilight(float visible, float graceRealSeconds, float dayLengthSeconds, bool equal, float nightShare)
        {
            float window = TwilightVisibleWindow(graceRealSeconds, dayLengthSeconds, equal, nightShare);
            // Any night time also passes, because everything under 0.25 is under 0.25 plus the
            // window.
            return visible < VisibleSunrise + window || visible > VisibleSunset - window;
        }

        static float Frac(float f)
        {
            // Math.Floor rounds negatives down, so -0.25 becomes 0.75 rather than -0.25.
            f -= (float)Math.Floor(f);
            return f;
        }
    }
}
