using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Engine-free decisions behind the raids: the raider and hunter kinds, base keys, time
    /// windows, cooldowns and group sizes. Nothing here references UnityEngine or the game
    /// assemblies.
    /// </summary>
    public static class RaidRules
    {
        public const string KindRaiders = "raiders";
        public const string KindHunters = "hunters";
        /// <summary>The retired name of the raiders kind.</summary>
        public const string KindRetiredSabbat = "sabbat";

        /// <summary>The boss keys that count towards a bigger group.</summary>
        public const string DefaultProgressionKeys = "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader";

        /// <summary>The recognised kinds.</summary>
        public static readonly string[] KindIds = { KindRaiders, KindHunters };

        /// <summary>The retired kind becomes raiders; null becomes empty.</summary>
        public static string NormalizeKind(string kind)
        {
            // Only the exact lower-case "sabbat" is renamed. Other spellings pass through
            // unchanged.
            if (kind == KindRetiredSabbat) return KindRaiders;
            return kind ?? "";
        }

        /// <summary>The key of the grid cell a position lies in, for one kind.</summary>
        public static string BaseKey(string kind, float x, float z, float cell)
        {
            // Cells smaller than 1 are raised to 1, so the division never uses zero or a negative
            // size.
            if (cell < 1f) cell = 1f;
            // Floor rather than truncation keeps negative positions in their own cells. For
            // example x -1, z 130 and cell 64 give "raiders:-1:2".
            int cx = (int)Math.Floor(x / cell);
            int cz = (int)Math.Floor(z / cell);
            // Invariant culture keeps the key text identical on every locale, so stored cooldown
            // keys keep matching.
            return kind + ":" + cx.ToString(CultureInfo.InvariantCulture) + ":" + cz.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Raiders come at night, hunters by day; any other kind never.</summary>
        public static bool TimeAllows(string kind, bool isNight)
        {
            if (kind == KindRaiders) return isNight;
            if (kind == KindHunters) return !isNight;
            // Unknown kinds, including an un-normalised "sabbat", never raid.
            return false;
        }

        public static bool MustEnd(string kind, bool isNight)
        {
            // A kind that can never raid must always end.
            return !TimeAllows(kind, isNight);
        }

        public static bool OnCooldown(IDictionary<string, long> cooldowns, string baseKey, long nowUtc)
        {
            long until;
            // A cooldown ending exactly now has expired, the same boundary that Prune uses.
            return cooldowns != null && baseKey != null && cooldowns.TryGetValue(baseKey, out until) && until > nowUtc;
        }

        /// <summary>
        /// May a raid of this kind start on a target: the time must fit, raiders only go for
        /// non-vampires and hunters only for vampires, the target must be within the base radius,
        /// and the base must be neither on cooldown nor already raided.
        /// </summary>
        public static bool Eligible(string kind, bool isNight, bool targetIsVampire, float distanceToAnchor, float baseRadius,
            IDictionary<string, long> cooldowns, string baseKey, long nowUtc, ICollection<string> activeBases)
        {
            if (!TimeAllows(kind, isNight)) return false;
            if (kind == KindRaiders && targetIsVampire) return false;
            if (kind == KindHunters && !targetIsVampire) return false;
            // A negative distance is refused as well as one beyond the radius.
            if (distanceToAnchor < 0f || distanceToAnchor > baseRadius) return false;
            if (OnCooldown(cooldowns, baseKey, nowUtc)) return false;
            if (activeBases != null && baseKey != null && activeBases.Contains(baseKey)) return false;
            return true;
        }

        public static bool Roll(Random rng, float chance)
        {
            // The edges are decided without drawing, so the generator's sequence advances only for
            // a chance strictly between 0 and 1.
            if (chance <= 0f) return false;
            if (chance >= 1f) return true;
            return rng.NextDouble() < chance;
        }

        /// <summary>A random size between min and max, plus a share per boss key set; at least 1.</summary>
        public static int GroupSize(Random rng, int min, int max, int bossKeysSet, float perBoss)
        {
            if (min < 1) min = 1;
            if (max < min) max = min;
            // Random.Next excludes its upper bound, hence max + 1.
            double size = rng.Next(min, max + 1) + Math.Max(0, bossKeysSet) * Math.Max(0f, perBoss);
            // For example min 2 and max 4 rolling 3, with 3 bosses at 0.5 each, give 4.5, floored
            // to 4. The 1e-9 keeps a sum that should be whole from flooring one short.
            return Math.Max(1, (int)Math.Floor(size + 1e-9));
        }

        /// <summary>How many keys of the list are set.</summary>
        public static int CountKeys(string keyList, Func<string, bool> isSet)
        {
            int n = 0;
            // Duplicate keys in the list are counted once.
            foreach (string key in ParseList(keyList))
                if (isSet(key)) n++;
            return n;
        }

        /// <summary>A comma separated list, trimmed, without empty entries and duplicates.</summary>
        public static List<string> ParseList(string list)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(list)) return result;
            foreach (string part in list.Split(new[] { ',' }))
            {
                string item = part.Trim();
                // Duplicates are removed with a case-sensitive comparison, keeping first
                // positions.
                if (item.Length > 0 && !result.Contains(item)) result.Add(item);
            }
            return result;
        }

        /// <summary>A random point on the circle of the given radius.</summary>
        public static void EdgeOffset(Random rng, float radius, out float dx, out float dz)
        {
            // The point lies on the circle itself, never inside it.
            double angle = rng.NextDouble() * Math.PI * 2d;
            dx = (float)(Math.Cos(angle) * radius);
            dz = (float)(Math.Sin(angle) * radius);
        }

        /// <summary>Puts a base on cooldown for the given minutes and drops expired cooldowns.</summary>
        public static void StartCooldown(IDictionary<string, long> cooldowns, string baseKey, long nowUtc, float minutes)
        {
            if (cooldowns == null || baseKey == null) return;
            // Minutes become seconds, so nowUtc and the stored values are in seconds. A negative
            // duration counts as 0.
            cooldowns[baseKey] = nowUtc + (long)Math.Round(Math.Max(0f, minutes) * 60f);
            // A 0-minute cooldown ends at nowUtc, so this prune removes it straight away.
            Prune(cooldowns, nowUtc);
        }

        public static void Prune(IDictionary<string, long> cooldowns, long nowUtc)
        {
            if (cooldowns == null) return;
            var expired = new List<string>();
            foreach (KeyValuePair<string, long> entry in cooldowns)
                if (entry.Value <= nowUtc) expired.Add(entry.Key);
            foreach (string key in expired)
                cooldowns.Remove(key);
        }

        public static bool CheckDue(double secondsSinceLastCheck, float intervalMinutes)
        {
            // The 0.1-minute floor means checks run at most every 6 seconds, even for a zero or
            // negative interval.
            return secondsSinceLastCheck >= Math.Max(0.1f, intervalMinutes) * 60d;
        }

        public static bool KeepAtStartSweep(bool inRunningRaid, bool guard, float carrySpeed, long caravanTrip)
        {
            // Any single reason keeps the entity. A trip id of 0 means no trip.
            return inRunningRaid || guard || carrySpeed > 0f || caravanTrip != 0L;
        }
    }
}
