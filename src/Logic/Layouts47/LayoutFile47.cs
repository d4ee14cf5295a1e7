using System.Collections.Generic;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// One .lyt file (spec \u00a7 9): its head, its light rows, notes, location references, markers
    /// and pieces. LayoutJson47 reads and writes it; every list is non-null.
    /// </summary>
    public sealed class LayoutFile47
    {
        public int Schema = 1;
        public string Name = "";
        public string Kind = "";
        public string Biome = "";
        public float[] Origin = new float[3];
        public float Radius;
        /// <summary>What the layout stands on; "flat" when the file names none.</summary>
        public string Ground = "flat";
        public readonly List<float> FloorLight = new List<float>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<LayoutLocationRef47> Locations = new List<LayoutLocationRef47>();
        public readonly List<LayoutMarker47> Markers = new List<LayoutMarker47>();
        public readonly List<LayoutPiece47> Pieces = new List<LayoutPiece47>();
    }

    /// <summary>A placed piece: prefab, local position, Euler rotation in degrees, scale, part, floor (-1 none) and flags.</summary>
    public sealed class LayoutPiece47
    {
        public string Prefab = "";
        public float[] Pos = new float[3];
        public float[] Rot = new float[3];
        public float Scale = 1f;
        public string Part = "";
        public int Floor = -1;
        public bool Indestructible;
        public bool NoCollapse;
    }

    /// <summary>A marker: its type, local position, Euler rotation, data and floor (-1 none).</summary>
    public sealed class LayoutMarker47
    {
        public string Type = "";
        public float[] Pos = new float[3];
        public float[] Rot = new float[3];
        public string Data = "";
        public int Floor = -1;
    }

    /// <summary>A vanilla location the layout names, where it stands and why.</summary>
    public sealed class LayoutLocationRef47
    {
        public string Location = "";
        public float[] Pos = new float[3];
        public string Note = "";
    }

    /// <summary>Where a placed or captured layout stands in the world: the anchor, its yaw in degrees and the lift.</summary>
    public sealed class Frame47 { public float X, Y, Z, Yaw, Lift; }

    /// <summary>What a "vg layout ..." line asks for (RoundTrip47.Parse).</summary>
    public enum LayoutCommand47 { NotMine, Usage, Place, Capture, Import, Export, BadName, BadRadius, BadKind }

    /// <summary>The server's answer to an aim report (RoundTrip47.CheckAim).</summary>
    public enum AimVerdict47 { Ok, NoRequest, WrongSender, NotAdmin, Expired, NoHit, TooFar }

    /// <summary>What a stand-in sign's text says it is.</summary>
    public enum StandInKind47 { None, Origin, Marker }

    /// <summary>A furniture piece sunk into a wall: the piece, the wall and how deep.</summary>
    public sealed class FurnitureInWall48 { public int Index; public string Prefab = ""; public double Depth; public int Wall; public string WallPrefab = ""; }

    /// <summary>Two roof pieces on one seam that rise away from each other.</summary>
    public sealed class InvertedRoof48 { public int A, B; public string Prefab = ""; }
}
