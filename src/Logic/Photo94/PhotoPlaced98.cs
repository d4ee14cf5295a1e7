/*
 * Keeps, in insertion order, the objects placed per world that have not yet been removed, and
 * saves and loads them as tab-separated text. A list holds the entries, and a set of world-plus-id
 * keys rejects duplicates. Add, Remove and Read keep the two in step. Write and Read round-trip
 * the same format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Photo94
{
    // P-VAMP-98 clean removal: the list of every object this booth placed and has not
    // removed yet.

    public sealed class PlacedEntry98
    {
        public int Prefab;
        public string World = "";
        public string Id = "";
    }

    public sealed class PhotoPlaced98
    {
        public const string FileName = "photo-placed.txt";

        /// <summary>
        /// The header starts with '#', so Read skips it as a comment line.
        /// </summary>
        public const string Header =
            "# Zenmenia photo booth (P-VAMP-98): every object the booth placed and has not "
            + "removed yet. world<TAB>user:id<TAB>prefab hash. vg photo clean removes "
            + "them.";

        public static string WorldKey(string name, long uid)
        {
            // For example, name "Vale" with uid 7 gives "Vale#7".
            return Clean(name) + "#" + uid.ToString(CultureInfo.InvariantCulture);
        }

        private static string Clean(string s)
        {
            // Tabs and line breaks are turned into spaces so that a world name cannot break the
            // tab-separated key or the one-line-per-entry file.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static string Key(string world, string id)
        {
            return world + "\t" + id;
        }

        private readonly List<PlacedEntry98> _list = new List<PlacedEntry98>();
        /// <summary>
        /// Holds Key(world, id) for every entry in _list, giving Add a constant-time duplicate
        /// check.
        /// </summary>
        private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);

        public int Count { get { return _list.Count; } }

        /// <summary>
        /// A read-only wrapper over the live list, so later changes show through it.
        /// </summary>
        public IList<PlacedEntry98> All { get { return _list.AsReadOnly(); } }

        public List<PlacedEntry98> ForWorld(string world)
        {
            return _list.Where(e => e.World == world).ToList();
        }

        public bool Add(string world, string id, int prefab)
        {
            world = Clean(world);
            long u; uint z;
            // An empty world name, or an id that PhotoCleanup94.TryParse rejects, is refused
            // before anything is stored.
            if (world.Length == 0 || !PhotoCleanup94.TryParse(id, out u, out z)) { return false; }
            // A world and id pair that is already present returns false and leaves the existing
            // entry and its prefab unchanged.
            if (!_keys.Add(Key(world, id))) { return false; }
            _list.Add(new PlacedEntry98 { World = world, Id = id, Prefab = prefab });
            return true;
        }

        public bool Contains(string world, string id)
        {
            // A null id is looked up as an empty string instead of failing.
            return _keys.Contains(Key(Clean(world), id ?? ""));
        }

        public int Remove(string world, IEnumerable<string> ids)
        {
            world = Clean(world);
            HashSet<string> drop = new HashSet<string>(ids ?? System.Linq.Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Returns only the number of list entries removed; ids that were never present count
            // nothing.
            int removed = _list.RemoveAll(e => e.World == world && drop.Contains(e.Id));
            // Keys for requested ids that had no entry are removed as well, which is harmless
            // because they were never in the set.
            foreach (string id in drop) { _keys.Remove(Key(world, id)); }
            return removed;
        }

        public string Write()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (PlacedEntry98 e in _list)
            {
                sb.Append(e.World).Append('\t').Append(e.Id).Append('\t')
                    .Append(e.Prefab.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        public static PhotoPlaced98 Read(string text)
        {
            PhotoPlaced98 p = new PhotoPlaced98();
            string[] lines = (text ?? "").Split('\n');
            foreach (string raw in lines)
            {
                // Trimming '\r' lets files with CRLF line endings load the same as LF.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) { continue; }
                string[] f = line.Split('\t');
                int prefab;
                // Lines with fewer than three fields, or a prefab that is not an integer, are
                // skipped; fields after the third are ignored.
                if (f.Length >= 3 && int.TryParse(f[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out prefab))
                {
                    // Going through Add means duplicate lines collapse to one entry and unparsable
                    // ids are dropped.
                    p.Add(f[0], f[1].Trim(), prefab);
                }
            }
            return p;
        }
    }
}
