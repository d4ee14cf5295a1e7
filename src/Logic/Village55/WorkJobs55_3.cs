/*
 * Holds the settings for a settlement's notice-board jobs and the job record itself, which is
 * stored as a single text string. WorkJobSettings55_3.Clamped returns a bounded copy of the
 * settings. CoinsOf, StandingOf and MonsterFor turn a job kind or a biome into its reward or its
 * monster. WorkJob55_3.Pack writes a job as 19 '|'-separated fields in a fixed order, and Unpack
 * reads them back, refusing the whole record when any required field fails to parse. Watched reads
 * the same layout directly, so the field order in Pack, Unpack and Watched must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    public sealed class WorkJobSettings55_3
    {
        public bool Enabled = true;
        public float BringWeight = 2f, GuardWeight = 1f, ClearWeight = 1f;
        public int BringCoins = 40, GuardCoins = 60, ClearCoins = 80;
        public int BringStanding = 2, GuardStanding = 3, ClearStanding = 4;
        public int BringWood = 20, BringStone = 15, GuardCount = 2, ClearCount = 3;

        public int MaxTakers = 4;
        public float GuardMinutes = 4f, ClearMinutes = 20f;
        public float PresentRadius = 40f, VisitRadius = 12f;
        // "biome:Monster" CSV, picked by the village biome;
        // first entry is the fallback.
        public string GuardMonsters = "Meadows:Neck,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee";
        public string ClearMonsters = "Meadows:Greyling,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee";

        public WorkJobSettings55_3 Clamped()
        {
            // Works on a shallow copy, so the settings object it was called on keeps its raw
            // values; each field of the copy is then bounded on its own.
            var s = (WorkJobSettings55_3)MemberwiseClone();
            s.BringWeight = WorkSettings55_3.Cl(BringWeight, 0f, 100f, 0f);
            s.GuardWeight = WorkSettings55_3.Cl(GuardWeight, 0f, 100f, 0f);
            s.ClearWeight = WorkSettings55_3.Cl(ClearWeight, 0f, 100f, 0f);
            s.BringCoins = Ci(BringCoins, 0, 10000);
            s.GuardCoins = Ci(GuardCoins, 0, 10000);
            s.ClearCoins = Ci(ClearCoins, 0, 10000);
            s.BringStanding = Ci(BringStanding, 0, 100);
            s.GuardStanding = Ci(GuardStanding, 0, 100);
            s.ClearStanding = Ci(ClearStanding, 0, 100);
            // Bring amounts and ClearCount are held to at least one, but GuardCount may fall to
            // zero.
            s.BringWood = Ci(BringWood, 1, 200);
            s.BringStone = Ci(BringStone, 1, 200);
            s.GuardCount = Ci(GuardCount, 0, 10);
            s.ClearCount = Ci(ClearCount, 1, 10);
            s.MaxTakers = Ci(MaxTakers, 1, 10);
            s.GuardMinutes = WorkSettings55_3.Cl(GuardMinutes, 1f, 60f, 4f);
            s.ClearMinutes = WorkSettings55_3.Cl(ClearMinutes, 2f, 120f, 20f);
            s.PresentRadius = WorkSettings55_3.Cl(PresentRadius, 10f, 200f, 40f);
            s.VisitRadius = WorkSettings55_3.Cl(VisitRadius, 3f, 60f, 12f);
            return s;
        }
        static int Ci(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }

        public int CoinsOf(WorkJobKind55_3 k)
        {
            if (k == WorkJobKind55_3.Clear) return ClearCoins;
            if (k == WorkJobKind55_3.Guard) return GuardCoins;
            // Any kind other than the three named ones, such as a zero value, earns no coins;
            // StandingOf below follows the same rule.
            return k == WorkJobKind55_3.Bring ? BringCoins : 0;
        }
        public int StandingOf(WorkJobKind55_3 k)
        {
            if (k == WorkJobKind55_3.Clear) return ClearStanding;
            if (k == WorkJobKind55_3.Guard) return GuardStanding;
            return k == WorkJobKind55_3.Bring ? BringStanding : 0;
        }

        // A biome's monster from a "biome:Monster,..." csv (both sides trimmed); the first valid entry
        // is the fallback, null if nothing parses.
        public static string MonsterFor(string list, string biome)
        {
            string first = null;
            foreach (var e in (list ?? "").Split(','))
            {
                int i = e.IndexOf(':');
                // Entries with no colon, or with nothing before the colon, are skipped.
                if (i <= 0) continue;
                string b = e.Substring(0, i).Trim(), m = e.Substring(i + 1).Trim();
                if (!Missions43b.IsName(m)) continue;   // a name the game can't spawn is skipped
                if (first == null) first = m;
                // The biome match ignores case: with "Meadows:Neck,Swamp:Draugr", biome "swamp"
                // gives "Draugr", and biome "Ocean" falls back to "Neck".
                if (string.Equals(b, biome, StringComparison.OrdinalIgnoreCase)) return m;
            }
            return first;
        }
    }

    // One job a settlement has put on the notice board, packed as a single '|'-separated record.
    public sealed class WorkJob55_3
    {
        public long Id;
        public WorkJobKind55_3 Kind;
        public float X, Z;
        public int Count, Coins, Standing;
        public long Day;
        public WorkJobState55_3 State;
        public double Start, End;
        public long Winner;
        /// <summary>
        /// Takers keeps its order and is de-duplicated on Unpack, while Loaded and Present are
        /// sets.
        /// </summary>
        public readonly List<long> Takers = new List<long>();
        public readonly HashSet<long> Loaded = new HashSet<long>();
        public readonly HashSet<long> Present = new HashSet<long>();
        public readonly List<string> Spawned = new List<string>();
        public readonly List<string> Fishers = new List<string>();
        public string Spot = "";
        public string Item = "";

        public bool Closed { get { return State == WorkJobState55_3.Done || State == WorkJobState55_3.Failed; } }
        public string Pack()
        {
            // Ids are joined with ';' inside one field; S strips '|' and ';' from each name so
            // that a name cannot split the record or its list.
            string L(IEnumerable<long> l) { return string.Join(";", l.Select(x => x.ToString(CultureInfo.InvariantCulture))); }
            string S(IEnumerable<string> l) { return string.Join(";", l.Select(x => (x ?? "").Replace("|", "").Replace(";", ""))); }
            // Coordinates and times keep at most three decimals, so 12.34567 packs as "12.346" and
            // is read back rounded.
            string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
            // These 19 entries are the field order that Unpack and Watched index into; Loaded and
            // Present are sorted so the same set always packs to the same text.
            return string.Join("|", new[] { Id.ToString(CultureInfo.InvariantCulture), ((int)Kind).ToString(CultureInfo.InvariantCulture), Spot ?? "", F(X), F(Z),
                Item ?? "", Count.ToString(CultureInfo.InvariantCulture), Coins.ToString(CultureInfo.InvariantCulture), Standing.ToString(CultureInfo.InvariantCulture),
                Day.ToString(CultureInfo.InvariantCulture), ((int)State).ToString(CultureInfo.InvariantCulture), F(Start), F(End),
                Winner.ToString(CultureInfo.InvariantCulture), L(Takers), L(Loaded.OrderBy(x => x)), L(Present.OrderBy(x => x)), S(Spawned), S(Fishers) });
        }
        public static WorkJob55_3 Unpack(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var b = s.Split('|');
            // Any other field count makes Unpack refuse the whole record.
            if (b.Length != 19) return null;
            var ci = CultureInfo.InvariantCulture;
            var j = new WorkJob55_3();
            int k, st;
            if (!long.TryParse(b[0], NumberStyles.Integer, ci, out j.Id)) return null;
            // Kind 0 is refused even when it is a defined value, so a parsed job always has one of
            // the other kinds.
            if (!int.TryParse(b[1], NumberStyles.Integer, ci, out k) || !Enum.IsDefined(typeof(WorkJobKind55_3), k) || k == 0) return null;
            if (!float.TryParse(b[3], NumberStyles.Float, ci, out j.X) || !float.TryParse(b[4], NumberStyles.Float, ci, out j.Z)) return null;
            if (!int.TryParse(b[6], NumberStyles.Integer, ci, out j.Count)) return null;
            if (!int.TryParse(b[7], NumberStyles.Integer, ci, out j.Coins)) return null;
            if (!int.TryParse(b[8], NumberStyles.Integer, ci, out j.Standing)) return null;
            if (!long.TryParse(b[9], NumberStyles.Integer, ci, out j.Day)) return null;
            if (!int.TryParse(b[10], NumberStyles.Integer, ci, out st) || !Enum.IsDefined(typeof(WorkJobState55_3), st)) return null;
            if (!double.TryParse(b[11], NumberStyles.Float, ci, out j.Start)) return null;
            if (!double.TryParse(b[12], NumberStyles.Float, ci, out j.End)) return null;
            if (!long.TryParse(b[13], NumberStyles.Integer, ci, out j.Winner)) return null;
            j.Kind = (WorkJobKind55_3)k; j.State = (WorkJobState55_3)st;
            j.Spot = b[2]; j.Item = b[5];
            // Count, Coins and Standing are clamped after parsing rather than refused, so an
            // out-of-range number still yields a job.
            j.Count = Math.Max(0, Math.Min(j.Count, 9999));
            j.Coins = Math.Max(0, Math.Min(j.Coins, 100000));
            j.Standing = Math.Max(0, Math.Min(j.Standing, 1000));
            // Duplicate takers are dropped while first-seen order is kept; Longs has already
            // dropped zeros and ids that do not parse.
            foreach (long t in Longs(b[14])) if (!j.Takers.Contains(t)) j.Takers.Add(t);
            foreach (long l in Longs(b[15])) j.Loaded.Add(l);
            foreach (long p in Longs(b[16])) j.Present.Add(p);
            // Empty names, such as those from an empty field, are not added.
            j.Spawned.AddRange(b[17].Split(';').Where(x => x.Length > 0));
            j.Fishers.AddRange(b[18].Split(';').Where(x => x.Length > 0));
            return j;
        }

        // A quick look at a packed job without the full parse: true while its state is still 0 or 1
        // and it has at least one taker.
        public static bool Watched(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return false;
            // col counts the '|' characters seen so far: the character after the tenth starts the
            // state field, and the character after the fourteenth starts the takers field.
            int col = 0;
            for (int i = 0; i < packed.Length - 1; i++)
            {
                if (packed[i] != '|') continue;
                col++;
                char c = packed[i + 1];
                if (col == 10 && c != '0' && c != '1') return false;   // any later state: not watched
                if (col == 14) return c != '|';                        // "" = no taker yet
            }
            return false;
        }

        /// <summary>
        /// Yields each parsable nonzero id from a ';' list; null or empty input yields nothing.
        /// </summary>
        static IEnumerable<long> Longs(string s)
        {
            foreach (string p in (s ?? "").Split(';'))
            {
                long v;
                if (long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v != 0) yield return v;
            }
        }
    }
}
