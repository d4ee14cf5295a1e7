using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Quests67
{
    /// <summary>
    /// The item lists of the starter quest (rewards, the help kit, a pending delivery) as text:
    /// 'Prefab:count' separated by ','.
    /// </summary>
    public static class QuestItems67
    {
        /// <summary>At most this many entries are read from one list.</summary>
        public const int MaxItems = 12;

        /// <summary>The entries of a list; a bad entry is skipped and told in <paramref name="bad"/>.</summary>
        public static List<QuestItem67> Parse(string text, out List<string> bad)
        {
            var items = new List<QuestItem67>();
            bad = new List<string>();
            foreach (string part in (text ?? "").Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                int colon = t.IndexOf(':');
                int count;
                string prefab = colon > 0 ? t.Substring(0, colon).Trim() : "";
                if (prefab.Length == 0
                    || !int.TryParse(t.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    || count < 1)
                {
                    bad.Add("'" + t + "' is not 'Prefab:count' with a count of 1 or more");
                    continue;
                }
                if (items.Count >= MaxItems)
                {
                    bad.Add("'" + t + "' is past the " + MaxItems + " items a list may hold");
                    continue;
                }
                items.Add(new QuestItem67 { Prefab = prefab, Count = count });
            }
            return items;
        }

        public static string Pack(IList<QuestItem67> items)
        {
            var sb = new StringBuilder();
            if (items == null) return "";
            foreach (QuestItem67 it in items)
            {
                if (it == null || string.IsNullOrEmpty(it.Prefab) || it.Count < 1) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(it.Prefab).Append(':').Append(it.Count.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>A pending delivery with more items added: counts of the same prefab are summed.</summary>
        public static string Merge(string pending, IList<QuestItem67> add)
        {
            List<string> bad;
            List<QuestItem67> all = Parse(pending, out bad);
            foreach (QuestItem67 it in add ?? new List<QuestItem67>())
            {
                if (it == null || string.IsNullOrEmpty(it.Prefab) || it.Count < 1) continue;
                QuestItem67 same = all.Find(x => string.Equals(x.Prefab, it.Prefab, StringComparison.Ordinal));
                if (same != null) same.Count = (int)Math.Min(int.MaxValue, (long)same.Count + it.Count);
                else all.Add(new QuestItem67 { Prefab = it.Prefab, Count = it.Count });
            }
            return Pack(all);
        }

        /// <summary>The coins a list pays.</summary>
        public static int CoinsIn(string text)
        {
            List<string> bad;
            long coins = 0;
            foreach (QuestItem67 it in Parse(text, out bad))
                if (it.Prefab == "Coins") coins += it.Count;
            return (int)Math.Min(int.MaxValue, coins);
        }
    }
}
