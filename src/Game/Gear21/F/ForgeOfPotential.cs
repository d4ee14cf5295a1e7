using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear21.F
{
    /// <summary>
    /// Forge of Potential: at a forge, the recipe list keeps only our gear.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    internal static class ForgeRecipeListPatch
    {
        // Prefix: drop every recipe that is not our gear before the list is built.
        private static void Prefix(List<Recipe> __0)
        {
            try
            {
                // Away from a forge, the list passes through untouched.
                if (__0 == null || !ForgeUpgrade.AtForge(Player.m_localPlayer, out _)) return;
                // Filtering happens in place on the list the original then builds from, using the
                // cached predicate.
                __0.RemoveAll(ForgeRecipeCache.IsNotOurGear);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forge of Potential: recipe list filter failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// At a forge, requirements are decided by our upgrade evaluation; recipes
    /// that are not our gear never qualify.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class ForgeHaveRequirementsPatch
    {
        private static void Postfix(Player __instance, Recipe __0, bool __1, int __2, ref bool __result)
        {
            try
            {
                // When the bool argument is true, or the caller is not the local player, the
                // vanilla result stands.
                if (__1 || __instance == null || __instance != Player.m_localPlayer) return;
                if (!ForgeUpgrade.AtForge(__instance, out CraftingStation st)) return;
                // Recipes that are not this mod's gear never qualify at a forge.
                if (ForgeRecipeCache.OurGear(__0) == null) { __result = false; return; }
                // Evaluate gets one less than the quality argument. An argument of 3 is evaluated
                // as 2, the level UpdateRecipe and OnCraftPressed pass for an item whose m_quality
                // is 2.
                __result = ForgeUpgrade.Evaluate(__instance, st, __0, __2 - 1).Ok;
            }
            catch (Exception e)
            {
                // Any failure makes the recipe unavailable.
                __result = false;
                Plugin.Log.LogWarning("Forge of Potential: requirement check failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// At a forge, the selected recipe's panel shows our upgrade cost in the
    /// requirement rows, the plan text in the type line, and the craft button
    /// is gated by the plan (with the plan text as tooltip when refused).
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    internal static class ForgeUpdateRecipePatch
    {
        private static void Postfix(InventoryGui __instance, Player player)
        {
            try
            {
                if (player == null || player != Player.m_localPlayer) return;
                if (!ForgeUpgrade.AtForge(player, out CraftingStation st)) return;
                InventoryGui.RecipeDataPair sel = __instance.m_selectedRecipe;
                Recipe r = sel.Recipe;
                ItemDrop.ItemData item = sel.ItemData;
                // With no recipe or item selected, the vanilla panel stays as it is.
                if (r == null || item == null) return;

                ForgeUpgrade.Plan plan = ForgeUpgrade.Evaluate(player, st, r, item.m_quality);

                ShowCost(__instance, player, plan);
                if (__instance.m_itemCraftType != null)
                {
                    __instance.m_itemCraftType.gameObject.SetActive(true);
                    __instance.m_itemCraftType.text = VgText.Resolve(plan.Text);
                }
                if (__instance.m_craftButton != null)
                {
                    __instance.m_craftButton.interactable = plan.Ok;
                    UITooltip tip = __instance.m_craftButton.GetComponent<UITooltip>();
                    // The tooltip is cleared when the plan is affordable, so a stale refusal text
                    // does not linger.
                    if (tip != null) tip.m_text = plan.Ok ? "" : VgText.Resolve(plan.Text);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forge of Potential: panel update failed: " + e.Message);
            }
        }

        // Cost lines through the panel's requirement rows, using pooled
        // Requirement objects; unused rows are hidden.
        private static readonly List<Piece.Requirement> Shown = new List<Piece.Requirement>();
        /// <summary>
        /// Pooled entries are reused on every call, so Shown holds objects that the next call
        /// overwrites.
        /// </summary>
        private static readonly List<Piece.Requirement> Pool = new List<Piece.Requirement>();
        private static void ShowCost(InventoryGui gui, Player player, ForgeUpgrade.Plan plan)
        {
            GameObject[] rows = gui.m_recipeRequirementList;
            if (rows == null || rows.Length == 0) return;
            Shown.Clear();
            int used = 0;
            foreach (ForgeCostLine line in plan.Cost)
            {
                ItemDrop drop = ForgeUpgrade.Drop(line.Prefab);
                // Cost lines whose item prefab is not found are not shown.
                if (drop == null) continue;
                if (used == Pool.Count) Pool.Add(new Piece.Requirement());
                Piece.Requirement req = Pool[used++];
                req.m_resItem = drop;
                req.m_amount = line.Amount;
                req.m_amountPerLevel = 0;
                // Every field is reset because a pooled entry still carries values from an earlier
                // line.
                req.m_recover = false;
                req.m_extraAmountOnlyOneIngredient = 0;
                req.m_upgraderResource = false;
                Shown.Add(req);
            }
            // When there are more cost lines than rows, pages of rows rotate once per second.
            int start = 0;
            if (Shown.Count > rows.Length)
            {
                int windows = (int)Mathf.Ceil(Shown.Count / (float)rows.Length);
                start = ((int)Time.fixedTime % windows) * rows.Length;
            }
            int i = 0;
            for (int k = start; k < Shown.Count && i < rows.Length; k++)
            {
                // The row index advances only when SetupRequirement reports the row as used.
                if (InventoryGui.SetupRequirement(rows[i].transform, Shown[k], player, true, 1, 1)) i++;
            }
            for (; i < rows.Length; i++) InventoryGui.HideRequirement(rows[i].transform);
        }
    }

    /// <summary>
    /// At a forge, pressing craft checks the selection is our gear and the
    /// plan is affordable, then sets the vanilla craft state directly and
    /// plays the vibration and craft effects; the vanilla body is skipped.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    internal static class ForgeCraftPressedPatch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || !ForgeUpgrade.AtForge(player, out CraftingStation st)) return true;
                InventoryGui.RecipeDataPair sel = __instance.m_selectedRecipe;
                if (sel.Recipe == null) return true; // vanilla's own early out
                ItemDrop.ItemData target = sel.ItemData;
                // A missing target or a recipe that is not this mod's gear is refused, and the
                // vanilla body is skipped.
                if (target == null || ForgeRecipeCache.OurGear(sel.Recipe) == null)
                {
                    player.Message(MessageHud.MessageType.Center, "$vg_msg_upgrade_notourgear");
                    return false;
                }
                ForgeUpgrade.Plan pre = ForgeUpgrade.Evaluate(player, st, sel.Recipe, target.m_quality);
                if (!pre.Ok)
                {
                    player.Message(MessageHud.MessageType.Center, pre.Text);
                    return false;
                }
                // This guards the fixed index 3.
                if (__instance.m_uiGroups != null && __instance.m_uiGroups.Length > 3)
                    __instance.SetActiveGroup(__instance.m_uiGroups[3], true);

                // Craft state written directly; DoCrafting picks it up when the timer ends.
                __instance.m_craftRecipe = sel.Recipe;
                __instance.m_craftUpgradeItem = target;
                __instance.m_craftVariant = target.m_variant;
                __instance.m_multiCrafting = false;
                __instance.m_touchMultiCrafting = false;
                // The timer starts from zero for this craft.
                __instance.m_craftTimer = 0f;
                try
                {
                    // Each effect has its own try so that a failure there does not undo the craft
                    // state already set.
                    if (__instance.CraftingVibration != null)
                        UnityEngine.Object.Instantiate(__instance.CraftingVibration);
                }
                catch { }
                try
                {
                    st.m_craftItemEffects?.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default);
                }
                catch { }

                // The vanilla body is always skipped here, including on success.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forge of Potential: could not start the upgrade: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// At a forge, the finished craft performs our upgrade instead of the
    /// vanilla crafting, then refreshes the crafting panel.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class ForgeDoCraftingPatch
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                // Away from a forge, vanilla crafting runs.
                if (player == null || !ForgeUpgrade.AtForge(player, out _)) return true;
                ForgeUpgrade.Upgrade(__instance, player);
                // A failed panel refresh is ignored, since the upgrade has already been done.
                try { __instance.UpdateCraftingPanel(false); } catch { }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forge of Potential: upgrade failed: " + e.Message);
            }
            // This is also reached after an exception, so the vanilla body never runs once this
            // prefix has thrown.
            return false;
        }
    }

    /// <summary>Second forge: minimap icon added when the minimap starts.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
    internal static class SecondForgeIconPatch
    {
        private static void Postfix(Minimap __instance) { SecondForge.AddIcon(__instance); }
    }

    /// <summary>Second forge: report tick on each zone system update.</summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    internal static class SecondForgeReportPatch
    {
        private static void Postfix(ZoneSystem __instance) { SecondForge.ReportTick(__instance); }
    }

    /// <summary>
    /// Caches ForgeUpgrade.OurGear per recipe instance (checked against the
    /// recipe's item instance); the cache is cleared when it grows past 8192 entries.
    /// </summary>
    internal static class ForgeRecipeCache
    {
        private struct Entry { public int ItemId; public GearDef Def; }
        private static readonly Dictionary<int, Entry> ByRecipe = new Dictionary<int, Entry>();
        /// <summary>
        /// The predicate is stored once, so the RemoveAll in UpdateRecipeList allocates no new
        /// delegate on each call.
        /// </summary>
        internal static readonly Predicate<Recipe> IsNotOurGear = delegate (Recipe r) { return OurGear(r) == null; };

        internal static GearDef OurGear(Recipe r)
        {
            if (r == null || r.m_item == null) return null;
            int rid = r.GetInstanceID(), iid = r.m_item.GetInstanceID();
            // A hit requires the same item instance, so a recipe whose m_item changed is evaluated
            // again.
            if (ByRecipe.TryGetValue(rid, out Entry e) && e.ItemId == iid) return e.Def;
            GearDef d = ForgeUpgrade.OurGear(r);
            // The whole cache is dropped at once rather than evicting single entries.
            if (ByRecipe.Count > 8192) ByRecipe.Clear();
            // Null results are cached too, so recipes that are not this mod's gear are not
            // evaluated again.
            ByRecipe[rid] = new Entry { ItemId = iid, Def = d };
            return d;
        }
    }
}
