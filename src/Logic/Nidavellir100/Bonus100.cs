using System;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>Pickaxe and crafting bonus levels for Dvergar in the city.</summary>
    public static class Bonus100
    {
        public const int DefaultPickaxes = 10;
        public const int DefaultCrafting = 10;
        public const int MaxLevels = 50;

        /// <summary>A living Dvergar in the city, with at least one bonus configured.</summary>
        public static bool Wants(bool inCity, bool isDvergar, bool dead, int pickaxes, int crafting) =>
            inCity && isDvergar && !dead && (pickaxes > 0 || crafting > 0);

        /// <summary>
        /// Clamped to 0..MaxLevels, so 80 gives 50 and -3 gives 0.
        /// </summary>
        public static int Levels(int configured) => Math.Max(0, Math.Min(MaxLevels, configured));
    }
}
