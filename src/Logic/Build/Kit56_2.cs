/*
 * Static extension methods on Kit that lay out small village and camp features: an enclosure, a
 * well, a stall, a cart, paired props, posts with a banner or sign, and deck furniture. Each
 * method works out positions from a centre point and from prefab bounds read through k.Info or the
 * catalogue, then places pieces through Kit calls such as Prop, Pillar, Beam, FenceRing, Planted
 * and Light. KitExt57 also edits camp layouts: it adds a loot-chest marker beside the totem
 * marker, and it can build a copy of a layout in which that totem and chest become real pieces.
 * Box measures the XZ footprint of any set of placed pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    public static class KitExt56_2
    {
        // A fenced ENCLOSURE centred at (cx,cz), at least 6 x 6 m on the 2 m fence
        // grid: a ring of wood fence with one wood gate near the middle of the `gate`
        // side and, on request, crop plants set out inside in rows, one crop per row.
        public static FenceResult49D Enclosure56_2(this Kit k, float cx, float cz,
                                                  float w, float d, Side gate,
                                                  string[] crops, float cropStep)
        {
            // Both sides must be at least 6 m and a multiple of 2 m, within 0.01; for example 7 x
            // 8 is rejected because 7 % 2 is 1, while 6 x 10 passes.
            if (w < 6 || d < 6 || Math.Abs(w % 2.0) > 0.01 || Math.Abs(d % 2.0) > 0.01)
                throw new ArgumentException("kit: an enclosure is at least 6 x 6 m on the 2 m fence grid, not " + w + " x " + d);
            KitRect b = KitRect.Centred(cx, cz, w, d);
            PieceVec[] corners = {
                new PieceVec(b.X0, 0.0f, b.Z0), new PieceVec(b.X1, 0.0f, b.Z0),
                new PieceVec(b.X1, 0.0f, b.Z1), new PieceVec(b.X0, 0.0f, b.Z1),
            };
            // The corners are listed so that corner i and corner i+1 (wrapping to 0) bound one
            // side: 0 is the Z0 edge (MinusZ), 1 the X1 edge (PlusX), 2 the Z1 edge (PlusZ), and
            // any other side maps to 3, the X0 edge.
            int seg = gate == Side.MinusZ ? 0 : gate == Side.PlusX ? 1 : gate == Side.PlusZ ? 2 : 3;
            // Z edges are as long as the width and X edges as long as the depth; gateAt lands on
            // the centre of a 2 m panel near the middle, e.g. side 6 gives 2*1+1 = 3 (the exact
            // middle), and side 8 gives 2*2+1 = 5 (the panel from 4 to 6).
            float side = seg == 0 || seg == 2 ? b.Width : b.Depth, gateAt = 2.0f * (float)Math.Floor(side / 4.0) + 1.0f;
            FenceResult49D fz = k.FenceRing(corners, seg, gateAt, "wood_fence", "wood_gate");
            // Crops are skipped for a null or empty list, or for a step of 0.5 or less; in that
            // case only the fence is built.
            if (crops != null && crops.Length > 0 && cropStep > 0.5f)
            {
                int i = 0;
                // Rows run from 1.5 m inside one fence side to 1.5 m inside the other, and the
                // 0.01 slack keeps float drift from dropping the last row; depth 6 with step 1
                // gives rows at Z0+1.5, +2.5, +3.5 and +4.5.
                for (float z = b.Z0 + 1.5f; z <= b.Z1 - 1.5f + 0.01f; z += cropStep)
                {
                    for (float x = b.X0 + 1.5f; x <= b.X1 - 1.5f + 0.01f; x += cropStep)
                        k.Planted(crops[i % crops.Length], new PieceVec(x, 0.0f, z), 0.0f, "prop");
                    // i counts rows, not plants, so every plant in a row uses the same crop and
                    // the crops cycle from one row to the next.
                    i++;
                }
            }
            return fz;
        }

        // A WELL: a ring of eight stone_wall_1x1s around (cx,cz) at ground level, a
        // wood_pole2 post on either side (along X, or along Z when turned) and a
        // wood_beam across the tops of the two posts.
        public static List<PlacedPiece> Well56_2(this Kit k, float cx, float cz, bool turned)
        {
            var o = new List<PlacedPiece>();
            // The eight stones fill a 3 x 3 grid of 1 m cells around the centre, leaving the
            // centre empty; the column at +X turns to 90, the column at -X to 270, and the middle
            // column to 0 at +Z or 180 at -Z, so the corner stones follow the X rule.
            for (int wx = -1; wx <= 1; wx++)
                for (int wz = -1; wz <= 1; wz++)
                    if (wx != 0 || wz != 0)
                        o.Add(k.Prop("stone_wall_1x1", new PieceVec(cx + wx, 0.0f, cz + wz),
                            wx > 0 ? 90.0f : wx < 0 ? 270.0f : wz > 0 ? 0.0f : 180.0f, "wall"));
            // The two posts start 1 m up on opposite sides of the ring, along X or, when turned,
            // along Z.
            PieceVec p1 = turned ? new PieceVec(cx, 1.0f, cz - 1.0f) : new PieceVec(cx - 1.0f, 1.0f, cz);
            PieceVec p2 = turned ? new PieceVec(cx, 1.0f, cz + 1.0f) : new PieceVec(cx + 1.0f, 1.0f, cz);
            o.AddRange(k.Pillar(p1, 2.0f, "wood_pole2", "post"));
            o.AddRange(k.Pillar(p2, 2.0f, "wood_pole2", "post"));
            // Each post runs 2 m from y = 1, so its top is at 3; the beam ends are raised above
            // that by the beam's upper Y bound, e.g. 3.2 for a bound of 0.2.
            float beamD = k.Info("wood_beam").Bounds.Max.Y;
            o.AddRange(k.Beam(new PieceVec(p1.X, p1.Y + 2.0f + beamD, p1.Z),
                new PieceVec(p2.X, p2.Y + 2.0f + beamD, p2.Z), "wood_beam"));
            return o;
        }

        /// <summary>
        /// Places one bench on the ground, yawed so that its forward direction points along the
        /// normal of the facing side.
        /// </summary>
        public static PlacedPiece Bench56_2(this Kit k, float cx, float cz, Side facing)
        {
            return k.Prop("piece_bench01", new PieceVec(cx, 0.0f, cz), KitMath.YawOfForward(KitMath.Normal(facing)), "furniture");
        }

        // A stall: a table centred at (cx,cz), turned a quarter when `turned`, with
        // piece_pot1 standing on its top and piece_pot2 on the ground beside it.
        public static List<PlacedPiece> Stall56_2(this Kit k, float cx, float cz, bool turned)
        {
            var o = new List<PlacedPiece>();
            float yaw = turned ? 90.0f : 0.0f;
            var table = k.Prop("piece_table", new PieceVec(cx, 0.0f, cz), yaw, "furniture");
            o.Add(table);
            // The pot's height is the table's own Y plus the top of its bounds, so pot1 stands on
            // the tabletop.
            float topY = table.Pos.Y + table.Info.Bounds.Max.Y;
            PieceVec centerward = turned ? new PieceVec(0.0f, 0.0f, 1.0f) : new PieceVec(1.0f, 0.0f, 0.0f);
            // pot1 sits 0.6 m from the centre along +X, or along +Z when turned, in the same
            // direction that the table's local X points.
            PieceVec ceramicAt = new PieceVec(cx, 0.0f, cz) + centerward * 0.6f;
            o.Add(k.Prop("piece_pot1", new PieceVec(ceramicAt.X, topY, ceramicAt.Z), 0.0f, "prop"));
            // pot2 goes to the opposite side, clear of the table by its +X bound plus a 0.35 m gap
            // plus pot2's own +X bound; for example bounds of 1.0 and 0.3 put it 1.65 m from the
            // centre.
            float apart = (k.Info("piece_table").Bounds.Max.X + 0.35f) + k.Info("piece_pot2").Bounds.Max.X;
            PieceVec jugAt = new PieceVec(cx, 0.0f, cz) - centerward * apart;
            o.Add(k.Prop("piece_pot2", new PieceVec(jugAt.X, 0.0f, jugAt.Z), 0.0f, "prop"));
            return o;
        }

        /// <summary>
        /// Centres the cart on (cx,cz) by its bounds rather than its origin: the midpoint of its Z
        /// bounds is rotated by the yaw and subtracted. For bounds from -1 to 3 at yaw 0, the
        /// midpoint is 1 and the cart is placed at cz - 1.
        /// </summary>
        public static PlacedPiece Cart56_2(this Kit k, float cx, float cz, bool turned)
        {
            var info = k.Info("Cart");
            float center = (info.Bounds.Min.Z + info.Bounds.Max.Z) / 2.0f, yaw = turned ? 90.0f : 0.0f;
            PieceVec off = KitMath.Rot(new PieceVec(0.0f, 0.0f, center), yaw);
            return k.Prop("Cart", new PieceVec(cx - off.X, 0.0f, cz - off.Z), yaw, "prop");
        }

        /// <summary>
        /// Places prefabA and prefabB `apart` metres apart, centred on (cx,cz) along X, or along Z
        /// when turned, both with yaw 0 or 90 to match.
        /// </summary>
        public static List<PlacedPiece> Piles56_2(this Kit k, float cx, float cz, bool turned,
                                                    string prefabA, string prefabB, float apart)
        {
            PieceVec along = turned ? new PieceVec(0.0f, 0.0f, 1.0f) : new PieceVec(1.0f, 0.0f, 0.0f);
            var c = new PieceVec(cx, 0.0f, cz);
            PieceVec a = c - along * (apart / 2.0f), b = c + along * (apart / 2.0f);
            return new List<PlacedPiece>
            {
                k.Prop(prefabA, new PieceVec(a.X, 0.0f, a.Z), turned ? 90.0f : 0.0f, "prop"),
                k.Prop(prefabB, new PieceVec(b.X, 0.0f, b.Z), turned ? 90.0f : 0.0f, "prop"),
            };
        }

        /// <summary>
        /// The banner hangs on the last piece of the 4 m pole, facing the normal of `facing`; the
        /// returned list holds the pole pieces followed by the banner.
        /// </summary>
        public static List<PlacedPiece> BannerPost56_2(this Kit k, float cx, float cz, Side facing, string banner)
        {
            var o = k.Pillar(new PieceVec(cx, 0.0f, cz), 4.0f, "wood_pole2", "post");
            o.Add(KitExt49D.BannerOnPole(k, o[o.Count - 1], KitMath.Normal(facing), 4.0f, 0.0f, banner));
            return o;
        }

        /// <summary>
        /// A 2 m post with a sign 1.6 m up on the `facing` side, yawed to face outward.
        /// </summary>
        public static List<PlacedPiece> Signpost56_2(this Kit k, float cx, float cz, Side facing)
        {
            var o = k.Pillar(new PieceVec(cx, 0.0f, cz), 2.0f, "wood_pole2", "post");
            PieceVec along = KitMath.Normal(facing);
            var pole = o[0];
            PieceBox q = pole.Info.Bounds;
            // The pole's half-thickness is taken from the larger of its X and Z bounds, so the
            // sign clears it whatever its orientation.
            float half = Math.Max(q.Max.X, q.Max.Z);
            float plankOut = -k.Info("sign").Bounds.Min.Z;
            // The sign is pushed out by the pole's half-thickness, plus the depth of the sign
            // behind its origin (-Min.Z), plus 0.02 m, so it does not cut into the pole; e.g. 0.1
            // + 0.05 + 0.02 = 0.17 m.
            PieceVec at = new PieceVec(cx, 1.6f, cz) + along * (half + plankOut + 0.02f);
            o.Add(k.PlaceAtPublic("sign", at, KitMath.YawOfForward(along), "prop"));
            return o;
        }

        /// <summary>
        /// Two beehives 2 m apart, built through Piles56_2.
        /// </summary>
        public static List<PlacedPiece> Beehives56_2(this Kit k, float cx, float cz, bool turned)
        {
            return k.Piles56_2(cx, cz, turned, "piece_beehive", "piece_beehive", 2.0f);
        }

        /// <summary>
        /// A single cooking-station prop on the ground, with yaw 0 or 90.
        /// </summary>
        public static PlacedPiece DryingRack56_2(this Kit k, float cx, float cz, bool turned)
        {
            return k.Prop("piece_cookingstation", new PieceVec(cx, 0.0f, cz), turned ? 90.0f : 0.0f, "prop");
        }

        /// <summary>
        /// The XZ rectangle, aligned to the axes, that contains every piece's full box after each
        /// box is rotated by the piece's yaw and moved to its position.
        /// </summary>
        public static KitRect Box(IEnumerable<PlacedPiece> pieces)
        {
            float a = float.MaxValue, c = float.MaxValue, bBound = float.MinValue, d = float.MinValue;
            foreach (var p in pieces)
            {
                PieceBox lb = KitMath.FullBox(p.Info);
                for (int i = 0; i < 4; i++)
                {
                    // Bit 0 of i picks the min or max X and bit 1 picks the min or max Z, so i = 0
                    // to 3 covers the box's four corners.
                    PieceVec w = KitMath.Rot(new PieceVec((i & 1) != 0 ? lb.Max.X : lb.Min.X, 0.0f, (i & 2) != 0 ? lb.Max.Z : lb.Min.Z), p.Yaw) + p.Pos;
                    a = Math.Min(a, w.X); bBound = Math.Max(bBound, w.X); c = Math.Min(c, w.Z); d = Math.Max(d, w.Z);
                }
            }
            // With no pieces the bounds stay at MaxValue and MinValue, so a > bBound holds and the
            // zero rectangle is returned.
            return a > bBound ? new KitRect(0.0f, 0.0f, 0.0f, 0.0f) : new KitRect(a, c, bBound, d);   // no pieces => an empty box
        }
    }

/// <summary>
/// The loot chest that stands beside a camp's totem, turned a quarter from it.
///</summary>
    public static class KitExt57
    {
        public const string ChestPrefab = "VG_LootChest58";
        public const string TotemPrefab = "VS_CampTotem";
        public const float ClearOfTotem = 1.0f;
        public const float YawFromTotem = 90.0f;
        public const float FallbackDz = -2.04f;
        public const string Part = "loot57";

        // The chest's offset IN THE TOTEM'S OWN FRAME (before rotating): beyond the
        // totem's -Z face by ClearOfTotem plus the chest's own half-width, since the
        // chest stands turned a quarter.
        public static PieceVec Offset(Catalogue cat)
        {
            // The totem's Min.Z is its -Z face, so the offset lies beyond it; for example Min.Z
            // -0.5 and a chest half-width of 0.6 give Z = -0.5 - 1.0 - 0.6 = -2.1.
            var totem = cat.Get(TotemPrefab).Bounds; float chestHalf = cat.Get(ChestPrefab).Bounds.Max.X;
            return new PieceVec(0.0f, 0.0f, totem.Min.Z - ClearOfTotem - chestHalf);
        }

        /// <summary>
        /// Rotates that offset by the totem's yaw and adds it to the totem position, keeping the
        /// totem's height; the chest's yaw is the totem's yaw plus a quarter turn, passed through
        /// NormYaw.
        /// </summary>
        public static PlacedPiece LootChest57(this Kit k, PieceVec totem, float totemYaw)
        {
            PieceVec r = KitMath.Rot(Offset(k.Catalogue), totemYaw);
            return k.Prop(ChestPrefab, new PieceVec(totem.X + r.X, totem.Y, totem.Z + r.Z),
                KitMath.NormYaw(totemYaw + YawFromTotem), "furniture");
        }

        /// <summary>
        /// A marker counts as the loot chest only in a camp layout, and only when its type is
        /// "chest" and its data is the chest prefab; a null layout or marker gives false.
        /// </summary>
        public static bool IsLootChest(Logic.Layouts47.LayoutFile47 l, Logic.Layouts47.LayoutMarker47 m)
        {
            return l != null && l.Kind == "camp" && m != null && m.Type == "chest" && m.Data == ChestPrefab;
        }
        // Adds a chest marker to a camp layout that carries a totem marker and no
        // chest yet, in the layout's OWN stored degrees.
        public static void AddLootChest(Logic.Layouts47.LayoutFile47 l, Catalogue cat)
        {
            // Returns without changes for null inputs, for a layout that is not a camp, or when a
            // chest is already present, so repeated calls add at most one chest.
            if (l == null || cat == null || l.Kind != "camp" || l.Markers.Any(m => IsLootChest(l, m))) return;
            var totem = l.Markers.FirstOrDefault(m => m.Type == "totem");
            // The totem must have a position with exactly three components; without one, nothing
            // is added.
            if (totem == null || totem.Pos == null || totem.Pos.Length != 3) return;
            // The totem's yaw is Rot[1] when Rot exists and has at least two entries, and 0
            // otherwise.
            float ty = totem.Rot != null && totem.Rot.Length > 1 ? totem.Rot[1] : 0.0f;
            // The Kit here only computes the chest position and yaw; the marker below is written
            // from the piece it returns.
            var chest = LootChest57(new Kit(cat, null), new PieceVec(totem.Pos[0], totem.Pos[1], totem.Pos[2]), ty);
            // X and Z are rounded to 2 decimals, and Y is the totem's own height.
            l.Markers.Add(new Logic.Layouts47.LayoutMarker47
            {
                Type = "chest", Pos = new[] { R2(chest.Pos.X), R2(totem.Pos[1]), R2(chest.Pos.Z) },
                Rot = new[] { 0.0f, chest.Yaw, 0.0f }, Data = ChestPrefab,
            });
            // The distance in the note is recomputed from Offset and formatted with the invariant
            // culture, so the decimal separator is always a dot.
            l.Notes.Add("P-VAMP-57: the loot chest (" + ChestPrefab + ") stands " + (-Offset(cat).Z).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + " m from the war totem on its -Z side, turned a quarter (hasp toward the centre), " + ClearOfTotem.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + " m clear of it. The server places it when the camp first gets robbed caravan goods; vampires of the camp's clan take them, anyone once the camp is freed (P-VAMP-58: it breaks only then, with no raider of the camp within [CaravanRaidLoot] GuardRadius).");
        }
        // A copy of the layout; when it carries a loot-chest marker, the totem and
        // the chest are added to the copy as pieces of part "loot57".
        public static Logic.Layouts47.LayoutFile47 WithChestPiece(Logic.Layouts47.LayoutFile47 l, Catalogue cat)
        {
            // Writing the layout to JSON and reading it back gives a separate copy, so the layout
            // passed in is left unchanged.
            var copy = Logic.Layouts47.LayoutJson47.Read(Logic.Layouts47.LayoutJson47.Write(l), new List<string>());
            if (copy.Markers.FirstOrDefault(x => IsLootChest(copy, x)) == null) return copy;
            // First throws when a chest marker is present but no totem marker is; the totem's Pos
            // must also have three entries.
            var totem = copy.Markers.First(x => x.Type == "totem");
            copy.Pieces.Add(new Logic.Layouts47.LayoutPiece47
            {
                Prefab = TotemPrefab, Part = Part, Pos = (float[])totem.Pos.Clone(),
                Rot = new[] { 0.0f, totem.Rot != null && totem.Rot.Length > 1 ? totem.Rot[1] : 0.0f, 0.0f },
            });
            // Setting Part on the Kit tags the chest it places with "loot57"; the return value of
            // LootChest57 is dropped, and the chest reaches the copy through k.Result.WriteTo.
            var k = new Kit(cat, null) { Part = Part };
            LootChest57(k, new PieceVec(totem.Pos[0], totem.Pos[1], totem.Pos[2]),
                totem.Rot != null && totem.Rot.Length > 1 ? totem.Rot[1] : 0.0f);
            k.Result.WriteTo(copy);
            copy.Name = l.Name + "-loot57";
            return copy;
        }
        /// <summary>
        /// Rounds to 2 decimals; Math.Round uses its default midpoint rule, which rounds halves to
        /// the even neighbour.
        /// </summary>
        static float R2(float v) { return (float)Math.Round(v, 2); }
    }

    /// <summary>
    /// Single deck props and a pair of barrels, each returned as a list so that callers can handle
    /// every kind the same way.
    /// </summary>
    public static class KitExt58_life
    {
        public const string BenchPrefab = "piece_bench01";
        public const string BarrelPrefab = "piece_chest_barrel";
        public const string RackPrefab = "piece_cookingstation";
        public const string CratePrefab = "piece_chest_wood";
        public const float BarrelGap = 0.1f;

        public static List<PlacedPiece> DeckBench58(this Kit k, PieceVec at, float yaw)
        {
            return new List<PlacedPiece> { k.Prop(BenchPrefab, at, yaw, "furniture") };
        }

        public static List<PlacedPiece> DeckRack58(this Kit k, PieceVec at, float yaw)
        {
            return new List<PlacedPiece> { k.Prop(RackPrefab, at, yaw, "prop") };
        }

        public static List<PlacedPiece> DeckCrate58(this Kit k, PieceVec at, float yaw)
        {
            return new List<PlacedPiece> { k.Prop(CratePrefab, at, yaw, "furniture") };
        }

        // Two barrels side by side along the yaw's X axis, BarrelGap apart.
        public static List<PlacedPiece> DeckBarrels58(this Kit k, PieceVec at, float yaw)
        {
            PieceBox box = KitMath.FullBox(k.Info(BarrelPrefab));
            // Half of the barrel's X width plus half the gap, so the two centres are one width
            // plus BarrelGap apart; a 1.0 m barrel gives 0.55, with centres 1.1 m apart.
            float half = (box.Max.X - box.Min.X) / 2.0f + BarrelGap / 2.0f;
            // The pair lies along the local X axis turned by yaw, matching the barrels' own yaw.
            PieceVec along = KitMath.Rot(new PieceVec(1.0f, 0.0f, 0.0f), yaw);
            return new List<PlacedPiece>
            {
                k.Prop(BarrelPrefab, at - along * half, yaw, "furniture"),
                k.Prop(BarrelPrefab, at + along * half, yaw, "furniture"),
            };
        }

        public static List<PlacedPiece> DeckLantern58(this Kit k, PieceVec at, string light)
        {
            return new List<PlacedPiece> { k.Light(light, at, 0.0f) };
        }
    }
    
}
