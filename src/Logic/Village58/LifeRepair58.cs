/*
 * Repairs a village's life layouts. Plan places every repairable layout piece through a frame and
 * notes which planned pieces are carts. Missing matches the received pieces against the plan
 * through a cell index to find the planned pieces that are gone. Step then spends a banked repair
 * budget on the missing pieces that are near players, and takes each built piece out of the
 * caller's missing list. Cart ids are kept per spot in a CartRecord58, which packs to a string.
 * LiveCarts turns the recorded carts that are still alive into creatorless seen pieces at their
 * planned spots, which is the form that Missing matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Logic.Village58
{
    // The planned pieces of a village's life layouts, so the builder crew rebuilds them when
    // they are lost.
    public sealed class LifeRepairPlan58
    {
        /// <summary>
        /// Pieces is in the order Plan added them. Missing's matched flags and the index arrays use
        /// the same positions.
        /// </summary>
        public readonly List<PlanPiece53_2> Pieces = new List<PlanPiece53_2>();
        /// <summary>
        /// Maps each planned cart piece to its spot string, built as layout name, "|", part.
        /// </summary>
        public readonly Dictionary<PlanPiece53_2, string> Carts = new Dictionary<PlanPiece53_2, string>();
        public readonly List<string> Layouts = new List<string>();
        /// <summary>
        /// Counts pieces that had a position but were not repairable. Pieces dropped for a bad
        /// position or an empty resolved prefab are not counted.
        /// </summary>
        public int Skipped;

        // The cell index over Pieces, rebuilt when the piece count changes.
        private int _indexed = -1;
        private CellIndex58 _index;
        /// <summary>
        /// Builds the index lazily on first use. It rebuilds it whenever Pieces.Count differs from
        /// the count at the last build.
        /// </summary>
        internal CellIndex58 Index()
        {
            if ((_index == null || _indexed != Pieces.Count))
            {
                _index = new CellIndex58(Pieces);
                _indexed = Pieces.Count;
            }
            return _index;
        }
    }

    // Planned positions bucketed by every cell their 0.3 m match box overlaps, stored as
    // parallel arrays. Indices within a cell stay in ascending order.
    internal sealed class CellIndex58
    {
        /// <summary>
        /// Copies of each piece's position and prefab, at the same index as in Pieces.
        /// </summary>
        internal readonly float[] X, Y, Z;
        internal readonly string[] Prefab;

        // The cells in an open-addressed table, Fibonacci-hashed.
        private readonly long[] _keys;
        /// <summary>
        /// For each table slot, _start and _count give a slice of _items. A count of 0 marks an
        /// empty slot. Every stored cell holds at least one item, so probing can stop at the first
        /// count of 0.
        /// </summary>
        private readonly int[] _start, _count;
        private readonly int[] _items;
        private readonly int _mask;

        internal CellIndex58(List<PlanPiece53_2> pieces)
        {
            int n = pieces.Count;
            X = new float[n];
            Y = new float[n];
            Z = new float[n];
            Prefab = new string[n];
            var buckets = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                var p = pieces[i];
                X[i] = p.X;
                Y[i] = p.Y;
                Z[i] = p.Z;
                Prefab[i] = p.Prefab;
                // A piece joins each unit cell its ±0.3 box touches, which is 1 to 4 cells. For
                // example, X 4.1 gives floor(3.8)=3 and floor(4.4)=4, so both columns. X 4.5 gives
                // only 4. Any position within 0.3 in X and Z therefore floors into one of these
                // cells, so Missing needs to search only the seen piece's own cell.
                int fx0 = (int)Math.Floor(p.X - 0.3f), fz0 = (int)Math.Floor(p.Z - 0.3f);
                int fx1 = (int)Math.Floor(p.X + 0.3f), fz1 = (int)Math.Floor(p.Z + 0.3f);
                for (int x = fx0; x <= fx1; x++)
                {
                    for (int z = fz0; z <= fz1; z++)
                    {
                        long key = LifeRepair58.Cell(x, z);
                        List<int> list;
                        if (!buckets.TryGetValue(key, out list)) buckets[key] = list = new List<int>(2);
                        // i rises through the loop, so each bucket list stays in ascending order.
                        list.Add(i);
                    }
                }
            }
            // The capacity is the smallest power of two, at least 16, that is no less than twice
            // the bucket count. For example, 20 buckets give 64. The table stays at most half
            // full, so a free slot always ends the probing. Colliding keys go to the next free
            // slot in turn (linear probing).
            int cap = 16;
            while (cap < buckets.Count * 2) cap <<= 1;
            _mask = cap - 1;
            _keys = new long[cap];
            _start = new int[cap];
            _count = new int[cap];
            _items = new int[buckets.Values.Sum(v => v.Count)];
            int at = 0;
            foreach (var kv in buckets)
            {
                int s = Slot(kv.Key);
                while (_count[s] != 0) s = (s + 1) & _mask;
                _keys[s] = kv.Key;
                _start[s] = at;
                _count[s] = kv.Value.Count;
                // Each cell's indices are copied as one contiguous slice, in the order the bucket
                // list kept.
                foreach (int i in kv.Value) _items[at++] = i;
            }
        }

        /// <summary>
        /// Multiplies the key by a 64-bit constant and keeps the high bits of the product by
        /// shifting right 40. The mask then picks the slot.
        /// </summary>
        private int Slot(long key) { return (int)((ulong)(key * -7046029254386353131L) >> 40) & _mask; }

        // The lookup hands the cell's slice back directly; a missing cell is count 0.
        internal void Find(long key, out int start, out int count)
        {
            // Follows the same probe sequence as insertion. It returns the slice on a key match
            // and count 0 when it reaches an empty slot.
            int s = Slot(key);
            while (_count[s] != 0)
            {
                if (_keys[s] == key) { start = _start[s]; count = _count[s]; return; }
                s = (s + 1) & _mask;
            }
            start = 0;
            count = 0;
        }

        // The indices of all cells, sliced by Find.
        internal int[] Items { get { return _items; } }
    }

    // The user and id of the cart built at each cart spot.
    public sealed class CartRecord58
    {
        /// <summary>
        /// Spots are compared ordinally. Each value is a two-element array of user, then id.
        /// </summary>
        public readonly Dictionary<string, long[]> Ids = new Dictionary<string, long[]>(StringComparer.Ordinal);

        public void Set(string spot, long user, long id)
        {
            if (!LifeRepair58.StorableSpot(spot)) return; // cannot round-trip the format
            Ids[spot] = new[] { user, id };
        }

        public bool TryGet(string spot, out long user, out long id)
        {
            user = 0;
            id = 0;
            long[] v;
            // A null or unknown spot returns false with user and id set to 0.
            if (spot == null || !Ids.TryGetValue(spot, out v)) return false;
            user = v[0];
            id = v[1];
            return true;
        }

        public string Pack()
        {
            // Writes "1|" followed by spot=user:id entries joined by ';', sorted ordinally so that
            // equal records pack to equal strings. For example, the spot "a|b" with user 7 and id
            // 42 gives "1|a|b=7:42".
            var sb = new System.Text.StringBuilder("1|");
            bool first = true;
            foreach (var kv in Ids.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(kv.Key).Append('=').Append(kv.Value[0].ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(kv.Value[1].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static CartRecord58 Unpack(string s)
        {
            var d = new CartRecord58();
            // A null, empty or unprefixed string gives an empty record.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("1|", StringComparison.Ordinal)) return d;
            foreach (var part in s.Substring(2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last '=' and ':' are used as separators. Set only stores spots that contain
                // neither, so the split finds them. An entry that fails to parse is skipped. If a
                // spot repeats, the later entry wins.
                int eq = part.LastIndexOf('=');
                int colon = part.LastIndexOf(':');
                long user, id;
                if (eq > 0 && colon > eq
                    && long.TryParse(part.Substring(eq + 1, colon - eq - 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out user)
                    && long.TryParse(part.Substring(colon + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out id))
                    d.Set(part.Substring(0, eq), user, id);
            }
            return d;
        }
    }

    public static class LifeRepair58
    {
        public const string KeyCarts = "vg_l58repair_carts";
        public const string KeyCartSpot = "vg_l58repair_cart";
        /// <summary>
        /// LayoutNames probes the first layout name, then "-2" through "-9".
        /// </summary>
        public const int MaxLayouts = 9;
        public const string CartPrefab = "Cart";
        /// <summary>
        /// Equal to the square root of the 9 that Adopt uses as its squared-distance limit.
        /// </summary>
        public const float AdoptCart = 3f;
        private const string Hardened = "VS_loc_";

        public static readonly string[] ZdoKeys = { KeyCarts, KeyCartSpot };

        // ---- pure --------------------------------------------------------

        // The place's life layout itself or its numbered spill ("-N", no leading zero).
        public static bool IsLifeLayoutOf(string place, string name)
        {
            // The tail after the dash must be all digits without a leading zero. So first+"-12"
            // matches, while first+"-02" and first+"-" do not.
            if (string.IsNullOrEmpty(place) || string.IsNullOrEmpty(name)) return false;
            string first = VillageLife56_2.LayoutOf(place);
            if (name == first) return true;
            if (!name.StartsWith(first + "-", StringComparison.Ordinal)) return false;
            string tail = name.Substring(first.Length + 1);
            return tail.Length > 0 && tail.All(char.IsDigit) && tail[0] != '0';
        }

        public static List<string> LayoutNames(string place, Func<string, bool> exists)
        {
            // Returns the existing names in ascending order, and gaps are allowed. No "-1" name is
            // probed.
            var names = new List<string>();
            if (string.IsNullOrEmpty(place) || exists == null) return names;
            string first = VillageLife56_2.LayoutOf(place);
            if (exists(first)) names.Add(first);
            for (int i = 2; i <= MaxLayouts; i++)
            {
                string n = first + "-" + i.ToString(CultureInfo.InvariantCulture);
                if (exists(n)) names.Add(n);
            }
            return names;
        }

        // The place's life layout, combined with its second half when the place splits.
        public static List<LayoutFile47> RepairLayouts(string place, Func<string, LayoutFile47> get)
        {
            // Gives an empty list when neither half exists.
            var life = LifeSplit58_life.Combined(place, get);
            return life == null
                ? new List<LayoutFile47>()
                : new List<LayoutFile47> { life };
        }

        public static string BuilderSpot(LayoutFile47 life, LayoutPiece47 p)
        {
            // A null layout or piece gives a null half, which the concatenation in Spot turns into
            // an empty string.
            return Spot(life is null ? null : life.Name, p is null ? null : p.Part);
        }

        public static string Bare(string prefab)
        {
            // Null gives "". One leading Hardened prefix is removed. Other names are returned as
            // they are.
            return prefab == null ? ""
                : prefab.StartsWith(Hardened, StringComparison.Ordinal)
                ? prefab.Substring(Hardened.Length) : prefab;
        }

        // Pickables and saplings regrow by themselves and are not planned.
        public static bool Repairable(string prefab)
        {
            // An empty bare name is not repairable either.
            string b = Bare(prefab);
            return b.Length > 0
                && !b.StartsWith("Pickable_", StringComparison.Ordinal)
                && !b.StartsWith("sapling_", StringComparison.Ordinal);
        }

        public static bool IsCart(string prefab) { return Bare(prefab) == CartPrefab; }

        public static string Spot(string layout, string part)
        {
            return layout + "|" + part;
        }

        public static bool StorableSpot(string spot)
        {
            return !string.IsNullOrEmpty(spot) && spot.IndexOfAny(new[] { ';', '=', ':' }) < 0;
        }

        /// <summary>
        /// For example, flag 1 with 40 of 40 built is ready. A total of 0 is never ready.
        /// </summary>
        public static bool Ready(int lifeFlag, int built, int total)
        {
            return lifeFlag == 1 && total > 0 && built >= total;
        }

        public static string PlanKey(bool ready, int layouts, int total)
        {
            // For example, ready with 3 layouts and 120 pieces gives "|life58:3:120". Not ready
            // gives "".
            return ready ? "|life58:" + layouts.ToString(CultureInfo.InvariantCulture)
                + ":" + total.ToString(CultureInfo.InvariantCulture) : "";
        }

        // The repairable pieces of the life layouts, placed through the frame.
        public static LifeRepairPlan58 Plan(IEnumerable<LayoutFile47> lifes,
            Func<LayoutFile47, List<LayoutPiece47>> serverPieces, Houses53_2.Frame f, Func<string, bool, string> resolve)
        {
            // Null layouts, null piece source or a null frame give an empty plan.
            var plan = new LifeRepairPlan58();
            if (lifes == null || serverPieces == null || f == null) return plan;
            foreach (var lf in lifes)
            {
                if (lf is null)
                    continue;
                // A layout's name is listed even if it yields no pieces.
                plan.Layouts.Add(lf.Name);
                foreach (var piece in serverPieces(lf) ?? new List<LayoutPiece47>())
                {
                    if (piece?.Pos is null || piece.Pos.Length < 3)
                        continue;
                    if (!Repairable(piece.Prefab))
                    {
                        plan.Skipped++;
                        continue;
                    }
                    // resolve is called with true. The repairable and cart checks use the
                    // unresolved prefab, while the planned piece gets the resolved one.
                    string prefab = resolve != null ? resolve(piece.Prefab, true) : piece.Prefab;
                    if (string.IsNullOrEmpty(prefab)) continue;
                    // Missing rotation components are read as 0.
                    float rx = piece.Rot != null && piece.Rot.Length > 0 ? piece.Rot[0] : 0f;
                    float ry = piece.Rot != null && piece.Rot.Length > 1 ? piece.Rot[1] : 0f;
                    float rz = piece.Rot != null && piece.Rot.Length > 2 ? piece.Rot[2] : 0f;
                    var pp = f.Piece(prefab, piece.Pos[0], piece.Pos[1], piece.Pos[2],
                        Q47.FromEuler(rx, ry, rz), piece.Scale);
                    pp.Key = false;
                    plan.Pieces.Add(pp);
                    if (IsCart(piece.Prefab))
                        plan.Carts[pp] = Spot(lf.Name, piece.Part);
                }
            }
            return plan;
        }

        // The planned pieces no received piece of the same prefab answers for within 0.3 m
        // across and 0.6 m in height.
        public static List<PlanPiece53_2> Missing(LifeRepairPlan58 plan, List<SeenPiece53_2> seen)
        {
            // An empty plan gives an empty list whatever was received.
            var missing = new List<PlanPiece53_2>();
            if (plan is null || plan.Pieces.Count == 0) return missing;
            var index = plan.Index();
            var matched = new bool[plan.Pieces.Count];
            List<SeenPiece53_2> players = null;
            if (seen != null)
            {
                float[] px = index.X, py = index.Y, pz = index.Z;
                string[] pprefab = index.Prefab;
                int[] items = index.Items;
                for (int i = 0; i < seen.Count; i++)
                {
                    var sp = seen[i];
                    if (sp == null) continue;
                    // A piece with a creator is still matched against the plan. It is also kept
                    // for the player check below.
                    if (sp.Creator != 0)
                        (players ?? (players = new List<SeenPiece53_2>())).Add(sp);
                    int s;
                    int count;
                    // The index stores each planned piece under every cell its match box reaches,
                    // so this single cell holds all candidates.
                    index.Find(Cell((int)Math.Floor(sp.X), (int)Math.Floor(sp.Z)), out s, out count);
                    for (int n = s; n < s + count; n++)
                    {
                        int j = items[n];
                        // The loop does not stop at the first match. One received piece can answer
                        // for several planned pieces of its prefab at the same spot.
                        if (matched[j]) continue;
                        // For example, planned (10, 5, 20) and received (10.25, 5.5, 19.8) with
                        // the same prefab match, since 0.25 ≤ 0.3, 0.5 ≤ 0.6 and 0.2 ≤ 0.3.
                        matched[j] = Math.Abs(sp.X - px[j]) <= 0.3f
                            && Math.Abs(sp.Z - pz[j]) <= 0.3f
                            && Math.Abs(sp.Y - py[j]) <= 0.6f
                            && string.Equals(sp.Prefab, pprefab[j], StringComparison.Ordinal);
                    }
                }
            }
            // Unmatched pieces are returned in plan order.
            for (int i = 0; i < matched.Length; i++)
            {
                if (matched[i]) continue;
                var m = plan.Pieces[i];
                // A piece a player built on the spot stands in for it.
                if (players is null || !PlayerOn(players, m))
                    missing.Add(m);
            }
            return missing;
        }

        /// <summary>
        /// Any player piece counts, whatever its prefab, within 0.5 across and 1.0 in height. This
        /// is a linear scan over all player pieces.
        /// </summary>
        private static bool PlayerOn(List<SeenPiece53_2> players, PlanPiece53_2 p)
        {
            foreach (var p2 in players)
                if (Math.Abs(p2.X - p.X) <= 0.5f && Math.Abs(p2.Z - p.Z) <= 0.5f
                    && Math.Abs(p2.Y - p.Y) <= 1.0f) return true;
            return false;
        }

        /// <summary>
        /// x goes into the high 32 bits. z is cast to uint so a negative z cannot spill into them.
        /// For example, Cell(1, -1) = 0x1FFFFFFFF.
        /// </summary>
        internal static long Cell(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        // ---- director step -----------------------------------------------

        // Builds missing pieces near players at RepairPerSecond, banking at most 20; nothing is
        // built while the settlement's houses are being repaired.
        public static List<PlanPiece53_2> Step(List<PlanPiece53_2> missing, IList<float[]> players,
            HouseSettings53_2 s, double seconds, bool running, bool housesRepaired, Budget53_2 b)
        {
            var build = new List<PlanPiece53_2>();
            // When no budget is passed, a fresh one is used, and its bank does not reach the
            // caller.
            s = s ?? new HouseSettings53_2();
            b = b ?? new Budget53_2();
            // Any stop condition empties the bank to 0.
            if (missing == null || missing.Count == 0 || !s.Repair || !running || housesRepaired)
            {
                b.Repair = 0;
                return build;
            }
            // A negative rate adds nothing, and the bank is capped at 20. For example, 0.4 + 0.5 ×
            // 1.5 = 1.15, so whole is 1.
            b.Repair = Math.Min(20d, b.Repair + Math.Max(0d, s.RepairPerSecond * seconds));
            // The 1e-9 keeps a bank a hair below an integer from losing a piece. For example,
            // 2.9999999999 floors to 3.
            int whole = (int)Math.Floor(b.Repair + 1e-9);
            for (int i = 0; i < missing.Count && build.Count < whole; i++)
            {
                var p = missing[i];
                if (!Houses53_2.PlayerNear(players, p.X, p.Z, s.RepairRadius)) continue;
                build.Add(p);
                // Built pieces are removed from the caller's list, and i-- keeps the next piece
                // from being skipped.
                missing.RemoveAt(i--);
            }
            // When pieces were affordable but none was near a player, the bank drops to 0 rather
            // than piling up. Otherwise each build costs 1, so 1.15 becomes 0.15. A bank below 1
            // is kept.
            if (build.Count == 0 && whole > 0) b.Repair = 0;
            else b.Repair -= build.Count;
            return build;
        }

        // ---- wheelbarrows ------------------------------------------------

        // A recorded cart that is still alive answers for its planned spot.
        public static List<SeenPiece53_2> LiveCarts(LifeRepairPlan58 plan, CartRecord58 rec, Func<long, long, bool> alive, Func<long> nextId)
        {
            // Each cart whose spot is recorded and whose user and id pass alive becomes a
            // creatorless piece with the planned prefab and position, so Missing matches it
            // exactly. Id comes from nextId, or 0 without it.
            var carts = new List<SeenPiece53_2>();
            if (plan == null || rec == null || alive == null) return carts;
            foreach (var kv in plan.Carts)
            {
                long user, id;
                if (!rec.TryGet(kv.Value, out user, out id) || !alive(user, id)) continue;
                carts.Add(new SeenPiece53_2
                {
                    Id = nextId != null ? nextId() : 0,
                    Prefab = kv.Key.Prefab,
                    X = kv.Key.X,
                    Y = kv.Key.Y,
                    Z = kv.Key.Z,
                    Creator = 0
                });
            }
            return carts;
        }

        // The nearest creatorless piece of the spot's prefab within 3 m.
        public static SeenPiece53_2 Adopt(PlanPiece53_2 spot, IEnumerable<SeenPiece53_2> seen)
        {
            // Only creatorless pieces whose prefab equals the spot's are considered. Distance is
            // measured across X and Z only, up to a squared 9. On a tie, the first piece found is
            // kept.
            if (spot == null || seen == null) return null;
            SeenPiece53_2 best = null;
            float bestD = float.MaxValue;
            foreach (var sp in seen)
            {
                if (sp == null || sp.Creator != 0) continue;
                if (sp.Prefab != spot.Prefab) continue;
                float dx = sp.X - spot.X, dz = sp.Z - spot.Z;
                float d = dx * dx + dz * dz;
                if (d > 9f) continue;
                if (d < bestD) { best = sp; bestD = d; }
            }
            return best;
        }
    }
}
