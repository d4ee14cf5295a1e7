/*
 * Two Harmony patches keep vampires from getting a bell on the local client. A postfix on
 * PieceTable.UpdateAvailable removes every piece that BellRules.HideFromMenu flags from both the
 * flat available set and each category list. A prefix on Player.TryPlacePiece refuses placement
 * whenever BellRules.MayBuild says no. The menu filter only hides the bell; the placement prefix
 * is the part that actually blocks it.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Bell
{
    /// <summary>Removes the bell from the build menu for vampires; this hides, rather than blocks.
    /// Own, scoped code.</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class WarningBellMenuPatch
    {
        /// <summary>
        /// Runs after the other postfixes, so the removal applies to lists that other patches have
        /// already filled.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance, Player player)
        {
            try
            {
                // Only the local player's menu is filtered; other players and mortals keep the
                // full list.
                if (player == null || player != Player.m_localPlayer) return;
                if (__instance == null) return;
                if (!VgState.IsVampire(player)) return;
                // The set and the per-category lists are kept separately, so the bell is removed
                // from each.
                __instance.m_availablePieces.RemoveWhere(p => p != null
                    && BellRules.HideFromMenu(Utils.GetPrefabName(p.gameObject), true));
                foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
                    category?.RemoveAll(p => p != null
                        && BellRules.HideFromMenu(Utils.GetPrefabName(p.gameObject), true));
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Bell: build menu filter failed: " + ex.Message); }
        }
    }

    /// <summary>The placement refusal for the bell: refuses cleanly without vanilla resource
    /// messages.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class WarningBellPlacePatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Other players' placements and a null piece fall through to the vanilla code
            // unchanged.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            if (BellRules.MayBuild(Utils.GetPrefabName(piece.gameObject), VgState.IsVampire(__instance))) return true;
            __instance.Message(MessageHud.MessageType.Center, "$vg_msg_bell_vampire_refused");
            // Returning false with __result set to false skips the original method, so none of its
            // resource checks or messages run.
            __result = false;
            return false;
        }
    }
}
