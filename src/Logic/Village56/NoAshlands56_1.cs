using System;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village56
{
    // No place with settlers stands in the Ashlands: such a site is refused, and a place the
    // world already holds there is reported as `ERROR:`.
    public static class NoAshlands56_1
    {
        // the Ashlands bit of a biome mask
        public const int AshLandsMask = 32;
        /// <summary>
        /// Biome names are compared trimmed and ignoring case.
        /// </summary>
        public const string AshLandsName = "AshLands";
        public const string WorldRule = "ashlands";
        public const string WorldTitle = "ERROR: places with settlers in the Ashlands";

        // every biome a settlement may stand on
        public static readonly VillageBiome51[] SettlementBiomes =
        {
            VillageBiome51.Meadows, VillageBiome51.BlackForest, VillageBiome51.Swamp,
            VillageBiome51.Mountain, VillageBiome51.Plains, VillageBiome51.Mistlands,
            VillageBiome51.DeepNorth,
        };

        /// <summary>
        /// The Ashlands are not in the list, so the Ashlands biome is always refused.
        /// </summary>
        public static bool IsSettlementBiome(VillageBiome51 b) => Array.IndexOf(SettlementBiomes, b) >= 0;

        // the Ashlands by name, case-blind
        public static bool IsAshlandsName(string biome)
            => string.Equals((biome ?? "").Trim(), AshLandsName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks only bit 32. For example, 33 has it and StripMask(33) gives 1.
        /// </summary>
        public static bool HasAshlands(int mask) => (mask & AshLandsMask) != 0;

        public static int StripMask(int mask) => mask & ~AshLandsMask;

        // refuse a request whose biome is not a settlement biome
        public static void Refuse(VillageRequest51 req)
        {
            // A null request passes without an error.
            if (req != null && !IsSettlementBiome(req.Biome))
                throw new ArgumentException("no settlement is planned in the " + req.Biome
                    + " (P-VAMP-56 1: no place with settlers in the Ashlands)", "req");
        }

        // a site check that passed becomes a refusal in the Ashlands
        public static SiteCheck Gate(SiteCheck check, bool inAshlands)
            => check == SiteCheck.Ok && inAshlands ? SiteCheck.Ashlands : check;

        /// <summary>
        /// Only Ok becomes Ashlands. Any other refusal is kept as it is.
        /// </summary>
        public static StoneCheck43b Gate(StoneCheck43b check, bool inAshlands)
            => check == StoneCheck43b.Ok && inAshlands ? StoneCheck43b.Ashlands : check;

        // a place people stand in, in the Ashlands
        public static bool Flagged(WorldKind44 kind)
            => WorldCheck44.IsTown(kind) || WorldCheck44.IsPeopled(kind);

        /// <summary>
        /// A null place is never flagged.
        /// </summary>
        public static bool Flagged(WorldPlace44 p)
            => p != null && Flagged(p.Kind) && IsAshlandsName(p.Biome);

        // the report of an existing place
        public static string WorldText(string where)
            => "ERROR: " + where + " stands in the Ashlands: no place with settlers may (P-VAMP-56). "
             + "Refugees and caravans never go there.";
    }
}
