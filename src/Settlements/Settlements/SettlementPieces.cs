using System;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Raids;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// The settlement's own pieces the layouts place: the heart, the player's banner, the mead
    /// hall banner, the bounty board, the clanless camp's totem, the building site and its chest.
    /// Each is a networked piece carrying the component its part of the module works through.
    /// </summary>
    internal static class SettlementPieces
    {
        private static bool _created;

        internal static void CreateAll()
        {
            if (_created) return;
            _created = true;
            Create("VS_VillageHeart", go => go.AddComponent<VillageHeart>());
            Create("VS_SettlementBanner", go => go.AddComponent<PlayerSettlement>());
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

        private static void Create(string name, Action<GameObject> parts)
        {
            try
            {
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, true);
                go.AddComponent<Piece>().m_name = name;
                parts(go);
                PrefabManager.Instance.AddPrefab(go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Settlement piece " + name + " not created: " + e.Message);
            }
        }
    }
}
