using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>The per-process clock of the paid work.</summary>
    public sealed class WorkDirector55_3
    {
        /// <summary>
        /// Per-thread cache for WindowSeconds. Each thread starts with _window at 0, meaning
        /// nothing is cached yet.
        /// </summary>
        [ThreadStatic] static double _wLen;
        [ThreadStatic] static double _window;
        [ThreadStatic] static long _wDay;
        [ThreadStatic] static float _wStart;
        [ThreadStatic] static float _wEnd;

        // When each site was last stepped and when it is due next.
        readonly Dictionary<string, WorkClock55_3>  _clocks=new Dictionary<string, WorkClock55_3>(StringComparer.Ordinal);public void Reset(){_clocks.Clear();}
        /// <summary>
        /// A null site is looked up as "". Null means the site has never been ticked.
        /// </summary>
        public WorkClock55_3 ClockOf(string site) { WorkClock55_3 c; return _clocks.TryGetValue(site ?? "", out c) ? c : null; }

        // Every site whose time has come is stepped over the seconds since it was last stepped (at most
        // one and a half ticks); off the tick, a nearby player still has the site's taken job watched.
        public void Tick(IWorkWorld55_3 w, WorkSettings55_3 s, WorkJobSettings55_3 js)
        {
            if (w == null || s == null) return;
            double now = w.Now;
            foreach (var site in w.Sites())
            {
                if (site == null || string.IsNullOrEmpty(site.Site)) continue;
                WorkClock55_3 clk;
                // Next = 0 steps a new site at once. Last = now makes that first step cover 0
                // seconds.
                if (!_clocks.TryGetValue(site.Site, out clk)) _clocks[site.Site] = clk = new WorkClock55_3 { Next = 0, Last = now };
                float near = w.NearestPlayer(site.X, site.Z);
                float dt = VillageLife54.TickSeconds(s.TickSeconds, near);
                if (dt <= 0f || float.IsNaN(dt)) { clk.Last = now; clk.Next = 0; continue; }   // no tick span: re-syncs when called again
                if (clk.Next <= 0 || now >= clk.Next || clk.Next > now + dt)                    // due, or the saved instant is further off than one span
                {
                    // A long gap is capped: with dt = 10 and 60 seconds since the last step, only
                    // 15 seconds are credited.
                    double elapsed = double.IsNaN(clk.Last) ? 0 : Math.Max(0, Math.Min(now - clk.Last, dt * 1.5));
                    clk.Last = now; clk.Next = now + dt;
                    clk.Seen = near <= s.WalkRange;
                    StepSite(w, site, s, js, elapsed, clk.Seen);
                }
                // Off the tick, a taken job is still watched while a player is near.
                else if (js != null && js.Enabled && near <= js.PresentRadius * 4f && WorkJob55_3.Watched(w.LoadJob(site)))
                    WorkJobs55_3.Watch(w, site, js, s, now, null, null);
            }
        }

        /// <summary>
        /// Order matters: day rollover, assignment, walking, crediting, paying, then the jobs step.
        /// The ledger is saved last, and only if its packed text changed.
        /// </summary>
        public static void StepSite(IWorkWorld55_3 w, WorkSite55_3 site, WorkSettings55_3 s,
                                    WorkJobSettings55_3 js, double elapsed, bool seen)
        {
            double now = w.Now;
            long day = w.Day(now);

            WorkLedger55_3 l = WorkLedger55_3.Unpack(w.LoadLedger(site));
            string loaded = l.Pack();   // what the save already holds: only a changed ledger is saved again
            if (l.Day != day) // new day: yesterday's best kind goes to the history
            {
                // HistoryDay keeps a day from being written to the history twice, and a negative
                // ledger day is never recorded.
                if (l.Day >= 0 && l.HistoryDay < l.Day)
                {
                    string best = null; float bestN = 0;
                    // Needs at least 1 unit. On a tie the kind earlier in WorkKinds53_3.All wins,
                    // because the comparison is strict.
                    foreach (string k in WorkKinds53_3.All) { float n = l.TodayOf(k); if (n >= 1 && n > bestN) { bestN = n; best = k; } }
                    if (best != null)
                    {
                        w.History(site, Work55_3.WorkToken(best), new[] { Work55_3.N(bestN) });
                        l.HistoryDay = l.Day;
                    }
                }
                // Today is cleared on any change of day, including a move backwards.
                l.Day = day; l.Today.Clear();
            }

            var idlers = w.Workers(site) ?? new List<Worker55_3>();
            Dictionary<string, string> spots = Work55_3.Assign(site, idlers, s);
            bool time = Work55_3.WorkTime(w.Visible(now), s);
            double window = Work55_3.WorkSeconds(now - elapsed, now, w.Visible, s);     // work seconds in this step
            // Work seconds in the whole day: each worker's share is this step's part of them.
            double wage = idlers.Count > 0 && window > 0 ? WindowSeconds(w, s) : 0;

            foreach (Worker55_3 wk in idlers)
            {
                // A worker with no assigned spot gets kind "".
                string want; spots.TryGetValue(wk.Id, out want); want = want ?? "";
                if (want != wk.Kind) { w.SetKind(wk.Id, want); wk.Kind = want; }

                WorkSpot53_3 spot = want.Length > 0 ? site.Spot(want) : null;
                if (seen)   // only a seen site walks its idlers
                {
                    if (spot != null && time) w.Walk(wk.Id, spot.X, spot.Z, false);
                    else w.Walk(wk.Id, 0, 0, true);   // off shift: back home to rest
                }

                if (spot == null || window <= 0 || wage <= 0) continue;
                // On an unseen site nobody is walked, so workers are credited wherever they stand.
                if (seen && Work55_3.Flat(wk.X, wk.Z, spot.X, spot.Z) > s.ArriveRadius) continue;   // still walking there
                Credit(l, want, site.Ore, (float)(window / wage) * Work55_3.MoraleFactor(wk.Morale), s);   // body work scales with how hale he is
            }

            Pay(w, site, l);
            if (js != null) WorkJobs55_3.Step(w, site, js, s, l, idlers, spots);
            string after = l.Pack();
            if (after != loaded) w.SaveLedger(site, after);
        }

        // Work seconds in the current day, cached until the day, its length or the work hours change.
        public static double WindowSeconds(IWorkWorld55_3 w, WorkSettings55_3 s)
        {
            // A non-positive day length falls back to 1800 seconds.
            double len = w.DayLength > 0 ? w.DayLength : 1800;
            long d = w.Day(w.Now);
            if (_window > 0 && _wLen == len && _wDay == d && _wStart == s.WorkStart && _wEnd == s.WorkEnd) return _window;
            // Day d runs from d * len to (d + 1) * len, e.g. day 3 of 1800 seconds is 5400 to
            // 7200.
            _window = Work55_3.WorkSeconds(d * len, d * len + len, w.Visible, s);
            _wLen = len; _wDay = d; _wStart = s.WorkStart; _wEnd = s.WorkEnd;
            return _window;
        }
        /// <summary>Drops the cached day window; the next read computes it again.</summary>
        public static void ResetCache() { _window = 0; }

        // Books a worker's share of his kind's yield as partial food, chain goods and stock, and adds
        // the total to today's record for that kind.
        public static void Credit(WorkLedger55_3 l, string kind, bool ore, float share, WorkSettings55_3 s)
        {
            if (l == null || share <= 0 || float.IsNaN(share)) return;
            WorkYield55_3 y = Work55_3.Yield(kind, ore, s);
            float food = 0;
            // The total for Today adds food, chain goods and stock together. That total is what
            // the day rollover compares against 1.
            if (y.Food > 0) { Add(l.Part, "food", y.Food * share); food += y.Food * share; }
            foreach (var c in y.Chain) { Add(l.Part, "c:" + c.Key, c.Value * share); food += c.Value * share; }        // paid under "c:"
            foreach (var st in y.Stock) { Add(l.Part, "s:" + st.Key, st.Value * share); food += st.Value * share; }   // paid under "s:"
            Add(l.Today, kind, food);
        }

        static void Add(Dictionary<string, float> d, string k, float v) { float a; d[k] = (d.TryGetValue(k, out a) ? a : 0) + v; }

        public static void Pay(IWorkWorld55_3 w, WorkSite55_3 site, WorkLedger55_3 l)
        {
            // The keys are copied because the loop writes values, and that would invalidate a live
            // enumerator over the dictionary.
            foreach (string p in l.Part.Keys.ToList())
            {
                float v = l.Part[p];
                if (p == "food")
                {
                    // Only whole food is paid: 2.7 pays 2 and keeps 0.7 for later.
                    if (v >= 1) { float z = (float)Math.Floor(v); w.AddFood(site, z); l.Part[p] = v - z; }
                }
                else
                {
                    // The small tolerance counts 2.99995 as 3 despite float drift, and Math.Max
                    // stops the remainder from going below 0.
                    int whole = (int)Math.Floor(v + 0.0001f);
                    if (whole > 0)
                    {
                        l.Part[p] = Math.Max(0, v - whole);
                        if (p.StartsWith("c:", StringComparison.Ordinal))
                        {
                            string chain = p.Substring(2);
                            if (!w.DeliverChain(site, chain, whole))   // not delivered: into the site store
                                w.AddStock(site, StockItemOf(chain), whole);
                        }
                        else if (p.StartsWith("s:", StringComparison.Ordinal)) w.AddStock(site, p.Substring(2), whole);
                    }
                }
            }
        }

        // A stock good's Valheim item name.
        public static string StockItemOf(string good)
        {
            if (good == "wood") return "Wood";
            if (good == "ore") return "CopperOre";
            if (good == "meat") return "RawMeat";
            if (good == "hides") return "DeerHide";
            return "Stone";
        }

    }
}
