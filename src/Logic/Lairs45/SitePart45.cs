using System;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// One placed part of a site, with its position, rotation and bounds.
    /// </summary>
    public struct SitePart45
    {
        public string Prefab;
        public float X, Y, Z;
        public float RotX, RotY, RotZ;
        /// <summary>Bounds of the part.</summary>
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public SitePart45(string prefab, float x, float y, float z,
                          float rotX, float rotY, float rotZ,
                          float minX, float minY, float minZ,
                          float maxX, float maxY, float maxZ)
        {
            Prefab = prefab;
            X = x; Y = y; Z = z;
            RotX = rotX; RotY = rotY; RotZ = rotZ;
            MinX = minX; MinY = minY; MinZ = minZ;
            MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }

        public bool Contains(float x, float y, float z)
        {
            // Inclusive on every face and axis-aligned; the rotation is not applied. If any Min
            // exceeds its Max, or a bound is NaN, this is always false.
            return x >= MinX && x <= MaxX &&
                   y >= MinY && y <= MaxY &&
                   z >= MinZ && z <= MaxZ;
        }
    }

    /// <summary>A pit: its centre, horizontal half-extent and height.</summary>
    public struct IradPit50
    {
        /// <summary>
        /// Half is the half-extent, so the pit is 2 * Half across.
        /// </summary>
        public float X, Z, Half, Y;
        public IradPit50(float x, float z, float half, float y)
        { X = x; Z = z; Half = half; Y = y; }
    }
}
