/*
 * Intercepts item offerings made by the local player on elder altars. When
 * ElderAltarNet.BeforeUseItem returns false, vanilla UseItem is skipped and the use is reported as
 * handled.
 */
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    internal static class ElderAltarUseItemPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            VgElderAltar altar = __instance != null ? __instance.GetComponent<VgElderAltar>() : null;
            Player p;
            if (altar == null || (p = user as Player) == null || p != Player.m_localPlayer) return true;
            if (ElderAltarNet.BeforeUseItem(__instance, altar, p, item)) return true;
            // Reporting true tells the caller the item use was consumed.
            __result = true;
            return false;
        }
    }
}
