using System;
using BepInEx.Configuration;
using ZaltaVel.Game.Feed;

namespace ZaltaVel.Game.Villages
{
    /// <summary>
    /// The village reveal and reputation job: the client forms reports (VillageClient), the
    /// server judges them and keeps the revealed lists (VgServer, VgServer.VillageReveal),
    /// and a villager drained to death costs Vikings Village reputation.
    /// </summary>
    internal static class VillagesModule
    {
        /// <summary>The reveal needs no Harmony patch of its own: its triggers come from the
        /// feed ledger, the server's form watch and the powers that call VillageClient.Trigger.</summary>
        internal static Type[] Patches => new Type[0];

        /// <summary>The feed ledger's two server callbacks: a feed asks the vampire's client to
        /// look, a drained villager lowers reputation. A bite takes a live villager, settler or
        /// townsfolk.</summary>
        internal static void Install(ConfigFile cfg)
        {
            FeedHooks.OnFeedServer += VgServer.OnFeedForReveal;
            FeedHooks.OnVictimKilledServer += VgServer.OnVictimKilledForReputation;
            FeedHooks.IsVillager = c => VvInterop.IsLiveVillager(c)
                || Settlements.Part43b4.Settlers43b4.IsLiveSettler(c) || Vcb51.Vcb51Game.IsLiveTownsfolk(c);
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, Ids15D.RpcRevealReport, VgServer.OnRevealReport);
            VgNet.Server(rpc, Ids15D.RpcVillageList, VgServer.OnVillageList);
            VgNet.Client(rpc, Ids15D.RpcRevealCheck, VillageClient.OnRevealCheck);
            VgNet.Client(rpc, Ids15D.RpcRevealed, VillageClient.OnRevealed);
        }

        internal static void ServerTick() => VgServer.TickVillages();

        internal static void ClientUpdate(Player p) => VillageClient.Update(p);

        /// <summary>The reveal draws no window.</summary>
        internal static void OnGUI() { }

        internal static void Reset()
        {
            VgServer.ResetVillages();
            VillageSense.Reset();
            VillageClient.Reset();
        }
    }
}
