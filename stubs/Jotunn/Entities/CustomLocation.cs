// Stand-in for Jotunn's custom location: a location prefab (a container built by the plug-in, or a
// clone of a game location) with its Location component and the ZoneSystem.ZoneLocation that tells
// the world generator where to place it (from a LocationConfig).
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
        public string Name { get { return Prefab != null ? Prefab.name : ZoneLocation?.m_prefabName; } }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = exteriorPrefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(exteriorPrefab),
                m_enable = true
            };
            locationConfig?.Apply(ZoneLocation);
        }

        internal CustomLocation(GameObject prefab, ZoneSystem.ZoneLocation zoneLocation)
        {
            Prefab = prefab;
            Location = prefab.GetComponent<Location>();
            ZoneLocation = zoneLocation;
        }
    }
}
