/*
 * Limits overseer greetings with a per-player cooldown and picks the nearest overseer spot. The
 * last greeting time of each player is stored. TryGreet checks Ready and records the time only on
 * success. Prune removes entries that would already be ready again, and Nearest is a static search
 * over squared flat distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Lore68
{
    public struct OverseerSpot68
    {
        public long Id;
        public float X;
        public float Z;
        public OverseerSpot68(long id, float x, float z) { Id = id; X = x; Z = z; }
    }

    /// <summary>Zone overseer voice cooldown and selection.</summary>
    public sealed class OverseerGreet68
    {
        readonly double _cooldown;
        readonly Dictionary<long, double> _last = new Dictionary<long, double>();

        /// <summary>Zone overseer greetings: the per-player cooldown.</summary>
        public OverseerGreet68(double cooldownSeconds = 60) => _cooldown = Math.Max(0, cooldownSeconds);

        public int Count => _last.Count;

        public bool Ready(long playerId, double now)
        {
            // No player id: never ready.
            if (playerId == 0)
            {
                return false;
            }
            // With a 60-second cooldown and a greeting at 100, the player is ready again at 160; a
            // time earlier than the stored one also counts as ready.
            return !_last.TryGetValue(playerId, out double at) || now - at >= _cooldown || now < at;
        }

        public bool TryGreet(long playerId, double now)
        {
            if (!Ready(playerId, now))
            {
                return false;
            }
            _last[playerId] = now;
            return true;
        }

        public void Prune(double now)
        {
            // Uses the same test as Ready, so only entries that no longer block a greeting are
            // removed.
            foreach (long id in _last.Where(p => now - p.Value >= _cooldown || now < p.Value).Select(p => p.Key).ToList())
            {
                _last.Remove(id);
            }
        }

        public void Clear() => _last.Clear();

        /// <summary>The nearest overseer within range, or null.</summary>
        public static OverseerSpot68? Nearest(float x, float z, IEnumerable<OverseerSpot68> overseers, float range = 10)
        {
            OverseerSpot68? best = null;
            // The bound starts at range squared and <= lets a later spot at an equal distance
            // replace an earlier one.
            float bestD = range * range;
            if (overseers == null)
            {
                return null;
            }
            foreach (var o in overseers)
            {
                float dx = o.X - x, dz = o.Z - z;
                float d = dx * dx + dz * dz;
                if (d <= bestD)
                {
                    best = o;
                    bestD = d;
                }
            }
            return best;
        }
    }
}
