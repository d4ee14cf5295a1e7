using System;
using System.Collections.Generic;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hud
{
    /// <summary>
    /// Builds the generation HUD once the game's HUD has woken, after Vampirizm
    /// has built its own.
    /// </summary>
    [HarmonyPatch(typeof(global::Hud), "Awake")]
    [HarmonyAfter("com.igentuman.vampirizm")]
    internal static class HudAwakePatch
    {
        private static void Postfix()
        {
            try
            {
                VgHudView.Ensure();
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the game's own HUD still finishes waking.
                Plugin.Log.LogError("HUD not built: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// After the local vampire successfully uses a Vegvisir, each lair location it names
    /// is reported to the server.
    /// </summary>
    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    internal static class HudVegvisirPatch
    {
        private static void Postfix(Vegvisir __instance, Humanoid character, bool hold, bool __result)
        {
            try
            {
                // A held interaction or a failed one reports nothing.
                if (hold || !__result || __instance == null || __instance.m_locations == null) return;

                Player p = character as Player;
                // Only the local player's own use is reported, so each client reports only for
                // itself.
                if (p == null || p != Player.m_localPlayer || !VgState.IsVampire(p)) return;

                // Distinct lairs: the list can name the same lair twice; each is sent once
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Vegvisir.VegvisrLocation v in __instance.m_locations)
                {
                    string location = v?.m_locationName;
                    if (!LairRules.IsLairLocation(location) || !seen.Add(location)) continue;

                    // One package per distinct lair name; the server repeats the vampire and lair
                    // checks itself.
                    var pkg = new ZPackage();
                    pkg.Write(location);
                    VgNet.ToServer("VG_LairVegvisir", pkg);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("HUD Vegvisir postfix failed: " + ex.Message);
            }
        }
    }
}
