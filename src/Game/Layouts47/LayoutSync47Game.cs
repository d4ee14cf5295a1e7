/*
 * Moves layouts between server and clients over three routed calls. The server sends a manifest of
 * generation, count and name/hash pairs; the client answers with Need, naming what it lacks; the
 * server replies with one Content package per name. On the server, SentGeneration records which
 * generation each peer was last sent, so ServerTick resends after a change, and NeedAt limits each
 * peer to one Need per second. On the client, _waitingSince and _lastAsk drive the retries in
 * ClientTick, and SyncWatch with the LastSync fields measure from manifest arrival to Done.
 * Register hooks the handlers, and Reset clears the session state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;
using ZaltaVel.Logic.Layouts47; using ZaltaVel.Game.Layouts47.Part47_3;

namespace ZaltaVel.Game.Layouts47
{
    // P-VAMP-47 The layout synchronization. The server sends one short manifest when a client connects, the client keeps
    // what it has when the hashes match, asks for the difference, and rebuilds what changed. A client's question that
    // was built against a manifest that is already replaced is answered with the new manifest.
    internal static class LayoutSync47Game
    {
        /// <summary>
        /// The real time of the last accepted Need from each peer.
        /// </summary>
        private static readonly Dictionary<long, float> NeedAt = new Dictionary<long, float>();
        /// <summary>
        /// The generation last sent to each peer; a missing key means the peer has never been sent
        /// one.
        /// </summary>
        private static readonly Dictionary<long, int> SentGeneration = new Dictionary<long, int>();
        private static float _nextServerTick;
        /// <summary>
        /// -1 means the client is not waiting.
        /// </summary>
        private static float _waitingSince = -1f;
        private static float _lastAsk = -1f;
        private static readonly Stopwatch SyncWatch = new Stopwatch();
        /// <summary>
        /// Figures from the most recent completed sync, kept across Reset.
        /// </summary>
        internal static double LastSyncMs;
        internal static int LastSyncBytes;
        internal static int LastSyncLayouts;

        internal static void Register(ZRoutedRpc rpc)
        {
            // The manifest and content handlers run on clients, and Need runs on the server.
            VgNet.Client(rpc, "VG_Layouts47_Manifest", OnManifest);
            VgNet.Client(rpc, "VG_Layouts47_Content", OnContent);
            VgNet.Server(rpc, "VG_Layouts47_Need", OnNeed);
        }

        internal static void Reset()
        {
            // Clears per-peer and waiting state, so every peer is treated as new.
            NeedAt.Clear();
            SentGeneration.Clear();
            _waitingSince = -1f;
            _lastAsk = -1f;
            SyncWatch.Reset();
        }

        // --- server side ---

        private static ZPackage ManifestPackage()
        {
            // Written as generation, count, then a key and value per entry; OnManifest reads them
            // back in the same order.
            var list = Layouts47Game.Local.Manifest();
            var pkg = new ZPackage();
            pkg.Write(Layouts47Game.Generation);
            pkg.Write(list.Count);
            foreach (var kv in list)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            return pkg;
        }

        internal static void SendManifest(long peer)
        {
            // Nothing is sent off the server, to peer 0, or to the server's own session.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == 0L || peer == ZDOMan.GetSessionID()) return;
            VgNet.ToPeer(peer, "VG_Layouts47_Manifest", ManifestPackage());
            // Recording the generation stops ServerTick from resending until the generation
            // changes.
            SentGeneration[peer] = Layouts47Game.Generation;
        }

        internal static int SendManifestToAll()
        {
            var count = 0;
            // Returns the number of peers sent to, and 0 when not running as server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_uid == ZDOMan.GetSessionID()) continue;
                SendManifest(peer.m_uid);
                count++;
            }
            return count;
        }

        // A once-a-second job on the server: announce the manifest to a client that connected, and again when the
        // generation changed; peers that left are forgotten.
        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextServerTick) return;
            // Runs at most once a second of game time.
            _nextServerTick = Time.time + 1f;
            var seen = new HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_uid == ZDOMan.GetSessionID()) continue;
                seen.Add(peer.m_uid);
                // A peer that was never sent a manifest, or was sent an older generation, gets the
                // current one.
                if (!SentGeneration.TryGetValue(peer.m_uid, out var gen) || gen != Layouts47Game.Generation)
                    SendManifest(peer.m_uid);
            }
            // The keys are copied because removing entries while enumerating the dictionary would
            // throw. Dropped peers get a fresh manifest if they come back.
            foreach (var uid in new List<long>(SentGeneration.Keys))
                if (!seen.Contains(uid)) { SentGeneration.Remove(uid); NeedAt.Remove(uid); }
        }

        private static bool IsConnectedPeer(long sender)
        {
            if (ZNet.instance == null) return false;
            foreach (var p in ZNet.instance.GetPeers())
                if (p != null && p.m_uid == sender && p.IsReady()) return true;
            return false;
        }

        private static void OnNeed(long sender, ZPackage pkg)
        {
            // Ignores senders that are not ready connected peers.
            if (!IsConnectedPeer(sender)) return;
            var now = Time.realtimeSinceStartup;
            // A second Need within a second is dropped, not queued. Example: a Need at 10.0 is
            // served, one at 10.6 is dropped, and one at 11.2 is served.
            if (NeedAt.TryGetValue(sender, out var last) && now - last < 1f) return;
            NeedAt[sender] = now;
            var generation = pkg.ReadInt();
            var asked = pkg.ReadInt();
            // A count of 0 is the client's request for the manifest. A different generation means
            // the names refer to a replaced manifest.
            if (asked == 0 || generation != Layouts47Game.Generation)
            {
                SendManifest(sender);   // the client's list is out of date, and the new one is the answer
                return;
            }
            var set = Layouts47Game.Local;
            // At most 256 names are read. An unknown name gets no reply, so the client asks again
            // on its next retry.
            for (var i = 0; i < asked && i < 256; i++)
            {
                var name = pkg.ReadString();
                var layout = set.Get(name);
                if (layout == null) continue;
                // Pack returns the bytes and whether they are compressed; the flag is written so
                // the client can unpack them.
                var data = LayoutSync47.Pack(LayoutJson47.Write(layout), out var compressed);
                var reply = new ZPackage();
                reply.Write(Layouts47Game.Generation);
                reply.Write(name);
                // The revision travels with the file.
                reply.Write(set.HashOf(name));
                reply.Write(compressed);
                reply.Write(data);
                VgNet.ToPeer(sender, "VG_Layouts47_Content", reply);
            }
        }

        // --- client side ---

        private static void OnManifest(long sender, ZPackage pkg)
        {
            // The server ignores its own broadcasts.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            var generation = pkg.ReadInt();
            var count = pkg.ReadInt();
            var entries = new List<KeyValuePair<string, string>>();
            // Reads at most 4096 entries, whatever count says.
            for (var i = 0; i < count && i < 4096; i++) entries.Add(new KeyValuePair<string, string>(pkg.ReadString(), pkg.ReadString()));
            SyncWatch.Reset();
            SyncWatch.Start();
            // Client.OnManifest stores the manifest and returns the names whose hashes do not
            // match the local set.
            var missing = Layouts47Game.Client.OnManifest(generation, entries, Layouts47Game.Local);
            LastSyncBytes = 0;
            LastSyncLayouts = 0;
            Plugin.Log.LogInfo($"Layouts: the server's manifest arrived ({entries.Count} layouts, generation {generation}); {missing.Count} to fetch.");
            if (missing.Count > 0)
            {
                Ask(missing);
                // The waiting clock starts only after the question is sent.
                _waitingSince = Time.realtimeSinceStartup;
            }
            else Done();
        }

        private static void Ask(List<string> names)
        {
            var pkg = new ZPackage();
            // Sends the client's generation so the server can detect an outdated question.
            pkg.Write(Layouts47Game.Client.Generation);
            pkg.Write(names.Count);
            foreach (var name in names) pkg.Write(name);
            VgNet.ToServer("VG_Layouts47_Need", pkg);
            _lastAsk = Time.realtimeSinceStartup;
        }

        private static void OnContent(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            var generation = pkg.ReadInt();
            var name = pkg.ReadString();
            var revision = pkg.ReadString();
            var compressed = pkg.ReadBool();
            var data = pkg.ReadByteArray();
            var reasons = new List<string>();
            // Rejected content is logged with its reasons and does not count toward the totals or
            // end the sync.
            if (!Layouts47Game.Client.OnContent(generation, name, revision, compressed, data, reasons))
            {
                Plugin.Log.LogWarning("Layouts: the server's " + name + " was not taken: " + string.Join("; ", reasons.ToArray()));
                return;
            }
            LastSyncBytes += data != null ? data.Length : 0;
            LastSyncLayouts++;
            // Done runs once the last needed layout has arrived and everything is in sync.
            if (Layouts47Game.Client.AllInSync(Layouts47Game.Local)) Done();
        }

        private static void Done()
        {
            SyncWatch.Stop();
            LastSyncMs = SyncWatch.Elapsed.TotalMilliseconds;
            _waitingSince = -1f;
            // Only the layouts that changed are rebuilt.
            var changed = Layouts47Game.RebuildChanged();
            Plugin.Log.LogInfo($"Layouts: in sync with the server ({LastSyncLayouts} layouts, {LastSyncBytes} bytes received in {LastSyncMs:0} ms){(changed.Count > 0 ? "; rebuilt: " + string.Join(", ", changed.ToArray()) : "")}.");
        }

        // A client that is not in sync re-asks five seconds after its last question or, without one, five seconds
        // after it started waiting, so a lost package does not leave it without layouts.
        internal static void ClientTick()
        {
            // Runs only on a remote client.
            if (!Layouts47Game.IsRemoteClient) return;
            var now = Time.realtimeSinceStartup;
            var client = Layouts47Game.Client;
            if (client.HasManifest && client.AllInSync(Layouts47Game.Local)) return;
            // The first tick without a wait in progress starts the clock.
            if (_waitingSince < 0f) _waitingSince = now;
            // Example: waiting since 20.0 with no question sent, the first retry comes at 25.0 or
            // later; after a question at 25.0, the next comes at 30.0 or later.
            if (_lastAsk >= 0f && now - _lastAsk < 5f) return;
            if (_lastAsk < 0f && now - _waitingSince < 5f) return;
            // Without a manifest the list stays empty, so the client asks for the manifest
            // instead.
            var missing = client.HasManifest ? LayoutSync47.Needed(client.Manifest, n => client.HashFor(n, Layouts47Game.Local)) : new List<string>();
            Plugin.Log.LogInfo("Layouts: still waiting for the server's layouts; asking again" + (missing.Count > 0 ? " for " + missing.Count + "." : " for the manifest."));
            if (missing.Count == 0)
            {
                var retry = new ZPackage();
                // Generation -1 with count 0 makes OnNeed answer with the manifest.
                retry.Write(-1);
                retry.Write(0);
                VgNet.ToServer("VG_Layouts47_Need", retry);
                _lastAsk = now;
            }
            else Ask(missing);
        }
    }

    // When a client connects, the server sends its layout manifest at once; the server tick is the fallback.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    internal static class LayoutsOnPeerInfo47
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                // Sends only from the server, to a ready peer that is already in the routed RPC
                // peer list; otherwise ServerTick sends it later.
                if (__instance == null || !__instance.IsServer() || rpc == null) return;
                var peer = __instance.GetPeer(rpc);
                if (peer == null || !peer.IsReady()) return;
                if (ZRoutedRpc.instance == null || !ZRoutedRpc.instance.m_peers.Contains(peer)) return;
                LayoutSync47Game.SendManifest(peer.m_uid);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Layouts: manifest on connect failed (the server tick sends it): " + e.Message); }
        }
    }

    // A proxy location whose layout is not ready yet waits before it spawns.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ShouldDelayProxyLocationSpawning))]
    internal static class LayoutProxyDelay47
    {
        private static void Postfix(int hash, ref bool __result)
        {
            try
            {
                // Only turns false into true, adding a delay while the layout for that location
                // hash is not ready. An exception leaves the game's answer unchanged.
                if (!__result && !Layouts47Game.LocationReady(hash)) __result = true;
            }
            catch { }
        }
    }
}
