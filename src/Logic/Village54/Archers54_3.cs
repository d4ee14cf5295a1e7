/*
 * Plans, reads back and runs archers on the walls of walled medium and large villages.
 * AddPlatforms takes candidate spots from Spots, which rejects spans near gates and spans
 * overlapping what Blockers reports as already standing, and spaces them apart with Fits. It then
 * builds each platform through a Kit tagged 'archers#n' and adds a flatten marker for it. Read
 * later finds those parts and the wall pieces in a layout and turns each deck tile into an
 * inward-facing post, and PostOrder spreads archers over the platforms. At run time Pick chooses
 * the nearest shootable target, with Protected bodies acting as cover, Aim gives the shot
 * direction, and RaidWatch folds per-tick raid counts into at most one report a day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    // Archers on the wall walk of walled villages: platform placement, the layout read-back
    // and the target pick.
    public static class Archers54_3
    {
        // An archer platform's part, 'archers#1'..
        public const string PartPrefix = "archers#";

        // The config section.
        public const string Section = "VillageArchers";

        // The settled part's own ZDO keys.
        public const string KeyArcher = "vg_l543_archer";
        public const string KeySite = "vg_l543_site";
        public const string KeySlot = "vg_l543_slot";
        public const string KeyPost = "vg_l543_post";
        public const string KeyFacing = "vg_l543_facing";
        public const string KeyFrame = "vg_l543_frame";
        public const string KeyAreaMin = "vg_l543_area_min";
        public const string KeyAreaMax = "vg_l543_area_max";
        public const string KeyTown = "vg_l543_town";
        public const string KeyHits = "vg_l543_hits";
        public const string KeySeeded = "vg_l543_seeded";

        public const string TokDroveOff = "$vg_l534_hist_archers543";

        public const string BowPrefab = "Bow";

        public const bool DefaultEnabled = true;

        public static string BowSlot { get { return BowPrefab + ":1:100"; } }

        // "swamp-settlement" -> "SwampSettlement".
        public static string ConfigKey(string layout)
        {
            // Empty pieces are dropped, so "a--b" and "-a-b-" both give "AB", and null gives an
            // empty key.
            return string.Concat((layout ?? "").Split('-').Where(s => s.Length > 0).Select(
                s => char.ToUpperInvariant(s[0]) + s.Substring(1)));
        }

        // Two on a medium's wall, four on a large one's; none where there is nothing to stand on.
        public const int DefaultMediumArchers = 2;
        public const int DefaultTownArchers = 4;
        public const int MaxArchers = 8;

        public static int DefaultCount(string layout)
        {
            // A layout unknown to Settlements51R gets no archers at all, whatever its size would
            // have been.
            SettlementDef51R def = Settlements51R.ByLayout(layout);
            if (def == null) { return 0; }
            switch (def.Size)
            {
                case VillageSize51.Large: return DefaultTownArchers;
                case VillageSize51.Medium: return DefaultMediumArchers;
                default: return 0; // small = none
            }
        }

        public static int ClampCount(int n)
        {
            // Holds the configured count to 0..MaxArchers, so 12 becomes 8 and -3 becomes 0.
            return Math.Max(0, Math.Min(MaxArchers, n));
        }

        /// <summary>
        /// The Clamp helpers below keep each setting inside its Min/Max pair. The respawn time is
        /// in minutes, while ShouldSpawn compares seconds, so 20 minutes is 1200 seconds there.
        /// </summary>
        public const float DefaultRange = 40f;
        public const float DefaultShotSeconds = 3.0f;
        public const float DefaultDamage = 18f;
        public const float DefaultRespawnMinutes = 20f;
        public const float MinRange = 10f;
        public const float MaxRange = 80f;
        public const float MinShot = 1.0f;
        public const float MaxShot = 30f;
        public const float MinDamage = 1f;
        public const float MaxDamage = 200f;
        public const float MinRespawn = 1f;
        public const float MaxRespawn = 600f;

        public static float ClampRange(float v) { return Clamp(v, MinRange, MaxRange, DefaultRange); }
        public static float ClampShot(float v) { return Clamp(v, MinShot, MaxShot, DefaultShotSeconds); }
        public static float ClampDamage(float v) { return Clamp(v, MinDamage, MaxDamage, DefaultDamage); }
        public static float ClampRespawn(float v) { return Clamp(v, MinRespawn, MaxRespawn, DefaultRespawnMinutes); }

        private static float Clamp(float v, float lo, float hi, float def)
        {
            // The NaN check comes first because Math.Min and Math.Max pass NaN through. A NaN
            // setting therefore falls back to the default rather than reaching the game.
            // Infinities still clamp to lo or hi.
            if (float.IsNaN(v)) { return def; }
            return Math.Max(lo, Math.Min(hi, v));
        }

        // The configured count clamped, never more than the village has posts for.
        public static int Wanted(int configured, int posts)
        {
            // The post count caps the configured count: configured 6 with 3 posts gives 3, and a
            // negative post count gives 0.
            return Math.Max(0, Math.Min(ClampCount(configured), posts));
        }

        /// <summary>
        /// This is the base interval handed to VillageLife54.TickSeconds with the nearest player's
        /// distance. The actual period comes from that method.
        /// </summary>
        public const float SiteSeconds = 5f;

        // How often a lit village looks around for someone to shoot.
        public const float ScanSeconds = 1f;

        public static float SiteInterval(float nearestPlayer)
        {
            return VillageLife54.TickSeconds(SiteSeconds, nearestPlayer);
        }

        public static float ScanInterval(float nearestPlayer)
        {
            return VillageLife54.TickSeconds(ScanSeconds, nearestPlayer);
        }

        // The target's body for the line-of-fire test.
        public const float BodyRadius = 0.6f;
        public const float BodyHeight = 2.5f;

        // Raiders and monsters are always shot; a vampire only when revealed here.
        public static bool MayShoot(ArcherKind54_3 kind, bool revealedHere)
        {
            // The default branch covers None, Animal and any other kind, so only the three listed
            // kinds can ever be shot.
            switch (kind)
            {
                case ArcherKind54_3.Raider:
                case ArcherKind54_3.Monster:
                    return true;
                case ArcherKind54_3.Vampire:
                    return revealedHere;
                default:
                    return false;
            }
        }

        public static float DamageFactor(ArcherKind54_3 kind, bool revealedHere)
        {
            // Damage is all-or-nothing. A shootable kind takes full damage and every other kind
            // takes none.
            return MayShoot(kind, revealedHere) ? 1f : 0f;
        }

        public static float PieceDamageFactor()
        {
            // This always returns zero, so an archer's arrows never damage built pieces.
            return 0f;
        }

        public static bool Protected(ArcherKind54_3 kind, bool revealedHere)
        {
            // A body counts as protected when it may not be shot but is neither an animal nor
            // None, for example a vampire not revealed here. Pick uses these bodies as cover.
            return !MayShoot(kind, revealedHere)
                && kind != ArcherKind54_3.Animal && kind != ArcherKind54_3.None;
        }

        // Does any body's vertical slab meet the cylinder (xz within the body radius) the
        // straight arrow flies through?
        public static bool LineOfFireClear(float fx, float fy, float fz,
                                           float tx, float ty, float tz,
                                           IList<float[]> bodies)
        {
            // No bodies means nothing can block the shot.
            if (bodies == null || bodies.Count == 0) { return true; }
            float dx = tx - fx, dz = tz - fz, dy = ty - fy;
            // The value a is the squared horizontal length of the shot. The test runs in the xz
            // plane first and checks heights afterwards.
            float a = dx * dx + dz * dz;
            foreach (float[] body in bodies)
            {
                // Each body is read as {x, feet y, z}; shorter or null entries are skipped rather
                // than failing.
                if (body == null || body.Length < 3) { continue; }
                float lo, hi;
                if (a < 1e-6f)
                {
                    float ex = body[0] - fx, ez = body[2] - fz;
                    if (ex * ex + ez * ez > BodyRadius * BodyRadius) { continue; }
                    lo = 0f; hi = 1f;
                }
                else
                {
                    float ox = fx - body[0], oz = fz - body[2];
                    // This solves |o + t·d|² = R² for the fraction t along the shot where the xz
                    // line enters and leaves the body's circle. A negative discriminant means the
                    // line misses the circle entirely.
                    float b = 2f * (dx * ox + dz * oz);
                    float c = ox * ox + oz * oz - BodyRadius * BodyRadius;
                    float disc = b * b - 4f * a * c;
                    if (disc < 0f) { continue; }
                    float root = (float)Math.Sqrt(disc);
                    lo = (-b - root) / (2f * a);
                    hi = (-b + root) / (2f * a);
                }
                // Clip to the segment: [lo,hi] ∩ [0,1].
                lo = Math.Max(lo, 0f);
                hi = Math.Min(hi, 1f);
                if (lo > hi) { continue; }
                // Height is linear in t, so the arrow's heights across the chord are bounded by
                // its heights at the two ends. Here loY is the larger of the two and hiY the
                // smaller.
                float sa = fy + dy * lo, sb = fy + dy * hi;
                float loY = Math.Max(sa, sb), hiY = Math.Min(sa, sb);
                // The shot is clear of this body when even its highest point over the chord is
                // below the feet, or its lowest point is above the head. Example: a shot from
                // (0,5,0) to (10,1,0) past a body at (5,0,0) has chord t from 0.44 to 0.56 and
                // heights 3.24 to 2.76. Since 2.76 is above 0+2.5, the arrow passes overhead.
                if (loY < body[1] || hiY > body[1] + BodyHeight) { continue; }
                return false; // a body's slab in the shot's cylinder: it is blocked
            }
            return true;
        }

        public static bool InsideArea(
            float ox, float oz, float oyaw, KitRect area, float x, float z)
        {
            // The point is moved into the frame of the origin and yaw before the test, so area is
            // expressed in that local frame. The small tolerance keeps points lying exactly on an
            // edge inside.
            PieceVec v = KitMath.Rot(new PieceVec(x - ox, 0f, z - oz), -oyaw);
            return area.Contains(v.X, v.Z, 0.001f);
        }

        // Nearest shootable target in range, inside the area, with clear line of fire; -1 if none.
        public static int Pick(float ax, float ay, float az, float eye,
                               IList<ArcherTarget54_3> all, float range,
                               float ox, float oz, float oyaw, KitRect area,
                               Func<int, bool> clearOfWorld = null,
                               List<float[]> scratch = null)
        {
            // The result is an index into all, not a target object, and the optional clearOfWorld
            // callback receives the same index.
            if (all == null || all.Count == 0) { return -1; }
            // The occluders: every living protected body. A scratch buffer is reused.
            List<float[]> boxes = scratch ?? new List<float[]>();
            // The caller's scratch list is cleared and refilled, so its previous contents are
            // lost.
            boxes.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                ArcherTarget54_3 c = all[i];
                if (c.Dead || !Protected(c.Kind, c.Revealed)) { continue; }
                // Shootable targets are never added as cover, so a target cannot block the line of
                // fire to itself.
                boxes.Add(new[] { c.X, c.Y, c.Z });
            }

            int best = -1;
            // The range test is horizontal only and keeps targets exactly at range. bestD2 stays
            // fixed as the range limit and is not narrowed.
            float bestD2 = range * range;
            float eyeY = ay + eye;
            // Candidates sorted by distance so the line-of-fire test runs nearest-out until one clears.
            List<int> order = new List<int>();
            for (int i = 0; i < all.Count; i++)
            {
                ArcherTarget54_3 c = all[i];
                if (c.Dead || !MayShoot(c.Kind, c.Revealed)) { continue; }
                if ((c.X - ax) * (c.X - ax) + (c.Z - az) * (c.Z - az) > bestD2) { continue; }
                if (!InsideArea(ox, oz, oyaw, area, c.X, c.Z)) { continue; }
                order.Add(i);
            }
            // Sorting by horizontal distance lets the loop stop at the first target that passes
            // both blocking tests. The clearOfWorld callback therefore runs only for candidates
            // already clear of bodies, nearest first.
            order.Sort((p, q) => Dist2(all[p], ax, az).CompareTo(Dist2(all[q], ax, az)));
            foreach (int i in order)
            {
                ArcherTarget54_3 c = all[i];
                // The shot runs from the archer's eye height to the target's aim point, not its
                // feet.
                if (!LineOfFireClear(ax, eyeY, az, c.X, c.Y + c.AimHeight, c.Z, boxes)) { continue; }
                if (clearOfWorld != null && !clearOfWorld(i)) { continue; }
                best = i;
                break;
            }
            return best;
        }

        private static float Dist2(ArcherTarget54_3 c, float x, float z)
        {
            return (c.X - x) * (c.X - x) + (c.Z - z) * (c.Z - z);
        }

        // Straight at the target when level or the speed is unknown; otherwise the low-angle
        // ballistic solution.
        public static PieceVec Aim(float fx, float fy, float fz, float tx, float ty, float tz,
                                   float speed, float gravity)
        {
            // The value d is horizontal distance and dy is the rise. Below 0.01 m of horizontal
            // distance, or with no speed or gravity, the aim is the plain straight direction.
            float dx = tx - fx, dz = tz - fz, dy = ty - fy;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            PieceVec straight = KitMath.Unit(new PieceVec(dx, dy, dz));
            if (d < 0.01f || gravity <= 0f || speed <= 0f) { return straight; }
            float v2 = speed * speed;
            // This is the discriminant of the projectile angle equation, v⁴ − g(g·d² + 2·dy·v²). A
            // negative value means the speed cannot reach the target, and the straight aim is used
            // instead.
            float disc = v2 * v2 - gravity * (gravity * d * d + 2f * dy * v2);
            if (disc < 0f) { return straight; } // out of range
            // Taking the minus root gives the flatter of the two firing angles. Example: speed 20,
            // gravity 10, d 20, dy 0 gives disc 120000 and tan θ ≈ 0.268, so θ ≈ 15°, whose range
            // v²·sin2θ/g is 20.
            float theta = (float)Math.Atan((v2 - Math.Sqrt(disc)) / (gravity * d));
            float cos = (float)Math.Cos(theta), sin = (float)Math.Sin(theta);
            // The result is a unit vector, with the horizontal direction scaled by cos θ and the
            // vertical set to sin θ.
            return new PieceVec(dx / d * cos, sin, dz / d * cos);
        }

        // ---------------------------------------------------------------- posts

        // Every platform's first post before anyone's second.
        public static List<int> PostOrder(IList<ArcherPost54_3> posts)
        {
            List<int> order = new List<int>();
            if (posts == null) { return order; }
            // Post indices are grouped by platform number in ascending order, and each group keeps
            // the order the posts have in the list.
            List<List<int>> sides = posts
                .Select((p, i) => new { p, i })
                .GroupBy(x => x.p.Platform).OrderBy(g => g.Key)
                .Select(g => g.Select(x => x.i).ToList())
                .ToList();
            int most = sides.Count == 0 ? 0 : sides.Max(s => s.Count);
            // The groups are dealt round-robin: platform 1 with posts 0,1,2 and platform 2 with
            // posts 3,4 give 0,3,1,4,2. Archers are therefore spread over platforms before any
            // platform gets a second one.
            for (int n = 0; n < most; n++)
            {
                foreach (List<int> side in sides)
                {
                    if (n < side.Count) { order.Add(side[n]); }
                }
            }
            return order;
        }

        public static bool ShouldSpawn(bool seeded, double emptySinceSeconds, double respawnSeconds)
        {
            // An unseeded village always spawns. A seeded one spawns again only once it has stood
            // empty for the full respawn time.
            return !seeded || emptySinceSeconds >= respawnSeconds;
        }

        // ------------------------------------------------------------ fold geometry

        // How far a platform's tile keeps from a gate along its wall.
        public const float GateKeep = 4.5f;

        // How far a platform keeps from anything already standing.
        public const float Clearance = 1.0f;

        public const float Spacing = 12f;

        // The deck's top above its piece pivot.
        public const float DeckTopAbovePivot = 0.097f;

        public const string DeckPiece = "wood_floor";

        /// <summary>
        /// These sizes match the default archer counts: two platforms for Medium, four for Large,
        /// and none for any other size.
        /// </summary>
        public static int PlatformsFor(VillageSize51 size)
        {
            switch (size)
            {
                case VillageSize51.Large: return LargePlatforms;
                case VillageSize51.Medium: return MediumPlatforms;
                default: return 0;
            }
        }

        public const int MediumPlatforms = 2;

        public const int LargePlatforms = 4;

        // Adds the archer platforms to the layout, with a flatten marker each; returns the spots used.
        public static List<Spot> AddPlatforms(SettlementDef51R d, VillagePlan51 plan,
                                              LayoutFile47 l, Catalogue cat)
        {
            List<Spot> spots = new List<Spot>();
            // In every early-return case no pieces, markers or notes are added to the layout.
            if (d == null || plan == null || l == null || cat == null) { return spots; }
            if (d.Kind == VillageKind51.Steading) { return spots; }
            if (!plan.Walled) { return spots; }
            int want = PlatformsFor(plan.Size);
            if (want <= 0) { return spots; }

            // One spot per side, the one nearest a gate; the sides nearest a gate first.
            List<Spot> all = Spots(plan, l, cat);
            // The first pass takes each side's spot nearest a gate, breaking ties by the lowest
            // At. The sides whose best spot is nearest a gate are tried first.
            foreach (Spot row in all
                        .GroupBy(s => s.Side)
                        .Select(g => g.OrderBy(x => x.GateDistance).ThenBy(x => x.At).First())
                        .OrderBy(s => s.GateDistance)
                        .ThenBy(s => s.Side))
            {
                if (spots.Count >= want) { break; }
                if (Fits(row, spots)) { spots.Add(row); }
            }
            // An already chosen spot always overlaps itself once grown, so Fits rejects it here
            // and the top-up cannot add a spot twice.
            if (spots.Count < want)
            {
                // Top up: spots on any side, nearest a gate first, still gated by Fits,
                // still held under the cap.
                foreach (Spot row in all
                            .OrderBy(s => s.GateDistance)
                            .ThenBy(s => s.Side)
                            .ThenBy(s => s.At))
                {
                    if (spots.Count >= want) { break; }
                    if (Fits(row, spots)) { spots.Add(row); }
                }
            }
            // The spots are re-sorted into wall order so that the archers#n numbers follow the
            // sides and distances rather than the order they were picked. Read and PostOrder rely
            // on these numbers.
            spots = spots.OrderBy(s => s.Side).ThenBy(s => s.At).ToList();

            Kit k = new Kit(cat, null);
            for (int i = 0; i < spots.Count; i++)
            {
                Spot s = spots[i];
                WallSide51 w = plan.Wall[s.Side];
                // The part must be set before the build so every piece of this platform carries
                // its archers#n tag.
                k.Part = PartPrefix + (i + 1).ToString(CultureInfo.InvariantCulture);
                // This rebuilds the platform at the chosen distance along the side. Its footprint,
                // grown by half a metre, becomes the flatten pad.
                KitRect used = k.ArcherPlatform54_3(
                    new PieceVec(w.From.X, 0f, w.From.Z),
                    new PieceVec(w.To.X, 0f, w.To.Z),
                    s.At, "wood_pole2", DeckPiece, "wood_fence", "wood_stepladder").Footprint.Grow(0.5f);

                // In the mistlands the flatten also clears around the platform.
                bool mist = plan.Request.Biome == VillageBiome51.Mistlands;
                // The flatten levels to the wall side's level and uses "rect" with w and d, the
                // same fields PadBox reads back. F writes them in invariant culture.
                l.Markers.Add(new LayoutMarker47
                {
                    Type = "flatten",
                    Pos = new[] { R2(used.CentreX), 0f, R2(used.CentreZ) },
                    Rot = new float[3],
                    Data = "part=" + k.Part +
                           ";base=" + F(w.Level) +
                           ";shape=rect" +
                           ";w=" + F(R2(used.Width)) +
                           ";d=" + F(R2(used.Depth)) +
                           ";level=" + F(w.Level) +
                           ";smooth=" + F(plan.Sizes.FlattenSmooth) +
                           ";paint=" +
                           ";mode=level" + (mist
                               ? ";clear=" + F((float)Math.Ceiling(Math.Max(used.Width, used.Depth) / 2f + 2f))
                               : "")
                });
            }
            // The part is reset so nothing built later through this kit is tagged as a platform.
            k.Part = "";

            // Inserted before the first plot's part, so the plots keep their order.
            int firstPlot = l.Pieces.FindIndex(
                p => p.Part != null && p.Part.StartsWith("plot#", StringComparison.Ordinal));
            // When the layout has no plot parts, the platform pieces are appended at the end.
            l.Pieces.InsertRange(firstPlot < 0 ? l.Pieces.Count : firstPlot, k.Result.ToLayoutPieces());
            l.Markers.AddRange(k.Result.Markers);
            if (spots.Count > 0) { l.Notes.Add("P-VAMP-54 3: " + spots.Count + " archers' watch platform" + (spots.Count == 1 ? "" : "s") + " (archers#1.." + spots.Count + ", Kit.ArcherPlatform54_3: a 4 × 2 m deck 2 m up behind the wall near a gate, a step ladder and an end fence); the server keeps [VillageArchers] archers on their posts."); }
            if (spots.Count < want) { l.Notes.Add("P-VAMP-54 3: room for " + spots.Count + " of " + want + " archers' platforms only."); }
            return spots;
        }

        // Every usable platform spot along every wall side, clear of gates and of what
        // already stands.
        public static List<Spot> Spots(VillagePlan51 plan, LayoutFile47 l, Catalogue cat)
        {
            List<Spot> spots = new List<Spot>();
            // Blockers are gathered once, before the loop, from the layout as it is. Platforms
            // added later by AddPlatforms are not among them.
            List<Obb2> blockers = Blockers(l, cat); // everything already standing
            for (int s = 0; s < plan.Wall.Count; s++)
            {
                WallSide51 w = plan.Wall[s];
                PieceVec from = new PieceVec(w.From.X, 0f, w.From.Z);
                PieceVec to = new PieceVec(w.To.X, 0f, w.To.Z);
                float length = KitMath.Flat(to - from).Length;

                // Distances run in 2 m steps from 4 m, keeping at + 4 within 4 m of the far end. A
                // 20 m side tries 4, 6, 8, 10 and 12.
                for (float at = 4f; at + 4f <= length - 4f + 0.01f; at += 2f)
                {
                    // Does a gate's keep band reach into the platform's span?
                    float lo = at - 2f, hi = at + 4f;
                    bool gateAt = w.Gates.Any(g =>
                        hi > g - GateKeep - 0.01f && lo < g + GateKeep + 0.01f);
                    if (gateAt) { continue; }

                    // Each try builds into a fresh Kit, so rejected attempts leave nothing behind.
                    Kit k = new Kit(cat, null);
                    ArcherDeck54_3 rail;
                    try
                    {
                        rail = k.ArcherPlatform54_3(from, to, at, "wood_pole2", DeckPiece, "wood_fence", "wood_stepladder");
                    }
                    catch (ArgumentException)
                    {
                        continue; // a span with no usable tile at all
                    }

                    KitRect used = rail.Footprint;
                    // The clearance box is the footprint grown by Clearance on every side and
                    // placed axis-aligned, with yaw 0.
                    Obb2 grown = Obb2.Of(new PieceVec(used.CentreX, 0f, used.CentreZ),
                                         used.Width + 2f * Clearance,
                                         used.Depth + 2f * Clearance, 0f, false);
                    if (blockers.Any(b => b.Overlaps(grown))) { continue; }
                    // The distance is measured from the span's centre, at + 1, to the nearest
                    // gate. A side with no gates gets 1000, so its spots sort after every gated
                    // spot.
                    float gate = w.Gates.Count == 0 ? 1000f
                        : w.Gates.Min(g => Math.Abs((lo + hi) / 2f - g));
                    spots.Add(new Spot { Side = s, At = at, GateDistance = gate, Footprint = used });
                }
            }
            return spots;
        }

        private static bool Fits(Spot s, List<Spot> chosen)
        {
            // Each pair of footprints is grown by 6 before the overlap test, which keeps the
            // platforms well apart. An empty selection always fits.
            return chosen.All(c =>
                !c.Footprint.Grow(6f).Overlaps(s.Footprint.Grow(6f), 0.001f));
        }

        // Everything already in the layout, as one footprint each: pieces other than the
        // wall, non-wall flattens, streets and designed houses.
        private static List<Obb2> Blockers(LayoutFile47 l, Catalogue cat)
        {
            List<Obb2> list = new List<Obb2>();
            foreach (LayoutPiece47 x in l.Pieces)
            {
                PieceInfo pi;
                // Wall pieces are left out because platforms are meant to stand against the wall.
                // Prefabs the catalogue does not know are ignored.
                if (IsWallPart(x.Part) || !cat.TryGet(x.Prefab, out pi)) { continue; }
                KitRect foot = Kit.Footprint(pi, new PieceVec(x.Pos[0], x.Pos[1], x.Pos[2]),
                                             x.Rot != null && x.Rot.Length > 1 ? x.Rot[1] : 0f);
                // The rotated footprint is stored as an axis-aligned box of its rectangle, not
                // with the piece's yaw.
                list.Add(Obb2.Of(new PieceVec(foot.CentreX, 0f, foot.CentreZ),
                                 foot.Width, foot.Depth, 0f, false));
            }
            foreach (LayoutMarker47 x in l.Markers)
            {
                if (x.Type == "flatten")
                {
                    Dictionary<string, string> kv = BpHouse51R.Fields(x.Data);
                    string part;
                    kv.TryGetValue("part", out part);
                    if (IsWallPart(part)) { continue; }
                    Obb2? box = PadBox(x, kv);
                    if (box.HasValue) { list.Add(box.Value); }
                }
                else if (x.Type == "street")
                {
                    Dictionary<string, string> kv = BpHouse51R.Fields(x.Data);
                    string to;
                    if (!kv.TryGetValue("to", out to)) { continue; }
                    string[] n = to.Split(',');
                    float tx, tz;
                    // A street whose "to" field is missing or is not exactly "x,z" is skipped.
                    if (n.Length != 2
                        || !float.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out tx)
                        || !float.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out tz))
                    { continue; }
                    float w;
                    string ws;
                    float wv;
                    // A missing or unreadable width defaults to 3 m.
                    w = kv.TryGetValue("w", out ws)
                        && float.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out wv)
                        ? wv : 3f;
                    Street51 street = new Street51
                    {
                        From = new PieceVec(x.Pos[0], 0f, x.Pos[2]),
                        To = new PieceVec(tx, 0f, tz),
                        Width = w
                    };
                    // A street of almost zero length is dropped before a box is made for it.
                    if (street.Length < 0.01f) { continue; }
                    list.Add(VillagePlanner.StreetBox(street, 0f));
                }
                else if (x.Type == "bp-house")
                {
                    BpHouse51R b = BpHouse51R.Read(x, null);
                    if (b == null) { continue; }
                    list.Add(Obb2.Of(new PieceVec(b.X, 0f, b.Z), b.W, b.D, b.Yaw, false));
                }
            }
            return list;
        }

        private static bool IsWallPart(string part)
        {
            // The match is exact and ordinal: "wall" or any "wall#..." part. Null and other names
            // do not match.
            return part == "wall" || (part != null && part.StartsWith("wall#", StringComparison.Ordinal));
        }

        // A flatten's pad: a rotated rectangle for 'rect', otherwise a circle (or square) of radius r.
        private static Obb2? PadBox(LayoutMarker47 mk, Dictionary<string, string> kv)
        {
            // A missing or unparsable field falls back to the given default instead of failing.
            float Num(string key, float def)
            {
                string text;
                float value;
                if (!kv.TryGetValue(key, out text)
                    || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return def;
                }
                return value;
            }

            string shape;
            kv.TryGetValue("shape", out shape);
            PieceVec c = new PieceVec(mk.Pos[0], 0f, mk.Pos[2]);
            float yaw = mk.Rot != null && mk.Rot.Length > 1 ? mk.Rot[1] : 0f;
            if (shape == "rect")
            {
                return Obb2.Of(c, Num("w", 2f), Num("d", 2f), yaw, false);
            }
            float r = Num("r", 1f);
            // A circle is stored as the square that encloses it, side 2r. Only "square" keeps the
            // marker's yaw, because a circle's box needs none.
            return Obb2.Of(c, 2f * r, 2f * r, shape == "square" ? yaw : 0f, false);
        }

        // ---------------------------------------------------------------- the read

        public static ArcherSite54_3 Read(LayoutFile47 l)
        {
            // A null layout yields an empty site with HasArea left unset.
            ArcherSite54_3 r = new ArcherSite54_3();
            if (l == null) { return r; }

            // The wall's own piece bounds, straight from the layout's parts.
            float mnX = float.MaxValue, mnZ = float.MaxValue, mxX = float.MinValue, mxZ = float.MinValue;
            for (int i = 0; i < l.Pieces.Count; i++)
            {
                LayoutPiece47 p = l.Pieces[i];
                if (IsWallPart(p.Part))
                {
                    // The bounds come from wall piece pivots only, not their footprints, so the
                    // area is slightly smaller than the wall's outer extent.
                    mnX = Math.Min(mnX, p.Pos[0]); mnZ = Math.Min(mnZ, p.Pos[2]);
                    mxX = Math.Max(mxX, p.Pos[0]); mxZ = Math.Max(mxZ, p.Pos[2]);
                    continue;
                }
                int plat = PlatformOf(p.Part);
                if (plat <= 0) { continue; }
                int last;
                // For each platform this keeps the highest piece index carrying its part.
                r.LastPiece[plat] = r.LastPiece.TryGetValue(plat, out last) ? Math.Max(last, i) : i;
                // Only deck tiles become posts; poles, fences and ladders are ignored.
                if (p.Prefab != DeckPiece) { continue; }
                List<PieceVec> list;
                if (!r.DeckTiles.TryGetValue(plat, out list)) { r.DeckTiles[plat] = list = new List<PieceVec>(); }
                list.Add(new PieceVec(p.Pos[0], p.Pos[1], p.Pos[2]));
            }
            // If no wall piece exists the bounds stay inverted, and the site is returned without
            // an area or posts.
            if (mnX > mxX) { return r; }
            r.HasArea = true;
            r.Area = new KitRect(mnX, mnZ, mxX, mxZ);

            // One post per deck tile, facing into the walled area.
            foreach (KeyValuePair<int, List<PieceVec>> side in r.DeckTiles.OrderBy(kv => kv.Key))
            {
                List<PieceVec> tiles = side.Value;
                if (tiles.Count == 0) { continue; }

                // The platform's direction runs from its first listed tile to its last. A single
                // tile falls back to +X.
                PieceVec along = tiles.Count > 1
                    ? KitMath.Unit(KitMath.Flat(tiles[tiles.Count - 1] - tiles[0])) : new PieceVec(1f, 0f, 0f);
                PieceVec centre = new PieceVec(tiles.Average(t => t.X), 0f, tiles.Average(t => t.Z));
                PieceVec union = new PieceVec(r.Area.CentreX, 0f, r.Area.CentreZ);
                PieceVec inward = new PieceVec(-along.Z, 0f, along.X);
                // The perpendicular is flipped if needed so that it points from the platform's
                // centre towards the centre of the wall area.
                if (KitMath.Dot(inward, union - centre) < 0f) { inward = -inward; }
                // Posts are ordered along the platform, and each one stands on the deck top rather
                // than on the tile's pivot.
                foreach (PieceVec tile in tiles.OrderBy(t => KitMath.Dot(t - tiles[0], along)))
                {
                    r.Posts.Add(new ArcherPost54_3
                    {
                        Platform = side.Key,
                        X = tile.X,
                        Y = tile.Y + DeckTopAbovePivot,
                        Z = tile.Z,
                        Yaw = KitMath.YawOfForward(inward)
                    });
                }
            }
            return r;
        }

        public static int PlatformOf(string part)
        {
            int n;
            // "archers#3" gives 3, while null, "archers#0", "archers#-1" and "archers#x" give 0,
            // which callers treat as not a platform.
            return part != null && part.StartsWith(PartPrefix, StringComparison.Ordinal)
                && int.TryParse(part.Substring(PartPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                && n > 0 ? n : 0;
        }
        // ---------------------------------------------------------------- shared

        private static float R2(float v) { return (float)Math.Round(v, 2); }
        /// <summary>
        /// The invariant culture always writes a dot decimal, with at most two decimals and no
        /// trailing zeros: 2.0 becomes "2" and 1.5 becomes "1.5".
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// No RPC names are registered for this feature.
        /// </summary>
        public static readonly string[] Rpcs = new string[0];

        /// <summary>
        /// All eleven Key constants are listed here.
        /// </summary>
        public static readonly string[] ZdoKeys =
        {
            KeyArcher, KeySite, KeySlot, KeyPost, KeyFacing, KeyFrame,
            KeyAreaMin, KeyAreaMax, KeyTown, KeyHits, KeySeeded
        };

        // Tracks a raid inside the village; Step reports once per day when a raid with hits ends.
        public sealed class RaidWatch
        {
            public bool Active;
            public int Hits;
            public long LastDay = long.MinValue;

            /// <summary>
            /// Returns true only on the step where a raid ends, when it scored hits, and no earlier
            /// raid has reported on the same day.
            /// </summary>
            public bool Step(int raidersInside, int newHits, long day)
            {
                if (raidersInside > 0)
                {
                    // Hits restart from zero when a new raid begins. Negative counts are ignored
                    // both during and at the end of a raid.
                    if (!Active) { Active = true; Hits = 0; }
                    Hits += Math.Max(0, newHits);
                    return false;
                }
                if (!Active) { return false; }
                Active = false;
                Hits += Math.Max(0, newHits);
                // LastDay starts at long.MinValue, so the first raid with hits always reports. A
                // second raid on day 5 after one already reported on day 5 returns false.
                if (Hits <= 0 || day == LastDay) { return false; }
                LastDay = day;
                return true;
            }
        }

        /// <summary>
        /// These are layout names, and ConfigKey turns each one into its config key, so
        /// "town-market" becomes "TownMarket".
        /// </summary>
        public static readonly string[] Kinds =
        {
            "vs-village", "vs-steading", "swamp-settlement", "mountain-settlement",
            "mistlands-settlement", "town-hamlet", "town-fishing", "town-market"
        };

        public sealed class Spot
        {
            /// <summary>
            /// Side is the index into plan.Wall, and At is the distance along that side from its
            /// From end.
            /// </summary>
            public int Side;
            public float At;
            public float GateDistance;
            /// <summary>
            /// This is the platform's footprint before any growing; Spots and Fits each grow it as
            /// they need.
            /// </summary>
            public KitRect Footprint;
        }
    }
}
