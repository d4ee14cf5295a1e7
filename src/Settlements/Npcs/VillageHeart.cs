using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Settlements.Index44;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>A settlement's heart (VS_VillageHeart): the centre its grounds, standing, stock and
    /// reveal are measured from. Every loaded heart is in <see cref="Instances"/>.</summary>
    public class VillageHeart : MonoBehaviour
    {
        internal static readonly List<VillageHeart> Instances = new List<VillageHeart>();

        private void Awake()
        {
            Instances.Add(this);
            Patches44.Track(this, SettlementIndex44.KindOf(GetType()));
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            Patches44.Untrack(this);
        }

        /// <summary>The loaded heart nearest the point within the radius (inclusive), or null.</summary>
        internal static VillageHeart FindNearest(Vector3 pos, float radius)
        {
            VillageHeart best = null;
            float bestD = radius;
            foreach (VillageHeart h in Instances)
            {
                if (h == null) continue;
                float d = Vector3.Distance(h.transform.position, pos);
                if (d <= bestD) { best = h; bestD = d; }
            }
            return best;
        }
    }
}
