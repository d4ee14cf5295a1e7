using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.World
{
    /// <summary>
    /// The four peopled locations of the [Settlements] section (Meadows villages, Black Forest
    /// outposts, Plains steadings, clanless camps): each is built from its layout into a location
    /// container and handed to the zone system with the configured count and distances.
    /// </summary>
    internal static class SettlementLocations
    {
        private static bool _registered;

        internal static void RegisterAll()
        {
            // Locations become available once per game start; a second call registers nothing.
            if (_registered) return;
            _registered = true;
            Register("VS_MeadowsVillage", "Meadows", ModConfig.MeadowsVillages, ModConfig.MeadowsVillageMinDistance,
                ModConfig.MeadowsVillageSpacing, "vs_settlements");
            Register("VS_ForestOutpost", "BlackForest", ModConfig.ForestOutposts, ModConfig.ForestOutpostMinDistance,
                ModConfig.ForestOutpostSpacing, "vs_settlements");
            Register("VS_PlainsSteading", "Plains", ModConfig.PlainsSteadings, ModConfig.PlainsSteadingMinDistance,
                ModConfig.PlainsSteadingSpacing, "vs_settlements");
            Register("VS_ClanlessCamp", "Meadows, BlackForest", ModConfig.ClanlessCamps, ModConfig.ClanlessCampMinDistance,
                ModConfig.ClanlessCampSpacing, "vs_camps");
        }

        private static void Register(string location, string biome, BepInEx.Configuration.ConfigEntry<int> count,
            BepInEx.Configuration.ConfigEntry<float> minDistance, BepInEx.Configuration.ConfigEntry<float> spacing,
            string group)
        {
            try
            {
                int quantity = count != null ? count.Value : 0;
                // A count of 0 registers nothing for this kind.
                if (quantity <= 0)
                {
                    Plugin.Log.LogInfo("Location " + location + " disabled via config");
                    return;
                }
                SettlementLayout layout = Layouts.ForLocation(location);
                if (layout == null)
                {
                    Plugin.Log.LogWarning("Location " + location + ": its layout is not loaded, not registered");
                    return;
                }
                GameObject root = ZoneManager.Instance.CreateLocationContainer(location);
                int placed = LayoutBuilder.BuildInto(root.transform, layout);
                if (placed == 0)
                {
                    Plugin.Log.LogWarning("Location " + location + " has no valid parts, not registered");
                    return;
                }
                RegisterRebuild(location, root.transform);
                var cfg = new LocationConfig
                {
                    Biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome),
                    Quantity = quantity,
                    Priotized = true,
                    ExteriorRadius = 24f,
                    ClearArea = true,
                    RandomRotation = true,
                    MinAltitude = 1f,
                    MinDistance = minDistance != null ? minDistance.Value : 0f,
                    MinDistanceFromSimilar = spacing != null ? spacing.Value : 0f,
                    MaxTerrainDelta = 3f,
                    Group = group
                };
                Placed51R(location, root.transform, cfg);
                ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, cfg));
                Plugin.Log.LogInfo(string.Format("Registered location {0} ({1} parts, quantity {2}, layout {3})",
                    location, placed, quantity, layout.Name));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Location " + location + " not registered: " + e.Message);
            }
        }

        /// <summary>
        /// A planned village (P-VAMP-51R) needs room for its plan: the location's exterior radius
        /// grows to the layout's and its levelling depth to the village's.
        /// </summary>
        internal static void Placed51R(string location, Transform root, LocationConfig cfg)
        {
            if (cfg == null) return;
            LayoutFile47 file = Layouts47Game.Get(LayoutNames47.OfLocation(location) ?? "");
            cfg.ExteriorRadius = Settlements51R.PlacedExteriorRadius(location, file, cfg.ExteriorRadius);
            cfg.MaxTerrainDelta = Settlements51R.PlacedMaxTerrainDelta(location, cfg.MaxTerrainDelta);
        }

        /// <summary>
        /// Links the location to its layout and rebuilds the container's parts when that layout
        /// changes (vg layout reload, or a client receiving the server's copy).
        /// </summary>
        internal static void RegisterRebuild(string location, Transform root)
        {
            string name = LayoutNames47.OfLocation(location);
            if (name == null || root == null) return;
            Layouts47Game.MapLocation(location, name);
            Layouts47Game.Built(name, delegate
            {
                SettlementLayout layout = Layouts.ForLocation(location);
                if (layout == null) return;
                var old = new List<GameObject>();
                foreach (Transform child in root) old.Add(child.gameObject);
                foreach (GameObject go in old) UnityEngine.Object.DestroyImmediate(go);
                LayoutBuilder.BuildInto(root, layout);
            });
        }
    }
}
