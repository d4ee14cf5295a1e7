using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// One square of a pit: its centre and half-size. A pit whose footprint is irregular is
    /// covered by several of them.
    public struct PitSquare50IR
    {
        public float X, Z, Half;
        public PitSquare50IR(float x, float z, float half) { X = x; Z = z; Half = half; }
        public KitRect Rect { get { return new KitRect(X - Half, Z - Half, X + Half, Z + Half); } }
    }

    public static class KitTerrain50IR
    {
        /// The pit's spillway (tools/build/PITS.md).
        public const float Spill = 2f;

        /// Squares that cover `r`, each no more than about `maxHalf` in half-size.
        public static List<PitSquare50IR> Cover(KitRect r, float maxHalf)
        {
            // Written as !(x > 0.4) so NaN is refused too.
            if (!(maxHalf > 0.4f))
                throw new ArgumentException("terrain: half size " + maxHalf);
            float w = r.X1 - r.X0, d = r.Z1 - r.Z0;
            // Rounds up with a little slack, so an 8 m side at maxHalf 2 gives 2 cells rather than
            // 3 from float noise.
            int nx = Math.Max(1, (int)Math.Ceiling(w / (2f * maxHalf) - 1e-3f));
            int nz = Math.Max(1, (int)Math.Ceiling(d / (2f * maxHalf) - 1e-3f));
            while (w / nx > d / nz * 1.1f && w / (nx + 1) >= 1f) nx++;
            while (d / nz > w / nx * 1.1f && d / (nz + 1) >= 1f) nz++;
            float hx = w / nx, hz = d / nz;
            // One half-size for every square, the one the longer cell side asks for, so the
            // squares leave no gaps between them.
            float h = Math.Max(hx, hz) / 2f;
            var result = new List<PitSquare50IR>();
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                    result.Add(new PitSquare50IR(r.X0 + (i + 0.5f) * hx, r.Z0 + (j + 0.5f) * hz, h));
            return result;
        }

        /// Whether `covers` reach every point of `squares` grown by the spillway, sampled every 0.5 m.
        public static bool Covered(IEnumerable<PitSquare50IR> squares, IList<KitRect> covers)
        {
            foreach (var c0 in squares)
            {
                var c = c0.Rect.Grow(Spill);
                // Samples start at the grown rect's low corner. The 1 mm slack makes the far edge
                // a sample too.
                for (float x = c.X0; x <= c.X1 + 1e-3f; x += 0.5f)
                for (float z = c.Z0; z <= c.Z1 + 1e-3f; z += 0.5f)
                {
                    bool any = false;
                    foreach (var k in covers)
                        if (k.Contains(x, z, 1e-3f))
                        {
                            any = true;
                            break;
                        }
                    if (!any)
                        return false;
                }
            }
            return true;
        }
    }
}
