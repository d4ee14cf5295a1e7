/*
 * Harmony prefix that cancels PlanBuild's area removal of plans for a local non-admin while the
 * AdminOnly lock is on. Prepare resolves the method by name. When the method is absent, the patch
 * is skipped, PlanAreaBlockReady stays false and a one-time warning may be logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Terrain52
{
    /// <summary>
    /// Removing PlanBuild plans by area is refused for non-admins.
    /// </summary>
    [HarmonyPatch]
    internal static class PlanBuildDeletePlansPatch52
    {
        private static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) TerrainLock52Game.LogMissingOnce(TerrainTools52.DeletePlansType + "." + TerrainTools52.DeletePlansAreaMethod);
            TerrainLock52Game.PlanAreaBlockReady = ok;
            return ok;
        }

        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName(TerrainTools52.DeletePlansType);
            // DeclaredMethod ignores inherited members, so the method must be declared on that
            // very type.
            return t == null ? null : AccessTools.DeclaredMethod(t, TerrainTools52.DeletePlansAreaMethod);
        }

        private static bool Prefix()
        {
            if (!TerrainLock52Game.LockOn) return true;
            try { return TerrainLock52Game.MayUse(); }
            catch { return true; }
        }
    }
}
