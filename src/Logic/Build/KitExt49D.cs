using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// The additions: load the catalogue from wherever tests run, fence lines and rings with a
    /// gate, tight furniture against walls, and banners that hang instead of standing.
    public static class KitExt49D
    {
        /// Tight furniture and props reach this close to the wall face.
        public const float TightGap = 0.02f;

        /// A banner hangs this far clear of the wall or pole (RECIPES.md §4.3).
        public const float BannerGap = 0.02f;

        static Catalogue _default;

        public static Catalogue DefaultCatalogue
        {
            get
            {
                if (_default != null)
                    return _default;
                string path = FindCatalogueFile();
                if (path == null)
                    throw new InvalidOperationException(
                        "kit: tools/build/catalogue/pieces.json not found above " + AppDomain.CurrentDomain.BaseDirectory);
                return _default = Catalogue.Load(path);
            }
            set { _default = value; }
        }

        public static string FindCatalogueFile()
        {
            string rel = "tools/build/catalogue/pieces.json".Replace('/', Path.DirectorySeparatorChar);
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory })
            {
                var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start);
                while (dir != null)
                {
                    string p = Path.Combine(dir.FullName, rel);
                    if (File.Exists(p))
                        return p;
                    dir = dir.Parent;
                }
            }
            return null;
        }

        /// A fence line from `from` to `to` with a gate of piece-true width centred `gateAt` metres
        /// along it (in the middle when `gateAt` is NaN).
        public static FenceResult49D FenceWithGate(this Kit k, PieceVec from, PieceVec to,
            float gateAt, string fence = "wood_fence", string gate = "wood_gate")
        {
            PieceInfo gi = k.Info(gate);
            if (gi.Door == null)
                throw new ArgumentException("kit: " + gate + " is not a door or gate");
            // The opening is as wide as the gate's own snap span, not a nominal width.
            float gw = gi.SnapSpan(0);
            // Flattened, so on a sloping line the length and gateAt are measured on the ground
            // plane.
            PieceVec span = KitMath.Flat(to - from);
            float len = span.Length;
            PieceVec unit = KitMath.Unit(span);
            if (float.IsNaN(gateAt))
                gateAt = len / 2f;
            float g0 = gateAt - gw / 2f;
            float g1 = gateAt + gw / 2f;
            // The 1 mm slack lets a gate fill the whole line, e.g. a 2 m gate centred at 1 m on a
            // 2 m line gives g0 = 0 and g1 = 2.
            if (g0 < -0.001f || g1 > len + 0.001f)
                throw new ArgumentException("kit: the gate does not fit in the " + len + " m fence line");

            var result = new FenceResult49D();
            PieceVec gateFrom = from + unit * g0;
            PieceVec gateTo = from + unit * g1;

            // Runs under 1 mm are left out, so a gate at either end leaves no zero-length railing.
            if (g0 > 0.001f)
                result.Fences.AddRange(k.Railing(from, gateFrom, fence));

            // The gate is turned to run along the line and set by one of its snaps on the opening's start.
            float gateYaw = KitMath.YawOfRight(unit);
            // The opening side: the minimum-X snap in the bottom row.
            SnapPoint post = gi.Snaps
                .Where(s => Math.Abs(s.Pos.Y - gi.Snaps.Min(t => t.Pos.Y)) < 0.01f)
                .OrderBy(s => s.Pos.X).First();
            result.Gate = PlaceOnPoint(k, gate, gateYaw, post.Pos, gateFrom, "door");

            if (g1 < len - 0.001f)
                result.Fences.AddRange(k.Railing(gateTo, to, fence));
            return result;
        }

        /// The pen rings the settlement sites draw: a polygon, each segment a fence line, one segment
        /// carrying the gate (RECIPES.md, Fences). Neighbouring segments overlap at the corners, so
        /// those overlaps are allowed and said.
        public static FenceResult49D FenceRing(this Kit k, IList<PieceVec> corners,
            int gateSegment, float gateAt = float.NaN, string fence = "wood_fence", string gate = "wood_gate")
        {
            var result = new FenceResult49D();
            var pieces = new List<List<PlacedPiece>>();
            for (int i = 0; i < corners.Count; i++)
            {
                PieceVec a = corners[i];
                PieceVec b = corners[(i + 1) % corners.Count];
                var seg = new List<PlacedPiece>();
                // A gateSegment outside 0..Count-1 gives a ring with no gate, and Gate stays null.
                // An empty corner list gives an empty result.
                if (i == gateSegment)
                {
                    FenceResult49D g = k.FenceWithGate(a, b, gateAt, fence, gate);
                    result.Gate = g.Gate;
                    seg.AddRange(g.Fences);
                    // The gate joins the segment list only for the corner check; result.Fences
                    // keeps fences only.
                    seg.Add(g.Gate);
                    result.Fences.AddRange(g.Fences);
                }
                else
                {
                    IEnumerable<PlacedPiece> f = k.Railing(a, b, fence);
                    seg.AddRange(f);
                    result.Fences.AddRange(f);
                }
                pieces.Add(seg);
            }
            // Only consecutive segments are paired, the last with the first, so pieces of
            // non-adjacent segments are never checked here.
            for (int i = 0; i < pieces.Count; i++)
                foreach (PlacedPiece p in pieces[i])
                    foreach (PlacedPiece q in pieces[(i + 1) % pieces.Count])
                        if (Kit.Intersect(p, q, 0.02f))
                            k.AllowOverlap(p, q, "fences meet at a pen corner and overlap in a small square (RECIPES.md, Corners)");
            return result;
        }

        /// Hang a banner against a wall: `prefab` is placed `along` the wall, BannerGap in front of
        /// the wall's face, pivot at pivotY (RECIPES.md, Wall-mounted). `inside` is any point inside
        /// the room; the banner hangs on the side of `wall` toward it. A banner whose cloth reaches
        /// into the floor is refused.
        public static PlacedPiece BannerOnWall(this Kit k, PlacedPiece wall, float along, float pivotY,
            float floorTop, PieceVec inside, string prefab = "piece_banner01")
        {
            PieceInfo bp = k.Info(prefab);
            PieceVec w = KitMath.Forward(wall.Yaw);
            // The side toward `inside` decides the normal. It points away from the room, and the
            // location steps against it into the room.
            bool facesPlus = KitMath.Dot(KitMath.Flat(inside - wall.Pos), w) > 0;
            PieceVec normal = facesPlus ? w * -1f : w;
            PieceVec latBasis = KitMath.Right(wall.Yaw);
            // Distance from the wall's pivot to its face on that side: Max.Z on the forward side,
            // -Min.Z on the back.
            float face = facesPlus ? wall.Info.Bounds.Max.Z : -wall.Info.Bounds.Min.Z;
            float par = KitMath.YawOfRight(normal);
            // The banner is turned so its local X runs along the normal. The larger half of its X
            // extent keeps either face clear.
            float halfDepth = Math.Max(bp.Bounds.Max.X, -bp.Bounds.Min.X);
            PieceVec location = new PieceVec(wall.Pos.X, pivotY, wall.Pos.Z)
                + latBasis * along - normal * (face + halfDepth + BannerGap);
            PlacedPiece banner = k.PlaceAtPublic(prefab, location, par, "prop");
            float bottom = pivotY + KitMath.FullBox(bp).Min.Y;
            if (bottom < floorTop - 0.001f)
                throw new ArgumentException("kit: the banner's cloth reaches " +
                    (floorTop - bottom).ToString("0.##", CultureInfo.InvariantCulture) + " m into the floor");
            return banner;
        }

        /// A banner hung along a free mast's side: `dir` is the flat direction from the mast axis.
        /// The mast's own width is measured, so a wider pole stands off by as much as it needs.
        public static PlacedPiece BannerOnPole(this Kit k, PlacedPiece pole, PieceVec dir,
            float pivotY, float groundY, string prefab = "piece_banner01")
        {
            PieceInfo bp = k.Info(prefab);
            PieceVec d = KitMath.Unit(KitMath.Flat(dir));
            PieceBox pb = pole.WorldBounds;
            // The larger of the pole's world extents past its pivot toward +X and toward +Z.
            float reach = Math.Max(pb.Max.X - pole.Pos.X, pb.Max.Z - pole.Pos.Z);
            float halfDepth = Math.Max(bp.Bounds.Max.X, -bp.Bounds.Min.X);
            float par = KitMath.YawOfRight(d);
            var location = new PieceVec(pole.Pos.X, pivotY, pole.Pos.Z) + d * (reach + halfDepth + BannerGap);
            PlacedPiece banner = k.PlaceAtPublic(prefab, location, par, "prop");
            if (pivotY + KitMath.FullBox(bp).Min.Y < groundY - 0.001f)
                throw new ArgumentException("kit: the banner's cloth reaches into the ground");
            return banner;
        }

        /// Furniture against a wall, `gap` metres off its inner face: the piece slides along `wall`
        /// to coordinate `at` and stands on the room's surface (RECIPES.md §4.5). It is refused where
        /// it leaves the walls, overlaps other furniture or stands in a door's swing.
        public static PlacedPiece AgainstWallTight49D(this Kit k, RoomResult room, Side wall, float at,
            string prefab, float gap = TightGap)
        {
            PieceInfo info = k.Info(prefab);
            PieceVec normal = KitMath.Normal(wall);
            // Forward is turned to point back along the normal, into the room. A piece whose front
            // is on its -Z side is turned a further 180°.
            float piyaw = KitMath.YawOfForward(normal * -1f) + (info.Front.Axis == 2 && info.Front.Sign < 0 ? 180f : 0f);
            PieceBox box = KitMath.FullBox(info);
            // The wall's face is read from the meshes of the course as well as the room's inner face.
            float meshFace = MeshFace(k, room);
            // toBack is how far the turned box reaches toward the wall from its pivot, so the back
            // lands exactly `gap` off the face.
            float toBack = BoxCorners(box).Max(c => KitMath.Dot(KitMath.Rot(c, piyaw), normal));
            KitRect rect = room.Rect;
            PieceVec onWall = wall == Side.MinusZ || wall == Side.PlusZ
                ? new PieceVec(at, 0f, wall == Side.MinusZ ? rect.Z0 : rect.Z1)
                : new PieceVec(wall == Side.MinusX ? rect.X0 : rect.X1, 0f, at);
            // E.g. meshFace 0.2, gap 0.02 and toBack 0.3 set the pivot 0.52 m in from the wall
            // line. The lift puts the box bottom on room.Surface.
            PieceVec location = onWall - normal * (meshFace + gap + toBack)
                + new PieceVec(0f, room.Surface - info.Bounds.Min.Y, 0f);
            KitRect fp = Kit.Footprint(info, location, piyaw);
            // The smaller of gap and BannerGap is allowed, so a gap below 0.02 still passes. The 1
            // mm margin absorbs float error.
            KitRect inner = room.Rect.Shrink(meshFace + Math.Min(gap, BannerGap) - 0.001f);
            if (!inner.ContainsRect(fp, 0.001f))
                throw new ArgumentException("kit: " + prefab + " does not fit inside the walls at " + at);
            // Occupied is written only after every check passes, so a refused piece reserves
            // nothing.
            if (room.Occupied.Any(o => o.Overlaps(fp, 0.001f)))
                throw new ArgumentException("kit: " + prefab + " overlaps other furniture at " + at);
            // A door leaf swings a quarter-turn across the floor (RECIPES.md, Doors), so nothing
            // may stand where it sweeps.
            if (LeafSwings(room).Any(z => z.Overlaps(fp, 0.001f)))
                throw new ArgumentException("kit: " + prefab + " stands in a door's swing at " + at);
            PlacedPiece p = k.PlaceAtPublic(prefab, location, piyaw, "furniture");
            room.Occupied.Add(fp);
            room.Furniture.Add(p);
            return p;
        }

        /// The face of the wall the pieces must keep clear of: the greatest it may reach along the
        /// room's normals, read from the collider and meshes of the course that fills it.
        public static float MeshFace(Kit k, RoomResult room)
        {
            float face = room.InnerFace;
            foreach (var w in room.Walls.Values)
            {
                // Every wall's course counts, not only the one the piece stands against, so the
                // face is the deepest of them all.
                PieceInfo wi = k.Info(w.CoursePiece);
                if (wi.HasCollider)
                    face = Math.Max(face, -wi.Collider.Min.Z);
                if (wi.HasRenderer)
                    face = Math.Max(face, -wi.Renderer.Min.Z);
            }
            return face;
        }

        /// The footprints the open leaves of `room` sweep: the leaf's width to either side of its
        /// closed position, so a piece cannot stand where a door goes.
        public static List<KitRect> LeafSwings(RoomResult room)
        {
            var result = new List<KitRect>();
            foreach (PlacedPiece d in room.Doors)
            {
                DoorInfo dr = d.Info.Door;
                // Doors without leaf data sweep nothing.
                if (dr == null || !dr.HasLeaf)
                    continue;
                // The leaf's full width is used to each side of the closed position, e.g. a 1 m
                // leaf gives a rect 2 m deep on each side along local Z.
                float half = dr.Leaf.Max.X - dr.Leaf.Min.X;
                PieceVec p0 = d.ToWorld(new PieceVec(dr.Leaf.Min.X, 0f, -half));
                PieceVec p1 = d.ToWorld(new PieceVec(dr.Leaf.Max.X, 0f, half));
                result.Add(new KitRect(p0.X, p0.Z, p1.X, p1.Z));
            }
            return result;
        }

        static IEnumerable<PieceVec> BoxCorners(PieceBox b)
        {
            for (int i = 0; i < 8; i++)
                yield return new PieceVec((i & 1) == 0 ? b.Min.X : b.Max.X,
                    (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                    (i & 4) == 0 ? b.Min.Z : b.Max.Z);
        }

        /// A piece set down at an exact yaw and pivot position.
        public static PlacedPiece Planted(this Kit k, string prefab, PieceVec groundPoint, float yaw,
            string role = "prop")
        {
            return k.PlaceAtPublic(prefab, groundPoint, yaw, role);
        }

        /// A piece whose local point `localPoint` should sit at `worldTarget` after turning it `yaw`
        /// about the piece's own pivot: the offset is rotated rather than translated (RECIPES.md, Orientation).
        public static PlacedPiece PlaceOnPoint(this Kit k, string prefab, float yaw,
            PieceVec localPoint, PieceVec worldTarget, string role)
        {
            return k.PlaceAnchoredPublic(prefab, yaw, localPoint, worldTarget, role);
        }
    }

    public sealed class FenceResult49D
    {
        public readonly List<PlacedPiece> Fences = new List<PlacedPiece>();
        public PlacedPiece Gate;

        /// <summary>
        /// The gate comes last; when it is null, only the fences.
        /// </summary>
        public IEnumerable<PlacedPiece> Pieces { get { return Gate != null ? Fences.Concat(new[] { Gate }) : (IEnumerable<PlacedPiece>)Fences; } }
    }
}
