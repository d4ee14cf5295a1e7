using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Install59;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Install59;

namespace ZaltaVel.Game.Health
{
    // The start-up health report: Begin runs the config checks once every entry is bound, Startup
    // adds the version, partner and "changed since build" lines and logs the whole block (header to
    // footer) once every part has reported. Tick logs the lines that came too late for the block,
    // re-checks edited config and, once a world is there, the names in it, and tells a local
    // admin when something changed since the build.
    static class HealthCheck
    {
        static bool _changed;
        static bool _adminShown;
        static bool _namesChecked;

        /// <summary>After the binds: hooks the late config checks and runs the start-up pass.</summary>
        internal static void Begin(ConfigFile cfg)
        {
            ConfigCheck.Hook(cfg);
            ConfigCheck.RunStartup();
            ConfigCheck.ReportFeatures();
        }

        /// <summary>Last step of the start: the plug-in's own lines, then the block to the log.</summary>
        internal static void Startup(Plugin plugin)
        {
            HealthHooks.Report("version", Health22.VersionLine(Plugin.Version, BuildInfo.Commit, 11));
            HealthHooks.Report("version", Health22.ValheimLine(Install59Game.RunningValheim, BuildInfoTested.Valheim));
            foreach (InstallMod59 m in InstallMods59.Rows)
            {
                if (m.IsFramework) continue;
                PluginInfo info;
                bool found = Chainloader.PluginInfos.TryGetValue(m.Guid, out info) && info != null;
                HealthHooks.Report("partner", Health22.PartnerLine(m.Name, m.Guid, found,
                    found && info.Metadata != null ? info.Metadata.Version.ToString() : "",
                    found ? Manifest(info) : "", m.IsRequired, m.OffWithout));
            }
            Brush76.Brush76Game.ReportHealth();
            Vcb51.Vcb51Game.ReportHealth();
            Terrain52.TerrainLock52Game.ReportHealth();
            try
            {
                List<string> changes = Health22.DescribeChanges(BuildInfoTested.Valheim, Install59Game.RunningValheim, Facts());
                _changed = changes.Count > 0;
                HealthHooks.Report("update", Health22.UpdateLine(changes));
            }
            catch (Exception e) { HealthHooks.Report("update", "check failed (" + e.Message + ")"); }
            Plugin.Log.LogInfo(Health22.FormatBlock("startup", HealthHooks.Lines()));
            HealthHooks.Printed = true;
        }

        /// <summary>Each frame: the late lines, the batched config re-check, the names once a world is loaded, the admin note.</summary>
        internal static void Tick()
        {
            foreach (string line in HealthHooks.TakeLate()) Plugin.Log.LogWarning("Health check: " + line);
            ConfigCheck.Tick(Time.unscaledTime);
            bool ready = ConfigCheck.WorldReady();
            if (ready && !_namesChecked) ConfigCheck.RunNames();
            _namesChecked = ready;
            Player me = Player.m_localPlayer;
            if (ZNet.instance == null || !Health22.ShouldShowAdminMessage(_changed, ZNet.instance.IsDedicated(), me != null,
                    ZNet.instance.LocalPlayerIsAdminOrHost(), _adminShown)) return;
            _adminShown = true;
            me.Message(MessageHud.MessageType.Center, VgText.L(Health22.AdminUpdateMessage));
        }

        /// <summary>The version the mod's package manifest (beside its plugins folder) names; empty if none.</summary>
        static string Manifest(PluginInfo info)
        {
            try
            {
                string folder = Health22.PluginFolderOf(info.Location);
                if (folder == null) return "";
                string dir = Path.GetDirectoryName(info.Location);
                while (dir != null && Path.GetFileName(dir) != folder) dir = Path.GetDirectoryName(dir);
                string file = dir == null ? null : Path.Combine(dir, "manifest.json");
                return file != null && File.Exists(file) ? Health22.ParseManifestVersion(File.ReadAllText(file)) : "";
            }
            catch { return ""; }
        }

        /// <summary>What the build was tested with (BuildInfoTested) against what is loaded, one entry a plug-in folder.</summary>
        static List<Health22.ModVersionFacts> Facts()
        {
            Dictionary<string, Health22.TestedMod> built = Health22.ParseTestedTable(BuildInfoTested.Mods);
            Dictionary<string, Health22.ModVersionFacts> facts = new Dictionary<string, Health22.ModVersionFacts>(StringComparer.OrdinalIgnoreCase);
            foreach (Health22.TestedMod t in built.Values)
                facts[t.Folder] = new Health22.ModVersionFacts { Name = t.Folder, InBuild = true, BuiltManifest = t.Manifest };
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string folder = info == null ? null : Health22.PluginFolderOf(info.Location);
                if (folder == null) continue;
                Health22.ModVersionFacts f;
                if (!facts.TryGetValue(folder, out f)) facts[folder] = f = new Health22.ModVersionFacts { Name = folder };
                f.Running = true;
                f.RunningManifest = Manifest(info);
                string dll = Path.GetFileName(info.Location);
                Health22.TestedMod t;
                if (built.TryGetValue(folder, out t) && t.Dlls.TryGetValue(dll, out string builtDll)) f.BuiltDll = builtDll;
                try { f.RunningDll = info.Instance != null ? info.Instance.GetType().Assembly.GetName().Version.ToString() : ""; } catch { }
            }
            return new List<Health22.ModVersionFacts>(facts.Values);
        }
    }
}
