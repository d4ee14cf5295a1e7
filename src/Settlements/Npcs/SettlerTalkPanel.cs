using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>
    /// The talk with one settler: opened by the first press, it says what a second press does and
    /// closes when the player walks out of reach or the settler is gone.
    /// </summary>
    internal static class SettlerTalkPanel
    {
        private static SettlerRecruitable _with;

        internal static bool IsOpenWith(SettlerRecruitable settler)
        {
            return settler != null && _with == settler;
        }

        internal static void Open(SettlerRecruitable settler)
        {
            _with = settler;
            Player p = Player.m_localPlayer;
            if (p == null || settler == null) return;
            p.Message(MessageHud.MessageType.Center, settler.GetHoverName() + ": "
                + VgText.L(ActionToken(settler.Next(p, false))));
        }

        internal static void Close()
        {
            _with = null;
        }

        /// <summary>Each frame: the talk ends once the settler is gone or farther away than a
        /// settler can be acted on.</summary>
        internal static void OnUpdate()
        {
            if (_with == null) return;
            Player p = Player.m_localPlayer;
            if (p == null || !_with || Vector3.Distance(p.transform.position, _with.transform.position)
                    > SettlementServer43.MaxActDistance)
                _with = null;
        }

        /// <summary>The word a hover or the talk shows for an action.</summary>
        internal static string ActionToken(SettlementAction action)
        {
            switch (action)
            {
                case SettlementAction.Dismiss: return "$vs_talk_dismiss";
                case SettlementAction.Assign: return "$vs_talk_assign";
                case SettlementAction.Unassign: return "$vs_talk_unassign";
                case SettlementAction.Donate: return "$vs_talk_donate";
                default: return "$vs_talk_recruit";
            }
        }
    }
}
