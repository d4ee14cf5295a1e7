using System;
using HarmonyLib;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Party;

namespace ZaltaVel.Settlements
{
    /// <summary>Leaving the world stows the party beside the local player (PartySystem.Stow) before
    /// the profile is saved.</summary>
    [HarmonyPatch(typeof(global::Game), nameof(global::Game.Logout))]
    internal static class Game_Logout_Patch
    {
        private static void Prefix()
        {
            try { PartySystem.Stow(Player.m_localPlayer); }
            catch (Exception e) { Plugin.Log.LogWarning("Party not stowed at logout: " + e.Message); }
        }
    }

    /// <summary>Quitting the game stows the party as logging out does.</summary>
    [HarmonyPatch(typeof(global::Game), "Shutdown")]
    internal static class Game_Shutdown_Patch
    {
        private static void Prefix()
        {
            try { PartySystem.Stow(Player.m_localPlayer); }
            catch (Exception e) { Plugin.Log.LogWarning("Party not stowed at shutdown: " + e.Message); }
        }
    }

    /// <summary>The object database woke: the levelling markers are made again where missing.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbAwakeFlattenPatch43
    {
        private static void Postfix()
        {
            try { SettlerPrefabs.RegisterFlattenOps(); }
            catch (Exception e) { Plugin.Log.LogWarning("Settlement flatten markers not registered: " + e.Message); }
        }
    }

    /// <summary>The object database was copied (the world's own database): as at Awake.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDbCopyFlattenPatch43
    {
        private static void Postfix()
        {
            try { SettlerPrefabs.RegisterFlattenOps(); }
            catch (Exception e) { Plugin.Log.LogWarning("Settlement flatten markers not registered: " + e.Message); }
        }
    }
}
