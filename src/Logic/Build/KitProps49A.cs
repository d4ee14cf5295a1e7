using System;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// Placement for things that hang rather than stand: banners, lanterns, brackets on a
    /// wall (RECIPES.md §4.7).
    public static class KitProps49A
    {
        /// Half-sizes from the piece's own box after a tilt and a turn: the box is recomputed from
        /// the piece itself rather than remembered.
        public static PieceBox TurnedBox(PieceInfo info, float yaw, float tiltX, float scale)
        {
            var b = info.Bounds;
            // Tilt is in degrees. It is applied about the X axis before the yaw, and since the two
            // turns do not commute, swapping them changes the box for any non-zero tilt.
            double a = tiltX * Math.PI / 180.0;
            float nx = float.MaxValue, ny = float.MaxValue, nz = float.MaxValue;
            float xx = float.MinValue, xy = float.MinValue, xz = float.MinValue;
            // Each of the eight corners: bit 0 picks min or max X, bit 1 Y, bit 2 Z. The result is
            // the min and max over all eight once turned.
            for (int i = 0; i < 8; i++)
            {
                double x = ((i & 1) == 0 ? b.Min.X : b.Max.X) * scale;
                double y0 = ((i & 2) == 0 ? b.Min.Y : b.Max.Y) * scale;
                double z0 = ((i & 4) == 0 ? b.Min.Z : b.Max.Z) * scale;
                double y = y0 * Math.Cos(a) - z0 * Math.Sin(a);
                double z = y0 * Math.Sin(a) + z0 * Math.Cos(a);
                var p = new PieceVec((float)x, (float)y, (float)z).RotateYaw(yaw);
                nx = Math.Min(nx, p.X);
                ny = Math.Min(ny, p.Y);
                nz = Math.Min(nz, p.Z);
                xx = Math.Max(xx, p.X);
                xy = Math.Max(xy, p.Y);
                xz = Math.Max(xz, p.Z);
            }
            return new PieceBox(new PieceVec(nx, ny, nz), new PieceVec(xx, xy, xz));
        }

        /// Scale that brings the piece's longest side to `size`.
        public static float ScaleFor(PieceInfo info, float size)
        {
            float m = Math.Max(info.Bounds.Size.X, info.Bounds.Size.Z);
            // Boxes under 1 cm wide keep scale 1. Otherwise the scale is clamped to 0.05..20, e.g.
            // a 2 m wide piece asked for size 1 gets 0.5.
            return m > 0.01f ? Math.Max(0.05f, Math.Min(20f, size / m)) : 1f;
        }

        /// Position a prop centred on (x, midY, z), lowered so the top of its box is no higher
        /// than `maxTop`.
        public static PieceVec Hang(PieceInfo info, float x, float midY, float z, float yaw,
            float tiltX, float scale, float maxTop)
        {
            var b = TurnedBox(info, yaw, tiltX, scale);
            float cy = (b.Min.Y + b.Max.Y) * 0.5f;
            float y = midY - cy;
            // This only lowers: when the centred box already stays under maxTop, the centre stays
            // at midY.
            if (y + b.Max.Y > maxTop)
                y = maxTop - b.Max.Y;
            // Subtracting the box centre puts the turned box, not the pivot, on (x, z).
            float cx = (b.Min.X + b.Max.X) * 0.5f;
            float dz = (b.Min.Z + b.Max.Z) * 0.5f;
            return new PieceVec(x - cx, y, z - dz);
        }

        /// Position a prop by its top: hanging from a beam, `top` is the beam's underside.
        public static PieceVec HangTop(PieceInfo info, float x, float top, float z, float yaw,
            float tiltX, float scale)
        {
            var b = TurnedBox(info, yaw, tiltX, scale);
            float cx = (b.Min.X + b.Max.X) * 0.5f;
            float cz = (b.Min.Z + b.Max.Z) * 0.5f;
            return new PieceVec(x - cx, top - b.Max.Y, z - cz);
        }
    }
}
