/*
 * Keeps a per-town bite mood that runs from 0 down to -5, together with static helpers for mood,
 * own-town checks, raider targeting and the nearest distance. MoodStore.Bite brings a town's
 * stored mood up to date with MoodNow, lowers it once with AfterBite, and records the day and the
 * biter. Mood reads the same up-to-date value without storing it. ToText and Parse convert the
 * store to and from tab-separated lines below a comment header, and Parse clamps each mood back
 * into the MoodMin..MoodMax range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>City builder links, part 3: the bite as the town's mood.</summary>
    public static partial class Vcb52_3
    {
        public sealed class MoodStore
        {
            public const string Suffix = ".vg_vcb52.txt";
            private const string Header = "# Bloedaett P-VAMP-52 part 3: ValheimCityBuilder town mood (town\tmood\tlastBiteDay\tlastBiter)";

            /// <summary>
            /// Keys are compared ordinally, so town keys differing only in case are separate towns;
            /// Find returns null for a null key instead of throwing.
            /// </summary>
            private readonly Dictionary<string, Town> _towns = new Dictionary<string, Town>(StringComparer.Ordinal);

            public int Count { get { return _towns.Count; } }

            public sealed class Town
            {
                public string Key;
                public int Mood;          // 0 .. -5
                public int LastBiteDay;
                public long LastBiter;
            }

            /// Bite: the effective mood recovers first (stored, caught up to today), then steps down once;
            /// the bite day and the biter are recorded.
            public int Bite(string key, long vampireId, int today, int recoveryDays)
            {
                if (string.IsNullOrEmpty(key)) return 0;
                Town town = Find(key);
                if (town == null)
                {
                    // A town seen for the first time starts at MoodMax with today as its bite day,
                    // so its first bite gives 0 then -1.
                    town = new Town { Key = key, Mood = MoodMax, LastBiteDay = today };
                    _towns[key] = town;
                }
                // Recovery is applied before the step down: stored -3, last bite day 10, today 14,
                // recoveryDays 2 gives 2 steps and -1, so this bite leaves -2.
                int now = MoodNow(town.Mood, town.LastBiteDay, today, recoveryDays);
                town.Mood = AfterBite(now);
                town.LastBiteDay = today;
                town.LastBiter = vampireId;
                return town.Mood;
            }

            /// <summary>
            /// The recovered mood is only reported, never written back; a town with no record
            /// reports MoodMax.
            /// </summary>
            public int Mood(string key, int today, int recoveryDays)
            {
                Town town = Find(key);
                return town == null ? MoodMax : MoodNow(town.Mood, town.LastBiteDay, today, recoveryDays);
            }

            public Town Find(string key) { Town t; return key != null && _towns.TryGetValue(key, out t) ? t : null; }

            public string ToText()
            {
                StringBuilder text = new StringBuilder();
                text.Append(Header).Append('\n');
                // Sorting keys ordinally makes the output order stable from one save to the next,
                // whatever order the dictionary holds them in.
                List<string> keys = new List<string>(_towns.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    Town t = _towns[key];
                    text.Append(t.Key).Append('\t').Append(t.Mood.ToString(CultureInfo.InvariantCulture))
                        .Append('\t').Append(t.LastBiteDay.ToString(CultureInfo.InvariantCulture))
                        .Append('\t').Append(t.LastBiter.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
                return text.ToString();
            }

            public static MoodStore Parse(string text)
            {
                MoodStore store = new MoodStore();
                if (string.IsNullOrEmpty(text)) return store;
                foreach (string raw in text.Split('\n'))
                {
                    // Removing a trailing carriage return lets files with Windows line endings
                    // parse the same way.
                    string line = raw.TrimEnd('\r');
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split('\t');
                    int mood, day;
                    long by;
                    // A line with fewer than four fields, an empty key or any unparsable number is
                    // skipped silently; extra fields are ignored and a repeated key overwrites the
                    // earlier line.
                    if (f.Length >= 4 && f[0].Length > 0
                        && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out mood)
                        && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)
                        && long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out by))
                        store._towns[f[0]] = new Town { Key = f[0], Mood = Math.Max(MoodMin, Math.Min(MoodMax, mood)), LastBiteDay = day, LastBiter = by };
                }
                return store;
            }
        }

        /// <summary>One step down per bite, mood 0..-5.</summary>
        public static int AfterBite(int mood)
        {
            // A value above MoodMax is clamped to 0 first, so 0 becomes -1, 3 becomes -1, and -5
            // stays -5.
            return Math.Max(MoodMin, Math.Min(MoodMax, mood) - 1);
        }

        /// <summary>Stored mood caught up to today: one step back toward 0 per recoveryDays days since the last bite.</summary>
        public static int MoodNow(int stored, int lastBiteDay, int today, int recoveryDays)
        {
            int mood = Math.Max(MoodMin, Math.Min(MoodMax, stored));
            // When recoveryDays is zero or negative, or no day has passed, only the clamped stored
            // value is returned.
            if (recoveryDays <= 0 || today <= lastBiteDay) return mood;
            // Integer division counts only whole periods: 5 days at 2 days per step gives 2 steps.
            int steps = (today - lastBiteDay) / recoveryDays;
            return Math.Min(MoodMax, mood + steps);
        }

        public static bool IsOwnTown(long vampirePlayerId, long warehouseCreator)
        {
            // An id of zero on either side never counts as a match, so two unset ids do not make a
            // town the vampire's own.
            return vampirePlayerId != 0 && warehouseCreator != 0 && vampirePlayerId == warehouseCreator;
        }

        /// <summary>Language token for a lowered mood; null at 0.</summary>
        public static string MoodToken(int mood)
        {
            int m = Math.Max(MoodMin, Math.Min(MoodMax, mood));
            // For example, mood -3 gives the token ending in _3; anything below -5 is clamped
            // first, so the suffix stays between 1 and 5.
            if (m < 0) return "$vg_l523_mood_" + (-m).ToString(CultureInfo.InvariantCulture);
            return null;
        }

        public static bool RaiderTargetsTownsfolk(bool enabled, string npcKind, bool otherIsTownsfolk)
        {
            // The NPC kind must be exactly "raiders", case-sensitive.
            return enabled && otherIsTownsfolk && string.Equals(npcKind, "raiders", StringComparison.Ordinal);
        }

        /// <summary>Index of the smallest distance within range; -1 if none.</summary>
        public static int Nearest(IList<float> distances, float range)
        {
            int found = -1;
            float best = range;
            if (distances == null) return -1;
            for (int i = 0; i < distances.Count; i++)
            {
                if (distances[i] > range) continue;
                // The found < 0 test accepts the first in-range entry even when it equals range
                // itself; with equal distances the earlier index wins.
                if (found < 0 || distances[i] < best)
                {
                    found = i;
                    best = distances[i];
                }
            }
            return found;
        }
    }
}
