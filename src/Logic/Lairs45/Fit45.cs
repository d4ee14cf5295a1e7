using System;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// A fitted body: its centre and its size.
    /// </summary>
    public struct Box45
    {
        /// <summary>
        /// Centre and full size, so MinY and MaxY lie half a size away. Example: CY 1, SY 4 gives
        /// MinY -1 and MaxY 3.
        /// </summary>
        public float CX, CY, CZ;
        public float SX, SY, SZ;
        public Box45(float cx, float cy, float cz, float sx, float sy, float sz)
        {
            CX = cx; CY = cy; CZ = cz; SX = sx; SY = sy; SZ = sz;
        }
        public float MinY { get { return CY - SY * 0.5f; } }
        public float MaxY { get { return CY + SY * 0.5f; } }
    }

    public static class Fit45
    {
        /// <summary>
        /// Used as the pivot lift of every banner in PivotLift.
        /// </summary>
        public const float BannerDrop = 2.926f;

        /// <summary>
        /// Rotates a vector by Euler angles in degrees, in double precision: Z first, then X,
        /// then Y.
        /// </summary>
        public static void Rotate(
            float rx, float ry, float rz, float vx, float vy, float vz,
            out float x, out float y, out float z)
        {
            // Z first.
            double zr = rz * Math.PI / 180.0;
            // This order (Z, then X, then Y) is Unity's Euler order.
            double c = Math.Cos(zr), s = Math.Sin(zr);
            double ax = vx * c - vy * s, ay = vx * s + vy * c, az = vz;

            // then X.
            double xr = rx * Math.PI / 180.0;
            c = Math.Cos(xr); s = Math.Sin(xr);
            double bx = ax, by = ay * c - az * s, bz = ay * s + az * c;

            // then Y.
            double yr = ry * Math.PI / 180.0;
            c = Math.Cos(yr); s = Math.Sin(yr);
            x = (float)(bx * c + bz * s);
            y = (float)by;
            z = (float)(-bx * s + bz * c);
        }

        /// <summary>
        /// Euler angles in degrees converted to (qx, qy, qz, qw).
        /// </summary>
        public static void Quaternion(float rx, float ry, float rz, out float qx, out float qy, out float qz, out float qw)
        {
            // Quaternions use half angles, hence the division by 360.
            double hx = rx * Math.PI / 360.0, hy = ry * Math.PI / 360.0, hz = rz * Math.PI / 360.0;
            double sx = Math.Sin(hx), cx = Math.Cos(hx);
            double sy = Math.Sin(hy), cy = Math.Cos(hy);
            double sz = Math.Sin(hz), cz = Math.Cos(hz);
            double a = cy * sx, b = sy * cx;
            double c = -sy * sx, d = cy * cx;
            qx = (float)(a * cz + b * sz);
            qy = (float)(b * cz - a * sz);
            qz = (float)(d * sz + c * cz);
            qw = (float)(d * cz - c * sz);
        }

        /// <summary>How far a piece's pivot sits above its placed centre.</summary>
        public static float PivotLift(string prefab)
        {
            switch (prefab)
            {
                case "woodwall":
                case "wood_door":
                case "wood_gate":
                case "wood_pole2":
                case "stone_wall_4x2":
                    return 1.0f;

                case "stone_wall_2x1":
                case "stone_wall_1x1":
                    return 0.5f;

                case "stone_floor_2x2":
                    return -0.5f;

                case "piece_banner01":
                case "piece_banner02":
                case "piece_banner06":
                case "piece_banner11":
                case "VS_HallBanner":
                    return BannerDrop;

                // Unlisted prefabs get 0, which makes Pivot leave them where they are.
                default:
                    return 0f;
            }
        }

        public static void Pivot(string prefab, float rx, float ry, float rz,
                                 ref float x, ref float y, ref float z)
        {
            float lift = PivotLift(prefab);
            // The lift runs along the piece's own up axis. Example: lift 1 with rz 90 moves x by
            // -1 and leaves y unchanged.
            if (lift == 0f) return;
            float dx, dy, dz;
            Rotate(rx, ry, rz, 0f, lift, 0f, out dx, out dy, out dz);
            x += dx; y += dy; z += dz;
        }

        public static float Clamp(float v, float lo, float hi)
        {
            // Expects lo <= hi. A NaN v fails both tests and is returned unchanged.
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// Places and scales a rock so that its body matches the part's size, offset by the
        /// scaled, rotated body centre.
        /// </summary>
        public static void EnochRock(EnochPart45 p, float cityHeight, bool hasBounds, Box45 b,
                                     out float x, out float y, out float z, out float scale)
        {
            x = p.X; y = p.Y; z = p.Z;
            scale = 1f;
            // Written as !(Size > 0) so that NaN, zero and negative sizes all keep scale 1.
            if (!(p.Size > 0f) || !hasBounds)
                return;

            float body = Math.Max(b.SX, b.SZ);
            // Example: Size 6 on a body 3 by 2 gives scale 2. Bodies under 0.01 keep 1 so the
            // division cannot blow up.
            float s = body > 0.01f ? Clamp(p.Size / body, 0.05f, 20f) : 1f;
            scale = s;

            float dx, dy, dz;
            // RotZ is left out of this rotation.
            Rotate(p.RotX, p.RotY, 0f, b.CX * s, b.CY * s, b.CZ * s, out dx, out dy, out dz);
            x -= dx;
            y -= dy;
            z -= dz;

            // Kept no higher than 0.3 m below the city height.
            float half = b.SY * s * 0.5f;
            float bottom = p.Y + half;
            // Example: cityHeight 10, p.Y 9.5 and half 1 give 10.5, which is 0.8 above 9.7, so y
            // drops by 0.8.
            if (bottom > cityHeight - 0.3f)
                y -= bottom - (cityHeight - 0.3f);
        }

        /// <summary>Tile size and top of a sky deck, taken from its bounds.</summary>
        public static void SkyDeck(bool hasBounds, Box45 b, out float tile, out float top)
        {
            tile = 4f;
            top = 0f;
            if (!hasBounds)
                return;
            // Rounds to the nearest half metre: 3.3 becomes 3.5. Math.Round sends exact midpoints
            // to even. Widths outside 1 to 8 keep 4.
            float wide = (float)Math.Round(Math.Max(b.SX, b.SZ) * 2f) / 2f;
            if (wide >= 1f && wide <= 8f)
                tile = wide;
            top = Clamp(b.MaxY, -2f, 2f);
        }

        /// <summary>
        /// Height and scale of a sky block's body or peak, taken from its bounds.
        /// </summary>
        public static void SkyPart(SkyPart45 p, float deckY, bool hasBounds, Box45 b,
                                   bool syncInitialScale, out float y, out float scale)
        {
            scale = 1f;
            y = p.Y;
            // Other roles, or missing bounds, keep p.Y and scale 1.
            if ((p.Role != SkyRole45.Body && p.Role != SkyRole45.Peak) || !hasBounds)
                return;

            // The 0.5 floor caps the scale a tiny body can get.
            float s = Math.Max(0.5f, Math.Max(b.SX, b.SZ));
            if (p.Size > 0f && syncInitialScale)
                scale = Clamp(p.Size / s, 0.5f, 8f);

            if (p.Role == SkyRole45.Body)
            {
                y = p.Y - b.CY * scale;
                // Keeps the body top 0.3 under the deck. Example: deckY 0, MaxY 1 and scale 2 give
                // y of at most -2.3.
                y = Math.Min(y, deckY - 0.3f - b.MaxY * scale);
            }
            else
            {
                // Puts the peak's bottom at p.Y, then sinks it 0.5.
                y = p.Y - b.MinY * scale - 0.5f;
            }
        }

        /// <summary>
        /// Whether a scale differs enough from 1 to be stored.
        /// </summary>
        public static bool StoresScale(float scale)
        {
            // Relative tolerance of 1e-6, with a tiny absolute floor for scales near zero.
            // 1.0000005 is not stored and 1.00001 is. NaN is never stored.
            return Math.Abs(scale - 1f) >=
                Math.Max(1e-6f * Math.Max(Math.Abs(scale), 1f), 1.1e-44f);
        }
    }
}
