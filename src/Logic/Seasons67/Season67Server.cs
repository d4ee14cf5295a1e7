/*
 * Keeps the points of a running season and turns them into boards, announcements and titles. Feats
 * arrive through OnFeat, which credits a player's total, a per-source bucket and a per-clan
 * bucket. Rated feats with a non-empty clan also credit a season-wide clan tally. Tick accrues
 * seat-holding time, ends the season once its end time passes, and otherwise sends the daily
 * standing at most once per local date. End freezes the clan and player boards into an archive,
 * hands out podium and clan titles, and clears the current season. Every change to Store is
 * followed by Save, which writes the whole store as JSON through the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Seasons67
{
    /// <summary>
    ///     The server end of seasons: watch the feats go by, keep the points, open and close seasons, write the boards.
    /// </summary>
    public sealed class Season67Server : IViewerTitleSource88, ITitleSource67
    {
        /// <summary>
        /// Source of settings, player records, persistence, messages and logging; every side effect
        /// of this class goes through it.
        /// </summary>
        private readonly ISeasonHost67 _host;

        public Season67Server(ISeasonHost67 host, SeasonStore67 store)
        {
            _host = host;
            // Store is a readonly field assigned only here, so with the fallback it is never null
            // afterwards.
            Store = store ?? new SeasonStore67();
        }

        public readonly SeasonStore67 Store;

        /// <summary>
        /// Settings are read afresh on each access, so a change on the host applies from the next
        /// call; missing settings fall back to the defaults.
        /// </summary>
        private SeasonSettings67 S => _host.Settings ?? new SeasonSettings67();

        /// <summary>
        /// Start sets Current and End clears it, so this is the only running state.
        /// </summary>
        public bool Running => Store.Current != null;

        private void Save()
        {
            // The whole store is serialized each time, so callers save right after each change to
            // keep the stored copy in step.
            _host.SaveStore(Store.ToJson());
        }

        private string NameOf(long pid, string fallback)
        {
            var rec = _host.Record(pid);
            // The name falls back in order: record name, then the given fallback, then the id in
            // invariant digits (pid 42 with neither gives "42").
            if (string.IsNullOrEmpty(rec?.Name)) return string.IsNullOrEmpty(fallback) ? pid.ToString(CultureInfo.InvariantCulture) : fallback;
            return rec.Name;
        }

        /// <summary>A feat went by: if a season is running and the kind is rated, file it.</summary>
        public void OnFeat(Feat67 f)
        {
            var season = Store.Current;
            // Without a running season, feats are dropped rather than queued.
            if (season == null || f == null) return;
            var points = SeasonRules67.PointsFor(f, S.Points);
            // A kind rated zero or below is not filed at all, so it never creates a player entry.
            if (points <= 0) return;
            // The clan is taken from the player's record at the moment of the feat; an empty key
            // still goes into the player's ByClan but not into the season's clan tally.
            var clan = SeasonRules67.ClanKey(_host.Record(f.PlayerId));
            if (!season.Players.TryGetValue(f.PlayerId, out var p)) season.Players[f.PlayerId] = p = new SeasonPlayer67 { PlayerId = f.PlayerId };
            // The name is refreshed on every feat so that boards show the latest one.
            p.Name = NameOf(f.PlayerId, f.PlayerName);
            p.Total = Add(p.Total, points);
            var source = SeasonRules67.SourceKey(f.Kind);
            p.BySource[source] = Add(p.BySource.TryGetValue(source, out var sv) ? sv : 0, points);
            p.ByClan[clan] = Add(p.ByClan.TryGetValue(clan, out var cv) ? cv : 0, points);
            // Only players with a clan feed the season-wide clan board.
            if (clan.Length > 0) season.Clans[clan] = Add(season.Clans.TryGetValue(clan, out var gv) ? gv : 0, points);
            // The store is saved before the SeasonPoints feat is raised, so listeners see the
            // credit already on disk.
            Save();
            _host.Log(string.Format(CultureInfo.InvariantCulture, "season {0}: {1} ({2}) +{3} for {4} ({5}), total {6}", season.Number, p.Name, f.PlayerId, points, source, clan.Length > 0 ? clan : "no clan", p.Total));
            ZaltaVel.Logic.Feats67.Feats67.Raise(f.PlayerId, p.Name, FeatKind67.SeasonPoints, points, source, 0);
        }

        /// <summary>
        /// Widens to long and clamps at int.MaxValue: int.MaxValue - 5 plus 10 stays int.MaxValue
        /// instead of wrapping negative.
        /// </summary>
        private static int Add(int a, int b) => (int)Math.Min(int.MaxValue, (long)a + b);

        /// <summary>One world second passed: the daily standing, the seat hours, and the season's end.</summary>
        public void Tick(double dt, long nowUtc, DateTime localNow)
        {
            // Seat time accrues even when no season is running.
            TickSeats(dt);
            var season = Store.Current;
            if (season == null) return;
            // The end check comes before the daily message, so the last day ends the season
            // instead of announcing it; a null 'by' marks the end as timed.
            if (nowUtc >= season.EndUtc)
            {
                End(null, nowUtc);
                return;
            }
            if (!S.DailyMessage) return;
            var day = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The hour is clamped to 0..23, and the message goes out on the first tick at or after
            // it each local date. With hour 18, a tick at 17:59 is skipped and one at 18:00 sends;
            // later ticks that day find LastDaily equal to the date.
            if (localNow.Hour < Math.Max(0, Math.Min(23, S.DailyHour)) || season.LastDaily == day) return;
            // LastDaily is saved with the store, so the same date is not announced twice.
            season.LastDaily = day;
            Save();
            _host.MessageAll(Daily());
        }

        /// <summary>
        ///     A holder earns an hour per hour of being held, counted in world time.  It accumulates in seconds, because the tick is not
        ///     once an hour, and one tick counts at most a minute; what was accrued for someone who no longer holds a seat is dropped.
        /// </summary>
        private void TickSeats(double dt)
        {
            // Ticks with zero, negative or NaN time do nothing.
            if (dt <= 0 || double.IsNaN(dt)) return;
            var holders = _host.OnlineSeatHolders() ?? new long[0];
            // Accruals of anyone whose record has no seat id are discarded. ToList copies the keys
            // first, because removing while enumerating the dictionary would throw.
            foreach (var stale in Store.SeatSeconds.Keys.Where(id => string.IsNullOrEmpty(_host.Record(id)?.SeatId)).ToList()) Store.SeatSeconds.Remove(stale);
            // Distinct keeps a holder listed twice from earning double time in one tick.
            foreach (var holder in holders.Distinct())
            {
                if (holder == 0) continue;
                // Each tick adds at most 60 seconds. Because the kept remainder is below 3600, a
                // single tick completes at most one hour.
                var acc = (Store.SeatSeconds.TryGetValue(holder, out var v) ? v : 0d) + Math.Min(dt, 60d);
                var whole = (int)(acc / 3600d);
                // The remainder is kept: 3590 plus 30 gives 3620, whole is 1 and 20 seconds carry
                // over.
                Store.SeatSeconds[holder] = acc - whole * 3600d;
                if (whole <= 0) continue;
                // Saving only happens when an hour completes, so partial seconds between hours are
                // only in memory.
                Save();
                ZaltaVel.Logic.Feats67.Feats67.Raise(holder, NameOf(holder, ""), FeatKind67.SeatHour, whole, "seat", 0);
            }
        }

        public string Start(string by, long nowUtc, DateTime localNow)
        {
            // Only one season can run; a second start returns a notice instead of replacing it.
            if (Store.Current != null) return VgLang.T("$vg_l67seasons_start_running", Num(Store.Current.Number));
            // Length is clamped to 1..3650 days.
            var days = Math.Max(1, Math.Min(3650, S.LengthDays));
            // Numbers continue from LastNumber. The end is start plus days times 86400, so times
            // are in seconds: 56 days adds 4,838,400.
            var season = new SeasonData67 { Number = Store.LastNumber + 1, StartUtc = nowUtc, EndUtc = nowUtc + days * 86400L, StartedBy = by ?? "" };
            // A season that opens after today's message has already gone does not send it again today.
            if (localNow.Hour >= S.DailyHour) season.LastDaily = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Store.Current = season;
            // LastNumber advances at start, so Status and History can name the last number even
            // while nothing runs.
            Store.LastNumber = season.Number;
            Save();
            _host.Log(string.Format(CultureInfo.InvariantCulture, "season {0} started by {1}: {2} days, ends {3}", season.Number, by ?? "?", days, SeasonRules67.Date(season.EndUtc)));
            _host.MessageAll(VgLang.T("$vg_l67seasons_msg_started", Num(season.Number), Num(days)));
            return VgLang.T("$vg_l67seasons_start_ok", Num(season.Number), Num(days), SeasonRules67.Date(season.EndUtc));
        }

        public string End(string by, long nowUtc)
        {
            var season = Store.Current;
            // Returns the bare text key when nothing is running.
            if (season == null) return "$vg_l67seasons_end_none";
            var archive = new SeasonArchive67
            {
                Number = season.Number,
                StartUtc = season.StartUtc,
                EndUtc = by == null ? Math.Min(nowUtc, season.EndUtc) : nowUtc,
                EndedBy = by ?? "",
                Vampire = ClanBoard(season, SeasonRules67.VampireClanKeys),
                Race = ClanBoard(season, SeasonRules67.RaceClanKeys),
                Players = PlayerBoard(season, Math.Max(3, S.TopPlayers)),
            };
            var podium = new[] { "first", "second", "third" };
            // Podium places go to at most the first three rows; PlayerBoard only holds positive
            // totals, so a season with fewer scorers hands out fewer places.
            for (var i = 0; i < 3 && i < archive.Players.Count; i++)
            {
                // The key was written by PlayerBoard as invariant digits, and is parsed back to an
                // id here.
                var pid = long.Parse(archive.Players[i].Key, CultureInfo.InvariantCulture);
                archive.Titles.Add(new SeasonTitle67 { Season = season.Number, PlayerId = pid, Name = archive.Players[i].Name, Kind = podium[i] });
            }
            // Clan titles follow the podium, so Titles lists podium, then vampire clan, then race
            // clan.
            AddClanTitles(season, archive, archive.Vampire, "vclan");
            AddClanTitles(season, archive, archive.Race, "rclan");
            Store.Archive.Add(archive);
            // Current is cleared before the single save, so the archive and the stop are stored
            // together.
            Store.Current = null;
            Save();
            _host.Log(string.Format(CultureInfo.InvariantCulture, "season {0} ended ({1}): {2} title(s)", season.Number, by == null ? "time" : "by " + by, archive.Titles.Count));
            _host.MessageAll(VgLang.T("$vg_l67seasons_msg_ended", Num(season.Number), archive.Players.Count > 0 ? archive.Players[0].Name : "$vg_l67seasons_nobody", Leader(archive.Vampire), Leader(archive.Race)));
            // Each title is told to its holder, so a player with several titles gets several
            // messages.
            foreach (var t in archive.Titles) _host.Message(t.PlayerId, VgLang.T("$vg_l67seasons_msg_title", t.Text()));
            return VgLang.T("$vg_l67seasons_end_ok", Num(season.Number));
        }

        /// <summary>
        ///     The clan title: every player who earned points for a clan at the top of the board takes it, the best first.  Several
        ///     clans can tie at the top, and then each of them hands out its title.
        /// </summary>
        private static void AddClanTitles(SeasonData67 season, SeasonArchive67 archive, List<BoardRow67> board, string kind)
        {
            // No clan title is given when the board is empty or the best clan has no points.
            if (board.Count == 0 || board[0].Points <= 0) return;
            var top = board[0].Points;
            // All rows tied with the top score hand out titles. With A 50, B 50 and C 20,
            // contributors to A and to B are titled.
            foreach (var row in board.Where(r => r.Points == top))
                foreach (var p in season.Players.Values.OrderByDescending(x => x.ByClan.TryGetValue(row.Key, out var v) ? v : 0).ThenBy(x => x.PlayerId))
                    if (p.ByClan.TryGetValue(row.Key, out var v) && v > 0) archive.Titles.Add(new SeasonTitle67 { Season = season.Number, PlayerId = p.PlayerId, Name = p.Name, Kind = kind, Clan = row.Key });
        }

        /// <summary>
        /// Ties go to the first row, which ClanBoard leaves in key-array order.
        /// </summary>
        private static string Leader(List<BoardRow67> board) => board.Count > 0 && board[0].Points > 0 ? SeasonRules67.ClanDisplay(board[0].Key) : "$vg_l67seasons_nobody";

        /// <summary>Every known clan, even the ones with nothing in the world yet — a board always names both.</summary>
        public static List<BoardRow67> ClanBoard(SeasonData67 season, string[] keys)
        {
            var rows = new List<BoardRow67>();
            // Every key gets a row, even with no points; a null season yields all zeros.
            for (var i = 0; i < keys.Length; i++) rows.Add(new BoardRow67 { Key = keys[i], Name = SeasonRules67.ClanDisplay(keys[i]), Points = season != null && season.Clans.TryGetValue(keys[i], out var v) ? v : 0 });
            // Sorting by points and then by original index keeps tied clans in the order of the
            // key array.
            return rows.Select((r, i) => new { r, i }).OrderByDescending(x => x.r.Points).ThenBy(x => x.i).Select(x => x.r).ToList();
        }

        /// <summary>The top players, most valuable first; a man with nothing has no row at all rather than a row of zero.</summary>
        public static List<BoardRow67> PlayerBoard(SeasonData67 season, int top)
        {
            if (season == null) return new List<BoardRow67>();
            // Zero totals are dropped, ties fall back to id, and at least one row is allowed even
            // if top is zero or negative.
            return season.Players.Values.Where(p => p.Total > 0).OrderByDescending(p => p.Total).ThenBy(p => p.PlayerId).Take(Math.Max(1, top))
                .Select(p => new BoardRow67 { Key = p.PlayerId.ToString(CultureInfo.InvariantCulture), Name = p.Name, Points = p.Total }).ToList();
        }

        private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

        private IEnumerable<string> BoardLines(List<BoardRow67> rows, string head, bool players, Func<long, string> titleOf = null)
        {
            yield return head;
            // && binds tighter than ||. Clan boards with all zeros still list their rows, but a
            // player board without positive points shows only the none line.
            if (rows.Count == 0 || rows.All(r => r.Points <= 0) && players) { yield return "$vg_l67seasons_row_none"; yield break; }
            for (var i = 0; i < rows.Count; i++)
            {
                var name = players ? rows[i].Name : SeasonRules67.ClanDisplay(rows[i].Key);
                // A title is looked up only for player rows whose key parses as an id and when a
                // title function was given.
                var title = players && titleOf != null && long.TryParse(rows[i].Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) ? titleOf(pid) : null;
                if (!string.IsNullOrEmpty(title)) name = VgLang.T("$vg_l67seasons_name_titled", name, title);
                yield return VgLang.T("$vg_l67seasons_row", Num(i + 1), name, Num(rows[i].Points));
            }
        }

        private IEnumerable<string> Boards(SeasonData67 c, Func<long, string> titleOf = null)
        {
            foreach (var l in BoardLines(ClanBoard(c, SeasonRules67.VampireClanKeys), "$vg_l67seasons_board_vampire", false)) yield return l;
            foreach (var l in BoardLines(ClanBoard(c, SeasonRules67.RaceClanKeys), "$vg_l67seasons_board_race", false)) yield return l;
            // The player board uses TopPlayers as set, unlike the archive's minimum of three.
            foreach (var l in BoardLines(PlayerBoard(c, S.TopPlayers), "$vg_l67seasons_board_players", true, titleOf)) yield return l;
        }

        private string Head(SeasonData67 c, long nowUtc)
        {
            // Left splits the time until the end into whole days and hours for the header.
            SeasonRules67.Left(nowUtc, c.EndUtc, out var days, out var hours);
            return VgLang.T("$vg_l67seasons_status_head", Num(c.Number), SeasonRules67.Date(c.StartUtc), SeasonRules67.Date(c.EndUtc), VgLang.T("$vg_l67seasons_time_left", Num(days), Num(hours)));
        }

        /// <summary>The daily standing: the three people on top and the two clans.  Empty when there is no season.</summary>
        public string Daily()
        {
            var c = Store.Current;
            if (c == null) return "";
            // The daily message always names the top three, whatever TopPlayers says.
            var top = PlayerBoard(c, 3);
            var who = top.Count == 0 ? "$vg_l67seasons_nobody" : VgLang.Join(", ", top.Select(r => VgLang.T("$vg_l67seasons_name_points", r.Name, Num(r.Points))));
            return VgLang.T("$vg_l67seasons_msg_daily", Num(c.Number), who, Leader(ClanBoard(c, SeasonRules67.VampireClanKeys)), Leader(ClanBoard(c, SeasonRules67.RaceClanKeys)));
        }

        public string Status(long nowUtc)
        {
            var c = Store.Current;
            // A status without a season tells "none since season N" apart from "never started".
            if (c == null) return Store.LastNumber > 0 ? VgLang.T("$vg_l67seasons_status_none", Num(Store.LastNumber)) : "$vg_l67seasons_status_never";
            return VgLang.Join("\n", new[] { Head(c, nowUtc) }.Concat(Boards(c)));
        }

        /// <summary>One man's own line and his breakdown by source and by clan.</summary>
        public string PointsOfPlayer(long pid, string name)
        {
            var c = Store.Current;
            if (c == null) return Store.LastNumber > 0 ? VgLang.T("$vg_l67seasons_status_none", Num(Store.LastNumber)) : "$vg_l67seasons_status_never";
            // A player without points has no entry; the line then shows zero and no breakdown.
            c.Players.TryGetValue(pid, out var me);
            // A passed name wins over the stored one, and the clan is read from the current record
            // rather than from season data.
            var lines = new List<string> { VgLang.T("$vg_l67seasons_points_player", name ?? me?.Name ?? "", Num(me?.Total ?? 0), SeasonRules67.ClanDisplay(SeasonRules67.ClanKey(_host.Record(pid)))) };
            if (me != null)
            {
                // Sources are walked in their fixed order, so the breakdown reads the same each
                // time; empty buckets are skipped.
                foreach (var kind in SeasonRules67.Sources)
                    if (me.BySource.TryGetValue(SeasonRules67.SourceKey(kind), out var sv) && sv > 0) lines.Add(VgLang.T("$vg_l67seasons_points_line", SeasonRules67.SourceToken(SeasonRules67.SourceKey(kind)), Num(sv)));
                // Clans are listed by points, then by ordinal key, for a stable order.
                foreach (var kv in me.ByClan.Where(x => x.Value > 0).OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)) lines.Add(VgLang.T("$vg_l67seasons_points_for", SeasonRules67.ClanDisplay(kv.Key), Num(kv.Value)));
            }
            return VgLang.Join("\n", lines);
        }

        /// <summary>One clan's own score and its most valuable men in this season.</summary>
        public string PointsOfClan(string key)
        {
            var c = Store.Current;
            if (c == null) return Store.LastNumber > 0 ? VgLang.T("$vg_l67seasons_status_none", Num(Store.LastNumber)) : "$vg_l67seasons_status_never";
            var lines = new List<string> { VgLang.T("$vg_l67seasons_points_clan", SeasonRules67.ClanDisplay(key), Num(c.Clans.TryGetValue(key, out var cv) ? cv : 0)) };
            // Lists at most ten contributors to the clan, best first, ties by id.
            foreach (var p in c.Players.Values.Where(x => x.ByClan.TryGetValue(key, out var v) && v > 0).OrderByDescending(x => x.ByClan[key]).ThenBy(x => x.PlayerId).Take(10))
                lines.Add(VgLang.T("$vg_l67seasons_points_line", p.Name, Num(p.ByClan[key])));
            return VgLang.Join("\n", lines);
        }

        public string History()
        {
            if (Store.Archive.Count == 0) return "$vg_l67seasons_history_none";
            var lines = new List<string>();
            // Newest season first.
            foreach (var a in Store.Archive.OrderByDescending(x => x.Number))
            {
                lines.Add(VgLang.T("$vg_l67seasons_history_season", Num(a.Number), SeasonRules67.Date(a.StartUtc), SeasonRules67.Date(a.EndUtc), string.IsNullOrEmpty(a.EndedBy) ? "$vg_l67seasons_ended_time" : VgLang.T("$vg_l67seasons_ended_admin", a.EndedBy)));
                lines.AddRange(BoardLines(a.Vampire, "$vg_l67seasons_board_vampire", false));
                lines.AddRange(BoardLines(a.Race, "$vg_l67seasons_board_race", false));
                lines.AddRange(BoardLines(a.Players, "$vg_l67seasons_board_players", true));
                // Titles of a season follow their Order value, then player id.
                foreach (var t in a.Titles.OrderBy(x => x.Order).ThenBy(x => x.PlayerId)) lines.Add(VgLang.T("$vg_l67seasons_history_title", t.Name, t.Text()));
            }
            return VgLang.Join("\n", lines);
        }

        /// <summary>The tab's body: the standing, your own points, and every title you hold.</summary>
        public List<string> Sheet(long readerId, long nowUtc)
        {
            var l = new List<string>();
            var vampireReader = _host.Record(readerId)?.IsVampire ?? false;
            // Whether a title of another player is visible depends on the reader being a vampire;
            // only the first public one is shown beside a name.
            Func<long, string> displayTitle = pid => Titles67.PublicTitles(pid, Titles67.SeesVampireTitles(vampireReader, readerId, pid)).FirstOrDefault();
            var c = Store.Current;
            if (c != null)
            {
                l.Add(VgLang.T("$vg_l67seasons_ui_title", Num(c.Number)));
                SeasonRules67.Left(nowUtc, c.EndUtc, out var days, out var hours);
                l.Add(VgLang.T("$vg_l67seasons_ui_left", Num(days), Num(hours)));
                l.Add("");
                foreach (var line in Boards(c, displayTitle)) l.Add(line);
                l.Add("");
                c.Players.TryGetValue(readerId, out var me);
                var clan = SeasonRules67.ClanDisplay(SeasonRules67.ClanKey(_host.Record(readerId)));
                // The reader's clan is shown even without points.
                l.Add(me != null && me.Total > 0 ? VgLang.T("$vg_l67seasons_ui_yours", Num(me.Total), clan) : VgLang.T("$vg_l67seasons_ui_yours_none", clan));
                if (me != null)
                    foreach (var kind in SeasonRules67.Sources)
                        if (me.BySource.TryGetValue(SeasonRules67.SourceKey(kind), out var sv) && sv > 0) l.Add(VgLang.T("$vg_l67seasons_points_line", SeasonRules67.SourceToken(SeasonRules67.SourceKey(kind)), Num(sv)));
            }
            else
            {
                l.Add("$vg_l67seasons_ui_title_none");
                l.Add("$vg_l67seasons_ui_none");
                // With no season running, the tab shows the highest-numbered archive, if any.
                var last = Store.Archive.OrderByDescending(a => a.Number).FirstOrDefault();
                if (last != null)
                {
                    l.Add("");
                    l.Add(VgLang.T("$vg_l67seasons_ui_last", Num(last.Number)));
                    l.AddRange(BoardLines(last.Vampire, "$vg_l67seasons_board_vampire", false));
                    l.AddRange(BoardLines(last.Race, "$vg_l67seasons_board_race", false));
                    l.AddRange(BoardLines(last.Players, "$vg_l67seasons_board_players", true, displayTitle));
                }
            }
            // The reader's own titles are listed in full, without the visibility filter used for
            // others.
            var mine = Titles67.AllTitles(readerId);
            if (mine.Count > 0)
            {
                l.Add("");
                l.Add("$vg_l67seasons_ui_titles");
                foreach (var t in mine) l.Add(VgLang.T("$vg_l67seasons_title_line", t));
            }
            return l;
        }

        private IEnumerable<SeasonTitle67> TitlesOfPlayer(long playerId, bool vampireViewer = true)
        {
            // Newest season first and then Order. For a mortal viewer, vampire-only titles are
            // left out.
            return Store.AllTitles.Where(t => t.PlayerId == playerId && (vampireViewer || !t.VampireOnly)).OrderByDescending(t => t.Season).ThenBy(t => t.Order);
        }

        /// <inheritdoc />
        public IList<string> TitlesOf(long playerId) => TitlesOfPlayer(playerId).Select(t => t.Text()).ToList();

        /// <summary>The plate a man carries above his name, or nothing when names plates are off or he holds no title.</summary>
        public string NameTagOf(long playerId) => NameTagFor(playerId, true);

        /// <summary>
        ///     A viewer-dependent set of titles (hides vampire ones a mortal cannot see).
        /// </summary>
        public IList<string> TitlesFor(long playerId, bool vampireViewer) => TitlesOfPlayer(playerId, vampireViewer).Select(t => t.Text()).ToList();

        /// <summary>
        ///     A viewer-dependent name tag (hides vampire titles).
        /// </summary>
        public string NameTagFor(long playerId, bool vampireViewer)
        {
            // With plates turned off, nobody carries a tag.
            if (!S.NameTags) return "";
            var first = TitlesOfPlayer(playerId, vampireViewer).FirstOrDefault();
            // The plate comes from the newest title the viewer may see.
            return first != null ? first.Tag() : "";
        }
    }
}
