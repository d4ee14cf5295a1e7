/*
 * Holds the constants and pure decision rules for a blood tribute that captives pay into a chest,
 * plus a per-place clock that says when each tribute place should next be checked. Pay turns the
 * nights elapsed since the last payment into vials, capped at the chest size. CheckTake and
 * CheckOverseerReport each run an ordered chain of gates and return the first one that fails.
 * TributeClock54 keeps the only mutable state, a next-due time per place. It spaces checks by
 * VillageLife54.TickSeconds, so the interval depends on how near the closest player is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    public static class Tribute54_4
    {
        public const string RpcTake = "VG_L544TributeTake";
        public const string RpcGive = "VG_L544TributeGive";
        public const string RpcOverseerDied = "VG_L544OverseerDied";
        public const string KeyOverseer = "vg_l544_overseer";
        public const string KeyChest = "vg_l544_chest";
        public const string KeyVials = "vg_l544_vials";
        /// <summary>
        /// Sentinel for "never paid": Pay meets it before NightsDue, because night minus
        /// long.MinValue would overflow. It records the current night and pays nothing, so the
        /// first vials come on a later night.
        /// </summary>
        public const long NoTribute = long.MinValue;
        public const string KeyPaidNight = "vg_l544_paid_night";
        public const string KeyOverseers = "vg_l544_overseers";
        public const string CaptiveMarkPrefix = "tribute@";
        public const string ChestPrefab = "VG_LootChest58";
        public const string Section = "BloodTribute";
        public const bool DefaultEnabled = true;
        public const int DefaultCaptives = 3;
        public const int DefaultOverseers = 2;
        public const int DefaultVialsPerCaptive = 1;
        public const int DefaultChestMax = 30;
        public const float DefaultTickSeconds = 30f;
        public const string DefaultItem = "Bloodbag";
        public const float TakeDistance = 6f;
        public const float MaxKillerDistance = 64f;
        public const float TakeCooldownSeconds = 1f;
        public const float OverseerMargin = 40f;
        public const double CheckAfterReportSeconds = 3.0;
        public const float NightStartFraction = 0.85f;
        public const float ChestX = 5f;
        public const float ChestZ = -2f;
        public const float ChestYaw = 270f;
        public const string TokHistPaid = "$vg_l534_hist_tribute_paid";
        public const string TokHistOverseersSlain = "$vg_l534_hist_overseers_slain";
        public const string TokHistCaptivesFreed = "$vg_l534_hist_captives_freed";
        public static readonly string[] Rpcs = new[] { RpcTake, RpcGive, RpcOverseerDied };
        public static readonly string[] ZdoKeys = new[] { KeyOverseer, KeyChest, KeyVials, KeyPaidNight, KeyOverseers };
        public static readonly string[] HistoryTokens = new[] { TokHistPaid, TokHistOverseersSlain, TokHistCaptivesFreed };
        public static bool AppliesTo(PlaceKind43 kind) { return Refugees53_4.PlannerKind(kind) != null; }
        /// <summary>
        /// Clamps to 0..guards: wanted 2 with 5 guards gives 2, wanted 3 with 1 guard gives 1, and
        /// a negative wanted gives 0.
        /// </summary>
        public static int OverseersToMark(int wanted, int guards) { return Math.Max(0, Math.Min(wanted, guards)); }
        /// <summary>
        /// Survivors are used before new spawns: wanted 3 with 1 survivor gives fromSurvivors 1 and
        /// toSpawn 2. A negative wanted or negative survivors counts as 0.
        /// </summary>
        public static void PlanCaptives(int wanted, int survivors, out int fromSurvivors, out int toSpawn)
        {
            wanted = Math.Max(0, wanted);
            fromSurvivors = Math.Min(wanted, Math.Max(0, survivors));
            toSpawn = wanted - fromSurvivors;
        }
        /// <summary>
        /// Returns indices nearest first. Equal distances are ordered by id, or by the index itself
        /// when ids is null or too short, so the order is the same on every run. A null distance
        /// list gives an empty list.
        /// </summary>
        public static List<int> CaptiveOrder(IList<float> distances, IList<long> ids)
        {
            var order = new List<int>();
            if (distances == null) return order;
            for (int i = 0; i < distances.Count; i++) order.Add(i);
            order.Sort((a, b) =>
            {
                int d = distances[a].CompareTo(distances[b]);
                if (d != 0) return d;
                long ia = ids != null && a < ids.Count ? ids[a] : a;
                long ib = ids != null && b < ids.Count ? ids[b] : b;
                return ia.CompareTo(ib);
            });
            return order;
        }
        // The slot a settlement's captive occupies — its position IS its identity.
        public static string CaptiveMark(float x, float z)
        {
            // Coordinates are rounded to whole units, so a small drift keeps the same mark: (12.4,
            // -3.6) gives "tribute@12,-4". Math.Round rounds halves to even, so 2.5 becomes 2.
            return CaptiveMarkPrefix
                + Math.Round(x).ToString("0", CultureInfo.InvariantCulture) + ","
                + Math.Round(z).ToString("0", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses an ordinal prefix test; null and empty values are never tribute captives.
        /// </summary>
        public static bool IsTributeCaptive(string captiveValue)
        {
            return !string.IsNullOrEmpty(captiveValue)
                && captiveValue.StartsWith(CaptiveMarkPrefix,
                    System.StringComparison.Ordinal);
        }
        /// <summary>
        /// A night is named by the day on which it began. Day 10 at fraction 0.9 is night 10, and
        /// day 10 at fraction 0.3 is still night 9.
        /// </summary>
        public static long NightIndex(long day, float fraction, float dusk = 0.85f)
        {
            return fraction >= dusk ? day : day - 1L;
        }
        public static int NightsDue(long lastPaid, long night)
        {
            // Zero or negative when the night was already paid or the clock went back; large gaps
            // are clamped to int.MaxValue.
            long e = night - lastPaid;
            if (e <= 0L) return 0;
            return e > int.MaxValue ? int.MaxValue : (int)e;
        }
        public static TributeStep54 Pay(long lastPaid, int stored, long day, float fraction,
            int livingCaptives, int perCaptive, int chestMax, float dusk = 0.85f)
        {
            long night = NightIndex(day, fraction, dusk);
            // A negative stored count is read as an empty chest.
            var s = new TributeStep54 { PaidNight = lastPaid, Vials = Math.Max(0, stored) };
            if (lastPaid == NoTribute) { s.PaidNight = night; return s; }
            int nights = NightsDue(lastPaid, night);
            // Nothing is due, so PaidNight is returned unchanged and never moves backwards.
            if (nights <= 0) return s;
            s.Nights = nights;
            // PaidNight advances even when the chest is full, so vials that did not fit are never
            // paid later.
            s.PaidNight = night;
            // Multiplied in long to avoid int overflow. For example, 2 nights × 3 captives × 1
            // vial is 6; with 26 stored and chestMax 30, cap = min(30, 32) = 30, so Paid is 4 and
            // Vials is 30.
            long wanted = (long)nights
                * Math.Max(0, livingCaptives)
                * Math.Max(0, perCaptive);
            long cap = Math.Min(Math.Max(0, chestMax), s.Vials + wanted);
            // When the chest already holds more than chestMax (for example after the maximum was
            // lowered), nothing is removed and Paid stays 0.
            if (cap < s.Vials) cap = s.Vials;
            s.Paid = (int)(cap - s.Vials);
            s.Vials = (int)cap;
            return s;
        }
        /// <summary>
        /// Gates run in a fixed order and the first failure wins, so a player who is too far gets
        /// TooFar before any clan check. A NaN distance counts as too far.
        /// </summary>
        public static TributeTakeVerdict CheckTake(bool enabled, bool chestOk, float distance,
            bool cooled, bool placeTaken, bool isVampire, string playerClan, string placeClan,
            int vials, bool itemKnown)
        {
            if (!enabled) return TributeTakeVerdict.Off;
            if (!chestOk) return TributeTakeVerdict.NoChest;
            if (float.IsNaN(distance) || distance > TakeDistance) return TributeTakeVerdict.TooFar;
            if (!cooled) return TributeTakeVerdict.Busy;
            if (!placeTaken) return TributeTakeVerdict.NotTaken;
            if (!isVampire) return TributeTakeVerdict.NotVampire;
            // The place must belong to a vampire clan, and the player's clan must match it
            // exactly, with case-sensitive string equality.
            if (!VampireClans24.IsVampireClan(placeClan) || playerClan != placeClan)
                return TributeTakeVerdict.WrongClan;
            if (vials <= 0) return TributeTakeVerdict.Empty;
            if (!itemKnown) return TributeTakeVerdict.NoItem;
            return TributeTakeVerdict.Ok;
        }
        /// <summary>
        /// NoChest, Busy, Ok and any other verdict fall to the default and give an empty string.
        /// </summary>
        public static string RefusalToken(TributeTakeVerdict v)
        {
            switch (v)
            {
                case TributeTakeVerdict.Off: return "$vg_l544_refused_off";
                case TributeTakeVerdict.TooFar: return "$vg_l544_refused_far";
                case TributeTakeVerdict.NotTaken: return "$vg_l544_refused_free";
                case TributeTakeVerdict.NotVampire: return "$vg_l544_refused_mortal";
                case TributeTakeVerdict.WrongClan: return "$vg_l544_refused_clan";
                case TributeTakeVerdict.Empty: return "$vg_l544_refused_empty";
                case TributeTakeVerdict.NoItem: return "$vg_l544_refused_item";
                default: return "";
            }
        }
        public static OverseerReportVerdict CheckOverseerReport(bool enabled, bool isOverseer,
            long owner, long sender, bool killerIsPlayer, float killerDistance)
        {
            if (!enabled) return OverseerReportVerdict.Off;
            if (!isOverseer) return OverseerReportVerdict.NotOverseer;
            // The report must come from the place's owner, and an owner of 0 is never accepted.
            if (owner == 0L || owner != sender) return OverseerReportVerdict.NotOwner;
            if (!killerIsPlayer) return OverseerReportVerdict.NoKiller;
            if (float.IsNaN(killerDistance) || killerDistance > MaxKillerDistance)
                return OverseerReportVerdict.TooFar;
            return OverseerReportVerdict.Ok;
        }
        /// <summary>
        /// A place that never had overseers set cannot be freed this way, even with none alive.
        /// </summary>
        public static bool ShouldFree(int overseersSet, int livingOverseers)
        {
            return overseersSet > 0 && livingOverseers <= 0;
        }
        public static bool IsBetrayal(bool freerIsVampire, string freerClan, string placeClan)
        {
            return Camps43b.IsBetrayal(freerIsVampire, freerClan, placeClan, false, true);
        }
    }

    // When each tribute place is next due, slowed the same way as village life.
    public sealed class TributeClock54
    {
        /// <summary>
        /// Absolute time at which each place is next due, in the same units as the now passed to
        /// Due and Soon.
        /// </summary>
        readonly Dictionary<long, double> _next = new Dictionary<long, double>();

        public int Count { get { return _next.Count; } }

        /// <summary>
        /// A place seen for the first time is due at once and scheduled for now + every. A stored
        /// time later than now + every is pulled in. For example, next at 600 and every 60 at now
        /// 100 becomes 160. A non-positive interval is never due and records nothing.
        /// </summary>
        public bool Due(long place, double now, float nearestPlayer, float baseSeconds)
        {
            float every = VillageLife54.TickSeconds(baseSeconds, nearestPlayer);
            if (every <= 0f) return false;
            double next;
            if (_next.TryGetValue(place, out next))
            {
                if (next > now + every) next = now + every;
                if (now < next) { _next[place] = next; return false; }
            }
            _next[place] = now + every;
            return true;
        }

        /// <summary>
        /// Can only bring a due time earlier or create one; a negative delay counts as 0. Due
        /// returns true once now reaches it.
        /// </summary>
        public void Soon(long place, double now, double after)
        {
            double at = now + Math.Max(0d, after);
            double next;
            if (!_next.TryGetValue(place, out next) || at < next) _next[place] = at;
        }

        public void Forget(long place) { _next.Remove(place); }

        public void Clear() { _next.Clear(); }
    }
}
