using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village57;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>One item's worth of pack cargo: a count of one
    /// market item.</summary>
    public sealed class PackCargo55
    {
        public int Count;
        public string Item = "";
    }

    /// <summary>The caravan's pack calf: whether it carries,
    /// what it carries, and how a dropped load is split and
    /// spread.</summary>
    public static class Caravans55_6
    {
        public const string PackPrefab = "VG_PackCalf";
        public const string PackSource = "Lox_Calf";
        public const string PackFallback = "Lox";
        public const float FallbackScale = 0.45f;

        /// <summary>
        /// KeyLead is a const, so this array holds it even though it is declared further down.
        /// </summary>
        public static readonly string[] ZdoKeys =
            new[] { KeyLead };

        public static readonly string[] HistoryTokens =
            new[] { TokHistCalf };

        // True while the trip's pack carries cargo on this
        // leg: outbound unless robbed, returning only with
        // the bought goods.
        public static bool Carrying(CaravanTrip54 t)
        {
            if (t == null)
            {
                return false;
            }

            // An outbound trip counts as carrying even from an empty stock. Cargo then returns a
            // zero-count load, not null.
            if (t.Phase == TripPhase54.Outbound)
            {
                return !t.Robbed;
            }

            // Any phase other than outbound or returning never carries.
            return t.Phase == TripPhase54.Returning
                   && !t.Robbed
                   && !string.IsNullOrEmpty(t.Bought)
                   && t.BoughtCount > 0;
        }

        // The cargo the pack carries on the trip's current
        // leg. Null while nothing rides.
        public static PackCargo55 Cargo(
            CaravanTrip54 t,
            TradeStock43 homeStock,
            double pick,
            int stockCount)
        {
            if (!Carrying(t))
            {
                return null;
            }

            if (t.Phase == TripPhase54.Returning)
            {
                // The goods bought at the fair.
                return new PackCargo55
                {
                    Item = t.Bought,
                    Count = t.BoughtCount
                };
            }

            // Outbound: a pick from the home stock
            // (Caravans54_2.ChooseBought).
            var bought = Caravans54_2.ChooseBought(homeStock, pick);
            // At least one item rides: a stockCount of 0 or less still gives Count 1.
            if (!string.IsNullOrEmpty(bought))
            {
                return new PackCargo55
                {
                    Item = bought,
                    Count = Math.Max(1, stockCount)
                };
            }

            // An empty stock carries nothing.
            return new PackCargo55
            {
                Item = "",
                Count = 0
            };
        }

        // A pack that died while loaded robs the trip; a pack
        // that died empty robs nothing. Either way the calf is
        // no longer carrying.
        public static TripEvent54 PackDied(CaravanTrip54 t)
        {
            if (t == null)
            {
                return TripEvent54.None;
            }

            // Whether the calf was loaded is read before the trip is robbed below.
            var loaded = Carrying(t);
            t.Pack = "";
            if (!loaded)
            {
                return TripEvent54.None;
            }

            Caravans54_2.Rob(t);
            return TripEvent54.PackKilled;
        }

        /// <summary>A drop of COUNT split at the item's own max
        /// stack: the returned parts sum to COUNT, none larger
        /// than MAX.</summary>
        public static List<int> Stacks(int count, int maxStack)
        {
            var stacks = new List<int>();
            // A maxStack of 0 or less splits by 1. A negative count gives an empty list. For
            // example, count 25 with max 10 gives [10, 10, 5].
            int max = Math.Max(1, maxStack);
            int rest = Math.Max(0, count);
            while (rest > 0)
            {
                int take = Math.Min(max, rest);
                stacks.Add(take);
                rest -= take;
            }

            return stacks;
        }

        /// <summary>The spot of drop i of n: the point itself for
        /// the first, the rest on a small ring around it.</summary>
        public static Pt54 DropSpot(float x, float z, int i, int n)
        {
            if (i <= 0 || n <= 1)
            {
                return new Pt54(x, z);
            }

            // Drops 1 to n-1 share the ring evenly, starting at angle 0. With n=5, drops 1 to 4
            // sit 0.8 away at 0°, 90°, 180° and 270°.
            var a = (i - 1) * 2.0 * Math.PI / Math.Max(1, n - 1);
            return new Pt54(
                x + (float)Math.Cos(a) * DropSpread,
                z + (float)Math.Sin(a) * DropSpread);
        }

        /// <summary>How the pack moves: nothing off a trip; it
        /// follows a loaded leader within FollowRange, and walks
        /// otherwise.</summary>
        public static PackFollow55 FollowMode(bool onTrip, bool leaderLoaded, float leaderDistance)
        {
            if (!onTrip)
            {
                return PackFollow55.None;
            }

            // A NaN distance means walk. Exactly 40 still follows.
            if (leaderLoaded && !float.IsNaN(leaderDistance) && leaderDistance <= FollowRange)
            {
                return PackFollow55.Follow;
            }

            return PackFollow55.Walk;
        }

        /// <summary>The leader distance within which the pack
        /// still follows.</summary>
        public const float FollowRange = 40f;

        /// <summary>The radius of the ring a dropped load spreads
        /// over.</summary>
        public const float DropSpread = 0.8f;

        /// <summary>The pack ZDO's link to its caravan's
        /// leader.</summary>
        public const string KeyLead = "vg_l556_lead";

        public const string TokCalfNear = "$vg_l556_msg_calf";

        public const string TokCalfName = "$vg_l556_pack_calf";

        /// <summary>The pack's history sentence.</summary>
        public const string TokHistCalf = "$vg_l534_hist_l556_calf";
    }

    /// <summary>The pack watch: notes each trip's pack calf's last
    /// ground point while it lives and settles its death — raid
    /// loot to the camp, or the cargo dropped where it fell.
    /// Nothing here is saved.</summary>
    public sealed class PackWatch55
    {
        readonly Dictionary<long, Pt54> _at = new Dictionary<long, Pt54>();

        // Session counts.
        public int Deaths;
        public int Drops;

        public void Reset()
        {
            _at.Clear();
            Deaths = Drops = 0;
        }

        public void Forget(long tripId)
        {
            _at.Remove(tripId);
        }

        // One caravan, now. A living pack reports its ground
        // point and refreshes its link to the leader; a missing
        // one is settled as dead.
        public TripEvent54 Step(
            ICaravanWorld54 w,
            CaravanSettings54 s,
            CaravanTrip54 t,
            bool leaderAlive)
        {
            if (w == null || t == null)
            {
                return TripEvent54.None;
            }

            // With no pack on the trip, any stored ground point is dropped so it cannot be used
            // later.
            if (string.IsNullOrEmpty(t.Pack))
            {
                _at.Remove(t.Id);
                return TripEvent54.None;
            }

            var rider = w as IPackWorld55;
            if (w.Alive(t.Pack))
            {
                if (rider != null)
                {
                    if (rider.PackAt(t.Pack, out var px, out var pz))
                    {
                        if (_at.TryGetValue(t.Id, out var held))
                        {
                            held.X = px;
                            held.Z = pz;
                        }
                        else
                        {
                            _at[t.Id] = new Pt54(px, pz);
                        }
                    }

                    // The lead link — re-applied every pass so
                    // it is found again after a reload.
                    if (leaderAlive && !string.IsNullOrEmpty(t.Leader))
                    {
                        rider.SetLead(t.Pack, t.Leader);
                    }
                }

                return TripEvent54.None;
            }

            // Dead. Count it once.
            Deaths++;
            // Raiders are only counted as alive during a fight. In any other raid state the helper
            // is given 0.
            bool raided = Village56.Caravans56_3.RaidersPresent(
                t,
                t.Raid == RaidState54.Fighting
                    ? w.RaidersAlive(t.Raiders)
                    : 0);

            if (raided)
            {
                _at.Remove(t.Id);
                w.Log(string.Format(
                    "caravan {0}: the pack calf died in the raid; the Bloodreavers take the goods",
                    t.Id));
                // A calf that died loaded takes its cargo to
                // the raiders' camp.
                if (Caravans55_6.Carrying(t))
                {
                    Village57.RaidLoot57.ToCamp(
                        w,
                        t,
                        Village57.RaidLoot57.CargoOf(w, s, t));
                }

                // With the leader dead, the pack and the camp flag are cleared and no event is
                // raised.
                if (!leaderAlive)
                {
                    t.Pack = "";
                    t.ToCamp57 = false;
                    return TripEvent54.None;
                }

                return Village56.Caravans56_3.RaidersTake(t);
            }

            // Not a raid death: the calf dies alone — stamped at
            // its last ground point, else its place on the road
            // or at home.
            if (!_at.TryGetValue(t.Id, out var at))
            {
                // The fallback point lies 3 units behind the trip's progress per member, clamped
                // at 0. Progress 20 with 2 members gives 14. Progress 10 with 4 members gives 0.
                at = t.OnRoad
                    ? Caravans54_2.TripPoint(
                        t,
                        Math.Max(0f, t.Progress - 3f * t.Members.Count))
                    : new Pt54(t.HomeX, t.HomeZ);
            }

            _at.Remove(t.Id);
            // The trip's home place, whose stock an outbound
            // load is picked from.
            CaravanPlace54 fp = null;
            foreach (var p in w.Places())
            {
                if (p != null && p.Id == t.HomeId)
                {
                    fp = p;
                    break;
                }
            }

            // A loaded calf drops its one item's count where it
            // fell.
            var load = Caravans55_6.Carrying(t)
                ? Caravans55_6.Cargo(
                    t,
                    t.Phase == TripPhase54.Outbound && fp != null
                        ? w.StockOf(fp)
                        : null,
                    t.Phase == TripPhase54.Outbound ? w.Random() : 0d,
                    s?.StockCount ?? 6)
                : null;
            // Goods are dropped only through an IPackWorld55, and Drops counts only drops that
            // happened.
            if (load != null && load.Count > 0 && !string.IsNullOrEmpty(load.Item) && rider != null)
            {
                rider.DropGoods(at.X, at.Z, load.Item, load.Count);
                Drops++;
            }

            w.Log(string.Format(
                "caravan {0}: the pack calf died{1}",
                t.Id,
                load != null && load.Count > 0
                    ? string.Format(
                        "; {0} {1} dropped at ({2:0},{3:0})",
                        load.Count,
                        load.Item,
                        at.X,
                        at.Z)
                    : ""));

            // With the leader dead, the pack is cleared but the trip is not robbed.
            if (!leaderAlive)
            {
                t.Pack = "";
                return TripEvent54.None;
            }

            // PackDied checks Carrying again, robs only a loaded trip, and clears the pack.
            return Caravans55_6.PackDied(t);
        }
    }
}
