// Stand-in for Jotunn's requirement config: one ingredient of a recipe or piece (item prefab name,
// amount, extra amount per quality level, whether it comes back on deconstruction), turned into the
// game's Piece.Requirement against ObjectDB when the recipe or piece is registered.
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, or null when no item of that name exists in ObjectDB.</summary>
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = string.IsNullOrEmpty(Item) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] GetRequirements(RequirementConfig[] configs)
        {
            var list = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement != null) list.Add(requirement);
                else if (config != null) Main.Log.LogWarning("Requirement item " + config.Item + " not found");
            }
            return list.ToArray();
        }
    }
}
