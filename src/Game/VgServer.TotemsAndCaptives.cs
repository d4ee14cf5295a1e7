/*
 * Handles war totems, deaths of settlers and villagers, captives held at camps, and raids delayed
 * by a Seer, all on the server. Client reports of a broken totem or a death pass a guard and go to
 * TotemMatch4 or DeathMatch4; settled entries come back through HandleTotem4 and HandleDeath4,
 * while drain kills skip the match and go straight to PersonDied4. Breaking a totem sets global
 * keys, frees the captives whose camp matches the totem's x/z, may record a betrayal, and raises
 * an event. On the raid side, CampFor43b4 picks the camp, SeerHolds43b4 can park the raid in
 * _store4.Waits for WaitTick4 to start later, and AfterRaidStart43b4 records the saga and may
 * abduct a settler into _store4.Captives, which CaptiveTick4 ages out. Every change to _store4
 * here also sets _store4Dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Raids;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using UnityEngine;
using Random = System.Random;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ==================== war totems ====================

        // A client reports a broken totem: the report is checked against the known totem and
        // handed to the match, which settles the break.
        private static void OnTotemBroken43b4(long sender, ZPackage pkg)
        {
            // The packet holds, in this order, the totem's id, a position and the breaker's
            // character id.
            var z = pkg.ReadZDOID();
            var pos = pkg.ReadVector3();
            var breaker = pkg.ReadZDOID();
            // A report is dropped when the settlements module is off, when the sender is not
            // Ready, or when AllowReport refuses the "s43-totem" key.
            if (!Settlements.SettlementsModule43.Active || !Ready(sender, out var op, out var rec)
                || !AllowReport(sender, "s43-totem"))
                return;
            // The totem's position comes from the server's own knowledge: first the Totems4 map,
            // then a live object with the totem prefab hash, then whatever TotemMatch4 already
            // holds for this id. If none of these knows it, have stays false.
            var zdoPos = Vector3.zero;
            var have = false;
            if (Totems4.TryGetValue(z, out var t)) { have = true; zdoPos = t.Pos; }
            else
            {
                var zdo = z.IsNone() ? null : ZDOMan.instance?.GetZDO(z);
                if (zdo != null && zdo.GetPrefab() == TotemHash4) { have = true; zdoPos = zdo.GetPosition(); }
                else if (TotemMatch4.Peek(z.ToString()) is TotemInfo4 known) { have = true; zdoPos = known.Pos; }
            }
            // CheckTotemReport receives the reporter's distance to the totem, or NaN when the
            // reporter has no character object or the totem is unknown; the verdict rule itself
            // sits in Camps43b.
            var v = Camps43b.CheckTotemReport(true, have,
                op.Zdo != null && have ? Vector3.Distance(op.Zdo.GetPosition(), zdoPos) : float.NaN);
            if (v != Camps43b.TotemVerdict.Ok)
            {
                Plugin.Log.LogInfo($"{op.Name}: totem break report ignored ({v}).");
                return;
            }
            // Only the report is stored here, keyed by the totem id string, with the reporter's
            // connection id, the claimed breaker and the time. The break itself waits for the
            // match to settle.
            TotemMatch4.Reported(z.ToString(), op.Uid, breaker, Now4);
        }

        /// <summary>
        /// Linear scan of _online that compares character object ids. It returns null for a none
        /// id, and it skips players whose character has no ZDO.
        /// </summary>
        private static OnlinePlayer OnlineByCharacter4(ZDOID character)
        {
            if (character.IsNone()) return null;
            foreach (var p in _online)
                if (p.Zdo != null && p.Zdo.m_uid == character) return p;
            return null;
        }

        // The match settled: break the totem, crediting the reported breaker only when they
        // stood close enough to count.
        private static void HandleTotem4(DestroyMatch43b.Entry e)
        {
            if (!(e.Data is TotemInfo4 info)) return;
            // A breaker of 0 means nobody is credited, and BreakTotem4 then sends no messages and
            // skips the betrayal test.
            long breaker = 0;
            if (e.ReportData is ZDOID c)
            {
                var who = OnlineByCharacter4(c);
                // The reported breaker must still be online, and BreakerCounts must accept their
                // current distance to the totem. Otherwise the totem still breaks, only without
                // credit.
                if (who != null && Camps43b.BreakerCounts(true,
                        Vector3.Distance(who.Zdo.GetPosition(), info.Pos)))
                    breaker = who.PlayerId;
            }
            BreakTotem4(info, breaker);
        }

        // The break road: stamp the site, free the camp's captives, judge the breaker for
        // betrayal, and clear the camp guards unless the place was taken.
        private static void BreakTotem4(TotemInfo4 info, long breaker)
        {
            // Nothing is stamped when ZoneSystem is missing. NextCountKey probes the existing
            // global keys through the callback and may return a key to set; a null result sets
            // nothing. StampKey marks this totem's x/z.
            var zs = ZoneSystem.instance;
            if (zs != null)
            {
                var ck = Camps43b.NextCountKey(k => zs.GetGlobalKey(k));
                if (ck != null) zs.SetGlobalKey(ck);
                zs.SetGlobalKey(Camps43b.StampKey(info.Pos.x, info.Pos.z));
            }
            var freed = new List<string>();
            // The loop walks a copy so records can be removed from _store4.Captives inside it. A
            // captive belongs to this totem when StampMatches pairs its camp x/z with the totem's
            // x/z.
            foreach (var h in _store4.Captives.ToList())
                if (Camps43b.StampMatches(h.CampX, h.CampZ, info.Pos.x, info.Pos.z))
                {
                    // The held body's name is read before Destroy4 removes it. A missing body adds
                    // an empty name, which the message below shows as the generic settler token.
                    var banner = Zdo4(h.Captive);
                    freed.Add(banner != null ? banner.GetString("vs_settlername", "") : "");
                    Destroy4(banner);
                    _store4.Captives.Remove(h);
                    _store4Dirty = true;
                }
            // who (the register record) and whoOp (the online player) are looked up separately.
            // The freed and betrayal messages need whoOp, while the betrayal test needs only who,
            // so an offline breaker can still be judged.
            var who = breaker != 0 ? _register.Get(breaker) : null;
            var whoOp = breaker != 0 ? FindOnlineByPlayerId(breaker) : null;
            if (whoOp != null && freed.Count > 0)
                foreach (var n in freed)
                    VgNet.ToPeer(whoOp.Uid, "VG_Message",
                        VgNet.Pkg(VgLang.T("$vg_msg_p43b4_freed", string.IsNullOrEmpty(n) ? "$vs_settler" : n)));
            // Betrayal needs the config switch on and a register record. Vampire status, bloodline
            // against the totem's clan, whether anyone was freed, and whether the place was taken
            // are weighed by IsBetrayal.
            bool betray = Settlements.Part43b4.Module43b4.BetrayalEnabled.Value && who != null
                && Camps43b.IsBetrayal(who.IsVampire, who.Bloodline, info.Clan,
                    freed.Count > 0, info.Taken);
            if (!info.Taken) RemoveCampGuards4(info.Pos);           // only the raiders' place: hires stay
            // The message, log line and reset of _betrayalsSent4 follow only when Betrayals.Add
            // accepts the entry for this breaker, clan and day.
            if (betray && _store4.Betrayals.Add(breaker, info.Clan, Day4))
            {
                _store4Dirty = true;
                _betrayalsSent4 = null;
                if (whoOp != null) VgNet.ToPeer(whoOp.Uid, "VG_Message",
                    VgNet.Pkg(VgLang.T("$vg_msg_p43b4_betrayed", VampireClans24.DisplayToken(info.Clan))));
                Plugin.Log.LogInfo($"BETRAYAL: {who.Name} ({breaker}) betrayed the {info.Clan} (freed {freed.Count}, taken place {info.Taken}).");
                // Writes one tab-separated line whose timestamp is UTC, formatted with the
                // invariant culture.
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\ts43_betrayal\t{1}({2})\tclan={3}",
                    DateTime.UtcNow, who.Name, breaker, info.Clan));
            }
            Plugin.Log.LogInfo($"War totem broken at {info.Pos} (clan {info.Clan}, taken place {info.Taken}, breaker {breaker}, {freed.Count} captive(s) freed).");
            // _lastTotemFreed45 holds the freed count of the latest break. The follow-up calls
            // then get the position, breaker and count, and a null clan is passed to the event as
            // "".
            _lastTotemFreed45 = freed.Count;
            OnCaptivesFreed54_1(info.Pos, freed.Count);
            TotemFeats67(breaker, info.Taken, freed.Count);
            Settlements.Events43b.RaiseTotemBroken(breaker, info.Pos, info.Clan ?? "", info.Taken);
        }

        // ==================== blood smells — the settlers ====================

        // A client reports a death it saw; the match settles it.
        private static void OnPersonDied43b4(long sender, ZPackage pkg)
        {
            // Victim id first, then the reported killer's character id.
            var victim = pkg.ReadZDOID();
            var reported = pkg.ReadZDOID();
            if (!Settlements.SettlementsModule43.Active || !Ready(sender, out var op, out var rec)
                || !AllowReport(sender, "s43-death"))
                return;
            // A none victim id is dropped; otherwise the report is keyed by the victim's id
            // string.
            if (victim.IsNone()) return;
            DeathMatch4.Reported(victim.ToString(), op.Uid, reported, Now4);
        }

        // The match settled: decide who did it.
        private static void HandleDeath4(DestroyMatch43b.Entry e)
        {
            // killerPid 0 with an empty clan means the killer is unknown.
            if (!(e.Data is DeadInfo4 info)) return;
            long killerPid = 0;
            string killerClan = "";
            // An online player's clan comes from their register record, and a missing record
            // counts as a non-vampire. Otherwise only a live object with the Sabbat prefab hash
            // yields a clan, taken from its stored bloodline.
            if (e.ReportData is ZDOID c && !c.IsNone())
            {
                var who = OnlineByCharacter4(c);
                if (who != null)
                {
                    killerPid = who.PlayerId;
                    var r = _register.Get(killerPid);
                    killerClan = SettlerRules43b.KillerClan(
                        r != null && r.IsVampire, r?.Bloodline, false, null);
                }
                else
                {
                    var zdo = ZDOMan.instance?.GetZDO(c);
                    if (zdo != null && zdo.GetPrefab() == SabbatHash4)
                        killerClan = SettlerRules43b.KillerClan(
                            false, null, true, zdo.GetString("vg_npc_bloodline", ""));
                    // an unknown killer keeps killerClan empty → heat to the place only
                }
            }
            PersonDied4(info, killerPid, killerClan);
        }

        // The consequence we know at death: the settler's state, the captive, and the scent.
        private static void PersonDied4(DeadInfo4 d, long killerPid, string killerClan)
        {
            // This runs before the captive check, so a settler that was also a captive still goes
            // through ThrallDied43c1.
            if (d.Settler) ThrallDied43c1(d.Id);   // any killer retires a serving thrall
            if (d.Captive)
            {
                // CaptiveDied4 looks the captive up by its packed id string.
                CaptiveDied4(Pack4(d.Id));
                return;                       // nobody sees a captive die; the banner goes at the camp
            }
            // A settler's death is placed at the nearest settlement heart; any other victim goes
            // to the nearest site within SiteRadius4. If no place is found, no event is raised.
            Vector3 c;
            if (d.Settler)
            {
                // The pattern binds hz and tests it for null in one step.
                if (NearestHeart43(d.Pos) is var hz && hz == null) return;
                c = hz.GetPosition();
            }
            else if (!NearestSite4(d.Pos, out c)) return;
            Settlements.Events43b.RaisePersonDied(c, killerPid, killerClan ?? "");
        }

        /// <summary>
        /// Finds the site ZDO closest to pos within SiteRadius4, or returns false with centre at
        /// zero. Because only dist &gt; best is skipped, a later site at an equal distance replaces
        /// an earlier one: with two sites both 10 away, the second is kept.
        /// </summary>
        private static bool NearestSite4(Vector3 pos, out Vector3 centre)
        {
            centre = Vector3.zero;
            float best = SiteRadius4;
            bool have = false;
            foreach (var z in ScanNear4(pos, SiteRadius4, SiteHash4))
            {
                var zp = z.GetPosition();
                var dist = Vector3.Distance(zp, pos);
                if (dist > best) continue;
                best = dist;
                centre = zp;
                have = true;
            }
            return have;
        }

        // A drained settler or villager lands here with its victim class. Settlers also cost
        // village standing; both go the death road with the vampire's clan.
        internal static void OnVictimKilled43b4(FeedEvent e)
        {
            // Drops events when the register, the settlements module or ZDOMan is missing, and
            // drops victims that are neither settlers nor villagers.
            if (e == null || _register == null || !Settlements.SettlementsModule43.Active || ZDOMan.instance == null)
                return;
            if (e.VictimKind != FeedVictimKind.Settler && e.VictimKind != FeedVictimKind.Villager) return;
            // The drain settles this death directly, so DeathMatch4 is told that this victim is
            // done.
            DeathMatch4.MarkDone(e.VictimZdo.ToString());
            var zdo = ZDOMan.instance.GetZDO(e.VictimZdo);
            // When the victim's ZDO is already gone, the event's victim position is used instead.
            // The captive flag and state are read from the possibly null ZDO.
            var vi = new DeadInfo4 { Id = e.VictimZdo, Pos = zdo != null ? zdo.GetPosition() : e.VictimPosition,
                Settler = e.VictimKind == FeedVictimKind.Settler,
                VvVillager = e.VictimKind == FeedVictimKind.Villager,
                Captive = Settlers43b4.IsCaptiveZdo(zdo),
                State = Settlers43b4.StateOf(zdo) };
            if (vi.Settler)
            {
                // Only settlers affect standing. The heart is looked up only when reputation is
                // on, StandingOnDrainKill decides the change, and a change of 0 writes nothing.
                var repOn = Settlements.ModConfig.ReputationEnabled.Value;
                var heart = repOn ? NearestHeart43(vi.Pos) : null;
                int d0 = SettlerRules43b.StandingOnDrainKill(
                    (int)e.VictimKind, vi.State, heart != null, repOn, vi.Captive);
                if (d0 != 0)
                {
                    var std = AddStanding43(heart, d0);
                    Plugin.Log.LogInfo($"Settler drained to death by {e.VampirePlayerId}: village standing {d0} (now {std}).");
                }
            }
            var killer = _register.Get(e.VampirePlayerId);
            // The killer's clan comes from the vampire's register record, and a missing record
            // counts as a non-vampire.
            PersonDied4(vi, e.VampirePlayerId, SettlerRules43b.KillerClan(
                killer != null && killer.IsVampire, killer?.Bloodline, false, null));
        }

        // ==================== captives of the camps ====================

        private static void CaptiveDied4(string captive)
        {
            // Takes the first held record with a matching captive id; an unknown id returns with
            // nothing changed.
            var h = _store4.Captives.FirstOrDefault(x => x.Captive == captive);
            if (h == null) return;
            _store4.Captives.Remove(h);
            _store4Dirty = true;
            var banner = Zdo4(h.Banner);
            // The record is always removed, but a banner that is gone or has an empty vs_captive
            // gets no further mark.
            if (banner == null || banner.GetString("vs_captive", "").Length == 0) return;   // already driven off
            Own4(banner);
            // The captive record stays on the banner; only vs_captive_day is rewritten from today
            // and the abduction deadline through LostTakenDay.
            banner.Set("vs_captive_day", Camps43b.LostTakenDay(Day4, ModConfig.AbductionDeadlineDays.Value));
            Plugin.Log.LogInfo($"A captive died in the camp at ({h.CampX:0}, {h.CampZ:0}): lost.");
        }

        private static void CaptiveTick4()
        {
            // Iterates a copy of the list because records are removed during the loop.
            if (_store4.Captives.Count == 0) return;
            int day = Day4;
            foreach (var h in _store4.Captives.ToList())
            {
                var banner = Zdo4(h.Banner);
                var body = Zdo4(h.Captive);
                // A banner that is gone or has a cleared vs_captive ends the hold: the body is
                // destroyed and the record dropped.
                if (banner == null || banner.GetString("vs_captive", "").Length == 0)
                {
                    Destroy4(body);                          // the settlement burned: nobody to go back to
                    _store4.Captives.Remove(h);
                    _store4Dirty = true;
                    continue;
                }
                bool here = Module43b4.HoldCaptivesAtCamp.Value;
                // Fate receives whether a held body has vanished (this counts only when holding at
                // camp is on), today, the day taken and the deadline. Held keeps the record
                // untouched.
                var f = Camps43b.Fate(false, here && body == null, day, h.TakenDay, ModConfig.AbductionDeadlineDays.Value);
                if (f == Camps43b.CaptiveFate.Held) continue;
                if (here && body == null) CaptiveDied4(h.Captive);   // the body was the way back — lost
                else
                {
                    Destroy4(body);                          // (already null when holding is off)
                    _store4.Captives.Remove(h);
                    _store4Dirty = true;
                }
            }
        }

        // The camp the next Bloodreavers ride out from; chosen by the raid asking.
        internal static Settlements.Part43b4.CampPick43b4 CampFor43b4(string kind, Vector3 anchor)
        {
            // Returns the default pick (Found false) for any kind other than "raiders", when the
            // module is off, off the server, or when the maximum distance is 0 or less.
            var none = default(Settlements.Part43b4.CampPick43b4);
            if (kind != "raiders" || !Settlements.SettlementsModule43.Active
                || ZNet.instance == null || !ZNet.instance.IsServer()) return none;
            float maxD = Module43b4.CampRaidMaxDistance.Value;
            if (maxD <= 0f) return none;
            float best = float.MaxValue;
            var pick = none;
            int seed = WorldSeed4();
            // The field camps follow from the world seed; a camp cleared nearby doesn't ride out.
            foreach (var c in Camps4())
            {
                float d = Camps43b.Flat(c.x, c.z, anchor.x, anchor.z);
                if (d >= best || d > maxD) continue;
                if (Settlements.Raids.Abduction.CampClearedNear(c)) continue;
                best = d;
                pick = new Settlements.Part43b4.CampPick43b4
                    { Found = true, Position = c, Clan = Camps43b.ClanFor(seed, c.x, c.z) };
            }
            // Only totems whose place was taken serve as camps, and they use their own stored clan
            // rather than one derived from the seed.
            foreach (var t in Totems4.Values)
            {
                if (!t.Taken) continue;
                float d = Camps43b.Flat(t.Pos.x, t.Pos.z, anchor.x, anchor.z);
                if (d >= best || d > maxD) continue;
                best = d;
                pick = new Settlements.Part43b4.CampPick43b4 { Found = true, Position = t.Pos, Clan = t.Clan };
            }
            // UseCamp makes the final call with the found flag, the best distance and maxD; best
            // is still float.MaxValue when nothing was found.
            if (!Camps43b.UseCamp(pick.Found, best, maxD)) return none;
            return pick;
        }

        /// <summary>
        /// Covers a square of zones around pos, with span = ceil(radius / 64); a radius of 100
        /// gives span 2, so 5×5 zones. The hits are then filtered by prefab hash and true 3D
        /// distance. Near4 and NearVisited4 are shared static buffers, cleared on entry, so calls
        /// must not overlap.
        /// </summary>
        private static List<ZDO> ScanNear4(Vector3 pos, float radius, int prefabHash)
        {
            var res = new List<ZDO>();
            if (ZDOMan.instance == null) return res;
            Near4.Clear();
            NearVisited4.Clear();
            var center = ZoneSystem.GetZone(pos);
            int span = Mathf.CeilToInt(radius / 64f);
            for (int i = -span; i <= span; i++)
                for (int j = -span; j <= span; j++)
                    ZDOMan.instance.FindObjects(new Vector2s(center.x + i, center.y + j), Near4, NearVisited4);
            foreach (var z in Near4)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != prefabHash) continue;
                if (Vector3.Distance(z.GetPosition(), pos) > radius) continue;
                res.Add(z);
            }
            Near4.Clear();
            return res;
        }

        /// <summary>
        /// Returns the nearest banner by flat x/z distance within SettlementRadius, or null. The
        /// scan's 3D radius check comes first.
        /// </summary>
        private static ZDO SettlementAt4(Vector3 pos)
        {
            float radius = ModConfig.SettlementRadius.Value;
            ZDO best = null;
            float bestDist = radius;
            foreach (var z in ScanNear4(pos, radius, BannerHash43))
            {
                var bz = z.GetPosition();
                var dist = Camps43b.Flat(bz.x, bz.z, pos.x, pos.z);
                if (dist > bestDist) continue;
                best = z;
                bestDist = dist;
            }
            return best;
        }

        // a living Seer in the place, by the settlers' real state (the state decides: captive and
        // thrall seers don't watch).
        private static bool HasSeer4(ZDO banner)
        {
            // The scan reaches 64 beyond the radius because membership is judged by the stored
            // vs_home, not by where the Seer stands. A missing vs_home gives a far-off point, so
            // the distance test fails. RaceLooks73.Seers and SettlerPrefabs.SeerHashes are indexed
            // in parallel.
            float radius = ModConfig.SettlementRadius.Value;
            var place = banner.GetPosition();
            for (int r = 0; r < RaceLooks73.Seers.Length; r++)
                foreach (var z in ScanNear4(place, radius + 64f, SettlerPrefabs.SeerHashes[r]))
                {
                    var home = z.GetVec3("vs_home", new Vector3(1e+06f, 0f, 1e+06f));
                    if (!Camps43b.IsSeerOf(RaceLooks73.Seers[r],
                            Settlers43b4.StateOf(z),
                            Camps43b.Flat(home.x, home.z, place.x, place.z), radius)) continue;
                    if (Settlers43b4.IsCaptiveZdo(z)) continue;
                    return true;
                }
            return false;
        }

        // The bell of the seer night: on the settlements road, if this place has a living Seer,
        // the raid is held for the coming night and the village is warned.
        internal static bool SeerHolds43b4(string kind, RaidTarget t, string baseKey)
        {
            // EnsureStore4 runs before Waits is read.
            if (t == null || _register == null || !Settlements.SettlementsModule43.Active) return false;
            EnsureStore4();
            // The settlement banner at the anchor comes first, then the nearest heart. bid is the
            // packed id of that heart, or empty when there is none.
            var heart = SettlementAt4(t.AnchorPos) ?? NearestHeart43(t.AnchorPos);
            string bid = heart != null ? Pack4(heart.m_uid) : "";
            // A stored wait for this banner means the raid is already waiting. The Seer check runs
            // only when no wait exists: it uses HasSeer4 when a banner stands at the anchor, and
            // HasPlaceSeer44 otherwise.
            bool waiting = heart != null && _store4.Waits.Any(w => w.Banner == bid);
            bool seer = heart != null && !waiting
                && (SettlementAt4(t.AnchorPos) != null ? HasSeer4(SettlementAt4(t.AnchorPos))
                    : HasPlaceSeer44(heart));
            // StartNow lets the raid go (false), and AlreadyWaiting holds it without a new entry.
            // Any other verdict stores a wait for the night from HeldRaidNight87 and warns the
            // village.
            var hold = Camps43b.SeerCheck(kind == "raiders", heart != null, seer, waiting);
            if (hold == Camps43b.SeerVerdict.StartNow) return false;
            if (hold == Camps43b.SeerVerdict.AlreadyWaiting) return true;
            int night = HeldRaidNight87();
            _store4.Waits.Add(new Camps43b.Waiting
            {
                Banner = bid, BaseKey = baseKey ?? "", TargetName = t.Name ?? "",
                TargetPlayerId = t.PlayerId, AnchorX = t.AnchorPos.x, AnchorY = t.AnchorPos.y, AnchorZ = t.AnchorPos.z,
                RaidNight = night
            });
            _store4Dirty = true;
            // The warning token also says whether that night falls under a blood moon.
            WarnSettlement4(heart, Logic.Lore68.RaidWarning85.Token(true, RaidUnderBloodMoon85(night)));
            Plugin.Log.LogInfo($"Seer: the Bloodreaver raid on {t.Name}'s settlement waits for tomorrow night (the night of day {night}, warned).");
            return true;
        }

        /// <summary>
        /// Sends the text to each online player within SeerWarningRadius of the banner, and to the
        /// banner's creator wherever they are. A single test means nobody gets it twice.
        /// </summary>
        private static void WarnSettlement4(ZDO banner, string text)
        {
            if (banner == null) return;
            var pos = banner.GetPosition();
            var owner = banner.GetLong(ZDOVars.s_creator, 0L);
            float r = Module43b4.SeerWarningRadius.Value;
            foreach (var op in _online)
            {
                if ((op.Zdo != null && Vector3.Distance(op.Zdo.GetPosition(), pos) <= r) || (owner != 0 && op.PlayerId == owner))
                    VgNet.ToPeer(op.Uid, "VG_Message", VgNet.Pkg(text));
            }
        }

        // on the check-in tick: the held raids that may ride out at nightfall.
        private static void WaitTick4()
        {
            // For each wait, in order: an expired wait is dropped; one whose night has not come,
            // or with no "raiders" kind, is kept; an offline target keeps it; a target who is now
            // a vampire drops it; an active raid with the same base key keeps it; otherwise the
            // raid starts.
            if (_store4.Waits.Count == 0) return;
            int day = Day4;
            bool night = EnvMan.IsNight();
            var kind = RaidScheduler.KindOf("raiders");
            foreach (var w in _store4.Waits.ToList())
            {
                if (Camps43b.WaitExpired(day, w.RaidNight)) { _store4.Waits.Remove(w); _store4Dirty = true; continue; }
                if (!Camps43b.WaitOver(day, night, w.RaidNight) || kind == null) continue;
                var op = FindOnlineByPlayerId(w.TargetPlayerId);
                if (op == null || op.Zdo == null) continue;   // not back yet: the seer holds his word
                var rec = _register.Get(w.TargetPlayerId);
                if (rec != null && rec.IsVampire) { _store4.Waits.Remove(w); _store4Dirty = true; continue; }
                if (RaidScheduler.Active.Exists(a => a.BaseKey == w.BaseKey)) continue;   // already on its way
                var target = new RaidTarget
                {
                    Uid = op.Uid, PlayerId = op.PlayerId, Name = op.Name,
                    PlayerPos = op.Zdo.GetPosition(), AnchorPos = new Vector3(w.AnchorX, w.AnchorY, w.AnchorZ),
                    IsVampire = false
                };
                // The wait is removed before Start, so a later tick cannot start it a second time.
                _store4.Waits.Remove(w);
                _store4Dirty = true;
                RaidScheduler.Start(_register, kind, target, w.BaseKey, NowUtc);
            }
        }

        // A raid that rides out: recorded in the place's saga, then the abduction is rolled.
        internal static void AfterRaidStart43b4(RaidInstance raid, Settlements.Part43b4.CampPick43b4 camp)
        {
            // Only "raiders" raids are handled here; the other guards return silently.
            if (raid == null || raid.Kind != "raiders" || _register == null || !Settlements.SettlementsModule43.Active) return;
            EnsureStore4();
            var banner = SettlementAt4(raid.BasePos);
            if (banner == null) return;                      // no settlement: no story
            // When no camp was found, the saga names the clan with an unknown-clan token.
            string clanToken = camp.Found ? VampireClans24.DisplayToken(camp.Clan) : "$vg_s43b4_clan_unknown";
            RecordSaga4(banner, "$vs_saga_raid " + clanToken);
            TryAbduct4(banner, camp);
        }

        private static void RecordSaga4(ZDO banner, string text)
        {
            // The saga is one banner string of newline-separated "day|text" entries. Newlines and
            // pipes in the text are replaced so each entry stays one line with one separator.
            // Above SagaMax4 the oldest entries go first: with a cap of 3 and 3 entries, adding
            // one removes the first.
            var log = new List<string>(banner.GetString(SagaKey4, "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            log.Add(Day4.ToString(CultureInfo.InvariantCulture) + "|" + text.Replace('\n', ' ').Replace('|', '/'));
            while (log.Count > SagaMax4) log.RemoveAt(0);
            // Own4 is called before the banner write, as it is before each banner write in this
            // code.
            Own4(banner);
            banner.Set(SagaKey4, string.Join("\n", log));
        }

        // the raiders carry a settler off to their camp. Held captives wait at the camp;
        // either way the banner keeps the record.
        private static void TryAbduct4(ZDO banner, Settlements.Part43b4.CampPick43b4 camp)
        {
            // Candidates come from every settler prefab within radius + 64 of the banner. Each is
            // judged by its state, party flag, captive flag and the flat distance from its vs_home
            // to the banner.
            float radius = ModConfig.SettlementRadius.Value;
            var pos = banner.GetPosition();
            var eligible = new List<ZDO>();
            foreach (var prefab in Places43b.SettlerPrefabs)
                foreach (var z in ScanNear4(pos, radius + 64f, prefab.GetStableHashCode()))
                {
                    var home = z.GetVec3("vs_home", new Vector3(1e+06f, 0f, 1e+06f));
                    if (Camps43b.IsCandidate(Settlers43b4.StateOf(z),
                            z.GetBool("vs_party", false), Settlers43b4.IsCaptiveZdo(z),
                            Camps43b.Flat(home.x, home.z, pos.x, pos.z), radius))
                        eligible.Add(z);
                }
            // A banner that already holds a captive record is reported to CanAbduct as already.
            bool already = banner.GetString("vs_captive", "").Length > 0;
            // Two separate random draws are used: this one for the chance, the next one for which
            // candidate is taken.
            if (Camps43b.CanAbduct(ModConfig.AbductionChance.Value, Rng4.NextDouble(), already, camp.Found, eligible.Count) != Camps43b.AbductVerdict.Ok) return;
            var victim = eligible[Camps43b.Pick(Rng4.NextDouble(), eligible.Count)];
            var prefabName = PrefabName4(victim.GetPrefab());   // before the deletion
            // Name, health, level, xp and the equipment slot strings are copied now. Record packs
            // them into the banner's vs_captive string, and the same values rebuild the held body.
            var vname = victim.GetString("vs_settlername", "");
            float vhp = victim.GetFloat(ZDOVars.s_health, 0f);
            int vlevel = victim.GetInt(ZDOVars.s_level, 1);
            int vxp = victim.GetInt("vs_xp", 0);
            var venames = Settlements.Npcs.SettlerEquipment.SlotKeys.Select(k => victim.GetString(k, "")).ToArray();
            var record = Camps43b.Record(prefabName, vname, vhp, vlevel, vxp, venames);
            int takenDay = Day4;
            Own4(banner);
            banner.Set("vs_captive", record);
            banner.Set("vs_captive_name", vname);
            banner.Set("vs_captive_camp", camp.Position);
            banner.Set("vs_captive_day", takenDay);
            // The prefab hash and yaw are kept for SpawnHeld4, since the victim is deleted next.
            var vhash = victim.GetPrefab();
            var landing = victim.GetRotation().eulerAngles;
            Destroy4(victim);
            RecordSaga4(banner, (string.IsNullOrEmpty(vname) ? "$vs_settler" : vname) + " $vs_saga_taken");
            WarnSettlement4(banner, VgLang.T("$vg_msg_p43b4_abducted", string.IsNullOrEmpty(vname) ? "$vs_settler" : vname));
            // captiveId stays empty when holding at camp is off or the spawn returns null. The
            // Held record is stored either way.
            string captiveId = "";
            if (Module43b4.HoldCaptivesAtCamp.Value)
            {
                var body = SpawnHeld4(vhash, camp.Position, Pack4(banner.m_uid), vname, vhp, vlevel, vxp, venames, landing.y);
                captiveId = body != null ? Pack4(body.m_uid) : "";
            }
            _store4.Captives.Add(new Camps43b.Held
            {
                Banner = Pack4(banner.m_uid), Captive = captiveId, Clan = camp.Clan ?? "",
                CampX = camp.Position.x, CampZ = camp.Position.z, TakenDay = takenDay
            });
            _store4Dirty = true;
            Plugin.Log.LogInfo($"Bloodreavers abducted {vname} to the {camp.Clan} camp at {camp.Position}.");
        }

        /// <summary>
        /// Falls back to "VS_Settler" when the scene is missing, the hash is unknown, or the lookup
        /// throws.
        /// </summary>
        private static string PrefabName4(int hash)
        {
            try
            {
                var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                if (pre != null) return pre.name;
            }
            catch { }
            return "VS_Settler";
        }
    }
}
