/*
 * Records a giant layout as a set of measured heights plus a list of placed parts. Each part
 * carries a prefab name, a kind, a position, rotation, scale and group. GiantLayout45 builds parts
 * through Add, which wraps the part constructor, and Count tallies the parts of one kind.
 */
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Lairs45
{
    public struct GiantPart45
    {
        public string Prefab;
        public GiantKind45 Kind;
        public float X, Y, Z;
        public float RotX, RotY, RotZ;
        public float Scale;
        public string Group;

        public GiantPart45(string prefab, GiantKind45 kind, float x, float y, float z,
                           float rotX = 0f, float rotY = 0f, float rotZ = 0f, float scale = 1f,
                           string group = "")
        {
            Prefab = prefab; Kind = kind;
            X = x; Y = y; Z = z;
            RotX = rotX; RotY = rotY; RotZ = rotZ;
            Scale = scale;
            // A null group becomes an empty string, so Group is never null after construction.
            Group = group ?? "";
        }
    }

    /// <summary>
    /// A giant layout's measurements and parts, fixed once.
    /// </summary>
    public sealed class GiantLayout45
    {
        public ZaltaVel.Logic.Build.BuildResult Built;
        public float FloorTop;
        public float WallBottom;
        public float WallTop;
        public float DoorY;
        public float LintelY;
        public float Headroom;
        /// <summary>
        /// The list reference is fixed, but its contents can still be changed directly or through
        /// Add.
        /// </summary>
        public readonly List<GiantPart45> Parts = new List<GiantPart45>();

        public void Add(string prefab, GiantKind45 kind, float x, float y, float z,
                        float rotX = 0f, float rotY = 0f, float rotZ = 0f, float scale = 1f,
                        string group = "")
        {
            Parts.Add(new GiantPart45(prefab, kind, x, y, z, rotX, rotY, rotZ, scale, group));
        }

        public int Count(GiantKind45 kind)
        {
            int n = 0;
            // Scans every part on each call, so the cost grows with the number of parts.
            foreach (GiantPart45 p in Parts) if (p.Kind == kind) n++;
            return n;
        }
    }
}
