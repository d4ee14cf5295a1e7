using System.Collections.Generic;

/// <summary>
/// The underground, decided from what's there: the Gate world when the Gate
/// is in the table; the Old Town world when the underground is off or the
/// Old Town is in the table; otherwise the Gate world. The Gate world has a
/// quantity of 1. In the order, the Gate takes its slot just before the Old
/// Town, or last when there is no Old Town. Pure.
/// </summary>
namespace ZaltaVel.Logic.Nidavellir100
{
    public static class CityWorlds100
    {
        public static CityWorld100 Decide(bool undergroundOn, bool oldTownInTable, bool gateInTable)
        {
            // The Gate in the table wins even when the underground is off.
            if (gateInTable) return CityWorld100.Gate;
            if (!undergroundOn || oldTownInTable) return CityWorld100.OldTown;
            return CityWorld100.Gate;
        }

        public static int GateQuantity(CityWorld100 w) { return w == CityWorld100.Gate ? 1 : 0; }

        /// <summary>Whether the Old Town is skipped: only for the Gate world
        /// with the Gate already in the table.</summary>
        public static bool SkipOldTown(CityWorld100 w, bool gateInTable)
        {
            return w == CityWorld100.Gate && gateInTable;
        }

        /// <summary>
        /// Returns an index order, not names. For example, [A, OldTown, Gate] gives [0, 2, 1].
        /// Without the Gate, the order is unchanged.
        /// </summary>
        public static int[] Order(IList<string> names, string gate, string oldTown)
        {
            var o = new List<int>(names.Count);
            // Only the first Gate match moves, and any later duplicate keeps its place.
            int ig = -1;
            for (int i = 0; i < names.Count; i++)
                if (names[i] == gate) { ig = i; break; }
            bool within = false;
            for (int i = 0; i < names.Count; i++)
            {
                if (i == ig) continue;
                // The flag puts the Gate in once, before the first Old Town only.
                if (names[i] == oldTown && ig >= 0 && !within) { o.Add(ig); within = true; }
                o.Add(i);
            }
            // Without an Old Town, the Gate goes last.
            if (ig >= 0 && !within) o.Add(ig);
            return o.ToArray();
        }
    }
}
