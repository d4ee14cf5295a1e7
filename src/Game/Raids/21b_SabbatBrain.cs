/*
 * Builds the raider NPC prefab once and gives it a SabbatBrain that drives each spawned raider.
 * Register creates the body through NpcBody.Create, turns off the MonsterAI's own fleeing,
 * aggravation and sleeping, and adds the brain. On the owning client, the brain's Update calls
 * Think every half second. Think settles carrying, a flee timer kept on the ZDO, and garlic
 * avoidance, then hunts, flees under sun burn, avoids garlic or despawns, and applies holy-font
 * damage. The Action and AwayFrom it stores are read by OverrideMove, which the MonsterAI.UpdateAI
 * prefix reaches through the static ByAi map, filled in Awake and cleared in OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Registers the raider NPC prefab and tunes its MonsterAI.
    /// </summary>
    internal static class SabbatPrefab
    {
        /// <summary>
        /// Item prefab names handed to NpcBody.Create with the body.
        /// </summary>
        private static readonly string[] Items =
        {
            "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "KnifeCopper"
        };

        private static bool _done;

        internal static void Register()
        {
            if (_done) return;
            // The flag is set before the try, so a failed registration is not retried.
            _done = true;
            try
            {
                // Health and drops are read from config once, when Register first runs.
                GameObject body = NpcBody.Create("VG_SabbatVampire", "raiders", "$vg_name_raider_npc", "Charred_Melee",
                    Character.Faction.Boss, VgConfig12.RaiderHealth.Value, Items, VgConfig12.RaiderDrops.Value);
                Tune(body.GetComponent<MonsterAI>());
                body.AddComponent<SabbatBrain>();
                Plugin.Log.LogInfo("Raider NPC prefab VG_SabbatVampire registered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Raider NPC prefab failed: " + e);
            }
        }

        private static void Tune(MonsterAI ai)
        {
            if (ai == null) return;
            // A flee threshold of zero stops the stock AI fleeing at low health; flight is decided
            // by the brain.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeInLava = true;
            ai.m_aggravatable = false;
            ai.m_passiveAggresive = false;
            ai.m_enableHuntPlayer = false;
            ai.m_sleeping = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_attackPlayerObjects = true;
            // The view range is raised to at least 50 and never lowered.
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
        }
    }

    /// <summary>
    /// The raider's brain. Runs on the owner only: picks the raider's action (hunt, avoid
    /// garlic, flee, despawn), its target, and applies sun and holy-font damage.
    /// </summary>
    internal sealed class SabbatBrain : MonoBehaviour
    {
        /// <summary>
        /// Maps each raider's AI to its brain, so the UpdateAI prefix can find a brain from the
        /// MonsterAI it patches.
        /// </summary>
        internal static readonly Dictionary<BaseAI, SabbatBrain> ByAi = new Dictionary<BaseAI, SabbatBrain>();

        /// <summary>
        /// Besides pacing Think, this is the time span Burn hands to SunDamage for each tick.
        /// </summary>
        private const float ThinkInterval = 0.5f;
        /// <summary>
        /// Players are hunted only when strictly closer than this; townsfolk are searched within
        /// it.
        /// </summary>
        private const float HuntRange = 90f;

        private ZNetView _nview;
        private Character _c;
        private MonsterAI _ai;
        private bool _setup;
        /// <summary>What the raider means to do this moment, computed in Think for the move hook.</summary>
        internal RaiderBrainAction Action { get; private set; }
        /// <summary>What it is to move away from: garlic, or its base when fleeing.</summary>
        internal Vector3 AwayFrom { get; private set; }
        private float _nextThink;
        private float _nextHoly;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _c = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            if (_ai != null) ByAi[_ai] = this;
        }

        private void OnDestroy()
        {
            if (_ai != null) ByAi.Remove(_ai);
        }

        private bool Owner { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }

        private void Update()
        {
            if (Time.time < _nextThink) return;
            // The next think is stamped before the try, so a throwing Think, or a non-owner, waits
            // another half second before trying again.
            _nextThink = Time.time + ThinkInterval;
            try
            {
                if (!Owner || _c == null || _c.IsDead() || _ai == null) return;
                // Setup runs on the first think made as owner, so it reads ZDO values written at
                // spawn.
                if (!_setup) Setup();
                Think();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Raider brain: " + e.Message); }
        }

        private void Setup()
        {
            _setup = true;
            // The spawn point is the raid base.
            ZDO zdo = _nview.GetZDO();
            Vector3 basePos = zdo.GetVec3("vg_npc_base", Vector3.zero);
            // A zero vector is treated as no base, and then no patrol point is set.
            if (basePos != Vector3.zero) _ai.SetPatrolPoint(basePos);
            // A guard does not despawn at day.
            _ai.SetDespawnInDay(!zdo.GetBool("vg_s43_guard", false));
        }

        /// <summary>
        /// Set on every think. While true, targets are cleared and OverrideMove hands movement to
        /// CarryClient57.Move.
        /// </summary>
        internal bool Carrying57 { get; private set; }

        private void Think()
        {
            ZDO zdo = _nview.GetZDO();
            Carrying57 = Village57.CarryClient57.Think(_c, _ai, zdo);
            if (Carrying57) { ClearTargets(); return; }
            VgSettings5 cfg = VgConfig5.S;
            bool inCity = Nidavellir100.ForgeGame100.InCity(transform.position);
            bool indoors = RaiderRules.IndoorNight(EnvMan.IsNight(), inCity);
            // Inside the city, the raider stops despawning by day, whatever Setup chose.
            if (inCity && _ai.DespawnInDay()) _ai.SetDespawnInDay(false);

            long now = VgState.NowTicks();
            // The flee start is kept on the ZDO as a tick count, not in a field, so whichever
            // client owns the raider continues the same timer.
            long since = zdo.GetLong("vg_npc_flee_since", 0L);
            bool fleeNow = ZaltaVel.Logic.Settlements43.Takeover43b.Flees(zdo.GetBool("vg_s43_guard", false),
                RaidNpcRules.ShouldFlee("raiders", indoors));
            // When fleeing begins, it is stamped once, and the raider drops its targets and its
            // alert.
            if (fleeNow && since == 0L)
            {
                since = now;
                zdo.Set("vg_npc_flee_since", since);
                ClearTargets();
                _ai.SetAlerted(false);
            }
            else if (!fleeNow && since != 0L)
            {
                // When fleeing ends, the stamp resets to zero, so the next flight starts a fresh
                // timer.
                since = 0L;
                zdo.Set("vg_npc_flee_since", 0L);
            }
            // The age is -1 when not fleeing, otherwise the seconds since the stamp. A flight
            // stamped 30 s ago gives 30. Math.Max keeps the age from going negative if now
            // precedes the stamp.
            double age = since == 0L ? -1.0 : TimeSpan.FromTicks(Math.Max(0L, now - since)).TotalSeconds;

            // Garlic is only avoided while not fleeing.
            Vector3 pos = transform.position;
            Vector3 garlicAt = pos;
            bool garlicing = !fleeNow && NearestAura(VgAura.AuraKind.Garlic, pos, cfg.GarlicWreathRadius, out garlicAt);
            if (garlicing) AwayFrom = garlicAt;

            // A guard (no fleeNow by day) decides as by night: it keeps its post.
            Action = RaiderRules.Decide(indoors || !fleeNow, age, VgConfig12.FleeSeconds.Value, garlicing);
            switch (Action)
            {
                case RaiderBrainAction.Despawn:
                    // Despawn returns before Holy, since the object is being destroyed.
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
                    return;
                case RaiderBrainAction.Flee:
                    ClearTargets();
                    // The raider flees away from its stored base; with none stored, AwayFrom falls
                    // back to its own position.
                    AwayFrom = zdo.GetVec3("vg_npc_base", pos);
                    // Sun damage applies only while fleeing, and only in daylight as
                    // RaiderRules.InDaylight reckons it with the city flag.
                    Burn(RaiderRules.InDaylight(EnvMan.IsDaylight(), inCity));
                    break;
                case RaiderBrainAction.AvoidGarlic:
                    ClearTargets();
                    break;
                default:
                    Hunt();
                    break;
            }
            // Holy-font damage applies for every action but Despawn.
            Holy(pos, cfg);
        }

        /// <summary>Nothing left to hunt: with a target still set the AI would walk off after it.</summary>
        private void ClearTargets()
        {
            _ai.m_targetCreature = null;
            _ai.m_targetStatic = null;
        }

        /// <summary>
        /// Hunts the nearest living player in range who is not a vampire (unless a betrayal makes
        /// that vampire prey) and not mid-transformation; with no such player, the nearest townsfolk.
        /// </summary>
        private void Hunt()
        {
            Player target = _ai.m_targetCreature as Player;
            if (target != null)
            {
                // A current target that died, is a vampire it does not hunt, or is
                // mid-transformation is dropped. Ghost mode and distance are not checked here.
                if (target.IsDead()
                    || (VgState.IsVampire(target) && !ZaltaVel.Settlements.Part43b4.Betrayals43b4.Hunts(_c, target))
                    || VgRaidNpc.IsChoosing(target))
                {
                    _ai.m_targetCreature = null;
                    target = null;
                }
            }

            Player best = null;
            float bestDist = HuntRange;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.InGhostMode()) continue;
                if (VgState.IsVampire(p) && !ZaltaVel.Settlements.Part43b4.Betrayals43b4.Hunts(_c, p)) continue;
                if (VgRaidNpc.IsChoosing(p)) continue;                // mid-transformation
                float dist = Vector3.Distance(p.transform.position, transform.position);
                if (dist < bestDist) { best = p; bestDist = dist; }
            }
            if (best == null)
            {
                // Townsfolk are picked only when no target at all is held.
                if (_ai.m_targetCreature == null)
                {
                    Character guard = Vcb52.Vcb52Game.NearestTownsfolk(_c, transform.position, HuntRange);
                    if (guard != null) { _ai.m_targetCreature = guard; _ai.m_targetStatic = null; _ai.SetAlerted(true); }
                }
                return;
            }
            // A still-valid current target is kept even if another player is closer; best is used
            // only when nothing is held.
            if (_ai.m_targetCreature == null) { _ai.m_targetCreature = best; _ai.m_targetStatic = null; }
            _ai.SetAlerted(true);
        }

        private void Burn(bool inDaylight)
        {
            float dmg = RaiderRules.SunDamage(_c.GetMaxHealth(), VgConfig12.RaiderSunDamagePercent.Value,
                ThinkInterval, inDaylight);
            // A damage of zero or less means no burn this tick.
            if (dmg <= 0.0f) return;
            HitData hit = new HitData();
            hit.m_damage.m_damage = dmg;
            hit.m_point = _c.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.Burning;
            _c.Damage(hit);
        }

        private void Holy(Vector3 pos, VgSettings5 s)
        {
            // _nextHoly is stamped only when a font is in range, so damage lands on the first
            // think near a font.
            if (Time.time < _nextHoly) return;
            if (VgAura.CountAround(VgAura.AuraKind.Holy, pos, s.HolyFontRadius) <= 0) return;
            // The tick has a floor of 0.5 s, and Think only runs every 0.5 s. A 1.2 s tick
            // therefore lands about every 1.5 s.
            _nextHoly = Time.time + Mathf.Max(0.5f, s.HolyFontTickSeconds);
            HitData hit = new HitData();
            hit.m_damage.m_spirit = s.HolyFontDamagePerTick;
            hit.m_point = _c.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Undefined;
            _c.Damage(hit);
        }

        private static bool NearestAura(VgAura.AuraKind kind, Vector3 pos, float radius, out Vector3 at)
        {
            at = pos;
            // Starting best at the radius limits the search to auras within it, inclusive. An
            // equal distance later in the list replaces the earlier one.
            float best = radius;
            bool found = false;
            foreach (VgAura a in VgAura.All)
            {
                if (a == null || a.Kind != kind || !a.IsPlaced) continue;
                float d = Vector3.Distance(a.transform.position, pos);
                if (d > best) continue;
                best = d; at = a.transform.position; found = true;
            }
            return found;
        }

        /// <summary>
        /// Called before MonsterAI.UpdateAI: true when the brain moved the raider itself and the
        /// default update must not run.
        /// </summary>
        internal bool OverrideMove(MonsterAI ai, float dt)
        {
            // Non-owners and dead raiders return false, so the default MonsterAI update runs.
            if (!Owner || _c == null || _c.IsDead()) return false;
            if (Carrying57) return Village57.CarryClient57.Move(ai, dt, _nview.GetZDO());

            switch (Action)
            {
                case RaiderBrainAction.AvoidGarlic:
                    ai.m_targetCreature = null;
                    ai.m_targetStatic = null;
                    ai.Flee(dt, AwayFrom);
                    return true;
                // Flee and Despawn move away from AwayFrom, like garlic. Despawn stays the action
                // until the destroy takes effect.
                case RaiderBrainAction.Flee:
                case RaiderBrainAction.Despawn:
                    ai.m_targetCreature = null;
                    ai.m_targetStatic = null;
                    ai.Flee(dt, AwayFrom);
                    return true;
            }
            // Hunt and any other action return false, leaving movement to MonsterAI chasing the
            // target that Hunt set.
            return false;
        }
    }
}
