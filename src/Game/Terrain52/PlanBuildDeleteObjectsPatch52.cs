/*
 * Harmony prefix that cancels PlanBuild's Objects-tool delete for a local non-admin while the
 * AdminOnly lock is on. Prepare finds the target by type and method name. If the target is
 * missing, the patch is not applied and ObjectsBlockReady stays false for the health line.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Terrain52
{
    /// <summary>
    /// PlanBuild's Objects tool's delete action: refused for non-admins.
    /// </summary>
    [HarmonyPatch]
    internal static class PlanBuildDeleteObjectsPatch52
    {
        private static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) TerrainLock52Game.LogMissingOnce(TerrainTools52.DeleteObjectsType + "." + TerrainTools52.DeleteObjectsMethod);
            TerrainLock52Game.ObjectsBlockReady = ok;
            return ok;
        }

        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName(TerrainTools52.DeleteObjectsType);
            return t == null ? null : AccessTools.DeclaredMethod(t, TerrainTools52.DeleteObjectsMethod);
        }

        private static bool Prefix()
        {
            if (!TerrainLock52Game.LockOn) return true;
            // Returning false skips PlanBuild's delete. If anything here throws, the delete is
            // allowed to run.
            try { return TerrainLock52Game.MayUse(); }
            catch { return true; }
        }
    }
}
