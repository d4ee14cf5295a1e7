// Stand-in for ClanWars' RPCs: the client's hello and commands to the server, the server's clan list and text
// lines to the clients.
using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Server;

namespace ClanWars.Net
{
    public static class Rpc
    {
        internal const string Hello = "ClanWars_Hello";
        internal const string Command = "ClanWars_Command";
        internal const string Sync = "ClanWars_Sync";
        internal const string Text = "ClanWars_Text";

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<long>(Hello, (sender, playerId) => ClanServer.Instance?.Bind(sender, playerId));
            rpc.Register<ZPackage>(Command, OnCommand);
            rpc.Register<ZPackage>(Sync, (sender, pkg) => ClanClient.Instance?.OnSync(pkg));
            rpc.Register<string>(Text, (sender, text) => ClanClient.Instance?.Print(text));
        }

        private static void OnCommand(long sender, ZPackage pkg)
        {
            ClanServer server = ClanServer.Instance;
            if (server == null) return;
            var req = new CommandRequest { verb = pkg.ReadString(), playerId = pkg.ReadLong() };
            int n = pkg.ReadInt();
            req.args = new List<string>();
            for (int i = 0; i < n; i++) req.args.Add(pkg.ReadString());
            server.HandleCommand(sender, req);
        }

        // A line of text to one peer's player.
        public static void SendText(long peer, string text)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Text, text ?? "");
        }

        internal static void SendHello(long playerId)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc?.InvokeRoutedRPC(rpc.GetServerPeerID(), Hello, playerId);
        }

        internal static void SendCommand(CommandRequest req)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            var pkg = new ZPackage();
            pkg.Write(req.verb);
            pkg.Write(req.playerId);
            pkg.Write(req.args.Count);
            foreach (string a in req.args) pkg.Write(a);
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), Command, pkg);
        }

        internal static void SendSync(ZPackage pkg)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Sync, pkg);
        }
    }
}
