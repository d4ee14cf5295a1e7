// Stand-in for Vampirizm's weaknesses: sunlight burns a vampire outside shelter by day (save in the twilight
// grace), and carried silver hurts them; each tick works out its damage and applies it to the player.
using System.Runtime.CompilerServices;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Effects
{
    public static class SunExposure
    {
        // Within the grace seconds after dawn or before dusk the light does no harm.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsTwilight(float dayFraction, float graceSeconds, float dayLengthSeconds)
        {
            if (dayLengthSeconds <= 0f) return false;
            float grace = graceSeconds / dayLengthSeconds;
            float dawn = 0.25f, dusk = (float)SleepRules.DuskFraction;
            return (dayFraction >= dawn && dayFraction < dawn + grace) || (dayFraction > dusk - grace && dayFraction <= dusk);
        }
    }

    public static class SunlightController
    {
        // How strongly the sun burns the player now: 0 for mortals, at night, under shelter and in the twilight.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Intensity(Player player)
        {
            if (player == null || player.IsDead()) return 0f;
            VampireController c = player.GetComponent<VampireController>();
            if (c == null || !c.State.IsVampire) return 0f;
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null || !EnvMan.IsDay() || player.InShelter()) return 0f;
            float dayLength = env.m_dayLengthSec;
            float fraction = dayLength > 0f ? (float)(ZNet.instance.GetTimeSeconds() % dayLength / dayLength) : 0f;
            if (SunExposure.IsTwilight(fraction, VampireConfig.Get(s => s.TwilightSeconds, 60f), dayLength)) return 0f;
            return 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(Player player, float dt)
        {
            float burn = Intensity(player) * VampireConfig.Get(s => s.SunDamagePerSecond, 5f) * dt;
            if (!(burn > 0f)) return;
            var hit = new HitData();
            hit.m_damage.m_fire = burn;
            hit.m_point = player.transform.position;
            player.Damage(hit);
        }
    }

    public static class SilverContactController
    {
        // Carried silver burns a vampire, scaled by the silver weakness.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(Player player, float dt)
        {
            if (player == null || player.IsDead()) return;
            VampireController c = player.GetComponent<VampireController>();
            if (c == null || !c.State.IsVampire || !CarriesSilver(player)) return;
            DamageScale scale = VampireDamageRules.Scale(true, false,
                VampireConfig.Get(s => s.SpiritDamageRule, true), VampireConfig.Get(s => s.WeaknessMultiplier, 2f));
            float burn = VampireConfig.Get(s => s.SilverDamagePerSecond, 2f) * scale.Whole * dt;
            if (!(burn > 0f)) return;
            var hit = new HitData();
            hit.m_damage.m_damage = burn;
            hit.m_point = player.transform.position;
            HitSource.IsSilver = true;
            try { player.Damage(hit); }
            finally { HitSource.IsSilver = false; }
        }

        private static bool CarriesSilver(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.Contains("Silver")) return true;
            return false;
        }
    }
}
