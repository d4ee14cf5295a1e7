using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    // One placed prefab: name + settlement-local offset + rotation (+ optional per-structure group).
    // Group is the stamp's unique key (assigned by Layout43.Place) so the SAME structure stamped twice
    // keeps each stamp's own footprint. Null on parts added directly.
    public struct LayoutPart
    {
        public string Prefab;
        public float X, Y, Z;      // settlement-local offset relative to the tile origin
        public float RotY;         // degrees
        public string Group;       // null for unstamped parts

        public LayoutPart(string prefab, float x, float y, float z, float rotY, string group = null)
        {
            Prefab = prefab; X = x; Y = y; Z = z; RotY = rotY; Group = group;
        }
    }

    // An ordered list of parts; later parts spawn after earlier ones. Pure: no Unity/game calls.
    public sealed class Layout43
    {
        public string Name { get; }
        public readonly List<LayoutPart> Parts = new List<LayoutPart>();

        // Per-structure stamp counter: Place tags every appended part with a unique group key
        // ("#1", "#2", ... appended to the structure's name), so the same structure stamped twice
        // keeps each copy's own footprint.
        private readonly Dictionary<string, int> _stamps = new Dictionary<string, int>();

        public Layout43(string name) { Name = name; }

        /// <summary>
        /// Direct parts get no group, so they belong to no stamp.
        /// </summary>
        public void Add(string prefab, float x, float y, float z, float rotY = 0f)
            => Parts.Add(new LayoutPart(prefab, x, y, z, rotY));

        // Compose a sub-structure at settlement-local (x,z), rotated about Y by rotY DEGREES.
        public void Place(Layout43 structure, float x, float z, float rotY = 0f)
        {
            // Computed once per stamp and shared by all its parts.
            Rotate(rotY, out double cos, out double sin);
            // Unique per-stamp group key for every part of this stamp.
            string stampedAs = NextGroup(structure.Name);
            foreach (var p in structure.Parts)
            {
                // Each part rotates about the structure's own origin, then shifts to (x, z).
                // Example: part (1, 0, 2) at rotY 90 becomes (2 + x, 0, -1 + z). Y is copied
                // unchanged.
                Parts.Add(new LayoutPart(
                    p.Prefab,
                    (float)(p.X * cos + p.Z * sin) + x,    // x' = x·cos + z·sin   (Unity rotate about +Y)
                    p.Y,                                    //  y' = y            (vertical untouched)
                    (float)(-p.X * sin + p.Z * cos) + z,   // z' = -x·sin + z·cos
                    p.RotY + rotY,                          //  + rotY, same degrees convention
                    stampedAs));
            }
        }

        // Next unique group for a stamped child: "name#1", "name#2", ...
        public string NextGroup(string structureName)
        {
            // A missing name leaves n at 0. Counters belong to this layout only, so keys are
            // unique within it alone.
            _stamps.TryGetValue(structureName, out int n);
            _stamps[structureName] = ++n;          // first call: 0 -> 1; second: 1 -> 2 ...
            return structureName + "#" + n.ToString();
        }

        // Public pure rotation helper: returns the rotated settlement-local (rx, rz) for an offset
        // (x, z) about +Y by rotY DEGREES — x' = x·cos + z·sin, z' = -x·sin + z·cos (vertical
        // untouched).
        public static void Rotate(float rotY, float x, float z, out float rx, out float rz)
        {
            Rotate(rotY, out double cos, out double sin);
            rx = (float)(x * cos + z * sin);
            rz = (float)(-x * sin + z * cos);
        }

        private static void Rotate(float degrees, out double cos, out double sin)
        {
            // Exact values at the four cardinal rotations so placed geometry is pixel-perfect
            // (avoids ±1e-16 cos/sin float noise from a generic Math.Cos roundtrip).
            double d = ((degrees % 360.0) + 360.0) % 360.0;
            if (d == 0)   { cos = 1.0;  sin = 0.0; return; }
            if (d == 90)  { cos = 0.0;  sin = 1.0; return; }
            if (d == 180) { cos = -1.0; sin = 0.0; return; }
            if (d == 270) { cos = 0.0;  sin = -1.0; return; }
            double rad = d * Math.PI / 180.0;
            cos = Math.Cos(rad);
            sin = Math.Sin(rad);
        }
    }
}
