using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    public sealed class Piece44
    {
        public long Id;
        public SearchKind44 Kind;
        public float X, Y, Z;
        public bool Mover;
        public override string ToString() { return Kind + "#" + Id; }
    }

    /// <summary>
    /// Identity comparison, so items that override Equals or GetHashCode can never merge two
    /// entries or lose one.
    /// </summary>
    internal sealed class RefEq44<T> : IEqualityComparer<T> where T : class
    {
        public static readonly RefEq44<T> Instance = new RefEq44<T>();
        public bool Equals(T a, T b) { return ReferenceEquals(a, b); }
        /// <summary>
        /// This ignores any GetHashCode override on T.
        /// </summary>
        public int GetHashCode(T o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }

    // ----------------------------------------------------------------------
    // SERVER PIECE SEARCH 53.2 — a uniform grid index.
    //
    //   1. CELLS ARE A CANDIDATE FILTER. A query returns entries sorted by the
    //      monotonic insertion sequence number — NEVER by cell key, so the
    //      result order does not depend on coordinates.
    //
    //   2. Each entry is either stationary or a mover; a query filters movers
    //      by their own reach.
    //
    //   3. THE QUERY CACHE IS STALE-PROOF. The cache holds the cell stamps it
    //      was built from and stays fresh only while every one is unchanged
    //      and no cell of that kind was created since.
    // ----------------------------------------------------------------------
    public sealed class SearchIndex44<T> where T : class
    {
        private sealed class Entry
        {
            public T Item;
            public int Kind;
            public float X, Y, Z;
            public long Seq;
            public long Cell;
            public bool Mover;
        }

        private sealed class Bucket
        {
            public long Stamp;                          // generation for the query cache
            public readonly List<Entry> Items = new List<Entry>();
        }

        /// <summary>
        /// Float fields compare exactly. A query with a NaN field equals no key, so it always
        /// misses and stores a new entry.
        /// </summary>
        private sealed class CacheKey : IEquatable<CacheKey>
        {
            public int Kind;
            public float X, Y, Z, Reach, MoverReach;

            public bool Equals(CacheKey o)
            {
                return o != null && o.Kind == Kind && o.X == X && o.Y == Y && o.Z == Z
                    && o.Reach == Reach && o.MoverReach == MoverReach;
            }
            public override bool Equals(object o) { return Equals(o as CacheKey); }
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = Kind;
                    h = h * 397 ^ X.GetHashCode();
                    h = h * 397 ^ Y.GetHashCode();
                    h = h * 397 ^ Z.GetHashCode();
                    h = h * 397 ^ Reach.GetHashCode();
                    h = h * 397 ^ MoverReach.GetHashCode();
                    return h;
                }
            }
        }

        private sealed class CacheEntry
        {
            public long[] Cells;
            public long[] Stamps;                        // Stamp of each cell when built
            public long Created;                         // Created[kind] when built
            public List<T> Result;
        }

        // The eviction bound: the cache is cleared once it holds this many.
        public const int MaxCached = 2048;

        /// <summary>
        /// Reused for lookups to avoid an allocation per query. Only a fresh key is ever stored,
        /// because this one is overwritten on the next call.
        /// </summary>
        private readonly CacheKey _probe = new CacheKey();
        /// <summary>
        /// Per kind, the number of buckets ever created. It never goes down and Clear leaves it as
        /// it is.
        /// </summary>
        private readonly Dictionary<int, long> _created = new Dictionary<int, long>(4);
        private readonly Dictionary<int, Dictionary<long, Bucket>> _kinds =
            new Dictionary<int, Dictionary<long, Bucket>>(4);
        private readonly Dictionary<T, Entry> _items = new Dictionary<T, Entry>(RefEq44<T>.Instance);
        private readonly HashSet<T> _movers = new HashSet<T>(RefEq44<T>.Instance);
        private readonly Dictionary<CacheKey, CacheEntry> _cache = new Dictionary<CacheKey, CacheEntry>();
        private readonly List<Entry> _scratch = new List<Entry>();
        private readonly List<long> _cellScratch = new List<long>();
        private long _seq;
        private long _stamp;
        public long Hits, Misses;

        public SearchIndex44(float cellSize = 32f)
        {
            // A NaN or sub-1 cell size becomes 1.
            CellSize = cellSize > 1f ? cellSize : 1f;
        }

        public float CellSize { get; private set; }
        public int Count { get { return _items.Count; } }
        public int CachedCount { get { return _cache.Count; } }
        public bool Contains(T item) { return item != null && _items.ContainsKey(item); }
        public long Seq(T item)
        {
            Entry e;
            return item != null && _items.TryGetValue(item, out e) ? e.Seq : 0L;
        }
        public bool IsMover(T item)
        {
            Entry e;
            return item != null && _items.TryGetValue(item, out e) && e.Mover;
        }

        public long CellOf(float x, float z) { return Key(Cell(x), Cell(z)); }

        /// <summary>
        /// Floor, not truncation, so -0.5 lands in cell -1 rather than sharing cell 0.
        /// </summary>
        private int Cell(float v) { return (int)Math.Floor(v / CellSize); }
        private static long Key(int cx, int cz) { return ((long)cx << 32) ^ (uint)cz; }

        // ---------------------------------------------------------------------
        // MUTATION.
        // ---------------------------------------------------------------------
        public void Add(T item, SearchKind44 kind, float x, float y, float z, bool mover = false)
        {
            // SearchKind44.None is never indexed.
            if (item == null || kind == SearchKind44.None) return;
            Entry existing;
            if (_items.TryGetValue(item, out existing))
            {
                // Re-adding an existing item only moves it. Kind and Seq stay as they were, and
                // the mover flag can be turned on here but never off.
                if (mover && !existing.Mover)
                {
                    existing.Mover = true;
                    _movers.Add(item);
                    Bucket mb = BucketFor(existing.Kind, existing.Cell, false);
                    if (mb != null) mb.Stamp = ++_stamp;
                }
                Move(item, x, y, z);
                return;
            }
            Entry e = new Entry { Item = item, Kind = (int)kind, X = x, Y = y, Z = z, Seq = ++_seq };
            e.Cell = CellOf(x, z);
            e.Mover = mover;
            _items[item] = e;
            if (mover) _movers.Add(item);
            Bucket b = BucketFor((int)e.Kind, e.Cell, true);
            b.Items.Add(e);
            // Every change to a bucket takes a new, strictly larger stamp, which is what the query
            // cache compares.
            b.Stamp = ++_stamp;
            // A new entry always has the newest Seq, so appending keeps the
            // cell list Seq-sorted.
        }

        public bool Remove(T item)
        {
            Entry e;
            if (item == null || !_items.TryGetValue(item, out e)) return false;
            _items.Remove(item);
            if (e.Mover) _movers.Remove(item);
            Bucket b = BucketFor(e.Kind, e.Cell, false);
            if (b != null)
            {
                b.Items.Remove(e);
                b.Stamp = ++_stamp;
                // Empty buckets are dropped. A later entry in that cell creates a new bucket and
                // bumps _created.
                if (b.Items.Count == 0) _kinds[e.Kind].Remove(e.Cell);
            }
            return true;
        }

        public void Move(T item, float x, float y, float z)
        {
            Entry e;
            if (item == null || !_items.TryGetValue(item, out e)) return;
            // An unchanged position leaves stamps alone, so cached queries stay valid.
            if (e.X == x && e.Y == y && e.Z == z) return;

            long newCell = CellOf(x, z);
            int kind = e.Kind;
            Bucket from = BucketFor(kind, e.Cell, false);
            e.X = x; e.Y = y; e.Z = z;
            if (newCell == e.Cell)
            {
                // The same cell still gets a new stamp because the entry's distance to cached
                // query points changed.
                if (from != null) from.Stamp = ++_stamp;
                return;
            }
            if (from != null)
            {
                from.Items.Remove(e);
                from.Stamp = ++_stamp;
                if (from.Items.Count == 0) _kinds[kind].Remove(e.Cell);
            }
            e.Cell = newCell;
            Bucket to = BucketFor(kind, newCell, true);
            // Insert in Seq order so the cell lists stay Seq-sorted.
            InsertInOrder(to.Items, e);
            to.Stamp = ++_stamp;
        }

        // Drops every entry and the query cache.
        public void Clear()
        {
            // _seq, _stamp and _created keep counting, so Seq stays unique and stamps stay
            // increasing across a Clear.
            _kinds.Clear();
            _items.Clear();
            _movers.Clear();
            _cache.Clear();
        }

        public int MoverCount { get { return _movers.Count; } }

        // Owning copy of everything indexed (or only the movers), so a caller
        // can walk it while the index changes.
        public void CopyItems(List<T> into, bool moversOnly)
        {
            into.Clear();
            if (moversOnly)
            {
                // Movers come out in hash-set order, not Seq order.
                into.AddRange(_movers);
                return;
            }
            into.AddRange(_items.Keys);
        }

        private Bucket BucketFor(int kind, long cell, bool create)
        {
            Dictionary<long, Bucket> kind2;
            if (!_kinds.TryGetValue(kind, out kind2))
            {
                if (!create) return null;
                kind2 = new Dictionary<long, Bucket>();
                _kinds[kind] = kind2;
            }
            Bucket b;
            // When create is false, a missing cell returns null.
            if (!kind2.TryGetValue(cell, out b) && create)
            {
                b = new Bucket();
                kind2[cell] = b;
                long n;
                // Counts every bucket creation, including a cell recreated after being emptied.
                _created[kind] = (_created.TryGetValue(kind, out n) ? n : 0L) + 1L;
            }
            return b;
        }

        // Binary search for the first entry whose Seq is not below e's.
        private static void InsertInOrder(List<Entry> list, Entry e)
        {
            // Lower bound: the first index whose Seq is not below e.Seq.
            int lo = 0, hi = list.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (list[mid].Seq < e.Seq) lo = mid + 1;
                else hi = mid;
            }
            list.Insert(lo, e);
        }

        // ---------------------------------------------------------------------
        // QUERY
        // ---------------------------------------------------------------------
        private static float Dist(Entry e, float x, float y, float z)
        {
            float dx = e.X - x, dy = e.Y - y, dz = e.Z - z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // Cells that overlap the box around (x,z) of half-width `reach`. A NaN
        // or huge reach, or a NaN position, returns every cell of the kind.
        private void Cells(int kind, float x, float z, float reach, List<long> into)
        {
            into.Clear();
            Dictionary<long, Bucket> cells;
            if (!_kinds.TryGetValue(kind, out cells) || cells.Count == 0) return;

            // Also keeps Cell() from being handed values too large to convert to int.
            if (float.IsNaN(reach) || reach > 1e6f || float.IsNaN(x) || float.IsNaN(z))
            {
                into.AddRange(cells.Keys);
                return;
            }
            int lo = Cell(x - reach), hi = Cell(x + reach);
            int zlo = Cell(z - reach), zhi = Cell(z + reach);
            // Computed in long so a wide box cannot overflow. When the box holds more cells than
            // the kind has, the existing keys are scanned instead. Example: x 0, reach 100, size
            // 32 gives cells -4..3 on each axis, so 64 probes; with 10 cells in use, those 10 are
            // scanned.
            long span = ((long)hi - lo + 1) * ((long)zhi - zlo + 1);
            if (span > cells.Count)
            {
                foreach (long k in cells.Keys)
                {
                    int cx = (int)(k >> 32), cz = (int)(uint)k;
                    if (cx >= lo && cx <= hi && cz >= zlo && cz <= zhi) into.Add(k);
                }
                return;
            }
            for (int cx = lo; cx <= hi; cx++)
                for (int cz = zlo; cz <= zhi; cz++)
                {
                    long k = Key(cx, cz);
                    if (cells.ContainsKey(k)) into.Add(k);
                }
        }

        // Everything of a kind within `reach` of (x,y,z) — movers within
        // `moverReach`. Results are Seq-sorted and per-entry filtered.
        public void Query(SearchKind44 kind, float x, float y, float z,
            float reach, float moverReach, List<T> into)
        {
            into.Clear();
            // Cells are chosen by the larger reach, then each entry is held to its own limit.
            float neighbourhood = Math.Max(reach, moverReach);
            Dictionary<long, Bucket> cells;
            if (!_kinds.TryGetValue((int)kind, out cells)) return;
            Cells((int)kind, x, z, neighbourhood, _cellScratch);
            _scratch.Clear();
            foreach (long k in _cellScratch)
            {
                List<Entry> bucket = cells[k].Items;
                for (int i = 0; i < bucket.Count; i++)
                {
                    Entry e = bucket[i];
                    float limit = e.Mover ? moverReach : reach;
                    // The cell box is 2D but the filter is 3D distance. A negative or NaN limit
                    // admits nothing.
                    if (Dist(e, x, y, z) <= limit) _scratch.Add(e);
                }
            }
            // A single cell is already Seq-sorted; only a multi-cell read needs
            // the merge.
            if (_cellScratch.Count > 1)
                _scratch.Sort(delegate(Entry a, Entry b) { return a.Seq.CompareTo(b.Seq); });
            for (int i = 0; i < _scratch.Count; i++) into.Add(_scratch[i].Item);
            _scratch.Clear();
        }

        // ---------------------------------------------------------------------
        // QUERY CACHE — keyed by the exact query, stale-proof by construction.
        // ---------------------------------------------------------------------
        public List<T> Cached(SearchKind44 kind, float x, float y, float z, float reach, float moverReach)
        {
            _probe.Kind = (int)kind;
            _probe.X = x; _probe.Y = y; _probe.Z = z;
            _probe.Reach = reach; _probe.MoverReach = moverReach;

            float neighbourhood = Math.Max(reach, moverReach);
            CacheEntry cached;
            // The returned list belongs to the cache. A later miss on the same key refills it in
            // place.
            if (_cache.TryGetValue(_probe, out cached) && Fresh(cached, (int)kind, x, z, neighbourhood))
            {
                Hits++;
                return cached.Result;
            }
            Misses++;
            // A stale entry keeps its list and key and is simply rebuilt.
            if (cached == null)
            {
                // Clearing drops the entries, but lists already returned keep their last contents.
                if (_cache.Count >= MaxCached) _cache.Clear();
                cached = new CacheEntry { Result = new List<T>() };
                _cache[new CacheKey
                {
                    Kind = (int)kind, X = x, Y = y, Z = z, Reach = reach, MoverReach = moverReach
                }] = cached;
            }
            Query(kind, x, y, z, reach, moverReach, cached.Result);

            // Record exactly what was read so a later change anywhere in
            // range invalidates it.
            Cells((int)kind, x, z, neighbourhood, _cellScratch);
            long created;
            cached.Created = _created.TryGetValue((int)kind, out created) ? created : 0L;
            cached.Cells = _cellScratch.ToArray();
            cached.Stamps = new long[cached.Cells.Length];
            Dictionary<long, Bucket> cells;
            Dictionary<long, Bucket> kind3 = _kinds.TryGetValue((int)kind, out cells) ? cells : null;
            for (int i = 0; i < cached.Cells.Length; i++)
            {
                Bucket b;
                cached.Stamps[i] = kind3 != null && kind3.TryGetValue(cached.Cells[i], out b) ? b.Stamp : 0L;
            }
            return cached.Result;
        }

        private bool Fresh(CacheEntry c, int kind, float x, float z, float reach)
        {
            // An entry whose build never finished has no Cells and counts as stale.
            if (c.Cells == null) return false;
            Dictionary<long, Bucket> cells;
            _kinds.TryGetValue(kind, out cells);
            for (int i = 0; i < c.Cells.Length; i++)
            {
                Bucket b;
                // A missing cell reads 0, which no recorded stamp can equal because stamps start
                // at 1.
                long stamp = cells != null && cells.TryGetValue(c.Cells[i], out b) ? b.Stamp : 0L;
                if (stamp != c.Stamps[i]) return false;
            }
            // A new entry of this kind in range may land in a cell that did not
            // exist when the entry was built — so it has no stamp to miss. The
            // creation counter catches it.
            long created;
            // All old cells matched, so none were removed. If the count in range is unchanged, no
            // new cell fell inside the box.
            if ((_created.TryGetValue(kind, out created) ? created : 0L) != c.Created)
            {
                Cells(kind, x, z, reach, _cellScratch);
                return _cellScratch.Count == c.Cells.Length;
            }
            return true;
        }
    }

    // ----------------------------------------------------------------------
    // The decision, with every host fact a PARAMETER.
    // ----------------------------------------------------------------------
    public static class Search44
    {
        /// <summary>Whether pieces of this kind move on their own: tamed
        /// creatures, item drops, raiders and settlers.</summary>
        public static bool MovesOnItsOwn(SearchKind44 kind)
        {
            return kind == SearchKind44.Tameable
                || kind == SearchKind44.ItemDrop
                || kind == SearchKind44.Raider
                || kind == SearchKind44.Settler;
        }

        public static float Dist(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>The full enumeration — every piece in the world of a kind,
        /// filtered by radius.</summary>
        public static List<Piece44> Linear(IList<Piece44> world, SearchKind44 kind,
            float x, float y, float z, float radius, List<Piece44> into = null)
        {
            into = into ?? new List<Piece44>();
            into.Clear();
            for (int i = 0; i < world.Count; i++)
            {
                Piece44 p = world[i];
                if (p.Kind != kind) continue;
                // A piece at exactly `radius` is kept, as in Exact.
                if (Dist(p.X, p.Y, p.Z, x, y, z) > radius) continue;
                into.Add(p);
            }
            return into;
        }

        /// <summary>The candidates actually within `radius`.</summary>
        public static List<Piece44> Exact(List<Piece44> candidates, float x, float y, float z,
            float radius, List<Piece44> into = null)
        {
            into = into ?? new List<Piece44>();
            into.Clear();
            foreach (Piece44 p in candidates)
                if (Dist(p.X, p.Y, p.Z, x, y, z) <= radius) into.Add(p);
            return into;
        }

        // -------------------------------------------------------------- 53.3: THE POSTER WALK'S DECISION
        /// <summary>How far the asking courier may be.</summary>
        public const float AskRange = 64f;

        public const float AnswerWaitSeconds = 30f;

        public const float MoverSlack = 16f;

        public const float StaticSlack = 0.5f;

        public const float MoverRefreshSeconds = 0.5f;

        // -------------------------------------------------------------- RPC identities
        public const string RpcPlaceAsk = "VG_S44_CourierPlace";

        public const string RpcPlaceReply = "VG_S44_CourierPlaceReply";

        /// <summary>The stop tolerance around a stop's reference position.</summary>
        public const float StopMatch = 8f;

        /// <summary>The reach of a town stop's drop chest.</summary>
        public const float DropChestReach = 8f;

        public static readonly string[] Rpcs =
        {
            RpcPlaceAsk, RpcPlaceReply
        };

        // Accepts either comparison; `tiesToLater` = "take an equal distance"
        // vs. strictly-nearer within `max`. Returns the chosen item or null.
        public static T Nearest<T>(IList<T> inOrder, Func<T, float> distance, float max,
            bool tiesToLater, Func<T, bool> ok = null) where T : class
        {
            T best = null;
            float bestD = max;
            bool took = false;
            for (int i = 0; i < inOrder.Count; i++)
            {
                T s = inOrder[i];
                float d = distance(s);
                bool farther = tiesToLater ? d > bestD : (d > max || (took && d >= bestD));
                if (farther) continue;
                if (ok != null && !ok(s)) continue;
                best = s; bestD = d; took = true;
            }
            return best;
        }

        /// <summary>Whether the asker is a travelling settler within range.</summary>
        public static CourierPlaceVerdict44 CheckAsk(bool exists, bool isSettler, int travelState, float askerDistance)
        {
            if (!exists || !isSettler) return CourierPlaceVerdict44.NoCourier;
            // Only travel state 1 counts as travelling.
            if (travelState != 1) return CourierPlaceVerdict44.NotTravelling;
            // A NaN distance is refused. Exactly AskRange is accepted.
            if (float.IsNaN(askerDistance) || askerDistance > AskRange) return CourierPlaceVerdict44.TooFar;
            return CourierPlaceVerdict44.Ok;
        }

        // -------------------------------------------------------- 53.4: THE MAILBOX DECISION

        /// <summary>The nearest stop of the kind within StopMatch of (x,z). A
        /// town stop only counts when it has a drop chest.</summary>
        public static Stop43 StopAt(IList<Stop43> stops, StopKind43 kind, float x, float z)
        {
            if (stops == null || kind == StopKind43.None) return null;
            Stop43 best = null;
            float bestD = StopMatch;
            foreach (Stop43 s in stops)
            {
                if (s == null || s.Kind != kind) continue;
                // A town stop without a drop chest is never matched.
                if (kind == StopKind43.VvTown && !s.HasDropChest) continue;
                float d = SettlementServer43.Flat(s.X, s.Z, x, z);
                if (d > StopMatch) continue;
                // Only a strictly nearer stop replaces best, so the first of equally near stops is
                // kept.
                if (best == null || !(d >= bestD)) { best = s; bestD = d; }
            }
            return best;
        }

        /// <summary>A drop chest answers at DropChestReach, any other stop at
        /// the settlement radius.</summary>
        public static float ReachOf(StopKind43 kind, float settlementRadius)
        {
            return kind == StopKind43.VvTown ? DropChestReach : settlementRadius;
        }

        /// <summary>The ask check plus the stop choice, as one decision both
        /// ends can run. Returns Ok with the stop's position and reach, or why
        /// the answer was refused.</summary>
        public static CourierPlaceVerdict44 Answer(bool exists, bool isSettler,
            int travelState, float askerDistance,
            StopKind43 kind, float destX, float destY, float destZ,
            IList<Stop43> stops, float settlementRadius,
            out float cx, out float cy, out float cz, out float reach)
        {
            // A refused answer carries all-zero position and reach.
            cx = cy = cz = reach = 0f;
            CourierPlaceVerdict44 ok = CheckAsk(exists, isSettler, travelState, askerDistance);
            if (ok != CourierPlaceVerdict44.Ok) return ok;
            // An unspecified kind is looked up as a Banner stop.
            Stop43 s = StopAt(stops, kind == StopKind43.None ? StopKind43.Banner : kind,
                destX, destZ);
            if (s == null) return CourierPlaceVerdict44.NoPlace;
            // The height comes from the asked destination, not from the stop.
            cx = s.X; cy = destY; cz = s.Z;
            reach = ReachOf(s.Kind, settlementRadius);
            return CourierPlaceVerdict44.Ok;
        }
    }
}
