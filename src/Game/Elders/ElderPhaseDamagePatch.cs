/*
 * After any non-player character takes damage, calls the AfterDamage hook of its VgElderBoss
 * component. The static Live counter skips the component lookup when no elder boss exists, and
 * exceptions are logged, not rethrown.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class ElderPhaseDamagePatch
    {
        private static void Postfix(Character __instance)
        {
            if (VgElderBoss.Live <= 0) return;
            if (__instance == null || __instance is Player) return;
            VgElderBoss se = __instance.GetComponent<VgElderBoss>();
            if (se == null) return;
            try { se.AfterDamage(); }
            catch (Exception e) { Plugin.Log.LogWarning("Elder phase check failed: " + e.Message); }
        }
    }
}
