/*
 * Turns default and override layout files into one table of named entries, keeping every outcome,
 * valid or not, so it can be listed and logged. Load feeds each file through ReadOne, which
 * parses, validates, checks and hashes it into a LayoutEntry47, and then decides, defaults before
 * overrides, which entry keeps a name. An entry is served only while Valid, so Get, HashOf,
 * Manifest and Signature skip invalid entries while ListLines shows them all. Files, Bytes and Log
 * start at zero in each set Load creates and fill as it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// The outcome of reading one file: its name, where it came from, its layout if it parsed, and
    /// why it is refused if it is.
    /// </summary>
    public sealed class LayoutEntry47
    {
        public string Name = "";
        public const string
            SourceDefault = "default"
            , SourceOverride = "override"
            , SourceServer = "server";
        public string Source = SourceDefault;
        public string Path = "";
        /// <summary>
        /// Set by ReadOne for any layout that parsed, even one with problems; stays empty when the
        /// text could not be read, which is why HashOf checks Valid first.
        /// </summary>
        public string Hash = "";
        /// <summary>
        /// Null when the text could not be read, and cleared by Load for a refused override that
        /// had no default to fall back on.
        /// </summary>
        public LayoutFile47 Layout;
        public readonly List<string> Problems = new List<string>();
        public readonly List<string> CheckWarnings = new List<string>();
        /// <summary>
        /// Set on the entry already holding a name when an invalid override of that name is
        /// refused; ListLines appends it to the state.
        /// </summary>
        public string RefusedOverride;
        public int Pieces { get { return Layout != null ? Layout.Pieces.Count : 0; } }
        /// <summary>
        /// For example a layout that parsed but failed the file-name rule has a Layout and one
        /// problem, so it is not valid.
        /// </summary>
        public bool Valid { get { return Layout != null && Problems.Count == 0; } }
    }

    public sealed class LayoutSet47
    {
        /// <summary>name → entry. The active layout of a name is the valid one; a refused override leaves its default where it was.</summary>
        public readonly Dictionary<string, LayoutEntry47> ByName = new Dictionary<string, LayoutEntry47>(StringComparer.Ordinal);
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Counted for every file ReadOne sees, refused or not; Bytes sums string lengths, so it
        /// counts characters rather than encoded bytes.
        /// </summary>
        public int Files, Bytes;

        public IEnumerable<string> Names
        {
            get
            {
                // A fresh copy each call, sorted ordinally, so Manifest, Signature and ListLines
                // share one stable order whatever the dictionary's order.
                var names = new List<string>(ByName.Keys);
                names.Sort(StringComparer.Ordinal);
                return names;
            }
        }

        public LayoutFile47 Get(string name)
        {
            LayoutEntry47 e;
            // Null for a null name, an unknown name or an invalid entry; a name whose override was
            // refused still returns its default here.
            return name != null && ByName.TryGetValue(name, out e) && e.Valid ? e.Layout : null;
        }

        public string HashOf(string name)
        {
            LayoutEntry47 e;
            return name != null && ByName.TryGetValue(name, out e) && e.Valid ? e.Hash : null;
        }

        /// <summary>name → hash, every valid layout of this set, sorted by name.</summary>
        public List<KeyValuePair<string, string>> Manifest()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var name in Names)
            {
                var e = ByName[name];
                if (e.Valid)
                {
                    list.Add(new KeyValuePair<string, string>(name, e.Hash));
                }
            }

            return list;
        }

        /// <summary>One hash of the whole manifest.</summary>
        public string Signature()
        {
            var sb = new StringBuilder();
            foreach (var item in Manifest())
            {
                // Each line is name, '=', hash and a newline, in name order; layouts a and b give
                // "a=h1", newline, "b=h2", newline, so adding, dropping or invalidating a layout
                // or changing a hash changes the text that is hashed.
                sb.Append(item.Key).Append('=').Append(item.Value).Append('\n');
            }

            return LayoutJson47.HashText(sb.ToString());
        }

        /// <summary>
        /// Defaults then overrides. An override that is not valid is refused and the default, if any, serves that name; the refusal is in the log with its reason.
        /// A valid override whose name has no default is used as a new layout.
        /// </summary>
        public static LayoutSet47 Load(IEnumerable<KeyValuePair<string, string>> defaults, IEnumerable<KeyValuePair<string, string>> overrides, Func<string, bool> isKnownPrefab, int pieceCap)
        {
            var set = new LayoutSet47();
            if (defaults != null)
            {
                foreach (var f in defaults)
                {
                    var e = ReadOne(set, f.Key, f.Value, LayoutEntry47.SourceDefault, isKnownPrefab, pieceCap);
                    if (e == null)
                    {
                        continue;
                    }

                    // The first file to claim a name keeps it, including an unreadable default
                    // that ReadOne stored earlier under that name.
                    if (set.ByName.ContainsKey(e.Name))
                    {
                        set.Log.Add("invalid default " + f.Key + ": the name '" + e.Name + "' is used twice; the first file is used.");
                        continue;
                    }

                    set.ByName[e.Name] = e;
                    // An invalid default stays in ByName so it lists as invalid and keeps later
                    // defaults from taking its name; Get returns null for it.
                    if (!e.Valid)
                    {
                        set.Log.Add("invalid default " + e.Name + " (" + f.Key + "): " + string.Join("; ", e.Problems.ToArray()) + ". It is not built.");
                    }
                }
            }

            if (overrides != null)
            {
                foreach (var f in overrides)
                {
                    var e = ReadOne(set, f.Key, f.Value, LayoutEntry47.SourceOverride, isKnownPrefab, pieceCap);
                    if (e == null)
                    {
                        continue;
                    }

                    LayoutEntry47 existing;
                    set.ByName.TryGetValue(e.Name, out existing);
                    if (!e.Valid)
                    {
                        var why = string.Join("; ", e.Problems.ToArray());
                        if (existing != null)
                        {
                            existing.RefusedOverride = why;
                            set.Log.Add("refused override " + e.Name + " (" + f.Key + "): " + why + ". The shipped default is used.");
                        }
                        else
                        {
                            // Clearing the layout keeps the entry invalid and makes ListLines show
                            // zero pieces and markers even when the override parsed.
                            e.Layout = null;
                            set.ByName[e.Name] = e;
                            set.Log.Add("refused override " + e.Name + " (" + f.Key + "): " + why + ". There is no default of that name; nothing is used.");
                        }

                        continue;
                    }

                    // The first valid override of a name wins. An invalid override with no default
                    // also counts: it was stored with the override source, so a later valid one of
                    // that name is refused here.
                    if (existing != null && existing.Source == LayoutEntry47.SourceOverride)
                    {
                        set.Log.Add("refused override " + f.Key + ": another override already has the name '" + e.Name + "'.");
                        continue;
                    }

                    // A valid override replaces the default entry whether that default was valid
                    // or not.
                    set.ByName[e.Name] = e;
                    set.Log.Add("override " + e.Name + " (" + f.Key + ") is used" + (existing != null ? " instead of the shipped default." : " (a new layout)."));
                }
            }

            return set;
        }

        private static LayoutEntry47 ReadOne(LayoutSet47 set, string path, string text, string source, Func<string, bool> isKnownPrefab, int pieceCap)
        {
            set.Files++;
            set.Bytes += text != null ? text.Length : 0;
            var problems = new List<string>();
            var layout = LayoutJson47.Read(text, problems);
            var fileName = System.IO.Path.GetFileNameWithoutExtension(path ?? "") ;
            var entry = new LayoutEntry47
            {
                Name = layout != null && !string.IsNullOrEmpty(layout.Name) ? layout.Name : fileName
                , Source = source
                , Path = path ?? ""
            };
            if (layout == null)
            {
                entry.Problems.AddRange(problems);
                if (source == LayoutEntry47.SourceDefault)
                {
                    // This stores the entry directly, unless an earlier file has that name, so it lists as
                    // invalid. Returning null skips Load's duplicate check and log.
                    if (!set.ByName.ContainsKey(entry.Name))
                    {
                        set.ByName[entry.Name] = entry;
                    }
                    set.Log.Add("invalid default " + path + ": " + string.Join("; ", problems.ToArray()) + ". It is not built.");
                    return null;
                }

                return entry;
            }

            entry.Layout = layout;
            entry.Problems.AddRange(problems);
            // Validation runs only on a clean read, so a file with read problems reports those
            // alone.
            if (problems.Count == 0)
            {
                entry.Problems.AddRange(LayoutValidate47.Validate(layout, isKnownPrefab, pieceCap));
            }

            // The comparison is ordinal and uses the file name alone: hall.json holding layout
            // Hall fails. A layout with an empty name also fails unless the file name is empty
            // too.
            if (!string.Equals(fileName, layout.Name, StringComparison.Ordinal))
            {
                entry.Problems.Add("the file name must be the layout's name + .json (" + layout.Name + ".json)");
            }

            // Checks run on any clean read, even when validation or the name rule failed, and only
            // add warnings and a log line, never problems.
            if (problems.Count == 0)
            {
                var findings = ZaltaVel.Logic.Build.Checks49.Run(layout);
                entry.CheckWarnings.AddRange(LayoutValidate47.CheckWarnings49(findings));
                if (findings.Count > 0)
                {
                    set.Log.Add("checks " + entry.Name + " (" + source + "): " + findings.Count + " finding" + (findings.Count == 1 ? "" : "s")
                        + (ZaltaVel.Logic.Build.Checks49.RefuseAtLoad ? "" : ", kept as warnings (Checks49.ChecksRefuseAtLoad49 is off)")
                        + ": " + ZaltaVel.Logic.Build.Checks49.Summary(findings));
                }
            }

            entry.Hash = LayoutJson47.Hash(layout);
            return entry;
        }

        /// <summary>One line per layout: name, source, short hash, counts and state.</summary>
        public List<string> ListLines()
        {
            var list = new List<string>();
            foreach (var name in Names)
            {
                var e = ByName[name];
                // The state comes from Problems, so an unreadable file shows its read errors, and
                // a refused override's reason follows.
                var state = e.Valid ? "valid" : "INVALID: " + string.Join("; ", e.Problems.ToArray());
                if (e.RefusedOverride != null)
                {
                    state += " (override refused: " + e.RefusedOverride + ")";
                }

                list.Add(string.Format(CultureInfo.InvariantCulture, "{0}  {1}  {2}  {3} pieces  {4} markers  {5}", name, e.Source, LayoutJson47.Short(e.Hash), e.Pieces, e.Layout != null ? e.Layout.Markers.Count : 0, state));
            }

            return list;
        }
    }
}
