/*
 * Binds four settings in the "Golem" section and keeps their entries in static fields; each field
 * stays null until Bind runs, so Bind must come before any read.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace ZaltaVel.Game.Route32Game
{
    /// <summary>
    /// P-VAMP-32 4.2 — the limits of a golem's patrol route (set by the server admin), and whether
    /// your own golems' routes show on your map.
    /// </summary>
    internal static class VgConfig32R
    {
        internal static ConfigEntry<int> MaxPoints;
        internal static ConfigEntry<float> MaxLength;
        internal static ConfigEntry<float> MaxFromStart;
        internal static ConfigEntry<bool> ShowOnMap;

        /// <summary>
        /// Marks a setting as admin-only through ConfigurationManagerAttributes and can add a
        /// range; the three route limits use it.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // Default 12, accepted from 1 to 64.
            MaxPoints = cfg.Bind("Golem", "MaxRoutePoints", 12,
                Admin("P-VAMP-32 4.2: most points of a golem's patrol route.", new AcceptableValueRange<int>(1, 64)));
            MaxLength = cfg.Bind("Golem", "MaxRouteLength", 300f,
                Admin("P-VAMP-32 4.2: longest patrol route, in metres (a closed loop counts the way back).", new AcceptableValueRange<float>(10f, 5000f)));
            MaxFromStart = cfg.Bind("Golem", "MaxRouteFromStart", 150f,
                Admin("P-VAMP-32 4.2: every route point within this many metres of the cairn or the golem's start.", new AcceptableValueRange<float>(5f, 2000f)));
            // Passed as a plain string, so this one has no admin flag and no range.
            ShowOnMap = cfg.Bind("Golem", "ShowRouteOnMap", true,
                "P-VAMP-32 4.2 (your own setting): show your golems' patrol routes on your large map.");
        }
    }

}
