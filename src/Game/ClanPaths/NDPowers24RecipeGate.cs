using System;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.ClanPaths
{
    /// <summary>
    /// When NorseDemigods is installed, its admin runestone's recipe is disabled in the ObjectDB,
    /// so the runestone cannot be crafted from the menu. When NorseDemigods is absent nothing
    /// is touched.
    /// P-VAMP-24, defect 1.
    /// </summary>
    internal static class NdRunestoneRecipeGate
    {
        static ObjectDB _hiddenFor;
        static ObjectDB _warnedFor;

        /// <summary>
        /// Jötunn registers custom recipes into the ObjectDB when items are registered, so the
        /// filter runs again once that has happened.
        /// </summary>
        internal static void Install()
        {
            if (!RunestoneRules.Hide(NdInterop.Installed))
            {
                return;
            }
            // Recipes that Jötunn registers later are filtered on this event; Apply checks again
            // whether hiding applies.
            ItemManager.OnItemsRegistered += () => Apply("OnItemsRegistered");
        }

        internal static void Apply(string trigger)
        {
            try
            {
                if (!RunestoneRules.Hide(NdInterop.Installed))
                {
                    return;
                }
                var odb = ObjectDB.instance;
                if (odb == null || odb.m_recipes == null)
                {
                    return;
                }
                var found = 0;
                string first = null;
                foreach (var recipe in odb.m_recipes)
                {
                    if (recipe == null || recipe.m_item == null)
                    {
                        continue;
                    }
                    string name = null;
                    try
                    {
                        name = recipe.m_item.m_itemData?.m_shared?.m_name;
                    }
                    catch
                    {
                        // an unreadable item name: skip this recipe
                    }
                    // Matched on the item's shared name token, not the prefab name.
                    if (RunestoneRules.IsRunestoneRecipe(name, "$item_demigodrunestone"))
                    {
                        recipe.m_enabled = RunestoneRules.RecipeEnabled(true, recipe.m_enabled);
                        // Only the first match's name is kept for the log; the count reports the
                        // rest.
                        first = first ?? recipe.m_item.gameObject?.name ?? recipe.m_item.name;
                        found++;
                    }
                }
                if (found > 0)
                {
                    // Logged once per ObjectDB instance; a new ObjectDB is logged again, and the
                    // filter still runs on every trigger.
                    if (!ReferenceEquals(_hiddenFor, odb))
                    {
                        _hiddenFor = odb;
                        Plugin.Log.LogInfo($"NorseDemigods: runestone recipe hidden ({first}"
                            + (found > 1 ? $", {found} recipes" : "") + $"; {trigger}).");
                    }
                }
                else if (trigger == "ObjectDB.CopyOtherDB" || trigger == "OnItemsRegistered")
                {
                    // Awake has no reason to have registered recipes yet; any later pass is a real miss.
                    if (!ReferenceEquals(_warnedFor, odb) && !ReferenceEquals(_hiddenFor, odb))
                    {
                        if (trigger == "OnItemsRegistered")
                        {
                            // Remembered only for the warning, so the info line after CopyOtherDB
                            // does not stop a later warning.
                            _warnedFor = odb;
                            Plugin.Log.LogWarning($"NorseDemigods is installed but no recipe for $item_demigodrunestone" +
                                $" was found in the ObjectDB ({odb.m_recipes.Count} recipes; {trigger}); the runestone may still be craftable (its menu stays refused).");
                        }
                        else
                        {
                            Plugin.Log.LogInfo($"NorseDemigods is installed but no recipe for $item_demigodrunestone was found " +
                                $"in the ObjectDB ({odb.m_recipes.Count} recipes; {trigger}); checked again when Jötunn has registered its items.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"NorseDemigods runestone recipe gate failed ({trigger}): " + ex.Message);
            }
        }

        internal static void Reset()
        {
            // Forgets both ObjectDBs so the next one found is logged again.
            _hiddenFor = null;
            _warnedFor = null;
        }
    }

    /// <summary>Filters the recipes once ObjectDB.Awake has run.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyAfter("NorseDemigods")]
    internal static class NdRunestoneRecipeAwakePatch
    {
        static bool Prepare() => RunestoneRules.Hide(NdInterop.Installed);

        /// <summary>
        /// Runs after NorseDemigods's own patch and last among postfixes, so its recipes are
        /// already in the list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix() => NdRunestoneRecipeGate.Apply("ObjectDB.Awake");
    }

    /// <summary>Mod-copied ObjectDBs get the same filter when they are handed the recipe lists.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    [HarmonyAfter("NorseDemigods")]
    internal static class NdRunestoneRecipeCopyPatch
    {
        static bool Prepare() => RunestoneRules.Hide(NdInterop.Installed);

        [HarmonyPriority(Priority.Last)]
        static void Postfix() => NdRunestoneRecipeGate.Apply("ObjectDB.CopyOtherDB");
    }
}
