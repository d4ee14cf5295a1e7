/*
 * Runs the server side of nightwarden ranks, race locks, saga sheets and seasons for the partial
 * VgServer class. Game events reach Feats67 through RaiseFeat67 and the feat helpers, and the
 * listener installed by Install67Seasons forwards each feat to the season engine. Tick67Ranks
 * settles driven-off credits and then pushes per-peer name tags, re-sending a peer's tags only
 * when their signature changes. The season engine is loaded lazily for each world from a JSON file
 * next to _path and is written back through a temp file by Reset67Seasons. State shared across
 * calls lives in _drivenOff67, _tagSignatures88, LastRevert81, SagaLimiter77 and the cached
 * _season67 with its world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Gift77;
using ZaltaVel.Logic.Quests67;
using ZaltaVel.Logic.Race81;
using ZaltaVel.Logic.Ranks67;
using ZaltaVel.Logic.Saga76;
using ZaltaVel.Logic.Seasons67;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Unlocks61;
using ZaltaVel.Game.Board67;
using ZaltaVel.Game.Ranks67;
using ZaltaVel.Game.Rov;
using ZaltaVel.Game.Saga76;
using ZaltaVel.Game.Seasons67;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Clearing _tagSignatures88 means the next SendTags67 finds no stored signature for any
        /// peer and sends every peer its full tag set.
        /// </summary>
        internal static void Reset67Ranks()
        {
            _drivenOff67.Clear();
            _tagSignatures88.Clear();
            NameTags67Client.Clear();
        }

        private static void OnFeat67Ranks(Feat67 feat)
        {
            // Only the server scores feats, and only once the register is loaded; clients and a
            // server that is not ready ignore them.
            if (_register == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _ranks67.OnFeat(feat);
        }

        /// <summary>
        /// Cured players are settled first, then driven-off credits are handed out, and tags are
        /// pushed last so that they show this tick's changes.
        /// </summary>
        private static void Tick67Ranks()
        {
            if (_register == null) return;
            _ranks67.SettleCured();
            var rules = Ranks67.Config67Ranks.Rules;
            double now = Time.realtimeSinceStartupAsDouble;
            // The tracker is given WhereVampire67 so that it can ask where each tracked vampire is
            // now and whether they can still act.
            foreach (Logic.Ranks67.DrivenOffCredit67 c in _drivenOff67.Tick(now, rules, WhereVampire67))
            {
                // The record may be missing; the log line below then falls back to the vampire's
                // numeric id.
                PlayerRecord rec = _register.Get(c.Vampire);
                foreach (long hid in c.Hunters)
                {
                    PlayerRecord? h = _register.Get(hid);
                    if (h == null || h.IsVampire) continue;              // the credit goes only to a hunter
                    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\thunter={2}\tname={3}\tvampire={4}\tplace={5}",
                        DateTime.UtcNow, "nightwarden_driven_off", hid, h.Name, c.Vampire, c.Place));
                    // Each qualifying hunter gets one RevealedDrivenOff feat, with the place
                    // rendered as an invariant string for the detail and the vampire as the other
                    // player.
                    Logic.Feats67.Feats67.Raise(hid, h.Name, Logic.Feats67.FeatKind67.RevealedDrivenOff, 1, c.Place.ToString(CultureInfo.InvariantCulture), c.Vampire);
                }
                Plugin.Log.LogInfo($"Nightwarden: {rec?.Name ?? c.Vampire.ToString(CultureInfo.InvariantCulture)} was driven off from a settlement by {c.Hunters.Count} hunter(s).");
            }
            SendTags67(force: false);
        }

        /// <summary>
        /// An offline player, or one without a ZDO, yields the default value, which leaves Online
        /// false. Helpless is true when health is at or below 0, when Helpless() says so, or when
        /// the record is missing or no longer marks a vampire.
        /// </summary>
        private static Logic.Ranks67.VampireNow67 WhereVampire67(long playerId)
        {
            OnlinePlayer? o = FindOnlineByPlayerId(playerId);
            if (o?.Zdo == null) return default;
            Vector3 p = o.Zdo.GetPosition();
            bool dead = o.Zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
            // The `!= true` test makes an unknown record count as helpless, not as an active
            // vampire.
            return new Logic.Ranks67.VampireNow67 { Online = true, Helpless = dead || Helpless(playerId) || Register?.Get(playerId)?.IsVampire != true, X = p.x, Z = p.z };
        }

        /// <summary>
        /// Two tag maps are built: "without" from the vampire-viewer titles and "withOut" from the
        /// others. Their signatures are computed once. Each peer gets whatever ForRecipient picks,
        /// and a peer is sent a packet only when its signature differs from the last one sent,
        /// unless force is set.
        /// </summary>
        private static void SendTags67(bool force)
        {
            var ids = _online.Select(o => o.PlayerId).ToList();
            var without = NameTags67.Build(ids, id => Logic.Feats67.Titles67.PublicNameTags(id, vampireViewer: true));
            var withOut = NameTags67.Build(ids, id => Logic.Feats67.Titles67.PublicNameTags(id, vampireViewer: false));
            string sigWithout = NameTags67.Signature(ids, without);
            string sigWithOut = NameTags67.Signature(ids, withOut);
            HashSet<long> peers = new HashSet<long>();
            foreach (OnlinePlayer o in _online)
            {
                // A uid of 0 has no peer to send to. The HashSet also makes sure a peer listed
                // twice in _online is handled once.
                if (o.Uid == 0 || !peers.Add(o.Uid)) continue;           // each peer once
                SortedDictionary<long, List<string>> mine = NameTags67.ForRecipient(without, withOut, o.PlayerId, Register?.Get(o.PlayerId)?.IsVampire == true);
                // ForRecipient may hand back one of the shared maps; a reference check then reuses
                // its precomputed signature, and only a custom map is signed again.
                string sig = ReferenceEquals(mine, without) ? sigWithout
                           : ReferenceEquals(mine, withOut) ? sigWithOut
                           : NameTags67.Signature(ids, mine);
                if (!force && _tagSignatures88.TryGetValue(o.Uid, out string? last) && last == sig) continue;
                // The signature is stored before the send, so an unchanged map is not resent on
                // the next tick.
                _tagSignatures88[o.Uid] = sig;
                // The packet holds the entry count, then for each player id the number of lines
                // and each line; the reader has to consume them in this order.
                ZPackage pkg = new ZPackage();
                pkg.Write(mine.Count);
                foreach (KeyValuePair<long, List<string>> kv in mine)
                {
                    pkg.Write(kv.Key);
                    pkg.Write(kv.Value.Count);
                    foreach (string line in kv.Value) pkg.Write(line);
                }
                VgNet.ToPeer(o.Uid, "VG_Ranks67_Tags", pkg);
            }
            // Signatures of peers that are no longer online are dropped. ToList copies the keys
            // first, because removing entries while enumerating Keys would throw.
            foreach (long gone in _tagSignatures88.Keys.Where(k => !peers.Contains(k)).ToList()) _tagSignatures88.Remove(gone);
        }

        /// <summary>
        /// Returns "" for a null player or when there is nothing to show. Otherwise it builds a
        /// titles header, one line per title, then the rank points line if that is non-empty, and
        /// joins them with LangParts.Concat.
        /// </summary>
        private static string StatusTitles67(PlayerRecord? me)
        {
            if (me == null) return "";
            var lines = new List<string>();
            IList<string> titles;
            // If looking up titles throws, the player is shown as having no titles, so the status
            // text still renders.
            try { titles = Logic.Feats67.Titles67.AllTitles(me.PlayerId); }
            catch { titles = Array.Empty<string>(); }
            if (titles.Count > 0)
            {
                lines.Add("$vg_l67ranks_status_titles");
                foreach (string title in titles) lines.Add(VgLang.T("$vg_l67ranks_status_title_line", title));
            }
            string rank = _ranks67.StatusPoints(me.PlayerId);
            if (rank.Length > 0) lines.Add(rank);
            return lines.Count == 0 ? "" : LangParts.Concat(lines.ToArray());
        }

        private static void OnRankHit67(long sender, ZPackage pkg)
        {
            // The vampire id is read from the packet before any check, so the packet is consumed
            // even when the report is then ignored.
            long vampire = pkg.ReadLong();
            if (_register == null || !SettlementsModule43On67()) return;
            if (!AllowReport(sender, "r67-hit")) return;
            OnlinePlayer? hunter = FindOnlineBySender(sender);
            PlayerRecord? hunterRec = hunter == null ? null : _register.Get(hunter.PlayerId);
            OnlinePlayer? target = FindOnlineByPlayerId(vampire);
            PlayerRecord? targetRec = target == null ? null : _register.Get(vampire);
            // When either player has no ZDO the distance is NaN, and AcceptHit receives that in
            // place of a real range.
            float distance = hunter?.Zdo != null && target?.Zdo != null
                ? Vector3.Distance(hunter.Zdo.GetPosition(), target.Zdo.GetPosition()) : float.NaN;
            long heart = 0; Vector3 pos = Vector3.zero;
            // A heart key is recorded only when the reporting player's record is a vampire, a
            // nearest heart exists, that heart is revealed to them, and it lies within 48 flat
            // units. For example, a revealed heart 30 units away gives its key, while one 50 units
            // away leaves heart at 0.
            if (hunter?.Zdo != null && hunterRec != null && hunterRec.IsVampire)
            {
                ZDO? h = NearestHeart43(hunter.Zdo.GetPosition());
                if (h != null)
                {
                    pos = h.GetPosition();
                    long key = SettlerRules43b.HeartKey(pos.x, pos.z);
                    if (_register.IsRevealedTo(hunterRec.PlayerId, key)
                        && SettlementServer43.Flat(hunter.Zdo.GetPosition().x, hunter.Zdo.GetPosition().z, pos.x, pos.z) <= 48f)
                        heart = key;
                }
            }
            RankRules67 rules = Config67Ranks.Rules;
            // AcceptHit gets every precondition at once. Nothing is tracked unless it accepts the
            // hit.
            if (!DrivenOff67.AcceptHit(hunter != null, hunterRec?.IsVampire == true, hunter?.PlayerId ?? 0, vampire, target != null,
                                   targetRec != null && !targetRec.IsVampire, distance, rules.HitRange, heart != 0)) return;
            // With no heart, the position passed is (0,0) from Vector3.zero.
            _drivenOff67.OnHit(Time.realtimeSinceStartupAsDouble, hunterRec!.PlayerId, vampire, heart, pos.x, pos.z);
        }

        private static bool SettlementsModule43On67()
        {
            // If reading Active throws, the settlements module is treated as off.
            try { return Settlements.SettlementsModule43.Active; } catch { return false; }
        }

        private static string? RunCommand67Ranks(OnlinePlayer self, string sub, string[] a)
        {
            // Returning null lets other command handlers try subcommands other than "rank".
            if (sub != "rank") return null;
            if (_register == null) return "$vg_cmd_server_not_ready";
            string? err = RankCommand67.Split(a, NameUsage, out bool all, out string[] args);
            if (err != null) return err;
            // When Split does not set `all`, the command only lists ranks.
            if (!all) return _ranks67.AdminList();
            err = Target(args, RankCommand67.SetSpec, VgLang.T("$vg_l67ranks_usage", NameUsage, SagaMax4),
                          out PlayerRecord? target, out string[] rest);
            if (err != null) return err;
            // The value after the target must be an invariant integer; anything else returns the
            // usage text.
            if (rest.Length < 1 || !int.TryParse(rest[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted))
                return VgLang.T("$vg_l67ranks_usage", NameUsage, SagaMax4);
            // The online list is refreshed before the rank is set, so the tag push that follows
            // reaches the players connected now.
            _online = CollectOnline();
            string line = _ranks67.AdminSet(target!.PlayerId, target.Name, wanted, self?.Name);
            SendTags67(force: false);
            return line;
        }

        internal static void RegisterRpcs81Race(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_L81RaceAsk", OnAsk81Race);
            VgNet.Client(rpc, "VG_L81RaceLocks", Rov.RovPicker81Game.OnLocks);
        }

        internal static void Reset81Race()
        {
            LastRevert81.Clear();
        }

        /// <summary>
        /// Lock requests are rate-limited per sender before the player is resolved.
        /// </summary>
        private static void OnAsk81Race(long sender, ZPackage pkg)
        {
            if (!AllowReport(sender, "r81-ask")) return;
            if (!Ready(sender, out OnlinePlayer? me, out _)) return;
            SendRaceLocks81(me);
        }

        private static Logic.Spawn60.Spawn60Offer? RaceOffer81(long playerId, string? platform)
        {
            // A null platform is passed on as "".
            return Spawn60Engine()?.OfferFor(playerId, platform ?? "", "first");
        }

        private static void SendRaceLocks81(OnlinePlayer? o)
        {
            // Players without an id, or without an offer from the spawn engine, get nothing.
            if (o == null || o.PlayerId == 0) return;
            Logic.Spawn60.Spawn60Offer? offer = RaceOffer81(o.PlayerId, o.PlatformId);
            if (offer == null) return;
            // The client receives the serialized offer together with the extra races allowed by
            // the current config.
            VgNet.ToPeer(o.Uid, "VG_L81RaceLocks", VgNet.Pkg(offer.Serialize(), RovPicker81.ExtraAllowed(VgConfig24D.Allowed())));
        }

        /// <summary>
        /// Resends locks to the online player whose id matches, or to every player whose unlock key
        /// matches unlockKey. With playerId 0 and a null key nobody matches. Failures are logged
        /// and not thrown to the caller.
        /// </summary>
        internal static void PushRaceLocks81(string? unlockKey, long playerId)
        {
            try
            {
                foreach (OnlinePlayer o in _online)
                {
                    if (o == null || o.PlayerId == 0) continue;
                    if ((playerId != 0 && o.PlayerId == playerId)
                        || (unlockKey != null && UnlockRules61.KeyOf(o.PlatformId, o.PlayerId) == unlockKey))
                        SendRaceLocks81(o);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Race picker: the new race locks were not sent: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false to let the stored race stand, and true when the server acted on it. The
        /// sender must be online as the same player id. RovPicker81.Backstop rules from the locks,
        /// whether a race assignment is in progress, the spawn store's race, and a cooldown since
        /// the last revert.
        /// </summary>
        internal static bool RaceBackstop81(long sender, long playerId, string? name, string? storedRace)
        {
            OnlinePlayer? me;
            try { me = FindOnlineBySender(sender); }
            catch { me = null; }
            if (me == null || me.PlayerId != playerId) return false;
            Logic.Spawn60.Spawn60Offer? offer = RaceOffer81(playerId, me.PlatformId);
            if (offer == null) return false;
            RaceLocks81 locks = RaceLocks81.FromOffer(offer, VgConfig24D.Allowed());
            string? stored = null;
            try { stored = Spawn60Engine()?.Store.Get(playerId)?.Race; }
            catch { }
            double now = Time.realtimeSinceStartupAsDouble;
            // A player never reverted gets negative infinity as the last time, so Cooling is
            // evaluated against no earlier revert.
            bool cooling = RovPicker81.Cooling(LastRevert81.TryGetValue(playerId, out double last) ? last : double.NegativeInfinity, now);
            Backstop81 verdict = RovPicker81.Backstop(storedRace, true, locks, Rov.RovModule.AssigningRace(sender), stored, cooling);
            if (verdict == Backstop81.Keep) return false;
            // Tabs and newlines in the name are replaced so that the tab-separated log fields stay
            // intact.
            string who = (name ?? "").Replace('\t', ' ').Replace('\n', ' ');
            string line = string.Format(CultureInfo.InvariantCulture, "{0}\tplayer={1}({2})\trace={3}\t{4}",
                "race_locked_revert", who, playerId, storedRace,
                verdict == Backstop81.Revert ? "set back to Human" : "held (set back moments ago)");
            Plugin.Log.LogWarning("Race picker backstop: " + line.Replace('\t', ' ') + " (a locked race got past the client's checks).");
            try { LogForModules(line); }
            catch { }
            // Hold only logs; the race was already set back moments ago, so nothing is sent again.
            if (verdict == Backstop81.Hold) return true;
            // The revert time is stored before the messages go out, so a repeat report shortly
            // after falls within the cooling window.
            LastRevert81[playerId] = now;
            VgNet.ToPeer(sender, "VG_RaceSet", VgNet.Pkg("Human"));
            VgNet.ToPeer(sender, "VG_Message", VgNet.Pkg(VgLang.T("$vg_l81race_reverted", RovPicker81.RaceName(storedRace))));
            SendRaceLocks81(me);
            return true;
        }

        internal static void RegisterRpcs76Saga(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_Saga76_Ask", OnSagaAsk76);
            VgNet.Client(rpc, "VG_Saga76_Sheet", Saga76.SagaClient76.OnSheet);
        }

        internal static bool AllowSaga77(long playerId)
        {
            // The limiter is keyed by SagaRefresh77.LimitKey for the player, so refresh requests
            // are limited per player.
            return SagaLimiter77.Allow(Logic.Gift77.SagaRefresh77.LimitKey(playerId), Time.realtimeSinceStartupAsDouble);
        }

        internal static void ResetSaga77()
        {
            SagaLimiter77.Clear();
        }

        private static void OnSagaAsk76(long sender, ZPackage pkg)
        {
            // Requests from players who are not ready, or who are over the saga limit, are dropped
            // silently.
            if (!Ready(sender, out OnlinePlayer? me, out _) || !AllowSaga77(me!.PlayerId)) return;
            // The sheet describes SubjectOf's player, which is what the part builders below
            // receive.
            long subject = MySaga76.SubjectOf(me.PlayerId);
            SagaFacts76 facts = MySaga76.Gather(_register!.Data, subject);
            // Each part has its own try block, so one failing part is logged at debug level and
            // the sheet is still sent with the rest.
            try { SagaRank76(facts, subject); }
            catch (Exception e) { Plugin.Log.LogDebug("Saga: rank part skipped: " + e.Message); }
            try { SagaSeason76(facts, subject); }
            catch (Exception e) { Plugin.Log.LogDebug("Saga: season part skipped: " + e.Message); }
            try { SagaUnlocks76(facts, subject, me.PlatformId); }
            catch (Exception e) { Plugin.Log.LogDebug("Saga: unlock part skipped: " + e.Message); }
            try { SagaQuests76(facts, subject); }
            catch (Exception e) { Plugin.Log.LogDebug("Saga: starter task part skipped: " + e.Message); }
            VgNet.ToPeer(me.Uid, "VG_Saga76_Sheet", VgNet.Pkg(MySaga76.ToJson(MySaga76.Build(facts))));
        }

        /// <summary>
        /// Leaves the rank facts unset for a player with no nightwarden record.
        /// </summary>
        private static void SagaRank76(SagaFacts76 f, long pid)
        {
            NightwardenRecord67? rec = _ranks67.Get(pid);
            if (rec == null) return;
            f.Rank = rec.Rank;
            f.RankTitle = _ranks67.TitleOf(pid) ?? "";
            f.RankPoints = rec.Points;
            RankRules67? rules = Config67Ranks.Rules;
            // RankNextAt is 0 with no rules or at SagaMax4. Otherwise it is the next threshold,
            // raised to at least points+1. For example, rank 2 with 120 points and a threshold of
            // 100 for rank 3 gives 121.
            f.RankNextAt = rules == null || rec.Rank >= SagaMax4 ? 0 : Math.Max(rules.ThresholdOf(rec.Rank + 1), rec.Points + 1);
        }

        private static void SagaSeason76(SagaFacts76 f, long pid)
        {
            SeasonData67? season = Season67Engine()?.Store?.Current;
            if (season != null)
            {
                f.SeasonRunning = true;
                f.SeasonNumber = season.Number;
                // A player absent from the running season shows 0 points.
                f.SeasonPoints = season.Players.TryGetValue(pid, out SeasonPlayer67? sp) && sp != null ? sp.Total : 0;
            }
            // Titles are gathered even when no season is running, and empty titles are skipped.
            foreach (string title in Logic.Feats67.Titles67.AllTitles(pid))
            {
                if (!string.IsNullOrEmpty(title)) f.Titles.Add(title);
            }
        }

        private static void SagaUnlocks76(SagaFacts76 f, long pid, string? platform)
        {
            Unlocks61Server? unlocks = Unlocks61Engine();
            // A missing or disabled unlock engine leaves UnlocksOn false and the list empty.
            if (unlocks == null || !unlocks.Enabled) return;
            f.UnlocksOn = true;
            // Only lockable races that RaceHide82 shows under the allowed config are listed.
            foreach (string race in RaceHide82.Shown(UnlockRules61.LockableRaces, VgConfig24D.Allowed()))
            {
                f.Unlocks.Add(new SagaUnlock76
                {
                    RaceToken = Unlocks61Server.RaceToken(race),
                    LockedLine = unlocks.IsUnlocked(platform, pid, race) ? "" : unlocks.LockedLine(platform, pid, race) ?? ""
                });
            }
        }

        private static void SagaQuests76(SagaFacts76 f, long pid)
        {
            QuestState67? state = Quests67Engine()?.StateFor(pid);
            // Quest facts are set only when the player has a starter task.
            if (state == null || !state.Has) return;
            f.QuestHas = true;
            f.QuestStep = state.Step;
        }

        internal static void RegisterRpcs67Seasons(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_Season67_SheetAsk", OnSheetAsk67);
            VgNet.Client(rpc, "VG_Season67_Sheet", Seasons67.SeasonClient67.OnSheet);
            VgNet.Client(rpc, "VG_Season67_HomeBoard", Seasons67.SeasonClient67.OnHomeBoard);
        }

        internal static void Install67Seasons()
        {
            // Errors from feat listeners are logged as warnings and do not reach the code that
            // raised the feat.
            Logic.Feats67.Feats67.OnListenerError = msg => Plugin.Log.LogWarning("P-VAMP-67 " + msg);
            // OnFeat67 forwards every raised feat to the season engine.
            Logic.Feats67.Feats67.Listen(OnFeat67);
            Logic.Feats67.Titles67.Register(SeasonTitles67.Instance);
            Board67.Board67.AddButtons(Seasons67.SeasonClient67.Buttons);
        }

        /// <summary>
        /// The current store is saved, ignoring any failure, and then the cache is cleared so that
        /// the next Season67Engine call reloads from disk.
        /// </summary>
        internal static void Reset67Seasons()
        {
            try
            {
                if (_season67 != null) SaveSeasons67(_season67.Store.ToJson());
            }
            catch { }
            _season67 = null;
            _season67World = null;
        }

        private static string? Seasons67Path()
        {
            // The file sits in the same folder as _path, named after the world, or "world" when
            // that is null. For example, _path "/saves/a.db" with world "North" gives
            // "/saves/North.vampgen.seasons67.json".
            if (string.IsNullOrEmpty(_path)) return null;
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vampgen.seasons67.json");
        }

        /// <summary>
        /// Returns null until the register exists. The engine is cached while the world is
        /// unchanged; otherwise the store is reloaded from its file.
        /// </summary>
        internal static Season67Server? Season67Engine()
        {
            if (_register == null) return null;
            if (_season67 != null && _season67World == _world) return _season67;
            var store = new SeasonStore67();
            string? path = Seasons67Path();
            try
            {
                // A missing file, or no path at all, starts with an empty store. An unreadable
                // file is logged, and an empty store is used in its place.
                if (path != null && File.Exists(path))
                    store = SeasonStore67.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Season store unreadable (starting with no season): " + e.Message);
            }
            _season67 = new Season67Server(new Season67Host(), store);
            _season67World = _world;
            Plugin.Log.LogInfo(store.Current != null
                ? $"Seasons: season {store.Current.Number} runs until {SeasonRules67.Date(store.Current.EndUtc)}."
                : $"Seasons: no season running ({store.Archive.Count} in the archive).");
            return _season67;
        }

        private static void SaveSeasons67(string? json)
        {
            string? path = Seasons67Path();
            if (path == null) return;
            try
            {
                // The JSON is written to a temp file first and then moved over the old file, so a
                // failed write leaves the previous file in place. A null json writes an empty
                // file, as UTF-8 without a byte-order mark.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json ?? "", new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Season store not saved: " + e.Message);
            }
        }

        private static void TickSeasons67(float dt)
        {
            // The engine gets the frame delta, NowUtc and the local clock.
            Season67Engine()?.Tick(dt, NowUtc, DateTime.Now);
        }

        private static void OnFeat67(Feat67 f)
        {
            Season67Engine()?.OnFeat(f);
        }

        internal static void RaiseFeat67(long playerId, Logic.Feats67.FeatKind67 kind, int count = 1, string detail = "", long otherId = 0)
        {
            // Feats are raised only on the server, for a non-zero player and a positive count.
            if (playerId == 0 || count < 1 || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                // The name comes from the register, then from the online list, then falls back to
                // "".
                string name = _register?.Get(playerId)?.Name ?? FindOnlineByPlayerId(playerId)?.Name ?? "";
                Logic.Feats67.Feats67.Raise(playerId, name, kind, count, detail, otherId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-67 feat " + kind + " not raised: " + e.Message);
            }
        }

        internal static void RaidBeaten67(Vector3 basePos, long targetPlayerId)
        {
            try
            {
                // When the config entry is missing the radius defaults to 60.
                float radius = Seasons67.Config67Seasons.RaidHelpRadius?.Value ?? 60f;
                var helpers = new HashSet<long>();
                // A non-zero target is always credited, even when dead or far away. The HashSet
                // keeps the target from also being credited again as a helper.
                if (targetPlayerId != 0) helpers.Add(targetPlayerId);
                foreach (OnlinePlayer o in CollectOnline())
                {
                    // Other helpers must be online, alive and within the radius of the base.
                    if (o.Zdo != null && !o.Zdo.GetBool(ZDOVars.s_dead, false) && Vector3.Distance(o.Zdo.GetPosition(), basePos) <= radius)
                        helpers.Add(o.PlayerId);
                }
                foreach (long id in helpers) RaiseFeat67(id, Logic.Feats67.FeatKind67.RaidBeaten);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-67 raid feat skipped: " + e.Message);
            }
        }

        private static void TotemFeats67(long breaker, bool takenPlace, int freed)
        {
            // The detail is "place" when a taken place was freed and "camp" otherwise.
            RaiseFeat67(breaker, Logic.Feats67.FeatKind67.CampFreed, 1, takenPlace ? "place" : "camp");
            // One rescue feat carries the whole freed count, and none is raised when nothing was
            // freed.
            if (freed > 0) RaiseFeat67(breaker, Logic.Feats67.FeatKind67.CaptiveRescued, freed);
        }

        private static void BloodMoonSurvived67()
        {
            try
            {
                foreach (OnlinePlayer o in CollectOnline())
                {
                    // Every online player who is alive when this runs gets the feat.
                    if (o.Zdo != null && !o.Zdo.GetBool(ZDOVars.s_dead, false))
                        RaiseFeat67(o.PlayerId, Logic.Feats67.FeatKind67.BloodMoonSurvived);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-67 Blood Moon feat skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the name of the first home-town location within 100 flat units, or "" when there
        /// is none or when the zone system is not available.
        /// </summary>
        private static string HomeTownAt67(Vector3 pos)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances == null) return "";
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                string name = LocName41(li);
                if (Logic.HomeTowns60.HomeTowns60.IsHomeTown(name) && SettlementServer43Flat(li.m_position, pos) <= 100f) return name;
            }
            return "";
        }

        private static float SettlementServer43Flat(Vector3 a, Vector3 b)
        {
            // Horizontal distance that ignores height: from (0,5,0) to (3,-2,4) it is 5.
            return Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
        }

        private static void SendSeasonBoard67(long uid, ZDOID id, ZDO? board)
        {
            try
            {
                // Tells the peer whether this board stands in a home town. A missing board sends
                // false.
                VgNet.ToPeer(uid, "VG_Season67_HomeBoard", VgNet.Pkg(id, board != null && HomeTownAt67(board.GetPosition()).Length > 0));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Season board flag not sent: " + e.Message);
            }
        }

        private static void OnSheetAsk67(long sender, ZPackage pkg)
        {
            // The board id is read before the checks and echoed back in the reply, so the client
            // can match the sheet to its board.
            ZDOID board = pkg.ReadZDOID();
            if (!Ready(sender, out OnlinePlayer? me, out PlayerRecord? rec) || !AllowReport(sender, "season-sheet")) return;
            Season67Server? engine = Season67Engine();
            if (engine == null) return;
            ZDO? sz = board.IsNone() ? null : ZDOMan.instance?.GetZDO(board);
            // Only a board whose prefab is BoardHash43b3 counts. Distance is NaN when that board
            // is not one of them or the player has no ZDO.
            bool oracle = sz != null && sz.GetPrefab() == BoardHash43b3;
            bool town = oracle && HomeTownAt67(sz!.GetPosition()).Length > 0;
            float dist = oracle && me!.Zdo != null ? Vector3.Distance(me.Zdo.GetPosition(), sz!.GetPosition()) : float.NaN;
            if (!SeasonRules67.AcceptSheet(true, oracle, town, dist))
            {
                // A refusal for a board that is a valid town board gets a distance message; any
                // other refusal is silent.
                if (oracle && town) VgNet.ToPeer(me!.Uid, "VG_Message", VgNet.Pkg("$vg_l67seasons_ui_far"));
                return;
            }
            var lines = engine.Sheet(me!.PlayerId, NowUtc);
            var outPkg = new ZPackage();
            outPkg.Write(board);
            outPkg.Write(lines.Count);
            // Null lines are written as "", so the entry count always matches the strings that
            // follow.
            foreach (string line in lines) outPkg.Write(line ?? "");
            VgNet.ToPeer(me.Uid, "VG_Season67_Sheet", outPkg);
        }
    }
}
