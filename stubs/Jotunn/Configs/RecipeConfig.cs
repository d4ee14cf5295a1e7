// Stand-in for Jotunn's recipe config: a recipe by name for an item prefab (amount, crafting station
// and requirements), turned into the game's Recipe when items are registered.
using UnityEngine;

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal Recipe GetRecipe()
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Item) : null;
            recipe.m_item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            recipe.m_amount = Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = Managers.PrefabManager.FindCraftingStation(CraftingStation);
            recipe.m_resources = RequirementConfig.GetRequirements(Requirements);
            return recipe;
        }
    }
}
