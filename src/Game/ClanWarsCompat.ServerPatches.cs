using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
#pragma warning disable CS0618

namespace ZaltaVel.Game
{
    // Soft compat with ClanWars: boss clones and raid NPCs (tagged "vg_npc_kind") leaving the world
    // are not passed on to the clan server.
    [HarmonyPatch]
    internal static class ClanWarsBossLeavePatch
    {
        /// <summary>
        /// Prefab names treated as raid NPCs in addition to the vg_npc_kind tag.
        /// </summary>
        private static readonly string[] RaidNpcPrefabs = { "VG_SabbatVampire", "VG_Hunter" };

        /// <summary>
        /// Both ClanWars patches need the plugin flag and a resolvable ClanServer type; otherwise
        /// Harmony skips them.
        /// </summary>
        private static bool Prepare() { return Plugin.ClanWarsLoaded && VgReflect.TypeByName("ClanWars.Server.ClanServer") != null; }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(VgReflect.TypeByName("ClanWars.Server.ClanServer"), "OnZdoLeaving");
        }
        private static bool Prefix(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) return true;
            GameObject leaving = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Returning false skips OnZdoLeaving for clones. A prefab missing from ZNetScene
            // passes a null name, so only its kind tag can match.
            if (leaving != null && VampireBosses.IsClone(leaving.name)) return false;
            return !VampireClanRules.IsRaidNpc(leaving != null ? leaving.name : null,
                RaidRules.NormalizeKind(zdo.GetString("vg_npc_kind", "")), RaidNpcPrefabs);
        }
    }

    // A global key that a boss clone's defeat has just set is not taken up by the clan server.
    [HarmonyPatch]
    internal static class ClanWarsGlobalKeyPatch
    {
        private static bool Prepare() { return Plugin.ClanWarsLoaded && VgReflect.TypeByName("ClanWars.Server.ClanServer") != null; }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(VgReflect.TypeByName("ClanWars.Server.ClanServer"), "OnGlobalKey");
        }
        private static bool Prefix(string name)
        {
            // Returning false keeps the clan server from seeing a key that a clone set recently.
            return !VgBosses.KeyRecentlySetByClone(name);
        }
    }
}
