using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// A designed joint between two pieces: <see cref="A"/> and <see cref="B"/> press together, sharing <see cref="SnapA"/>'s plane, close enough that
    /// the seam is meant to read as one. Exactly what <see cref="BuildResult.Connections"/> records.
    /// <b>Never</b> <i>"these two pieces touch"</i>: an overlap can be contact, and contact can be a design. Only a recorded join
    /// is one.
    /// </summary>
    public sealed class SnapLink
    {
        public int A, B;
        public string SnapA, SnapB;
        /// <summary>Gap in metres: centre separation for a whole-piece butt join, otherwise sampled cutter separation along the meeting run.</summary>
        public float Distance;
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1} - {2}.{3} ({4:0.0000} m)", A, SnapA, B, SnapB, Distance);
    }

    /// <summary>A declared, deliberate overlap: the only kind a builder is allowed to produce.</summary>
    public sealed class AllowedOverlap
    {
        public int A, B;
        public string Reason;
        public override string ToString() => A + " x " + B + ": " + Reason;
    }

    /// <summary>
    /// What one builder produced: every placed piece, the snap contacts wanted between them, the overlaps declared deliberate,
    /// and markers for any roof/stair/arch continuation points that still need an owner.
    /// </summary>
    public sealed class BuildResult
    {
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        public readonly List<LayoutMarker47> Markers = new List<LayoutMarker47>();
        public readonly List<SnapLink> Connections = new List<SnapLink>();
        public readonly List<AllowedOverlap> AllowedOverlaps = new List<AllowedOverlap>();
        public readonly List<AllowedOverlap> Unsnapped = new List<AllowedOverlap>();
        public readonly List<string> Notes = new List<string>();

        public IEnumerable<PlacedPiece> WithRole(string role) => Pieces.Where(p => p.Role == role);

        /// <summary>True when shape validation has accepted piece <paramref name="index"/> as an explicit non-snap infill ("unsnapped").</summary>
        public bool IsUnsnapped(int index) => _unsnapped.Contains(index);
        internal void AddUnsnapped(int index, string reason)
        {
            // HashSet.Add returns false for an index already held, so each piece is recorded as
            // unsnapped only once, and its first reason is kept.
            if (!_unsnapped.Add(index)) return;
            Unsnapped.Add(new AllowedOverlap { A = index, B = index, Reason = reason });
        }
        readonly HashSet<int> _unsnapped = new HashSet<int>();

        readonly HashSet<long> _linked = new HashSet<long>();
        readonly HashSet<long> _allowed = new HashSet<long>();
        readonly HashSet<string> _links = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<int, List<SnapLink>> _byPiece = new Dictionary<int, List<SnapLink>>();

        /// <summary>
        /// The key does not depend on order, so Key(3, 1) equals Key(1, 3), which is (1 &lt;&lt;
        /// 32) | 3. The smaller index goes in the high half. The low half is cast to uint so a
        /// negative index cannot sign-extend over it.
        /// </summary>
        static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>True when pieces <paramref name="a"/> and <paramref name="b"/> are joined by at least one recorded <see cref="SnapLink"/>.</summary>
        public bool AreConnected(int a, int b) => _linked.Contains(Key(a, b));
        /// <summary>True when an overlap between <paramref name="a"/> and <paramref name="b"/> has been declared deliberate by the builder.</summary>
        public bool IsOverlapAllowed(int a, int b) => _allowed.Contains(Key(a, b));

        /// <summary>Every recorded <see cref="SnapLink"/> that involves piece <paramref name="index"/>, on either side of the join.</summary>
        public IEnumerable<SnapLink> ConnectionsOf(int index)
            => _byPiece.TryGetValue(index, out var l) ? (IEnumerable<SnapLink>)l : Enumerable.Empty<SnapLink>();

        /// <summary>Widest <see cref="SnapLink.Distance"/> among the recorded connections, or zero when there are none.</summary>
        public float WorstConnection => Connections.Count == 0 ? 0f : Connections.Max(c => c.Distance);

        internal void AddLink(SnapLink l)
        {
            // This normalises to A <= B. The snap names are swapped along with the indices so each
            // name stays with its own piece.
            if (l.A > l.B)
            {
                int t = l.A; l.A = l.B; l.B = t;
                string s = l.SnapA; l.SnapA = l.SnapB; l.SnapB = s;
            }
            // A link is dropped only when both pieces and both snap names repeat. A null snap name
            // gets its own marker so it is not merged with a named snap. The same pair joined at
            // different snaps keeps several links, while _linked holds a single key for the pair.
            if (!_links.Add(l.A + "\x1" + l.B + "\x1" + (l.SnapA ?? "\x2") + "\x1" + (l.SnapB ?? "\x2"))) return;
            Connections.Add(l);
            _linked.Add(Key(l.A, l.B));
            ByPiece(l.A).Add(l);
            // A self-link is listed under its piece only once.
            if (l.B != l.A) ByPiece(l.B).Add(l);
        }

        List<SnapLink> ByPiece(int index)
        {
            if (!_byPiece.TryGetValue(index, out var l)) _byPiece[index] = l = new List<SnapLink>();
            return l;
        }

        internal void AddAllowed(int a, int b, string reason)
        {
            // A self-overlap and a pair that is already allowed are ignored, so the first reason
            // given wins. Pairs are stored with A < B.
            if (a == b || _allowed.Contains(Key(a, b))) return;
            AllowedOverlaps.Add(new AllowedOverlap { A = Math.Min(a, b), B = Math.Max(a, b), Reason = reason });
            _allowed.Add(Key(a, b));
        }

        /// <summary>The pieces in the v1.1 layout-file shape (see <see cref="PlacedPiece.ToLayout"/>), in build order.</summary>
        public List<LayoutPiece47> ToLayoutPieces() => Pieces.Select(p => p.ToLayout()).ToList();

        /// <summary>Appends the pieces and markers to <paramref name="file"/>.</summary>
        public void WriteTo(LayoutFile47 file)
        {
            // This appends, so writing the same result twice duplicates its pieces and markers.
            file.Pieces.AddRange(ToLayoutPieces());
            file.Markers.AddRange(Markers);
        }
    }
}
