using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>#67 — handler for the <c>/rank</c> chat command: it is
    /// given the command's words and returns one line of help or
    /// nothing.</summary>
    public static class RankCommand67
    {
        public static readonly CommandNameSpec SetSpec =
            new CommandNameSpec("rank", NameTerminator.Integer);

        /// <summary>Returns the usage line or an error, or <c>null</c> when
        /// the words form a valid "list" or "set".  For "set",
        /// <paramref name="isSet"/> is true and <paramref name="targetArgs"/>
        /// is "rank" followed by the name words and the rank, which must be
        /// the last word and a number.</summary>
        public static string Split(string[] a, string nameUsage,
            out bool isSet, out string[] targetArgs)
        {
            // Both out values are set before any return, so a rejected command leaves isSet false
            // and targetArgs empty, never null.
            isSet = false;
            targetArgs = new string[0];
            string usage =
                VgLang.T("$vg_l67ranks_usage", nameUsage ?? "", 12);
            // a[0] is the command word itself and a[1] the subcommand, so null or a bare "/rank"
            // gets the usage line.
            if (a == null || a.Length < 2) return usage;
            string sub = (a[1] ?? "").Trim().ToLowerInvariant();
            // "list" takes no further words; "/rank list x" gets the usage line.
            if (sub == "list") return a.Length == 2 ? null : usage;
            // A length of at least 4 means "set" has one or more name words and a rank.
            if (sub != "set" || a.Length < 4) return usage;
            // a.Length < 4: "set" needs at least one name word and a rank.
            int number;
            // Invariant culture keeps parsing independent of the server's locale. TryParse never
            // throws: a non-number or an int overflow gives the usage line.
            if (!int.TryParse(a[a.Length - 1], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out number))
                return usage;
            // Rank 0 passes, because ValidRank accepts 0..12 and 0 means unranked.
            if (!RankRules67.ValidRank(number))
                return VgLang.T("$vg_l67ranks_bad_rank", number, 12);
            // Everything after the subcommand, rank included, follows "rank".
            var rest = new List<string> { "rank" };
            // For example, "/rank set Ann Lee 5" gives { "rank", "Ann", "Lee", "5" }.
            for (int i = 2; i < a.Length; i++) rest.Add(a[i]);
            isSet = true;
            targetArgs = rest.ToArray();
            return null;
        }
    }
}

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>Point values and rank thresholds of the twelve-place
    /// Nightwarden ladder.</summary>
    public sealed class RankRules67
    {
        /// <summary>The built-in threshold of each of the twelve places.</summary>
        public static readonly int[] DefaultThresholds =
            { 5, 15, 30, 50, 80, 120, 170, 230, 300, 400, 520, 700 };

        /// <summary>
        /// Points each feat kind is worth. Build clamps negatives to 0, and a kind worth 0 never
        /// scores.
        /// </summary>
        public const int DefaultStakeLanded = 3;
        public const int DefaultVampireFinalDeath = 10;
        public const int DefaultCampFreed = 4;

        public const int DefaultBountyStake = 3;
        public const int DefaultBountyFinalDeath = 5;
        public const int DefaultRevealedDrivenOff = 2;
        public const float DefaultHitRange = 30f;
        public const float DefaultWindowSeconds = 120f;
        public const float DefaultLeaveDistance = 60f;
        public const float DefaultCooldownMinutes = 30f;

        /// <summary>
        /// Filled by Build for each threshold it had to raise; nothing here throws.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// There are 13 slots so a rank indexes its slot directly (1..12); slot 0 is never written
        /// and stays 0.
        /// </summary>
        private readonly int[] _thresholds = new int[13];
        private readonly Dictionary<FeatKind67, int> _points =
            new Dictionary<FeatKind67, int>();

        public bool NameTags = true;
        public float HitRange = DefaultHitRange;
        public float WindowSeconds = DefaultWindowSeconds;
        public float LeaveDistance = DefaultLeaveDistance;
        public float CooldownMinutes = DefaultCooldownMinutes;

        public static RankRules67 Defaults()
        {
            return Build(DefaultThresholds, DefaultStakeLanded,
                DefaultVampireFinalDeath,
                DefaultCampFreed, DefaultBountyStake,
                DefaultBountyFinalDeath, DefaultRevealedDrivenOff, true);
        }

        /// <summary>Thresholds must strictly ascend — each one is the
        /// points a place costs, so a value not above its predecessor
        /// would make two places cost the same and stop the ladder from
        /// being a ladder.  A bad value is raised to one above the
        /// previous place and a warning is recorded; it never throws.</summary>
        public static RankRules67 Build(int[] thresholds, int stakeLanded,
            int finalDeath, int campFreed, int bountyStake,
            int bountyFinalDeath, int drivenOff, bool nameTags)
        {
            var r = new RankRules67 { NameTags = nameTags };
            r._points[FeatKind67.StakeLanded] = Math.Max(0, stakeLanded);
            r._points[FeatKind67.VampireFinalDeath] = Math.Max(0,
                finalDeath);
            r._points[FeatKind67.CampFreed] = Math.Max(0, campFreed);
            r._points[FeatKind67.BountyStake] = Math.Max(0, bountyStake);
            r._points[FeatKind67.BountyFinalDeath] = Math.Max(0,
                bountyFinalDeath);
            r._points[FeatKind67.RevealedDrivenOff] = Math.Max(0, drivenOff);

            // The floor starts at 0, so Rank1 costs at least 1 point and a player with no points
            // is never ranked.
            int floor = 0;
            for (int rank = 1; rank <= 12; rank++)
            {
                // A null or short array falls back to the default for each missing place. For
                // example, {100} gives Rank1 100, then the default 15 is raised to 101, 30 to 102,
                // and so on until a default exceeds the floor.
                int wanted = thresholds != null
                    && thresholds.Length >= rank
                    ? thresholds[rank - 1]
                    : DefaultThresholds[rank - 1];
                if (wanted <= floor)
                {
                    r.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "[Nightwarden] Rank{0} = {1} is not above Rank{2} "
                        + "({3}); {4} is used.",
                        rank, wanted, rank - 1, floor, floor + 1));
                    wanted = floor + 1;
                }
                r._thresholds[rank] = wanted;
                floor = wanted;
            }
            return r;
        }

        /// <summary>Points <paramref name="count"/> feats of this kind are
        /// worth; 0 for a kind that carries no points.  Long arithmetic,
        /// so a huge count clamps instead of wrapping.</summary>
        public int PointsFor(FeatKind67 kind, int count)
        {
            int each;
            // A count below 1 and a kind with no entry both give 0.
            if (count < 1 || !_points.TryGetValue(kind, out each)) return 0;
            long total = (long)each * count;
            // The cap is 2^30 - 1, the same ceiling OnFeat and FromJson use. For example, 10
            // points times 200,000,000 feats gives 2e9, which clamps to 1073741823.
            const long cap = 1073741823;
            return total > cap ? (int)cap : (int)total;
        }

        /// <summary>Points a rank COSTS — 0 for the unranked place; a rank
        /// above the top costs what the top costs.</summary>
        public int ThresholdOf(int rank)
        {
            // A rank above 12 is clamped to 12; a negative rank costs 0 like rank 0.
            return rank > 0 ? _thresholds[Math.Min(rank, 12)] : 0;
        }

        public int RankFor(int points)
        {
            int rank = 0;
            // Because thresholds strictly ascend, the last place matched is the highest one
            // reached. With the defaults, 55 points gives rank 4 and 4 points gives rank 0.
            for (int r = 1; r <= 12; r++)
                if (points >= _thresholds[r]) rank = r;
            return rank;
        }

        public static bool ValidRank(int rank)
        {
            // 0 is valid and means unranked.
            return rank >= 0 && rank <= 12;
        }

        /// <summary>The name token of a rank; empty outside 1..12.</summary>
        public static string NameToken(int rank)
        {
            // NameTokens is zero-based, so rank 1 reads index 0.
            return rank >= 1 && rank <= 12
                ? Ids67Ranks.NameTokens[rank - 1] : "";
        }
    }
}

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>The server half of #67: keeps each peer's Nightwarden
    /// standing in the host's store, turns feats into points and ranks,
    /// serves titles and name tags, and answers the admin list and set.</summary>
    public sealed class Ranks67Server : IPublicTitleSource67, ITitleSource67
    {
        /// <summary>
        /// Caps the rows AdminList prints; the remaining records are only counted.
        /// </summary>
        public const int MaxListLines = 50;

        private readonly IRanks67Host _host;

        public Ranks67Server(IRanks67Host host)
        {
            _host = host;
        }

        public NightwardenRecord67 Get(long playerId)
        {
            var m = _host.Store;
            NightwardenRecord67 rec;
            // Null when the store is not ready or the peer never scored; callers read null as rank
            // 0.
            return m != null && m.TryGetValue(playerId, out rec) ? rec : null;
        }

        public int RankOf(long playerId)
        {
            var r = Get(playerId);
            return r == null ? 0 : r.Rank;
        }

        /// <summary>The rank shown to others: the frozen one when one is
        /// kept, the live one otherwise.</summary>
        public int ShownRankOf(long playerId)
        {
            var r = Get(playerId);
            return r == null ? 0
                : TitleDisguise87.ShownRank(r.Rank, r.Disguise);
        }

        private bool IsVampire(long playerId)
        {
            var p = _host.Player(playerId);
            return p != null && p.IsVampire;
        }

        /// <summary>Apply one owed cure to ONE record: the frozen rank
        /// becomes the live one, the points follow it, and the freeze ends.
        /// Returns false (nothing touched) when none is owed.</summary>
        private bool SettleCure(NightwardenRecord67 rec)
        {
            if (rec == null) return false;
            // A holder with no player record is left frozen until one exists.
            PlayerRecord player = _host.Player(rec.PlayerId);
            if (player == null
                || !TitleDisguise87.CureDue(player.IsVampire, rec.Disguise))
                return false;

            int from = rec.Rank;
            int back = rec.Disguise;
            // Points are derived from the frozen rank before Rank and Disguise are overwritten.
            rec.Points = TitleDisguise87.PointsAtCure(rec.Points, back,
                _host.Rules);
            rec.Rank = back;
            rec.Disguise = TitleDisguise87.NotFrozen;
            _host.Log(string.Format(CultureInfo.InvariantCulture,
                "{0}\tplayer={1}\tname={2}\tfrom={3}\tto={4}\tpoints={5}\tby=cure",
                "nightwarden_disguise_end", rec.PlayerId, rec.Name,
                from, back, rec.Points));
            return true;
        }

        /// <summary>Settle every record with a frozen rank whose holder is
        /// no longer a vampire, and save when any was settled.  Returns
        /// how many were.</summary>
        public int SettleCured()
        {
            var store = _host.Store;
            if (store == null) return 0;
            int cured = 0;
            // Only frozen records are visited; SettleCure skips those whose holder is still a
            // vampire or has no player record.
            foreach (var rec in store.Values.Where(r =>
                r != null && r.Disguise >= 0)
                .ToList())
            {
                if (SettleCure(rec)) cured++;
            }
            // Saves only when something changed.
            if (cured > 0) _host.SaveRegister();
            return cured;
        }

        /// <summary>Spend one feat.  Creates the record the first time a
        /// peer scores.  Returns the points added (0 = unscored).</summary>
        public int OnFeat(Feat67 feat)
        {
            // Player id 0 is treated as no player; FromJson rejects that id too.
            if (feat == null || feat.PlayerId == 0) return 0;
            var rules = _host.Rules;
            var store = _host.Store;
            if (rules == null || store == null) return 0;

            int add = rules.PointsFor(feat.Kind, feat.Count);
            // Checked before any lookup, so an unscored feat never creates a record.
            if (add <= 0) return 0;

            // A vampire earns no Nightwarden points.
            PlayerRecord player = _host.Player(feat.PlayerId);
            // Checked before the record is created, so a vampire's first feat leaves no record.
            if (player == null || player.IsVampire) return 0;

            NightwardenRecord67 rec;
            // A newly created record has nothing frozen, so the SettleCure that follows does
            // nothing for it.
            if (!store.TryGetValue(feat.PlayerId, out rec))
                store[feat.PlayerId] = rec = new NightwardenRecord67
                    { PlayerId = feat.PlayerId };
            // Let a due cure in before THIS feat raises the record.
            SettleCure(rec);
            // Prefer the character's current name.
            rec.Name = string.IsNullOrEmpty(player.Name)
                ? (feat.PlayerName ?? rec.Name)
                : player.Name;
            // Saturate so a huge total can never wrap negative.
            rec.Points = (int)Math.Min(1073741823L,
                (long)rec.Points + add);

            // The rank only ever rises here; it is not lowered when the points would read a lower
            // place.
            int newRank = rules.RankFor(rec.Points);
            if (newRank > rec.Rank)
            {
                int from = rec.Rank;
                rec.Rank = newRank;
                // One log line for the whole climb, however many places
                // it crosses.
                _host.Log(string.Format(CultureInfo.InvariantCulture,
                    "{0}\tplayer={1}\tname={2}\tfrom={3}\tto={4}\tpoints={5}\tby={6}",
                    "nightwarden_rank", rec.PlayerId, rec.Name, from, newRank,
                    rec.Points, feat.Kind));
                Reached(rec, from, newRank, "points");
            }
            // Saves on every scored feat, even without a rank change, because the points changed.
            _host.SaveRegister();
            return add;
        }

        /// <summary>Tell the holder the place reached and raise the
        /// rank-reached feat for every place from <paramref name="from"/>
        /// + 1 to <paramref name="to"/>.  Shared by the points climb and
        /// the admin set.</summary>
        private void Reached(NightwardenRecord67 rec, int from, int to,
            string detail)
        {
            // A PeerOf value of 0 skips the message, but the rank-reached feats are still raised.
            long peer = _host.PeerOf(rec.PlayerId);
            if (peer != 0)
                _host.Message(peer, VgLang.T("$vg_l67ranks_msg_reached",
                    RankRules67.NameToken(to), to, 12));
            // Every place passed, in order — one feat can climb several.
            for (int rank = Math.Max(1, from + 1); rank <= to; rank++)
                Feats67.Feats67.Raise(rec.PlayerId, rec.Name,
                    FeatKind67.RankReached, rank, detail);
        }

        public string TitleOf(long playerId)
        {
            var r = Get(playerId);
            if (r == null) return "";
            // A vampire sees the "former" wording with the live rank. A human whose freeze has not
            // been settled yet still sees the frozen rank.
            bool vampire = IsVampire(playerId);
            // A vampire's title reads the live rank; others the shown rank.
            int rank = vampire ? r.Rank
                : TitleDisguise87.ShownRank(r.Rank, r.Disguise);
            if (rank <= 0) return "";
            return VgLang.T(vampire ? "$vg_l67ranks_title_former"
                : "$vg_l67ranks_title",
                RankRules67.NameToken(rank), rank,
                12);
        }

        /// <summary>The peer's title as a list; empty when there is none.</summary>
        public IList<string> TitlesOf(long playerId)
        {
            string title = TitleOf(playerId);
            return title.Length == 0
                ? new string[0] : new string[] { title };
        }

        /// <summary>The public title for the peer, from the shown rank.
        /// Empty when none.</summary>
        public IList<string> PublicTitlesOf(long playerId)
        {
            // No vampire check is made here, so others never see the "former" wording, only the
            // shown rank.
            int rank = ShownRankOf(playerId);
            return rank < 1 ? new string[0]
                : new string[] { VgLang.T("$vg_l67ranks_title",
                    RankRules67.NameToken(rank), rank, 12) };
        }

        /// <summary>The rank tag shown beside the player's name.  Empty
        /// when the option is off or the shown rank is none.</summary>
        public string NameTagOf(long playerId)
        {
            var rules = _host.Rules;
            int rank = ShownRankOf(playerId);
            if (rules == null || !rules.NameTags || rank < 1) return "";
            return VgLang.T("$vg_l67ranks_tag",
                RankRules67.NameToken(rank));
        }

        /// <summary>The points held and the points the next place costs.</summary>
        public string StatusPoints(long playerId)
        {
            var rec = Get(playerId);
            var rules = _host.Rules;
            if (rec == null || rules == null) return "";
            // Rank 12 has no next place to name.
            if (rec.Rank >= 12)
                return VgLang.T("$vg_l67ranks_status_points_top", rec.Points);
            // The Max keeps the target above the points held. For example, rank 3 with 40 points,
            // under rules where Rank4 now costs 35, shows a target of 41.
            return VgLang.T("$vg_l67ranks_status_points", rec.Points,
                Math.Max(rules.ThresholdOf(rec.Rank + 1), rec.Points + 1),
                rec.Rank + 1);
        }

        public string AdminList()
        {
            var store = _host.Store;
            if (store == null) return "$vg_l67ranks_not_ready";
            // Records with rank 0 and no points are left out. The last two keys make the order
            // deterministic when rank, points and name tie.
            var sorted = store.Values.Where(r => r != null
                    && (r.Rank > 0 || r.Points > 0))
                .OrderByDescending(r => r.Rank)
                .ThenByDescending(r => r.Points)
                .ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.PlayerId).ToList();
            if (sorted.Count == 0) return "$vg_l67ranks_list_none";

            var lines = new List<string>();
            // The heading counts every listed record, not only the first MaxListLines.
            lines.Add(VgLang.T("$vg_l67ranks_list_head", sorted.Count));
            foreach (var rec in sorted.Take(MaxListLines))
            {
                string title = rec.Rank > 0
                    ? VgLang.T("$vg_l67ranks_title",
                        RankRules67.NameToken(rec.Rank), rec.Rank,
                        12)
                    : "$vg_l67ranks_rank_none";
                lines.Add(VgLang.T("$vg_l67ranks_list_line", rec.Name ?? "",
                    rec.PlayerId.ToString(CultureInfo.InvariantCulture), title,
                    rec.Points,
                    IsVampire(rec.PlayerId) ? "$vg_l67ranks_list_former" : ""));
            }
            if (sorted.Count > MaxListLines)
                lines.Add(VgLang.T("$vg_l67ranks_list_more",
                    sorted.Count - MaxListLines));
            return LangParts.Concat(lines.ToArray());
        }

        /// <summary>Set a named peer's rank directly.  Setting points to
        /// the threshold that BUYS the rank keeps the ladder honest:
        /// otherwise the next stake would recompute the place from the
        /// old point total and undo the admin's change.</summary>
        public string AdminSet(long playerId, string name, int rank,
            string adminName)
        {
            var store = _host.Store;
            var rules = _host.Rules;
            if (store == null || rules == null) return "$vg_l67ranks_not_ready";
            if (!RankRules67.ValidRank(rank))
                return VgLang.T("$vg_l67ranks_bad_rank", rank,
                    12);

            NightwardenRecord67 rec;
            // A new record is not stored until the change is applied, so the no-change check below
            // also requires the key to exist.
            if (!store.TryGetValue(playerId, out rec))
                rec = new NightwardenRecord67 { PlayerId = playerId };
            // An empty name keeps the stored one.
            if (!string.IsNullOrEmpty(name)) rec.Name = name;

            // The points are reset to exactly the threshold even when the rank stays the same. For
            // example, rank 5 with 110 points becomes 80 points, which is a change.
            int points = rules.ThresholdOf(rank);
            // A human keeps nothing frozen; a vampire keeps its frozen rank
            // when the rank does not change, and otherwise freezes the old
            // one if none is frozen yet.
            int disguise = !IsVampire(playerId)
                ? TitleDisguise87.NotFrozen
                : rank == rec.Rank
                    ? rec.Disguise
                    : TitleDisguise87.FreezeBeforeChange(true, rec.Rank,
                        rec.Disguise);

            // "No effective change" means Rank, Points AND Disguise.
            if (rec.Rank == rank && rec.Points == points
                && rec.Disguise == disguise && store.ContainsKey(playerId))
                return VgLang.T("$vg_l67ranks_set_same", rec.Name, rank);

            // The old rank is taken before it is overwritten, for the log line and Reached.
            int from = rec.Rank;
            rec.Disguise = disguise;
            rec.Rank = rank;
            rec.Points = points;
            store[playerId] = rec;
            _host.Log(string.Format(CultureInfo.InvariantCulture,
                "{0}\tplayer={1}\tname={2}\tfrom={3}\tto={4}\tpoints={5}\tby={6}",
                "nightwarden_admin", playerId, rec.Name, from, rank, points,
                adminName ?? ""));
            // Only a rise messages the holder and raises feats; lowering a rank is silent.
            if (rank > from) Reached(rec, from, rank, "admin");
            _host.SaveRegister();
            string title = rank > 0 ? VgLang.T("$vg_l67ranks_title",
                RankRules67.NameToken(rank), rank, 12)
                : "$vg_l67ranks_rank_none";
            return VgLang.T("$vg_l67ranks_set_ok", rec.Name, title, points);
        }
    }
}
