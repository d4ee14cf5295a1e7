using System;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>
    /// The spawn contract: the per-race home town and clan, the offer modes, and the RPC names.
    /// </summary>
    public static class Spawn60Contract
    {
        // ------------------------------------------------------------------  constants
        /// <summary>
        /// The four home towns in their canonical order. This is the index the offered races and
        /// clans are read against.
        /// </summary>
        public static readonly string[] Towns = {
            "midgard", "nidavellir", "greenwood", "alfheim"
        };

        /// <summary>Each race's clan name, as the cards and the location names use it.</summary>
        public static readonly string[] ClanNames = { "Midgard", "Nidavellir", "Greenwood", "Alfheim" };
        /// <summary>
        /// ClanKeys and OfferedRaces are parallel to Towns and ClanNames by index. Reordering one
        /// array changes every lookup across the others.
        /// </summary>
        public static readonly string[] ClanKeys = { "human", "dvergar", "trenta", "alfar" };
        public static readonly string[] OfferedRaces = { "Human", "Dvergar", "Trenta", "Alfar" };
        public const string ModeFirst = "first";
        /// <summary>
        /// In this mode LockedOf never reports a locked race.
        /// </summary>
        public const string ModeAshes = "ashes";
        public const string TownMidgard = "midgard";
        public const string TownNidavellir = "nidavellir";
        public const string TownGreenwood = "greenwood";
        public const string TownAlfheim = "alfheim";
        /// <summary>
        /// Both ends of each call find it by this exact string.
        /// </summary>
        public const string RpcOpen = "VG_Spawn60_Open";
        public const string RpcChoose = "VG_Spawn60_Choose";
        public const string RpcResult = "VG_Spawn60_Result";
        public const string RpcAdminReset = "VG_Spawn60_Reset";
        // ------------------------------------------------------------------  the record

        /// <summary>The full name a settlement's spawn location is recorded under.</summary>
        public static string LocationName(string town)
        {
            int i = IndexOfTown(town);
            // The name is built from the clan name. For example, "greenwood" gives
            // "VG_HomeTown_Greenwood". It is null for a town outside the four.
            return i < 0 ? null : "VG_HomeTown_" + ClanNames[i];
        }

        // ------------------------------------------------------------------  lookups

        /// <summary>Position of a race in OfferedRaces, or -1.</summary>
        public static int IndexOfRace(string raceId)
        {
            for (int i = 0; i < OfferedRaces.Length; i++)
            {
                if (string.Equals(OfferedRaces[i], raceId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Position of a town in Towns, or -1.</summary>
        public static int IndexOfTown(string town)
        {
            for (int i = 0; i < Towns.Length; i++)
            {
                if (string.Equals(Towns[i], town, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The home town of an offered race, or null when it is not one this mod offers.</summary>
        public static string TownOfRace(string raceId)
        {
            int i = IndexOfRace(raceId);
            return i < 0 ? null : Towns[i];
        }

        /// <summary>The offered race of a home town, or null for a town that is not one of the canonical four.</summary>
        public static string RaceOfTown(string town)
        {
            int i = IndexOfTown(town);
            return i < 0 ? null : OfferedRaces[i];
        }

        /// <summary>A race's own clan key, or null when it has none.</summary>
        public static string ClanKeyOfRace(string raceId)
        {
            int i = IndexOfRace(raceId);
            return i < 0 ? null : ClanKeys[i];
        }

        /// <summary>The localization token of a race's background text, without the leading "$".</summary>
        public static string BackgroundToken(string raceId)
        {
            return "vg_l60texts_bg_" + (raceId ?? "").ToLowerInvariant();
        }

        /// <summary>The localization token of a race's embrace line, without the leading "$".</summary>
        public static string EmbraceToken(string raceId)
        {
            return "vg_l60texts_embrace_" + (raceId ?? "").ToLowerInvariant();
        }

        /// <summary>The localization token of a town's look text, without the leading "$".</summary>
        public static string TownLookToken(string town)
        {
            return "vg_l60texts_look_" + (town ?? "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// One town's recorded place, carried on the offer itself. A town whose place is not known is
    /// treated as not placed.
    /// </summary>
    public sealed class Spawn60TownPin
    {
        public string Town;
        public bool Placed;
        public float X;
        public float Z;
    }
}
