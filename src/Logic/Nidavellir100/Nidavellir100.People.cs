using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>Nidavellir 1.0.0: city warmth and UI records, no Unity.</summary>
    public static class Warmth100
    {
        /// <summary>
        /// Warmth radius in metres by prefab name. Any other name, null included, falls to the
        /// default and gives no warmth.
        /// </summary>
        public static float Radius(string prefab)
        {
            switch (prefab)
            {
                case "charcoal_kiln":
                case "blastfurnace": return 5f;
                case "smelter":
                case "forge": return 4f;
                case "piece_brazierfloor01": return 3f;
                default: return 0f;
            }
        }
    }

    /// <summary>
    /// One guard or archer post. Id comes from the mark's Data, not from the lookup key.
    /// </summary>
    public sealed class Post100
    {
        public string Id = "";
        public PostKind100 Kind;
        public bool Surface;
        public bool Watchman;
        public float X, Y, Z, Yaw;
    }

    /// <summary>
    /// SettlerX and SettlerZ are where the bed's settler stands, SettlerAhead further inward from
    /// the bed.
    /// </summary>
    public sealed class Bed100
    {
        public string Id = "";
        public string House = "";
        public float X, Y, Z, Yaw;
        public float SettlerX, SettlerZ;
    }

    public sealed class Thing100
    {
        public string Role = "";
        public string Prefab = "";
        public float X, Y, Z, Yaw;
        public Thing100(string role, string prefab, float x, float y, float z, float yaw)
        { Role = role; Prefab = prefab; X = x; Y = y; Z = z; Yaw = yaw; }
    }

    public sealed class King100
    {
        public int N;
        /// <summary>
        /// The token is built from N, so N = 3 gives "$vg_p100_king3_name".
        /// </summary>
        public string NameToken => "$vg_p100_king" + N + "_name";
        public string LineToken => "$vg_p100_king" + N + "_line";
        public string Head = "";
    }

    public static class People100
    {
        // --- guard refill window ------------------------------------------

        /// <summary>guardRefillSeconds Config default: a post must sit empty this
        /// long before a replacement is offered.</summary>
        public const float DefaultGuardRefillSeconds = 120f;

        // --- housing -------------------------------------------------------

        /// <summary>Beds per house in Halls id order; 15 beds total.</summary>
        public static readonly int[] BedsPerHouse = { 3, 3, 3, 2, 2, 2 };

        /// <summary>A settler's hold on a bed stops counting this long after the
        /// settler was last seen.</summary>
        public const float PassSeconds = 10f;
        /// <summary>Two beds are the same bed when they sit within this of each other.</summary>
        public const float SpotMatch = 1.5f;
        /// <summary>A post's occupant earlier this ago still holds it; past it, a
        /// walking-past guard takes the post.</summary>
        public const float PostHeld = 30f;

        // --- Beds() geometry ------------------------------------------------
        public const float BedHead = 1.465f;
        /// <summary>Foot-end extent of a bed box.</summary>
        public const float BedFoot = 1.665f;
        /// <summary>Half a bed box's width.</summary>
        public const float BedHalfWidth = 0.88f;
        /// <summary>Half the 1m house wall.</summary>
        public const float WallFace = 0.5f;
        public const float WallGap = 0.15f;
        /// <summary>Beds three abreast {-4, 0, 4}.</summary>
        public const float Spacing3 = 4f;
        /// <summary>Beds two abreast, this far apart.</summary>
        public const float Spacing2 = 5f;
        /// <summary>A settler's position: SettlerAhead in from the bed.</summary>
        public const float SettlerAhead = 2.5f;

        /// <summary>Ring side -> bed yaw, facing the ring so the foot keeps clear:
        /// PlusZ 180, MinusZ 0, MinusX 90, PlusX 270.</summary>
        public static float BedYaw(Side ringSide)
        {
            switch (ringSide)
            {
                case Side.PlusZ: return 180f;
                case Side.MinusZ: return 0f;
                case Side.MinusX: return 90f;
                default: return 270f;
            }
        }

        /// <summary>
        /// Walks Houses and BedsPerHouse by the same index, so BedsPerHouse needs at least as many
        /// entries as Houses. Ids run "bed:&lt;house&gt;-1" upward within each house.
        /// </summary>
        public static List<Bed100> Beds()
        {
            var o = new List<Bed100>();
            float y = CityPlan100.LivingY;
            for (int i = 0; i < CityPlan100.Houses.Length; i++)
            {
                var h = CityPlan100.Houses[i];
                KitRect r = h.Rect;
                float yaw = BedYaw(h.RingSide);
                PieceVec inward = KitMath.Rot(new PieceVec(0, 0, 1), yaw);
                // along is inward turned a quarter in the XZ plane. For example, inward (0,0,1)
                // gives along (1,0,0), so beds line up parallel to the head wall.
                PieceVec along = new PieceVec(inward.Z, 0, -inward.X);
                // The wall a bed's head lies against.
                float wallX = inward.X > 0.5f ? r.X0 : inward.X < -0.5f ? r.X1 : r.CentreX;
                // Beds facing +Z put their heads on Z0, and beds facing -Z on Z1. On the axis the
                // beds don't face, the rect's centre is used.
                float wallZ = inward.Z > 0.5f ? r.Z0 : inward.Z < -0.5f ? r.Z1 : r.CentreZ;
                // Equals WallFace + WallGap + BedHead (0.5 + 0.15 + 1.465). The bed's head end
                // therefore sits WallGap clear of the wall face.
                float headZ = 2.115f;
                int n = BedsPerHouse[i];
                // Three or more beds sit 4 m apart and fewer sit 5 m apart. BedsPerHouse holds
                // only 3 and 2.
                float spacing = n >= 3 ? Spacing3 : Spacing2;
                for (int j = 0; j < n; j++)
                {
                    // Offsets are centred on zero. n = 3 gives -4, 0, 4 and n = 2 gives -2.5, 2.5.
                    float ox = (j - (n - 1) / 2f) * spacing;
                    // On the facing axis the bed starts from the head wall; on the other axis it
                    // starts from the rect centre. The offset along the row is added after that.
                    float x = (inward.X != 0 ? wallX : r.CentreX) + inward.X * headZ + along.X * ox;
                    float z = (inward.Z != 0 ? wallZ : r.CentreZ) + inward.Z * headZ + along.Z * ox;
                    o.Add(new Bed100
                    {
                        Id = "bed:" + h.Name + "-" + (j + 1),
                        House = h.Name,
                        X = R(x), Y = y, Z = R(z), Yaw = yaw,
                        SettlerX = R(x + inward.X * SettlerAhead), SettlerZ = R(z + inward.Z * SettlerAhead)
                    });
                }
            }
            return o;
        }

        /// <summary>The rect a bed covers.</summary>
        public static KitRect BedBox(Bed100 b)
        {
            // The corners repeat BedHalfWidth, BedHead and BedFoot. The head reaches toward the
            // wall (local -Z) and the foot toward the ring.
            PieceVec c0 = KitMath.Rot(new PieceVec(-0.88f, 0, -1.465f), b.Yaw);
            PieceVec c1 = KitMath.Rot(new PieceVec(0.88f, 0, 1.665f), b.Yaw);
            return new KitRect(b.X + c0.X, b.Z + c0.Z, b.X + c1.X, b.Z + c1.Z);
        }

        // --- fixed districts -----------------------------------------------

        public const float BoardHalfThick = 0.045f;
        public const float BoardHeight = 1.5f;
        public const float HeartX = 0f;
        public const float HeartZ = -9f;
        public const float ColumnHeight = 3f;
        public const float ColumnHalf = 0.975f;
        public const float PlateHalfThick = 0.045f;
        public const float PlateHeight = 1.5f;

        /// <summary>The market's fixed pieces: heart, trader, board, seer, chest and
        /// lectern.</summary>
        public static List<Thing100> Fixed(IDictionary<string, CityMark100> market)
        {
            var o = new List<Thing100>();
            float y = CityPlan100.MarketY;
            // The heart is always added at the fixed HeartX, HeartZ, even when market is null.
            o.Add(new Thing100("heart", "VS_VillageHeart", HeartX, y, HeartZ, 0));
            if (market == null)
            {
                return o;
            }
            // A missing mark only leaves out its piece; the rest still appear.
            if (market.TryGetValue("trader", out CityMark100 t))
            {
                o.Add(new Thing100("trader", "VS_Trader", t.X, y, t.Z, t.Yaw));
            }
            if (market.TryGetValue("board", out CityMark100 b))
            {
                // The board ignores the mark's Z and yaw. It hangs on the market's Z0 wall at Z0 +
                // 0.5 + 0.045, raised BoardHeight.
                o.Add(new Thing100("board", "VS_BountyBoard", b.X,
                    y + BoardHeight,
                    R(CityPlan100.Market.Z0 + WallFace + BoardHalfThick), 0));
            }
            if (market.TryGetValue("seer", out CityMark100 s))
            {
                o.Add(new Thing100("seer", "VG_SeerDvergr", s.X, y, s.Z, s.Yaw));
            }
            if (market.TryGetValue("chest", out CityMark100 c))
            {
                o.Add(new Thing100("chest", "VG_CaravanDropChest", c.X, y, c.Z, c.Yaw));
            }
            if (market.TryGetValue("lectern", out CityMark100 l))
            {
                o.Add(new Thing100("lectern", "VG_CodexLectern67", l.X, y, l.Z, l.Yaw));
            }
            return o;
        }

        /// <summary>True for rows People100 spawns as creatures.</summary>
        public static bool IsPerson(string role) =>
            role == "trader" || role == "seer" || (role ?? "").StartsWith("settler:", StringComparison.Ordinal);

        /// <summary>
        /// Order is gate guards 1-2 (Surface), hall guards 1-2 (Watchman), then archers 1-2. A null
        /// dictionary or a missing key just yields fewer posts.
        /// </summary>
        public static List<Post100> Posts(IDictionary<string, CityMark100> city, IDictionary<string, CityMark100> gate)
        {
            var o = new List<Post100>();
            for (int i = 1; i <= 2; i++)
            {
                if (gate != null && gate.TryGetValue("guard:gate-" + i, out var p))
                {
                    o.Add(new Post100 { Id = p.Data, Kind = PostKind100.Guard, Surface = true, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw });
                }
            }
            for (int i = 1; i <= 2; i++)
            {
                if (city != null && city.TryGetValue("guard:hall-" + i, out var p))
                {
                    o.Add(new Post100 { Id = p.Data, Kind = PostKind100.Guard, Watchman = true, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw });
                }
            }
            for (int i = 1; i <= 2; i++)
            {
                if (city != null && city.TryGetValue("archer:" + i, out var p))
                {
                    o.Add(new Post100 { Id = p.Data, Kind = PostKind100.Archer, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw });
                }
            }
            return o;
        }

        /// <summary>Wait out a recent leaver so one walking past isn't trapped on
        /// the post.</summary>
        public static bool PostDue(bool held, bool seeded, double emptyFor, double refill) =>
            !held && (!seeded || emptyFor >= Math.Max(0, refill));

        // --- auto-seed (one-time civic fill) --------------------------------

        /// <summary>Seed once, near the settlement, after the gate district exists.</summary>
        public static bool Seed(bool seeded, bool gateZoneGenerated, bool playerNear) =>
            !seeded && gateZoneGenerated && playerNear;

        /// <summary>The six kings and the head each wears.</summary>
        public static readonly King100[] Kings = Enumerable.Range(1, 6)
            .Select(n => new King100 { N = n, Head = n % 2 == 1 ? "blackmarble_head_big01" : "blackmarble_head_big02" })
            .ToArray();

        /// <summary>
        /// Rounds to three decimals, so 7.0000004 becomes 7 and computed bed positions stay tidy.
        /// </summary>
        private static float R(float v) => (float)Math.Round(v, 3);
    }
}
