/*
 * Keeps season state in memory and moves it to and from JSON text through MiniJson. SeasonStore67
 * holds the running season, finished seasons with their board rows and titles, and seconds per
 * player id; each running-season player carries a total plus per-source and per-clan points.
 * ToJson writes ids as invariant decimal strings and sorts lists by id. Parse reads the same shape
 * back, dropping or clamping bad parts instead of failing, then raises LastNumber to the highest
 * season number it saw. SeasonTitle67 renders a stored title through VgLang.T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Seasons67
{
    public sealed class SeasonPlayer67
    {
        public long PlayerId;
        public string Name = "";

        /// <summary>The season's total and its breakdown by source.</summary>
        public int Total;
        /// <summary>
        /// Both maps compare keys ordinally, so keys differing only in case are separate entries;
        /// after loading, no value is negative.
        /// </summary>
        public readonly Dictionary<string, int> BySource =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Points by clan key.</summary>
        public readonly Dictionary<string, int> ByClan =
            new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Players is keyed by player id and must agree with each entry's PlayerId, since CurrentToJson
    /// writes only the values and CurrentFromJson rebuilds the keys from the stored ids.
    /// </summary>
    public sealed class SeasonData67
    {
        public int Number;
        public long StartUtc;
        public long EndUtc;
        public string StartedBy = "";
        public readonly Dictionary<long, SeasonPlayer67> Players =
            new Dictionary<long, SeasonPlayer67>();
        public readonly Dictionary<string, int> Clans =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Last daily marker (empty = never).</summary>
        public string LastDaily = "";
    }

    public sealed class BoardRow67
    {
        public string Key = "";
        public string Name = "";
        public int Points;
    }

    /// <summary>One end-of-season honour.</summary>
    public sealed class SeasonTitle67
    {
        /// <summary>
        /// Kinds lists the five title kinds, podium first, then the clan kinds; ArchiveFromJson
        /// drops any stored title whose kind is not exactly one of these strings.
        /// </summary>
        public const string First = "first";
        public const string Second = "second";
        public const string Third = "third";
        public const string VClan = "vclan";
        public const string RClan = "rclan";
        public static readonly string[] Kinds =
        {
            First, Second, Third, VClan, RClan,
        };

        public int Season;
        public long PlayerId;
        public string Name = "";
        public string Kind = "";

        /// <summary>The winning clan key ('v:zillahites', 'r:alfar') for
        /// vclan/rclan, empty for podium rows.</summary>
        public string Clan = "";

        /// <summary>True for vampire clan titles.</summary>
        public bool VampireOnly
        {
            // Only the vampire clan kind gives true; race clan and podium titles give false.
            get { return Kind == VClan; }
        }

        /// <summary>Position of the kind in <see cref="Kinds"/>.</summary>
        public int Order
        {
            get
            {
                // Order is the kind's index, so "third" gives 2 and "rclan" gives 4; an unknown or
                // empty kind sorts last at 99.
                int i = Array.IndexOf(Kinds, Kind);
                return i < 0 ? 99 : i;
            }
        }

        /// <summary>
        /// Builds the title line from the season number written in invariant culture. The clan
        /// kinds also pass SeasonRules67.ClanDisplay(Clan), so an empty Clan shows the no-clan
        /// token. The default branch serves rclan and any unknown kind alike; titles loaded by
        /// ArchiveFromJson never carry an unknown kind.
        /// </summary>
        public string Text()
        {
            string n = Season.ToString(CultureInfo.InvariantCulture);
            switch (Kind)
            {
                case First: return VgLang.T("$vg_l67seasons_title_first", n);
                case Second: return VgLang.T("$vg_l67seasons_title_second", n);
                case Third: return VgLang.T("$vg_l67seasons_title_third", n);
                case VClan: return VgLang.T("$vg_l67seasons_title_vclan",
                    n, SeasonRules67.ClanDisplay(Clan));
                default: return VgLang.T("$vg_l67seasons_title_rclan",
                    n, SeasonRules67.ClanDisplay(Clan));
            }
        }

        /// <summary>The short tag text.</summary>
        public string Tag()
        {
            // Like Text but passes only the season number, so a tag never names the clan.
            string n = Season.ToString(CultureInfo.InvariantCulture);
            switch (Kind)
            {
                case First: return VgLang.T("$vg_l67seasons_tag_first", n);
                case Second: return VgLang.T("$vg_l67seasons_tag_second", n);
                case Third: return VgLang.T("$vg_l67seasons_tag_third", n);
                case VClan: return VgLang.T("$vg_l67seasons_tag_vclan", n);
                default: return VgLang.T("$vg_l67seasons_tag_rclan", n);
            }
        }
    }

    /// <summary>
    /// A finished season as saved: three row lists and the titles handed out; ArchiveFromJson
    /// assigns all three row lists in its initializer.
    /// </summary>
    public sealed class SeasonArchive67
    {
        public int Number;
        public long StartUtc;
        public long EndUtc;
        public string EndedBy = "";
        public List<BoardRow67> Vampire = new List<BoardRow67>();
        public List<BoardRow67> Race = new List<BoardRow67>();
        public List<BoardRow67> Players = new List<BoardRow67>();
        public List<SeasonTitle67> Titles = new List<SeasonTitle67>();
    }

    /// <summary>The current season, the archive of past seasons and the
    /// seat seconds, stored as JSON.</summary>
    public sealed class SeasonStore67
    {
        public const int Format = 1;

        /// <summary>
        /// Null when no season is stored; ToJson then writes "current" as null, and Parse leaves it
        /// null when "current" is missing or not an object.
        /// </summary>
        public SeasonData67 Current;
        /// <summary>
        /// After Parse this is never negative and never below any archived or current season
        /// number.
        /// </summary>
        public int LastNumber;
        public readonly List<SeasonArchive67> Archive =
            new List<SeasonArchive67>();
        /// <summary>
        /// Seconds per player id; Parse keeps only positive finite values, capped at 3600, and
        /// ToJson rounds to one decimal, so 12.34 is saved as 12.3.
        /// </summary>
        public readonly Dictionary<long, double> SeatSeconds =
            new Dictionary<long, double>();

        /// <summary>
        /// Flattens the titles of every archived season in archive order; it is evaluated anew on
        /// each enumeration, so it follows later changes to Archive.
        /// </summary>
        public IEnumerable<SeasonTitle67> AllTitles
        {
            get { return Archive.SelectMany(a => a.Titles); }
        }

        /// <summary>
        /// Builds a tree of dictionaries, lists, strings, longs and doubles for MiniJson; player
        /// and seat entries are sorted by id and point maps by ordinal key, so equal data gives the
        /// same list order.
        /// </summary>
        public string ToJson()
        {
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["format"] = (long)Format;
            root["lastNumber"] = (long)LastNumber;
            root["current"] = Current == null
                ? null : (object)CurrentToJson(Current);
            root["archive"] = Archive.Select(
                a => (object)ArchiveToJson(a)).ToList();
            root["seatSeconds"] = SeatSeconds.OrderBy(kv => kv.Key).Select(
                kv => (object)new Dictionary<string, object>
                {
                    { "id", Id(kv.Key) },
                    { "s", Math.Round(kv.Value, 1) },
                }).ToList();
            return MiniJson.Serialize(root, true);
        }

        /// <summary>
        /// A null argument is parsed as "". If MiniJson.Parse throws or the root is not an object,
        /// the result is an empty store with LastNumber 0 and no current season. Each later section
        /// is read on its own, so a missing or malformed part leaves just that part empty.
        /// </summary>
        public static SeasonStore67 Parse(string json)
        {
            SeasonStore67 store = new SeasonStore67();
            object o;
            try { o = MiniJson.Parse(json ?? ""); }
            catch (Exception) { return store; }
            Dictionary<string, object> root = o as Dictionary<string, object>;
            if (root == null) return store;
            store.LastNumber = (int)Math.Max(0L,
                MiniJson.Long(root, "lastNumber", 0));
            object cur;
            Dictionary<string, object> c;
            if (root.TryGetValue("current", out cur)
                && (c = cur as Dictionary<string, object>) != null)
            {
                store.Current = CurrentFromJson(c);
            }
            foreach (Dictionary<string, object> a in Objects(root, "archive"))
                store.Archive.Add(ArchiveFromJson(a));
            foreach (Dictionary<string, object> s in Objects(root, "seatSeconds"))
            {
                long id = ParseId(MiniJson.Str(s, "id", ""));
                double sec = MiniJson.Num(s, "s", 0.0);
                // An entry is dropped when its id is unparsable or zero, or when its seconds are
                // not a positive finite number; for example, s = 5000 is kept as 3600 and s = -2
                // is skipped.
                if (id != 0 && sec > 0.0 && !double.IsNaN(sec)
                    && !double.IsInfinity(sec))
                {
                    store.SeatSeconds[id] = Math.Min(sec, 3600.0);
                }
            }
            // Raises LastNumber to the highest season number seen: a stored lastNumber of 3,
            // archived seasons 4 and 5 and a current season 6 give 6.
            foreach (SeasonArchive67 a in store.Archive)
                store.LastNumber = Math.Max(store.LastNumber, a.Number);
            if (store.Current != null)
                store.LastNumber = Math.Max(store.LastNumber,
                    store.Current.Number);
            return store;
        }

        private static string Id(long id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a signed decimal id in invariant culture; text such as "12x", "" or an
        /// out-of-range number gives 0, and every caller skips entries whose id is 0.
        /// </summary>
        private static long ParseId(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out v) ? v : 0L;
        }

        /// <summary>
        /// Yields the object elements of a list-valued field; a missing key, a non-list value and
        /// non-object elements are all skipped without raising.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Objects(
            Dictionary<string, object> o, string key)
        {
            object v;
            List<object> l;
            return o != null && o.TryGetValue(key, out v)
                && (l = v as List<object>) != null
                ? l.OfType<Dictionary<string, object>>()
                : Enumerable.Empty<Dictionary<string, object>>();
        }

        /// <summary>
        /// Reads a number as an int by clamping to the int range and truncating toward zero: 7.9
        /// gives 7, -7.9 gives -7, 3e10 gives int.MaxValue and NaN gives 0.
        /// </summary>
        private static int Int(Dictionary<string, object> o, string key)
        {
            double d = MiniJson.Num(o, key, 0.0);
            return double.IsNaN(d) ? 0
                : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, d));
        }

        private static Dictionary<string, object> Map(
            Dictionary<string, int> m)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            foreach (KeyValuePair<string, int> kv in m.OrderBy(
                x => x.Key, StringComparer.Ordinal))
            {
                o[kv.Key] = (long)kv.Value;
            }
            return o;
        }

        /// <summary>
        /// Merges a stored point map into an existing dictionary, overwriting keys it already has.
        /// A missing or non-object field adds nothing, and non-double values and NaN are skipped.
        /// The rest are clamped to 0..int.MaxValue and truncated, so -4 becomes 0 and 12.6 becomes
        /// 12.
        /// </summary>
        private static void ReadMap(Dictionary<string, object> o,
            string key, Dictionary<string, int> into)
        {
            object v;
            Dictionary<string, object> m;
            if (o == null || !o.TryGetValue(key, out v)
                || (m = v as Dictionary<string, object>) == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> kv in m)
            {
                if (!(kv.Value is double)) continue;
                double d = (double)kv.Value;
                if (!double.IsNaN(d))
                    into[kv.Key] = (int)Math.Max(0,
                        Math.Min(int.MaxValue, d));
            }
        }

        private static Dictionary<string, object> CurrentToJson(SeasonData67 c)
        {
            return new Dictionary<string, object>
            {
                { "number", (long)c.Number },
                { "start", c.StartUtc },
                { "end", c.EndUtc },
                { "startedBy", c.StartedBy ?? "" },
                { "lastDaily", c.LastDaily ?? "" },
                { "clans", Map(c.Clans) },
                { "players", c.Players.Values.OrderBy(p => p.PlayerId)
                    .Select(p => (object)new Dictionary<string, object>
                    {
                        { "id", Id(p.PlayerId) },
                        { "name", p.Name ?? "" },
                        { "total", (long)p.Total },
                        { "bySource", Map(p.BySource) },
                        { "byClan", Map(p.ByClan) },
                    }).ToList() },
            };
        }

        private static SeasonData67 CurrentFromJson(
            Dictionary<string, object> o)
        {
            // A missing or nonpositive season number loads as 1; start and end default to 0.
            SeasonData67 c = new SeasonData67
            {
                Number = Math.Max(1, Int(o, "number")),
                StartUtc = MiniJson.Long(o, "start", 0L),
                EndUtc = MiniJson.Long(o, "end", 0L),
                StartedBy = MiniJson.Str(o, "startedBy", ""),
                LastDaily = MiniJson.Str(o, "lastDaily", ""),
            };
            ReadMap(o, "clans", c.Clans);
            // Player rows with a zero or unparsable id are skipped, and a later row with a
            // repeated id replaces the earlier one. Total is read as stored, clamped at 0, and is
            // not recomputed from BySource.
            foreach (Dictionary<string, object> r in Objects(o, "players"))
            {
                long id = ParseId(MiniJson.Str(r, "id", ""));
                if (id == 0) continue;
                SeasonPlayer67 p = new SeasonPlayer67
                {
                    PlayerId = id,
                    Name = MiniJson.Str(r, "name", ""),
                    Total = Math.Max(0, Int(r, "total")),
                };
                ReadMap(r, "bySource", p.BySource);
                ReadMap(r, "byClan", p.ByClan);
                c.Players[id] = p;
            }
            return c;
        }

        private static List<object> Rows(List<BoardRow67> rows)
        {
            return rows.Select(r => (object)new Dictionary<string, object>
            {
                { "key", r.Key ?? "" },
                { "name", r.Name ?? "" },
                { "points", (long)r.Points },
            }).ToList();
        }

        private static List<BoardRow67> ReadRows(
            Dictionary<string, object> o, string key)
        {
            return Objects(o, key).Select(r => new BoardRow67
            {
                Key = MiniJson.Str(r, "key", ""),
                Name = MiniJson.Str(r, "name", ""),
                Points = Math.Max(0, Int(r, "points")),
            }).ToList();
        }

        /// <summary>
        /// Titles are saved without their season number; ArchiveFromJson restores it from the
        /// archive's own number.
        /// </summary>
        private static Dictionary<string, object> ArchiveToJson(
            SeasonArchive67 a)
        {
            return new Dictionary<string, object>
            {
                { "number", (long)a.Number },
                { "start", a.StartUtc },
                { "end", a.EndUtc },
                { "endedBy", a.EndedBy ?? "" },
                { "vampire", Rows(a.Vampire) },
                { "race", Rows(a.Race) },
                { "players", Rows(a.Players) },
                { "titles", a.Titles.Select(t => (object)
                    new Dictionary<string, object>
                    {
                        { "id", Id(t.PlayerId) },
                        { "name", t.Name ?? "" },
                        { "kind", t.Kind ?? "" },
                        { "clan", t.Clan ?? "" },
                    }).ToList() },
            };
        }

        private static SeasonArchive67 ArchiveFromJson(
            Dictionary<string, object> o)
        {
            SeasonArchive67 a = new SeasonArchive67
            {
                Number = Math.Max(1, Int(o, "number")),
                StartUtc = MiniJson.Long(o, "start", 0L),
                EndUtc = MiniJson.Long(o, "end", 0L),
                EndedBy = MiniJson.Str(o, "endedBy", ""),
                Vampire = ReadRows(o, "vampire"),
                Race = ReadRows(o, "race"),
                Players = ReadRows(o, "players"),
            };
            foreach (Dictionary<string, object> t in Objects(o, "titles"))
            {
                long id = ParseId(MiniJson.Str(t, "id", ""));
                string kind = MiniJson.Str(t, "kind", "");
                // A title is kept only with a nonzero id and a kind listed in SeasonTitle67.Kinds;
                // the match is exact, so a kind "First" is dropped.
                if (id != 0 && Array.IndexOf(SeasonTitle67.Kinds, kind) >= 0)
                {
                    a.Titles.Add(new SeasonTitle67
                    {
                        Season = a.Number,
                        PlayerId = id,
                        Name = MiniJson.Str(t, "name", ""),
                        Kind = kind,
                        Clan = MiniJson.Str(t, "clan", ""),
                    });
                }
            }
            return a;
        }
    }
}
