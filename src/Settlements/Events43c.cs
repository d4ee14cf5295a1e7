/*
 * Raises two owner events, thralls freed with a reason string and an owner embraced again; each
 * raise method returns at once when nothing is subscribed, then calls handlers one by one and logs
 * their failures.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using ZaltaVel;

namespace ZaltaVel.Settlements
{
    internal static class Events43c
    {
        internal static event Action<long, string> ThrallsFreed;
        internal static void RaiseThrallsFreed(long ownerPlayerId, string why)
        {
            // Delegates are immutable, so a handler removed after this copy still receives this
            // raise, and the list cannot turn null partway through.
            var s = ThrallsFreed;
            if (s == null) return;
            foreach (Action<long, string> d in s.GetInvocationList()) { try { d(ownerPlayerId, why); } catch (Exception ex) { Plugin.Log.LogError("P-VAMP-43c ThrallsFreed handler failed: " + ex); } }
        }

        internal static event Action<long> OwnerEmbracedAgain;
        internal static void RaiseOwnerEmbracedAgain(long ownerPlayerId)
        {
            var s = OwnerEmbracedAgain;
            if (s == null) return;
            foreach (Action<long> d in s.GetInvocationList()) { try { d(ownerPlayerId); } catch (Exception ex) { Plugin.Log.LogError("P-VAMP-43c OwnerEmbracedAgain handler failed: " + ex); } }
        }
    }
}
