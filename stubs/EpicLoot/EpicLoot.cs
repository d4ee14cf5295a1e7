// Stand-in for the Epic Loot mod's BepInEx plug-in (randyknapp.mods.epicloot 0.16.1) and its API for other mods:
// magic effects added from their json definitions, looked up by type, summed over the magic items a player has
// equipped (an item's rolled effects are kept in its custom data), and tooltip editors registered by id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.16.1")]
    public class EpicLoot : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }
    }

    public class MagicItemEffectDefinition
    {
        public class ValueDef
        {
            public float MinValue, MaxValue, Increment;
        }

        public string Type = "";
        public string DisplayText = "";
        public string Description = "";
        public Dictionary<string, ValueDef> ValuesPerRarity = new Dictionary<string, ValueDef>();
    }

    public delegate string TooltipEditor(ItemDrop.ItemData item, string tooltipJson);

    public static class API
    {
        /// <summary>Where an item's rolled effects are kept: "Type=value;Type=value".</summary>
        public const string MagicItemKey = "EpicLoot.MagicItem";

        private static readonly Dictionary<string, MagicItemEffectDefinition> s_effects = new Dictionary<string, MagicItemEffectDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<string, TooltipEditor> s_tooltipEditors = new Dictionary<string, TooltipEditor>(StringComparer.Ordinal);

        public static bool HasEndpoint(string name)
        {
            return typeof(API).GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == name);
        }

        /// <summary>Adds (or replaces) the magic effect the json defines; a json without a Type is refused.</summary>
        public static void AddMagicEffect(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                string type = root.TryGetProperty("Type", out JsonElement t) ? t.GetString() : null;
                if (string.IsNullOrEmpty(type)) throw new ArgumentException("magic effect json has no Type");
                var def = new MagicItemEffectDefinition
                {
                    Type = type,
                    DisplayText = root.TryGetProperty("DisplayText", out JsonElement d) ? d.GetString() : "",
                    Description = root.TryGetProperty("Description", out JsonElement s) ? s.GetString() : "",
                };
                if (root.TryGetProperty("ValuesPerRarity", out JsonElement rarities))
                    foreach (JsonProperty r in rarities.EnumerateObject())
                        def.ValuesPerRarity[r.Name] = new MagicItemEffectDefinition.ValueDef
                        {
                            MinValue = r.Value.GetProperty("MinValue").GetSingle(),
                            MaxValue = r.Value.GetProperty("MaxValue").GetSingle(),
                            Increment = r.Value.GetProperty("Increment").GetSingle(),
                        };
                s_effects[type] = def;
                EpicLoot.Log.LogInfo("Magic effect added: " + type + " (" + def.ValuesPerRarity.Count + " rarities).");
            }
        }

        public static MagicItemEffectDefinition GetMagicItemEffectDefinition(string type)
        {
            return type != null && s_effects.TryGetValue(type, out MagicItemEffectDefinition def) ? def : null;
        }

        /// <summary>The effect's values on the player's equipped magic items (one item may be left out), times the scale.</summary>
        public static float GetTotalPlayerActiveMagicEffectValue(Player player, string effectType, float scale, ItemDrop.ItemData ignoreThisItem)
        {
            float total = 0f;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item == ignoreThisItem || !item.m_customData.TryGetValue(MagicItemKey, out string effects)) continue;
                foreach (string e in effects.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = e.IndexOf('=');
                    if (eq > 0 && e.Substring(0, eq) == effectType && float.TryParse(e.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        total += v;
                }
            }
            return total * scale;
        }

        public static void AddTooltipEditor(string id, TooltipEditor editor)
        {
            if (string.IsNullOrEmpty(id) || editor == null) throw new ArgumentException("a tooltip editor needs an id and a method");
            s_tooltipEditors[id] = editor;
        }
    }
}
