using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The 5.3 work spots - pure logic, no Unity types, so it is testable.
    /// The world is read through IWorld53_3: Things(cx, cz, radius) lists the
    /// world things near the centre (prefab, x, z), Height(x, z) gives the
    /// ground height at a point and WaterLevel the height of the water.
    /// </summary>
    public static class WorkSpots53_3
    {
        /// <summary>
        /// Parse sets Found to false exactly when the source equals this, so a found spot's source
        /// must never be "old".
        /// </summary>
        public const string OldSource = "old";

        /// <summary>
        /// The stand point is this far from the tree, on the side towards the village centre.
        /// </summary>
        public const float StandOffTree = 2.5f;
        public const float StandOffRock = 4f;
        /// <summary>
        /// FishDepth is both the depth of water needed and the step of the search for it.
        /// </summary>
        public const float FishDepth = 1f;
        public const float FishReach = 6f;
        public const float DryAbove = 0.3f;     // ground this far above the water counts as dry
        public const float HuntDryAbove = 1f;   // beside the water is no good to hunt from
        public const float OpenTree = 12f;      // clear of every tree
        public const float OpenRock = 6f;       // clear of every rock/ore
        /// <summary>
        /// Checked over one RingStep, so a neighbour may differ by at most 0.3 * 4 = 1.2 m.
        /// </summary>
        public const float OpenSlope = 0.3f;    // height change per metre allowed around a hunt spot
        public const float RingStep = 4f;       // metres per ring
        /// <summary>
        /// That is 11.25 degrees apart; on a 40 m ring the points are about 7.85 m apart.
        /// </summary>
        public const int RingDirections = 32;

        // Tree prefabs in the base game name their species by prefix
        // (Beech1, Birch2, Oak1, Pinetree_01, Firtree_small, SwampTree1,
        // YggaShoot1); stubs, logs, stumps and fractured one-shot props are
        // scenery, not wood to stand beside.
        static readonly string[] TreeStarts = { "beech", "birch", "oak", "pinetree", "firtree", "swamptree", "yggashoot" };
        /// <summary>
        /// These words match anywhere in the lowercased name, not just at the end.
        /// </summary>
        static readonly string[] NotTree = { "log", "stub", "stump", "sapling", "_frac" };

        public static bool IsTree(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab.ToLowerInvariant();
            return TreeStarts.Any(s => p.StartsWith(s, StringComparison.Ordinal))
                && !NotTree.Any(w => p.Contains(w));
        }

        // Ore and ore rock: MineRock_Copper, MineRock_Tin, MineRock01_silver,
        // Rock_3_iron, Rock_3_mudpile, MineRock_Obsidian, silvervein,
        // Rock_3_meteorite, MudPile and the giant pieces named giant_...
        // Plain rock (Rock_stone, Rock_destructible) does not count as ore.
        static readonly string[] OreWords =
        {
            "copper", "tin", "silver", "iron", "obsidian", "meteorite",
            "mudpile", "giant_"
        };

        public static bool IsOre(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab.ToLowerInvariant();
            // Fractured pieces never count, even when the name carries an ore word.
            if (p.Contains("_frac")) return false;
            bool rockish = p.StartsWith("minerock", StringComparison.Ordinal)
                || p.StartsWith("rock", StringComparison.Ordinal)
                || p.StartsWith("silvervein", StringComparison.Ordinal)
                || p.StartsWith("mudpile", StringComparison.Ordinal)
                || p.StartsWith("giant_", StringComparison.Ordinal);
            // Needs both a rock-like prefix and an ore word anywhere in the name, so Rock_3_iron
            // is ore and Rock_stone is not.
            return rockish && OreWords.Any(w => p.Contains(w));
        }

        public static bool IsRock(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab.ToLowerInvariant();
            // Every ore also counts as rock, so the rock pass in Find checks ore again as well as
            // plain rock.
            if (p.Contains("_frac")) return false;
            return p.StartsWith("rock", StringComparison.Ordinal)
                || p.StartsWith("minerock", StringComparison.Ordinal)
                || IsOre(prefab);
        }

        // ---- find ----

        /// <summary>One spot for each kind in WorkKinds53_3.All, in order. Each
        /// falls back to the old spot when its resource is not about.</summary>
        public static List<WorkSpot53_3> FindAll(IWorld53_3 w, float cx, float cz,
            float villageRadius, float areaRadius, float oldX, float oldZ)
        {
            // The things are fetched once and shared by every kind. With no world the list is
            // empty and every kind gets the old spot.
            IList<WorldThing53_3> things = w == null ? new List<WorldThing53_3>() : w.Things(cx, cz, areaRadius);
            return WorkKinds53_3.All
                .Select(k => Find(k, w, cx, cz, villageRadius, areaRadius, oldX, oldZ, things))
                .ToList();
        }

        public static WorkSpot53_3 Find(string kind, IWorld53_3 w, float cx, float cz,
            float villageRadius, float areaRadius, float oldX, float oldZ,
            IList<WorldThing53_3> things)
        {
            WorkSpot53_3 spot = null;
            if (w != null)
            {
                // Filtered again by exact distance, so only things within areaRadius are used,
                // whatever Things returned.
                things = (things ?? new List<WorldThing53_3>())
                    .Where(t => Dist(t.X, t.Z, cx, cz) <= areaRadius).ToList();
                // An unknown kind matches no case and falls back to the old spot.
                switch (kind)
                {
                    case "lumber":
                        spot = Beside(things.Where(t => IsTree(t.Prefab)), w, cx, cz, StandOffTree, areaRadius);
                        break;
                    case "mine":
                        // If no ore has a dry stand point, the search is repeated over all rock.
                        spot = Beside(things.Where(t => IsOre(t.Prefab)), w, cx, cz, StandOffRock, areaRadius)
                            ?? Beside(things.Where(t => IsRock(t.Prefab)), w, cx, cz, StandOffRock, areaRadius);
                        break;
                    case "fish":
                        spot = Shore(w, cx, cz, areaRadius);
                        break;
                    case "hunt":
                        spot = Open(w, cx, cz, villageRadius, areaRadius, things);
                        break;
                }
            }
            if (spot == null)
            {
                // Found and Source here match what Parse rebuilds from the text "x,z,yaw,old".
                spot = new WorkSpot53_3 { X = oldX, Z = oldZ, Found = false, Source = OldSource };
            }
            // Set on every path, so the kind passed in always wins.
            spot.Kind = kind;
            return spot;
        }

        // The nearest candidate with a dry point `off` away from it, towards
        // the centre and inside the area. Ties broken by prefab name
        // (ordinal), then position, so the order is one answer on any platform.
        static WorkSpot53_3 Beside(IEnumerable<WorldThing53_3> candidates, IWorld53_3 w,
            float cx, float cz, float off, float areaRadius)
        {
            // Nearest first; the extra keys make equal distances come out the same every run.
            var ordered = candidates
                .OrderBy(t => Dist(t.X, t.Z, cx, cz))
                .ThenBy(t => t.Prefab, StringComparer.Ordinal)
                .ThenBy(t => t.X).ThenBy(t => t.Z);
            foreach (WorldThing53_3 t in ordered)
            {
                float dist = Dist(t.X, t.Z, cx, cz);
                // the point between the village centre and the thing:
                // straight off it, `off` away.
                float ux = dist < 0.01f ? 0f : (cx - t.X) / dist;
                // A thing within 1 cm of the centre has no direction towards it, so the spot goes
                // `off` towards -z.
                float uz = dist < 0.01f ? -1f : (cz - t.Z) / dist;
                // For example, a tree at (10,0) with the centre at (0,0) and off 2.5 gives
                // (7.5,0).
                float px = t.X + ux * off, pz = t.Z + uz * off;
                // A stand point in or near water rules this candidate out, and the next nearest is
                // tried.
                if (w.Height(px, pz) < w.WaterLevel + DryAbove) continue;
                if (Dist(px, pz, cx, cz) > areaRadius) continue;
                return new WorkSpot53_3
                {
                    X = R2(px), Z = R2(pz),
                    Yaw = YawTo(px, pz, t.X, t.Z),
                    Found = true, Source = t.Prefab
                };
            }
            return null;
        }

        // The first dry point on the rings, from the centre out, with water at
        // least FishDepth deep within FishReach of it (8 directions, 1m steps).
        // The spot faces the nearest such water.
        static WorkSpot53_3 Shore(IWorld53_3 w, float cx, float cz, float areaRadius)
        {
            float sea = w.WaterLevel;
            // The 0.01 slack keeps the last ring when areaRadius is an exact multiple of RingStep.
            for (float r = 0; r <= areaRadius + 0.01; r += (float)RingStep)
            {
                // At radius 0 every direction is the same point, so the centre is tested once.
                int dirs = r < 0.01f ? 1 : RingDirections;
                for (int i = 0; i < dirs; i++)
                {
                    double a = 2 * Math.PI * i / RingDirections;
                    float px = cx + (float)(r * Math.Sin(a));
                    float pz = cz + (float)(r * Math.Cos(a));
                    if (w.Height(px, pz) < sea + DryAbove) continue;
                    float best = float.MaxValue, wx = 0, wz = 0;
                    // Eight directions, 1 to 6 m out in 1 m steps. Each direction stops at its
                    // first deep point, and best keeps the nearest of them.
                    for (int k = 0; k < 8; k++)
                    {
                        double b = 2 * Math.PI * k / 8;
                        for (float d = (float)FishDepth; d <= FishReach + 0.01; d += (float)FishDepth)
                        {
                            // Going further in this direction cannot beat water already found
                            // nearer.
                            if (d >= best) break;
                            float dx = px + (float)(d * Math.Sin(b));
                            float dz = pz + (float)(d * Math.Cos(b));
                            // Deep means ground at least FishDepth below the water surface.
                            if (w.Height(dx, dz) > sea - FishDepth) continue;
                            best = d; wx = dx; wz = dz;
                            break;
                        }
                    }
                    // No deep water within reach of this point, so the next ring point is tried.
                    if (best >= float.MaxValue) continue;
                    return new WorkSpot53_3
                    {
                        X = R2(px), Z = R2(pz),
                        Yaw = YawTo(px, pz, wx, wz),
                        Found = true, Source = "water"
                    };
                }
            }
            return null;
        }

        // A clearing to hunt from: the nearest ring point beyond the village
        // clearing that is well above the water, flat against its four
        // neighbours and clear of trees and rocks.
        static WorkSpot53_3 Open(IWorld53_3 w, float cx, float cz,
            float villageRadius, float areaRadius, IList<WorldThing53_3> things)
        {
            var trees = things.Where(t => IsTree(t.Prefab)).ToList();
            var rocks = things.Where(t => IsRock(t.Prefab)).ToList();
            // Rings start one step past the village clearing, and a negative radius counts as 0.
            // For example, a village radius of 10 gives rings at 14, 18 and so on.
            for (float r = Math.Max(villageRadius, 0f) + (float)RingStep;
                r <= areaRadius + 0.01; r += (float)RingStep)
            {
                for (int i = 0; i < RingDirections; i++)
                {
                    double a = 2 * Math.PI * i / RingDirections;
                    float px = cx + (float)(r * Math.Sin(a));
                    float pz = cz + (float)(r * Math.Cos(a));
                    float h = w.Height(px, pz);
                    // A hunt spot must stand at least 1 m above the water.
                    if (h < w.WaterLevel + 1f) continue;
                    bool flat = true;
                    foreach (float[] o in new[] { new float[] { (float)RingStep, 0 }, new float[] { -(float)RingStep, 0 },
                        new float[] { 0, (float)RingStep }, new float[] { 0, -(float)RingStep } })
                    {
                        // The four neighbours are RingStep away along +x, -x, +z and -z.
                        if (Math.Abs(w.Height(px + o[0], pz + o[1]) - h) > OpenSlope * RingStep) { flat = false; break; }
                    }
                    if (!flat) continue;
                    // Trees block within 12 m. Rocks, including ore, block within 6 m.
                    if (trees.Any(t => Dist(t.X, t.Z, px, pz) < OpenTree)) continue;
                    if (rocks.Any(t => Dist(t.X, t.Z, px, pz) < OpenRock)) continue;
                    return new WorkSpot53_3
                    {
                        X = R2(px), Z = R2(pz),
                        Yaw = YawTo(px, pz, cx, cz),   // the villager looks at the village
                        Found = true, Source = "open"
                    };
                }
            }
            return null;
        }

        /// <summary>The one old source - legacy centre work spot, else the first heart/totem.</summary>
        public static PieceVec OldSpot(LayoutFile47 l)
        {
            // Preference order: the centre work spot, any work spot, a heart, then a totem. With
            // none of these, or no layout, the result is zero.
            if (l == null) return PieceVec.Zero;
            LayoutMarker47 m = l.Markers.FirstOrDefault(x => x.Type == "work-spot" && x.Data == "centre")
                ?? l.Markers.FirstOrDefault(x => x.Type == "work-spot")
                ?? l.Markers.FirstOrDefault(x => x.Type == "heart")
                ?? l.Markers.FirstOrDefault(x => x.Type == "totem");
            if (m != null) return new PieceVec(m.Pos[0], m.Pos[1], m.Pos[2]);
            return PieceVec.Zero;
        }

        // ---- round trip: kind=x,z,yaw,source, invariant numbers, spot;spot ----

        public static string Text(IEnumerable<WorkSpot53_3> spots)
            => string.Join(";", (spots ?? Enumerable.Empty<WorkSpot53_3>()).Select(s => s.ToString()));

        /// <summary>
        /// Entries without a kind before '=', with fewer than four fields or with bad numbers are
        /// skipped, not failed.
        /// </summary>
        public static List<WorkSpot53_3> Parse(string text)
        {
            var spots = new List<WorkSpot53_3>();
            if (string.IsNullOrEmpty(text)) return spots;
            foreach (var part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string[] n = part.Substring(eq + 1).Split(',');
                float x, z, yaw;
                if (n.Length < 4
                    || !float.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    || !float.TryParse(n[2], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                    continue;
                // The source is rejoined so a source containing commas survives. For example,
                // "lumber=7.5,0,90,Beech1" gives source Beech1.
                string src = string.Join(",", n.Skip(3));
                spots.Add(new WorkSpot53_3
                {
                    Kind = part.Substring(0, eq),
                    X = x, Z = z, Yaw = yaw,
                    Found = src != OldSource, Source = src
                });
            }
            return spots;
        }

        // ---- arithmetic ----

        public static float YawTo(float x, float z, float tx, float tz)
            => KitMath.NormYaw((float)Math.Round(KitMath.YawOfForward(new PieceVec(tx - x, 0, tz - z)) / 22.5f) * 22.5f);

        /// <summary>
        /// Distance on the ground plane only; height plays no part.
        /// </summary>
        static float Dist(float ax, float az, float bx, float bz)
            => (float)Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

        /// <summary>
        /// Two decimals keep the saved text short and the same from run to run.
        /// </summary>
        static float R2(float v) => (float)Math.Round(v, 2);
    }
}
