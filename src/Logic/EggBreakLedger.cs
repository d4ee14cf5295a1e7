/*
 * Approves at most one break per egg key within ClaimSeconds. Key builds the key as the user id
 * and the egg id, joined by a colon. Request answers Gone, AlreadyBroken or Approved and stores
 * the claim time. Old claims are dropped only once the ledger reaches 256 entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Ledger of egg-break claims. A claim holds for ClaimSeconds; stale
    /// claims are pruned once the ledger grows large.
    /// </summary>
    public sealed class EggBreakLedger
    {
        public const double ClaimSeconds = 30.0;

        public static string Key(long userId, uint id)
        {
            return userId.ToString(CultureInfo.InvariantCulture) + ":" +
                id.ToString(CultureInfo.InvariantCulture);
        }

        public EggBreakDecision Request(string eggKey, bool eggExists, double now)
        {
            // An empty key or a missing egg is answered before the ledger is read or written.
            if (string.IsNullOrEmpty(eggKey) || !eggExists) return EggBreakDecision.Gone;

            double claimedAt;
            // Example: a claim at t=10 blocks a request at t=35 without refreshing the time. A
            // request at t=40 is approved and restarts the window.
            if (_claims.TryGetValue(eggKey, out claimedAt)
                && now - claimedAt < ClaimSeconds)
            {
                return EggBreakDecision.AlreadyBroken;
            }

            _claims[eggKey] = now;
            Prune(now);
            return EggBreakDecision.Approved;
        }

        public int Count { get { return _claims.Count; } }

        private void Prune(double now)
        {
            // Below 256 entries nothing is pruned. Above that, only claims older than 120 seconds
            // go, so claims between 30 and 120 seconds old stay but no longer block.
            if (_claims.Count < 256) return;
            // Keys are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            var stale = new List<string>();
            foreach (var kv in _claims)
                if (now - kv.Value > 120.0) stale.Add(kv.Key);
            foreach (string k in stale) _claims.Remove(k);
        }

        public void Clear() { _claims.Clear(); }

        private readonly Dictionary<string, double> _claims =
            new Dictionary<string, double>(StringComparer.Ordinal);
    }
}
