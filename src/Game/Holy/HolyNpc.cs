using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game.Holy;

internal static class HolyNpc
{
    // Token for our own Character.Damage calls on a vampire NPC.
    internal static bool Delivering;

    // Vampire NPCs are raid NPCs flagged as vampires, or characters carrying a boss marker.
    //
    // VgBossMarker.Live keeps the GetComponent probe off the path while no
    // boss marker is alive.
    internal static bool IsVampireNpc(Character c)
    {
        if (c == null || c is Player) return false;
        if (ZaltaVel.Game.Shared.VgRaidNpc.IsNpcVampire(c)) return true;
        // With no boss marker alive, only the raid flag can make an NPC a vampire, and any failure
        // in the component lookup counts as not a vampire.
        if (VgBossMarker.Live <= 0) return false;
        try { return c.GetComponent<VgBossMarker>() != null; } catch { return false; }
    }

    internal static bool IsVampire(Character c)
    {
        // A player's answer comes from ClassModGate.ClassesOff; any other character goes through
        // the vampire-NPC test.
        return c is Player p ? ClassModGate.ClassesOff(p) : IsVampireNpc(c);
    }

    internal static bool IsHolyTarget(Character c)
    {
        return IsVampireNpc(c) && !c.IsDead();
    }

    // `spirit` lands as spirit damage, `plain` as plain damage; `expose` adds the
    // holy-exposure effect after the hit.
    internal static void Hit(Character npc, Character attacker, float spirit, float plain, bool expose)
    {
        // Returns when neither amount is above zero, NaN included; a negative amount next to a
        // positive one is raised to zero below.
        if (npc == null || npc.IsDead() || (!(spirit > 0f) && !(plain > 0f))) return;
        var hit = new HitData();
        hit.m_damage.m_spirit = Mathf.Max(0f, spirit);
        hit.m_damage.m_damage = Mathf.Max(0f, plain);
        hit.m_point = npc.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.Undefined;
        if (attacker != null) hit.SetAttacker(attacker);
        // The finally clears Delivering even when Damage throws, so the flag is set only while
        // this one hit lands.
        Delivering = true;
        try { npc.Damage(hit); }
        finally { Delivering = false; }
        if (expose) Expose(npc);
    }

    internal static void Expose(Character npc)
    {
        // Failures are swallowed, so a missing status-effect manager never breaks the hit.
        try { npc?.GetSEMan()?.AddStatusEffect(VgEffects5.HolyExposureHash, true, 0, 0f, -1); }
        catch { }
    }
}
