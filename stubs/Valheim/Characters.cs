// Stand-in for the game: characters (Character, Humanoid, Player), hits (HitData), status
// effects (SEMan, StatusEffect, SE_Stats), skills and the creature AI and parts src/ reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        Burning,
        Poisoned
    }

    public enum DamageModifier
    {
        Normal,
        Resistant
    }

    public enum DamageType
    {
        Frost
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public DamageTypes Clone() { return (DamageTypes)MemberwiseClone(); }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public bool m_ranged;
    public bool m_ignorePVP;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public int m_toolTier;

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public bool HaveAttacker() { return !m_attacker.IsNone(); }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        AnimalsVeg,
        ForestMonsters,
        Boss,
        MistlandsMonsters,
        Dverger
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1f;
    public HitData m_lastHit;

    public ZNetView m_nview;
    protected SEMan m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && GetMaxHealth() <= 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
        }
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public SEMan GetSEMan() { return m_seman; }

    public virtual bool IsPlayer() { return false; }

    public bool IsBoss() { return m_boss; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() { return ""; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return GetMaxHealth();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }

    public virtual bool IsDead()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);
    }

    /// <summary>A hit from someone: handed to the owner's RPC_Damage (here, in this process).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead()) return;
        m_lastHit = hit;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        RPC_Heal(ZDOMan.GetSessionID(), hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHealth(float hp)
    {
        if (hp <= 0f) return;
        SetHealth(Mathf.Max(GetHealth() - hp, 0f));
        CheckDeath();
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = 0)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short level)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        return AddStatusEffect(template, false, itemLevel, skillLevel, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = 0)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash) return se;
        }
        return null;
    }

    /// <summary>Runs every effect for a frame and drops those whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    public Character m_character;
    protected float m_time;

    public int NameHash() { return name.GetStableHashCode(); }

    public StatusEffect Clone()
    {
        StatusEffect clone = (StatusEffect)MemberwiseClone();
        return clone;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public float GetRemaningTime() { return m_ttl - m_time; }

    public virtual string GetTooltipString() { return m_tooltip; }

    public virtual string GetIconText() { return ""; }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ResetTime()
    {
        base.ResetTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Axes,
        Bows,
        Crafting,
        Pickaxes
    }
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
}

public class Tameable : MonoBehaviour
{
}

public class Ragdoll : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
}

public class ZSyncAnimation : MonoBehaviour
{
}
