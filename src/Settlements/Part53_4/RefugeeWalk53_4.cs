/*
 * Sends refugee settlers walking toward a destination stored in their ZDO. Every two seconds it
 * visits each settler whose ZDO this peer owns. When the refugee state is 1 or 2 and a destination
 * other than the zero vector is set, it clears the follow target and sets that destination as the
 * patrol point. The last destination applied for each ZDO is remembered, so the AI is only
 * redirected when the destination changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZaltaVel.Settlements.Part53_4
{
    internal static class RefugeeWalk53_4
    {
        private static readonly Dictionary<ZDOID, Vector3> Applied =
            new Dictionary<ZDOID, Vector3>();
        private static float _next;

        internal static void Update()
        {
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 2f;
            // Once more than 256 entries pile up, the map is emptied wholesale. The next pass then
            // reapplies the destination to every settler still walking.
            if (Applied.Count > 256)
            {
                Applied.Clear();
            }
            foreach (var settler in Npcs.SettlerRecruitable.Instances)
            {
                if (settler == null)
                {
                    continue;
                }
                var view = settler.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }
                var zdo = view.GetZDO();
                int state = zdo.GetInt("vg_l534_ref_state", 0);
                if (state != 1 && state != 2)
                {
                    continue;
                }
                Vector3 dest = zdo.GetVec3("vg_l534_ref_dest", Vector3.zero);
                // The zero vector is the default for a missing key, so it is treated as having no
                // destination.
                if (dest == Vector3.zero)
                {
                    continue;
                }
                if (Applied.TryGetValue(zdo.m_uid, out var done) && done == dest)
                {
                    continue;
                }
                var ai = settler.GetComponent<MonsterAI>();
                if (ai == null)
                {
                    continue;
                }
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint(dest);
                Applied[zdo.m_uid] = dest;
            }
        }
    }
}
