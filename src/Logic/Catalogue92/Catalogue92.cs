using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Catalogue92
{
    /// <summary>
    /// Permission records for blueprints made by someone else. Such a blueprint is one that does not
    /// start with vg_, or that sits anywhere except BepInEx/config/Zenmenia/blueprints. It is used only
    /// if a record in BepInEx/config/Zenmenia/blueprint-permissions.json says its author agreed.
    /// </summary>
    public static class BlueprintPermissions92
    {
        /// <summary>The file, in BepInEx/config/Zenmenia.</summary>
        public const string FileName = "blueprint-permissions.json";

        /// <summary>The list of agreed authors in that file.</summary>
        public const string ListField = "permissions";

        /// <summary>The text beside it that explains how to write it.</summary>
        public const string HelpField = "_help";

        /// <summary>The file as it is written when the agreed authors are not there yet.</summary>
        public static string Example()
        {
            var sb = new StringBuilder();
            sb.Append("{\r\n");
            // The quotes in the help text are escaped twice: once for C# and once for JSON. The
            // empty permissions list parses to no records and no problem.
            sb.Append("  \"_help\": \"Zenmenia house catalogue (P-VAMP-92). A blueprint made by someone else (a file that does not start with vg_ and is not in BepInEx/config/Zenmenia/blueprints) is used only with a record here. Add one record per blueprint file to the permissions list: { \\\"file\\\": \\\"<blueprint file name without .blueprint>\\\", \\\"author\\\": \\\"<who made it>\\\", \\\"link\\\": \\\"<where they said yes>\\\", \\\"date\\\": \\\"YYYY-MM-DD\\\", \\\"author agreed\\\": \\\"yes\\\", \\\"note\\\": \\\"<anything>\\\" }. Author, link and date are needed and author agreed must be yes. Then type vg catalogue reload.\",\r\n");
            sb.Append("  \"permissions\": [\r\n  ]\r\n");
            sb.Append("}\r\n");
            return sb.ToString();
        }

        /// <summary>A record's key in its own terms so the owner may write it freely: lower case, no
        /// spaces or punctuation, so "author agreed" and "authoragreed" are the same.</summary>
        private static string Field(string key)
        {
            // For example, "Author Agreed", "author_agreed" and "AuthorAgreed" all become
            // authoragreed.
            return new string((key ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>A value as text whatever it was written in.</summary>
        private static string Value(object v)
        {
            if (v == null) return "";
            // This lets "author agreed": true count the same as "yes". Numbers are written
            // culture-free, and lists or objects become empty text.
            if (v is bool b) return b ? "yes" : "no";
            if (v is double d) return d.ToString(CultureInfo.InvariantCulture);
            return v as string ?? "";
        }

        /// <summary>The file in JSON. MiniJson does not allow comments and would reject the whole file over
        /// one of them, so lines that begin with // are taken away first and commas with nothing
        /// after them removed. A // inside a string, as in a link, is kept.</summary>
        public static string Clean(string text)
        {
            // Only whole lines whose first non-blank characters are // are removed. A // after a
            // value on the same line stays and reaches the parser.
            var lines = (text ?? "").Split('\n').Where(l => !l.TrimStart().StartsWith("//", StringComparison.Ordinal));
            var s = string.Join("\n", lines);
            var sb = new StringBuilder(s.Length);
            bool inString = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (inString)
                {
                    sb.Append(c);
                    // A backslash copies the next character as it is, so an escaped quote inside a
                    // string does not end it.
                    if (c == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
                    else if (c == '"') inString = false;
                }
                else if (c == '"')
                {
                    inString = true;
                    sb.Append(c);
                }
                else if (c == ',')
                {
                    int j = i + 1;
                    while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                    // A comma followed only by whitespace and then ] or } is dropped. For example,
                    // [1, 2, ] becomes [1, 2 ]. Commas inside strings never reach this check.
                    if (j < s.Length && (s[j] == ']' || s[j] == '}')) continue;
                    sb.Append(c);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The permissions in a file's text, whether it is the whole object or only the list, and
        /// <c>null</c> with a reason in <paramref name="problem"/> if it cannot be read.</summary>
        public static List<BlueprintPermit92> Parse(string text, out string problem, List<string> problems = null)
        {
            problem = null;
            var permits = new List<BlueprintPermit92>();
            // Blank text is not an error. It gives an empty list and leaves problem null.
            if (string.IsNullOrWhiteSpace(text)) return permits;
            object root;
            try { root = MiniJson.Parse(Clean(text).Trim()); }
            catch (Exception ex) { problem = "not readable JSON: " + ex.Message; return null; }

            IEnumerable<object> items;
            if (root is List<object> rootList) items = rootList;
            else if (root is IDictionary<string, object> rootObject)
            {
                // Every list among the object's fields counts, so the list field's name is not a trap. No
                // list at all gives an empty list, which is how the example file starts.
                items = rootObject.Where(kv => kv.Value is List<object>).SelectMany(kv => (List<object>)kv.Value).ToList();
            }
            else { problem = "not a list of records"; return null; }

            int n = 0;
            foreach (var item in items)
            {
                n++;
                if (!(item is IDictionary<string, object> obj)) { problems?.Add("record " + n + " is not an object"); continue; }
                var p = new BlueprintPermit92();
                foreach (var kv in obj)
                {
                    string s = Value(kv.Value).Trim();
                    // Each alias writes the same field, so when a record has both "file" and
                    // "name", the one read last wins. Unknown keys are ignored.
                    switch (Field(kv.Key))
                    {
                        case "file": case "name": case "blueprint": p.File = s; break;
                        case "author": p.Author = s; break;
                        case "link": case "url": p.Link = s; break;
                        case "date": p.Date = s; break;
                        case "agreed": case "authoragreed": p.Agreed = s; break;
                        case "note": case "notes": p.Note = s; break;
                    }
                }
                // A record without a file cannot be matched to anything, so it is reported and
                // dropped. The other records are still returned. problems may be null, in which
                // case nothing is reported.
                if (p.File.Length == 0) problems?.Add("record " + n + " has no \"file\"");
                else permits.Add(p);
            }
            return permits;
        }

        /// <summary>The record for this file, or <c>null</c>. <paramref name="name"/> is the blueprint file
        /// name without its suffix. A record whose file is given with a blueprint suffix matches it as
        /// well.</summary>
        public static BlueprintPermit92 Find(IEnumerable<BlueprintPermit92> permits, string name)
        {
            string n = (name ?? "").Trim();
            // Every record for the file, not just the first: one that was not complete must not hide a
            // complete one of the same file. Only when none of them permits the use is the first one
            // returned, so its refusal names a reason.
            var all = (permits ?? Enumerable.Empty<BlueprintPermit92>()).Where(p => p != null && Same(p.File, n)).ToList();
            // With no matching record this returns null. If no record permits the use, the first
            // matching one is returned and its Refusal gives the reason.
            return all.FirstOrDefault(p => Refusal(p) == null) ?? all.FirstOrDefault();
        }

        private static bool Same(string recordFile, string name)
        {
            string f = (recordFile ?? "").Trim();
            if (string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) return true;
            // A name with a suffix matches the bare name only when Blueprint47.FormatOf gives a
            // format for it, so "house.blueprint" matches "house".
            return Blueprint47.FormatOf(f) != null
                && string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Why a record does not permit the use, or <c>null</c> if it does. Author, link and date
        /// must all be there as well as "author agreed" being yes.</summary>
        public static string Refusal(BlueprintPermit92 p)
        {
            if (p == null) return "no permission record";
            // The agreement is checked first, so a record missing several things is refused for
            // that reason before the others.
            if (!string.Equals((p.Agreed ?? "").Trim(), "yes", StringComparison.OrdinalIgnoreCase))
                return "the record's \"author agreed\" is not yes";
            if (string.IsNullOrWhiteSpace(p.Author)) return "the record has no author";
            if (string.IsNullOrWhiteSpace(p.Link)) return "the record has no link";
            // Only the exact four-digit year, two-digit month and two-digit day form passes. A
            // month or day written without its leading zero is refused.
            if (!DateTime.TryParseExact((p.Date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _))
                return "the record's date is not YYYY-MM-DD";
            return null;
        }
    }

    /// <summary>The catalogue's tab kinds and the names the windows show for them. The token is what every
    /// window looks the name up by.</summary>
    public static class CatalogueTabs92
    {
        // The kinds the catalogue stores. A tab that holds more than a page goes on into a second one,
        // shown as "meadows 2" and so on.
        public const string Meadows = "meadows";
        public const string BlackForest = "blackforest";
        public const string Swamp = "swamp";
        public const string Mountain = "mountain";
        public const string Plains = "plains";
        public const string Mistlands = "mistlands";
        public const string DeepNorth = "deepnorth";
        public const string Furniture = "furniture";
        public const string Decoration = "decoration";

        public static readonly string[] All =
        {
            Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, DeepNorth, Furniture, Decoration
        };

        /// <summary>How many entries fit on one page of a tab.</summary>
        public const int PerPage = 48;

        /// <summary>A tab's own token, the "$tok" form the game resolves to its display name.</summary>
        public static string Token(string tab) => "$vg_l92_tab_" + tab;

        /// <summary>A tab's name as a window shows it, with the page number from the second page on.</summary>
        public static string Label(string name, int page)
            => page > 1 ? name + " " + page.ToString(CultureInfo.InvariantCulture) : name;
    }

    /// <summary>What the windows know about one kit: enough to say what it is and to phrase a request,
    /// never the parts themselves.</summary>
    public sealed class CatalogueEntry92
    {
        public string Key = "";
        public string Name = "";
        public string Creator = "";
        public bool Own;
        public int Pieces;
        /// <summary>The tab it lives in and which page of it.</summary>
        public string Tab = CatalogueTabs92.Meadows;
        public int Page = 1;
        /// <summary>Everything the layout will build, by prefab.</summary>
        public readonly SortedDictionary<string, int> PieceCounts
            = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public float SizeX, SizeZ, Height;
    }

    /// <summary>The catalogue index as it crosses the wire. One entry per line - the key, the name,
    /// the creator, whether the asker owns it, the tab and its page, the piece count, the size on both
    /// axes and the height, then the parts as prefab=count pairs.</summary>
    public static class CatalogueWire92
    {
        public const string RpcAsk = "VG_L92Ask";
        public const string RpcIndex = "VG_L92Index";
        public const string RpcAskDesign = "VG_L92AskDesign";
        public const string RpcDesign = "VG_L92Design";
        public const string RpcPlace = "VG_L92Place";
        public const string RpcPlaced = "VG_L92Placed";

        /// <summary>
        /// Tabs and line breaks in any text would split a field or a line, so they become spaces
        /// before writing.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        /// <summary>
        /// Sizes go out with at most two decimals, culture-free. For example, 3.456 is written as
        /// 3.46.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public static string WriteIndex(IEnumerable<CatalogueEntry92> entries)
        {
            var sb = new StringBuilder();
            foreach (var e in entries ?? Enumerable.Empty<CatalogueEntry92>())
            {
                if (e == null) continue;
                sb.Append(Clean(e.Key)).Append('\t').Append(Clean(e.Name)).Append('\t')
                    .Append(Clean(e.Creator)).Append('\t').Append(e.Own ? '1' : '0').Append('\t')
                    .Append(Clean(e.Tab)).Append('\t').Append(e.Page.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(e.Pieces.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(F(e.SizeX)).Append('\t').Append(F(e.SizeZ)).Append('\t').Append(F(e.Height)).Append('\t')
                    .Append(string.Join(",", e.PieceCounts.Select(kv =>
                        Clean(kv.Key).Replace(',', ' ').Replace('=', ' ') + "=" + kv.Value.ToString(CultureInfo.InvariantCulture))));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static List<CatalogueEntry92> ReadIndex(string text)
        {
            var list = new List<CatalogueEntry92>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('\t');
                // A line with fewer than eleven fields, an empty key, or a page or piece count
                // that is not an integer is skipped. This also drops the empty piece after the
                // final line break.
                if (f.Length < 11 || f[0].Length == 0
                    || !int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int page)
                    || !int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pc)) continue;
                // A size that does not parse is read as 0, and the entry is kept.
                float.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float sx);
                float.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out float sz);
                float.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out float h);
                // A page below 1 is read as page 1.
                var e = new CatalogueEntry92 { Key = f[0], Name = f[1], Creator = f[2], Own = f[3] == "1", Tab = f[4], Page = Math.Max(1, page), Pieces = pc, SizeX = sx, SizeZ = sz, Height = h };
                foreach (var pair in f[10].Split(','))
                {
                    // The last = splits each pair, and a pair with no prefab before it is ignored.
                    // A count that is not a positive integer is dropped, so an empty parts field
                    // gives no counts.
                    int i = pair.LastIndexOf('=');
                    if (i > 0 && int.TryParse(pair.Substring(i + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int c) && c > 0) e.PieceCounts[pair.Substring(0, i)] = c;
                }
                list.Add(e);
            }
            return list;
        }
    }

    /// <summary>One thing standing on the ground, as the footprint clear sees it (P-VAMP-93).</summary>
    public sealed class ClearThing93
    {
        /// <summary>The kind of resource node, the piece flag and whose it is.</summary>
        public bool TreeBase, TreeLog, MineRock, MineRock5, Destructible, Piece;
        public bool WearNTear;
        public long Creator;
        public string Prefab = "";
        public float X, Z;
    }

    /// <summary>Clearing the footprint before a kit is built on it, as pure data.</summary>
    public static class Clear93
    {
        /// <summary>The most things one clear removes.</summary>
        public const int MaxRemove = 2000;

        /// <summary>Whether what is there is something somebody built rather than the ground: a piece, a
        /// wear-and-tear structure, or anything with an owner.</summary>
        public static bool PlayerBuilt(bool piece, bool wearNTear, long creator)
            => piece || wearNTear || creator != 0;

        /// <summary>Whether a thing may be removed: not built by a player, and an obstacle by
        /// <see cref="Obstacles92.IsObstacle"/>.</summary>
        public static bool Removable(ClearThing93 t)
            => t != null
               && !PlayerBuilt(t.Piece, t.WearNTear, t.Creator)
               && Obstacles92.IsObstacle(t.Prefab, t.TreeBase, t.TreeLog, t.MineRock, t.MineRock5, t.Destructible, t.Piece);

        /// <summary>Whether one thing stands in the footprint, taken with its yaw.</summary>
        public static bool Inside(Box92 b, float ox, float oz, float yaw, float x, float z)
            => !float.IsNaN(x) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(z)
               && Footprint92.Contains(b, ox, oz, yaw, x, z, 0f);

        /// <summary>The removable things standing in the footprint, by their index, no more than
        /// <see cref="MaxRemove"/> of them.</summary>
        public static List<int> Select(IList<ClearThing93> things, Box92 b, float ox, float oz, float yaw)
        {
            var taken = new List<int>();
            // An empty footprint or a missing list removes nothing.
            if (things == null || b.Empty) return taken;
            // Indices come back in list order. When more than MaxRemove things qualify, only the
            // first ones by index are taken.
            for (int i = 0; i < things.Count && taken.Count < MaxRemove; i++)
            {
                var t = things[i];
                if (Removable(t) && Inside(b, ox, oz, yaw, t.X, t.Z)) taken.Add(i);
            }
            return taken;
        }
    }

    /// <summary>Flattening with the edge taken off: the ground is graded between the flattened footprint
    /// and the ground around it, over a band the player chooses - P-VAMP-93.</summary>
    public static class FlattenEdge93
    {
        /// <summary>Three metres by default.</summary>
        public const float DefaultBand = 3f;

        /// <summary>The most a band is allowed to be.</summary>
        public const float MaxBand = 8f;

        /// <summary>A blend within this of the ground it blends toward is left out, which keeps a
        /// near-flat site's plan small.</summary>
        public const float MinChange = 0.02f;

        /// <summary>A guard on the cells outside the footprint considered at all.</summary>
        public const int MaxBandCells = 2000;

        /// <summary>A band clamped to its range: never below zero, never above <see cref="MaxBand"/>,
        /// and zero for a value that is not a number.</summary>
        public static float ClampBand(float b)
            => float.IsNaN(b) || b < 0f ? 0f : Math.Min(MaxBand, b);

        /// <summary>A smoothstep ease over a unit distance, 0 at or below 0 and 1 at or above 1.</summary>
        public static float Ease(float t)
        {
            // NaN is treated as the footprint's edge, so it yields the flattened height, not a NaN
            // height.
            if (float.IsNaN(t) || t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return t * t * (3f - 2f * t);
        }

        /// <summary>The height a band cell is given: the flattened height where it meets the footprint
        /// and the ground where the band runs out. <paramref name="edgeDistance"/> is how far out of the
        /// footprint it is, in metres.</summary>
        public static float Blend(float baseY, float ground, float edgeDistance, float band)
        {
            band = ClampBand(band);
            // A band of zero, or one clamped to zero, leaves the ground as it is.
            if (band <= 0f) return ground;
            return baseY + (ground - baseY) * Ease(edgeDistance / band);
        }

        /// <summary>The whole plan: the footprint's cells at <paramref name="baseY"/>, then a ring of cells
        /// outside it at heights graded from the flattened ground to the surrounding ground over the band.
        /// <para>Entries are absolute <c>[x, z, y]</c>. The band comes first, farthest out first, and the
        /// footprint last.</para></summary>
        public static List<float[]> Plan(Box92 b, float ox, float oz, float yaw, float baseY,
            float threshold, float band, Func<float, float, float> ground)
        {
            var result = new List<float[]>();
            // An empty footprint or a missing ground function gives an empty plan.
            if (b.Empty || ground == null) return result;
            threshold = Flatten92.ClampThreshold(threshold);
            band = ClampBand(band);
            const float cell = 1f;
            // A footprint narrower than one cell still gets one column and one row. For example, a
            // width of 4.2 gives 5 columns.
            int nx = Math.Max(1, (int)Math.Ceiling((b.MaxX - b.MinX) / cell));
            int nz = Math.Max(1, (int)Math.Ceiling((b.MaxZ - b.MinZ) / cell));
            // There is one ring more than the band needs, so the outermost cells whose edge
            // distance still falls under the band are reached. Band 3 gives 4 rings. The fourth
            // ring's cells sit at least 3.5 out and are dropped by the edge check.
            int rings = band > 0f ? (int)Math.Ceiling(band / cell) + 1 : 0;

            var interior = new List<float[]>();
            var interiorSet = new HashSet<long>();
            // The footprint itself is capped at 4000 entries. Cells past the cap are neither
            // flattened nor used as anchors for the band.
            for (int i = 0; i < nx && interior.Count < 4000; i++)
            {
                for (int j = 0; j < nz && interior.Count < 4000; j++)
                {
                    LocalCentre(b, i, j, nx, nz, out float lx, out float lz);
                    Footprint92.ToWorld(ox, oz, yaw, lx, lz, out float wx, out float wz);
                    float c = ground(wx, wz);
                    // A cell whose ground is already within the threshold of baseY, or that the
                    // ground function cannot answer, is left out of the plan.
                    if (float.IsNaN(c) || float.IsInfinity(c) || Math.Abs(c - baseY) <= threshold) continue;
                    interior.Add(new[] { wx, wz, baseY });
                    interiorSet.Add(Key(i, j));
                }
            }
            // With no band, or nothing to flatten, the footprint's cells alone are the plan.
            if (interior.Count == 0 || rings == 0) return interior;

            // The band, each cell measured in the footprint's own space.
            var edges = new List<KeyValuePair<float, float[]>>();
            // The cap counts band entries actually collected, not cells visited. Once MaxBandCells
            // entries are in, the scan stops.
            for (int i = -rings; i < nx + rings && edges.Count < MaxBandCells; i++)
            {
                for (int j = -rings; j < nz + rings && edges.Count < MaxBandCells; j++)
                {
                    if (i >= 0 && i < nx && j >= 0 && j < nz) continue;
                    LocalCentre(b, i, j, nx, nz, out float lx, out float lz);
                    // The distance to the nearest flattened cell inside the footprint.
                    float nearest = float.MaxValue;
                    for (int ii = Math.Max(0, i - rings); ii <= Math.Min(nx - 1, i + rings); ii++)
                    for (int jj = Math.Max(0, j - rings); jj <= Math.Min(nz - 1, j + rings); jj++)
                    {
                        // Only cells that were actually lowered or raised count. Footprint cells
                        // left alone because they were within the threshold get no band around
                        // them.
                        if (!interiorSet.Contains(Key(ii, jj))) continue;
                        LocalCentre(b, ii, jj, nx, nz, out float ax, out float az);
                        float d = (float)Math.Sqrt((lx - ax) * (lx - ax) + (lz - az) * (lz - az));
                        if (d < nearest) nearest = d;
                    }
                    // A cell with no flattened cell within reach is left out.
                    if (nearest == float.MaxValue) continue;

                    // The distance is measured between cell centres, so half a cell is taken off
                    // to measure from the footprint's edge. For example, the ring right beside a
                    // flattened cell has a centre distance of 1 and an edge distance of 0.5.
                    float edge = Math.Max(0f, nearest - cell * 0.5f);
                    if (edge >= band) continue;
                    Footprint92.ToWorld(ox, oz, yaw, lx, lz, out float wx, out float wz);
                    float c = ground(wx, wz);
                    if (float.IsNaN(c) || float.IsInfinity(c) || Math.Abs(c - baseY) <= threshold) continue;
                    // Example: baseY 10, ground 12, band 3. At edge 1.5 the eased weight is 0.5,
                    // giving 11. At edge 0.75 the weight is 0.15625, giving 10.3125.
                    float y = Blend(baseY, c, edge, band);
                    // Band cells that would move by less than MinChange are dropped, so near-flat
                    // ground adds nothing to the plan.
                    if (Math.Abs(y - c) < MinChange) continue;
                    edges.Add(new KeyValuePair<float, float[]>(edge, new[] { wx, wz, y }));
                }
            }
            // The order is part of the plan's contract: band cells farthest out first, then the
            // footprint cells in the order they were produced.
            foreach (var e in SortFarFirst(edges)) result.Add(e.Value);
            result.AddRange(interior);
            return result;
        }

        /// <summary>The band entries farthest from the footprint first, ties kept in their original
        /// order.</summary>
        private static List<KeyValuePair<float, float[]>> SortFarFirst(List<KeyValuePair<float, float[]>> list)
        {
            // Sorting indices and comparing them on a tie keeps the sort stable.
            var order = new List<int>();
            for (int i = 0; i < list.Count; i++) order.Add(i);
            // List.Sort is not stable. Breaking ties on the original index keeps equal distances
            // in the order they were found.
            order.Sort((x, y) =>
            {
                // y is compared against x, so larger distances come first.
                int d = list[y].Key.CompareTo(list[x].Key);
                return d != 0 ? d : x.CompareTo(y);
            });
            var sorted = new List<KeyValuePair<float, float[]>>(list.Count);
            foreach (int i in order) sorted.Add(list[i]);
            return sorted;
        }

        /// <summary>
        /// i goes in the high 32 bits and j in the low 32. The uint cast stops a negative j from
        /// sign-extending over i, so every (i, j) pair gets its own key.
        /// </summary>
        private static long Key(int i, int j) => ((long)i << 32) ^ (uint)j;

        /// <summary>A cell's centre in the footprint's own space. A cell inside the footprint is clipped at
        /// its far edge; a cell past the far edge is measured from that edge.</summary>
        private static void LocalCentre(Box92 b, int i, int j, int nx, int nz, out float lx, out float lz)
        {
            const float cell = 1f;
            lx = b.MinX + (i + 0.5f) * cell;
            lz = b.MinZ + (j + 0.5f) * cell;
            // The last column is clipped to the far edge. With a width of 4.2, i = 4 gives MinX +
            // 4.5, which is held at MinX + 4.2.
            if (i >= 0 && i < nx) lx = Math.Min(b.MaxX, lx);
            if (j >= 0 && j < nz) lz = Math.Min(b.MaxZ, lz);
            // Past the far edge, cells are spaced from MaxX, not from MinX. So i = nx sits half a
            // cell beyond MaxX, just as i = -1 sits half a cell before MinX.
            if (i >= nx) lx = b.MaxX + (i - nx + 0.5f) * cell;
            if (j >= nz) lz = b.MaxZ + (j - nz + 0.5f) * cell;
        }
    }

    /// <summary>Performance defaults (P-VAMP-94). These change how much the local machine draws and updates.</summary>
    public static class Perf92
    {
        public const string Section = "HouseCatalogue";

        /// <summary>The configuration keys.</summary>
        public const string TrimSmallShadowsKey = "TrimSmallShadows";
        public const string SmallPieceSizeKey = "SmallPieceSize";
        public const string SmallPieceDrawDistanceKey = "SmallPieceDrawDistance";
        public const string SmokeAmountKey = "SmokeAmount";

        /// <summary>Trimming is off by default.</summary>
        public const bool DefaultTrimSmallShadows = false;

        /// <summary>The longest side, in metres, under which a piece counts as small.</summary>
        public const float DefaultSmallPieceSize = 1f;

        /// <summary>A small offset added to the size bound before a piece is compared against it, so a
        /// piece measured a hair over the bound by rounding still counts.</summary>
        public const float SizeSlack = 0.05f;

        /// <summary>The smallest a piece's bound may be set to (0.1 m).</summary>
        public const float MinSmallPieceSize = 0.1f;

        /// <summary>The largest a piece's bound may be set to.</summary>
        public const float MaxSmallPieceSize = 5f;

        /// <summary>Zero turns the draw distance override off, which is the default.</summary>
        public const float DefaultSmallPieceDrawDistance = 0f;

        /// <summary>The largest the draw distance may be set to.</summary>
        public const float MaxSmallPieceDrawDistance = 500f;

        /// <summary>The smallest a draw distance is ever set to once it is on.</summary>
        public const float MinUsefulDrawDistance = 10f;

        /// <summary>How much of the smoke is kept, from 0.0 to 1.0. One keeps all of it.</summary>
        public const float DefaultSmokeAmount = 1f;

        /// <summary>The field of view used when a camera cannot be asked.</summary>
        public const float DefaultFov = 65f;

        /// <summary>The longest of a piece's sizes - the side that decides whether it is small.</summary>
        public static float LongestSide(float x, float y, float z)
        {
            // Starting from zero means negative or NaN sizes never win, so a piece with no usable
            // size measures 0.
            float m = 0f;
            if (x > m) m = x;
            if (y > m) m = y;
            if (z > m) m = z;
            return m;
        }

        /// <summary>Whether a piece counts as small. A bound of zero or less selects nothing.
        /// The comparison is offset by <see cref="SizeSlack"/>.</summary>
        public static bool IsSmall(float longestSide, float threshold)
            => threshold > 0f && longestSide > 0f && longestSide < threshold + SizeSlack;

        /// <summary>A bound clamped to its sensible range.</summary>
        public static float ClampSize(float v)
            => float.IsNaN(v) ? DefaultSmallPieceSize : Math.Max(MinSmallPieceSize, Math.Min(MaxSmallPieceDrawDistance / 100f, v));

        /// <summary>Zero where the override is off, otherwise the value clamped between
        /// <see cref="MinUsefulDrawDistance"/> and <see cref="MaxSmallPieceDrawDistance"/>.</summary>
        public static float DrawDistance(float configured)
            => float.IsNaN(configured) || configured <= 0f
                ? 0f
                : Math.Max(MinUsefulDrawDistance, Math.Min(MaxSmallPieceDrawDistance, configured));

        /// <summary>A smoke amount clamped to 0.0 to 1.0.</summary>
        public static float ClampAmount(float v)
            => float.IsNaN(v) ? DefaultSmokeAmount : Math.Max(0f, Math.Min(1f, v));

        /// <summary>The relative screen height below which a piece of the given world-space size is not
        /// drawn, at a camera the given distance away: half the size times the bias, over the distance
        /// times tan(fov/2), held between 1e-5 and 0.99. Returns 0 for a nonsensical input, which the
        /// caller reads as "leave it alone".</summary>
        public static float CullHeight(float worldSize, float distance, float fovDegrees, float lodBias)
        {
            if (!(worldSize > 0f) || !(distance > 0f)) return 0f;
            // A field of view outside the range of 1 to 179 degrees falls back to DefaultFov. A
            // bias that is not positive is taken as 1.
            if (!(fovDegrees > 1f) || fovDegrees >= 179f) fovDegrees = DefaultFov;
            if (!(lodBias > 0f)) lodBias = 1f;
            double th = Math.Tan(fovDegrees * Math.PI / 360.0);
            // Example: size 2, distance 20, fov 65, bias 1. tan(32.5°) ≈ 0.637, so h ≈ 1 / (20 ×
            // 0.637) ≈ 0.0785.
            double h = worldSize * 0.5 * lodBias / (distance * th);
            if (h > 0.99) h = 0.99;
            if (h < 1e-5) h = 1e-5;
            return (float)h;
        }

        /// <summary>The distance at which a piece of the given world-space size reaches the given relative
        /// screen height - the inverse of <see cref="CullHeight"/> before its clamp. Returns 0 for a
        /// nonsensical input.</summary>
        public static float CullDistance(float worldSize, float height, float fovDegrees, float lodBias)
        {
            if (!(worldSize > 0f) || !(height > 0f)) return 0f;
            if (!(fovDegrees > 1f) || fovDegrees >= 179f) fovDegrees = DefaultFov;
            if (!(lodBias > 0f)) lodBias = 1f;
            // Example: size 2, height 0.0785, fov 65, bias 1 gives a distance of about 20, the
            // inverse of the CullHeight example.
            return (float)(worldSize * 0.5 * lodBias / (height * Math.Tan(fovDegrees * Math.PI / 360.0)));
        }

        /// <summary>The height the last level hands off at: the larger of the game's and the wanted one,
        /// held just under <paramref name="previousHeight"/> and never below the game's.</summary>
        public static float LastLodHeight(float gameHeight, float wanted, float previousHeight)
        {
            float h = Math.Max(gameHeight, wanted);
            // The last level must hand off below the level before it. For example, game 0.01,
            // wanted 0.05 and previous 0.04 give 0.0396.
            float ohSlack = previousHeight * 0.99f;
            if (h > ohSlack) h = ohSlack;
            // This runs after the cap, so when the previous height is too close to the game's, the
            // game's height wins.
            if (h < gameHeight) h = gameHeight;
            return h;
        }

        /// <summary>Whether one smoke puff is kept, given the running accumulator and the amount. The
        /// accumulator gains the amount each puff and a puff is kept each time it crosses one. An amount
        /// of one keeps everything and an amount of zero keeps nothing.</summary>
        public static bool KeepSmoke(ref float acc, float amount)
        {
            amount = ClampAmount(amount);
            if (amount >= 1f) return true;
            if (amount <= 0f)
            {
                // The accumulator is reset so that raising the amount later starts from a clean
                // count.
                acc = 0f;
                return false;
            }
            acc += amount;
            // For example, an amount of 0.25 keeps every fourth puff, and 0.5 keeps every second
            // one.
            if (acc >= 1f)
            {
                acc -= 1f;
                return true;
            }
            return false;
        }

        /// <summary>Whether the small piece handling is on: when shadows are trimmed or a draw distance
        /// is set.</summary>
        public static bool PiecesActive(bool trimShadows, float drawDistance)
            => trimShadows || DrawDistance(drawDistance) > 0f;
    }

    /// <summary>Strings and settings for the place-in-game windows. The display names are tokens the
    /// client resolves.</summary>
    public static class Ids92ui
    {
        public const string Section = "HouseCatalogue";

        /// <summary>The call that sets the server's flatten settings (P-VAMP-93).</summary>
        public const string RpcFlatten = "VG_L92Flatten";

        /// <summary>Flattening is on by default.</summary>
        public const bool DefaultFlatten = true;

        /// <summary>The ground's own variation is left alone below this.</summary>
        public const float DefaultFlattenThreshold = 0.3f;

        /// <summary>Placing anyway is on by default.</summary>
        public const bool DefaultPlaceAnyway = true;

        /// <summary>At or under this many pieces, a light preview is offered.</summary>
        public const int DefaultLightPreviewPieces = 300;

        public const string TokTitle = "$vg_l92ui_title";
        public const string TokHint = "$vg_l92ui_hint";
        public const string TokAsking = "$vg_l92ui_asking";
        public const string TokNone = "$vg_l92ui_none";
        public const string TokRow = "$vg_l92ui_row";
        public const string TokMaterials = "$vg_l92ui_materials";
        public const string TokMatLine = "$vg_l92ui_mat_line";
        public const string TokNotInstalled = "$vg_l92ui_not_installed";
        public const string TokPickOne = "$vg_l92ui_pick_one";
        public const string TokPlace = "$vg_l92ui_place";
        public const string TokClose = "$vg_l92ui_close";

        /// <summary>Shown when PlanBuild is missing.</summary>
        public const string TokPlanBuildMissing = "$vg_l92ui_planbuild_missing";

        public const string TokLoading = "$vg_l92ui_loading";
        public const string TokPreviewHelp = "$vg_l92ui_preview_help";
        public const string TokLightPreview = "$vg_l92ui_light_preview";
        public const string TokBlocked = "$vg_l92ui_blocked";
        public const string TokBlockedAnyway = "$vg_l92ui_blocked_anyway";

        public const string TokPlaced = "$vg_l92_placed";
        public const string TokPlacedSkipped = "$vg_l92_placed_skipped";
        public const string TokNotAdmin = "$vg_l92_not_admin";
        public const string TokNoPlanBuild = "$vg_l92_no_planbuild";
        public const string TokUnknown = "$vg_l92_unknown";
        public const string TokTooFar = "$vg_l92_too_far";
        public const string TokTooBig = "$vg_l92_too_big";
        public const string TokServerBlocked = "$vg_l92_blocked";
        public const string TokFailed = "$vg_l92_failed";
        public const string TokPlacedCleared = "$vg_l92_placed_cleared";

        public static readonly string[] AllTokens =
        {
            TokTitle, TokHint, TokAsking, TokNone, TokRow, TokMaterials, TokMatLine, TokNotInstalled,
            TokPickOne, TokPlace, TokClose, TokPlanBuildMissing, TokLoading, TokPreviewHelp,
            TokLightPreview, TokBlocked, TokBlockedAnyway,
            TokPlaced, TokPlacedSkipped, TokNotAdmin, TokNoPlanBuild, TokUnknown, TokTooFar,
            TokTooBig, TokServerBlocked, TokFailed, TokPlacedCleared
        };
    }

    /// <summary>One page of one tab, as the windows number them: the tab and its page.</summary>
    public sealed class TabPage92
    {
        public string Tab = "";
        public int Page = 1;

        public string Label(Func<string, string> localize)
            => CatalogueTabs92.Label(localize != null ? localize(CatalogueTabs92.Token(Tab)) : Tab, Page);
    }
}
