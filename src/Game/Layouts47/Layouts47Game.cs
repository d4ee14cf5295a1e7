using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic.Install59;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Layouts47
{
    /// <summary>
    /// P-VAMP-47: the game side of the layout files. One set per machine, built once at start and again on
    /// <c>vg layout reload</c>. Defaults live beside the DLL (this mod's own folder), overrides in
    /// config/Zenmenia/layouts.
    /// </summary>
    internal static class Layouts47Game
    {
        internal const string Section = "Layouts";

        /// <summary>
        /// The default is 2000, the range is 100 to 20000, and it is admin only. It is read only
        /// when layouts load, so a change applies on the next load.
        /// </summary>
        internal static ConfigEntry<int> PieceCap;

        private const string Subdir = "layouts";

        /// <summary>
        /// This is filled on first use of Local or by Load, and replaced whole on every load.
        /// </summary>
        private static LayoutSet47 _local;
        /// <summary>
        /// Counts reloads. Load alone does not change it.
        /// </summary>
        internal static int Generation;
        internal static double LastLoadMs;

        /// <summary>The folder choice, made once.</summary>
        private static LayoutDirs59.Choice _dirs59;

        internal static void Bind(ConfigFile cfg)
        {
            PieceCap = cfg.Bind(Section, "PieceCap", 2000, new ConfigDescription(
                "P-VAMP-47: a layout file (shipped default or override) with more pieces than this is refused (the shipped default is used). Checked when the layouts load (game start, vg layout reload). A lair layout may hold three times as many (P-VAMP-50).",
                new AcceptableValueRange<int>(100, 20000),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>Chooses the folders once from the plugin folder; a warning from the choice is logged.</summary>
        internal static LayoutDirs59.Choice Dirs59
        {
            get
            {
                // The choice is made once per session, so later changes to the plugin folder are
                // not seen and the warning is logged only once.
                if (_dirs59 != null) return _dirs59;
                // A missing folder lists as empty instead of throwing.
                _dirs59 = LayoutDirs59.Choose(PluginDir, d => Directory.Exists(d)
                    ? (IEnumerable<string>)Directory.GetFiles(d) : new string[0], File.Exists);
                if (_dirs59.Warning != null) Plugin.Log.LogWarning(_dirs59.Warning);
                return _dirs59;
            }
        }

        internal static string PluginDir
        {
            // Falls back to the working folder when the assembly location has no directory part.
            get { return Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "."; }
        }

        internal static string DefaultDir
        {
            get { return Dirs59.DefaultDir; }
        }

        internal static string OverrideDir
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "Zenmenia"), Subdir); }
        }

        private static System.Collections.Generic.HashSet<string> _vanilla;
        /// <summary>
        /// Layout names are compared ordinally, so names differing only in case are separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, Action> Rebuilders = new Dictionary<string, Action>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> BuiltFrom = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the stable hash of the location prefab name, the same key that LocationReady
        /// receives.
        /// </summary>
        private static readonly Dictionary<int, List<string>> LocationLayouts = new Dictionary<int, List<string>>();

        /// <summary>The client's copy of the manifest (P-VAMP-55).</summary>
        internal static readonly LayoutClient47 Client = new LayoutClient47();

        /// <summary>The set currently in use on this machine.</summary>
        internal static LayoutSet47 Local
        {
            get
            {
                if (_local == null) Load();
                return _local;
            }
        }

        /// <summary>Prefab names that exist in this game build, read from the vanilla list file (P-VAMP-47);
        /// null when the list is missing or empty — then names are not checked.</summary>
        internal static System.Collections.Generic.HashSet<string> Vanilla()
        {
            // An empty list is cached too. A missing file is therefore read and warned about only
            // once per session, and every later call returns null.
            if (_vanilla != null) return _vanilla.Count > 0 ? _vanilla : null;
            string text = null;
            string p = Dirs59.VanillaPath;
            // A read failure is logged and leaves text null.
            try { if (File.Exists(p)) text = File.ReadAllText(p, Encoding.UTF8); }
            catch (Exception e) { Plugin.Log.LogWarning("Layouts: the vanilla list " + p + " could not be read: " + e.Message); }
            _vanilla = LayoutPrefabs47.Parse(text);
            if (_vanilla.Count == 0)
            {
                Plugin.Log.LogWarning("Layouts: the vanilla list " + p + " is missing; prefab names are not checked. Reinstall the mod.");
                return null;
            }
            return _vanilla;
        }

        /// <summary>Checks prefab names against the vanilla list; without the list any non-empty name passes.</summary>
        private static Func<string, bool> KnownRule()
        {
            var names = Vanilla();
            return names != null ? LayoutPrefabs47.Known(names) : (Func<string, bool>)(n => !string.IsNullOrEmpty(n));
        }

        private static List<KeyValuePair<string, string>> ReadDir(string dir)
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                if (!Directory.Exists(dir)) return list;
                string[] files = Directory.GetFiles(dir, "*.json");
                // The ordinal sort gives every machine the same file order, whatever the file
                // system returns.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (var f in files)
                {
                    // A file that cannot be read is skipped alone, and the rest still load.
                    try { list.Add(new KeyValuePair<string, string>(f, File.ReadAllText(f, Encoding.UTF8))); }
                    catch (Exception e) { Plugin.Log.LogWarning("Layouts: " + f + " could not be read: " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Layouts: the folder " + dir + " could not be listed: " + e.Message); }
            return list;
        }

        /// <summary>Reads both folders and builds the set in use on this machine; safe to call again.</summary>
        internal static LayoutSet47 Load()
        {
            var sw = Stopwatch.StartNew();
            // Before Bind has run, PieceCap is null and the cap is 2000.
            var set = LayoutSet47.Load(ReadDir(DefaultDir), ReadDir(OverrideDir), KnownRule(), PieceCap != null ? PieceCap.Value : 2000);
            sw.Stop();
            LastLoadMs = sw.Elapsed.TotalMilliseconds;
            // The set is replaced before logging, so Local already returns the new set.
            _local = set;
            int used = 0, overrides = 0, bad = 0;
            foreach (var n in set.Names)
            {
                var e = set.ByName[n];
                if (e.Valid) { used++; if (e.Source == "override") overrides++; }
                else bad++;
            }
            if (set.Files == 0)
                Plugin.Log.LogError("Layouts: no layout files found in " + DefaultDir + "; Blóðætt's settlements, lairs and sky islands are not built. Reinstall the mod (the layouts folder belongs next to the DLL).");
            foreach (var line in set.Log)
            {
                if (line.StartsWith("refused", StringComparison.Ordinal) || line.StartsWith("invalid", StringComparison.Ordinal))
                    Plugin.Log.LogWarning("Layouts: " + line);
                else Plugin.Log.LogInfo("Layouts: " + line);
            }
            Plugin.Log.LogInfo(string.Format(
                "Layouts: {0} files ({1} KB) read in {2:0.0} ms; {3} in use ({4} overrides), {5} invalid or refused. Defaults: {6}; overrides: {7}.",
                set.Files, set.Bytes / 1024, LastLoadMs, used, overrides, bad, DefaultDir, OverrideDir));
            return set;
        }

        /// <summary>A client connected to a server's game.</summary>
        internal static bool IsRemoteClient
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected; }
        }

        /// <summary>The layout to build with for a name (P-VAMP-47, P-VAMP-55): a client with the server's
        /// manifest asks the client copy and falls back to its own file for a name the manifest lists;
        /// host, server and a client without a manifest use the machine's files.</summary>
        internal static LayoutFile47 Get(string name)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer() && Client.HasManifest)
            {
                var cand = Client.LayoutFor(name, Local);
                if (cand != null) return cand;
                // A name the manifest lists but the client copy cannot supply is built from the
                // local file. A name the manifest does not list returns null, so nothing is built
                // for it.
                if (Client.ManifestHash(name) != null) return Local.Get(name);
                return cand;
            }
            return Local.Get(name);
        }

        /// <summary>The hash used for coordinates and feedback messages (P-VAMP-47).</summary>
        internal static string HashOf(string name)
        {
            // The manifest hash is used only while the local file is in sync with it. Otherwise
            // the local hash is used.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && Client.HasManifest && Client.InSync(name, Local))
                return Client.ManifestHash(name);
            return Local.HashOf(name);
        }

        /// <summary>Marks a container's contents as produced from this layout; a later layout change rebuilds it.</summary>
        internal static void Built(string name, Action rebuild)
        {
            // A missing hash is stored as "", the same value RebuildChanged compares with, so a
            // layout absent both times is not rebuilt.
            BuiltFrom[name] = HashOf(name) ?? "";
            // A null rebuild keeps any earlier rebuilder for the name.
            if (rebuild != null) Rebuilders[name] = rebuild;
        }

        /// <summary>Links a location prefab name to the layouts that will appear in its pieces (P-VAMP-55).</summary>
        internal static void MapLocation(string location, params string[] layouts)
        {
            if (string.IsNullOrEmpty(location)) return;
            // A later call for the same location replaces the earlier list.
            LocationLayouts[StringExtensionMethods.GetStableHashCode(location)] = new List<string>(layouts);
        }

        /// <summary>Whether a location's layouts are ready for a client: true on the server or for an unmapped
        /// location; false without a manifest, or when a layout listed in the manifest is not in sync locally
        /// or was built from another hash (P-VAMP-55).</summary>
        internal static bool LocationReady(int locationHash)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            List<string> names;
            if (!LocationLayouts.TryGetValue(locationHash, out names)) return true;
            if (!Client.HasManifest) return false;
            foreach (var n in names)
            {
                var m = Client.ManifestHash(n);
                // Layouts the manifest does not list never hold a location back.
                if (m == null) continue;
                if (!Client.InSync(n, Local)) return false;
                string built;
                // A layout not yet built counts as ready once it is in sync.
                if (BuiltFrom.TryGetValue(n, out built) && built != m) return false;
            }
            return true;
        }

        /// <summary>Rebuilds every built container whose layout changed and returns their names.</summary>
        internal static List<string> RebuildChanged()
        {
            var rebuilt = new List<string>();
            // This iterates a copy because BuiltFrom is written inside the loop, and changing a
            // Dictionary while enumerating it throws.
            foreach (var kv in new List<KeyValuePair<string, string>>(BuiltFrom))
            {
                string now = HashOf(kv.Key) ?? "";
                if (now == kv.Value) continue;
                rebuilt.Add(kv.Key);
                Action a;
                // Without a rebuilder the new hash is recorded anyway, so the name is reported
                // once and not again.
                if (!Rebuilders.TryGetValue(kv.Key, out a) || a == null) { BuiltFrom[kv.Key] = now; continue; }
                // On failure the old hash stays, so the next call tries again.
                try { a(); BuiltFrom[kv.Key] = now; Plugin.Log.LogInfo("Layouts: " + kv.Key + " rebuilt from layout " + LayoutJson47.Short(now) + "."); }
                catch (Exception e) { Plugin.Log.LogWarning("Layouts: " + kv.Key + " could not be rebuilt: " + e.Message); }
            }
            return rebuilt;
        }

        // --- round-trip wiring (Layouts47Module.Install) ---

        internal static LayoutFile47 GetLayout(string name) { return Get(name); }
        internal static int Cap() { return PieceCap != null ? PieceCap.Value : 2000; }

        /// <summary>An override was written: re-load and send the manifest (P-VAMP-55).</summary>
        internal static void OverrideWritten(string name)
        {
            // Clients return here. Only the server, or a machine without ZNet, reloads and sends.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            var r = Reload();
            Plugin.Log.LogInfo(string.Format("Layouts: override {0} written; reloaded ({1} changed, sent to {2} players).",
                name, r.Changed.Count > 0 ? string.Join(", ", r.Changed.ToArray()) : "nothing", r.Sent));
        }

        internal sealed class ReloadResult
        {
            public LayoutSet47 Set;
            public readonly List<string> Changed = new List<string>();
            public double Ms;
            public int Sent;
            public int Used, Overrides, Bad;
        }

        /// <summary>Re-reads both folders on this machine, lists what changed, rebuilds changed containers
        /// and sends the manifest to all (P-VAMP-55).</summary>
        internal static ReloadResult Reload()
        {
            var r = new ReloadResult();
            var before = new Dictionary<string, string>(StringComparer.Ordinal);
            // The snapshot is taken before Load replaces the set.
            foreach (var kv in Local.Manifest()) before[kv.Key] = kv.Value;
            var sw = Stopwatch.StartNew();
            r.Set = Load();
            sw.Stop();
            r.Ms = sw.Elapsed.TotalMilliseconds;
            Generation++;
            foreach (var kv in r.Set.Manifest())
            {
                string old;
                if (!before.TryGetValue(kv.Key, out old) || old != kv.Value) r.Changed.Add(kv.Key);
            }
            // Names missing from the new set count as changed too.
            foreach (var n in before.Keys)
                if (r.Set.HashOf(n) == null) r.Changed.Add(n);
            // RebuildChanged compares against BuiltFrom, not against Changed, and its list is not
            // used here.
            RebuildChanged();
            r.Sent = LayoutSync47Game.SendManifestToAll();
            foreach (var n in r.Set.Names)
            {
                var e = r.Set.ByName[n];
                if (e.Valid) { r.Used++; if (e.Source == "override") r.Overrides++; }
                else r.Bad++;
            }
            return r;
        }

        /// <summary>Back to the plugin's own copies (P-VAMP-55); kept containers rebuild from the local files.</summary>
        internal static void Reset()
        {
            bool was = Client.HasManifest;                     // rebuild only when a manifest was held
            Client.Reset();
            LayoutSync47Game.Reset();
            if (!was) return;                                  // never had a manifest: nothing changed
            // This runs after Client.Reset, so HashOf already answers from the local files.
            // Containers built from the server's layouts then differ and are rebuilt.
            try { RebuildChanged(); }
            catch (Exception e) { Plugin.Log.LogWarning("Layouts: rebuild after leaving the server failed: " + e.Message); }
        }
    }
}
