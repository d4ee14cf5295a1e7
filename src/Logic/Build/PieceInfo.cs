/*
 * Holds the data describing one building piece in piece space: a float vector, an axis-aligned
 * box, and an axis direction read from words such as "+X" or "diagonal -Z". Plain data classes
 * carry the slope, stair, door, arch, pivot and wear details, and PieceInfo gathers all of them.
 * PieceInfo also derives a single bounds box from either the collider or the renderer, measures
 * pivot offsets from it, and looks up snap points by name, by prefix or by their spread along an
 * axis. None of these types check or normalise the values stored in them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Build {

    /// <summary>A point or offset in piece space.</summary>
    public struct PieceVec : IEquatable<PieceVec> {
        public float X;
        public float Y;
        public float Z;

        public PieceVec(float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>0 = X, 1 = Y, anything else = Z.</summary>
        public float this[int axis] {
            // Any axis other than 0 or 1 returns Z, so passing -1 or 5 gives Z rather than
            // throwing.
            get {
                switch (axis) {
                    case 0: return X;
                    case 1: return Y;
                }
                return Z;
            }
        }

        public static PieceVec operator +(PieceVec a, PieceVec b) { return new PieceVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static PieceVec operator -(PieceVec a, PieceVec b) { return new PieceVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static PieceVec operator -(PieceVec a) { return new PieceVec(-a.X, -a.Y, -a.Z); }
        public static PieceVec operator *(PieceVec a, float s) { return new PieceVec(a.X * s, a.Y * s, a.Z * s); }

        public float Length {
            get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public float DistanceTo(PieceVec o) {
            return (this - o).Length;
        }

        /// <summary>Rotated about the vertical axis by the given yaw in degrees.</summary>
        public PieceVec RotateYaw(float yawDeg) {
            // Works in double and casts back to float. For example, yaw 90 turns (1, 0, 0) into
            // about (0, 0, -1), and the zero comes out as a tiny float rather than exactly 0. Y is
            // left unchanged.
            double r = yawDeg * Math.PI / 180;
            double cos = Math.Cos(r);
            double sin = Math.Sin(r);
            return new PieceVec((float)(X * cos + Z * sin), Y, (float)(-X * sin + Z * cos));
        }

        public bool Equals(PieceVec o) {
            // Compares the components exactly, so vectors that differ only by rounding, such as
            // the output of RotateYaw, are not equal.
            return X == o.X && Y == o.Y && Z == o.Z;
        }

        public override bool Equals(object obj) {
            return obj is PieceVec && Equals((PieceVec)obj);
        }

        public override int GetHashCode() {
            // Multiplies the Y and Z hashes by different primes before the XOR, so swapping
            // components usually changes the hash.
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public override string ToString() {
            // Uses the invariant culture, so the decimal separator is always a dot. Up to three
            // decimals are shown and trailing zeros are dropped, so (1.5, 0, 2.25) prints as
            // "(1.5, 0, 2.25)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }

        public static readonly PieceVec Zero = new PieceVec(0f, 0f, 0f);
    }

    /// <summary>An axis-aligned box in piece space.</summary>
    public struct PieceBox {
        public PieceVec Min;
        public PieceVec Max;

        public PieceBox(PieceVec min, PieceVec max) {
            Min = min;
            Max = max;
        }

        public PieceVec Size {
            get { return Max - Min; }
        }

        public PieceVec Center {
            get { return (Min + Max) * 0.5f; }
        }

        public bool Contains(PieceVec p, float tolerance = 0f) {
            // The bounds are inclusive, and the tolerance widens every face by the same amount.
            return p.X >= Min.X - tolerance && p.X <= Max.X + tolerance &&
                   p.Y >= Min.Y - tolerance && p.Y <= Max.Y + tolerance &&
                   p.Z >= Min.Z - tolerance && p.Z <= Max.Z + tolerance;
        }

        public override string ToString() {
            return "[" + Min.ToString() + " .. " + Max.ToString() + "]";
        }
    }

    /// <summary>A direction along one axis, parsed from words like "+X" or "diagonal -Z".</summary>
    public struct AxisDir {
        public int Axis;
        public int Sign;
        public bool Diagonal;
        public string Word;

        public bool IsKnown {
            get { return Axis >= 0; }
        }

        public bool IsBothWays {
            get { return Axis >= 0 && Sign == 0; }
        }

        public static AxisDir Parse(string word) {
            // Word keeps the caller's text untrimmed, and both null and empty input become
            // "unknown" with Axis -1.
            AxisDir d = new AxisDir { Axis = -1, Sign = 0, Word = word ?? "unknown" };
            if (string.IsNullOrEmpty(word)) {
                d.Word = "unknown";
                return d;
            }
            string w = word.Trim();
            // The check is case-sensitive, runs after the trim, and needs exactly one space after
            // "diagonal".
            if (w.StartsWith("diagonal ", StringComparison.Ordinal)) {
                d.Diagonal = true;
                w = w.Substring(9);
            }
            // Only a two-character sign-and-axis word is recognised, with the axis letter upper
            // case. "diagonal -Z" gives Axis 2, Sign -1, Diagonal true. "X" or "+x" stays unknown.
            // "?Y" gives Axis 1 with Sign 0, which IsBothWays reports.
            if (w.Length == 2 && "XYZ".IndexOf(w[1]) >= 0) {
                d.Axis = "XYZ".IndexOf(w[1]);
                d.Sign = w[0] == '+' ? 1 : w[0] == '-' ? -1 : 0;
            }
            return d;
        }

        public PieceVec Vector {
            get {
                // A unit vector along the axis with the parsed sign; the Diagonal flag does not
                // tilt it. An unknown direction or a both-ways one yields Zero.
                if (Axis >= 0 && Sign != 0)
                    return new PieceVec(Axis == 0 ? Sign : 0, Axis == 1 ? Sign : 0, Axis == 2 ? Sign : 0);
                return PieceVec.Zero;
            }
        }

        public AxisDir Opposite {
            get {
                // Rebuilds the word with the sign flipped and parses it again, keeping the
                // diagonal prefix. The result's Word is the normalised form, so " +X " becomes
                // "-X".
                if (Axis >= 0 && Sign != 0)
                    return Parse(string.Concat(Diagonal ? "diagonal " : "", Sign > 0 ? "-" : "+", "XYZ"[Axis].ToString()));
                return this;
            }
        }

        public override string ToString() {
            return Word;
        }
    }

    public sealed class SnapPoint {
        public string Name;
        public string Raw;
        public PieceVec Pos;

        public override string ToString() {
            return Name + " " + Pos.ToString();
        }
    }

    public sealed class PivotInfo {
        public string Words;
        public PieceVec Fraction;
        public PieceVec ToMin;
        public PieceVec ToMax;
        public string Box;
    }

    public sealed class SlopeInfo {
        public string Words;
        public float Rise;
        public float Run;
        public float Pitch;
        public int Nominal;
        public AxisDir RisesTowards;
        public AxisDir LowEdge;
        public AxisDir HighEdge;
        public float LowY;
        public float HighY;

        public bool IsRidge {
            // Only an AxisDir whose Axis is negative counts as unknown. A default-constructed
            // AxisDir has Axis 0, so it reads as known and IsRidge is false.
            get { return !RisesTowards.IsKnown; }
        }
    }

    public sealed class StairInfo {
        public AxisDir ClimbsTowards;
        public float TotalRise;
        public float Run;
        public float SlopeDeg;
        public int Steps;
        public float RisePerStep;
        public float RunPerStep;
        public string Words;
        /// <summary>
        /// Starts as an empty array, so readers can take its Length without a null check.
        /// </summary>
        public float[] TreadHeights = new float[0];
    }

    public sealed class DoorInfo {
        public string Swing;
        public bool HasLeaf;
        public PieceBox Leaf;
        public float OpeningWidth;
        public float OpeningHeight;
        public float LeafBottom;
        public float LeafTop;
        public float PieceBottom;
        public PieceVec Hinge;
        public string HingeSide;
        public string Pairing;
    }

    public sealed class ArchInfo {
        public string Words;
        public PieceVec ReachNeg;
        public PieceVec ReachPos;
    }

    public sealed class WearInfo {
        public string MaterialType;
        public float MaxSupport;
        public float MinSupport;
        public float VerticalLoss;
        public float HorizontalLoss;
        public float Health;
        public bool GivesSupport;
        public bool NeedsSupport;
        public bool RainWear;
        public bool Burnable;
        public int MinToolTier;
    }

    /// <summary>Everything known about one building piece.</summary>
    public sealed class PieceInfo {
        public string Name;
        public string Kind;
        public string CloneOf;
        public string Use;
        public string DisplayName;
        public string HammerCategory;
        public string Category;
        public string Type;
        public string Material;
        public string MaterialFrom;
        public int LayoutUses;
        public bool HasRenderer;
        public bool HasCollider;
        public PieceBox Renderer;
        public PieceBox Collider;
        public string BoundsFrom;
        public PivotInfo Pivot;
        public string LongAxis;
        public string ThinAxis;
        public AxisDir Front;
        public string FrontSource;
        public string FrontWords;
        public SlopeInfo Slope;
        public StairInfo Stair;
        public DoorInfo Door;
        public ArchInfo Arch;
        public PieceVec? SeatAttach;
        public AxisDir SeatFacing;
        public WearInfo Wear;
        public int Comfort;
        public bool IsLight;
        public bool IsStation;
        public bool IsContainer;
        public bool IsDoor;
        public float LightRange;
        public string StationName;
        public int ContainerWidth;
        public int ContainerHeight;
        public string[] Tables = new string[0];
        public string[] Candidates = new string[0];
        /// <summary>
        /// Defaults to a scale of one on every axis.
        /// </summary>
        public PieceVec RootScale = new PieceVec(1f, 1f, 1f);
        public List<SnapPoint> Snaps = new List<SnapPoint>();
        public string ComfortGroup = "None";

        public bool IsClone {
            get { return Kind == "clone"; }
        }

        public bool HasBounds {
            get { return HasCollider || HasRenderer; }
        }

        /// <summary>The collider box unless the bounds come from the renderer or there is no collider.</summary>
        public PieceBox Bounds {
            // Uses the collider unless BoundsFrom is exactly "renderer" or there is no collider.
            // When neither box exists this returns the zero default Renderer, so check HasBounds
            // first.
            get { return BoundsFrom != "renderer" && HasCollider ? Collider : Renderer; }
        }

        public PieceVec PivotToBoundsMin {
            // Negates the box minimum to give the offset from the box minimum to the pivot. For
            // example, Min (-1, 0, -0.5) gives (1, 0, 0.5).
            get { return -Bounds.Min; }
        }

        public PieceVec PivotToBoundsMax {
            get { return Bounds.Max; }
        }

        public float BottomBelowPivot {
            // For example, Min.Y -0.2 gives 0.2. The value is negative when the box starts above
            // the pivot.
            get { return -Bounds.Min.Y; }
        }

        public AxisDir FrontAxis {
            get { return Front; }
        }

        public SnapPoint Snap(string name) {
            // Returns the first snap whose name matches exactly and case-sensitively, or null when
            // there is none.
            return Snaps.FirstOrDefault(s => s.Name == name);
        }

        public IEnumerable<SnapPoint> SnapsWhere(string prefix) {
            // Matches the prefix with ordinal, case-sensitive comparison, and the results are
            // produced lazily each time they are enumerated.
            return Snaps.Where(s => s.Name.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>Distance between the outermost snap points along one axis. 0 without snaps.</summary>
        public float SnapSpan(int axis) {
            // Uses the PieceVec indexer, so any axis other than 0 or 1 measures Z. For example,
            // snaps at X -1, 0 and 2 give a span of 3, and a single snap gives 0.
            if (Snaps.Count == 0) return 0f;
            return Snaps.Max(s => s.Pos[axis]) - Snaps.Min(s => s.Pos[axis]);
        }

        public override string ToString() {
            return Name + " (" + Category + "/" + Type + ")";
        }
    }
}
