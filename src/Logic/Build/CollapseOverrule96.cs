using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    // CollapseOverrule: designs that may be used EVEN IF the check says they would
    // collapse. The check is an advisory; an explicit admin decision may overrule it.
    // The list holds "Source:name" entries; a plain name still matches by itself, and an
    // unknown entry changes nothing. Default is empty (behaviour unchanged).
    public static class CollapseOverrule96
    {
        public const string ConfigKey = "CollapseOverrule";
        public const string HealthCategory = "collapse";

        /// <summary>
        /// Set swaps in a new list rather than changing this one, so a list taken from Names
        /// earlier keeps its old entries.
        /// </summary>
        static List<string> _names = new List<string>();
        public static IList<string> Names { get { return _names; } }

        // Trim, drop empty and duplicate entries, keep the admin's order and case. Empty
        // means empty list, which means "no overrule".
        public static List<string> Parse(string value)
        {
            List<string> names = new List<string>();
            // CRLF text leaves a trailing "\r" on entries, and Trim below removes it.
            foreach (string raw in (value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = raw.Trim();
                // Entries of only spaces are empty after Trim.
                if (n.Length == 0) continue;
                // A "Source:name" entry is brought into the key form.
                string s, nm;
                // A leading ":" (index 0) keeps the entry as a plain name. If Split fails, the
                // entry stays as typed.
                if (n.IndexOf(':') > 0 && BuildingSources81.Split(n, out s, out nm)) n = BuildingSources81.Key(s, nm);
                // Duplicates differ only in case. The first spelling is kept.
                if (!names.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) names.Add(n);
            }
            return names;
        }

        // Update the list the checks read.
        public static void Set(string value) { _names = Parse(value); }

        /// <summary>
        /// True for any entry, even one that matches no design.
        /// </summary>
        public static bool On { get { return _names.Count > 0; } }

        // Whether the check's call on a design is overruled. A design matches by its key
        // "Source:name", and an entry without ":" matches a design by its name.
        public static bool Covers(BuildingInfo81 b, IList<string> names = null)
        {
            if (b == null) return false;
            foreach (string n in names ?? _names)
            {
                string s, nm;
                if (BuildingSources81.Split(n, out s, out nm))
                {
                    // The source must match exactly, case included. Only the name ignores case.
                    if (!string.Equals(s, b.Source, StringComparison.Ordinal)) continue;
                    if (!string.Equals(nm, (b.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    return true;
                }
                // An entry that Split rejects is compared whole against the trimmed design name.
                if (string.Equals(n, (b.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The message the checks log (null when nothing is overruled).
        public static string LogLine(IList<string> names = null)
        {
            IList<string> ns = names ?? _names;
            // Null rather than empty, so callers can skip logging altogether.
            return ns.Count == 0 ? null : "Collapse check: [VillageBuildings] CollapseOverrule overrules the check for "
                + ns.Count + " design(s): " + string.Join(", ", ns) + ". Villages may use them even if the check says they would collapse (an admin's choice).";
        }

        // The saved messages and the map note.
        public static string HealthLine(IList<string> names = null)
        {
            IList<string> ns = names ?? _names;
            return ns.Count == 0 ? null : "Collapse check overruled for " + ns.Count + " design(s) ([VillageBuildings] CollapseOverrule): " + string.Join(", ", ns);
        }
    }
}
