using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // part 3 (xplan 53): the village's annex kinds.
    public static class AnnexKinds53_3
    {
        public const string Stall = "stall";
        public static readonly string[] All = new[] { Stall };
    }

    // P-VAMP-81: one whole-building site: the library building key plus the footprint.
    public sealed class AnnexSite53_3
    {
        public string Plot = "";
        public string Role = "house";
        // A library building key: "kit:<name>" or "core:<archetype>".
        public string Key = "";
        public float X, Z, Yaw, W = 2f, D = 2f, Level;
        public Obb2 Box() { return Obb2.Of(new PieceVec(X, 0, Z), W, D, Yaw, false); }
    }

    // P-VAMP-81: the state grammar. Built "plot:stall,…"; Current "plot:stall" or "".
    public sealed class AnnexState53_3
    {
        public readonly List<string> Built = new List<string>();
        public string Current = "";
        public int LastDay = -1;
        public int PiecesDone;
        public int Count { get { return Built.Count; } }
        public bool Building { get { return !string.IsNullOrEmpty(Current); } }

        // Whether the plot already has an annex, built or being built.
        public bool Has(string plot)
        {
            // Matching on plot + ":" keeps plot "a" from matching "ab:stall".
            return Built.Any(b => b.StartsWith(plot + ":", StringComparison.Ordinal))
                || (Building && Current.StartsWith(plot + ":", StringComparison.Ordinal));
        }
        public string BuiltText { get { return string.Join(",", Built); } }
        public static List<string> ParseBuilt(string s)
        {
            return string.IsNullOrEmpty(s)
                ? new List<string>()
                : s.Split(',').Where(x => x.Contains(":")).ToList();
        }
        // Splits 'plot:kind'; true only when the kind is a known annex kind.
        public static bool Split(string entry, out string plot, out string kind)
        {
            plot = ""; kind = "";
            if (string.IsNullOrEmpty(entry)) return false;
            // LastIndexOf lets a plot name contain ':'. An empty plot or an empty kind fails. For
            // an unknown kind, plot and kind are still filled even though it returns false.
            int c = entry.LastIndexOf(':');
            if (c <= 0 || c >= entry.Length - 1) return false;
            plot = entry.Substring(0, c);
            kind = entry.Substring(c + 1);
            return Array.IndexOf(AnnexKinds53_3.All, kind) >= 0;
        }
    }

    // P-VAMP-82: announces a finished annex. A handler's error is swallowed.
    public static class AnnexEvents53_3
    {
        public static event Action<string, string, string> Built;
        public static void RaiseBuilt(string site, string plot, string kind)
        {
            // Invoking the event runs handlers in turn. A throwing handler is caught here, but the
            // handlers after it are not called.
            try { if (Built != null) Built(site, plot, kind); }
            catch (Exception) { }
        }
    }

    // The work spot props and the whole-building stall annexes: layout, site
    // choice, clearance checks and realisation.
    public static class Annexes53_3
    {
        public const string LayoutName = "village-annexes";
        public const string PropPrefix = "workspot ";
        public const float Spacing = 10f;
        public const float Gap = 1f;
        public const float Clearance = 0.5f;

        // The prop name of a labour kind: 'workspot <kind>'. A NAME, not an id.
        public static string PropPart(string workKind) { return PropPrefix + workKind; }

        public static IEnumerable<string> Parts()
        {
            // The order of WorkKinds53_3.All fixes each item's row index.
            foreach (var k in WorkKinds53_3.All) yield return PropPart(k);
        }

        // The work spot props as one layout file: item i's frame is at
        // x = i × Spacing, z 0.
        public static LayoutFile47 Layout(Catalogue cat)
        {
            var file = new LayoutFile47 { Name = LayoutName, Kind = "addition", Biome = "", Ground = "any" };
            int i = 0;
            foreach (var part in Parts())
            {
                var k = new Kit(cat, null);
                // Props has no fallback, so a work kind missing from Props throws
                // KeyNotFoundException.
                k.Prop(Props[part.Substring(PropPrefix.Length)], PieceVec.Zero, 0f, "furniture");
                KitExt51P.AppendTurned(k.Result, file, new PieceVec(i * Spacing, 0, 0), 0, part,
                    null);
                i++;
            }
            file.Markers.RemoveAll(m => true);
            float reach = 0f;
            foreach (var p in file.Pieces)
                reach = Math.Max(reach, (float)Math.Sqrt(p.Pos[0] * p.Pos[0] + p.Pos[2] * p.Pos[2]));
            // The radius is the farthest piece's horizontal distance plus 3, rounded up. For
            // example, 30.4 m gives 34.
            file.Radius = (float)Math.Ceiling(reach + 3f);
            file.Notes.Add("P-VAMP-53 part 3: the work spot props (part 'workspot <kind>'); P-VAMP-81: the kit annex sheds are gone (annexes are whole buildings). " +
                "Item i's frame is at x = i × " + F(Spacing) + " m, z 0. " +
                "The game reads the pieces from here and builds them at run time; it needs no piece catalogue.");
            return file;
        }

        // One item's pieces, with its row offset subtracted.
        public static List<LayoutPiece47> Pieces(LayoutFile47 annexes, string part)
        {
            if (annexes == null) return new List<LayoutPiece47>();
            var home = new List<string>();
            // The row index is the order in which each part first appears among the pieces. It
            // matches Layout's x = i × Spacing only while that order is the append order.
            foreach (var p in annexes.Pieces) if (!home.Contains(p.Part)) home.Add(p.Part);
            int idx = home.IndexOf(part);
            if (idx < 0) return new List<LayoutPiece47>();
            // For example, the third part (idx 2) is shifted back by 20 m.
            float ox = idx * Spacing;
            return annexes.Pieces
                .Where(p => p.Part == part)
                .Select(p => new LayoutPiece47
                {
                    Prefab = p.Prefab,
                    Pos = new[] { p.Pos[0] - ox, p.Pos[1], p.Pos[2] },
                    Rot = p.Rot, Scale = p.Scale, Part = p.Part,
                }).ToList();
        }

        // Work kind → prop prefab, in their home order.
        public static readonly Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "lumber", "wood_core_stack" },
            { "hunt", "fire_pit" },
            { "fish", "piece_bench01" },
            { "mine", "stone_pile" },
        };

        // The next site, picked by the seed among the plots without an annex;
        // null when there is none or the cap is reached.
        public static string Next(IList<AnnexSite53_3> sites, AnnexState53_3 state, int seed, int cap, out AnnexSite53_3 site)
        {
            site = null;
            // A null list or state, or a count at or above cap, yields no site.
            if (sites == null || state == null || state.Count >= cap) return null;
            var free = sites.Where(x => !state.Has(x.Plot)).ToList();
            if (free.Count == 0) return null;
            int n = state.Count;
            // The pick depends only on seed, the built count and the free list's order. The same
            // inputs always give the same site, and each new annex raises n, so the hash changes.
            site = free[(int)(Hash(seed, n, 1) % (uint)free.Count)];
            return AnnexKinds53_3.Stall;
        }

        // Whether a new annex is due: nothing being built and enough days since the last.
        public static bool Due(AnnexState53_3 s, int day, int daysPer)
        {
            // LastDay starts at -1, so nothing is due until LastDay is set. daysPer below 1 counts
            // as 1.
            return s != null && !s.Building && s.LastDay >= 0 && day - s.LastDay >= Math.Max(1, daysPer);
        }

        // part 4 (xplan 54) Realise a whole-building stall at its site: the building record's pieces,
        // turned and placed at (X,Level,Z)+Yaw; a key without a record realises nothing.
        public static List<RealPiece51R> Realise(AnnexSite53_3 s, IBlueprintSource51R designs)
        {
            var outP = new List<RealPiece51R>();
            var w = designs as WholeBuildingSource81;
            IWholeBuildings81 lib = w == null ? null : w.Library;
            var info = lib == null ? null : lib.Get(s?.Key);
            var file = lib == null ? null : lib.Load(s?.Key);
            // A null site passes a null key. Both the record and the file must be found.
            if (info == null || file == null) return outP;          // no record → realise NOTHING
            var de = info.Design;
            float yaw = Placement81.Yaw(de, s.Yaw);
            // Subtracting the turned design centre puts that centre on the site's X,Z.
            PieceVec bias = new PieceVec(s.X, 0, s.Z) - KitMath.Rot(new PieceVec(de.CentreX, 0, de.CentreZ), yaw);
            float floorY = VillageGround98.PadY(de.BaseY);
            // qL·pc.Rot applies the piece's own rotation first, then the site's turn.
            var qL = Q47.Yaw(yaw);  // the site's turn
            foreach (var pc in file.Pieces)
            {
                // Pieces without a prefab name are skipped.
                if (string.IsNullOrEmpty(pc.Name)) continue;
                var rot = KitMath.Rot(new PieceVec(pc.PosX, 0f, pc.PosZ), yaw);
                // Y subtracts the pad height of the design base, so a piece at base height lands
                // at s.Level.
                outP.Add(new RealPiece51R
                {
                    Prefab = pc.Name,
                    X = bias.X + rot.X,
                    Y = s.Level + pc.PosY - floorY,
                    Z = bias.Z + rot.Z,
                    Rot = qL.Mul(pc.Rot).Normalized(),
                    Scale = Blueprint47.UniformScale(pc),
                });
            }
            return outP;
        }
        // P-VAMP-81: a whole-building site must sit on its own plot's levelled pad and must not touch a neighbouring pad, a
        // street, another house or a light. Returns null when clear, else the reason.
        public static string Blocked(AnnexSite53_3 s, LayoutFile47 village)
        {
            if (village == null) return "no village layout";
            var box = s.Box();
            // Each half extent grows by 0.5, so neighbours must keep 0.5 m away on every side.
            var clear = Grow(box, 0.5f);
            bool inOwn = false;
            foreach (var m in village.Markers)
            {
                if (m.Type == "flatten")
                {
                    var mf = BpHouse51R.Fields(m.Data);
                    string mp; mf.TryGetValue("part", out mp);
                    var padOb = PadBox(m, mf);
                    if (!padOb.HasValue) continue;
                    // An own-plot pad counts only if the site lies wholly inside it. A partly
                    // covered own pad is neither a fit nor a clash. Any one fitting pad is enough.
                    if (mp == s.Plot)
                    {
                        if (!Inside(box, padOb.Value)) continue;   // all 4 corners inside
                        inOwn = true;
                        continue;
                    }
                    // Pads of other plots are tested with the grown box. A pad with no part name
                    // gives "touches the pad of " with nothing after it.
                    if (clear.Overlaps(padOb.Value)) return "touches the pad of " + mp;
                    continue;
                }
                if (m.Type == "street")
                {
                    var sf = BpHouse51R.Fields(m.Data);
                    string st;
                    if (!sf.TryGetValue("to", out st)) continue;
                    var tp = st.Split(',');
                    float sx, sz;
                    if (tp.Length != 2 || !float.TryParse(tp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out sx)
                        || !float.TryParse(tp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sz)) continue;
                    float sw; string swS; float swV;
                    // A street width that is missing or unreadable defaults to 3 m.
                    sw = sf.TryGetValue("w", out swS) && float.TryParse(swS, NumberStyles.Float, CultureInfo.InvariantCulture, out swV) ? swV : 3f;
                    var st2 = new Street51 { From = new PieceVec(m.Pos[0], 0, m.Pos[2]), To = new PieceVec(sx, 0, sz), Width = sw };
                    // Streets shorter than 1 cm are ignored.
                    if (st2.Length >= 0.01f && clear.Overlaps(VillagePlanner.StreetBox(st2, 0f))) return "touches a street";
                    continue;
                }
                if (m.Type == "bp-house")
                {
                    var house = BpHouse51R.Read(m, null);
                    // Houses on the site's own plot never block it.
                    if (house == null || house.Plot == s.Plot) continue;
                    if (clear.Overlaps(Obb2.Of(new PieceVec(house.X, 0, house.Z), house.W, house.D, house.Yaw, false)))
                        return "touches " + house.Plot;
                }
            }
            // This is checked only after all markers, so any touching reason is reported first.
            if (!inOwn) return "not wholly on its plot's levelled pad";
            // Lights are tested as 0.6 m unturned squares, and only after the pad test passes.
            foreach (var c in village.Pieces)
                if (c.Part == "lights" && clear.Overlaps(Obb2.Of(new PieceVec(c.Pos[0], 0, c.Pos[2]), 0.6f, 0.6f, 0, false)))
                    return "touches a light";
            return null;
        }

        // A flatten marker's pad rectangle: the shape decides width/depth; unparseable w/d/r fall back to defaults.
        private static Obb2? PadBox(LayoutMarker47 mk, Dictionary<string, string> kv)
        {
            float G(string k, float def)
            {
                string v; float r;
                return kv.TryGetValue(k, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def;
            }
            string shape; kv.TryGetValue("shape", out shape);
            var c = new PieceVec(mk.Pos[0], 0, mk.Pos[2]);
            // Yaw is taken from Rot[1] when present, otherwise 0.
            float yaw = mk.Rot != null && mk.Rot.Length > 1 ? mk.Rot[1] : 0f;
            if (shape == "rect")
                return Obb2.Of(c, G("w", 2f), G("d", 2f), yaw, false);
            float r2 = G("r", 1f);
            // "square" is a turned square of side 2r. Any other or missing shape is an unturned
            // square of side 2r. For example, r = 1.5 gives 3 m.
            return shape == "square" ? Obb2.Of(c, 2f * r2, 2f * r2, yaw, false)
                                     : Obb2.Of(c, 2f * r2, 2f * r2, 0, false);
        }
        /// <summary>
        /// Obb2 is a value type, so this grows a copy and the caller's box is unchanged.
        /// </summary>
        private static Obb2 Grow(Obb2 b, float d) { b.Hw += d; b.Hd += d; return b; }
        // Whether all four corners of a lie inside b (1 mm tolerance).
        internal static bool Inside(Obb2 a, Obb2 b)
        {
            foreach (float su in new[] { -1f, 1f })
                foreach (float sv in new[] { -1f, 1f })
                {
                    // Each corner is the centre ± Hw along U ± Hd along V. It is inside b when its
                    // projections on b's axes stay within b's half extents.
                    float cx = a.Cx + su * a.Hw * a.Ux + sv * a.Hd * a.Vx;
                    float cz = a.Cz + su * a.Hw * a.Uz + sv * a.Hd * a.Vz;
                    float dx = cx - b.Cx, dz = cz - b.Cz;
                    if (Math.Abs(dx * b.Ux + dz * b.Uz) > b.Hw + 0.001f ||
                        Math.Abs(dx * b.Vx + dz * b.Vz) > b.Hd + 0.001f) return false;
                }
            return true;
        }
        internal static uint Hash(int seed, int n, int salt)
        {
            unchecked
            {
                // FNV-1a constants with an extra h >> 15 mix per value. unchecked lets the
                // multiply wrap.
                uint h = 2166136261;
                foreach (int v in new[] { seed, n, salt }) { h ^= (uint)v; h *= 16777619; h ^= h >> 15; }
                return h;
            }
        }
        private static float R2(float v) { return (float)Math.Round(v, 2); }
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
