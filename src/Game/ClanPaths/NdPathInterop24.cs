/*
 * Three Harmony patches, each applied only when NdInterop reports installed, because a false
 * Prepare skips the patch. The interact prefix turns the local vampire's alternate, non-hold use
 * on a blood altar into opening the path panel and stops the game's own interaction. The crosshair
 * postfix adds the matching key hint to the hover text. The camera postfix keeps the cursor free
 * while the panel is open. The interact and hover patches both ask Rules30 with the same Vampirizm
 * check, so the hint shows only when the action will open the panel.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.ClanPaths;

namespace ZaltaVel.Game.ClanPaths
{
    // A vampire's Shift+use on a blood altar opens the path panel, unless Vampirizm's blood
    // offering or hunt menu already takes that key; the hover text names the action.

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class NdPathAltarInteractPatch
    {
        private static bool Prepare() { return NdInterop.Installed; }

        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Returning true lets the game's own Interact run. Only an alternate, non-hold press
            // by the local vampire goes further.
            if (!alt || hold || __instance != Player.m_localPlayer || !VgState.IsVampire(__instance)) return true;
            try
            {
                if (!PathsClient24.IsBloodAltar(go)) return true;
                if (Rules30.ShiftUseGoesToVampirizm(PathsClient24.ShiftUseIsVampirizms())) return true;
                PathsClient24.Open(true);
                // False skips the original Interact so the altar's normal use does not also fire.
                // Any exception falls back to true, the normal interaction.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Demigod path: altar interaction failed: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(global::Hud), "UpdateCrosshair")]
    internal static class NdPathAltarHoverPatch
    {
        private static bool Prepare() { return NdInterop.Installed; }

        private static void Postfix(global::Hud __instance, Player player)
        {
            if (player == null || player != Player.m_localPlayer || __instance.m_hoverName == null) return;
            try
            {
                var go = player.GetHoverObject();
                if (go == null || !VgState.IsVampire(player) || !PathsClient24.IsBloodAltar(go)) return;
                if (Rules30.ShiftUseGoesToVampirizm(PathsClient24.ShiftUseIsVampirizms())) return;
                var line = VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ", "$vg_hover_path_altar"));
                // The Contains check keeps the line from being appended again when the hover text
                // already holds it.
                if (!__instance.m_hoverName.text.Contains(line)) __instance.m_hoverName.text += line;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class NdPathPanelCursorPatch
    {
        private static bool Prepare() { return NdInterop.Installed; }

        private static void Postfix()
        {
            if (!PathsClient24.PanelOpen) return;
            // This runs after the camera's own mouse capture, overriding its cursor lock while the
            // panel is open.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
