using HarmonyLib;
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using UnityEngine;
using Jotunn.Utils;
using ZaltaVel.Game;
using ZaltaVel.Game.Shared;
using ZaltaVel.Settlements.World;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Part43b1
{
    /// <summary>
    /// The 43b module: the layouts become world locations with NPC settlements in swamp,
    /// mountains and mistlands, with their settler NPCs.
    /// </summary>
    internal static class Module43b1
    {
        internal static void Bind(ConfigFile cfg)
        {
            BiomeSettlements43b.Bind(cfg);
        }

        /// <summary>Registration hooks for the settler NPCs and the locations.</summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnPrefabs;
            // This stays subscribed. RegisterLocations' own flag makes later calls do nothing once
            // registered.
            ZoneManager.OnVanillaLocationsAvailable += BiomeSettlements43b.RegisterLocations;
        }

        private static void OnPrefabs()
        {
            // One-shot: the settler prefabs are created only once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnPrefabs;
            BiomeSettlements43b.CreateSettlers();
        }

        internal static void Update() { }

        /// <summary>
        /// Never blocks damage.
        /// </summary>
        internal static bool AllowDamage(Character target, HitData hit) { return true; }

        /// <summary>The location placement patches.</summary>
        internal static readonly Type[] Patches = { typeof(HaveLocationInRangeGuard43b), typeof(GenerateLocationsOrder43b) };
    }
}
