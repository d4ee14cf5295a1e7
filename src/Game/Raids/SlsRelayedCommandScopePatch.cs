/*
 * Wraps StarLevelSystem's server-side command relay with the same admin scope pairing that is used
 * for terminal commands. While a relayed command runs, raid block checks see the admin scope. The
 * patch is installed only when StarLevelSystem is loaded and the relay method is found. Otherwise
 * one info line is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// StarLevelSystem admin commands can reach the server through a relay:
    /// <c>StarLevelSystem.common.TerminalNetwork.OnServerReceiveCommandRequest</c>.
    /// The admin scope is opened on the server for the duration of the relayed command.
    /// </summary>
    [HarmonyPatch]
    internal static class SlsRelayedCommandScopePatch
    {
        private static bool Prepare()
        {
            if (!VanillaRaids.SlsLoaded)
                return false;
            if (TargetMethod() != null)
                return true;
            Plugin.Log.LogInfo("StarLevelSystem command relay not found (StarLevelSystem.common.TerminalNetwork.OnServerReceiveCommandRequest): relayed sls-raid-spawn stays under the raid block.");
            return false;
        }

        private static MethodBase TargetMethod()
        {
            return VanillaRaids.SlsMethod("StarLevelSystem.common.TerminalNetwork", "OnServerReceiveCommandRequest");
        }

        private static void Prefix(ref bool __state)
        {
            __state = false;
            try
            {
                // Only a server opens the scope. On a client the flag stays false, so the
                // finalizer leaves the counter alone.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                VanillaRaids.OpenAdminScope();
                __state = true;
            }
            catch { }
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state && VanillaRaids.AdminScope > 0)
                VanillaRaids.AdminScope--;
            return __exception;
        }
    }
}
