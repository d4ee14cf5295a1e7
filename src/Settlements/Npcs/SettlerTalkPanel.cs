using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>
    /// The talk with one settler: opened by the first press, it says what a second press does
    /// (with the alternative key, the other action) and what each costs, and closes when the
    /// player walks out of reach or the settler is gone.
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
            p.Message(MessageHud.MessageType.Center, settler.GetHoverName() + Offers(settler, p, true));
        }

        /// <summary>A line for each action a press offers this player (the plain press, then the
        /// alternative one where it differs), with its coins when asked for.</summary>
        internal static string Offers(SettlerRecruitable settler, Player p, bool costs)
        {
            SettlementAction? use = settler.Next(p, false), alt = settler.Next(p, true);
            string text = "";
            if (use != null) text += Line("$KEY_Use", settler, use.Value, costs);
            if (alt != null && alt != use) text += Line("$KEY_AltPlace + $KEY_Use", settler, alt.Value, costs);
            return text;
        }

        private static string Line(string keys, SettlerRecruitable settler, SettlementAction action, bool costs)
        {
            int coins = costs ? settler.Cost(action) : 0;
            return VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>" + keys + "</b></color>] ", ActionToken(action)))
                + (coins > 0 ? " " + VgText.L("$vs_talk_cost", coins) : "");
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
