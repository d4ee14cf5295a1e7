/*
 * Pairs each village type name with a layout name in the `Places` table and looks up either side
 * from the other. Each lookup is a linear scan of that table.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    // The village types and the layout each one is built from.
    public static class VillageTypes81
    {
        public const string HumanHomeTown = "HumanHomeTown";
        public const string DvergrHomeTown = "DvergrHomeTown";
        public const string TrentaHomeTown = "TrentaHomeTown";
        public const string AlfarHomeTown = "AlfarHomeTown";

        public const string MeadowsVillage = "MeadowsVillage";
        public const string ForestOutpost = "ForestOutpost";
        public const string PlainsSteading = "PlainsSteading";
        public const string ClanlessCamp = "ClanlessCamp";

        public const string SwampSettlement = "SwampSettlement";
        public const string MountainSettlement = "MountainSettlement";
        public const string MistlandsSettlement = "MistlandsSettlement";

        public const string VvHamlet = "VvHamlet";
        public const string VvFishing = "VvFishing";
        public const string VvMarket = "VvMarket";

        /// <summary>
        /// Types come back in the order of the rows in `Places`.
        /// </summary>
        public static IEnumerable<string> All => Places.Select(p => p[0]);

        /// <summary>
        /// Returns null for an unknown layout, and the first matching row wins.
        /// </summary>
        public static string Of(string layout) => Places.FirstOrDefault(p => p[1] == layout)?[0];

        /// <summary>
        /// Returns null for an unknown type.
        /// </summary>
        public static string LayoutOf(string type) => Places.FirstOrDefault(p => p[0] == type)?[1];

        /// <summary>
        /// Each row is { type, layout }. `Of` reads index 1 of every row it passes, so each row
        /// needs both entries.
        /// </summary>
        public static readonly string[][] Places =
        {
            new[] { HumanHomeTown, "home-town-midgard" },
            new[] { DvergrHomeTown, "home-town-nidavellir" },
            new[] { TrentaHomeTown, "home-town-greenwood" },
            new[] { AlfarHomeTown, "home-town-alfheim" },
            new[] { MeadowsVillage, "vs-village" },
            new[] { ForestOutpost, "vs-outpost" },
            new[] { PlainsSteading, "vs-steading" },
            new[] { ClanlessCamp, "vs-camp" },
            new[] { SwampSettlement, "swamp-settlement" },
            new[] { MountainSettlement, "mountain-settlement" },
            new[] { MistlandsSettlement, "mistlands-settlement" },
            new[] { VvHamlet, "town-hamlet" },
            new[] { VvFishing, "town-fishing" },
            new[] { VvMarket, "town-market" },
        };
    }
}
