/*
 * Raises a broken-totem event and a death event; each raise method calls every subscriber in turn
 * and logs any exception instead of rethrowing it, so one failing handler does not stop the rest.
 */
using System;
using UnityEngine;

namespace ZaltaVel.Settlements
{
    internal static class Events43b
    {
        internal static event Action<long, Vector3, string, bool> TotemBroken;
        internal static void RaiseTotemBroken(long playerId, Vector3 pos, string clan, bool takenPlace)
        {
            // Reading the event once into a local keeps the null check and the loop on the same
            // delegate even if subscribers change meanwhile.
            var s = TotemBroken;
            if (s == null) return;
            foreach (Action<long, Vector3, string, bool> d in s.GetInvocationList()) { try { d(playerId, pos, clan, takenPlace); } catch (Exception ex) { Plugin.Log.LogError("P-VAMP-43b TotemBroken handler failed: " + ex); } }
        }

        internal static event Action<Vector3, long, string> PersonDied;
        internal static void RaisePersonDied(Vector3 place, long killerPlayerId, string killerClan)
        {
            var s = PersonDied;
            if (s == null) return;
            foreach (Action<Vector3, long, string> d in s.GetInvocationList()) { try { d(place, killerPlayerId, killerClan); } catch (Exception ex) { Plugin.Log.LogError("P-VAMP-43b PersonDied handler failed: " + ex); } }
        }
    }
}
