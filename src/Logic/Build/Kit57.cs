/*
 * Data types shared by the room and house builders: RoomOpening describes a door or window on one
 * wall side, HouseSpec holds the inputs for a house, and RoomResult, HouseResult and
 * CourtyardResult collect what was placed, grouped by role next to a flat Pieces list. KitMaterial
 * names the prefab for each building part and each furniture item, and KitRoofMaterial names roof
 * prefabs keyed by pitch.
 */
using System.Collections.Generic;

namespace ZaltaVel.Logic.Build
{
    public sealed class RoomOpening
    {
        public Side Side;
        /// <summary>
        /// NaN marks a position along the wall that has not been given.
        /// </summary>
        public float At = float.NaN;
        /// <summary>
        /// By default the opening is a door with no prefab named.
        /// </summary>
        public WallOpening Opening = WallOpening.Door(float.NaN, null);

        public static RoomOpening Door(Side side, float at = float.NaN, string prefab = null)
        {
            // The WallOpening's own position is left NaN; the position along the wall is carried
            // in At.
            return new RoomOpening { Side = side, At = at, Opening = WallOpening.Door(float.NaN, prefab) };
        }

        public static RoomOpening Window(Side side, float at = float.NaN)
        {
            return new RoomOpening { Side = side, At = at, Opening = WallOpening.Window(float.NaN, float.NaN, null, float.NaN) };
        }
    }

    public sealed class RoomResult
    {
        public KitRect Rect;
        public float FloorTop, Height, Surface, InnerFace;
        /// <summary>
        /// The height of the wall's top, derived from the floor; e.g. FloorTop 0.5 with Height 2
        /// gives 2.5.
        /// </summary>
        public float WallTop { get { return FloorTop + Height; } }
        /// <summary>
        /// The room's rectangle shrunk by InnerFace.
        /// </summary>
        public KitRect Inner { get { return Rect.Shrink(InnerFace); } }
        public KitMaterial Material;
        public FloorResult FloorTiles;
        public readonly Dictionary<Side, WallResult> Walls = new Dictionary<Side, WallResult>();
        public readonly List<PlacedPiece> Posts = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Doors = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Furniture = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        public readonly List<KitRect> Occupied = new List<KitRect>();
        public readonly List<KitRect> Fires = new List<KitRect>();
        public readonly List<KitRect> DoorZones = new List<KitRect>();
        public string Block = "";
        /// <summary>
        /// Null when the room has no ladder cell.
        /// </summary>
        public KitRect? LadderCell;
    }

    public sealed class HouseSpec
    {
        public PieceVec Origin = PieceVec.Zero;
        public float Width = 4.0f, Depth = 4.0f;
        public int Floors = 1;
        public float StoreyHeight = 2.0f;
        public RoofKind Roof = RoofKind.Gable45;
        public KitMaterial Material = KitMaterials.Wood;
        public float DoorAt = float.NaN;                                     // NaN centres the door
        public KitRoofMaterial RoofMaterial;
        public char RidgeAxis;
        public Side DoorSide;
        public string DoorPrefab;
        public bool? CornerPosts;
        public int WindowsPerSide;
        public bool LadderToRoof = false;
        public float Overhang = 0.0f;
    }

    public sealed class HouseResult
    {
        public HouseSpec Spec;
        public RoofResult Roof;
        public FloorResult Deck;
        public KitRect Rect;
        public readonly List<RoomResult> Storeys = new List<RoomResult>();                     // one per storey, lowest first
        public readonly List<StairResult> Ladders = new List<StairResult>();
        public readonly List<PlacedPiece> Railings = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Doors = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
    }

    public sealed class CourtyardResult
    {
        public readonly List<WallResult> Walls = new List<WallResult>();
        public readonly List<PlacedPiece> Posts = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Gate = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
    }

    public sealed class KitRoofMaterial
    {
        public string Name = "";
        public readonly Dictionary<int, string> Slope = new Dictionary<int, string>();   // pitch : course prefab
        public readonly Dictionary<int, string> Ridge = new Dictionary<int, string>();   // pitch : ridge-cap prefab
        public readonly Dictionary<int, string> Gable = new Dictionary<int, string>();
        public readonly Dictionary<int, string> GableTop = new Dictionary<int, string>();
        public readonly Dictionary<int, string> Corner = new Dictionary<int, string>();
        public string[] GableFill = new string[0];
        public string[] StepCourse;
        /// <summary>
        /// Returns null when no prefab is listed for that pitch, instead of throwing.
        /// </summary>
        public string Get(Dictionary<int, string> d, int pitch) { string v; return d.TryGetValue(pitch, out v) ? v : null; }
    }

    public sealed class KitMaterial
    {
        public string Name = "";
        public string[] Walls = new string[0];
        public string[] Narrow = new string[0];
        public string Floor;
        public string Pillar;
        public string Beam;
        public string Door;
        public string Gate;
        public string Window;     
        public string Stair;
        public string Ladder;      
        public string SpiralLeft;   
        public string SpiralRight;  
        public string Arch;
        public string Railing;
        public string UpperFloor;
        public KitRoofMaterial Roof;

        public bool CornerPosts;
        public string Bed;
        public string Table;
        public string Chest;
        public string Hearth;
        public string Workstation;

        /// <summary>
        /// Returns only the material's name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
