using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// <summary>A request for a village: its biome, a seed the layout is reproducible from,
    /// its kind, the site height and the designs and sizes to plan with.</summary>
    public sealed class VillageRequest51
    {
        public VillageBiome51 Biome;
        public int Seed;
        public VillageKind51 Kind = VillageKind51.VsVillage;

        /// <summary>The site height the plans are laid on, in world units.</summary>
        public Func<float, float, float> Height;

        /// <summary>Designs to plan with, plan time only.</summary>
        public IHouseDesignSource51 Designs;

        /// <summary>The size categories, null the defaults.</summary>
        public VillageSizes51 Sizes;

        /// <summary>The street style the village's roads are laid in.</summary>
        public StreetStyle51 Style;

        /// <summary>The village's name.</summary>
        public string Name;

        /// <summary>A per-plot reserve, piece key to its numbers.</summary>
        public Dictionary<string, float[]> PlotReserve;

        /// <summary>The street plan's core radius in metres; NaN leaves the size settings' own.</summary>
        public float CoreRadius = float.NaN;
    }

    /// <summary>A road in the village plan: the centre line, its width in metres, its kind
    /// and the street it branches from.</summary>
    public sealed class Street51
    {
        public int Index;
        public string Kind = "main";
        /// <summary>
        /// -1 means the street branches from none.
        /// </summary>
        public int Parent = -1;
        public PieceVec From, To;
        public float Width;

        /// <summary>
        /// Length and Slope use only the horizontal distance. Slope is the height difference over
        /// it, taken as 0 below 1 cm so a near-zero length cannot blow it up. A 1 m rise over 4 m
        /// gives 0.25.
        /// </summary>
        public float Length { get { return KitMath.Flat(To - From).Length; } }
        public PieceVec Dir { get { return KitMath.Unit(KitMath.Flat(To - From)); } }
        public float Yaw { get { return KitMath.YawOfForward(Dir); } }
        /// <summary>Rise over run from From to To.</summary>
        public float Slope { get { return Length < 0.01f ? 0f : Math.Abs(To.Y - From.Y) / Length; } }
    }

    /// <summary>
    /// A plot: the land a build is planned for, its footprint in metres along its
    /// own axes, yaw its facing, the design the plot wants when one was found
    /// or the fallback, the level, the door point and the street point, and the
    /// terrain mods that flatten it.
    /// </summary>
    public sealed class Plot51
    {
        public int Index;
        /// <summary>
        /// -1 until the plot is tied to a street.
        /// </summary>
        public int Street = -1;
        public PieceVec Centre;
        public float Width, Depth, Yaw;

        public HouseDesign51 Design;
        public float DesignYaw;
        public PieceVec DesignOrigin;
        public FallbackSpec51 Fallback;

        public PieceVec Door, StreetPoint;
        public float Level;
        public readonly List<TerrainMod51> Flatten = new List<TerrainMod51>();

        /// <summary>True when the design's own markers supplied the door and street points.</summary>
        public bool FromDesignMarkers;

        public string Role = PlotRoles51.House;

        public string Chain54 = "";

        public int ChainNo54 = -1;

        /// <summary>
        /// Written in the invariant culture so the digits never depend on the player's locale, e.g.
        /// "plot#3".
        /// </summary>
        public string Part { get { return "plot#" + Index.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>The direction the plot faces: local -Z turned by the yaw.</summary>
        public PieceVec Front
        {
            // Rotating local -Z by the yaw means a yaw of 0 faces -Z.
            get { return KitMath.Rot(new PieceVec(0f, 0f, -1f), Yaw); }
        }

        /// <summary>
        /// The first two corners lie on local -Z, the front edge. The order then runs around the
        /// rectangle, each point turned by Yaw about Centre.
        /// </summary>
        public PieceVec[] Corners()
        {
            // A 6 by 8 plot gives corners 3 m and 4 m from the centre along its own axes.
            float hw = Width / 2f, hd = Depth / 2f;
            return new[] { new PieceVec(-hw, 0f, -hd), new PieceVec(hw, 0f, -hd),
                new PieceVec(hw, 0f, hd), new PieceVec(-hw, 0f, hd) }
                .Select(p => Centre + KitMath.Rot(p, Yaw)).ToArray();
        }
    }

    /// <summary>One side of the wall: its ends, the level it sits at, and the gate
    /// openings, centre offsets in metres along the side.</summary>
    public sealed class WallSide51
    {
        public int Index;
        public PieceVec From, To;
        public float Level;
        /// <summary>
        /// Centre offsets along the side, so a gate's position follows the side if its ends move.
        /// </summary>
        public readonly List<float> Gates = new List<float>();
    }

    /// <summary>A fenced patch of ground (field, yard, pen), with its gate side and the crop
    /// grown there.</summary>
    public sealed class Yard51
    {
        public int Index;
        public KitRect Rect;
        public float Level;
        public Side GateSide;
        public string Kind = "field";
        public string Crop = "";
    }

    /// <summary>
    /// A plan: streets and plots, the centre, the wall with its towers, the yards, and
    /// notes on the planning.
    /// </summary>
    public sealed class VillagePlan51
    {
        public VillageRequest51 Request;
        public VillageSizes51 Sizes;
        public VillageSize51 Size;
        public StreetStyle51 Style;

        public CentreKind51 CentreKind;
        public KitRect Centre;

        /// <summary>The level of the centre, metres.</summary>
        public float CentreLevel;

        /// <summary>The dense middle of a big town, m, 0 for none.</summary>
        public float CoreRadius;

        public int TargetBuildings;
        public float TargetDiameter;

        public readonly List<Street51> Streets = new List<Street51>();
        public readonly List<Plot51> Plots = new List<Plot51>();
        public readonly List<WallSide51> Wall = new List<WallSide51>();
        public readonly List<PieceVec> Towers = new List<PieceVec>();

        public KitRect WallRect;
        public readonly List<Yard51> Yards = new List<Yard51>();
        public string Name = "";
        public readonly List<string> Notes = new List<string>();

        public int Buildings { get { return Plots.Count; } }
        /// <summary>
        /// This depends only on whether wall sides were planned, not on Sizes.Walled for the
        /// category.
        /// </summary>
        public bool Walled { get { return Wall.Count > 0; } }

        /// <summary>
        /// The longer side of an axis-aligned box, so a plan stretched along a diagonal is measured
        /// by its box.
        /// </summary>
        public float Diameter
        {
            get
            {
                // A walled plan is measured by its wall rectangle alone.
                if (Walled) return Math.Max(WallRect.Width, WallRect.Depth);
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Plot51 p in Plots)
                {
                    foreach (PieceVec c in p.Corners())
                    {
                        minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
                        minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
                    }
                }
                // The centre rectangle is always included, so the start values never survive. With
                // no plots the result is the centre's longer side. Plots spanning X -20..30 and Z
                // -10..15 give 50.
                minX = Math.Min(minX, Centre.X0); maxX = Math.Max(maxX, Centre.X1);
                minZ = Math.Min(minZ, Centre.Z0); maxZ = Math.Max(maxZ, Centre.Z1);
                return Math.Max(maxX - minX, maxZ - minZ);
            }
        }
    }
}
