/*
 * Server-side detection for warning bells. Known holds bell ids from two sources: VgWarningBell's
 * Note calls and a periodic world scan that AdvanceScan spreads over several ticks. Tick first
 * advances that scan, then collects the positions of online vampires that BellRules.Triggers
 * accepts. Each known bell whose cooldown has passed and that has such a player in range is handed
 * to Ring. Ring records the time, may write it to the bell's ZDO, sends the ring and builder-ping
 * packets, and logs. All fields are static and persist across calls until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Bell
{
    /// <summary>
    /// The warning bell's detection loop, on the server. Each tick the server walks its known bells
    /// (learned when they were placed, topped up by a world scan spread over frames) and rings a bell
    /// when an online vampire that triggers it is within the configured radius and the bell's cooldown
    /// is over. The ring goes to the peer chosen by BellRules.ChooseRinger, and the bell's builder, if
    /// online, gets a ping.
    /// </summary>
    internal static class BellServer
    {
        private static readonly HashSet<ZDOID> Known = new HashSet<ZDOID>();
        /// <summary>
        /// Server-side last ring time per bell. It covers cases where ServerWritesKey declines to
        /// store the time on the ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> LastRingMemo = new Dictionary<ZDOID, long>();
        private static readonly List<ZDO> ScanBuffer = new List<ZDO>();
        /// <summary>
        /// Ids found stale in a tick are gathered here and removed after the loop, because changing
        /// Known while enumerating it would throw.
        /// </summary>
        private static readonly List<ZDOID> Gone = new List<ZDOID>();
        private static int _scanIndex;
        private static bool _scanning;
        private static float _nextScanAt;
        private static bool _loggedFirstScan;

        internal static void Note(ZDOID id)
        {
            // A none id is ignored.
            if (!id.IsNone())
            {
                Known.Add(id);
            }
        }

        internal static void Reset()
        {
            Known.Clear();
            LastRingMemo.Clear();
            ScanBuffer.Clear();
            Gone.Clear();
            _scanIndex = 0;
            _scanning = false;
            _nextScanAt = 0f;
            _loggedFirstScan = false;
        }

        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            // The scan advances even while no bells are known, since it is what fills Known.
            AdvanceScan();
            if (Known.Count == 0)
            {
                return;
            }

            // Only ONLINE players count.
            List<VgServer.ModuleOnline> online = VgServer.OnlineForModules().Where(o => o != null && o.Zdo != null && o.Zdo.IsValid()).ToList();
            if (online.Count == 0)
            {
                return;
            }

            bool detectsInvisible = VgConfig11.BellDetectsInvisible.Value;
            List<Candidate> candidates = new List<Candidate>();
            foreach (VgServer.ModuleOnline o in online)
            {
                if (!VgState.IsVampire(o.Zdo))
                {
                    continue;
                }

                bool invisible = o.Zdo.GetBool("com.igentuman.vampirizm.invisible");
                // The invisible flag is read from the player's ZDO and passed with the in-mist
                // state and the config setting; Triggers decides.
                if (ZaltaVel.Logic.BellRules.Triggers(true, VgState.InMist(o.Zdo), invisible, detectsInvisible))
                {
                    candidates.Add(new Candidate { Pos = o.Zdo.GetPosition() });
                }
            }

            if (candidates.Count == 0)
            {
                return;
            }

            float radius = VgConfig11.BellRadius.Value;
            float cooldown = VgConfig11.BellCooldownSeconds.Value;
            long now = VgState.NowTicks();
            // A ZDO whose prefab hash no longer matches the bell is treated as gone.
            int prefab = "VG_WarningBell".GetStableHashCode();
            Gone.Clear();

            foreach (ZDOID id in Known)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != prefab)
                {
                    Gone.Add(id);
                    continue;
                }

                long last;
                LastRingMemo.TryGetValue(id, out last);
                // A missing stored key reads as 0, and a missing memo entry leaves last at 0;
                // EffectiveLastRing combines the two.
                long effective = ZaltaVel.Logic.BellRules.EffectiveLastRing(zdo.GetLong("vg_bell_last_ring", 0L), last);
                // Bells still in cooldown are skipped before any distance checks; ShouldRing
                // checks again with the trigger result.
                if (!ZaltaVel.Logic.BellRules.CooldownOver(effective, now, cooldown))
                {
                    continue;
                }

                Vector3 pos = zdo.GetPosition();
                bool triggers = false;
                foreach (Candidate c in candidates)
                {
                    // One candidate in range is enough.
                    if (ZaltaVel.Logic.BellRules.WithinRadius(pos.x, pos.y, pos.z, c.Pos.x, c.Pos.y, c.Pos.z, radius))
                    {
                        triggers = true;
                        break;
                    }
                }

                if (!ZaltaVel.Logic.BellRules.ShouldRing(effective, now, cooldown, triggers))
                {
                    continue;
                }

                Ring(id, zdo, pos, now, online);
            }

            foreach (ZDOID id in Gone)
            {
                Known.Remove(id);
                LastRingMemo.Remove(id);
            }
        }

        private static void Ring(ZDOID id, ZDO zdo, Vector3 pos, long now, List<VgServer.ModuleOnline> online)
        {
            // The memo is updated first, so the cooldown holds even when the ZDO key is not
            // written.
            LastRingMemo[id] = now;

            // The bell ZDO carries the ring timestamp.
            long sessionId = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            // The owner counts as online when the owner is this server's own session or matches an
            // online peer's Uid.
            bool ownerOnline = owner != 0 && (owner == sessionId || online.Any(o => o.Uid == owner));
            if (ZaltaVel.Logic.BellRules.ServerWritesKey(owner, sessionId, ownerOnline))
            {
                zdo.Set("vg_bell_last_ring", now);
            }

            // The nearest online player to the bell.
            long nearestUid = 0;
            float best = float.MaxValue;
            foreach (VgServer.ModuleOnline o in online)
            {
                // Squared distances compare the same as real ones. Every online player is
                // considered, vampire or not, and on a tie the first stays.
                float d = (o.Zdo.GetPosition() - pos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearestUid = o.Uid;
                }
            }

            // When the owner is the server session on a dedicated server, this is false.
            bool ownerIsOwningMachine = ownerOnline && (owner != sessionId || ZNet.instance == null || !ZNet.instance.IsDedicated());
            long ringer = ZaltaVel.Logic.BellRules.ChooseRinger(owner, ownerIsOwningMachine, nearestUid);
            // A ringer of 0 means no ring packet is sent.
            if (ringer != 0)
            {
                VgNet.ToPeer(ringer, "VG_BellRing", VgNet.Pkg(id, pos.x, pos.y, pos.z, now));
            }

            // The bell's builder gets a ping, wherever they are.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            // The creator is resolved against the online player ids; the ping reaches that
            // player's peer only if they are in the online list.
            long pingTarget = ZaltaVel.Logic.BellRules.PingTarget(creator, online.Select(o => o.PlayerId));
            VgServer.ModuleOnline ownerRow = pingTarget != 0 ? online.FirstOrDefault(o => o.PlayerId == pingTarget) : null;
            if (ownerRow != null)
            {
                VgNet.ToPeer(ownerRow.Uid, "VG_BellPing", VgNet.Pkg(pos.x, pos.y, pos.z));
            }

            VgServer.LogForModules($"Warning bell {id} at ({pos.x:F0}, {pos.z:F0}) rang (sound by peer {ringer}, key by {(ZaltaVel.Logic.BellRules.ServerWritesKey(owner, sessionId, ownerOnline) ? "server" : "owner " + owner)}, builder {creator} {(ownerRow != null ? "pinged" : "offline")}).");
        }

        /// <summary>
        /// Spread the standing world scan over frames (never one ZDO sweep per tick). Logs once on the
        /// first completion.
        /// </summary>
        private static void AdvanceScan()
        {
            float now = Time.realtimeSinceStartup;
            if (!_scanning)
            {
                if (now < _nextScanAt)
                {
                    return;
                }

                _scanning = true;
                _scanIndex = 0;
                ScanBuffer.Clear();
            }

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // About 2 ms of work per tick; _scanIndex carries the position forward, so a large
                // world finishes over several ticks.
                while (sw.Elapsed.TotalMilliseconds < ScanBudgetMs)
                {
                    bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("VG_WarningBell", ScanBuffer, ref _scanIndex);
                    if (done)
                    {
                        // Ids are added only when a pass completes, so a bell dropped as gone
                        // comes back if the scan still finds it.
                        foreach (ZDO z in ScanBuffer)
                        {
                            if (z != null)
                            {
                                Known.Add(z.m_uid);
                            }
                        }

                        ScanBuffer.Clear();
                        _scanning = false;
                        // The next full scan starts no sooner than 5 seconds after this one
                        // completes.
                        _nextScanAt = now + 5f;
                        if (!_loggedFirstScan)
                        {
                            _loggedFirstScan = true;
                            Plugin.Log.LogInfo("Bell: first world scan done, " + Known.Count + " warning bell(s).");
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bell: ZDO scan failed: " + e.Message);
                // After a failure the partial results are discarded, and the next attempt restarts
                // from index 0 after 5 seconds.
                _scanning = false;
                ScanBuffer.Clear();
                _nextScanAt = now + 5f;
            }
        }

        private sealed class Candidate
        {
            public Vector3 Pos;
        }

        private const double ScanBudgetMs = 2.0;
    }
}
