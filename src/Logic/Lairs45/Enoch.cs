/*
 * Holds the plain data for a cave layout. Part records carry a kind, prefab, position, rotations,
 * size and tag. Boxes are axis-aligned with inclusive bounds. The layout gathers its parts along
 * with the door, altar, two named boxes, the stair's base and top points and two build results,
 * and it counts parts by kind or by whether they are sent over the network.
 */
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Lairs45
{
    public struct EnochPart45
    {
        public EnochPartKind45 Kind;
        public string Prefab;
        public float X;
        public float Y;
        public float Z;
        public float RotY;
        public float RotX;
        public float Size;
        public float Scale;
        public string Tag;

        public EnochPart45(EnochPartKind45 kind, string prefab, float x, float y, float z, float rotY, string tag, float rotX = 0, float size = 0)
        {
            Kind = kind;
            Prefab = prefab;
            X = x;
            Y = y;
            Z = z;
            RotY = rotY;
            RotX = rotX;
            Size = size;
            // The constructor always leaves Scale at 0; rotX and size default to 0 when omitted.
            Scale = 0;
            // A null tag is stored as an empty string.
            Tag = tag ?? "";
        }
    }

    /// <summary>A closed, axis-aligned box in the cave frame.</summary>
    public struct EnochBox45
    {
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MaxY;
        public float MinZ;
        public float MaxZ;

        public EnochBox45(float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
            MinZ = minZ;
            MaxZ = maxZ;
        }

        public bool Contains(float x, float y, float z)
        {
            // Every bound is inclusive, so a point on a face counts; a NaN coordinate fails the
            // comparisons and gives false.
            return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
        }
    }

    /// <summary>Enoch's cave layout: its parts, door, altar, rooms and stair.</summary>
    public sealed class EnochLayout45
    {
        /// <summary>
        /// The field is readonly but the list itself can still be filled and changed.
        /// </summary>
        public readonly List<EnochPart45> Parts = new List<EnochPart45>();
        public float Height;
        public EnochPart45 Door;
        public EnochPart45 Altar;
        public EnochBox45 Palace;
        public EnochBox45 ThroneRoom;
        public float StairBaseX;
        public float StairBaseY;
        public float StairBaseZ;
        public float StairTopX;
        public float StairTopY;
        public float StairTopZ;

        public ZaltaVel.Logic.Build.BuildResult Kit;
        public ZaltaVel.Logic.Build.PolySpiralResult Stair;

        public int Count(EnochPartKind45 kind)
        {
            int n = 0;
            foreach (var p in Parts)
            {
                if (p.Kind == kind)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Parts that go over the network: no rock, and no structure under the
        /// static city.</summary>
        public int NetworkParts(bool staticCity)
        {
            int n = 0;
            foreach (var p in Parts)
            {
                // Rock is never counted; structures are skipped only when staticCity is true.
                if (p.Kind == EnochPartKind45.Rock || (p.Kind == EnochPartKind45.Structure && staticCity))
                {
                    continue;
                }
                n++;
            }
            return n;
        }
    }
}
