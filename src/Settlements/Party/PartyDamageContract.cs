using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using UnityEngine;

namespace ZaltaVel.Settlements.Party
{
    /// <summary>
    /// What a hit does to a settler (Party43.Damage): player and turret hits never land on a
    /// settler who is not wild, a party member takes none away from its owner or without an
    /// attacker, and a fallen-back member takes a quarter.
    /// </summary>
    internal static class PartyDamageContract
    {
        internal static bool AllowDamage(Character target, HitData hit)
        {
            if (target == null || hit == null) return true;
            SettlerRecruitable settler = target.GetComponent<SettlerRecruitable>();
            ZDO z = target.m_nview != null && target.m_nview.IsValid() ? target.m_nview.GetZDO() : null;
            if (settler == null || z == null) return true;
            int state = z.GetInt(SettlementServer43.StateKey, 0);
            long recruiter = z.GetLong(SettlementServer43.RecruiterKey, 0L);
            bool member = SettlementServer43.IsPartyMemberOf(state, recruiter,
                z.GetBool(SettlementServer43.PartyKey, false), recruiter);
            Character attacker = hit.GetAttacker();
            // A turret is no character: the hit names the turret's own object.
            GameObject from = attacker == null && hit.HaveAttacker() && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(hit.m_attacker) : null;
            bool turretHit = from != null && from.GetComponent<Turret>() != null;
            bool ownerNearby = false;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == recruiter
                        && Vector3.Distance(p.transform.position, target.transform.position) <= PartySystem.AwayDistance)
                    ownerNearby = true;
            DamageVerdict43 v = Party43.Damage(true, state == SettlementServer43.StateWild, attacker is Player,
                turretHit, member, attacker == null, ownerNearby, (Stance43)z.GetInt(SettlementServer43.StanceKey, 0));
            if (!v.Allow) return false;
            if (v.Multiplier != 1f) hit.m_damage.Modify(v.Multiplier);
            return true;
        }
    }
}
