using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// Describes one opening a wall leaves. A NaN in Centre, Width, Height or Bottom means the
    /// value is unset, and each factory leaves every field it does not take as NaN.
    /// </summary>
    public sealed class WallOpening
    {
        public string Kind = "door";
        /// <summary>Wall-local along-axis centre. NaN centres in the middle of the accepted run.</summary>
        public float Centre = float.NaN;
        public float Width = float.NaN;
        public float Height = float.NaN;
        /// <summary>Wall-local base of the opening; NaN keeps its natural base (window sill, or the wall's own foot).</summary>
        public float Bottom = float.NaN;
        public int Leaves = 1;
        /// <summary>Frame to use; an empty value means the catalogue's wall prefab with a height matching the opening.</summary>
        public string Prefab;

        /// <summary>
        /// Door and Gate set only the kind, centre and prefab, so their width and height stay NaN.
        /// </summary>
        public static WallOpening Door(float centre = float.NaN, string prefab = null)
            => new WallOpening { Kind = "door", Centre = centre, Prefab = prefab };
        public static WallOpening Gate(float centre = float.NaN, string prefab = null)
            => new WallOpening { Kind = "gate", Centre = centre, Prefab = prefab };
        /// <summary>
        /// The sill argument is stored as Bottom, so a NaN sill leaves the base unset as well.
        /// </summary>
        public static WallOpening Window(float centre = float.NaN, float sill = float.NaN, string prefab = null, float width = float.NaN)
            => new WallOpening { Kind = "window", Centre = centre, Bottom = sill, Prefab = prefab, Width = width };
        /// <summary>An open passage, sized to the opening.</summary>
        public static WallOpening Doorway(float centre, float width, float height, float bottom = 0f)
            => new WallOpening { Kind = "doorway", Centre = centre, Width = width, Height = height, Bottom = bottom };

        /// <summary>
        /// This is a shallow copy. Every field is a value type or an immutable string, so changing
        /// the copy leaves the original as it was.
        /// </summary>
        internal WallOpening Clone() => (WallOpening)MemberwiseClone();
        /// <summary>
        /// Centre is formatted with the invariant culture so the text reads the same on every
        /// locale. An unset centre prints as "NaN".
        /// </summary>
        public override string ToString() => Kind + " " + Prefab + " at " + Centre.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>What <c>WallT4</c> built: the straight piece rows, the openings, and every piece with its structural role.</summary>
    public sealed class WallResult
    {
        /// <summary>
        /// These lists are readonly references, so callers fill them but never swap them out.
        /// </summary>
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Walls = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Doors = new List<PlacedPiece>();
        public readonly List<PlacedPiece> Windows = new List<PlacedPiece>();
        public PieceVec From;
        public PieceVec To;
        public PieceVec Dir;
        public PieceVec Outward;
        public float Length;
        public float Yaw;
        public float BaseY;
        public float Height;
        /// <summary>
        /// Derived value. For example, BaseY 2 and Height 4 give a TopY of 6.
        /// </summary>
        public float TopY => BaseY + Height;
        public float InnerFace;
        public KitMaterial Material;
        public string Block = "";
        public string CoursePiece = "";
        public bool Bonded;
        /// <summary>
        /// Unlike the piece lists, this list can be replaced.
        /// </summary>
        public List<WallOpening> Openings = new List<WallOpening>();
    }

    /// <summary>What <c>Floor49A</c> built: the deck tiles, with the points a roof or scaffold plan can carry straight on.</summary>
    public sealed class FloorResult
    {
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        /// <summary>The authored footprint, in cells of <see cref="TileX"/>.</summary>
        public readonly List<KitRect> Cells = new List<KitRect>();
        public readonly List<KitRect> Holes = new List<KitRect>();
        public float Level;
        public float Surface;
        public string Block = "";
        public string Prefab = "";
        public float TileX;
        public float TileZ;
    }

    /// <summary>What <c>ArchT4</c> built.</summary>
    public sealed class ArchResult
    {
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        public PieceVec From;
        public PieceVec To;
        public float Width;
        public float Span;
        public string Prefab = "";
    }

    /// <summary>What <c>StairT3</c> built.</summary>
    public sealed class StairResult
    {
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        public PieceVec From;
        public PieceVec To;
        public float ClimbYaw;
        public float PieceYaw;
        public float StepRise;
        /// <summary>
        /// Whole steps carried by one stair piece.
        /// </summary>
        public int StepsPerPiece;
        /// <summary>Quarter-turn pieces advance this many degrees per step instead of rotating the whole stair at the end.</summary>
        public float TurnPerPiece;
        public float Radius;
        public string Prefab = "";
    }
}
