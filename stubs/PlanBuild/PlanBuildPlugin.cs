// Stand-in for the PlanBuild mod's BepInEx plug-in (marcopogo.PlanBuild 0.20.0) and its settings: the server's
// permissions for its terrain tools and direct building, and the blueprint folders; it adds its tool and a plan prefab
// for each piece.
using BepInEx;
using BepInEx.Configuration;

namespace PlanBuild
{
    [BepInPlugin("marcopogo.PlanBuild", "PlanBuild", "0.20.0")]
    public class PlanBuildPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            PlanBuild.Config.Bind(Config);
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Blueprints.ToolPiece.AddTool;
            Jotunn.Managers.PieceManager.OnPiecesRegistered += AddPlans;
        }

        // A plan prefab "<piece>_planned" for every piece the game knows: a copy of the piece marked as planned.
        private static void AddPlans()
        {
            Jotunn.Managers.PieceManager.OnPiecesRegistered -= AddPlans;
            foreach (UnityEngine.GameObject piece in ZNetScene.instance.m_prefabs.ToArray())
            {
                if (piece == null || piece.GetComponent<Piece>() == null || piece.name.StartsWith("PlanBuild_")) continue;
                UnityEngine.GameObject plan = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(piece.name + "_planned", piece);
                plan.AddComponent<Blueprints.Components.PlanPiece>();
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(plan);
            }
        }
    }

    public static class Config
    {
        public static ConfigEntry<bool> AllowTerrainmodConfig;
        public static ConfigEntry<bool> AllowDirectBuildConfig;
        public static ConfigEntry<string> SaveDirectoryConfig;
        public static ConfigEntry<string> SearchDirectoryConfig;

        internal static void Bind(ConfigFile cfg)
        {
            AllowTerrainmodConfig = cfg.Bind("Server Settings", "Allow terrain tools", false, "Players who are not admins may use the terrain tools.");
            AllowDirectBuildConfig = cfg.Bind("Server Settings", "Allow direct build", false, "Players who are not admins may place a blueprint's pieces at once.");
            SaveDirectoryConfig = cfg.Bind("Directories", "Save directory", "BepInEx/config/PlanBuild/blueprints", "Where blueprints are saved.");
            SearchDirectoryConfig = cfg.Bind("Directories", "Search directory", ".", "Where blueprints are looked for as well.");
        }
    }
}
