using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ZaltaVel.Logic.Install59
{
    public static class LayoutDirs59
    {
        /// <summary>
        /// The shared folders next to the DLL: layouts/ holds the layouts and layouts/default/ holds the default set. An
        /// existing flat set is still found next to the DLL, with a warning, so an old package keeps working.
        /// </summary>
        public const string LayoutsFolder = "layouts";
        public const string DefaultFolder = "default";
        public const string VanillaFile = "vanilla-prefabs.txt";

        /// <summary>
        /// Whether a file name is one of the flat default-set layouts: a slug-named .json, not the two manifest names.
        /// </summary>
        public static bool IsFlatLayoutName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            var name = Path.GetFileName(fileName);
            // Both manifest names fit the slug pattern, so they have to be excluded by name first.
            if (name == "manifest.json" || name == "mm_v2_manifest.json") return false;
            return LayoutName.IsMatch(name);
        }

        /// <summary>
        /// Where the default set lies, falling back to the old flat layout so an un-migrated package still runs. Pure
        /// lookup; a flat hit sets Warning.
        /// </summary>
        public static Choice Choose(string pluginDir, Func<string, IEnumerable<string>> filesIn, Func<string, bool> fileExists)
        {
            var layoutsRoot = Path.Combine(pluginDir, LayoutsFolder);
            var defaultDir = Path.Combine(layoutsRoot, DefaultFolder);
            var choice = new Choice
            {
                DefaultDir = defaultDir,
                VanillaPath = Path.Combine(layoutsRoot, VanillaFile),
            };
            bool newFilled = false;
            // Any .json file in default/ counts, whatever its name. A null listing is treated as
            // empty.
            foreach (var f in filesIn(choice.DefaultDir) ?? new string[0])
                if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) { newFilled = true; break; }
            // The flat set is used only when default/ holds no .json at all. When both sets exist,
            // the new folder always wins.
            if (!newFilled)
            {
                int flat = 0;
                foreach (var f in filesIn(pluginDir) ?? new string[0])
                    if (IsFlatLayoutName(f)) flat++;
                if (flat > 0)
                {
                    choice.DefaultDir = pluginDir;
                    choice.FlatLayouts = true;
                }
            }
            // The vanilla file is resolved separately, so it can be flat while the layouts are in
            // the new folder, or the other way round.
            if (!fileExists(choice.VanillaPath))
            {
                var flatVanilla = Path.Combine(pluginDir, VanillaFile);
                if (fileExists(flatVanilla))
                {
                    choice.VanillaPath = flatVanilla;
                    choice.FlatVanilla = true;
                }
            }
            // Either flat hit gives the same single warning.
            if (choice.FlatLayouts || choice.FlatVanilla)
                choice.Warning = "Layouts: the shipped layout files lie flat next to the DLL in " + pluginDir
                    + " instead of in " + defaultDir
                    + " (an old package layout); using them. Reinstall Blóðætt from a current package to fix the folders.";
            return choice;
        }

        /// <summary>
        /// Lowercase slugs only: "Town.json" or "-x.json" are not counted as flat layouts.
        /// </summary>
        private static readonly Regex LayoutName = new Regex(@"^[a-z0-9][a-z0-9\-]*\.json$");

        public sealed class Choice
        {
            public string DefaultDir;
            public string VanillaPath;
            public bool FlatLayouts;
            public bool FlatVanilla;
            public string Warning;
        }
    }
}
