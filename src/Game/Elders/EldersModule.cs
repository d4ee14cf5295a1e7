/*
 * Hooks Elder setup into Jotunn's prefab, location and item events and into config changes, and
 * exposes the patch types, RPC registration and lifecycle hooks that the host calls.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game.Elders {
  internal static class EldersModule {
    /// <summary>
    /// A new array is built on each read.
    /// </summary>
    internal static System.Type[] Patches => new[] { typeof(ElderAltarUseItemPatch), typeof(ElderAltarHoverPatch),
      typeof(ElderPhaseDamagePatch), typeof(ElderAltarSpawnGatePatch),
      typeof(CitadelSpawnerSwapPatch38), typeof(CitadelAreaSwapPatch38), typeof(CitadelPlacedSwapPatch38) };

    internal static void Install(ConfigFile cfg) {
      // Prefabs are registered when vanilla prefabs are available, lairs when locations are
      // available, and config values are applied once items are registered.
      PrefabManager.OnVanillaPrefabsAvailable += ElderPrefabs.Register;
      ZoneManager.OnVanillaLocationsAvailable += ElderLairs.Register;
      Jotunn.Managers.ItemManager.OnItemsRegistered += ElderPrefabs.ApplyConfig;
      // Only changes in the Elders section trigger ApplyConfig, while a full reload always does.
      cfg.SettingChanged += (_, e) => {
        if (e?.ChangedSetting?.Definition?.Section == "Elders") ElderPrefabs.ApplyConfig();
      };
      cfg.ConfigReloaded += (_, __) => ElderPrefabs.ApplyConfig();
    }

    internal static void RegisterRpcs(ZRoutedRpc rpc) {
      ElderAltarNet.Register(rpc);
      VgBosses.RegisterEggRpcs(rpc);
    }

    internal static void ClientUpdate(Player p) { }
    internal static void ServerTick() => ElderLairs.LogPositionsOnce();
    internal static void OnGUI() { }
    /// <summary>
    /// Clears the lair, altar network, egg and citadel creature state together.
    /// </summary>
    internal static void Reset() { ElderLairs.Reset(); ElderAltarNet.Reset(); VgBosses.ResetEggs(); CitadelCreatures38Game.Reset(); }
  }
}
