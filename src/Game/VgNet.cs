/*
 * Names the mod's routed RPCs, registers their handlers on the current ZRoutedRpc instance and
 * sends packages to the server, to one peer or to everyone. Register wires each name through
 * Server or Client, and both record the name's stable hash in VgServer.OurRpcHashes. Both also
 * wrap the handler: server wrappers drop a call unless this process is the server, and client
 * wrappers drop any call whose sender is not the server peer. Guard then catches handler
 * exceptions. Register remembers the instance it ran on, so a repeat call for that instance does
 * nothing while a different instance gets a full registration; Pkg builds the payloads.
 */
using System;
using UnityEngine;

namespace ZaltaVel.Game
{
    // RPC names + helpers. Conventions:
    //   client → server uses ZRoutedRpc.InvokeRoutedRPC but is HANDLED server-side only.
    //   server → client uses ZRoutedRpc.InvokeRoutedRPC, handled client-side.
    // Registrations are wired manually in Register().
    internal static class VgNet
    {
        // C→S
        internal const string Hello = "VG_Hello";
        internal const string Converted = "VG_Converted";
        internal const string Cured = "VG_Cured";
        internal const string TorporEnter = "VG_TorporEnter";
        internal const string TorporEnd = "VG_TorporEnd";
        internal const string DiablerieStart = "VG_DiablerieStart";
        internal const string DiablerieCancel = "VG_DiablerieCancel";
        internal const string Command = "VG_Command";
        internal const string EmbraceRefused  = "VG_EmbraceRefused";
        internal const string EmbraceFailed   = "VG_EmbraceFailed";

        // S→C
        internal const string State = "VG_State";
        internal const string TorporAck = "VG_TorporAck";
        internal const string ForceTorpor = "VG_ForceTorpor";
        internal const string DiablerieBegin = "VG_DiablerieBegin";
        internal const string DiablerieStop = "VG_DiablerieStop";
        internal const string DiablerieVictim = "VG_DiablerieVictim";
        internal const string DiablerieResult = "VG_DiablerieResult";
        internal const string Ashes = "VG_Ashes";
        internal const string DieNow = "VG_DieNow";
        internal const string Message = "VG_Message";
        internal const string CommandReply = "VG_CommandReply";
        internal const string Seats = "VG_Seats";
        internal const string RevertConversion = "VG_RevertConversion";
        internal const string ConvertNow = "VG_ConvertNow";

        /// <summary>
        /// Register binds MistEscapeRequest through FenCure as server handlers and MistEscapeReply
        /// as a client handler, so this group goes in both directions.
        /// </summary>
        internal const string MistEscapeRequest = "VG_MistEscapeRequest";
        internal const string MistReturnLog = "VG_MistReturnLog";
        internal const string ChannelStart = "VG_ChannelStart";
        internal const string ChannelCancel = "VG_ChannelCancel";
        internal const string StakeEnded = "VG_StakeEnded";
        internal const string DragUpdate = "VG_DragUpdate";
        internal const string DragStop = "VG_DragStop";
        internal const string FinalDeath = "VG_FinalDeath";
        internal const string GarlicBite = "VG_GarlicBite";
        internal const string HolySplash = "VG_HolySplash";
        internal const string FenCure = "VG_FenCure";
        internal const string MistEscapeReply = "VG_MistEscapeReply";

        /// <summary>
        /// Register binds each of these to a VgHunt method as a client handler, so they are only
        /// accepted from the server peer.
        /// </summary>
        internal const string Staked = "VG_Staked";
        internal const string Unstaked = "VG_Unstaked";
        internal const string ChannelBegin = "VG_ChannelBegin";
        internal const string ChannelStop = "VG_ChannelStop";
        internal const string ChannelDone = "VG_ChannelDone";
        internal const string DragTo = "VG_DragTo";
        internal const string Expose = "VG_Expose";
        internal const string CureResult = "VG_CureResult";

        // C→S, handled by the server.
        internal const string VampireRevived = "VG_VampireRevived";
        internal const string BossDrainStart = "VG_BossDrainStart";
        internal const string BossDefeated = "VG_BossDefeated";

        internal const string ReviveCharge  = "VG_ReviveCharge";  // S→C
        internal const string BondPos       = "VG_BondPos";       // S→C
        internal const string Embraced      = "VG_Embraced";      // S→C

        /// <summary>
        /// Register binds this to VgBosses.OnBossKill as a client handler.
        /// </summary>
        internal const string BossKill = "VG_BossKill";
        /// <summary>
        /// The ZRoutedRpc instance that Register last ran on, compared by reference and not by
        /// value.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // A second call on the same instance returns here; once ZRoutedRpc.instance is a
            // different object, every handler below is registered on it again.
            if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;
            _registeredOn = rpc;

            VgServer.InstallSenderGuard();
            // Server-bound (run only when IsServer)
            Server(rpc, Hello, VgServer.OnHello);
            Server(rpc, Converted, VgServer.OnConverted);
            Server(rpc, Cured, VgServer.OnCured);
            Server(rpc, TorporEnter, VgServer.OnTorporEnter);
            Server(rpc, TorporEnd, VgServer.OnTorporEnd);
            Server(rpc, DiablerieStart, VgServer.OnDiablerieStart);
            Server(rpc, DiablerieCancel, VgServer.OnDiablerieCancel);
            Server(rpc, Command, VgServer.OnCommand);
            Server(rpc, EmbraceRefused, VgServer.OnEmbraceRefused);
            Server(rpc, EmbraceFailed,  VgServer.OnEmbraceFailed);

            // Client-bound (run only when sent by the server)
            Client(rpc, State, VgClient.OnState);
            Client(rpc, TorporAck, VgClient.OnTorporAck);
            Client(rpc, ForceTorpor, VgClient.OnForceTorpor);
            Client(rpc, DiablerieBegin, VgClient.OnDiablerieBegin);
            Client(rpc, DiablerieStop, VgClient.OnDiablerieStop);
            Client(rpc, DiablerieVictim, VgClient.OnDiablerieVictim);
            Client(rpc, DiablerieResult, VgClient.OnDiablerieResult);
            Client(rpc, Ashes, VgClient.OnAshes);
            Client(rpc, DieNow, VgClient.OnDieNow);
            Client(rpc, Message, VgClient.OnMessage);
            Client(rpc, CommandReply, VgClient.OnCommandReply);
            Client(rpc, Seats, VgClient.OnSeats);
            Client(rpc, RevertConversion, VgClient.OnRevertConversion);
            Client(rpc, ConvertNow, VgClient.OnConvertNow);
            Server(rpc, MistEscapeRequest, VgServer.OnMistEscapeRequest);
            Server(rpc, MistReturnLog, VgServer.OnMistReturnLog);
            Server(rpc, ChannelStart, VgServer.OnChannelStart);
            Server(rpc, ChannelCancel, VgServer.OnChannelCancel);
            Server(rpc, StakeEnded, VgServer.OnStakeEnded);
            Server(rpc, DragUpdate, VgServer.OnDragUpdate);
            Server(rpc, DragStop, VgServer.OnDragStop);
            Server(rpc, FinalDeath, VgServer.OnFinalDeath);
            Server(rpc, GarlicBite, VgServer.OnGarlicBite);
            Server(rpc, HolySplash, VgServer.OnHolySplash);
            Server(rpc, FenCure, VgServer.OnFenCure);
            // This literal matches the name VgMistRefund24.Request sends.
            Server(rpc, "VG_MistGraveRefund", VgServer.OnMistGraveRefund);
            // Module calls register their own names on the same instance, in the order written
            // here.
            EmbraceWindowModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Feed.FeedModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Villages.VillagesModule.RegisterRpcs(rpc);
            Client(rpc, MistEscapeReply, VgMist.OnEscapeReply);

            Client(rpc, Staked, VgHunt.OnStaked);
            Client(rpc, Unstaked, VgHunt.OnUnstaked);
            Client(rpc, ChannelBegin, VgHunt.OnChannelBegin);
            Client(rpc, ChannelStop, VgHunt.OnChannelStop);
            Client(rpc, ChannelDone, VgHunt.OnChannelDone);
            Client(rpc, DragTo, VgHunt.OnDragTo);
            Client(rpc, Expose, VgHunt.OnExpose);
            Client(rpc, CureResult, VgHunt.OnCureResult);
            Server(rpc, VampireRevived, VgServer.OnVampireRevived);
            Server(rpc, BossDrainStart, VgServer.OnBossDrainStart);
            Server(rpc, BossDefeated, VgServer.OnBossDefeated);
            Client(rpc, ReviveCharge, VgClient.OnReviveCharge);
            Client(rpc, BondPos, VgClient.OnBondPos);
            Client(rpc, Embraced, VgClient.OnEmbraced);
            Client(rpc, BossKill, VgBosses.OnBossKill);
            ZaltaVel.Game.Downed.DownedModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Elders.EldersModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Hud.HudModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Havens.HavensModule.RegisterRpcs(rpc);
            ZaltaVel.Game.ClanPaths.ClanPathsModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Holy.HolyModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Bell.BellModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Raids.RaidScheduler.RegisterRpcs(rpc);
            ZaltaVel.Game.SectClans.SectClansModule.RegisterRpcs(rpc);
            ZaltaVel.Game.SectAccess.SectAccessModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Raids.SabbatModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Raids.HuntersModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Rov.RovModule.RegisterRpcs(rpc);
            ZaltaVel.Game.Spawn60.ChoiceWindow60.RegisterRpcs(rpc);
            ZaltaVel.Game.SeaBoss24.SeaBossModule.RegisterRpcs(rpc);
            VgServer.RegisterRpcs31(rpc);
            VgServer.RegisterRpcs37H(rpc);
            VgServer.RegisterRpcs37T(rpc);
            VgServer.RegisterRpcs37S(rpc);
            VgServer.RegisterRpcs40(rpc);
            VgServer.RegisterRpcs41(rpc);
            VgServer.RegisterRpcs51R(rpc);
            VgServer.RegisterRpcs98Ground(rpc);
            VgServer.RegisterRpcs53_2(rpc);
            VgServer.RegisterRpcs54_1(rpc);
            ZaltaVel.Game.Terrain52.TerrainLock52Game.RegisterRpcs(rpc);
            VgServer.RegisterRpcs43(rpc);
            VgServer.RegisterRpcs43b(rpc);
            VgServer.RegisterRpcs45(rpc);
            VgServer.RegisterRpcs47(rpc);
            VgServer.RegisterRpcs32(rpc);
            // A client handler registered under a literal name rather than a constant.
            Client(rpc, "VG_GolemRoutes", ZaltaVel.Game.Route32Game.RouteMap32.OnRoutes);
            VgServer.RegisterRpcs28(rpc);
            VgServer.RegisterRpcs29(rpc);
            VgServer.RegisterRpcs26S5(rpc);
            VgServer.RegisterRpcs60(rpc);
            VgServer.RegisterRpcs61(rpc);
            VgServer.RegisterRpcs67Seasons(rpc);
            VgServer.RegisterRpcs67Quests(rpc);
            VgServer.RegisterRpcs67Ranks(rpc);
            VgServer.RegisterRpcs67Codex(rpc);
            VgServer.RegisterRpcs68Lore(rpc);
            VgServer.RegisterRpcs73Hunts(rpc);
            VgServer.RegisterRpcs76Saga(rpc);
            VgServer.RegisterRpcs78(rpc);
            VgServer.RegisterRpcs81Race(rpc);
            ZaltaVel.Game.Catalogue92.Catalogue92Server.RegisterRpcs(rpc);
            ZaltaVel.Game.Catalogue92ui.CatalogueWindow92.RegisterRpcs(rpc);
            VgServer.RegisterRpcs100City(rpc);
        }

        /// <summary>
        /// The handler is registered on every peer, but IsServer is checked on each call, so it
        /// only runs where this process is the server; the sender id is passed through unchanged.
        /// </summary>
        internal static void Server(ZRoutedRpc rpc, string name, Action<long, ZPackage> handler)
        {
            VgServer.OurRpcHashes.Add(name.GetStableHashCode());
            rpc.Register<ZPackage>(name, (sender, pkg) =>
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                Guard(name, handler, sender, pkg);
            });
        }

        /// <summary>
        /// The sender must equal the server's peer id at call time; a call relayed from any other
        /// peer is dropped before the handler runs.
        /// </summary>
        internal static void Client(ZRoutedRpc rpc, string name, Action<long, ZPackage> handler)
        {
            VgServer.OurRpcHashes.Add(name.GetStableHashCode());
            rpc.Register<ZPackage>(name, (sender, pkg) =>
            {
                if (ZRoutedRpc.instance == null || sender != ServerPeerId()) return;
                Guard(name, handler, sender, pkg);
            });
        }

        // Shared tail of both wrappers above: run the handler with the invocation
        // wrapped so one failing invocation cannot take the whole RPC offline.
        private static void Guard(string name, Action<long, ZPackage> handler, long sender, ZPackage pkg)
        {
            // An exception is logged with the RPC name and the full exception text, and the call
            // ends there.
            try
            {
                handler(sender, pkg);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("RPC {0} failed: {1}", name, ex));
            }
        }

        /// <summary>
        /// Returns 0 when there is no routed RPC instance.
        /// </summary>
        internal static long ServerPeerId()
        {
            if (ZRoutedRpc.instance == null) return 0L;
            return ZRoutedRpc.instance.GetServerPeerID();
        }

        internal static void ToServer(string name, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            // A null package is replaced with an empty one, so every handler still receives a
            // package to read.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), name, pkg ?? new ZPackage());
        }

        internal static void ToPeer(long uid, string name, ZPackage pkg)
        {
            // 0L is the target ToEveryone uses, so refusing it here keeps a single-peer send from
            // going to everyone.
            if (ZRoutedRpc.instance == null || uid == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, name, pkg ?? new ZPackage());
        }

        internal static void ToEveryone(string name, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, name, pkg ?? new ZPackage());
        }

        // Helpers to serialize small typed values into a ZPackage.
        internal static ZPackage Pkg(params object[] values)
        {
            // Values are written in argument order, so the receiver must read the same types in
            // the same order; Pkg(5, "x") writes an int and then a string. Any other type, such as
            // a boxed short or byte, throws ArgumentException and no package is returned.
            var pkg = new ZPackage();
            // A null value is written as an empty string.
            foreach (var v in values)
            {
                // The pattern checks match the boxed type exactly, so a short does not count as an
                // int, and a long passed as a literal must carry the L suffix.
                if (v is int i) pkg.Write(i);
                else if (v is long l) pkg.Write(l);
                else if (v is float f) pkg.Write(f);
                else if (v is double d) pkg.Write(d);
                else if (v is bool b) pkg.Write(b);
                else if (v is string s) pkg.Write(s ?? "");
                else if (v is ZDOID z) pkg.Write(z);
                else if (v is Vector3 vec) pkg.Write(vec);
                else if (v == null) pkg.Write("");
                else throw new ArgumentException("Unsupported package value " + v.GetType());
            }
            return pkg;
        }
    }
}
