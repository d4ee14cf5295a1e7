/*
 * Using a working haven either falls through to the game or asks the server first. The Interact
 * prefix sends the haven's ZDO id and the alt flag, at most once a second. The server's answer
 * names the haven, whether to rename, and whether it is allowed. The client then finds the haven
 * by id among the loaded settlements and, if it is within 10 m, opens the rename box or toggles
 * the settlement panel.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Settlements;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Game.Lairs45.Part45_5
{
    /// <summary>The round trip between using a haven and opening its panel.</summary>
    internal static class HavenPanel45Game
    {
        /// <summary>
        /// A linear search of the loaded settlements by ZDO id; it returns null if that haven is
        /// not loaded here.
        /// </summary>
        private static PlayerSettlement Find(ZDOID id)
        {
            foreach (PlayerSettlement p in PlayerSettlement.Instances)
            {
                var nv = p != null ? p.View : null;
                if (nv != null && nv.IsValid() && nv.GetZDO().m_uid == id) return p;
            }
            return null;
        }

        internal static void Ask(PlayerSettlement ps, bool alt)
        {
            // A second ask within one second of the last is dropped.
            if (Time.time - _askedAt < 1f) return;
            _askedAt = Time.time;
            VgNet.ToServer("VG_L45_HavenAsk", VgNet.Pkg(ps.View.GetZDO().m_uid, alt));
        }

        private static float _askedAt = -100f;

        /// <summary>
        /// Handles the server's answer: a refusal is shown, otherwise the
        /// rename box or the panel opens for a haven within reach.
        /// </summary>
        internal static void OnAnswer(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            bool rename = pkg.ReadBool();
            bool ok = pkg.ReadBool();

            Player local = Player.m_localPlayer;
            if (local == null) return;
            if (!ok)
            {
                local.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_haven_refused"), 0, null);
                return;
            }

            PlayerSettlement ps = Find(id);
            // Answers for a haven that has unloaded, or that the player has walked more than 10 m
            // from since asking, are ignored silently.
            if (ps == null || Vector3.Distance(ps.transform.position, local.transform.position) > 10f) return;

            if (rename)
            {
                // The rename box has a 30-character limit, and the haven itself receives the text.
                if (TextInput.instance != null)
                    TextInput.instance.RequestText(ps, "$vs_rename_topic", 30);
            }
            else
            {
                SettlementPanel.Toggle(ps);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerSettlement), "Interact")]
    internal static class HavenInteractPatch45
    {
        private static bool Prefix(PlayerSettlement __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (hold || __instance == null || !(user is Player local) || local != Player.m_localPlayer) return true;
                // Banners that are not havens, and havens that report a not-working token, use the
                // game's own interaction.
                if (!HavenBanner43c2.IsHaven(__instance) || HavenBanner43c2.NotWorkingToken(__instance).Length != 0) return true;
                if (HavenPanel45.OpensWithoutAsking(HavenBanner43c2.Owner(__instance), local.GetPlayerID())) return true;

                HavenPanel45Game.Ask(__instance, alt);
                // Setting the result and returning false skip the original Interact; nothing opens
                // until the server answers.
                __result = true;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 haven panel: " + e.Message); return true; }
        }
    }
}
