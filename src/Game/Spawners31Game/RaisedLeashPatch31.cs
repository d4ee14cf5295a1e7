/*
 * Harmony patches that leash tracked creatures and block refused damage. After each
 * MonsterAI.UpdateAI, an active creature known to Spawners31Client and owned locally is handed to
 * Spawners32Client if it is Kind 20, or Kind 21 when BearUpdate returns true. Otherwise it is
 * pulled back to its source ZDO's position once WalkBack says it is too far. Both Destructible
 * prefixes cancel damage when DamageRefused is true.
 */
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Spawners31Game;

/// <summary>计划V3.10：UpdateAI 后把离出生点太远的亡者召回。
/// 走得太远就清掉目标、把巡逻点拉回出生点。
/// 仅持有方执行（持有方 = ZDO 所有者）。</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class RaisedLeashPatch31
{
    private static void Postfix(MonsterAI __instance)
    {
        // Returns early when no raised creatures are tracked.
        if (Spawners31Client.Raised.Count == 0 || __instance == null)
        {
            return;
        }
        var self = __instance.m_character;
        var info = Spawners31Client.Info(self);
        if (info == null || !Spawners31Client.Active(info) || self.m_nview == null || !self.m_nview.IsOwner())
        {
            return;
        }
        if (info.Kind == 20)
        {
            ZaltaVel.Game.Spawners32Game.Spawners32Client.GolemUpdate(__instance, self);
            return;
        }
        // If the source ZDO is not found, nothing happens this tick.
        var gen2 = ZDOMan.instance?.GetZDO(info.From);
        if (gen2 == null)
        {
            return;
        }
        if (info.Kind == 21 && ZaltaVel.Game.Spawners32Game.Spawners32Client.BearUpdate(__instance, self, gen2))
        {
            return; // Kind 21 棕熊：BearUpdate 已处理时不再召回
        }
        var point = gen2.GetPosition();
        // WalkBack compares the distance with the configured leash; false leaves the AI unchanged.
        if (!Spawners31.WalkBack(Vector3.Distance(self.transform.position, point), VgConfig31.LeashMeters.Value))
        {
            return;
        }
        // Both target kinds are cleared so neither keeps the creature away from home.
        __instance.m_targetCreature = null;
        __instance.m_targetStatic = null;
        // 拉回巡逻点，围绕出生点游荡
        __instance.SetPatrolPoint(point);
    }
}

/// <summary>计划V3.10：直接打 Destructible 的路径，被拒绝时取消伤害。</summary>
[HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
internal static class SpawnerDamagePatch31
{
    private static bool Prefix(Destructible __instance)
    {
        // Returning false makes Harmony skip the original Damage.
        return !Spawners31Client.DamageRefused(__instance);
    }
}

/// <summary>计划V3.10：跨端伤害走 RPC_Damage 的路径</summary>
[HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
internal static class SpawnerRpcDamagePatch31
{
    private static bool Prefix(Destructible __instance)
    {
        return !Spawners31Client.DamageRefused(__instance);
    }
}
