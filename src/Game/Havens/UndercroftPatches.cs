using System.Collections.Generic;
using HarmonyLib;
using Vampirizm.Effects;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Havens
{
    /// <summary>P-VAMP-37 2.2: hides the croft pieces from a human's build menu; this hides, rather
    /// than blocks (UndercroftPlacePatch blocks).</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class UndercroftMenuPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance, Player player)
        {
            try
            {
                // Only the local player's menu is filtered.
                if (player == null || player != Player.m_localPlayer || __instance == null) return;
                bool vampire = VgState.IsVampire(player);
                __instance.m_availablePieces.RemoveWhere(p => p != null
                    && HavenRules.HideFromMenu(Utils.GetPrefabName(p.gameObject), vampire));
                foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
                    category?.RemoveAll(p => p != null
                        && HavenRules.HideFromMenu(Utils.GetPrefabName(p.gameObject), vampire));
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Havens: build menu filter failed: " + ex.Message); }
        }
    }

    /// <summary>P-VAMP-37 2.2: a human may not place a croft piece.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class UndercroftPlacePatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Other players and a null piece fall through to vanilla placement.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            if (HavenRules.MayBuild(Utils.GetPrefabName(piece.gameObject), VgState.IsVampire(__instance))) return true;
            __instance.Message(MessageHud.MessageType.Center, HavenText.HumanRefused);
            __result = false;
            return false;
        }
    }

    /// <summary>P-VAMP-37 2.3: no sun reaches the local vampire inside an undercroft interior.</summary>
    [HarmonyPatch(typeof(SunlightController), "Intensity")]
    internal static class UndercroftSunIntensityPatch
    {
        private static void Postfix(Player player, ref float __result)
        {
            if (__result <= 0f || player == null || player != Player.m_localPlayer) return;
            __result = HavenRules.SunIntensity(__result, HavenSense.LocalInside);
        }
    }

    /// <summary>P-VAMP-37 2.3: the local player counts as sheltered inside an undercroft interior.</summary>
    [HarmonyPatch(typeof(Player), "InShelter")]
    internal static class UndercroftShelterPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result || __instance == null || __instance != Player.m_localPlayer) return;
            __result = HavenRules.Sheltered(__result, HavenSense.LocalInside);
        }
    }

    /// <summary>P-VAMP-37 2.3: a bed inside an undercroft interior is never too exposed to sleep in.</summary>
    [HarmonyPatch(typeof(Bed), "CheckExposure")]
    internal static class UndercroftBedExposurePatch
    {
        private static bool Prefix(Player human, ref bool __result)
        {
            if (human == null || human != Player.m_localPlayer) return true;
            // A step across the edge just before lying down must not leave the old answer.
            HavenSense.RefreshLocalIfDue(human);
            if (!HavenRules.Sheltered(false, HavenSense.LocalInside)) return true;
            __result = true;
            return false;
        }
    }
}
