/*
 * Lets players open the mission list from a networked world object. Awake caches the object's
 * ZNetView, and both hover text and interaction stay inert until that view exists and is valid.
 * When the local player presses use, the board passes its own ZDO uid to MissionClient43b3.Read.
 */
using ZaltaVel.Game;
using ZaltaVel.Logic;
using ZaltaVel.Settlements.Part43b3;
using UnityEngine;

namespace ZaltaVel.Settlements.Raids
{
    /// <summary>Mission board — opens the mission list for the local player.</summary>
    public class BountyBoard : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private void Awake() { _nview = GetComponent<ZNetView>(); }

        public float GetHoverOffset() => 0f;
        public string GetHoverName() => VgText.L("$vg_piece_p43b3_mission_board");

        public string GetHoverText()
        {
            // An empty string means no hover prompt appears while the network view is missing or
            // invalid.
            if (_nview == null || !_nview.IsValid()) return "";
            return GetHoverName() + VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_Use</b></color>] ",
                "$vg_hover_p43b3_mission_read"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // This rejects held use, an invalid view, users that are not players and other
            // players, so only the local player's tap opens the list.
            if (hold || _nview == null || !_nview.IsValid() || !(user is Player p) ||
                p != Player.m_localPlayer)
                return false;
            // The object's ZDO uid tells the mission client which board was used.
            MissionClient43b3.Read(_nview.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Returning false means no item can be used on the board.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
