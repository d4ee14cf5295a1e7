/*
 * Changes hits that the local player lands on non-player holy targets, through two paths chosen
 * per hit. A hit classed as holy leaves the hit untouched and adds the target to MaceTargets, and
 * the next Tick for the local player drains that list and deals holy damage. Any other non-None
 * kind replaces the hit with a clone whose damage is scaled by a silver multiplier. Both paths
 * size their effect from the Ratings helper, which reads the NPC generation for raiders.
 * MaceTargets is the only state the two paths share, and OnHit must fill it before Tick can act.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Game.Holy;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear
{
    // Hunter weapons against vampire NPCs: silver scales the local player's hit, the dawn mace
    // queues its targets for holy damage on the next tick.
    internal static class HunterWeaponsNpc39
    {
        /// <summary>
        /// Caps how many targets can wait between ticks: if a sixth target is struck before Tick
        /// runs, it is not queued and gets no holy damage for that hit.
        /// </summary>
        internal const int MaxPerFrame = 5;
        /// <summary>
        /// Set on the first WarnOnce call and never cleared here, so only the first failure's
        /// message reaches the log.
        /// </summary>
        private static bool _warned;

        internal static void WarnOnce(Exception e)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Hunter weapons on vampire NPCs failed (not reported again): " + e.Message);
        }

        internal static void OnHit(Character target, ref HitData hit)
        {
            // Hits that arrive while HolyNpc.Delivering is set pass through unchanged.
            if (hit == null || target == null || target is Player || HolyNpc.Delivering) return;
            var local = Player.m_localPlayer;
            // Only hits whose attacker is this client's own player object are changed; hits from
            // anyone else are left alone.
            if (local == null || !ReferenceEquals(hit.GetAttacker(), local)) return;
            if (!HolyNpc.IsHolyTarget(target)) return;

            // The weapon is identified by its drop prefab name, which is null when nothing is
            // held. Both toggles count as on when their config entry is absent.
            var kind = HunterWeapons38.ForHit(local.GetCurrentWeapon()?.m_dropPrefab?.name, true, HolyNpc.IsVampire(local),
                VgConfig38.CrossbowSilver?.Value ?? true, VgConfig38.DawnMaceHoly?.Value ?? true);
            if (kind == HunterWeapons38.Kind.None) return;
            if (kind == HunterWeapons38.Kind.Holy)
            {
                // The hit itself is not modified on this path; the holy damage is applied later by
                // Tick.
                if (MaceTargets.Count < MaxPerFrame) MaceTargets.Add(target);
                return;
            }

            bool raider = VgRaidNpc.IsNpcVampire(target);
            Ratings ratings = Ratings(target, raider);
            float weakness = GearClient.VampirizmWeakness();
            bool silver = false;
            // If reading the hit source throws, the hit is treated as non-silver.
            try { silver = Vampirizm.Combat.HitSource.IsSilver; }
            catch { }
            float mult = HunterWeapons38.SilverMultiplier(weakness,
                HunterWeapons38.NpcVampirizmFactor(raider, silver, weakness), ratings.Silver, VgConfig5.S.MaxReduction);
            // A multiplier of exactly 1 leaves the original hit object in place.
            if (mult == 1f) return;
            // The damage is scaled on a clone, and the ref parameter is pointed at it, so the
            // caller continues with the copy and the original HitData is not modified.
            var copy = hit.Clone();
            copy.m_damage.Modify(mult);
            hit = copy;
        }

        internal static void Tick(Player p)
        {
            if (MaceTargets.Count == 0) return;
            // The list is copied and cleared before the player checks, so targets queued while the
            // player is null, remote or dead are discarded, not kept for a later tick.
            var targets = MaceTargets.ToArray();
            MaceTargets.Clear();
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;

            // Damage defaults to 20 when unset. Exposure is on whenever the configured seconds are
            // above zero, with 5 assumed when unset.
            float damage = VgConfig38.DawnMaceHolyDamage?.Value ?? 20f;
            bool expose = (VgConfig38.DawnMaceExposureSeconds?.Value ?? 5f) > 0f;
            float moon = BloodMoon37.HolyOnVampire(BloodMoon37Game.Active, VgConfig37M.Effects());
            foreach (var target in targets)
            {
                // A queued target may be gone or no longer a holy target by the time the tick
                // runs, so it is checked again here.
                if (target == null || !HolyNpc.IsHolyTarget(target)) continue;
                Ratings ratings = Ratings(target, VgRaidNpc.IsNpcVampire(target));
                float amount = HunterWeapons38.HolyDamage(damage, ratings.Holy, VgConfig5.S.MaxReduction, moon);
                // When resistances bring the amount to zero or below, the target can still be
                // exposed without taking damage.
                if (amount > 0f)
                    HolyNpc.Hit(target, p, amount, 0f, expose);
                else if (expose)
                    HolyNpc.Expose(target);
            }
        }

        private static Ratings Ratings(Character npc, bool raider)
        {
            // Non-raiders are rated as generation 0.
            int generation = 0;
            if (raider)
            {
                var zdo = npc.m_nview != null ? npc.m_nview.GetZDO() : null;
                int fallback = RaiderRules.NpcGeneration(VgConfig12.NpcVampireGeneration.Value);
                // The generation comes from the "vg_npc_generation" key in the NPC's network data.
                // The configured fallback is used when there is no network view, no ZDO, or no
                // stored value.
                generation = zdo != null ? zdo.GetInt("vg_npc_generation", fallback) : fallback;
            }
            return HunterWeapons38.NpcRatings(raider, generation, VgConfig5.S.ResistByGeneration);
        }

        private static readonly List<Character> MaceTargets = new List<Character>();
    }
}
