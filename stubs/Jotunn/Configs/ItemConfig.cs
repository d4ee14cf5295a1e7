// Stand-in for Jotunn's item config: the display name and description set on a custom item, and the
// recipe (crafting station and requirements) made for it when items are registered.
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(ItemDrop.ItemData.SharedData shared)
        {
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
        }

        /// <summary>Whether the item gets a recipe: a station or at least one requirement was given.</summary>
        internal bool HasRecipe { get { return !string.IsNullOrEmpty(CraftingStation) || (Requirements != null && Requirements.Length > 0); } }
    }
}
