/*
 * Reads "bp-house" layout markers into BpHouse51R records by parsing a semicolon-separated
 * key=value data string. Also defines what a realised house carries: placed pieces, the beds,
 * stations and doors sorted out of them, terrain operations and per-house build state. Map does
 * the sorting and picks a main door nearest a given front point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>One marker as written — maker-space position plus yaw.</summary>
    public sealed class BpHouse51R
    {
        /// <summary>
        /// Parse turns a missing design key into "", never null.
        /// </summary>
        public string Design = "";
        // Kind code; an unknown code stays "house".
        public string Role   = "house";
        public string Plot   = "";
        public string Place  = "";
        public string Chain = "";
        public VillageKind51 ChainKind = VillageKind51.VsVillage;
        /// <summary>
        /// Stays -1, with Chain empty, unless ReadChain finds a chain in the data.
        /// </summary>
        public int ChainNo = -1;
        /// <summary>
        /// Parsed from the data string, and all six are required.
        /// </summary>
        public float X, Z, W, D, Yaw, Level;
        public float PosX, PosZ;     // from pos
        public float RotY;           // from rot

        /// <summary>
        /// Returns null for a null marker, another type, or data that Parse rejects. Otherwise it
        /// takes position from Pos[0] and Pos[2] and yaw from Rot[1], each 0 when its array is null
        /// or too short.
        /// </summary>
        public static BpHouse51R Read(LayoutMarker47 m, List<string> problems = null)
        {
            if (m == null || m.Type != "bp-house") return null;
            BpHouse51R b = Parse(m.Data, problems);
            if (b == null) return null;
            b.PosX = m.Pos != null && m.Pos.Length > 0 ? m.Pos[0] : 0f;
            b.PosZ = m.Pos != null && m.Pos.Length > 2 ? m.Pos[2] : 0f;
            b.RotY = m.Rot != null && m.Rot.Length > 1 ? m.Rot[1] : 0f;
            return b;
        }

        /// <summary>null on any malformed marker.</summary>
        public static BpHouse51R Parse(string data, List<string> problems = null)
        {
            var kv = Fields(data);
            BpHouse51R b = new BpHouse51R();
            bool ok = true;
            // Records the failure and keeps going, so one call reports every bad key rather than
            // only the first.
            Func<string, float> num = delegate(string k)
            {
                string s; float v;
                if (kv.TryGetValue(k, out s)
                    && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
                ok = false; if (problems != null) problems.Add("bp-house: '" + k + "' missing or not a number");
                return 0f;
            };
            kv.TryGetValue("design", out b.Design); b.Design = b.Design ?? "";
            string role;
            // Exact, case-sensitive match against PlotRoles51.All.
            if (kv.TryGetValue("role", out role) && Array.IndexOf(PlotRoles51.All, role) >= 0) b.Role = role;
            kv.TryGetValue("plot", out b.Plot);  b.Plot  = b.Plot  ?? "";
            kv.TryGetValue("place", out b.Place); b.Place = b.Place ?? "";
            b.X = num("x"); b.Z = num("z"); b.W = num("w"); b.D = num("d");
            b.Yaw = num("yaw"); b.Level = num("level");
            string chain; VillageKind51 kind; int no;
            // ReadChain reads the raw data rather than kv, and its outcome never makes the marker
            // fail.
            if (Village54.Workshops54_5.ReadChain(data, out chain, out kind, out no))
            { b.Chain = chain; b.ChainKind = kind; b.ChainNo = no; }
            return ok ? b : null;
        }

        public BpHouse51R Copy()
        {
            // Shallow field-by-field copy.
            return (BpHouse51R)MemberwiseClone();
        }

        /// <summary>Splits "key=value;..." into fields; a later key wins.</summary>
        public static Dictionary<string, string> Fields(string data)
        {
            // Keys are case-sensitive.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(data)) return d;
            foreach (string part in data.Split(';'))
            {
                // Parts with no '=' or a leading '=' are skipped, only the key is trimmed, and a
                // value keeps any later '='. For example, "x=1; y = 2;bad;=3" gives x→"1" and y→"
                // 2".
                int eq = part.IndexOf('=');
                if (eq > 0) d[part.Substring(0, eq).Trim()] = part.Substring(eq + 1);
            }
            return d;
        }
    }

    /// <summary>One placement after realisation.</summary>
    public sealed class RealPiece51R
    {
        public string Prefab = "";
        public float X, Y, Z;
        public Q47   Rot = Q47.Identity;
        public float Scale = 1f;

        /// <summary>
        /// Recomputed from Rot on each read.
        /// </summary>
        public float Yaw { get { return YawOf(Rot); } }

        public static float YawOf(Q47 q)
        {
            float fx, fy, fz;
            q.Rotate(0f, 0f, 1f, out fx, out fy, out fz);   // game transform space: forward = rotate(0,0,1)
            // Angle from +Z toward +X in degrees; a forward of (1,0,0) gives 90 before NormYaw.
            return KitMath.NormYaw((float)(Math.Atan2(fx, fz) * 180.0 / Math.PI));
        }
    }

    /// <summary>Beds, stations and doors carried from a design to its lot.</summary>
    public sealed class HouseRoles51R
    {
        public readonly List<HouseSpot51R> Beds     = new List<HouseSpot51R>();
        public readonly List<HouseSpot51R> Stations = new List<HouseSpot51R>();
        public readonly List<HouseSpot51R> Doors    = new List<HouseSpot51R>();
        /// <summary>
        /// Null until Map finds at least one door.
        /// </summary>
        public HouseSpot51R? MainDoor;
        /// <summary>
        /// Counts Beds, so one home per bed.
        /// </summary>
        public int    Homes         { get { return Beds.Count; } }

        public static bool IsAnyBed(string prefab)
        {
            // Also accepts "ashwood_bed" beyond what LayoutRules47.IsBed accepts.
            return LayoutRules47.IsBed(prefab) || prefab == "ashwood_bed";
        }

        /// <summary>
        /// Matching ignores case. A name containing door or gate, or equal to iron_grate, is a door
        /// unless it contains doorframe or gatepost, and such names never reach the catalogue.
        /// Other names are doors only if the catalogue entry has Door info.
        /// </summary>
        public static bool IsDoor(string prefab, Catalogue cat = null)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string n = prefab.ToLowerInvariant();
            if (n.Contains("door") || n.Contains("gate") || n == "iron_grate")
                return !n.Contains("doorframe") && !n.Contains("gatepost");
            PieceInfo info;
            return cat != null && cat.TryGet(prefab, out info) && info.Door != null;
        }

        /// <summary>Classify whatever the caller passes in.</summary>
        public static HouseRoles51R Map(IEnumerable<RealPiece51R> pieces, float frontX = float.NaN,
            float frontZ = float.NaN, Catalogue cat = null)
        {
            // A null sequence acts as empty and null pieces are skipped. Bed is checked before
            // station and station before door, so each piece lands in at most one list.
            HouseRoles51R r = new HouseRoles51R();
            foreach (RealPiece51R p in pieces ?? System.Linq.Enumerable.Empty<RealPiece51R>())
            {
                if (p == null) continue;
                HouseSpot51R s = new HouseSpot51R { Prefab = p.Prefab, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw };
                if (LayoutRules47.IsBed(p.Prefab)) r.Beds.Add(s);
                else if (LayoutRules47.IsStation(p.Prefab)) r.Stations.Add(s);
                else if (IsDoor(p.Prefab, cat)) r.Doors.Add(s);
            }
            // Without a front point the first door in input order is main. Otherwise it is the
            // door with the least squared distance to the front, with ties broken by ordinal
            // prefab name.
            if (r.Doors.Count > 0)
                r.MainDoor = float.IsNaN(frontX) ? r.Doors[0]
                    : r.Doors.OrderBy(d => (d.X - frontX) * (d.X - frontX) + (d.Z - frontZ) * (d.Z - frontZ))
                            .ThenBy(d => d.Prefab, StringComparer.Ordinal).First();
            return r;
        }
    }

    /// <summary>Never loads anything.</summary>
    public sealed class NoBlueprints51R : IBlueprintSource51R
    {
        /// <summary>
        /// Designs returns a new empty list on each call, and Load returns null for any name.
        /// </summary>
        public static readonly NoBlueprints51R Instance = new NoBlueprints51R();
        public IList<HouseDesign51> Designs() { return new List<HouseDesign51>(); }
        public BlueprintFile47 Load(string name) { return null; }
    }

    /// <summary>A planned dwelling, realised.</summary>
    public sealed class HouseBuild51R
    {
        public BpHouse51R Marker;
        public bool       Picked;

        public const string SourceDesign   = "design";
        public const string SourceNone     = "none";
        /// <summary>
        /// True only while Source equals SourceDesign; a new build starts as SourceNone.
        /// </summary>
        public bool IsDesign { get { return Source == SourceDesign; } }
        public string       Source = SourceNone;
        public string       DesignName = "";
        public readonly List<TerrainMod51> Terrain = new List<TerrainMod51>();
        public readonly List<RealPiece51R> Pieces = new List<RealPiece51R>();

        public HouseRoles51R Roles = new HouseRoles51R();
        public readonly List<string> Notes = new List<string>();

        public float OriginX, OriginZ, Yaw, OriginY;
        public float PadY;
    }

    /// <summary>A terrain operation as a plain record.</summary>
    public sealed class TerrainOp51R
    {
        public float X, Z, Radius, Level, SmoothRadius;
        public bool  LevelOn;
        public float PaintRadius;
        public string Part = "";
        public string Paint = "";
    }
}
