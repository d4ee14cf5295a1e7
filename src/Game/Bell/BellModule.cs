/*
 * Collects the bell feature's entry points for the host to call. Patches names the two Harmony
 * patch classes, Install hands the config to the prefab setup, and RegisterRpcs binds the ring and
 * ping messages to client handlers. The update and tick calls pass straight through to the client
 * and server halves, and Reset clears the server side before the client side.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace ZaltaVel.Game.Bell
{
    /// <summary>The manual bell module.</summary>
    internal static class BellModule
    {
        internal static Type[] Patches
        {
            get { return new[] { typeof(WarningBellMenuPatch), typeof(WarningBellPlacePatch) }; }
        }

        internal static void Install(ConfigFile cfg)
        {
            BellPrefab.Install(cfg);
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_BellRing", BellClient.OnRing);
            VgNet.Client(rpc, "VG_BellPing", BellClient.OnPing);
        }

        internal static void ClientUpdate(Player p)
        {
            BellClient.Update(p);
        }

        internal static void ServerTick()
        {
            // A failing server tick is logged here rather than thrown, so the error does not reach
            // the caller's loop.
            try { BellServer.Tick(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Bell: server tick failed: " + ex.Message); }
        }

        internal static void OnGUI() { }

        internal static void Reset()
        {
            BellServer.Reset();
            BellClient.Reset();
        }
    }
}
