// Stand-in for Jotunn's mod query: once enabled, lists the prefabs a mod brought into the game. Here
// that is what the mod added through Jotunn (no other mod loader runs in this process).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Utils
{
    public interface IModPrefab
    {
        GameObject Prefab { get; }
    }

    public static class ModQuery
    {
        private static bool _enabled;

        private sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
        }

        public static void Enable() { _enabled = true; }

        public static IEnumerable<IModPrefab> GetPrefabs(string modGuid)
        {
            if (!_enabled) return new IModPrefab[0];
            return PrefabManager.Instance.PrefabsOf(modGuid).Select(x => (IModPrefab)new ModPrefab { Prefab = x.Prefab }).ToList();
        }
    }
}
