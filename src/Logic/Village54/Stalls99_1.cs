using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>Trader stalls (v0.54.2): a trader stands at the stall of the place he is near
    /// when no venture or visit keeps him elsewhere, and only ONE trader per place keeps the
    /// stall record.</summary>
    public sealed class StallTrader99
    {
        public string Id = "";
        public float X, Z;
        public long Away, Visit;
    }

    public sealed class StallPlace99
    {
        public long Id;
        public float X, Z;
        public string Site = "";
        public string Recorded = "";
    }

    public sealed class StallRemoval99
    {
        public string Id = "";
        public long PlaceId;
        public string Why = "";
    }

    public sealed class StallPlan99
    {
        public readonly Dictionary<long, string> Keep = new Dictionary<long, string>();
        public readonly List<StallRemoval99> Remove = new List<StallRemoval99>();
        public readonly Dictionary<long, string> Record = new Dictionary<long, string>();
        public readonly List<string> ClearAway = new List<string>();
    }

    public static class Stalls99
    {
        public const string KeyStall = "vg_l542_stall";
        public const float SweepSeconds = 30f;
        public const float Radius = 48f;

        /// <summary>Shown only while NOTHING hides the stall: neither away nor visiting.</summary>
        public static bool Shown(long away, long visit)
        {
            // Both values must be zero.
            return away == 0 && visit == 0;
        }

        public static int StandingAt(IEnumerable<StallTrader99> traders)
        {
            int n = 0;
            if (traders != null)
                foreach (StallTrader99 t in traders) if (t != null && Shown(t.Away, t.Visit)) n++;
            return n;
        }

        /// <summary>The goods a trip guest brings: one of the home stock's sells, picked by
        /// trip id. Empty when the home stock sells nothing.</summary>
        public static string GuestGoods(TradeStock43 homeStock, long tripId)
        {
            if (homeStock == null || homeStock.Sells.Count == 0) return "";
            long n = tripId % homeStock.Sells.Count;
            // A negative trip id gives a negative remainder: -1 with 3 sells becomes 2.
            if (n < 0) n += homeStock.Sells.Count;
            return homeStock.Sells[(int)n].Item ?? "";
        }

        // Nearest place within Radius (the later place wins a tie), or null.
        public static StallPlace99 PlaceOf(StallTrader99 t, IList<StallPlace99> places)
        {
            StallPlace99 best = null;
            // Starting at Radius with <= means a place exactly 48 away still counts, and on equal
            // distance the later place wins.
            float bestD = Radius;
            if (t == null || places == null) return null;
            foreach (StallPlace99 p in places)
            {
                if (p == null) continue;
                float d = Caravans54_2.Flat(t.X, t.Z, p.X, p.Z);
                if (d <= bestD) { best = p; bestD = d; }
            }
            return best;
        }

        /// <summary>The whole stall arithmetic in one pass. One keeper per place: the
        /// remembered id, else an away trader whose trip still runs, else the nearest with
        /// ids breaking ties stably. Visiting traders and every other trader at the place
        /// are removed.</summary>
        public static StallPlan99 Resolve(IList<StallPlace99> places, IList<StallTrader99> traders,
            Func<long, long, bool> tripRuns)
        {
            StallPlan99 p = new StallPlan99();
            if (traders == null) return p;
            var byPlace = new Dictionary<long, List<StallTrader99>>();
            var byId = new Dictionary<long, StallPlace99>();
            foreach (StallTrader99 t in traders)
            {
                if (t == null || String.IsNullOrEmpty(t.Id)) continue;
                StallPlace99 place = PlaceOf(t, places);
                // A visiting trader never holds a stall.
                if (t.Visit != 0)
                {
                    // A visiting trader is removed even when no place is near, with place id 0.
                    p.Remove.Add(new StallRemoval99 { Id = t.Id, PlaceId = place != null ? place.Id : 0, Why = "visiting trader" });
                    continue;
                }
                // Traders near no place are neither kept nor removed.
                if (place == null) continue;
                byId[place.Id] = place;
                List<StallTrader99> here;
                if (!byPlace.TryGetValue(place.Id, out here))
                    byPlace[place.Id] = here = new List<StallTrader99>();
                here.Add(t);
            }
            foreach (KeyValuePair<long, List<StallTrader99>> kv in byPlace)
            {
                StallPlace99 place = byId[kv.Key];
                List<StallTrader99> list = kv.Value;
                // Remembered keeper first, then a trader whose trip still runs here.
                StallTrader99 keeper = list.Find(t => t.Id == (place.Recorded ?? ""));
                if (keeper == null)
                    keeper = list.Find(t => t.Away != 0 && tripRuns != null
                        && tripRuns(place.Id, t.Away));
                if (keeper == null)
                    foreach (StallTrader99 t in list)
                    {
                        if (keeper == null) { keeper = t; continue; }
                        float d = Caravans54_2.Flat(t.X, t.Z, place.X, place.Z);
                        float k = Caravans54_2.Flat(keeper.X, keeper.Z, place.X, place.Z);
                        // Equal distances fall back to ordinal id, so the pick does not depend on
                        // trader order.
                        if (d < k || (d == k && String.CompareOrdinal(t.Id, keeper.Id) < 0)) keeper = t;
                    }
                // Every place with at least one non-visiting trader gets exactly one keeper.
                p.Keep[place.Id] = keeper.Id;
                // Only a changed keeper is written back.
                if ((place.Recorded ?? "") != keeper.Id) p.Record[place.Id] = keeper.Id;
                foreach (StallTrader99 t in list)
                    if (!ReferenceEquals(t, keeper))
                        p.Remove.Add(new StallRemoval99 { Id = t.Id, PlaceId = place.Id,
                            Why = "second trader" });
                // An away keeper whose trip no longer runs here is released from it.
                if (keeper.Away != 0 && (tripRuns == null || !tripRuns(place.Id, keeper.Away)))
                    p.ClearAway.Add(keeper.Id);
            }
            return p;
        }
    }
}
