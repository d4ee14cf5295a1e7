/*
 * Keeps clan type names, method and field names, and stored record keys as string constants in one
 * static class. The strings come in a few shapes: fully qualified type names, bare method or
 * property names, field names that start with an underscore, and lowercase or camelCase keys for
 * stored combatants, relics, invites and clan activity.
 */
using ClanWars.Models;
using ClanWars.Server;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
namespace ZaltaVel.Game.SectClans {
    // ClanWars member names, in one place.
    internal static class SectClanIds {
        /// <summary>
        /// Fully qualified, namespace included, as are WorldSaveContextType and
        /// PlayerListFilterType further down.
        /// </summary>
        internal const string ClanServerType = "ClanWars.Server.ClanServer";
        internal const string ClanDatabaseType = "ClanWars.Model.ClanDatabase";
        internal const string HandleCommand = "HandleCommand";
        internal const string TryTransferInactiveLeadership = "TryTransferInactiveLeadership";
        internal const string CommitAbandonmentLocked = "CommitAbandonmentLocked";
        internal const string TryCompleteInactivityCleanup = "TryCompleteInactivityCleanup";
        internal const string DisbandClan = "DisbandClan";
        /// <summary>
        /// Its text matches SectAccessIds.MemberLimit; the two constants are separate, so both need
        /// changing together.
        /// </summary>
        internal const string MemberLimit = "MemberLimit";
        internal const string WardLimit = "WardLimit";
        internal const string ClientPrint = "Print";
        /// <summary>
        /// Starts with an underscore, as PlayerToPeer does; the underscore is part of the name and
        /// must stay.
        /// </summary>
        internal const string ClanMutationLock = "_clanMutationLock";
        internal const string Journal = "Journal";
        internal const string PlayerOf = "PlayerOf";
        internal const string TruePlayerOf = "TruePlayerOf";
        internal const string FindOnlinePlayerId = "FindOnlinePlayerId";
        internal const string RaidLocking = "RaidLocking";
        // The battle registry, the saved state, the relics on the ground.
        internal const string HasPendingBattleSetup = "HasPendingBattleSetup";
        internal const string PlayerToPeer = "_playerToPeer";
        internal const string WorldSaveContextType = "ClanWars.Server.WorldSaveContext";
        internal const string PlayerListFilterType = "ClanWars.Server.PlayerListFilter";
        internal const string SaveInactivityState = "SaveInactivityState";
        /// <summary>
        /// Lowercase store keys; a relic record then carries holderId and Place, named by the two
        /// constants that follow.
        /// </summary>
        internal const string StoreCombatants = "combatants";
        internal const string StoreRelics = "relics";
        internal const string RelicHolderId = "holderId"; // a relic record's field, compared with our own id
        internal const string RelicPlaceProperty = "Place";
        internal const string ClanInvites = "invites";
        internal const string ClanLastMemberActiveAt = "lastMemberActiveAt";
        internal const string ClanBattleLive = "Live";
        internal const string ClanBattleInvolves = "Involves";
    }
}
