using System;
using Jotunn.Utils;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game.Village57
{
    /// <summary>
    /// P-VAMP-57: the camp's loot chest — the interact is answered from here instead of
    /// opening the container: the take goes to the server and comes back as one give RPC.
    /// Prepared only while the module is on.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class LootChestInteractPatch57
    {
        /// <summary>
        /// Harmony reads Prepare when patching, so turning the module on or off later does not add
        /// or remove the patch.
        /// </summary>
        private static bool Prepare() => SettlementsModule43.Active;

        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            // Other players' interacts run unchanged.
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                var z = CarryClient57.LootChest(go);
                if (z == null) return true;
                // Held repeats are swallowed without asking. Returning false keeps the container
                // from opening in every case.
                if (!hold) CarryClient57.Ask(z.m_uid);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Loot chest: " + e.Message); return true; }
        }
    }

    /// <summary>The chest's own hover text, client side: what it holds and whose camp it is.</summary>
    [HarmonyPatch(typeof(global::Hud), nameof(global::Hud.UpdateCrosshair))]
    internal static class LootChestHoverPatch57
    {
        private static bool Prepare() => SettlementsModule43.Active;

        private static void Postfix(global::Hud __instance, Player player)
        {
            if (player == null || player != Player.m_localPlayer || __instance.m_hoverName == null) return;
            try
            {
                var z = CarryClient57.LootChest(player.GetHoverObject());
                if (z == null) return;
                var t = CarryClient57.HoverText(z);
                // Assigned only when the text differs, so an unchanged label is not reassigned
                // every frame.
                if (__instance.m_hoverName.text != t) __instance.m_hoverName.text = t;
            }
            catch { }
        }
    }
}
