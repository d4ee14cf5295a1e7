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

        /// <summary>How near the board or chest a delivering player must stand.</summary>
        public const float DeliverDistance = 10f;

        /// <summary>
        /// The highest tier the world allows: tiers open in order, each once its boss key is set
        /// (an empty key needs nothing). 0 with upgrades off.
        /// </summary>
        public static int MaxTier(Func<string, bool> hasKey, HouseSettings53_2 s)
        {
            s = s ?? new HouseSettings53_2();
            if (!s.Upgrades) return 0;
            int max = 0;
            for (int t = HouseTiers53_2.Stone; t <= HouseTiers53_2.BlackMarble && t < s.Keys.Length; t++)
            {
                string key = s.Keys[t];
                if (!string.IsNullOrEmpty(key) && (hasKey == null || !hasKey(key))) break;
                max = t;
            }
            return max;
        }

        /// <summary>
        /// A delivery: there must be a place, the player within reach, its services running and
        /// a job still wanting goods.
        /// </summary>
        public static UpgradeVerdict53_2 CheckDeliver(bool place, float distance, bool running, UpgradeJob53_2 job)
        {
            if (!place) return UpgradeVerdict53_2.NotPlace;
            // NaN counts as too far.
            if (float.IsNaN(distance) || distance > DeliverDistance) return UpgradeVerdict53_2.TooFar;
            if (!running) return UpgradeVerdict53_2.Closed;
            if (job == null || job.Full) return UpgradeVerdict53_2.NoJob;
            return UpgradeVerdict53_2.Ok;
        }

        /// <summary>
        /// Takes what the job still lacks from what is offered and pays the share of the job's
        /// coins and standing those units earn. The shares are worked out on the running total, so
        /// rounding never pays more than the job's totals.
        /// </summary>
        public static UpgradeVerdict53_2 Deliver(UpgradeJob53_2 job, IDictionary<string, int> offered,
            out Dictionary<string, int> taken, out int coins, out int standing)
        {
            taken = new Dictionary<string, int>(StringComparer.Ordinal);
            coins = standing = 0;
            if (job == null || job.Full) return UpgradeVerdict53_2.NoJob;
            if (offered == null) return UpgradeVerdict53_2.Nothing;
            foreach (UpgradeNeed53_2 n in job.Needs)
            {
                int have;
                if (n.Left <= 0 || !offered.TryGetValue(n.Item, out have) || have <= 0) continue;
                int take = Math.Min(have, n.Left);
                n.Got += take;
                taken[n.Item] = (taken.TryGetValue(n.Item, out int before) ? before : 0) + take;
            }
            if (taken.Count == 0) return UpgradeVerdict53_2.Nothing;
            int units = Math.Max(1, job.Units);
            coins = Math.Max(0, (int)Math.Floor((double)job.CoinsTotal * job.UnitsIn / units) - job.CoinsPaid);
            standing = Math.Max(0, (int)Math.Floor((double)job.StandingTotal * job.UnitsIn / units) - job.StandingPaid);
            job.CoinsPaid += coins;
            job.StandingPaid += standing;
            return UpgradeVerdict53_2.Ok;
        }

        /// <summary>The localization key of a refused delivery; empty when there is none.</summary>
        public static string RefusalToken(UpgradeVerdict53_2 v)
        {
            switch (v)
            {
                case UpgradeVerdict53_2.TooFar: return "$vg_l541_msg_too_far";
                case UpgradeVerdict53_2.Closed: return "$vg_l541_msg_closed";
                case UpgradeVerdict53_2.NoJob: return "$vg_l532_msg_no_upgrade";
                case UpgradeVerdict53_2.Nothing: return "$vg_l532_msg_nothing";
                default: return "";
            }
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

    /// <summary>Whether an upgrade delivery is taken.</summary>
    public enum UpgradeVerdict53_2
    {
        Ok,
        Busy,
        NotPlace,
        TooFar,
        Closed,
        NoJob,
        Nothing,
    }

    /// <summary>A house record's state as stored: 2 while it is being upgraded.</summary>
    public static class Rec53
    {
        public const int Upgrading = 2;
    }

    /// <summary>The phase of a house upgrade as stored: Move while the house moves to its target design.</summary>
    public static class Phase53
    {
        public const int Move = 1;
    }
}
