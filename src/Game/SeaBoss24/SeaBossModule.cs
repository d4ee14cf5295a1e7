using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game.SeaBoss24
{
    // the sea boss (P-VAMP-24 A7): its prefabs, its lair, its altar patches and its summon RPCs
    internal static class SeaBossModule
    {
        /// <summary>
        /// A patch class left out of this list is not applied. Each read builds a new array.
        /// </summary>
        internal static Type[] Patches => new[]
        {
            typeof(SeaAltarUseItemPatch), typeof(SeaAltarSpawnGatePatch), typeof(SeaAltarSpawnSpotPatch), typeof(SeaAltarHoverPatch),
        };

        internal static void Install(ConfigFile cfg)
        {
            PrefabManager.OnVanillaPrefabsAvailable += SeaBossPrefabs.Register;
            ZoneManager.OnVanillaLocationsAvailable += SeaBossLair.Register;
            // ApplyConfig runs once items are registered and again on every config change.
            ItemManager.OnItemsRegistered += SeaBossPrefabs.ApplyConfig;
            VgConfig24S.Changed += SeaBossPrefabs.ApplyConfig;
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc) { SeaBossNet.Register(rpc); }
        /// <summary>
        /// Cheap to call every tick, since CheckOnce returns early after it has run once for this
        /// world.
        /// </summary>
        internal static void ServerTick() { SeaBossLair.CheckOnce(); }

        internal static void Reset()
        {
            // a new world: the summon holds belong to the last one
            SeaBossNet.Reset();
            SeaBossLair.Reset();
        }
    }
}
