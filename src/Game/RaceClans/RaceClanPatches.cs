/*
 * Harmony patches that change how ClanServer treats race clans, with each target method looked up
 * by type and method name. Each patch is installed only when PatchUtil.Present reports its method,
 * so a missing method drops just that patch. HandleCommand is gated by
 * RaceClansServer.AllowCommand. DisbandClan, CommitAbandonmentLocked and
 * TryCompleteInactivityCleanup are skipped for race clans and report false. MemberLimit is left to
 * run and its result is then replaced for race clans.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ClanWars.Model;
using ClanWars.Server;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Logic;
using PatchUtil = ZaltaVel.Game.SectClans.SectClanPatchUtil;

namespace ZaltaVel.Game.RaceClans
{
    /// <summary>
    /// Race clan patches: clan commands are checked, race clans may not be disbanded, retired or cleaned up,
    /// and they use their own member limit.
    /// </summary>
    [HarmonyPatch]
    internal static class RaceClanCommandPatch
    {
        /// <summary>
        /// When Prepare returns false, Harmony skips this patch class instead of failing on a null
        /// target from TargetMethod.
        /// </summary>
        private static bool Prepare() { return PatchUtil.Present("ClanWars.Server.ClanServer", "HandleCommand"); }
        private static MethodBase TargetMethod() { return PatchUtil.Find("ClanWars.Server.ClanServer", "HandleCommand"); }

        /// <summary>
        /// Higher-priority prefixes run earlier, so this check runs ahead of normal-priority
        /// prefixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(ClanServer __instance, long peer, CommandRequest req, bool __runOriginal)
        {
            // False here means an earlier prefix has already skipped the original, so the command
            // check is not run and the original stays skipped.
            if (!__runOriginal) return false;
            // Returning false skips HandleCommand, so a command that fails the check, or whose
            // check throws, is not handled.
            try { return RaceClansServer.AllowCommand(__instance, peer, req); }
            catch (Exception e) { Plugin.Log.LogWarning("Race clan command check failed (command rejected): " + e.GetBaseException().Message); return false; }
        }
    }

    [HarmonyPatch]
    internal static class RaceClanNoDisbandPatch
    {
        private static bool Prepare() { return PatchUtil.Present("ClanWars.Server.ClanServer", "DisbandClan"); }
        private static MethodBase TargetMethod() { return PatchUtil.Find("ClanWars.Server.ClanServer", "DisbandClan"); }

        private static bool Prefix(Clan clan, ref bool __result)
        {
            if (!RaceClansServer.IsRaceClan(clan)) return true;
            // The original is skipped, so this false is the value callers of DisbandClan receive.
            // Non-race clans fall through to the original unchanged.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class RaceClanNoRetirementPatch
    {
        private static bool Prepare() { return PatchUtil.Present("ClanWars.Server.ClanServer", "CommitAbandonmentLocked"); }
        private static MethodBase TargetMethod() { return PatchUtil.Find("ClanWars.Server.ClanServer", "CommitAbandonmentLocked"); }

        private static bool Prefix(Clan clan, ref bool __result)
        {
            if (!RaceClansServer.IsRaceClan(clan)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class RaceClanNoCleanupPatch
    {
        private static bool Prepare() { return PatchUtil.Present("ClanWars.Server.ClanServer", "TryCompleteInactivityCleanup"); }
        private static MethodBase TargetMethod() { return PatchUtil.Find("ClanWars.Server.ClanServer", "TryCompleteInactivityCleanup"); }

        private static bool Prefix(Clan clan, ref bool __result)
        {
            if (!RaceClansServer.IsRaceClan(clan)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Race clans use their own member limit.</summary>
    [HarmonyPatch]
    internal static class RaceClanMemberLimitPatch
    {
        private static bool Prepare() { return PatchUtil.Present("ClanWars.Server.ClanServer", "MemberLimit"); }
        private static MethodBase TargetMethod() { return PatchUtil.Find("ClanWars.Server.ClanServer", "MemberLimit"); }

        private static void Postfix(Clan clan, ref int __result)
        {
            // The value the original computed is overwritten for race clans. An unbound config
            // entry passes 0 to EffectiveMemberLimit.
            if (RaceClansServer.IsRaceClan(clan))
                __result = VampireClanRules.EffectiveMemberLimit(VgConfig24D.RaceClanMemberLimit?.Value ?? 0);
        }
    }
}
