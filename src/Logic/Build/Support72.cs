using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Logic.Build
{
public static class Support72
{
    /// <summary>
    /// Stored under this key when set for a build. Whether it applies is decided by
    /// SkyRing45.NoSupportApplies.
    /// </summary>
    public const string KeyNoCollapse = "vg_l45_nosupport";

    /// <summary>How far below the level a drop may still be tried (m).</summary>
    public const float MaxDrop = 2.5f;
    public const float PadMargin = 1f;
    /// <summary>A bottom up to this far above the pad still counts as on
    /// the pad (m).</summary>
    public const float GroundTol = 0.3f;
    /// <summary>two real pieces of stone are "touching" within this</summary>
    public const float TouchTol = 0.12f;

    /// <summary>
    /// Shared by every caller of SafeLiftOnce. All reads and writes go through the lock on this
    /// dictionary.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float>
        Lifts = new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal);

    public static bool NoCollapseApplies(bool flagged, long creator)
    {
        return SkyRing45.NoSupportApplies(flagged, creator);
    }

    /// <summary>Whether the no-collapse setting writes into a prefab: only
    /// one that has WearNTear.</summary>
    public static bool WritesNoCollapse(bool prefabHasWearNTear)
    {
        return prefabHasWearNTear;
    }

    /// <summary>Where a posed solid's bottom is. Uses the same posed box the
    /// checks judge, falling back to the root's height.</summary>
    public static float Bottom(RealPiece51R p)
    {
        if (p == null)
        {
            return float.MaxValue;
        }
        Checks49.Placed b = Placed(p, 0);
        return b == null || !b.Ok ? p.Y : (float)b.Box.Min.Y;
    }

    /// <summary>Pieces bottom-up, the build order: a free-standing stack must
    /// be laid from the ground up.</summary>
    public static List<RealPiece51R> BottomUp(IEnumerable<RealPiece51R> pieces)
    {
        // Bottoms are rounded to centimetres, so 0.004 and 0.001 both sort as 0. Pieces that tie
        // keep their input order through the index.
        return (pieces ?? Enumerable.Empty<RealPiece51R>()).Where(p => p != null)
            .Select((p, i) => new { p, i, v = System.Math.Round(Bottom(p), 2) })
            .OrderBy(x => x.v).ThenBy(x => x.i).Select(x => x.p).ToList();
    }

    /// <summary>
    /// The highest lift a tower can be built at, capped at the wanted one.
    /// </summary>
    public static float SafeLift(IList<RealPiece51R> pieces, float level, float wanted)
    {
        if (pieces == null || pieces.Count == 0)
        {
            return 0f;
        }
        if (!(wanted > 0f))
        {
            wanted = 0f;
        }
        int bestUn = Check(Shift(pieces, wanted), level).Unsupported.Count;
        if (bestUn == 0)
        {
            return wanted; // everything rests on stone already
        }
        // Scores the build at no lift once. The loop reuses this count for the 0 candidate instead
        // of running Check again.
        int floorUn = wanted > 0f ? Check(Shift(pieces, 0f), level).Unsupported.Count : bestUn;
        // Raising to the wanted lift hangs no more pieces than no lift does, so the full lift
        // costs nothing.
        if (wanted > 0f && bestUn <= floorUn)
        {
            return wanted; // the drop the flag buys bears nothing at all
        }
        // Each candidate is the drop that brings one piece's bottom exactly to the level. With
        // level 10 and bottom 8.5 the candidate is 1.5, and Shift adds it to Y.
        List<float> firstDrops = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(pieces, p => (float)System.Math.Round(level - Bottom(p), 2))));
        // The drops actually present (plus none): up to six between none and
        // the wanted lift, then none, then up to six below the pad, each set
        // tested from the highest down.
        IEnumerable<float> drops = System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.Where(firstDrops, c => c > 0.05f && c < wanted - 0.05f), c => c), 6),
                new[] { 0f }),
            System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(firstDrops, c => c < -GroundTol && c >= -MaxDrop), c => c), 6));
        float best = wanted;
        int bestScore = bestUn;
        foreach (float cand in drops)
        {
            // The wanted lift was already scored as bestUn.
            if (cand == wanted)
            {
                continue;
            }
            int score = cand == 0f ? floorUn : Check(Shift(pieces, cand), level).Unsupported.Count;
            // Fewer hung pieces first; on a tie, a lift at or above the pad
            // beats a drop below it.
            if (score < bestScore || (score == bestScore && cand >= 0f && best < 0f))
            {
                best = cand;
                bestScore = score;
            }
            if (bestScore == 0)
            {
                break;
            }
        }
        // The result is either the wanted lift, a candidate between 0 and it, 0, or a drop down to
        // -MaxDrop below the pad.
        return best;
    }

    /// <summary>Memoised over the piece table, the design's name, the level
    /// and the wanted lift.</summary>
    public static float SafeLiftOnce(string design, IList<RealPiece51R> pieces, float level, float wanted)
    {
        // Without a design name there is nothing to key on, so nothing is memoised.
        if (string.IsNullOrEmpty(design) || pieces == null)
        {
            return SafeLift(pieces, level, wanted);
        }
        // the memo key names the inputs that shape the answer: the design,
        // every piece's type and height on the plot, the level and the lift
        // asked for.
        uint h = 2166136261u;
        // This is a 32-bit FNV-1a hash over each piece's prefab and its height relative to the
        // level. A whole design moved up or down hits the same entry. Piece order changes the
        // hash.
        foreach (RealPiece51R p in pieces)
        {
            if (p == null)
            {
                continue;
            }
            // F keeps two decimals, so heights that differ by less than about 0.005 share a key.
            string s = p.Prefab + "@" + F(p.Y - level);
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
        }
        // Count includes null entries, even though the hash skips them.
        string sig = design + "|" + F(wanted) + "|" + pieces.Count.ToString(CultureInfo.InvariantCulture)
            + "|" + h.ToString(CultureInfo.InvariantCulture);
        // The lift is computed while the lock is held, so each key is computed at most once even
        // with concurrent callers.
        lock (Lifts)
        {
            if (Lifts.TryGetValue(sig, out float memo))
            {
                return memo;
            }
            float r = SafeLift(pieces, level, wanted);
            Lifts[sig] = r;
            return r;
        }
    }

    private static List<RealPiece51R> Shift(IList<RealPiece51R> pieces, float drop)
    {
        // every part with the same drop
        return System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(pieces, p => {
        // Shifted copies are returned, so the caller's pieces are never moved.
        if (p == null) { return null; }
        RealPiece51R rp = new RealPiece51R{Prefab=p.Prefab,X=p.X,Y=p.Y + drop,Z=p.Z,Rot=p.Rot,Scale=p.Scale};
                return rp;
            } ));
    }

    /// <summary>The plot's pad flatten: a rectangle one metre wider than the
    /// plot on every side, levelled to the plot's level.</summary>
    public static List<TerrainOp51R> PlotPadOps(BpHouse51R m, float smooth = 0.5f)
    {
        // The negated test also rejects NaN sizes.
        if (m == null || !(m.W > 0f) || !(m.D > 0f))
        {
            return new List<TerrainOp51R>();
        }
        LayoutMarker47 mark = new LayoutMarker47();
        mark.Type = "flatten";
        mark.Pos = new float[] { m.X, 0f, m.Z };
        mark.Rot = new float[] { 0f, KitMath.NormYaw(m.Yaw), 0f };
        // Adding 2 gives one metre on each side. A 6 by 8 plot becomes a 10 by 8... more exactly,
        // an 8 by 10 rectangle.
        mark.Data = "part=" + m.Plot + ";shape=rect;w=" + F(m.W + 2f) + ";d=" + F(m.D + 2f)
            + ";level=" + F(m.Level) + ";smooth=" + F(smooth) + ";paint=;mode=level;src=p72";
        return VillageRealise51R.FlattenOps(mark);
    }

    /// <summary>True when a point is in an op that levels terrain.</summary>
    public static bool Levelled(IEnumerable<TerrainOp51R> ops, float x, float z, float tol = 0.05f)
    {
        foreach (TerrainOp51R o in ops ?? System.Linq.Enumerable.Empty<TerrainOp51R>())
        {
            if (o == null || !o.LevelOn)
            {
                continue;
            }
            float dx = x - o.X, dz = z - o.Z;
            // Squared distances are compared, so no square root is taken. tol widens every radius.
            if (dx * dx + dz * dz <= (o.Radius + tol) * (o.Radius + tol))
            {
                return true;
            }
        }
        return false;
    }

    public static SupportResult72 Check(IList<RealPiece51R> pieces, float padY,
        Func<string, bool> needsSupport = null, Func<string, bool> givesSupport = null)
    {
        SupportResult72 r = new SupportResult72();
        List<Checks49.Placed> placed = new List<Checks49.Placed>();
        List<RealPiece51R> rows = new List<RealPiece51R>();
        for (int i = 0; i < (pieces != null ? pieces.Count : 0); i++)
        {
            RealPiece51R p = pieces[i];
            if (p == null || string.IsNullOrEmpty(p.Prefab))
            {
                continue;
            }
            r.Pieces++;
            // The input index is passed, not the filtered position, so placements match input
            // positions even when nulls are skipped.
            Checks49.Placed b = Placed(p, i);
            if (b == null || !b.Ok)
            {
                // Unknown pieces are neither bearing nor listed as unsupported, so they never
                // affect Ok.
                r.Unknown++; // not in the table
                continue;
            }
            placed.Add(b);
            rows.Add(p);
        }
        int n = placed.Count;
        bool[] needs = new bool[n], gives = new bool[n], below = new bool[n];
        for (int i = 0; i < n; i++)
        {
            string pf = placed[i].Prefab;
            // A null predicate means every piece both needs and gives support.
            needs[i] = needsSupport == null || needsSupport(pf);
            gives[i] = givesSupport == null || givesSupport(pf);
        }
        // candidate neighbours per uniform cell: only pieces sharing a cell get
        // the exact box test, so this is a real spatial pass, not all-pairs
        const double cellSize = 2d;
        // Floor, not a cast, so -0.5 falls in cell -1 rather than sharing cell 0 with +0.5.
        Func<double, int> cv = v => (int)System.Math.Floor(v / cellSize);
        // cz goes through uint so a negative value does not sign-extend into cx's upper 32 bits.
        Func<int, int, long> key = (cx, cz) => ((long)cx << 32) ^ (uint)cz;
        var grid = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
        for (int i = 0; i < n; i++)
        {
            Obb49 bx = placed[i].Box;
            // Widening by TouchTol puts pieces that nearly touch across a cell border in a shared
            // bucket.
            for (int cx = cv(bx.Min.X - TouchTol); cx <= cv(bx.Max.X + TouchTol); cx++)
            {
                for (int cz = cv(bx.Min.Z - TouchTol); cz <= cv(bx.Max.Z + TouchTol); cz++)
                {
                    System.Collections.Generic.List<int> bucket;
                    if (!grid.TryGetValue(key(cx, cz), out bucket))
                    {
                        grid[key(cx, cz)] = bucket = new System.Collections.Generic.List<int>();
                    }
                    bucket.Add(i);
                }
            }
        }
        var contacts = new System.Collections.Generic.List<int>[n];
        for (int i = 0; i < n; i++)
        {
            // A neighbour can share several cells, and the set tests it only once.
            System.Collections.Generic.HashSet<int> cand = new System.Collections.Generic.HashSet<int>();
            Obb49 bx = placed[i].Box;
            for (int cx = cv(bx.Min.X - TouchTol); cx <= cv(bx.Max.X + TouchTol); cx++)
            {
                for (int cz = cv(bx.Min.Z - TouchTol); cz <= cv(bx.Max.Z + TouchTol); cz++)
                {
                    System.Collections.Generic.List<int> bucket;
                    if (!grid.TryGetValue(key(cx, cz), out bucket))
                    {
                        continue;
                    }
                    foreach (int j in bucket)
                    {
                        if (j != i)
                        {
                            cand.Add(j);
                        }
                    }
                }
            }
            contacts[i] = cand.Where(j => Touch(placed[i], placed[j])).ToList();
        }
        // grounded pieces form the bearing set
        Queue<int> q = new Queue<int>();
        for (int i = 0; i < n; i++)
        {
            // Anything whose bottom is below the pad, or up to GroundTol above it, counts as
            // standing on the pad.
            bool ground = placed[i].Box.Min.Y <= padY + GroundTol;
            if (!ground && needs[i])
            {
                // a piece touching a support-free piece that stands on the
                // pad counts as grounded too
                foreach (int j in contacts[i])
                {
                    // This reaches one step only. A chain through several support-free pieces does
                    // not ground anything.
                    if (!needs[j] && placed[j].Box.Min.Y <= padY + GroundTol) { ground = true; break; }
                }
            }
            if (ground)
            {
                below[i] = true; r.Grounded++; q.Enqueue(i);
            }
            else if (!needs[i])
            {
                below[i] = true; r.Free++; // rooftops, portals, bushes: fine anywhere
            }
        }
        // A piece is held by a touching bearing piece that both needs and
        // gives support and whose bottom is no higher than the held piece's
        // middle. Pieces are visited lowest first, repeated until nothing
        // changes.
        List<int> hold = Enumerable.Range(0, n).OrderBy(i => placed[i].Box.Min.Y).ToList();
        // A piece may be held by one found later in the same pass, so passes repeat. Each pass
        // after the first marks a new piece or ends the loop, so there are at most n + 1 passes.
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (int piece in hold)
            {
                if (below[piece])
                {
                    continue;
                }
                foreach (int under in contacts[piece])
                {
                    // Free pieces never hold others, because needs[under] is required. For a held
                    // piece spanning 2 to 4, the holder's bottom may be up to 3.12.
                    if (below[under] && gives[under] && needs[under]
                        && !(placed[under].Box.Min.Y
                            > (placed[piece].Box.Min.Y + placed[piece].Box.Max.Y) / 2d + TouchTol))
                    {
                        below[piece] = true;
                        r.Supported++;
                        changed = true;
                        break;
                    }
                }
            }
        }
        for (int i = 0; i < n; i++)
        {
            if (!below[i])
            {
            r.Unsupported.Add(placed[i].Prefab + " @(" + F((float)placed[i].Pos.X) + ", "
                    + F((float)placed[i].Pos.Y) + ", " + F((float)placed[i].Pos.Z) + ") bottom " + F((float)placed[i].Box.Min.Y));
            }
        }
        return r;
    }

    /// <summary>two pieces touch when their boxes come within TouchTol on
    /// every axis and their solids or boxes reach within it of each
    /// other.</summary>
    public static bool Touch(Checks49.Placed a, Checks49.Placed b)
    {
        Obb49 A = a.Box, B = b.Box;
        // A cheap bounding-box reject runs before the exact depth tests.
        if (A.Min.X > B.Max.X + TouchTol || B.Min.X > A.Max.X + TouchTol
            || A.Min.Y > B.Max.Y + TouchTol || B.Min.Y > A.Max.Y + TouchTol
            || A.Min.Z > B.Max.Z + TouchTol || B.Min.Z > A.Max.Z + TouchTol)
        {
            return false;
        }
        double depth = Obb49.Depth(a.Solid, b.Solid);
        // A negative depth is a gap. Either the solids or the boxes coming within TouchTol is
        // enough.
        return depth >= -TouchTol || Obb49.Depth(A, B) >= -TouchTol;
    }

    public static Checks49.Placed Placed(RealPiece51R p, int index)
    {
        if (p == null)
        {
            return null;
        }
        float[] e = p.Rot.Normalized().ToEuler();
        // A non-positive scale is treated as 1.
        return Checks49.Place(index, p.Prefab, "", new[] { p.X, p.Y, p.Z }, e, p.Scale > 0f ? p.Scale : 1f);
    }

    public static List<RealPiece51R> FromLayout(IEnumerable<LayoutPiece47> pieces)
    {
        // Pieces without exactly three position values are dropped. Missing rotation angles
        // default to 0.
        return (pieces ?? Enumerable.Empty<LayoutPiece47>())
            .Where(p => p != null && p.Pos != null && p.Pos.Length == 3)
            .Select(p => new RealPiece51R
            {
                Prefab = p.Prefab, X = p.Pos[0], Y = p.Pos[1], Z = p.Pos[2],
                Scale = p.Scale > 0f ? p.Scale : 1f,
                Rot = Q47.FromEuler(p.Rot != null && p.Rot.Length > 0 ? p.Rot[0] : 0f,
                    p.Rot != null && p.Rot.Length > 1 ? p.Rot[1] : 0f,
                    p.Rot != null && p.Rot.Length > 2 ? p.Rot[2] : 0f),
            }).ToList();
    }

    /// <summary>
    /// Uses the invariant culture with at most two decimals: 2.5f gives "2.5" and 3f gives "3".
    /// </summary>
    private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
}

public sealed class SupportResult72
{
    public int Pieces;
    public int Unknown;
    public int Grounded;
    public int Supported;
    public int Free;
    public readonly List<string> Unsupported = new List<string>();

    public bool Ok
    {
        // Unknown pieces do not count against Ok.
        get { return Unsupported.Count == 0; }
    }

    public override string ToString()
    {
        return Pieces.ToString() + " pieces: " + Grounded.ToString() + " on the pad, " + Supported.ToString() + " held, "
            + Free.ToString() + " need none, " + Unknown.ToString() + " not in the table, "
            + Unsupported.Count.ToString() + " unsupported";
    }
}
}
