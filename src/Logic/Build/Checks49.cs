using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // The layout checks: every piece posed from its Shapes49 box, then the
    // rule sets run over the posed pieces (ChecksExt49C, ChecksExt49E,
    // ChecksExt50Door). Findings are warnings unless RefuseAtLoad is set.
    public static class Checks49
    {
        /// <summary>When set (the ChecksRefuseAtLoad49 setting), error findings refuse a layout at load.</summary>
        public static bool RefuseAtLoad;

        // One piece, posed: its shape, scale, position, rotation and its world box.
        // Ok is false for a prefab Shapes49 does not know; such a piece has no box.
        public sealed class Placed
        {
            public int Index;
            public string Prefab = "";
            public string Part = "";
            public bool Ok;
            public char Role;
            public Shape49 Shape;
            public double Scale = 1.0;
            public V49 Pos;
            public M49 M;
            // The shape's box posed in the world; the table knows no finer solid, so
            // Solid is the same box.
            public Obb49 Box;
            public Obb49 Solid;
            // A second solid a piece may carry beside its box; the shape table holds none, so it stays null.
            public Obb49 Slab;

            // A point of the shape's own frame (unscaled) in world space.
            public V49 World(V49 local) { return Pos + M.Mul(local * Scale); }
        }

        public static Placed Place(int index, string prefab, string part, float[] pos, float[] rot, float scale)
        {
            Placed p = new Placed { Index = index, Prefab = prefab ?? "", Part = part ?? "", Scale = scale > 0f ? scale : 1f };
            p.Pos = new V49(E(pos, 0), E(pos, 1), E(pos, 2));
            p.M = M49.Euler(E(rot, 0), E(rot, 1), E(rot, 2));
            Shape49 s;
            if (!Shapes49.TryGet(p.Prefab, out s)) return p;
            p.Ok = true;
            p.Shape = s;
            p.Role = s.Role;
            Obb49 b = new Obb49();
            b.C = p.World(new V49((s.Min.X + s.Max.X) * 0.5, (s.Min.Y + s.Max.Y) * 0.5, (s.Min.Z + s.Max.Z) * 0.5));
            for (int k = 0; k < 3; k++)
            {
                b.Ax[k] = p.M.Col(k);
                b.H[k] = (s.Max[k] - s.Min[k]) * 0.5 * p.Scale;
            }
            b.Finish();
            p.Box = b;
            p.Solid = b;
            return p;
        }

        /// <summary>Every finding of the layout's pieces and markers, in rule order.</summary>
        public static List<Finding49> Run(LayoutFile47 layout)
        {
            var findings = new List<Finding49>();
            if (layout == null) return findings;
            var placed = new List<Placed>();
            for (int i = 0; i < layout.Pieces.Count; i++)
            {
                LayoutPiece47 lp = layout.Pieces[i];
                placed.Add(Place(i, lp.Prefab, lp.Part, lp.Pos, lp.Rot, lp.Scale));
            }
            ChecksExt49C.Run(placed, (p, at, text) => findings.Add(new Finding49
            {
                Code = ChecksExt49C.StakeFacing, Index = p.Index, Prefab = p.Prefab, X = at.X, Y = at.Y, Z = at.Z,
                Text = "piece " + (p.Index + 1).ToString() + " (" + p.Prefab + ") at " + at + ": " + text
            }));
            findings.AddRange(ChecksExt49E.Run(layout, placed));
            findings.AddRange(ChecksExt50Door.Run(layout, placed));
            return findings;
        }

        /// <summary>The findings counted by code, e.g. "2 stake-facing, 1 door-collider (1 error)".</summary>
        public static string Summary(IList<Finding49> findings)
        {
            if (findings == null || findings.Count == 0) return "none";
            var parts = findings.GroupBy(f => f.Code).Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + g.Key);
            int errors = findings.Count(f => f.Error);
            return string.Join(", ", parts) + (errors > 0 ? " (" + errors + (errors == 1 ? " error)" : " errors)") : "");
        }

        /// <summary>Two decimals at most, with a point: 1.5 gives "1.5", 2 gives "2".</summary>
        public static string F2(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private static double E(float[] v, int i) { return v != null && v.Length > i ? v[i] : 0.0; }
    }
}
