/*
 * This Harmony prefix runs before WearNTear.RPC_Damage and records the attacker's ZDOID on the
 * CampTotem registered for the damaged piece.
 */
using HarmonyLib;

namespace ZaltaVel.Settlements.Raids
{
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class TotemDamagePatch
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            // This is a cheap exit when no totems are registered.
            if (CampTotem.ByWear.Count == 0 || hit == null || __instance == null) return;
            if (!CampTotem.ByWear.TryGetValue(__instance, out CampTotem t) || t == null) return;
            // The empty catch drops any exception from attacker lookup, so the damage handler
            // still runs.
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker != null) t.LastAttacker = attacker.GetZDOID();
            }
            catch { }
        }
    }
}
