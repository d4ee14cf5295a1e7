using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Spawners32Game;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Board40
{
    /// <summary>The bounty board piece: a tap by the local player opens the shared viewer with the live
    /// bounties.</summary>
    internal sealed class BountyBoardPiece40 : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            return VgText.L("$vg_piece_p40_bounty_board")
                + VgText.Resolve(VgLang.Concat(new string[] { "\n[<color=yellow><b>$KEY_Use</b></color>] ", "$vg_hover_p40_bounty_read" }));
        }
        public string GetHoverName() { return VgText.L("$vg_piece_p40_bounty_board"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use is ignored, so keeping the key down does not send repeated requests.
            // Remote players get false.
            if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
            Bounty40Client.Read();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>Place guard: only a mortal on their own clan's land erects a bounty board; the refusal
    /// tells why. Own, scoped to the piece.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class BountyBoardPlacePatch40
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Other players, other pieces and a null piece pass straight to the vanilla placement.
            if (__instance != Player.m_localPlayer || piece == null
                || Utils.GetPrefabName(piece.gameObject) != "VG_BountyBoard") return true;
            // The land check uses the placement ghost's spot when there is one, else the player's
            // own position.
            Vector3 spot = (__instance.m_placementGhost != null)
                ? __instance.m_placementGhost.transform.position : __instance.transform.position;
            string refusal = VgState.IsVampire(__instance) ? "$vg_msg_p32_not_mortal"
                : !Spawners32Client.OnOwnClanLand(__instance.GetPlayerID(), spot)
                    ? "$vg_msg_p32_not_own_land" : null;
            if (refusal == null) return true;
            __instance.Message(MessageHud.MessageType.Center, VgText.Resolve(refusal));
            // A false result and a skipped original refuse the placement without the vanilla path
            // running.
            __result = false;
            return false;
        }
    }

    /// <summary>Reports the player who killed the local mortal player; the server resolves the killer
    /// from the zdoid.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class BountyDeathPatch40
    {
        private static void Prefix(Player __instance)
        {
            // Any failure is logged at debug level, so the report can never interrupt the death
            // itself.
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer
                    || VgState.IsVampire(__instance)) return;
                // A creature, a fall or any non-player attacker reports nothing. A self-kill is
                // skipped too.
                Player killer = __instance.m_lastHit != null ? __instance.m_lastHit.GetAttacker() as Player : null;
                if (killer == null || killer == __instance) return;
                VgNet.ToServer("VG_BountyDeath",
                    VgNet.Pkg(killer.GetZDOID()));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Bounty death report skipped: " + ex.Message); }
        }
    }
}
