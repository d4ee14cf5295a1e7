// Stand-in for Valheim Legends' global settings: the item each class is offered for at the altar, and the
// Priest's Purge heal.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ValheimLegends
{
    public static class VL_GlobalConfigs
    {
        private static readonly Dictionary<ValheimLegends.PlayerClass, ConfigEntry<string>> s_items = new Dictionary<ValheimLegends.PlayerClass, ConfigEntry<string>>();
        private static ConfigEntry<float> s_priestPurgeHeal;

        public static string c_berserkerItem { get { return Item(ValheimLegends.PlayerClass.Berserker); } }
        public static string c_druidItem { get { return Item(ValheimLegends.PlayerClass.Druid); } }
        public static string c_duelistItem { get { return Item(ValheimLegends.PlayerClass.Duelist); } }
        public static string c_enchanterItem { get { return Item(ValheimLegends.PlayerClass.Enchanter); } }
        public static string c_mageItem { get { return Item(ValheimLegends.PlayerClass.Mage); } }
        public static string c_metavokerItem { get { return Item(ValheimLegends.PlayerClass.Metavoker); } }
        public static string c_monkItem { get { return Item(ValheimLegends.PlayerClass.Monk); } }
        public static string c_priestItem { get { return Item(ValheimLegends.PlayerClass.Priest); } }
        public static string c_rangerItem { get { return Item(ValheimLegends.PlayerClass.Ranger); } }
        public static string c_rogueItem { get { return Item(ValheimLegends.PlayerClass.Rogue); } }
        public static string c_shamanItem { get { return Item(ValheimLegends.PlayerClass.Shaman); } }
        public static string c_valkyrieItem { get { return Item(ValheimLegends.PlayerClass.Valkyrie); } }
        public static float c_priestPurgeHeal { get { return s_priestPurgeHeal.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            string[] defaults =
            {
                "Berserker:TrophyGoblinBrute", "Druid:TrophyGreydwarfShaman", "Duelist:TrophyDraugrElite", "Enchanter:TrophyFenring",
                "Mage:TrophySurtling", "Metavoker:TrophyWraith", "Monk:TrophyGoblin", "Priest:TrophySkeleton",
                "Ranger:TrophyWolf", "Rogue:TrophyNeck", "Shaman:TrophyGreydwarf", "Valkyrie:TrophyHatchling",
            };
            foreach (string d in defaults)
            {
                string[] kv = d.Split(':');
                var cls = (ValheimLegends.PlayerClass)Enum.Parse(typeof(ValheimLegends.PlayerClass), kv[0]);
                s_items[cls] = cfg.Bind("Altar", kv[0] + "Item", kv[1], "The item offered at the altar to become a " + kv[0] + ".");
            }
            s_priestPurgeHeal = cfg.Bind("Priest", "PurgeHeal", 30f, "Health Purge gives each player it reaches.");
        }

        private static string Item(ValheimLegends.PlayerClass cls) { return s_items[cls].Value; }

        /// <summary>The class whose altar item this is (by prefab or item name), or None.</summary>
        internal static ValheimLegends.PlayerClass ClassOfItem(ItemDrop.ItemData item)
        {
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            foreach (KeyValuePair<ValheimLegends.PlayerClass, ConfigEntry<string>> kv in s_items)
                if (kv.Value.Value.Length > 0 && (string.Equals(kv.Value.Value, prefab, StringComparison.OrdinalIgnoreCase) || string.Equals(kv.Value.Value, item.m_shared.m_name, StringComparison.OrdinalIgnoreCase)))
                    return kv.Key;
            return ValheimLegends.PlayerClass.None;
        }
    }
}
