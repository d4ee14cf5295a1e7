/*
 * Registers Harmony patches that change Clan Wars server rules for sect clans and race clans, and
 * forwards server ticks, reconcile requests and resets to the clan back ends. Each patch finds its
 * target by name at run time through SectClanPatchUtil, so nothing here is bound to Clan Wars at
 * compile time. A patch is skipped when Clan Wars or its target member is absent. The succession,
 * retirement, cleanup and disband prefixes force a false result for sect clans, the limit
 * postfixes replace the computed number, and the command prefix lets SectClansServer veto a
 * command. Calls into SectClansServer are guarded by Plugin.ClanWarsLoaded, while VampireClanAdmin
 * runs either way.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.RaceClans;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
using VType = System.Type;

namespace ZaltaVel.Game.SectClans
{
    /// <summary>
    /// Sect clans on top of Clan Wars: its patches apply only when Clan Wars is loaded.
    /// </summary>
    internal static class SectClansModule
    {
        /// <summary>
        /// Builds a new array on every read. When Clan Wars is not loaded the array is empty, so
        /// none of these patch classes is handed out, including the race clan ones.
        /// </summary>
        internal static VType[] Patches
        {
            get
            {
                return Plugin.ClanWarsLoaded
                    ? new VType[]
                    {
                        typeof(SectClanCommandVetoPatch),
                        typeof(SectClanNoSuccessionPatch),
                        typeof(SectClanNoRetirementPatch),
                        typeof(SectClanNoCleanupPatch),
                        typeof(SectClanNoDisbandPatch),
                        typeof(SectClanMemberLimitPatch),
                        typeof(SectClanWardLimitPatch),
                        typeof(SectClanPrintResolvePatch),
                        typeof(RaceClanCommandPatch),
                        typeof(RaceClanNoDisbandPatch),
                        typeof(RaceClanNoRetirementPatch),
                        typeof(RaceClanNoCleanupPatch),
                        typeof(RaceClanMemberLimitPatch),
                    }
                    : new VType[0];
            }
        }

        internal static void Install(ConfigFile cfg)
        {
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
        }

        internal static void ClientUpdate(Player p)
        {
        }

        internal static void ServerTick()
        {
            // Clients, and any call made while ZNet.instance is missing, return early, so both
            // ticks run only on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // VampireClanAdmin ticks whether or not Clan Wars is loaded; only the sect clan server
            // depends on it.
            VampireClanAdmin.Tick();
            if (Plugin.ClanWarsLoaded) SectClansServer.Tick();
        }

        internal static void RequestReconcile()
        {
            // The request is forwarded only when Clan Wars is loaded; otherwise the call does
            // nothing.
            if (Plugin.ClanWarsLoaded) RequestCore();
        }

        /// <summary>
        /// NoInlining keeps the SectClansServer call in its own method body, so RequestReconcile is
        /// compiled without referring to that type, and the JIT resolves it only when RequestCore
        /// actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RequestCore()
        {
            SectClansServer.Request();
        }

        internal static void OnGUI()
        {
        }

        internal static void Reset()
        {
            // VampireClanAdmin is always reset, and the sect clan server is reset only when Clan
            // Wars is loaded, matching the guard used in ServerTick.
            VampireClanAdmin.Reset();
            if (Plugin.ClanWarsLoaded) SectClansServer.Reset();
        }
    }

    internal static class SectClanPatchUtil
    {
        /// <summary>
        /// Returns null in three cases: Clan Wars is not loaded, the type name is found in no
        /// loaded assembly, or the type has no method of that name. AccessTools.Method also finds
        /// non-public methods.
        /// </summary>
        internal static MethodInfo Find(string type, string member)
        {
            if (!Plugin.ClanWarsLoaded) return null;
            VType t = VgReflect.TypeByName(type);
            return t == null ? null : AccessTools.Method(t, member);
        }

        /// <summary>
        /// The Prepare methods use this so that Harmony skips a patch whose target is missing
        /// rather than failing to apply it.
        /// </summary>
        internal static bool Present(string type, string member)
        {
            return Find(type, member) != null;
        }
    }

    [HarmonyPatch]
    internal static class SectClanCommandVetoPatch
    {
        /// <summary>
        /// Harmony calls Prepare before patching; a false result means this patch class is not
        /// applied at all.
        /// </summary>
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "HandleCommand");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "HandleCommand");
        }

        /// <summary>
        /// Priority.First runs this prefix ahead of other prefixes on HandleCommand, so a veto
        /// takes effect before they see the command.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ClanWars.Server.ClanServer __instance, long peer, ClanWars.Model.CommandRequest req)
        {
            try
            {
                // The returned bool is the prefix result: true lets the original HandleCommand
                // run, and false skips it.
                return SectClansServer.AllowCommand(__instance, peer, req);
            }
            catch (Exception e)
            {
                // If the check throws, a warning is logged and true is returned, so an exception
                // inside AllowCommand never blocks a command.
                Plugin.Log.LogWarning("Sect clan command check failed (command allowed): "
                    + e.GetBaseException().Message);
                return true;
            }
        }
    }

    [HarmonyPatch]
    internal static class SectClanNoSuccessionPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "TryTransferInactiveLeadership");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "TryTransferInactiveLeadership");
        }

        /// <summary>
        /// For a sect clan the original body is skipped and TryTransferInactiveLeadership reports
        /// false to its caller. For any clan where IsSect is false, the original runs untouched.
        /// </summary>
        private static bool Prefix(ClanWars.Model.Clan clan, ref bool __result)
        {
            if (!SectClansServer.IsSect(clan)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SectClanNoRetirementPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "CommitAbandonmentLocked");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "CommitAbandonmentLocked");
        }

        /// <summary>
        /// Same pattern as the succession patch: for sect clans CommitAbandonmentLocked returns
        /// false without its body running.
        /// </summary>
        private static bool Prefix(ClanWars.Model.Clan clan, ref bool __result)
        {
            if (!SectClansServer.IsSect(clan)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SectClanNoCleanupPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "TryCompleteInactivityCleanup");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "TryCompleteInactivityCleanup");
        }

        /// <summary>
        /// Same pattern: for sect clans TryCompleteInactivityCleanup returns false without its body
        /// running.
        /// </summary>
        private static bool Prefix(ClanWars.Model.Clan clan, ref bool __result)
        {
            if (!SectClansServer.IsSect(clan)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SectClanNoDisbandPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "DisbandClan");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "DisbandClan");
        }

        /// <summary>
        /// Same pattern: for sect clans DisbandClan returns false without its body running.
        /// </summary>
        private static bool Prefix(ClanWars.Model.Clan clan, ref bool __result)
        {
            if (!SectClansServer.IsSect(clan)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SectClanMemberLimitPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Server.ClanServer", "MemberLimit");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Server.ClanServer", "MemberLimit");
        }

        /// <summary>
        /// This is a postfix, so the original MemberLimit still runs. For sect clans its result is
        /// then replaced by VampireClanRules.EffectiveMemberLimit of the configured MemberLimit,
        /// and other clans keep the original value.
        /// </summary>
        private static void Postfix(ClanWars.Model.Clan clan, ref int __result)
        {
            if (SectClansServer.IsSect(clan))
                __result = VampireClanRules.EffectiveMemberLimit(VgConfig24A.MemberLimit.Value);
        }
    }

    [HarmonyPatch]
    internal static class SectClanWardLimitPatch
    {
        private static bool Prepare()
        {
            return SectClanPatchUtil.Present("ClanWars.Model.ClanDatabase", "WardLimit");
        }

        private static MethodBase TargetMethod()
        {
            return SectClanPatchUtil.Find("ClanWars.Model.ClanDatabase", "WardLimit");
        }

        /// <summary>
        /// Works like the member limit patch, but on ClanDatabase.WardLimit and using the
        /// configured WardAllowance.
        /// </summary>
        private static void Postfix(ClanWars.Model.Clan clan, ref int __result)
        {
            if (SectClansServer.IsSect(clan))
                __result = VampireClanRules.EffectiveWardAllowance(VgConfig24A.WardAllowance.Value);
        }
    }

    [HarmonyPatch]
    internal static class SectClanPrintResolvePatch
    {
        /// <summary>
        /// Prepare and TargetMethod share this, so both pick the same Print overload, the one
        /// taking a single string. It returns null when Clan Wars or ClanClient is absent.
        /// </summary>
        private static MethodBase Target()
        {
            if (!Plugin.ClanWarsLoaded) return null;
            VType cc = VgReflect.TypeByName("ClanWars.Client.ClanClient");
            return cc != null
                ? AccessTools.Method(cc, "Print", new VType[] { typeof(string) })
                : null;
        }

        private static bool Prepare() { return Target() != null; }

        private static MethodBase TargetMethod() { return Target(); }

        /// <summary>
        /// Running first means the text is rewritten before any other prefix on Print sees it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ref string __0)
        {
            // __0 is Print's first argument by position, and assigning it through ref changes the
            // text the original Print receives. Any exception leaves the argument as it was, so
            // Print still runs.
            try
            {
                string s = __0;
                // Only strings that VgLang.IsPacked accepts, or that contain "$vg_" by ordinal
                // match, go through VgText.Resolve. Null, empty and all other strings pass through
                // unchanged.
                if (!string.IsNullOrEmpty(s) && (VgLang.IsPacked(s)
                                  || s.IndexOf("$vg_", StringComparison.Ordinal) >= 0))
                    __0 = VgText.Resolve(s);
            }
            catch { }
        }
    }
}
