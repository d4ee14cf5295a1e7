using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Settlements43
{
    /// 53.4 (L5.5.4) — the pure rules the settlement leaf is built on.
    ///
    /// The prefab and location names keep their "VS_" / "vs_" names so that a save that carries them
    /// finds its prefab and its location again after an update.
    public static class Settlements43Rules
    {
        /// The separate settlements mod — installing it while Blóðætt carries the same leaf would
        /// register the same location types twice.
        public const string SeparateGuid = "com.sylara.vikingsettlements";
        public const string GuardLine =
            "Viking Settlements is installed separately; remove it, Blóðætt contains it.";
        public const string CreditLine =
            "Settlements: based on Viking Settlements 1.13.0 by sylara (MIT licence, Copyright (c) 2026 sylara), changed for Blóðætt.";
        public const string OffLine =
            "Settlements are off ([Settlements] Enabled = false): no settlement prefabs, locations, patches or RPCs.";
        /// <summary>
        /// A separate install blocks the leaf even when Enabled is true.
        /// </summary>
        public static bool ShouldInstall(bool enabled, bool separateLoaded) { return enabled && !separateLoaded; }

        /// What the loader says at boot.  A disabled leaf must say so, and a leaf defeated by a
        /// separate install must say that, naming the mod to remove.
        public static string InstallLine(bool enabled, bool separateLoaded)
        {
            // The guard line wins over both others, so with the separate mod present the message
            // names the mod to remove even when the leaf is disabled.
            if (separateLoaded) return GuardLine;
            return enabled ? CreditLine : OffLine;
        }

        /// Balance defaults and the [Settlements] config keys.
        public const int DefaultMeadowsVillages = 35;
        public const int DefaultForestOutposts = 80;
        public const int DefaultPlainsSteadings = 50;
        public const int DefaultClanlessCamps = 60;
        public const int DefaultMaxPartySize = 4;
        public const string KeyPartyStance = "PartyStance";
        public const string KeyPartyFallBack = "PartyFallBack";
        public const string KeyPartyFocusFire = "PartyFocusFire";
        public const string KeySettlerTalk = "SettlerTalk";

        /// Residency prefabs — the settlers plus the board, the pen and the quarters.
        public static readonly string[] Prefabs =
        {
            "VS_Settler", "VS_Seer", "VS_Trader", "VS_Raider", "VS_CampTotem", "VS_VillageHeart",
            "VS_BountyBoard", "VS_Ballista", "VS_HallBanner", "VS_PenBoar", "VS_SettlementBanner",
            "VS_BuildChest", "VS_RallyBanner", "VS_BuildSite",
        };

        /// Prefabs that are no longer placed.
        public static readonly string[] RetiredPrefabs = { "VS_Warlord" };
        public static readonly string[] Locations = { "VS_MeadowsVillage", "VS_ForestOutpost", "VS_PlainsSteading", "VS_ClanlessCamp" };
        public static readonly string[] LocationGroups = { "vs_settlements", "vs_camps" };

        /// Village ZDO keys that are no longer written.
        public static readonly HashSet<string> RetiredZdoKeys = new HashSet<string>
        {
            "vs_nextraid", "vs_clan",
        };
    }

    /// Everything one village spawn needs to know about its town.
    public sealed class SettlementDef51R
    {
        public string Location;
        public VillageKind51 Kind;
        public VillageBiome51 Biome;
        public int Seed;
        public int Settlers;
        public bool Seer;
        public bool Town;
        /// <summary>
        /// Size is worked out from Kind on every read and never stored, so the two cannot disagree.
        /// </summary>
        public VillageSize51 Size { get { return VillageSizes51.SizeOf(Kind); } }
        /// <summary>
        /// Layout and Settler start as empty strings rather than null, and SeerPrefab keeps a "VS_"
        /// name like the prefab list.
        /// </summary>
        public string Layout = "";
        public string Settler = "";
        public string SeerPrefab = "VS_Seer";
        public float CoreRadius = float.NaN;
    }
}
