using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// The layout rules every save is validated against.
    ///
    /// One table per question, so a new rule is a row and not a code path:
    /// the markers each kind of layout requires, the parts that may go below
    /// ground, and the size limits that apply to a save.
    /// </summary>
    public static class LayoutRules47
    {
        public const string GroundFlat = "flat";
        public const string GroundAny = "any";
        public const string GroundAir = "air";

        public const float RadiusTolerance = 0.01f;
        public const float GroundTolerance = 0.05f;

        public const int MaxProblemsPerRule = 5;

        /// <summary>
        /// Default piece ceiling for any save.
        /// LairCapFactor multiplies this for "lair" kinds.
        /// </summary>
        public const int DefaultPieceCap = 2000;

        /// <summary>Lower bound on the piece cap.</summary>
        public const int MinPieceCap = 100;

        /// <summary>Upper bound on the piece cap.</summary>
        public const int MaxPieceCap = 20000;

        /// <summary>
        /// Lair-only multiplier on the active piece cap.
        /// </summary>
        public const int LairCapFactor = 3;

        /// <summary>
        /// The effective piece cap for one layout. Lair kinds get the larger
        /// LairCapFactor multiplier. A cap of 0 or less (no cap) is returned
        /// unchanged.
        /// </summary>
        public static int CapFor(LayoutFile47 l, int pieceCap)
        {
            // A cap of 0 or less means no cap, so it goes back untouched rather than being
            // multiplied into a different sentinel.
            if (pieceCap <= 0) return pieceCap;
            if (l == null || l.Kind != "lair") return pieceCap;
            // With the default cap of 2000, a lair gets 6000, and the 20000 upper bound gives
            // 60000.
            return pieceCap * LairCapFactor;
        }

        /// <summary>
        /// A name is 1 to 64 characters, starts with a letter or digit, and after that may also use
        /// underscore, dot and dash.
        /// </summary>
        static readonly Regex NameRule = new Regex(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,63}$",
            RegexOptions.CultureInvariant);

        public static bool ValidName(string name)
        {
            // A null name counts as invalid instead of throwing.
            return name != null && NameRule.IsMatch(name);
        }

        /// <summary>The ground kinds a layout may be placed on.</summary>
        public static readonly string[] Grounds = { GroundFlat, GroundAny, GroundAir };

        /// <summary>
        /// The parts that may sit at or below terrain level.
        /// </summary>
        public static readonly string[] BelowGroundParts =
        {
            "foundation", "underside", "stilts", "cellar", "terrain"
        };

        /// <summary>True for a piece that may stand with its base at or
        /// below ground level.</summary>
        public static bool MayGoBelow(LayoutPiece47 p)
        {
            // Any prefab starting with VS_Flatten may go below ground, whatever its part. Null
            // prefab or part is treated as empty, and matching is ordinal and case-sensitive.
            if ((p.Prefab ?? "").StartsWith("VS_Flatten", System.StringComparison.Ordinal)) return true;
            return System.Array.IndexOf(BelowGroundParts, p.Part ?? "") >= 0;
        }

        /// <summary>
        /// Whether settlers sleep in the given prefab, as answered by the
        /// settler's bed list.
        /// </summary>
        public static bool IsBed(string prefab)
        {
            return SettlerBeds52_2.IsBed(prefab);
        }

        /// <summary>
        /// A station a recall stone may bind to.
        /// </summary>
        public static bool IsStation(string prefab)
        {
            // Only the first entry of each station row is compared, exactly.
            foreach (string[] c in Stones43b.Stations)
                if (c[0] == prefab) return true;
            return false;
        }

        /// <summary>Every required-marker problem a save has, by rule, with
        /// a plain-English sentence. See Missing for the bracketed
        /// form.</summary>
        public static List<KeyValuePair<string, string>> MarkerProblems(LayoutFile47 l)
        {
            var problems = new List<KeyValuePair<string, string>>();
            // Problems come out in the row order of Required. The layout and its Markers must not
            // be null.
            foreach (object[] r in Required)
            {
                // A kind with no rows, or a null kind, yields no problems.
                if ((string)r[0] != l.Kind) continue;
                string type = (string)r[1];
                int min = (int)r[2];
                int max = (int)r[3];
                int n = 0;
                foreach (LayoutMarker47 m in l.Markers) if (m.Type == type) n++;
                // The minimum and maximum checks are independent. A lair with two altars gets
                // "marker-too-many": has 2, at most 1.
                if (n < min)
                    problems.Add(new KeyValuePair<string, string>("marker-missing",
                        "a " + l.Kind + " needs at least " + min + " \"" + type + "\" marker" + (min > 1 ? "s" : "")));
                // A max of -1 skips the upper check.
                if (max >= 0 && n > max)
                    problems.Add(new KeyValuePair<string, string>("marker-too-many",
                        "a " + l.Kind + " has " + n + " \"" + type + "\" markers; at most " + max));
            }
            return problems;
        }

        /// <summary>
        /// The marker problems of a layout, each as "[key] message".
        /// </summary>
        public static List<string> Missing(LayoutFile47 l)
        {
            var text = new List<string>();
            foreach (KeyValuePair<string, string> p in MarkerProblems(l))
                text.Add("[" + p.Key + "] " + p.Value);
            return text;
        }

        /// <summary>
        /// Kind, marker type, minimum, maximum. Max -1 means no upper limit.
        /// </summary>
        public static readonly object[][] Required =
        {
            new object[] { "lair",           "altar",        1, 1  },
            new object[] { "lair",           "sealed-door",  1, -1 },
            new object[] { "lair",           "chest",        1, -1 },
            new object[] { "lair",           "spawn",        1, -1 },
            new object[] { "settlement",     "heart",        1, 1  },
            new object[] { "settlement",     "home",         1, -1 },
            new object[] { "settlement",     "work-spot",    1, -1 },
            new object[] { "camp",           "totem",        1, -1 },
            new object[] { "stone-template", "stone-marker", 1, 1  },
        };
    }
}
