/*
 * Gives a networked creature a patrol point once: each frame until done, it waits for a valid
 * network view, then lets the owning peer set it unless the ZDO already has the patrol flag.
 */
using UnityEngine;

namespace ZaltaVel.Settlements.Npcs
{
    public class SettlerHome : MonoBehaviour
    {
        private bool _applied;

        private void Update()
        {
            if (_applied)
            {
                return;
            }
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            if (nview.GetZDO().GetBool("patrol", false))
            {
                _applied = true;
                return;
            }
            // Non-owners keep polling without marking done, so they act if ownership later moves
            // to them.
            if (!nview.IsOwner())
            {
                return;
            }
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetPatrolPoint();
            }
            _applied = true;
        }
    }
}
