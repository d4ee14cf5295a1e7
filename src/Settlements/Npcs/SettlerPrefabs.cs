using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>
    /// The settlement people (VS_Settler, VS_Seer, VS_Trader, VS_Raider: player bodies with a
    /// settler's parts) and the ground-levelling markers the layouts place (VS_Flatten...).
    /// The race and biome settlers are cloned from VS_Settler and VS_Seer afterwards.
    /// </summary>
    internal static class SettlerPrefabs
    {
        /// <summary>The stable hashes of every seer prefab, in the order of RaceLooks73.Seers.</summary>
        internal static readonly int[] SeerHashes = RaceLooks73.Seers.Select(s => s.GetStableHashCode()).ToArray();

        internal static bool IsSeerHash(int hash)
        {
            return Array.IndexOf(SeerHashes, hash) >= 0;
        }

        private static readonly string[] FlattenOps = { "VS_FlattenVillage", "VS_FlattenSteading" };

        private static bool _created;

        internal static void CreateAll()
        {
            if (_created) return;
            _created = true;
            Create("VS_Settler", "$vs_settler", Character.Faction.Dverger, true);
            Create(Answers44.SeerPrefab, "$vs_settler", Character.Faction.Dverger, true);
            Create(SettlerRules43b.TraderPrefab, "$vs_settler", Character.Faction.Dverger, false);
            Create("VS_Raider", "$vs_clan0", Character.Faction.ForestMonsters, false);
            foreach (string race in new[] { SettlerLooks72.RaceDvergar, SettlerLooks72.RaceTrenta, SettlerLooks72.RaceAlfar })
            {
                CloneRace(RaceLooks73.SettlerOf(race), "VS_Settler");
                CloneRace(RaceLooks73.SeerOf(race), Answers44.SeerPrefab);
            }
            RegisterFlattenOps();
        }

        private static void Create(string name, string token, Character.Faction faction, bool recruitable)
        {
            try
            {
                GameObject go = PlayerBody.Create(name, boss: false, faction: faction);
                Humanoid h = go.GetComponent<Humanoid>();
                if (h != null) h.m_name = token;
                if (recruitable)
                {
                    go.AddComponent<SettlerRecruitable>();
                    go.AddComponent<SettlerWork>();
                    go.AddComponent<SettlerChatter>();
                    go.AddComponent<SettlerHome>();
                }
                else if (name == "VS_Raider")
                {
                    go.AddComponent<RaiderDespawn>();
                }
                else
                {
                    go.AddComponent<SettlerHome>();
                    go.AddComponent<Trader>().m_name = token; // the store the trader patches work through
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Settlement NPC " + name + " not created: " + e.Message);
            }
        }

        /// <summary>A race settler or seer: a clone of the human one that RaceLook73Game dresses as the race its name gives.</summary>
        private static void CloneRace(string name, string source)
        {
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (go == null) return;
            go.AddComponent<RaceLook73Game>();
            PrefabManager.Instance.AddPrefab(go);
        }

        /// <summary>
        /// The levelling markers the village and steading layouts carry. Made once; called again
        /// whenever the item database is (re)built, so the scene holds them before a location is
        /// placed.
        /// </summary>
        internal static void RegisterFlattenOps()
        {
            foreach (string name in FlattenOps)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null) continue;
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, false);
                go.AddComponent<TerrainModifier>();
                PrefabManager.Instance.AddPrefab(go);
            }
        }
    }
}
