// Stand-in for PlanBuild's tool: an item with a build table of its own whose pieces do the tool's work where they
// are placed (the terrain tools, the Objects tool's delete, the area removal of plans) and go at once.
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PlanBuild.Blueprints.Components;
using UnityEngine;

namespace PlanBuild.Blueprints
{
    public class ToolPiece : MonoBehaviour
    {
        internal const string ToolName = "PlanBuild_Tool";
        private static readonly string[] Tools = { "Level", "Raise", "Reset", "Paint", "DeleteObjects", "DeletePlans" };

        public string m_tool;
        public float m_radius = 4f;

        // The tool, cloned from the hammer with a build table of its own, and its pieces, once the game's prefabs exist.
        internal static void AddTool()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddTool;
            var tool = new CustomItem(ToolName, "Hammer", new ItemConfig { Name = "PlanBuild tool" });
            if (tool.ItemDrop == null) return;
            tool.ItemDrop.m_itemData.m_shared.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
            tool.ItemDrop.m_itemData.m_shared.m_buildPieces.name = "_PlanBuildPieceTable";
            ItemManager.Instance.AddItem(tool);
            foreach (string name in Tools)
            {
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("PlanBuild_" + name);
                prefab.AddComponent<Piece>().m_name = "PlanBuild " + name;
                prefab.AddComponent<ToolPiece>().m_tool = name;
                if (name == "DeleteObjects") prefab.AddComponent<DeleteObjectsComponent>();
                if (name == "DeletePlans") prefab.AddComponent<DeletePlansComponent>();
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig { PieceTable = ToolName }));
            }
        }

        // Placed by the local player: the tool's work is done where the piece stands, and the piece goes.
        private void Start()
        {
            Piece piece = GetComponent<Piece>();
            Player player = Player.m_localPlayer;
            if (piece == null || player == null || piece.GetCreator() != player.GetPlayerID()) return;
            Vector3 at = transform.position;
            switch (m_tool)
            {
                case "Level": TerrainTools.LevelTerrain(at, m_radius, false); break;
                case "Raise": TerrainTools.RaiseTerrain(at, m_radius, 1f); break;
                case "Reset": TerrainTools.ResetTerrain(at, m_radius); break;
                case "Paint": TerrainTools.PaintTerrain(at, m_radius, TerrainModifier.PaintType.Dirt); break;
                case "DeleteObjects": GetComponent<DeleteObjectsComponent>().OnPlacePiece(player, piece); break;
                case "DeletePlans": GetComponent<DeletePlansComponent>().DeletePlans(at, m_radius); break;
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
