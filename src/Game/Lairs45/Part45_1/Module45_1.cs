/*
 * Holds the sky-island settings and drives the island logic while a world is loaded. Bind must run
 * first, because every setting field stays null until it does. Install hands the islands'
 * protected volumes to the shared protection list. Update is then called repeatedly: it runs the
 * server step and then the client step, and it resets the island state once when the world goes
 * away. Patches lists the Harmony patch types for this part.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Game.Lairs45.Part45_1
{
    /// <summary>
    /// P-VAMP-45 part 1: the ring of sky islands past the world edge. Binds the admin-only settings for the
    /// islands, their creatures, regrowth and map pins, registers the islands' protected volumes and runs the
    /// server and client updates while a world is loaded.
    /// </summary>
    internal static class Module45_1
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Count, Greydwarfs, Brutes, Shamans, Trolls, Skeletons;
        internal static ConfigEntry<float> Radius,
            Height, StartAngle, IslandRadius, CreatureRespawnSeconds, CreatureRange, SpawnCheckSeconds,
            RegrowMinutes, RegrowCheckSeconds, RegrowClearance, PinRange;
        /// <summary>
        /// True when the last Update call found a world loaded, so Reset runs once on leaving a
        /// world rather than on every call with no world.
        /// </summary>
        static bool _inWorld;

        /// <summary>
        /// Marks the entry admin-only through ConfigurationManagerAttributes; with a null range the
        /// value has no limits.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Every entry goes in the "SkyIslands" section, and each range clamps values read from the
        /// file, so an out-of-range value such as Count = 5 is read as 13.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("SkyIslands", "Enabled", true, Admin(
                "Build the ring of sky islands past the world edge (once per world) and keep their creatures and regrowth going."));
            // The minimum equals the default, so the ring never has fewer than 13 islands.
            Count = cfg.Bind("SkyIslands", "Count", 13, Admin(
                "How many sky islands, evenly spaced around the ring. Used once, when the server builds the ring in a new world; changing it later moves nothing. Untuned.",
                new AcceptableValueRange<int>(13, 64)));
            // The range reaches both below and above the land edge of 10000 given in the
            // description, so a ring radius between 9000 and 10000 is accepted.
            Radius = cfg.Bind("SkyIslands", "Radius", 10300f, Admin(
                "Distance of the ring from the middle of the world, in metres (the land ends at 10000, the game pushes low swimmers off the world past 10420). Used once, when the server builds the ring in a new world; changing it later moves nothing. Untuned.",
                new AcceptableValueRange<float>(9000f, 12000f)));
            Height = cfg.Bind("SkyIslands", "Height", 300f, Admin(
                "Height of the island tops in world metres (the sea is at 30). Used once, when the server builds the ring in a new world; changing it later moves nothing. Untuned.",
                new AcceptableValueRange<float>(100f, 1000f)));
            StartAngle = cfg.Bind("SkyIslands", "StartAngle", 0f, Admin(
                "Angle of island 1 in degrees (0 = east, counter-clockwise). Used once, when the server builds the ring in a new world; changing it later moves nothing. Untuned.",
                new AcceptableValueRange<float>(0f, 360f)));
            IslandRadius = cfg.Bind("SkyIslands", "IslandRadius", 24f, Admin(
                "Radius of each island's top in metres. Used once, when the server builds the ring in a new world; changing it later moves nothing. Untuned.",
                new AcceptableValueRange<float>(12f, 48f)));
            // A count of 0 keeps that kind of creature off the islands entirely.
            Greydwarfs = cfg.Bind("SkyIslands", "Greydwarfs", 3, Admin("Greydwarfs alive per island at most. Untuned.", new AcceptableValueRange<int>(0, 20)));
            Brutes = cfg.Bind("SkyIslands", "Brutes", 1, Admin("Greydwarf brutes alive per island at most. Untuned.", new AcceptableValueRange<int>(0, 20)));
            Shamans = cfg.Bind("SkyIslands", "Shamans", 1, Admin("Greydwarf shamans alive per island at most. Untuned.", new AcceptableValueRange<int>(0, 20)));
            Trolls = cfg.Bind("SkyIslands", "Trolls", 1, Admin("Trolls alive per island at most. Untuned.", new AcceptableValueRange<int>(0, 10)));
            Skeletons = cfg.Bind("SkyIslands", "Skeletons", 2, Admin("Skeletons alive per island at most. Untuned.", new AcceptableValueRange<int>(0, 20)));
            CreatureRespawnSeconds = cfg.Bind("SkyIslands", "CreatureRespawnSeconds", 300f, Admin(
                "Seconds before a killed island creature of a kind comes back (one at a time). Untuned.",
                new AcceptableValueRange<float>(10f, 86400f)));
            CreatureRange = cfg.Bind("SkyIslands", "CreatureRange", 150f, Admin(
                "Island creatures are raised only while a player is this close (metres, flat). Untuned.",
                new AcceptableValueRange<float>(30f, 1000f)));
            SpawnCheckSeconds = cfg.Bind("SkyIslands", "SpawnCheckSeconds", 10f, Admin(
                "How often the server checks the island creatures (seconds).",
                new AcceptableValueRange<float>(2f, 600f)));
            // The upper limit of 10080 minutes is 7 × 24 × 60, one week of world time.
            RegrowMinutes = cfg.Bind("SkyIslands", "RegrowMinutes", 60f, Admin(
                "Minutes of world time before a chopped tree, mined rock or ore, or a taken stone or branch grows back. Berries and mushrooms grow back by themselves like in vanilla. Untuned.",
                new AcceptableValueRange<float>(1f, 10080f)));
            RegrowCheckSeconds = cfg.Bind("SkyIslands", "RegrowCheckSeconds", 60f, Admin(
                "How often the server checks the islands for things to grow back (seconds).",
                new AcceptableValueRange<float>(5f, 3600f)));
            RegrowClearance = cfg.Bind("SkyIslands", "RegrowClearance", 12f, Admin(
                "Nothing grows back while a player is this close to the spot (metres). Untuned.",
                new AcceptableValueRange<float>(0f, 100f)));
            PinRange = cfg.Bind("SkyIslands", "PinRange", 100f, Admin(
                "A player gets a map pin for an island once they have been this close to its middle (metres, flat).",
                new AcceptableValueRange<float>(10f, 1000f)));
        }

        /// <summary>
        /// Adds SkyIslands45.Volumes to the Lairs45 protection list.
        /// </summary>
        internal static void Install()
        {
            ZaltaVel.Logic.Lairs45.Lairs45.AddProtection(SkyIslands45.Volumes);
        }

        /// <summary>
        /// With no ZNet instance, this resets only on the first call after a world was loaded, then
        /// returns. For example, the sequence world, world, none, none calls Reset once, on the
        /// third call.
        /// </summary>
        internal static void Update()
        {
            if (ZNet.instance == null) { if (_inWorld) { SkyIslands45.Reset(); _inWorld = false; } return; }
            _inWorld = true;
            // The server and client steps sit in separate try blocks, so a throw in the server
            // step still lets the client step run. A server error is logged as a warning and a pin
            // error only at debug level, and neither stops later calls.
            try { SkyIslands45.ServerUpdate(); } catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 part 1 server: " + e.Message); }
            try { SkyIslands45.ClientUpdate(); } catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-45 part 1 pins: " + e.Message); }
        }

        /// <summary>
        /// This part has one patch type to apply.
        /// </summary>
        internal static readonly Type[] Patches =
        {
            typeof(SkyNoSupportPatch45),
        };
    }
}
