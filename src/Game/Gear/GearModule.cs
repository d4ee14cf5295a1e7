/*
 * Wires the gear feature into the game. Install registers the items and hooks, while optional
 * third-party effects are tried separately and only warn on failure. Patches lists the Harmony
 * patch classes the caller applies, and the client update and reset forward to GearClient. The
 * patches scale armour and damage by gear factors. They filter the crafting list and requirement
 * checks for the local player and require a nearby altar for forge recipes. They hide, refuse
 * placement of and refuse use of the two crafting pieces according to the rules and the player's
 * vampire state.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear
{
    /// <summary>Gear: the clone pieces, their recipes and their effects, wired in.</summary>
    internal static class GearModule
    {
        /// <summary>
        /// A patch class must be listed here to be applied through this module; a new array is
        /// built on each read.
        /// </summary>
        internal static System.Type[] Patches
        {
            get
            {
                return new System.Type[]
                {
                    typeof(GearArmorPatch), typeof(GearDamagePatch),
                    typeof(GearRecipeListPatch), typeof(GearHaveRequirementsPatch),
                    typeof(HunterBenchMenuPatch), typeof(HunterBenchPlacePatch),
                    typeof(HunterBenchUsePatch),
                    typeof(EpicBloodHitPatch36), typeof(EpicBloodHealPatch36),
                    typeof(EpicBloodUseHealthPatch36),
                    typeof(HunterWeaponNpcPatch39)
                };
            }
        }

        internal static void Install()
        {
            GearItems.Install();
            // Kept in its own try so a failure there does not stop the rest of the gear setup.
            try
            {
                GearEpicLootGame.Install();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: Epic Loot effects not registered: " + e.Message);
            }
        }

        internal static void ClientUpdate(Player p)
        {
            GearClient.Update(p);
        }

        internal static void Reset()
        {
            GearClient.Reset();
        }
    }

    /// <summary>The armour of a gear piece, scaled by its gear factor.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor",
        new[] { typeof(int), typeof(float) })]
    internal static class GearArmorPatch
    {
        // A factor of exactly 1 leaves the result untouched; otherwise e.g. 20 armour with factor
        // 1.5 becomes 30.
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float f = GearClient.ArmorFactor(__instance);
            if (f != 1f)
            {
                __result = __result * f;
            }
        }
    }

    /// <summary>The damage of a gear weapon, scaled by its gear factor.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage",
        new[] { typeof(int), typeof(float) })]
    internal static class GearDamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance,
            ref HitData.DamageTypes __result)
        {
            float f = GearClient.WeaponFactor(__instance);
            if (f != 1f)
            {
                // Modify scales every damage type in the struct by the same factor.
                __result.Modify(f);
            }
        }
    }

    /// <summary>The crafting list keeps only the gear recipes the local player may craft.</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class GearRecipeListPatch
    {
        /// <summary>
        /// Earliest time the too-weak message may show again, limiting it to once per 30 seconds.
        /// </summary>
        private static float _nextMessage;

        /// <summary>
        /// Edits the recipe list in place before the original method builds the UI from it.
        /// </summary>
        private static void Prefix(System.Collections.Generic.List<Recipe> __0)
        {
            try
            {
                if (__0 == null || Player.m_localPlayer == null)
                {
                    return;
                }
                bool tooWeak = false;
                __0.RemoveAll(delegate (Recipe r)
                {
                    GearCraftCheck c = GearClient.CraftCheck(r);
                    if (c == GearCraftCheck.GenerationTooWeak)
                    {
                        tooWeak = true;
                    }
                    // Only Ok and NotGear survive, so non-gear recipes are never removed.
                    return c != GearCraftCheck.Ok && c != GearCraftCheck.NotGear;
                });
                if (tooWeak && Time.time >= _nextMessage)
                {
                    _nextMessage = Time.time + 30f;
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        "$vg_msg_gear_generationtooweak");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: recipe list filter failed: " + e.Message);
            }
        }
    }

    /// <summary>A gear recipe the local player may not craft, or a forge recipe without a blood altar nearby, is unavailable.</summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements",
        new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class GearHaveRequirementsPatch
    {
        // Can only turn a true result into false, and only for the local player.
        private static void Postfix(Player __instance, Recipe __0, ref bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (!GearClient.MayCraft(__0))
            {
                __result = false;
                return;
            }

            CraftingStation forge = __instance.GetCurrentCraftingStation();
            // Applies only when both the current station and the recipe's station are the blood
            // forge, and then uses the cached altar check.
            if (forge != null && forge.m_name == "$vg_piece_bloodforge"
                && __0 != null && __0.m_craftingStation != null
                && __0.m_craftingStation.m_name == "$vg_piece_bloodforge"
                && !GearItems.AltarNearCached(forge))
            {
                __result = false;
            }
        }

        private static bool SignatureCheck(Player p, Recipe r)
        {
            return p.HaveRequirements(r, false, 1, 1);
        }
    }

    /// <summary>Hides the crafting pieces from the build menu where the rules say so.</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class HunterBenchMenuPatch
    {
        /// <summary>
        /// Runs after other postfixes, so pieces they add back are filtered as well.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance, Player player)
        {
            try
            {
                if (player == null || player != Player.m_localPlayer || __instance == null)
                {
                    return;
                }

                bool vampire = VgState.IsVampire(player);
                // Both the flat set and every category list are filtered, since the menu reads
                // pieces from each.
                __instance.m_availablePieces.RemoveWhere(delegate (Piece p)
                {
                    return p != null && GearRules.HideBenchFromMenu(
                        Utils.GetPrefabName(p.gameObject), vampire);
                });
                foreach (System.Collections.Generic.List<Piece> col in __instance.m_availablePiecesByCategory)
                {
                    if (col != null)
                    {
                        col.RemoveAll(delegate (Piece p)
                        {
                            return p != null && GearRules.HideBenchFromMenu(
                                Utils.GetPrefabName(p.gameObject), vampire);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: build menu filter failed: " + e.Message);
            }
        }
    }

    /// <summary>Refuses placing a crafting piece the local player may not build.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class HunterBenchPlacePatch
    {
        /// <summary>
        /// Returning false skips the original placement, and the false result reports that
        /// placement failed.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null)
            {
                return true;
            }
            string prefab = Utils.GetPrefabName(piece.gameObject);
            bool ok = GearRules.MayBuildBench(prefab, VgState.IsVampire(__instance));
            if (!ok)
            {
                // The message token depends on which crafting piece was refused.
                __instance.Message(MessageHud.MessageType.Center,
                    prefab == "VG_BloodForge"
                        ? "$vg_msg_forge_refusedbuild" : "$vg_msg_bench_refusedbuild");
                __result = false;
            }
            return ok;
        }
    }

    /// <summary>Refuses opening the blood forge or the hunters' bench to a player who may not use it.</summary>
    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class HunterBenchUsePatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid __0, bool __1, ref bool __result)
        {
            // A null station or a true second flag lets the original run unchanged.
            if (__instance == null || __1)
            {
                return true;
            }

            if (__instance.m_name == "$vg_piece_bloodforge")
            {
                Player fp = __0 as Player;
                if (fp == null || fp != Player.m_localPlayer)
                {
                    return true;
                }
                // Fresh altar search at the moment of use.
                GearItems.ForgetAltarCache();
                // NoAltar shows the altar message; any other refusal shows the generic forge
                // refusal.
                ForgeUse use = GearRules.MayUseForge(
                    VgState.IsVampire(fp), GearItems.AltarNearCached(__instance));
                if (use != ForgeUse.Ok)
                {
                    fp.Message(MessageHud.MessageType.Center,
                        use == ForgeUse.NoAltar
                            ? "$vg_msg_forge_noaltar" : "$vg_msg_forge_refuseduse");
                    __result = false;
                    return false;
                }
                return true;
            }

            // Stations other than the two crafting pieces pass through untouched.
            if (__instance.m_name != "$vg_piece_hunterbench")
            {
                return true;
            }

            Player hp = __0 as Player;
            if (hp == null || hp != Player.m_localPlayer)
            {
                return true;
            }
            if (!GearRules.MayUseBench(VgState.IsVampire(hp)))
            {
                hp.Message(MessageHud.MessageType.Center, "$vg_msg_bench_refuseduse");
                __result = false;
                return false;
            }
            return true;
        }
    }
}
