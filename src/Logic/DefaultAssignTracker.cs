using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    // Default assignment grace tracker: a vampire player without a generation qualifies for a
    // default assignment once the grace period has passed since first being seen so.
    public sealed class DefaultAssignTracker
    {
        public double GraceSeconds { get; }
        readonly Dictionary<long, double> _firstSeen = new Dictionary<long, double>();

        public DefaultAssignTracker(double graceSeconds)
        {
            GraceSeconds = graceSeconds;
        }

        // True the first time this player qualifies after the grace period.
        public bool Observe(long playerId, bool vampireWithoutGeneration, double now)
        {
            // Losing the qualification restarts the grace clock from scratch.
            if (!vampireWithoutGeneration)
            {
                _firstSeen.Remove(playerId);
                return false;
            }
            double first;
            if (!_firstSeen.TryGetValue(playerId, out first))
            {
                // A first sighting only starts the clock; it never returns true in the same call,
                // even with zero grace.
                _firstSeen[playerId] = now;
                return false;
            }
            if (now - first < GraceSeconds) return false;
            // The entry is removed once it fires, so a player who still qualifies fires again one
            // grace period later.
            _firstSeen.Remove(playerId);
            return true;
        }

        public void Forget(long playerId)
        {
            _firstSeen.Remove(playerId);
        }
    }
}
