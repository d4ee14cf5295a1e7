/*
 * Holds one RPC name and a set of clan type, member, field and tab names as string constants, with
 * no logic.
 */
using ClanWars.Models;
using ClanWars.Patches;
using ClanWars.Server;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Logic;
namespace ZaltaVel.Game.SectAccess {
    internal static class SectAccessIds {
        internal const string RpcSectClanIds = "VG_SectClanIds";
        /// <summary>
        /// Fully qualified type names with their namespaces; every later name is a bare member
        /// name, a field name or a tab value.
        /// </summary>
        internal const string ClanUIType = "ClanWars.Client.ClanUI";
        internal const string ClanClientType = "ClanWars.Client.ClanClient";
        internal const string StructureRulesType = "ClanWars.Patches.StructureRules";
        internal const string BuildRoster = "BuildRoster";
        internal const string BuildDiplomacy = "BuildDiplomacy";
        internal const string Btn = "Btn";
        /// <summary>
        /// Same text as SectClanIds.MemberLimit, but a separate constant, so a rename has to touch
        /// both.
        /// </summary>
        internal const string MemberLimit = "MemberLimit";
        internal const string MyRankAtLeast = "MyRankAtLeast";
        internal const string Evaluate = "Evaluate";
        internal const string HolderOfGround = "HolderOfGround";
        internal const string ClanHolding = "ClanHolding";
        internal const string ClanIdOf = "ClanIdOf";
        internal const string MyClan = "MyClan";
        internal const string IsTradePost = "IsTradePost";
        internal const string FindPost = "FindPost";
        internal const string TabField = "_tab"; // ClanUI's current tab
        internal const string RosterTab = "Roster"; // ClanUI.Tab.Roster
        internal const string OwnPanel = "OwnPanel";
    }
}
