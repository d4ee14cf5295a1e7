/*
 * Runs the server side of several features on timers and RPCs: blood-bond positions and bond
 * lists, draining torpid bosses tied to elder seats, boss-defeat reports, world keys that mirror
 * taken seats, and building villages around anchors. TickBonds runs every 2 s and TickVillages51R
 * every 1 s of real time, while boss drains move from OnBossDrainStart (validate and open a
 * BossSession) to TickBossSessions (re-check each pass) to CompleteBossDrain (apply the register
 * outcome, save, mark the boss and notify). All of these read and change shared static state:
 * _register, _online, BossSessions, BondListSent and the 51R caches. Village progress is stored on
 * the anchor ZDOs themselves, so building resumes across passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ---- Blood bonds ----

        private static void TickBonds()
        {
            // Returns until the register exists and the next due time has passed; the timer uses
            // real time, so it does not follow Time.timeScale.
            if (_register == null || Time.realtimeSinceStartup < _nextBondPos) return;
            // Schedules the next bond pass 2 seconds later, so positions and lists go out at most
            // every 2 s.
            _nextBondPos = Time.realtimeSinceStartup + 2f;
            foreach (BloodBond bond in _register.Data.Bonds)
            {
                OnlinePlayer to = FindOnlineByPlayerId(bond.ToPlayerId);
                OnlinePlayer bound = FindOnlineByPlayerId(bond.BoundPlayerId);
                // A bond is sent only while both ends are online and the bound player has a ZDO;
                // skipped bonds are simply tried again on the next pass.
                if (to == null || bound == null || bound.Zdo == null) continue;
                var pkg = new ZPackage();
                // Packet layout is bound player id, bound name (empty when null), then position;
                // the client has to read it in this order.
                pkg.Write(bond.BoundPlayerId);
                pkg.Write(bound.Name ?? "");
                pkg.Write(bound.Zdo.GetPosition());
                // Goes only to the peer of the player the vampire is bound to, never to the bound
                // vampire.
                VgNet.ToPeer(to.Uid, "VG_BondPos", pkg);
            }
            // Bond lists are checked on the same 2 s cadence, but only changed lists go over the
            // network.
            PushBondLists();
        }

        /// <summary>Sends each online player the list of vampires bound to them, only when it changed.</summary>
        private static void PushBondLists()
        {
            // Collects the uids online this pass, so cache entries of peers that left can be
            // pruned at the end.
            var online = new HashSet<long>();
            foreach (OnlinePlayer o in _online)
            {
                online.Add(o.Uid);
                PlayerRecord rec = _register.Get(o.PlayerId);
                // A player without a record is looked up with LifeId 0, and a bound vampire
                // without a record is shown by its id in invariant culture.
                List<BondedVampire> bound = BondListRules.BoundTo(_register.Data.Bonds, rec != null ? rec.LifeId : 0L,
                    id => _register.Get(id)?.Name ?? id.ToString(CultureInfo.InvariantCulture));
                string signature = BondListRules.Signature(bound);
                string sent;
                // Skips the send when the signature matches the last one sent to this uid; a uid
                // with no entry always gets a list, even an empty one.
                if (BondListSent.TryGetValue(o.Uid, out sent) && sent == signature) continue;
                // Stores the signature before sending, so the same list is not sent again on the
                // next pass.
                BondListSent[o.Uid] = signature;
                var pkg = new ZPackage();
                // Packet layout is the count, then one id and name pair per vampire, in the order
                // BoundTo returned.
                pkg.Write(bound.Count);
                foreach (BondedVampire v in bound)
                {
                    pkg.Write(v.PlayerId);
                    pkg.Write(v.Name ?? "");
                }
                VgNet.ToPeer(o.Uid, "VG_BondList", pkg);
                // Logs only non-empty lists, so empty refreshes stay out of the log.
                if (bound.Count > 0)
                    Plugin.Log.LogInfo(string.Format("Bond list for {0}: {1} bound ({2}).",
                        o.Name, bound.Count, string.Join(", ", bound.Select(v => v.Name))));
            }
            // Iterates over a copy of the keys because entries are removed; dropping a departed
            // uid makes its next connection receive a fresh list.
            foreach (long uid in BondListSent.Keys.ToList())
                if (!online.Contains(uid)) BondListSent.Remove(uid);
        }

        /// <summary>
        /// Builds the localized report for one player: a header, one line per bond or a none
        /// marker, then every revive count where the player is reviver or revived.
        /// </summary>
        private static string BondsText(PlayerRecord target)
        {
            List<BloodBond> bonds = _register.BondsOf(target.PlayerId);
            var lines = new List<string> { VgLang.T("$vg_cmd_server_bonds_head", target.Name) };
            // The none marker is added as a bare token, unlike the other lines, which are
            // formatted through VgLang.T.
            if (bonds.Count == 0) lines.Add("$vg_cmd_server_bonds_none");
            foreach (BloodBond bond in bonds)
            {
                string boundName = _register.Get(bond.BoundPlayerId)?.Name ?? bond.BoundPlayerId.ToString();
                string toName = _register.Get(bond.ToPlayerId)?.Name ?? bond.ToPlayerId.ToString();
                // Negative SinceUtc values are clamped to 0 and so show as the Unix epoch; the
                // time is rendered in UTC.
                string since = DateTimeOffset.FromUnixTimeSeconds(Math.Max(0L, bond.SinceUtc)).UtcDateTime.ToString("yyyy-MM-dd HH:mm");
                lines.Add(VgLang.T("$vg_cmd_server_bonds_line", boundName, toName, since));
            }
            // Names in revive lines may be null when a record is missing; they are passed to the
            // formatter as they are.
            foreach (ReviveCount rc in _register.Data.ReviveCounts
                         .Where(x => x.ReviverPlayerId == target.PlayerId || x.RevivedPlayerId == target.PlayerId).ToList())
            {
                lines.Add(VgLang.T("$vg_cmd_server_bonds_revives",
                    _register.Get(rc.ReviverPlayerId)?.Name, _register.Get(rc.RevivedPlayerId)?.Name, rc.Count));
            }
            // Lines are joined through LangParts.Concat rather than string.Join.
            return LangParts.Concat(lines.ToArray());
        }

        /// <summary>
        /// Only acts for a vampire record: it drops a non-Loki patron when FotG is loaded, tells
        /// the client it was embraced and asks the sect module to reconcile.
        /// </summary>
        private static void AfterEmbraced(OnlinePlayer o, PlayerRecord r)
        {
            if (o == null || r == null || !r.IsVampire) return;
            if (FotG.Loaded) FotG.RemoveNonLokiPatron(o.PlayerId, o.Name, o.Uid);
            VgNet.ToPeer(o.Uid, "VG_Embraced", VgNet.Pkg());
            ZaltaVel.Game.SectClans.SectClansModule.RequestReconcile();
        }

        // ---- Bosses as managed targets (52.1) ----

        internal static event Action<string, long> BossDrained;

        /// <summary>
        /// Checks run in a fixed order and the first failure sends VG_DiablerieStop with that
        /// reason, so the order decides which reason the player sees; only a fully valid request
        /// opens a session.
        /// </summary>
        internal static void OnBossDrainStart(long sender, ZPackage pkg)
        {
            OnlinePlayer o;
            PlayerRecord r;
            // Senders that are not ready get no reply at all.
            if (!Ready(sender, out o, out r)) return;
            ZDOID bossId = pkg.ReadZDOID();
            // Every refusal goes to the requesting peer as a VG_DiablerieStop carrying a reason
            // key or formatted text.
            Action<string> refuse = reason => VgNet.ToPeer(o.Uid, "VG_DiablerieStop", VgNet.Pkg(reason));

            ZDO boss = ZDOMan.instance.GetZDO(bossId);
            GameObject prefab = boss != null ? ZNetScene.instance?.GetPrefab(boss.GetPrefab()) : null;
            string clone = prefab != null ? prefab.name : null;
            // SeatOf returns null for bosses that are not tied to a seat, and such bosses are
            // refused the same way as a missing ZDO.
            string seatId = VampireBosses.SeatOf(clone);
            if (boss == null || seatId == null)
            {
                refuse("$vg_reason_boss_target_gone");
                return;
            }
            // The register record and the live ZDO state must both mark the player as a vampire.
            if (!r.IsVampire || !VgState.VampirizmVampire(o.Zdo))
            {
                refuse("$vg_reason_boss_not_vampire");
                return;
            }
            if (!GenerationRegister.ClanMayTake(r, _register.FindSeat(seatId)))
            {
                refuse(VgLang.T("$vg_reason_boss_wrong_clan",
                    VampireClans24.Show(GenerationRegister.SeatClan(_register.FindSeat(seatId)))));
                return;
            }
            // A required generation of 0 means any generation may drain; otherwise it must match
            // exactly, so with needGen 4 both generation 5 and generation 3 are refused.
            int needGen = VampireBosses.RequiredDrainerGeneration(seatId);
            if (needGen != 0 && r.Generation != needGen)
            {
                refuse(VgLang.T("$vg_reason_boss_need_gen", needGen));
                return;
            }
            // A boss already flagged vg_boss_drained is treated as not torpid, which blocks a
            // second drain of the same body.
            if (!VgBosses.IsTorpid(boss) || boss.GetBool("vg_boss_drained", false))
            {
                refuse("$vg_reason_boss_not_torpid");
                return;
            }
            // Allows one session per boss and one per drainer, and a player who is already in a
            // player diablerie in Sessions cannot start a boss drain.
            if (BossSessions.Any(x => x.Boss == bossId || x.DiableristId == o.PlayerId)
                || Sessions.Any(x => x.DiableristId == o.PlayerId))
            {
                refuse("$vg_reason_boss_in_progress");
                return;
            }
            float dist = Vector3.Distance(o.Zdo.GetPosition(), boss.GetPosition());
            // The allowed distance is DiablerieRange plus 8.35 m; with a range of 3 the limit is
            // 11.35 m. TickBossSessions uses the same limit.
            if (dist > S.DiablerieRange + 8f + 0.35f)
            {
                refuse("$vg_reason_boss_out_of_range");
                return;
            }
            // Safe zones block boss drains only while SpawnZoneProtectsVampires is on.
            if (InSafeZone(o.Zdo) && S.SpawnZoneProtectsVampires)
            {
                refuse("$vg_reason_boss_safe_zone");
                return;
            }
            // StartPos and StartTime are what TickBossSessions later uses for the movement check
            // and the channel timer.
            BossSessions.Add(new BossSession
            {
                DiableristId = o.PlayerId,
                DiableristUid = o.Uid,
                Boss = bossId,
                Clone = clone,
                SeatId = seatId,
                StartTime = ZNet.instance.GetTimeSeconds(),
                StartPos = o.Zdo.GetPosition()
            });
            // Tells the client the boss id and the channel length, so it can show the channel.
            VgNet.ToPeer(o.Uid, "VG_DiablerieBegin", VgNet.Pkg(bossId, S.DiablerieChannelSeconds));
            Plugin.Log.LogInfo(string.Format("Boss drain started: {0} (gen {1}) on {2} ({3})", r.Name, r.Generation, clone, seatId));
        }

        /// <summary>
        /// Each pass re-checks every open session and either cancels it, completes it or leaves it
        /// running; it iterates over a copy because sessions are removed inside the loop.
        /// </summary>
        private static void TickBossSessions()
        {
            if (BossSessions.Count == 0) return;
            double now = ZNet.instance.GetTimeSeconds();
            foreach (BossSession s in BossSessions.ToList())
            {
                OnlinePlayer o = FindOnlineByPlayerId(s.DiableristId);
                ZDO boss = ZDOMan.instance.GetZDO(s.Boss);
                string reason = null;
                // Reasons are checked by priority: disconnect first, then torpor ended, then
                // moved, then out of range.
                if (o == null)
                    reason = "$vg_reason_boss_disconnected";
                else if (boss == null || !VgBosses.IsTorpid(boss) || boss.GetBool("vg_boss_drained", false))
                    reason = "$vg_reason_boss_torpor_ended";
                else if (Vector3.Distance(o.Zdo.GetPosition(), s.StartPos) > 1.35f)
                    reason = "$vg_reason_boss_moved";
                else if (Vector3.Distance(o.Zdo.GetPosition(), boss.GetPosition()) > S.DiablerieRange + 8f + 0.35f)
                    reason = "$vg_reason_boss_out_of_range";

                if (reason != null)
                {
                    BossSessions.Remove(s);
                    VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg(reason));
                }
                else if (now - s.StartTime + 0.001 >= S.DiablerieChannelSeconds)
                {
                    BossSessions.Remove(s);
                    // The session is removed before completion, so it will not run again on a
                    // later pass whatever the outcome is.
                    CompleteBossDrain(s, o, boss);
                }
            }
        }

        /// <summary>
        /// Ends every boss session of one player and sends each the given reason.
        /// </summary>
        internal static void CancelBossSessions(long playerId, string reason)
        {
            foreach (BossSession s in BossSessions.Where(x => x.DiableristId == playerId).ToList())
            {
                BossSessions.Remove(s);
                VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg(reason));
            }
        }

        /// <summary>
        /// Only TookSeat and Stain outcomes change the world; every other kind is mapped to a
        /// refusal reason and ends the drain without marking the boss.
        /// </summary>
        private static void CompleteBossDrain(BossSession s, OnlinePlayer o, ZDO bz)
        {
            PlayerRecord r = _register.Get(s.DiableristId);
            ElderDrainOutcome outcome = _register.DrainElder(s.DiableristId, s.SeatId, S, NowUtc);
            // Sect reconciliation is requested for every outcome, including refused ones.
            ZaltaVel.Game.SectClans.SectClansModule.RequestReconcile();
            if (outcome.Kind != ElderDrainKind.TookSeat && outcome.Kind != ElderDrainKind.Stain)
            {
                string reason;
                if (outcome.Kind == ElderDrainKind.SeatHeldByPlayer)
                    reason = "$vg_reason_boss_seat_held";
                else if (outcome.Kind == ElderDrainKind.WrongGeneration)
                    reason = VgLang.T("$vg_reason_boss_need_gen", VampireBosses.RequiredDrainerGeneration(s.SeatId));
                else if (outcome.Kind == ElderDrainKind.SeatVacant)
                    reason = "$vg_reason_boss_seat_vacant";
                else if (outcome.Kind == ElderDrainKind.WrongClan)
                    reason = VgLang.T("$vg_reason_boss_wrong_clan",
                        VampireClans24.Show(GenerationRegister.SeatClan(_register.FindSeat(s.SeatId))));
                else
                    reason = "$vg_reason_boss_not_possible";
                VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg(reason));
                return;
            }

            // The register is saved before the boss is flagged and clients are told.
            Save();
            // Once set, this flag makes both OnBossDrainStart and TickBossSessions treat the boss
            // as no longer drainable.
            bz.Set("vg_boss_drained", true);
            // An owner of 0 means no peer owns the boss ZDO, so no kill message goes out.
            if (bz.GetOwner() != 0L)
                VgNet.ToPeer(bz.GetOwner(), "VG_BossKill", VgNet.Pkg(s.Boss));

            // Taking the seat counts as draining a stronger victim; a stain counts as a weaker
            // victim and carries the configured blood loss, and otherwise the loss is 0.
            DiablerieKind kind = outcome.Kind == ElderDrainKind.TookSeat ? DiablerieKind.StrongerVictim : DiablerieKind.WeakerVictim;
            float bloodLoss = kind == DiablerieKind.WeakerVictim ? S.WeakVictimBloodLossFraction : 0f;
            // Result packet is kind as int, the drainer's generation, blood loss fraction and
            // stain end time.
            VgNet.ToPeer(s.DiableristUid, "VG_DiablerieResult", VgNet.Pkg((int)kind, r.Generation, bloodLoss, r.StainUntilUtc));
            Push(o, r);
            // Exceptions from BossDrained handlers are logged and swallowed, so the seat keys,
            // seat broadcast and logs below still run.
            try
            {
                BossDrained?.Invoke(s.Clone, s.DiableristId);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("BossDrained handler failed: " + ex);
            }
            // Forced, so world keys are rewritten even if the seat signature cache still matches.
            UpdateSeatKeys(true);
            BroadcastSeats(true);

            // The vacancy check only shapes the message for the Stain outcome.
            bool vacant = _register.FindSeat(s.SeatId)?.Vacant ?? false;
            string result = outcome.Kind == ElderDrainKind.TookSeat
                ? string.Format("seat {0} passes to {1} (generation {2} -> {3})", s.SeatId, r.Name, outcome.GenerationBefore, outcome.GenerationAfter)
                  + (outcome.SeatBefore != null
                      ? "; old seat " + outcome.SeatBefore + " " + VgText.Resolve(_register.SeatLeftText(outcome.SeatBefore))
                      : "")
                : string.Format("blood not stronger (generation {0}); Diablerist's Stain; ", outcome.GenerationBefore)
                  + (vacant ? "the seat is now vacant" : "the seat stays with the elder");
            Plugin.Log.LogInfo("Boss drained: " + r.Name + " drained " + s.Clone + ": " + result);
            FlushSeatLog();
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tboss_drain\t{1}({2})\tboss={3}\tseat={4}\t{5}\tgen {6}->{7}",
                DateTime.UtcNow, r.Name, r.PlayerId, s.Clone, s.SeatId, outcome.Kind, outcome.GenerationBefore, outcome.GenerationAfter));
        }

        /// <summary>
        /// Packet layout is clone name, drained flag, clone key, then position x, y, z; reports
        /// from remote peers are only logged when the reporter is near the position and within its
        /// rate limit.
        /// </summary>
        internal static void OnBossDefeated(long sender, ZPackage pkg)
        {
            string clone = pkg.ReadString();
            bool drained = pkg.ReadBool();
            string cloneKey = pkg.ReadString();
            Vector3 pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            OnlinePlayer reporter = FindOnlineBySender(sender);
            float dist = reporter != null && reporter.Zdo != null
                ? Vector3.Distance(reporter.Zdo.GetPosition(), pos)
                : float.NaN;
            // Reports raised by the server's own routed RPC id skip the proximity and rate checks.
            bool local = ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;
            if (!local && (!Sender22.NearOwnPosition(reporter != null, dist, BossReportMaxDistance)
                           || !AllowLogReport(sender, "boss-defeated")))
            {
                Plugin.Log.LogWarning(string.Format(
                    "Boss defeat report ({0}) from peer {1} ignored: the sender is not near ({2:0} m) or reports too often.",
                    clone, sender, dist));
                return;
            }

            // The clone key is noted before the register check, so it is recorded even when no
            // register is loaded.
            VgBosses.NoteCloneKey(cloneKey);
            if (_register == null) return;

            string seatId = VampireBosses.SeatOf(clone);
            Seat seat = seatId != null ? _register.FindSeat(seatId) : null;
            // Holder is the player's name when a player holds the seat, otherwise "nobody
            // (vacant)" or "its elder"; it is null when the boss has no seat.
            string holder = seat == null ? null
                : !seat.HeldByElder ? _register.Get(seat.HolderPlayerId)?.Name
                : seat.Vacant ? "nobody (vacant)" : "its elder";
            // Lists players within 60 m of the reported position, for the log only.
            List<string> nearby = _online
                .Where(x => x.Zdo != null && Vector3.Distance(x.Zdo.GetPosition(), pos) < 60f)
                .Select(x => x.Name)
                .ToList();
            string line = string.Format("Boss defeated: {0} at ({1:0},{2:0},{3:0}), {4}",
                              clone, pos.x, pos.y, pos.z, drained ? "drained" : "not drained (died normally)")
                          + (seatId != null ? "; seat " + seatId + " now held by " + holder : "")
                          + "; players nearby: " + (nearby.Count > 0 ? string.Join(", ", nearby) : "none") + ".";
            Plugin.Log.LogInfo(line);
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tboss_defeated\tboss={1}\tdrained={2}\tseat={3}\tholder={4}\tnearby={5}",
                DateTime.UtcNow, clone, drained, seatId ?? "-", holder ?? "-", string.Join(",", nearby)));
        }

        /// <summary>Mirrors every seat not held by its elder as a world key.</summary>
        private static void UpdateSeatKeys(bool force)
        {
            // Needs both the register and the zone system; until then nothing is mirrored.
            if (_register == null || ZoneSystem.instance == null) return;
            var sb = new System.Text.StringBuilder();
            foreach (Seat seat in _register.Data.Seats)
                sb.Append(seat.HeldByElder ? '0' : '1');
            // One character per seat in register order, '1' when a player holds it; with three
            // seats and only the second taken, the signature is "010".
            string signature = sb.ToString();
            // Unforced calls return when no seat changed since the last write, which keeps the
            // per-tick call cheap.
            if (!force && signature == _seatKeySignature) return;
            _seatKeySignature = signature;
            foreach (Seat seat in _register.Data.Seats)
            {
                // One key per seat, built from the lower-cased seat id.
                string key = "vg_seatheld_" + seat.Id.ToLowerInvariant();
                bool held = !seat.HeldByElder;
                bool has = ZoneSystem.instance.GetGlobalKey(key);
                // Only keys whose state differs are set or removed, so unchanged keys cause no
                // global key traffic.
                if (held && !has)
                    ZoneSystem.instance.SetGlobalKey(key);
                else if (!held && has)
                    ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        /// <summary>
        /// Runs the boss session checks first, so a drain completed this tick updates the keys in
        /// the same call.
        /// </summary>
        private static void TickP9()
        {
            TickBossSessions();
            UpdateSeatKeys(false);
            CleanRetiredGlobalKeys();
        }

        private static void CleanRetiredGlobalKeys()
        {
            // The flag is set only once the zone system exists, so early calls return and retry;
            // after that, the cleanup does not run again.
            if (_retiredKeysCleaned || ZoneSystem.instance == null) return;
            _retiredKeysCleaned = true;
            // Copies the retired key list so that seat keys can be appended without changing the
            // shared list.
            var keys = new List<string>(RetiredWorldKeys);
            foreach (string id in ElderSeats.RetiredSeatIds)
                keys.Add("vg_seatheld_" + id.ToLowerInvariant());
            foreach (string key in keys)
            {
                // Only keys that are actually present are removed and logged.
                if (!ZoneSystem.instance.GetGlobalKey(key)) continue;
                ZoneSystem.instance.RemoveGlobalKey(key);
                Plugin.Log.LogInfo("Removed the retired world key " + key + " (P-VAMP-24).");
            }
        }

        // ---- Elders (51.R: every anchor became a settled village) ----
        //
        // Houses are built as REAL pieces, lowest first, a few plots per pass.

        internal static void RegisterRpcs51R(ZRoutedRpc rpc)
        {
            // The terrain message is handled on clients and its completion reply on the server.
            VgNet.Client(rpc, "VG_R51TownTerrain", ZaltaVel.Game.Village51.VillageRuntime51R.OnTownTerrain);
            VgNet.Server(rpc, "VG_R51TownTerrainDone", OnTownTerrainDone51R);
        }

        /// <summary>
        /// Clears the per-world village caches and timers, including the anchors marked old, so
        /// they are evaluated again after a reset.
        /// </summary>
        internal static void Reset51R()
        {
            Old51R.Clear();
            TerrainAnswered51R.Clear();
            _next51R = 0;
            _loggedFallback51R = false;
            ZaltaVel.Game.Village51.VillageRuntime51R.Forget();
            Reset53_3();
            Reset98Ground();
        }

        /// <summary>
        /// 51.R: the world's elder seats are settled villages. Every ~1.0 s the area within
        /// 300 m of each online player is scanned for anchors and village sites: anchors get
        /// their houses built a few plots at a time, sites get their town pass.
        /// </summary>
        internal static void TickVillages51R()
        {
            // Does nothing without the ZDO manager, the scene, or at least one online player.
            if (ZDOMan.instance == null || ZNetScene.instance == null || _online.Count == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _next51R) return;
            // Schedules the next pass 1 second of real time later.
            _next51R = now + 1d;
            // Shared across all players, so an anchor or site inside the 300 m radius of several
            // players is handled only once per pass.
            var done = new System.Collections.Generic.HashSet<ZDOID>();
            foreach (OnlinePlayer o in _online.ToList())
            {
                if (o.Zdo == null) continue;
                Vector3 around = o.Zdo.GetPosition();
                foreach (int hash in new[] { HeartHash51R, TotemHash51R })
                    foreach (ZDO anchor in ScanNear4(around, 300f, hash))
                    {
                        // An anchor already handled this pass by another player's scan is skipped.
                        if (!done.Add(anchor.m_uid)) continue;
                        RealiseAnchor51R(anchor);
                        Tick53_3(anchor);
                        TickGround98(anchor, now);
                    }
                // Sites use the same set as anchors, so a ZDO is not handled twice in one pass.
                foreach (ZDO site in ScanNear4(around, 300f, SiteHash51R))
                    if (done.Add(site.m_uid))
                    {
                        TownTick51R(site, now);
                        TickGround98(site, now);
                    }
            }
        }

        /// <summary>The planned settlement location an anchor or site belongs to, and its plan.</summary>
        private static string PlannedLocationOf51R(ZDO anchor, out Vector3 locationPos,
            out ZaltaVel.Logic.Layouts47.LayoutFile47 layout)
        {
            // Defaults are returned when no planned location qualifies.
            locationPos = Vector3.zero; layout = null;
            var zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return null;
            Vector3 p = anchor.GetPosition();
            // Picks the nearest location instance under 12 m whose prefab has a settlement
            // definition.
            string best = null; float bestD = 12f;
            foreach (var kv in zs.m_locationInstances)
            {
                var inst = kv.Value; string prefab = null;
                // Instances whose prefab name cannot be read are skipped instead of failing the
                // whole scan.
                try { if (inst.m_location != null) prefab = inst.m_location.m_prefab.name; } catch { }
                if (prefab == null || ZaltaVel.Logic.Settlements43.Settlements51R.ByLocation(prefab) == null) continue;
                // Distance is compared on x and z only, so height differences do not matter.
                float d = ZaltaVel.Logic.Settlements43.Camps43b.Flat(inst.m_position.x, inst.m_position.z, p.x, p.z);
                if (d < bestD) { bestD = d; best = prefab; locationPos = inst.m_position; }
            }
            if (best == null) return null;
            // The layout is looked up by name and may be null; callers treat a null layout as no
            // plan.
            layout = ZaltaVel.Game.Layouts47.Layouts47Game.Get(
                ZaltaVel.Logic.Layouts47.LayoutNames47.OfLocation(best));
            return best;
        }

        /// <summary>
        /// Builds the next plots of the village an anchor belongs to; an anchor that matches no
        /// planned village is remembered as old and left alone.
        /// </summary>
        private static void RealiseAnchor51R(ZDO anchor)
        {
            // Skips invalid anchors, finished villages and anchors already marked old, so each
            // anchor is judged once per reset.
            if (anchor == null || !anchor.IsValid() || anchor.GetBool("vg_r51_done", false) || Old51R.Contains(anchor.m_uid)) return;
            Vector3 locationPos;
            ZaltaVel.Logic.Layouts47.LayoutFile47 layout;
            string location = PlannedLocationOf51R(anchor, out locationPos, out layout);
            ZaltaVel.Logic.Layouts47.LayoutMarker47 marker =
                ZaltaVel.Logic.Settlements43.Settlements51R.Anchor(layout);
            // Anchors without a planned location, layout or anchor marker are marked old and never
            // built on.
            if (location == null || layout == null || marker == null)
            {
                Old51R.Add(anchor.m_uid);
                return;
            }
            // The anchor prefab must agree with the marker type: a heart prefab needs a "heart"
            // marker, and any other prefab needs a marker that is not "heart".
            if ((anchor.GetPrefab() == HeartHash51R) != (marker.Type == "heart"))
            {
                Old51R.Add(anchor.m_uid);
                return;
            }
            Vector3 at = anchor.GetPosition();
            // The anchor's offset from the location must match the marker's planned position,
            // otherwise it belongs to an older layout.
            if (!ZaltaVel.Logic.Settlements43.Settlements51R.AnchorMatches(marker.Pos[0], marker.Pos[2],
                    ZaltaVel.Logic.Settlements43.Camps43b.Flat(at.x, at.z, locationPos.x, locationPos.z)))
            {
                Old51R.Add(anchor.m_uid);
                return;
            }

            ZaltaVel.Logic.Settlements43.SettlementDef51R def =
                ZaltaVel.Logic.Settlements43.Settlements51R.ByLocation(location);
            float ox, oz, oyaw;
            // Derives the village frame from the marker's planned position and yaw and the
            // anchor's actual position and yaw; the origin height is the anchor height minus the
            // marker height.
            ZaltaVel.Logic.Build.VillageRealise51R.FrameFromAnchor(marker.Pos[0], marker.Pos[2], marker.Rot[1],
                at.x, at.z, anchor.GetRotation().eulerAngles.y, out ox, out oz, out oyaw);
            Vector3 origin = new Vector3(ox, at.y - marker.Pos[1], oz);
            List<ZaltaVel.Logic.Build.BpHouse51R> houses =
                ZaltaVel.Logic.Build.VillageRealise51R.Houses(layout, null);
            // Progress lives on the anchor ZDO, so building resumes from the same plot after a
            // pass or a restart.
            int built = anchor.GetInt("vg_r51_plots", 0);
            int first, end;
            // Asks for the next batch of at most 2 plots; when none are left the anchor is closed
            // and beds are settled.
            if (!ZaltaVel.Logic.Settlements43.Settlements51R.NextPlots(built, houses.Count, 2, out first, out end))
            {
                SetKey51R(anchor, "vg_r51_done", true);
                SettleBeds52_2(anchor, def, layout, locationPos, origin, oyaw, location);
                return;
            }

            // The seed depends only on the location position, so every pass builds the same
            // choices.
            int seed = ZaltaVel.Logic.Settlements43.Settlements51R.SeedAt(locationPos.x, locationPos.z);
            // Done only before the first plot is built.
            if (built == 0) MarkLife56_2(anchor, def.Layout);
            DecideSettlement55_1(anchor, built, layout, houses, def.Biome, seed, origin, oyaw, location);
            for (int i = first; i < end; i++)
                RealisePlot51R(anchor, houses[i], def.Biome, seed, origin, oyaw, location);
            // Progress is written after the batch, so the next pass starts at end.
            SetKey51R(anchor, "vg_r51_plots", end);

            // After the last plot, the village is closed, its counts are logged and its beds are
            // settled.
            if (end >= houses.Count)
            {
                SetKey51R(anchor, "vg_r51_done", true);
                int designs = anchor.GetInt("vg_r51_designs", 0);
                int fallbacks = anchor.GetInt("vg_r51_fallbacks", 0);
                Plugin.Log.LogInfo(string.Format(
                    "Village {0} at ({1:0},{2:0}): {3} house plots built ({4} whole buildings, {5} empty yards).",
                    location, locationPos.x, locationPos.z, houses.Count, designs, fallbacks));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_houses\tlocation={1}\tat={2:0},{3:0}\tplots={4}\tdesigns={5}\tfallbacks={6}",
                    DateTime.UtcNow, location, locationPos.x, locationPos.z, houses.Count, designs, fallbacks));
                SettleBeds52_2(anchor, def, layout, locationPos, origin, oyaw, location);
            }
        }

        /// <summary>
        /// Builds one house plot piece by piece, counts pieces that could not be created, records
        /// design or fallback counts on the anchor, and hands the plot on to scenery, workshop,
        /// home and ground steps.
        /// </summary>
        private static void RealisePlot51R(ZDO counter, ZaltaVel.Logic.Build.BpHouse51R m,
            ZaltaVel.Logic.Build.VillageBiome51 biome, int seed, Vector3 origin, float oyaw, string where)
        {
            ZaltaVel.Logic.Build.HouseBuild51R build = ZaltaVel.Logic.Build.VillageRealise51R.Realise(
                m, biome, ZaltaVel.Game.Village51.VillageRuntime51R.Designs(), seed, null);
            int placed = 0;
            int unknown = 0;
            // Designs named with the "pb:" prefix bypass the server skip check below.
            bool prebuilt = build.DesignName.StartsWith("pb:", StringComparison.Ordinal);
            // Pieces are placed from the bottom up, so supports exist before what rests on them.
            foreach (ZaltaVel.Logic.Build.RealPiece51R piece in ZaltaVel.Logic.Build.Support72.BottomUp(build.Pieces))
            {
                if (!prebuilt && ZaltaVel.Game.Village51.TownScenery53Game.SkipOnServer(counter, where, piece.Prefab, !build.IsDesign))
                    continue;
                Vector3 at = ZaltaVel.Game.Village51.VillageRuntime51R.World(origin, oyaw, piece.X, piece.Y, piece.Z);
                // A piece whose creation fails is counted as unknown instead of stopping the plot.
                if (ZaltaVel.Game.Village51.VillageRuntime51R.CreatePiece(piece.Prefab, !build.IsDesign, at,
                        ZaltaVel.Game.Village51.VillageRuntime51R.Rot(piece.Rot, oyaw)))
                    placed++;
                else
                    unknown++;
            }

            // Counts are kept on the anchor ZDO and feed the summary once the village is finished.
            if (build.IsDesign)
                SetKey51R(counter, "vg_r51_designs", counter.GetInt("vg_r51_designs", 0) + 1);
            else
                SetKey51R(counter, "vg_r51_fallbacks", counter.GetInt("vg_r51_fallbacks", 0) + 1);

            // The fallback warning is logged once until the next reset, not once per yard.
            if (!build.IsDesign && !_loggedFallback51R)
            {
                _loggedFallback51R = true;
                Plugin.Log.LogWarning("Villages: " + m.Plot + " of " + where + " stays an empty yard: "
                                      + string.Join("; ", build.Notes)
                                      + " (P-VAMP-81: whole buildings only; see [VillageBuildings]).");
            }
            // Per-plot details are logged only when something was left out or notes exist.
            if (unknown > 0 || build.Notes.Count > 0)
            {
                Plugin.Log.LogInfo(string.Format("Village {0} {1}: {2} {3} ({4} pieces{5}){6}.",
                    where, m.Plot, build.Source, build.DesignName, placed,
                    unknown > 0 ? ", " + unknown + " unknown here and left out" : "",
                    build.Notes.Count > 0 ? ": " + string.Join("; ", build.Notes) : ""));
            }

            ZaltaVel.Game.Village51.TownScenery53Game.NotePlot(counter, where, m, build, biome);
            NoteWorkshop54_5(counter, m, build, biome);
            // Only plots whose build marks a main door can house a settler.
            if (build.Roles.MainDoor.HasValue)
                GiveHome51R(origin, oyaw, build.Roles.MainDoor.Value);
            QueueGround98(counter, m, build, origin, oyaw, where);
        }

        /// <summary>Gives the first homeless settler near a house's main door that door as its home.</summary>
        private static void GiveHome51R(Vector3 origin, float oyaw, ZaltaVel.Logic.Build.HouseSpot51R door)
        {
            // Settler prefab hashes are computed once and cached.
            if (_settlerHashes51R == null)
                _settlerHashes51R = ZaltaVel.Logic.Settlements43.Places43b.SettlerPrefabs
                    .Select(s => s.GetStableHashCode()).ToArray();
            Vector3 doorPos = ZaltaVel.Game.Village51.VillageRuntime51R.World(origin, oyaw, door.X, door.Y, door.Z);
            foreach (int hash in _settlerHashes51R)
                foreach (ZDO settler in ScanNear4(doorPos, 8f, hash))
                {
                    // Settlers whose home position is already set, meaning not the zero vector,
                    // are skipped; the first one without a home within 8 m of the door takes it,
                    // and the search stops.
                    if (settler.GetVec3("vs_homepos", Vector3.zero) != Vector3.zero) continue;
                    settler.Set("vs_homepos", doorPos);
                    return;
                }
        }
    }
}
