using System.Collections.Generic;
using UnityEngine;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The building roles a plot can carry.
    /// </summary>
    public static class PlotRoles51
    {
        public const string House = "house";
        public const string Hall = "hall";
        public const string Workshop = "workshop";
        public const string Farm = "farm";
        public const string Tower = "tower";
        public const string Wall = "wall";
        public const string Decoration = "decoration";

        public static readonly string[] All = new[] { House, Hall, Workshop, Farm, Tower, Wall, Decoration };

        /// <summary>Roles that name a building you can place and enter.</summary>
        public static readonly string[] Buildings = new[] { House, Hall, Workshop, Farm };
    }

    /// <summary>
    /// A town's size categories. The count and diameter ranges live in the config.
    /// </summary>
    public sealed class VillageSizes51
    {
        public const string Section = "VillageSizes";

        public int SmallMinBuildings = 3;
        public int SmallMaxBuildings = 5;
        public float SmallMinDiameter = 40f;
        public float SmallMaxDiameter = 100f;

        public int MediumMinBuildings = 10;
        public int MediumMaxBuildings = 15;
        public float MediumMinDiameter = 90f;
        public float MediumMaxDiameter = 220f;

        public int LargeMinBuildings = 20;
        public int LargeMaxBuildings = 30;
        public float LargeMinDiameter = 150f;
        public float LargeMaxDiameter = 320f;

        /// <summary>Street and lane widths, m.</summary>
        public float MainStreetWidth = 4.4f;
        /// <summary>
        /// Clamped keeps this between 1.5 and the clamped main street width, so a lane is never
        /// wider than the main street.
        /// </summary>
        public float LaneWidth = 3f;

        public float PlotGap = 1f;
        /// <summary>
        /// Clamped always sets this back to 2, whatever the config holds.
        /// </summary>
        public float Grid = 2f;

        /// <summary>Rise over run the street surface gives itself up to, and the most a plot's own level may fall from its corners.</summary>
        public float StreetMaxSlope = 0.25f;
        public float PlotMaxSlope = 0.3f;

        public float WallMargin = 4f;

        /// <summary>How much level ground a plot's footprint is flattened by, and how much
        /// the surroundings are smoothed.</summary>
        public float FlattenMargin = 1.5f;
        public float FlattenSmooth = 0.5f;

        /// <summary>The size of the town centre, per category, m.</summary>
        public float SmallCentre = 10f;
        public float MediumCentre = 16f;
        public float LargeCentre = 20f;

        /// <summary>The dense middle of a large town, m, 0 for none.</summary>
        public float CoreRadius = 60f;
        public int TowerFloors = 2;
        public int SmallFields = 1;
        public int MediumFields = 2;
        public int LargeFields = 4;
        public int SmallPens = 0;
        public int MediumPens = 1;
        public int LargePens = 2;
        public float LightSpacing = 12f;

        /// <summary>
        /// A fresh instance on every call, so a caller changing the result leaves later defaults as
        /// they were.
        /// </summary>
        public static VillageSizes51 Defaults { get { return new VillageSizes51(); } }

        /// <summary>
        /// Maps a village kind to its size category. Outpost and the enum's zero value count as
        /// small, VvTown and MarketTown as large, and every other kind as medium.
        /// </summary>
        public static VillageSize51 SizeOf(VillageKind51 k)
        {
            switch (k)
            {
                case default(VillageKind51):
                case VillageKind51.Outpost: return VillageSize51.Small;
                case VillageKind51.VvTown:
                case VillageKind51.MarketTown: return VillageSize51.Large;
                default: return VillageSize51.Medium;
            }
        }

        /// <summary>
        /// Any size other than Small or Medium reads the large value. The same holds for the
        /// getters below.
        /// </summary>
        public int MinBuildings(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallMinBuildings : s == VillageSize51.Medium ? MediumMinBuildings : LargeMinBuildings;
        }

        public int MaxBuildings(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallMaxBuildings : s == VillageSize51.Medium ? MediumMaxBuildings : LargeMaxBuildings;
        }

        public float MinDiameter(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallMinDiameter : s == VillageSize51.Medium ? MediumMinDiameter : LargeMinDiameter;
        }

        public float MaxDiameter(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallMaxDiameter : s == VillageSize51.Medium ? MediumMaxDiameter : LargeMaxDiameter;
        }

        public float CentreSize(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallCentre : s == VillageSize51.Medium ? MediumCentre : LargeCentre;
        }

        public int Fields(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallFields : s == VillageSize51.Medium ? MediumFields : LargeFields;
        }

        public int Pens(VillageSize51 s)
        {
            return s == VillageSize51.Small ? SmallPens : s == VillageSize51.Medium ? MediumPens : LargePens;
        }

        /// <summary>Every category above small is walled.</summary>
        public static bool Walled(VillageSize51 s)
        {
            return s != VillageSize51.Small;
        }

        /// <summary>
        /// Only large towns get towers, though medium ones are walled too.
        /// </summary>
        public static bool Towers(VillageSize51 s)
        {
            return s == VillageSize51.Large;
        }

        /// <summary>All values clamped into range, the order of the stored ones kept.</summary>
        public VillageSizes51 Clamped()
        {
            // Every field is a number, so the memberwise copy shares nothing with this instance
            // and the stored settings stay unclamped.
            var c = (VillageSizes51)MemberwiseClone();
            // Pair clamps the minimum first and then the maximum into [minimum, hi], so a swapped
            // pair collapses upward. Small 10..2 becomes 8..8.
            Pair(ref c.SmallMinBuildings, ref c.SmallMaxBuildings, 1, 8);
            Pair(ref c.MediumMinBuildings, ref c.MediumMaxBuildings, 3, 20);
            Pair(ref c.LargeMinBuildings, ref c.LargeMaxBuildings, 6, 40);
            // A medium minimum of 350 becomes 300, which forces the maximum to 300 as well.
            PairF(ref c.SmallMinDiameter, ref c.SmallMaxDiameter, 24f, 140f);
            PairF(ref c.MediumMinDiameter, ref c.MediumMaxDiameter, 50f, 300f);
            PairF(ref c.LargeMinDiameter, ref c.LargeMaxDiameter, 100f, 400f);
            c.MainStreetWidth = Mathf.Clamp(c.MainStreetWidth, 2f, 8f);
            c.LaneWidth = Mathf.Clamp(c.LaneWidth, 1.5f, c.MainStreetWidth);
            c.PlotGap = Mathf.Clamp(c.PlotGap, 0.5f, 6f);
            c.Grid = 2f;
            c.StreetMaxSlope = Mathf.Clamp(c.StreetMaxSlope, 0.05f, 1f);
            c.PlotMaxSlope = Mathf.Clamp(c.PlotMaxSlope, 0.05f, 1f);
            c.WallMargin = Mathf.Clamp(c.WallMargin, 2f, 12f);
            c.FlattenMargin = Mathf.Clamp(c.FlattenMargin, 0f, 6f);
            c.FlattenSmooth = Mathf.Clamp(c.FlattenSmooth, 0f, 1f);
            // Clamping to the even bounds comes before rounding, so the rounded value stays inside
            // them. Small 11 gives 12 and 9 gives 8.
            c.SmallCentre = Even(Mathf.Clamp(c.SmallCentre, 6f, 20f));
            c.MediumCentre = Even(Mathf.Clamp(c.MediumCentre, 8f, 30f));
            c.LargeCentre = Even(Mathf.Clamp(c.LargeCentre, 10f, 40f));
            c.CoreRadius = Mathf.Clamp(c.CoreRadius, 0f, 80f);
            c.TowerFloors = Mathf.Clamp(c.TowerFloors, 1, 4);
            c.SmallFields = Mathf.Clamp(c.SmallFields, 0, 4);
            c.MediumFields = Mathf.Clamp(c.MediumFields, 0, 6);
            c.LargeFields = Mathf.Clamp(c.LargeFields, 0, 8);
            c.SmallPens = Mathf.Clamp(c.SmallPens, 0, 2);
            c.MediumPens = Mathf.Clamp(c.MediumPens, 0, 4);
            c.LargePens = Mathf.Clamp(c.LargePens, 0, 4);
            c.LightSpacing = Mathf.Clamp(c.LightSpacing, 6f, 40f);
            return c;
        }

        /// <summary>
        /// Rounds to the nearest even metre. Math.Round sends halves to the even integer, so 11
        /// (5.5) gives 12 and 9 (4.5) gives 8.
        /// </summary>
        private static float Even(float v)
        {
            return 2f * (float)System.Math.Round(v / 2f);
        }

        /// <summary>
        /// After this call lo &lt;= a &lt;= b &lt;= hi holds, provided lo &lt;= hi.
        /// </summary>
        internal static void Pair(ref int a, ref int b, int lo, int hi)
        {
            a = Mathf.Clamp(a, lo, hi);
            b = Mathf.Clamp(b, a, hi);
        }

        internal static void PairF(ref float a, ref float b, float lo, float hi)
        {
            a = Mathf.Clamp(a, lo, hi);
            b = Mathf.Clamp(b, a, hi);
        }
    }

    /// <summary>A heightmap edit: its shape, offset, radius, smoothing, rotation and paint.</summary>
    public sealed class TerrainMod51
    {
        public string Shape = "square";
        public float X, Y, Z;
        public float Radius = 1f;
        public float Smooth;
        public int Rotation;
        public string Paint = "";

        /// <summary>
        /// The fields are numbers and strings, and strings cannot be changed in place, so editing
        /// the copy never alters this mod.
        /// </summary>
        public TerrainMod51 Clone()
        {
            return (TerrainMod51)MemberwiseClone();
        }
    }

    /// <summary>A design's house data: the outer sides, the door side (north when none is
    /// declared), and the beds.</summary>
    public sealed class HouseDesign51
    {
        public string Name = "";
        public string File = "";
        public string Biome = "";
        public string Tab = "";

        /// <summary>What this design's buildings are used as; "house" when none is declared.</summary>
        public string Role = PlotRoles51.House;

        /// <summary>The doorway's centre along the entered end, m from that end's middle; NaN
        /// leaves the default.</summary>
        public float DoorAt = float.NaN;

        /// <summary>The design's own terrain mods.</summary>
        public readonly List<TerrainMod51> Terrain = new List<TerrainMod51>();
        public float Width, Depth, Height;
        public float CentreX, CentreZ, BaseY;
        public Side DoorSide = Side.North;
        public int Beds;
        public bool Flatten;
        public int Pieces;
        public int TerrainLines;
        public float FootingY;
        public float FloorArea;

        /// <summary>Pieces other than the player's own.</summary>
        public int NetPieces;

        public string Source = "";
        public string Kind = "";
        public string Author = "";
        public readonly List<BedSpot53> BedSpots = new List<BedSpot53>();

        /// <summary>Whether the name is there at all and survives the spawn text: a name
        /// carrying ';' or '=' or surrounding blanks is not usable.</summary>
        public bool NameUsable { get { return !string.IsNullOrEmpty(Name)
            && Name.IndexOf(';') < 0 && Name.IndexOf('=') < 0 && Name.Trim() == Name; } }
    }

    public sealed class DesignList51 : IHouseDesignSource51
    {
        private readonly List<HouseDesign51> _designs;
        /// <summary>
        /// One instance shared by every caller that wants no designs.
        /// </summary>
        public static readonly DesignList51 Empty = new DesignList51(null);

        /// <summary>
        /// A null source gives an empty list, and null entries are dropped. The designs are copied
        /// into a list of its own, so later changes to the source sequence are not seen.
        /// </summary>
        public DesignList51(IEnumerable<HouseDesign51> designs)
        {
            _designs = designs == null ? new List<HouseDesign51>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(designs, d => d != null));
        }

        /// <summary>
        /// Returns the stored list itself, not a copy.
        /// </summary>
        public IList<HouseDesign51> Designs() { return _designs; }
    }

    /// <summary>
    /// The bundled house fallback, as the spawn text carries it. A spec is whitespace words,
    /// fixed order: "{role} {width}x{depth} {roof} {material} floors{n} door-z", then any of
    /// " stilts{m}", " flatroof" and " plinth{h}".
    /// Width and depth must be even whole numbers of at least 2, floors a positive whole
    /// number, the roof one of none/gable26/gable45/gable67/hip26/hip45, the material the
    /// kit's word with ' ' written as '-', stilts a metre number not below 0 and the plinth a
    /// positive metre number. Anything else is no spec. ToString gives the text Parse reads.
    /// </summary>
    public sealed class FallbackSpec51
    {
        public string Role = PlotRoles51.House;
        public int Width = 6, Depth = 8, Floors = 1;
        public RoofKind Roof = RoofKind.Gable45;
        public string Material = "wood";

        /// <summary>
        /// Numbers are written in the invariant culture so Parse, which reads them the same way,
        /// gets a '.' decimal point back. Stilts and plinth are written only when above 0.
        /// </summary>
        public override string ToString()
        {
            string s = Role + " " + Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + Depth.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " " + RoofWord(Roof) + " " + Material.Replace(' ', '-') + " floors" + Floors.ToString(System.Globalization.CultureInfo.InvariantCulture) + " door-z";
            // "0.##" keeps at most two decimals, so stilts of 1.234 come back from Parse as 1.23.
            if (Stilts > 0f) s += " stilts" + Stilts.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (FlatRoof) s += " flatroof";
            if (Plinth > 0f) s += " plinth" + Plinth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>
        /// Any roof value not named here, Hip45 included, is written as "hip45".
        /// </summary>
        public static string RoofWord(RoofKind r)
        {
            return r == RoofKind.Hip26 ? "hip26" : r == RoofKind.Gable67 ? "gable67" : r == RoofKind.Gable45 ? "gable45"
                : r == RoofKind.Gable26 ? "gable26" : r == RoofKind.None ? "none" : "hip45";
        }

        public float Stilts;
        public bool FlatRoof;
        public float Plinth;

        public static FallbackSpec51 Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Words must be separated by single spaces. Two spaces in a row make an empty word,
            // and no slot accepts one, so the text is rejected.
            string[] tok = text.Trim().Split(' ');
            // The role must match one of PlotRoles51.All exactly, case included.
            if (tok.Length < 6 || System.Array.IndexOf(PlotRoles51.All, tok[0]) < 0)
            {
                return null;
            }

            var s = new FallbackSpec51 { Role = tok[0] };
            string[] wxd = tok[1].Split('x');
            // "6x8" passes. "5x8", "0x8" and "6x8x2" give null.
            if (wxd.Length != 2 ||
                !int.TryParse(wxd[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s.Width) ||
                !int.TryParse(wxd[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s.Depth) ||
                s.Width < 2 || s.Depth < 2 || s.Width % 2 != 0 || s.Depth % 2 != 0)
            {
                return null;
            }

            switch (tok[2])
            {
                case "none": s.Roof = RoofKind.None; break;
                case "gable26": s.Roof = RoofKind.Gable26; break;
                case "gable45": s.Roof = RoofKind.Gable45; break;
                case "gable67": s.Roof = RoofKind.Gable67; break;
                case "hip26": s.Roof = RoofKind.Hip26; break;
                case "hip45": s.Roof = RoofKind.Hip45; break;
                default: return null;
            }

            // Every '-' turns back into a space, so a material word that held '-' before writing
            // reads back with a space there.
            s.Material = tok[3].Replace('-', ' ');
            // StartsWith guarantees at least six characters, so Substring(6) cannot throw. A bare
            // "floors" leaves an empty number and fails.
            if (!tok[4].StartsWith("floors", System.StringComparison.Ordinal)
                || !int.TryParse(tok[4].Substring(6), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out s.Floors) || s.Floors < 1)
            {
                return null;
            }

            if (tok[5] != "door-z")
            {
                return null;
            }

            // Optional words may come in any order. A repeated stilts or plinth takes its last
            // value. FlatRoof is kept apart from Roof and does not change it.
            for (int i = 6; i < tok.Length; i++)
            {
                if (tok[i] == "flatroof")
                {
                    s.FlatRoof = true;
                }
                else if (tok[i].StartsWith("stilts", System.StringComparison.Ordinal)
                    && float.TryParse(tok[i].Substring(6), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float m) && m >= 0f)
                {
                    s.Stilts = m;
                }
                // the plinth: a solid base under the house, its height in metres
                else if (tok[i].StartsWith("plinth", System.StringComparison.Ordinal)
                    && float.TryParse(tok[i].Substring(6), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float pl) && pl > 0f)
                {
                    s.Plinth = pl;
                }
                else
                {
                    // One unknown or malformed optional word rejects the whole spec rather than
                    // being skipped.
                    return null;
                }
            }

            return s;
        }
    }
}
