using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    // What the collapse check read: the material numbers from the Cornerstone file and
    // the collapse overrule from the Zenmenia config file, in the words the log and the
    // map show.
    public static class CollapseValues98
    {
        public const string PresetFolder = "config-presets\\zalnovio";
        public const string ZenmeniaCfgName = "kim.pridalio.zaltavel.cfg";
        public static string PresetCornerstone { get { return PresetFolder + "\\com.solmetro.mod.Cornerstone.cfg"; } }
        public static string PresetZenmenia { get { return PresetFolder + "\\" + ZenmeniaCfgName; } }
        public const string NoneWord = "none";

        static string _overruleFile;
        static List<string> _overrule = new List<string>();
        static string _missing; // the Zenmenia file path when there is none (the none-line still names it)

        // The material numbers from a Cornerstone file's text (null = no file).
        public static CollapseMaterials93 Materials(string cfgText, string shown, List<string> problems = null)
        {
            return CornerstoneFallback96.ForFile(cfgText, shown, problems);
        }

        public static string ValuesWords(CollapseMaterials93 t)
        {
            if (t == null) return "-";
            string s = t.Source;
            if (s == null) return "-";
            // Strips the prefix ForFile adds: "Cornerstone: a.cfg" shows as "a.cfg". The no-file
            // source is shown whole.
            return s.StartsWith("Cornerstone: ", StringComparison.Ordinal) ? s.Substring("Cornerstone: ".Length) : s;
        }
        public static string ValuesLine(CollapseMaterials93 t)
        {
            return "Collapse values: " + ValuesWords(t);
        }

        // The CollapseOverrule value in the [VillageBuildings] section of Zenmenia's
        // config file text; empty when it is not there.
        public static string OverruleValue(string cfgText)
        {
            string sec = null;
            // Splits on '\n' only. The Trim below removes a '\r' left by CRLF.
            foreach (string raw in (cfgText ?? "").Split('\n'))
            {
                string l = raw.Trim();
                // Only whole-line comments are skipped. A "#" after a value stays part of the
                // value.
                if (l.Length == 0 || l.StartsWith("#", StringComparison.Ordinal) || l.StartsWith(";", StringComparison.Ordinal)) continue;
                // Lines before any header have no section and never match.
                if (l.StartsWith("[", StringComparison.Ordinal) && l.EndsWith("]", StringComparison.Ordinal)) { sec = l.Substring(1, l.Length - 2).Trim(); continue; }
                int eq = l.IndexOf('=');
                // The first matching line wins. A line starting with "=" has no key and is
                // ignored.
                if (eq > 0 && string.Equals(sec, "VillageBuildings", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(l.Substring(0, eq).Trim(), CollapseOverrule96.ConfigKey, StringComparison.OrdinalIgnoreCase))
                    return l.Substring(eq + 1).Trim();
            }
            return "";
        }

        public static string OverruleFile { get { return _overruleFile; } }
        public static IList<string> Overrule { get { return _overrule; } }

        // Read the overrule from the file text (null = no Zenmenia config on disk; the
        // shownFile then still names the path for the none-line) and feed the check's
        // own list.
        public static void SetOverrule(string cfgText, string shownFile)
        {
            // Null text means no file, so the none-line names the path. Empty text is a file
            // without the key: the file is named and the list is empty.
            _overruleFile = cfgText == null ? null : shownFile;
            _missing = cfgText == null ? shownFile : null;
            _overrule = cfgText == null ? new List<string>() : CollapseOverrule96.Parse(OverruleValue(cfgText));
            // Set parses the joined list again, so the checker's list holds the same entries.
            CollapseOverrule96.Set(string.Join(",", _overrule.ToArray()));
        }

        // The read results, to be put back by Restore.
        public static object Save() { return new object[] { _overruleFile, _overrule.ToList(), string.Join(",", CollapseOverrule96.Names.ToArray()), _missing }; }
        // Puts back what Save returned; anything else is ignored.
        public static void Restore(object saved)
        {
            object[] a = saved as object[];
            if (a == null || a.Length != 4) return;
            // An item of the wrong type becomes null or an empty list.
            _overruleFile = a[0] as string; _overrule = a[1] as List<string> ?? new List<string>();
            CollapseOverrule96.Set(a[2] as string ?? ""); _missing = a[3] as string;
        }

        // Whether Zenmenia's collapse overrule names this design (a plain name matches by
        // itself, Source:name matches a design of that source).
        public static bool Overruled(string source, string name)
        {
            // Checks against this class's own list, not CollapseOverrule96's, which Set or Restore
            // may have replaced. Null source or name count as "".
            return CollapseOverrule96.Covers(new BuildingInfo81 { Source = source ?? "", Name = name ?? "", Key = BuildingSources81.Key(source ?? "", name ?? "") }, _overrule);
        }
        public static string OverruledWords(string collapseWords)
        {
            // "-" when no Zenmenia file was read.
            return "overruled (" + collapseWords + "; [VillageBuildings] CollapseOverrule in " + (_overruleFile ?? "-") + ")";
        }
        // What is overruled, and from which file, in log form.
        public static string OverruleLine()
        {
            if (_overruleFile == null) return "Collapse overrule: none (no Zenmenia config file" + (string.IsNullOrEmpty(_missing) ? "" : " at " + _missing) + ")";
            return "Collapse overrule: [VillageBuildings] CollapseOverrule from " + _overruleFile + ": "
                + (_overrule.Count == 0 ? "no design" : _overrule.Count + " design(s): " + string.Join(", ", _overrule.ToArray()));
        }
    }
}
