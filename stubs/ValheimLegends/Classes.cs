// Stand-in for Valheim Legends' classes: each class's abilities on the three ability keys (read every frame for
// the local player; the extra arguments are his levels in the Legends skills, 791 to 794, the abilities grow
// with), the strikes, heals and effects they make, and the effects themselves (the ability cooldowns, Dying
// Light's cooldown and the two regenerations).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimLegends
{
    internal static class Abilities
    {
        private static float s_chargeStart;

        internal static void ProcessInput(Player p, ValheimLegends.PlayerClass cls)
        {
            float s1 = Skill(p, 791), s2 = Skill(p, 792), s3 = Skill(p, 793), s4 = Skill(p, 794);
            switch (cls)
            {
                case ValheimLegends.PlayerClass.Berserker: Class_Berserker.Process_Input(p, s1); break;
                case ValheimLegends.PlayerClass.Druid: Class_Druid.Process_Input(p, s1); break;
                case ValheimLegends.PlayerClass.Duelist: Class_Duelist.Process_Input(p); break;
                case ValheimLegends.PlayerClass.Enchanter: Class_Enchanter.Process_Input(p, s1); break;
                case ValheimLegends.PlayerClass.Mage: Class_Mage.Process_Input(p, s1); break;
                case ValheimLegends.PlayerClass.Metavoker: Class_Metavoker.Process_Input(p, s1, s2); break;
                case ValheimLegends.PlayerClass.Monk: Class_Monk.Process_Input(p, s1, s2, s3); break;
                case ValheimLegends.PlayerClass.Priest: Class_Priest.Process_Input(p, s1); break;
                case ValheimLegends.PlayerClass.Ranger: Class_Ranger.Process_Input(p); break;
                case ValheimLegends.PlayerClass.Rogue: Class_Rogue.Process_Input(p, s1, s2); break;
                case ValheimLegends.PlayerClass.Shaman: Class_Shaman.Process_Input(p, s1, s2, s3, s4); break;
                case ValheimLegends.PlayerClass.Valkyrie: Class_Valkyrie.Process_Input(p); break;
            }
        }

        private static float Skill(Player p, int skill)
        {
            return p.m_skills != null ? p.m_skills.GetSkillLevel((Skills.SkillType)skill) : 0f;
        }

        /// <summary>1 at skill 0, 2 at skill 100.</summary>
        internal static float Power(float skill) { return 1f + skill / 100f; }

        internal static bool Key(int n)
        {
            return Input.GetKeyDown((n == 1 ? ValheimLegends.Ability1 : n == 2 ? ValheimLegends.Ability2 : ValheimLegends.Ability3).Value);
        }

        /// <summary>True (and the cooldown starts) when the effect T the cooldown is kept as is not on the player.</summary>
        internal static bool Ready<T>(Player p, float seconds) where T : StatusEffect
        {
            int hash = typeof(T).Name.GetStableHashCode();
            if (p.GetSEMan().HaveStatusEffect(hash)) return false;
            p.GetSEMan().AddStatusEffect(Effect<T>(seconds), true);
            return true;
        }

        internal static T Effect<T>(float ttl) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = typeof(T).Name;
            se.m_ttl = ttl;
            return se;
        }

        /// <summary>Hits the caster's enemies within the radius of the point; how many.</summary>
        internal static int Strike(Player caster, Vector3 point, float radius, HitData.DamageTypes damage, int skill)
        {
            var around = new List<Character>();
            Character.GetCharactersInRange(point, radius, around);
            int hit = 0;
            foreach (Character c in around)
            {
                if (c == caster || c.IsDead() || !BaseAI.IsEnemy(caster, c)) continue;
                var h = new HitData { m_damage = damage, m_point = c.transform.position, m_dir = (c.transform.position - caster.transform.position).normalized, m_skill = (Skills.SkillType)skill };
                h.SetAttacker(caster);
                c.Damage(h);
                hit++;
            }
            return hit;
        }

        /// <summary>Gives the effect to the players within the radius of the caster (himself too).</summary>
        internal static void Buff<T>(Player caster, float radius, float ttl, float healPerSecond) where T : SE_Regeneration
        {
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl.IsDead() || Vector3.Distance(pl.transform.position, caster.transform.position) > radius) continue;
                T se = Effect<T>(ttl);
                se.m_healPerSecond = healPerSecond;
                pl.GetSEMan().AddStatusEffect(se, true);
            }
        }

        internal static Vector3 Ahead(Player p, float metres) { return p.transform.position + p.transform.forward * metres; }

        /// <summary>The charge of a held key: true on the frame it is let go after a charge began.</summary>
        internal static bool Charge(Player p, KeyCode key, ref bool charging, out float seconds)
        {
            seconds = 0f;
            bool held = Input.GetKey(key);
            if (held && !charging && Ready<SE_Ability1_CD>(p, 15f)) { charging = true; s_chargeStart = Time.time; }
            if (held || !charging) return false;
            charging = false;
            seconds = Time.time - s_chargeStart;
            return true;
        }
    }

    public static class Class_Berserker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill)
        {
            if (Abilities.Charge(player, ValheimLegends.Ability1.Value, ref ValheimLegends.isChargingDash, out float held))
                Execute_Dash(player, player.transform.forward, Mathf.Min(12f, 3f + held * 4f) * Abilities.Power(skill));
        }

        /// <summary>Rushes the distance ahead and cuts the enemies where he lands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Dash(Player player, Vector3 direction, float distance)
        {
            player.transform.position += direction.normalized * distance;
            Abilities.Strike(player, player.transform.position, 3f, new HitData.DamageTypes { m_slash = 25f }, 791);
        }
    }

    public static class Class_Druid
    {
        /// <summary>Held, the first key channels the seed's regeneration onto the players around, once a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill)
        {
            ValheimLegends.isChanneling = Input.GetKey(ValheimLegends.Ability1.Value);
            if (ValheimLegends.isChanneling && Abilities.Ready<SE_Ability1_CD>(player, 1f))
                Abilities.Buff<SE_SeedRegeneration>(player, 8f, 5f, 2f * Abilities.Power(skill));
        }
    }

    public static class Class_Duelist
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 6f)) Execute_Slash(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Slash(Player player)
        {
            Abilities.Strike(player, Abilities.Ahead(player, 2f), 2.5f, new HitData.DamageTypes { m_slash = 30f }, 791);
        }
    }

    public static class Class_Enchanter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 10f)) Execute_Attack(player, Abilities.Ahead(player, 6f), 3f * Abilities.Power(skill));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Attack(Player player, Vector3 point, float radius)
        {
            Abilities.Strike(player, point, radius, new HitData.DamageTypes { m_lightning = 25f }, 792);
        }
    }

    public static class Class_Mage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, Mathf.Max(2f, 8f / Abilities.Power(skill)))) Execute_Attack(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Attack(Player player)
        {
            Abilities.Strike(player, Abilities.Ahead(player, 8f), 4f, new HitData.DamageTypes { m_fire = 30f }, 793);
        }
    }

    public static class Class_Metavoker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill1, float skill2)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 10f)) Execute_Attack(player, Abilities.Ahead(player, 6f), 4f * Abilities.Power(skill1));
            if (Abilities.Key(2) && Abilities.Ready<SE_Ability2_CD>(player, 20f))
                Abilities.Strike(player, player.transform.position, 5f * Abilities.Power(skill2), new HitData.DamageTypes { m_spirit = 20f }, 792);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Attack(Player player, Vector3 point, float radius)
        {
            Abilities.Strike(player, point, radius, new HitData.DamageTypes { m_spirit = 25f }, 792);
        }
    }

    public static class Class_Monk
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill1, float skill2, float skill3)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 5f)) Execute_Attack(player, Abilities.Ahead(player, 2f), 2.5f * Abilities.Power(skill1));
            if (Abilities.Key(2) && Abilities.Ready<SE_Ability2_CD>(player, 12f)) Impact_Effect(player, player.transform.position);
            if (Abilities.Key(3) && Abilities.Ready<SE_Ability3_CD>(player, 30f)) Abilities.Buff<SE_Regeneration>(player, 0f, 10f, 3f * Abilities.Power(skill3));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Attack(Player player, Vector3 point, float radius)
        {
            Abilities.Strike(player, point, radius, new HitData.DamageTypes { m_blunt = 30f }, 791);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Impact_Effect(Player player, Vector3 point)
        {
            Abilities.Strike(player, point, 4f, new HitData.DamageTypes { m_blunt = 20f }, 791);
        }
    }

    public static class Class_Priest
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 15f)) HealNearbyPlayers(player, 10f, 20f * Abilities.Power(skill));
            if (Abilities.Key(2) && Abilities.Ready<SE_Ability2_CD>(player, 30f)) PurgeStatus_NearbyPlayers(player, 10f, VL_GlobalConfigs.c_priestPurgeHeal * Abilities.Power(skill));
        }

        /// <summary>Heals every player within the radius of the Priest, himself too.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HealNearbyPlayers(Player player, float radius, float amount)
        {
            foreach (Player pl in Player.GetAllPlayers())
                if (!pl.IsDead() && Vector3.Distance(pl.transform.position, player.transform.position) <= radius) pl.Heal(amount);
        }

        /// <summary>Takes the effects (not the ability cooldowns) off every player within the radius and heals them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PurgeStatus_NearbyPlayers(Player player, float radius, float heal)
        {
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl.IsDead() || Vector3.Distance(pl.transform.position, player.transform.position) > radius) continue;
                foreach (StatusEffect se in new List<StatusEffect>(pl.GetSEMan().GetStatusEffects()))
                    if (!(se is SE_Cooldown)) pl.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                pl.Heal(heal);
            }
        }
    }

    public static class Class_Ranger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 10f))
                Abilities.Strike(player, Abilities.Ahead(player, 15f), 1.5f, new HitData.DamageTypes { m_pierce = 35f }, 794);
        }
    }

    public static class Class_Rogue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill1, float skill2)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, Mathf.Max(2f, 8f / Abilities.Power(skill1)))) Execute_Throw(player);
            if (Abilities.Key(2) && Abilities.Ready<SE_Ability2_CD>(player, 20f))
                Abilities.Strike(player, Abilities.Ahead(player, 1.5f), 2f, new HitData.DamageTypes { m_pierce = 40f * Abilities.Power(skill2) }, 794);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Throw(Player player)
        {
            Abilities.Strike(player, Abilities.Ahead(player, 10f), 1.5f, new HitData.DamageTypes { m_pierce = 15f, m_poison = 10f }, 794);
        }
    }

    public static class Class_Shaman
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player, float skill1, float skill2, float skill3, float skill4)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 20f)) Abilities.Buff<SE_Regeneration>(player, 10f, 10f, 3f * Abilities.Power(skill1));
            if (Abilities.Key(2) && Abilities.Ready<SE_Ability2_CD>(player, 8f))
                Abilities.Strike(player, Abilities.Ahead(player, 6f), 3f, new HitData.DamageTypes { m_spirit = 20f * Abilities.Power(skill2) }, 793);
            if (Abilities.Key(3) && Abilities.Ready<SE_Ability3_CD>(player, 12f))
                Abilities.Strike(player, player.transform.position, 4f * Abilities.Power(skill4), new HitData.DamageTypes { m_frost = 20f * Abilities.Power(skill3) }, 793);
        }
    }

    public static class Class_Valkyrie
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process_Input(Player player)
        {
            if (Abilities.Key(1) && Abilities.Ready<SE_Ability1_CD>(player, 10f)) Execute_Attack(player, Abilities.Ahead(player, 6f), 3f);
        }

        /// <summary>Leaps to the point and lands on it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute_Attack(Player player, Vector3 point, float radius)
        {
            player.transform.position = point;
            Impact_Effect(player, point);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Impact_Effect(Player player, Vector3 point)
        {
            Abilities.Strike(player, point, 3f, new HitData.DamageTypes { m_blunt = 30f }, 795);
        }
    }

    public class SE_Cooldown : StatusEffect { }
    public class SE_Ability1_CD : SE_Cooldown { }
    public class SE_Ability2_CD : SE_Cooldown { }
    public class SE_Ability3_CD : SE_Cooldown { }
    public class SE_DyingLight_CD : SE_Cooldown { }

    /// <summary>Heals its character m_healPerSecond each second it lasts.</summary>
    public class SE_Regeneration : StatusEffect
    {
        public float m_healPerSecond;
        private float m_tick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            m_tick += dt;
            if (m_tick < 1f || m_character == null) return;
            m_tick -= 1f;
            m_character.Heal(m_healPerSecond);
        }
    }

    /// <summary>A regeneration that grows by m_growthPerSecond each second it lasts.</summary>
    public class SE_SeedRegeneration : SE_Regeneration
    {
        public float m_growthPerSecond = 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateStatusEffect(float dt)
        {
            m_healPerSecond += m_growthPerSecond * dt;
            base.UpdateStatusEffect(dt);
        }
    }
}
