/*
 * Turns a schema-1 JSON document into a catalogue of pieces that can be looked up by name or
 * listed in file order. Parse gets the root object from MiniJson, checks the schema, reads the
 * notFound names and hands each entry of the pieces array to Read. Read fills one PieceInfo,
 * passing a default for each key, and builds each optional sub-record (pivot, slope, stair, door,
 * arch, wear and so on) only when its object is present. Accepted pieces go into both a name
 * dictionary and a list. Name lookups use the dictionary, while All and InCategory use the list;
 * Load only reads a file and calls Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    public sealed class Catalogue
    {
        public const string RelativePath = "tools/build/catalogue/pieces.json";
        public string Game { get; private set; } = "";
        public int Schema { get; private set; }
        /// <summary>
        /// Holds the string entries of the "notFound" array with non-strings dropped, and stays an
        /// empty array when the key is absent or not an array.
        /// </summary>
        public IReadOnlyList<string> NotFound { get; private set; } = new string[0];
        public int Count { get { return _all.Count; } }
        public IReadOnlyList<PieceInfo> All { get { return _all; } }
        /// <summary>
        /// A null name returns false here because Dictionary throws on null keys.
        /// </summary>
        public bool Contains(string name) { return name != null && _byName.ContainsKey(name); }
        public bool TryGet(string name, out PieceInfo piece)
        {
            piece = null;
            // On a miss, or for a null name, piece stays null and the result is false.
            return name != null && _byName.TryGetValue(name, out piece);
        }

        public PieceInfo Get(string name)
        {
            PieceInfo p;
            if (TryGet(name, out p)) return p;
            throw new KeyNotFoundException("piece not in the catalogue: " + name);
        }

        public PieceInfo this[string name] { get { return Get(name); } }

        /// <summary>
        /// Filters the list lazily and keeps file order, using ordinal string equality; pieces
        /// without a category were given "misc" by Read.
        /// </summary>
        public IEnumerable<PieceInfo> InCategory(string category)
        {
            return _all.Where(p => p.Category == category);
        }

        /// <summary>
        /// Returns CloneOf only for a known piece marked as a clone with a non-empty CloneOf, and
        /// otherwise returns the name itself, even for unknown or null names. Only one step is
        /// taken: if "A" clones "B" and "B" clones "C", the result for "A" is "B".
        /// </summary>
        public string SourceOf(string name)
        {
            PieceInfo p;
            return TryGet(name, out p) && p.IsClone && !string.IsNullOrEmpty(p.CloneOf) ? p.CloneOf : name;
        }

        public static Catalogue Parse(string json)
        {
            // Arrays, scalars or a null parse result at the root are rejected here.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("pieces.json: not an object");
            // A missing schema key falls to 0, which the next check rejects.
            var c = new Catalogue { Schema = (int)MiniJson.Num(root, "schema", 0), Game = MiniJson.Str(root, "game", "") };
            if (c.Schema != 1) throw new FormatException("pieces.json: schema " + c.Schema + " (this reader knows 1)");
            c.NotFound = Strings(Get(root, "notFound"));
            // The "pieces" key must hold an array, or parsing stops with a FormatException.
            var raw = Get(root, "pieces") as List<object>;
            if (raw == null) throw new FormatException("pieces.json: no pieces");
            foreach (object o in raw)
            {
                var d = o as Dictionary<string, object>;
                // Entries that are not objects are skipped without an error.
                if (d == null) continue;
                PieceInfo p = Read(d);
                // Entries with no name are dropped, and so is any later entry that repeats a name,
                // so the first one wins and Count can be smaller than the array.
                if (string.IsNullOrEmpty(p.Name) || c._byName.ContainsKey(p.Name)) continue;
                c._byName[p.Name] = p;
                c._all.Add(p);
            }

            return c;
        }

        /// <summary>
        /// Exceptions from reading the file reach the caller unchanged.
        /// </summary>
        public static Catalogue Load(string path) { return Parse(File.ReadAllText(path)); }

        /// <summary>
        /// Yields null for a missing key or a null dictionary, which lets callers chain lookups
        /// into absent sub-objects without checks.
        /// </summary>
        static object Get(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            return Get(d, k) as Dictionary<string, object>;
        }

        /// <summary>
        /// Only a boxed double is read. Any other value, and a missing key, gives the fallback.
        /// </summary>
        static float F(Dictionary<string, object> d, string k, float fallback = 0f)
        {
            object v = Get(d, k);
            return v is double ? (float)(double)v : fallback;
        }

        static string[] Strings(object o)
        {
            var l = o as List<object>;
            return l == null ? new string[0] : l.OfType<string>().ToArray();
        }

        /// <summary>
        /// Needs exactly three doubles. [1,2], or a list holding a string, gives PieceVec.Zero, so
        /// a bad vector can't be told apart from a real origin.
        /// </summary>
        static PieceVec Vec(object o)
        {
            var l = o as List<object>;
            return l != null && l.Count == 3 && l.All(x => x is double)
                ? new PieceVec((float)(double)l[0], (float)(double)l[1], (float)(double)l[2])
                : PieceVec.Zero;
        }

        /// <summary>
        /// The result tells whether the key held an object at all. A present box with a missing min
        /// or max still returns true, with zero corners.
        /// </summary>
        static bool Box(Dictionary<string, object> d, string k, out PieceBox box)
        {
            Dictionary<string, object> b = Obj(d, k);
            box = b == null ? new PieceBox() : new PieceBox(Vec(Get(b, "min")), Vec(Get(b, "max")));
            return b != null;
        }

        static PieceInfo Read(Dictionary<string, object> d)
        {
            // The keys that have defaults get them here: kind "vanilla", category "misc", material
            // "other" and type "".
            var p = new PieceInfo
            {
                Name = MiniJson.Str(d, "name", null),
                Kind = MiniJson.Str(d, "kind", "vanilla"),
                CloneOf = MiniJson.Str(d, "cloneOf", null),
                Use = MiniJson.Str(d, "use", null),
                DisplayName = MiniJson.Str(d, "displayName", null),
                HammerCategory = MiniJson.Str(d, "hammerCategory", null),
                Category = MiniJson.Str(d, "category", "misc"),
                Type = MiniJson.Str(d, "type", ""),
                Material = MiniJson.Str(d, "material", "other"),
                MaterialFrom = MiniJson.Str(d, "materialFrom", ""),
                Tables = Strings(Get(d, "tables")),
                Candidates = Strings(Get(d, "candidates")),
                LayoutUses = (int)MiniJson.Num(d, "layoutUses", 0),
                BoundsFrom = MiniJson.Str(d, "boundsFrom", null),
                LongAxis = MiniJson.Str(d, "longAxis", null),
                ThinAxis = MiniJson.Str(d, "thinAxis", null),
                IsLight = MiniJson.Bool(d, "isLight", false),
                IsStation = MiniJson.Bool(d, "isStation", false),
                IsContainer = MiniJson.Bool(d, "isContainer", false),
                IsDoor = MiniJson.Bool(d, "isDoor", false)
            };
            // Renderer and Collider are passed as out arguments, so they must be fields of
            // PieceInfo, not properties.
            p.HasRenderer = Box(d, "renderer", out p.Renderer);
            p.HasCollider = Box(d, "collider", out p.Collider);
            // RootScale is assigned only when the key is an array, so otherwise PieceInfo keeps
            // its own value. An array that isn't three doubles becomes Zero.
            if (Get(d, "rootScale") is List<object>) p.RootScale = Vec(Get(d, "rootScale"));
            Dictionary<string, object> piv = Obj(d, "pivot");
            if (piv != null)
                p.Pivot = new PivotInfo
                {
                    Words = MiniJson.Str(piv, "words", ""),
                    Fraction = Vec(Get(piv, "fraction")),
                    ToMin = Vec(Get(piv, "toMin")),
                    ToMax = Vec(Get(piv, "toMax")),
                    Box = MiniJson.Str(piv, "box", "")
                };
            Dictionary<string, object> facing = Obj(d, "facing");
            // FrontSource is "none" only when the facing block is absent. A present block with no
            // source gives "", which keeps the two cases apart.
            p.Front = AxisDir.Parse(facing == null ? "unknown" : MiniJson.Str(facing, "front", "unknown"));
            p.FrontSource = facing == null ? "none" : MiniJson.Str(facing, "source", "");
            p.FrontWords = facing == null ? "" : MiniJson.Str(facing, "words", "");
            // Entries in snaps that are not objects are skipped, and the order of the rest is
            // kept.
            var snaps = Get(d, "snaps") as List<object>;
            if (snaps != null)
                foreach (Dictionary<string, object> s in snaps.OfType<Dictionary<string, object>>())
                    p.Snaps.Add(new SnapPoint { Name = MiniJson.Str(s, "name", ""), Raw = MiniJson.Str(s, "raw", ""), Pos = Vec(Get(s, "pos")) });

            // The NaN fallbacks for Pitch, LowY and HighY set a missing value apart from a real 0,
            // unlike Rise and Run, which fall back to 0.
            Dictionary<string, object> slope = Obj(d, "slope");
            if (slope != null)
                p.Slope = new SlopeInfo
                {
                    Words = MiniJson.Str(slope, "words", ""),
                    Rise = F(slope, "rise"),
                    Run = F(slope, "run"),
                    Pitch = F(slope, "pitch", float.NaN),
                    Nominal = (int)MiniJson.Num(slope, "nominal", 0),
                    RisesTowards = AxisDir.Parse(MiniJson.Str(slope, "risesTowards", null)),
                    LowEdge = AxisDir.Parse(MiniJson.Str(slope, "lowEdge", null)),
                    HighEdge = AxisDir.Parse(MiniJson.Str(slope, "highEdge", null)),
                    LowY = F(slope, "lowY", float.NaN),
                    HighY = F(slope, "highY", float.NaN)
                };
            Dictionary<string, object> stair = Obj(d, "stair");
            if (stair != null)
                p.Stair = new StairInfo
                {
                    ClimbsTowards = AxisDir.Parse(MiniJson.Str(stair, "climbsTowards", null)),
                    TotalRise = F(stair, "totalRise"),
                    Run = F(stair, "run"),
                    SlopeDeg = F(stair, "slopeDeg", float.NaN),
                    Steps = (int)MiniJson.Num(stair, "steps", 0),
                    RisePerStep = F(stair, "risePerStep"),
                    RunPerStep = F(stair, "runPerStep"),
                    Words = MiniJson.Str(stair, "words", ""),
                    TreadHeights = Get(stair, "treadHeights") is List<object> th
                        ? th.OfType<double>().Select(x => (float)x).ToArray() : new float[0]
                };
            Dictionary<string, object> door = Obj(d, "door");
            if (door != null)
            {
                p.Door = new DoorInfo
                {
                    Swing = MiniJson.Str(door, "swing", ""),
                    OpeningWidth = F(door, "openingWidth"),
                    OpeningHeight = F(door, "openingHeight"),
                    LeafBottom = F(door, "leafBottom"),
                    LeafTop = F(door, "leafTop"),
                    PieceBottom = F(door, "pieceBottom"),
                    Hinge = Vec(Get(door, "hinge")),
                    HingeSide = MiniJson.Str(door, "hingeSide", null),
                    Pairing = MiniJson.Str(door, "pairing", null)
                };
                // The leaf box is read only inside a door block. HasLeaf records whether "leaf"
                // was an object.
                p.Door.HasLeaf = Box(door, "leaf", out p.Door.Leaf);
            }

            Dictionary<string, object> arch = Obj(d, "arch");
            if (arch != null)
                p.Arch = new ArchInfo
                {
                    Words = MiniJson.Str(arch, "words", ""),
                    ReachNeg = Vec(Get(arch, "reachNeg")),
                    ReachPos = Vec(Get(arch, "reachPos"))
                };
            Dictionary<string, object> seat = Obj(d, "seat");
            // Without an attach array, SeatAttach and SeatFacing both keep their prior values,
            // even when facesTowards is present.
            if (seat != null && Get(seat, "attach") is List<object>)
            {
                p.SeatAttach = Vec(Get(seat, "attach"));
                p.SeatFacing = AxisDir.Parse(MiniJson.Str(seat, "facesTowards", null));
            }

            Dictionary<string, object> wear = Obj(d, "wear");
            if (wear != null)
                p.Wear = new WearInfo
                {
                    MaterialType = MiniJson.Str(wear, "materialType", ""),
                    MaxSupport = F(wear, "maxSupport"),
                    MinSupport = F(wear, "minSupport"),
                    VerticalLoss = F(wear, "verticalLoss"),
                    HorizontalLoss = F(wear, "horizontalLoss"),
                    Health = F(wear, "health"),
                    GivesSupport = MiniJson.Bool(wear, "givesSupport", false),
                    NeedsSupport = MiniJson.Bool(wear, "needsSupport", false),
                    RainWear = MiniJson.Bool(wear, "rainWear", false),
                    Burnable = MiniJson.Bool(wear, "burnable", false),
                    MinToolTier = (int)MiniJson.Num(wear, "minToolTier", 0)
                };
            Dictionary<string, object> comfort = Obj(d, "comfort");
            if (comfort != null)
            {
                p.Comfort = (int)MiniJson.Num(comfort, "value", 0);
                // A comfort block without a group gets "None". Without the block, Comfort and
                // ComfortGroup are not touched.
                p.ComfortGroup = MiniJson.Str(comfort, "group", "None");
            }

            Dictionary<string, object> light = Obj(d, "light");
            if (light != null) p.LightRange = F(light, "range");
            Dictionary<string, object> station = Obj(d, "station");
            if (station != null) p.StationName = MiniJson.Str(station, "name", null);
            Dictionary<string, object> container = Obj(d, "container");
            // A missing width or height inside a present container block becomes 0.
            if (container != null)
            {
                p.ContainerWidth = (int)MiniJson.Num(container, "width", 0);
                p.ContainerHeight = (int)MiniJson.Num(container, "height", 0);
            }
            return p;
        }

        /// <summary>
        /// The ordinal comparer is case-sensitive, so "Wood" and "wood" are separate pieces.
        /// </summary>
        readonly Dictionary<string, PieceInfo> _byName = new Dictionary<string, PieceInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Holds accepted pieces in the order they appear in the array. It always has the same
        /// members as _byName.
        /// </summary>
        readonly List<PieceInfo> _all = new List<PieceInfo>();
    }
}
