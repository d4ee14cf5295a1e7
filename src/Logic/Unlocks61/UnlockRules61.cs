/*
 * Holds the unlock settings: an enabled flag, clamped kill and hit distances, and one parsed
 * condition per lockable race. Build creates the whole set from text settings. Errors gathers the
 * parse errors of each condition. Of and LockableRace turn any spelling of a race into its
 * canonical key. KeyOf picks the identity key for a player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>Unlock rules: one objective per lockable race; other races stay ungated.</summary>
    public sealed class UnlockRules61
    {
        public const float DefaultKillRadius = 50f;
        public const float DefaultHitRange = 150f;
        public const int MaxHitters = 16;

        public bool Enabled;
        public float KillRadius = DefaultKillRadius;
        public float HitRange = DefaultHitRange;
        /// <summary>
        /// Keys are matched exactly by case, so lookups must go through LockableRace to get the
        /// canonical spelling first.
        /// </summary>
        public readonly Dictionary<string, UnlockCondition61> ByRace = new Dictionary<string, UnlockCondition61>(StringComparer.Ordinal);

        public static readonly string[] LockableRaces = { "Dvergar", "Trenta", "Alfar" };

        public static UnlockRules61 Build(bool enabled, string dvergar, string trenta, string alfar,
                                          float killRadius = DefaultKillRadius, float hitRange = DefaultHitRange)
        {
            return new UnlockRules61
            {
                Enabled = enabled,
                KillRadius = Clamp(killRadius, 1f, 500f, DefaultKillRadius),
                HitRange = Clamp(hitRange, 1f, 1000f, DefaultHitRange),
                ByRace =
                {
                    ["Dvergar"] = UnlockParse61.Parse("Dvergar", dvergar),
                    ["Trenta"] = UnlockParse61.Parse("Trenta", trenta),
                    ["Alfar"] = UnlockParse61.Parse("Alfar", alfar)
                }
            };
        }

        public List<string> Errors
        {
            get
            {
                var e = new List<string>();
                // Errors follow the order of LockableRaces, Dvergar first.
                foreach (var race in LockableRaces)
                {
                    UnlockCondition61 c;
                    if (ByRace.TryGetValue(race, out c)) e.AddRange(c.Errors);
                }
                return e;
            }
        }

        /// <summary>Condition for a LOCKABLE race in any spelling; null for ungated races.</summary>
        public UnlockCondition61 Of(string race)
        {
            var id = LockableRace(race);
            UnlockCondition61 c;
            return id != null && ByRace.TryGetValue(id, out c) ? c : null;
        }

        public static string LockableRace(string word)
        {
            // The word is normalised by RaceRules, then compared ignoring case; the result is the
            // canonical entry of LockableRaces, or null for ungated races.
            var id = RaceRules.Normalize(word);
            foreach (var r in LockableRaces)
                if (string.Equals(r, id, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        public static string KeyOf(string platform, long playerId)
        {
            // A non-blank platform id, trimmed, takes priority; otherwise player 42 gets
            // "player:42", and a zero id gives null.
            var p = (platform ?? "").Trim();
            if (p.Length > 0) return p;
            return playerId != 0 ? "player:" + playerId.ToString(CultureInfo.InvariantCulture) : null;
        }

        private static float Clamp(float v, float min, float max, float fallback)
        {
            // NaN and infinite inputs get the default rather than being pushed to a bound.
            if (float.IsNaN(v) || float.IsInfinity(v)) return fallback;
            return Math.Max(min, Math.Min(max, v));
        }
    }
}
