using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>One recorded kill: where, so a notice can point at an area
    /// instead of a person.</summary>
    public sealed class BountyKill
    {
        public float X;
        public float Z;
    }

    /// <summary>P-VAMP-40. Points fade over the game's day index. FadeDay
    /// stores the day the points were last known at, so fading resumes from
    /// the day on file.</summary>
    public sealed class Bounty
    {
        public long VampirePlayerId;
        public long LifeId;
        public float Points;
        public int FadeDay;
        public int StakePaid;
        public long PostedUtc;
        public List<BountyKill> Kills = new List<BountyKill>();
    }

    public sealed class BountySettings
    {
        public float PointsPerPlayer = 10f;
        public float PointsPerVillager = 5f;
        public float CoinsPerPoint = 10f;
        public float FadePerDay = 1f;
        public float StakeShare = 0.3f;
        public float MaxPoints = 1000f;
    }

    /// <summary>One posted notice: an area, a price and a description. It
    /// carries no identity.</summary>
    public sealed class BountyNotice
    {
        /// <summary>The posted area, metres.</summary>
        public float X;
        public float Z;
        public float Radius;
        public int Price;
        /// <summary>The place described instead of shown; empty when no
        /// describer was given.</summary>
        public string Description = "";
    }

    /// <summary>Pure rules of the bounty (P-VAMP-40): points, fading, prices,
    /// notices and the JSON wire. No Valheim or Unity types live here.</summary>
    public static class Bounty40
    {
        public const string RpcDeath = "VG_BountyDeath";
        public const string RpcListRequest = "VG_BountyListRequest";
        public const string RpcList = "VG_BountyList";
        public const string RpcPay = "VG_BountyPay";

        public const string BoardPrefab = "VG_BountyBoard";
        public const string CommandWord = "bounty";
        public const string CoinPrefab = "Coins";

        public const float DefaultPointsPerPlayer = 10f;
        public const float DefaultPointsPerVillager = 5f;
        public const float DefaultCoinsPerPoint = 10f;
        public const float DefaultFadePerDay = 1f;
        public const float DefaultStakeShare = 0.3f;
        public const float DefaultMaxPoints = 1000f;
        public const float DefaultAreaRadius = 300f;
        public const float DefaultKillReportRange = 100f;
        public const float DefaultVillageNear = 1000f;
        public const int MaxKills = 5;
        public const int MaxNotices = 20;

        public static float PointsFor(BountyKillKind kind, BountySettings s)
        {
            // Negative configured points clamp to zero, which AddKill treats as a kill that does
            // not count.
            if (s == null) return 0f;
            return Math.Max(0f, kind == BountyKillKind.Player
                ? s.PointsPerPlayer : s.PointsPerVillager);
        }

        /// <summary>Only a vampire killing a non-vampire other than its own
        /// character counts.</summary>
        public static bool Counts(bool killerIsVampire, bool victimIsVampire,
                                  bool sameCharacter)
        {
            return killerIsVampire && !victimIsVampire && !sameCharacter;
        }

        /// <summary>Folds one kill into a bounty: restarts when the life is
        /// new, fades, then remembers the kill (capped at five, newest last).
        /// Returns true when the posting just opened.</summary>
        public static bool AddKill(Bounty b, long lifeId, BountyKillKind kind,
            float x, float z, int day, long nowUtc, BountySettings s)
        {
            if (b == null || s == null) return false;
            // A new life wipes points, kills and stake, so an earlier life's bounty never carries
            // over.
            if (b.LifeId != lifeId) Restart(b, lifeId, day);
            // Fading before the opened test means a bounty that has faded to zero by today reopens
            // as a new posting.
            Fade(b, day, s.FadePerDay);
            bool opened = b.Points <= 0f;
            float add = PointsFor(kind, s);
            // With zero points for this kind, the kill position is not stored either, though
            // Restart and Fade may already have changed the record.
            if (add <= 0f) return false;
            // The cap is at least 1, so a zero or negative maximum still leaves an active bounty.
            // Example: 995 plus 10 under a 1000 cap gives 1000.
            b.Points = Math.Min(Math.Max(1f, s.MaxPoints), b.Points + add);
            if (b.Kills == null) b.Kills = new List<BountyKill>();
            // The oldest positions go first, keeping the five newest.
            b.Kills.Add(new BountyKill { X = x, Z = z });
            while (b.Kills.Count > MaxKills) b.Kills.RemoveAt(0);
            if (opened)
            {
                b.PostedUtc = nowUtc;
                // Fresh stake: this is a new posting, not a resumption.
                b.StakePaid = 0;
            }
            return opened;
        }

        private static void Restart(Bounty b, long lifeId, int day)
        {
            b.LifeId = lifeId;
            b.Points = 0f;
            b.Kills = new List<BountyKill>();
            b.StakePaid = 0;
            b.FadeDay = day;
        }

        /// <summary>Fades the bounty to the given game day. Idempotent for the
        /// same day and clamped at zero; also establishes the fade's
        /// reference day in a bounty that has never been faded.</summary>
        public static void Fade(Bounty b, int day, float perDay)
        {
            if (b == null) return;
            // Example: 20 points last faded on day 3 at 1 per day gives 15 on day 8, and FadeDay
            // becomes 8. An earlier day changes nothing. With zero points FadeDay still moves
            // forward, so fading resumes from today once points return.
            if (day > b.FadeDay && b.Points > 0f)
                b.Points = Math.Max(0f,
                    b.Points - (day - b.FadeDay) * Math.Max(0f, perDay));
            // Establish the reference day even for a record with nothing owed.
            if (day > b.FadeDay || b.Points <= 0f)
                b.FadeDay = Math.Max(b.FadeDay, day);
        }

        /// <summary>Points to coins at the current rate, floored and capped at
        /// one million.</summary>
        public static int Price(float points, float coinsPerPoint)
        {
            const int Cap = 1000000;
            // Multiplied and compared in double before the cast, so a huge product caps instead of
            // overflowing int. Example: 12.7 points at 10 coins gives 127.
            double value = Math.Floor(Math.Max(0.0, points) * Math.Max(0.0, coinsPerPoint));
            return value >= Cap ? Cap : (int)value;
        }

        public static bool Active(Bounty b) { return b != null && b.Points > 0f; }

        /// <summary>The stake share of the price, paid once to a mortal
        /// collector. Zero for an immortal collector or a stake already paid.</summary>
        public static int StakePay(Bounty b, bool collectorMortal, BountySettings s)
        {
            // Zero once any stake is recorded; AddKill resets StakePaid when a posting opens,
            // allowing one stake per posting.
            if (!Active(b) || !collectorMortal || b.StakePaid > 0 || s == null) return 0;
            // Example: price 150 with share 0.3 gives 45; a NaN share gives 0.
            return (int)Math.Floor(Price(b.Points, s.CoinsPerPoint) * Clamp01(s.StakeShare));
        }

        /// <summary>What is owed at payout: the full price for a mortal
        /// collector less the stake already paid, nothing for an immortal.</summary>
        public static int FinalPay(Bounty b, bool collectorMortal, BountySettings s)
        {
            if (!Active(b) || !collectorMortal || s == null) return 0;
            // Example: price 150 less a 45 stake gives 105; if fading dropped the price below the
            // stake, the result is 0, never negative.
            return Math.Max(0, Price(b.Points, s.CoinsPerPoint) - Math.Max(0, b.StakePaid));
        }

        private static float Clamp01(float v)
        {
            return float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));
        }

        /// <summary>The circle a notice posts: the kills' centroid, nudged off
        /// the exact centre by a seed-derived offset (up to half the radius)
        /// calculated from the bounty's own life and date: deterministic on
        /// every machine, different enough from notice to notice.</summary>
        public static void Area(Bounty b, float radius, out float x, out float z)
        {
            x = 0f; z = 0f;
            // No kills leaves 0,0; Notices skips such bounties.
            if (b?.Kills == null || b.Kills.Count == 0) return;
            foreach (var k in b.Kills) { x += k.X; z += k.Z; }
            x /= b.Kills.Count; z /= b.Kills.Count;
            // Unchecked, so the multiply wraps instead of throwing; the same life and post time
            // give the same offset on every machine.
            long seed = unchecked((long)((ulong)(b.LifeId * 2654435761L) ^ (ulong)b.PostedUtc));
            // The seed modulo 360 picks a whole-degree angle.
            double a = (ulong)seed % 360UL * Math.PI / 180.0;
            // The next three decimal digits give a fraction 0 to 0.999 of half the radius; at
            // radius 300 the shift stays under 150 m.
            double half = (ulong)seed / 360UL % 1000UL / 1000.0 * Math.Max(0f, radius) * 0.5;
            x += (float)(Math.Cos(a) * half);
            z += (float)(Math.Sin(a) * half);
        }

        /// <summary>The biome word as an encoded "$text" token; the wilds
        /// token when there is no biome.</summary>
        public static string BiomeToken(string biome)
        {
            // "None" is treated the same as no biome.
            if (string.IsNullOrEmpty(biome) || biome == "None") return "$vg_ui_p40_bounty_wilds";
            return "$biome_" + biome.ToLowerInvariant();
        }

        /// <summary>A notice names no person and no exact place: callers pass
        /// a nearest village label or a biome token. The tokens are encoded,
        /// so the reader's own language names both.</summary>
        public static string Describe(string nearestVillage, string biomeToken)
        {
            // A null biome token falls back to the wilds token.
            string area = string.IsNullOrEmpty(nearestVillage)
                ? biomeToken ?? "$vg_ui_p40_bounty_wilds"
                : LangParts.Own(nearestVillage);
            return VgLang.T("$vg_ui_p40_bounty_who", area);
        }

        /// <summary>The notice line: description, price and radius, with the
        /// numbers formatted invariantly.</summary>
        public static string NoticeLine(BountyNotice n)
        {
            return VgLang.T("$vg_ui_p40_bounty_line", n.Description,
                n.Price.ToString(CultureInfo.InvariantCulture),
                n.Radius.ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>Active bounties with kills on them, highest reward
        /// first, at most MaxNotices.</summary>
        public static List<BountyNotice> Notices(IEnumerable<Bounty> bounties,
            BountySettings s, float radius, Func<float, float, string> describe)
        {
            var list = new List<BountyNotice>();
            if (bounties == null || s == null) return list;
            foreach (Bounty b in bounties)
            {
                if (!Active(b) || b.Kills == null || b.Kills.Count == 0) continue;
                // The description is taken at the shifted centre, not at the raw kills.
                Area(b, radius, out float x, out float z);
                list.Add(new BountyNotice
                {
                    X = x, Z = z, Radius = radius,
                    Price = Price(b.Points, s.CoinsPerPoint),
                    Description = describe != null ? describe(x, z) : ""
                });
            }
            // Highest price first; List.Sort is unstable, so equal prices have no fixed order.
            list.Sort((a, c) => c.Price.CompareTo(a.Price));
            // Trimmed after sorting, so the dropped notices are the cheapest.
            if (list.Count > MaxNotices) list.RemoveRange(MaxNotices, list.Count - MaxNotices);
            return list;
        }

        // ---- The sync wire (MiniJson; ids as text)

        public static Dictionary<string, object> ToJson(Bounty b)
        {
            // b must not be null. Ids and times travel as text because JSON numbers are doubles
            // and cannot hold every long exactly.
            return new Dictionary<string, object>
            {
                ["vampire"] = b.VampirePlayerId.ToString(CultureInfo.InvariantCulture),
                ["life"] = b.LifeId.ToString(CultureInfo.InvariantCulture),
                ["points"] = (double)b.Points, ["fadeDay"] = (long)b.FadeDay,
                ["stakePaid"] = (long)b.StakePaid,
                ["postedUtc"] = b.PostedUtc.ToString(CultureInfo.InvariantCulture),
                ["kills"] = (b.Kills ?? new List<BountyKill>()).ConvertAll(new Converter<BountyKill, object>(k =>
                    new Dictionary<string, object> { ["x"] = (double)k.X, ["z"] = (double)k.Z }))
            };
        }

        public static Bounty FromJson(IDictionary<string, object> o)
        {
            if (o == null) return null;
            // A negative stake on the wire reads as 0.
            var b = new Bounty
            {
                VampirePlayerId = MiniJson.Long(o, "vampire"),
                LifeId = MiniJson.Long(o, "life"),
                Points = (float)MiniJson.Num(o, "points"),
                FadeDay = (int)MiniJson.Num(o, "fadeDay"),
                StakePaid = (int)Math.Max(0, MiniJson.Num(o, "stakePaid")),
                PostedUtc = MiniJson.Long(o, "postedUtc")
            };
            // A bounty owed to nobody, or naming nothing usable, cannot post,
            // pay, or answer a claim: dropping it at the codec boundary keeps
            // every read of the loaded table free of half-empty records.
            if (b.VampirePlayerId == 0 || float.IsNaN(b.Points) || float.IsInfinity(b.Points)) return null;
            // Negative points load as zero: kept, but inactive.
            if (b.Points < 0f) b.Points = 0f;
            // Entries that are not objects, or that have NaN or infinite coordinates, are skipped;
            // then only the five newest are kept.
            if (o.TryGetValue("kills", out object ck) && ck is System.Collections.Generic.IList<object> lk)
                foreach (object ko in lk)
                    if (ko is IDictionary<string, object> km)
                    {
                        float kx = (float)MiniJson.Num(km, "x"), kz = (float)MiniJson.Num(km, "z");
                        if (!float.IsNaN(kx) && !float.IsNaN(kz) &&
                            !float.IsInfinity(kx) && !float.IsInfinity(kz))
                            b.Kills.Add(new BountyKill { X = kx, Z = kz });
                    }
            while (b.Kills.Count > MaxKills) b.Kills.RemoveAt(0);
            return b;
        }

        /// <summary>The live notices as ids-and-numbers JSON (MiniJson).</summary>
        public static string NoticesToJson(List<BountyNotice> list)
        {
            var arr = new List<object>();
            foreach (BountyNotice n in list ?? new List<BountyNotice>())
                arr.Add(new Dictionary<string, object>
                {
                    ["d"] = n.Description, ["x"] = (double)n.X,
                    ["z"] = (double)n.Z, ["r"] = (double)n.Radius, ["p"] = (long)n.Price
                });
            return MiniJson.Serialize(arr);
        }

        public static List<BountyNotice> NoticesFromJson(string text)
        {
            var list = new List<BountyNotice>();
            if (string.IsNullOrEmpty(text)) return list;
            object root;
            // Malformed text yields an empty list instead of an exception.
            try { root = MiniJson.Parse(text); }
            catch (Exception) { return list; }
            if (!(root is System.Collections.Generic.IList<object> l)) return list;
            foreach (object o in l)
            {
                // Entries past MaxNotices are ignored, as are entries that are not objects.
                if (!(o is IDictionary<string, object> m) || list.Count >= MaxNotices) continue;
                list.Add(new BountyNotice
                {
                    Description = MiniJson.Str(m, "d", ""),
                    X = (float)MiniJson.Num(m, "x"),
                    Z = (float)MiniJson.Num(m, "z"),
                    Radius = (float)MiniJson.Num(m, "r"),
                    Price = (int)MiniJson.Num(m, "p")
                });
            }
            return list;
        }
    }
}
