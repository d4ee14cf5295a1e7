using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>
    /// One counted encounter: the vampire, the place and the hunters credited for it.
    /// </summary>
    public sealed class DrivenOffCredit67
    {
        public long Vampire;
        public long Place;
        public List<long> Hunters = new List<long>();
    }

    /// <summary>
    /// Tracks who is hitting which vampire and credits the hunters once per encounter. The caller
    /// owns the clock, and <see cref="Tick"/> decides when the encounter has ended.
    /// </summary>
    public sealed class DrivenOff67
    {
        public int Tracked { get { return _tracks.Count; } }

        /// <summary>
        /// Cx and Cz are fixed at the first hit, so the leave distance is measured from where the
        /// encounter began.
        /// </summary>
        private sealed class Track
        {
            public long Vampire;
            public long Place;
            public float Cx, Cz;
            public double LastHit;
            public readonly Dictionary<long, double> Hunters = new Dictionary<long, double>();
        }

        /// <summary>
        /// Keyed by "vampire:place". For example, vampire 42 at place 7 uses "42:7".
        /// </summary>
        private readonly Dictionary<string, Track> _tracks = new Dictionary<string, Track>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _cooldown = new Dictionary<string, double>(StringComparer.Ordinal);

        private static string Key(long vampire, long place)
        {
            return vampire.ToString(CultureInfo.InvariantCulture) + ":" + place.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a reported hit may be counted: the sender is online and a vampire, the attacker is
        /// someone else who is online and mortal, the hit is within <paramref name="hitRange"/>, and it
        /// happened inside a revealed place. A NaN <paramref name="distance"/> is refused.
        /// </summary>
        public static bool AcceptHit(bool senderOnline, bool senderIsVampire, long senderPlayerId,
            long attackerId, bool attackerOnline, bool attackerMortal,
            float distance, float hitRange, bool insideRevealedPlace)
        {
            if (!senderOnline || !senderIsVampire) return false;
            if (attackerId == 0L || attackerId == senderPlayerId) return false;
            if (!attackerOnline || !attackerMortal) return false;
            // NaN needs its own check because NaN > hitRange is false and would otherwise pass.
            if (float.IsNaN(distance) || distance > hitRange) return false;
            return insideRevealedPlace;
        }

        /// <summary>
        /// One real hit, at the clock the caller passed in. Restarts the window and remembers the
        /// attacker. Refused while that (vampire, place) pair is on cooldown.
        /// </summary>
        public bool OnHit(double now, long vampire, long hunter, long place, float cx, float cz)
        {
            if (vampire == 0L || hunter == 0L || place == 0L) return false;
            string key = Key(vampire, place);
            double until;
            // A pair on cooldown refuses hits until now reaches the stored time.
            if (_cooldown.TryGetValue(key, out until) && now < until) return false;

            Track t;
            // The centre is set only when the track is created. Later hits refresh only the times.
            if (!_tracks.TryGetValue(key, out t))
            {
                t = new Track { Vampire = vampire, Place = place, Cx = cx, Cz = cz };
                _tracks[key] = t;
            }
            t.LastHit = now;
            // Each hunter keeps only their latest hit time.
            t.Hunters[hunter] = now;
            return true;
        }

        /// <summary>
        /// Drops expired cooldowns and ends stale encounters. A vampire who is not online or is
        /// helpless ends the encounter without a credit. One who has moved more than
        /// <see cref="RankRules67.LeaveDistance"/> from where they were first hit yields one credit
        /// naming every hunter who hit within the window. Returns every credit to pay out this tick.
        /// </summary>
        public List<DrivenOffCredit67> Tick(double now, RankRules67 rules, Func<long, VampireNow67> where)
        {
            List<DrivenOffCredit67> paid = new List<DrivenOffCredit67>();
            if (rules == null || where == null) return paid;

            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, double> p in _cooldown)
            {
                if (now >= p.Value) stale.Add(p.Key);
            }
            foreach (string k in stale) _cooldown.Remove(k);

            List<string> ended = new List<string>();
            foreach (KeyValuePair<string, Track> p in _tracks)
            {
                Track t = p.Value;
                // No hit within the window ends the encounter without a credit and without a
                // cooldown.
                if (now - t.LastHit > rules.WindowSeconds) { ended.Add(p.Key); continue; }

                VampireNow67 now67;
                try { now67 = where(t.Vampire); }
                catch { now67 = default(VampireNow67); }

                if (!now67.Online || now67.Helpless) { ended.Add(p.Key); continue; }

                float dx = now67.X - t.Cx;
                float dz = now67.Z - t.Cz;
                // While still within LeaveDistance the track is kept.
                if (Math.Sqrt(dx * dx + dz * dz) <= rules.LeaveDistance) continue;

                DrivenOffCredit67 c = new DrivenOffCredit67 { Vampire = t.Vampire, Place = t.Place };
                foreach (KeyValuePair<long, double> h in t.Hunters)
                {
                    // Only hunters whose last hit falls within the window are credited. They are
                    // sorted so credits come out in a fixed order.
                    if (now - h.Value <= rules.WindowSeconds) c.Hunters.Add(h.Key);
                }
                c.Hunters.Sort();
                if (c.Hunters.Count > 0) paid.Add(c);

                // The cooldown starts even when no hunter qualified for the credit. A negative
                // CooldownMinutes is treated as 0, and 5 minutes gives now + 300.
                _cooldown[p.Key] = now + Math.Max(0.0, (double)rules.CooldownMinutes) * 60.0;
                ended.Add(p.Key);
            }
            // Removal waits until after the loop because a Dictionary cannot change while it is
            // being enumerated.
            foreach (string k in ended) _tracks.Remove(k);
            return paid;
        }

        public void Clear()
        {
            _tracks.Clear();
            _cooldown.Clear();
        }
    }
}
