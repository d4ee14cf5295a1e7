using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Codex67
{
    /// <summary>
    /// The codex in the world: a lectern prop made from a table (SourceCandidates), stood in each
    /// home town beside the spawn spot and beside settlement altars, and the codex book crafted at
    /// the workbench.
    /// </summary>
    public static class CodexLectern67
    {
        public const string Prefab = "VG_CodexLectern67";
        public const string BookPrefab = "VG_CodexBook67";
        public const string DefaultBookRecipe = "LeatherScraps:2,Resin:2";
        public const string BookStation = "piece_workbench";
        public const float BookWeight = 0.1f;
        public static readonly string[] SourceCandidates = { "piece_table_runed_small", "piece_table" };
        public static readonly string[] BookSourceCandidates = { "LeatherScraps", "DeerHide", "Feathers" };

        public const string Part = "codex-lectern";
        public const float Clearance = 1.5f;
        /// <summary>Distances from the spawn spot, in metres, tried nearest first.</summary>
        public static readonly float[] FromSpot = { 3f, 3.5f, 4f, 4.5f, 5f };
        public const float DefaultAltarGap = 0.75f;
        public const float LecternHalfX = 0.511f;
        /// <summary>How close a settlement's lectern must stand to one of its altars to count as
        /// beside it.</summary>
        public const float AltarHasLecternWithin = 4f;

        /// <summary>Stands the lectern beside the home town's spawn spot, facing it, at the first
        /// distance and side (right, left, front) that stays inside the centre plot and clear of
        /// every blocker; false when none does or the layout already has one.</summary>
        public static bool AddToHomeTown(SettlementDef51R d, VillagePlan51 plan, LayoutFile47 l, Catalogue cat)
        {
            if (HomeTowns60.HomeTowns60.DefOf(d) == null || plan == null || l == null || cat == null) return false;
            // One lectern per layout, identified by Part.
            if (l.Pieces.Any(p => p.Part == Part)) return false;
            if (!HomeTowns60.HomeTowns60.SpawnSpot(l, out var sx, out var sy, out var sz)) return false;
            var spot = l.Pieces.First(p => p.Prefab == "sign" && p.Part == "spawn-spot");
            // Rot[1] is the yaw; a missing rotation counts as 0.
            var yaw = spot.Rot != null && spot.Rot.Length > 1 ? (float)spot.Rot[1] : 0f;
            var fwd = KitMath.Rot(new PieceVec(0f, 0f, 1f), yaw);
            // Perpendicular to forward in the ground plane: forward (0,0,1) gives right (1,0,0).
            var right = new PieceVec(fwd.Z, 0f, -fwd.X);
            var bounds = cat.Get(Prefab).Bounds;
            // Radius to the corner farthest out on X and Z. Example: X from -0.5 to 0.5 and Z from
            // -0.3 to 0.4 give sqrt(0.25 + 0.16), about 0.64.
            var myR = (float)Math.Sqrt(Math.Max(bounds.Min.X * bounds.Min.X, bounds.Max.X * bounds.Max.X)
                + Math.Max(bounds.Min.Z * bounds.Min.Z, bounds.Max.Z * bounds.Max.Z));
            var blockers = Blockers(l, cat);
            var c = plan.Centre;
            foreach (var step in FromSpot)
                foreach (var side in new[] { right, new PieceVec(-right.X, 0f, -right.Z), fwd })       // right, left, front
                {
                    // Rounded to 2 decimals, the same as AltarSpot.
                    var at = new PieceVec(R2(sx + side.X * step), 0f, R2(sz + side.Z * step));
                    // The whole footprint circle must stay inside the centre plot.
                    if (at.X - myR < c.X0 || at.X + myR > c.X1 || at.Z - myR < c.Z0 || at.Z + myR > c.Z1) continue;
                    if (!Clear(at, myR, blockers)) continue;
                    // Yaw of the vector from the lectern to the spot, so the lectern faces the
                    // spot.
                    var lyaw = KitMath.YawOfForward(new PieceVec(sx - at.X, 0f, sz - at.Z));
                    var k = new Kit(cat) { Part = Part };
                    k.Prop(Prefab, at, lyaw, "prop");
                    k.Result.WriteTo(l);
                    l.Notes.Add("P-VAMP-67 codex: the codex lectern (" + Prefab + ", part " + Part + ", Kit.Prop on the pad) stands " + F(step) + " m from the spawn spot at (" + F(at.X) + ", " + F(at.Z) + "), facing it: \"Read codex\" there opens the codex (starter step 1).");
                    return true;
                }
            return false;
        }

        /// <summary>What a lectern must keep clear of: every piece whose top stands above low ground,
        /// with the radius of its own bounds (else 0.5), and every marker except flatten, street and
        /// bp-house (radius 1).</summary>
        private static List<Blocker> Blockers(LayoutFile47 l, Catalogue cat)
        {
            const float lowTop = 0.1f;      // a piece whose top stays this low is ignored
            var list = new List<Blocker>();
            foreach (var p in l.Pieces)
            {
                var r = 0.5f;
                // A prefab missing from the catalogue always blocks with radius 0.5; the low-top
                // skip applies only to known prefabs.
                if (cat.TryGet(p.Prefab, out var info))
                {
                    var b = info.Bounds;
                    // Top height is the piece's Y plus the top of its bounds.
                    if (p.Pos[1] + b.Max.Y <= lowTop) continue;
                    var bx = Math.Max(Math.Abs(b.Min.X), Math.Abs(b.Max.X));
                    var bz = Math.Max(Math.Abs(b.Min.Z), Math.Abs(b.Max.Z));
                    r = (float)Math.Sqrt(bx * bx + bz * bz);
                }
                list.Add(new Blocker { X = p.Pos[0], Z = p.Pos[2], R = r });
            }
            foreach (var mk in l.Markers)
                if (mk.Type != "flatten" && mk.Type != "street" && mk.Type != "bp-house" && mk.Pos != null)
                    list.Add(new Blocker { X = mk.Pos[0], Z = mk.Pos[2], R = 1f });
            return list;
        }

        private struct Blocker { public float X, Z, R; }

        private static bool Clear(PieceVec at, float myR, List<Blocker> blockers)
        {
            foreach (var o in blockers)
            {
                var dx = o.X - at.X; var dz = o.Z - at.Z; var need = o.R + myR + Clearance;
                // Blocked only when strictly closer than both radii plus Clearance. Example: a
                // blocker of 0.5 and a lectern of 0.64 need 2.64 m.
                if (dx * dx + dz * dz < need * need) return false;
            }
            return true;
        }

        /// <summary>Where a layout's codex lectern stands; false when it has none.</summary>
        public static bool LecternOf(LayoutFile47 l, out float x, out float z)
        {
            x = z = 0f;
            // Both prefab and part must match.
            var piece = l != null ? l.Pieces.FirstOrDefault(q => q.Prefab == Prefab && q.Part == Part) : null;
            if (piece == null) return false;
            x = (float)piece.Pos[0]; z = (float)piece.Pos[2];
            return true;
        }

        /// <summary>Where a lectern stands beside an altar: along the altar's local X axis, past the
        /// altar's half-width, <paramref name="gap"/> metres of clear ground and the lectern's own
        /// half-width, with the altar's yaw.</summary>
        public static void AltarSpot(float ax, float ay, float az, float altarYaw, float altarHalfX,
            float gap, out float x, out float y, out float z, out float yaw)
        {
            // A negative half-width or gap counts as 0. Example: half-width 1 and gap 0.75 give 1
            // + 0.75 + 0.511 = 2.261.
            var d = Math.Max(0f, altarHalfX) + Math.Max(0f, gap) + LecternHalfX;
            var t = altarYaw * Math.PI / 180.0;
            // Yaw 0 puts the lectern at (ax + d, az); yaw 90 puts it at (ax, az - d).
            x = R2(ax + (float)(Math.Cos(t) * d));
            z = R2(az - (float)(Math.Sin(t) * d));
            y = ay;
            yaw = KitMath.NormYaw(altarYaw);
        }

        private static float R2(float v) { return (float)Math.Round(v, 2); }
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
