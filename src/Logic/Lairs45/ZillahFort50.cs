/*
 * Fits a door into a fortress gate and tests it against the surrounding stone. Place scales and
 * positions a door mesh so its leaf spans the gate posts and faces a given point. Inside and
 * SwingHits then take that Placement to test which side a point is on and to find the stone boxes
 * the swinging leaf would strike. The stone is a fixed set of boxes built once when the type
 * initialises, each tagged with an owner index that StoneAt uses to pick an AlcoveMoves offset for
 * the widened layout. SwingHits returns indices into the list it is given, so lists from StoneAt
 * keep Stone's indexing.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Lairs45
{
    public static class ZillahFort50
    {
        /// <summary>
        /// Gate bounds in the gate's own unscaled units. Place uses the gate's centre, height and
        /// width from them.
        /// </summary>
        public static readonly PieceBox GateMesh = new PieceBox(
            new PieceVec(-1.65f, -0.04f, -0.2414f), new PieceVec(0.3693f, 2.9946f, 0.5109f));

        /// <summary>
        /// Leaf measurements in unscaled door units, which SwingHits multiplies by the placement
        /// scale. The leaf runs from HingeX to LeafFarX along its axis, 1.825 long before scaling.
        /// </summary>
        public const float DoorLeafBottom = 0.061f;
        public const float DoorLeafTop = 2.194f;
        public const float HingeX = 0.933f;
        public const float LeafFarX = -0.892f;
        public const float LeafHalfThickness = 0.057f;
        public const float LeafMeshTop = 2.655f;
        /// <summary>
        /// Also the grid step SwingHits uses to sample stone, not only its clearance margin.
        /// </summary>
        public const float SwingTolerance = 0.05f;
        /// <summary>
        /// Stone lying wholly below this height above the leaf bottom is ignored by SwingHits.
        /// </summary>
        public const float FloorAllowance = 0.3f;

        public static readonly PieceBox DoorMesh = new PieceBox(
            new PieceVec(-1.00f, -0.399f, -0.058f), new PieceVec(1.00f, 2.655f, 0.055f));

        /// <summary>
        /// Slightly thicker and taller than DoorMesh. Place uses it only for DoorWidth and
        /// ColliderTop.
        /// </summary>
        public static readonly PieceBox DoorCollider = new PieceBox(
            new PieceVec(-1.00f, -0.399f, -0.100f), new PieceVec(1.00f, 2.890f, 0.100f));

        public sealed class FortMove
        {
            public string Prefab;
            public float X, Y, Z;
            public float DX, DY, DZ;

            public FortMove(string prefab, float x, float y, float z, float dx, float dy, float dz)
            {
                Prefab = prefab;
                X = x;
                Y = y;
                Z = z;
                DX = dx;
                DY = dy;
                DZ = dz;
            }

            /// <summary>
            /// True when the prefab names are equal and each axis lies within tol, inclusive.
            /// </summary>
            public bool Matches(string prefab, float x, float y, float z, float tol = 0.05f)
            {
                return prefab == Prefab && Math.Abs(x - X) <= tol && Math.Abs(y - Y) <= tol && Math.Abs(z - Z) <= tol;
            }
        }

        /// <summary>
        /// Order matters because StoneAt indexes this array by stone owner. Entry 0 shifts the
        /// strip running along X by 1.5 in Z, entry 1 shifts the strip running along Z by 1.5 in X,
        /// and entry 2 moves the corner pillar in both directions.
        /// </summary>
        public static readonly FortMove[] AlcoveMoves = new[]
        {
            new FortMove("Morkhalla_Wall_20", 0, -2.5f, 10f, 0, 0, 1.5f),
            new FortMove("Morkhalla_Wall_20", 10f, -2.5f, 0f, 1.5f, 0f, 0),
            new FortMove("Morkhalla_StonePillar", 10f, -2.25f, 10f, 1.5f, 0f, 1.5f),
        };

        public struct Placement
        {
            public float X, Y, Z;
            public float Yaw;
            public float Scale;
            public float Bottom, LeafBottom, LeafTop, MeshTop, ColliderTop, GateTop;
            public float DoorWidth, LeafWidth, GateWidth;
        }

        /// <summary>
        /// Overload that uses the built-in door mesh, collider and leaf bounds.
        /// </summary>
        public static Placement Place(
            float gx, float gy, float gz,
            float gateYaw, float gateScale,
            float towardX, float towardZ)
        {
            return Place(gx, gy, gz, gateYaw, gateScale, DoorMesh, DoorCollider, DoorLeafBottom, DoorLeafTop,
                towardX, towardZ);
        }

        public static Placement Place(
            float gx, float gy, float gz,
            float gateYaw, float gateScale,
            PieceBox doorMesh, PieceBox doorCollider, float leafBottom, float leafTop,
            float towardX, float towardZ)
        {
            // A zero, negative or NaN gate scale falls back to 1.
            float k = gateScale > 0 && !float.IsNaN(gateScale) ? gateScale : 1f;

            PieceBox gate = GateMesh;
            float gatePostBottom = gy + gate.Min.Y * k;
            float gatePostTop = gy + gate.Max.Y * k;
            float doorSpan = doorMesh.Max.Y - leafBottom;
            // The negated comparison also rejects a NaN span.
            if (!(doorSpan > 0.1f))
                throw new ArgumentException("ZillahFort50: the door's leaf bottom is above its mesh top");
            // Stretches the door so its leaf bottom meets the post bottom and its mesh top meets
            // the post top. With the default meshes and k 1, 3.0346 / 2.594 gives about 1.17.
            float scale = (gatePostTop - gatePostBottom) / doorSpan;

            // Gate centre in X/Z, scaled and turned by the gate yaw; the door is centred on this
            // point.
            PieceVec doorAt = KitMath.Rot(
                new PieceVec((gate.Min.X + gate.Max.X) / 2f * k, 0f, (gate.Min.Z + gate.Max.Z) / 2f * k), gateYaw);
            float hingeX = gx + doorAt.X;
            float hingeZ = gz + doorAt.Z;

            float yaw = Norm(gateYaw);
            double yr = yaw * Math.PI / 180.0;
            // If the toward point lies behind the facing direction (sin, cos), the door is turned
            // round by 180 degrees so it faces that point.
            if ((towardX - hingeX) * Math.Sin(yr) + (towardZ - hingeZ) * Math.Cos(yr) < 0)
                yaw = Norm(yaw + 180f);

            // Door mesh centre at the final scale and yaw. It is subtracted below so the mesh
            // centre lands on the gate centre.
            PieceVec pivot = KitMath.Rot(
                new PieceVec((doorMesh.Min.X + doorMesh.Max.X) / 2f * scale, 0f,
                    (doorMesh.Min.Z + doorMesh.Max.Z) / 2f * scale), yaw);

            // Y is chosen so the scaled leaf bottom sits exactly on the post bottom. Each width is
            // the full X extent of its box times its scale.
            var r = new Placement
            {
                X = hingeX - pivot.X,
                Z = hingeZ - pivot.Z,
                Yaw = yaw,
                Scale = scale,
                Y = gatePostBottom - leafBottom * scale,
                Bottom = gatePostBottom,
                GateTop = gatePostTop,
                DoorWidth = (doorCollider.Max.X - doorCollider.Min.X) * scale,
                LeafWidth = (doorMesh.Max.X - doorMesh.Min.X) * scale,
                GateWidth = (gate.Max.X - gate.Min.X) * k,
            };
            // These heights must be set after Y because each is offset from it; LeafBottom
            // therefore comes out equal to Bottom.
            r.LeafBottom = r.Y + leafBottom * scale;
            r.LeafTop = r.Y + leafTop * scale;
            r.MeshTop = r.Y + doorMesh.Max.Y * scale;
            r.ColliderTop = r.Y + doorCollider.Max.Y * scale;
            return r;
        }

        /// <summary>
        /// Builds the door's forward vector from its yaw and passes the side test to Door45 with
        /// the given margin.
        /// </summary>
        public static bool Inside(Placement d, float px, float pz, float margin = 0.25f)
        {
            double r = d.Yaw * Math.PI / 180.0;
            float fx = (float)Math.Sin(r), fz = (float)Math.Cos(r);
            int altarOnYawSide = Door45.AltarSide(false, 0, 0, d.X, d.Z, fx, fz);
            return Door45.IsInside(px, pz, d.X, d.Z, fx, fz, altarOnYawSide, margin);
        }

        /// <summary>
        /// Wraps degrees into [0, 360): -90 becomes 270 and 450 becomes 90.
        /// </summary>
        static float Norm(float y)
        {
            y %= 360f;
            if (y < 0) y += 360f;
            return y;
        }

        /// <summary>
        /// Builds 41 boxes. There are 20 one-unit slices along X from -10 to 10 with Z extents from
        /// vOuter pairs (owner 0), 20 matching slices along Z with X extents from vInner pairs
        /// (owner 1), and one 2 by 2 corner pillar (owner 2). Each table pair holds a slice's
        /// minimum, then its maximum.
        /// </summary>
        static PieceBox[] MakeStone(out int[] owner)
        {
            float[] vOuter = { 9.47f, 10.53f, 9.0f, 11.0f, 9.0f, 11.0f, 9.06f, 10.93f,
                               8.51f, 10.53f, 7.94f, 11.0f, 7.94f, 11.0f, 8.51f, 10.94f,
                               9.06f, 10.53f, 9.0f, 11.0f, 9.0f, 11.0f, 9.06f, 10.93f,
                               8.51f, 10.53f, 7.94f, 11.0f, 7.94f, 11.0f, 8.51f, 10.94f,
                               9.47f, 10.53f, 9.0f, 11.0f, 9.0f, 11.0f, 9.06f, 10.93f, };
            float[] vInner = { 9.06f, 10.93f, 9.0f, 11.0f, 9.0f, 11.0f, 9.47f, 10.53f,
                               8.51f, 10.94f, 7.94f, 11.0f, 7.94f, 11.0f, 8.51f, 10.53f,
                               9.06f, 10.93f, 9.0f, 11.0f, 9.0f, 11.0f, 9.06f, 10.53f,
                               8.51f, 10.94f, 7.94f, 11.0f, 7.94f, 11.0f, 8.51f, 10.53f,
                               9.06f, 10.93f, 9.0f, 11.0f, 9.0f, 11.0f, 9.47f, 10.53f, };

            var boxes = new List<PieceBox>();
            var owners = new List<int>();
            const float bot = -2.0f, top = 6.73f;
            for (int i = 0; i < 20; i++)
            {
                boxes.Add(new PieceBox(new PieceVec(i - 10, bot, vOuter[2 * i]), new PieceVec(i - 9, top, vOuter[2 * i + 1])));
                owners.Add(0);
                boxes.Add(new PieceBox(new PieceVec(vInner[2 * i], bot, i - 10), new PieceVec(vInner[2 * i + 1], top, i - 9)));
                owners.Add(1);
            }
            boxes.Add(new PieceBox(new PieceVec(9f, bot + 0.05f, 9f), new PieceVec(11f, top + 0.04f, 11f)));
            owners.Add(2);
            owner = owners.ToArray();
            return boxes.ToArray();
        }

        /// <summary>
        /// Stone is initialised before _owner in declaration order. Because _owner has no
        /// initializer of its own, the array written here through out is kept; giving _owner an
        /// initializer would overwrite it.
        /// </summary>
        public static readonly PieceBox[] Stone = MakeStone(out _owner);
        static int[] _owner;

        /// <summary>
        /// Returns the owner of Stone[i], 0 to 2; i must be a valid Stone index.
        /// </summary>
        public static int StoneOwner(int i) { return _owner[i]; }

        /// <summary>
        /// Returns fresh copies of every stone box in Stone's order. When widened, each box is
        /// shifted by its owner's AlcoveMoves offset; otherwise it is unchanged.
        /// </summary>
        public static List<PieceBox> StoneAt(bool widened)
        {
            var r = new List<PieceBox>();
            for (int i = 0; i < Stone.Length; i++)
            {
                PieceBox b = Stone[i];
                FortMove m = widened ? AlcoveMoves[StoneOwner(i)] : null;
                PieceVec off = m == null ? PieceVec.Zero : new PieceVec(m.DX, m.DY, m.DZ);
                r.Add(new PieceBox(b.Min + off, b.Max + off));
            }
            return r;
        }

        public static List<int> SwingHits(Placement d, IList<PieceBox> stone, float tolerance = SwingTolerance)
        {
            var hits = new List<int>();
            double r = d.Yaw * Math.PI / 180.0;
            // The direction along which HingeX is measured from the door origin at this yaw.
            float fx = (float)Math.Cos(r);
            float fz = (float)(-Math.Sin(r));

            float hingeX = d.X + fx * HingeX * d.Scale;
            float hingeZ = d.Z + fz * HingeX * d.Scale;
            // Leaf length: (0.933 + 0.892) times the scale, 1.825 at scale 1.
            float reach = (HingeX - LeafFarX) * d.Scale;
            float half = LeafHalfThickness * d.Scale;
            // Only stone overlapping this vertical band, from just above the leaf bottom up to the
            // leaf mesh top, can count as a hit.
            float low = d.LeafBottom + FloorAllowance;
            float high = d.Y + LeafMeshTop * d.Scale;

            for (int i = 0; i < stone.Count; i++)
            {
                PieceBox b = stone[i];
                if (b.Max.Y <= low || b.Min.Y >= high) continue;

                bool touches = false;
                // Samples the box footprint on a grid of SwingTolerance steps. The small epsilon
                // keeps the max edge despite float drift.
                for (float x = b.Min.X; x <= b.Max.X + 0.0001f && !touches; x += SwingTolerance)
                    for (float z = b.Min.Z; z <= b.Max.Z + 0.0001f && !touches; z += SwingTolerance)
                    {
                        float dx = x - hingeX, dz = z - hingeZ;
                        // along is the distance from the hinge toward the leaf's far end; across
                        // is the sideways distance from the leaf line.
                        float along = -(dx * fx + dz * fz);
                        float across = dx * -fz + dz * fx;
                        float len = (float)Math.Sqrt(along * along + across * across);
                        // f is the angle from the closed leaf direction, folded to 0..π by Abs, so
                        // opening either way counts. Beyond 90° the point lies behind the hinge,
                        // and pastEnd (equal to -along) is how far behind it is.
                        double f = Math.Atan2(Math.Abs(across), along);
                        double pastEnd = f <= Math.PI / 2.0 ? 0 : len * Math.Sin(f - Math.PI / 2.0);
                        // A hit needs the point within the leaf's reach less tolerance, and no
                        // further behind the hinge than half the leaf thickness less tolerance.
                        // The tested area is a half-disc on the leaf side of the hinge plus a thin
                        // strip behind it.
                        if (len <= reach - tolerance && pastEnd <= half - tolerance)
                            touches = true;
                    }
                // Indices are added in ascending order of the given list.
                if (touches) hits.Add(i);
            }
            return hits;
        }
    }
}
