using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// P-VAMP-100: the show forge's goods, made as data: iron, black metal
    /// and iron tools per in-game day, with each item's remainder carried in
    /// ForgeState100.
    /// </summary>
    public static class Forge100
    {
        public const int DefaultIronPerDay = 10;
        public const int DefaultBlackMetalPerDay = 4;
        public const int DefaultToolsPerDay = 1;
        /// <summary>
        /// Make caps at 600 written out: keep both equal.
        /// </summary>
        public const double MaxStepSeconds = 600d;

        /// <summary>The goods.</summary>
        public const string ItemIron = "Iron";
        public const string ItemBlackMetal = "BlackMetal";

        public static readonly string[] Tools = { "PickaxeIron", "AxeIron" };
        /// <summary>The tools' key in the forge's state dictionary.</summary>
        public const string ToolKey = "tool";

        /// <summary>The pace of production: the base length over the stretched one, at
        /// most 1; 0 when either length is not positive.</summary>
        public static float Pace(float baseSeconds, float stretchedSeconds)
        {
            // A stretched length shorter than the base gives 1, so the pace never exceeds the
            // base. Base 1800 over stretched 3600 gives 0.5.
            if (stretchedSeconds <= 0f || float.IsNaN(stretchedSeconds) || baseSeconds <= 0f) return 0f;
            return Math.Min(1f, baseSeconds / stretchedSeconds);
        }

        /// <summary>Makes the whole items a step of real seconds produces (at most
        /// MaxStepSeconds a step) at the given pace; remainders carry in the state and
        /// tools are made in turn.</summary>
        public static List<KeyValuePair<string, int>> Make(ForgeState100 st, double seconds, double dayLength, float pace,
            int ironPerDay, int blackPerDay, int toolsPerDay)
        {
            var made = new List<KeyValuePair<string, int>>();
            if (st == null || seconds <= 0d || dayLength <= 0d || pace <= 0f || float.IsNaN(pace)) return made;
            // Time over 600 s in one step is dropped. With a 1800 s day at pace 1, a 600 s step is
            // 1/3 day: 10 iron/day gives 3.333, so 3 are made and 0.333 carried.
            double part = Math.Min(seconds, 600d) / dayLength * pace; // the step's fraction of a day
            Add(st, made, ItemIron, ironPerDay * part, ItemIron);
            Add(st, made, ItemBlackMetal, blackPerDay * part, ItemBlackMetal);
            // A negative toolsPerDay counts as 0. Negative iron or black metal amounts are skipped
            // in Add.
            double tool = st.Of(ToolKey) + Math.Max(0, toolsPerDay) * part;
            int t = (int)Math.Floor(tool + 0.000001); // guards against rounding just below a whole
            st.Partial[ToolKey] = Math.Max(0d, tool - t);
            for (int i = 0; i < t; i++)
            {
                // The double modulo keeps the index in range even if ToolTurn goes negative after
                // int overflow. Tools alternate pickaxe, axe.
                made.Add(new KeyValuePair<string, int>(Tools[((st.ToolTurn % Tools.Length) + Tools.Length) % Tools.Length], 1));
                st.ToolTurn++;
            }
            return made;
        }

        private static void Add(ForgeState100 st, List<KeyValuePair<string, int>> made,
            string key, double amount, string item)
        {
            // A zero or negative amount leaves the state untouched.
            if (amount <= 0d) return;
            double value = st.Of(key) + amount;
            // 2.9999999 counts as 3, and the tiny negative remainder that leaves is clamped to 0.
            int whole = (int)Math.Floor(value + 0.000001);
            st.Partial[key] = Math.Max(0d, value - whole);
            if (whole > 0) made.Add(new KeyValuePair<string, int>(item, whole));
        }
    }

    /// <summary>The forge's saved state: each item's remainder and the tools' turn,
    /// packed as "k=v,…|t=n" so a restart loses nothing.</summary>
    public sealed class ForgeState100
    {
        public readonly Dictionary<string, double> Partial =
            new Dictionary<string, double>(StringComparer.Ordinal);
        public int ToolTurn;

        public double Of(string k) { double v; return Partial.TryGetValue(k ?? "", out v) ? v : 0d; }

        public string Pack()
        {
            var b = new StringBuilder();
            // Remainders of 1e-6 or less are dropped. Keys are sorted so the same state packs to
            // the same text. The invariant culture keeps ',' out of the numbers, since it
            // separates pairs: "BlackMetal=0.4,Iron=0.333333|t=5".
            b.Append(string.Join(",", Partial.Where(x => x.Value > 1e-6)
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => x.Key + "=" + x.Value.ToString("0.######", CultureInfo.InvariantCulture))));
            b.Append("|t=").Append(ToolTurn.ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }

        public static ForgeState100 Parse(string s)
        {
            var st = new ForgeState100();
            if (string.IsNullOrEmpty(s)) return st;
            var parts = s.Split('|');
            // A pair with no key, no number, or a value outside (0, 1000) is skipped. A repeated
            // key keeps its last value.
            foreach (string pair in parts[0].Split(','))
            {
                int eq = pair.IndexOf('=');
                double d;
                if (eq > 0 && double.TryParse(pair.Substring(eq + 1),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0d && d < 1000d)
                    st.Partial[pair.Substring(0, eq)] = d;
            }
            int t;
            // ToolTurn stays 0 when "t=" is missing, unreadable or negative.
            if (parts.Length > 1 && parts[1].StartsWith("t=", StringComparison.Ordinal)
                && int.TryParse(parts[1].Substring(2), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out t) && t >= 0) st.ToolTurn = t;
            return st;
        }
    }
}
