using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// A settlement banner a player raised (VS_SettlementBanner, and the vampire's haven banner
    /// cloned from it): it names the settlement, keeps its tier and opens its panel. Every loaded
    /// banner is in <see cref="Instances"/>.
    /// </summary>
    public class PlayerSettlement : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        internal static readonly List<PlayerSettlement> Instances = new List<PlayerSettlement>();

        /// <summary>The banner's own name, set through the rename box.</summary>
        internal const string NameKey = "vs_name";

        /// <summary>The settlement's tier, kept on the banner.</summary>
        internal const string TierKey = "vs_tier";

        internal ZNetView View { get; private set; }

        private float _nextPromote;

        /// <summary>The tier the banner keeps: a hamlet until promoted.</summary>
        internal int Tier
        {
            get
            {
                return Tiers43.Clamp(View != null && View.IsValid()
                    ? View.GetZDO().GetInt(TierKey, Tiers43.Hamlet) : Tiers43.Hamlet);
            }
        }

        /// <summary>The most settlers the tier holds, on the cap of a settlement village.</summary>
        internal int SettlerCap
        {
            get { return Tiers43.SettlerCap(Tier, Config52_2.Caps().Village); }
        }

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

        /// <summary>Every two seconds the banner's owner promotes it one tier once its assigned
        /// settlers and a workbench (then a forge) within the settlement's radius are enough: a
        /// haven as PromoteHaven decides, a mortal banner by the settlement tiers.</summary>
        private void Update()
        {
            if (Time.time < _nextPromote || View == null || !View.IsValid() || !View.IsOwner()) return;
            _nextPromote = Time.time + 2f;
            int tier = Tier, assigned = GetSettlers().Count;
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, ModConfig.SettlementRadius.Value, near);
            bool bench = near.Exists(x => x != null && Utils.GetPrefabName(x.gameObject) == "piece_workbench");
            bool forge = near.Exists(x => x != null && Utils.GetPrefabName(x.gameObject) == "forge");
            int next = HavenBanner43c2.IsHaven(this)
                ? HavenBanner43c2.PromoteHaven(tier, assigned, bench, forge)
                : Tiers43.Promote(tier, assigned, Config52_2.Caps().Village, bench, forge);
            if (next != tier) View.GetZDO().Set(TierKey, next);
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
