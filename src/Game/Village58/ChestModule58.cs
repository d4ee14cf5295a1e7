/*
 * Clones the wooden chest into a loot chest prefab and stops that chest from taking damage while
 * its stored guard state refuses it. ChestModule58.Install subscribes CreateChest to the
 * vanilla-prefabs event, and CreateChest builds the clone once, only when Settlements are active.
 * ChestGuard58Game reads the chest's ZDO and decides whether a hit is refused. The two Harmony
 * prefixes use that decision to skip WearNTear.Damage and WearNTear.RPC_Damage. Both patches apply
 * only if Settlements are active when patching runs.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ZaltaVel.Logic.Village58;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game.Village58
{
    // The loot chest: a clone of the wooden chest, registered only while Settlements are on.
    internal static class ChestModule58
    {
        /// <summary>
        /// The Harmony patches for this chest, kept as one array so they are applied together.
        /// </summary>
        internal static readonly Type[] Patches =
        {
            typeof(LootChestHitPatch58),
            typeof(LootChestRpcDamagePatch58),
        };

        /// <summary>
        /// Set before the clone is tried, so a failed attempt is not repeated within the session.
        /// </summary>
        private static bool _created;

        internal static void Install()
        {
            // Cloning needs piece_chest_wood, which only exists once vanilla prefabs are loaded;
            // the handler removes itself on its first run.
            PrefabManager.OnVanillaPrefabsAvailable += CreateChest;
        }

        private static void CreateChest()
        {
            // Unsubscribes first, so a later firing of the event does not run this again, even if
            // Settlements were off this time.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateChest;
            if (_created || !SettlementsModule43.Active) return;
            _created = true;
            try
            {
                // The clone keeps the wooden chest's components, so the Container, Piece and
                // WearNTear lookups below normally find them; each is still null-checked.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    "VG_LootChest58", "piece_chest_wood");
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Could not create VG_LootChest58: piece_chest_wood not found.");
                    return;
                }
                Container container = prefab.GetComponent<Container>();
                if (container != null) container.m_name = "$vg_l58chest_name";
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = "$vg_l58chest_name";
                    // Players cannot deconstruct it with the hammer, and the empty resource list
                    // means nothing would be refunded anyway.
                    piece.m_canBeRemoved = false;
                    // Not a building: no resources.
                    piece.m_resources = new Piece.Requirement[0];
                }
                WearNTear wnt = prefab.GetComponent<WearNTear>();
                if (wnt != null)
                    wnt.m_noRoofWear = false;
                // Registers the clone with Jotunn, so it is in the prefab tables when the world
                // spawns objects.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
                Plugin.Log.LogInfo("P-VAMP-58: VG_LootChest58 registered (<- piece_chest_wood).");
            }
            catch (Exception ex) { Plugin.Log.LogError("Could not create VG_LootChest58: " + ex.Message); }
        }
    }

    internal static class ChestGuard58Game
    {
        /// <summary>
        /// Stable hashes are used because ZDO prefab ids and ZDO keys are stored as ints.
        /// </summary>
        private static readonly int ChestHash =
            StringExtensionMethods.GetStableHashCode("VG_LootChest58");
        private static readonly int LootHash =
            StringExtensionMethods.GetStableHashCode("vg_l57_chest");
        private static readonly int GuardHash =
            StringExtensionMethods.GetStableHashCode("vg_l58chest_guard");
        /// <summary>
        /// Time.time before which no further refusal message is shown to the local player.
        /// </summary>
        private static float _nextMessage;

        /// <summary>
        /// Refuses only when the object is a VG_LootChest58 and its ZDO carries the vg_l57_chest
        /// flag, and the stored guard value does not map to Open. Any missing view, invalid view or
        /// missing ZDO counts as not refused. A missing guard value is read as 1 before it goes
        /// through FromStored.
        /// </summary>
        internal static bool Refused(WearNTear w, out ChestGuardVerdict58 verdict)
        {
            verdict = ChestGuardVerdict58.Open;
            ZNetView view = w != null ? w.m_nview : null;
            if (view == null || !view.IsValid()) return false;
            ZDO z = view.GetZDO();
            if (z == null || z.GetPrefab() != ChestHash || !z.GetBool(LootHash, false)) return false;
            verdict = ChestGuard58.FromStored(z.GetInt(GuardHash, 1));
            return verdict != ChestGuardVerdict58.Open;
        }

        /// <summary>
        /// Returns false to skip the vanilla Damage call. The message appears only when the local
        /// player is the attacker, and at most once every 2 s: a hit at t=10 shows it and sets the
        /// gate to 12, so a hit at t=11 is refused silently.
        /// </summary>
        internal static bool AllowHit(WearNTear w, HitData hit)
        {
            if (!Refused(w, out ChestGuardVerdict58 verdict)) return true;
            Player p = Player.m_localPlayer;
            if (p != null && hit != null && hit.GetAttacker() == p && Time.time >= _nextMessage)
            {
                _nextMessage = Time.time + 2f;
                p.Message(MessageHud.MessageType.Center, VgText.L(ChestGuard58.MessageToken(verdict)));
            }
            return false;
        }

        /// <summary>
        /// The same check as AllowHit, without a message, for the damage RPC that reaches the ZDO
        /// owner. The verdict is discarded.
        /// </summary>
        internal static bool AllowOwnerHit(WearNTear w)
        {
            return !Refused(w, out _);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class LootChestHitPatch58
    {
        /// <summary>
        /// Harmony calls Prepare when patching; false means this prefix is never installed,
        /// whatever Active becomes later.
        /// </summary>
        private static bool Prepare() { return SettlementsModule43.Active; }

        /// <summary>
        /// A false return skips the original Damage. If the guard throws, the original runs as
        /// normal.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            try { return ChestGuard58Game.AllowHit(__instance, hit); }
            catch (Exception ex) { Plugin.Log.LogDebug("Loot chest hit: " + ex.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class LootChestRpcDamagePatch58
    {
        private static bool Prepare() { return SettlementsModule43.Active; }

        /// <summary>
        /// Guards the owner-side damage RPC as well, so a hit sent from another client is refused
        /// too.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
        {
            try { return ChestGuard58Game.AllowOwnerHit(__instance); }
            catch (Exception ex) { Plugin.Log.LogDebug("Loot chest owner hit: " + ex.Message); return true; }
        }
    }
}
