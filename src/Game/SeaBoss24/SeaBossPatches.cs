/*
 * Applies four Harmony patches to OfferingBowl. Each acts only on bowls with a VgSeaAltar
 * component, and any other bowl keeps its original behaviour. The use, spawn-gate and spawn-spot
 * patches pass the work to SeaBossNet and catch its exceptions with a fixed outcome: a use is
 * swallowed, a spawn is blocked, and no spot is found. The hover patch only appends text.
 */
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SeaBoss24
{
    // the sea altar bowl (P-VAMP-24 A7): UseItem asks the server before the offering is taken; RPC_SpawnBoss only spawns on an approved request; CanSpawnBoss picks a spot in deep water; GetHoverText adds the altar's hint
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    internal static class SeaAltarUseItemPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player's own use is intercepted; another user, or the use of a
            // non-player, goes to the original code.
            if (__instance == null || __instance.GetComponent<VgSeaAltar>() == null || !(user is Player p) || p != Player.m_localPlayer)
            {
                return true;
            }
            try
            {
                if (SeaBossNet.BeforeUseItem(__instance, p, item))
                {
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-24 A7: sea altar offer failed: " + e.Message);
            }
            // The original is skipped and the use reported as handled, both while waiting on the
            // server and after BeforeUseItem threw.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
    internal static class SeaAltarSpawnGatePatch
    {
        /// <summary>
        /// The higher priority makes this gate run before prefixes of normal priority on the same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static bool Prefix(OfferingBowl __instance, long senderId)
        {
            if (__instance == null || __instance.GetComponent<VgSeaAltar>() == null)
            {
                return true;
            }
            try
            {
                return SeaBossNet.AllowSpawn(__instance, senderId);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-24 A7: sea altar spawn gate failed: " + e.Message);
                // An exception blocks the spawn instead of letting it through.
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "CanSpawnBoss")]
    internal static class SeaAltarSpawnSpotPatch
    {
        private static bool Prefix(OfferingBowl __instance, ref Vector3 spawnPoint, ref bool __result)
        {
            if (__instance == null || __instance.GetComponent<VgSeaAltar>() == null)
            {
                return true;
            }
            try
            {
                // WaterSpot writes spawnPoint even when it returns false.
                __result = SeaBossNet.WaterSpot(__instance, out spawnPoint);
                if (!__result)
                {
                    ZaltaVel.Game.Health.HealthHooks.Report("world",
                        "P-VAMP-24 A7: the sea altar found no water to raise the serpent in.");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-24 A7: sea spawn spot failed: " + e.Message);
                __result = false;
            }
            return false;   // the ring scan replaces the vanilla spot search on sea altars
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.GetHoverText))]
    internal static class SeaAltarHoverPatch
    {
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            if (__instance == null || __instance.GetComponent<VgSeaAltar>() == null)
            {
                return;
            }
            // A seat held by a player shows the dead-altar hint instead of the offering hint.
            if (VgBosses.SeatHeldByPlayer(SeaBoss24Rules.SeatId))
            {
                __result += VgText.L("$vg_hover_altar_dead");
                return;
            }
            if (__instance.m_bossItem != null)
            {
                // The hint is filled with the required count and the localized name of the
                // offering item.
                __result += VgText.L("$vg_hover_sea_altar_offering", __instance.m_bossItems, VgText.L(__instance.m_bossItem.m_itemData.m_shared.m_name));
            }
        }
    }

}
