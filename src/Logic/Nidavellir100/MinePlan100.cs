using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>A point on a mine's path, in the level frame.</summary>
    public struct PathPoint100
    {
        public float X, Y, Z;

        public PathPoint100(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>One section of a mine's tunnel: a flat, or a stair that runs from
    /// FloorHigh down to FloorLow; mirrored for the west mine.</summary>
    public sealed class MineSection100
    {
        public string Name = "";
        public KitRect Rect;
        public float FloorLow;
        public float FloorHigh;
        public float Ceiling;

        /// <summary>
        /// A stair only when FloorHigh exceeds FloorLow by more than 1 cm. Equal floors make a
        /// flat.
        /// </summary>
        public bool Stair { get { return FloorHigh - FloorLow > 0.01f; } }

        public CityBox100 Box
        {
            get
            {
                // Floors and ceilings are shifted up by 4000 into the Mines level's box frame.
                return new CityBox100(CityLevel100.Mines, Rect.X0, Rect.X1,
                    FloorLow + 4000f,
                    Ceiling + 4000f, Rect.Z0, Rect.Z1);
            }
        }
    }

    /// <summary>A mine: its tunnel (mouth, shaft, drift, drift stair, adit) and its
    /// gallery, with its ore piles, its breach at the far end, its mouth, and where the
    /// board's supporters work.</summary>
    public sealed class Mine100
    {
        public string Id = "";
        public int Sign;
        public readonly List<MineSection100> Sections = new List<MineSection100>();
        public MineSection100 Gallery;
        public readonly List<Spot100> Ore = new List<Spot100>();
        public Spot100 Breach;
        public Spot100 Work;
        public Spot100 Mouth; // the tunnel's north end

        /// <summary>
        /// Any id other than "iron" gets the marble values.
        /// </summary>
        public string Pile { get { return Id == "iron" ? "mudpile" : "VG_MarblePile100"; } }
        public string PlaceToken { get { return Id == "iron" ? "$vg_p100_place_iron_mine" : "$vg_p100_place_marble_mine"; } }
        public string SpotWord { get { return Id == "iron" ? "p100_iron" : "p100_marble"; } }
        /// <summary>Spawn yaw for a gateway at the breach.</summary>
        public float BreachYaw { get { return Sign < 0 ? 90f : 270f; } }
        /// <summary>About, in metres: the mouth to the far end.</summary>
        public float Length { get { return 86.5f; } }
    }

    /// <summary>
    /// P-VAMP-100. The plan of the two mines under the
    /// mountain, out of the forge-deep's south wall: the iron mine to the west (sign -1),
    /// the marble mine to the east (sign +1). U is the distance from the centre line
    /// towards the mine, +Z north, Y up from the level's datum: the mouth at the forge
    /// floor, the drift 18 m up, the adit and gallery 10 m up. The gallery is 16 x 20 m
    /// with twelve ore spots (OreU x OreZ); its far end is the breach.
    /// </summary>
    public static class MinePlan100
    {
        /// <summary>
        /// Make writes its own literals rather than using Half: 8/12 (MouthU ∓ 2) and -56/-52
        /// (TurnZ ∓ 2).
        /// </summary>
        public const float Half = 2f;
        public const float MouthU = 10f;
        public const float MouthZ = -16f;
        public const float ShaftTopZ = -20f;
        public const float ShaftFootZ = -44f;
        public const float TurnZ = -54f;
        public const float DriftStairU = 28f;
        public const float AditEndU = 44f;
        public const float DriftFloor = 18f;
        public const float TunnelHeight = 4f;
        public const float GalleryHeight = 6f;

        public const float GalleryU0 = 44f;
        public const float GalleryU1 = 60f;
        public const float GalleryZ0 = -64f;
        public const float GalleryZ1 = -44f;
        public const float BreachU = 58.5f;
        /// <summary>
        /// The rows at z -57.5 and -50.5 leave a 7 m lane round z -54 clear of ore, for the walk to
        /// the breach.
        /// </summary>
        public static readonly float[] OreU = { 47.5f, 52f, 56.5f };
        public static float MouthFloor { get { return CityPlan100.ForgeY; } }
        /// <summary>
        /// The adit floor reads MouthU's value (10), so moving MouthU also moves the adit floor.
        /// </summary>
        public static float AditFloor { get { return MouthU; } }
        public static readonly float[] OreZ = { -61.5f, -57.5f, -50.5f, -46.5f };

        /// <summary>How many ore piles a mine has.</summary>
        public static int PilesPerMine { get { return OreU.Length * OreZ.Length; } }
        public static readonly string[] Ids = { "iron", "marble" };

        /// <summary>
        /// Each call builds a new Mine100, and an unknown id gives null. All() passes only Ids, so
        /// it never gets null.
        /// </summary>
        public static Mine100 Get(string id)
        {
            if (id == "iron") return Make("iron", -1);
            if (id == "marble") return Make("marble", 1);
            return null;
        }

        public static List<Mine100> All()
        {
            return Ids.Select(Get).ToList();
        }

        /// <summary>A rectangle in forge-deep frame, mirrored by its sign.</summary>
        public static KitRect R(int sign, float u0, float u1, float z0, float z1) { return new KitRect(sign * u0, z0, sign * u1, z1); }

        private static Mine100 Make(string id, int s)
        {
            Mine100 m = new Mine100()
            {
                Id = id,
                Sign = s,
            };
            float floorH = MouthFloor;
            float driftH = DriftFloor;
            float aditH = AditFloor;
            float tallH = 4f;
            float innerU = 8f;
            float outerU = 12f;
            float tunS = -56f;
            float tunN = -52f;

            m.Sections.Add(new MineSection100()
            {
                Name = "mouth",
                Rect = R(s, innerU, outerU, ShaftTopZ, MouthZ),
                FloorLow = floorH, FloorHigh = floorH, Ceiling = floorH + tallH,
            });
            // The shaft is a stair from the mouth's floor down to the drift. Its ceiling stays at
            // the mouth's.
            m.Sections.Add(new MineSection100()
            {
                Name = "shaft",
                Rect = R(s, innerU, outerU, ShaftFootZ, ShaftTopZ),
                FloorLow = driftH, FloorHigh = floorH, Ceiling = floorH + tallH,
            });
            m.Sections.Add(new MineSection100()
            {
                Name = "drift",
                Rect = R(s, innerU, outerU, tunS, ShaftFootZ),
                FloorLow = driftH, FloorHigh = driftH, Ceiling = driftH + tallH,
            });
            m.Sections.Add(new MineSection100()
            {
                Name = "drift-stair",
                Rect = R(s, outerU, DriftStairU, tunS, tunN),
                FloorLow = aditH, FloorHigh = driftH, Ceiling = driftH + tallH,
            });
            m.Sections.Add(new MineSection100()
            {
                Name = "adit",
                Rect = R(s, DriftStairU, AditEndU, tunS, tunN), // up to the gallery's mouth wall
                FloorLow = aditH, FloorHigh = aditH, Ceiling = aditH + tallH,
            });
            m.Gallery = new MineSection100()
            {
                Name = "gallery",
                Rect = R(s, GalleryU0, GalleryU1, GalleryZ0, GalleryZ1),
                FloorLow = aditH, FloorHigh = aditH, Ceiling = aditH + 6f,
            };
            // The ore: one spot for each pair of OreZ and OreU.
            foreach (float z in OreZ)
                foreach (float u in OreU)
                    m.Ore.Add(new Spot100(s * u, z));
            // The breach is 1.5 m inside the gallery's far wall (60), on the tunnel's line.
            m.Breach = new Spot100(s * BreachU, TurnZ);
            // The work spot is at |x| 52, the gallery's middle, on z -54.
            m.Work = new Spot100(s * (GalleryU0 + GalleryU1) / 2f, TurnZ);
            m.Mouth = new Spot100(s * MouthU, MouthZ);
            return m;
        }

        /// <summary>Both mines' section and gallery boxes.</summary>
        public static List<CityBox100> Boxes()
        {
            var all = new List<CityBox100>();
            foreach (Mine100 m in All())
            {
                foreach (MineSection100 s in m.Sections) all.Add(s.Box);
                all.Add(m.Gallery.Box);
            }
            return all;
        }

        /// <summary>A section's floor level at (x, z): on a stair, linear along its run
        /// from FloorHigh to FloorLow.</summary>
        public static float FloorAt(MineSection100 s, float x, float z)
        {
            if (!s.Stair) return s.FloorLow;
            // The longer side is taken as the run. The shaft (4 wide, 24 deep) runs along z. The
            // drift stair (16 x 4) runs along x, from its inner end outward.
            bool ewRun = s.Rect.Depth <= s.Rect.Width; // the run goes along x
            float run = ewRun ? s.Rect.Width : s.Rect.Depth;
            float along = ewRun ? Math.Abs(x) - Math.Min(Math.Abs(s.Rect.X0), Math.Abs(s.Rect.X1)) : s.Rect.Z1 - z;
            // Points past either end get that end's height. For example, the drift stair at |x| 20
            // is 8 m along its 16 m run: 18 - 8 × 8/16 = 14.
            along = Math.Max(0f, Math.Min(run, along));
            return s.FloorHigh - (s.FloorHigh - s.FloorLow) * along / run;
        }

        /// <summary>Which mine's tunnel or gallery a point is in (level frame), or null.</summary>
        public static string MineAt(float lx, float y, float lz)
        {
            // The first match wins, sections before the gallery. Each box is widened 0.5 m in
            // plan, 1 m below the floor and 0.5 m above the ceiling.
            foreach (Mine100 m in All())
            {
                foreach (MineSection100 s in m.Sections)
                    if (Inside(s.Box, lx, y, lz)) return m.Id;
                if (Inside(m.Gallery.Box, lx, y, lz)) return m.Id;
            }
            return null;
        }

        private static bool Inside(CityBox100 b, float x, float y, float z)
        {
            return x >= b.X0 - 0.5f && x <= b.X1 + 0.5f
                && z >= b.Z0 - 0.5f && z <= b.Z1 + 0.5f
                && y >= b.Y0 - 1f && y <= b.Y1 + 0.5f;
        }

        /// <summary>The place name token for a point by its x: the iron mine to the
        /// west, the marble mine otherwise.</summary>
        public static string NameToken(float lx)
        {
            // This goes by the sign of x alone. Zero counts as marble, and the point need not be
            // inside a mine.
            return lx < 0 ? "$vg_p100_place_iron_mine" : "$vg_p100_place_marble_mine";
        }

        /// <summary>Where the game's own lights go in the mines: along the mouth,
        /// shaft, drift, drift stair and adit, and one brighter light in each gallery.</summary>
        public static List<Glow100> Glows()
        {
            var l = new List<Glow100>();
            foreach (Mine100 m in All())
            {
                int sg = m.Sign;
                MineSection100 shaft = m.Sections.First(s => s.Name == "shaft");
                MineSection100 stair = m.Sections.First(s => s.Name == "drift-stair");
                string id = "mine-" + m.Id + "-";
                // Each light hangs 2.5 m over the floor beneath it. The gaps are 10, 10, 12, about
                // 10.8 round the turn, then 12 and 8 m.
                l.Add(new Glow100(id + "mouth", sg * MouthU, MouthFloor + 2.5f, -18f, 10f, 1.2f));
                l.Add(new Glow100(id + "shaft-1", sg * MouthU, FloorAt(shaft, sg * MouthU, -28f) + 2.5f, -28f, 10f, 1.2f));
                l.Add(new Glow100(id + "shaft-2", sg * MouthU, FloorAt(shaft, sg * MouthU, -38f) + 2.5f, -38f, 10f, 1.2f));
                l.Add(new Glow100(id + "drift", sg * MouthU, DriftFloor + 2.5f, -50f, 10f, 1.2f));
                l.Add(new Glow100(id + "drift-stair", sg * 20f, FloorAt(stair, sg * 20f, TurnZ) + 2.5f, TurnZ, 10f, 1.2f));
                l.Add(new Glow100(id + "adit-1", sg * 32f, AditFloor + 2.5f, TurnZ, 10f, 1.2f));
                l.Add(new Glow100(id + "adit-2", sg * 40f, AditFloor + 2.5f, TurnZ, 10f, 1.2f));
                l.Add(new Glow100(id + "gallery", sg * 52f, AditFloor + 4f, TurnZ, 14f, 1.4f));
            }
            return l;
        }

        /// <summary>The spots a supporter walks between, one metre apart, in the level
        /// frame: south through the mouth, shaft and drift, then along the drift stair and
        /// the adit, then across the gallery to the breach.</summary>
        public static List<PathPoint100> Path(Mine100 m)
        {
            var p = new List<PathPoint100>();
            int s = m.Sign;
            // The mouth (4 x 4) and the drift are named outright, so they are walked whatever the
            // shape test gives. The path's order follows Sections.
            foreach (MineSection100 sec in m.Sections.Where(x => x.Rect.Depth > x.Rect.Width || x.Name == "mouth" || x.Name == "drift"))
            {
                // Half-metre offsets put points at -16.5, -17.5, … down to just above the
                // section's south end.
                for (float z = sec.Rect.Z1 - 0.5f; z > sec.Rect.Z0; z--)
                    p.Add(new PathPoint100(s * MouthU, FloorAt(sec, s * MouthU, z), z));
            }
            foreach (MineSection100 sec in m.Sections.Where(x => x.Name == "drift-stair" || x.Name == "adit"))
            {
                // These points run at |x| 12.5..27.5 on the stair and 28.5..43.5 in the adit.
                for (float u = Math.Min(Math.Abs(sec.Rect.X0), Math.Abs(sec.Rect.X1)) + 0.5f; u < Math.Max(Math.Abs(sec.Rect.X0), Math.Abs(sec.Rect.X1)); u++)
                    p.Add(new PathPoint100(s * u, FloorAt(sec, s * u, TurnZ), TurnZ));
            }
            // The gallery points run from |x| 44.5 to 57.5, the last one short of the breach at
            // 58.5.
            for (float u = GalleryU0 + 0.5f; u < BreachU; u++)
                p.Add(new PathPoint100(s * u, AditFloor, TurnZ));
            return p;
        }
    }
}
