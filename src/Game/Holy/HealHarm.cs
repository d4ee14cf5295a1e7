using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy;

// Heals that hurt: reported by the healer, checked on the server and applied
// on the victim's own client.
internal static class HealHarm
{
    // Report a heal that hurts. Client to server, which forwards only to the victim.
    internal static void Report(Player victim, HealOutcome kind, float damage)
    {
        // Zero, negative or NaN damage sends nothing; the amount is capped at 5000 here and
        // clamped again on the server.
        if (victim == null || !(damage > 0f)) return;
        VgNet.ToServer(
            "VG_HealHarm",
            VgNet.Pkg((int)kind, Mathf.Min(damage, 5000f), victim.GetZDOID()));
    }

    internal static void ApplyLocal(Player p, HealOutcome kind, float damage)
    {
        if (p == null || !(damage > 0f)) return;
        // The victim re-checks the rule with its own class state, death and local mist flag before
        // taking any damage.
        if (!HealRules24.VictimApplies(kind, ClassModGate.ClassesOff(p), p.IsDead(), VgMist.Active))
            return;
        var hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.m_point = p.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Undefined;
        p.Damage(hit);
    }

    // Victim's client.
    internal static void OnHit(long sender, ZPackage pkg)
    {
        var kind = (HealOutcome)pkg.ReadInt();
        float damage = pkg.ReadSingle();
        // Always the local player; the server sends this only to the victim's peer.
        ApplyLocal(Player.m_localPlayer, kind, damage);
    }
}
