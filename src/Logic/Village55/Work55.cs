using System;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// P-VAMP-55 slice 3 — settlers working the settlement's gathering spots.
    ///
    /// Pure: no Unity, no key/value store, no time source. The component gathers
    /// the settlement's facts and asks this file who works which spot, when the
    /// work window is open and what a worked spot yields.
    /// </summary>
    public static class Work55_3
    {
        public const string Section = "SettlementWork";
        public const string JobSection = "WorkSpotJobs";
        public const string KeyWalk = "vg_l553_walk";
        public const string KeyHome = "vg_l553_home";
        public const string KeyKind = "vg_l553_kind";
        public const string KeyLedger = "vg_l553_ledger";
        public const string KeyJob = "vg_l553_job";

        public const string KeyMonster = "vg_l553_mon";
        public const string TokWorkLumber = "$vg_l534_hist_l553_work_lumber";
        public const string TokWorkMine = "$vg_l534_hist_l553_work_mine";
        public const string TokWorkHunt = "$vg_l534_hist_l553_work_hunt";
        public const string TokWorkFish = "$vg_l534_hist_l553_work_fish";

        public const string TokJobBring = "$vg_l534_hist_l553_job_bring";
        public const string TokJobGuard = "$vg_l534_hist_l553_job_guard";
        public const string TokJobClear = "$vg_l534_hist_l553_job_clear";

        public const string OutFood = "food";
        public const string ItemStone = "Stone";
        public const string ItemWood = "Wood";

        // Config defaults — WorkSettings55_3.Clamped() clamps to the same values.
        public const float DefaultTickSeconds = 30f;
        public const float DefaultWalkRange = 150f;
        public const float DefaultArriveRadius = 10f;
        public const float DefaultWorkerShare = 0.5f;
        public const int DefaultWorkersPerSpot = 2;
        public const float DefaultWorkStart = 0.27f;
        public const float DefaultWorkEnd = 0.7f;

        // Yields per worked cycle.
        public const float DefaultLumberWood = 6f;
        public const float DefaultMineOre = 3f;
        public const float DefaultMineStone = 6f;

        public const float DefaultHuntFood = 2f;
        public const float DefaultHuntMeat = 2f;
        public const float DefaultHuntHides = 1f;

        public const float DefaultFishFood = 2f;
        public const float DefaultFishMeat = 2f;

        /// <summary>The work window is sampled every 10 s; a sample counts with
        /// its full seconds.</summary>
        public const double SampleSeconds = 10.0;

        public static readonly string[] HistoryTokens =
        {
            TokWorkLumber, TokWorkMine, TokWorkHunt, TokWorkFish,
            TokJobBring, TokJobGuard, TokJobClear,
        };

        /// <summary>Whether the time of day lies in the work window.</summary>
        public static bool WorkTime(float visible, WorkSettings55_3 s)
        {
            // The window is half-open: WorkStart counts as work time and WorkEnd does not.
            return visible >= s.WorkStart && visible < s.WorkEnd;
        }

        /// <summary>Seconds of the interval that sat in the work window,
        /// counted in samples.</summary>
        public static double WorkSeconds(double from, double to, Func<double, float> visibleAt, WorkSettings55_3 s)
        {
            if (visibleAt == null || to <= from)
            {
                return 0d;
            }

            double work = 0d;
            // Each sample is judged at its midpoint, and the last one may be short. For example,
            // from 0 to 25 the samples are 10, 10 and 5 s, judged at 5, 15 and 22.5.
            for (double p = from; p < to; p += SampleSeconds)
            {
                double seg = Math.Min(SampleSeconds, to - p);
                if (WorkTime(visibleAt(p + (seg * 0.5)), s))
                {
                    work += seg;
                }
            }

            return work;
        }

        /// <summary>Map an assigned job to the gathering kind.</summary>
        public static string KindOfJob(int job)
        {
            // Any int is accepted; unknown jobs map to "", which Assign treats as having no spot
            // of their own.
            switch ((Job43)job)
            {
                case Job43.Lumberjack:
                    return "lumber";
                case Job43.Miner:
                    return "mine";
                case Job43.Hunter:
                    return "hunt";
                case Job43.Fisher:
                    return "fish";
                default:
                    return "";
            }
        }

        /// <summary>Decide who works at which spot (pure — the component owns
        /// the clock and the keys).</summary>
        public static System.Collections.Generic.Dictionary<string, string> Assign(
            WorkSite55_3 site, System.Collections.Generic.IList<Worker55_3> workers, WorkSettings55_3 s)
        {
            var work = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // Disabled settings, or a site whose chain is not running, assign nobody.
            if (site == null || workers == null || s == null || !s.Enabled || !site.Running)
            {
                return work;
            }

            var kinds = new System.Collections.Generic.List<string>(4);
            // The order of WorkKinds53_3.All sets the round-robin order in tier 2.
            foreach (string k in WorkKinds53_3.All)
            {
                if (site.Spot(k) != null)
                {
                    kinds.Add(k);
                }
            }

            if (kinds.Count == 0 || s.WorkersPerSpot <= 0)
            {
                return work;
            }

            // The hands counted from the head count: floor of the share,
            // capped at the free seats.
            var alive = (int)Math.Floor((double)(workers.Count * s.WorkerShare + 1E-4f));
            // For example, 2 spots with 2 seats each cap the hands at 4.
            alive = Math.Min(alive, kinds.Count * s.WorkersPerSpot);
            if (alive <= 0)
            {
                return work;
            }

            var spare = new System.Collections.Generic.List<Worker55_3>(workers.Count);
            foreach (Worker55_3 w in workers)
            {
                if (w != null && !w.Hungry)
                {
                    spare.Add(w);
                }
            }

            // Sorting by Id makes the assignment independent of the order workers arrive in.
            spare.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            var seats = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string k in kinds)
            {
                seats[k] = 0;
            }

            // Tier 1 — a hand already working a spot stays at it while it has
            // a free seat.
            for (var i = 0; i < spare.Count && alive > 0; i++)
            {
                Worker55_3 w = spare[i];
                // A hand keeps his current spot only while it still exists here and has a free
                // seat. The i-- after RemoveAt keeps the loop on the next hand.
                if (!string.IsNullOrEmpty(w.Kind) && seats.TryGetValue(w.Kind, out int had) && had < s.WorkersPerSpot)
                {
                    work[w.Id] = w.Kind;
                    seats[w.Kind] = had + 1;
                    alive -= 1;
                    spare.RemoveAt(i--);
                }
            }

            // Tier 2 — fill the remaining seats round-robin across the spots,
            // one seat per spot per pass: hands of the spot's own job first,
            // else a hand whose job has no spot here, else the first hand.
            for (var cap = 1; cap <= s.WorkersPerSpot && alive > 0; cap++)
            {
                foreach (string k in kinds)
                {
                    if (alive <= 0)
                    {
                        break;
                    }

                    if (spare.Count == 0)
                    {
                        break;
                    }

                    if (seats[k] >= cap)
                    {
                        continue;
                    }

                    var pick = -1;
                    var fallback = -1;
                    for (var i = 0; i < spare.Count; i++)
                    {
                        string mine = KindOfJob(spare[i].Job);
                        if (mine == k)
                        {
                            pick = i;
                            break;
                        }

                        // The fallback is a hand with no gathering job, or one whose job's spot is
                        // absent here, so a hand who could work his own spot is not pulled away
                        // from it.
                        if (fallback < 0 && (mine.Length == 0 || !seats.ContainsKey(mine)))
                        {
                            fallback = i;
                        }
                    }

                    if (pick < 0)
                    {
                        // With neither, the lowest-Id spare hand is taken.
                        pick = fallback >= 0 ? fallback : 0;
                    }

                    work[spare[pick].Id] = k;
                    seats[k] += 1;
                    alive -= 1;
                    spare.RemoveAt(pick);
                }
            }

            return work;
        }

        /// <summary>A worker's strength at his spot by morale: from morale 30 up
        /// it is raised by a third of the morale work bonus, below it is halved.</summary>
        public static float MoraleFactor(int morale)
        {
            // Morale 29 gives 0.5; morale 30 gives 1 + WorkBonus(30)/3.
            return morale >= 30 ? 1f + (Morale43.WorkBonus(morale) / 3f) : 0.5f;
        }

        /// <summary>
        /// What a worked spot produces, by kind: lumber gives wood; a mine gives
        /// ore when the site has a real ore, else stone into the stock; hunting
        /// gives food, meat and hides; fishing gives food and meat.
        /// </summary>
        public static WorkYield55_3 Yield(string kind, bool ore, WorkSettings55_3 s)
        {
            // An unknown kind yields nothing.
            var y = new WorkYield55_3();
            switch (kind)
            {
                case "lumber":
                    y.Chain.Add(new System.Collections.Generic.KeyValuePair<string, float>("wood", s.LumberWood));
                    break;
                case "mine":
                    if (ore)
                    {
                        y.Chain.Add(new System.Collections.Generic.KeyValuePair<string, float>("ore", s.MineOre));
                    }
                    else
                    {
                        // Without a metal ore the mine adds stone to the stock, not to the chain.
                        y.Stock.Add(new System.Collections.Generic.KeyValuePair<string, float>(ItemStone, s.MineStone));
                    }
                    break;
                case "hunt":
                    y.Food = s.HuntFood;
                    y.Chain.Add(new System.Collections.Generic.KeyValuePair<string, float>("meat", s.HuntMeat));
                    y.Chain.Add(new System.Collections.Generic.KeyValuePair<string, float>("hides", s.HuntHides));
                    break;
                case "fish":
                    y.Food = s.FishFood;
                    y.Chain.Add(new System.Collections.Generic.KeyValuePair<string, float>("meat", s.FishMeat));
                    break;
            }

            return y;
        }

        /// <summary>
        /// Take the gathering sources out of the chain sources, since worked spots
        /// now supply them. A set that had fish but neither hunt nor pen is marked
        /// "fish-only".
        /// </summary>
        public static void TakeOverChainSources(ChainSources54_5 src, bool on)
        {
            if (!on || src == null)
            {
                return;
            }

            // Fish-only must be decided before the removal below takes fish and hunt out of the
            // set.
            var fishOnly = src.Has("fish") && !src.Has("hunt") && !src.Has("pen");
            foreach (string sub in new[] { "lumber", "hunt", "fish", "mine", "ore" })
            {
                src.Have.Remove(sub);
            }

            if (fishOnly)
            {
                src.Have.Add("fish-only");
            }
        }

        public static bool On
        {
            get
            {
                // Null live settings count as off.
                return Live != null && Live.Enabled;
            }
        }

        public static string N(float v)
        {
            // Rounds down with a small epsilon: 5.9 gives "5" and 2.99995 gives "3". Negative
            // values round away from zero: -0.5 gives "-1".
            return ((int)Math.Floor((double)(v + 1E-4f))).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string WorkToken(string kind)
        {
            switch (kind)
            {
                case "lumber":
                    return TokWorkLumber;
                case "mine":
                    return TokWorkMine;
                case "hunt":
                    return TokWorkHunt;
                case "fish":
                    return TokWorkFish;
                default:
                    return null;
            }
        }

        /// <summary>2D distance — the radius is a horizontal walk.</summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            return (float)Math.Sqrt(((ax - bx) * (ax - bx)) + ((az - bz) * (az - bz)));
        }

        /// <summary>
        /// A job order is accepted only from the server peer, and never from
        /// peer id 0.
        /// </summary>
        public static bool AcceptFromServer(long sender, long serverPeer)
        {
            // Peer id 0 is refused even when the server peer is 0.
            return sender == serverPeer && sender != 0L;
        }

        // Live clamped settings, pushed from the component.
        public static WorkSettings55_3 Live = new WorkSettings55_3();
    }

    /// <summary>The saved state of the component: the days it last ran, the
    /// partial amounts and what today granted, packed into one string.</summary>
    public sealed class WorkLedger55_3
    {
        /// <summary>
        /// -1 means the day has never been recorded.
        /// </summary>
        public long Day = -1L;
        public long HistoryDay = -1L;
        public long PostDay = -1L;
        public readonly System.Collections.Generic.Dictionary<string, float> Part = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);
        public readonly System.Collections.Generic.Dictionary<string, float> Today = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);

        public float TodayOf(string kind)
        {
            float v;
            return Today.TryGetValue(kind ?? "", out v) ? v : 0f;
        }

        public string Pack()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("d=").Append(Day.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(";h=").Append(HistoryDay.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(";j=").Append(PostDay.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Only positive entries are written, sorted by key, so equal ledgers pack to equal
            // strings. Part keeps 4 decimals and Today 2; a full ledger looks like
            // "d=12;h=12;j=-1|p:wood=0.5|t:wood=6".
            sb.Append("|p:").Append(string.Join(",", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Part, x => x.Value > 1E-4f), x => x.Key, StringComparer.Ordinal),
                x => x.Key + "=" + x.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))));
            sb.Append("|t:").Append(string.Join(",", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Today, x => x.Value > 1E-4f), x => x.Key, StringComparer.Ordinal),
                x => x.Key + "=" + x.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))));
            return sb.ToString();
        }

        public static WorkLedger55_3 Unpack(string s)
        {
            var w = new WorkLedger55_3();
            if (string.IsNullOrEmpty(s))
            {
                return w;
            }

            foreach (string seg in s.Split('|'))
            {
                if (seg.StartsWith("p:", StringComparison.Ordinal) || seg.StartsWith("t:", StringComparison.Ordinal))
                {
                    // The two-letter prefix picks the dictionary, and the rest is a
                    // comma-separated list.
                    var dst = seg[0] == 'p' ? w.Part : w.Today;
                    foreach (string kv in seg.Substring(2).Split(','))
                    {
                        var at = kv.IndexOf('=');
                        float v;
                        // The key runs up to the first '='. Values not strictly between 0 and
                        // 100000, or that fail to parse, are dropped.
                        if (at > 0 && float.TryParse(kv.Substring(at + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0f && v < 100000f)
                        {
                            dst[kv.Substring(0, at)] = v;
                        }
                    }

                    continue;
                }

                // Any other segment is read as ';'-separated day fields. Unknown keys and bad
                // numbers are ignored, and missing days stay at -1.
                foreach (string kv in seg.Split(';'))
                {
                    var at = kv.IndexOf('=');
                    long v;
                    if (at <= 0 || !long.TryParse(kv.Substring(at + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        continue;
                    }

                    switch (kv.Substring(0, at))
                    {
                        case "d":
                            w.Day = v;
                            break;
                        case "h":
                            w.HistoryDay = v;
                            break;
                        case "j":
                            w.PostDay = v;
                            break;
                    }
                }
            }

            return w;
        }
    }

    /// <summary>One settler as the work assignment sees him.</summary>
    public sealed class Worker55_3
    {
        public string Id = "";
        public int Job;
        /// <summary>
        /// New workers start at morale 50, above the halving threshold in MoraleFactor.
        /// </summary>
        public int Morale = 50;
        public bool Hungry;
        public float X;
        public float Z;

        /// <summary>The kind of spot the settler is working now ("" for none).</summary>
        public string Kind = "";
    }

    /// <summary>Where and what a work site is — the component's read.</summary>
    public sealed class WorkSite55_3
    {
        public long AnchorId;
        public float X;
        public float Z;

        /// <summary>The site's gathering spots.</summary>
        public System.Collections.Generic.List<WorkSpot53_3> Spots = new System.Collections.Generic.List<WorkSpot53_3>();

        /// <summary>True when the settlement's chain is being produced right
        /// now.</summary>
        public bool Running = true;

        public string Biome = "Meadows";

        /// <summary>True when the site is a town.</summary>
        public bool Town;

        public WorkSpot53_3 Spot(string kind)
        {
            foreach (WorkSpot53_3 p in Spots)
            {
                // Only found spots count, and the first found spot of a kind wins.
                if (p.Found && p.Kind == kind)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>True when the site's mine spot works an ore that has a
        /// metal.</summary>
        public bool Ore
        {
            get
            {
                WorkSpot53_3 p = Spot("mine");
                // The mine counts as ore only when its source is an ore and has a metal; otherwise
                // Yield gives stone.
                return p != null && WorkSpots53_3.IsOre(p.Source) && Chains54_5.MetalOf(p.Source) != null;
            }
        }
        public string Site = "";
    }

    /// <summary>The work settings the component reads; Clamped() keeps every
    /// value in range and falls back to the default for NaN.</summary>
    public sealed class WorkSettings55_3
    {
        public bool Enabled = true;
        public float TickSeconds = Work55_3.DefaultTickSeconds;
        public float WalkRange = Work55_3.DefaultWalkRange;
        public float ArriveRadius = Work55_3.DefaultArriveRadius;
        public int WorkersPerSpot = Work55_3.DefaultWorkersPerSpot;
        public float WorkerShare = Work55_3.DefaultWorkerShare;
        public float WorkStart = Work55_3.DefaultWorkStart;
        public float WorkEnd = Work55_3.DefaultWorkEnd;
        public float LumberWood = Work55_3.DefaultLumberWood;
        public float MineOre = Work55_3.DefaultMineOre;
        public float MineStone = Work55_3.DefaultMineStone;
        public float HuntFood = Work55_3.DefaultHuntFood;
        public float HuntMeat = Work55_3.DefaultHuntMeat;
        public float HuntHides = Work55_3.DefaultHuntHides;
        public float FishFood = Work55_3.DefaultFishFood;
        public float FishMeat = Work55_3.DefaultFishMeat;

        public WorkSettings55_3 Clamped()
        {
            // The clone leaves this instance unchanged; Enabled is copied as is.
            var c = (WorkSettings55_3)MemberwiseClone();
            c.TickSeconds = Cl(TickSeconds, 10f, 3600f, Work55_3.DefaultTickSeconds);
            c.WalkRange = Cl(WalkRange, 0f, 1000f, Work55_3.DefaultWalkRange);
            c.ArriveRadius = Cl(ArriveRadius, 2f, 50f, Work55_3.DefaultArriveRadius);
            // 0 to 10 seats; 0 makes Assign give no work.
            c.WorkersPerSpot = Math.Max(0, Math.Min(10, WorkersPerSpot));
            c.WorkerShare = Cl(WorkerShare, 0f, 1f, Work55_3.DefaultWorkerShare);
            c.WorkStart = Cl(WorkStart, 0.2f, 0.7f, Work55_3.DefaultWorkStart);
            // The end's lower bound uses the clamped start, so the window is always at least 0.05
            // long. A start of 0.7 forces the end into [0.75, 0.8].
            c.WorkEnd = Cl(WorkEnd, c.WorkStart + 0.05f, 0.8f, Work55_3.DefaultWorkEnd);
            // Fields are looked up by name, so these strings must match the field names exactly. A
            // NaN yield becomes 0, not its default.
            foreach (string k in new[] { "LumberWood", "MineOre", "MineStone", "HuntFood", "HuntMeat", "HuntHides", "FishFood", "FishMeat" })
            {
                var f = typeof(WorkSettings55_3).GetField(k);
                f.SetValue(c, Cl((float)f.GetValue(this), 0f, 100f, 0f));
            }

            return c;
        }

        internal static float Cl(float v, float lo, float hi, float d)
        {
            // NaN takes the default, and infinities clamp to the bounds.
            return float.IsNaN(v) ? d : Math.Max(lo, Math.Min(hi, v));
        }
    }

    /// <summary>What a worked spot yields: food, chain amounts and stock items.</summary>
    public sealed class WorkYield55_3
    {
        public float Food;
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> Chain = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> Stock = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
    }

    /// <summary>The component's per-world clock.</summary>
    public sealed class WorkClock55_3
    {
        public double Next;
        public double Last = double.NaN;
        public bool Seen;
    }
}
