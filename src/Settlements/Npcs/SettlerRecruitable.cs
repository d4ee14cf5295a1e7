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
            return GetHoverName() + VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_Use</b></color>] ",
                SettlerTalkPanel.ActionToken(Next(Player.m_localPlayer, false))));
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
            SettlementAction action = Next(p, alt);
            SettlementNet43.Request(action, Id, BannerNear());
            SettlerTalkPanel.Close();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>What a press offers this player: a wild settler joins (alt: a gift to its
        /// settlement); a follower of this player is dismissed (alt: assigned to the banner near
        /// it); an assigned settler is called back from its banner.</summary>
        internal SettlementAction Next(Player p, bool alt)
        {
            long me = p != null ? p.GetPlayerID() : 0L;
            switch (State)
            {
                case RecruitState.Recruited:
                    if (Recruiter == me) return alt ? SettlementAction.Assign : SettlementAction.Dismiss;
                    return SettlementAction.Donate;
                case RecruitState.Assigned:
                    return SettlementAction.Unassign;
                default:
                    return alt ? SettlementAction.Donate : SettlementAction.Recruit;
            }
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

        /// <summary>The server accepted: a recruit follows the player, a dismissed or assigned
        /// settler stops following.</summary>
        internal void OnServerAccepted(SettlementAction action, Player player, int value)
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai == null || player == null) return;
            if (action == SettlementAction.Recruit) ai.SetFollowTarget(player.gameObject);
            else if (action == SettlementAction.Dismiss || action == SettlementAction.Assign) ai.SetFollowTarget(null);
        }
    }
}
