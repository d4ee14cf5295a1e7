using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Raids
{
    /// <summary>
    /// A clanless camp's totem (VS_CampTotem): it names its clan on hover and remembers who last
    /// struck it, so the server can judge the breaker when it falls. Totems are found from their
    /// WearNTear through <see cref="ByWear"/>.
    /// </summary>
    public class CampTotem : MonoBehaviour, Hoverable
    {
        internal static readonly Dictionary<WearNTear, CampTotem> ByWear = new Dictionary<WearNTear, CampTotem>();

        /// <summary>The character whose hit last reached the totem (set by TotemDamagePatch).</summary>
        internal ZDOID LastAttacker = ZDOID.None;

        private ZNetView _nview;
        private WearNTear _wear;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _wear = GetComponent<WearNTear>();
            if (_wear != null) { ByWear[_wear] = this; _wear.m_onDestroyed += Broken; }
        }

        /// <summary>The totem fell: its owner reports it, with the last striker, for the server to judge.</summary>
        private void Broken()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            VgNet.ToServer("VG_S43TotemBroken", VgNet.Pkg(_nview.GetZDO().m_uid, transform.position, LastAttacker));
        }

        private void OnDestroy()
        {
            if (_wear != null) ByWear.Remove(_wear);
        }

        public string GetHoverName()
        {
            return VgText.L("$vg_s43b4_totem_name");
        }

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            return VgText.L(Camps43b.TotemHover(_nview.GetZDO().GetString("vg_s43_clan", "")));
        }
    }
}
