/*
 * Rate-limits by key: a granted Allow stores the time, and the same key is refused until the
 * window has passed.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Per-key cooldowns.</summary>
    public sealed class SettlementCooldowns43
    {
        private readonly Dictionary<string, double> _last = new Dictionary<string, double>(StringComparer.Ordinal);

        public bool Allow(string key, double now, double seconds)
        {
            double t;
            // A zero or negative window refuses every repeat of a seen key.
            if (_last.TryGetValue(key, out t) && (seconds <= 0 || now - t < seconds)) return false;
            if (_last.Count > 4096) _last.Clear();
            _last[key] = now;
            return true;
        }
    }
}
