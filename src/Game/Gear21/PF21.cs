/*
 * Groups the Gear21 features into three modules, F, P and U. Each module gives the Harmony patch
 * types to apply, plus Install and Reset entry points. Gear21Hooks holds the slots the modules
 * share. IsUnsealed answers false for every station until Module21P.Install points it at ForgesP.
 * RecipesApplied lets a module rerun work, such as extension costs, whenever recipes are
 * reapplied.
 */
using System;
using HarmonyLib;
using ZaltaVel.Logic;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.Gear21
{
    // §P-VAMP-21 hooks shared between the modules, exposed as settable slots.
    internal static class Gear21Hooks
    {
        /// <summary>
        /// Extensions21U.Install subscribes its ApplyCosts here.
        /// </summary>
        internal static event Action RecipesApplied;
        internal static void RaiseRecipesApplied()
        {
            var h = RecipesApplied;
            if (h == null) return;
            // Each handler is called separately, so one that throws is logged and the remaining
            // handlers still run.
            foreach (Action one in h.GetInvocationList())
            {
                try { one(); }
                catch (Exception e) { Plugin.Log.LogWarning("Gear: a RecipesApplied handler failed: " + e.Message); }
            }
        }
        /// <summary>
        /// Answers false for any station until Module21P.Install replaces it.
        /// </summary>
        internal static Func<CraftingStation, bool> IsUnsealed = _ => false;
    }

    // ── F: second forge ──────────────────────────────────────────────
    internal static class Module21F
    {
        /// <summary>
        /// Builds a new array on each read.
        /// </summary>
        internal static Type[] Patches => new[] {
            typeof(F.ForgeRecipeListPatch), typeof(F.ForgeHaveRequirementsPatch), typeof(F.ForgeUpdateRecipePatch),
            typeof(F.ForgeCraftPressedPatch), typeof(F.ForgeDoCraftingPatch),
            typeof(F.SecondForgeIconPatch), typeof(F.SecondForgeReportPatch)
        };

        internal static void Install()
        {
            F.ForgeUpgrade.Install();
            F.SecondForge.Install();
        }
        internal static void Reset()
        {
            F.ForgeUpgrade.Reset();
            F.SecondForge.Reset();
        }
    }

    // ── P: Blood Forge / Hunter Bench ────────────────────────────────
    internal static class Module21P
    {
        internal static Type[] Patches => new[] {
            typeof(P.ForgeP21MenuPatch), typeof(P.ForgeP21PlacePatch), typeof(P.ForgeP21UsePatch),
            typeof(P.ForgeP21SealPatch), typeof(P.ForgeP21HoverPatch)
        };

        /// <summary>
        /// The hook is assigned before ForgesP.Install runs, so IsUnsealed already points at
        /// ForgesP during that install.
        /// </summary>
        internal static void Install() { Gear21Hooks.IsUnsealed = P.ForgesP.IsUnsealed; P.ForgesP.Install(); }
        /// <summary>
        /// The P module has no state to reset here.
        /// </summary>
        internal static void Reset() { }
    }

    // ── U: station extensions ────────────────────────────────────────
    internal static class Module21U
    {
        internal static Type[] Patches => new[] { typeof(U.ExtensionMenuPatch21U), typeof(U.ExtensionPlacePatch21U) };

        internal static void Install() { U.Extensions21U.Install(); }
        /// <summary>
        /// Reset only clears the vanilla-recipe cache in Upgrades21U; the _registered flag in
        /// Extensions21U stays set.
        /// </summary>
        internal static void Reset() { U.Upgrades21U.Reset(); }
    }
}
