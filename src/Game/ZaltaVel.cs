using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Logic;
#pragma warning disable CS0618

namespace ZaltaVel.Game
{
    // Soft-compat: while Favor of the Gods runs, vampires may offer at Loki's altar only.
    [HarmonyPatch]
    internal static class FotGPledgePatch
    {
        /// <summary>
        /// Prepare returning false makes Harmony skip this patch, so nothing is touched unless
        /// Favor of the Gods is loaded.
        /// </summary>
        private static bool Prepare() { return FotG.Loaded; }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(FotG.ClientType, "Pledge");
        }

        /// <summary>
        /// Returning false skips the original Pledge and hands back __result as its message.
        /// Non-vampires, the no-player case and allowed gods fall through to the original.
        /// </summary>
        private static bool Prefix(int god, ref string __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !VgState.IsVampire(p) || GodRules.VampireMayServe(FotG.GodName(god))) return true;
            __result = VgText.L("$vg_msg_compat_only_loki");
            return false;
        }
    }

    // Server side of the same rule, in case the client-side check is bypassed.
    [HarmonyPatch]
    internal static class FotGServerPledgePatch
    {
        private static bool Prepare() { return FotG.Loaded && FotG.ServerType != null; }
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(FotG.ServerType, "RPC_Pledge");
        }

        private static bool Prefix(long sender, ZPackage pkg)
        {
            if (pkg == null) return true;
            if (!VgServer.Active) return true; // host-authoritative: a joiner's client never judges
            // The read position is restored in finally so the original RPC reads the package from
            // the same start.
            int pos = pkg.GetPos();
            int god;
            int offered = 0;
            try
            {
                god = pkg.ReadInt();
                // The offered amount is optional. A package without it leaves offered at zero, and
                // no refund is attempted.
                try { offered = pkg.ReadInt(); } catch { }
            }
            catch { return true; }
            finally { pkg.SetPos(pos); }

            if (!VgServer.IsVampirePeer(sender) || GodRules.VampireMayServe(FotG.GodName(god))) return true;

            // Never take an offering for a pact that will not form — refund it before declining.
            if (offered > 0)
            {
                try { AccessTools.Method(FotG.ServerType, "RefundCoins")?.Invoke(null, new object[] { sender, offered }); }
                catch (Exception e) { Plugin.Log.LogWarning("Favor of the Gods refund failed: " + e.Message); }
            }
            return false;
        }
    }

}
