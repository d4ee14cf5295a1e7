using System;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>Trader prices in the city: a percent offset for Dvergar and for
    /// outsiders, and a city multiplier applied after it.</summary>
    public static class Prices100
    {
        public const int DefaultDvergarPercent = -10;
        public const int DefaultOutsiderPercent = 10;
        public const int MinPercent = -50;
        public const int MaxPercent = 100;

        /// <summary>Outside the city 1; inside, Dvergar pay their percent and everyone
        /// else the outsider's, clamped to MinPercent..MaxPercent.</summary>
        public static float Factor(bool traderInCity, bool buyerIsDvergar, int dvergarPercent, int outsiderPercent)
        {
            // Outside the city the configured percents are ignored.
            if (!traderInCity)
            {
                return 1f;
            }
            int percent = buyerIsDvergar ? dvergarPercent : outsiderPercent;
            // For example, 150 clamps to 100 and gives a factor of 2, while -10 gives 0.9.
            percent = Math.Max(MinPercent, Math.Min(MaxPercent, percent));
            return 1f + percent / 100f;
        }

        /// <summary>
        /// The village factor is clamped to 1..3, with NaN read as 1. The price never drops below
        /// basePrice or 1 before the city factor. For example, base 40 at 1.5 gives 60.
        /// </summary>
        public static int Price(int basePrice, float villageFactor, float cityFactor)
        {
            float factor = Math.Max(1f, Math.Min(3f, float.IsNaN(villageFactor) ? 1f : villageFactor));
            return WithCity(Math.Max(Math.Max(1, basePrice), (int)Math.Round(basePrice * factor)), cityFactor);
        }

        public static int WithCity(int price, float cityFactor)
        {
            // NaN, zero, negative or near-1 factors leave the price as it is.
            if (float.IsNaN(cityFactor) || cityFactor <= 0f || Math.Abs(cityFactor - 1f) < 0.0001f)
            {
                return price;
            }
            // Midpoints round up, so 3 × 1.5 = 4.5 gives 5. The result is never below 1.
            return Math.Max(1, (int)Math.Round((double)price * cityFactor, MidpointRounding.AwayFromZero));
        }
    }
}
