/*
 * Holds the data for fitting pieces: FitKind50 describes one kind to place, with its count,
 * biomes, radius band, spacing and flags, and FitRow50 records how many of that kind were placed
 * and in total, in With and Without counts.
 */
namespace ZaltaVel.Logic
{
    /// <summary>
    /// 1.0.50 — one kind of piece to fit.
    /// </summary>
    public sealed class FitKind50
    {
        public string Name = "";
        public string Group = "";
        public int Count;
        public int Biomes;
        public float MinR, MaxR;
        public float Spacing;
        public bool Prioritized;
        public bool Lair;
        /// <summary>
        /// The constructor leaves Diameter, Guarded and GuardTarget unset, so they stay 0 and false
        /// until assigned.
        /// </summary>
        public float Diameter;
        public bool Guarded;
        public bool GuardTarget;

        public FitKind50(string name, int count, int biomes, float minR, float maxR, float spacing,
                         string group, bool prioritized, bool lair = false)
        {
            Name = name; Count = count; Biomes = biomes; MinR = minR; MaxR = maxR;
            // A null group falls back to the name, so a kind given group null and name "X" gets
            // Group "X".
            Spacing = spacing; Group = group ?? name; Prioritized = prioritized; Lair = lair;
        }
    }

    /// <summary>One result row. <see cref="Fits"/> is whether every one of the kind was placed.</summary>
    public sealed class FitRow50
    {
        public string Name = "";
        public int Count;
        public int PlacedWith, PlacedWithout;
        public int TotalWith, TotalWithout;
        public int Worlds;
        public float MaxCircleShare;
        public bool LostFull;
        /// <summary>
        /// Only PlacedWith is compared, so Count 5 with PlacedWith 5 fits even when PlacedWithout
        /// is 0.
        /// </summary>
        public bool Fits { get { return PlacedWith >= Count; } }
    }
}
