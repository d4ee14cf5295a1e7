using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Holy;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy;

internal static class DarkMendNpc
{
    /// <summary>
    /// Set only while ApplyLocal's Damage call runs, together with HolyNpc.Delivering.
    /// </summary>
    internal static bool Applying;

    /// <summary>True for a villager, settler or townsfolk, or a raid NPC of the hunters kind.</summary>
    internal static bool IsHumanNpc(Character c)
    {
        if (c == null || c is Player) return false;
        bool settled = false;
        bool hunter = false;
        try
        {
            // A failed lookup counts as not settled; the hunters check runs only when none of the
            // three matched.
            settled = ZaltaVel.Game.Villages.VvInterop.IsVillager(c)
                      || ZaltaVel.Settlements.Part43b4.Settlers43b4.IsLiveSettler(c)
                      || ZaltaVel.Game.Vcb51.Vcb51Game.IsLiveTownsfolk(c);
        }
        catch { }
        try { hunter = !settled && ZaltaVel.Game.Shared.VgRaidNpc.KindOf(c) == "hunters"; }
        catch { }
        return HealRules25H.IsHumanNpc(false, settled, hunter);
    }

    /// <summary>Applies a dark-mending hit on the NPC's owner: here when this client owns him, else through the server when the caster is local.</summary>
    internal static void Deliver(Character npc, float damage, HealApi.Caster c)
    {
        if (npc == null || !(damage > 0f)) return;
        var view = npc.m_nview;
        if (view == null || !view.IsValid()) return;
        // The reveal runs on the caster's client before ownership is checked, whether the hit
        // lands here or goes through the server.
        if (c.Local) DarkMendReveal.OnLocalCaster(npc);
        if (view.IsOwner())
        {
            ApplyLocal(npc, damage, c.AttackerId);
            return;
        }
        // Only a local caster may send to the server, with the amount capped at 5000.
        if (c.Local)
            VgNet.ToServer("VG_DarkMendNpc",
                VgNet.Pkg(Mathf.Min(damage, 5000f), npc.GetZDOID()));
        else
            HealApi.WarnOnce("npc-remote-remote",
                "Healing: a dark mending on an NPC this client does not own, by a caster on another client, was dropped.");
    }

    /// <summary>Applies a dark-mending hit to a living human or vampire NPC on his owner.</summary>
    internal static void ApplyLocal(Character npc, float damage, ZDOID attacker)
    {
        if (npc == null || !(damage > 0f)) return;
        // The owner re-checks that the NPC is human or vampire and still alive.
        if (!HealRules25H.NpcVictimApplies(IsHumanNpc(npc),
            HolyNpc.IsVampireNpc(npc), npc.IsDead())) return;
        var hit = new HitData();
        // Capped again because an owner's direct call skips the server clamp.
        hit.m_damage.m_damage = Mathf.Min(damage, 5000f);
        hit.m_point = npc.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Undefined;
        // The caster resolves only if it is loaded in this client's scene; any failure leaves it
        // null.
        Character by = null;
        try
        {
            by = attacker.IsNone() || ZNetScene.instance == null
                ? null
                : ZNetScene.instance.FindInstance(attacker)?.GetComponent<Character>();
        }
        catch { by = null; }
        // A resolved caster becomes the hit's attacker and marks the NPC provoked;
        // an unresolved one leaves the hit without an attacker.
        if (DarkMendAttack27H.UseAttacker(!attacker.IsNone(), by != null))
        {
            hit.SetAttacker(by);
            if (by is Player) hit.m_hitType = HitData.HitType.PlayerHit;
            try { DarkMendProvoke.Mark(npc, attacker); }
            catch (Exception e) { HealApi.WarnOnce("npc-provoke", "Healing: marking a provoked NPC failed (not reported again): " + e.Message); }
        }
        else if (!attacker.IsNone())
            HealApi.WarnOnce("npc-attacker", "Healing: a dark mending's caster was not loaded on the NPC's owner; that hit had no attacker (not reported again).");
        // Both flags mark this hit as our own while Damage runs, and the finally clears them even
        // if it throws.
        Applying = true;
        HolyNpc.Delivering = true;
        try { npc.Damage(hit); }
        finally { Applying = false; HolyNpc.Delivering = false; }
    }

    /// <summary>NPC owner's client: applies a dark-mending hit the server forwarded.</summary>
    internal static void OnHit(long sender, ZPackage pkg)
    {
        // Read order: damage, victim ZDOID, caster ZDOID.
        float damage = HolyRules.ClampDamage(pkg.ReadSingle(), 5000f);
        ZDOID victim = pkg.ReadZDOID();
        ZDOID attacker = pkg.ReadZDOID();
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(victim) : null;
        var npc = go != null ? go.GetComponent<Character>() : null;
        // Dropped when the NPC is not loaded here or this client no longer owns it.
        if (npc == null || npc.m_nview == null || !npc.m_nview.IsValid() || !npc.m_nview.IsOwner()) return;
        ApplyLocal(npc, damage, attacker);
    }
}
