using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // Where to look for these files, and what their names say.
    public static class PlanBuild81
    {
        // The file's own name is the instruction:  the prefix, then the role, then
        // where it belongs — a biome or "any" — then whatever the maker
        // called it.  "vg_house_twilight_log.blueprint"
        public const string Prefix = "vg_";
        public const string AnyBiome = "any";
        public static readonly string[] Extensions = { ".blueprint", ".vbuild" };

        public const string DefaultSaveDir = "BepInEx/config/PlanBuild/blueprints";
        public const string DefaultSearchDir = ".";

        public static bool IsBlueprintFile(string path)
        {
            return Blueprint47.FormatOf(path) != null;
        }

        // The folders to look in, in this order, each once: where blueprints are saved,
        // the search folder when it is not the game folder itself, and the blueprints
        // folder under the config folder.  A path that does not exist is kept as written.
        public static List<string> Folders(string gameDir, string saveDir, string searchDir, string bepinexConfig)
        {
            var l = new List<string>();
            // Blank paths are skipped. Duplicates are matched on the full path, ignoring case.
            void add(string p) { if (!string.IsNullOrWhiteSpace(p)) { var f = Full(p); if (!l.Contains(f, StringComparer.OrdinalIgnoreCase)) l.Add(f); } }
            // Relative paths resolve against gameDir. Trailing slashes are cut so "a/" and "a" are
            // the same folder.
            string Full(string p) => Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(gameDir ?? "", p)).TrimEnd('\\', '/');

            add(string.IsNullOrWhiteSpace(saveDir) ? DefaultSaveDir : saveDir.Trim());
            string search = string.IsNullOrWhiteSpace(searchDir) ? "." : searchDir.Trim();
            // With "." or a blank setting, the search folder is the game folder and is left out.
            if (!string.Equals(Full(search), Full("."), StringComparison.OrdinalIgnoreCase)) add(search);
            if (!string.IsNullOrEmpty(bepinexConfig)) add(Path.Combine(bepinexConfig, "PlanBuild", "blueprints"));
            return l;
        }

        // The value of one "key = value" line of PlanBuild's .cfg, or null.  Enough of
        // the format to read these two entries; not a general parser.
        public static string CfgValue(string cfgText, string key)
        {
            // Trim removes the '\r' of CRLF lines. The first matching key wins, whatever section
            // it sits in.
            foreach (string line in (cfgText ?? "").Split('\n'))
            {
                string t = line.Trim();
                if (t.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = t.IndexOf('=');
                // Section headers and lines starting with '=' have no usable key.
                if (eq <= 0) continue;
                if (string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(eq + 1).Trim();
            }
            return null;
        }

        // The name without its extension.
        public static string NameOf(string path)
        {
            return Path.GetFileNameWithoutExtension(path ?? "");
        }

        // vg_<role>_<biome>_<name>, and "vg_<role>_any_<name>".
        public static bool NameRule(string name, out string role, out VillageBiome51? biome)
        {
            role = null; biome = null;
            string lower = (name ?? "").Trim().ToLowerInvariant();
            if (!lower.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // "house_twilight_log" splits into role, biome and name. Further underscores only add
            // parts.
            string[] parts = lower.Substring(Prefix.Length).Split('_');
            // A name part is required: "vg_house_any_" is refused.
            if (parts.Length < 3 || parts[2].Length == 0) return false;
            if (Array.IndexOf(PlotRoles51.Buildings, parts[0]) < 0) return false;
            role = parts[0];
            // "any" succeeds with biome left null.
            if (parts[1] == AnyBiome) return true;
            foreach (VillageBiome51 b in Enum.GetValues(typeof(VillageBiome51)))
                if (b.ToString().ToLowerInvariant() == parts[1]
                    && Village56.NoAshlands56_1.IsSettlementBiome(b)) { biome = b; return true; }
            // A false result never leaves a role set.
            role = null; return false;
        }
    }
}
