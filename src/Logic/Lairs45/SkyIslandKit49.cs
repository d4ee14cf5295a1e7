using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// One sky island built from kit pieces: a round floor deck, rings of hanging
    /// rocks below it as its body, a stack of rocks as its peak, nature props placed
    /// so that none leaves the deck or lands on another, and spawner markers on
    /// free deck places.
    /// </summary>
    public static class SkyIslandKit49
    {
        // --- the rules this builder is held to ------------------------------------

        /// <summary>Spawner markers per island.</summary>
        public const int Spawners = 8;
        public const float SpawnerHeight = 0.5f;
        /// <summary>The width boulders are scaled to.</summary>
        public const float BoulderWidth = 7f;
        private static readonly string[] BoulderNames = { "rock4_forest", "rock4_copper" };
        public static readonly float[] CapRings = { 0.62f, 0.28f, 0f };
        public const float HoldGap = 1f;
        public const float PeakEmbed = 1f;
        /// <summary>The margin a rock's or a peak rock's footprint is grown by.</summary>
        public const float FootprintMargin = 0.3f;
        public const float TrunkHalf = 0.5f;
        public const float BodyBelowDeck = 0.3f;
        public const float MinRockScale = 0.5f;
        private const int Tries = 600;
        public static bool IsBoulder(string prefab) => Array.IndexOf(BoulderNames, prefab) >= 0;

        // --- the island -------------------------------------------------------------

        public sealed class Island
        {
            public Kit Kit;
            public FloorResult Deck;
            public readonly List<PlacedPiece> Body = new List<PlacedPiece>();
            public readonly List<PlacedPiece> Peak = new List<PlacedPiece>();
            public readonly List<Spot> Spots = new List<Spot>();
            public readonly List<LayoutMarker47> Spawners = new List<LayoutMarker47>();
            public readonly List<KitRect> Hard = new List<KitRect>();

            public bool OnDeck(float x, float z) =>
                Deck.Cells.Any(c => c.Contains(x, z, 0.001f));

            public bool OnDeck(KitRect r) =>
                OnDeck(r.X0, r.Z0) && OnDeck(r.X1, r.Z0) && OnDeck(r.X0, r.Z1)
                    && OnDeck(r.X1, r.Z1) && OnDeck(r.CentreX, r.CentreZ);

            public void WriteTo(LayoutFile47 l)
            {
                foreach (var p in Kit.Result.Pieces)
                {
                    var piece = Kit.ToLayout49E(p);
                    piece.Indestructible = true;
                    piece.NoCollapse = p.Part == "deck";
                    l.Pieces.Add(piece);
                }
                foreach (var m in Spawners) l.Markers.Add(m);
            }
        }

        public sealed class Spot
        {
            public int Number;
            public SkyRole45 Role;
            public PlacedPiece Piece;
        }

        private sealed class Plan
        {
            public string Prefab;
            public SkyRole45 Role;
            public float X, Z, Yaw;
            public float Scale = 1f;
            public bool CentreOnBox;
            public KitRect Foot;
            public KitRect Trunk;
            public float Gap;
        }

        /// <summary>
        /// i is the island's zero-based index; error messages show it as i + 1. Every choice comes
        /// from Hash01 keyed on the seed, i and a salt, so the same spec and index always give the
        /// same island.
        /// </summary>
        public static Island Build(Build.Catalogue cat, SkySpec45 s, int i)
        {
            var kit = new Kit(cat, null);
            var isle = new Island { Kit = kit };
            var r = s.IslandRadius;

            // --- the deck ---------------------------------------------------
            kit.Part = "deck";
            var floor = kit.Info("Piece_grausten_floor_4x4");
            // The first snap span is the tile width; anything under 1 m is treated as a floor
            // piece without snap points.
            float tile = floor.SnapSpan(0);
            if (tile < 1f) throw new ArgumentException("sky island: the deck piece has no floor snap points");
            isle.Deck = kit.Floor(DeckOutline(r, tile), 0f, "Piece_grausten_floor_4x4");

            // --- the body: stalactite rings of grass-grown rocks -------------
            kit.Part = "body";
            float bodyDepth = SkyRing45.BodyDepth(s);
            int ri = 0;
            // Ring layers shrink inward and drop deeper.
            for (int layer = 0; layer < 5; layer++)
            {
                // Layers step inward by a fifth of (r - 2) and down by a fifth of the body depth.
                // With r = 24, layer 0 sits at 22 m and layer 4 at 4.4 m.
                float ringR = (r - 2f) * (1f - (float)layer / 5f);
                float drop = 3f + bodyDepth * layer / 5f;
                // With r = 24, reach is 10.08 at layer 0 and 5.24 at layer 4, so the 6 m floor
                // applies there.
                float reach = Math.Max(6f, r * 0.42f * (1f - layer * 0.12f));
                // Rocks are spaced 0.75 of their reach apart so that neighbours overlap. With r =
                // 24 at layer 0, 2π·22/7.56 ≈ 18.3 gives 18 rocks, and a ring never has fewer than
                // 3.
                int n = Math.Max(3, (int)Math.Round(2 * Math.PI * ringR / (reach * 0.75f)));
                // Each layer gets its own random starting angle so that the rings do not line up.
                double off = SkyRing45.Hash01(s.Seed, i, 100 + layer) * Math.PI * 2;
                for (int k = 0; k < n; k++)
                {
                    double a = off + 2 * Math.PI * k / n;
                    // ri is shared by the body rings, the cap and the capes, and ri + 200 also
                    // keys the yaw. Adding or reordering rocks here changes the prefab and yaw of
                    // every later rock.
                    string prefab = SkyRing45.BodyRocks[ri++ % SkyRing45.BodyRocks.Length];
                    float yaw = Kit.SnapYaw49E(SkyRing45.Hash01(s.Seed, i, 200 + ri) * 360);
                    isle.Body.Add(kit.HangingProp49E(prefab,
                        new PieceVec((float)(Math.Cos(a) * ringR), -drop,
                            (float)(Math.Sin(a) * ringR)),
                        -0.3f, yaw, RockScale(kit, prefab, reach), "body"));
                }
            }

            // A centre cap so the deck never looks punched through.
            isle.Body.Add(kit.HangingProp49E(SkyRing45.BodyRocks[0],
                new PieceVec(0f, -bodyDepth - 2f, 0f), -0.3f, 0f,
                RockScale(kit, SkyRing45.BodyRocks[0], Math.Max(6f, r * 0.35f)), "body"));

            // The next body layer UP, cupping the deck's underside: rings
            // tightening into a centre cap.
            float capReach = Math.Max(6f, r * 0.42f);
            for (int l = 0; l < CapRings.Length; l++)
            {
                float ringR = r * CapRings[l];
                // A ring under 1 m, like the last CapRings entry of 0, is a single rock at the
                // centre.
                int n = ringR < 1f ? 1 : Math.Max(3, (int)Math.Round(2 * Math.PI * ringR / (capReach * 0.75f)));
                double off = SkyRing45.Hash01(s.Seed, i, 150 + l) * Math.PI * 2;
                for (int k = 0; k < n; k++)
                {
                    double a = off + 2 * Math.PI * k / n;
                    string prefab = SkyRing45.BodyRocks[ri++ % SkyRing45.BodyRocks.Length];
                    float yaw = Kit.SnapYaw49E(SkyRing45.Hash01(s.Seed, i, 200 + ri) * 360);
                    isle.Body.Add(kit.HangingProp49E(prefab,
                        new PieceVec((float)(Math.Cos(a) * ringR), 0f,
                            (float)(Math.Sin(a) * ringR)),
                        -0.3f, yaw, RockScale(kit, prefab, capReach), "body"));
                }
            }

            // The full deck: a body cape hung at every deck cell not already held
            // up by a body rock.
            int cape = 0;
            foreach (var cell in isle.Deck.Cells)
            {
                // The test point is half a metre under the deck piece's second snap span at the
                // cell centre. Body grows inside this loop, so a cape added here can hold later
                // cells.
                if (!isle.Body.Any(b => Holds(kit, b, cell.CentreX,
                        -floor.SnapSpan(1) - 0.5f, cell.CentreZ, 0.5f)))
                {
                    string prefab = SkyRing45.BodyRocks[ri++ % SkyRing45.BodyRocks.Length];
                    float yaw = Kit.SnapYaw49E(SkyRing45.Hash01(s.Seed, i, 700 + cape++) * 360);
                    isle.Body.Add(kit.HangingProp49E(prefab,
                        new PieceVec(cell.CentreX, 0f, cell.CentreZ),
                        -0.3f, yaw, RockScale(kit, prefab, capReach), "body"));
                }
            }

            // --- the peak: three rocks stacked, each narrower than the one
            // below, each lowered so it starts no more than 1 m above the top
            // of the one under it.
            kit.Part = "peak";
            SkyRing45.PeakCentre(s, i, out float cx, out float cz);
            float peakH = SkyRing45.PeakHeight(s);
            for (int l = 0; l < 3; l++)
            {
                // Offsetting by i starts each island's peak on a different rock.
                string prefab = SkyRing45.BodyRocks[(l + i) % SkyRing45.BodyRocks.Length];
                float yaw = Kit.SnapYaw49E(SkyRing45.Hash01(s.Seed, i, 300 + l) * 360);
                // Target widths are r·0.5, r·0.37 and r·0.24, which is 12, 8.88 and 5.76 m for r =
                // 24.
                float scale = RockScale(kit, prefab, r * (0.5f - l * 0.13f));
                float sink = GroundLineSink(kit, prefab, scale);
                float h = peakH * l / 3f;
                if (l > 0)
                {
                    // The height is only ever lowered, never raised. The rock's bottom (h - sink)
                    // ends up at least 1 m below the top of the rock under it. With a top of 5, a
                    // sink of 0.5 and h = 8, h drops to 4.5, leaving the bottom at 4.
                    float below = kit.VisualWorldBox49E(isle.Peak[l - 1]).Max.Y;
                    float gap = h - sink;
                    if (gap > below - 1f) h -= gap - (below - 1f);
                }
                var piece = kit.NatureProp49E(prefab,
                    new PieceVec(cx, h, cz), yaw, scale,
                    true, sink, "peak");
                isle.Peak.Add(piece);
                // Each peak rock's ground footprint, grown by the margin, is kept
                // clear of spawners and nature.
                isle.Hard.Add(Flat(kit.VisualWorldBox49E(piece)).Grow(FootprintMargin));
            }

            // --- the dense patches -------------------------------------------
            var plans = new Dictionary<SkyRole45, List<Plan>>();
            var placed = new List<Plan>();
            // Ore and rocks are planned first because they add their footprints to Hard, and later
            // trees, bushes and spawners must avoid those. Each role has its own salt, so its
            // sequence does not depend on the others.
            Patches(SkyRole45.Ore, s.Ore, SkyRing45.OrePrefabs, gap: 4f, salt: 3);
            Patches(SkyRole45.Rock, s.Rocks, SkyRing45.RockPrefabs, gap: 4f, salt: 2);
            Patches(SkyRole45.Tree, s.Trees, SkyRing45.TreePrefabs, gap: 4.5f, salt: 1);
            Patches(SkyRole45.Bush, s.Bushes, SkyRing45.BushPrefabs, gap: 2.5f, salt: 4);
            Patches(SkyRole45.Berry, s.Berries, SkyRing45.BerryPrefabs, gap: 2.5f, salt: 5);
            Patches(SkyRole45.Pickable, s.Pickables, SkyRing45.PickablePrefabs, gap: 1.5f, salt: 6);

            // --- the deep-ring nature -----------------------------------------
            int spot = 0;
            // This order sets the spot numbers: trees get the lowest, and numbering runs on across
            // roles.
            foreach (var role in new[] { SkyRole45.Tree, SkyRole45.Rock, SkyRole45.Ore,
                SkyRole45.Bush, SkyRole45.Berry, SkyRole45.Pickable })
            {
                foreach (var pl in plans[role])
                {
                    // Each spot gets its own part name, so spot numbers and part names must stay
                    // in step.
                    kit.Part = LayoutRead47.SpotPartOf(spot);
                    var p = kit.NatureProp49E(pl.Prefab,
                        new PieceVec(pl.X, 0f, pl.Z), pl.Yaw,
                        pl.Scale, pl.CentreOnBox,
                        BoulderSink(kit, pl.Prefab, pl.Scale),
                        role.ToString().ToLowerInvariant());
                    isle.Spots.Add(new Spot { Number = spot, Role = role, Piece = p });
                    spot++;
                }
            }
            // Clears the part so it is not left at the last spot's name.
            kit.Part = "";

            // --- the spawners -------------------------------------------------
            // Tree trunks grown by half a metre: spawners keep off them.
            var tTrunk = plans[SkyRole45.Tree].Select(q => q.Trunk.Grow(0.5f)).ToList();

            for (int k = 0; k < Spawners; k++)
            {
                int salt = k * 101;
                bool wheeled = false;
                for (int attempt = 0; attempt < Tries && !wheeled; attempt++)
                {
                    double a = SkyRing45.Hash01(s.Seed, i, 800000 + salt * 13 + attempt) * Math.PI * 2;
                    // Ring distance runs from 0.2 r to 0.65 r, which is 4.8 to 15.6 m for r = 24.
                    double ring = (0.2 + 0.45 * SkyRing45.Hash01(s.Seed, i, 900000 + salt * 13 + attempt)) * r;
                    float x = (float)(Math.Cos(a) * ring), z = (float)(Math.Sin(a) * ring);
                    var fp = KitRect.Centred(x, z, 1f, 1f);
                    if (!isle.OnDeck(fp)) continue;
                    if (isle.Hard.Any(h => h.Overlaps(fp, 0f))) continue;
                    if (tTrunk.Any(h => h.Overlaps(fp, 0f))) continue;
                    isle.Spawners.Add(new LayoutMarker47
                    {
                        Type = "island-spawner",
                        Pos = new[] { R4(x), SpawnerHeight, R4(z) },
                        Rot = new float[3], Data = "", Floor = -1
                    });
                    wheeled = true;
                }
                // Every spawner must find a place within Tries attempts, or the whole island
                // fails.
                if (!wheeled) throw new InvalidOperationException(
                    "sky island " + (i + 1) + ": no free deck place for spawner " + (k + 1));
            }
            return isle;

            // --- local -------------------------------------------------------

            void Patches(SkyRole45 role, int count, string[] names, float gap, int salt)
            {
                var list = new List<Plan>();
                for (int k = 0; k < count; k++)
                {
                    string prefab = names[k % names.Length];
                    var info = kit.Info(prefab);
                    float yaw = Kit.SnapYaw49E(SkyRing45.Hash01(s.Seed, i, salt * 7 + k) * 360);
                    // Boulders are scaled to BoulderWidth with a floor of 0.1; every other prefab
                    // keeps scale 1.
                    float scale = Array.IndexOf(BoulderNames, prefab) >= 0
                        ? RockScale(kit, prefab, BoulderWidth, MinBoulderScale) : 1f;
                    bool scaled = role == SkyRole45.Rock || role == SkyRole45.Ore;
                    Plan at = null;
                    int nMid = 0, nDeck = 0, nRock = 0, nTrunk = 0, nGap = 0;
                    for (int a = 0; a < Tries && at == null; a++)
                    {
                        // uniform over the island (sqrt by area), never mid-deck
                        double ang = SkyRing45.Hash01(s.Seed, i, salt * 1000 + k * 41 + a) * Math.PI * 2;
                        // The square root spreads candidates evenly by area out to 0.85 r.
                        double rad = Math.Sqrt(SkyRing45.Hash01(s.Seed, i, salt * 1000 + k * 41 + a + 500000)) * r * 0.85;
                        float x = (float)(Math.Cos(ang) * rad), z = (float)(Math.Sin(ang) * rad);
                        // Candidates within 4 m of the centre (16 = 4²) are refused.
                        if (x * x + z * z < 16) { nMid++; continue; }
                        // Footprint = the WIDEST horizontal extent (trunk plus
                        // boughs for a tree); the trunk itself must sit on deck
                        // with nothing hard under it.
                        var foot = Footprint(info, x, z, yaw, scale, scaled);
                        var trunk = role == SkyRole45.Tree
                            ? KitRect.Centred(x, z, 1f, 1f) : foot;
                        if (!isle.OnDeck(trunk)) { nDeck++; continue; }
                        // For trees only the 1 m trunk square has to avoid Hard, so the boughs may
                        // hang over rocks.
                        if (isle.Hard.Any(h => h.Overlaps(trunk, 0f))) { nRock++; continue; }
                        // a rock must not claim an already placed trunk
                        if (scaled && placed.Any(q => q.Trunk.Grow(0.3f).Overlaps(foot, 0f)))
                        { nTrunk++; continue; }
                        // centre distance to every plan placed so far
                        bool close = false;
                        foreach (var q in placed)
                        {
                            // The larger of the two gaps applies: a bush next to a tree needs 4.5
                            // m, not 2.5.
                            float need = Math.Max(gap, q.Gap);
                            if ((q.X - x) * (q.X - x) + (q.Z - z) * (q.Z - z) < need * need)
                            { close = true; break; }
                        }
                        if (close) { nGap++; continue; }
                        at = new Plan { Prefab = prefab, Role = role, X = x, Z = z, Yaw = yaw,
                            Scale = scale, CentreOnBox = scaled, Foot = foot, Trunk = trunk, Gap = gap };
                    }
                    // The counters show why each of the Tries candidates was refused.
                    if (at == null) throw new InvalidOperationException(
                        "sky island " + (i + 1) + ": no free deck place for " + role
                        + " " + (k + 1) + " (" + prefab + "; refused: middle " + nMid + ", off deck "
                        + nDeck + ", on rock " + nRock + ", trunk " + nTrunk + ", gap " + nGap + ")");
                    placed.Add(at);
                    list.Add(at);
                    if (scaled) isle.Hard.Add(at.Foot.Grow(FootprintMargin));
                }
                // Set even when count is zero, because the spot loop looks up every role.
                plans[role] = list;
            }
        }
        // --- the deck and the rules ---------------------------------------------

        /// <summary>The deck as a disc outline: per tile row the span of whole
        /// cells whose centres lie within the radius less a quarter tile, going
        /// up one side and back down the other.</summary>
        public static List<PieceVec> DeckOutline(float r, float tile)
        {
            // With r = 24 and tile = 4, n is 7 and rr is 23² = 529. Row 0 reaches column 5, since
            // 6² · 16 = 576 is too far. Row ±5 reaches column 2.
            int n = (int)Math.Ceiling(r / tile) + 1;
            float rr = (r - tile / 4) * (r - tile / 4);
            var rows = new List<int[]>();
            for (int jv = -n; jv <= n; jv++)
            {
                int max = -1;
                for (int iv = 0; iv <= n; iv++)
                    if ((iv * tile) * (iv * tile) + (jv * tile) * (jv * tile) <= rr) max = iv;
                // A row exists only if its centre cell fits, so the outline is mirrored about x =
                // 0.
                if (max >= 0) rows.Add(new[] { jv, max });
            }
            var outline = new List<PieceVec>();
            foreach (var e in rows)
            {
                // The outline runs along the outer edge of the last cell and half a tile either
                // side of the row's centre line.
                float x = e[1] * tile + tile / 2, zLo = e[0] * tile - tile / 2, zHi = e[0] * tile + tile / 2;
                outline.Add(new PieceVec(x, 0f, zLo));
                outline.Add(new PieceVec(x, 0f, zHi));
            }
            for (int k = rows.Count - 1; k >= 0; k--)
            {
                float x = -(rows[k][1] * tile + tile / 2), zLo = rows[k][0] * tile - tile / 2, zHi = rows[k][0] * tile + tile / 2;
                outline.Add(new PieceVec(x, 0f, zHi));
                outline.Add(new PieceVec(x, 0f, zLo));
            }
            return outline;
        }

        /// <summary>Does <paramref name="rock"/>'s scaled box contain the point (x,y,z),
        /// within <paramref name="tol"/>? (local-space test)</summary>
        public static bool Holds(Kit kit, PlacedPiece rock, float x, float y, float z,
            float tol)
        {
            float scale = kit.ScaleOf49E(rock);
            var b = rock.Info.Bounds;
            // Moves the point into the rock's frame by undoing its position and yaw, then compares
            // it with the scaled box on each axis.
            var local = KitMath.Rot(new PieceVec(x, y, z) - rock.Pos, -rock.Yaw);
            var c = b.Center * scale;
            var half = b.Size * (0.5f * scale);
            return Math.Abs(local.X - c.X) <= half.X + tol
                && Math.Abs(local.Y - c.Y) <= half.Y + tol
                && Math.Abs(local.Z - c.Z) <= half.Z + tol;
        }

        /// <summary>A scale that makes the prefab <paramref name="wantedWidth"/> metres
        /// wide on its wide side (prefabs have different aspect ratios), clamped to
        /// <paramref name="minScale"/> and <see cref="MaxRockScale"/>.</summary>
        public static float RockScale(Kit kit, string prefab, float wantedWidth, float minScale = 0.5f)
        {
            var b = Kit.VisualBox49E(kit.Info(prefab));
            // Uses the wider horizontal side, never less than 0.5 m. A box 3.5 by 2 wide, asked
            // for 7 m, gets scale 2, which is clamped and then rounded to four decimals.
            float wide = Math.Max(0.5f, Math.Max(b.Size.X, b.Size.Z));
            float scale = wantedWidth / wide;
            return (float)Math.Round(scale < minScale ? minScale : scale > MaxRockScale ? MaxRockScale : scale, 4);
        }

        /// <summary>The largest scale RockScale returns.</summary>
        public const float MaxRockScale = 8f;
        /// <summary>The boulders' scale floor.</summary>
        public const float MinBoulderScale = 0.1f;

        /// <summary>A boulder's ground-line sink; nothing for any other prefab.</summary>
        public static float BoulderSink(Kit kit, string prefab, float scale)
        {
            if (Array.IndexOf(BoulderNames, prefab) >= 0) return GroundLineSink(kit, prefab, scale);
            return 0f;
        }

        public static float GroundLineSink(Kit kit, string prefab, float scale)
        {
            var info = kit.Info(prefab);
            // Where the stand bottom lies below the pivot, the sink is that depth times the scale:
            // a bottom at -0.4 and scale 2 sink by 0.8. Otherwise the sink is 0.
            return Math.Max(0f, -Kit.StandBottom49E(info) * scale);
        }

        // The ground outline of the visual box, scaled and turned by the yaw,
        // optionally centred on the box instead of the pivot.
        private static KitRect Footprint(PieceInfo info, float x, float z, float yaw,
            float scale, bool centreOnBox)
        {
            var b = Kit.VisualBox49E(info);
            var c = b.Center;
            float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
            for (int k = 0; k < 4; k++)
            {
                // The bit pattern of k walks the four corners of the visual box.
                var p = new PieceVec((k & 1) == 0 ? b.Min.X : b.Max.X, 0f, (k & 2) == 0 ? b.Min.Z : b.Max.Z);
                if (centreOnBox) p = new PieceVec(p.X - c.X, 0f, p.Z - c.Z);
                var q = KitMath.Rot(p * scale, yaw);
                // This is the axis-aligned bound of the turned corners. At a yaw of 45°, a 2 by 2
                // box gives a square about 2.83 m wide.
                x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X);
                z0 = Math.Min(z0, q.Z); z1 = Math.Max(z1, q.Z);
            }
            return new KitRect(x + x0, z + z0, x + x1, z + z1);
        }

        private static KitRect Flat(PieceBox b) =>
            new KitRect(b.Min.X, b.Min.Z, b.Max.X, b.Max.Z);

        /// <summary>
        /// Positions are rounded to four decimals, the same as rock scales.
        /// </summary>
        private static float R4(float v) => (float)Math.Round(v, 4);
    }
}
