// Stand-in for Jotunn's custom item: a clone of a game item prefab under a new name, with its
// ItemDrop; an ItemConfig sets its name and description and makes its recipe at registration.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
        /// <summary>The GUID of the mod that added it (set when added).</summary>
        internal string ModGuid { get; set; }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig == null) return;
            itemConfig.Apply(ItemDrop.m_itemData.m_shared);
            if (itemConfig.HasRecipe)
                Recipe = new CustomRecipe(new RecipeConfig { Name = "Recipe_" + name, Item = name, CraftingStation = itemConfig.CraftingStation, Requirements = itemConfig.Requirements });
        }
    }
}
