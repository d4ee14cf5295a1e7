using System.Collections.Generic;

namespace ZaltaVel.Logic.Build
{
    // What the collapse check uses when no Cornerstone file could be read: the vanilla
    // material numbers, with a source that says the file is missing.
    public static class CornerstoneFallback96
    {
        public const string VanillaWord = "vanilla";
        public const string NoFileSource = "vanilla (no Cornerstone file)";
        // The file could not be had at all: the vanilla numbers, and a source that says so
        // (naming the path when one is given).
        public static CollapseMaterials93 NoFile(string where = null)
        {
            CollapseMaterials93 t = CollapseMaterials93.Vanilla();
            // Drops the closing ")" so the path lands inside the brackets: where "x.cfg" gives
            // "vanilla (no Cornerstone file: x.cfg)".
            t.Source = string.IsNullOrEmpty(where) ? NoFileSource : NoFileSource.Substring(0, NoFileSource.Length - 1) + ": " + where + ")";
            return t;
        }
        // The numbers from a Cornerstone file's text; no text means no file.
        public static CollapseMaterials93 ForFile(string cfgText, string path, List<string> problems = null)
        {
            // Only null counts as no file. An empty string is still read as a file.
            return cfgText == null ? NoFile(path) : CollapseMaterials93.FromCornerstone(cfgText, "Cornerstone: " + path, problems);
        }
        public static string LogLine(CollapseMaterials93 t)
        {
            // A null table logs "-". No changed numbers logs "(= vanilla)".
            return "Collapse check: material numbers: " + (t == null ? "-" : t.Source + (t.Changed.Count == 0 ? " (= vanilla)" : "; changed from vanilla: " + string.Join("; ", t.Changed.ToArray())));
        }
    }
}
