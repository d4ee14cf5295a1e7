/*
 * Loads the mod's translations, with English taken only from an embedded resource and other
 * languages from Languages/<Language>.json beside the assembly. It registers them with the
 * localization manager and resolves $tokens, preferring the selected language over English before
 * falling back to the game. EnsureLoaded fills the shared dictionaries lazily, and English,
 * EnglishCount, Register and Localize all call it before reading them. Harmony patches resolve
 * packed HUD text and scale sun intensity by vampire generation. Small helpers give
 * extension-piece ids, location prefab names and generation stat bonuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using Vampirizm.Effects;

namespace ZaltaVel.Game
{
    /// <summary>The extension pieces of the BloodForge and the Hunter's bench: prefab names, name tokens and
    /// the vanilla pieces they are cloned from.</summary>
    internal static class Ids21U
    {
        /// <summary>
        /// The entries line up by position: the nth prefab name, name token and vanilla clone
        /// source belong together. All three arrays of a station must keep the same length and
        /// order.
        /// </summary>
        internal static readonly string[] BloodForgeExtPrefabs =
        {
            "VG_BloodForge_ext1", "VG_BloodForge_ext2", "VG_BloodForge_ext3",
            "VG_BloodForge_ext4", "VG_BloodForge_ext5", "VG_BloodForge_ext6",
        };
        internal static readonly string[] BloodForgeExtTokens =
        {
            "$vg_piece_bloodforge_ext1", "$vg_piece_bloodforge_ext2", "$vg_piece_bloodforge_ext3",
            "$vg_piece_bloodforge_ext4", "$vg_piece_bloodforge_ext5", "$vg_piece_bloodforge_ext6",
        };
        internal static readonly string[] BloodForgeExtClones =
        {
            "forge_ext1", "forge_ext2", "forge_ext3",
            "forge_ext4", "forge_ext5", "forge_ext6",
        };
        internal static readonly string[] HunterBenchExtPrefabs =
        {
            "VG_HunterBench_ext1", "VG_HunterBench_ext2",
            "VG_HunterBench_ext3", "VG_HunterBench_ext4",
        };
        internal static readonly string[] HunterBenchExtTokens =
        {
            "$vg_piece_hunterbench_ext1", "$vg_piece_hunterbench_ext2",
            "$vg_piece_hunterbench_ext3", "$vg_piece_hunterbench_ext4",
        };
        internal static readonly string[] HunterBenchExtClones =
        {
            "piece_workbench_ext1", "piece_workbench_ext2",
            "piece_workbench_ext3", "piece_workbench_ext4",
        };
    }

    /// <summary>ZaltaVel' language files: English is embedded in the assembly, every other language
    /// loads from a Languages/&lt;Language&gt;.json file beside it.</summary>
    internal static class VgLanguage
    {
        /// <summary>
        /// This flag is set before anything loads, so a failed load is not retried on later calls.
        /// </summary>
        private static bool _loaded;

        /// <summary>English is the mod's embedded resource. The dictionaries are loaded once on first use, so no
        /// other code needs to know whether a .json exists at all.</summary>
        internal static System.Collections.Generic.IDictionary<string, string> English
        {
            get
            {
                EnsureLoaded();
                return _english;
            }
        }

        /// <summary>How many tokens English supplies this session.</summary>
        internal static int EnglishCount
        {
            get
            {
                EnsureLoaded();
                return _english.Count;
            }
        }

        /// <summary>Registers every translation with LocalizationManager and logs what was loaded.</summary>
        internal static void Register()
        {
            EnsureLoaded();
            // Every loaded language is added, English included, using the language name as stored
            // in ByLanguage.
            var loc = LocalizationManager.Instance.GetLocalization();
            foreach (var lang in ByLanguage)
            {
                foreach (var t in lang.Value)
                {
                    loc.AddTranslation(lang.Key, t.Key, t.Value);
                }
            }
            // The other languages exclude English in any letter case. They are sorted ordinally,
            // so the log line lists them in the same order every time.
            var others = ByLanguage.Keys.Where(k => !string.Equals(k, "English", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            var line =
                "Language: English loaded (" + _english.Count +
                " tokens) from ZaltaVel.Languages.English.json (embedded); other languages: " +
                (others.Count == 0 ? "none" : string.Join(", ",
                    others.Select(o => o + " (" + ByLanguage[o].Count + " tokens, Languages/" + o + ".json)").ToArray()));
            // A failing health report is ignored, so the log line below is still written.
            try { ZaltaVel.Game.Health.HealthHooks.Report("language", line); } catch { }
            Plugin.Log.LogInfo(line);
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            // English must come out of the embedded resource and nowhere else (P-VAMP-41 5.15).
            try
            {
                string json;
                // A missing resource throws inside the try, which logs an error and leaves English
                // empty, so texts show as raw tokens. The stream is read as UTF-8 without a
                // byte-order mark.
                using (var s = typeof(VgLanguage).Assembly.GetManifestResourceStream(EmbeddedResource))
                {
                    if (s == null)
                    {
                        throw new Exception("embedded resource " + EmbeddedResource + " missing");
                    }
                    using (var r = new StreamReader(s, new UTF8Encoding(false)))
                    {
                        json = r.ReadToEnd();
                    }
                }
                var problems = new List<string>();
                // Parse problems are collected rather than thrown; each one is logged as a warning
                // and the entries that did parse are still used.
                _english = VgLang.ToDictionary(VgLang.ParseFile(json, problems));
                foreach (var p in problems)
                {
                    Plugin.Log.LogWarning("Language English: " + p);
                }
                // English enters ByLanguage only after it loaded without an exception.
                ByLanguage["English"] = _english;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Language: the English file could not be read; texts show as tokens: " + ex.Message);
                try { ZaltaVel.Game.Health.HealthHooks.Report("language", "Language: English NOT loaded (" + ex.Message + ")"); } catch { }
            }
            // The folder is loaded in its own try, so a broken English resource does not stop the
            // other languages.
            try
            {
                LoadFolder();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Language: the Languages folder could not be read: " + ex.Message);
            }
        }

        private static void LoadFolder()
        {
            // An assembly loaded without a file path has an empty Location, and then no folder is
            // searched.
            var asm = typeof(VgLanguage).Assembly.Location;
            if (string.IsNullOrEmpty(asm))
            {
                return;
            }
            var dir = Path.Combine(Path.GetDirectoryName(asm) ?? "", "Languages");
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(dir))
            {
                var name = Path.GetFileName(file);
                string lang;
                // Only files whose names VgLang.LanguageFromFileName accepts are loaded.
                // Everything else is logged and skipped.
                if (!VgLang.LanguageFromFileName(name, out lang))
                {
                    Plugin.Log.LogInfo("Language: ignored Languages/" + name + " (only <Language>.json files are loaded; drafts never).");
                    continue;
                }
                if (string.Equals(lang, "English", StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogWarning("Language: ignored Languages/" + name + " (English is built into the DLL).");
                    continue;
                }
                var problems = new List<string>();
                var map = VgLang.ToDictionary(VgLang.ParseFile(File.ReadAllText(file, new UTF8Encoding(false)), problems));
                foreach (var p in problems)
                {
                    Plugin.Log.LogWarning("Language " + lang + ": " + p);
                }
                // ByLanguage ignores letter case, so two files whose language names differ only by
                // case fill one slot, and the file read last wins.
                ByLanguage[lang] = map;
            }
        }

        /// <summary>Resolves <c>$</c>tokens in text from the mod's own dictionaries, the selected language over
        /// English. Whatever stays unresolved is reported once and handed to the game's Localization.</summary>
        internal static string Localize(string text)
        {
            // Text without any '$' is returned as it is, without loading the dictionaries.
            if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            {
                return text;
            }
            EnsureLoaded();
            Dictionary<string, string> selected = null;
            try
            {
                var lang = Localization.instance?.GetSelectedLanguage();
                if (!string.IsNullOrEmpty(lang))
                {
                    // When no dictionary exists for the selected language, selected stays null and
                    // LocalizeWith resolves from English alone.
                    ByLanguage.TryGetValue(lang, out selected);
                }
            }
            catch
            {
                // A transient error resolves against English only.
            }
            var shown = ZaltaVel.Logic.VgLang.LocalizeWith(selected, _english, text);
            // Text with no '$' left is done. Anything still holding '$' is reported and then
            // passed to the game's own Localization.
            if (shown.IndexOf('$') < 0)
            {
                return shown;
            }
            // Whatever stayed unresolved names itself once, here.
            ReportMissing(shown);
            try
            {
                var loc = Localization.instance;
                if (loc != null)
                {
                    shown = loc.Localize(shown);
                }
            }
            catch
            {
                // The game's own resolution is a nicety; the text above is already readable.
            }
            return shown;
        }

        private static void ReportMissing(string shown)
        {
            try
            {
                foreach (var token in ZaltaVel.Logic.Spawn60.WindowText73.RawTokens(shown))
                {
                    // Reported73 lasts for the session, so each raw token is logged once at most,
                    // however often it appears.
                    if (Reported73.Add(token))
                    {
                        string lang = null;
                        try { lang = Localization.instance?.GetSelectedLanguage(); } catch { }
                        Plugin.Log.LogWarning(ZaltaVel.Logic.Spawn60.WindowText73.LogLine(token, lang));
                    }
                }
            }
            catch
            {
                // Reporting never costs a label.
            }
        }

        // Embedded as an assembly resource rather than read from Languages/English.json at runtime.
        private const string EmbeddedResource = "ZaltaVel.Languages.English.json";

        /// <summary>
        /// ByLanguage maps language names to token maps and ignores the case of the language name.
        /// _english is replaced by the parsed map when the resource loads, and stays empty when it
        /// does not.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> ByLanguage =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _english = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly System.Collections.Generic.HashSet<string> Reported73 =
            new System.Collections.Generic.HashSet<string>();
    }

    /// <summary>Packed texts are resolved before the message HUD shows them.</summary>
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class MessageHudResolvePatch
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of normal-priority prefixes, so they see the
        /// resolved text. Only text that VgLang.IsPacked accepts is changed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ref string text)
        {
            if (VgLang.IsPacked(text))
            {
                text = VgText.Resolve(text);
            }
        }
    }

    /// <summary>A zone location's prefab name, or null when it has none.</summary>
    internal static class LocNames101
    {
        /// <summary>
        /// Returns null for a null location, for an invalid prefab reference, or when reading the
        /// reference throws.
        /// </summary>
        internal static string Of(ZoneSystem.ZoneLocation l)
        {
            if (l == null)
            {
                return null;
            }
            try
            {
                return l.m_prefab.IsValid ? l.m_prefab.name : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>The sun's intensity scaled by the vampire's generation; for the local player the mist blocks it,
    /// and being staked and Sun resistance adjust it.</summary>
    [HarmonyPatch(typeof(SunlightController), "Intensity")]
    internal static class SunIntensityPatch
    {
        private static void Postfix(Player player, ref float __result)
        {
            // Zero or negative intensity and players without a valid generation are left as the
            // game computed them.
            if (__result <= 0f)
            {
                return;
            }
            var generation = VgState.Generation(player);
            if (!GenerationRules.IsValid(generation))
            {
                return;
            }
            // The generation's SunFactor is clamped at zero before it multiplies the intensity.
            // For example, 0.8 times a factor of 0.5 gives 0.4, while a factor of -0.2 gives 0.
            __result = __result * Mathf.Max(0f, GenTable.Get(VgConfig.Settings.SunFactor, generation));
            // Other players stop after the generation scaling. For the local player, active mist
            // forces zero, and otherwise ExposureRules.SunIntensity applies the staked multiplier,
            // Sun resistance and the maximum reduction.
            if (player != Player.m_localPlayer)
            {
                return;
            }
            if (VgMist.Active)
            {
                __result = 0f;
                return;
            }
            var s = VgConfig5.S;
            __result = ExposureRules.SunIntensity(__result, VgHunt.Staked, s.StakedSunMultiplier, VgResist.Local.Sun, s.MaxReduction);
        }
    }

    /// <summary>A generation's bonus for a named stat.</summary>
    internal static class GenBonus
    {
        /// <summary>
        /// Stats that GenBonusRules.KindOf does not recognise, and entities without a valid
        /// generation, get 0. Every recognised kind other than MaxHealth and MaxBlood falls to the
        /// default and reads DamagePercent.
        /// </summary>
        internal static float For(ZDO zdo, string stat)
        {
            var kind = GenBonusRules.KindOf(stat);
            if (kind == GenBonusKind.None)
            {
                return 0f;
            }
            var generation = VgState.Generation(zdo);
            if (!GenerationRules.IsValid(generation))
            {
                return 0f;
            }
            var settings = VgConfig.Settings;
            switch (kind)
            {
                case GenBonusKind.MaxHealth:
                    return GenTable.Get(settings.MaxHealth, generation);
                case GenBonusKind.MaxBlood:
                    return GenTable.Get(settings.BloodCapacity, generation);
                default:
                    return GenTable.Get(settings.DamagePercent, generation);
            }
        }
    }
}
