using System;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// Pose arithmetic for the construction kit.
    ///
    /// Rotation is <b>yaw-only</b> (rotation about the vertical axis), degrees, clockwise seen from above. Every build in this kit
    /// is axis-aligned, and restricting it to yaw is what makes the snapping contract exact: rotating a snap by yaw moves a point
    /// that already sits on a grid line to another grid line, instead of dropping it between two.
    ///
    /// Convention, verified against the catalogued snap geometry: a yaw-<i>y</i> piece keeps its mounting face towards +Z. A corner's
    /// trim face is therefore +Z and its long run runs along +X; a yaw-90 corner has its trim face on +X.
    /// </summary>
    public static class KitMath
    {
        public static readonly PieceVec Up = new PieceVec(0f, 1f, 0f);

        /// <summary>Yaw folded to <c>[0, 360)</c>.</summary>
        public static float NormYaw(float yaw)
        {
            // The % operator on a double keeps the sign of its dividend, so -90 gives -90, and
            // adding 360 turns it into 270.
            double v = yaw % 360d;
            if (v < 0d) v += 360d;
            // Rounding to 3 places lets 89.9996 compare equal to 90 in Rot. It also turns 359.9996
            // into 360, which the next line folds to 0.
            v = Math.Round(v, 3);
            return v >= 360d ? 0f : (float)v;
        }

        /// <summary>Rotates <paramref name="v"/> about +Y by <paramref name="yaw"/> degrees. Height is never altered.</summary>
        public static PieceVec Rot(PieceVec v, float yaw)
        {
            // These checks compare exactly against the normalised yaw, which is why NormYaw rounds
            // first.
            float n = NormYaw(yaw);
            if (n == 0f) return v;
            // The four quarter turns are exact rather than computed from cosine and sine, so they carry no rounding error.
            if (n == 90f) return new PieceVec(v.Z, v.Y, -v.X);
            if (n == 180f) return new PieceVec(-v.X, v.Y, -v.Z);
            if (n == 270f) return new PieceVec(-v.Z, v.Y, v.X);
            // Only angles that are not quarter turns reach the trigonometric path.
            return v.RotateYaw(n);
        }

        /// <summary>The yaw that turns a piece's natural +Z forward to face along a horizontal world direction.</summary>
        public static float YawOfForward(PieceVec d) => NormYaw((float)(Math.Atan2(d.X, d.Z) * 180d / Math.PI));

        /// <summary>The yaw that turns a piece's natural +X forward (the long axis of a 1–3 course, or a run) to face along <paramref name="d"/>.</summary>
        public static float YawOfRight(PieceVec d) => NormYaw((float)(Math.Atan2(-d.Z, d.X) * 180d / Math.PI));

        /// <summary>Horizontal unit vector of a piece's +Z face at <paramref name="yaw"/>.</summary>
        public static PieceVec Forward(float yaw) => Rot(new PieceVec(0f, 0f, 1f), yaw);

        /// <summary>Horizontal unit vector of a piece's +X run at <paramref name="yaw"/>.</summary>
        public static PieceVec Right(float yaw) => Rot(new PieceVec(1f, 0f, 0f), yaw);

        public static float Dot(PieceVec a, PieceVec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static PieceVec Flat(PieceVec v) => new PieceVec(v.X, 0f, v.Z);

        public static PieceVec Unit(PieceVec v)
        {
            float len = v.Length;
            // Vectors shorter than 1e-6 give zero rather than an arbitrarily scaled result.
            return len < 1e-6f ? PieceVec.Zero : v * (1f / len);
        }

        /// <summary>True when <paramref name="value"/> is a whole number of <paramref name="step"/>s, within <paramref name="tol"/> metres.</summary>
        public static bool IsMultiple(float value, float step, float tol = 0.01f)
        {
            // A non-positive step is never a multiple, which also avoids dividing by zero.
            if (step <= 0f) return false;
            double q = value / step;
            // The distance to the nearest whole multiple is scaled back by step, so tol stays in
            // metres. Value 2.995 with step 1 is off by 0.005 and passes. Value 4.03 with step 2
            // is off by 0.03 and fails.
            return Math.Abs(q - Math.Round(q)) * step <= tol;
        }

        /// <summary>Whole number of <paramref name="step"/>s in <paramref name="value"/>, rounded to the nearest.</summary>
        public static int Count(float value, float step) => (int)Math.Round(value / step);

        /// <summary>Inner side of a piece cell, as the direction its mounting face points.</summary>
        public static PieceVec Normal(Side s)
        {
            switch (s)
            {
                case Side.PlusZ: return new PieceVec(0f, 0f, 1f);
                case Side.PlusX: return new PieceVec(1f, 0f, 0f);
                case Side.MinusZ: return new PieceVec(0f, 0f, -1f);
                // MinusX, and any other Side value, lands here.
                default: return new PieceVec(-1f, 0f, 0f);
            }
        }

        /// <summary>Yaw that turns a yaw-0 (+Z) piece to face <paramref name="s"/>.</summary>
        public static float Yaw(Side s)
        {
            switch (s)
            {
                case Side.PlusZ: return 0f;
                case Side.PlusX: return 90f;
                case Side.MinusZ: return 180f;
                // MinusX, and any other Side value, gets 270.
                default: return 270f;
            }
        }

        /// <summary>Axis-aligned envelope of a piece's logical frame, from its interactive snap points.</summary>
        public static PieceBox SnapBox(PieceInfo p)
        {
            // With no snaps the result is an empty box at the origin. Calling Min on an empty
            // sequence would throw.
            if (p.Snaps.Count == 0) return new PieceBox(PieceVec.Zero, PieceVec.Zero);
            return new PieceBox(
                new PieceVec(p.Snaps.Min(s => s.Pos.X), p.Snaps.Min(s => s.Pos.Y), p.Snaps.Min(s => s.Pos.Z)),
                new PieceVec(p.Snaps.Max(s => s.Pos.X), p.Snaps.Max(s => s.Pos.Y), p.Snaps.Max(s => s.Pos.Z)));
        }

        /// <summary>Render envelope unioned with the collider. Fences are taller than their logical frame.</summary>
        public static PieceBox FullBox(PieceInfo p)
        {
            // Without both a collider and a renderer, the catalogued Bounds are used as they
            // stand.
            if (!p.HasCollider || !p.HasRenderer) return p.Bounds;
            return new PieceBox(
                new PieceVec(Math.Min(p.Collider.Min.X, p.Renderer.Min.X), Math.Min(p.Collider.Min.Y, p.Renderer.Min.Y), Math.Min(p.Collider.Min.Z, p.Renderer.Min.Z)),
                new PieceVec(Math.Max(p.Collider.Max.X, p.Renderer.Max.X), Math.Max(p.Collider.Max.Y, p.Renderer.Max.Y), Math.Max(p.Collider.Max.Z, p.Renderer.Max.Z)));
        }
    }

    /// <summary>One prefab placed by a builder, with its world frame and a link back to what it is for.</summary>
    public sealed class PlacedPiece
    {
        /// <summary>Index into <see cref="BuildResult.Pieces"/>; references between pieces use this, not object identity.</summary>
        public int Index;
        public string Prefab;
        public PieceInfo Info;

        /// <summary>What this piece is <i>for</i> ("outerWall", "floor", "chainStile", "corner", "stairTread", ...).</summary>
        public string Role = "";
        /// <summary>Which tile produced it ("OuterDecayed", "WallDvergr", "ChainDvergr", ...), for budgeting and material maps.</summary>
        public string Block = "";
        /// <summary>Where it sits inside the block's own output ("cornerPost", "course[2]", "fill", ...).</summary>
        public string Part = "";
        /// <summary>
        /// -1 means no floor or course was assigned. Floor is written to the layout unchanged.
        /// </summary>
        public int Floor = -1;
        public int Course = -1;

        public PieceVec Pos;
        public float Yaw;
        public float TiltX;
        public float TiltZ;

        /// <summary>
        /// Any nonzero tilt, however small, switches ToWorld to the full matrix path.
        /// </summary>
        public bool IsTilted => TiltX != 0f || TiltZ != 0f;

        /// <summary>
        /// Local point to world. Tilted pieces compose rotations about their own piece origin
        /// (matrix = translate(pos) × rotateZ(tiltZ) × rotateX(tiltX) × rotateY(yaw), about the <i>piece origin</i>, not
        /// the geometric centre — so a tilted piece may overlap its own frame; that is inherent to the convention).
        /// </summary>
        public PieceVec ToWorld(PieceVec local)
        {
            // Untilted pieces go through Rot and keep exact quarter turns.
            if (!IsTilted) return Pos + KitMath.Rot(local, Yaw);
            double rz = TiltZ * Math.PI / 180d, rx = TiltX * Math.PI / 180d;
            // rotateZ then rotateX about the origin
            double az = local.X * Math.Cos(rz) - local.Y * Math.Sin(rz);
            double bz = local.X * Math.Sin(rz) + local.Y * Math.Cos(rz);
            double cz = local.Z;
            double bx = bz * Math.Cos(rx) - cz * Math.Sin(rx);
            double cx = bz * Math.Sin(rx) + cz * Math.Cos(rx);
            // The yaw is applied last, through RotateYaw directly, so tilted pieces do not get
            // Rot's exact quarter-turn shortcut.
            return Pos + new PieceVec((float)az, (float)bx, (float)cx).RotateYaw(Yaw);
        }

        public PieceVec SnapWorld(SnapPoint s) => ToWorld(s.Pos);
        public PieceVec SnapWorld(string snapName) => ToWorld(Info.Snap(snapName).Pos);

        /// <summary>World bounds of the given local box, from its eight transformed corners.</summary>
        public PieceBox WorldBox(PieceBox local)
        {
            // The bounds start at the extremes so that the first transformed corner sets all six
            // of them.
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            // Bit 0 of i picks the X bound, bit 1 picks Y and bit 2 picks Z. For example, i = 5 is
            // (Max.X, Min.Y, Max.Z). All eight corners are needed because yaw and tilt can move
            // any of them to an extreme.
            for (int i = 0; i < 8; i++)
            {
                PieceVec w = ToWorld(new PieceVec((i & 1) == 0 ? local.Min.X : local.Max.X, (i & 2) == 0 ? local.Min.Y : local.Max.Y, (i & 4) == 0 ? local.Min.Z : local.Max.Z));
                minX = Math.Min(minX, w.X); minY = Math.Min(minY, w.Y); minZ = Math.Min(minZ, w.Z);
                maxX = Math.Max(maxX, w.X); maxY = Math.Max(maxY, w.Y); maxZ = Math.Max(maxZ, w.Z);
            }
            return new PieceBox(new PieceVec(minX, minY, minZ), new PieceVec(maxX, maxY, maxZ));
        }

        public PieceBox WorldBounds => WorldBox(Info.Bounds);

        /// <summary>Serialisable form, in the v1.1 layout-file field order.</summary>
        public LayoutPiece47 ToLayout()
        {
            var p = new LayoutPiece47();
            p.Prefab = Prefab;
            // Positions are rounded to 4 places (0.1 mm). The rotations below are not rounded, and
            // only the yaw is normalised.
            p.Pos = new[] { R(Pos.X), R(Pos.Y), R(Pos.Z) };
            // The rotation is stored in the order X tilt, yaw, Z tilt.
            p.Rot = new[] { TiltX, KitMath.NormYaw(Yaw), TiltZ };
            // A null part is written as an empty string.
            p.Part = Part ?? "";
            p.Floor = Floor;
            return p;
        }

        static float R(float v) => (float)Math.Round(v, 4);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0} {1} {2} at {3} yaw {4:0.#}", Index, Role, Prefab, Pos, Yaw);
    }
}
