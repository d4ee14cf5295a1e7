using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build {

    // Chooses places for beds: finds free floor, keeps the footprint clear and returns
    // position and yaw for each bed.

    public static class BedFinder53 {
        /// <summary>Bed prefab name.</summary>
        public const string BedPrefab = "bed";
        /// <summary>Clear space around a wall.</summary>
        public const double WallClear = 0.15;
        /// <summary>Clear space from a fireplace.</summary>
        public const double FireClear = 1.0;
        /// <summary>Clear space from a door and the way through it.</summary>
        public const double DoorClear = 1.6;
        /// <summary>Clear space from a staircase.</summary>
        public const double StairClear = 0.6;
        /// <summary>Gap between two beds.</summary>
        public const double BedGap = 0.3;
        /// <summary>Clear space when the room is short of floor (tight pass).</summary>
        public const double TightWallClear = 0.08;
        /// <summary>Doorway clear space in the tight pass (normally 1.6).</summary>
        public const double TightDoorClear = 1.0;
        /// <summary>Stair clear space in the tight pass (normally 0.6).</summary>
        public const double TightStairClear = 0.3;
        /// <summary>Search step, m.</summary>
        public const double Step = 0.25;
        /// <summary>Head room above the floor.</summary>
        public const double Headroom = 1.9;
        /// <summary>Below this floor area one bed is placed; at or above it the request is met in full.</summary>
        public const float DefaultTwoBedArea = 40f;

        /// <summary>Roles of pieces a bed must clear.</summary>
        const string Blocking = "wkngocrtsbpazuhldeg";

        /// <summary>Place every piece from the piece size table.</summary>
        public static List<Checks49.Placed> Place(IList<BlueprintPiece47> pieces) {
            List<Checks49.Placed> all = new List<Checks49.Placed>();
            if (pieces == null) return all;
            for (int i = 0; i < pieces.Count; i++) {
                BlueprintPiece47 p = pieces[i];
                if (p == null || string.IsNullOrEmpty(p.Name)) continue;
                float[] eul = p.Rot.Normalized().ToEuler();
                // The list index is passed on, so pieces keep their original index even when
                // earlier ones are skipped.
                Checks49.Placed pl = Checks49.Place(i, p.Name, "",
                    new[] { p.PosX, p.PosY, p.PosZ }, eul, Blueprint47.UniformScale(p));
                if (pl.Ok) all.Add(pl);
            }
            return all;
        }

        /// <summary>Lowest bottom of the structural pieces. 0 when there is none.</summary>
        public static float FootingY(IList<Checks49.Placed> placed) {
            double y = double.MaxValue;
            foreach (Checks49.Placed p in placed)
                if (p.Ok && Structural(p.Role)) y = Math.Min(y, p.Box.Min.Y);
            // double.MaxValue marks "no structural piece" and maps to 0.
            return y == double.MaxValue ? 0f : (float)Math.Round(y, 2);
        }

        /// <summary>Is the role a structural piece?</summary>
        internal static bool Structural(char role) {
            return "wkngofrctsbpaz".IndexOf(role) >= 0;
        }

        /// <summary>Choose floor and place beds. want: how many to aim for.</summary>
        public static FloorSurvey53 Survey(IList<BlueprintPiece47> pieces, int want = 2,
            float twoBedArea = DefaultTwoBedArea) {
            List<Checks49.Placed> all = Place(pieces);
            FloorSurvey53 s = new FloorSurvey53 { FootingY = FootingY(all) };

            Shape49 bed;
            if (!Shapes49.TryGet(BedPrefab, out bed)) { s.Note = "no bed in the checks' table"; return s; }

            List<Checks49.Placed> floors = all.Where(IsFlatFloor).ToList();
            if (floors.Count == 0) { s.Note = "no floor pieces"; return s; }
            // Floor levels, lowest first.
            List<double> levels = new List<double>();
            foreach (Checks49.Placed f in floors.OrderBy(f => f.Box.Max.Y)) {
                // Each top is compared with the last level kept, not the first. Tops 0, 0.04 and
                // 0.08 give levels 0 and 0.08, while 0, 0.03 and 0.5 give 0 and 0.5.
                if (levels.Count == 0 || f.Box.Max.Y - levels[levels.Count - 1] > 0.05)
                    levels.Add(f.Box.Max.Y);
            }
            List<Checks49.Placed> blockers = all.Where(p =>
                Blocking.IndexOf(p.Role) >= 0 && !IsFlatFloor(p)).ToList();

            // First with the normal clears; if nothing fits, once more with the tight ones.
            foreach (bool tight in new[] { false, true }) {
                foreach (double level in levels) {
                    List<Checks49.Placed> tiles = floors.Where(f => Math.Abs(f.Box.Max.Y - level) <= 0.05).ToList();
                    // The sum of the tile boxes' X by Z footprints, rounded to 0.1 m².
                    float area = (float)Math.Round(tiles.Sum(t => (t.Box.Max.X - t.Box.Min.X) * (t.Box.Max.Z - t.Box.Min.Z)), 1);
                    if (area < 4f) continue; // too small for a bed
                    // Obstacles on this level: the blockers, and floors of other levels.
                    List<Checks49.Placed> obstacles = blockers
                        .Concat(floors.Where(f => Math.Abs(f.Box.Max.Y - level) > 0.05)).ToList();
                    List<BedSpot53> placed = new List<BedSpot53>();
                    // Below twoBedArea at most one bed is aimed for; at or above it at least one.
                    // For example, area 30 with want 2 gives 1; area 45 with want 3 gives 3; want
                    // 0 below the area gives 0, so the level is skipped.
                    int goal = area >= twoBedArea ? Math.Max(1, want) : Math.Min(1, want);
                    for (int i = 0; i < goal; i++) {
                        BedSpot53 spot = Best(tiles, obstacles, all, level, placed, tight);
                        if (spot == null) break;
                        placed.Add(spot);
                    }
                    if (placed.Count == 0) continue;
                    s.FloorArea = area;
                    s.FloorY = (float)Math.Round(level, 2);
                    s.Beds.AddRange(placed);
                    if (placed.Count < goal) s.Note = "room for " + placed.Count + " of " + goal + " beds";
                    if (tight) s.Note = (s.Note.Length > 0 ? s.Note + "; " : "") + "tight pass";
                    return s;
                }
            }
            s.Note = "no free floor for a bed (" + levels.Count + " floor levels)";
            return s;
        }

        /// <summary>A flat floor piece: upright, floor role, less than 1.2 m high.</summary>
        public static bool IsFlatFloor(Checks49.Placed p) {
            // The up axis must be within about 8 degrees of vertical. Abs also accepts an
            // upside-down piece.
            return p.Ok && p.Role == 'f' && Math.Abs(p.M.Col(1).Y) > 0.99 &&
                   p.Box.Max.Y - p.Box.Min.Y < 1.2;
        }

        /// <summary>Best clear spot on the tiles of one level. tight = reduced clears.</summary>
        static BedSpot53 Best(List<Checks49.Placed> tiles, List<Checks49.Placed> obstacles,
            List<Checks49.Placed> all, double level, List<BedSpot53> taken, bool tight) {
            double x0 = tiles.Min(t => t.Box.Min.X), x1 = tiles.Max(t => t.Box.Max.X);
            double z0 = tiles.Min(t => t.Box.Min.Z), z1 = tiles.Max(t => t.Box.Max.Z);
            // The two most common wall and door yaws, snapped to 7.5 degrees.
            List<double> yaws = all.Where(p => p.Role == 'w' || p.Role == 'o')
                .Select(p => Math.Round(Mod(YawOf(p), 90.0) / 7.5) * 7.5 % 90)
                .GroupBy(v => v)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .Take(2).ToList();
            if (yaws.Count == 0) yaws.Add(0);
            // Obstacles standing between the level and the head room.
            List<Checks49.Placed> headroom = obstacles.Where(o => o.Box.Max.Y > level + 0.05 && o.Box.Min.Y < level + Headroom).ToList();
            // Pieces overhead, for the roof check.
            List<Checks49.Placed> roofs = all.Where(o => o.Box.Min.Y >= (level + Headroom) - 0.2).ToList();
            // Walls, doors and other standing pieces beside the floor, to back the bed against.
            List<Checks49.Placed> beside = all.Where(o =>
                (o.Role == 'w' || o.Role == 'o' || o.Role == 'k' || o.Role == 'g') &&
                o.Box.Max.Y > level + 0.5 && o.Box.Min.Y < level + 2.5).ToList();

            double R53(double v) => Math.Round(v, 2);
            // Beds already placed.
            List<Obb49> others = taken.Select(t => BedBox(t)).ToList();

            Cand best = null;
            foreach (double yaw in yaws) {
                for (int qi = 0; qi < 4; qi++) {           // the four quarter turns
                    // Up to two dominant yaws times four quarter turns gives at most eight
                    // orientations.
                    float rot = KitMath.NormYaw((float)(yaw + 90 * qi));
                    // The grid is aligned to multiples of Step starting at or below x0 (x0 = 1.1
                    // starts at 1.0). The 1e-6 keeps x1 in reach despite the accumulated rounding
                    // of the additions.
                    for (double x = Math.Floor(x0 / Step) * Step; x <= x1 + 1e-6; x += Step) {
                        for (double z = Math.Floor(z0 / Step) * Step; z <= z1 + 1e-6; z += Step) {
                            BedSpot53 s = new BedSpot53 {
                                X = (float)R53(x), Y = (float)R53(level), Z = (float)R53(z), Yaw = rot
                            };
                            Obb49 bed = BedBox(s);
                            // A bed box that cannot be built skips the candidate.
                            if (bed == null) continue;
                            // The whole footprint must be on a tile.
                            if (!Supported(bed, tiles, level)) continue;
                            if (!Clear(bed, headroom, tight)) continue;
                            if (others.Any(t => Obb49.Depth(Grow(bed, BedGap), t) > 0)) continue;
                            if (!Roofed(bed, roofs)) continue;
                            // Needs walls on three of the four sides, or two in the tight pass.
                            if (WallSides(bed, beside) < (tight ? 2 : 3)) continue;
                            double score = Score(bed, s, beside, all);
                            // The 1e-9 margin lets an equal score never replace an earlier
                            // candidate, so ties keep the first one found.
                            if (best == null || score < best.Score - 1e-9)
                                best = new Cand { Spot = s, Score = score };
                        }
                    }
                }
            }
            return best != null ? best.Spot : null;
        }

        sealed class Cand { public BedSpot53 Spot; public double Score; }

        /// <summary>
        /// C# % keeps the dividend's sign, so -30 % 90 is -30; adding m turns it into 60.
        /// </summary>
        static double Mod(double a, double m) { double v = a % m; return v < 0 ? v + m : v; }
        static double YawOf(Checks49.Placed p) {
            // Atan2(x, z) gives 0 for forward +Z and 90 for +X, and Mod keeps the result in
            // 0..360.
            V49 f = p.M.Col(2); return Mod(Math.Atan2(f.X, f.Z) * 180 / Math.PI, 360);
        }

        /// <summary>The bed piece's box at a spot.</summary>
        public static Obb49 BedBox(BedSpot53 s) {
            Checks49.Placed b = Checks49.Place(0, BedPrefab, "", new[] { s.X, s.Y, s.Z }, new[] { 0f, s.Yaw, 0f }, 1f);
            return b.Ok ? b.Box : null;
        }

        static Obb49 Grow(Obb49 b, double by) {
            // Sideways only; the height stays.
            Obb49 g = new Obb49 { C = b.C };
            // Half extents grow by `by` on axes 0 and 2, so each side moves out by `by`. Axis 1
            // (height) is left as is.
            for (int i = 0; i < 3; i++) { g.Ax[i] = b.Ax[i]; g.H[i] = b.H[i] + (i == 1 ? 0 : by); }
            g.Finish();
            return g;
        }

        /// <summary>A 5 x 5 grid of points over the footprint, just below the level -
        /// every point must be on a tile.</summary>
        static bool Supported(Obb49 bed, List<Checks49.Placed> tiles, double level) {
            // With u / 2 in {-1, -0.5, 0, 0.5, 1}, the 25 samples reach to 0.05 m inside each
            // edge. They are then dropped 0.02 m below the level so they sit inside the tile top.
            double hx = bed.H[0] - 0.05, hz = bed.H[2] - 0.05;   // just inside the footprint
            for (int u = -2; u <= 2; u++) {
                for (int v = -2; v <= 2; v++) {
                    V49 p = bed.C + bed.Ax[0] * (hx * (u / 2.0)) + bed.Ax[2] * (hz * (v / 2.0));
                    p = new V49(p.X, level - 0.02, p.Z);
                    bool on = false;
                    foreach (Checks49.Placed t in tiles) {
                        // The widened axis-aligned test is a cheap reject before the oriented
                        // Contains.
                        if (p.X >= t.Box.Min.X - 0.01 && p.X <= t.Box.Max.X + 0.01 &&
                            p.Z >= t.Box.Min.Z - 0.01 && p.Z <= t.Box.Max.Z + 0.01 &&
                            t.Box.Contains(p, 0.03)) { on = true; break; }
                    }
                    if (!on) return false;
                }
            }
            return true;
        }

        static bool Clear(Obb49 bed, List<Checks49.Placed> near, bool tight) {
            foreach (Checks49.Placed o in near) {
                // Per-role clears: fire, door, stairs, everything else.
                double c = o.Role == 'h' ? 1.0
                    : o.Role == 'o' ? (tight ? TightDoorClear : DoorClear)
                    : o.Role == 's' || o.Role == 'z' ? (tight ? TightStairClear : StairClear)
                    : tight ? TightWallClear : WallClear;
                // Axis-aligned rejection by the clear distance c, before the costlier oriented
                // depth test.
                if (o.Box.Max.X < bed.Min.X - c || o.Box.Min.X > bed.Max.X + c ||
                    o.Box.Max.Z < bed.Min.Z - c || o.Box.Min.Z > bed.Max.Z + c) continue;
                if (Obb49.Depth(Grow(bed, c), o.Box) > 0) return false;
                if (o.Slab != null && Obb49.Depth(Grow(bed, c), o.Slab) > 0) return false;
            }
            return true;
        }

        /// <summary>Something overhead at the head, the middle and the foot of the bed.</summary>
        static bool Roofed(Obb49 bed, List<Checks49.Placed> above) {
            // The samples lie at 80% of the half length toward each end.
            double[] iv = new[] { -0.8, 0, 0.8 };          // along the length: head, middle, foot
            foreach (double t in iv) {
                V49 pt = bed.C + bed.Ax[2] * (bed.H[2] * t);
                if (!above.Any(o => pt.X >= o.Box.Min.X && pt.X <= o.Box.Max.X &&
                                    pt.Z >= o.Box.Min.Z && pt.Z <= o.Box.Max.Z)) return false;
            }
            return true;
        }

        /// <summary>How many of the four sides have a wall within 12 m.</summary>
        static int WallSides(Obb49 bed, List<Checks49.Placed> walls) {
            int sides = 0;
            V49[] dirs53 = new[] { bed.Ax[0], bed.Ax[0] * -1, bed.Ax[2], bed.Ax[2] * -1 };
            V49 origin = new V49(bed.C.X, bed.Min.Y + 1.0, bed.C.Z);
            foreach (V49 d in dirs53) {
                // 47 samples per direction from 0.5 to 12 m, taken 1 m above the bed's bottom. The
                // first hit counts that side.
                for (double dist = 0.5; dist <= 12; dist += Step) {
                    V49 pt = origin + d * dist;
                    if (walls.Any(w => pt.X >= w.Box.Min.X - 0.05 && pt.X <= w.Box.Max.X + 0.05 &&
                                       pt.Z >= w.Box.Min.Z - 0.05 && pt.Z <= w.Box.Max.Z + 0.05 &&
                                       w.Box.Contains(pt, 0.05))) { sides++; break; }
                }
            }
            return sides;
        }

        /// <summary>Lower is better: head and sides close to a wall, far from doors;
        /// a tiny position term keeps the order stable.</summary>
        static double Score(Obb49 bed, BedSpot53 s, List<Checks49.Placed> walls, List<Checks49.Placed> all) {
            double Gap53(V49 dir, double half) {
                V49 c = new V49(bed.C.X, bed.Min.Y + 1.0, bed.C.Z);
                // Walks outward from the box face in 0.1 m steps for up to 3 m, 1 m above the
                // bed's bottom, and returns 3 when nothing is hit.
                for (double t = half; t <= half + 3; t += 0.1) {
                    V49 pt = c + dir * t;
                    if (walls.Any(w => w.Box.Contains(pt, 0.02))) return t - half;
                }
                return 3;
            }
            double head = Gap53(bed.Ax[2] * -1, bed.H[2]);     // headboard backed by a wall
            double sides = Math.Min(Gap53(bed.Ax[0], bed.H[0]), Gap53(bed.Ax[0] * -1, bed.H[0]));
            double door = 10;
            foreach (Checks49.Placed p in all) {
                if (p.Role != 'o') continue;
                door = Math.Min(door, Math.Sqrt((p.Box.C.X - bed.C.X) * (p.Box.C.X - bed.C.X) +
                                                (p.Box.C.Z - bed.C.Z) * (p.Box.C.Z - bed.C.Z)));
            }
            // A wall gap at the head weighs four times a side gap, and each metre to the nearest
            // door, up to 10, lowers the score by 0.2. Head 0, side 0.2 and door 5 give -0.8 plus
            // the tiny term.
            return 4.0 * head + 1.0 * sides - 0.2 * Math.Min(door, 10) +
                   0.0001 * (s.X + 0.001 * s.Z + 0.000001 * s.Yaw);
        }
    }
}
