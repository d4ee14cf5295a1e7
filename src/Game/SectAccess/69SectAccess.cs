using HarmonyLib;
using System;
using System.Collections.Generic;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SectAccess
{
    // P-VAMP-108 REG-3: the VG_SectClanIds feed. The server decides which
    // Clan Wars lands are vampire sect lands (VgClanIds.VampireClanLandIds + the
    // settlements' clanId) and tells each client, on every sign-on and every change.
    internal static class SectAccessSync
    {
        /// <summary>
        /// ServerTick adds 1 to the timer per call, so this counts calls, not seconds: the set is
        /// checked on every third call.
        /// </summary>
        private const float CheckSeconds = 3f;

        // client side: the ids this client was last sent
        private static readonly HashSet<string> _clientIds = new HashSet<string>();
        /// <summary>
        /// Set by the first package, even an empty one. On a client, Known depends on it, so "no
        /// sect lands" can be told apart from "not told yet".
        /// </summary>
        private static bool _received;

        private static float _timer;
        private static string _lastSig;
        /// <summary>
        /// Peers that already hold the current set. It is pruned to the online peers on each check,
        /// so a uid that leaves and comes back is fed again.
        /// </summary>
        private static readonly HashSet<long> _sentTo = new HashSet<long>();

        // server side: the live set, rebuilt when its signature changes
        private static HashSet<string> _serverSet;
        private static string _serverSig;

        internal static bool IsSectClanId(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return false;
            // The server reads its live set directly and is never fed through the RPC.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return CurrentIds().Contains(clanId);
            return _clientIds.Contains(clanId);
        }

        internal static ICollection<string> CurrentIds()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                var land = SectAccessRules.VampireClanLandIds(VgServer.RegisterForModules?.Data?.VampireClanIds);
                // The signature joins the ids in order, so the same ids in a new order also count
                // as a change. The set object is replaced only on a change.
                string sig = string.Join("|", land.ToArray());
                if (_serverSet == null || sig != _serverSig)
                {
                    _serverSet = new HashSet<string>(land);
                    _serverSig = sig;
                }
                return _serverSet;
            }
            return _clientIds;
        }

        internal static bool Known
        {
            get { return SectAccessRules.IdsKnown(ZNet.instance != null && ZNet.instance.IsServer(), _received); }
        }

        internal static bool Received { get { return _received; } }

        internal static void Register(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_SectClanIds", OnIds);
        }

        // at most 16 ids are read from one package
        private static void OnIds(long sender, ZPackage pkg)
        {
            int n = pkg.ReadInt();
            // Each package replaces the whole set; it never adds to it.
            _clientIds.Clear();
            _received = true;
            // A zero or negative count leaves the set empty but still marks it received. Strings
            // past the sixteenth are left unread.
            for (int i = 0; i < n && i < 16; i++)
            {
                string id = pkg.ReadString();
                if (!string.IsNullOrEmpty(id)) _clientIds.Add(id);
            }
            Plugin.Log.LogInfo("Sect clan ids received: " + _clientIds.Count + ".");
        }

        private static string ServerSignature()
        {
            return SectAccessRules.Signature(SectAccessRules.VampireClanLandIds(VgServer.RegisterForModules?.Data?.VampireClanIds));
        }

        // server side, every third call. Re-sends on a change and to a peer the server
        // has not fed yet.
        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || VgServer.RegisterForModules == null) return;
            _timer += 1f; if (_timer < CheckSeconds) return; _timer = 0f;
            string sig = ServerSignature();
            // The first check after start or Reset always counts as a change, so every online peer
            // is fed.
            bool changed = _lastSig == null || sig != _lastSig;
            var online = ConnectedPeers();
            // Pruning runs before the targets are chosen, so a peer that dropped out is not
            // counted as fed.
            _sentTo.RemoveWhere(delegate(long uid) { return !online.Contains(uid); });
            var targets = SectAccessRules.PeersToSend(changed, online, _sentTo);
            // Stored even when no peer needs the set, so an unchanged set is not sent again.
            _lastSig = sig;
            if (targets.Count == 0) return;
            // The ids sent are built from the same signature that was compared, so peers get
            // exactly what was checked.
            var ids = SectAccessRules.ParseSignature(sig);
            foreach (long uid in targets) Send(uid, ids);
        }

        private static HashSet<long> ConnectedPeers()
        {
            var set = new HashSet<long>();
            long me = ZDOMan.GetSessionID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready are skipped and picked up on a later check. The
                // server's own session is skipped because it reads its set directly.
                if (peer == null || !peer.IsReady() || peer.m_uid == me) continue;
                set.Add(peer.m_uid);
            }
            return set;
        }

        private static void Send(long uid, List<string> ids)
        {
            var pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (string id in ids) pkg.Write(id);
            VgNet.ToPeer(uid, "VG_SectClanIds", pkg);
            // A peer is marked only after the send call returns. If the send throws, the next
            // check sends again.
            _sentTo.Add(uid);
        }

        // a peer that has just signed on gets the feed right away
        internal static void SendOnConnect(ZNetPeer peer)
        {
            if (peer == null || !peer.IsReady() || ZNet.instance == null
                || !ZNet.instance.IsServer() || VgServer.RegisterForModules == null) return;
            long me = ZDOMan.GetSessionID();
            if (peer.m_uid == me) return;
            // Send marks the peer as fed, so the next check sends nothing more unless the set
            // changes.
            Send(peer.m_uid, SectAccessRules.ParseSignature(ServerSignature()));
        }

        internal static void Reset()
        {
            _clientIds.Clear();
            _received = false;
            // A null last signature makes the next check count as a change.
            _timer = 0f; _lastSig = null;
            _sentTo.Clear(); _serverSet = null; _serverSig = null;
        }
    }

    // ZNet.RPC_PeerInfo is the server-side handler for a connecting peer's PeerInfo.
    // Never throws into the game.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class SectClanIdsOnPeerInfoPatch
    {
        // only a ready peer that the routed RPC already knows gets the feed here
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance == null || !__instance.IsServer() || rpc == null) return;
                ZNetPeer peer = __instance.GetPeer(rpc);
                if (peer == null || !peer.IsReady() || ZRoutedRpc.instance == null
                    || !ZRoutedRpc.instance.m_peers.Contains(peer)) return;
                SectAccessSync.SendOnConnect(peer);
            }
            catch (Exception e)
            {
                // On a throw the peer is not marked as fed, so the next check sends to it.
                Plugin.Log.LogWarning("Sect clan ids on connect failed (the periodic send covers it): " + e.Message);
            }
        }
    }
}
