using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Logic.Village58
{
    /// <summary>
    /// P-VAMP-58 life part 5: the Swamp's village life stands on the place's own walkway decks.
    /// The decks are the floor tiles of the centre crossing and of the walkways: the life items sit on the planks along the deck edges,
    /// each leaving a clear walking width beside it on its deck, and each gets a hold-mode pad that records its deck and that width.
    /// Pure file math: no placements, heights, carry or prefab instances.
    /// </summary>
    public static class DeckLife58_life
    {
        public const string PartPrefix = "anchor-deck58#";
        public const string Lantern = "deck-lantern";
        public const string Bench = "deck-bench";
        public const string Barrels = "deck-barrels";
        public const string Rack = "deck-rack";
        public const string Crates = "deck-crates";
        public static readonly string[] Kinds = { Lantern, Bench, Barrels, Rack, Crates };
        public const string WalkKey = "walk";
        public const float DefaultWalkWidth = 2.0f;
        public const float MinWalkWidth = 2.0f;
        public const float MaxWalkWidth = 4.0f;
        public const float Inset = .1f;     // the items' offset from the deck's edge
        public const float Gap = 1.0f;      // item to item
        public const float Step = .5f;      // along-walkway step of the item slots
        public const float PieceKeep = 1.5f;    // walking keep-clear around a structure's footprint
        public const float JunctionKeep = 1.5f; // keep-clear around the junction of two decks
        public const float MarkerKeep = 2f;
        public const float PlotKeep = 1f;
        public const float DoorPath = 3f;       // plot door to street mouth
        public const float StripDepth = .9f;    // the depth of the edge strip sampled for open deck edge

        /// <summary>A Swamp settlement (kind SwampSettlement, biome swamp): its walkway decks hold the life.</summary>
        public static bool Fills(SettlementDef51R d) { return d != null && d.Kind == VillageKind51.SwampSettlement && d.Biome == VillageBiome51.Swamp; }
        /// <summary>Whether a part is an anchor deck life piece.</summary>
        public static bool IsDeckPart(string part) { return part != null && part.StartsWith(PartPrefix, StringComparison.Ordinal); }
        /// <summary>The item's part name: the anchor prefix "anchor-deck58#" + item number + " " + kind.</summary>
        public static string PartOf(int no, string kind) { return PartPrefix + no.ToString(CultureInfo.InvariantCulture) + " " + kind; }
        public static bool IsDeckKind(string kind) { return Array.IndexOf(Kinds, kind) >= 0; }
        /// <summary>Clamp a walkway width to the admitted range (default on bad).</summary>
        public static float ClampWalkWidth(float w) { return float.IsNaN(w) ? DefaultWalkWidth : Math.Max(MinWalkWidth, Math.Min(MaxWalkWidth, w)); }

        /// <summary>One place's decks, read from the one file.</summary>
        public sealed class Deck
        {
            public string Part = "";
            public KitRect Rect;
            public float Top;       // the highest tile top: what an item pad stands on
            public int Tiles;
            public bool Centre;
            public float Across { get { return Math.Min(Rect.Width, Rect.Depth); } }
            /// <summary>
            /// A square deck counts as running along X.
            /// </summary>
            public bool AlongX { get { return Rect.Width >= Rect.Depth; } }
        }

        /// <summary>One wall line of one deck: Line is the one coordinate, Sign the inward side (+1 into the plank from the line), T0..T1 the run.</summary>
        private sealed class Edge
        {
            public Deck Deck;
            public bool AlongX;     // the line runs along world X (north/south edges)
            public float Line, Sign, T0, T1;
            public int Group;       // a walkway's two edges share one group; each centre edge has its own
            public Side Facing { get { return AlongX ? (Sign > 0f ? Side.PlusZ : Side.MinusZ) : (Sign > 0f ? Side.PlusX : Side.MinusX); } }
            public float Yaw { get { return KitMath.YawOfForward(KitMath.Normal(Facing)); } }
            /// <summary>The world point at along t, a in from the wall.</summary>
            public PieceVec At(float t, float a) { return AlongX ? new PieceVec(t, 0f, Line + Sign * a) : new PieceVec(Line + Sign * a, 0f, t); }
            /// <summary>A span of this edge: [t0..t1] along, [a0..a1] in from the wall.</summary>
            public KitRect Box(float t0, float t1, float a0, float a1)
            {
                var a = At(t0, a0); var b = At(t1, a1);
                return new KitRect(a.X, a.Z, b.X, b.Z);
            }
        }
        /// <summary>The place's decks: the floor tiles of the centre and of the walk# parts, one deck per part, the centre first.</summary>
        public static List<Deck> Decks(LayoutFile47 l, Catalogue cat)
        {
            var list = new List<Deck>();
            if (l == null || cat == null) return list;
            foreach (var g in l.Pieces.Where(p => p.Prefab == "wood_floor" && (p.Part == "centre" || (p.Part ?? "").StartsWith("walk#", StringComparison.Ordinal))).GroupBy(p => p.Part))
            {
                var box = KitMath.SnapBox(cat.Get("wood_floor"));
                float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue, top = float.MinValue;
                int tiles = 0;
                foreach (var p in g)
                {
                    // A missing or short rotation is read as yaw 0.
                    float yaw = p.Rot != null && p.Rot.Length > 1 ? p.Rot[1] : 0f;
                    for (int c = 0; c < 4; c++)
                    {
                        // Bit 0 of c picks the box's min or max X, bit 1 its min or max Z, giving
                        // the four corners of the tile rotated by its yaw.
                        var co = KitMath.Rot(new PieceVec((c & 1) == 0 ? box.Min.X : box.Max.X, 0f, (c & 2) == 0 ? box.Min.Z : box.Max.Z), yaw);
                        x0 = Math.Min(x0, p.Pos[0] + co.X); x1 = Math.Max(x1, p.Pos[0] + co.X);
                        z0 = Math.Min(z0, p.Pos[2] + co.Z); z1 = Math.Max(z1, p.Pos[2] + co.Z);
                    }
                    top = Math.Max(top, p.Pos[1] + cat.Get("wood_floor").Bounds.Max.Y);
                    tiles++;
                }
                list.Add(new Deck { Part = g.Key, Rect = new KitRect(R2(x0), R2(z0), R2(x1), R2(z1)), Top = top, Tiles = tiles, Centre = g.Key == "centre" });
            }
            // Shorter part names sort first so walk#2 comes before walk#10.
            return list.OrderBy(d => d.Centre ? 0 : 1).ThenBy(d => d.Part.Length).ThenBy(d => d.Part, StringComparer.Ordinal).ToList();
        }
        /// <summary>Each deck's wall lines: a walkway's two long edges form one group, the centre's four edges one group each.</summary>
        private static List<Edge> Edges(List<Deck> decks)
        {
            var list = new List<Edge>();
            int group = 0;
            foreach (var d in decks)
            {
                var r = d.Rect;
                if (d.Centre)
                {
                    // Each centre edge gets its own group; Sign points from the wall line into the
                    // deck.
                    list.Add(new Edge { Deck = d, AlongX = true, Line = r.Z0, Sign = 1f, T0 = r.X0, T1 = r.X1, Group = group++ });
                    list.Add(new Edge { Deck = d, AlongX = true, Line = r.Z1, Sign = -1f, T0 = r.X0, T1 = r.X1, Group = group++ });
                    list.Add(new Edge { Deck = d, AlongX = false, Line = r.X0, Sign = 1f, T0 = r.Z0, T1 = r.Z1, Group = group++ });
                    list.Add(new Edge { Deck = d, AlongX = false, Line = r.X1, Sign = -1f, T0 = r.Z0, T1 = r.Z1, Group = group++ });
                }
                else if (d.AlongX)
                {
                    // Both long edges of a walkway share one group; the counter advances only
                    // after the second.
                    list.Add(new Edge { Deck = d, AlongX = true, Line = r.Z0, Sign = 1f, T0 = r.X0, T1 = r.X1, Group = group });
                    list.Add(new Edge { Deck = d, AlongX = true, Line = r.Z1, Sign = -1f, T0 = r.X0, T1 = r.X1, Group = group++ });
                }
                else
                {
                    list.Add(new Edge { Deck = d, AlongX = false, Line = r.X0, Sign = 1f, T0 = r.Z0, T1 = r.Z1, Group = group });
                    list.Add(new Edge { Deck = d, AlongX = false, Line = r.X1, Sign = -1f, T0 = r.Z0, T1 = r.Z1, Group = group++ });
                }
            }
            return list;
        }
        /// <summary>The village file's things that stand clear beside the walkways (the other pieces, the deck junctions, the markers, the plots), as ground footprints.</summary>
        public static List<Obb2> KeepClear(VillagePlan51 plan, LayoutFile47 l, Catalogue cat, List<Deck> decks)
        {
            var keep = new List<Obb2>();
            var deckPieces = new HashSet<LayoutPiece47>();
            foreach (var p in l.Pieces)
                if (p.Prefab == "wood_floor" && decks.Any(d => d.Part == p.Part)) deckPieces.Add(p);
            foreach (var p in l.Pieces)
            {
                PieceInfo info;
                if (deckPieces.Contains(p) || !cat.TryGet(p.Prefab, out info) || !info.HasBounds) continue;
                var b = KitMath.FullBox(info);
                float yaw = p.Rot != null && p.Rot.Length > 1 ? p.Rot[1] : 0f;
                var c = new PieceVec(p.Pos[0], 0f, p.Pos[2]) + KitMath.Rot(new PieceVec((b.Min.X + b.Max.X) / 2f, 0f, (b.Min.Z + b.Max.Z) / 2f), yaw);
                float wx = b.Max.X - b.Min.X, wz = b.Max.Z - b.Min.Z, top = p.Pos[1] + b.Max.Y;
                var fp = Obb2.Of(c, wx, wz, yaw);
                foreach (var d in decks)
                    if (fp.Overlaps(Obb2.Of(new PieceVec(d.Rect.CentreX, 0f, d.Rect.CentreZ), d.Rect.Width + 1f, d.Rect.Depth + 1f, 0f)) && !(wx <= .5f && wz <= .5f && top <= d.Top + .05f))
                    { keep.Add(Obb2.Of(c, wx + 2f * PieceKeep, wz + 2f * PieceKeep, yaw)); break; }
            }
            // where two decks meet, the junction is kept clear
            for (int i = 0; i < decks.Count; i++)
                for (int j = i + 1; j < decks.Count; j++)
                {
                    // Decks are grown 5 cm so tiles that merely touch still count as meeting;
                    // their shared strip is then grown by JunctionKeep.
                    var a = decks[i].Rect.Grow(0.05f);
                    var b = decks[j].Rect.Grow(0.05f);
                    if (a.Overlaps(b, 0f))
                    {
                        var x = new KitRect(Math.Max(a.X0, b.X0), Math.Max(a.Z0, b.Z0), Math.Min(a.X1, b.X1), Math.Min(a.Z1, b.Z1)).Grow(JunctionKeep);
                        keep.Add(Obb2.Of(new PieceVec(x.CentreX, 0f, x.CentreZ), x.Width, x.Depth, 0f));
                    }
                }
            // the file's markers keep a square clear around their point
            foreach (var m in l.Markers)
                if (m.Pos != null && m.Pos.Length >= 3 && (m.Type == "home" || m.Type == "work-spot" || m.Type == "spawn" || m.Type == "chest" || m.Type == "heart" || m.Type == "board" || m.Type == "trader" || m.Type == "seer" || m.Type == "totem" || m.Type == "stone-marker" || m.Type == "stair-base" || m.Type == "stair-top"))
                    keep.Add(Obb2.Of(new PieceVec(m.Pos[0], 0, m.Pos[2]), 2f * MarkerKeep, 2f * MarkerKeep, 0f));
            // each plot and the path from its door to the street
            foreach (var p in plan.Plots)
            {
                keep.Add(Obb2.Of(p.Centre, p.Width + 2f * PlotKeep, p.Depth + 2f * PlotKeep, p.Yaw));
                var path = new PieceVec(p.Door.X, 0f, p.Door.Z);
                var street = new PieceVec(p.StreetPoint.X, 0f, p.StreetPoint.Z);
                float len = KitMath.Flat(street - path).Length;
                // The door path is a 3 m wide strip running 1.5 m past both the door and the
                // street point; a door within 1 cm of its street point adds no path.
                if (len > .01f) keep.Add(Obb2.Of((path + street) * .5f, DoorPath, len + DoorPath, KitMath.YawOfForward(KitMath.Unit(KitMath.Flat(street - path)))));
            }
            return keep;
        }
        /// <summary>A rect as an unrotated ground footprint.</summary>
        private static Obb2 O(KitRect r) { return Obb2.Of(new PieceVec(r.CentreX, 0f, r.CentreZ), r.Width, r.Depth, 0f); }
        /// <summary>Build ONE deck item into the kit at (at, yaw) - the fill and the template footprints both use this.</summary>
        public static List<PlacedPiece> BuildItem(Kit k, string kind, PieceVec at, float yaw)
        {
            switch (kind)
            {
                case Lantern: return KitExt58_life.DeckLantern58(k, at, VillageLayout51.LightOf(VillageBiome51.Swamp));
                case Bench: return KitExt58_life.DeckBench58(k, at, yaw);
                case Barrels: return KitExt58_life.DeckBarrels58(k, at, yaw);
                case Rack: return KitExt58_life.DeckRack58(k, at, yaw);
                case Crates: return KitExt58_life.DeckCrate58(k, at, yaw);
                default: throw new ArgumentException("deck life: unknown kind " + kind);
            }
        }

        /// <summary>The whole life file, fed the plan + the board layout + the prefab catalogue.</summary>
        public static LifePlan56_2 Plan(VillagePlan51 plan, LayoutFile47 l, Catalogue cat)
        {
            var lp = new LifePlan56_2();
            var decks = Decks(l, cat);
            if (decks.Count == 0) { lp.Why = "no decks"; return lp; }
            var keep = KeepClear(plan, l, cat, decks);
            // wall lines of decks too narrow to leave a walk beside the edge strip are not edges
            var edges = Edges(decks).Where(e => e.Deck.Across - Inset - StripDepth >= MinWalkWidth).ToList();
            var groups = edges.GroupBy(e => e.Group).OrderBy(g => g.Key).ToList();
            // the open edge samples, per group, one a step along the edge
            var open = new Dictionary<int, bool[]>();
            int openSamples = 0;
            foreach (var g in groups)
            {
                var e0 = g.First();
                // Samples are taken every 0.5 m from the group's first edge: a 7.3 m run gives 14
                // samples centred at 0.25, 0.75 and so on; the floor and Math.Max keep a short or
                // inverted run at zero samples.
                int n = Math.Max(0, (int)Math.Floor((e0.T1 - e0.T0) / Step));
                var row = new bool[n];
                for (int c = 0; c < n; c++)
                {
                    float t = e0.T0 + (c + .5f) * Step;
                    foreach (var e in g)
                    {
                        var probe = O(e.Box(t - Step / 2f, t + Step / 2f, Inset, StripDepth));
                        // A sample is open if the strip of any edge in its group is clear, so a
                        // walkway counts each step once even when both sides are free.
                        if (!keep.Any(z => z.Overlaps(probe))) { row[c] = true; break; }
                    }
                    if (row[c]) openSamples++;
                }
                open[g.Key] = row;
            }
            // Each sample stands for one Step of edge, so 14 open samples report 7 m.
            lp.OpenCells = (int)Math.Round(openSamples * Step);
            if (openSamples == 0) { lp.Why = "no open deck edge"; return lp; }
            var kit = new Kit(cat);
            var rng = new Rng51(VillagePlanner.Mix(plan.Request.Seed, 5801, (int)plan.Request.Kind));
            var placed = new List<KeyValuePair<Edge, KitRect>>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var templates = new Dictionary<string, KitRect>(StringComparer.Ordinal); // yaw-rotated item footprint for a kind
            Func<string, float, KitRect> tpl = (kind, yaw) =>
            {
                string key = kind + "|" + yaw.ToString("0", CultureInfo.InvariantCulture);
                KitRect r;
                // Templates are built in a throwaway kit so measuring a footprint never adds
                // pieces to the real one; the key rounds yaw to whole degrees.
                if (!templates.TryGetValue(key, out r)) templates[key] = r = KitExt56_2.Box(DeckLife58_life.BuildItem(new Kit(cat), kind, new PieceVec(0, 0, 0), yaw));
                return r;
            };
            bool full = false;
            float share = 0f;
            int layoutNo = 1, inLayout = 0;
            // round-robin over Kinds, one of each kind a pass, until nothing more fits
            for (int pass = 0; pass < 50 && !full; pass++)
            {
                bool any = false;
                foreach (var kind in Kinds) if (Try(kind)) any = true;
                if (!any) break;
            }
            // Full with half the edge used means the share stop; full short of it means the piece
            // budget stopped it.
            lp.Why = full ? (share >= 0.5f ? "planned share reached" : "piece budget reached") : "no more room";

            // local: tries to put one more of this kind on the best free slot along the edges
            bool Try(string kind)
            {
                if (full) return false;
                int have;
                counts.TryGetValue(kind, out have);
                if (have >= Cap(kind)) return false;
                // every free slot along the edges, scored by its distance to the items already placed
                float bestScore = float.MaxValue;
                Edge bestE = null;
                KitRect bestR = default(KitRect);
                foreach (var e in edges)
                {
                    bool togo = e.AlongX;               // the local frame along the edge: x along it
                    var tpl0 = tpl(kind, e.Yaw);
                    float alongW = togo ? tpl0.Width : tpl0.Depth;
                    float outW = togo ? tpl0.Depth : tpl0.Width;
                    // An edge is skipped for this kind when the item would leave under the minimum
                    // walk, or would all but span the deck: a 0.8 m deep item on a 3.0 m deck
                    // leaves 3.0 - 0.1 - 0.8 = 2.1 m.
                    if (Inset + outW > e.Deck.Across - 0.5f || e.Deck.Across - Inset - outW < MinWalkWidth) continue;   // no walk left
                    float ta0 = e.T0 + Inset + alongW / 2f, ta1 = e.T1 - Inset - alongW / 2f;
                    // The small tolerance keeps the last slot despite float drift from stepping by
                    // 0.5.
                    for (float t = ta0; t <= ta1 + .001f; t += Step)
                    {
                        var box = e.Box(t - alongW / 2f, t + alongW / 2f, Inset, Inset + outW);
                        var probe = O(box);
                        if (keep.Any(z => z.Overlaps(probe))) continue;                 // inside the keep-clear
                        bool crowded = false;
                        float gap = 1000f;
                        foreach (var q in placed)
                        {
                            if (q.Value.Overlaps(box.Grow(Gap), 0f)) { crowded = true; break; }
                            // On a walkway, no two items on the same deck may share an
                            // along-range, even on opposite edges, so the walk is never narrowed
                            // from both sides at one spot; the centre deck is exempt and relies
                            // only on the grown-box test above.
                            if (!e.Deck.Centre && q.Key.Deck == e.Deck)
                            {
                                float qa = e.AlongX ? q.Value.X0 : q.Value.Z0, qb = e.AlongX ? q.Value.X1 : q.Value.Z1;
                                if (qb + Gap > t - alongW / 2f && qa - Gap < t + alongW / 2f) { crowded = true; break; }
                            }
                            // With nothing placed yet, gap stays 1000, so every free slot scores
                            // the same apart from jitter.
                            gap = Math.Min(gap, (float)Math.Sqrt((q.Value.CentreX - box.CentreX) * (q.Value.CentreX - box.CentreX) + (q.Value.CentreZ - box.CentreZ) * (q.Value.CentreZ - box.CentreZ)));
                        }
                        if (crowded) continue;
                        // Nearer neighbours score worse, so each new item goes to the slot
                        // farthest from those already placed; capping at 30 m lets the seeded
                        // jitter of up to 0.5 decide among far slots, and the rng is drawn once
                        // per candidate, so the loop order is part of what the seed reproduces.
                        float score = -Math.Min(gap, 30f) + (float)rng.NextDouble() * .5f;  // spread out, small seeded shuffle
                        if (score < bestScore) { bestScore = score; bestE = e; bestR = box; }
                    }
                }
                if (bestE == null) return false;                   // nothing fits any open edge
                int no = lp.Items.Count + 1;
                // the item's pieces must fit the layout's piece budget
                var it0 = tpl(kind, bestE.Yaw);
                // The template was built at the origin, so subtracting its centre lands the real
                // item's footprint centred on the chosen slot, standing on the deck top.
                var at = new PieceVec(bestR.CentreX - it0.CentreX, bestE.Deck.Top, bestR.CentreZ - it0.CentreZ);
                kit.Part = DeckLife58_life.PartOf(no, kind);
                int before = kit.Result.Pieces.Count;
                var inkit = DeckLife58_life.BuildItem(kit, kind, at, bestE.Yaw);
                // When the budget refuses the item, its pieces are cut back out of the kit, so the
                // kit only ever holds accepted items, and the whole fill stops.
                if (!LifeSplit58_life.Fits(ref layoutNo, ref inLayout, inkit.Count)) { kit.Result.Pieces.RemoveRange(before, kit.Result.Pieces.Count - before); full = true; return false; }
                var box2 = KitExt56_2.Box(inkit);
                float outer = bestE.AlongX ? box2.Depth : box2.Width;
                // The walk written to the pad is measured from the item's actual built box, not
                // from the template, rounded to 2 decimals.
                float clear = VillagePlanner.Round2(bestE.Deck.Across - Inset - outer);
                // the open samples the item covers, with a gap either side, count towards its share
                var row = open[bestE.Group];
                // Samples within the item's along-range plus Gap on each side are struck off and
                // counted once, so Share is the fraction of open edge the item uses up: covering 4
                // of 20 open samples gives 0.2.
                float loT = (bestE.AlongX ? box2.X0 : box2.Z0) - Gap, hiT = (bestE.AlongX ? box2.X1 : box2.Z1) + Gap;
                int gone = 0;
                for (int c = 0; c < row.Length; c++)
                {
                    float t = bestE.T0 + (c + .5f) * Step;
                    if (t >= loT && t <= hiT && row[c]) { row[c] = false; gone++; }
                }
                var item = new LifeItem56_2
                {
                    No = no,
                    Kind = kind,
                    Box = box2,
                    Front = bestE.Facing,
                    Turned = !bestE.AlongX,
                    Level = 0f,
                    Layout = layoutNo,
                    Clear = clear,
                    PartName = kit.Part,
                    Share = (float)gone / openSamples,
                    Pieces = inkit.Count,
                    Networked = inkit.Count(p => VillageLife56_2.Networked(p.Prefab, cat)),
                };
                lp.Items.Add(item);
                placed.Add(new KeyValuePair<Edge, KitRect>(bestE, box2));
                counts[kind] = have + 1;
                share += item.Share;
                // Once the shares sum to one half, filling stops, leaving about half the open deck
                // edge bare.
                if (share >= 0.5f) full = true;
                return true;
            }

            // the file's pads: one hold-mode flatten marker per item, level = the deck top
            kit.Part = "";
            lp.LayoutPieces.AddRange(kit.Result.ToLayoutPieces());
            foreach (var it in lp.Items)
            {
                // First throws if no deck contains the item's box within the small tolerance.
                var d = decks.First(z => z.Rect.Grow(0.01f).ContainsRect(it.Box, 0.001f));
                lp.Markers.Add(new LayoutMarker47 { Type = "flatten", Pos = new[] { VillagePlanner.Round2(it.Box.CentreX), VillagePlanner.Round2(d.Top), VillagePlanner.Round2(it.Box.CentreZ) }, Rot = new float[3],
                    Data = "part=" + it.Part + ";base=0;shape=rect;w=" + F(VillagePlanner.Round2(it.Box.Width)) + ";d=" + F(VillagePlanner.Round2(it.Box.Depth)) + ";level=0;smooth=0;paint=;mode=hold;life=" + it.Kind + ";share=" + it.Share.ToString("0.#####", CultureInfo.InvariantCulture) + ";walk=" + F(it.Clear) + ";deck=" + d.Part });
            }
            lp.Notes.Add("P-VAMP-58 life (Rowan's decision 4): the Swamp's village life stands on its walkway decks (" + decks.Count + " decks: the centre and " + (decks.Count - 1) + " walkways, " +
                string.Join(", ", decks.Select(d => d.Part + " " + F(d.Rect.Width) + " x " + F(d.Rect.Depth) + " m")) + "): " + lp.Items.Count + " items along " + lp.OpenCells +
                " m of open deck edge (" + lp.Why + "). Parts anchor-deck58#n kind are anchor parts: they stand on the place's deck tiles (their tops), not on anything in this file. Each pad " +
                "(mode=hold: no terrain change) gives the item's deck and walk= the clear walking width it leaves on it; the game keeps an item only when that is at least [VillageFill" +
                "] SwampWalkWidth.");
            return lp;
        }
        /// <summary>Each deck kind's cap a place.</summary>
        public static int Cap(string kind)
        {
            // An unknown kind gets cap 0, so Try never places it.
            switch (kind) { case Lantern: return 8; case Bench: return 6; case Barrels: return 6; case Rack: return 4; case Crates: return 6; default: return 0; }
        }

        /// <summary>
        /// Rounds to 2 decimals: 3.456 becomes 3.46.
        /// </summary>
        private static float R2(float v) { return (float)Math.Round(v * 100.0) / 100f; }

        /// <summary>Whether a life settings row admits a width (the walk test): a walkway kit needs at least the admitted width.</summary>
        public static bool Allowed(float walk, LifeSettings56_2 s)
        {
            // A NaN walk always passes; with no settings row the default 2 m is the bar, less 1 mm
            // for rounding.
            return float.IsNaN(walk) || walk >= (s == null ? DefaultWalkWidth : s.SwampWalkWidth) - .001f;
        }

        /// <summary>Whether a settings row admits a deck kind (Swamp decks true; Benches/DryingRacks/Lamps the existing rules).</summary>
        public static bool On(string kind, LifeSettings56_2 s)
        {
            if (!IsDeckKind(kind)) return false;
            // With no settings row every deck kind is admitted; barrels and crates need only
            // SwampDecks.
            if (s == null) return true;
            if (!s.SwampDecks) return false;
            switch (kind)
            {
                case Bench: return s.Benches;
                case Rack: return s.DryingRacks;
                case Lantern: return s.Lamps;
            }
            return true;
        }

        private static string F(float v) { return VillageLayout51.F(v); }
    }
}
