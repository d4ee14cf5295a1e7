/*
 * Creates the sea boss, its summoning altar and a floor block at load time by cloning vanilla
 * prefabs through Jotunn's PrefabManager, then adds each to the prefab list. Register runs the
 * three builders in order, each inside its own try, so a failure in one only logs and the next
 * builder still runs. BuildAltar looks up the serpent prefab by name, so it relies on BuildSerpent
 * having run first. ApplyConfig can run later to push changed config values onto the registered
 * prefabs and onto live bosses and altars.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Health;

namespace ZaltaVel.Game.SeaBoss24
{
    // The sea-boss content, registered once at load time from vanilla prefabs:
    //   * VG_SeaSerpent - the renamed Serpent (Character.m_name "$vg_name_seaboss") carrying
    //     a VgBossMarker so the boss mechanics (torpor, drain, boss damage factor) apply.
    //   * VG_SeaAltar   - a black-marble block (blackmarble_2x2x1) with a vanilla OfferingBowl
    //     whose summon is the serpent.
    //   * VG_SeaIsletBlock - a persistent black-marble block.
    // Both marble prefabs keep a persistent ZNetView.
    internal static class SeaBossPrefabs
    {
        /// <summary>
        /// Set before the builders run, so a Register call that failed is never retried.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Names of the prefabs passed to AddPrefab, in build order; they are logged at the end of
        /// Register.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();

        internal const string NameToken = "$vg_name_seaboss";
        internal const string AltarNameToken = "$vg_name_sea_altar";

        internal static string SeaBossName
        {
            get { return "VG_SeaSerpent"; }
        }

        internal static string MarkerVanillaName
        {
            // Strips the "VG_" prefix, giving "SeaSerpent".
            get { return SeaBossName.Substring("VG_".Length); }
        }

        // Runs once; a later call does nothing.
        internal static void Register()
        {
            if (_done) { return; }
            _done = true;

            // Exceptions thrown by a builder, including its own "not found" exceptions, are logged
            // here and do not stop the builders after it.
            try { BuildSerpent(); }
            catch (Exception exception)
            {
                Plugin.Log.LogError("P-VAMP-24 A7: sea boss " + SeaBossName + " failed: " + exception);
            }
            try { BuildAltar(); }
            catch (Exception exception)
            {
                Plugin.Log.LogError("P-VAMP-24 A7: sea altar VG_SeaAltar failed: " + exception);
            }
            try { BuildFloorTile(); }
            catch (Exception exception)
            {
                Plugin.Log.LogError("P-VAMP-24 A7: lair floor tile VG_SeaIsletBlock failed: " + exception);
            }
            if (Registered.Count > 0)
            {
                Plugin.Log.LogInfo("P-VAMP-24 A7 sea boss prefabs registered: " + string.Join(", ", Registered.ToArray()));
            }
            // One health report when the boss or its altar is missing.
            if (PrefabManager.Instance.GetPrefab(SeaBossName) == null ||
                PrefabManager.Instance.GetPrefab("VG_SeaAltar") == null)
            {
                HealthHooks.Report("world", "P-VAMP-24 A7: the sea boss or its altar could not be built " +
                    "from vanilla prefabs (see the log); the Njord seat cannot be fought for.");
            }
        }

        private static void BuildSerpent()
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab("Serpent");
            if (vanilla == null) { throw new Exception("vanilla prefab Serpent not found"); }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(SeaBossName, vanilla);
            Character character = clone.GetComponent<Character>();
            if (character == null) { throw new Exception("Serpent has no Character"); }

            character.m_name = NameToken;
            // No global key is set when the renamed serpent dies.
            character.m_defeatSetGlobalKey = "";
            // The scale is floored at 0.1, so a configured 0 or a negative value becomes 0.1.
            clone.transform.localScale = Vector3.one * Mathf.Max(0.1f, VgConfig24S.SeaBossScale.Value);

            // An existing marker is reused if the prefab already has one; otherwise one is added.
            VgBossMarker marker = clone.GetComponent<VgBossMarker>() ?? clone.AddComponent<VgBossMarker>();
            marker.VanillaName = MarkerVanillaName;
            marker.BaseHealth = VgConfig24S.SeaBossBaseHealth.Value;
            marker.DefeatKey = "";
            marker.ApplyMultipliers = false;
            marker.DamageFactor = VgConfig24S.SeaBossDamageFactor.Value;
            if (clone.GetComponent<VgSeaSerpent>() == null) { clone.AddComponent<VgSeaSerpent>(); }

            // The serpent never flees, is never passive and sees at least 60 metres.
            MonsterAI ai = clone.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfNotAlerted = false;
                ai.m_aggravatable = false;
                ai.m_passiveAggresive = false;
                ai.m_sleeping = false;
                // The view range is raised to 60 only when it is lower; a larger vanilla value is
                // kept.
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 60f);
            }

            // The clone is added and listed before the name check below, so it stays registered
            // even when a mismatch is logged.
            PrefabManager.Instance.AddPrefab(clone);
            Registered.Add(clone.name);

            // The marker's clone name must match the prefab name, or torpor and drain
            // will not find the boss.
            if (marker.CloneName != clone.name)
            {
                Plugin.Log.LogError("P-VAMP-24 A7: marker clone name " + marker.CloneName +
                    " != prefab " + clone.name + "; torpor and drain will not find the seat.");
            }
        }

        // The altar is a black-marble block whose offering bowl summons the sea serpent
        // prefab once the configured offering is given.
        private static void BuildAltar()
        {
            // A null clone throws, and Register catches it. If BuildSerpent failed, the lookup of
            // the serpent prefab further down returns null and the bowl has nothing to summon.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("VG_SeaAltar", "blackmarble_2x2x1");
            if (clone == null) { throw new Exception("blackmarble_2x2x1 not found"); }

            // Removing WearNTear and Piece with DestroyImmediate, before AddPrefab, leaves a block
            // with no structural wear that is not a buildable piece.
            foreach (WearNTear wear in clone.GetComponentsInChildren<WearNTear>(true))
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }
            foreach (Piece piece in clone.GetComponentsInChildren<Piece>(true))
            {
                UnityEngine.Object.DestroyImmediate(piece);
            }

            OfferingBowl bowl = clone.AddComponent<OfferingBowl>();
            bowl.m_name = AltarNameToken;
            bowl.m_useItemText = "$vg_hover_altar_offer";
            // At least one offering item is always required.
            bowl.m_bossItems = Math.Max(1, VgConfig24S.SeaOfferingAmount.Value);
            // May be null when the configured item is unknown; OfferingDrop reports that case.
            bowl.m_bossItem = OfferingDrop();
            bowl.m_bossPrefab = PrefabManager.Instance.GetPrefab(SeaBossName);
            // The serpent appears 5 seconds after the offering, 0–1 m from the bowl, with no
            // height offset and no solid-ground check.
            bowl.m_spawnBossDelay = 5f;
            bowl.m_spawnBossMaxDistance = 1f;
            bowl.m_spawnBossMinDistance = 0f;
            bowl.m_enableSolidHeightCheck = false;
            bowl.m_spawnYOffset = 0f;
            bowl.m_alertOnSpawn = true;
            // The offering is taken from the player directly, not from item stands.
            bowl.m_useItemStands = false;
            clone.AddComponent<VgSeaAltar>();

            ZNetView view = clone.GetComponent<ZNetView>();
            // A persistent ZNetView keeps the block's object in the world save.
            if (view != null) { view.m_persistent = true; }

            PrefabManager.Instance.AddPrefab(clone);
            Registered.Add(clone.name);
        }

        // A persistent black-marble block with its wear and piece components removed.
        private static void BuildFloorTile()
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("VG_SeaIsletBlock", "blackmarble_2x2x1");
            if (clone == null) { throw new Exception("blackmarble_2x2x1 not found"); }

            foreach (WearNTear wear in clone.GetComponentsInChildren<WearNTear>(true))
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }
            foreach (Piece piece in clone.GetComponentsInChildren<Piece>(true))
            {
                UnityEngine.Object.DestroyImmediate(piece);
            }

            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null) { view.m_persistent = true; }

            PrefabManager.Instance.AddPrefab(clone);
            Registered.Add(clone.name);
        }

        private static ItemDrop OfferingDrop()
        {
            // A null config value is treated as empty and trimmed. ObjectDB is searched first when
            // it exists, then Jotunn's prefab list.
            string name = (VgConfig24S.SeaOfferingItem.Value ?? "").Trim();
            GameObject drop = string.IsNullOrEmpty(name)
                ? null
                : (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null)
                    ?? PrefabManager.Instance.GetPrefab(name);
            ItemDrop itemDrop = drop != null ? drop.GetComponent<ItemDrop>() : null;
            // Reported on every call that fails, so both at build time and on each ApplyConfig.
            if (itemDrop == null)
            {
                HealthHooks.Report("config",
                    "[SeaBoss] OfferingItem = '" + name + "' is not an item prefab; " +
                    "the sea altar takes no offering (it cannot summon).");
            }
            return itemDrop;
        }

        // Live apply. The marker values and the offering of the altar prefab and of every
        // live altar refresh in place.
        internal static void ApplyConfig()
        {
            // Everything runs in a single try, so an exception stops the remaining steps and is
            // logged as a warning.
            try
            {
                GameObject serpent = PrefabManager.Instance.GetPrefab(SeaBossName);
                VgBossMarker marker = serpent != null ? serpent.GetComponent<VgBossMarker>() : null;
                if (marker != null)
                {
                    // The prefab's marker affects serpents spawned later; live serpents below get
                    // only the damage factor, not the base health.
                    marker.BaseHealth = VgConfig24S.SeaBossBaseHealth.Value;
                    marker.DamageFactor = VgConfig24S.SeaBossDamageFactor.Value;
                }

                foreach (Character live in Character.GetAllCharacters())
                {
                    VgBossMarker liveMarker = VgBosses.Marker(live);
                    if (liveMarker != null && liveMarker.CloneName == SeaBossName)
                    {
                        liveMarker.DamageFactor = VgConfig24S.SeaBossDamageFactor.Value;
                    }
                }

                // The item and amount are resolved once and written to every bowl, including a
                // null item when the name did not resolve.
                ItemDrop drop = OfferingDrop();
                int amount = Math.Max(1, VgConfig24S.SeaOfferingAmount.Value);

                GameObject altarPrefab = PrefabManager.Instance.GetPrefab("VG_SeaAltar");
                var stocks = new List<OfferingBowl>();
                if (altarPrefab != null && altarPrefab.GetComponent<OfferingBowl>() != null)
                {
                    stocks.Add(altarPrefab.GetComponent<OfferingBowl>());
                }
                // Live altars are added after the prefab's bowl; entries that are null or have no
                // bowl are skipped.
                foreach (VgSeaAltar altar in VgSeaAltar.Live)
                {
                    if (altar != null && altar.Bowl != null) { stocks.Add(altar.Bowl); }
                }
                foreach (OfferingBowl bowl in stocks)
                {
                    bowl.m_bossItem = drop;
                    bowl.m_bossItems = amount;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("P-VAMP-24 A7: [SeaBoss] not applied: " + exception.Message);
            }
        }
    }
}
