/*
 * Three patches that control vanilla and StarLevelSystem raids. Two are prefixes on
 * StarLevelSystem raid methods, resolved by reflection only when that mod is loaded, and they skip
 * those methods when VanillaRaidRules.BlockSls says so. The third wraps Terminal.TryRunCommand and
 * raises the shared VanillaRaids.AdminScope counter for admin event commands. Its finalizer lowers
 * the counter again, so raid checks made while the command runs see the admin scope.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>Blocks StarLevelSystem's periodic raid check while vanilla raids are disabled.</summary>
    [HarmonyPatch]
    internal static class SlsRaidCheckPatch
    {
        /// <summary>
        /// Keeps the missing-method warning to a single log entry, however many times Prepare runs.
        /// </summary>
        private static bool _warned;

        private static bool Prepare()
        {
            if (!VanillaRaids.SlsLoaded)
                return false;
            // TargetMethod is called here only to test whether the StarLevelSystem method can be
            // found before the patch is installed.
            if (TargetMethod() != null)
                return true;
            if (!_warned)
            {
                _warned = true;
                VanillaRaids.WarnSlsMissing("StarLevelSystem.modules.Raids.RaidManager.CheckForRaidUpdate");
            }
            return false;
        }

        private static MethodBase TargetMethod()
        {
            return VanillaRaids.SlsMethod("StarLevelSystem.modules.Raids.RaidManager", "CheckForRaidUpdate");
        }

        private static bool Prefix()
        {
            // An unbound config entry lets the raid check run. Otherwise, true from this prefix
            // lets the original run and false skips it.
            return VgConfig12.DisableVanillaRaids == null
                || !VanillaRaidRules.BlockSls(VgConfig12.DisableVanillaRaids.Value, VanillaRaids.InAdminScope, VanillaRaids.AllowAdmin);
        }
    }

    /// <summary>Blocks the forced raid path too.</summary>
    [HarmonyPatch]
    internal static class SlsForcedRaidPatch
    {
        private static bool _warned;

        private static bool Prepare()
        {
            if (!VanillaRaids.SlsLoaded)
                return false;
            if (TargetMethod() != null)
                return true;
            if (!_warned)
            {
                _warned = true;
                VanillaRaids.WarnSlsMissing("StarLevelSystem.modules.Raids.RaidControl.DispatchForcedRaid");
            }
            return false;
        }

        private static MethodBase TargetMethod()
        {
            return VanillaRaids.SlsMethod("StarLevelSystem.modules.Raids.RaidControl", "DispatchForcedRaid");
        }

        private static bool Prefix(ref bool __result)
        {
            // Unlike the periodic check, this also treats InAdminGrace as admin state when
            // deciding whether to block.
            if (VgConfig12.DisableVanillaRaids == null
                || !VanillaRaidRules.BlockSls(VgConfig12.DisableVanillaRaids.Value, VanillaRaids.InAdminScope || VanillaRaids.InAdminGrace, VanillaRaids.AllowAdmin))
                return true;
            // The caller sees false, meaning the forced raid was not dispatched.
            __result = false;
            Plugin.Log.LogInfo("Vanilla raids are off: StarLevelSystem forced raid not started.");
            return false;
        }
    }

    /// <summary>Opens the admin scope while an admin event command runs in the terminal.</summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    internal static class AdminEventScopePatch
    {
        private static void Prefix(string text, ref bool __state)
        {
            // The flag starts false, so the finalizer lowers the counter only if this prefix
            // actually raised it. It also stays false if OpenAdminScope throws.
            __state = false;
            try
            {
                if (VanillaRaidRules.IsAdminEventCommand(text))
                {
                    VanillaRaids.OpenAdminScope();
                    __state = true;
                }
            }
            catch { }
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // Harmony runs the finalizer even when TryRunCommand throws, so the scope still
            // closes. The check above zero stops the counter from going negative.
            if (__state && VanillaRaids.AdminScope > 0)
                VanillaRaids.AdminScope--;
            // Returning the exception unchanged rethrows it, and returns null when there was none.
            return __exception;
        }
    }
}
