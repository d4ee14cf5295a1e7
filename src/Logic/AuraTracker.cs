using System;

namespace ZaltaVel.Logic
{
    /// <summary>Tracks exposure to auras: a linger time after leaving and a timed damage tick while inside.</summary>
    public sealed class AuraTracker
    {
        private double _nextTick;

        public double ExposedUntil { get; private set; }

        /// <summary>Returns true while inside an aura or still within the linger time.</summary>
        public bool Update(int aurasInside, double now, float lingerSeconds)
        {
            if (aurasInside > 0)
            {
                // Max keeps a longer linger that is already running. A negative linger counts as
                // 0.
                ExposedUntil = Math.Max(ExposedUntil, now + Math.Max(0f, lingerSeconds));
            }

            // Being inside keeps the result true even when the linger is 0.
            return now < ExposedUntil || aurasInside > 0;
        }

        /// <summary>1 when a tick is due while inside an aura, else 0.</summary>
        public int DueTicks(int aurasInside, double now, float tickSeconds)
        {
            if (aurasInside <= 0)
            {
                // While outside, the next tick stays a full interval ahead, so entering never
                // deals damage at once.
                _nextTick = now + Math.Max(0.1f, tickSeconds);
                return 0;
            }

            // A 0 after Reset or on first use means no tick has been scheduled yet.
            if (_nextTick <= 0d)
            {
                _nextTick = now + Math.Max(0.1f, tickSeconds);
            }

            if (now < _nextTick) return 0;
            // This yields at most one tick per call, so a long frame does not pay back missed
            // intervals. The interval never drops below 0.1 s.
            _nextTick = now + Math.Max(0.1f, tickSeconds);
            return 1;
        }

        public void Reset()
        {
            ExposedUntil = 0d;
            _nextTick = 0d;
        }
    }
}
