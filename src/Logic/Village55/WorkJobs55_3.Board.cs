/*
 * Decides each settlement site's daily work job and drives it to payment or failure, leaving every
 * world effect (saving, spawning, paying, messages) to IWorkWorld55_3. Step runs per tick. It
 * loads the packed job, drops or expires stale ones, and posts at most one new job per day through
 * Post, which uses Eligible, Pick and PickSpot. It then hands an open job to Watch. Take and
 * HandIn answer player requests against the same stored job string, and Done and Fail close a job
 * and notify its takers. The job string per site and the ledger's PostDay and HistoryDay are the
 * shared state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Nidavellir100;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// Settlement work jobs. The board offers one job per site and day. A Bring
    /// job fetches wood, stone or ore from a work spot. A Guard job protects the
    /// fishery while a fisher works it. A Clear job empties the hunting ground.
    /// Several takers can share a job. This file decides; the world applies.
    /// </summary>
    public static class WorkJobs55_3
    {
        /// <summary>
        /// Rpcs lists all seven message names, and ServerRpcs is the subset of two, the take and
        /// hand-in requests.
        /// </summary>
        public const string RpcTake = "VG_L553Take";
        public const string RpcHandIn = "VG_L553HandIn";
        public const string RpcJob = "VG_L553Job";
        public const string RpcTaken = "VG_L553Taken";
        public const string RpcLoad = "VG_L553Load";
        public const string RpcEnd = "VG_L553End";
        public const string RpcResult = "VG_L553Result";
        public static readonly string[] Rpcs = new string[] { RpcTake, RpcHandIn, RpcJob, RpcTaken, RpcLoad, RpcEnd, RpcResult };
        public static readonly string[] ServerRpcs = new string[] { RpcTake, RpcHandIn };

        /// <summary>
        /// KindToken lowercases the enum name, so Guard yields "$vg_l553_job_guard", and SpotToken
        /// appends the spot kind as given.
        /// </summary>
        public const string TokHead = "$vg_l553_board_head";
        public static string SpotToken(string kind) { return "$vg_l553_spot_" + kind; }
        public static string KindToken(WorkJobKind55_3 k) { return "$vg_l553_job_" + k.ToString().ToLowerInvariant(); }

        /// <summary>
        /// Weights are relative: with all three kinds eligible and these defaults, Bring gets 2 of
        /// a total of 4, half of all rolls.
        /// </summary>
        public const float DefaultBringWeight = 2f;
        public const float DefaultGuardWeight = 1f;
        public const float DefaultClearWeight = 1f;
        public const int DefaultBringCoins = 40;
        public const int DefaultGuardCoins = 60;
        public const int DefaultClearCoins = 80;
        // Standing granted by the settlement; towns grant none.
        public const int DefaultBringStanding = 2;
        public const int DefaultGuardStanding = 3;
        public const int DefaultClearStanding = 4;
        /// <summary>
        /// Guard and Bring have their own entries, and any other kind, None included, gets the
        /// clear entry.
        /// </summary>
        public static string HistoryToken(WorkJobKind55_3 k)
        {
            switch (k)
            {
                case WorkJobKind55_3.Guard: return "$vg_l534_hist_l553_job_guard";
                case WorkJobKind55_3.Bring: return "$vg_l534_hist_l553_job_bring";
                default: return "$vg_l534_hist_l553_job_clear";
            }
        }
        /// <summary>
        /// Guard and clear minutes are turned into seconds (times 60) when a job's End is set, so 4
        /// minutes means End is 240 after Start.
        /// </summary>
        public const int DefaultBringWood = 20;
        public const int DefaultBringStone = 15;
        public const int DefaultGuardCount = 2;
        public const int DefaultClearCount = 3;
        public const int DefaultMaxTakers = 4;
        public const float DefaultGuardMinutes = 4f;
        public const float DefaultClearMinutes = 20f;
        /// <summary>
        /// PresentRadius decides who counts as present for Clear and Guard jobs, and VisitRadius
        /// decides when a Bring taker is loaded at the spot.
        /// </summary>
        public const float DefaultPresentRadius = 40f;
        public const float DefaultVisitRadius = 12f;
        /// <summary>
        /// Comma-separated pairs of biome and creature, which MonsterFor looks up by the site's
        /// biome.
        /// </summary>
        public const string DefaultGuardMonsters = "Meadows:Neck,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee";
        public const string DefaultClearMonsters = "Meadows:Greyling,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee";
        /// <summary>
        /// Take and HandIn refuse a board distance above this or a NaN distance.
        /// </summary>
        public const float MaxBoardDistance = 10f;

        /// <summary>
        /// Verdicts without an entry, such as Ok, give an empty string.
        /// </summary>
        public static string RefusalToken(WorkJobVerdict55_3 v)
        {
            switch (v)
            {
                case WorkJobVerdict55_3.NoJob: return "$vg_l553_no_job";
                case WorkJobVerdict55_3.TooFar: return "$vg_l553_far";
                case WorkJobVerdict55_3.AlreadyTaken: return "$vg_l553_already";
                case WorkJobVerdict55_3.Full: return "$vg_l553_full";
                case WorkJobVerdict55_3.Closed: return "$vg_l553_closed";
                case WorkJobVerdict55_3.NotTaker: return "$vg_l553_not_taker";
                case WorkJobVerdict55_3.NotVisited: return "$vg_l553_not_visited";
                case WorkJobVerdict55_3.NoGoods: return "$vg_l553_no_goods";
                case WorkJobVerdict55_3.Busy: return "$vg_l553_busy";
                case WorkJobVerdict55_3.Shunned: return "$vg_ui_p44_board_shunned";
            }
            return "";
        }
        /// <summary>
        /// Paid, DoneByOther and Expired have their own messages, and every other end falls to the
        /// failed message.
        /// </summary>
        public static string EndToken(WorkJobEnd55_3 e)
        {
            switch (e)
            {
                case WorkJobEnd55_3.Paid: return "$vg_l553_msg_paid";
                case WorkJobEnd55_3.DoneByOther: return "$vg_l553_msg_other";
                case WorkJobEnd55_3.Expired: return "$vg_l553_msg_expired";
                default: return "$vg_l553_msg_failed";
            }
        }

        /// <summary>
        /// A 64-bit FNV-1a hash over site, "#" and the day in invariant culture, so one site on one
        /// day gets the same id everywhere and a repost the same day reuses it.
        /// </summary>
        public static long JobId(string site, long day)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in site + "#" + day.ToString(CultureInfo.InvariantCulture))
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            // The mask keeps the low 62 bits so the id is never negative, and zero becomes 1 so an
            // id is never 0.
            long id = (long)(h & 0x3FFFFFFFFFFFFFFFUL);
            return id != 0 ? id : 1;
        }

        /// <summary>
        /// Kinds are added in the order Bring, Guard, Clear, and Pick walks them in that order; a
        /// null site gives an empty list.
        /// </summary>
        public static List<WorkJobKind55_3> Eligible(WorkSite55_3 site,
            IDictionary<string, string> assign)
        {
            var list = new List<WorkJobKind55_3>();
            if (site == null) return list;
            if (site.Spot("lumber") != null || site.Spot("mine") != null)
                list.Add(WorkJobKind55_3.Bring);
            // Guard also needs some worker assigned the value "fish"; a null assignment map rules
            // Guard out.
            if (site.Spot("fish") != null && assign != null && assign.Values.Contains("fish"))
                list.Add(WorkJobKind55_3.Guard);
            if (site.Spot("hunt") != null) list.Add(WorkJobKind55_3.Clear);
            return list;
        }

        /// <summary>Weighted pick: roll in [0,1) over the settings' weights.</summary>
        public static WorkJobKind55_3 Pick(IList<WorkJobKind55_3> eligible,
            WorkJobSettings55_3 js, double roll)
        {
            // An empty or null list gives None, as does a total weight of zero or less.
            if (eligible == null || eligible.Count == 0) return WorkJobKind55_3.None;
            // Every kind other than Guard and Bring uses the clear weight.
            float W(WorkJobKind55_3 k)
            {
                switch (k)
                {
                    case WorkJobKind55_3.Guard: return js.GuardWeight;
                    case WorkJobKind55_3.Bring: return js.BringWeight;
                    default: return js.ClearWeight;
                }
            }
            float total = eligible.Sum(W);
            if (total <= 0f) return WorkJobKind55_3.None;
            // The roll is clamped below 1 so t stays under total. With Bring 2 and Clear 1, a roll
            // of 0.5 gives t = 1.5, and 1.5 − 2 < 0 picks Bring. A roll of 0.8 gives 2.4 − 2 =
            // 0.4, then 0.4 − 1 < 0 picks Clear.
            double t = Math.Max(0.0, Math.Min(0.999999, roll)) * total;
            foreach (var k in eligible)
            {
                t -= W(k);
                if (t < 0.0) return k;
            }
            // Reached only if rounding leaves t non-negative after every subtraction.
            return eligible[eligible.Count - 1];
        }

        /// <summary>Returns the first work-time moment after `now`. It scans today
        /// and tomorrow in steps of 20.</summary>
        public static double NextWorkStart(double now, Func<double, float> visibleAt,
            WorkSettings55_3 s, double dayLength)
        {
            // A day length of zero or less falls back to 1800.
            double day = dayLength > 0 ? dayLength : 1800.0;
            long d0 = (long)Math.Floor(now / day);
            // Each day is sampled every 20 from its start, and only that day's first work-time
            // sample is tried. If that sample is not after now, the break moves on to the next
            // day. With a day of 1800, now at 1000 and work starting at 600, today's sample 600 is
            // passed over and tomorrow's first work sample is returned.
            for (long d = d0; d <= d0 + 1; d++)
                for (double t = d * day; t < (d + 1) * day; t += 20.0)
                {
                    if (!Work55_3.WorkTime(visibleAt(t), s)) continue;
                    if (t > now) return t;
                    break;
                }
            // No work window found: try again a day later.
            return now + day;
        }

        /// <summary>Random found work spot of the given kind.</summary>
        public static WorkSpot53_3 PickSpot(IWorkWorld55_3 w, WorkSite55_3 site, string kind)
        {
            // Only found spots of the kind count; none gives null, and one is returned without
            // drawing a random number.
            var all = site.Spots.Where(x => x.Found && x.Kind == kind).ToList();
            if (all.Count <= 1) return all.Count == 1 ? all[0] : null;
            // The clamp keeps the index below Count even for a roll of 1.
            int i = (int)Math.Floor(Math.Max(0.0, Math.Min(0.999999, w.Random())) * all.Count);
            return all[i];
        }

        /// <summary>Clears a closed job from an earlier day. Expires yesterday's open
        /// bring job or unstarted clear job. Expires the open job when the site stops
        /// or the board is disabled. Posts a new job once a day through the ledger,
        /// then watches the open job.</summary>
        public static void Step(IWorkWorld55_3 w, WorkSite55_3 site, WorkJobSettings55_3 js,
            WorkSettings55_3 s, WorkLedger55_3 ledger, IList<Worker55_3> workers,
            IDictionary<string, string> assign)
        {
            long day = w.Day(w.Now);
            var cur = WorkJob55_3.Unpack(w.LoadJob(site));
            // The packed text before any change, so the job is saved only when something actually
            // changed.
            string were = cur != null ? cur.Pack() : "";
            if (cur != null)
            {
                // A job closed on an earlier day is dropped, which lets today's job be posted.
                if (cur.Closed && cur.Day != day) cur = null;
                // Yesterday's open bring job, or a clear job not yet started, ends
                // with the day; guard jobs run on their own clock.
                else if (!cur.Closed && cur.Day != day
                         && (cur.Kind == WorkJobKind55_3.Bring
                             || (cur.Kind == WorkJobKind55_3.Clear && cur.State == WorkJobState55_3.Scheduled)))
                {
                    Fail(w, site, cur, WorkJobEnd55_3.Expired);
                    cur = null;
                }
                else if (!cur.Closed && (!site.Running || !js.Enabled))
                    Fail(w, site, cur, WorkJobEnd55_3.Expired);
            }
            // PostDay is set before Post, so a day whose Post returns null (nothing eligible) is
            // not retried.
            if (cur == null && js.Enabled && site.Running && ledger.PostDay != day)
            {
                ledger.PostDay = day;
                cur = Post(w, site, js, s, assign, day);
            }
            string now = cur != null ? cur.Pack() : "";
            if (now != were) w.SaveJob(site, now);
            // Watch reloads the job from the world, so it needs the save just above to see the
            // current state.
            if (cur != null && !cur.Closed) Watch(w, site, js, s, w.Now, ledger, workers);
        }

        public static WorkJob55_3 Post(IWorkWorld55_3 w, WorkSite55_3 site,
            WorkJobSettings55_3 js, WorkSettings55_3 s, IDictionary<string, string> assign,
            long day)
        {
            var kind = Pick(Eligible(site, assign), js, w.Random());
            if (kind == WorkJobKind55_3.None) return null;
            var job = new WorkJob55_3
            {
                Id = JobId(site.Site, day), Kind = kind, Day = day, Coins = js.CoinsOf(kind),
                Standing = site.Town ? 0 : js.StandingOf(kind)
            };
            WorkSpot53_3 spot = null;
            if (kind == WorkJobKind55_3.Bring)
            {
                var lumber = site.Spot("lumber");
                var mine = PickSpot(w, site, "mine");
                // Lumber is taken when there is no found mine, or with a 60% roll when both exist;
                // otherwise the mine is used.
                spot = (lumber != null && (mine == null || w.Random() < 0.6)) ? lumber : mine;
                job.Item = spot.Kind == "lumber" ? "Wood" : "Stone";
                job.Count = spot.Kind == "lumber" ? js.BringWood : js.BringStone;
                string oreItem, oreToken; int oreCount;
                // A spot whose Source parses as a mission replaces the default item and count with
                // its token and count.
                if (Missions100.Parse(spot.Source, out oreItem, out oreToken, out oreCount)) { job.Item = oreToken; job.Count = oreCount; }
            }
            else if (kind == WorkJobKind55_3.Guard)
            {
                // The guard watches the fishery from the next work start for the
                // configured minutes.
                spot = site.Spot("fish");
                job.Count = js.GuardCount;
                job.Start = NextWorkStart(w.Now, w.Visible, s, w.DayLength);
                job.End = job.Start + js.GuardMinutes * 60.0;
                // An empty item means Watch spawns nothing for this guard.
                job.Item = WorkJobSettings55_3.MonsterFor(js.GuardMonsters, site.Biome) ?? "";
            }
            else
            {
                spot = PickSpot(w, site, "hunt");
                job.Count = js.ClearCount;
                job.Item = WorkJobSettings55_3.MonsterFor(js.ClearMonsters, site.Biome) ?? "";
                string huntItem, huntToken; int huntCount;
                // As for Bring, a parsable hunt source overrides the monster and count.
                if (Missions100.Parse(spot.Source, out huntItem, out huntToken, out huntCount)) { job.Item = huntToken; job.Count = huntCount; }
            }
            // Named by what stands there, not by the spot's kind code.
            job.Spot = Missions100.SpotWord(spot.Source) ?? spot.Kind;
            job.X = spot.X;
            job.Z = spot.Z;
            w.Log("work-spot job posted at " + site.Site + ": " + kind + " at the " + spot.Kind + " spot (" + job.Coins + " coins)");
            return job;
        }

        /// <summary>Runs the open job. A Bring job loads takers who reach the spot.
        /// A Clear job spawns monsters once a taker is near, then pays the takers who
        /// were present when the monsters are gone. A Guard job keeps the watch over
        /// the site's fishers until it ends.</summary>
        public static void Watch(IWorkWorld55_3 w, WorkSite55_3 site, WorkJobSettings55_3 js,
            WorkSettings55_3 s, double now, WorkLedger55_3 ledger = null,
            IList<Worker55_3> workers = null)
        {
            var j = WorkJob55_3.Unpack(w.LoadJob(site));
            // Missing or closed jobs are ignored, and Bring or Clear jobs wait until someone takes
            // them. Guard goes on without takers so it can expire at its start.
            if (j == null || j.Closed || j.Takers.Count == 0 && j.Kind != WorkJobKind55_3.Guard) return;
            string were = j.Pack();

            // A NaN distance counts as not near.
            bool Near(long p, float r)
            {
                float d = w.PlayerDistance(p, j.X, j.Z);
                return !float.IsNaN(d) && d <= r;
            }

            switch (j.Kind)
            {
                case WorkJobKind55_3.Bring:
                    // Each taker is loaded once, and Loaded is what HandIn later requires.
                    foreach (long p in j.Takers)
                        if (!j.Loaded.Contains(p) && Near(p, js.VisitRadius))
                        {
                            j.Loaded.Add(p);
                            w.Load(p, j.Id, j.Item, j.Count);
                        }
                    break;

                case WorkJobKind55_3.Clear:
                    // Monsters spawn only once a taker is within PresentRadius, and the timer
                    // starts then; 20 minutes gives End = now + 1200.
                    if (j.State == WorkJobState55_3.Scheduled)
                    {
                        if (!j.Takers.Any(p => Near(p, js.PresentRadius))) break;
                        j.Spawned.AddRange(!string.IsNullOrEmpty(j.Item)
                            ? w.SpawnMonsters(site, j.Item, j.Count, j.X, j.Z, j.Id) ?? new List<string>()
                            : new List<string>());
                        j.State = WorkJobState55_3.Running;
                        j.Start = now;
                        j.End = now + js.ClearMinutes * 60.0;
                    }
                    // Presence builds up over ticks, so a taker near at any watched moment counts.
                    foreach (long p in j.Takers)
                        if (Near(p, js.PresentRadius)) j.Present.Add(p);
                    // All() on an empty Spawned list is true, so a Clear job that spawned nothing
                    // ends on the same tick and pays whoever is present.
                    if (j.Spawned.All(id => !w.MonsterAlive(id)))
                    {
                        if (j.Present.Count > 0) Done(w, site, j, js, ledger, j.Present);
                        else Fail(w, site, j, WorkJobEnd55_3.Failed);
                    }
                    else if (now >= j.End) Fail(w, site, j, WorkJobEnd55_3.Failed);
                    break;

                case WorkJobKind55_3.Guard:
                    // A scheduled guard waits for Start, then expires if nobody took it.
                    if (j.State == WorkJobState55_3.Scheduled)
                    {
                        if (now < j.Start) break; // not time yet
                        if (j.Takers.Count == 0) { Fail(w, site, j, WorkJobEnd55_3.Expired); break; }
                        // Without a fisher there is no watch to keep.
                        foreach (var wk in workers ?? w.Workers(site) ?? new List<Worker55_3>())
                            if (wk.Kind == "fish") j.Fishers.Add(wk.Id);
                        if (j.Fishers.Count == 0) { Fail(w, site, j, WorkJobEnd55_3.Expired); break; }
                        // Monsters spawn only if a taker is near at the start, Count is positive
                        // and an item is set; otherwise the watch runs without them.
                        if (j.Takers.Any(p => Near(p, js.PresentRadius)) && j.Count > 0
                            && !string.IsNullOrEmpty(j.Item))
                            j.Spawned.AddRange(w.SpawnMonsters(site, j.Item, j.Count, j.X, j.Z, j.Id)
                                               ?? new List<string>());
                        j.State = WorkJobState55_3.Running;
                    }
                    foreach (long p in j.Takers)
                        if (Near(p, js.PresentRadius)) j.Present.Add(p);
                    // A lost fisher fails the watch.
                    if (j.Fishers.Any(id => !w.WorkerAlive(id))) { Fail(w, site, j, WorkJobEnd55_3.Failed); break; }
                    // At End, the takers seen present are paid; with none present the job fails.
                    if (now >= j.End)
                    {
                        if (j.Present.Count > 0) Done(w, site, j, js, ledger, j.Present);
                        else Fail(w, site, j, WorkJobEnd55_3.Failed);
                    }
                    break;
            }
            // Saved only when the packed job changed.
            string now2 = j.Pack();
            if (now2 != were) w.SaveJob(site, now2);
        }

        static void Done(IWorkWorld55_3 w, WorkSite55_3 site, WorkJob55_3 j, WorkJobSettings55_3 js,
            WorkLedger55_3 ledger, IEnumerable<long> paid)
        {
            // Duplicates are removed; Winner is the first paid player, or 0 when the list is
            // empty.
            var paidList = paid.Distinct().ToList();
            j.State = WorkJobState55_3.Done;
            j.Winner = paidList.FirstOrDefault();
            // Every taker gets an end call: paid ones get coins and standing, and the rest get
            // nothing with code 2 for Bring or 1 otherwise.
            foreach (long p in j.Takers.ToList())
                if (paidList.Contains(p)) w.End(site, p, j.Id, true, j.Coins, j.Standing, 0);
                else w.End(site, p, j.Id, false, 0, 0, j.Kind == WorkJobKind55_3.Bring ? 2 : 1);
            // One history entry a day. Without a ledger from the caller, it is
            // loaded and saved here.
            long d = w.Day(w.Now);
            // When a ledger is passed in, saving it is left to its owner; otherwise it is loaded
            // and saved here.
            bool save = ledger == null;
            var l = ledger ?? WorkLedger55_3.Unpack(w.LoadLedger(site));
            if (l.HistoryDay < d)
            {
                // A winner without a name is written as an empty string.
                w.History(site, HistoryToken(j.Kind), new[] { w.PlayerName(j.Winner) ?? "" });
                l.HistoryDay = d;
                if (save) w.SaveLedger(site, l.Pack());
            }
            w.Log("work-spot job done at " + site.Site + ": " + j.Kind + ", " + paidList.Count + " paid " + j.Coins + " coins");
        }

        static void Fail(IWorkWorld55_3 w, WorkSite55_3 site, WorkJob55_3 j, WorkJobEnd55_3 why)
        {
            // Expired and failed jobs both get the Failed state; only the reason sent to takers
            // and the log text differ.
            j.State = WorkJobState55_3.Failed;
            foreach (long p in j.Takers) w.End(site, p, j.Id, false, 0, 0, (int)why);
            w.Log("work-spot job " + (why == WorkJobEnd55_3.Expired ? "expired" : "failed") + " at " + site.Site + ": " + j.Kind);
        }

        /// <summary>
        /// The order of checks decides which refusal a player sees. A player too far gets TooFar
        /// before Shunned, and a shunned player gets Shunned before Closed. On success the job is
        /// saved at once with the new taker.
        /// </summary>
        public static WorkJobVerdict55_3 Take(IWorkWorld55_3 w, WorkSite55_3 site, long player,
            float boardDistance, bool shunned, WorkJobSettings55_3 js, out WorkJob55_3 job)
        {
            job = site != null ? WorkJob55_3.Unpack(w.LoadJob(site)) : null;
            if (site == null || job == null || !js.Enabled) return WorkJobVerdict55_3.NoJob;
            if (float.IsNaN(boardDistance) || boardDistance > MaxBoardDistance) return WorkJobVerdict55_3.TooFar;
            if (shunned) return WorkJobVerdict55_3.Shunned;
            if (job.Closed) return WorkJobVerdict55_3.Closed;
            if (job.Takers.Contains(player)) return WorkJobVerdict55_3.AlreadyTaken;
            // MaxTakers caps the sharing: with 4, the fifth distinct player gets Full.
            if (job.Takers.Count >= js.MaxTakers) return WorkJobVerdict55_3.Full;
            job.Takers.Add(player);
            w.SaveJob(site, job.Pack());
            return WorkJobVerdict55_3.Ok;
        }

        /// <summary>
        /// Only Bring jobs can be handed in, and only by a taker who was loaded at the spot and
        /// holds at least Count items.
        /// </summary>
        public static WorkJobVerdict55_3 HandIn(IWorkWorld55_3 w, WorkSite55_3 site, long player,
            int held, float boardDistance, WorkJobSettings55_3 js, out WorkJob55_3 job)
        {
            job = site != null ? WorkJob55_3.Unpack(w.LoadJob(site)) : null;
            if (site == null || job == null || job.Kind != WorkJobKind55_3.Bring)
                return WorkJobVerdict55_3.NoJob;
            if (float.IsNaN(boardDistance) || boardDistance > MaxBoardDistance) return WorkJobVerdict55_3.TooFar;
            if (job.Closed) return WorkJobVerdict55_3.Closed;
            if (!job.Takers.Contains(player)) return WorkJobVerdict55_3.NotTaker;
            if (!job.Loaded.Contains(player)) return WorkJobVerdict55_3.NotVisited;
            if (held < job.Count) return WorkJobVerdict55_3.NoGoods;
            // Only this player is paid, and other takers are ended unpaid. With no ledger passed,
            // Done loads and saves the ledger for the daily history entry.
            Done(w, site, job, js, null, new[] { player });
            w.SaveJob(site, job.Pack());
            return WorkJobVerdict55_3.Ok;
        }
    }
}
