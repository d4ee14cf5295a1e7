using System;
using HarmonyLib;
using UnityEngine;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-37 5: build mode is not a fight, so Blood Rage must not work while you place.
    /// Patches the Rage's own Toggle: refused while the local player is building, with a
    /// centre message so the refusal never looks random.
    /// </summary>
    [HarmonyPatch(typeof(Vampirizm.Abilities.BloodRageAbility), "Toggle")]
    internal static class BuildModeRagePatch
    {
        private static bool _warned;

        /// <summary>
        /// Returning false skips the original Toggle. Other players' abilities, a missing player
        /// and any exception all let the press through.
        /// </summary>
        private static bool Prefix(Vampirizm.Abilities.BloodRageAbility __instance)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null) return true;
                bool own = ReferenceEquals(__instance._player, p);
                if (!own) return true;
                bool removing = __instance.Active;
                bool building = p.InPlaceMode();
                if (ZaltaVel.Logic.BuildModeRageRules.Refuse(own, removing, building))
                {
                    double now = UnityEngine.Time.timeAsDouble;
                    // _lastShownAt advances only when a message is actually shown. ShowMessage
                    // compares each later refusal against that time.
                    if (ZaltaVel.Logic.BuildModeRageRules.ShowMessage(true, now, _lastShownAt))
                    {
                        _lastShownAt = now;
                        p.Message(MessageHud.MessageType.Center, "$vg_msg_rage_building");
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // The warning is logged once per session so that repeated failures do not flood
                // the log.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Build-mode Blood Rage check failed (press allowed): " + e.Message); }
                return true;
            }
        }

        /// <summary>
        /// It starts at negative infinity, so no earlier message exists when the first refusal
        /// happens.
        /// </summary>
        private static double _lastShownAt = double.NegativeInfinity;
    }
}
