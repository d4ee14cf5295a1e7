using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Catalogue92
{
    /// <summary>The catalogue's page buttons, in the order they are shown: the tabs in their fixed order,
    /// each with its pages ascending. Only pages that have at least one entry get a button.</summary>
    public static class CatalogueView92
    {
        public static List<TabPage92> Pages(IEnumerable<CatalogueEntry92> entries)
        {
            var pages = new List<TabPage92>();
            var list = (entries ?? Enumerable.Empty<CatalogueEntry92>()).Where(e => e != null).ToList();
            // Entries whose tab is not in CatalogueTabs92.All never get a button.
            foreach (var tab in CatalogueTabs92.All)
                foreach (var page in list.Where(e => e.Tab == tab).Select(e => Math.Max(1, e.Page)).Distinct().OrderBy(p => p))
                    pages.Add(new TabPage92 { Tab = tab, Page = page });
            return pages;
        }

        public static List<CatalogueEntry92> On(IEnumerable<CatalogueEntry92> entries, TabPage92 page)
        {
            return page == null ? new List<CatalogueEntry92>() : (entries ?? Enumerable.Empty<CatalogueEntry92>()).Where(e => e != null && e.Tab == page.Tab && Math.Max(1, e.Page) == page.Page).ToList();
        }

        /// <summary>Steps through a list and wraps at both ends. A page with one piece still works and
        /// an empty one returns 0.</summary>
        public static int Step(int index, int count, int step)
        {
            if (count <= 0) return 0;
            // C#'s % keeps the sign of the left side, so a step back from the first item gives a
            // negative value that is wrapped here: index 0, step -1, count 5 gives -1, then 4.
            var i = (index + step) % count;
            return i < 0 ? i + count : i;
        }

        /// <summary>"16 x 12" in metres, how much ground a piece takes.</summary>
        public static string Size(CatalogueEntry92 e)
        {
            // Math.Round rounds halves to even, so 16.5 shows as 16; anything under 1.5 shows as
            // 1.
            return e == null ? "" : Math.Max(1, (int)Math.Round(e.SizeX)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " x " + Math.Max(1, (int)Math.Round(e.SizeZ)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One line of "what you still owe".</summary>
    public sealed class MaterialRow92
    {
        public string Item = "";
        public int Need;
        public int Have;
        public bool Missing { get { return Have < Need; } }
    }

    public sealed class MaterialList92
    {
        public readonly List<MaterialRow92> Rows = new List<MaterialRow92>();
        /// <summary>Pieces with no recipe installed: named, not guessed.</summary>
        public readonly SortedDictionary<string, int> NotInstalled = new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public static class Materials92
    {
        /// <summary>Adds up what a building needs and records what is already at hand; a negative count
        /// on hand counts as none, and a piece with no installed recipe is reported, not guessed at.</summary>
        public static MaterialList92 Sum(IEnumerable<KeyValuePair<string, int>> pieceCounts, Func<string, IList<KeyValuePair<string, int>>> recipe, Func<string, int> have)
        {
            var list = new MaterialList92();
            var need = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var p in pieceCounts ?? Enumerable.Empty<KeyValuePair<string, int>>())
            {
                // Entries without a name or with zero or negative counts add nothing.
                if (string.IsNullOrEmpty(p.Key) || p.Value <= 0) continue;
                var req = recipe == null ? null : recipe(p.Key);
                if (req == null)
                {
                    // The same uninstalled piece listed twice is added up, not overwritten.
                    int n; list.NotInstalled[p.Key] = (list.NotInstalled.TryGetValue(p.Key, out n) ? n : 0) + p.Value;
                    continue;
                }
                foreach (var r in req)
                {
                    if (string.IsNullOrEmpty(r.Key) || r.Value <= 0) continue;
                    long cur; need.TryGetValue(r.Key, out cur);
                    need[r.Key] = cur + (long)r.Value * p.Value;
                }
            }
            // Case-insensitive order first so "Wood" and "wood" sit together; the ordinal
            // tie-break keeps them as separate rows in a fixed order.
            foreach (var kv in need.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ThenBy(k => k.Key, StringComparer.Ordinal))
                list.Rows.Add(new MaterialRow92 { Item = kv.Key, Need = (int)Math.Min(int.MaxValue, kv.Value), Have = Math.Max(0, have == null ? 0 : have(kv.Key)) });
            return list;
        }
    }

    /// <summary>Rotated ground footprint of a building.</summary>
    public static class Footprint92
    {
        /// <summary>A piece's own model is part of its footprint, so a beam that overhangs its posts still
        /// counts as occupied.</summary>
        public const float PieceMargin = 1f;

        public static Box92 Of(Layouts47.BlueprintFile47 bp)
        {
            return Of(bp == null ? null : bp.Pieces.Select(p => new[] { p.PosX, p.PosY, p.PosZ }));
        }

        public static Box92 Of(IEnumerable<float[]> points)
        {
            var b = new Box92 { MinX = float.MaxValue, MinY = float.MaxValue, MinZ = float.MaxValue, MaxX = float.MinValue, MaxY = float.MinValue, MaxZ = float.MinValue };
            var n = 0;
            foreach (var p in points ?? Enumerable.Empty<float[]>())
            {
                // Points that are short or hold NaN are skipped and not counted, so a file of only
                // such points yields an empty box.
                if (p == null || p.Length < 3 || float.IsNaN(p[0]) || float.IsNaN(p[1]) || float.IsNaN(p[2])) continue;
                n++;
                b.MinX = Math.Min(b.MinX, p[0]); b.MaxX = Math.Max(b.MaxX, p[0]);
                b.MinY = Math.Min(b.MinY, p[1]); b.MaxY = Math.Max(b.MaxY, p[1]);
                b.MinZ = Math.Min(b.MinZ, p[2]); b.MaxZ = Math.Max(b.MaxZ, p[2]);
            }
            // An empty box keeps its default bounds; callers must check Empty before using them.
            if (n == 0) return new Box92 { Empty = true };
            // Only X and Z get the margin; height stays at the raw piece positions. Posts from x 0
            // to 14 give a box from -1 to 15, shown as 16 wide.
            b.MinX -= PieceMargin; b.MaxX += PieceMargin; b.MinZ -= PieceMargin; b.MaxZ += PieceMargin;
            return b;
        }

        /// <summary>World position of a local point, using exactly the rotation VillageRealise51R applies.</summary>
        public static void ToWorld(float ox, float oz, float yaw, float lx, float lz, out float wx, out float wz)
        {
            Build.VillageRealise51R.ToWorld(ox, oz, yaw, lx, lz, out wx, out wz);
        }

        /// <summary>Inverse of <see cref="ToWorld"/>, so a world point can be tested against the box.</summary>
        public static void ToLocal(float ox, float oz, float yaw, float wx, float wz, out float lx, out float lz)
        {
            var rad = yaw * Math.PI / 180.0;
            var c = Math.Cos(rad);
            var s = Math.Sin(rad);
            double dx = wx - ox;
            double dz = wz - oz;
            lx = (float)(dx * c - dz * s);
            lz = (float)(dx * s + dz * c);
        }

        public static bool Contains(Box92 b, float ox, float oz, float yaw, float wx, float wz, float margin = 0f)
        {
            if (b.Empty) return false;
            float lx, lz;
            ToLocal(ox, oz, yaw, wx, wz, out lx, out lz);
            return lx >= b.MinX - margin && lx <= b.MaxX + margin && lz >= b.MinZ - margin && lz <= b.MaxZ + margin;
        }

        /// <summary>The four corners in world space.</summary>
        public static List<float[]> Corners(Box92 b, float ox, float oz, float yaw)
        {
            var r = new List<float[]>();
            // Corners run around the box in order, so each point and the next form an edge.
            float[][] local = { new[] { b.MinX, b.MinZ }, new[] { b.MaxX, b.MinZ }, new[] { b.MaxX, b.MaxZ }, new[] { b.MinX, b.MaxZ } };
            foreach (var c in local)
            {
                float wx, wz;
                ToWorld(ox, oz, yaw, c[0], c[1], out wx, out wz);
                r.Add(new[] { wx, wz });
            }
            return r;
        }

        /// <summary>Distance from the plot centre to the furthest corner.</summary>
        public static float Reach(Box92 b)
        {
            // Measured from the local origin, so the margin is included and an off-centre box
            // reaches further on one side.
            if (b.Empty) return 0f;
            var x = Math.Max(Math.Abs(b.MinX), Math.Abs(b.MaxX));
            var z = Math.Max(Math.Abs(b.MinZ), Math.Abs(b.MaxZ));
            return (float)Math.Sqrt(x * x + z * z);
        }
    }

    /// <summary>Which ground must be levelled: any cell more than the threshold above or below the chosen
    /// level counts.</summary>
    public static class Flatten92
    {
        public const float Cell = 1f;
        public const int MaxCells = 4000;
        public const float MinThreshold = 0f;
        public const float MaxThreshold = 10f;

        public static float ClampThreshold(float t)
        {
            // A NaN threshold falls back to 0.3; anything else is held within 0 to 10.
            return float.IsNaN(t) ? 0.3f : Math.Max(MinThreshold, Math.Min(MaxThreshold, t));
        }

        /// <summary>Every cell of the footprint whose ground differs from the chosen level by more than the
        /// threshold, in world coordinates.</summary>
        public static List<float[]> Cells(Box92 b, float ox, float oz, float yaw, float baseY, float threshold, Func<float, float, float> ground)
        {
            var r = new List<float[]>();
            if (b.Empty || ground == null) return r;
            threshold = ClampThreshold(threshold);
            var nx = Math.Max(1, (int)Math.Ceiling((b.MaxX - b.MinX) / Cell));
            var nz = Math.Max(1, (int)Math.Ceiling((b.MaxZ - b.MinZ) / Cell));
            for (var ix = 0; ix < nx; ix++)
            {
                for (var iz = 0; iz < nz; iz++)
                {
                    var lx = Math.Min(b.MaxX, b.MinX + (ix + 0.5f) * Cell);
                    var lz = Math.Min(b.MaxZ, b.MinZ + (iz + 0.5f) * Cell);
                    float wx, wz;
                    Footprint92.ToWorld(ox, oz, yaw, lx, lz, out wx, out wz);
                    var gy = ground(wx, wz);
                    // Ground that cannot be read is skipped, never reported as uneven.
                    if (float.IsNaN(gy) || float.IsInfinity(gy)) continue;
                    if (Math.Abs(gy - baseY) > threshold) r.Add(new[] { wx, wz, gy });
                    // Checked after adding, so the list holds at most MaxCells and the rest of the
                    // footprint is not scanned.
                    if (r.Count >= MaxCells) return r;
                }
            }
            return r;
        }
    }

    /// <summary>Trees and rocks a plot would fight with.</summary>
    public static class Obstacles92
    {
        public const int MaxBlockers = 64;
        /// <summary>A piece this close to a trunk still has room; closer, the planks grow through it.</summary>
        public const float Margin = 0.5f;

        /// <summary>Words a cleared-but-still-present object carries when its name no longer says tree or
        /// rock: a stub is what a felled tree leaves behind.</summary>
        public static readonly string[] StumpOrRockWords = { "stub", "stump", "rock", "boulder" };

        /// <summary>True for anything a building would fight with that is neither a piece nor one of our
        /// own planned ghosts. Destructible stumps and rocks are matched by name.</summary>
        public static bool IsObstacle(string prefab, bool treeBase, bool treeLog, bool mineRock, bool mineRock5, bool destructible, bool piece)
        {
            // The ghost suffix is matched case-sensitively at the end of the name only.
            if (string.IsNullOrEmpty(prefab) || piece || prefab.EndsWith("_planned", StringComparison.Ordinal)) return false;
            if (treeBase || treeLog || mineRock || mineRock5) return true;
            // A name match alone is not enough; the object must also be destructible.
            return destructible && NameLooksLikeStumpOrRock(prefab);
        }

        public static bool NameLooksLikeStumpOrRock(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.ToLowerInvariant();
            // Substring match, so any name containing one of the words counts, whatever surrounds
            // it.
            return StumpOrRockWords.Any(w => n.Contains(w));
        }

        private static string F(float v)
        {
            // Invariant culture writes '.' as the decimal point, so it never clashes with the ','
            // between x and z; 12.34 becomes "12.3" and 5 becomes "5".
            return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A handful of centre points, at most <see cref="MaxBlockers"/>.</summary>
        public static string Write(IEnumerable<float[]> xz)
        {
            return string.Join(";", (xz ?? Enumerable.Empty<float[]>()).Where(p => p != null && p.Length >= 2).Take(MaxBlockers).Select(p => F(p[0]) + "," + F(p[1])).ToArray());
        }

        public static List<float[]> Read(string s)
        {
            var r = new List<float[]>();
            foreach (var part in (s ?? "").Split(';'))
            {
                var t = part.Split(',');
                // An empty string splits into one empty part, so empty or null input gives an
                // empty list.
                if (t.Length != 2) continue;
                float x, z;
                if (float.TryParse(t[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) && float.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z) && !float.IsNaN(x) && !float.IsNaN(z)) r.Add(new[] { x, z });
                // The same cap as Write, so a longer string is cut at the same count.
                if (r.Count >= MaxBlockers) break;
            }
            return r;
        }
    }

    public static class PlaceRules92
    {
        public const float MaxDistance = 100f;
        public const int MaxPieces = 5000;
        /// <summary>Two placements within this much count as the same spot.</summary>
        public const float SameSpotMetres = 1f;
        public const float SameSpotDegrees = 1f;
        public const float YawStep = 22.5f;

        /// <summary>
        /// The first failing check wins, so a non-admin always gets NotAdmin whatever else is
        /// wrong.
        /// </summary>
        public static PlaceVerdict92 Decide(bool admin, bool planBuild, bool known, float distance, int pieces, int blockers, bool anywayAsked, bool anywayAllowed)
        {
            if (!admin) return PlaceVerdict92.NotAdmin;
            if (!planBuild) return PlaceVerdict92.NoPlanBuild;
            if (!known) return PlaceVerdict92.Unknown;
            // A NaN distance fails this test, so an unmeasured distance is refused as too far.
            if (float.IsNaN(distance) || distance > MaxDistance) return PlaceVerdict92.TooFar;
            if (pieces > MaxPieces) return PlaceVerdict92.TooBig;
            if (blockers <= 0) return PlaceVerdict92.Place;
            // Placing despite blockers needs both the request and the permission.
            if (anywayAsked && anywayAllowed) return PlaceVerdict92.PlaceAnyway;
            return PlaceVerdict92.Blocked;
        }

        /// <summary>The token shown for a refusal; null when placing is allowed.</summary>
        public static string RefusalToken(PlaceVerdict92 v)
        {
            switch (v)
            {
                case PlaceVerdict92.NotAdmin: return "$vg_l92_not_admin";
                case PlaceVerdict92.NoPlanBuild: return "$vg_l92_no_planbuild";
                case PlaceVerdict92.Unknown: return "$vg_l92_unknown";
                case PlaceVerdict92.TooFar: return "$vg_l92_too_far";
                case PlaceVerdict92.TooBig: return "$vg_l92_too_big";
                case PlaceVerdict92.Blocked: return "$vg_l92_blocked";
                // Place and PlaceAnyway fall here.
                default: return null;
            }
        }

        /// <summary>Shortest turn between two yaws, for the "is this the same spot" question.</summary>
        public static float YawDelta(float a, float b)
        {
            // Folds any difference into 0..180 even across the 0/360 seam: a=350, b=10 gives (340
            // % 360 + 540) % 360 = 160, minus 180 = -20, so 20.
            return (float)Math.Abs(((a - b) % 360.0 + 540.0) % 360.0 - 180.0);
        }

        /// <summary>Two placements count as the same spot only when the point and the facing both agree.</summary>
        public static bool SameSpot(float ax, float az, float ayaw, float bx, float bz, float byaw)
        {
            // A NaN z makes the distance NaN and the comparison false, so that case also returns
            // false.
            if (float.IsNaN(ax) || float.IsNaN(bx)) return false;
            double dx = ax - bx;
            double dz = az - bz;
            return Math.Sqrt(dx * dx + dz * dz) <= SameSpotMetres && YawDelta(ayaw, byaw) <= SameSpotDegrees;
        }

        /// <summary>True when a preview would create more pieces than the given limit; a negative limit
        /// means no limit.</summary>
        public static bool LightPreview(int pieces, int limit)
        {
            // A limit of 0 flags any preview that has at least one piece.
            return limit >= 0 && pieces > limit;
        }

        /// <summary>Turn by a whole number of notches, kept within 0 to 360.</summary>
        public static float Turn(float yaw, int notches)
        {
            // A negative result is shifted up into range: yaw 10 turned one notch back is 10 -
            // 22.5 = -12.5, which becomes 347.5.
            var y = (yaw + notches * YawStep) % 360.0;
            return (float)(y < 0 ? y + 360 : y);
        }
    }
}
