/*
 * Registers the admin-only settings for the three hall upgrade rungs above the base rung and
 * copies them onto a settlement's house settings. Bind must run first, because it creates the nine
 * entries that Apply reads; until then Apply does nothing. Apply rebuilds the per-rung hall tables
 * as four-slot arrays indexed by rung. It keeps rung 0's own needs and puts zero coins and zero
 * standing in that slot.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Village55
{
    /// <summary>
    /// P-VAMP-55: configures the settlement halls' upgrade rungs. Each of the stone,
    /// iron-bound and black marble halls has its own materials, coins and standing. The
    /// coins and the standing are for the whole upgrade and are shared by the deliveries.
    /// </summary>
    internal static class Config55_2
    {
        const string Section = "SettlementHouses";

        /// <summary>
        /// Material lists per rung, kept as raw item:count text; Apply parses them again each time
        /// it runs.
        /// </summary>
        static ConfigEntry<string> _stoneMat;
        static ConfigEntry<string> _ironMat;
        static ConfigEntry<string> _marbleMat;
        /// <summary>
        /// Whole-upgrade coin totals per rung, each bounded to 0 to 100000 by the range given in
        /// Bind.
        /// </summary>
        static ConfigEntry<int> _stoneCoins;
        static ConfigEntry<int> _ironCoins;
        static ConfigEntry<int> _marbleCoins;
        /// <summary>
        /// Whole-upgrade standing totals per rung, each bounded to 0 to 100.
        /// </summary>
        static ConfigEntry<int> _stoneStanding;
        static ConfigEntry<int> _ironStanding;
        static ConfigEntry<int> _marbleStanding;

        /// <summary>
        /// Gives every entry here the admin-only flag plus an optional accepted range; a null range
        /// leaves the value unbounded.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            _stoneMat = cfg.Bind(Section, "HallStoneMaterials", "Stone:120,Wood:60", Admin("P-VAMP-55: what players deliver for one stone hall: item:count,... (empty = halls are never upgraded to stone)."));
            _ironMat = cfg.Bind(Section, "HallIronBoundMaterials", "RoundLog:80,Iron:24", Admin("P-VAMP-55: what players deliver for one iron-bound hall: item:count,... (empty = never posted)."));
            _marbleMat = cfg.Bind(Section, "HallBlackMarbleMaterials", "BlackMarble:120,Iron:20", Admin("P-VAMP-55: what players deliver for one black marble hall: item:count,... (empty = never posted)."));
            _stoneCoins = cfg.Bind(Section, "HallStoneCoins", 300, Admin("P-VAMP-55: coins a stone hall upgrade pays in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100000)));
            _ironCoins = cfg.Bind(Section, "HallIronBoundCoins", 600, Admin("P-VAMP-55: coins an iron-bound hall upgrade pays in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100000)));
            _marbleCoins = cfg.Bind(Section, "HallBlackMarbleCoins", 1200, Admin("P-VAMP-55: coins a black marble hall upgrade pays in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100000)));
            _stoneStanding = cfg.Bind(Section, "HallStoneStanding", 15, Admin("P-VAMP-55: standing with the village a stone hall upgrade gives in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100)));
            _ironStanding = cfg.Bind(Section, "HallIronBoundStanding", 25, Admin("P-VAMP-55: standing with the village an iron-bound hall upgrade gives in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100)));
            _marbleStanding = cfg.Bind(Section, "HallBlackMarbleStanding", 35, Admin("P-VAMP-55: standing with the village a black marble hall upgrade gives in all, shared by the deliveries.", new AcceptableValueRange<int>(0, 100)));
        }

        internal static void Apply(HouseSettings53_2 s)
        {
            // A null settings object, or Bind not having run yet (the stone entry is still null),
            // leaves the settings untouched. Checking one entry is enough because Bind assigns all
            // nine in one pass. Past this point the existing HallNeeds must hold at least one
            // slot, since its slot 0 is carried over.
            if (s == null || _stoneMat == null) return;
            // one slot per rung; rung 0 keeps its own needs and pays nothing
            s.HallNeeds = new List<UpgradeNeed53_2>[]
            {
                s.HallNeeds[0], Houses53_2.ParseNeeds(_stoneMat.Value), Houses53_2.ParseNeeds(_ironMat.Value),
                Houses53_2.ParseNeeds(_marbleMat.Value)
            };
            // Indexes match the needs array: 0 is the base rung, 1 stone, 2 iron-bound, 3 black
            // marble. With the defaults, slot 1 pays 300 coins and 15 standing for the whole stone
            // upgrade.
            s.HallCoins = new int[] { 0, _stoneCoins.Value, _ironCoins.Value, _marbleCoins.Value };
            s.HallStanding = new int[] { 0, _stoneStanding.Value, _ironStanding.Value, _marbleStanding.Value };
        }
    }
}
