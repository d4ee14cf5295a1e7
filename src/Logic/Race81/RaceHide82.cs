using System.Collections.Generic;

namespace ZaltaVel.Logic.Race81
{
    /// <summary>#82 — which races are shown on the server and how each
    /// row of the race picker reads.</summary>
    public static class RaceHide82
    {
        /// <summary>Whether a race is available on this server: no clan
        /// and human always are, first races by the first-race list, every
        /// other race by the clan rules.</summary>
        public static bool OnServer(string race, IList<string> allowed)
        {
            // Null means the word is not a race, so it is unavailable. The comparisons below are
            // exact-case against the normalized key.
            string key = RaceRules.Normalize(race);
            if (key == null) return false;
            if (key == "none" || key == "Human")
                return true;
            // A race counts as a first race when Spawn60Contract gives it an index.
            if (Spawn60.Spawn60Contract.IndexOfRace(key) >= 0)
                return Spawn60.Spawn60Rules.FirstRaces(allowed).Contains(key);
            return RaceClans24.IsAllowed(key, allowed);
        }

        /// <summary>The same gate over a list.</summary>
        public static List<string> Shown(IEnumerable<string> races,
            IList<string> allowed)
        {
            var shown = new List<string>();
            if (races != null)
                foreach (string race in races)
                    if (OnServer(race, allowed)) shown.Add(race);
            return shown;
        }

        /// <summary>The picker's row for a race, given the locks the peer
        /// was sent (which may be unknown).</summary>
        public static RaceShow82 Picker(string race, RaceLocks81 locks)
        {
            locks = locks ?? RaceLocks81.Unknown();
            string key = RaceRules.Normalize(race);
            if (key == null) return RaceShow82.Hidden;
            // None and Human are open even while the policy is unknown, so they always show as
            // open rows.
            if (locks.IsOpen(key)) return RaceShow82.Open;
            // Unknown: only the first races are shown, greyed.
            if (!locks.Known)
                return Spawn60.Spawn60Contract.IndexOfRace(key) < 0
                    ? RaceShow82.Hidden : RaceShow82.Greyed;
            // Under a known policy, a locked race with an entry is greyed, and any race neither
            // open nor listed as locked is hidden.
            return locks.LockedText.ContainsKey(key) ? RaceShow82.Greyed
                : RaceShow82.Hidden;
        }

        /// <summary>The picker's visible rows, in catalogue order.</summary>
        public static List<string> PickerRows(RaceLocks81 locks)
        {
            var rows = new List<string>();
            foreach (string race in RaceRules.RaceIds)
                if (Picker(race, locks) != RaceShow82.Hidden)
                    rows.Add(race);
            return rows;
        }
    }
}
