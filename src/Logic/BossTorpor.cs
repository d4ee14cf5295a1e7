namespace ZaltaVel.Logic
{
    public sealed class ElderDrainOutcome
    {
        public ElderDrainKind Kind;
        public string SeatId;
        public int GenerationBefore;
        public int GenerationAfter;

        /// <summary>The seat as it was before the drain.</summary>
        public string SeatBefore;

        public long StainUntilUtc;
    }

    public static class AltarRules
    {
        /// <summary>True when the seat exists and no elder holds it.</summary>
        public static bool IsDead(Seat seat) { return seat != null && !seat.HeldByElder; }
    }

    /// <summary>When a boss falls into torpor instead of dying.</summary>
    public static class BossTorporRules
    {
        /// <summary>Torpor is stored as its UTC end tick; 0 means none has ever begun and never reads as torpid.</summary>
        public static bool IsTorpid(long untilTicks, long nowTicks) { return untilTicks > 0L && nowTicks < untilTicks; }

        /// <summary>A blow that would kill a torpor-capable boss not already torpid or drained sends it into torpor.</summary>
        public static bool ShouldEnterTorpor(bool hasTorpor, bool alreadyTorpid, bool alreadyDrained, float health, float damage)
        {
            // Health reaching exactly 0 counts as a killing blow. A boss already torpid or drained
            // takes the blow normally.
            return hasTorpor && !alreadyTorpid && !alreadyDrained && health - damage <= 0f;
        }

        /// <summary>Only a drain moves the seat.</summary>
        public static bool SeatMoves(BossTorporEnd end) { return end == BossTorporEnd.Drained; }
    }
}
