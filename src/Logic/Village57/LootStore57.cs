/*
 * Turns the carrier and camp loot records into tab-separated text and parses that text back. The
 * text starts with a "v1" line, then one "R" row of 12 fields for each carrier, then one "C" row
 * of 10 fields for each camp. The last field of a camp row lists its goods, comma-separated, in
 * RaidLoot57's share format with an "@" timestamp on each entry. Parse never throws: bad lines are
 * dropped, and unreadable numbers become zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village57
{
    public sealed class LootStore57
    {
        // Invariant-culture round trip.
        static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Uses the "R" round-trip format so that timestamps read back by PD equal the values
        /// written.
        /// </summary>
        static string D(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A failed parse, NaN or infinity all yield 0, so one corrupt field cannot put NaN into a
        /// position.
        /// </summary>
        static float PF(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f; }
        static double PD(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : 0.0; }
        static int PI(string s) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        static long PL(string s) { long v; return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0L; }
        /// <summary>
        /// Tab and newline are the field and row separators, so they become spaces; for example, an
        /// id of "a\tb" is written as "a b".
        /// </summary>
        static string T(string s) { return (s ?? "").Replace("\t", " ").Replace("\n", " "); }

        public readonly List<Carrier57> Carriers = new List<Carrier57>();
        public readonly List<CampLoot57> Camps = new List<CampLoot57>();

        /// <summary>
        /// Returns the first match or null; Parse relies on the null to skip a key it has already
        /// read.
        /// </summary>
        public CampLoot57 Camp(string key) { return Camps.Find(c => c.Key == key); }
        public Carrier57 Carrier(string id) { return Carriers.Find(c => c.Id == id); }

        public string ToText()
        {
            var sb = new System.Text.StringBuilder("v1\n");
            foreach (Carrier57 c in Carriers)
                sb.Append("R\t").Append(T(c.Id)).Append('\t').Append(T(c.Item)).Append('\t')
                  .Append(c.Count.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(T(c.Camp)).Append('\t')
                  .Append(F(c.CampX)).Append('\t').Append(F(c.CampZ)).Append('\t').Append(T(c.Clan)).Append('\t')
                  .Append(F(c.LastX)).Append('\t').Append(F(c.LastZ)).Append('\t')
                  .Append(c.Trip.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(c.Home.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (CampLoot57 c in Camps)
            {
                string goods = string.Join(",", c.Goods.Where(x => x.Count > 0 && x.Item.Length > 0)
                    .Select(x => RaidLoot57.Share(x.Item, x.Count) + "@" + D(x.At)).ToArray());
                sb.Append("C\t").Append(T(c.Key)).Append('\t')
                  .Append(F(c.X)).Append('\t').Append(F(c.Z)).Append('\t').Append(T(c.Clan)).Append('\t')
                  .Append(T(c.Chest)).Append('\t').Append(F(c.ChestX)).Append('\t').Append(F(c.ChestY)).Append('\t').Append(F(c.ChestZ)).Append('\t')
                  .Append(goods).Append('\n');
            }
            return sb.ToString();
        }
        public static LootStore57 Parse(string text)
        {
            var s = new LootStore57();
            if (string.IsNullOrEmpty(text)) return s;
            foreach (string raw in text.Split('\n'))
            {
                string[] f = raw.TrimEnd('\r').Split('\t');
                // The "v1" header, blank lines and rows with the wrong field count all fail this
                // test and are ignored. A repeated id keeps only its first row.
                if (f.Length == 12 && f[0] == "R" && f[1].Length > 0 && s.Carrier(f[1]) == null)
                    s.Carriers.Add(new Carrier57
                    {
                        Id = f[1], Item = f[2], Count = Math.Max(0, PI(f[3])),
                        Camp = f[4], CampX = PF(f[5]), CampZ = PF(f[6]), Clan = f[7],
                        LastX = PF(f[8]), LastZ = PF(f[9]), Trip = PL(f[10]), Home = PL(f[11])
                    });
                else if (f.Length == 10 && f[0] == "C" && f[1].Length > 0 && s.Camp(f[1]) == null)
                {
                    // Camp rows follow the same rule: the first row for a key wins.
                    var c = new CampLoot57 { Key = f[1], X = PF(f[2]), Z = PF(f[3]), Clan = f[4], Chest = f[5], ChestX = PF(f[6]), ChestY = PF(f[7]), ChestZ = PF(f[8]) };
                    foreach (string goodsPart in f[9].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int at = goodsPart.LastIndexOf('@');
                        string item;
                        int count;
                        // Entries that fail to parse, or that have a zero count or an empty item,
                        // are skipped one by one; the rest of the camp row is still loaded.
                        if (RaidLoot57.ParseShare(at > 0 ? goodsPart.Substring(0, at) : goodsPart, out item, out count) && count > 0 && item.Length > 0)
                            c.Goods.Add(new Goods57(item, count, at > 0 ? PD(goodsPart.Substring(at + 1)) : 0.0));
                    }
                    s.Camps.Add(c);
                }
            }
            return s;
        }
    }
}
