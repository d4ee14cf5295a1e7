using System;
using HarmonyLib;
using ZaltaVel.Logic.Unlocks61;

namespace ZaltaVel.Game.Unlocks61
{
    /// <summary>
    /// P-VAMP-61: who fought a boss, for the race unlocks. The Character damage
    /// postfix notes the hitters on the boss's ZDO; the owner's death prefix then
    /// reports the kill with the hitters and the place.
    /// </summary>
    internal static class BossHits61
    {
        /// <summary>
        /// The patch classes are listed here to be applied together.
        /// </summary>
        internal static Type[] Patches => new[]
        {
            typeof(BossHitPatch61),
            typeof(BossDeathPatch61)
        };

        /// <summary>A live boss or elder character that counts, with its prefab name.</summary>
        internal static bool Counts(Character c, out string prefab)
        {
            prefab = null;
            // Players never count. The prefab stays null for them.
            if (c == null || c is Player) return false;
            prefab = Utils.GetPrefabName(c.gameObject);
            return UnlockBosses61.FromPrefab(prefab) != null;
        }
    }

    /// <summary>After a hit lands on the boss or an elder: note the hitter's player id on the character's ZDO.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossHitPatch61
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                // A hit without an attacker id cannot be credited.
                if (hit == null || hit.m_attacker.IsNone()) return;
                if (!BossHits61.Counts(__instance, out string _)) return;
                var nview = __instance.m_nview;
                // Only the owner writes the hit list, so hits reported from every client land in
                // one place.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZDOMan.instance == null) return;
                ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
                long playerId = attacker != null ? attacker.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                // Creatures and other non-player attackers have player id 0 and are not noted.
                if (playerId == 0L) return;
                ZDO boss = nview.GetZDO();
                string cur = boss.GetString("vg_u61_hit", "");
                string next = BossParticipation61.AddHitter(cur, playerId);
                // The ZDO is written only when a new hitter was added.
                if (next != cur) boss.Set("vg_u61_hit", next);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Race unlocks: boss hit not noted: " + e.Message);
            }
        }
    }

    /// <summary>At the boss's or elder's death (on the owner's machine): hand the kill to the server.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossDeathPatch61
    {
        /// <summary>
        /// As a prefix, this runs before OnDeath's own body, while the ZDO and its hit list can
        /// still be read.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (!BossHits61.Counts(__instance, out string prefab)) return;
                var nview = __instance.m_nview;
                // Only the owner reports, so each kill is sent to the server once.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                ZDO boss = nview.GetZDO();
                VgNet.ToServer("VG_Unlocks61_BossDeath", VgNet.Pkg(
                    boss.m_uid,
                    prefab,
                    __instance.transform.position,
                    boss.GetString("vg_u61_hit", "")));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Race unlocks: boss death not reported: " + e.Message);
            }
        }
    }
}
