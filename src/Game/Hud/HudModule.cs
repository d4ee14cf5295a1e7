/*
 * Connects the HUD feature to the plugin. It lists the two Harmony patch classes, registers the
 * lair and bond RPCs, and forwards client frames and server ticks to HudLairs. Reset clears the
 * lair, fade and reader state. Install and OnGUI are empty.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hud
{
    internal static class HudModule
    {
        internal static Type[] Patches
        {
            get { return new[] { typeof(HudAwakePatch), typeof(HudVegvisirPatch) }; }
        }

        internal static void Install(ConfigFile cfg)
        {
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // The Vegvisir report is handled on the server; the lair and bond lists are handled on
            // clients.
            VgNet.Server(rpc, "VG_LairVegvisir", HudLairs.OnLairVegvisir);
            VgNet.Client(rpc, "VG_LairList", HudLairs.OnLairList);
            VgNet.Client(rpc, "VG_BondList", VgClient.OnBondList);
        }

        internal static void ClientUpdate(Player p)
        {
            VgHudView.Ensure();

            // A missing local player counts as not a vampire, so ClientUpdatePins removes every
            // lair and coffin pin.
            bool vampire = p != null && VgState.IsVampire(p);
            HudLairs.ClientUpdatePins(p, vampire);
        }

        internal static void ServerTick()
        {
            HudLairs.ServerTick();
        }

        internal static void OnGUI()
        {
        }

        internal static void Reset()
        {
            HudLairs.Reset();
            VgHudView.Fade.Reset();
            VzReader.Reset();
        }
    }
}
