using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// An interval timer driven by the time passed in. The first call after a start
    /// only arms the timer, so work runs one interval later.
    /// </summary>
    public sealed class IntervalTimer
    {
        /// <summary>
        /// -1 marks unarmed; the next active call arms instead of firing.
        /// </summary>
        private double _next = -1d;

        /// <summary>
        /// 1 when a tick is due, else 0.
        /// </summary>
        public int Due(bool active, double now, float intervalSeconds)
        {
            // The interval is floored at 0.1 s, so zero or negative settings cannot fire on every
            // call.
            float interval = Math.Max(0.1f, intervalSeconds);
            if (!active)
            {
                // Going inactive disarms, so resuming waits a full interval again.
                _next = -1d;
                return 0;
            }

            if (_next < 0d)
            {
                _next = now + interval;
                return 0;
            }

            if (now < _next)
            {
                return 0;
            }

            // The next tick counts from now, not from the missed deadline, so a late call never
            // fires catch-up ticks.
            _next = now + interval;
            return 1;
        }

        /// <summary>Forget the pending interval, so the timer rearms.</summary>
        public void Reset()
        {
            _next = -1d;
        }
    }
}
