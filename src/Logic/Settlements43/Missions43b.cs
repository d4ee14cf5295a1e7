/*
 * Holds the data for settlement commissions: delivery offers, the settings they are issued under,
 * and a single job stored as one comma-separated string. MissionSettings43 builds its delivery
 * list from a text default through Missions43b.ParseDeliveries. MissionJob43.Pack writes seven
 * invariant-culture fields, which Unpack reads back, returning null for anything it rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    // One item a delivery commission can ask for, with its count and reward.
    public sealed class MissionDelivery43
    {
        /// <summary>
        /// Item starts as an empty string, and the parameterless constructor keeps that.
        /// </summary>
        public string Item = "";
        public int Count;
        public int Coins;

        public MissionDelivery43() { }

        public MissionDelivery43(string item, int count, int coins)
        {
            Item = item;
            Count = count;
            Coins = coins;
        }
    }

    // The settings the commissions are handed out with.
    public sealed class MissionSettings43
    {
        /// <summary>
        /// The default is a comma-separated list of colon-separated triples, parsed again for each
        /// new settings instance.
        /// </summary>
        public List<MissionDelivery43> Deliveries = Missions43b.ParseDeliveries(
            "Wood:20:30,Stone:15:30,CookedMeat:8:40,DeerHide:6:40,Honey:4:40,FishRaw:5:40", null);
        public int CampCoins = 150;
        public int CampStanding = 15;
        public int DeliveryStanding = 5;
        public float CampChance = 0.50f;
        public float CampRange = 1500f;
        public float PersonalShare = 0.50f;
        public int PersonalStanding = 2;
    }

    public sealed class MissionJob43
    {
        public MissionKind43 Kind;
        public string Item = "";
        public int Count;
        public int Coins;
        public int Standing;
        public float CampX;
        public float CampZ;

        public string Pack()
        {
            // The fields in order are the kind as an integer, the item (null written as empty),
            // count, coins, standing, camp x and camp z. Floats use the "R" round-trip format and
            // all numbers use the invariant culture, so Unpack reads back the same values whatever
            // the locale.
            return string.Join(",", new[]
            {
                ((int)Kind).ToString(CultureInfo.InvariantCulture), Item ?? "",
                Count.ToString(CultureInfo.InvariantCulture),
                Coins.ToString(CultureInfo.InvariantCulture),
                Standing.ToString(CultureInfo.InvariantCulture),
                CampX.ToString("R", CultureInfo.InvariantCulture),
                CampZ.ToString("R", CultureInfo.InvariantCulture),
            });
        }

        public static MissionJob43 Unpack(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split(',');
            // Exactly seven fields are required. For example, "2,,0,150,15,120.5,-40" splits into
            // seven, with an empty item.
            if (p.Length != 7) return null;
            int k;
            // Only kind values 1 and 2 are accepted.
            if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out k)
                || k < 1 || k > 2) return null;
            int count, coins, standing;
            float x, z;
            if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)
                || !int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out standing)
                || !float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return null;
            // Negative counts or coins and NaN camp coordinates are rejected, while standing may
            // be negative.
            if (count < 0 || coins < 0 || float.IsNaN(x) || float.IsNaN(z)) return null;
            var job = new MissionJob43
            {
                Kind = (MissionKind43)k, Item = p[1], Count = count, Coins = coins,
                Standing = standing, CampX = x, CampZ = z,
            };
            // A Deliver job also needs a non-empty item and a positive count.
            if (job.Kind == MissionKind43.Deliver && (job.Item.Length == 0 || job.Count <= 0)) return null;
            return job;
        }
    }
}
