using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Pure decisions behind the startup health-check block and the "changed since build"
    /// warning. No Valheim or BepInEx types.
    /// </summary>
    public static class Health22
    {
        /// <summary>First line of the fixed bug-report block. One constant so the C# writer and the log decoders agree.</summary>
        public const string Header = "===== Blóðætt health check =====";

        /// <summary>Last line of the fixed bug-report block; a block missing this lost its tail.</summary>
        public const string Footer = "===== end of health check =====";

        /// <summary>Localization key of the in-game message shown to an admin when something changed.</summary>
        public const string AdminUpdateMessage = "$vg_msg_health_update";

        /// <summary>Category keys the mod produces; anything else is shown under other.</summary>
        public static readonly string[] CategoryOrder =
        {
            "version", "update", "partner", "patches", "registration", "feature", "config",
            "confignote", "language", "backup", "catalogue", "collapse", "world", "other",
        };

        /// <summary>Reader-facing heading for one category key.</summary>
        public static string CategoryTitle(string category)
        {
            switch (category)
            {
                case "version": return "Version";
                case "update": return "Changed since build";
                case "partner": return "Partner mods";
                case "patches": return "Patches";
                case "feature": return "Features off";
                case "config": return "Config problems";
                case "confignote": return "Config notes";
                case "registration": return "Pieces and items";
                case "language": return "Language";
                case "backup": return "Backup";
                case "catalogue": return "House catalogue";
                case "collapse": return "Collapse check";
                case "world": return "World";
                default: return "Other";
            }
        }

        /// <summary>
        /// Formats the fixed block: header, stage, then the grouped lines. Empty update/config
        /// sections still print "none" and empty language/backup ones "not reported".
        /// </summary>
        public static string FormatBlock(string stage, IList<KeyValuePair<string, string>> lines)
        {
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var ordered = new List<string>(CategoryOrder);
            if (lines != null)
            {
                foreach (var kv in lines)
                {
                    // Any category not in CategoryOrder is folded into "other".
                    var key = Array.IndexOf(CategoryOrder, kv.Key) >= 0 ? kv.Key : "other";
                    List<string> list;
                    if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<string>();
                    // Empty values and repeats within one category are dropped, and the first
                    // occurrence keeps its place.
                    if (!string.IsNullOrEmpty(kv.Value) && !list.Contains(kv.Value)) list.Add(kv.Value);
                }
            }

            var sb = new StringBuilder();
            // Lines end with '\n', not Environment.NewLine, so the block is the same whichever
            // platform wrote it.
            sb.Append(Header).Append('\n');
            sb.Append("Stage: ").Append(string.IsNullOrEmpty(stage) ? "startup" : stage).Append('\n');
            // Printed in CategoryOrder, not in input order.
            foreach (var cat in ordered)
            {
                List<string> items;
                groups.TryGetValue(cat, out items);
                // Empty categories other than these four are left out entirely.
                if (items == null || items.Count == 0)
                {
                    if (cat == "config" || cat == "update")
                        sb.Append(CategoryTitle(cat)).Append(": none").Append('\n');
                    else if (cat == "language" || cat == "backup")
                        sb.Append(CategoryTitle(cat)).Append(": not reported").Append('\n');
                    continue;
                }
                sb.Append(CategoryTitle(cat)).Append(':').Append('\n');
                foreach (var item in items) sb.Append("  - ").Append(item).Append('\n');
            }
            // No newline follows the footer.
            sb.Append(Footer);
            return sb.ToString();
        }

        /// <summary>Version line for the block: plugin version, commit, and world schema.</summary>
        public static string VersionLine(string pluginVersion, string commit, int schema)
        {
            return "Blóðætt " + pluginVersion + " (commit " + (string.IsNullOrEmpty(commit) ? "unknown" : commit)
                   + "), world schema " + schema.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"Valheim **** (built and tested against ****)" with either side possibly unknown.</summary>
        public static string ValheimLine(string running, string built)
        {
            // The built side goes through IsKnown, so "unknown" in any case prints as unknown; the
            // running side is only checked for empty.
            var builtLabel = IsKnown(built) ? built : "unknown";
            return "Valheim " + (string.IsNullOrEmpty(running) ? "unknown" : running)
                   + " (built and tested against " + builtLabel + ")";
        }

        /// <summary>
        /// One partner mod: missing (and whether it is required), or found with its version,
        /// plus the package version when that differs.
        /// </summary>
        public static string PartnerLine(string name, string guid, bool found, string pluginVersion,
                                         string manifestVersion, bool required, string whenMissing)
        {
            var label = name + " (" + guid + ")";
            if (!found)
                return label + ": missing" + (required ? " (REQUIRED)" : "")
                       + (string.IsNullOrEmpty(whenMissing) ? "" : "; " + whenMissing);
            var version = string.IsNullOrEmpty(pluginVersion) ? "unknown" : pluginVersion;
            var manifest = Norm(manifestVersion);
            // Compared after Norm, so "v1.2.0" against "1.2.0" adds no package note.
            var packageNote = manifest.Length > 0 && manifest != Norm(pluginVersion)
                ? " (package " + manifest + ")" : "";
            return label + ": found, version " + version + packageNote;
        }

        public static string PatchSummary(int installed, int expected, int skipped, int failed)
        {
            return "Patch classes installed: " + installed.ToString(CultureInfo.InvariantCulture)
                   + " of " + expected.ToString(CultureInfo.InvariantCulture)
                   + " (" + skipped.ToString(CultureInfo.InvariantCulture) + " skipped themselves, "
                   + failed.ToString(CultureInfo.InvariantCulture) + " failed)";
        }

        public static string PatchFailedLine(string type, string reason)
        {
            // Only the first line of the reason is kept, so a multi-line message cannot split the
            // block.
            return "FAILED " + type + ": " + OneLine(reason) + " (that part is off)";
        }

        public static string PatchSkippedLine(string type, string reason)
        {
            return "skipped " + type + ": " + (string.IsNullOrEmpty(reason)
                ? "Prepare() returned false (its partner mod or target is missing)"
                : reason);
        }

        public static string FeatureLine(string section, string key, bool value, bool defaultValue)
        {
            return "[" + section + "] " + key + " = " + (value ? "true" : "false")
                   + " (default " + (defaultValue ? "true" : "false") + ")";
        }

        /// <summary>The first line of a text, trimmed; empty for null.</summary>
        public static string OneLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Cuts at the first CR or LF, so both line-ending styles work.
            var end = s.IndexOfAny(new[] { '\r', '\n' });
            return (end >= 0 ? s.Substring(0, end) : s).Trim();
        }

        /// <summary>
        /// One tested-partner entry, "folder|manifest|file=version;file=version".
        /// </summary>
        public sealed class TestedMod
        {
            public string Folder = "";
            public string Manifest = "";
            public readonly Dictionary<string, string> Dlls =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One mod's version story: what the build was tested with and what is running now,
        /// each as a manifest and a DLL version.
        /// </summary>
        public sealed class ModVersionFacts
        {
            public string Name;
            public bool InBuild;
            public string BuiltManifest;
            public string BuiltDll;
            public bool Running;
            public string RunningManifest;
            public string RunningDll;
        }

        /// <summary>
        /// Compares the built profile with what is running and names each change: the Valheim
        /// version, a mod removed or added, or a mod whose manifest version, else DLL version,
        /// differs.
        /// </summary>
        public static List<string> DescribeChanges(string builtValheim, string runningValheim,
                                                   IEnumerable<ModVersionFacts> mods)
        {
            var changes = new List<string>();
            // Compared only when both sides are real versions; an unknown side never counts as a
            // change.
            if (IsKnown(builtValheim) && IsKnown(runningValheim) && Norm(builtValheim) != Norm(runningValheim))
                changes.Add("Valheim " + Norm(builtValheim) + " → " + Norm(runningValheim));
            if (mods == null) return changes;
            foreach (var m in mods)
            {
                if (m == null || string.IsNullOrEmpty(m.Name)) continue;
                var builtM = Norm(m.BuiltManifest);
                var runM = Norm(m.RunningManifest);
                var builtD = Norm(m.BuiltDll);
                var runD = Norm(m.RunningDll);
                // A mod neither built with nor running has nothing to compare.
                if (!m.InBuild && !m.Running) continue;
                // Checked in order: removed, added, manifest change, then DLL change, so each mod
                // gives at most one line. The DLL is compared only when a manifest side is missing
                // or both manifests match. For example, built 1.2.0 and running 1.3.0 gives "X
                // 1.2.0 → 1.3.0".
                if (m.InBuild && !m.Running) changes.Add(m.Name + " " + (builtM.Length > 0 ? builtM : "(tested)") + " → not installed");
                else if (!m.InBuild && m.Running) changes.Add(m.Name + " not in the test profile → " + (runM.Length > 0 ? runM : runD.Length > 0 ? runD : "installed"));
                else if (builtM.Length > 0 && runM.Length > 0 && builtM != runM) changes.Add(m.Name + " " + builtM + " → " + runM);
                else if (builtD.Length > 0 && runD.Length > 0 && builtD != runD) changes.Add(m.Name + " DLL " + builtD + " → " + runD);
            }
            return changes;
        }

        /// <summary>Warning line from <see cref="DescribeChanges"/>, or null when everything matches.</summary>
        public static string UpdateLine(IList<string> changes)
        {
            if (changes == null || changes.Count == 0) return null;
            return "WARNING: changed since this build: " + string.Join("; ", changes)
                   + ". Watch the log for patch failures and missing members.";
        }

        /// <summary>
        /// Whether the admin message is shown: something changed, this is not a dedicated
        /// server, there is a local admin or host player, and it was not shown already.
        /// </summary>
        public static bool ShouldShowAdminMessage(bool anyChange, bool dedicatedServer, bool hasLocalPlayer,
                                                  bool isAdminOrHost, bool alreadyShown)
        {
            return anyChange && !dedicatedServer && hasLocalPlayer && isAdminOrHost && !alreadyShown;
        }

        /// <summary>
        /// Parses a tested-partner entry set into folder-keyed records. A manifest-only entry
        /// still parses with an empty DLL list.
        /// </summary>
        public static Dictionary<string, TestedMod> ParseTestedTable(IEnumerable<string> entries)
        {
            var result = new Dictionary<string, TestedMod>(StringComparer.OrdinalIgnoreCase);
            if (entries == null) return result;
            foreach (var entry in entries)
            {
                var parsed = ParseTested(entry);
                // Folders compare without case, and the first entry for a folder wins.
                if (parsed == null || result.ContainsKey(parsed.Folder)) continue;
                result[parsed.Folder] = parsed;
            }
            return result;
        }

        /// <summary>
        /// Takes the first "version_number" string anywhere in the text; the JSON is not parsed as
        /// a whole.
        /// </summary>
        private static readonly Regex ManifestVersion =
            new Regex("\"version_number\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the version_number a Thunderstore manifest.json carries. Empty when the text
        /// is absent or the field will not parse.
        /// </summary>
        public static string ParseManifestVersion(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            var m = ManifestVersion.Match(json);
            return !m.Success ? "" : Norm(m.Groups[1].Value);
        }

        public static TestedMod ParseTested(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return null;
            var halves = entry.Split('|');
            if (halves.Length < 2 || halves[0].Trim().Length == 0) return null;
            var parsed = new TestedMod { Folder = halves[0].Trim(), Manifest = Norm(halves[1]) };
            if (halves.Length > 2)
                foreach (var pair in halves[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    // A pair with no name or no '=' is skipped. A later pair for the same file
                    // overwrites the earlier one, with names matched without case.
                    if (eq > 0) parsed.Dlls[pair.Substring(0, eq).Trim()] = Norm(pair.Substring(eq + 1));
                }
            return parsed;
        }

        /// <summary>
        /// Plugin folder inside a BepInEx plugin path: the directory name directly under a
        /// plugins directory, whether the separators are / or \, or how the case was written.
        /// </summary>
        public static string PluginFolderOf(string dllPath)
        {
            if (string.IsNullOrEmpty(dllPath)) return null;
            var parts = dllPath.Replace('\\', '/').Split('/');
            // The i + 2 bound requires a segment after the folder, so "plugins/Mod" alone yields
            // null. For example, "BepInEx\plugins\Mod\Mod.dll" gives "Mod", and the first plugins
            // segment wins.
            for (int i = 0; i + 2 < parts.Length; i++)
            {
                if (string.Equals(parts[i], "plugins", StringComparison.OrdinalIgnoreCase))
                    return parts[i + 1];
            }
            return null;
        }

        /// <summary>True when a build-record value is a real version rather than an unknown record.</summary>
        public static bool IsKnown(string v)
        {
            // Trimmed and case-insensitive, so " Unknown " is not known.
            return !string.IsNullOrEmpty(v) && !string.Equals(v.Trim(), "unknown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Drops a leading v/V, which manifests sometimes carry and DLL names never do.</summary>
        public static string Norm(string v)
        {
            var t = (v ?? "").Trim();
            // The character after v must be a digit: "v1.2" becomes "1.2", while "v" and "version"
            // stay as they are. Null becomes empty.
            return t.Length > 1 && (t[0] == 'v' || t[0] == 'V') && char.IsDigit(t[1]) ? t.Substring(1) : t;
        }
    }
}
