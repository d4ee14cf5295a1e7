using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // A sealed door's collider must be clear: any piece whose solid reaches
    // more than Intrude into the door's box (with Headroom added on top) is
    // reported as an error. The doors are the placed VG_LairDoor45 pieces and
    // the "sealed-door" markers; a marker whose data names a door shape of
    // role 'o' uses that prefab, any other uses VG_LairDoor45.
    public static class ChecksExt50Door
    {
        public const string DoorCollider = "door-collider";

        public const double Headroom = 0.2;    // added above the door's collider
        public const double Intrude = 0.05;    // poking that far into the door is not counted
        // The piece roles that can block a door.
        public const string Roles = "wkngfrctsbpaz";

        // The doors of a layout: the placed door pieces and the marker gates.
        public static List<KeyValuePair<Checks49.Placed, int>> Doors(LayoutFile47 layout, IList<Checks49.Placed> placed)
        {
            // Placed doors carry -1, and marker doors carry their marker's index, which decides
            // where the finding is filed.
            var out_ = new List<KeyValuePair<Checks49.Placed, int>>();
            foreach (var p in placed)
                if (p.Ok && p.Prefab == "VG_LairDoor45") out_.Add(new KeyValuePair<Checks49.Placed, int>(p, -1));
            for (int i = 0; i < layout.Markers.Count; i++)
            {
                LayoutMarker47 m = layout.Markers[i];
                if (m.Type != "sealed-door") continue;
                string prefab = "VG_LairDoor45";
                Shape49 own;
                // Data must name a known shape of role 'o' to replace the default door.
                if (Shapes49.TryGet(m.Data, out own) && own.Role == 'o') prefab = m.Data;
                var door = Checks49.Place(-1, prefab, "", m.Pos, m.Rot, 1f);
                // A marker door that cannot be placed is dropped without a finding.
                if (door.Ok) out_.Add(new KeyValuePair<Checks49.Placed, int>(door, i));
            }
            return out_;
        }

        public static List<Finding49> Run(LayoutFile47 layout, IList<Checks49.Placed> placed)
        {
            var f = new List<Finding49>();
            if (layout == null || placed == null) return f;
            foreach (var d in Doors(layout, placed))
            {
                Checks49.Placed door = d.Key;
                int marker = d.Value;
                Shape49 s = door.Shape;
                double sc = door.Scale;
                // These are the door's bounds on its own axes, scaled to metres. Headroom is added
                // after scaling, and only at the top.
                double xlo = s.Min.X * sc, xhi = s.Max.X * sc;
                double ylo = s.Min.Y * sc, yhi = s.Max.Y * sc + Headroom;
                double zlo = s.Min.Z * sc, zhi = s.Max.Z * sc;
                foreach (var p in placed)
                {
                    // Skips the door itself. A blocker's role must be one of the letters in Roles.
                    if (!p.Ok || p.Index == door.Index || Roles.IndexOf(p.Role) < 0) continue;
                    // The common box of the piece's solid corners in the door's frame.
                    double mnx = double.PositiveInfinity, mxx = double.NegativeInfinity;
                    double mny = double.PositiveInfinity, mxy = double.NegativeInfinity;
                    double mnz = double.PositiveInfinity, mxz = double.NegativeInfinity;
                    foreach (V49 c in p.Solid.Corners())
                    {
                        // TMul applies the transposed rotation, which undoes the door's turn. The
                        // corners then land on the door's axes in metres, matching the scaled
                        // bounds.
                        V49 d2 = door.M.TMul(c - door.Pos);
                        mnx = Math.Min(mnx, d2.X); mxx = Math.Max(mxx, d2.X);
                        mny = Math.Min(mny, d2.Y); mxy = Math.Max(mxy, d2.Y);
                        mnz = Math.Min(mnz, d2.Z); mxz = Math.Max(mxz, d2.Z);
                    }
                    // This is the overlap of the two ranges on each axis. Every axis must exceed
                    // Intrude, so an overlap of 0.05 m or less on any one axis is not counted.
                    double ox = Math.Max(mnx, xlo), ex = Math.Min(mxx, xhi);
                    double oy = Math.Max(mny, ylo), ey = Math.Min(mxy, yhi);
                    double oz = Math.Max(mnz, zlo), ez = Math.Min(mxz, zhi);
                    if (ex - ox <= Intrude || ey - oy <= Intrude || ez - oz <= Intrude) continue;
                    // The midpoint is divided by the scale to undo the scaling of the bounds
                    // before it goes back through door.World.
                    V49 mid = door.World(new V49((ox + ex) * 0.5 / sc, (oy + ey) * 0.5 / sc, (oz + ez) * 0.5 / sc));
                    string why = "piece " + (p.Index + 1).ToString() + " (" + p.Prefab + ") reaches "
                        + Checks49.F2(ex - ox) + " x " + Checks49.F2(ey - oy) + " x " + Checks49.F2(ez - oz)
                        + " m into the sealed door's collider (y " + Checks49.F2(ylo) + " to "
                        + Checks49.F2(s.Max.Y * sc) + " over its pivot, with " + F(Headroom) + " m headroom); the doorway must clear the whole door";
                    string at = "(" + Checks49.F2(mid.X) + ", " + Checks49.F2(mid.Y) + ", " + Checks49.F2(mid.Z) + ")";
                    // Marker doors are filed under "markers" by marker index, and placed doors
                    // under "pieces".
                    f.Add(new Finding49 {
                        Code = DoorCollider, Error = true,
                        List = marker < 0 ? "pieces" : "markers", Index = marker < 0 ? door.Index : marker,
                        Prefab = door.Prefab, Other = p.Index, OtherPrefab = p.Prefab,
                        X = mid.X, Y = mid.Y, Z = mid.Z,
                        Text = (marker < 0 ? "piece " + (door.Index + 1).ToString() + " (" + door.Prefab + ")"
                                : "marker " + (marker + 1).ToString() + " (" + layout.Markers[marker].Type + ", " + door.Prefab + ")")
                            + " at " + at + ": " + why
                    });
                }
            }
            return f;
        }

        public static readonly KeyValuePair<string, bool>[] Rules = new KeyValuePair<string, bool>[]
        {
            new KeyValuePair<string, bool>(DoorCollider, true)
        };
        /// <summary>
        /// A code not listed in Rules counts as a warning.
        /// </summary>
        public static bool IsError(string code)
        {
            foreach (var kv in Rules)
                if (kv.Key == code) return kv.Value;
            return false;
        }

        static string F(double v) { return v.ToString("0.0#", CultureInfo.InvariantCulture); }
    }
}
