/*
 * Gathers the string names used for RPCs, stored keys, prefabs, source pieces and settings
 * sections of the lair feature, and turns console words into commands. ParseLair and ParseStair
 * read a whitespace-split argument array and return a command enum, with NotMine when the first
 * word belongs to another command. DoorOverrideFor and StairOverrideFor then map a parsed command
 * to the new stored override. Commands that change nothing keep the current override.
 */
using System;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>Doors and the blood stair. No Unity, so it runs under dotnet too.</summary>
    public static class Lairs45P5
    {
        // RPCs.
        public const string RpcOffer = "VG_L45_Offer";
        public const string RpcOfferReply = "VG_L45_OfferReply";
        public const string RpcHavenAsk = "VG_L45_HavenAsk";
        public const string RpcHavenAnswer = "VG_L45_HavenAnswer";

        public const string RpcStairLower = "VG_L45_StairLower";

        // ZDO globals.
        public const string KeyDoorsOpen = "vg_l45_doors_open";

        // ZDO keys.
        public const string KeyStairStep = "vg_l45_stair_step";
        public const string KeyProtect = "vg_l45_protect";

        public const string DoorPrefab = Lairs45.SealedDoor;
        public const string StairPrefab = "VG_BloodStair45";
        public const string LandingPrefab = "VG_BloodLanding48";

        public const string LocationProxy = "LocationProxy";
        public const string SectionDoor = "LairDoor";
        public const string SectionStair = "BloodStair";
        public const string SectionBuyback = "Buyback";
        public const string SectionProtect = "LairProtection";

        public static readonly string[] Rpcs = { RpcOffer, RpcOfferReply, RpcHavenAsk, RpcHavenAnswer, RpcStairLower };
        /// <summary>
        /// Besides this class's stair and protect keys, this list includes the island and spot keys
        /// declared in Protect45.
        /// </summary>
        public static readonly string[] ZdoKeys = { KeyStairStep, KeyProtect, Protect45.KeyIsle, Protect45.KeySpot };
        public static readonly string[] GlobalKeys = { KeyDoorsOpen };

        // Source pieces the buildables are taken from, in order of preference.
        public static readonly string[] DoorSources = { "dungeon_sunkencrypt_irongate", "iron_grate", "wood_door" };
        public static readonly string[] StairSources = { "blackmarble_stair", "stone_stair", "wood_stair" };
        public static readonly string[] LandingSources = { "Piece_grausten_floor_2x2", "stone_floor_2x2" };

        public const string LairWord = "lair";
        public const string SkyWord = "sky";
        public const string StairWord = "stair";

        public static string ElderOf(string word)
        {
            // Trims, lowercases and treats null as empty, then returns the capitalised id that
            // BiomeOf expects; " IRAD " gives "Irad". Unknown words give null, whereas BiomeOf
            // gives "".
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case "enoch": return "Enoch";
                case "irad": return "Irad";
                case "zillah": return "Zillah";
                default: return null;
            }
        }

        public static LairCommand45 ParseLair(string[] a, out string elderId)
        {
            elderId = null;
            // Only the first word is compared, case-insensitively. NotMine tells the caller these
            // arguments belong to another command.
            if (a == null || a.Length == 0 || !string.Equals(a[0], LairWord, StringComparison.OrdinalIgnoreCase))
                return LairCommand45.NotMine;
            // A bare "lair" is treated as "lair list".
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "list";
            switch (sub)
            {
                case "list":
                    // "lair list" with anything after it is rejected as Usage.
                    return a.Length > 2 ? LairCommand45.Usage : LairCommand45.List;
                case "tp":
                    // Exactly three words and a known elder are required: "lair tp Enoch" yields
                    // Tp with elderId "Enoch", while "lair tp bob" yields Usage and leaves elderId
                    // null.
                    elderId = a.Length == 3 ? ElderOf(a[2]) : null;
                    return elderId != null ? LairCommand45.Tp : LairCommand45.Usage;
                case "door":
                    // The door subcommand needs exactly one argument. "close" and "shut" both give
                    // DoorClose.
                    if (a.Length != 3)
                        return LairCommand45.Usage;
                    switch (a[2].ToLowerInvariant())
                    {
                        case "open": return LairCommand45.DoorOpen;
                        case "close":
                        case "shut": return LairCommand45.DoorClose;
                        case "reset": return LairCommand45.DoorReset;
                        default: return LairCommand45.Usage;
                    }
                default:
                    return LairCommand45.Usage;
            }
        }

        public static StairCommand45 ParseStair(string[] a)
        {
            // Both "sky" and "stair" must be present, in any case, so a lone "sky" is NotMine.
            if (a == null || a.Length < 2
                || !string.Equals(a[0], SkyWord, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(a[1], StairWord, StringComparison.OrdinalIgnoreCase))
                return StairCommand45.NotMine;
            // "sky stair" with no argument toggles the stair.
            if (a.Length == 2)
                return StairCommand45.Toggle;
            // More than one argument after "sky stair" is Usage.
            if (a.Length > 3)
                return StairCommand45.Usage;
            switch (a[2].ToLowerInvariant())
            {
                case "up":
                case "raise": return StairCommand45.Up;
                case "down":
                case "lower": return StairCommand45.Down;
                case "reset": return StairCommand45.Reset;
                default: return StairCommand45.Usage;
            }
        }

        /// <summary>The new override for one command. Toggle flips from the stair's current position.</summary>
        public static StairOverride45 StairOverrideFor(StairCommand45 c, bool upNow, StairOverride45 current)
        {
            // Commands outside the stair set, such as NotMine or Usage, return current unchanged.
            switch (c)
            {
                case StairCommand45.Up: return StairOverride45.Up;
                case StairCommand45.Down: return StairOverride45.Down;
                case StairCommand45.Reset: return StairOverride45.None;
                // Toggle reads the stair's actual position, not the stored override. A stair that
                // is up with override None becomes Down.
                case StairCommand45.Toggle: return upNow ? StairOverride45.Down : StairOverride45.Up;
                default: return current;
            }
        }

        public static DoorOverride45 DoorOverrideFor(LairCommand45 c, DoorOverride45 current)
        {
            // Doors have no toggle. Open, close and reset set the override, and any other command
            // keeps current.
            switch (c)
            {
                case LairCommand45.DoorOpen: return DoorOverride45.Open;
                case LairCommand45.DoorClose: return DoorOverride45.Closed;
                case LairCommand45.DoorReset: return DoorOverride45.None;
                default: return current;
            }
        }
    }
}
