using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The clan, seat, generation and race constants the rest of the mod shares, and the lookups
    /// made from the seat table.
    /// </summary>
    public static class Contract24
    {
        /// <summary>Path ids and clan ids.</summary>
        public const string Enochians = "enochians";
        /// <summary>
        /// The clan ids are compared ordinally in PathsOf and in FounderSeats, so their case must
        /// match exactly wherever they are used.
        /// </summary>
        public const string Iradites = "iradites";
        public const string Zillahites = "zillahites";

        /// <summary>The vampire clans.</summary>
        public static readonly string[] VampireClans = { Enochians, Iradites, Zillahites };

        /// <summary>Generation 2, the founders' generation.</summary>
        public const int FounderGeneration = 2;

        /// <summary>Generation 3, the generation of the seats.</summary>
        public const int SeatGeneration = 3;

        /// <summary>The first open generation.</summary>
        public const int FirstOpenGeneration = 4;

        /// <summary>The generation of a newly turned vampire.</summary>
        public const int NewVampireGeneration = 12;

        /// <summary>The bottom generation.</summary>
        public const int BottomGeneration = 13;

        /// <summary>The sea boss's prefab.</summary>
        public const string SeaBossPrefab = "VG_SeaSerpent";

        /// <summary>The mortal path.</summary>
        public const string MortalPath = "Eir";

        /// <summary>Races.</summary>
        public const string RaceHuman = "human";
        public const string RaceDvergar = "dvergar";
        public const string RaceTrenta = "trenta";
        public const string RaceAlfar = "alfar";

        /// <summary>One seat: <see cref="Clan"/>, won by killing <see cref="BossPrefab"/>, on <see cref="Path"/>.</summary>
        public sealed class SeatDef
        {
            public string SeatId;
            public string Clan;
            public string BossPrefab;
            public string Path;

            public SeatDef(string seatId, string clan, string bossPrefab, string path)
            {
                SeatId = seatId;
                Clan = clan;
                BossPrefab = bossPrefab;
                Path = path;
            }
        }

        /// <summary>The seats, each mapped to its clan, boss prefab and path.</summary>
        public static readonly SeatDef[] Seats =
        {
            new SeatDef("elder_Eikthyr", Enochians, "VG_Eikthyr", "Thor"),
            new SeatDef("elder_Dragon", Enochians, "VG_Dragon", "Hraesvelgr"),
            new SeatDef("elder_Fader", Enochians, "VG_Fader", "Brokkr"),
            new SeatDef("elder_sea", Enochians, SeaBossPrefab, "Njord"),
            new SeatDef("elder_gd_king", Iradites, "VG_gd_king", "Ullr"),
            new SeatDef("elder_SeekerQueen", Iradites, "VG_SeekerQueen", "Kvasir"),
            new SeatDef("elder_Fenring_Cultist_Hildir", Iradites, "VG_Fenring_Cultist_Hildir", "Fenrir"),
            new SeatDef("elder_Bonemass", Zillahites, "VG_Bonemass", "Hel"),
            new SeatDef("elder_GoblinKing", Zillahites, "VG_GoblinKing", "Surtr"),
            new SeatDef("elder_Skeleton_Hildir", Zillahites, "VG_Skeleton_Hildir", "Freyja"),
        };

        /// <summary>Founder seat -> its clan.</summary>
        public static readonly Dictionary<string, string> FounderSeats = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["elder_enoch"] = Enochians,
            ["elder_irad"] = Iradites,
            ["elder_zillah"] = Zillahites,
        };

        /// <summary>The races, in order.</summary>
        public static readonly string[] AllowedRaces = { RaceHuman, RaceDvergar, RaceTrenta, RaceAlfar };

        /// <summary>The paths of every seat of a clan, in seat order.</summary>
        public static string[] PathsOf(string clan)
        {
            var paths = new List<string>();
            foreach (SeatDef seat in Seats)
            {
                // Ordinal, case-sensitive comparison; an unknown clan gives an empty array. The
                // order follows Seats, so Enochians gives Thor, Hraesvelgr, Brokkr, Njord, and
                // reordering Seats changes every result.
                if (seat.Clan == clan)
                {
                    paths.Add(seat.Path);
                }
            }
            return paths.ToArray();
        }

        /// <summary>The seat with this id, or null.</summary>
        public static SeatDef SeatById(string seatId)
        {
            foreach (SeatDef seat in Seats)
            {
                // The first match wins, so seat ids in Seats must stay unique. Founder seats such
                // as "elder_enoch" exist only in FounderSeats and are not found here.
                if (string.Equals(seat.SeatId, seatId, StringComparison.Ordinal))
                {
                    return seat;
                }
            }
            // Also the result for a null id, since every SeatId in Seats is set.
            return null;
        }
    }
}
