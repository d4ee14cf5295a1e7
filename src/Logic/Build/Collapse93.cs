using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The collapse check: the game's structural support worked out for a design before it is
    /// built. A piece on the ground (or a static world object) holds its material's full
    /// support; every other piece takes the best support a touching piece hands on, less its
    /// own material's loss (the vertical loss straight up or down, the horizontal loss
    /// sideways, mixed in between). A piece left with less than its material's minimum falls,
    /// and the check runs again without it, wave by wave, until nothing more falls.
    /// </summary>
    public static class Collapse93
    {
        /// <summary>What the check knows of a prefab: its material (null when it has none), whether it
        /// needs and gives support, whether it is a static world object, and its box.</summary>
        public sealed class Row
        {
            public string Material;
            public bool Needs, Gives, Static;
            public V49 Min, Max;
        }

        /// <summary>Boxes closer than this touch.</summary>
        public const double TouchTol = 0.05;
        /// <summary>A piece whose bottom is within this of the ground stands on it.</summary>
        public const double GroundTol = 0.1;
        /// <summary>Support below this share of the material's range shows red.</summary>
        public const double RedBelow = 0.25;
        public const double YellowBelow = 0.5;

        public static bool Known(string prefab) { return prefab != null && Rows.ContainsKey(prefab); }

        // Material by name: the first word found in the prefab's name wins.
        static readonly string[][] MaterialWords =
        {
            new[] { "blackmarble", "Marble" }, new[] { "grausten", "Ashstone" },
            new[] { "flametal", "Iron" }, new[] { "ice", "Ice" }, new[] { "iron", "Iron" },
            new[] { "dvergr", "HardWood" }, new[] { "core", "HardWood" }, new[] { "stone", "Stone" },
            new[] { "wood", "Wood" }, new[] { "log", "Wood" },
        };

        /// <summary>
        /// The prefabs the check models: the building pieces of the shape table with the material
        /// their name shows, and what the live game adds (RuntimeRows96).
        /// </summary>
        public static readonly Dictionary<string, Row> Rows = BuiltIn();

        static Dictionary<string, Row> BuiltIn()
        {
            var rows = new Dictionary<string, Row>(StringComparer.Ordinal);
            foreach (var kv in Shapes49.All)
            {
                char role = kv.Value.Role;
                // Rocks, trees and world objects stand where they are and hold what leans on them.
                bool isStatic = role == 'e' || role == 'n' || role == 'x';
                string material = null;
                string lower = kv.Key.ToLowerInvariant();
                foreach (string[] w in MaterialWords)
                    if (lower.Contains(w[0])) { material = w[1]; break; }
                // Only building pieces of a known material and static objects are modelled.
                if (!isStatic && (material == null || "fwoprbagcstz".IndexOf(role) < 0)) continue;
                rows[kv.Key] = new Row
                {
                    Material = isStatic ? null : material, Needs = !isStatic, Gives = true, Static = isStatic,
                    Min = kv.Value.Min, Max = kv.Value.Max
                };
            }
            return rows;
        }

        public static List<CollapsePiece93> FromBlueprint(IEnumerable<BlueprintPiece47> pieces)
        {
            return (pieces ?? Enumerable.Empty<BlueprintPiece47>()).Where(p => p != null && !string.IsNullOrEmpty(p.Name))
                .Select(p => new CollapsePiece93
                {
                    Prefab = Blueprint47.CleanName(p.Name), X = p.PosX, Y = p.PosY, Z = p.PosZ,
                    Rot = p.Rot.Normalized(), Scale = Blueprint47.UniformScale(p)
                }).ToList();
        }

        public static List<CollapsePiece93> FromLayout(IEnumerable<LayoutPiece47> pieces)
        {
            return (pieces ?? Enumerable.Empty<LayoutPiece47>()).Where(p => p != null && p.Pos != null && p.Pos.Length == 3)
                .Select(p => new CollapsePiece93
                {
                    Prefab = p.Prefab ?? "", X = p.Pos[0], Y = p.Pos[1], Z = p.Pos[2], NoCollapse = p.NoCollapse,
                    Rot = Q47.FromEuler(E(p.Rot, 0), E(p.Rot, 1), E(p.Rot, 2)).Normalized(), Scale = p.Scale > 0f ? p.Scale : 1f
                }).ToList();
        }

        /// <summary>The piece's box posed in the world, from its row or else the shape table; false when neither knows it.</summary>
        public static bool Shape(CollapsePiece93 c, out Obb49 box, out Obb49 solid)
        {
            box = solid = null;
            if (c == null) return false;
            V49 min, max;
            Row row; Shape49 s;
            if (Rows.TryGetValue(c.Prefab ?? "", out row)) { min = row.Min; max = row.Max; }
            else if (Shapes49.TryGet(c.Prefab, out s)) { min = s.Min; max = s.Max; }
            else return false;
            float[] e = c.Rot.Normalized().ToEuler();
            M49 m = M49.Euler(e[0], e[1], e[2]);
            double scale = c.Scale > 0f ? c.Scale : 1.0;
            box = new Obb49();
            box.C = new V49(c.X, c.Y, c.Z) + m.Mul(new V49((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5) * scale);
            for (int k = 0; k < 3; k++)
            {
                box.Ax[k] = m.Col(k);
                box.H[k] = (max[k] - min[k]) * 0.5 * scale;
            }
            box.Finish();
            // The table knows no finer solid than the box.
            solid = box;
            return true;
        }

        /// <summary>The design judged on its own ground: its #Terrain blots where it has them, else flat ground at its lowest footing.</summary>
        public static CollapseResult93 RunDesign(IList<CollapsePiece93> pieces, IList<TerrainMod51> terrain, CollapseMaterials93 materials = null)
        {
            List<TerrainMod51> mods = (terrain ?? new List<TerrainMod51>()).ToList();
            double footing = double.PositiveInfinity;
            foreach (CollapsePiece93 c in pieces ?? new CollapsePiece93[0])
            {
                Obb49 box, solid;
                if (c != null && Shape(c, out box, out solid) && Rows.ContainsKey(c.Prefab)) footing = Math.Min(footing, box.Min.Y);
            }
            if (double.IsInfinity(footing)) footing = 0.0;
            CollapseResult93 r = Run(pieces, (x, z) => mods.Count > 0 ? DesignGround96.GroundAt(mods, x, z) : footing, materials);
            r.TerrainLines = mods.Count;
            if (mods.Count == 0) r.Ground = (float)footing;
            return r;
        }

        public static CollapseResult93 RunDesign(IList<CollapsePiece93> pieces, CollapseMaterials93 materials)
        {
            return RunDesign(pieces, null, materials);
        }

        /// <summary>
        /// The check itself. ground(x, z) is the ground height there, NaN where there is none.
        /// </summary>
        public static CollapseResult93 Run(IList<CollapsePiece93> pieces, Func<double, double, double> ground, CollapseMaterials93 materials = null)
        {
            materials = materials ?? CollapseMaterials93.Current;
            var result = new CollapseResult93 { Materials = materials.Source };
            var list = (pieces ?? new CollapsePiece93[0]).ToList();
            int n = list.Count;
            var box = new Obb49[n];
            var mat = new Material93[n];
            var modelled = new bool[n];
            var isStatic = new bool[n];
            for (int i = 0; i < n; i++)
            {
                CollapsePiece93 c = list[i];
                var pr = new CollapsePieceResult93 { Index = i, Prefab = c != null ? c.Prefab ?? "" : "", Kind = CollapseKind93.Ignored };
                result.Pieces.Add(pr);
                Obb49 solid;
                Row row;
                if (c == null || !Rows.TryGetValue(c.Prefab ?? "", out row) || !Shape(c, out box[i], out solid)) continue;
                pr.X = c.X; pr.Y = c.Y; pr.Z = c.Z;
                isStatic[i] = row.Static;
                if (row.Static) { modelled[i] = true; pr.Kind = CollapseKind93.Modelled; pr.Grounded = true; continue; }
                if (row.Material == null || !materials.TryGet(row.Material, out mat[i])) continue;
                modelled[i] = true;
                pr.Kind = CollapseKind93.Modelled;
                pr.Material = row.Material;
                pr.Min = mat[i].Min; pr.Max = mat[i].Max;
                double g = ground != null ? ground(box[i].C.X, box[i].C.Z) : double.NaN;
                pr.Grounded = c.NoCollapse || (!double.IsNaN(g) && box[i].Min.Y <= g + GroundTol);
            }

            // Who touches whom, among the modelled pieces.
            var near = new List<int>[n];
            for (int i = 0; i < n; i++) near[i] = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (!modelled[i]) continue;
                for (int j = i + 1; j < n; j++)
                {
                    if (!modelled[j]) continue;
                    Obb49 a = box[i], b = box[j];
                    if (a.Min.X > b.Max.X + TouchTol || b.Min.X > a.Max.X + TouchTol || a.Min.Y > b.Max.Y + TouchTol
                        || b.Min.Y > a.Max.Y + TouchTol || a.Min.Z > b.Max.Z + TouchTol || b.Min.Z > a.Max.Z + TouchTol) continue;
                    if (Obb49.Depth(a, b) < -TouchTol) continue;
                    near[i].Add(j); near[j].Add(i);
                }
            }

            var fallen = new bool[n];
            var support = new double[n];
            for (int wave = 1; ; wave++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (!modelled[i] || fallen[i]) { support[i] = 0; continue; }
                    CollapsePieceResult93 pr = result.Pieces[i];
                    support[i] = isStatic[i] ? double.MaxValue : pr.Grounded ? mat[i].Max : 0.0;
                }
                // Support spreads until no piece gains any more.
                bool changed = true;
                int rounds = 0;
                while (changed && rounds < n + 1)
                {
                    changed = false; rounds++;
                    for (int i = 0; i < n; i++)
                    {
                        if (!modelled[i] || fallen[i] || isStatic[i] || result.Pieces[i].Grounded) continue;
                        double best = support[i];
                        foreach (int j in near[i])
                        {
                            if (fallen[j] || support[j] <= 0) continue;
                            V49 d = box[i].C - box[j].C;
                            double len = d.Length;
                            double up = len > 1e-6 ? Math.Abs(d.Y) / len : 1.0;
                            double loss = mat[i].Horizontal + (mat[i].Vertical - mat[i].Horizontal) * up;
                            double s = Math.Min(support[j], mat[i].Max) - loss * mat[i].Max;
                            if (s > best + 1e-6) best = s;
                        }
                        if (best > support[i] + 1e-6) { support[i] = best; changed = true; }
                    }
                }
                result.Iterations += rounds;
                bool more = false;
                for (int i = 0; i < n; i++)
                {
                    if (!modelled[i] || fallen[i] || isStatic[i]) continue;
                    if (support[i] < mat[i].Min) { fallen[i] = true; result.Pieces[i].Falls = true; result.Pieces[i].Wave = wave; more = true; }
                }
                if (!more) break;
            }

            for (int i = 0; i < n; i++)
            {
                CollapsePieceResult93 pr = result.Pieces[i];
                if (!modelled[i] || isStatic[i]) continue;
                pr.Support = fallen[i] ? 0f : (float)support[i];
                double range = mat[i].Max - mat[i].Min;
                pr.Colour = range > 0 ? (float)Math.Max(0, Math.Min(1, (pr.Support - mat[i].Min) / range)) : 1f;
                pr.Band = pr.Grounded ? SupportBand93.Blue : pr.Colour < RedBelow ? SupportBand93.Red
                    : pr.Colour < YellowBelow ? SupportBand93.Yellow : SupportBand93.Green;
            }
            return result;
        }

        static float E(float[] v, int i) { return v != null && v.Length > i ? v[i] : 0f; }
    }
}
