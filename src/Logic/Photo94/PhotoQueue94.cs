/*
 * Turns the host's designs, buildings and layouts into one ordered list of photo items and records
 * why any were left out. It also resolves a typed name to a single design, building or layout, and
 * formats progress. PhotoState94 holds a run's progress: which sheets are done or failed, and
 * which one is current. It saves that progress to JSON and reads it back, rejecting any other
 * version. PhotoCleanup94 collects "user:id" strings as they are added and gives them all back
 * newest first, emptying itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Photo94
{
    /// <summary>
    /// Own marks a design as the host's own. For an outside design, Creator is shown only when it
    /// is non-empty.
    /// </summary>
    public sealed class PhotoDesignRow94
    {
        public bool Own;
        public string Key = "";
        public string Name = "";
        public string Creator = "";
    }

    public static class PhotoQueue94
    {
        /// <summary>
        /// An outside row with Creator "A" gives "outside, permission record (by A)". An outside
        /// row with no creator gives the text without the bracket, and a null row gives "".
        /// </summary>
        public static string DesignSource(PhotoDesignRow94 d)
        {
            if (d == null) return "";
            if (!d.Own) return "outside, permission record" + (string.IsNullOrEmpty(d.Creator) ? "" : " (by " + d.Creator + ")");
            return "own";
        }

        /// <summary>
        /// A null or empty source becomes "default", so every layout item carries a readable
        /// source.
        /// </summary>
        public static string LayoutSource(string source)
        {
            return string.IsNullOrEmpty(source) ? "default" : source;
        }

        /// <summary>
        /// This overload passes null buildings, so even with an empty filter only designs and
        /// layouts come out.
        /// </summary>
        public static List<PhotoItem94> Build(IEnumerable<PhotoDesignRow94> designs,
            IEnumerable<string> refused, IEnumerable<KeyValuePair<string, string>> layouts,
            string filter, List<string> skipped)
        {
            return Build(designs, refused, null, layouts, filter, skipped);
        }

        /// <summary>
        /// Items come out in a fixed order: designs and buildings in their input order, then
        /// layouts sorted by key. All three kinds share one set of sheet names, so the first item
        /// to claim a name keeps it and any later one is reported in skipped. The filter is
        /// compared with exact case. A value that is not empty and not one of the three PhotoArgs94
        /// names turns every kind off and gives an empty list.
        /// </summary>
        public static List<PhotoItem94> Build(IEnumerable<PhotoDesignRow94> designs,
            IEnumerable<string> refused, IEnumerable<KeyValuePair<string, string>> buildings,
            IEnumerable<KeyValuePair<string, string>> layouts,
            string filter, List<string> skipped)
        {
            List<PhotoItem94> list = new List<PhotoItem94>();
            // Matching ignores case, so "Tower" and "tower" count as the same sheet.
            HashSet<string> sheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool wantDesigns = string.IsNullOrEmpty(filter) || filter == PhotoArgs94.Designs;
            bool wantLayouts = string.IsNullOrEmpty(filter) || filter == PhotoArgs94.Layouts;
            bool wantBuildings = string.IsNullOrEmpty(filter) || filter == PhotoArgs94.Buildings;

            if (wantDesigns)
            {
                // Rows that are null or have no key are dropped without a note in skipped.
                foreach (PhotoDesignRow94 d in designs ?? Enumerable.Empty<PhotoDesignRow94>())
                {
                    if (d == null || string.IsNullOrEmpty(d.Key)) continue;
                    PhotoItem94 item = PhotoItem94.Design(d.Key, d.Name, DesignSource(d));
                    if (sheets.Add(item.Sheet)) list.Add(item);
                    else if (skipped != null) skipped.Add(item.Name + ": skipped, its sheet name " + item.Sheet + " is already taken by another design");
                }
                // Refused designs never become items; they only add a line to skipped, and only
                // when designs are wanted.
                foreach (string r in refused ?? Enumerable.Empty<string>())
                {
                    if (skipped != null) skipped.Add(r + ": skipped, refused by the catalogue (no permission record that says yes)");
                }
            }
            if (wantBuildings)
            {
                foreach (KeyValuePair<string, string> b in buildings ?? Enumerable.Empty<KeyValuePair<string, string>>())
                {
                    if (string.IsNullOrEmpty(b.Key)) continue;
                    PhotoItem94 item = PhotoItem94.Building(b.Key, b.Value);
                    if (sheets.Add(item.Sheet)) list.Add(item);
                    else if (skipped != null) skipped.Add(item.Name + ": skipped, its sheet name " + item.Sheet + " is already taken");
                }
            }
            if (wantLayouts)
            {
                // Ordinal ordering puts "B" before "a", so the layout order does not depend on the
                // machine's culture.
                foreach (KeyValuePair<string, string> l in (layouts ?? Enumerable.Empty<KeyValuePair<string, string>>()).OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    if (string.IsNullOrEmpty(l.Key)) continue;
                    PhotoItem94 item = PhotoItem94.Layout(l.Key, LayoutSource(l.Value));
                    if (sheets.Add(item.Sheet)) list.Add(item);
                    else if (skipped != null) skipped.Add(item.Name + ": skipped, its sheet name " + item.Sheet + " is already taken");
                }
            }
            return list;
        }

        /// <summary>
        /// Tries four rules in turn and returns the first row matching the earliest rule. The rules
        /// are: the key, the key with "pb:" in front, the key's sheet name, then the display name,
        /// all ignoring case. So "tower" finds a row keyed "pb:tower" unless some row is keyed
        /// "tower" itself. A blank or whitespace query gives null.
        /// </summary>
        public static PhotoDesignRow94 FindDesign(IEnumerable<PhotoDesignRow94> designs, string query)
        {
            List<PhotoDesignRow94> all = (designs ?? Enumerable.Empty<PhotoDesignRow94>()).Where(d => d != null).ToList();
            string q = (query ?? "").Trim();
            if (q.Length == 0) return null;
            return all.FirstOrDefault(d => string.Equals(d.Key, q, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(d => string.Equals(d.Key, "pb:" + q, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(d => string.Equals(PhotoNames94.SheetName(d.Key), q, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(d => string.Equals(d.Name, q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares sheet names rather than raw keys. It tries an exact-case match first, then a
        /// match ignoring case, then a match against the cleaned query. A blank query returns null.
        /// </summary>
        public static string FindBuilding(IEnumerable<string> keys, string query)
        {
            string q = (query ?? "").Trim();
            if (q.Length == 0) return null;
            List<string> all = (keys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).ToList();
            string sheet = PhotoNames94.BuildingSheetName(q);
            return all.FirstOrDefault(k => string.Equals(PhotoNames94.BuildingSheetName(k), sheet, StringComparison.Ordinal))
                ?? all.FirstOrDefault(k => string.Equals(PhotoNames94.BuildingSheetName(k), sheet, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(k => string.Equals(PhotoNames94.BuildingSheetName(k), PhotoNames94.Clean(q), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A trailing ".json" is removed in any case, so "Base.JSON" searches for "Base". An
        /// exact-case match is preferred over one that ignores case. A query of only ".json"
        /// becomes empty and returns null.
        /// </summary>
        public static string FindLayout(IEnumerable<string> names, string query)
        {
            string q = (query ?? "").Trim();
            if (q.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) q = q.Substring(0, q.Length - ".json".Length);
            if (q.Length == 0) return null;
            List<string> all = (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToList();
            return all.FirstOrDefault(n => string.Equals(n, q, StringComparison.Ordinal))
                ?? all.FirstOrDefault(n => string.Equals(n, q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The index is zero-based, so Progress(0, 5) gives "1 of 5".
        /// </summary>
        public static string Progress(int index, int count)
        {
            return (index + 1).ToString(CultureInfo.InvariantCulture) + " of " + count.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Done and Failed are keyed by sheet name, not by item key. Failed uses exact-case keys, even
    /// though Build compares sheet names ignoring case.
    /// </summary>
    public sealed class PhotoState94
    {
        /// <summary>
        /// Read returns null for a file written with any other number.
        /// </summary>
        public const int Version = 1;
        public string Mode = "";
        public readonly List<PhotoItem94> Items = new List<PhotoItem94>();
        public readonly List<string> Done = new List<string>();
        public readonly Dictionary<string, string> Failed = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Current = "";
        public string Started = "";
        public int Width = 1024;
        public int Height = 768;

        public bool IsDone(string sheet) { return Done.Contains(sheet); }

        /// <summary>
        /// A failed item is not done, so it is offered again. With items A (done), B and C,
        /// NextIndex() gives 1, and NextIndex(2) gives 2. A negative start is treated as 0, and -1
        /// means nothing is left.
        /// </summary>
        public int NextIndex(int from = 0)
        {
            for (int i = Math.Max(0, from); i < Items.Count; i++) if (!IsDone(Items[i].Sheet)) return i;
            return -1;
        }

        /// <summary>
        /// Only names in Done that belong to a listed item are counted, so LeftCount cannot go
        /// below zero.
        /// </summary>
        public int DoneCount { get { return Items.Count(i => IsDone(i.Sheet)); } }
        public int LeftCount { get { return Items.Count - DoneCount; } }

        /// <summary>
        /// Calling this twice is harmless. It clears any earlier failure, and it clears Current
        /// only when Current names this sheet.
        /// </summary>
        public void MarkDone(string sheet)
        {
            if (!Done.Contains(sheet)) Done.Add(sheet);
            Failed.Remove(sheet);
            if (Current == sheet) Current = "";
        }

        /// <summary>
        /// A later failure replaces the earlier reason, and a null reason is stored as "".
        /// </summary>
        public void MarkFailed(string sheet, string why)
        {
            Failed[sheet] = why ?? "";
            if (Current == sheet) Current = "";
        }

        /// <summary>
        /// The time is formatted exactly as given, with a Z appended, so the caller must pass a UTC
        /// time.
        /// </summary>
        public static PhotoState94 New(string mode, IEnumerable<PhotoItem94> items, DateTime utc)
        {
            PhotoState94 s = new PhotoState94();
            s.Mode = mode ?? "";
            s.Started = utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            s.Items.AddRange(items ?? Enumerable.Empty<PhotoItem94>());
            return s;
        }

        /// <summary>
        /// Items and Done keep their order, while Failed is sorted by sheet with an ordinal
        /// comparison, so saving the same state twice gives the same text.
        /// </summary>
        public string Write()
        {
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["version"] = Version;
            root["mode"] = Mode;
            root["started"] = Started;
            root["current"] = Current;
            Dictionary<string, object> settings = new Dictionary<string, object>();
            settings["width"] = Width;
            settings["height"] = Height;
            root["settings"] = settings;
            root["items"] = Items.Select(i =>
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["kind"] = i.Kind;
                o["key"] = i.Key;
                o["name"] = i.Name;
                o["source"] = i.Source;
                o["sheet"] = i.Sheet;
                return o;
            }).ToList<object>();
            root["done"] = Done.Select(d => (object)d).ToList<object>();
            root["failed"] = Failed.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(kv => { Dictionary<string, object> o = new Dictionary<string, object>(); o["sheet"] = kv.Key; o["why"] = kv.Value; return (object)o; }).ToList<object>();
            return MiniJson.Serialize(root, true);
        }

        /// <summary>
        /// Returns null when the text does not parse, is not an object, has another version, or
        /// throws anywhere. Missing parts keep their defaults, so settings fall back to 1024 by
        /// 768. Items with no key or an unknown kind are dropped. For layout and building items the
        /// stored name is not read back.
        /// </summary>
        public static PhotoState94 Read(string text)
        {
            try
            {
                IDictionary<string, object> root = MiniJson.Parse(text ?? "") as IDictionary<string, object>;
                if (root == null) return null;
                // A missing version reads as 0 and is rejected as well.
                if ((int)MiniJson.Num(root, "version", 0) != Version) return null;
                PhotoState94 s = new PhotoState94();
                s.Mode = MiniJson.Str(root, "mode", "");
                s.Started = MiniJson.Str(root, "started", "");
                s.Current = MiniJson.Str(root, "current", "");
                object settings;
                if (root.TryGetValue("settings", out settings))
                {
                    IDictionary<string, object> g = settings as IDictionary<string, object>;
                    if (g != null)
                    {
                        s.Width = (int)MiniJson.Num(g, "width", 1024);
                        s.Height = (int)MiniJson.Num(g, "height", 768);
                    }
                }
                object items;
                if (root.TryGetValue("items", out items))
                {
                    List<object> list = items as List<object>;
                    if (list != null)
                    {
                        foreach (IDictionary<string, object> o in list.OfType<IDictionary<string, object>>())
                        {
                            string kind = MiniJson.Str(o, "kind", "");
                            string key = MiniJson.Str(o, "key", "");
                            if (key.Length == 0 || !PhotoItem94.KnownKind(kind)) continue;
                            // Any known kind other than "layout" or "building" is rebuilt as a
                            // design.
                            PhotoItem94 item = kind == "layout" ? PhotoItem94.Layout(key, MiniJson.Str(o, "source", ""))
                                : kind == "building" ? PhotoItem94.Building(key, MiniJson.Str(o, "source", ""))
                                : PhotoItem94.Design(key, MiniJson.Str(o, "name", ""), MiniJson.Str(o, "source", ""));
                            s.Items.Add(item);
                        }
                    }
                }
                object done;
                if (root.TryGetValue("done", out done))
                {
                    List<object> list = done as List<object>;
                    if (list != null)
                    {
                        // Non-string entries are ignored, and repeated names are kept only once.
                        foreach (string d in list.OfType<string>()) if (!s.Done.Contains(d)) s.Done.Add(d);
                    }
                }
                object failed;
                if (root.TryGetValue("failed", out failed))
                {
                    List<object> list = failed as List<object>;
                    if (list != null)
                    {
                        foreach (IDictionary<string, object> o in list.OfType<IDictionary<string, object>>())
                        {
                            string sheet = MiniJson.Str(o, "sheet", "");
                            if (sheet.Length > 0) s.Failed[sheet] = MiniJson.Str(o, "why", "");
                        }
                    }
                }
                return s;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// The list keeps the order of adding, and the set makes the duplicate check quick. Add and
    /// TakeAll keep the two in step.
    /// </summary>
    public sealed class PhotoCleanup94
    {
        private readonly List<string> _ids = new List<string>();
        private readonly HashSet<string> _set = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Id(7, 42) gives "7:42", which TryParse reads back into 7 and 42.
        /// </summary>
        public static string Id(long user, uint id)
        {
            return user.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits at the first colon. No colon, or a colon in first place, returns false. "7:-1"
        /// fails because the id must be unsigned.
        /// </summary>
        public static bool TryParse(string s, out long user, out uint id)
        {
            user = 0; id = 0;
            int colon = (s ?? "").IndexOf(':');
            if (colon <= 0) return false;
            return long.TryParse(s.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                && uint.TryParse(s.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        /// <summary>
        /// Null, empty or already-held ids return false and change nothing.
        /// </summary>
        public bool Add(string id)
        {
            if (string.IsNullOrEmpty(id) || !_set.Add(id)) return false;
            _ids.Add(id);
            return true;
        }

        public int Count { get { return _ids.Count; } }
        public bool Contains(string id) { return id != null && _set.Contains(id); }
        public IList<string> Ids { get { return _ids.AsReadOnly(); } }

        /// <summary>
        /// Returns the ids newest first and leaves the collection empty, ready for reuse.
        /// </summary>
        public List<string> TakeAll()
        {
            List<string> all = new List<string>(_ids);
            all.Reverse();
            _ids.Clear();
            _set.Clear();
            return all;
        }
    }
}
