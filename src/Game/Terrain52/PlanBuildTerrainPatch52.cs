using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Terrain52
{
    /// <summary>
    /// The terrain-writing entry points of PlanBuild's terrain tools: each is
    /// skipped when the local player is not an admin. The hoe and the cultivator are vanilla
    /// and never come through here.
    /// </summary>
    [HarmonyPatch]
    internal static class PlanBuildTerrainPatch52
    {
        /// <summary>
        /// Returning false makes Harmony skip this class. The result also feeds the health line,
        /// and a missing type is logged once.
        /// </summary>
        private static bool Prepare()
        {
            var targets = Targets();
            bool ok = targets.Any();
            if (!ok) TerrainLock52Game.LogMissingOnce(TerrainTools52.TerrainToolsType);
            TerrainLock52Game.TerrainBlockReady = ok;
            return ok;
        }

        private static IEnumerable<MethodBase> TargetMethods() => Targets();

        private static List<MethodBase> Targets()
        {
            var list = new List<MethodBase>();
            Type t = AccessTools.TypeByName(TerrainTools52.TerrainToolsType);
            if (t == null) return list;
            // Only public static methods declared on the type whose names are on the list are
            // patched; they all share one prefix.
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                if (TerrainTools52.TerrainWriteMethodNames.Contains(m.Name)) list.Add(m);
            return list;
        }

        private static bool Prefix()
        {
            if (!TerrainLock52Game.LockOn) return true;
            // An exception in the check lets the original run.
            try { return TerrainLock52Game.MayUse("$vg_l524_flatten_skipped"); }
            catch { return true; }
        }
    }
}
