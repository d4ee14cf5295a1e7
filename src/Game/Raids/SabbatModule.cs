/*
 * Connects the raid-vampire feature to the game. Patches lists the Harmony patch classes, Install
 * defers prefab registration and adds the raid kind, RegisterRpcs binds the embrace RPCs, and the
 * update, tick and GUI hooks forward to the embrace client or server. Reset clears the embrace,
 * anchor and AI-brain state.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Raid vampires: their prefab and raid kind, their Harmony patches and the RPCs of
    /// the NPC embrace.
    /// </summary>
    internal static class SabbatModule
    {
        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        internal static Type[] Patches => new[] { typeof(SabbatDonorPatch), typeof(SabbatDamagePatch), typeof(SabbatHolyWaterPatch), typeof(SabbatStakePatch), typeof(SabbatMovePatch), typeof(NpcEmbraceDeathPatch), typeof(NpcEmbraceDamagePatch), typeof(NpcEmbraceControlsPatch), typeof(NpcEmbraceUseItemPatch), typeof(NpcEmbraceInteractPatch), typeof(NpcEmbraceCursorPatch), typeof(NpcEmbraceLogoutPatch), typeof(ChoiceMenuLogoutPatch), typeof(ChoiceMenuLogoutYesPatch), typeof(ChoiceMenuQuitPatch), typeof(ChoiceMenuQuitYesPatch) };

        internal static void Install(ConfigFile cfg)
        {
            // The prefab is registered only once the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += SabbatPrefab.Register;
            // Register ignores a kind whose name is already registered, so calling Install again
            // adds nothing.
            RaidScheduler.Register(SabbatRaidKind.Instance);
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // The server handles kill and choice messages, and the client handles offers and
            // results.
            VgNet.Server(rpc, "VG_EmbraceKilled", NpcEmbraceServer.OnKilled);
            VgNet.Server(rpc, "VG_EmbraceChoice", NpcEmbraceServer.OnChoice);
            VgNet.Client(rpc, "VG_EmbraceOffer", NpcEmbraceClient.OnOffer);
            VgNet.Client(rpc, "VG_EmbraceResult", NpcEmbraceClient.OnResult);
        }

        internal static void ClientUpdate(Player p) { NpcEmbraceClient.Update(p); }
        internal static void ServerTick() { NpcEmbraceServer.Tick(); }
        internal static void OnGUI() { NpcEmbraceClient.OnGUI(); }

        internal static void Reset()
        {
            NpcEmbraceClient.Reset();
            NpcEmbraceServer.Reset();
            SabbatAnchors.Reset();
            SabbatBrain.ByAi.Clear();
        }
    }
}
