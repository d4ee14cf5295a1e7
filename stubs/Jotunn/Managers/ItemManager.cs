// Stand-in for Jotunn's item manager: keeps the custom items, recipes and status effects added and
// hands them back. Host hook: RaiseItemsRegistered() once ObjectDB is awake at world start puts them
// into ObjectDB (items also into ZNetScene) and raises OnItemsRegistered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance { get { return _instance ?? (_instance = new ItemManager()); } }

        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddItem(CustomItem customItem)
        {
            string modGuid = Main.ModGuidOf(Assembly.GetCallingAssembly());
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("Custom item has no prefab or ItemDrop, not added");
                return false;
            }
            if (_items.Any(x => x.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning("Custom item " + customItem.ItemPrefab.name + " already added");
                return false;
            }
            customItem.ModGuid = modGuid;
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false), modGuid);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            return _items.FirstOrDefault(x => x.ItemPrefab != null && x.ItemPrefab.name == itemName);
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || _recipes.Contains(customRecipe)) return false;
            _recipes.Add(customRecipe);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect?.StatusEffect;
            if (effect == null || _statusEffects.Any(x => x.StatusEffect.name == effect.name))
            {
                Main.Log.LogWarning("Status effect " + (effect != null ? effect.name : "(none)") + " not added");
                return false;
            }
            customStatusEffect.ModGuid = Main.ModGuidOf(Assembly.GetCallingAssembly());
            _statusEffects.Add(customStatusEffect);
            return true;
        }

        internal IEnumerable<CustomItem> ItemsOf(string modGuid) { return _items.Where(x => x.ModGuid == modGuid).ToList(); }

        internal IEnumerable<CustomStatusEffect> StatusEffectsOf(string modGuid) { return _statusEffects.Where(x => x.ModGuid == modGuid).ToList(); }

        /// <summary>Host hook: puts the added items, recipes and status effects into ObjectDB.instance, then raises OnItemsRegistered.</summary>
        public static void RaiseItemsRegistered()
        {
            // Jotunn puts its custom items, status effects and recipes into ObjectDB itself, from
            // its own ObjectDB patches; this stub does nothing of that until the host calls
            // RaiseItemsRegistered.
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                ItemManager manager = Instance;
                foreach (CustomItem item in manager._items)
                    if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                foreach (CustomStatusEffect effect in manager._statusEffects)
                    if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
                db.UpdateRegisters();
                foreach (CustomRecipe custom in manager._recipes)
                {
                    Recipe recipe = custom.Resolve();
                    if (recipe != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                }
            }
            Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
        }
    }
}
