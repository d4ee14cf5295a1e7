/*
 * Holds per-material stability numbers and builds them either from built-in defaults or from
 * INI-style config text whose enabled sections override those defaults, logging each change and
 * each rejected value. A static, lazily built current set and a counter that rises on each
 * replacement let callers notice when the set changes. Piece input and result types carry
 * position, rotation and scale in, and support, band and fall flags out. The result folds these
 * into a verdict, where any falling piece outranks any red one, and into a short summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// One of vanilla's nine nameable materials with the numbers the collapse evaluator
    /// needs from it.
    /// </summary>
    public struct Material93
    {
        /// <summary>
        /// Filled from the MaximumStability, MinimumStability, VerticalLoss and HorizontalLoss keys
        /// when a config section overrides a material.
        /// </summary>
        public float Max;
        public float Min;
        public float Vertical;
        public float Horizontal;
        public Material93(float max, float min, float vertical, float horizontal)
        {
            Max = max; Min = min; Vertical = vertical; Horizontal = horizontal;
        }
        public override string ToString()
        {
            // Invariant culture keeps a dot as the decimal separator; losses round to four places,
            // so 0.166666672 prints as 0.1667 in the Changed lines.
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2:0.####}/{3:0.####}", Max, Min, Vertical, Horizontal);
        }
    }

    /// <summary>
    /// The Stability material values the validator evaluates against, with where they came from.
    /// Names are compared ordinally.
    /// </summary>
    public sealed class CollapseMaterials93
    {
        /// <summary>
        /// Lookups here are ordinal and case-sensitive, so "wood" is not found, unlike config
        /// section names, which match in any case.
        /// </summary>
        private readonly Dictionary<string, Material93> _m = new Dictionary<string, Material93>(StringComparer.Ordinal);
        public string Source = "vanilla";
        /// <summary>
        /// One line per material whose enabled section differs from its default beyond tolerance,
        /// in the order of Names.
        /// </summary>
        public readonly List<string> Changed = new List<string>();

        public bool TryGet(string material, out Material93 m)
        {
            m = default(Material93);
            // Returns false with a default value for null or unknown names, where the indexer
            // would throw.
            return material != null && _m.TryGetValue(material, out m);
        }

        public Material93 this[string material] { get { return _m[material]; } }

        public static CollapseMaterials93 Vanilla()
        {
            // Each call builds a fresh instance, so editing one result never alters another.
            return new CollapseMaterials93 { _m = { {"Wood",        new Material93(100, 10, 0.125f, 0.2f)},
                {"HardWood",    new Material93(140, 10, 0.1f, 0.166666672f)},
                {"Stone",       new Material93(1000, 100, 0.125f, 1)},
                {"Iron",        new Material93(1500, 20, 0.07692308f, 0.07692308f)},
                {"Marble",      new Material93(1500, 100, 0.125f, 0.5f)},
                {"Ashstone",    new Material93(2000, 100, 0.1f, 0.333333343f)},
                {"Ancient",     new Material93(5000, 100, 0.066666669f, 0.25f)},
                {"Ice",         new Material93(1000, 100, 0.125f, 0.333333343f)},
                {"Timberwood",  new Material93(200, 10, 0.07692308f, 0.2f)} } };
        }

        /// <summary>
        /// Lists the same nine keys Vanilla fills; this order drives both override processing and
        /// the order of Changed entries.
        /// </summary>
        public static readonly string[] Names = new[] { "Wood", "Stone", "Iron", "HardWood", "Marble",
            "Ashstone", "Ancient", "Ice", "Timberwood" };
        public static CollapseMaterials93 FromCornerstone(string cfgText, string source, List<string> problems = null)
        {
            // Starting from the defaults means any material without an enabled section keeps its
            // default numbers.
            var result = Vanilla();
            result.Source = source ?? "Cornerstone";
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            // Splits on '\n' only; the Trim below strips a trailing '\r', so CRLF text parses too.
            foreach (string raw in (cfgText ?? "").Split('\n'))
            {
                string l = raw.Trim();
                // Only whole lines starting with # or ; count as comments; a trailing comment
                // after a value stays part of the value.
                if (l.Length == 0 || l.StartsWith("#", StringComparison.Ordinal) || l.StartsWith(";", StringComparison.Ordinal)) continue;
                if (l.StartsWith("[", StringComparison.Ordinal) && l.EndsWith("]", StringComparison.Ordinal))
                {
                    string name = l.Substring(1, l.Length - 2).Trim();
                    // A repeated section header reuses the same dictionary, so its keys merge and
                    // a later value wins.
                    if (!sections.TryGetValue(name, out current)) sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = l.IndexOf('=');
                // eq > 0 rejects lines with an empty key, and lines before any header are dropped;
                // only the first '=' splits, so a value may contain '='.
                if (eq > 0 && current != null) current[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            foreach (string material in CollapseMaterials93.Names)
            {
                Dictionary<string, string> s;
                if (!sections.TryGetValue(material, out s)) continue;            // no section, no change
                // A section that is present but lacks EnableSection = true (in any case) changes
                // nothing and reports no problems.
                string enabled; if (!s.TryGetValue("EnableSection", out enabled) || !enabled.Equals("true", StringComparison.OrdinalIgnoreCase)) continue;
                Material93 vanilla = result._m[material];
                var nm = new Material93(
                    Num(s, "MaximumStability", vanilla.Max, material, problems),
                    Num(s, "MinimumStability", vanilla.Min, material, problems),
                    Num(s, "VerticalLoss", vanilla.Vertical, material, problems),
                    Num(s, "HorizontalLoss", vanilla.Horizontal, material, problems));
                result._m[material] = nm;
                // Tolerances are 0.001 for stabilities and 1e-5 for losses. For example,
                // HorizontalLoss 0.3333333 parses a few hundred-millionths away from 0.333333343,
                // so it is stored but not reported as a change.
                if (Math.Abs(nm.Max - vanilla.Max) > 0.001f || Math.Abs(nm.Min - vanilla.Min) > 0.001f
                    || Math.Abs(nm.Vertical - vanilla.Vertical) > 1E-05f || Math.Abs(nm.Horizontal - vanilla.Horizontal) > 1E-05f)
                    result.Changed.Add(material + " " + vanilla.ToString() + " -> " + nm.ToString());
            }
            return result;
        }

        private static float Num(Dictionary<string, string> s, string key, float fallback, string section, List<string> problems)
        {
            string v; float p;
            // Accepts only finite, non-negative values, and NumberStyles.Float also admits forms
            // like 1e3. A negative entry such as -5 falls back and is reported as "is not a
            // number".
            if (s.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out p) && !float.IsNaN(p) && !float.IsInfinity(p) && p >= 0) return p;
            if (problems != null) problems.Add("[" + section + "] " + key + (s.ContainsKey(key) ? " is not a number" : " is missing") + ": vanilla " + fallback.ToString(CultureInfo.InvariantCulture) + " kept");
            return fallback;
        }

        /// <summary>
        /// The committed tester values, transcribed so selecting them does not depend
        /// on a file being found.
        /// </summary>
        public static CollapseMaterials93 Evvetia()
        {
            // Tester config (Cornerstone v1.0.0), setting lines only
            return CollapseMaterials93.FromCornerstone(@"## Robin's Northhold tester config, 2026-12-05 (Cornerstone v1.0.0); setting lines only
[Ancient]
EnableSection = true
MaximumStability = 5000
MinimumStability = 100
VerticalLoss = 0.06666667
HorizontalLoss = 0.25

[Ashstone]
EnableSection = true
MaximumStability = 2000
MinimumStability = 100
VerticalLoss = 0.1
HorizontalLoss = 0.3333333

[HardWood]
EnableSection = true
MaximumStability = 140
MinimumStability = 10
VerticalLoss = 0.1
HorizontalLoss = 0.1666667

[Ice]
EnableSection = true
MaximumStability = 1000
MinimumStability = 100
VerticalLoss = 0.125
HorizontalLoss = 0.3333333

[Iron]
EnableSection = true
MaximumStability = 1500
MinimumStability = 20
VerticalLoss = 0.07692308
HorizontalLoss = 0.07692308

[Marble]
EnableSection = true
MaximumStability = 1500
MinimumStability = 100
VerticalLoss = 0.125
HorizontalLoss = 0.5

[Stone]
EnableSection = true
MaximumStability = 1000
MinimumStability = 100
VerticalLoss = 0.125
HorizontalLoss = 0.5

[Timberwood]
EnableSection = true
MaximumStability = 200
MinimumStability = 10
VerticalLoss = 0.07692308
HorizontalLoss = 0.2

[Wood]
EnableSection = true
MaximumStability = 100
MinimumStability = 10
VerticalLoss = 0.125
HorizontalLoss = 0.2
", "Cornerstone: Robin's committed values (Northhold tester, 2026-12-05)", null);
        }

        /// <summary>
        /// The first read builds the set lazily without bumping Version. Every set bumps it,
        /// including null, which restores the built-in set, and reassigning the same instance.
        /// </summary>
        public static CollapseMaterials93 Current { get { return _current ?? (_current = Evvetia()); } set { _current = value ?? Evvetia(); Version++; } }
        static CollapseMaterials93 _current;
        /// <summary>Bumped whenever Current is set.</summary>
        public static int Version { get; private set; }
    }

    public sealed class CollapsePiece93
    {
        public float X, Y, Z;
        public bool NoCollapse;
        public string Prefab = "";
        public float Scale = 1f;
        /// <summary>
        /// Defaults are an empty prefab, unit scale and identity rotation.
        /// </summary>
        public Q47 Rot = Q47.Identity;
        public CollapsePiece93() { }
    }

    public sealed class CollapsePieceResult93
    {
        public int Index;
        public string Prefab = "";
        public CollapseKind93 Kind;
        public float X, Y, Z;
        public string Material = "";
        public float Support;
        public float Min, Max;
        public bool Grounded;
        public bool Falls;
        public int Wave;
        public SupportBand93 Band;
        public float Colour;
        /// <summary>
        /// "0.##" rounds to at most two decimals, so X = 12.3456 prints as 12.35 and 3.0 prints as
        /// 3.
        /// </summary>
        public string Where() { return Prefab + " @(" + F(X) + ", " + F(Y) + ", " + F(Z) + ")"; }
        internal static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }

    public sealed class CollapseResult93
    {
        public readonly List<CollapsePieceResult93> Pieces = new List<CollapsePieceResult93>();
        public int TerrainLines;
        /// <summary>
        /// NaN marks that no ground height has been assigned.
        /// </summary>
        public float Ground = float.NaN;
        public bool VillageGround;
        public int Buried;
        public int Iterations;
        public string Materials = "";
        /// <summary>
        /// These filters and counts re-scan Pieces on each use, so Verdict may walk the list twice.
        /// </summary>
        public IEnumerable<CollapsePieceResult93> Falling { get { return Pieces.Where(p => p.Falls); } }
        /// <summary>
        /// Falling pieces are excluded so a piece is never counted as both falling and red.
        /// </summary>
        public IEnumerable<CollapsePieceResult93> Red { get { return Pieces.Where(p => !p.Falls && p.Band == SupportBand93.Red); } }
        public IEnumerable<CollapsePieceResult93> Unknown { get { return Pieces.Where(p => p.Kind == CollapseKind93.Ignored); } }
        public int FallCount { get { return Pieces.Count(p => p.Falls); } }
        public int RedCount { get { return Red.Count(); } }
        public CollapseVerdict93 Verdict
        {
            get
            {
                // Any falling piece decides the verdict before red bands are considered.
                if (FallCount > 0) return CollapseVerdict93.Collapses;
                if (RedCount > 0) return CollapseVerdict93.TurnsRed;
                return CollapseVerdict93.Ok;
            }
        }
        public string Words(int names = 3)
        {
            CollapseVerdict93 v = Verdict;
            if (v == CollapseVerdict93.Ok) return "OK";
            List<CollapsePieceResult93> list = v == CollapseVerdict93.Collapses ? Falling.ToList() : Red.ToList();
            string head = (v == CollapseVerdict93.Collapses ? "collapses (" : "turns red (") + list.Count + (list.Count == 1 ? " piece" : " pieces");
            // names caps the pieces listed. For example, five falling pieces with names = 3 give
            // "collapses (5 pieces: a, b, c, ...)", while names <= 0 gives only "collapses (5
            // pieces)".
            return names <= 0 ? head + ")" : head + ": " + string.Join(", ", list.Take(names).Select(p => p.Where())) + (list.Count > names ? ", ..." : "") + ")";
        }
    }
}
