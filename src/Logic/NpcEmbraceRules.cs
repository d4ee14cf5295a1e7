using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// An open offer of the Embrace to a body killed by a raider. Accepting makes
    /// the raider's sire generation and bloodline the new vampire's; an unanswered
    /// offer times out to death, never to an embrace.
    /// </summary>
    public sealed class NpcEmbraceOffer
    {
        public long PlayerId;          // the one facing it
        public long Uid;               // the raider who killed (anti-spoof key)
        public int NpcGeneration;
        /// <summary>
        /// The bloodline the new vampire inherits.
        /// </summary>
        public string NpcBloodline = "";
        public double OfferedAt;       // when the body fell
        public double Until;           // when the offer runs out
    }

    public static class NpcEmbraceRules
    {
        /// <summary>Seconds past the offer's end that an answer is still taken.</summary>
        public const double AnswerGrace = 2.0;

        /// <summary>
        /// How far the raider may be for the kill to count.
        /// </summary>
        public const float MaxKillDistance = 30f;

        /// <summary>Offer only to a non-vampire killed by a raider, once, and not on a forced death.</summary>
        public static bool ShouldOffer(bool victimIsVampire, bool killerIsRaider,
            bool alreadyChoosing, bool forcedDeath)
        {
            // All four must hold. alreadyChoosing stops a second offer while one is open, and a
            // forced death never offers.
            return !victimIsVampire && killerIsRaider && !alreadyChoosing && !forcedDeath;
        }

        /// <summary>The server's check before an offer is opened.</summary>
        public static bool ServerAccepts(bool recordExists, bool recordIsVampire,
            bool pendingAshesChoice, bool npcFound, string npcKind, float distance, bool alreadyOffered)
        {
            // The server checks its own record and does not trust the client: a vampire, a pending
            // ashes choice or an open offer refuses.
            if (!recordExists || recordIsVampire || pendingAshesChoice || alreadyOffered) { return false; }
            // The kind must match exactly and with case: "Raiders" is refused.
            if (!npcFound || npcKind != "raiders") { return false; }
            // A negative distance is refused; exactly 30 still counts.
            return distance >= 0f && distance <= MaxKillDistance;
        }

        public static int SireGeneration(int npcGeneration)
        {
            return RaiderRules.NpcGeneration(npcGeneration);
        }

        /// <summary>A logout is held while the choice is open, unless the connection is already lost.</summary>
        public static bool LogoutBlocked(bool embraceChoiceActive, bool connectionLost)
        {
            // A lost connection wins, since the player cannot answer anyway.
            return embraceChoiceActive && !connectionLost;
        }

        public static string Bloodline(string npcBloodline)
        {
            return VampireClans24.Inherit(npcBloodline);
        }
    }

    /// <summary>
    /// The open offers, keyed by player id. In memory only.
    /// </summary>
    public sealed class NpcEmbraceBook
    {
        private readonly Dictionary<long, NpcEmbraceOffer> _offers =
            new Dictionary<long, NpcEmbraceOffer>();

        public int Count { get { return _offers.Count; } }

        public bool Has(long playerId) { return _offers.ContainsKey(playerId); }

        public NpcEmbraceOffer Get(long playerId)
        {
            NpcEmbraceOffer o;
            return _offers.TryGetValue(playerId, out o) ? o : null;
        }

        public NpcEmbraceOffer Offer(long playerId, long uid, int npcGeneration,
            string npcBloodline, double now, double seconds)
        {
            // The generation and bloodline are converted here, so the offer stores the sire's
            // values and not the raider's raw ones. The window is at least one second, even for
            // zero or negative seconds.
            NpcEmbraceOffer o = new NpcEmbraceOffer
            {
                PlayerId = playerId,
                Uid = uid,
                NpcGeneration = NpcEmbraceRules.SireGeneration(npcGeneration),
                NpcBloodline = NpcEmbraceRules.Bloodline(npcBloodline),
                OfferedAt = now,
                Until = now + Math.Max(1.0, seconds)
            };
            // Replaces any earlier offer for the same player.
            _offers[playerId] = o;
            return o;
        }

        /// <summary>
        /// The choice, on the server. Removes the offer first so a second click
        /// cannot both embrace and die. A yes that lands past the window, grace
        /// included, counts as death.
        /// </summary>
        public NpcEmbraceVerdict Choose(long playerId, bool accept, double now, out NpcEmbraceOffer offer)
        {
            if (!_offers.TryGetValue(playerId, out offer)) { return NpcEmbraceVerdict.NoOffer; }
            _offers.Remove(playerId);
            // Example: with Until at 100, a yes at 102 is accepted and one at 102.1 dies.
            if (now > offer.Until + NpcEmbraceRules.AnswerGrace) { return NpcEmbraceVerdict.Die; }
            return accept ? NpcEmbraceVerdict.Accept : NpcEmbraceVerdict.Die;
        }

        /// <summary>Removes and returns the offers whose window, grace included, has passed.</summary>
        public List<NpcEmbraceOffer> Expire(double now)
        {
            List<NpcEmbraceOffer> expired = new List<NpcEmbraceOffer>();
            // Collected first and removed after, because removing from the dictionary while
            // enumerating Values throws.
            foreach (NpcEmbraceOffer o in _offers.Values)
            {
                if (now > o.Until + NpcEmbraceRules.AnswerGrace) { expired.Add(o); }
            }
            foreach (NpcEmbraceOffer o in expired) { _offers.Remove(o.PlayerId); }
            return expired;
        }

        /// <summary>Any exit can cancel one: the offer cannot exist without its player.</summary>
        public NpcEmbraceOffer Remove(long playerId)
        {
            NpcEmbraceOffer o;
            if (!_offers.TryGetValue(playerId, out o)) { return null; }
            _offers.Remove(playerId);
            return o;
        }

        /// <summary>
        /// A live view of the offers; changing the book while walking All throws.
        /// </summary>
        public System.Collections.Generic.IEnumerable<NpcEmbraceOffer> All { get { return _offers.Values; } }

        public void Clear() { _offers.Clear(); }
    }
}
