/*
 * Hides Races of Valheim's ward piece from build menus, and locks a configured list of admin-only
 * items for players the terrain lock refuses. Ward73Game holds the two admin config switches and
 * the logic, and the Harmony patches below call it from the piece table refresh, recipe listing,
 * crafting, equipping, placing and each player frame. The lock decision comes from elsewhere:
 * LockOn and Verdict come from TerrainLock52Game, and WardRules73 turns the verdict into an allow
 * or a refusal message token. Messages are throttled to one every two seconds, and the held-item
 * watch runs at most twice a second.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Rov;
using ZaltaVel.Game.Terrain52;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Ward73
{
    // P-VAMP-73: the race ward leaves the build menu, and the PlanBuild items
    // can be kept off everyone but the admins. Both halves are BepInEx-config
    // switches (Admin).
    internal static class Ward73Game
    {
        internal static ConfigEntry<bool> HideRaceWard;
        internal static ConfigEntry<string> AdminOnlyItems;
        private static List<string> _items;
        private static string _itemsFrom;

        /// <summary>
        /// Each entry is marked admin-only through ConfigurationManagerAttributes.
        /// </summary>
        private static ConfigDescription Admin(string text)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            HideRaceWard = cfg.Bind("Races", "HideRaceWard", true,
                Admin("P-VAMP-73: Races of Valheim's Race Menu Ward is in nobody's build menu, " +
                      "admins included (races are given with vg race). Wards already standing in " +
                      "a world stay and refuse non-admins (P-VAMP-19). Off = the ward is in the " +
                      "hammer's Misc tab again (the Valvamphunt dry run reports that as an error)."));
            AdminOnlyItems = cfg.Bind("TerrainTools", "AdminOnlyItems",
                WardRules73.DefaultAdminOnlyItems,
                Admin("P-VAMP-73: items only admins may craft, equip or use while AdminOnly is on " +
                      "(item prefab names, comma separated). Default: PlanBuild's plan hammer and " +
                      "blueprint rune. A non-admin who already has one keeps it, but it is taken " +
                      "off their hands and cannot be equipped or used. The server decides who is " +
                      "an admin (its admin list)."));
        }

        /// <summary>
        /// True until Bind has run, so the ward is hidden by default.
        /// </summary>
        internal static bool HideOn => HideRaceWard == null || HideRaceWard.Value;

        internal static List<string> Items()
        {
            string raw = AdminOnlyItems?.Value ?? WardRules73.DefaultAdminOnlyItems;
            // The parsed list is cached against the raw text it came from and parsed again only
            // when the config value changes; for example, editing it to "A,B" gives a fresh list
            // on the next call.
            if (_items == null || _itemsFrom != raw)
            {
                _items = TerrainTools52.ParseList(raw);
                _itemsFrom = raw;
            }
            return _items;
        }

        // A piece is the ward when its prefab carries Races of Valheim's ward
        // component; the type is looked up once.
        private static bool _wardTypeLooked;
        private static Type _wardType;
        private static float _watchAt;

        private static bool HasWardComponent(GameObject go)
        {
            if (go == null) return false;
            // The flag is set before the lookup, so a failed lookup is never retried, and no piece
            // then counts as the ward.
            if (!_wardTypeLooked)
            {
                _wardTypeLooked = true;
                try { _wardType = RovInterop.WardBehaviourType; }
                catch { _wardType = null; }
            }
            return _wardType != null && go.GetComponent(_wardType) != null;
        }

        // Runs as a PieceTable.UpdateAvailable prefix, so a ward that comes back
        // after loading is removed again; logged once.
        internal static void HideInTable(PieceTable table)
        {
            if (table == null || table.m_pieces == null || !HideOn) return;
            // RemoveHidden gets a prefab-name selector and the component test; the info line is
            // written only the first time something is removed, until Reset.
            if (WardRules73.RemoveHidden(table.m_pieces, go => go != null ? go.name : null,
                                         HasWardComponent, true) > 0 && !_loggedHide)
            {
                _loggedHide = true;
                Plugin.Log.LogInfo("P-VAMP-73: Races of Valheim's race ward removed from the "
                    + "build menu " + table.name + " (it had come back after loading).");
            }
        }
        private static bool _loggedHide;

        internal static bool LockOn => TerrainLock52Game.LockOn;

        internal static bool IsLocked(ItemDrop.ItemData item)
        {
            if (item == null || !LockOn) return false;
            // An item matches by its drop prefab name or by its shared m_name.
            return WardRules73.IsAdminOnlyItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                                               item.m_shared?.m_name, Items());
        }

        internal static bool IsLocked(Recipe r)
        {
            if (r == null || r.m_item == null || !LockOn) return false;
            // A recipe matches by the object name of the item it produces.
            return WardRules73.IsAdminOnlyItem(r.m_item.gameObject.name,
                                               r.m_item.m_itemData?.m_shared?.m_name, Items());
        }

        internal static TerrainTools52.Verdict Verdict() => TerrainLock52Game.Decide();

        // Equip/use refusal: message and no. Callers clear what is already held.
        internal static bool MayUse(bool tell = true)
        {
            var v = Verdict();
            // Returns true when the verdict allows items; otherwise, when tell is set, shows the
            // refusal token WardRules73 picks for that verdict.
            if (WardRules73.ItemAllowed(v)) return true;
            if (tell) Tell(WardRules73.ItemRefusalToken(v));
            return false;
        }

        private static float _messageAt = -100f;
        private static void Tell(string token)
        {
            // At most one message every two real-time seconds; the initial -100 lets the first
            // message through.
            if (Time.realtimeSinceStartup - _messageAt < 2f) return;
            _messageAt = Time.realtimeSinceStartup;
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, VgLang.T(token), 0, null, false);
        }

        // Only the local player can hold these tools, so a watch on the local
        // client is the whole story: a pickup or an admin demotion is caught
        // within half a second.
        internal static void Watch(Player p)
        {
            if (p == null || p != Player.m_localPlayer || !LockOn) return;
            if (Time.realtimeSinceStartup - _watchAt < 0.5f) return;
            _watchAt = Time.realtimeSinceStartup;
            // Only the two hand items are checked, and a locked one is unequipped only when MayUse
            // refuses, which also shows the message.
            var right = p.m_rightItem;
            var left = p.m_leftItem;
            bool rk = IsLocked(right), lk = IsLocked(left);
            if (!rk && !lk) return;
            if (MayUse(true)) return;
            if (rk) p.UnequipItem(right, false);
            if (lk) p.UnequipItem(left, false);
        }

        internal static void Reset()
        {
            _messageAt = -100f;
            // Zero lets the next Watch call check at once, and clearing the flag lets the hide log
            // line be written again.
            _watchAt = 0f;
            _loggedHide = false;
        }
    }

    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class RaceWardMenuPatch73
    {
        private static void Prefix(PieceTable __instance)
        {
            // Exceptions are swallowed so the menu refresh still runs.
            try { Ward73Game.HideInTable(__instance); } catch { }
        }
    }

    // The admin-only items (P-VAMP-73): a player the lock refuses does not see their recipes, cannot
    // craft, equip or place with them, and has them taken off his hands.
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class AdminItemRecipesPatch73
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            try
            {
                // Filters only the local player's list, and shows no message, because listing
                // recipes is not an action.
                if (__instance != Player.m_localPlayer || available == null || !Ward73Game.LockOn) return;
                if (Ward73Game.MayUse(false)) return;
                available.RemoveAll(Ward73Game.IsLocked);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class AdminItemCraftPatch73
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                Recipe r = __instance != null ? __instance.m_craftRecipe : null;
                // Other players and unlocked recipes craft as usual; a locked recipe crafts only
                // when MayUse allows it.
                if (player != Player.m_localPlayer || !Ward73Game.IsLocked(r)) return true;
                return Ward73Game.MayUse(true);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class AdminItemEquipPatch73
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !Ward73Game.IsLocked(item)) return true;
                if (Ward73Game.MayUse(true)) return true;
                // Skipping the original with a false result reports the equip as failed.
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AdminItemWatchPatch73
    {
        private static void Postfix(Player __instance)
        {
            // Runs after every player's Update; Watch itself keeps only the local player and
            // throttles.
            try { Ward73Game.Watch(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class AdminItemPlacePatch73
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return true;
                // Placement is refused while either hand holds a locked item and MayUse says no.
                if (!Ward73Game.IsLocked(__instance.m_rightItem) && !Ward73Game.IsLocked(__instance.m_leftItem)) return true;
                if (Ward73Game.MayUse(true)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
}
