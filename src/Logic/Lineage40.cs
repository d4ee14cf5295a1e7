/*
 * Builds a vampire lineage board from the register, flattens it into localized display lines, and
 * converts it to and from JSON. Build first lists founder and clan seats with holder names. It
 * then links current vampires and archived lives into a forest by sire LifeId, marks the viewer's
 * ancestors and descendants, and walks each root depth-first into one tree per root clan, stopping
 * at MaxNodes. Lines and ToJson only read a finished board. FromJson restores a board with its
 * node flags already set, so a reader needs no register.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
public sealed class LineageNode
{
    /// <summary>
    /// Keys the forest; records with LifeId 0 are skipped by Build.
    /// </summary>
    public long LifeId;
    /// <summary>
    /// A sire of 0, the node's own LifeId, or an id not in the forest makes this node a root.
    /// </summary>
    public long SireLifeId;
    public long PlayerId;
    public string Name = "";
    public string Clan = "";
    public int Generation;
    /// <summary>
    /// Nesting level under its root, set by Walk and never above MaxDepth.
    /// </summary>
    public int Depth;
    public bool Online;
    /// <summary>
    /// Set for lives taken from the archive, which never show as online.
    /// </summary>
    public bool Ended;
    public bool Self;
    /// <summary>
    /// True for the viewer and for the viewer's ancestors and descendants.
    /// </summary>
    public bool InLine;
}

public sealed class LineageSeat
{
    public string SeatId = "";
    public string Clan = "";
    /// <summary>
    /// Player name, the raw player id when no name is known, or empty when an elder holds the seat.
    /// </summary>
    public string Holder = "";
    public int Generation;
}

public sealed class LineageTree
{
    public string Clan = "";
    public List<LineageNode> Nodes = new List<LineageNode>();
}

public sealed class LineageBoard
{
    public List<LineageSeat> Founders = new List<LineageSeat>();
    public List<LineageSeat> Seats = new List<LineageSeat>();
    public List<LineageTree> Trees = new List<LineageTree>();
    /// <summary>
    /// Set when Build stopped placing nodes at MaxNodes.
    /// </summary>
    public bool Truncated;
}

public sealed class LineageLine
{
    public int Indent;
    public string Text = "";
    /// <summary>0 plain; 1 header; 2 your line; 3 you.</summary>
    public int Mark;
}

public static class Lineage40
{
    public const string RpcRequest = "VG_LineageRequest";
    public const string RpcBoard = "VG_LineageData";
    public const string BoardPrefab = "VG_LineageBoard";
    public const string CommandWord = "lineage";
    public const float DefaultRefreshSeconds = 10f;
    /// <summary>
    /// MaxNodes counts placed nodes across all trees together; MaxDepth limits nesting below each
    /// root.
    /// </summary>
    public const int MaxNodes = 300;
    public const int MaxDepth = 16;

    public static bool MayView(bool viewerIsVampire) => viewerIsVampire;

    /// <summary>
    /// True only for exactly one argument equal to the command word in any case, such as "Lineage".
    /// </summary>
    public static bool IsWindowCommand(string[] args)
    {
        return args != null && args.Length == 1 &&
            string.Equals(args[0], CommandWord, StringComparison.OrdinalIgnoreCase);
    }

    public static LineageBoard Build(
        RegisterData data, ICollection<long> onlinePlayerIds, long viewerPlayerId)
    {
        var board = new LineageBoard();
        // A null register gives an empty board, not null.
        if (data == null) return board;

        var names = new Dictionary<long, string>();
        // Name lookup for seat holders; a missing name becomes an empty string.
        foreach (var player in data.Players.Values) names[player.PlayerId] = player.Name ?? "";
        foreach (var seat in data.Seats)
        {
            if (seat == null) continue;
            // Elder-held seats get an empty holder; otherwise the name, or the invariant-culture
            // id when the player isn't listed.
            string holder = seat.HeldByElder ? ""
                : (names.TryGetValue(seat.HolderPlayerId, out var nm) ? nm
                    : seat.HolderPlayerId.ToString(CultureInfo.InvariantCulture));
            string clan;
            // Seats in the founder table go to Founders with that table's clan; the null guard
            // keeps the lookup from receiving a null key.
            if (Contract24.FounderSeats.TryGetValue(seat.Id ?? "", out clan))
                board.Founders.Add(new LineageSeat { SeatId = seat.Id, Clan = clan,
                    Holder = holder, Generation = seat.Generation });
            else
            {
                var def = Contract24.SeatById(seat.Id);
                // Seats unknown to both tables are dropped.
                if (def != null)
                    board.Seats.Add(new LineageSeat { SeatId = seat.Id, Clan = def.Clan,
                        Holder = holder, Generation = seat.Generation });
            }
        }
        // Clans sort by their position in VampireClans24.AllIds, and unknown clans sort last.
        board.Founders.Sort((a, b) => ClanOrder(a.Clan).CompareTo(ClanOrder(b.Clan)));
        // Seats are grouped by clan, then ordered by their position in Contract24.Seats; Lines
        // depends on this grouping to print one header per clan.
        board.Seats.Sort((a, b) => ClanOrder(a.Clan) == ClanOrder(b.Clan)
            ? SeatOrder(a.SeatId).CompareTo(SeatOrder(b.SeatId))
            : ClanOrder(a.Clan).CompareTo(ClanOrder(b.Clan)));

        // Build the ancestry network keyed by LifeId.
        var byLife = new Dictionary<long, LineageNode>();
        foreach (var player in data.Players.Values)
        {
            // Only vampires with a nonzero LifeId join the forest.
            if (!player.IsVampire || player.LifeId == 0) continue;
            byLife[player.LifeId] = new LineageNode
            {
                LifeId = player.LifeId,
                SireLifeId = player.SireLifeId,
                PlayerId = player.PlayerId,
                Name = player.Name ?? "",
                Clan = player.Bloodline ?? "",
                Generation = player.Generation,
                Online = onlinePlayerIds != null && onlinePlayerIds.Contains(player.PlayerId)
            };
        }
        foreach (var arch in data.Archive)
        {
            // Archive entries fill only LifeIds not already present, so a current player's record
            // wins over an archived one.
            if (arch == null || arch.LifeId == 0 || byLife.ContainsKey(arch.LifeId)) continue;
            byLife[arch.LifeId] = new LineageNode
            {
                LifeId = arch.LifeId, SireLifeId = arch.SireLifeId, PlayerId = arch.PlayerId,
                Name = arch.Name ?? "", Clan = arch.Bloodline ?? "",
                Generation = arch.FinalGeneration, Ended = true
            };
        }
        var children = new Dictionary<long, List<LineageNode>>();
        var roots = new List<LineageNode>();
        foreach (var node in byLife.Values)
        {
            // A node hangs under its sire only if the sire is in the forest and isn't the node
            // itself.
            if (node.SireLifeId != 0 && node.SireLifeId != node.LifeId
                && byLife.ContainsKey(node.SireLifeId))
            {
                if (!children.TryGetValue(node.SireLifeId, out var list))
                    children[node.SireLifeId] = list = new List<LineageNode>();
                list.Add(node);
            }
            else roots.Add(node);
        }
        // Sorting children and roots by LifeId gives the same tree order on every build.
        foreach (var list in children.Values)
            list.Sort((a, b) => a.LifeId.CompareTo(b.LifeId));
        roots.Sort((a, b) => a.LifeId.CompareTo(b.LifeId));

        PlayerRecord viewer;
        // viewerLife is 0 when the viewer is missing, null or not a vampire; then no node is Self
        // and the spine stays empty.
        long viewerLife = data.Players.TryGetValue(viewerPlayerId, out viewer)
            && viewer != null && viewer.IsVampire ? viewer.LifeId : 0L;
        var spine = new HashSet<long>();
        if (viewerLife != 0 && byLife.ContainsKey(viewerLife))
        {
            var seen = new HashSet<long>();
            // Climbs the sire chain from the viewer; the seen set ends the loop if the chain
            // repeats a LifeId.
            for (var node = byLife[viewerLife]; node != null && seen.Add(node.LifeId);
                node = node.SireLifeId != 0 && byLife.TryGetValue(node.SireLifeId, out var parent)
                    ? parent : null)
                spine.Add(node.LifeId);
            // Adds the viewer's descendants to the same set as the ancestors.
            MarkDown(viewerLife, children, spine, 0);
        }

        var trees = new Dictionary<string, LineageTree>(StringComparer.Ordinal);
        var placed = new HashSet<long>();
        int nodeCount = 0;
        foreach (var root in roots)
        {
            string clan = root.Clan ?? "";
            // Trees are keyed by the root's clan, so a descendant of another clan stays in its
            // root's tree.
            if (!trees.TryGetValue(clan, out var tree))
                trees[clan] = tree = new LineageTree { Clan = clan };
            // Once Walk reports the node limit, later roots are not placed and the board is marked
            // truncated.
            if (!Walk(root, 0, children, tree, placed, spine, viewerLife, ref nodeCount))
            {
                board.Truncated = true;
                break;
            }
        }
        board.Trees.AddRange(trees.Values);
        // Same clan order as the seat lists; the empty-clan tree sorts with unknown clans.
        board.Trees.Sort((a, b) => ClanOrder(a.Clan).CompareTo(ClanOrder(b.Clan)));
        return board;
    }

    private static void MarkDown(
        long lifeId, Dictionary<long, List<LineageNode>> children, HashSet<long> line, int depth)
    {
        // The depth guard bounds recursion, and a LifeId already in the set is not descended
        // again.
        if (depth > MaxDepth || !children.TryGetValue(lifeId, out var list)) return;
        foreach (var child in list)
            if (line.Add(child.LifeId))
                MarkDown(child.LifeId, children, line, depth + 1);
    }

    private static bool Walk(
        LineageNode n, int depth, Dictionary<long, List<LineageNode>> children,
        LineageTree tree, HashSet<long> placed, HashSet<long> line, long self, ref int count)
    {
        // An already placed node returns true, so its siblings are still walked.
        if (!placed.Add(n.LifeId)) return true;
        // At the limit the node has already been added to placed but not to the tree; false
        // unwinds the whole walk. With MaxNodes 300, reaching a 301st node ends it.
        if (count >= MaxNodes) return false;
        count++;
        n.Depth = Math.Min(depth, MaxDepth);
        n.Self = n.LifeId == self;
        n.InLine = line.Contains(n.LifeId);
        tree.Nodes.Add(n);
        // Children below MaxDepth are not visited, so a tree shows at most 17 levels, depths 0
        // through 16.
        if (depth >= MaxDepth || !children.TryGetValue(n.LifeId, out var list)) return true;
        foreach (var child in list)
            if (!Walk(child, depth + 1, children, tree, placed, line, self, ref count))
                return false;
        return true;
    }

    /// <summary>
    /// Null or unlisted clans get 99, which places them after every listed clan.
    /// </summary>
    private static int ClanOrder(string clan)
    {
        int i = Array.IndexOf(VampireClans24.AllIds, clan ?? "");
        return i < 0 ? 99 : i;
    }
    /// <summary>
    /// Linear search by seat id; an unlisted id gets 99 and sorts last.
    /// </summary>
    private static int SeatOrder(string seatId)
    {
        for (int i = 0; i < Contract24.Seats.Length; i++)
            if (Contract24.Seats[i].SeatId == seatId) return i;
        return 99;
    }

    /// <summary>Flattens the board to display lines.</summary>
    public static List<LineageLine> Lines(LineageBoard b)
    {
        var lines = new List<LineageLine>();
        if (b == null) return lines;
        // Section headers carry raw language keys and Mark 1.
        lines.Add(new LineageLine { Text = "$vg_ui_p40_lineage_founders", Mark = 1 });
        foreach (var f in b.Founders)
            lines.Add(new LineageLine
            {
                Indent = 1, Text = VgLang.T("$vg_ui_p40_lineage_founder_line",
                    ElderSeats.SeatToken(f.SeatId), VampireClans24.DisplayToken(f.Clan),
                    f.Holder.Length > 0 ? LangParts.Own(f.Holder)
                                         : "$vg_ui_p40_lineage_empty")
            });
        lines.Add(new LineageLine { Text = "$vg_ui_p40_lineage_seats", Mark = 1 });
        // Starts as null so the first seat always emits a clan header; later headers appear only
        // when the clan changes.
        string clan = null;
        foreach (var s in b.Seats)
        {
            if (s.Clan != clan)
            {
                clan = s.Clan;
                lines.Add(new LineageLine { Indent = 1,
                    Text = VgLang.T("$vg_ui_p40_lineage_clan", VampireClans24.DisplayToken(clan)) });
            }
            lines.Add(new LineageLine { Indent = 2, Text = VgLang.T("$vg_ui_p40_lineage_seat_line",
                ElderSeats.SeatToken(s.SeatId),
                s.Holder.Length > 0 ? LangParts.Own(s.Holder) : "$vg_ui_p40_lineage_held_by_elder") });
        }
        lines.Add(new LineageLine { Text = "$vg_ui_p40_lineage_tree", Mark = 1 });
        // An empty forest still gets a placeholder line under the tree header.
        if (b.Trees.Count == 0)
            lines.Add(new LineageLine { Indent = 1, Text = "$vg_ui_p40_lineage_no_vampires" });
        foreach (var tree in b.Trees)
        {
            lines.Add(new LineageLine { Indent = 1, Text = VgLang.T("$vg_ui_p40_lineage_clan",
                tree.Clan.Length > 0 ? VampireClans24.DisplayToken(tree.Clan)
                                     : "$vg_ui_p40_lineage_no_clan") });
            foreach (var n in tree.Nodes)
                lines.Add(new LineageLine
                {
                    Indent = 2 + n.Depth,
                    Text = VgLang.T("$vg_ui_p40_lineage_node",
                        LangParts.Own(n.Name), n.Generation,
                        n.Clan.Length > 0 ? VampireClans24.DisplayToken(n.Clan)
                                           : "$vg_ui_p40_lineage_no_clan",
                        n.Ended ? "$vg_ui_p40_lineage_ended"
                                 : n.Online ? "$vg_ui_p40_lineage_online"
                                            : "$vg_ui_p40_lineage_offline",
                        n.Self ? "$vg_ui_p40_lineage_you" : ""),
                    Mark = n.Self ? 3 : n.InLine ? 2 : 0
                });
        }
        // The truncation note reports the MaxNodes limit.
        if (b.Truncated)
            lines.Add(new LineageLine { Indent = 1,
                Text = VgLang.T("$vg_ui_p40_lineage_truncated", MaxNodes) });
        return lines;
    }

    /// <summary>
    /// Invariant culture keeps ids free of locale-specific formatting.
    /// </summary>
    static string Id(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Ints are widened to long and LifeIds are written as invariant strings; the key names must
    /// match those FromJson reads.
    /// </summary>
    public static string ToJson(LineageBoard b)
    {
        Func<List<LineageSeat>, List<object>> seatList = seats =>
        {
            var list = new List<object>();
            foreach (var s in seats)
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = s.SeatId, ["clan"] = s.Clan, ["holder"] = s.Holder, ["gen"] = (long)s.Generation
                });
            return list;
        };
        var trees = new List<object>();
        foreach (var t in b.Trees)
        {
            var nodes = new List<object>();
            foreach (var n in t.Nodes)
                nodes.Add(new Dictionary<string, object>
                {
                    ["life"] = Id(n.LifeId), ["sire"] = Id(n.SireLifeId),
                    ["name"] = n.Name, ["clan"] = n.Clan, ["gen"] = (long)n.Generation,
                    ["depth"] = (long)n.Depth, ["online"] = n.Online, ["ended"] = n.Ended,
                    ["self"] = n.Self, ["line"] = n.InLine
                });
            trees.Add(new Dictionary<string, object> { ["clan"] = t.Clan, ["nodes"] = nodes });
        }
        var root = new Dictionary<string, object>
        {
            ["founders"] = seatList(b.Founders), ["seats"] = seatList(b.Seats),
            ["trees"] = trees, ["truncated"] = b.Truncated
        };
        return MiniJson.Serialize(root, false);
    }

    /// <summary>
    /// Returns null for empty text, a parse exception or a root that isn't an object; missing or
    /// wrong-typed sections are skipped and missing fields take defaults.
    /// </summary>
    public static LineageBoard FromJson(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        IDictionary<string, object> obj;
        try { obj = MiniJson.Parse(text) as IDictionary<string, object>; }
        catch { return null; }
        if (obj == null) return null;
        var b = new LineageBoard { Truncated = MiniJson.Bool(obj, "truncated", false) };
        Action<string, List<LineageSeat>> read = (key, into) =>
        {
            // A missing key or a non-list value leaves the target list empty, and non-object items
            // are ignored.
            if (!obj.TryGetValue(key, out var v) || !(v is IList<object> list)) return;
            foreach (var item in list)
                if (item is IDictionary<string, object> d)
                    into.Add(new LineageSeat
                    {
                        SeatId = MiniJson.Str(d, "id", ""), Clan = MiniJson.Str(d, "clan", ""),
                        Holder = MiniJson.Str(d, "holder", ""), Generation = (int)MiniJson.Long(d, "gen", 0)
                    });
        };
        read("founders", b.Founders);
        read("seats", b.Seats);
        // Each tree object becomes a LineageTree even if its node list is missing, in which case
        // the tree has no nodes.
        if (obj.TryGetValue("trees", out var tv) && tv is IList<object> tl)
            foreach (var item in tl)
                if (item is IDictionary<string, object> td)
                {
                    var t = new LineageTree { Clan = MiniJson.Str(td, "clan", "") };
                    if (td.TryGetValue("nodes", out var nv) && nv is IList<object> nl)
                        foreach (var ni in nl)
                            if (ni is IDictionary<string, object> nd)
                                t.Nodes.Add(new LineageNode
                                {
                                    LifeId = MiniJson.Long(nd, "life", 0), SireLifeId = MiniJson.Long(nd, "sire", 0),
                                    Name = MiniJson.Str(nd, "name", ""), Clan = MiniJson.Str(nd, "clan", ""),
                                    Generation = (int)MiniJson.Long(nd, "gen", 0), Depth = (int)MiniJson.Long(nd, "depth", 0),
                                    Online = MiniJson.Bool(nd, "online", false), Ended = MiniJson.Bool(nd, "ended", false),
                                    Self = MiniJson.Bool(nd, "self", false), InLine = MiniJson.Bool(nd, "line", false)
                                });
                    b.Trees.Add(t);
                }
        return b;
    }
}

}
