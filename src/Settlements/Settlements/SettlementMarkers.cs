using UnityEngine;
using ZaltaVel.Settlements.Index44;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>A settlement's mead hall banner (VS_HallBanner); indexed as a mead hall.</summary>
    public class MeadHallMarker : MonoBehaviour
    {
        private void Awake() { Patches44.Track(this, SettlementIndex44.KindOf(GetType())); }
        private void OnDestroy() { Patches44.Untrack(this); }
    }

    /// <summary>A building site (VS_BuildSite); indexed as a site.</summary>
    public class ConstructionSite : MonoBehaviour
    {
        private void Awake() { Patches44.Track(this, SettlementIndex44.KindOf(GetType())); }
        private void OnDestroy() { Patches44.Untrack(this); }
    }

    /// <summary>The chest a building site takes its materials from (VS_BuildChest); indexed as a
    /// build chest.</summary>
    public class BuildChest : MonoBehaviour
    {
        private void Awake() { Patches44.Track(this, SettlementIndex44.KindOf(GetType())); }
        private void OnDestroy() { Patches44.Untrack(this); }
    }
}
