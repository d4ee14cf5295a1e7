// Stand-in for StarLevelSystem's command relay: its console commands run on the server; typed on a client they
// are sent there, and the server runs a request from an admin.
using System.Runtime.CompilerServices;
using StarLevelSystem.modules.Raids;
using UnityEngine;

namespace StarLevelSystem.common
{
    public static class TerminalNetwork
    {
        internal const string CommandRequest = "SLS_CommandRequest";

        /// <summary>sls-raid-spawn [raid]: on the server the raid is dispatched at the local player (or the origin); a client relays the line.</summary>
        internal static void RaidSpawn(Terminal.ConsoleEventArgs args)
        {
            if (ZNet.instance == null) return;
            if (!ZNet.instance.IsServer())
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(CommandRequest, args.FullLine);
                args.Context?.AddString("Sent to the server: " + args.FullLine);
                return;
            }
            string name = args.Length > 1 ? args[1] : "";
            Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            bool started = RaidControl.DispatchForcedRaid(name, at);
            string line = started ? "Raid started: " + RandEventSystem.instance.m_randomEvent.m_name : "No raid started" + (name.Length > 0 ? " (" + name + ")" : "") + ".";
            args.Context?.AddString(line);
            Plugin.Log.LogInfo(line);
        }

        /// <summary>The server runs a relayed command line of an admin in its own console.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnServerReceiveCommandRequest(long sender, string command)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Console.instance == null) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                Plugin.Log.LogWarning("Command from " + peer.m_playerName + " refused (not an admin): " + command);
                return;
            }
            Console.instance.TryRunCommand(command, false, true);
        }
    }
}
