using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Havens
{
    // Havens (P-VAMP-37 2.0 + 2.3): a vampire owns a basement of his own.
    // This module lists the Undercroft patches and, on every client, keeps
    // the interior check fresh and the build menu in step with the player's
    // vampire status.
    internal static class HavensModule
    {
        internal static Type[] Patches
        {
            get
            {
                return new Type[]
                {
                    typeof(UndercroftMenuPatch),
                    typeof(UndercroftPlacePatch),
                    typeof(UndercroftSunIntensityPatch),
                    typeof(UndercroftShelterPatch),
                    typeof(UndercroftBedExposurePatch),
                };
            }
        }

        internal static void Install(ConfigFile cfg)
        {
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
        }

        // --- every client: refresh the build menu when his status changes ---
        private static bool _haveLast;
        private static bool _lastVampire;
        private static float _nextStatusCheck;

        /// <summary>Every client: refreshes the local interior check when it is
        /// due, and every half second rebuilds the hammer menu when the
        /// player's vampire status has changed.</summary>
        internal static void ClientUpdate(Player p)
        {
            if (p == null) return;
            // The interior refresh runs on every call, ahead of the half-second throttle below.
            HavenSense.RefreshLocalIfDue(p);

            if (Time.time < _nextStatusCheck) return;
            _nextStatusCheck = Time.time + 0.5f;

            // P-VAMP-37 2.2: the menu follows the status; rebuild it only when
            // the status changes.
            bool vampire = VgState.IsVampire(p);
            // _haveLast is false on the first call, so the menu is rebuilt once whatever the
            // status.
            if (_haveLast && vampire == _lastVampire) return;
            _haveLast = true;
            // Recorded before the try, so a failed rebuild is not retried until the status changes
            // again.
            _lastVampire = vampire;
            try
            {
                // Skipped while the player has no build piece table.
                if (p.m_buildPieces != null) p.UpdateAvailablePiecesList();
                Plugin.Log.LogInfo("Havens: build menu refreshed ("
                    + (vampire ? "vampire: undercroft allowed" : "human: undercroft hidden") + ").");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Havens: build menu refresh failed: " + e.Message);
            }
        }

        internal static void ServerTick() { }


        internal static void OnGUI()
        {
        }

        internal static void Reset()
        {
            // After Reset, the next update rebuilds the menu and re-checks the interior at once.
            _haveLast = false;
            _lastVampire = false;
            _nextStatusCheck = 0f;
            HavenSense.Reset();
            Havens37Game.Reset();
        }
    }
}
