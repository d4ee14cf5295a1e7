using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The refunds owed for a Mist Escape whose grave could not be made, keyed by
    /// player id.
    ///
    /// A ledger, not a flag kept on the player: the loss and the refund happen at
    /// different moments, so the two never read the same object's state.
    /// </summary>
    public sealed class MistRefundLedger
    {
        /// <summary>One grant per player; the prior cooldown value is kept.</summary>
        private readonly Dictionary<long, Grant> _grants = new Dictionary<long, Grant>();

        public int Count { get { return _grants.Count; } }

        /// <summary>Records one owed refund (taken by <see cref="Take"/>).</summary>
        public void Record(long playerId, long previousUntilUtc, double now)
        {
            // Player id 0 is never recorded or taken, so 0 means no player here.
            if (playerId == 0) { return; }
            // Past 256 entries, grants older than an hour are dropped before the new one goes in;
            // their refunds are gone.
            if (_grants.Count > 256) { Prune(now, 3600.0); }
            // A second record for the same player replaces the first, timestamp and prior cooldown
            // included.
            _grants[playerId] = new Grant
            {
                PreviousUntilUtc = previousUntilUtc,
                GrantedAt = now
            };
        }

        /// <summary>
        /// Consumes the grant: it is removed whether or not it is still in time
        /// (see <see cref="Allowed"/>).
        /// </summary>
        public bool Take(long playerId, double now, double windowSeconds,
            out long previousUntilUtc)
        {
            previousUntilUtc = 0;
            Grant g;
            if (playerId == 0 || !_grants.TryGetValue(playerId, out g)) { return false; }
            // Removed before the time check, so a late take also spends the grant and no retry can
            // succeed.
            _grants.Remove(playerId);
            if (!Allowed(g.GrantedAt, now, windowSeconds)) { return false; }
            previousUntilUtc = g.PreviousUntilUtc;
            return true;
        }

        /// <summary>
        /// Was the grant taken quickly enough? A stale grant does not refund.
        /// </summary>
        public static bool Allowed(double grantedAt, double now, double windowSeconds)
        {
            // A window of zero or less never allows, and neither does a clock that reads earlier
            // than the grant. Example: granted at 100 with a 30 s window, 130 is allowed and 130.1
            // is not.
            return windowSeconds > 0.0 && now >= grantedAt && now - grantedAt <= windowSeconds;
        }

        /// <summary>
        /// The refunded cooldown: the earlier of the prior and the current value,
        /// so a refund never lengthens a cooldown.
        /// </summary>
        public static long RefundedUntil(long previousUntilUtc, long currentUntilUtc)
        {
            // Example: prior 500 and current 900 give 500; prior 900 and current 500 also give
            // 500.
            return previousUntilUtc >= currentUntilUtc ? currentUntilUtc : previousUntilUtc;
        }

        /// <summary>A ledger that outlives its entry must not grow without end.</summary>
        public void Prune(double now, double maxAgeSeconds)
        {
            List<long> stale = new List<long>();
            foreach (KeyValuePair<long, Grant> kv in _grants)
            {
                if (now - kv.Value.GrantedAt > maxAgeSeconds) { stale.Add(kv.Key); }
            }
            foreach (long k in stale) { _grants.Remove(k); }
        }

        public void Clear() { _grants.Clear(); }

        private sealed class Grant
        {
            public long PreviousUntilUtc;
            public double GrantedAt;
        }
    }
}
