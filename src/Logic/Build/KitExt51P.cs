using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// A material by name, so a wing says what its walls are rather than copying one of the
    /// world's (RECIPES.md §5.1).
    public static class KitExt51P
    {
        /// The material a wing's walls are built in (RECIPES.md §5.1).
        public static KitMaterial Material(string name) { return KitMaterials.Get(name); }

        /// A built wing's pieces at an offset and a yaw (RECIPES.md §5.1): each position is the
        /// offset plus itself turned by `yaw` about the anchor, the yaw adds, and the part is the
        /// wing's. Markers move and turn with them the same way.
        public static void AppendTurned(BuildResult src, LayoutFile47 into, PieceVec offset, float yaw,
            string part, ICollection<PlacedPiece> skip = null)
        {
            foreach (var src2 in src.Pieces)
            {
                if (skip != null && skip.Contains(src2))
                    continue;
                // Turned about the source origin, then offset. The row's own yaw gets the same
                // turn.
                PieceVec w = offset + KitMath.Rot(src2.Pos, yaw);
                LayoutPiece47 row = src2.ToLayout();
                row.Pos = new[] { w.X, w.Y, w.Z };
                // Only the yaw turns; the X and Z rotations are copied.
                row.Rot = new[] { row.Rot[0], KitMath.NormYaw(row.Rot[1] + yaw), row.Rot[2] };
                // Every row takes `part`, replacing the piece's own.
                row.Part = part;
                into.Pieces.Add(row);
            }
            // `skip` does not apply here: every marker is copied.
            foreach (LayoutMarker47 m in src.Markers)
            {
                PieceVec w = offset + KitMath.Rot(new PieceVec(m.Pos[0], m.Pos[1], m.Pos[2]), yaw);
                into.Markers.Add(new LayoutMarker47
                {
                    Type = m.Type,
                    Pos = new[] { w.X, w.Y, w.Z },
                    Rot = new[] { m.Rot[0], KitMath.NormYaw(m.Rot[1] + yaw), m.Rot[2] },
                    Data = m.Data,
                    Floor = m.Floor,
                });
            }
        }
    }
}
