using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Settlements.Net;
using ZaltaVel.Settlements.Settlements;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>A settler's standing with a player, as its ZDO's vs_state carries it.</summary>
    internal enum RecruitState
    {
        Wild = SettlementServer43.StateWild,
        Recruited = SettlementServer43.StateFollowing,
        Assigned = SettlementServer43.StateAssigned,
    }

    /// <summary>
    /// The settler a player talks to: its hover text, the talk that leads to recruiting,
    /// dismissing, assigning to a banner and donating, and what the client does once the server
    /// accepts. Every loaded settler is in <see cref="Instances"/>.
    /// </summary>
    public class SettlerRecruitable : MonoBehaviour, Hoverable, Interactable
    {
        internal static readonly List<SettlerRecruitable> Instances = new List<SettlerRecruitable>();

        private ZNetView _nview;
        private Character _character;

        internal ZDOID Id
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None; }
        }

        internal RecruitState State
        {
            get
            {
                return _nview != null && _nview.IsValid()
                    ? (RecruitState)_nview.GetZDO().GetInt(SettlementServer43.StateKey, SettlementServer43.StateWild)
                    : RecruitState.Wild;
            }
        }

        internal long Recruiter
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(SettlementServer43.RecruiterKey, 0L) : 0L; }
        }

        /// <summary>The settler's job, as its ZDO's vs_job carries it.</summary>
        internal Job43 Job
        {
            get { return _nview != null && _nview.IsValid() ? (Job43)_nview.GetZDO().GetInt(SettlementServer43.JobKey, 0) : 0; }
        }

        /// <summary>Where the settler lives: its banner once assigned, else where it stands.</summary>
        internal Vector3 Home
        {
            get
            {
                return _nview != null && _nview.IsValid()
                    ? _nview.GetZDO().GetVec3(SettlementServer43.HomeKey, transform.position)
                    : transform.position;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            Instances.Add(this);
            Patches44.Track(this, SettlementIndex44.KindOf(GetType()));
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            Patches44.Untrack(this);
        }

        /// <summary>The settler's own name where it has one, else its kind.</summary>
        public string GetHoverName()
        {
            string own = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("vs_settlername", "") : "";
            if (own.Length > 0) return own;
            return VgText.L(_character != null && _character.m_name.Length > 0 ? _character.m_name : "$vs_settler");
        }

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            return GetHoverName() + SettlerTalkPanel.Offers(this, Player.m_localPlayer, false);
        }

        /// <summary>The first press opens the talk; a second press while it is open asks the
        /// server for what the talk offers (alt: the banner-side action).</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer || _nview == null || !_nview.IsValid()) return false;
            if (!SettlerTalkPanel.IsOpenWith(this))
            {
                SettlerTalkPanel.Open(this);
                return true;
            }
            SettlementAction? action = Next(p, alt);
            if (action != null) SettlementNet43.Request(action.Value, Id, BannerNear());
            SettlerTalkPanel.Close();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>What a press offers this player, or nothing: a wild settler joins (alt: a gift
        /// to its settlement, while standing counts and a heart is near); a follower of this
        /// player is dismissed (alt: assigned to the banner near it); a settler this player
        /// assigned is called back from its banner. Another player's settler offers nothing.</summary>
        internal SettlementAction? Next(Player p, bool alt)
        {
            long me = p != null ? p.GetPlayerID() : 0L;
            switch (State)
            {
                case RecruitState.Recruited:
                    if (Recruiter == me) return alt ? SettlementAction.Assign : SettlementAction.Dismiss;
                    return null;
                case RecruitState.Assigned:
                    if (Recruiter == me) return SettlementAction.Unassign;
                    return null;
                default:
                    if (!alt) return SettlementAction.Recruit;
                    if (ModConfig.ReputationEnabled.Value && Heart() != null) return SettlementAction.Donate;
                    return null;
            }
        }

        /// <summary>The coins an action asks, as the server will reckon them: a recruit at the
        /// settlement's standing with this heart, a gift at its set price.</summary>
        internal int Cost(SettlementAction action)
        {
            if (action == SettlementAction.Donate) return Mathf.Max(0, ModConfig.DonationCostCoins.Value);
            if (action != SettlementAction.Recruit) return 0;
            VillageHeart heart = ModConfig.ReputationEnabled.Value ? Heart() : null;
            ZNetView view = heart != null ? heart.GetComponent<ZNetView>() : null;
            bool standing = view != null && view.IsValid();
            return SettlementServer43.RecruitCost(ModConfig.RecruitCostCoins.Value, standing,
                standing ? view.GetZDO().GetInt(SettlementServer43.StandingKey, 0) : 0);
        }

        /// <summary>The heart the server measures this settler's settlement from.</summary>
        private VillageHeart Heart()
        {
            return VillageHeart.FindNearest(transform.position, SettlementServer43.VillageRadius);
        }

        /// <summary>The banner nearest the settler within the banner match distance, else
        /// nowhere (the zero vector).</summary>
        private Vector3 BannerNear()
        {
            foreach (PlayerSettlement ps in PlayerSettlement.Instances)
                if (ps != null && Vector3.Distance(ps.transform.position, transform.position)
                        <= ModConfig.SettlementRadius.Value)
                    return ps.transform.position;
            return Vector3.zero;
        }

        /// <summary>The server accepted: a recruit follows the player, a dismissed settler stops
        /// following, an assigned one stops and keeps to the banner it was assigned to.</summary>
        internal void OnServerAccepted(SettlementAction action, Player player, int value)
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai == null || player == null) return;
            if (action == SettlementAction.Recruit) ai.SetFollowTarget(player.gameObject);
            else if (action == SettlementAction.Dismiss || action == SettlementAction.Assign) ai.SetFollowTarget(null);
            if (action == SettlementAction.Assign) ai.SetPatrolPoint(BannerNear());
        }
    }
}
