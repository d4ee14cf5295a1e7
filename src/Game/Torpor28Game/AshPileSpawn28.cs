/*
 * Harmony patches that replace the local player's final-death tombstone with an ash pile, using
 * the pending state in AshPile28. CreateTombStone is pointed at the pile prefab for the original
 * call and restored afterwards. If no pile went through Setup, the postfix may spawn one itself
 * when Rules30.SpawnOwnPile agrees. The Setup patch writes the tier and, for an empty pile, an
 * expiry time into the ZDO, then consumes the pending state. UpdateDespawn is skipped while an
 * empty pile should be kept. OnDeath hides ragdoll effects unless the pending tier keeps the
 * ragdoll.
 */
using System;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Torpor28Game
{
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class AshPileTombPatch28
    {
        /// <summary>
        /// __state carries the original tombstone prefab to Postfix; null means nothing was
        /// swapped.
        /// </summary>
        private static void Prefix(Player __instance, ref GameObject __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || !AshPile28.Pending || AshPile28.Prefab == null)
            {
                return;
            }
            __state = __instance.m_tombstone;
            __instance.m_tombstone = AshPile28.Prefab;
        }

        private static void Postfix(Player __instance, GameObject __state)
        {
            // Restored before the pending check below. The Setup patch may already have consumed
            // Pending during the original call, and the swap must be undone either way.
            if (__state != null)
            {
                __instance.m_tombstone = __state;
            }
            // Getting past this check means Pending survived the original call, so no pile went
            // through the Setup patch.
            if (__instance != Player.m_localPlayer || !AshPile28.Pending || AshPile28.Prefab == null)
            {
                return;
            }
            // Rules30 decides from the inventory item count (0 when there is no inventory) whether
            // this postfix makes the pile itself.
            if (!Rules30.SpawnOwnPile(true, __instance.GetInventory()?.NrOfItems() ?? 0))
            {
                return;
            }
            try
            {
                // Calling Setup on the new pile runs AshPileSetupPatch28, which writes the tier
                // and consumes the pending state.
                TombStone pile = UnityEngine.Object.Instantiate(AshPile28.Prefab,
                    __instance.GetCenterPoint(), __instance.transform.rotation).GetComponent<TombStone>();
                if (pile != null)
                {
                    pile.Setup(__instance.GetPlayerName(), __instance.GetPlayerID());
                }
            }
            catch (Exception ex)
            {
                // Consume is still called so the pending pile is dropped even though none was
                // made.
                Plugin.Log.LogWarning("Final death: the empty pile was not made (" + ex.Message + ").");
                AshPile28.Consume();
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    internal static class AshPileDespawnPatch30
    {
        /// <summary>
        /// Returning false skips the original despawn. Only piles with AshPileLook28 and a positive
        /// stored expiry are handled; everything else runs the normal despawn.
        /// </summary>
        private static bool Prefix(TombStone __instance)
        {
            if (__instance == null || __instance.GetComponent<AshPileLook28>() == null)
            {
                return true;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            long until = zdo != null ? zdo.GetLong("vg_ash_empty_until", 0L) : 0L;
            if (until <= 0)
            {
                return true;
            }
            // Ticks are divided by 1e7 to get seconds. While Rules30.KeepEmptyPile says the pile
            // should stay, the original despawn is skipped.
            return !Rules30.KeepEmptyPile(true, VgState.NowTicks() / 1e7, until / 1e7);
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class AshPileSetupPatch28
    {
        private static void Postfix(TombStone __instance)
        {
            if (!AshPile28.Pending || __instance == null || __instance.GetComponent<AshPileLook28>() == null)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A pile counts as empty when it has no container, no inventory or zero items.
            bool empty = (__instance.GetComponent<Container>()?.GetInventory()?.NrOfItems() ?? 0) == 0;
            // Only the ZDO owner writes the tier and expiry, so the values are set once for all
            // clients.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set("vg_ash_tier", (int)AshPile28.PendingTier);
                if (empty)
                {
                    // The minutes default to 10 when the config entry is missing. The result is in
                    // seconds and is stored as ticks (× 1e7).
                    double until = Rules30.EmptyPileUntil(VgState.NowTicks() / 1e7,
                        VgConfig30.EmptyPileMinutes?.Value ?? 10f);
                    view.GetZDO().Set("vg_ash_empty_until", (long)(until * 1e7));
                }
            }
            Plugin.Log.LogInfo(empty
                ? "Final death: an empty " + AshPile28.PendingTier + " pile (it disappears after " + (VgConfig30.EmptyPileMinutes?.Value ?? 10f).ToString("0") + " min)."
                : "Final death: the " + AshPile28.PendingTier + " pile holds the inventory.");
            // Consuming here makes the CreateTombStone postfix see Pending as false, so it does
            // not spawn a second pile.
            AshPile28.Consume();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class AshPileRagdollPatch28
    {
        /// <summary>
        /// For this death only, death effects whose prefab carries a Ragdoll are removed; entries
        /// without a prefab are kept. The original array travels in __state and is put back in
        /// Postfix.
        /// </summary>
        private static void Prefix(Player __instance, ref EffectList.EffectData[] __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || !AshPile28.Pending ||
                FinalDeath28.KeepsRagdoll(AshPile28.PendingTier))
            {
                return;
            }
            EffectList list = ((Character)__instance).m_deathEffects;
            if (list?.m_effectPrefabs == null)
            {
                return;
            }
            __state = list.m_effectPrefabs;
            list.m_effectPrefabs = __state
                .Where(e => e?.m_prefab == null || e.m_prefab.GetComponent<Ragdoll>() == null).ToArray();
        }

        private static void Postfix(Player __instance, EffectList.EffectData[] __state)
        {
            if (__state != null && ((Character)__instance).m_deathEffects != null)
            {
                ((Character)__instance).m_deathEffects.m_effectPrefabs = __state;
            }
        }
    }
}
