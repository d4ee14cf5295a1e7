/*
 * Rewrites loaded translations after each language setup: entries from other mods whose text is
 * only a god's name are changed to show the matching dark gift name. The Harmony postfix on
 * Localization.SetupLanguage calls Apply. Apply edits the translation dictionary in place and logs
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.ClanPaths
{
    /// <summary>
    /// [35] The gifts are renamed for the player: once the translations are
    /// loaded, other mods' entries that are just a god's name (and whose key
    /// holds that name) show the dark gift's name instead.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class NdGiftNamesPatch35
    {
        /// <summary>
        /// Last priority lets other postfixes on SetupLanguage add their entries first, so those
        /// entries can be renamed too.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() { NdGiftNames35.Apply(); }
    }

    internal static class NdGiftNames35
    {
        private static string _logged;
        internal static void Apply()
        {
            try
            {
                Localization loc = Localization.instance;
                // m_translations is private, so it is read by reflection; if any piece is missing,
                // Apply returns without changing anything.
                var dict = loc != null
                    ? AccessTools.Field(typeof(Localization), "m_translations")
                          ?.GetValue(loc) as Dictionary<string, string> : null;
                if (dict == null) return;
                List<string> seen = new List<string>();
                // The keys are copied first because the loop writes values back into the same
                // dictionary.
                foreach (string key in dict.Keys.ToList())
                {
                    if (key.StartsWith("vg_", StringComparison.Ordinal)) continue;
                    string text;
                    if (!DarkGifts35.TryRename(dict[key], out text)) continue;
                    string god = dict[key].Trim();
                    // An entry is renamed only when its key contains the trimmed god name. A key
                    // "thor_name" with text "Thor" is changed; a key "hammer_desc" with text
                    // "Thor" is left alone.
                    if (key.IndexOf(god, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    dict[key] = text;
                    seen.Add(key + " (" + god + " -> " + text + ")");
                }
                string line = seen.Count == 0
                    ? "Dark gift names (P-VAMP-35 1.3): no other mod's translation is just a god's name, so NorseDemigods' own windows keep the god names."
                    : "Dark gift names (P-VAMP-35 1.3): " + seen.Count
                        + " translation(s) of other mods now show the gift's name: "
                        + string.Join(", ", seen.ToArray()) + ".";
                // Repeated language setups with the same result are logged once; a different
                // result is logged again.
                if (line == _logged) return;
                _logged = line;
                Plugin.Log.LogInfo(line);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Dark gift names: other mods' texts not renamed: "
                    + e.Message);
            }
        }
    }
}
