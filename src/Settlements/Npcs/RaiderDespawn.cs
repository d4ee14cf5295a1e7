using UnityEngine;
using ZaltaVel.Settlements.Index44;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>The mark on a Bloodreaver raider (VS_Raider): the settlement index tracks it as a
    /// raider.</summary>
    public class RaiderDespawn : MonoBehaviour
    {
        private void Awake() { Patches44.Track(this, SettlementIndex44.KindOf(GetType())); }

        private void OnDestroy() { Patches44.Untrack(this); }
    }
}
