// Stand-in for Jotunn's piece config: the name, description, icon, crafting station and requirements
// set on a custom piece, and the build table (e.g. "_HammerPieceTable") and category it is offered in
// (the category is kept; the game stand-in's pieces have none).
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Sets what needs no other registered object; the station and requirements are set at registration.</summary>
        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
        }
    }
}
