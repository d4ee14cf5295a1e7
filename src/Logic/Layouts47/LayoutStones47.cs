using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// The bridge between a stone layout and a settlement stone's template: which layout a stone is, and the StoneTemplate43b a stone is written from.
    /// </summary>
    public static class LayoutStones47
    {
        /// <summary>A layout's marker Data is "vvName" or "vvName;role".</summary>
        public static string MarkerName(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return "";
            }

            // Only the first ';' splits: "VV_Board;a;b" gives name "VV_Board" and role "a;b".
            var at = data.IndexOf(';');
            return at >= 0 ? data.Substring(0, at) : data;
        }

        public static string Role(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return "";
            }

            var at = data.IndexOf(';');
            return at >= 0 ? data.Substring(at + 1) : "";
        }

        /// <summary>The marker type a VV_ prefab stands for.</summary>
        public static string TypeOf(string vvName)
        {
            // Any other name, empty or not VV_, is a work-spot.
            return vvName == "VV_Mark_stone"
                ? "stone-marker"
                : vvName == "VV_Board"
                    ? "board"
                    : vvName == "VV_Mark_home"
                        ? "home"
                        : "work-spot";
        }

        /// <summary>One stone marker as a layout marker's Data.</summary>
        public static string Data(Settlements43.StoneMarker43b m)
        {
            // Empty Data gives the bare prefab, so MarkerName and Role read it back unchanged.
            return string.IsNullOrEmpty(m.Data) ? m.Prefab : m.Prefab + ";" + m.Data;
        }

        /// <summary>
        /// How far out a settlement's own things reach, in flat metres, from its heart marker (or the origin when it has none): the farthest piece, marker (bp-house markers excepted)
        /// or plot corner.
        /// </summary>
        public static float Reach(LayoutFile47 settlement)
        {
            if (settlement == null)
            {
                return 0.0f;
            }

            // Only X and Z of the heart are used, so reach is flat and height never counts.
            var heart = LayoutRead47.First(settlement, "heart", null);
            var hx = heart != null ? heart.Pos[0] : 0.0f;
            var hz = heart != null ? heart.Pos[2] : 0.0f;
            double reach = 0.0;
            foreach (var p in settlement.Pieces)
            {
                reach = Math.Max(reach, Math.Sqrt((p.Pos[0] - hx) * (p.Pos[0] - hx) + (p.Pos[2] - hz) * (p.Pos[2] - hz)));
            }

            foreach (var m in settlement.Markers.Where(m => m.Type != "bp-house"))
            {
                reach = Math.Max(reach, Math.Sqrt((m.Pos[0] - hx) * (m.Pos[0] - hx) + (m.Pos[2] - hz) * (m.Pos[2] - hz)));
            }

            foreach (var c in ZaltaVel.Logic.Build.VillagePlots53_1.PlotCorners(settlement))
            {
                reach = Math.Max(reach, Math.Sqrt((c.X - hx) * (c.X - hx) + (c.Z - hz) * (c.Z - hz)));
            }

            return (float)reach;
        }

        /// <summary>The stone's radius for a reach plus margin, rounded up to whole fives, 20 m at smallest.</summary>
        public static float Radius(float reach, float radiusMargin)
        {
            // For example, reach 33.1 with margin 4 gives 37.1, ceil(7.42) is 8, so 40. Reach 12
            // with margin 2 gives 15, raised to 20. The 0.002 slack keeps 40.001 at 40, not 45. A
            // negative margin counts as zero.
            return Math.Max(20.0f, (float)Math.Ceiling((reach + Math.Max(0.0f, radiusMargin) - 0.002f) / 5.0f) * 5.0f);
        }

        /// <summary>
        /// The stone's template: the layout's VV_ markers, the VV_Mark_stone's role set to r:&lt;radius&gt;, where the radius comes from the settlement's
        /// reach and the margin, or the stone layout's own radius when there is no settlement. Markers not in known are dropped, the stone marker excepted.
        /// </summary>
        public static Settlements43.StoneTemplate43b ToTemplate(LayoutFile47 stone, LayoutFile47 settlement, ICollection<string> known, float radiusMargin, string location)
        {
            var t = new Settlements43.StoneTemplate43b { Location = location ?? "" };
            if (stone == null)
            {
                return t;
            }

            // With no settlement, the stone layout's own radius is used unchanged.
            t.Radius = settlement != null ? Radius(Reach(settlement), radiusMargin) : stone.Radius;
            foreach (var m in stone.Markers)
            {
                var name = MarkerName(m.Data);
                var role = Role(m.Data);
                // Non-VV_ markers are skipped here and are not counted in Dropped.
                if (!name.StartsWith("VV_", StringComparison.Ordinal))
                {
                    continue;
                }

                if (name == "VV_Mark_stone")
                {
                    // The stone marker's own role is replaced. The radius is written as a whole
                    // number: 40 gives "r:40".
                    role = "r:" + t.Radius.ToString("0", CultureInfo.InvariantCulture);
                }

                t.Markers.Add(new Settlements43.StoneMarker43b
                {
                    Prefab = name
                    , X = m.Pos[0]
                    , Y = m.Pos[1]
                    , Z = m.Pos[2]
                    , RotY = m.Rot[1]
                    , Data = role
                });
            }

            // A null or empty known keeps every marker and leaves Dropped untouched.
            if (known != null && known.Count > 0)
            {
                var before = t.Markers.Count;
                t.Markers.RemoveAll(m => m.Prefab != "VV_Mark_stone" && !known.Contains(m.Prefab));
                t.Dropped = before - t.Markers.Count;
            }

            // Counted after dropping, so the counts match the markers written.
            t.WorkSpots = t.Markers.Count(m => m.Prefab != "VV_Mark_stone" && m.Prefab != "VV_Board" && m.Prefab != "VV_Mark_home");
            t.Homes = t.Markers.Count(m => m.Prefab == "VV_Mark_home");
            t.HasBoard = t.Markers.Any(m => m.Prefab == "VV_Board");
            // Written last, once every field it may read is set.
            t.Text = Settlements43.Stones43b.Write(t);
            return t;
        }
    }
}
