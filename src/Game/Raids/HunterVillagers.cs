/*
 * Runs each hunter NPC on the client that owns it, thinking every 0.5 s. Each think tops up bolts,
 * then asks HunterRules for a phase from night, the flee start stored on the ZDO and the current
 * time. While fleeing, the goal is written into the static Fleeing map, and HunterFleePatch then
 * replaces MonsterAI.UpdateAI with a plain move. While fighting, it targets the best vampire
 * player within 60 m, limits weapons with attack-time holds and channels a stake request to the
 * server. With no player target, it falls back to the nearest vampire-owned piece near the base,
 * using a per-base piece scan cached for 0.5 s. Fight fills VampireIds before PieceOk reads it,
 * and the Scans cache is shared by all hunters.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    // The hunter NPC brain (runs on the owner): it fights until night, then runs 30 m away from its
    // base and despawns once the flee time is over.
    internal sealed class HunterBrain : MonoBehaviour
    {
        private const float ThinkEvery = 0.5f;
        /// <summary>
        /// Distance handed to HunterRules.FleePoint for the run away from the base.
        /// </summary>
        private const float FleeRun = 30f;
        /// <summary>
        /// Bolts are topped up to this count once per stocking.
        /// </summary>
        private const int BoltStock = 40;
        /// <summary>
        /// Flee goals keyed by the AI. Entries are removed on destroy, on loss of ownership, on
        /// despawn and whenever the hunter fights again.
        /// </summary>
        internal static readonly Dictionary<MonsterAI, Vector3> Fleeing = new Dictionary<MonsterAI, Vector3>();

        private Humanoid _h;
        private MonsterAI _ai;
        private ZNetView _nview;
        private float _nextThink;
        /// <summary>
        /// Reset when ownership is lost, so Stock runs again if this client becomes the owner once
        /// more.
        /// </summary>
        private bool _stocked;
        /// <summary>
        /// The player whose stake channel is running and the Time.time it began; _nextStakeRequest
        /// limits requests to one per 3 s.
        /// </summary>
        private Character _channelTarget;
        private float _channelSince;
        private float _nextStakeRequest;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            if (_ai != null) Fleeing.Remove(_ai);
        }

        private void Update()
        {
            if (_h == null || _ai == null || _nview == null || !_nview.IsValid()) return;
            // Another client drives this AI now, so the local flee goal is dropped and
            // HunterFleePatch stops moving it here.
            if (!_nview.IsOwner()) { Fleeing.Remove(_ai); _stocked = false; return; }
            if (_h.IsDead() || Time.time < _nextThink) return;
            _nextThink = Time.time + ThinkEvery;
            try { Think(); }
            catch (Exception e) { Plugin.Log.LogWarning("Hunter brain: " + e.Message); _nextThink = Time.time + 5f; }
        }

        private void Think()
        {
            ZDO zdo = _nview.GetZDO();
            if (!_stocked) Stock();
            // Falls back to the hunter's own position when no base was stored.
            Vector3 basePos = zdo.GetVec3("vg_hunter_base", _h.transform.position);
            long now = VgState.NowTicks();
            // A flee-since value of 0 means the flee has not started; the phase uses it with the
            // current ticks and FleeSeconds.
            HunterPhase phase = HunterRules.Phase(EnvMan.IsNight(), zdo.GetLong("vg_npc_flee_since", 0L), now,
                        VgConfig12.FleeSeconds.Value);
            switch (phase)
            {
                case HunterPhase.Despawn:
                    Fleeing.Remove(_ai);
                    _nview.Destroy();
                    return;
                case HunterPhase.StartFlee:
                case HunterPhase.Flee:
                    // The flee start is kept on the ZDO, so a new owner continues the same flee
                    // timer.
                    if (phase == HunterPhase.StartFlee) zdo.Set("vg_npc_flee_since", now);
                    Vector3 p = _h.transform.position;
                    float fx, fz;
                    HunterRules.FleePoint(p.x, p.z, basePos.x, basePos.z, FleeRun, out fx, out fz);
                    // Only x and z come from FleePoint; the current height is kept.
                    Fleeing[_ai] = new Vector3(fx, p.y, fz);
                    _ai.m_targetCreature = null;
                    _ai.m_targetStatic = null;
                    _channelTarget = null;
                    break;
                default:
                    Fleeing.Remove(_ai);
                    Fight(zdo, basePos);
                    break;
            }
        }

        // Picks the nearest vampire in reach (a stakeable one first) and channels a stake request to the
        // server; with no vampire in reach the hunter attacks the vampires' pieces around the base.
        private void Fight(ZDO zdo, Vector3 basePos)
        {
            VgSettings5 s = VgConfig5.S;
            bool canStake = VgConfig12.HuntersCanStake.Value;
            Player target = null;
            int bestRank = int.MaxValue;
            float bestDist = float.MaxValue;
            bool stakeable = false;
            bool staked = false;
            VampireIds.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                bool vampire = VgState.IsVampire(p);
                // Every vampire is recorded, at any distance, because PieceOk treats pieces built
                // by any vampire as theirs.
                if (vampire) VampireIds.Add(p.GetPlayerID());
                ZDO pz = VgState.Zdo(p);
                float dist = Vector3.Distance(transform.position, p.transform.position);
                // Non-vampires and players beyond 60 m are skipped before the costlier checks.
                if (!vampire || dist > 60f) continue;
                bool inHaven = Havens.HavenSense.Inside(p.transform.position, null);
                if (!HunterRules.MayTarget(true, p.IsDead(), VgRaidNpc.IsChoosing(p), inHaven, VgState.InMist(pz), dist))
                    continue;
                bool isStaked = VgState.IsStaked(pz);
                bool can = HunterRules.CanStake(canStake, true, false, false, false, isStaked, false, 0f, 1f,
                    p.GetHealth(), p.GetMaxHealth(), s.StakeHealthFraction, Downed.DownedModule.IsDowned(p)) == StakeCheck.Ok;
                int rank = HunterRules.Priority(can, isStaked);
                // A lower rank wins, and within a rank the closer player wins. Example: two
                // players of one rank at 12 m and 8 m give the 8 m one; at an equal distance the
                // first seen is kept.
                if (rank > bestRank || (rank == bestRank && dist >= bestDist)) continue;
                target = p; bestRank = rank; bestDist = dist; stakeable = can; staked = isStaked;
            }
            // The torch-only limit applies only while a player is targeted; with no target the
            // crossbow is released.
            Weapons(target != null && HunterRules.TorchOnly(staked));
            if (target != null)
            {
                _ai.m_targetCreature = target;
                _ai.m_targetStatic = null;
                _ai.SetAlerted(true);
                Channel(target, stakeable, bestDist, s.StakeRange, s.StakeChannelSeconds);
                return;
            }
            _channelTarget = null;
            // A player target from an earlier think is cleared, but any other creature target is
            // left for the AI to keep fighting.
            if (_ai.m_targetCreature is Player) _ai.m_targetCreature = null;
            if (_ai.m_targetCreature != null) return;
            Piece keep = _ai.m_targetStatic as Piece;
            // The current piece is kept while it still passes PieceOk; otherwise the nearest valid
            // piece is searched for.
            if (keep == null || !PieceOk(keep, zdo.GetLong("vg_hunter_target", 0L), basePos))
                _ai.m_targetStatic = FindPiece(zdo.GetLong("vg_hunter_target", 0L), basePos);
            if (_ai.m_targetStatic != null) _ai.SetAlerted(true);
        }

        /// <summary>
        /// Example with 3 channel seconds: the first think in range records the start, the thinks
        /// every 0.5 s after it wait until ChannelDone accepts about 3 s, and then one request is
        /// sent. Leaving range, losing stakeability or switching target resets the count.
        /// </summary>
        private void Channel(Player target, bool stakeable, float distance, float range, float seconds)
        {
            if (!stakeable || distance > range) { _channelTarget = null; return; }
            if (_channelTarget != target) { _channelTarget = target; _channelSince = Time.time; return; }
            if (!HunterRules.ChannelDone(Time.time - _channelSince, seconds) || Time.time < _nextStakeRequest) return;
            _nextStakeRequest = Time.time + 3f;
            _channelTarget = null;                  // a refusal restarts the count
            // Sends the hunter's and the target's ZDOIDs; the server decides whether the stake
            // happens.
            VgNet.ToServer("VG_HunterStake", VgNet.Pkg(_h.GetZDOID(), target.GetZDOID()));
        }

        // A last attack time in the future keeps the AI from striking with an item: the stake always,
        // the crossbow while only the torch may be used (it is also put away then).
        private void Weapons(bool torchOnly)
        {
            Inventory inv = _h.GetInventory();
            if (inv == null) return;
            // The hold lasts 10 s past now and is renewed on every think, so it never runs out
            // while the hunter fights.
            float holdUntil = Time.time + 10f;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                if (name == "VG_WoodenStake")
                {
                    item.m_lastAttackTime = holdUntil;
                }
                else if (name == "VG_HunterCrossbow")
                {
                    if (torchOnly)
                    {
                        item.m_lastAttackTime = holdUntil;
                        if (_h.GetRightItem() == item || _h.GetLeftItem() == item) _h.UnequipItem(item, false);
                    }
                    else if (item.m_lastAttackTime > Time.time)
                    {
                        // Lifts the crossbow hold as soon as more than the torch may be used
                        // again.
                        item.m_lastAttackTime = 0f;
                    }
                }
            }
        }

        private void Stock()
        {
            // Set first, so a missing inventory or bolt prefab is not retried until ownership is
            // lost and regained.
            _stocked = true;
            Inventory inv = _h.GetInventory();
            GameObject bolt = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("BoltBone") : null;
            if (inv == null || bolt == null) return;
            ItemDrop.ItemData itemData = bolt.GetComponent<ItemDrop>()?.m_itemData;
            if (itemData == null) return;
            int have = 0;
            // Bolts are counted across stacks by their shared item name. Example: 25 held adds 15
            // to reach 40.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item != null && item.m_shared != null && item.m_shared.m_name == itemData.m_shared.m_name)
                    have += item.m_stack;
            if (have < BoltStock) inv.AddItem(bolt, BoltStock - have);
        }

        // One broad scan per base per refresh; candidates are narrowed by distance and then exact piece
        // predicates.
        private static readonly HashSet<long> VampireIds = new HashSet<long>();
        /// <summary>
        /// Keyed by the exact base position, so hunters of one raid share one scan.
        /// </summary>
        private static readonly Dictionary<Vector3, BaseScan> Scans = new Dictionary<Vector3, BaseScan>();
        private static readonly List<Vector3> Pruned = new List<Vector3>();

        private sealed class BaseScan
        {
            public readonly List<Piece> Pieces = new List<Piece>();
            public float At = float.NegativeInfinity;
            public float Radius;
        }

        private static List<Piece> PiecesNear(Vector3 basePos)
        {
            float now = Time.time;
            float radius = VgConfig12.BaseRadius.Value;
            // At most every 10 s, scans unused for over 10 s are dropped; keys are gathered first
            // because the dictionary can't be changed while it is enumerated.
            if (now - _scansPrunedAt > 10f)
            {
                _scansPrunedAt = now;
                Pruned.Clear();
                foreach (KeyValuePair<Vector3, BaseScan> kv in Scans)
                    if (now - kv.Value.At > 10f) Pruned.Add(kv.Key);
                foreach (Vector3 stale in Pruned) Scans.Remove(stale);
            }
            Vector3 key = basePos;
            BaseScan scan;
            if (!Scans.TryGetValue(key, out scan))
                Scans[key] = scan = new BaseScan { At = float.NegativeInfinity };
            // A rescan happens when the scan is 0.5 s old, when the clock reads earlier than the
            // last scan, or when BaseRadius has changed.
            if (now - scan.At >= 0.5f || now < scan.At || scan.Radius != radius)
            {
                scan.Pieces.Clear();
                Piece.GetAllPiecesInRadius(basePos, radius, scan.Pieces);
                scan.At = now; scan.Radius = radius;
            }
            return scan.Pieces;
        }
        private static float _scansPrunedAt;

        /// <summary>
        /// Picks the valid piece nearest to the hunter itself, not to the base.
        /// </summary>
        private Piece FindPiece(long targetId, Vector3 basePos)
        {
            Piece best = null;
            float bestDist = float.MaxValue;
            foreach (Piece piece in PiecesNear(basePos))
            {
                if (!PieceOk(piece, targetId, basePos)) continue;
                float d = Vector3.Distance(transform.position, piece.transform.position);
                if (d >= bestDist) continue;
                bestDist = d;
                best = piece;
            }
            return best;
        }

        private static bool PieceOk(Piece piece, long targetId, Vector3 basePos)
        {
            if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return false;
            if (piece.GetComponent<WearNTear>() == null) return false;                // only damageable targets
            long creator = piece.GetCreator();
            // A creator of 0 never counts as theirs; the raid's target or any vampire seen in the
            // last Fight does.
            bool theirs = creator != 0 && (creator == targetId || VampireIds.Contains(creator));
            bool croft = HunterRaidKind.IsCroftEntrance(piece.m_nview.GetZDO().GetPrefab());
            Vector3 pos = piece.transform.position;
            // Pieces far above the base (interiors) or inside a haven count as inside.
            bool inside = pos.y > basePos.y + 600f || Havens.HavenSense.Inside(pos, null);
            // The 1 m slack beyond BaseRadius keeps pieces right at the scan edge valid.
            return HunterRules.MayAttackPiece(theirs, croft, inside) &&
                Vector3.Distance(pos, basePos) <= VgConfig12.BaseRadius.Value + 1f;
        }
    }

    /// <summary>
    /// Takes over the AI of fleeing hunters. For an owned AI found in HunterBrain.Fleeing, it
    /// clears the targets, moves toward the goal, reports the update as handled and skips the
    /// original UpdateAI. Every other AI runs the original code unchanged.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class HunterFleePatch
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            Vector3 goal;
            // The empty-map check lets the common case with no fleeing hunters return at once.
            if (HunterBrain.Fleeing.Count == 0 || !HunterBrain.Fleeing.TryGetValue(__instance, out goal)) return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return true;
            __instance.m_targetCreature = null;
            __instance.m_targetStatic = null;
            __instance.MoveTo(dt, goal, 0f, true);
            __result = true;
            return false;
        }
    }
}
