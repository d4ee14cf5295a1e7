using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Joins the server's destruction event and the client's report by object,
    /// whichever arrives first. Pure: the caller owns ids and clocks.
    /// </summary>
    public sealed class DestroyMatch43b
    {
        /// <summary>
        /// One pending object; either half may be missing until Take judges it. Times are in
        /// whatever clock the caller passes as now.
        /// </summary>
        public sealed class Entry
        {
            public string Id = "";
            public bool HasDestroy;
            public bool HasReport;
            public double DestroyAt;
            public double ReportAt;
            public long Owner;
            public long Reporter;
            public object Data;
            public object ReportData;
        }

        /// <summary>How long a destroy waits for its report.</summary>
        public const double WaitSeconds = 5;
        /// <summary>How long a report waits for its destroy.</summary>
        public const double KeepSeconds = 30;

        private readonly bool _reporterMustOwn;
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Ids already completed. A late destroy or report for one of them is ignored rather than
        /// starting a new pending entry.
        /// </summary>
        private readonly HashSet<string> _done = new HashSet<string>(StringComparer.Ordinal);

        /// <param name="reporterMustOwn">Only a report from the destroyed object's owner
        /// completes a match.</param>
        public DestroyMatch43b(bool reporterMustOwn) { _reporterMustOwn = reporterMustOwn; }

        public int Count { get { return _entries.Count; } }

        private Entry Get(string id)
        {
            Entry entry;
            if (!_entries.TryGetValue(id, out entry))
                _entries[id] = entry = new Entry { Id = id };
            return entry;
        }

        /// <param name="data">Kept from the first Destroyed to arrive; later ones are ignored.</param>
        public void Destroyed(string id, long owner, object data, double now)
        {
            // The first destroy wins: a repeat for a pending id keeps the original time, owner and
            // data.
            if (String.IsNullOrEmpty(id) || _done.Contains(id)) return;
            Entry entry = Get(id);
            if (entry.HasDestroy) return;
            entry.HasDestroy = true; entry.DestroyAt = now; entry.Owner = owner;
            entry.Data = data;
        }

        public void Reported(string id, long reporter, object data, double now)
        {
            if (String.IsNullOrEmpty(id) || _done.Contains(id)) return;
            // Over 512 pending, every pending entry is dropped at once, half-matched ones
            // included; completed ids in _done survive.
            if (_entries.Count > 512) _entries.Clear();
            Entry entry = Get(id);
            if (entry.HasReport) return;
            entry.HasReport = true; entry.ReportAt = now; entry.Reporter = reporter;
            entry.ReportData = data;
        }

        /// <summary>
        /// Null until the destroy half has arrived, even if a report is already pending.
        /// </summary>
        public object Peek(string id)
        {
            Entry entry;
            return id != null && _entries.TryGetValue(id, out entry) && entry.HasDestroy
                ? entry.Data : null;
        }

        public void MarkDone(string id)
        {
            if (String.IsNullOrEmpty(id)) return;
            _entries.Remove(id);
            // Past 1024 completed ids the whole set is forgotten, so an old id can be matched
            // again.
            if (_done.Count > 1024) _done.Clear();
            _done.Add(id);
        }

        /// <summary>
        /// The completions due now: both votes arrived, or the destroy waited past the window
        /// (a report will never come), or the report waited past KeepSeconds with no destroy.
        /// Destroyed entries leave the match as Done; a timed-out report leaves quietly.
        /// </summary>
        /// <param name="destroyOnlyCounts">Completes a destroy that waited out its window without
        /// a report, with no reporter and no report data; otherwise such an entry is dropped.</param>
        public List<Entry> Take(double now, bool destroyOnlyCounts)
        {
            List<Entry> done = new List<Entry>();
            List<string> expired = null;
            foreach (Entry entry in _entries.Values)
            {
                // With reporterMustOwn, a report from anyone but the owner never completes the
                // match; the entry falls through to the timeout instead.
                bool reported = entry.HasReport && (!_reporterMustOwn || entry.Reporter == entry.Owner);
                if (entry.HasDestroy && reported) done.Add(entry);
                else if (entry.HasDestroy && now - entry.DestroyAt >= WaitSeconds)
                {
                    // Example: destroyed at 10.0 with no report; at Take(15.0), 15 - 10 = 5 >=
                    // WaitSeconds, so it is due.
                    if (destroyOnlyCounts)
                    {
                        // A non-owner's report may still sit on the entry; clearing it keeps
                        // destroy-only completions free of any report.
                        entry.Reporter = 0; entry.ReportData = null;
                        done.Add(entry);
                    }
                    else (expired ?? (expired = new List<string>())).Add(entry.Id);
                }
                else if (!entry.HasDestroy && now - entry.ReportAt >= KeepSeconds)
                    (expired ?? (expired = new List<string>())).Add(entry.Id);
            }
            // Removal waits until the loop ends, since changing _entries inside the foreach would
            // throw.
            foreach (Entry entry in done) MarkDone(entry.Id);
            if (expired != null) foreach (string id in expired) _entries.Remove(id);
            return done;
        }

        /// <summary>Drops everything pending and every completed id.</summary>
        public void Clear()
        {
            _entries.Clear();
            _done.Clear();
        }
    }
}
