namespace ZaltaVel.Logic.Village54
{
    /// <summary>Phase 5b (v0.54.5): the chain cadence.</summary>
    public static class ChainClock54_5
    {
        /// <summary>One coarse clock: a missing or too-distant next time is reset to one tick
        /// ahead without running a cycle; otherwise a cycle runs once the time is due.</summary>
        public static bool Step(ref double next, double now, float cycleSeconds, float nearestPlayer)
        {
            float tick = VillageLife54.TickSeconds(cycleSeconds, nearestPlayer);
            // A zero, negative or NaN tick never runs a cycle and leaves next as it is.
            if (tick <= 0f || float.IsNaN(tick)) return false;

            // A zero next means unset. A next further out than one tick, for example after the
            // tick shortened, is pulled in rather than waited for.
            if (next <= 0 || next > now + tick) { next = now + tick; return false; }
            if (now < next) return false;
            next = now + tick;
            return true;
        }
    }
}
