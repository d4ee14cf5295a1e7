// Stand-in for Jotunn's zone manager: finds the game's locations (ZoneSystem's list), makes location
// containers and clones of game locations, and keeps the custom locations added by name.
// Host hook: RaiseVanillaLocationsAvailable() once ZoneSystem holds the game's locations at world
// start raises OnVanillaLocationsAvailable and then puts every custom location into ZoneSystem.
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager _instance;
        public static ZoneManager Instance { get { return _instance ?? (_instance = new ZoneManager()); } }

        public static event Action OnVanillaLocationsAvailable;

        /// <summary>The custom locations by name.</summary>
        internal Dictionary<string, CustomLocation> Locations { get; } = new Dictionary<string, CustomLocation>();

        private bool _locationsAvailable;

        /// <summary>The game's (or an added) location of that prefab name, or null.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            if (ZoneSystem.instance == null) return null;
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                if (location != null && location.m_prefabName == name) return location;
            return null;
        }

        public CustomLocation GetCustomLocation(string name)
        {
            return name != null && Locations.TryGetValue(name, out CustomLocation location) ? location : null;
        }

        /// <summary>An empty, inactive location prefab to build into.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(PrefabManager.Instance.Container, false);
            return container;
        }

        /// <summary>Clones the game location of that name under a new name and adds the clone; null when there is no such location.</summary>
        public CustomLocation CreateClonedLocation(string name, string baseName)
        {
            ZoneSystem.ZoneLocation vanilla = GetZoneLocation(baseName);
            GameObject source = vanilla?.m_prefab.Asset;
            if (source == null)
            {
                Main.Log.LogWarning("Failed to clone location " + baseName + ": not found");
                return null;
            }
            GameObject prefab = Object.Instantiate(source, PrefabManager.Instance.Container, false);
            prefab.name = name;
            ZoneSystem.ZoneLocation zone = Copy(vanilla);
            zone.m_prefabName = name;
            zone.m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab);
            var custom = new CustomLocation(prefab, zone);
            AddCustomLocation(custom);
            return custom;
        }

        /// <summary>A new ZoneLocation with every field of the given one.</summary>
        private static ZoneSystem.ZoneLocation Copy(ZoneSystem.ZoneLocation source)
        {
            var copy = new ZoneSystem.ZoneLocation();
            foreach (FieldInfo field in typeof(ZoneSystem.ZoneLocation).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(copy, field.GetValue(source));
            return copy;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            string name = customLocation?.Name;
            if (string.IsNullOrEmpty(name) || Locations.ContainsKey(name))
            {
                Main.Log.LogWarning("Custom location " + (name ?? "(unnamed)") + " not added");
                return false;
            }
            Locations.Add(name, customLocation);
            if (_locationsAvailable) Register(customLocation);
            return true;
        }

        private static void Register(CustomLocation customLocation)
        {
            if (ZoneSystem.instance != null && !ZoneSystem.instance.m_locations.Contains(customLocation.ZoneLocation))
                ZoneSystem.instance.m_locations.Add(customLocation.ZoneLocation);
        }

        /// <summary>Host hook: raises OnVanillaLocationsAvailable, then puts every custom location into ZoneSystem.instance.m_locations.</summary>
        public static void RaiseVanillaLocationsAvailable()
        {
            Main.SafeInvoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
            Instance._locationsAvailable = true;
            foreach (CustomLocation location in Instance.Locations.Values) Register(location);
        }
    }
}
