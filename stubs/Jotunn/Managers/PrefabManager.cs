// Stand-in for Jotunn's prefab manager: makes prefabs (an empty cube or cloned from a game prefab, held
// under an inactive container so they do not wake as world objects), keeps the ones added, and finds
// a prefab by name among them, then in the game's ZNetScene and ObjectDB.
// Host hooks: RaiseVanillaPrefabsAvailable() once the game's ZNetScene and ObjectDB are awake, and
// RaisePrefabsRegistered() after that, which puts the added prefabs into ZNetScene first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance { get { return _instance ?? (_instance = new PrefabManager()); } }

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        /// <summary>The inactive parent of every prefab made here.</summary>
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            // A cube (its mesh, renderer and box collider), so what is built from it can be aimed at and used.
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogWarning("Failed to clone prefab " + baseName + ": not found");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            GameObject clone = Object.Instantiate(prefab, Container, false);
            clone.name = name;
            return clone;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false), Main.ModGuidOf(Assembly.GetCallingAssembly()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPrefab(CustomPrefab customPrefab)
        {
            AddPrefab(customPrefab, Main.ModGuidOf(Assembly.GetCallingAssembly()));
        }

        internal void AddPrefab(CustomPrefab customPrefab, string modGuid)
        {
            if (customPrefab?.Prefab == null)
            {
                Main.Log.LogWarning("Custom prefab has no GameObject, not added");
                return;
            }
            string name = customPrefab.Prefab.name;
            if (_prefabs.ContainsKey(name))
            {
                Main.Log.LogWarning("Custom prefab " + name + " already added");
                return;
            }
            customPrefab.ModGuid = modGuid;
            _prefabs.Add(name, customPrefab);
            if (ZNetScene.instance != null) Register(ZNetScene.instance, customPrefab.Prefab);
        }

        /// <summary>An added prefab by name, else the game's (ZNetScene, then ObjectDB), else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>The CraftingStation of the prefab of that name, or null (no name, no prefab, no station).</summary>
        internal static CraftingStation FindCraftingStation(string prefabName)
        {
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        /// <summary>The prefabs added by that mod.</summary>
        internal IEnumerable<CustomPrefab> PrefabsOf(string modGuid)
        {
            return _prefabs.Values.Where(x => x.ModGuid == modGuid).ToList();
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        /// <summary>Host hook: the game's own prefabs exist (ZNetScene and ObjectDB awake); raises OnVanillaPrefabsAvailable.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        /// <summary>Host hook: puts every added prefab into ZNetScene, then raises OnPrefabsRegistered.</summary>
        public static void RaisePrefabsRegistered()
        {
            if (ZNetScene.instance != null)
                foreach (CustomPrefab custom in Instance._prefabs.Values)
                    if (custom.Prefab != null) Register(ZNetScene.instance, custom.Prefab);
            Main.SafeInvoke(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }
    }
}
