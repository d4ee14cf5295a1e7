using System;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// Axis-aligned rectangle on the ground plane (X/Z), in world metres. Closed on all edges: two rectangles that only share an
    /// edge or a corner do not <see cref="Overlaps"/> them. That is deliberate — adjacent deck tiles and abutting walls are meant
    /// to touch, so contact is not an error; only <i>interior</i> overlap means a piece is fighting its neighbour.
    /// <para>Coordinates are plot-local, the same frame the rest of this kit uses: origin at the plot centre,
    /// +X east, +Z north, Y up.</para>
    /// </summary>
    public struct KitRect
    {
        public float X0, Z0, X1, Z1;

        /// <summary>
        /// The constructor reorders the corners so that X0 &lt;= X1 and Z0 &lt;= Z1. For example,
        /// (4, 0, 2, 3) becomes x 2..4, z 0..3.
        /// </summary>
        public KitRect(float x0, float z0, float x1, float z1)
        {
            X0 = Math.Min(x0, x1);
            Z0 = Math.Min(z0, z1);
            X1 = Math.Max(x0, x1);
            Z1 = Math.Max(z0, z1);
        }

        public static KitRect Centred(float cx, float cz, float width, float depth)
            => new KitRect(cx - width / 2f, cz - depth / 2f, cx + width / 2f, cz + depth / 2f);

        public float Width => X1 - X0;
        public float Depth => Z1 - Z0;
        public float CentreX => (X0 + X1) / 2f;
        public float CentreZ => (Z0 + Z1) / 2f;

        /// <summary>A rectangle shrunk by <paramref name="d"/> on every side (negative to grow).</summary>
        public KitRect Shrink(float d) => new KitRect(X0 + d, Z0 + d, X1 - d, Z1 - d);
        public KitRect Grow(float d) => Shrink(-d);

        /// <summary>
        /// Points on an edge count as inside, with 1 mm of slack. Overlaps needs more than the
        /// tolerance of shared interior.
        /// </summary>
        public bool Contains(float x, float z, float tol = 0.001f) => x >= X0 - tol && x <= X1 + tol && z >= Z0 - tol && z <= Z1 + tol;
        public bool ContainsRect(KitRect r, float tol = 0.001f) => r.X0 >= X0 - tol && r.X1 <= X1 + tol && r.Z0 >= Z0 - tol && r.Z1 <= Z1 + tol;

        /// <summary>True when the two rectangles share interior area (touching at an edge or corner is not an overlap).</summary>
        public bool Overlaps(KitRect r, float tol = 0.001f)
            => Math.Min(X1, r.X1) - Math.Max(X0, r.X0) > tol && Math.Min(Z1, r.Z1) - Math.Max(Z0, r.Z0) > tol;

        /// <summary>Separation in metres; zero when the rectangles overlap or touch.</summary>
        public float Gap(KitRect r)
        {
            // Each axis gap is clamped at zero, so overlapping or touching extents add nothing.
            // Diagonal neighbours are measured corner to corner: x 0..1 against 4..5 and z 0..1
            // against 5..6 gives dx 3, dz 4, gap 5.
            float dx = Math.Max(0f, Math.Max(r.X0 - X1, X0 - r.X1));
            float dz = Math.Max(0f, Math.Max(r.Z0 - Z1, Z0 - r.Z1));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[x {0:0.##}..{1:0.##}, z {2:0.##}..{3:0.##}]", X0, X1, Z0, Z1);
    }
}
