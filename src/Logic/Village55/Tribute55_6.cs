using System;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// P-VAMP-55 slice 6 — the pure rules for tribute left over when a tribute
    /// job is taken back, and the label of an overseen plot.
    /// </summary>
    public static class Tribute55_6
    {
        /// <summary>Localisation token of the "overseen" label.</summary>
        public const string TokOverseer = "$vg_l556_overseer";

        public const string TokHistDropped = "$vg_l534_hist_l556_tribute_dropped";

        /// <summary>
        /// How much tribute is dropped: the waiting amount, only when there was
        /// tribute, never negative.
        /// </summary>
        public static int DropCount(bool hadTribute, int waiting)
        {
            // A negative waiting count drops nothing.
            return hadTribute ? Math.Max(0, waiting) : 0;
        }

        /// <summary>
        /// Where the dropped tribute lies: at most <see cref="DropAhead"/> metres
        /// from the chest toward the centre; at the chest itself when the two
        /// coincide.
        /// </summary>
        public static Pt54 DropSpot(float chestX, float chestZ, float centreX, float centreZ)
        {
            float d = Caravans54_2.Flat(chestX, chestZ, centreX, centreZ);
            // Below 1 cm the direction is undefined, so dividing by d is avoided.
            if (d < 0.01f)
            {
                return new Pt54(chestX, chestZ);
            }

            // With the chest at (0,0) and the centre at (3,4), d = 5 and k = 1.2/5 = 0.24, giving
            // (0.72, 0.96). When d < 1.2, k = 1 and the tribute lands on the centre.
            float k = Math.Min(DropAhead, d) / d;
            return new Pt54(chestX + ((centreX - chestX) * k), chestZ + ((centreZ - chestZ) * k));
        }

        public const float DropAhead = 1.2f;

        /// <summary>The name of an overseen plot: the label is appended in
        /// parentheses once; other names are returned unchanged.</summary>
        public static string HoverName(string name, bool overseer, string label)
        {
            if (!overseer || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(label))
            {
                return name;
            }

            string tag = " (" + label + ")";
            // The EndsWith check stops repeated calls from stacking the label.
            return name.EndsWith(tag, StringComparison.Ordinal) ? name : name + tag;
        }

        public static readonly string[] HistoryTokens = new[] { TokHistDropped };
    }
}
