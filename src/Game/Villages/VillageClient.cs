using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Vcb51;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game.Villages
{
    /// <summary>
    /// The client's half of the village reveal: it forms the report (the village it stands in and
    /// the villagers who saw it) when something visible happens or the server asks it to look, and
    /// it keeps the revealed list the server pushes. That list is written on the player's own
    /// ZDO under <see cref="Ids15D.RevealedKey"/>, so every peer can tell a revealed vampire.
    /// </summary>
    internal static class VillageClient
    {
        /// <summary>One village's witnesses: its stone and the ids of those who saw the vampire.</summary>
        internal sealed class WitnessReport
        {
            public VvInterop.VillageInfo Village;
            public readonly List<ZDOID> Witnesses = new List<ZDOID>();
        }

        /// <summary>The list the server last pushed, comma-separated keys.</summary>
        private static string _revealed = "";
        private static string _listSent;
        private static float _nextList;
        private const float ListEverySeconds = 10f;

        /// <summary>VG_RevealCheck: the server saw something (a form change, a feed) and asks this
        /// client to look for witnesses.</summary>
        internal static void OnRevealCheck(long sender, ZPackage pkg)
        {
            Trigger(pkg.ReadString(), true);
        }

        /// <summary>VG_Revealed: the keys of the villages that know this player.</summary>
        internal static void OnRevealed(long sender, ZPackage pkg)
        {
            _revealed = pkg.ReadString() ?? "";
            Mark(Player.m_localPlayer);
        }

        /// <summary>
        /// Something visible happened: every village whose grounds the local vampire stands in and
        /// where someone saw it is reported to the server, which judges the claim. A reason that
        /// never reveals sends nothing; asked is true when the server asked for the look, false
        /// when the client's own power or state changed.
        /// </summary>
        internal static void Trigger(string reason, bool asked)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !VillageRules.IsRevealTrigger(reason)) return;
            // The server checks the vampire itself; a client's own event is only sent while it is one.
            if (!asked && !VgState.IsVampire(p)) return;
            float extra = VgConfig15D.RevealExtraMeters != null ? VgConfig15D.RevealExtraMeters.Value : 30f;
            var reports = new List<WitnessReport>();
            AddVillagerWitnesses(p, extra, reports);
            Settlers43b4.AddHeartWitnesses(p, extra, reports);
            Vcb51Game.AddTownWitnesses(p, extra, reports);
            foreach (WitnessReport r in reports)
            {
                if (r == null || r.Village == null || r.Witnesses.Count == 0) continue;
                var pkg = new ZPackage();
                pkg.Write(reason);
                pkg.Write(r.Village.Stone);
                pkg.Write(r.Village.Key);
                int n = Math.Min(r.Witnesses.Count, VillageRules.MaxWitnesses);
                pkg.Write(n);
                for (int i = 0; i < n; i++) pkg.Write(r.Witnesses[i]);
                VgNet.ToServer(Ids15D.RpcRevealReport, pkg);
            }
        }

        /// <summary>Vikings Village villagers who see the player inside their village's grounds.</summary>
        private static void AddVillagerWitnesses(Player p, float extraMeters, List<WitnessReport> into)
        {
            if (!VvInterop.Loaded) return;
            Vector3 pos = p.transform.position;
            var byKey = new Dictionary<long, WitnessReport>();
            foreach (Character c in VvInterop.AllVillagers())
            {
                if (c == null || c.IsDead()) continue;
                VvInterop.VillageInfo v = VvInterop.VillageOf(c);
                if (v == null) continue;
                if (!VillageRules.InRevealBand(VillageRules.Distance2D(pos.x, pos.z, v.Center.x, v.Center.z), v.Radius, extraMeters)) continue;
                Vector3 cp = c.transform.position;
                if (!VillageRules.WitnessInside(VillageRules.Distance2D(cp.x, cp.z, v.Center.x, v.Center.z), v.Radius)) continue;
                BaseAI ai = c.GetComponent<BaseAI>();
                ZNetView nv = c.m_nview;
                if (ai == null || nv == null || !nv.IsValid() || !ai.CanSeeTarget(p)) continue;
                if (!byKey.TryGetValue(v.Key, out WitnessReport report))
                {
                    report = new WitnessReport { Village = v };
                    byKey[v.Key] = report;
                    into.Add(report);
                }
                if (report.Witnesses.Count < VillageRules.MaxWitnesses) report.Witnesses.Add(nv.GetZDO().m_uid);
            }
        }

        /// <summary>Whether any village knows this player, read from the player's ZDO.</summary>
        internal static bool HasAnyReveal(Player p)
        {
            return !string.IsNullOrEmpty(RevealedOf(p));
        }

        /// <summary>Whether the village with this key knows the player.</summary>
        internal static bool IsRevealedTo(Player p, long key)
        {
            return VillageRules.Contains(RevealedOf(p), key);
        }

        private static string RevealedOf(Player p)
        {
            if (p == null) return "";
            if (p == Player.m_localPlayer && _revealed.Length > 0) return _revealed;
            ZNetView nv = p.m_nview;
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null ? z.GetString(Ids15D.RevealedKey, "") : "";
        }

        /// <summary>Writes the pushed list on the local player's ZDO (a new body after death
        /// gets it again on the next update).</summary>
        private static void Mark(Player p)
        {
            ZNetView nv = p != null ? p.m_nview : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            if (z.GetString(Ids15D.RevealedKey, "") != _revealed) z.Set(Ids15D.RevealedKey, _revealed);
        }

        /// <summary>Keeps the mark on the body and, every ten seconds, tells the server which
        /// village stones this client has loaded when that list changed.</summary>
        internal static void Update(Player p)
        {
            if (p == null) return;
            Mark(p);
            if (Time.time < _nextList) return;
            _nextList = Time.time + ListEverySeconds;
            List<VvInterop.VillageInfo> stones = VvInterop.LoadedStones();
            var keys = new List<long>();
            foreach (VvInterop.VillageInfo s in stones) keys.Add(s.Key);
            string list = VillageRules.FormatKeys(keys);
            if (stones.Count == 0 || list == _listSent) return;
            _listSent = list;
            var pkg = new ZPackage();
            pkg.Write(stones.Count);
            foreach (VvInterop.VillageInfo s in stones)
            {
                pkg.Write(s.Stone);
                pkg.Write(s.Key);
            }
            VgNet.ToServer(Ids15D.RpcVillageList, pkg);
        }

        internal static void Reset()
        {
            _revealed = "";
            _listSent = null;
            _nextList = 0f;
        }
    }
}
