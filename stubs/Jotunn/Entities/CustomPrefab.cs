// Stand-in for Jotunn's custom prefab: a GameObject the PrefabManager adds to the game's scene
// (ZNetScene) so it can be spawned and found by name.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>The GUID of the mod that added it (set when added).</summary>
        internal string ModGuid { get; set; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }
}
