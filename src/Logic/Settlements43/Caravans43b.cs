using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>One outward waypoint and what can be got there.</summary>
    public sealed class Stop43
    {
        public StopKind43 Kind;
        public float X, Z;
        public bool Ashlands;
        public bool ServicesRunning = true;
        /// <summary>
        /// Both default to true, so a stop is only refused when a caller clears them.
        /// </summary>
        public bool HasDropChest = true;
    }

    /// <summary>
    /// S43 record 3 — caravan routes and ambush warnings.
    ///
    /// An ambusher reported while the courier is on the road counts; any other
    /// report is refused.
    ///
    /// Nothing here touches a Unity type.
    /// </summary>
    public static class Caravans43b
    {
        public const string RpcRoute = "VG_CaravanRoute";
        public const string RpcRouteReply = "VG_CaravanRouteReply";
        public const string RpcAmbush = "VG_CaravanAmbush";
        public const string DropChestPrefab = "VG_CaravanDropChest";

        public const string KeyFrom = "vg_s43_cfrom";
        public const string KeyStop = "vg_s43_cstop";
        public const string KeyCaravan = "vg_s43_caravan";
        public const string KeyHome = "vg_s43_chome";

        public const float DefaultPlayerNear = 150f;
        public const int DefaultAmbushStanding = -5;
        public const float DefaultAmbushCooldownSeconds = 300f;

        /// <summary>The bounds of the cargo the player may bring.</summary>
        public const int DefaultCargoMin = 4, DefaultCargoMax = 10;

        public const float RoadRange = 40f;
        public const float MaxReportDistance = 64f;
        public const float MaxAttackerDistance = 40f;
        public const float MinStopDistance = 50f;
        public const float SamePlaceMetres = 100f;

        // --- the stop ------------------------------------------------------

        /// <summary>Only an actual trip, at least 40m away from both the home and the
        /// destination.</summary>
        public static bool OnRoad(int travelState, float fromHome, float fromDest)
        {
            // A courier parked at its own house is home, so there is no road for a stop to be on.
            return (travelState == 1 || travelState == 2) && fromHome >= 40f && fromDest >= 40f;
        }

        /// <summary>Every yes/no the client needs before it asks, one place to test.</summary>
        public static bool ValidStop(float fx, float fz, Stop43 s, float range)
        {
            // Checks run in order; a None kind is never a stop.
            if (s == null || s.Kind == StopKind43.None) return false;
            if (!s.ServicesRunning) return false;          // the spot must still be doing it
            if (s.Ashlands) return false;
            // Only a VvTown needs a drop chest; other kinds skip this check.
            if (s.Kind == StopKind43.VvTown && !s.HasDropChest) return false;
            float d = SettlementServer43.Flat(fx, fz, s.X, s.Z);
            // The stop must be more than 50m away, up to range inclusive, so a range of 50 or less
            // yields no stops.
            return d > 50f && d <= range;
        }

        /// <summary>The valid stops, nearest first.</summary>
        public static List<Stop43> ValidStops(float fx, float fz, IEnumerable<Stop43> stops, float range)
        {
            List<Stop43> v = new List<Stop43>();
            if (stops != null)
                foreach (Stop43 s in stops)
                    if (ValidStop(fx, fz, s, range)) v.Add(s);
            v.Sort((a, b) => SettlementServer43.Flat(fx, fz, a.X, a.Z)
                .CompareTo(SettlementServer43.Flat(fx, fz, b.X, b.Z)));
            return v;
        }

        /// <summary>Nothing when the sender is not running; otherwise one of the valid
        /// stops, nearest first, picked by a seeded value so the same value gives the
        /// same answer.</summary>
        public static Stop43 Choose(float fx, float fz, bool senderRunning,
            IEnumerable<Stop43> stops, float range, double pick)
        {
            if (!senderRunning) return null;
            List<Stop43> v = ValidStops(fx, fz, stops, range);
            // Indexing an empty list must return null, not throw.
            if (v.Count == 0) return null;
            // The pick is clamped so 1.0 or more can't index past the end; with 3 stops, 0.5 picks
            // index 1.
            int i = (int)(Math.Max(0.0, Math.Min(0.999999, pick)) * v.Count);
            return v[i];
        }

        /// <summary>The stop nearest a specific point, within a few metres — how the arriving
        /// check recognises "at the stop it asked about" after the fact.</summary>
        public static Stop43 StopNear(float fx, float fz, IEnumerable<Stop43> stops, float range,
            float x, float z, float within)
        {
            Stop43 best = null;
            // Starting at within sets the cut-off; anything farther than within is ignored.
            float bd = within;
            foreach (Stop43 v in ValidStops(fx, fz, stops, range))
            {
                float d = SettlementServer43.Flat(x, z, v.X, v.Z);
                // <= lets a later stop at an equal distance replace an earlier one. Only stops
                // that pass ValidStop from the origin can be found.
                if (d <= bd) { best = v; bd = d; }
            }
            return best;
        }

        /// <summary>"item:count" for one of the stock's buys, the count inside the bounds;
        /// empty when nothing is bought.</summary>
        public static string Cargo(TradeStock43 stock, double pickItem, double pickCount, int min, int max)
        {
            if (stock == null || stock.Buys.Count == 0) return "";
            int i = (int)(Math.Max(0.0, Math.Min(0.999999, pickItem)) * stock.Buys.Count);
            // The low bound is at least 1 and the high bound never below it; min 10 with max 4
            // gives 4..4.
            int lo = Math.Max(1, Math.Min(min, max)), hi = Math.Max(lo, max);
            // The default 4..10 has seven values, so pickCount 0.5 gives 4 + 3 = 7.
            int n = lo + (int)(Math.Max(0.0, Math.Min(0.999999, pickCount)) * (hi - lo + 1));
            return stock.Buys[i].Item + ":" + n.ToString(CultureInfo.InvariantCulture);
        }

        // --- the ambush ----------------------------------------------------

        /// <summary>Only while actually travelling — never at home — and only from the road
        /// itself.</summary>
        public static CaravanVerdict43 CheckAmbush(bool courierExists, bool isCourier, int travelState,
            float fromHome, float fromDest, float reporterDistance,
            bool attackerIsPlayerOrBandit, float attackerDistance, bool senderHeartFound)
        {
            // The first failing check decides the verdict, in this order.
            if (!courierExists || !isCourier) return CaravanVerdict43.NoCourier;
            // NaN is refused explicitly because NaN > 64 is false.
            if (float.IsNaN(reporterDistance) || reporterDistance > MaxReportDistance) return CaravanVerdict43.TooFar;
            if (!OnRoad(travelState, fromHome, fromDest)) return CaravanVerdict43.NotOnRoad;
            if (!attackerIsPlayerOrBandit || float.IsNaN(attackerDistance) || attackerDistance > MaxAttackerDistance)
                return CaravanVerdict43.NoAttacker;
            if (!senderHeartFound) return CaravanVerdict43.NoSender;
            return CaravanVerdict43.Ok;
        }

        /// <summary>Whether a route request may be written down for this courier.</summary>
        public static CaravanVerdict43 CheckRoute(bool courierExists, bool isSettler, int travelState,
            float reporterDistance)
        {
            if (!courierExists || !isSettler) return CaravanVerdict43.NoCourier;
            if (float.IsNaN(reporterDistance) || reporterDistance > MaxReportDistance) return CaravanVerdict43.TooFar;
            // The courier must still be at its own door.
            if (travelState != 0) return CaravanVerdict43.NotOnRoad;
            return CaravanVerdict43.Ok;
        }

        // --- who counts as an attacker -------------------------------------

        /// <summary>Prefabs that count as ambushers, matched whole or followed by a
        /// clone suffix in parentheses.</summary>
        public static readonly string[] AmbusherPrefabs = { "VS_Raider" };

        /// <summary>Players, raiders and the listed hostile prefabs.</summary>
        public static bool IsAmbusher(bool isPlayer, string prefab, string npcKind)
        {
            if (isPlayer) return true;
            // The kind is normalised before comparing; null is treated as empty.
            if (RaidRules.NormalizeKind(npcKind ?? "") == "raiders") return true;
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string p in AmbusherPrefabs)
            {
                // Ordinal: "VS_Raider(Clone)" matches, "VS_RaiderBoss" does not.
                if (prefab == p || prefab.StartsWith(p + "(", StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
