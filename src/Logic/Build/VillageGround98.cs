using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
public static class VillageGround98
{
    /// <summary>Height-cell size (m).</summary>
    public const float Cell = 1f;

    /// <summary>Hard bound on the cells one design emits, so a plot authored
    /// over a huge level box cannot buy a runaway build.</summary>
    public const int MaxCells = 4000;

    /// <summary>A rim cell this close to the pad is no difference at all
    /// and is not emitted.</summary>
    public const float MinChange = 0.02f;

    /// <summary>A piece counts as buried only when its bottom lies more
    /// than this below the ground at its centre.</summary>
    public const double BuriedBelow = 0.05;

    public const string RpcGround = "VG_P98Ground";
    public const string RpcGroundDone = "VG_P98GroundDone";
    public const string KeyOrders = "vg_p98_ground";
    public const float SendRange = 48f;
    public const double Retry = 20d;

    /// <summary>The orders stored for a build, one per line.</summary>
    public static List<Order98> ReadOrders(string text)
    {
        List<Order98> orders = new List<Order98>();
        // Null text gives no orders. Lines that fail to parse are dropped without notice.
        foreach (string line in (text ?? "").Split('\n'))
        {
            Order98 o = Order98.Parse(line);
            if (o != null)
            {
                orders.Add(o);
            }
        }
        return orders;
    }

    /// <summary>
    /// A listing's orders, at most one per plot (the last one stated for a
    /// plot wins), rendered back one per line.
    /// </summary>
    public static string WriteOrders(IEnumerable<Order98> orders)
    {
        List<Order98> kept = new List<Order98>();
        if (orders != null)
        {
            foreach (Order98 o in orders)
            {
                if (o == null)
                {
                    continue;
                }
                // The plot match is ordinal and case-sensitive. A replacing order moves to the
                // end, so output follows each plot's last appearance.
                kept.RemoveAll(delegate(Order98 x) { return x.Plot == o.Plot; });
                kept.Add(o);
            }
        }
        return string.Join("\n", kept.Select(o => o.Line()).ToArray());
    }

    /// <summary>
    /// One plot order's built ground in world space: its mods' cells turned
    /// through the order's yaw and moved to its anchor.
    /// </summary>
    public static List<float[]> WorldCells(Order98 o, IList<TerrainMod51> mods)
    {
        return o == null ? new List<float[]>() : Place(Cells(mods, o.PadY), o.X, o.Y, o.Z, o.Yaw);
    }

    /// <summary>
    /// The height the pass levels to and presses the world against: the
    /// building's own base height, or 0 when it has none.
    /// </summary>
    public static float PadY(float baseY)
    {
        // The negated comparison also sends NaN to 0.
        return baseY > 0f ? baseY : 0f;
    }

    /// <summary>The pad a build presses the ground against, from the
    /// design's base height.</summary>
    public static float PadYOf(IEnumerable<BlueprintPiece47> pieces)
    {
        return PadY(BuildingCheck81.BaseYOf(pieces));
    }

    /// <summary>The ground a design lays at one horizontal point, or the pad
    /// where no mod covers it.</summary>
    public static double GroundAt(IList<TerrainMod51> mods, float padY, double x, double z)
    {
        // NaN from DesignGround96 means no mod covers the point.
        double under = mods != null && mods.Count > 0 ? DesignGround96.GroundAt(mods, x, z) : double.NaN;
        if (!double.IsNaN(under))
        {
            return under;
        }
        return padY;
    }

    public static CollapseResult93 Run(IList<CollapsePiece93> pieces, IList<TerrainMod51> mods, float padY, CollapseMaterials93 materials = null)
    {
        // A private copy is taken, so the ground lambda sees a fixed list.
        List<TerrainMod51> list = (mods ?? new List<TerrainMod51>()).ToList();
        CollapseResult93 result = Collapse93.Run(pieces, (x, z) => GroundAt(list, padY, x, z), materials);
        // These fields are set after Collapse93.Run, overwriting anything it wrote there.
        result.Ground = padY;
        result.TerrainLines = list.Count;
        result.VillageGround = true;
        result.Buried = Buried(pieces, list, padY);
        return result;
    }

    public static CollapseResult93 Run(BlueprintFile47 bp, CollapseMaterials93 materials = null)
    {
        List<BlueprintPiece47> pieces = (bp != null ? bp.Pieces : null) ?? new List<BlueprintPiece47>();
        return Run(Collapse93.FromBlueprint(pieces), DesignGround96.Mods(bp != null ? bp.TerrainLines : null), PadYOf(pieces), materials);
    }

    /// <summary>How many pieces sit further below the ground than
    /// <see cref="BuriedBelow"/>.</summary>
    public static int Buried(IList<CollapsePiece93> pieces, IList<TerrainMod51> mods, float padY)
    {
        int count = 0;
        foreach (CollapsePiece93 c in pieces ?? new CollapsePiece93[0])
        {
            Obb49 box, solid;
            // Pieces whose shape cannot be resolved are not counted. Only the ground at the box's
            // centre is compared.
            if (c != null && Collapse93.Shape(c, out box, out solid)
                && box.Min.Y < GroundAt(mods, padY, box.C.X, box.C.Z) - BuriedBelow)
            {
                count++;
            }
        }
        return count;
    }

    public static string Words(int lines, float padY, int buried = -1)
    {
        string plot = "the village's levelled plot (pad at " + F(padY) + " m of the building's own height"
            + (buried >= 0 ? ", " + buried.ToString() + (buried == 1 ? " piece" : " pieces") + " below it buried" : "") + ")";
        if (lines <= 0)
        {
            return plot;
        }
        // One line reads "1 line". Any other count takes the plural.
        return "its own #Terrain ground (" + lines.ToString() + " line" + (lines == 1 ? "" : "s") + ") on " + plot;
    }

    public static string Words(CollapseResult93 r)
    {
        return r != null ? Words(r.TerrainLines, r.Ground, r.Buried) : "-";
    }

    /// <summary>
    /// Every cell a design's ground lines produce over their reach, at
    /// <see cref="Cell"/> spacing: the rim cells first, furthest out first,
    /// then the cells the design's own ground covers.
    /// </summary>
    public static List<float[]> Cells(IList<TerrainMod51> mods, float padY)
    {
        List<float[]> cells = new List<float[]>();
        if (mods == null || mods.Count == 0)
        {
            return cells;
        }
        // the design's reach: each mod's extent plus its rim
        double minX = double.MaxValue, maxX = double.MinValue;
        double minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (TerrainMod51 t in mods)
        {
            // Rectangles reach to their corners, so Reach uses the diagonal.
            double reach = Reach(t) + Rim(t);
            minX = System.Math.Min(minX, t.X - reach);
            maxX = System.Math.Max(maxX, t.X + reach);
            minZ = System.Math.Min(minZ, t.Z - reach);
            maxZ = System.Math.Max(maxZ, t.Z + reach);
        }
        // Floor and Ceiling cover the whole reach. The grid is aligned to multiples of Cell from
        // the world origin, not to any mod.
        int x0 = (int)System.Math.Floor(minX / Cell), x1 = (int)System.Math.Ceiling(maxX / Cell);
        int z0 = (int)System.Math.Floor(minZ / Cell), z1 = (int)System.Math.Ceiling(maxZ / Cell);
        List<float[]> inside = new List<float[]>();
        List<System.Collections.Generic.KeyValuePair<double, float[]>> rim = new List<KeyValuePair<double, float[]>>();
        for (int ix = x0; ix <= x1; ix++)
        {
            for (int iz = z0; iz <= z1; iz++)
            {
                // Once the cap is hit, no further cell is added. Columns are scanned by rising x,
                // so a truncated design loses its highest-x cells.
                if (inside.Count + rim.Count >= MaxCells)
                {
                    break;
                }
                double x = ix * Cell, z = iz * Cell;
                double under = DesignGround96.GroundAt(mods, x, z);
                if (!double.IsNaN(under))
                {
                    inside.Add(new float[] { (float)x, (float)z, (float)under });
                    continue;
                }
                // the last mod whose rim covers the cell eases from its own
                // height to the pad
                double? gStep = null;
                double best = 0d;
                // The last mod first. The loop stops at the first one whose rim holds the cell.
                for (int i = mods.Count - 1; i >= 0 && !gStep.HasValue; i--)
                {
                    TerrainMod51 m = mods[i];
                    double band = Rim(m);
                    if (!(band > 0))
                    {
                        continue;
                    }
                    double o = Outside(m, x, z);
                    // Inside the face, or past the rim band.
                    if (o <= 0 || o >= band)
                    {
                        continue;
                    }
                    // Eases from the mod's height at its face to the pad at the rim's edge. With
                    // m.Y 2, pad 0 and halfway out, the height is 1.
                    gStep = m.Y + (padY - m.Y) * Ease(o / band);
                    best = o;
                }
                if (gStep.HasValue && !(Math.Abs(gStep.Value - padY) < MinChange))
                {
                    rim.Add(new System.Collections.Generic.KeyValuePair<double, float[]>(best,
                        new float[] { (float)x, (float)z, (float)gStep.Value }));
                }
            }
        }
        // Outermost rim cells come first. The index tiebreak keeps equal distances in scan order.
        // Covered cells follow all rim cells.
        foreach (int k in Enumerable.Range(0, rim.Count).OrderByDescending(k => rim[k].Key).ThenBy(k => k).ToList())
        {
            cells.Add(rim[k].Value);
        }
        cells.AddRange(inside);
        return cells;
    }

    /// <summary>
    /// Rotate cells from plot-local (X across, Z along) by the yaw
    /// (KitMath.Rot) and translate them to the plot's world anchor.
    /// </summary>
    public static List<float[]> Place(IEnumerable<float[]> cells, float ox, float oy, float oz, float yaw)
    {
        List<float[]> world = new List<float[]>();
        foreach (float[] c in cells ?? Enumerable.Empty<float[]>())
        {
            if (c == null || c.Length < 3)
            {
                continue;
            }
            PieceVec r = KitMath.Rot(new PieceVec(c[0], 0f, c[1]), yaw);
            // Only the horizontal pair is rotated. The output is world x, world z, then height
            // raised by oy.
            world.Add(new float[] { ox + r.X, oz + r.Z, oy + c[2] });
        }
        return world;
    }

    private static double Reach(TerrainMod51 t)
    {
        // A non-circle is a square with half-side Radius. Radius 3 reaches 4.24 at a corner.
        return t.Shape != "circle" ? t.Radius * Math.Sqrt(2d) : t.Radius;
    }

    /// <summary>
    /// The distance past a mod's face its rim runs: the radius scaled by the
    /// smoothing, 0 for no mod, no smoothing or no radius.
    /// </summary>
    public static double Rim(TerrainMod51 t)
    {
        // Smooth is clamped to 0..1. Radius 4 with smooth 0.5 gives a 2 m rim.
        return t == null ? 0f : Math.Max(0f, t.Radius) * Math.Max(0f, Math.Min(1f, t.Smooth));
    }

    /// <summary>The mod's shape taken as exact geometry: 0 on a circle's
    /// rim or a rectangle's edge, positive just past either, negative
    /// inside.</summary>
    public static double Outside(TerrainMod51 t, double x, double z)
    {
        double dx = x - t.X, dz = z - t.Z;
        if (t.Shape == "circle")
        {
            return Math.Sqrt(dx * dx + dz * dz) - t.Radius;
        }
        // Negated degrees in radians turn the point into the mod's own frame.
        double yaw = -t.Rotation * Math.PI / 180.0;
        double u = dx * Math.Cos(yaw) + dz * Math.Sin(yaw);
        double v = -dx * Math.Sin(yaw) + dz * Math.Cos(yaw);
        double du = Math.Abs(u) - t.Radius, dv = Math.Abs(v) - t.Radius;
        if (du <= 0 && dv <= 0)
        {
            return Math.Max(du, dv); // the depth the edge grazes by
        }
        double bu = Math.Max(0d, du), bv = Math.Max(0d, dv);
        // Past a corner this is the diagonal distance: du 3 and dv 4 give 5.
        return Math.Sqrt(bu * bu + bv * bv);
    }

    private static double Ease(double t)
    {
        // Smoothstep: 0.25 maps to 0.15625, and 0.5 maps to 0.5.
        return t <= 0d ? 0d : (t >= 1d ? 1d : t * t * (3d - 2d * t));
    }

    private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
}

/// <summary>
/// One plot's recorded pad ground. Wire format, one line per order:
/// <c>Plot &lt;TAB&gt; Key &lt;TAB&gt; X &lt;TAB&gt; Y &lt;TAB&gt; Z &lt;TAB&gt; Yaw &lt;TAB&gt; PadY</c>
/// </summary>
public sealed class Order98
{
    public string Plot = "";
    public string Key = "";
    public float X;
    public float Y;
    public float Z;
    public float Yaw;
    public float PadY;

    public string Line()
    {
        // Tabs and newlines are blanked so a name cannot split fields or lines. "R" lets every
        // float read back exactly.
        return Clean(Plot) + "\t" + Clean(Key) + "\t" + N(X) + "\t" + N(Y) + "\t" + N(Z) + "\t" + N(Yaw) + "\t" + N(PadY);
    }

    public static Order98 Parse(string line)
    {
        // Trimming the carriage return handles CRLF text.
        string[] f = (line ?? "").TrimEnd('\r').Split('\t');
        // Needs exactly seven fields, with a non-empty plot and key.
        if (f.Length != 7 || f[0].Length == 0 || f[1].Length == 0)
        {
            return null;
        }
        Order98 o = new Order98 { Plot = f[0], Key = f[1] };
        if (!P(f[2], out o.X) || !P(f[3], out o.Y) || !P(f[4], out o.Z)
            || !P(f[5], out o.Yaw) || !P(f[6], out o.PadY))
        {
            return null;
        }
        return o;
    }

    private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }
    private static string N(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    private static bool P(string s, out float v)
    {
        // NaN and infinity parse successfully, so they are rejected here.
        return float.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            && !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
}
