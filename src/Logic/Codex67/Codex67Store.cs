/*
 * Holds one record per nonzero player id and converts the whole set to and from a line-based text
 * form. The text is a '#' header line followed by one tab-separated line per character: id, book
 * flag, unlocked list, read list and name. Names are cleaned of tabs and line breaks when stored
 * and when written, so each record stays on one line with the name as its last field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Codex67
{
    public sealed class Codex67Record
    {
        public long PlayerId;
        public string Name = "";
        public bool BookGiven;
        public List<string> Unlocked = new List<string>();
        public List<string> Read = new List<string>();
        public bool Has(string page) { return Unlocked.Contains(page); }
        public bool HasRead(string page) { return Read.Contains(page); }
    }

    public sealed class Codex67Store
    {
        public const string Suffix = ".vampgen.codex67.txt";
        private const string Header = "# Pelnofen P-VAMP-67 codex: per character (playerId\tbookGiven\tunlocked\tread\tname)";
        private readonly Dictionary<long, Codex67Record> _byPlayer = new Dictionary<long, Codex67Record>();
        public int Count => _byPlayer.Count;
        public Codex67Record Get(long playerId) { return _byPlayer.TryGetValue(playerId, out var r) ? r : null; }
        public IEnumerable<Codex67Record> All => _byPlayer.Values;
        public Codex67Record GetOrAdd(long playerId, string name)
        {
            // Id 0 is never stored, and callers get null for it.
            if (playerId == 0L) return null;
            if (!_byPlayer.TryGetValue(playerId, out var r)) _byPlayer[playerId] = r = new Codex67Record { PlayerId = playerId };
            // An empty name keeps the stored one, so callers without a name do not erase it.
            if (!string.IsNullOrEmpty(name)) r.Name = Clean(name);
            return r;
        }
        public bool Remove(long playerId) { return _byPlayer.Remove(playerId); }
        public static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        public string ToText()
        {
            var sb = new StringBuilder(); sb.Append(Header).Append('\n');
            // Sorting by id makes the text identical for identical contents, whatever the
            // insertion order.
            var keys = new List<long>(_byPlayer.Keys); keys.Sort();
            foreach (var k in keys)
            {
                var r = _byPlayer[k];
                sb.Append(k.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(r.BookGiven ? "1" : "0").Append('\t')
                  .Append(Codex67Pages.ToCsv(r.Unlocked)).Append('\t').Append(Codex67Pages.ToCsv(r.Read)).Append('\t').Append(Clean(r.Name)).Append('\n');
            }
            return sb.ToString();
        }

        public static Codex67Store Parse(string text)
        {
            var s = new Codex67Store();
            if (string.IsNullOrEmpty(text)) return s;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // Skips blank lines and the header or any other '#' line.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                // Drops lines with fewer than five fields, a bad or zero id, or a book flag other
                // than 0 or 1. A later line with the same id replaces an earlier one.
                if (f.Length < 5) continue;
                if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id == 0L) continue;
                if (f[1] != "0" && f[1] != "1") continue;
                // Fields past the fourth are joined with spaces, so a name that held tabs is read
                // back whole. For example, a line of 42, 1, two lists and a name gives player 42
                // with the book given.
                s._byPlayer[id] = new Codex67Record { PlayerId = id, BookGiven = f[1] == "1", Unlocked = Codex67Pages.ParseCsv(f[2]), Read = Codex67Pages.ParseCsv(f[3]), Name = Clean(string.Join(" ", f, 4, f.Length - 4)) };
            }
            return s;
        }
    }
}
