using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// The settlement houses: the site key, the upgrade materials and the frame a site's layout is
    /// placed through. Pure.
    /// </summary>
    public static class Houses53_2
    {
        /// <summary>
        /// Where a site's layout stands: its anchor and its turn about Y in degrees. Y is the height
        /// the layout's local 0 lands at.
        /// </summary>
        public sealed class Frame
        {
            public float X;
            public float Y;
            public float Z;
            public float Yaw;

            /// <summary>A layout piece at local (x, y, z) with local rotation rot, placed in the world.</summary>
            public PlanPiece53_2 Piece(string prefab, float x, float y, float z, Q47 rot, float scale)
            {
                double a = Yaw * Math.PI / 180.0;
                float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                return new PlanPiece53_2
                {
                    Prefab = prefab ?? "",
                    X = X + x * c + z * s,
                    Y = Y + y,
                    Z = Z - x * s + z * c,
                    Rot = Q47.Yaw(Yaw).Mul(rot).Normalized(),
                    Scale = scale,
                };
            }
        }

        /// <summary>
        /// A site's key: the layout and the rounded position, "layout@x,z", read back by
        /// SitePosition.
        /// </summary>
        public static string SiteId(string layout, float x, float z)
        {
            return (layout ?? "") + "@" + Math.Round(x).ToString("0", CultureInfo.InvariantCulture)
                + "," + Math.Round(z).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A tier's materials: item:count, comma separated. A broken entry is skipped and added to
        /// errors.
        /// </summary>
        public static List<UpgradeNeed53_2> ParseNeeds(string text, List<string> errors = null)
        {
            var list = new List<UpgradeNeed53_2>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (string raw in text.Split(','))
            {
                string e = raw.Trim();
                if (e.Length == 0) continue;
                string[] p = e.Split(':');
                if (p.Length == 2 && Missions43b.IsName(p[0].Trim())
                    && int.TryParse(p[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                    list.Add(new UpgradeNeed53_2 { Item = p[0].Trim(), Count = count });
                else
                    errors?.Add(e);
            }
            return list;
        }

        /// <summary>Whether any player, given as {x, z}, stands within radius of (x, z).</summary>
        public static bool PlayerNear(IList<float[]> players, float x, float z, float radius)
        {
            if (players == null) return false;
            float r2 = radius * radius;
            foreach (float[] p in players)
            {
                if (p == null || p.Length < 2) continue;
                float dx = p[0] - x, dz = p[1] - z;
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }
    }
}
