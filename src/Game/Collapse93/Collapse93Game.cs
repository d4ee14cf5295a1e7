using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZaltaVel.Game.Collapse93
{
    // ---------------------------------------------------------------------
    // Collapse check. The Cornerstone config, when present, supplies the
    // collapse check's material numbers.
    // ---------------------------------------------------------------------
    internal static class Collapse93Game
    {
        internal static string CfgPath
        {
            // The file is expected in BepInEx's config folder under this exact name.
            get { return Path.Combine(Paths.ConfigPath, "com.orianaventure.mod.Cornerstone.cfg"); }
        }

        // No config file: vanilla numbers, with one log line saying why.
        // A present config that cannot be read: Evvetia's committed values, with a
        // warning.
        internal static void Load()
        {
            var path = CfgPath;
            if (!File.Exists(path))
            {
                Logic.Build.CollapseMaterials93.Current = Logic.Build.CornerstoneFallback96.NoFile(path);
                Plugin.Log.LogInfo("Collapse check: no com.orianaventure.mod.Cornerstone.cfg in BepInEx\\config (Cornerstone is not on this server); using vanilla values.");
                // The early return needs its own health report, since the one at the end is
                // skipped.
                ReportHealth();
                return;
            }
            try
            {
                // Parse problems are collected and logged as warnings instead of failing the load.
                var warnings = new System.Collections.Generic.List<string>();
                var loaded = Logic.Build.CollapseMaterials93.FromCornerstone(File.ReadAllText(path), "Cornerstone: " + path, warnings);
                // Current is replaced only after the parse succeeds; a throw falls to the catch,
                // which installs a fixed set rather than vanilla values.
                Logic.Build.CollapseMaterials93.Current = loaded;
                foreach (var w in warnings)
                    Plugin.Log.LogWarning("Collapse check: com.orianaventure.mod.Cornerstone.cfg: " + w);
                Plugin.Log.LogInfo("Collapse check: material numbers from " + path
                    + (loaded.Changed.Count == 0 ? " (= vanilla)" : "; changed from vanilla: " + string.Join("; ", loaded.Changed.ToArray())));
            }
            catch (Exception ex)
            {
                Logic.Build.CollapseMaterials93.Current = Logic.Build.CollapseMaterials93.Evvetia();
                Plugin.Log.LogWarning("Collapse check: could not read " + path + " (" + ex.Message + "); using Evvetia's committed Cornerstone values.");
            }
            ReportHealth();
        }

        // Pushes this section's load result to the health registry, plus the
        // override line when there is one.
        internal static void ReportHealth()
        {
            try
            {
                // The category is cleared first, so repeated loads do not pile up old lines.
                Game.Health.HealthHooks.ClearCategory("collapse");
                Game.Health.HealthHooks.Report("collapse", Logic.Build.CornerstoneFallback96.LogLine(Logic.Build.CollapseMaterials93.Current));
                var o = Logic.Build.CollapseOverrule96.HealthLine(null);
                // The override line is reported only when there is one.
                if (o != null) Game.Health.HealthHooks.Report("collapse", o);
            }
            catch { }
        }
    }
}
