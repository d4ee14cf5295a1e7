/*
 * Installs the five numbered parts. Every part's config is bound before any part's Install runs,
 * and each Install runs in its own guard, so one failing part does not stop the rest. Patches
 * collects all five parts' Harmony patch types, and Update forwards the per-frame call to the
 * parts in order. Builders maps an elder's Id to its lair builder, using ordinal comparison, and
 * TryBuild calls that builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Game.Lairs45.Part45_1; using ZaltaVel.Game.Lairs45.Part45_2; using ZaltaVel.Game.Lairs45.Part45_3; using ZaltaVel.Game.Lairs45.Part45_4; using ZaltaVel.Game.Lairs45.Part45_5;

namespace ZaltaVel.Game.Lairs45
{
    internal static class Lairs45Module
    {
        internal static void Install(ConfigFile cfg)
        {
            // Each part's Bind goes through PluginRun.ConfigPart under its own label.
            PluginRun.ConfigPart("Module45_1.Bind", () => Part45_1.Module45_1.Bind(cfg));
            PluginRun.ConfigPart("Module45_2.Bind", () => Part45_2.Module45_2.Bind(cfg));
            PluginRun.ConfigPart("Module45_3.Bind", () => Part45_3.Module45_3.Bind(cfg));
            PluginRun.ConfigPart("Module45_4.Bind", () => Part45_4.Module45_4.Bind(cfg));
            PluginRun.ConfigPart("Module45_5.Bind", () => Part45_5.Module45_5.Bind(cfg));
            Run("45 part 1", Part45_1.Module45_1.Install);
            Run("45 part 2", Part45_2.Module45_2.Install);
            Run("45 part 3", Part45_3.Module45_3.Install);
            Run("45 part 4", Part45_4.Module45_4.Install);
            Run("45 part 5", Part45_5.Module45_5.Install);
        }

        private static void Run(string what, System.Action a)
        {
            // A failure is logged with the full exception, and the next part still installs.
            try { a(); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-" + what + " not installed: " + e); }
        }

        internal static Type[] Patches
        {
            get
            {
                // A new array is built on each read, with part 1's types first.
                return Part45_1.Module45_1.Patches.Concat(Part45_2.Module45_2.Patches).Concat(Part45_3.Module45_3.Patches).Concat(Part45_4.Module45_4.Patches).Concat(Part45_5.Module45_5.Patches).ToArray();
            }
        }

        internal static readonly Dictionary<string, LairBuilder45> Builders = new Dictionary<string, LairBuilder45>(StringComparer.Ordinal);

        // P-VAMP-45 A lair builder that throws leaves that elder without a lair; the failure goes no further.
        internal static bool TryBuild(ElderDef def, out string line)
        {
            line = null;
            // Returns false with line null when there is no def, no builder for its Id, or a null
            // builder.
            if (def == null || !Builders.TryGetValue(def.Id, out var build) || build == null) return false;
            // The builder's result and line pass through unchanged. After a throw, line is reset
            // to null because the builder may have set it before failing.
            try { return build(def, out line); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("P-VAMP-45 lair " + def.Lair + " failed; no lair for this elder: " + e);
                line = null;
                return false;
            }
        }
        internal static void Update()
        {
            Part45_1.Module45_1.Update(); Part45_2.Module45_2.Update(); Part45_3.Module45_3.Update(); Part45_4.Module45_4.Update(); Part45_5.Module45_5.Update();
        }
    }
}
