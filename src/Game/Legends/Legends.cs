/*
 * Stops a vampire local player from taking refused classes in Legends, and re-checks the class
 * after Legends writes it, through Harmony patches on Legends' own methods found by
 * LegendsInterop. The altar and console patches run before the Legends code and skip it when the
 * rules refuse the class. The write guard runs after each class write and hands off to
 * LegendsModule.GuardNow. Each patch class reports through LegendsInterop.Hook whether it was
 * installed, and a Prepare returning false leaves that patch out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Holy;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Legends
{
    // The class altar: a vampire may not take a refused class there.
    [HarmonyPatch]
    internal static class LegendsOfferingPatch
    {
        private static bool Prepare()
        {
            // Patched only when the offering method was found, it returns bool (so __result has a
            // matching type) and the getters that OfferedClass needs were resolved.
            return LegendsInterop.Hook("LegendsOfferingPatch", LegendsInterop.OfferingPrefix != null
                && LegendsInterop.OfferingPrefix.ReturnType == typeof(bool) && LegendsInterop.OfferingGettersFound);
        }

        private static MethodBase TargetMethod() { return LegendsInterop.OfferingPrefix; }

        private static bool Prefix(Humanoid __1, ItemDrop.ItemData __2, ref bool __result)
        {
            try
            {
                Player local = Player.m_localPlayer;
                // Only the local player's own offering is checked; casting to object compares
                // references and bypasses Unity's overloaded equality.
                if (local == null || (object)__1 != (object)local) return true;
                bool off = ClassModGate.LocalClassesOff(local);
                if (!off) return true;
                int cls = LegendsInterop.OfferedClass(__2);
                if (!LegendsClassRules24.RefuseAltar(off, cls)) return true;
                LegendsMessages.Show("$vg_msg_legends_class_refused");
                Plugin.Log.LogInfo("Valheim Legends: a vampire cannot take " + LegendsClasses.Name(cls) + " at the altar (refused).");
                // Skipping the Legends method still needs a return value, so true is supplied in
                // its place.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                // Any failure lets the Legends method run unchanged, so a broken check never
                // blocks the altar.
                LegendsInterop.WarnOnce("offering", "Valheim Legends: altar check failed (not reported again): " + e.Message);
                return true;
            }
        }
    }

    // The class console command takes "<class> <branch>"; only the class is vampire-refused.
    [HarmonyPatch]
    internal static class LegendsCheatClassPatch
    {
        private static bool Prepare() { return LegendsInterop.Hook("LegendsCheatClassPatch", LegendsInterop.CheatChangeClass != null); }
        private static MethodBase TargetMethod() { return LegendsInterop.CheatChangeClass; }

        private static bool Prefix(string __0)
        {
            // RefuseConsole gets the whole argument text; returning false skips the Legends
            // command entirely.
            if (!LegendsClassRules24.RefuseConsole(ClassModGate.LocalClassesOff(Player.m_localPlayer), __0)) return true;
            LegendsMessages.Show("$vg_msg_legends_class_refused");
            Plugin.Log.LogInfo("Valheim Legends: console class change to " + __0 + " refused for a vampire.");
            return false;
        }
    }

    // Re-checks the class after every Legends class write. Every target may be absent in a Legends version and is patched
    // only when it exists.
    [HarmonyPatch]
    internal static class LegendsClassWriteGuardPatch
    {
        private static IEnumerable<MethodBase> Targets()
        {
            MethodInfo[] m = { LegendsInterop.SpawnPostfix, LegendsInterop.RespawnPostfix, LegendsInterop.UpdateVLPlayer, LegendsInterop.SetVLPlayer };
            foreach (MethodInfo mi in m) if (mi != null) yield return mi;
        }

        private static bool Prepare()
        {
            // The loop returns on the first target, so this reports true exactly when at least one
            // target method exists.
            foreach (MethodBase mb in Targets()) return LegendsInterop.Hook("LegendsClassWriteGuardPatch", true);
            return LegendsInterop.Hook("LegendsClassWriteGuardPatch", false);
        }

        private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }

        // Finalizer: the check runs even if the original throws, and the original's own error is passed on unchanged.
        private static Exception Finalizer(Exception __exception)
        {
            // A failing guard is swallowed, so only the original's exception, or none, leaves the
            // finalizer.
            try { LegendsModule.GuardNow(); } catch { }
            return __exception;
        }
    }
}
