/*
 * Binds the admin-only EnochCity settings and wires Enoch's city into the lair system. Install
 * registers TryBuildEnoch as the Enoch builder, sets the stair anchors from the layout, adds the
 * city's volumes to lair protection and rebuilds the city each time vanilla locations become
 * available. SetAnchors, also called by Rebuild, copies the layout's stair markers into the shared
 * Lairs45 anchor fields. Changes to Height or StaticCity go through OnSyncedChange.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Game.Layouts47;

namespace ZaltaVel.Game.Lairs45.Part45_2
{
    /// <summary>CP45.2 wiring: config, the CP45 registration hook and the lair guard.</summary>
    internal static class Module45_2
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> StaticCity;
        internal static BepInEx.Configuration.ConfigEntry<float> Height;
        internal static BepInEx.Configuration.ConfigEntry<float> GuardDistance;
        internal static BepInEx.Configuration.ConfigEntry<float> NoBuildRadius;

        /// <summary>
        /// The Harmony patch classes of this part: only the lair guard.
        /// </summary>
        internal static readonly System.Type[] Patches = { typeof(EnochGuard45_2) };

        private static BepInEx.Configuration.ConfigDescription Admin(string text, BepInEx.Configuration.AcceptableValueBase range = null)
        {
            // Every entry is marked admin-only for the configuration manager; a range, when given,
            // bounds the value.
            return new BepInEx.Configuration.ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Admin only.
            Height = cfg.Bind("EnochCity", "Height", 200f,
                Admin("Height of the city floor above the fortress (metres). Set it before the world is made: on an existing world the city would move but its chests, spawners, throne and door would not.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(80f, 500f)));
            StaticCity = cfg.Bind("EnochCity", "StaticCity", true,
                Admin("True = the city's stone pieces are fixed parts of the location (no network objects, never wear, cannot be hit or removed). False = hardened building pieces (one network object each, kept whole by the lair protection). Set it before the world is made."));
            GuardDistance = cfg.Bind("EnochCity", "GuardDistance", 300f,
                Admin("Enoch's lair is not placed closer than this (metres) to a Vikings Village town site, a boss altar or another lair. 0 = no guard. New worlds only.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5000f)));
            NoBuildRadius = cfg.Bind("EnochCity", "NoBuildRadius", 110f,
                Admin("No building within this flat distance (metres) of the lair's centre, at any height (so nobody builds a tower up to the city).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(40f, 300f)));

            // Only Height and StaticCity react to a change; GuardDistance and NoBuildRadius are
            // read where they are used.
            Height.SettingChanged += (s, e) => OnSyncedChange();
            StaticCity.SettingChanged += (s, e) => OnSyncedChange();
        }

        internal static void Update()
        {
        }

        internal static void Install()
        {
            // Assigning by key replaces any earlier Enoch builder, so installing twice keeps one
            // entry.
            Lairs45Module.Builders["Enoch"] = EnochCity45Game.TryBuildEnoch;
            SetAnchorsFromLayout();
            // The city's volumes keep building away from it.
            ZaltaVel.Logic.Lairs45.Lairs45.AddProtection(EnochCity45Game.Volumes);
            // Rebuild the city every time the vanilla locations are available
            // (the build is idempotent: it destroys the old "VG_l45_EnochCity"
            // child before building the new one).
            ZoneManager.OnVanillaLocationsAvailable += RebuildOnLoad;
        }

        private static void RebuildOnLoad()
        {
            // Rebuilds only once the lair exists; an exception is logged and does not leave the
            // event handler.
            try { if (EnochCity45Game.Registered) EnochCity45Game.Rebuild(); }
            catch (Exception e) { Plugin.Log.LogWarning("Enoch's city rebuild failed: " + e.Message); }
        }

        /// <summary>Without stair markers in the layout the Blood Moon stair keeps its old anchors.</summary>
        internal static void SetAnchors(LayoutFile47 l)
        {
            float[] bottom, top;
            // bottom and top arrive as x, y, z arrays; indexes 0 to 2 go to the X, Y and Z anchor
            // fields.
            if (!LayoutRead47.StairAnchors(l, out bottom, out top))
            {
                Plugin.Log.LogWarning("Enoch's layout has no stair-base and stair-top markers; the Blood Moon stair keeps its old anchors.");
                return;
            }
            ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseX = bottom[0]; ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseY = bottom[1]; ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseZ = bottom[2];
            ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopX = top[0]; ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopY = top[1]; ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopZ = top[2];
        }

        /// <summary>The city layout's stair anchors.</summary>
        internal static void SetAnchorsFromLayout()
        {
            LayoutFile47 l = Layouts47Game.Get("enoch-city");
            // Uses the configured height as given, 200 when unbound; nothing happens while the
            // layout is not loaded.
            if (l != null) SetAnchors(LayoutRead47.EnochAt(l, Height?.Value ?? 200f));
        }

        private static void OnSyncedChange()
        {
            try
            {
                // Before the lair exists only the stair anchors follow the new height. With the
                // lair built, a connected non-server instance rebuilds its local city at once; a
                // server, or no network at all, only logs that the change applies from the next
                // world load.
                if (!EnochCity45Game.Registered)
                {
                    SetAnchorsFromLayout();
                    return;
                }
                if (ZNet.instance != null && !ZNet.instance.IsServer()) EnochCity45Game.Rebuild();
                else Plugin.Log.LogInfo("[EnochCity] changed: Enoch's city uses it from the next world load (new worlds only).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[EnochCity] change not applied: " + e.Message); }
        }
    }
}
