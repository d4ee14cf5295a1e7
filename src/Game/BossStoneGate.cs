using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// A soul-stained Forsaken may not make an offering at a boss stone. This check is shared by the
    /// item stand's interact patch and its use-item patch.
    /// </summary>
    internal static class BossStoneGate
    {
        /// <summary>True when an item stand's Odin gate must refuse: a boss stone, or one already
        /// lifted, with a soul-stained Forsaken standing at it. Outsiders are never blocked here.</summary>
        internal static bool Refuse(ItemStand stand, Humanoid user)
        {
            // A missing stand is never refused, so the game's own handling runs.
            if (stand == null) return false;
            // Only stands carrying a guardian power or sitting under a BossStone are gated; every
            // other item stand behaves normally.
            if (stand.m_guardianPower == null && stand.GetComponentInParent<BossStone>() == null) return false;
            // Only the local player who is a vampire is blocked; other players and non-player
            // humanoids pass.
            if (!(user is Player p) || p != Player.m_localPlayer || !VgState.IsVampire(p)) return false;

            p.Message(MessageHud.MessageType.Center, VgLang.T("$vg_msg_client_forsaken_turn"));
            return true;
        }
    }

    /// <summary>A soul-stained Forsaken cannot interact with a boss stone's item stand.</summary>
    [HarmonyPatch(typeof(ItemStand), "Interact")]
    internal static class BossStoneInteractPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
        {
            // Held interactions pass through; only the first press is checked, so the refusal
            // message is not repeated every frame of a hold.
            if (hold) return true;
            if (!BossStoneGate.Refuse(__instance, user)) return true;
            // Skipping the original with a false result means the interaction did nothing.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The same refusal for placing an item from the inventory, so neither route onto a boss stand
    /// is open.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    internal static class BossStoneUseItemPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, ref bool __result)
        {
            if (!BossStoneGate.Refuse(__instance, user)) return true;
            __result = true;          // handled: the item stays fully in the Forsaken's hand
            return false;
        }
    }

    /// <summary>
    /// Adds the extra drops for starred players to a character's drop list.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class StarredDropPatch
    {
        private static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            // A failure in the extra drops is logged and never stops the character's normal drops.
            // The list keeps whatever was added before the throw.
            try { VgBosses.AddStarredDrops(__instance, __result); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Starred drops failed: " + ex.Message); }
        }
    }

    /// <summary>Picking up an egg may break it; otherwise the normal pickup runs.</summary>
    [HarmonyPatch(typeof(ItemDrop), "Interact")]
    internal static class EggBreakPatch
    {
        /// <summary>
        /// Runs ahead of lower-priority prefixes on ItemDrop.Interact, so the break roll comes
        /// before them.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(ItemDrop __instance, Humanoid character, bool repeat, ref bool __result)
        {
            // Repeat interactions skip the roll, so one press rolls the break only once.
            if (repeat) return true;
            try
            {
                if (!VgBosses.TryBreakEgg(__instance, character)) return true;
                // A broken egg reports the interaction as handled and skips the normal pickup.
                __result = true;
                return false;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Egg break check failed: " + ex.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    internal static class EggHoverPatch
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Any failure leaves the game's own hover text unchanged.
            try { __result = __result + VgBosses.EggHoverSuffix(__instance); } catch { }
        }
    }

    /// <summary>
    /// Holy Water in a shrine can only be crafted by a player who is allowed to.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class ShrineWaterRecipePatch
    {
        private static bool Prefix(Player __instance, Recipe recipe, ref bool __result)
        {
            // Matched by recipe name; every other recipe is untouched.
            if (recipe == null || recipe.name != "Recipe_VG_HolyWater_Shrine") return true;
            if (VgBosses.ShrineWaterAllowed(__instance)) return true;
            // A false result makes the recipe unavailable to this player.
            __result = false;
            return false;
        }
    }
}
