namespace ZaltaVel.Logic
{
    /// <summary>
    /// Generations count downward: 1 is the strongest, 13 the weakest, and 0 marks a mortal.
    /// </summary>
    public static class GenerationRules
    {
        /// <summary>Not a vampire at all. The 1..13 range only covers vampires.</summary>
        public const int Mortal = 0;

        /// <summary>The generation nothing can be stronger than.</summary>
        public const int Strongest = 1;

        /// <summary>The weakest vampire generation (gen 14 and deeper do not exist).</summary>
        public const int Weakest = 13;

        /// <summary>The first generation outside the cap (1..3).</summary>
        public const int FirstUncapped = 4;

        /// <summary>The strongest generation a player may hold.</summary>
        public const int PlayerStrongest = 2;

        /// <summary>The generation a new vampire starts at.</summary>
        public const int NewVampire = Weakest - 1;

        /// <summary>The base the default tables count their steps from.</summary>
        public const int DefaultTableBase = Weakest + 1;

        /// <summary>
        /// Excludes Mortal (0), so a mortal never reads as a vampire.
        /// </summary>
        public static bool IsValid(int generation) => generation >= 1 && generation <= Weakest;

        /// <summary>Generations a player may hold: 2..13.</summary>
        public static bool IsPlayerGeneration(int generation) =>
            generation >= PlayerStrongest && generation <= Weakest;

        /// <summary>Whether embracing can create this one. Generation 13 cannot be passed on.</summary>
        public static bool CanEmbrace(int generation) =>
            IsValid(generation) && generation < Weakest;

        /// <summary>Whether the generation sits under the cap (1..3).</summary>
        public static bool IsCapped(int generation) =>
            generation >= Strongest && generation <= 3;

        /// <summary>
        /// The seats a vampire of this generation may hold, or -1 for no cap
        /// (every generation outside 1..3 gets -1, so a nonsense value never locks anyone out).
        /// </summary>
        public static int SeatCap(int generation)
        {
            // Strongest (1) returns 0, a cap of no seats at all, which differs from -1, meaning no
            // cap.
            switch (generation)
            {
                case Strongest: return 0;
                case PlayerStrongest: return 3;
                case 3: return Contract24.Seats.Length;
                default: return -1;
            }
        }

        /// <summary>
        /// Values outside 1..13, Mortal 0 included, snap to the nearest end.
        /// </summary>
        public static int Clamp(int generation)
        {
            if (generation < Strongest) return Strongest;
            if (generation > Weakest) return Weakest;
            return generation;
        }

        /// <summary>
        /// Clamps to 1..13 and moves a capped generation (1..3) to <see cref="FirstUncapped"/>.
        /// </summary>
        public static int ClampUncapped(int generation)
        {
            // Clamping first caps out-of-range input too: 2 becomes 4, 0 becomes 1 and then 4, and
            // 20 becomes 13.
            var clamped = Clamp(generation);
            return IsCapped(clamped) ? FirstUncapped : clamped;
        }

        /// <summary>
        /// Steps counted down from <see cref="DefaultTableBase"/>: 1 for the weakest, 13 for the
        /// strongest; 0 for a non-vampire.
        /// </summary>
        public static int Steps(int generation) =>
            IsValid(generation) ? DefaultTableBase - generation : Mortal;
    }
}
