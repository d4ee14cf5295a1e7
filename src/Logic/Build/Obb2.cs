/*
 * Oriented rectangle on the XZ plane for footprint checks: Of builds it from a centre, size and
 * yaw, Overlaps runs a separating-axis test against another, and DistanceToOrigin gives the gap
 * from the origin to its edge.
 */
using System;

namespace ZaltaVel.Logic.Build
{
    public struct Obb2
    {
        public float Cx, Cz, Hw, Hd, Ux, Uz, Vx, Vz;

        public static Obb2 Of(PieceVec c, float w, float d, float yaw, bool lengthAlongYaw = false)
        {
            PieceVec u = KitMath.Rot(new PieceVec(1f, 0f, 0f), yaw);
            PieceVec v = KitMath.Rot(new PieceVec(0f, 0f, 1f), yaw);
            // Negative sizes clamp to zero half extents.
            return new Obb2 { Cx = c.X, Cz = c.Z, Hw = Math.Max(0f, w / 2f), Hd = Math.Max(0f, d / 2f),
                              Ux = u.X, Uz = u.Z, Vx = v.X, Vz = v.Z };
        }

        public bool Overlaps(Obb2 o)
        {
            float rx = o.Cx - Cx, rz = o.Cz - Cz;
            foreach (float[] ax in new[] { new[] { Ux, Uz }, new[] { Vx, Vz }, new[] { o.Ux, o.Uz }, new[] { o.Vx, o.Vz } })
            {
                float rA = Hw * Math.Abs(Ux * ax[0] + Uz * ax[1]) + Hd * Math.Abs(Vx * ax[0] + Vz * ax[1]);
                float rB = o.Hw * Math.Abs(o.Ux * ax[0] + o.Uz * ax[1]) + o.Hd * Math.Abs(o.Vx * ax[0] + o.Vz * ax[1]);
                // Touching counts as apart: two unrotated boxes with Hw 1 whose centres are 2
                // apart give 2 >= 1.9999, so the result is false.
                if (Math.Abs(rx * ax[0] + rz * ax[1]) >= rA + rB - 0.0001f) return false;
            }
            return true;
        }

        public float DistanceToOrigin()
        {
            float tx = -Cx, tz = -Cz;
            // Moves the origin into box-local axes. For example, an unrotated box centred at (5,0)
            // with Hw 2 gives a gap of 3.
            float dx = tx * Ux + tz * Uz, dz = tx * Vx + tz * Vz;
            float gx = Math.Max(0f, Math.Abs(dx) - Hw), gz = Math.Max(0f, Math.Abs(dz) - Hd);
            return (float)Math.Sqrt(gx * gx + gz * gz);
        }
    }
}
