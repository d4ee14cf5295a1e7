// Stand-in for StarLevelSystem's API for other mods: modifiers added to a creature and their settings, kept on
// the creature's ZDO, and the one modifier it knows (Shielded: a shield of a share of the creature's health that
// takes hits first and fills again after a pause).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace StarLevelSystem.modules
{
    public static class APIReciever
    {
        /// <summary>The modifiers this stand-in knows, with the settings each reads.</summary>
        internal static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Shielded", new[] { "BasePower", "PerlevelPower", "RegenDuration", "RegenDelay" } },
        };

        internal const string ModifiersKey = "SLS_Modifiers";

        /// <summary>Gives the creature the modifier at that level; false for an unknown modifier, or one it has when not replacing.</summary>
        public static bool AddModifierToCreature(Character creature, string modifierName, int level, bool replace)
        {
            ZDO zdo = Zdo(creature);
            if (zdo == null || modifierName == null || !Known.ContainsKey(modifierName)) return false;
            Dictionary<string, int> mods = Modifiers(zdo);
            if (mods.ContainsKey(modifierName) && !replace) return false;
            mods[modifierName] = level;
            zdo.Set(ModifiersKey, string.Join(",", mods.Select(m => m.Key + ":" + m.Value)));
            Plugin.Log.LogInfo("Modifier " + modifierName + " (level " + level + ") added to " + Utils.GetPrefabName(creature.gameObject) + ".");
            return true;
        }

        /// <summary>Sets the settings of a modifier the creature has; the names it does not read are left out.</summary>
        public static bool SetCreatureModifierConfig(Character creature, string modifierName, Dictionary<string, float> config)
        {
            ZDO zdo = Zdo(creature);
            if (zdo == null || config == null || !Modifiers(zdo).ContainsKey(modifierName ?? "")) return false;
            var set = new List<string>();
            foreach (KeyValuePair<string, float> kv in config)
            {
                if (Array.IndexOf(Known[modifierName], kv.Key) < 0) continue;
                zdo.Set(SettingKey(modifierName, kv.Key), kv.Value);
                set.Add(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            Plugin.Log.LogInfo("Modifier " + modifierName + " on " + Utils.GetPrefabName(creature.gameObject) + ": " + string.Join(", ", set) + ".");
            return set.Count > 0;
        }

        internal static ZDO Zdo(Character creature)
        {
            return creature != null && creature.m_nview != null && creature.m_nview.IsValid() ? creature.m_nview.GetZDO() : null;
        }

        internal static Dictionary<string, int> Modifiers(ZDO zdo)
        {
            var mods = new Dictionary<string, int>();
            foreach (string part in zdo.GetString(ModifiersKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.IndexOf(':');
                if (colon > 0 && int.TryParse(part.Substring(colon + 1), out int level)) mods[part.Substring(0, colon)] = level;
            }
            return mods;
        }

        internal static string SettingKey(string modifier, string setting) { return "SLS_" + modifier + "_" + setting; }
    }

    /// <summary>Shielded: the hit is taken by the shield first; the shield fills again after RegenDelay over RegenDuration.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class ShieldedPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            ZDO zdo = APIReciever.Zdo(__instance);
            if (zdo == null || hit == null || !__instance.m_nview.IsOwner()) return;
            if (!APIReciever.Modifiers(zdo).TryGetValue("Shielded", out int level)) return;
            float max = __instance.GetMaxHealth() * (zdo.GetFloat(APIReciever.SettingKey("Shielded", "BasePower"), 0f)
                + level * zdo.GetFloat(APIReciever.SettingKey("Shielded", "PerlevelPower"), 0f));
            float shield = max;
            float hitAt = zdo.GetFloat("SLS_ShieldHitAt", float.NaN);
            if (!float.IsNaN(hitAt))
            {
                float delay = zdo.GetFloat(APIReciever.SettingKey("Shielded", "RegenDelay"), 0f);
                float duration = Mathf.Max(0.01f, zdo.GetFloat(APIReciever.SettingKey("Shielded", "RegenDuration"), 0f));
                float refill = Mathf.Max(0f, Time.time - hitAt - delay) / duration * max;
                shield = Mathf.Min(max, zdo.GetFloat("SLS_Shield", 0f) + refill);
            }
            float total = hit.GetTotalDamage();
            if (shield <= 0f || total <= 0f) return;
            float taken = Mathf.Min(shield, total);
            hit.ApplyModifier(1f - taken / total);
            zdo.Set("SLS_Shield", shield - taken);
            zdo.Set("SLS_ShieldHitAt", Time.time);
        }
    }
}
