/*
 * Tracks the client side of the spawn choice window. OnOpen parses an offer payload and opens the
 * window. TryChoose accepts one offered race and then waits for the server. OnResult either closes
 * the window on the exact reply "ok" or shows the reply and allows another pick. While the window
 * is open, the shared Spawn60LocalState.Held flag is true; Close clears it.
 */
using System;

namespace ZaltaVel.Logic.Spawn60
{
    public sealed class ChoiceClient60
    {
        /// <summary>Server final answer that closes: only this reply dismisses the window.</summary>
        public const string Ok = "ok";
        public const string TokWaiting = "$vg_l60window_waiting";

        public Spawn60Offer Offer { get; private set; }
        public bool Open { get; private set; }
        public bool Waiting { get; private set; }
        public string Status { get; private set; } = "";
        public int Version { get; private set; }

        public bool OnOpen(string payload)
        {
            var offer = Spawn60Offer.Parse(payload);
            // A payload that does not parse, or an offer with no races, returns false and leaves
            // every property as it was.
            if (offer == null || offer.Races.Count == 0) return false;
            Offer = offer;
            Open = true;
            Waiting = false;
            Status = "";
            // Version grows by one on each successful open, including a reopen while already open;
            // Close leaves it unchanged.
            Version++;
            Spawn60LocalState.Held = true;
            return true;
        }

        /// <summary>Returns the race to send (offered and known to the contract), or null.</summary>
        public string TryChoose(string raceId)
        {
            // Only one choice can be pending: while Waiting, every pick returns null until
            // OnResult answers.
            if (!Open || Waiting || Offer == null) return null;
            foreach (var r in Offer.Races)
                if (string.Equals(r, raceId, StringComparison.OrdinalIgnoreCase) && Spawn60Contract.IndexOfRace(r) >= 0)
                {
                    Waiting = true;
                    Status = TokWaiting;
                    // Returns the contract's spelling of the race, so a raceId that differs only
                    // in letter case still sends the canonical form.
                    return Spawn60Contract.OfferedRaces[Spawn60Contract.IndexOfRace(r)];
                }
            return null;
        }

        /// <returns>true if the window just closed.</returns>
        public bool OnResult(string text)
        {
            if (string.Equals(text, Ok, StringComparison.Ordinal))
            {
                Close();
                return true;
            }
            // Any other reply, null or empty included, clears Waiting so the player can pick
            // again; Status shows the reply text, or "" for null.
            Waiting = false;
            Status = string.IsNullOrEmpty(text) ? "" : text;
            return false;
        }

        public void Close()
        {
            Open = false;
            Waiting = false;
            Status = "";
            Offer = null;
            Spawn60LocalState.Held = false;
        }
    }
}
