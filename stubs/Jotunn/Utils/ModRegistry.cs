// Stand-in for Jotunn's mod registry: what each mod added through Jotunn (prefabs, items, status
// effects), by the mod's GUID.
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Utils
{
    public static class ModRegistry
    {
        public static IEnumerable<CustomPrefab> GetPrefabs(string modGuid) { return PrefabManager.Instance.PrefabsOf(modGuid); }

        public static IEnumerable<CustomItem> GetItems(string modGuid) { return ItemManager.Instance.ItemsOf(modGuid); }

        public static IEnumerable<CustomStatusEffect> GetStatusEffects(string modGuid) { return ItemManager.Instance.StatusEffectsOf(modGuid); }
    }
}
