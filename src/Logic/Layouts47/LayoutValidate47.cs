/*
 * Checks a layout and turns what it finds into text lines, each tagged with a code in brackets.
 * Validate runs four passes in a fixed order: field and range checks, furniture-in-wall and
 * inverted-roof geometry, village marker data, and Checks49 errors when RefuseAtLoad is set; an
 * empty result means the layout may be applied. Each pass shows at most five lines per code, then
 * one "more of these" line. The geometry works on yaw-rotated world boxes built from a lazily
 * filled prefab-to-shape dictionary. CheckWarnings49 and Warnings return non-blocking notes, and
 * CheckWarnings49 keeps only the Checks49 findings that Validate does not already refuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Layouts47
{
    public static class LayoutValidate47
    {
        public static List<string> CheckWarnings49(LayoutFile47 layout) => layout == null ? new List<string>() : CheckWarnings49(Logic.Build.Checks49.Run(layout));

        public static List<string> CheckWarnings49(List<Logic.Build.Finding49> all)
        {
            var warnings = new List<string>();
            var findings = new List<Logic.Build.Finding49>();
            foreach (var f in all)
                if (!Logic.Build.Checks49.RefuseAtLoad || !f.Error) findings.Add(f);
            AddCapped(findings, false, warnings);
            return warnings;
        }

        /// <summary>
        /// Counts each code with ordinal comparison and adds f.Line verbatim for the first five,
        /// then the summary on the sixth, then nothing. For example, eight findings with one code
        /// give five lines plus one summary. Only findings that pass the errorsOnly filter are
        /// counted.
        /// </summary>
        private static void AddCapped(List<Logic.Build.Finding49> findings, bool errorsOnly, List<string> into)
        {
            // At most five lines per code.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var f in findings)
            {
                if (errorsOnly && !f.Error) continue;
                int already;
                seen.TryGetValue(f.Code, out already);
                seen[f.Code] = already + 1;
                if (already < 5) into.Add(f.Line);
                else if (already == 5) into.Add("[" + f.Code + "] ... more of these");
            }
        }
        // Every problem. An empty list means "may be applied".
        public static List<string> Validate(LayoutFile47 layout, Func<string, bool> isKnownPrefab, int pieceCap)
        {
            // Each pass keeps its own per-code counts, so one code can be capped separately in two
            // passes; the order of the calls fixes the order of the lines.
            var problems = new List<string>();
            ValidatePart1(layout, isKnownPrefab, pieceCap, problems);
            ValidatePart48_3(layout, problems);
            ValidatePart51P(layout, problems);
            ValidatePart49_4(layout, problems);
            return problems;
        }

        private static void ValidatePart49_4(LayoutFile47 layout, List<string> problems)
        {
            // Mirrors the filter in CheckWarnings49, so a Checks49 error lands in exactly one of
            // the two lists.
            if (layout == null || !Logic.Build.Checks49.RefuseAtLoad) return;
            AddCapped(Logic.Build.Checks49.Run(layout), true, problems);
        }

        private static void ValidatePart1(LayoutFile47 layout, Func<string, bool> isKnownPrefab, int pieceCap, List<string> problems)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Same five-then-summary cap as AddCapped, but it adds the bracketed code prefix
            // itself because callers pass bare text.
            Action<string, string> add = (code, text) =>
            {
                int n;
                counts.TryGetValue(code, out n);
                counts[code] = n + 1;
                if (n < 5) problems.Add("[" + code + "] " + text);
                else if (n == 5) problems.Add("[" + code + "] ... more of these");
            };
            // The other passes return silently on null, so this is the only line a null layout
            // produces.
            if (layout == null) { problems.Add("[schema] no layout"); return; }
            // A null predicate accepts every prefab, so prefab-unknown is never raised.
            if (isKnownPrefab == null) isKnownPrefab = n => true;

            var l = layout;

            if (l.Schema != 1) add("schema", "schema " + l.Schema + " (must be " + 1 + ")");
            if (!LayoutRules47.ValidName(l.Name)) add("name", "name '" + l.Name + "': 1-64 letters, digits, '_', '.' or '-', starting with a letter or digit");
            if (Array.IndexOf(LayoutKinds47.All, l.Kind) < 0) add("kind", "kind '" + l.Kind + "' is not one of " + string.Join(", ", LayoutKinds47.All));
            if (Array.IndexOf(LayoutRules47.Grounds, l.Ground) < 0) add("ground", "ground '" + l.Ground + "' is not one of " + string.Join(", ", LayoutRules47.Grounds));
            if (!Finite(l.Radius) || !(l.Radius > 0)) add("radius", "radius " + N(l.Radius) + " must be a number above 0");
            if (!Vec(l.Origin)) add("origin", "origin is not three finite numbers");
            // Allows 0.01 m past the radius: with radius 10, a piece 10.005 m out passes and one
            // 10.02 m out fails. An invalid radius gives infinity, so outside-radius is not
            // reported on top of the radius problem.
            float reach = Finite(l.Radius) && l.Radius > 0 ? l.Radius + 0.01f : float.PositiveInfinity;
            bool flat = l.Ground == "flat";
            for (int i = 0; i < l.Pieces.Count; i++)
            {
                var p = l.Pieces[i];
                var tag = "piece " + (i + 1) + " (" + p.Prefab + ")";
                if (string.IsNullOrEmpty(p.Prefab)) add("prefab-empty", tag + ": no prefab");
                else if (!isKnownPrefab(p.Prefab)) add("prefab-unknown", tag + ": '" + p.Prefab + "' is not on the vanilla list and not a Blóðætt prefab");
                // A bad pos or rot skips the scale, floor, radius and ground checks for that
                // piece, because those read Pos by index.
                if (!Vec(p.Pos) || !Vec(p.Rot))
                {
                    add("number", tag + ": pos and rot must be three finite numbers inside ±" + N(16000));
                }
                else
                {
                    if (!Finite(p.Scale) || !(p.Scale > 0)) add("scale", tag + ": scale " + N(p.Scale) + " must be above 0");
                    if (p.Floor < -1) add("floor", tag + ": floor " + p.Floor + " (-1 or more)");
                    // Distance counts x and z only, measured from x=0, z=0 of the layout's own
                    // coordinates; height does not matter.
                    if (Flat(p.Pos) > reach) add("outside-radius", tag + " is " + N(Flat(p.Pos)) + " m from the centre, outside the radius " + N(l.Radius) + " m");
                    // Allows 0.05 m below y=0, and pieces that MayGoBelow accepts are exempt;
                    // markers at 108 get no such exemption.
                    if (flat && p.Pos[1] < -0.05f && !LayoutRules47.MayGoBelow(p)) add("below-ground", tag + " is below the ground line (y " + N(p.Pos[1]) + ", ground \"flat\")");
                }
            }
            for (int i = 0; i < l.Markers.Count; i++)
            {
                var m = l.Markers[i];
                var tag = "marker " + (i + 1) + " (" + m.Type + ")";
                if (Array.IndexOf(MarkerTypes47.All, m.Type) < 0) add("marker-type", tag + ": '" + m.Type + "' is not a marker type");
                if (!Vec(m.Pos) || !Vec(m.Rot))
                {
                    add("number", tag + ": pos and rot must be three finite numbers inside ±" + N(16000));
                }
                else
                {
                    if (m.Floor < -1) add("floor", tag + ": floor " + m.Floor + " (-1 or more)");
                    if (Flat(m.Pos) > reach) add("outside-radius", tag + " is " + N(Flat(m.Pos)) + " m from the centre, outside the radius " + N(l.Radius) + " m");
                    if (flat && m.Pos[1] < -0.05f) add("below-ground", tag + " is below the ground line (y " + N(m.Pos[1]) + ", ground \"flat\")");
                }
            }
            // Each key returned is used as the problem code, so these share the per-code cap.
            foreach (var pr in LayoutRules47.MarkerProblems(l)) add(pr.Key, pr.Value);
            int cap = LayoutRules47.CapFor(l, pieceCap);
            // A cap of 0 or less turns the check off. The lair note is added whenever CapFor
            // returns something other than pieceCap.
            if (cap > 0 && l.Pieces.Count > cap) add("piece-cap", l.Pieces.Count + " pieces, more than the cap of " + cap + " ([Layouts] PieceCap" + (cap != pieceCap ? " x " + 3 + " for a lair" : "") + ")");
            for (int i = 0; i < l.FloorLight.Count; i++)
                if (!Finite(l.FloorLight[i]) || l.FloorLight[i] < 0f || l.FloorLight[i] > 1f)
                    add("floor-light", "floor " + i + ": light " + N(l.FloorLight[i]) + " (0..1)");
        }

        private static void ValidatePart48_3(LayoutFile47 layout, List<string> problems)
        {
            if (layout == null) return;
            int n = 0;
            foreach (var f in FurnitureInWalls(layout))
            {
                if (n < 5)
                    problems.Add("[furniture-in-wall] piece " + (f.Index + 1) + " (" + f.Prefab + ") goes " +
                        f.Depth.ToString("0.00", CultureInfo.InvariantCulture) + " m into piece " + (f.Wall + 1) + " (" + f.WallPrefab + ")");
                else if (n == 5) problems.Add("[furniture-in-wall] ... more of these");
                // n keeps counting past five, so the summary line appears once however many more
                // there are.
                n++;
            }
            n = 0;
            foreach (var r in InvertedRoofs(layout))
            {
                if (n < 5)
                    problems.Add("[roof-inverted] roof pieces " + (r.A + 1) + " and " + (r.B + 1) + " (" + r.Prefab + ") rise away from each other (a V, not a ridge)");
                else if (n == 5) problems.Add("[roof-inverted] ... more of these");
                n++;
            }
        }

        private static void ValidatePart51P(LayoutFile47 layout, List<string> problems)
        {
            if (layout == null) return;
            int shown = 0;
            for (int i = 0; i < layout.Markers.Count; i++)
            {
                var m = layout.Markers[i];
                // Only bp-house, flatten and street markers can return a reason; other types give
                // null.
                string why = VillageMarkerProblem(m.Type, m.Data);
                if (why == null) continue;
                if (shown < 5) problems.Add("[village-marker] marker " + (i + 1) + " (" + m.Type + "): " + why);
                else if (shown == 5) problems.Add("[village-marker] ... more of these");
                shown++;
            }
        }


        // Non-blocking notes - things the maker should see, neither a failure nor a success.
        public static List<string> Warnings(LayoutFile47 l, int pieceCap)
        {
            var w = new List<string>();
            if (l == null) return w;
            int cap = LayoutRules47.CapFor(l, pieceCap);
            // The range is inclusive from floor(0.9 × cap) to cap: with cap 200 that is 180 to
            // 200. At 201, Validate reports piece-cap instead, so the two never appear together.
            if (cap > 0 && l.Pieces.Count <= cap && l.Pieces.Count >= (int)Math.Floor(cap * 0.9))
                w.Add("[piece-cap-near] " + l.Pieces.Count + " pieces, near the cap of " + cap);
            if (l.Pieces.Count + l.Markers.Count == 0) w.Add("[empty] no pieces and no markers");
            if (l.Kind == "sky-island" && l.Ground != "air") w.Add("[sky-ground] a sky island's ground is usually \"air\"");
            return w;
        }

        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Horizontal length in double precision, for example (3, y, 4) gives 5.
        /// </summary>
        private static float Flat(float[] v) { return (float)Math.Sqrt((double)v[0] * v[0] + (double)v[2] * v[2]); }
        private static string N(float f) { return LayoutJson47.Num(f); }

        private static bool Vec(float[] v)
        {
            if (v == null || v.Length != 3) return false;
            // The bound ±16000 itself is accepted; null, a wrong length, NaN or infinity fail.
            foreach (float x in v) if (!Finite(x) || Math.Abs(x) > 16000) return false;
            return true;
        }


        // ---- the shapes ----

        public struct Box48
        {
            /// <summary>
            /// The code here compares it only with 'f' (furniture), 'w' (wall) and 'r' (roof).
            /// </summary>
            public char Kind;
            public double X, Y, Z;        // CENTRE
            public double HX, HY, HZ;     // half-extents
            public double UX, UZ;         // frame axes on the ground
            public double VX, VZ;
            public double UpX, UpZ;       // "up" in the frame, for a roof
        }

        public const double UprightTolerance = 1.0;

        /// <summary>
        /// Filled on the first TryShape48 call; when two shapes share a prefab, the later entry in
        /// LayoutShapes48.All wins.
        /// </summary>
        private static Dictionary<string, LayoutShape48> _shapes;

        // TryShape48 - the shape of a piece from the committed shape list.
        public static bool TryShape48(string prefab, out LayoutShape48 shape)
        {
            if (_shapes == null)
            {
                var d = new Dictionary<string, LayoutShape48>(StringComparer.Ordinal);
                foreach (var s in LayoutShapes48.All) d[s.Prefab] = s;
                // Built in a local and assigned only once it is complete, so _shapes never holds a
                // half-filled dictionary.
                _shapes = d;
            }
            shape = default(LayoutShape48);
            // The null check comes first because a Dictionary lookup with a null key throws.
            return prefab != null && _shapes.TryGetValue(prefab, out shape);
        }

        // AngleOff — how far a yaw is from a multiple of 360.
        private static double AngleOff(double d)
        {
            // C# % keeps the sign of the dividend, so adding 360 before the second % maps any
            // input into [0, 360). For example, -350 gives 10, and 359 gives min(359, 1) = 1.
            double a = ((d % 360.0) + 360.0) % 360.0;
            return Math.Min(a, 360.0 - a);
        }

        // YawCosSin — exact for the four right angles (sin(90) is not 1 in floating point), otherwise the real cosine and sine of the yaw.
        public static void YawCosSin(double deg, out double c, out double s)
        {
            // The same normalisation lets -90 hit the 270 case exactly: c = 0, s = -1.
            double r = ((deg % 360.0) + 360.0) % 360.0;
            if (r == 0) { c = 1; s = 0; return; }
            if (r == 90) { c = 0; s = 1; return; }
            if (r == 180) { c = -1; s = 0; return; }
            if (r == 270) { c = 0; s = -1; return; }
            double rad = r * Math.PI / 180.0;
            c = Math.Cos(rad); s = Math.Sin(rad);
        }

        // ShapeBox48 — the world box of a RAW piece, from the committed shape list. FALSE for a piece the list does not name, for one turned on a horizontal axis, or for broken numbers.
        public static bool ShapeBox(LayoutPiece47 p, out Box48 b)
        {
            b = default(Box48);
            LayoutShape48 s;
            if (p == null || !TryShape48(p.Prefab, out s)) return false;
            if (!Vec(p.Pos) || !Vec(p.Rot) || !Finite(p.Scale) || !(p.Scale > 0)) return false;
            // Rejects a pitch or roll more than 1 degree from upright, because the box model only
            // handles turns about the vertical axis.
            if (AngleOff(p.Rot[0]) > 1 || AngleOff(p.Rot[2]) > 1) return false;
            double sc = p.Scale;
            double u, v; YawCosSin(p.Rot[1], out u, out v);
            double lx = s.CX * sc, lz = s.CZ * sc;
            b.Kind = s.Kind;
            // Rotates the scaled local centre offset by the yaw. At yaw 90 (u = 0, v = 1), an
            // offset lx = 2, lz = 0 moves the centre by x 0, z -2.
            b.X = p.Pos[0] + lx * u + lz * v;
            b.Y = p.Pos[1] + s.CY * sc;
            b.Z = p.Pos[2] - lx * v + lz * u;
            b.HX = s.SX * sc / 2; b.HY = s.SY * sc / 2; b.HZ = s.SZ * sc / 2;
            // The local x and z axes, rotated the same way as the centre offset, so HX runs along
            // U and HZ along V.
            b.UX = u; b.UZ = -v; b.VX = v; b.VZ = u;
            // The roof's ground-plane up direction gets the same rotation as the axes.
            b.UpX = s.UpX * u + s.UpZ * v;
            b.UpZ = -s.UpX * v + s.UpZ * u;
            return true;
        }

        // BoxDepth48 — soft overlap depth: 0 if they only touch, negative if apart.
        public static double BoxDepth(Box48 A, Box48 B)
        {
            // Starts from the vertical overlap, then takes the minimum with the separating-axis
            // overlap on each box's two ground axes. For example, two unrotated boxes with
            // half-extents 1 on every axis, centres 1.5 apart on x: x overlap 0.5, z overlap 2,
            // height overlap 2, result 0.5.
            double depth = Math.Min(A.Y + A.HY, B.Y + B.HY) - Math.Max(A.Y - A.HY, B.Y - B.HY);
            double dx = B.X - A.X, dz = B.Z - A.Z;
            double[] ax = { A.UX, A.UZ, A.VX, A.VZ, B.UX, B.UZ, B.VX, B.VZ };
            for (int i = 0; i < 8; i += 2)
            {
                double nx = ax[i], nz = ax[i + 1];
                double ra = A.HX * Math.Abs(A.UX * nx + A.UZ * nz) + A.HZ * Math.Abs(A.VX * nx + A.VZ * nz);
                double rb = B.HX * Math.Abs(B.UX * nx + B.UZ * nz) + B.HZ * Math.Abs(B.VX * nx + B.VZ * nz);
                depth = Math.Min(depth, ra + rb - Math.Abs(dx * nx + dz * nz));
            }
            return depth;
        }

        private static Box48?[] Boxes(LayoutFile47 l)
        {
            var bs = new Box48?[l.Pieces.Count];
            // Pieces without a usable box stay null, and both checkers skip them.
            for (int i = 0; i < bs.Length; i++) { Box48 b; if (ShapeBox(l.Pieces[i], out b)) bs[i] = b; }
            return bs;
        }

        // FurnitureInWalls48 — a furniture piece sunk INTO a wall.
        public static List<FurnitureInWall48> FurnitureInWalls(LayoutFile47 l)
        {
            var found = new List<FurnitureInWall48>();
            if (l == null) return found;
            var bs = Boxes(l);
            for (int i = 0; i < bs.Length; i++)
            {
                // Reports at most one wall per furniture piece, the deepest one above the
                // tolerance; ties keep the lower wall index because the test is strictly greater.
                if (!bs[i].HasValue || bs[i].Value.Kind != 'f') continue;
                int at = -1; double worst = 0;
                for (int j = 0; j < bs.Length; j++)
                {
                    if (!bs[j].HasValue || bs[j].Value.Kind != 'w') continue;
                    double d = BoxDepth(bs[i].Value, bs[j].Value);
                    if (d > FurnitureWallTolerance && (at < 0 || d > worst)) { at = j; worst = d; }
                }
                if (at >= 0) found.Add(new FurnitureInWall48 { Index = i, Prefab = l.Pieces[i].Prefab, Depth = worst, Wall = at, WallPrefab = l.Pieces[at].Prefab });
            }
            return found;
        }

        /// <summary>
        /// Overlaps up to 5 cm, such as furniture set flush against a wall, are not reported.
        /// </summary>
        public const double FurnitureWallTolerance = 0.05;

        // InvertedRoofs48 — two roof pieces on one seam that rise AWAY from each other (a V joint).
        public const double RoofPairDot = -0.9;
        public const double RoofPairDy = 0.5;
        public const double RoofPairSide = 1.0;
        public const double RoofPairReach = 8.0;
        /// <summary>
        /// For each roof, picks the nearest other roof whose up is nearly opposite, whose height is
        /// within 0.5 m, and which lies along its up line (within 1 m sideways, 0.1 to 8 m along).
        /// The pair is flagged only when each up points away from the other.
        /// </summary>
        public static List<InvertedRoof48> InvertedRoofs(LayoutFile47 l)
        {
            var found = new List<InvertedRoof48>();
            if (l == null) return found;
            var bs = Boxes(l);
            var seen = new HashSet<long>();
            for (int i = 0; i < bs.Length; i++)
            {
                if (!bs[i].HasValue || bs[i].Value.Kind != 'r') continue;
                var A = bs[i].Value;
                int at = -1; double gap = double.PositiveInfinity;
                for (int j = 0; j < bs.Length; j++)
                {
                    if (j == i || !bs[j].HasValue || bs[j].Value.Kind != 'r') continue;
                    var B = bs[j].Value;
                    // Up directions of (1, 0) and (-1, 0) give -1 and qualify; anything at -0.9 or
                    // above is skipped.
                    if (A.UpX * B.UpX + A.UpZ * B.UpZ >= RoofPairDot) continue;
                    if (Math.Abs(B.Y - A.Y) > RoofPairDy) continue;
                    double dx = B.X - A.X, dz = B.Z - A.Z;
                    double along = Math.Abs(A.UpX * dx + A.UpZ * dz);
                    // The cross product gives the sideways offset of B from A's up line.
                    if (Math.Abs(A.UpX * dz - A.UpZ * dx) > RoofPairSide) continue;
                    if (along < 0.1) continue;
                    if (along > RoofPairReach) continue;             // not the same ridge
                    if (along < gap) { gap = along; at = j; }
                }
                if (at < 0) continue;
                var C = bs[at].Value;
                double cx = C.X - A.X, cz = C.Z - A.Z;
                // Written with negations so that NaN also skips. A V joint means both pieces slope
                // upward away from their shared seam.
                if (!(A.UpX * cx + A.UpZ * cz < 0) || !(C.UpX * -cx + C.UpZ * -cz < 0)) continue;
                int lo = Math.Min(i, at), hi = Math.Max(i, at);
                // Packs the lower index into the high 32 bits and the higher into the low bits (3
                // and 7 give (3 << 32) | 7), so a pair found from either side is added once.
                if (seen.Add((long)lo << 32 | (uint)hi))
                    found.Add(new InvertedRoof48 { A = lo, B = hi, Prefab = l.Pieces[lo].Prefab });
            }
            // Sorting makes the output order independent of which piece of a pair found it.
            found.Sort((p, q) => p.A != q.A ? p.A.CompareTo(q.A) : p.B.CompareTo(q.B));
            return found;
        }


        // ---- settlements and craters ----

        // Type notes:
        //   bp-house  data "role=ROLE;w=WIDTH;d=DEPTH"
        //   flatten   data "part=PART;level=LEV"
        //   street    data "w=WIDTH;to=X,Z"
        // Null when the marker is fine.
        public static string VillageMarkerProblem(string type, string data)
        {
            if (type != "bp-house" && type != "flatten" && type != "street") return null;
            var d = new Dictionary<string, string>();
            // Null data counts as empty. Parts without '=' or starting with '=' are ignored, keys
            // are case-sensitive and untrimmed, and a repeated key keeps its last value. For
            // example, "role=house;w=6;d=8" gives three keys.
            foreach (string part in (data ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) d[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            if (type == "bp-house")
            {
                string role;
                if (!d.TryGetValue("role", out role) || Array.IndexOf(Build.PlotRoles51.Buildings, role) < 0)
                    return "role= is not a building role (house, hall, workshop, farm)";
                string ws, ds; float w, dp;
                if (!d.TryGetValue("w", out ws) || !Num(ws, out w) || !(w > 0) || !d.TryGetValue("d", out ds) || !Num(ds, out dp) || !(dp > 0))
                    return "w= and d= are not plot sizes above 0";
                return null;
            }
            if (type == "flatten")
            {
                string p, lv;
                if (!d.TryGetValue("part", out p) || p.Length == 0) return "no part=";
                float v;
                // Any finite level passes, including zero and negatives.
                if (!d.TryGetValue("level", out lv) || !Num(lv, out v)) return "level= is not a number";
                return null;
            }
            // Only street markers reach this point.
            string ws2; float w2;
            if (!d.TryGetValue("w", out ws2) || !Num(ws2, out w2) || !(w2 > 0)) return "w= is not a width above 0";
            string to;
            if (!d.TryGetValue("to", out to)) return "no to=x,z";
            var xz = to.Split(',');
            float x, z2;
            // Needs exactly two numbers, so "to=1,2,3" or "to=1" fails.
            if (xz.Length != 2 || !Num(xz[0], out x) || !Num(xz[1], out z2)) return "to= is not x,z";
            return null;
        }

        private static bool Num(string s, out float v)
        {
            // Invariant culture makes "1.5" parse the same on every locale; text that parses to
            // NaN or infinity is rejected.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
