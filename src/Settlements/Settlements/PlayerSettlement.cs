using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// A settlement banner a player raised (VS_SettlementBanner, and the vampire's haven banner
    /// cloned from it): it names the settlement and opens its panel. Every loaded banner is in
    /// <see cref="Instances"/>.
    /// </summary>
    public class PlayerSettlement : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        internal static readonly List<PlayerSettlement> Instances = new List<PlayerSettlement>();

        /// <summary>The banner's own name, set through the rename box.</summary>
        internal const string NameKey = "vs_name";

        internal ZNetView View { get; private set; }

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Instances.Add(this);
            Patches44.Track(this, SettlementIndex44.KindOf(GetType()));
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            Patches44.Untrack(this);
        }

        /// <summary>The loaded settlers assigned to this banner (their home is the banner).</summary>
        internal List<SettlerRecruitable> GetSettlers()
        {
            var list = new List<SettlerRecruitable>();
            foreach (SettlerRecruitable s in SettlerRecruitable.Instances)
                if (s != null && s.State == RecruitState.Assigned
                        && Vector3.Distance(s.Home, transform.position) <= SettlementServer43.BannerMatchDistance)
                    list.Add(s);
            return list;
        }

        public string GetHoverName()
        {
            string name = GetText();
            return name.Length > 0 ? name : VgText.L(HavenBanner43c2.DefaultNameToken(this));
        }

        public string GetHoverText()
        {
            if (View == null || !View.IsValid()) return "";
            string text = GetHoverName();
            string broken = HavenBanner43c2.NotWorkingToken(this);
            if (broken.Length > 0) return text + "\n" + VgText.L(broken);
            return text + VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_Use</b></color>] ", "$vs_banner"));
        }

        /// <summary>Only the local player's press opens the panel; holds are refused.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || View == null || !View.IsValid() || !(user is Player p) || p != Player.m_localPlayer) return false;
            SettlementPanel.Toggle(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetText()
        {
            return View != null && View.IsValid() ? View.GetZDO().GetString(NameKey, "") : "";
        }

        public void SetText(string text)
        {
            if (View == null || !View.IsValid()) return;
            View.ClaimOwnership();
            View.GetZDO().Set(NameKey, text ?? "");
        }
    }
}
