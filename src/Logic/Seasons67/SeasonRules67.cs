using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Seasons67
{
    /// <summary>
    /// The season point table and the <c>clan:</c> key namespace.
    /// </summary>
    public static class SeasonRules67
    {
        /// <summary>Every point-bearing kind (display order).</summary>
        public static readonly FeatKind67[] Sources =
        {
            FeatKind67.SeatHour, FeatKind67.Diablerie, FeatKind67.RaidBeaten,
            FeatKind67.CampFreed, FeatKind67.CaptiveRescued,
            FeatKind67.BountyStake, FeatKind67.BountyFinalDeath,
            FeatKind67.MissionFinished, FeatKind67.CaravanEscorted,
            FeatKind67.SettlementUpgraded, FeatKind67.BloodMoonSurvived,
            FeatKind67.BloodHunt,
        };

        /// <summary>The default point table.</summary>
        public static Dictionary<FeatKind67, int> DefaultPoints()
        {
            // A fresh dictionary on every call, so callers can change it without touching the
            // defaults.
            return new Dictionary<FeatKind67, int>
            {
                { FeatKind67.SeatHour, 2 },
                { FeatKind67.Diablerie, 25 },
                { FeatKind67.RaidBeaten, 15 },
                { FeatKind67.CampFreed, 20 },
                { FeatKind67.CaptiveRescued, 10 },
                { FeatKind67.BountyStake, 10 },
                { FeatKind67.BountyFinalDeath, 25 },
                { FeatKind67.MissionFinished, 5 },
                { FeatKind67.CaravanEscorted, 10 },
                { FeatKind67.SettlementUpgraded, 15 },
                { FeatKind67.BloodMoonSurvived, 10 },
                { FeatKind67.BloodHunt, 5 },
            };
        }

        /// <summary>The config entry that owns each kind.</summary>
        public static string ConfigKey(FeatKind67 k)
        {
            // Renaming a FeatKind67 member changes this key (SeatHour gives PointsSeatHour) and
            // its source key, so values stored under the old names no longer match.
            return "Points" + k;
        }

        /// <summary>The board's key of a kind.</summary>
        public static string SourceKey(FeatKind67 k)
        {
            // SeatHour gives seathour; ToLowerInvariant keeps the key independent of the server
            // culture.
            return k.ToString().ToLowerInvariant();
        }

        /// <summary>The localization token of a source key.</summary>
        public static string SourceToken(string key)
        {
            return "$vg_l67seasons_src_" + key;
        }

        /// <summary>One event's award: its kind's table value times the
        /// count, capped. 0 for starter rows, unknown kinds, and kinds
        /// without a positive value.</summary>
        public static int PointsFor(Feat67 f, IDictionary<FeatKind67, int> table)
        {
            // Player id 0, a count below 1, a null event or a null table earns 0 instead of
            // throwing.
            if (f == null || f.PlayerId == 0 || f.Count < 1 || table == null) return 0;
            // A null Detail counts as empty; any Detail beginning with StarterDetail, in any
            // letter case, earns nothing.
            if ((f.Detail ?? "").StartsWith(StarterDetail, StringComparison.OrdinalIgnoreCase)) return 0;
            // Only kinds listed in Sources score, so a table entry for any other kind earns 0 even
            // with a positive value.
            int kind = Array.IndexOf(Sources, f.Kind);
            int pts;
            if (kind < 0 || !table.TryGetValue(f.Kind, out pts) || pts <= 0) return 0;
            // The count is capped at 10,000 and multiplied as long so it cannot overflow int; the
            // product is then capped at 1,000,000. Example: 25 points with a count of 50,000
            // counts as 10,000, giving 250,000; a table value of 500 would give 5,000,000,
            // returned as 1,000,000.
            long total = (long)pts * Math.Min(f.Count, 10000L);
            return total > 1000000 ? 1000000 : (int)total;
        }

        /// <summary>clan: a vampire's sire clan.</summary>
        public const string VampirePrefix = "v:";

        /// <summary>clan: a mortal's race clan.</summary>
        public const string RacePrefix = "r:";

        /// <summary>Vampire clans in fixed order.</summary>
        public static readonly string[] VampireClanKeys =
        {
            "v:enochians", "v:iradites", "v:zillahites",
        };

        /// <summary>race clans in fixed order.</summary>
        public static readonly string[] RaceClanKeys =
        {
            "r:human", "r:dvergar", "r:trenta", "r:alfar",
        };

        public static bool IsVampireClanKey(string key)
        {
            return Array.IndexOf(VampireClanKeys, key) >= 0;
        }

        public static bool IsRaceClanKey(string key)
        {
            return Array.IndexOf(RaceClanKeys, key) >= 0;
        }

        /// <summary>The clan a register row is measured under. A vampire
        /// is their sire clan (unknown bloodline: none); a mortal is
        /// their race clan (unknown race: none).</summary>
        public static string ClanKey(PlayerRecord r)
        {
            if (r == null) return "";
            if (r.IsVampire)
            {
                // An unrecognised bloodline gives the empty key, which ClanDisplay shows as the
                // no-clan token.
                return VampireClans24.IsVampireClan(r.Bloodline)
                    ? VampirePrefix + r.Bloodline
                    : "";
            }
            if (string.IsNullOrEmpty(r.Race)) return "";
            string cl = RaceClans24.ClanKeyOf(r.Race);
            return cl != null ? RacePrefix + cl : "";
        }

        /// <summary>A clan key's display name: the sire clan's own token
        /// for vampires, the race's default name for races.</summary>
        public static string ClanDisplay(string key)
        {
            if (string.IsNullOrEmpty(key)) return "$vg_l67seasons_no_clan";
            if (key.StartsWith(VampirePrefix, StringComparison.Ordinal))
                return VampireClans24.DisplayToken(key.Substring(VampirePrefix.Length));
            if (key.StartsWith(RacePrefix, StringComparison.Ordinal))
                return RaceClans24.DefaultName(key.Substring(RacePrefix.Length));
            // A key with neither prefix is returned as it is.
            return key;
        }

        /// <summary>A clan's plain name or a race's default name
        /// (case-insensitive) -> key, or null. Vampire clans are
        /// checked first.</summary>
        public static string ParseClan(string text)
        {
            // Null, empty or whitespace-only text yields null.
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return null;
            foreach (string key in VampireClanKeys)
                if (key.Substring(2) == t) return key;
            foreach (string key in RaceClanKeys)
            {
                string plain = key.Substring(2);
                // A race matches by its plain key or by its default name, lowercased the same way
                // as the input.
                if (plain == t || RaceClans24.DefaultName(plain).ToLowerInvariant() == t)
                    return key;
            }
            return null;
        }

        /// <summary>Report acceptance: sender online, board present, at
        /// home, and within reach of the board.</summary>
        public static bool AcceptSheet(bool senderOnline, bool boardExists,
            bool homeTown, float distance)
        {
            // A NaN distance never passes, and a distance of exactly SheetMaxDistance is still
            // accepted.
            return senderOnline && boardExists && homeTown
                && !float.IsNaN(distance)
                && distance <= SheetMaxDistance;
        }

        /// <summary>The largest accepted distance to the board.</summary>
        public const float SheetMaxDistance = 12f;

        /// <summary>One town's reach.</summary>
        public const float HomeTownBoardRadius = 100f;

        public const string StarterDetail = "starter";

        public static void Left(long nowUtc, long endUtc,
            out int days, out int hours)
        {
            // An end already past gives 0 days and 0 hours. Minutes are dropped: 90,061 seconds
            // left gives 1 day and 1 hour.
            long left = Math.Max(0L, endUtc - nowUtc);
            days = (int)(left / 86400L);
            hours = (int)(left % 86400L / 3600L);
        }

        public static string Date(long utc)
        {
            // Negative times are clamped to the Unix epoch; invariant culture keeps the text the
            // same whatever the server locale.
            return DateTimeOffset.FromUnixTimeSeconds(Math.Max(0L, utc))
                .UtcDateTime.ToString("yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture) + " UTC";
        }
    }
}
