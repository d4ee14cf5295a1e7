using UnityEngine;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>
    /// A settler's errands: a caravan runner sets off to the stop the server picked. Also the
    /// item-name lookup the settlement jobs share.
    /// </summary>
    public class SettlerWork : MonoBehaviour
    {
        /// <summary>The shared (localizable) name of an item prefab, null when ObjectDB does not
        /// know it.</summary>
        internal static string SharedName(string itemPrefab)
        {
            if (string.IsNullOrEmpty(itemPrefab) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemPrefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>The owner sets the runner travelling to the stop and walks its AI there.</summary>
        internal void DepartTo(Vector3 at, StopKind43 kind)
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            z.Set("vs_cdest", at);
            // 1 = travelling, as the server sets it when a runner leaves.
            z.Set("vs_cstate", 1);
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null) ai.SetPatrolPoint(at);
        }
    }
}
