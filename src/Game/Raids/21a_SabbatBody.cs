/*
 * Three Harmony prefixes let the local player, and the game's AI, act on the NPC vampire raiders
 * listed in VgRaidNpc.Loaded. When holy water bursts, every living raider within the splash radius
 * takes spirit damage. When a human makes a secondary attack with a wooden stake, the nearest
 * raider in range that is weak enough is killed, or the player gets a message. MonsterAI.UpdateAI
 * is skipped whenever a raider's SabbatBrain reports that it moved the raider itself. Each prefix
 * steps aside for the original method when its conditions don't match, and errors inside its work
 * are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Holy water thrown by the local player damages every NPC vampire raider within the
    /// splash radius of the burst.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    internal static class SabbatHolyWaterPatch
    {
        private static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            try
            {
                // A projectile already marked as having hit is skipped, so repeated OnHit calls on
                // one flask do not splash twice.
                if (__instance == null || VgRaidNpc.Loaded.Count == 0 || __instance.m_didHit)
                    return;
                if (Utils.GetPrefabName(__instance.gameObject) != "VG_HolyWater_projectile")
                    return;

                // Only the local player's own flask counts.
                Player mine = __instance.m_owner as Player;
                if (mine == null || mine != Player.m_localPlayer)
                    return;
                VgSettings5 cfg = VgConfig5.S;

                // The loop walks a copy, so it is unaffected if damaging a raider changes Loaded.
                foreach (VgRaidNpc raid in new List<VgRaidNpc>(VgRaidNpc.Loaded))
                {
                    Character raider = raid != null ? raid.Character : null;
                    if (raider == null || raider.IsDead() || !VgRaidNpc.IsNpcVampire(raider)) continue;
                    // Distance is measured from the raider's center point, and the radius is
                    // inclusive. With a radius of 4, a raider centered 5 away is skipped.
                    if (Vector3.Distance(raider.GetCenterPoint(), hitPoint) > cfg.HolySplashRadius) continue;

                    HitData holy = new HitData();
                    holy.m_damage.m_spirit = cfg.HolySplashDamage;
                    holy.m_point = raider.GetCenterPoint();
                    // This points the hit from the burst outward to the raider; a raider centered
                    // exactly on the hit point gets a zero direction.
                    holy.m_dir = (raider.GetCenterPoint() - hitPoint).normalized;
                    holy.m_hitType = HitData.HitType.PlayerHit;
                    // Ties the hit to the throwing player.
                    holy.SetAttacker(mine);
                    raider.Damage(holy);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Holy water on NPC vampires failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A human's secondary attack with the wooden stake kills the nearest weakened NPC vampire
    /// raider in range. A player vampire in range is left to the regular stake handling; a raider
    /// in range that is not weak enough is reported to the player.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SabbatStakePatch
    {
        /// <summary>
        /// A priority above Harmony's default makes this prefix run before default-priority
        /// prefixes on StartAttack.
        /// </summary>
        [HarmonyPriority(900)]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // On an exception, returning true lets the ordinary attack go ahead.
            try { return Run(__instance, secondaryAttack, ref __result); }
            catch (Exception e) { Plugin.Log.LogWarning("Stake on NPC vampire failed: " + e.Message); return true; }
        }

        private static bool Run(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            Player core = __instance as Player;
            if (core == null || core != Player.m_localPlayer || !secondaryAttack || VgRaidNpc.Loaded.Count == 0)
                return true;
            // A vampire holding a stake falls through to the normal attack.
            if (!VgItems.Is(core.GetRightItem(), "VG_WoodenStake") || VgState.IsVampire(core))
                return true;

            VgSettings5 cfg = VgConfig5.S;
            // The configured stake range is padded by half a unit. It is used both for the
            // player-vampire check and for raiders.
            float range = cfg.StakeRange + 0.5f;
            // A living player vampire within range takes precedence: the original StartAttack runs
            // before any raider is considered.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == core || p.IsDead()) continue;
                if (VgState.IsVampire(p) && Vector3.Distance(p.transform.position, core.transform.position) <= range)
                    return true;
            }

            Character target = null;
            Character seen = null;
            float best = float.MaxValue;
            foreach (VgRaidNpc raid in VgRaidNpc.Loaded)
            {
                Character raider = raid != null ? raid.Character : null;
                if (raider == null || raider.IsDead() || !VgRaidNpc.IsNpcVampire(raider)) continue;
                float d = Vector3.Distance(raider.transform.position, core.transform.position);
                if (d > range) continue;
                // Any living raider in range is remembered here, before the health check, so it
                // can be told apart from no raider at all.
                seen = raider;

                // Only raiders that CanStake accepts, given distance, range, health and the
                // configured health fraction, become candidates; the closest one wins.
                if (!RaiderRules.CanStake(false, true, raider.IsDead(), d, range,
                    raider.GetHealth(), raider.GetMaxHealth(), cfg.StakeHealthFraction)) continue;
                if (d < best) { best = d; target = raider; }
            }
            if (target == null)
            {
                // With no raider in range, the stake swings normally; with only healthy raiders in
                // range, the attack is blocked and the player is told.
                if (seen == null) return true;
                VgClient.Show("$vg_msg_raider_not_weak");
                __result = false;
                return false;
            }

            HitData kill = new HitData();
            // The damage is far above any health value. With max health 500, it is 500*10+10000 =
            // 15000.
            kill.m_damage.m_damage = target.GetMaxHealth() * 10.0f + 10000.0f;
            kill.m_point = target.GetCenterPoint();
            kill.m_dir = (target.transform.position - core.transform.position).normalized;
            kill.m_hitType = HitData.HitType.PlayerHit;
            kill.SetAttacker(core);
            target.Damage(kill);
            VgClient.Show("$vg_msg_raider_staked");
            // Setting __result to false and returning false skips the original StartAttack.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Lets a raider's brain take over movement before the default MonsterAI update runs.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class SabbatMovePatch
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            SabbatBrain brain;
            // An AI with no registered brain goes through the default update untouched.
            if (SabbatBrain.ByAi.Count == 0 || !SabbatBrain.ByAi.TryGetValue(__instance, out brain) || brain == null) return true;
            try
            {
                bool done = brain.OverrideMove(__instance, dt);
                if (!done) return true;
                // When the brain moved the raider, UpdateAI's result is reported as true and the
                // default update is skipped.
                __result = true;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Raider move: " + e.Message); return true; }
        }
    }
}
