/*
 * Keeps one board's offers and claims for a single day, and turns them into a pipe-separated
 * string and back. Roll clears everything when the day number changes. Reset clears everything
 * within the same day and increments Gen. Claim records the winner of the shared job or a player's
 * finished personal job, and JobOf and the finished checks read those same fields. Pack writes
 * seven fields. Unpack reads them back, or returns a blank state with Day -1 when the header is
 * malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// The board's memory: today's offers, who has finished them and who won the common one,
    /// packed into a single string. Pack/Unpack are pure.
    /// </summary>
    public sealed class MissionBoardState43
    {
        /// <summary>
        /// -1 marks a state that has never been rolled, so a Roll with any other day number clears
        /// it.
        /// </summary>
        public int Day = -1;
        public int Gen;
        public MissionJob43 Shared;
        /// <summary>
        /// 0 means nobody has won the shared job; Claim refuses player 0, so 0 can never become a
        /// winner.
        /// </summary>
        public long Winner;
        public string WinnerName = "";
        public readonly Dictionary<long, MissionJob43> Personal = new Dictionary<long, MissionJob43>();
        public readonly HashSet<long> PersonalDone = new HashSet<long>();
        private const char Sep = '|';
        private const char ListSep = ';';
        private const char PairSep = '~';

        /// <summary>New day: offers roll again and who won yesterday's is forgotten. True only then.</summary>
        public bool Roll(int today)
        {
            // Only an unchanged day keeps the state. With Day 12, Roll(12) returns false, while
            // Roll(13) or an earlier Roll(11) clears the offers and returns true.
            if (Day == today)
            {
                return false;
            }
            Day = today;
            Shared = null;
            Winner = 0;
            WinnerName = "";
            Personal.Clear();
            PersonalDone.Clear();
            return true;
        }

        /// <summary>
        /// The DEV reset: bumps Gen and drops today's offers so everyone rolls fresh at once.
        /// The day is kept.
        /// </summary>
        public void Reset()
        {
            // Gen is the generation fed into the offer seed, so incrementing it gives new offers
            // without waiting for the next day.
            Gen++;
            Shared = null;
            Winner = 0;
            WinnerName = "";
            Personal.Clear();
            PersonalDone.Clear();
        }

        public bool SharedDone => Winner != 0;

        public bool PersonalFinished(long player)
        {
            return PersonalDone.Contains(player);
        }

        public MissionJob43 JobOf(MissionSlot43 slot, long player)
        {
            if (slot == MissionSlot43.Shared)
            {
                return Shared;
            }
            return Personal.TryGetValue(player, out MissionJob43 j) ? j : null;
        }

        /// <summary>
        /// Claims a job once: the first valid ask wins the common one; a personal one has one finisher.
        /// The winner asking again hears AlreadyDone, anyone else Taken.
        /// </summary>
        public MissionVerdict43 Claim(MissionSlot43 slot, long player, string name)
        {
            if (player == 0)
            {
                return MissionVerdict43.NoJob;
            }
            if (slot == MissionSlot43.Shared)
            {
                if (Shared == null)
                {
                    return MissionVerdict43.NoJob;
                }
                // The winner is checked before any other winner, so a repeat ask from the winner
                // gets AlreadyDone rather than Taken.
                if (Winner == player)
                {
                    return MissionVerdict43.AlreadyDone;
                }
                if (Winner != 0)
                {
                    return MissionVerdict43.Taken;
                }
                Winner = player;
                WinnerName = name ?? "";
                return MissionVerdict43.Ok;
            }
            // A personal claim needs an offer stored under that player; having no offer is NoJob,
            // not Taken.
            if (!Personal.ContainsKey(player))
            {
                return MissionVerdict43.NoJob;
            }
            // HashSet.Add returns false for a player already in the set, which turns a second
            // claim into AlreadyDone.
            return PersonalDone.Add(player) ? MissionVerdict43.Ok : MissionVerdict43.AlreadyDone;
        }

        // day|gen|shared|winner|winnerName|p~j;p~j|done;done — the name has | ; ~ replaced
        public string Pack()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Day.ToString(CultureInfo.InvariantCulture)).Append(Sep).Append(Gen.ToString(CultureInfo.InvariantCulture)).Append(Sep);
            sb.Append(Shared?.Pack() ?? "").Append(Sep).Append(Winner.ToString(CultureInfo.InvariantCulture)).Append(Sep);
            // The separators in the name are swapped out so the packed string still splits into
            // seven fields. Unpack keeps the swapped name and does not restore it.
            sb.Append((WinnerName ?? "").Replace(Sep, '/').Replace(ListSep, ',').Replace(PairSep, '-')).Append(Sep);
            bool first = true;
            foreach (KeyValuePair<long, MissionJob43> kv in Personal)
            {
                if (!first)
                {
                    sb.Append(ListSep);
                }
                first = false;
                // Each personal entry is written as id~job, and entries are joined with
                // semicolons.
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(PairSep).Append(kv.Value.Pack());
            }
            sb.Append(Sep);
            first = true;
            foreach (long id in PersonalDone)
            {
                if (!first)
                {
                    sb.Append(ListSep);
                }
                first = false;
                sb.Append(id.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static MissionBoardState43 Unpack(string s)
        {
            MissionBoardState43 st = new MissionBoardState43();
            if (string.IsNullOrEmpty(s))
            {
                return st;
            }
            // An empty state packs as "12|1||0|||": day 12, gen 1, no shared job, winner 0, no
            // name, no personal jobs and no finished players, which is seven fields.
            string[] f = s.Split(Sep);
            // Any other field count gives the blank state and discards the whole string.
            if (f.Length != 7)
            {
                return st;
            }
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day)
                || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int gen)
                || !long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long win))
            {
                return st;
            }
            st.Day = day;
            st.Gen = gen;
            st.Shared = MissionJob43.Unpack(f[2]);
            st.Winner = win;
            st.WinnerName = f[4];
            foreach (string pair in f[5].Split(new[] { ListSep }, StringSplitOptions.RemoveEmptyEntries))
            {
                int cut = pair.IndexOf(PairSep);
                // cut > 0 requires a non-empty id before the tilde. A pair whose id does not
                // parse, or whose job unpacks to null, is dropped, and a repeated id keeps the
                // last job.
                if (cut > 0 && long.TryParse(pair.Substring(0, cut), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                {
                    MissionJob43 j = MissionJob43.Unpack(pair.Substring(cut + 1));
                    if (j != null)
                    {
                        st.Personal[id] = j;
                    }
                }
            }
            // Finished ids are restored as they are, without checking them against Personal.
            foreach (string id in f[6].Split(new[] { ListSep }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                {
                    st.PersonalDone.Add(parsed);
                }
            }
            return st;
        }
    }
}
