/*
 * Quaternion maths with X, Y, Z, W fields and angles in degrees. It builds axis and Euler
 * rotations, composes them with Mul, rotates vectors, and converts back to Euler angles in the
 * same Ry·Rx·Rz order that FromEuler builds.
 */
using System;

namespace ZaltaVel.Logic.Layouts47
{
    public struct Q47
    {
        public float X, Y, Z, W;
        public static readonly Q47 Identity = new Q47(0, 0, 0, 1);

        public Q47(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        // P-VAMP-73 (L2): rotation about axis 0 (x), 1 (y) or 2 (z) by deg.
        public static Q47 Axis(int axis, float deg)
        {
            // h is the half angle in radians. For deg 90, h = π/4 and s = c ≈ 0.7071, so Yaw(90)
            // is (0, 0.7071, 0, 0.7071).
            double h = deg * Math.PI / 360.0;
            float s = (float)Math.Sin(h), c = (float)Math.Cos(h);
            if (axis == 1) return new Q47(0, s, 0, c);
            if (axis == 0) return new Q47(s, 0, 0, c);
            // Any axis value other than 0 or 1 falls through to z.
            return new Q47(0, 0, s, c);
        }

        public static Q47 Yaw(float deg) { return Axis(1, deg); }

        public static Q47 FromEuler(float x, float y, float z)
        {
            // The yaw factor sits leftmost, then pitch, then roll; ToEuler undoes this same order.
            return Axis(1, y).Mul(Axis(0, x)).Mul(Axis(2, z));
        }

        public Q47 Mul(Q47 b)
        {
            // Hamilton product this·b: as a rotation, b acts first and then this.
            float x = W * b.X + X * b.W + Y * b.Z - Z * b.Y;
            float y = W * b.Y - X * b.Z + Y * b.W + Z * b.X;
            float z = W * b.Z + X * b.Y - Y * b.X + Z * b.W;
            float w = W * b.W - X * b.X - Y * b.Y - Z * b.Z;
            return new Q47(x, y, z, w);
        }

        public Q47 Normalized()
        {
            double m = Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z + (double)W * W);
            // A near-zero length returns Identity instead of dividing by it.
            return m < 1e-9 ? Identity : new Q47((float)(X / m), (float)(Y / m), (float)(Z / m), (float)(W / m));
        }

        public float Dot(Q47 b) { return X * b.X + Y * b.Y + Z * b.Z + W * b.W; }

        public bool SameRotation(Q47 b, float eps = 0.0001f)
        {
            // Abs is needed because q and -q are the same rotation.
            return Math.Abs(Normalized().Dot(b.Normalized())) >= 1f - eps;
        }

        // Rotates v by this quaternion: t = 2*cross(qv, v); v' = v + w*t + cross(qv, t).
        public void Rotate(float vx, float vy, float vz, out float rx, out float ry, out float rz)
        {
            float tx = 2f * (Y * vz - Z * vy), ty = 2f * (Z * vx - X * vz), tz = 2f * (X * vy - Y * vx);
            rx = vx + W * tx + (Y * tz - Z * ty);
            ry = vy + W * ty + (Z * tx - X * tz);
            rz = vz + W * tz + (X * ty - Y * tx);
        }

        // Euler (x = pitch, y = yaw, z = roll; degrees) of the rotation
        // Ry(y)·Rx(x)·Rz(z).
        public float[] ToEuler()
        {
            Q47 q = Normalized();
            double qx = q.X, qy = q.Y, qz = q.Z, qw = q.W;
            // m is the sine of the pitch that Asin recovers below.
            double m = 2 * (qw * qx - qy * qz);
            double x, y, z;
            // At ±90° pitch, yaw and roll turn about the same axis, so roll is set to 0 and the
            // whole turn goes into yaw.
            if (Math.Abs(m) >= 0.99999)    // gimbal lock (±90°)
            {
                x = Math.Sign(m) * 90;
                y = 2 * Math.Atan2(qy, qw) * 180 / Math.PI;
                z = 0;
            }
            else
            {
                x = Math.Asin(m) * 180 / Math.PI;
                y = Math.Atan2(2 * (qw * qy + qx * qz), 1 - 2 * (qx * qx + qy * qy)) * 180 / Math.PI;
                z = Math.Atan2(2 * (qw * qz + qx * qy), 1 - 2 * (qx * qx + qz * qz)) * 180 / Math.PI;
            }
            return new[] { (float)x, (float)y, (float)z };
        }
    }
}
