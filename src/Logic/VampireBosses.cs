using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>The vampire bosses: clones of the vanilla bosses under a "VG_" prefix plus extra clones such as the Sea Serpent, and the seat each one holds.</summary>
    public static class VampireBosses
    {
        /// <summary>The vampire bosses copy their vanilla counterpart under a "VG_" prefix.</summary>
        public const string Prefix = "VG_";

        /// <summary>
        /// Clones of these names hold the seat "elder_" plus the vanilla name, keeping its case:
        /// "VG_Bonemass" holds "elder_Bonemass".
        /// </summary>
        public static readonly string[] SeatBosses =
        {
            "Eikthyr",
            "gd_king",
            "Bonemass",
            "Dragon",
            "GoblinKing",
            "SeekerQueen",
            "Fader",
            "Skeleton_Hildir",
            "Fenring_Cultist_Hildir",
        };

        /// <summary>Every vanilla boss this mod clones.</summary>
        public static readonly string[] AllCloned =
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
            "SeekerQueen", "Fader", "Skeleton_Hildir", "Fenring_Cultist_Hildir",
        };

        /// <summary>
        /// Extra clones are not derived from AllCloned. They hold a seat only through
        /// ExtraSeatHolders.
        /// </summary>
        public static readonly string[] ExtraClones =
        {
            Prefix + "Enoch",
            Prefix + "Enoch_p2",
            Prefix + "Irad",
            Prefix + "Irad_p2",
            Prefix + "Zillah",
            Prefix + "Zillah_p2",
            Prefix + "SeaSerpent",
        };

        public static readonly Dictionary<string, string> ExtraSeatHolders =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { Prefix + "Enoch_p2", "elder_enoch" },
                { Prefix + "Irad_p2", "elder_irad" },
                { Prefix + "Zillah_p2", "elder_zillah" },
                { Prefix + "SeaSerpent", "elder_sea" },
            };

        public static string CloneName(string vanilla) { return Prefix + vanilla; }

        public static bool IsClone(string prefabName)
        {
            // Both the prefix and a listed name are required, so "VG_Troll" is not a clone.
            return !string.IsNullOrEmpty(prefabName) && prefabName.StartsWith(Prefix, StringComparison.Ordinal) &&
                   (Array.IndexOf(AllCloned, prefabName.Substring(Prefix.Length)) >= 0 || Array.IndexOf(ExtraClones, prefabName) >= 0);
        }

        /// <summary>The Enoch, Irad and Zillah seats need a drainer of generation 3; every other seat has no requirement.</summary>
        public static int RequiredDrainerGeneration(string seatId)
        {
            // 0 means no requirement.
            return seatId == "elder_enoch" || seatId == "elder_irad" || seatId == "elder_zillah" ? 3 : 0;
        }

        /// <summary>Same threshold as the drainer, since both guard the same seat.</summary>
        public static int RequiredSummonerGeneration(string seatId) { return RequiredDrainerGeneration(seatId); }

        public static string SeatOf(string clonePrefab)
        {
            if (!IsClone(clonePrefab)) return null;
            string seat;
            // Explicit seat holders are checked first.
            if (ExtraSeatHolders.TryGetValue(clonePrefab, out seat)) return seat;

            // Other extra clones, such as "VG_Enoch", hold no seat and must not fall through to
            // the "elder_" naming.
            if (Array.IndexOf(ExtraClones, clonePrefab) >= 0) return null;

            string vanilla = clonePrefab.Substring(Prefix.Length);
            if (Array.IndexOf(SeatBosses, vanilla) < 0) return null;

            return "elder_" + vanilla;
        }

        /// <summary>True for a vampire boss that holds a seat and false for any other clone.</summary>
        public static bool HasTorpor(string clonePrefab) { return SeatOf(clonePrefab) != null; }
    }
}
