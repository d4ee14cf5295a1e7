using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// 53.6 — what a nearby chest can do for a house in trouble.
    ///
    /// The named items a settlement asks for are matched against what a chest
    /// holds; nothing is moved here.
    ///
    /// Nothing here touches a Unity type: counts come in as a function, so all of
    /// it runs under the unit tests.
    /// </summary>
    public static class ChestDelivery53_6
    {
        /// <summary>At most this many held lines are reported.</summary>
        public const int MaxLines = 16;

        /// <summary>The named items a settlement is asking for, in first-seen order,
        /// duplicates removed: what the levels and the hall cost, then what the last
        /// job asked for.</summary>
        public static List<string> Items(HouseSettings53_2 s, IEnumerable<string> lastJob)
        {
            var r = new List<string>();
            // Only valid names are kept, and List.Contains drops ordinal duplicates while keeping
            // first-seen order across needs, hall needs and the last job.
            void Add(string item) { if (Missions43b.IsName(item) && !r.Contains(item)) r.Add(item); }
            if (s?.Needs != null) foreach (var ms in s.Needs)
                if (ms != null) foreach (var ni in ms) Add(ni?.Item);
            if (s?.HallNeeds != null) foreach (var ms in s.HallNeeds)
                if (ms != null) foreach (var ni in ms) Add(ni?.Item);
            if (lastJob != null) foreach (string item in lastJob) Add(item);
            return r;
        }

        /// <summary>What the chest holds of those items — count(item) is how many the
        /// chest holds. Each line is capped at 9999, and no more than MaxLines lines
        /// are returned.</summary>
        public static List<KeyValuePair<string, int>> Held(IEnumerable<string> items, Func<string, int> count)
        {
            var r = new List<KeyValuePair<string, int>>();
            // Null inputs give an empty list, not an exception.
            if (items == null || count == null) return r;
            foreach (string item in items)
            {
                int n = count(item);
                // Zero or negative counts are left out; 12000 is reported as 9999.
                if (n > 0) r.Add(new KeyValuePair<string, int>(item, Math.Min(n, 9999)));
                // Stops after the sixteenth line, so count is never called for later items.
                if (r.Count >= MaxLines) break;
            }
            return r;
        }
    }
}
