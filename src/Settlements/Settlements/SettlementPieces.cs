using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Raids;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// The settlement's own pieces: those the layouts place (the heart, the mead hall banner, the
    /// bounty board, the clanless camp's totem, the building site and its chest) and the player's
    /// banner, raised with the hammer. Each is a networked piece carrying the component its part of
    /// the module works through.
    /// </summary>
    internal static class SettlementPieces
    {
        private static bool _created;

        internal static void CreateAll()
        {
            if (_created) return;
            _created = true;
            Create("VS_VillageHeart", go => go.AddComponent<VillageHeart>());
            Create("VS_SettlementBanner", go => go.AddComponent<PlayerSettlement>(), new PieceConfig
            {
                Name = "$vs_banner",
                Description = "$vs_banner_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "FineWood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Coins", Amount = 20, Recover = true },
                },
            });
            Create("VS_HallBanner", go => go.AddComponent<MeadHallMarker>());
            Create("VS_BountyBoard", go => go.AddComponent<BountyBoard>());
            Create("VS_CampTotem", go =>
            {
                go.AddComponent<WearNTear>();
                go.AddComponent<CampTotem>();
            });
            Create("VS_BuildSite", go => go.AddComponent<ConstructionSite>());
            Create("VS_BuildChest", go =>
            {
                go.AddComponent<Container>();
                go.AddComponent<BuildChest>();
            });
        }

        /// <summary>With a piece config the piece goes to its build table, as the haven banner
        /// cloned from it does.</summary>
        private static void Create(string name, Action<GameObject> parts, PieceConfig hammer = null)
        {
            try
            {
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, true);
                go.AddComponent<Piece>().m_name = name;
                parts(go);
                if (hammer != null) VgRegister.AddPiece(new CustomPiece(go, false, hammer), "guard_stone");
                else PrefabManager.Instance.AddPrefab(go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Settlement piece " + name + " not created: " + e.Message);
            }
        }
    }
}
