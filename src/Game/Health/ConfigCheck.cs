using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Health
{
    // A wrong value no longer falls back without trace. Two passes:
    //
    //  1. The FILE as written (CaptureRawFile): a number that does not parse or lies outside its declared range, a bool or list
    //     value that does not parse, any other value the converter rejects. Against the file because the config manager
    //     replaces exactly these silently.
    //  2. The PARSED config: a table entry that will not parse, a minimum above its maximum, a name that resolves to nothing.
    //
    // Changes are BATCHED: SettingChanged, ConfigReloaded and Jötunn's OnConfigurationSynchronized only MarkDirty(); the check
    // runs on the main thread from Tick() once the burst has settled.
    static class ConfigCheck
    {
        /// <summary>
        /// Stays null until CaptureRawFile runs. RunRaw does nothing before then.
        /// </summary>
        static Dictionary<string, string> _raw;  // "section/key" -> text, the file as written
        static ConfigFile _cfg;                  // hooked so hand-edits and server sync are re-checked
        /// <summary>
        /// Set by MarkDirty and cleared by Tick when the deferred pass starts.
        /// </summary>
        static bool _dirty;
        static float _dirtyAt;                   // unscaled time at the last change

        /// <summary>Read the config file as written; a missing or unreadable file leaves an empty map (an unreadable one says so).</summary>
        internal static void CaptureRawFile(ConfigFile cfg)
        {
            try
            {
                // A null config or a missing file yields an empty map, so no raw check reports
                // anything.
                string path = cfg?.ConfigFilePath;
                _raw = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path)
                    ? ConfigValidation22.ParseCfgFile(System.IO.File.ReadAllText(path))
                    : new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                _raw = new Dictionary<string, string>();
                Plugin.Log?.LogWarning("Config check: could not read the config file as written: " + e.Message);
            }
        }

        /// <summary>Register the late checks exactly once (idempotent across re-Awake). Mod-owned events only, nothing patched.</summary>
        internal static void Hook(ConfigFile cfg)
        {
            // The first non-null file wins, and later calls are ignored. Without this each
            // re-Awake would add another set of handlers.
            if (_cfg != null || cfg == null) return;
            _cfg = cfg;
            // Each hook is tried separately so one failing subscription does not stop the others.
            try { cfg.SettingChanged += (_, __) => MarkDirty(); } catch { }
            try { cfg.ConfigReloaded += (_, __) => MarkDirty(); } catch { }
            try { SynchronizationManager.OnConfigurationSynchronized += (_, __) => MarkDirty(); }
            catch (Exception e) { Plugin.Log.LogWarning("Config check: Jötunn sync event not hooked: " + e.Message); }
        }

        static void MarkDirty()
        {
            _dirty = true;
            // If reading the clock throws, 0 makes the pass due at the next Tick.
            try { _dirtyAt = Time.unscaledTime; } catch { _dirtyAt = 0f; } // the re-check runs on the main thread from Tick about 1s later: a burst of changes coalesces into one pass
        }

        /// <summary>Main-thread heartbeat: run a deferred pass once the settled window has elapsed (batched, bounded).</summary>
        internal static void Tick(float now)
        {
            // Every change restarts the window. Example: changes at 10.0 and 10.4 give no pass at
            // 11.0, and one pass at 11.4 or later.
            if (!_dirty || now - _dirtyAt < 1.0f) return; // one pass per settled burst
            // Cleared before the pass, so a change raised during it schedules another.
            _dirty = false;
            // The file as written is not re-read here. Only parsed values, and names once a world
            // exists, are re-checked.
            RunValues();
            // Item/prefab resolution is pointless before a world - ObjectDB is empty and every name would be reported:
            // wait until ObjectDB/ZNetScene exist; an edit made before that is caught by the next change or sync.
            if (WorldReady()) RunNames();
        }

        /// <summary>One-shot startup pass: raw file first, then the parsed values (names need ObjectDB and run later).</summary>
        internal static void RunStartup()
        {
            // Raw first, because the config manager has already replaced unreadable or
            // out-of-range values in the parsed entries.
            RunRaw();
            RunValues();
        }

        /// <summary>
        /// Copies the entries so a pass does not enumerate the live config. If enumeration throws,
        /// the entries collected so far are still returned.
        /// </summary>
        static IEnumerable<ConfigEntryBase> Entries()
        {
            var list = new List<ConfigEntryBase>();
            if (_cfg == null) return list;
            try { foreach (ConfigDefinition d in _cfg.Keys) { ConfigEntryBase e = _cfg[d]; if (e != null) list.Add(e); } } catch { }
            return list;
        }

        static void Report(IEnumerable<string> lines)
        {
            if (lines == null) return;
            foreach (string l in lines) if (!string.IsNullOrEmpty(l)) HealthHooks.Report("config", l);
        }

        static void Report(string line) { if (!string.IsNullOrEmpty(line)) HealthHooks.Report("config", line); }

        // ---- pass 1: the raw file ------------------------------------------------------------

        static void RunRaw()
        {
            if (_raw == null) return;
            foreach (ConfigEntryBase e in Entries())
            {
                try
                {
                    string section = e.Definition.Section, key = e.Definition.Key;
                    // A key absent from the file uses its default, so there is nothing written to
                    // check.
                    if (!_raw.TryGetValue(ConfigValidation22.RawKey(section, key), out string raw)) continue;
                    Type t = e.SettingType;
                    AcceptableValueBase acceptable = e.Description?.AcceptableValues; // range/list checks need the bounds BepInEx already knows
                    if (t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long))
                    {
                        double? min = null, max = null;
                        // Only AcceptableValueRange<T> gives bounds. Reflection reads them because
                        // T differs per entry.
                        if (acceptable != null && acceptable.GetType().IsGenericType && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
                        {
                            min = Convert.ToDouble(acceptable.GetType().GetProperty("MinValue").GetValue(acceptable, null));
                            max = Convert.ToDouble(acceptable.GetType().GetProperty("MaxValue").GetValue(acceptable, null));
                        }
                        // int and long must be whole numbers. Bounds and default are compared as
                        // doubles.
                        Report(ConfigValidation22.CheckNumber(section, key, raw, isInt: t == typeof(int) || t == typeof(long), min, max, Convert.ToDouble(e.DefaultValue), out _));
                    }
                    else if (t == typeof(bool))
                    {
                        // A non-bool default counts as false.
                        Report(ConfigValidation22.CheckBool(section, key, raw, e.DefaultValue is bool d && d));
                    }
                    else if (t == typeof(string))
                    {
                        // Free strings have nothing to check against here. Only those with an
                        // allowed-values list are checked.
                        if (acceptable is AcceptableValueList<string> list) Report(ConfigValidation22.CheckList(section, key, raw, list.AcceptableValues));
                    }
                    else
                    {
                        // Any other type is checked by a conversion round trip. The default is
                        // reported as text.
                        try { TomlTypeConverter.ConvertToValue(raw, t); }
                        catch { Report(ConfigValidation22.Unreadable(section, key, raw, t.Name, TomlTypeConverter.ConvertToString(e.DefaultValue, t))); }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Config check of " + e?.Definition + " failed: " + ex.Message); }
            }
        }

        // ---- pass 2: the parsed values --------------------------------------------------------

        internal static void RunValues()
        {
            foreach (ConfigEntryBase e in Entries())
            {
                try
                {
                    // Only string entries can hold tables.
                    if (e.SettingType != typeof(string)) continue;
                    Report(ConfigValidation22.CheckTable(e.Definition.Section, e.Definition.Key, e.BoxedValue as string));
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Config check of " + e?.Definition + " failed: " + ex.Message); }
            }
            try
            {
                // These pairs are compared here because each entry's own range check cannot see
                // the other entry's value.
                Report(ConfigValidation22.CheckMinMax("Mist", "MinTravelSeconds", VgConfig5.MistMinTravelSeconds.Value, "MaxTravelSeconds", VgConfig5.MistMaxTravelSeconds.Value, "every mist travel takes MinTravelSeconds (the max is raised to the min)"));
                Report(ConfigValidation22.CheckMinMax("Raids", "RaiderPackMin", VgConfig12.RaiderPackMin.Value, "RaiderPackMax", VgConfig12.RaiderPackMax.Value, "every vampire raider pack starts at RaiderPackMin (the max is raised to the min)"));
                Report(ConfigValidation22.CheckMinMax("Raids", "HunterMobMin", VgConfig12.HunterMobMin.Value, "HunterMobMax", VgConfig12.HunterMobMax.Value, "every hunter mob starts at HunterMobMin (the max is raised to the min)"));
            }
            catch (Exception e2) { Plugin.Log.LogWarning("Config contradiction check failed: " + e2.Message); }
        }

        internal static void ReportFeatures()
        {
            foreach (ConfigEntryBase e in Entries())
            {
                try
                {
                    if (e.SettingType != typeof(bool)) continue;
                    // Only switches that differ from their default are reported.
                    bool value = e.BoxedValue is bool b && b, def = e.DefaultValue is bool d && d;
                    if (value != def) HealthHooks.Report("feature", Health22.FeatureLine(e.Definition.Section, e.Definition.Key, value, def));
                }
                catch { }
            }
        }

        internal static bool WorldReady()
        {
            // ObjectDB exists with an empty item list before a world loads, so an empty list
            // counts as not ready.
            try { return ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0 && ZNetScene.instance != null; }
            catch { return false; }
        }

        // Every name in a string entry must resolve: an item name (or the first item of a requirement list) against ObjectDB,
        // any other name against ZNetScene, ObjectDB or the prefabs mods registered.
        internal static void RunNames()
        {
            // Guarded again because callers other than Tick may reach this.
            if (!WorldReady()) return; // not yet: before a world every name would be reported
            // For a requirement list only its first item is looked up. A name that cannot be
            // parsed or looked up counts as unresolved.
            Func<string, bool> items = n => { try { RequirementConfig[] rq = VgItems.ParseRequirements(n); string item = rq.Length > 0 ? rq[0].Item : n; return ObjectDB.instance.GetItemPrefab(item) != null; } catch { return false; } };
            // like the game itself: a ZNetScene prefab, else the ObjectDB one, else one a mod registered
            Func<string, bool> any = n => { try { return ZNetScene.instance.GetPrefab(n) != null || ObjectDB.instance.GetItemPrefab(n) != null || PrefabManager.Instance.GetPrefab(n) != null; } catch { return false; } };
            foreach (ConfigEntryBase e in Entries())
            {
                try
                {
                    if (e.SettingType != typeof(string)) continue;
                    // Each entry is checked separately, so one failure is logged and the rest are
                    // still checked.
                    Report(ConfigValidation22.CheckNames(e.Definition.Section, e.Definition.Key, e.BoxedValue as string, items, any));
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Config name check of " + e?.Definition + " failed: " + ex.Message); }
            }
        }
    }
}
