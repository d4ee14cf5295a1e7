using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// The hall's upgrade tiers: Founded (tier 0) → Stone (1) →
    /// Iron bound (2) → Black marble (3). A hall tier's materials,
    /// coins and standing come from the house settings' hall
    /// tables; a house tier's from the house tables.
    /// </summary>
    public static class Halls55_2
    {
        /// <summary>Hall tier requirement defaults, Valheim
        /// material names.</summary>
        public const string DefaultStoneMaterials = "Stone:120,Wood:60";
        /// <summary>
        /// Each table is comma-separated Name:count pairs.
        /// </summary>
        public const string DefaultIronBoundMaterials =
            "RoundLog:80,Iron:24";
        public const string DefaultBlackMarbleMaterials =
            "BlackMarble:120,Iron:20";

        public const int DefaultStoneCoins = 300;
        public const int DefaultIronBoundCoins = 600;
        public const int DefaultBlackMarbleCoins = 1200;
        public const int DefaultStoneStanding = 15;
        public const int DefaultIronBoundStanding = 25;
        public const int DefaultBlackMarbleStanding = 35;

        /// <summary>
        /// The key order is materials, then coins, then standing, each for Stone, Iron bound and
        /// Black marble.
        /// </summary>
        public static readonly string[] Keys =
            new[]
            {
                "HallStoneMaterials",
                "HallIronBoundMaterials",
                "HallBlackMarbleMaterials",
                "HallStoneCoins",
                "HallIronBoundCoins",
                "HallBlackMarbleCoins",
                "HallStoneStanding",
                "HallIronBoundStanding",
                "HallBlackMarbleStanding"
            };

        // The default arrays: index 0 the unused founded slot,
        // so a hall's tier t uses the SAME index a house's t does.
        public static List<UpgradeNeed53_2>[] DefaultNeeds() =>
            new[]
            {
                new List<UpgradeNeed53_2>(),
                Houses53_2.ParseNeeds(DefaultStoneMaterials, null),
                Houses53_2.ParseNeeds(DefaultIronBoundMaterials, null),
                Houses53_2.ParseNeeds(DefaultBlackMarbleMaterials, null)
            };

        /// <summary>
        /// Index 0 is the founded tier and costs nothing.
        /// </summary>
        public static int[] DefaultCoins() =>
            new[] { 0, DefaultStoneCoins, DefaultIronBoundCoins,
                    DefaultBlackMarbleCoins };

        public static int[] DefaultStanding() =>
            new[] { 0, DefaultStoneStanding, DefaultIronBoundStanding,
                    DefaultBlackMarbleStanding };

        /// <summary>Roles that upgrade by tier: houses PLUS the
        /// hall.</summary>
        public static bool Upgradable(string role) =>
            role == "house" || role == "hall";

        /// <summary>Roles whose current tier must be slept in.</summary>
        public static bool MustSleep(string role) => Upgradable(role);

        /// <summary>A tier's requirements — the hall table for the
        /// hall, the house table otherwise. Null when there is no
        /// such tier.</summary>
        public static List<UpgradeNeed53_2> Needs(
            HouseSettings53_2 s,
            string role,
            int tier)
        {
            // Any role but "hall" reads the house tables, including roles that do not upgrade.
            // Null settings answer null.
            var table = role == "hall" ? s?.HallNeeds : s?.Needs;
            if (table == null || tier < 0 || tier >= table.Length)
            {
                return null;
            }

            return table[tier];
        }

        /// <summary>A tier's coin cost (house-settings state).</summary>
        public static int Coins(HouseSettings53_2 s, string role, int tier) =>
            At(role == "hall" ? s?.HallCoins : s?.Coins, tier);

        /// <summary>A tier's standing cost.</summary>
        public static int Standing(HouseSettings53_2 s, string role, int tier) =>
            At(role == "hall" ? s?.HallStanding : s?.Standing, tier);

        static int At(int[] values, int i)
        {
            // Tiers out of range cost 0, and negative table values clamp to 0.
            if (values == null || i < 0 || i >= values.Length)
            {
                return 0;
            }

            return Math.Max(0, values[i]);
        }

        // The house's history entry, with the hall's own tokens
        // for a posted or finished hall upgrade.
        public static HistoryEntry53_5 ForEvent(string kind, int tier, string role)
        {
            var e = History53_5.ForHouseEvent(kind, tier);
            // Only hall entries for these two kinds swap tokens. Everything else keeps the house
            // entry.
            if (e == null || role != "hall")
            {
                return e;
            }

            if (kind == "upgrade_posted")
            {
                e.Token = TokHistPostedHall;
            }
            else if (kind == "upgraded")
            {
                e.Token = TokHistUpgradedHall;
            }

            return e;
        }

        public const string TokBoardHeadHall = "$vg_l552_board_head_hall";
        public const string TokBoardBuildingHall = "$vg_l552_board_building_hall";
        public const string TokHistPostedHall = "$vg_l534_hist_l552_hall_posted";
        public const string TokHistUpgradedHall = "$vg_l534_hist_l552_hall_upgraded";
    }
}
