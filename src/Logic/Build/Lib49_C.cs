/*
 * Supplies the vector, rotation and oriented-box maths that the layout checks use. M49.Euler turns
 * Euler angles into a row-major matrix. Its Mul takes a local direction into layout space, and its
 * TMul (the transpose, which inverts a rotation) takes one back, as the door check does with
 * offsets from a door's pivot. Obb49 holds a centre, three axes and half sizes. Finish must run
 * after these are set so that Min and Max match them.
 */
using System;

namespace ZaltaVel.Logic.Build
{
    // A position in layout space: metres as written, y up.
    public struct V49
    {
        public double X, Y, Z;
        public V49(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static V49 operator +(V49 a, V49 b) { return new V49(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V49 operator -(V49 a, V49 b) { return new V49(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V49 operator *(V49 a, double s) { return new V49(a.X * s, a.Y * s, a.Z * s); }
        public double Dot(V49 b) { return X * b.X + Y * b.Y + Z * b.Z; }
        public V49 Cross(V49 b) { return new V49(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X); }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// Index 0 gives X, 1 gives Y and any other value gives Z, so the ground-plane checks pass
        /// 0 and 2.
        /// </summary>
        public double this[int i] { get { return i == 0 ? X : (i == 1 ? Y : Z); } }
        public override string ToString() { return "(" + Checks49.F2(X) + ", " + Checks49.F2(Y) + ", " + Checks49.F2(Z) + ")"; }
    }

    // Unity's Euler angles in degrees: R = Ry * Rx * Rz.
    public struct M49
    {
        public double A, B, C, D, E, F, G, H, I;
        public static void CosSin(double deg, out double c, out double s)
        {
            // Folds the angle into [0, 360), so -90 becomes 270. Quarter turns then give exact 0
            // and ±1 instead of rounding terms such as cos 90° of about 6e-17.
            double d = deg % 360.0; if (d < 0) d += 360.0;
            if (d == 0) { c = 1; s = 0; return; }
            if (d == 90) { c = 0; s = 1; return; }
            if (d == 180) { c = -1; s = 0; return; }
            if (d == 270) { c = 0; s = -1; return; }
            double r = d * Math.PI / 180.0; c = Math.Cos(r); s = Math.Sin(r);
        }
        public static M49 Euler(double x, double y, double z)
        {
            double sx, cx, sy, cy, sz, cz;
            CosSin(x, out cx, out sx); CosSin(y, out cy, out sy); CosSin(z, out cz, out sz);
            // These are the rows of Rx * Rz: (cz, -sz, 0), (cx·sz, cx·cz, -sx) and (sx·sz, sx·cz,
            // cx). The lines below premultiply them by Ry, whose middle row leaves the second row
            // unchanged.
            double rz0 = cz, rz1 = -sz, rx1 = cx * sz, rx2 = cx * cz, ry0 = sx * sz, ry1 = sx * cz, ry2 = cx;
            M49 m = new M49();
            m.A = cy * rz0 + sy * ry0; m.B = cy * rz1 + sy * ry1; m.C = cy * 0 + sy * ry2;
            m.D = rx1;                 m.E = rx2;                 m.F = -sx;
            m.G = -sy * rz0 + cy * ry0; m.H = -sy * rz1 + cy * ry1; m.I = -sy * 0 + cy * ry2;
            return m;
        }
        public V49 Mul(V49 v)
        {
            return new V49(A * v.X + B * v.Y + C * v.Z, D * v.X + E * v.Y + F * v.Z, G * v.X + H * v.Y + I * v.Z);
        }
        public V49 TMul(V49 v)
        {
            // For a rotation this undoes Mul, giving a layout-space offset in the matrix's own
            // frame.
            return new V49(A * v.X + D * v.Y + G * v.Z, B * v.X + E * v.Y + H * v.Z, C * v.X + F * v.Y + I * v.Z);
        }
        public V49 Col(int k)
        {
            return k == 0 ? new V49(A, D, G) : (k == 1 ? new V49(B, E, H) : new V49(C, F, I));
        }
    }

    // An oriented box: a point inside it is C plus any unit along one of Ax
    // over no more than that axis's half H.
    public sealed class Obb49
    {
        public V49 C, Min, Max;
        public readonly V49[] Ax = new V49[3];
        public readonly double[] H = new double[3];

        public void Finish()
        {
            // The reach along each layout axis is the sum of the half sizes projected onto it. For
            // halves 1 and 1 on axes turned 45° about y, the reach in x is 0.71 + 0.71 = 1.41.
            double ex = 0, ey = 0, ez = 0;
            for (int i = 0; i < 3; i++)
            {
                ex += Math.Abs(Ax[i].X) * H[i];
                ey += Math.Abs(Ax[i].Y) * H[i];
                ez += Math.Abs(Ax[i].Z) * H[i];
            }
            Min = new V49(C.X - ex, C.Y - ey, C.Z - ez);
            Max = new V49(C.X + ex, C.Y + ey, C.Z + ez);
        }

        public bool Contains(V49 p, double tol)
        {
            // Projecting onto Ax assumes unit axes. A negative tol shrinks the box: -0.3 accepts
            // only points more than 0.3 m inside on every axis.
            V49 d = p - C;
            for (int i = 0; i < 3; i++)
                if (Math.Abs(d.Dot(Ax[i])) > H[i] + tol) return false;
            return true;
        }

        public V49[] Corners()
        {
            var c = new V49[8];
            int n = 0;
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    for (int d = -1; d <= 1; d += 2)
                        c[n++] = C + Ax[0] * (a * H[0]) + Ax[1] * (b * H[1]) + Ax[2] * (d * H[2]);
            return c;
        }

        // The least overlap of A and B over the 15 candidate separating
        // axes (negative = separated).
        public static double Depth(Obb49 A, Obb49 B)
        {
            V49 d = B.C - A.C;
            double depth = double.PositiveInfinity;
            for (int axis = 0; axis < 15; axis++)
            {
                V49 n;
                if (axis < 3) n = A.Ax[axis];
                else if (axis < 6) n = B.Ax[axis - 3];
                else
                {
                    // Normalising keeps edge-axis overlaps in metres like the face axes. The six
                    // face axes are always tested, so the result stays finite.
                    n = A.Ax[(axis - 6) / 3].Cross(B.Ax[(axis - 6) % 3]);
                    double ln = n.Length;
                    if (ln < 1e-6) continue;         // parallel edges add nothing
                    n = n * (1.0 / ln);
                }
                // Overlap is both half widths along n less the centre distance along n. For
                // aligned boxes with halves 0.5 whose centres are 0.8 apart in x, this gives 0.2
                // in x and 1 in y and z, so Depth is 0.2.
                double ra = A.H[0] * Math.Abs(A.Ax[0].Dot(n)) + A.H[1] * Math.Abs(A.Ax[1].Dot(n)) + A.H[2] * Math.Abs(A.Ax[2].Dot(n));
                double rb = B.H[0] * Math.Abs(B.Ax[0].Dot(n)) + B.H[1] * Math.Abs(B.Ax[1].Dot(n)) + B.H[2] * Math.Abs(B.Ax[2].Dot(n));
                double pen = ra + rb - Math.Abs(d.Dot(n));
                if (pen < depth) depth = pen;
            }
            return depth;
        }
    }
}
