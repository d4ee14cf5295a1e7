using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// P-VAMP-100: the ore of the mines. Each spot is a
    /// network object the server makes:
    ///   iron      ore:iron-n      mudpile
    ///   marble    ore:marble-n    VG_MarblePile100
    /// Missing piles come back once a refill cycle has passed.
    /// </summary>
    public static class Ore100
    {
        /// <summary>The refill cycle length (days).</summary>
        public const int DefaultRefillDays = 3;

        /// <summary>Whether a mine's refill is due: always the first time, afterwards
        /// once every cycle of days.</summary>
        public static bool RefillDue(long day, long lastDay, int everyDays)
        {
            // A negative lastDay means never refilled, so the refill is due. With everyDays at 0
            // or below it is never due again. Last 5, every 3: due from day 8.
            return lastDay < 0 || (everyDays > 0 && day - lastDay >= everyDays);
        }

        /// <summary>An ore pile's role, ore:&lt;mine&gt;-&lt;n&gt;.</summary>
        public static string Role(string mine, int n)
        {
            return "ore:" + mine + "-" + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Which of a mine's planned piles are not standing.</summary>
        public static List<string> Missing(IEnumerable<string> planned, ICollection<string> standing)
        {
            // A null planned gives an empty list; a null standing counts every planned pile
            // missing. Planned order and duplicates are kept.
            return (planned ?? Enumerable.Empty<string>())
                .Where(r => standing == null || !standing.Contains(r)).ToList();
        }
    }

    /// <summary>The break-ins at the mines' breaches.</summary>
    public static class BreakIn100
    {
        /// <summary>How often a break-in happens, on average, in in-game days.</summary>
        public const int DefaultEveryDays = 3;

        /// <summary>How long a break-in lasts, in minutes.</summary>
        public const float DefaultMinutes = 20f;

        /// <summary>Whether a break-in starts: someone is inside, none is running, the day
        /// was not rolled yet, and the roll falls under one in everyDays.</summary>
        public static bool Roll(bool someoneInside, bool running, long day, long rolledDay, int everyDays, double roll)
        {
            // With everyDays 3 a roll under 1/3 starts one. With everyDays at 0 or below none ever
            // starts.
            return someoneInside && !running && everyDays > 0 && day != rolledDay
                && roll < 1d / everyDays;
        }

        /// <summary>Whether this day's roll is used up by this check.</summary>
        public static bool RollSpent(bool someoneInside, bool running, long day, long rolledDay)
        {
            // Unlike Roll, this ignores everyDays and the roll, so a lost roll still uses up the
            // day.
            return someoneInside && !running && day != rolledDay;
        }

        /// <summary>Which mine a break-in hits.</summary>
        public static string Pick(double roll)
        {
            // A roll in [0, 1) splits the two mines evenly.
            return roll < 0.5 ? "iron" : "marble";
        }

        /// <summary>Whether a break-in has run its time.</summary>
        public static bool MustEnd(float secondsRunning, float minutes)
        {
            // Twenty minutes is 1200 s. Minutes at 0 or below never end a break-in.
            return minutes > 0f && secondsRunning >= minutes * 60f;
        }
    }

    /// <summary>
    /// P-VAMP-100: the mines' jobs for the board's supporters: bringing ore
    /// from each mine and clearing Bloodreavers at each breach.
    /// </summary>
    public static class Missions100
    {
        /// <summary>How much ore a supporter brings per job, by default.</summary>
        public const int DefaultBringIron = 20;
        public const int DefaultBringMarble = 10;

        /// <summary>How many Bloodreavers a clear job asks for, by default.</summary>
        public const int DefaultClear = 3;

        public const string Prefix = "p100:";
        public const string IronScrap = "IronScrap";
        public const string Bloodreaver = "VG_SabbatVampire";

        /// <summary>A job's source: p100:&lt;mine&gt;:&lt;item&gt;:&lt;n&gt;.</summary>
        public static string Source(string mine, string item, int count)
        {
            return Prefix + mine + ":" + item + ":" + count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Reads a job's source; false if it is not a mine job's.</summary>
        public static bool Parse(string source, out string mine, out string item, out int count)
        {
            mine = item = null;
            count = 0;
            if (string.IsNullOrEmpty(source) || !source.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            var p = source.Substring(Prefix.Length).Split(':');
            // On any failure the outs are reset to null and 0. Count 1..200 matches Clamp in
            // Spots; clear jobs stay at 1..10, inside it.
            if (p.Length != 3 || (p[0] != "iron" && p[0] != "marble")
                || !ZaltaVel.Logic.Settlements43.Missions43b.IsName(p[1])
                || !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || count < 1 || count > 200) { count = 0; return false; }
            mine = p[0];
            item = p[1];
            return true;
        }

        /// <summary>The spot word of a job's mine, or null if the source is not a mine
        /// job's.</summary>
        public static string SpotWord(string source)
        {
            string m, i;
            int n;
            if (!Parse(source, out m, out i, out n)) return null;
            // The same mapping as Mine100.SpotWord.
            return m == "iron" ? "p100_iron" : "p100_marble";
        }

        /// <summary>Both mines' work spots: each mine's ore job at its work spot and its
        /// clear job at its breach, facing the breach.</summary>
        public static List<ZaltaVel.Logic.Build.WorkSpot53_3> Spots(
            float ox, float oz, int bringIron, int bringMarble, int clear)
        {
            var l = new List<ZaltaVel.Logic.Build.WorkSpot53_3>();
            foreach (Mine100 m in MinePlan100.All())
            {
                int bring = m.Id == "iron" ? bringIron : bringMarble;
                // Parse reads these sources back, so the item must pass Missions43b.IsName and the
                // count stay in 1..200.
                string item = m.Id == "iron" ? IronScrap : "BlackMarble";
                l.Add(new ZaltaVel.Logic.Build.WorkSpot53_3()
                {
                    Kind = "mine", X = ox + m.Work.X, Z = oz + m.Work.Z, Yaw = m.BreachYaw, Found = true,
                    Source = Source(m.Id, item, Clamp(bring))
                });
                l.Add(new ZaltaVel.Logic.Build.WorkSpot53_3()
                {
                    Kind = "hunt", X = ox + m.Breach.X, Z = oz + m.Breach.Z, Yaw = m.BreachYaw, Found = true,
                    Source = Source(m.Id, Bloodreaver, Math.Max(1, Math.Min(10, clear)))
                });
            }
            return l;
        }

        private static int Clamp(int n) { return Math.Max(1, Math.Min(200, n)); }
    }
}
