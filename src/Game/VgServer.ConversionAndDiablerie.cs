/*
 * Handles vampire-state messages from clients on the server. Each handler first resolves the
 * sender through Ready, which also touches that player's register record, then checks the client's
 * claim against world ZDO state and the register before it accepts, reverts or refuses. Conversion
 * reports pass the rune rule, bite-sire proximity and a FeedServer Embrace intent before
 * GenerationRegister.OnConverted decides the outcome. Torpor and diablerie requests are validated
 * here; diablerie sessions live in Sessions until TickSessions cancels them or Complete rechecks
 * everything and applies Diablerize. Admin commands are audited and then routed to view, panel,
 * raid or regular command handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.SectClans;

namespace ZaltaVel.Game {
    // The server side: the player register, the generations, and the
    // diablerie (soul theft).
    internal static partial class VgServer {
        /// <summary>
        /// True when the ZDO already holds every synced field of the record: the seven vg_ keys are
        /// compared with the record, with null bloodline and seat taken as empty strings and the
        /// bound and regnant values derived through BoundTo and RegnantOf. A single differing field
        /// makes it false. A null ZDO counts as matching.
        /// </summary>
        private static bool ZdoMatches(ZDO zdo, PlayerRecord r) {
            if ((object)zdo == null) return true; // nothing to write to yet
            return zdo.GetInt("vg_gen", 0) == r.Generation
                && zdo.GetString("vg_bloodline", "") == (r.Bloodline ?? "")
                && zdo.GetString("vg_seat", "") == (r.SeatId ?? "")
                && zdo.GetLong("vg_stain_until", 0L) == r.StainUntilUtc
                && zdo.GetLong("vg_bound_to", 0L) == BoundTo(r)
                && zdo.GetLong("vg_mist_cd_until", 0L) == r.MistCooldownUntilUtc
                && zdo.GetLong("vg_regnant_of", 0L) == RegnantOf(r);
        }

        // Sends the player's own record to their peer and notes when it was sent.
        private static void Push(OnlinePlayer o, PlayerRecord r) {
            if (o == null || r == null) return;
            // Stamped with Time.realtimeSinceStartup, which counts from process start, unlike the
            // NowUtc values kept inside records.
            LastPush[o.PlayerId] = Time.realtimeSinceStartup;
            // The VG_State field order matches ZdoMatches: generation, bloodline, seat,
            // stain-until, bound-to, mist cooldown, regnant-of. A reader must take the fields in
            // this order, so a new field has to be added in both places.
            VgNet.ToPeer(o.Uid, "VG_State", VgNet.Pkg(r.Generation, r.Bloodline ?? "", r.SeatId ?? "",
                r.StainUntilUtc, BoundTo(r), r.MistCooldownUntilUtc, RegnantOf(r)));
        }

        // Re-sends a player's own record if they are online.
        private static void PushById(long playerId) {
            var o = FindOnlineByPlayerId(playerId);
            var r = _register.Get(playerId);
            // Does nothing when the player is offline or has no record.
            if (o != null && r != null) Push(o, r);
        }

        /// <summary>
        /// Gate for the client handlers: false when the register is not loaded or the sender is not
        /// a known online player. On success, o is the online player and r is the record returned
        /// by Touch, which the handler then reads and changes.
        /// </summary>
        private static bool Ready(long sender, out OnlinePlayer o, out PlayerRecord r) {
            o = null; r = null;
            if (_register == null) return false;
            o = FindOnlineBySender(sender);
            if (o == null) return false;
            // Called for every accepted message with the sender's current name, platform id and
            // NowUtc.
            r = _register.Touch(o.PlayerId, o.Name, o.PlatformId, NowUtc);
            return true;
        }

        internal static void OnHello(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var r)) return;
            // Added before Greet runs, so the player counts as greeted this session even when
            // Greet reports no change. Save runs only when Greet returns true.
            GreetedThisSession.Add(o.PlayerId);
            if (Greet(o, r)) {
                Save();
            }
        }

        // A player reported a conversion: Embraced or Bitten. The server decides
        // whether it stands or is reverted.
        internal static void OnConverted(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var r)) return;
            // Reads the kind and then the sire ZDOID, so the client must write them in that order.
            var kind = (ConversionKind)pkg.ReadInt();
            var sireZdoId = pkg.ReadZDOID();
            // The rune rule is checked before any sire check. A Revert verdict skips bite
            // validation and the register entirely, and the unchanged record is pushed back.
            if (RuneConversionRules.Decide(kind) == ConversionVerdict.Revert) {
                // the rune never makes the character a vampire - revert
                Plugin.Log.LogWarning(string.Format(
                    "{0} ({1}): conversion reported as {2}; the Vampire Rune never makes a vampire; reverting (stays human).",
                    o.Name, o.PlayerId, kind));
                VgNet.ToPeer(o.Uid, "VG_RevertConversion", VgNet.Pkg("$vg_msg_rune_off_reverted"));
                Push(o, r);
                return;
            }
            // Stays 0 for an Embrace and for a bite whose sire cannot be validated. The register
            // then receives 0 as the sire.
            long sireId = 0L;
            if (kind == ConversionKind.Bite) {
                // The bite names its sire by proximity: the nearby vampire, or none.
                var sireZdo = ZDOMan.instance.GetZDO(sireZdoId);
                // All of these must hold: both ZDOs exist, the sire's ZDO is a Vampirizm vampire,
                // and the distance is within BiteSireMaxDistance. For example, with a limit of 3
                // and the sire 5 units away, sireId stays 0.
                if (sireZdo != null && o.Zdo != null
                        && VgState.VampirizmVampire(sireZdo)
                        && Vector3.Distance(sireZdo.GetPosition(), o.Zdo.GetPosition()) <= BiteSireMaxDistance) {
                    sireId = sireZdo.GetLong(ZDOVars.s_playerID, 0L);
                } else {
                    Plugin.Log.LogWarning(o.Name + ": bite conversion could not be validated (sire missing, not a vampire or too far); no Embrace request can match, so it is reverted below.");
                }
                // A validated bite still needs a matching Embrace intent from FeedServer for this
                // sire and victim pair, checked against the real-time clock. With sireId 0, no
                // intent can match.
                if (!FeedServer.TakeEmbraceIntent(sireId, o.PlayerId, Time.realtimeSinceStartup)) {
                    var sire = sireId != 0L ? _register.Get(sireId) : null;
                    Plugin.Log.LogWarning(string.Format(
                        "{0}: bite conversion by {1} ({2}) without a validated crouched Embrace request; reverting.",
                        o.Name, sire?.Name ?? "?", sireId));
                    VgNet.ToPeer(o.Uid, "VG_RevertConversion", VgNet.Pkg("$vg_msg_bite_needs_crouch"));
                    // Both sides are told: the bitten player gets the revert with the crouch
                    // message, and the sire, if online, gets a separate hint.
                    var sireO = sireId != 0L ? FindOnlineByPlayerId(sireId) : null;
                    if (sireO != null) VgNet.ToPeer(sireO.Uid, "VG_Message", VgNet.Pkg("$vg_msg_bite_crouch"));
                    Push(o, r);
                    return;
                }
            }
            // Reached only for an Embrace or for a bite with a matched intent. The register
            // decides the outcome from the kind, the sire and the settings S; the branches below
            // handle no or invalid sire, a full generation, a bottom-generation sire and success.
            var res = _register.OnConverted(o.PlayerId, kind, sireId, S, NowUtc);
            if (res.Outcome == EmbraceOutcome.NoSire || res.Outcome == EmbraceOutcome.InvalidSire) {
                // A vampire without a valid sire is turned back into a mortal
                // and the case is logged.
                DefaultTracker.Forget(o.PlayerId);
                // RevertNoSire saves and pushes on its own, so this returns before the Push at the
                // end.
                RevertNoSire(o, r, GenerationRegister.NoSireCause(kind, sireId, res.Outcome == EmbraceOutcome.InvalidSire));
                return;
            }
            if (res.Outcome == EmbraceOutcome.GenerationFull) {
                Plugin.Log.LogInfo(string.Format(
                    "{0}: Embrace refused on the server (generation {1} is full); reverting.",
                    o.Name, res.Generation));
                // An empty message key: the reverted player gets no text, while the sire is told
                // about the missing seat through MessageSire.
                VgNet.ToPeer(o.Uid, "VG_RevertConversion", VgNet.Pkg(""));
                MessageSire(sireId, res.Generation);
                // Seats are rebroadcast after a full-generation refusal as well, but Save is not
                // called on this path.
                BroadcastSeats(true);
            } else if (res.Outcome == EmbraceOutcome.SireCannotEmbrace) {
                // The sire is of the bottom generation: the embrace is not performed.
                Plugin.Log.LogInfo(string.Format(
                    "{0}: Embrace refused on the server (the sire is of the bottom generation {1}); reverting.",
                    o.Name, res.Generation));
                VgNet.ToPeer(o.Uid, "VG_RevertConversion", VgNet.Pkg(""));
                var sireO = sireId != 0L ? FindOnlineByPlayerId(sireId) : null;
                if (sireO != null) VgNet.ToPeer(sireO.Uid, "VG_Message", VgNet.Pkg("$vg_msg_embrace_bottom_generation"));
            } else if (res.Ok) {
                // Any other outcome whose Ok is false falls through to the final Push without a
                // save or a broadcast.
                DefaultTracker.Forget(o.PlayerId);
                // The log line reads r after AfterEmbraced, so it shows the final generation,
                // bloodline and seat. The sire name is blank if the sire has no record.
                AfterEmbraced(o, r);
                Plugin.Log.LogInfo(string.Format("{0} converted ({1}): generation {2}, bloodline {3}",
                    o.Name, kind, r.Generation, r.Bloodline)
                    + (r.SireId != 0L ? string.Format(", sire {0} ({1})", _register.Get(r.SireId)?.Name, r.SireId) : "")
                    + (r.SeatId != null ? ", seat " + r.SeatId : ""));
                Save(); BroadcastSeats(true);
            }
            // Reached after a full-generation refusal, a bottom-generation refusal, success, and
            // any unhandled outcome.
            Push(o, r); // their record either way: a vampire, or a reverted mortal
        }

        // Tells the sire, if online, that the generation has no free seat.
        private static void MessageSire(long sireId, int generation) {
            // A sireId of 0, as with an Embrace or an unvalidated bite, sends nothing.
            var o = sireId != 0L ? FindOnlineByPlayerId(sireId) : null;
            if (o != null) VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_server_embrace_no_seat", generation)));
        }

        // The client refused an Embrace; the server logs why and informs the sire.
        internal static void OnEmbraceRefused(long sender, ZPackage pkg) {
            // Only needs the sender to be online; the sender's own record is not used.
            if (!Ready(sender, out var o, out _)) return;
            var target = pkg.ReadZDOID();
            int generation = pkg.ReadInt();
            var tzdo = ZDOMan.instance.GetZDO(target);
            // Becomes 0 when the target ZDO is missing or carries no player id. The record is then
            // null and the client-sent generation is used.
            long playerId = tzdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            var record = playerId != 0L ? _register.Get(playerId) : null;
            // The register's generation takes precedence over the client's value when the target
            // is a registered vampire. For example, if the register says 9 and the client sent 8,
            // then 9 is used.
            int sireGen = record != null && record.IsVampire ? record.Generation : generation;
            if (!GenerationRules.CanEmbrace(sireGen)) {
                Plugin.Log.LogInfo(string.Format(
                    "Embrace refused: {0} bit {1}; the sire is of the bottom generation {2}.",
                    record?.Name ?? "?", o.Name, sireGen));
                var sireO = playerId != 0L ? FindOnlineByPlayerId(playerId) : null;
                if (sireO != null) VgNet.ToPeer(sireO.Uid, "VG_Message", VgNet.Pkg("$vg_msg_embrace_bottom_generation"));
                return;
            }
            // Reached only for a sire that can embrace; the intended generation is the one whose
            // seats were checked, and it is logged with the configured FullGenerationRule.
            var intended = EmbraceRules.IntendedGeneration(sireGen);
            Plugin.Log.LogInfo(string.Format(
                "Embrace refused: {0} bit {1}; generation {2} has no free seat (rule {3}).",
                record?.Name ?? "?", o.Name, intended, S.FullGenerationRule));
            MessageSire(playerId, intended);
            BroadcastSeats(true);
        }

        // An admin's embrace could not make the target a vampire. Undo the
        // optimistic record.
        internal static void OnEmbraceFailed(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var r)) return;
            // Undoes only when the register says vampire but the ZDO does not. If the ZDO shows a
            // vampire, the Embrace took and the record stays; a mortal record has nothing to undo.
            if (!r.IsVampire || VgState.VampirizmVampire(o.Zdo)) return; // nothing optimistic remains
            // The register is cured first, then clan membership is updated, and only then is the
            // result saved, pushed and broadcast.
            _register.Cure(o.PlayerId, "admin", 0L, "admin embrace failed", NowUtc);
            VampireClanMoves.OnLeftVampirism(o.PlayerId);
            Plugin.Log.LogWarning(o.Name + ": Vampirizm refused the admin Embrace (protected or dead character); record undone.");
            Save();
            Push(o, r);
            BroadcastSeats(true);
        }

        // Vampirizm cured the player: generation removed, life archived.
        internal static void OnCured(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var r)) return;
            // Repeated cure reports are ignored, so the cure and archive run only for a record
            // that is still a vampire.
            if (!r.IsVampire) return; // already a mortal
            _register.Cure(o.PlayerId, "vampirizm_cure", 0L, "", NowUtc);
            VampireClanMoves.OnLeftVampirism(o.PlayerId);
            Plugin.Log.LogInfo(o.Name + " was cured: generation removed (life archived).");
            Save();
            Push(o, r);
        }

        // Server-side torpor: the request is validated here before it takes effect.
        // The victim must be a vampire, the attacker another vampire player within
        // range. The reply carries the decision and the wake time.
        internal static void OnTorporEnter(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var r)) return;
            var attackerZdo = pkg.ReadZDOID();
            var attZ = ZDOMan.instance.GetZDO(attackerZdo);
            // The attacker must have a ZDO carrying a player id that differs from the victim's,
            // and must be a vampire.
            bool attackerPlayer = attZ != null && attZ.GetLong(ZDOVars.s_playerID, 0L) != 0L
                && attZ.GetLong(ZDOVars.s_playerID, 0L) != o.PlayerId
                && VgState.IsVampire(attZ);
            // Every condition must hold: the record and the ZDO both show a vampire, the rules
            // treat the lethal hit as torpor, the attacker is within TorporAttackerMaxDistance,
            // and the victim is not already helpless.
            bool ok = r.IsVampire && VgState.VampirizmVampire(o.Zdo)
                && Logic.Rules30.LethalHitIsTorpor(attackerPlayer, false)
                && Vector3.Distance(attZ.GetPosition(), o.Zdo.GetPosition()) <= TorporAttackerMaxDistance
                && !Helpless(o.PlayerId);
            // until stays 0 on rejection. The ack is sent either way, so the client always learns
            // the decision.
            var until = ok ? BeginTorpor28(o, r, TorporSource.Vampire, WakeSecondsFor(r)) : 0L;
            VgNet.ToPeer(o.Uid, "VG_TorporAck", VgNet.Pkg(ok, until));
            Plugin.Log.LogInfo(o.Name + " torpor request: " + (ok ? "accepted" : "rejected"));
        }

        // The client's torpor timer elapsed. Ignored while the server's torpor
        // still runs for more than a few seconds.
        internal static void OnTorporEnd(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out _)) return;
            // The client's timer report is ignored while the server's wake time lies more than
            // 30000000 NowTicks units ahead.
            if (TorporUntil.TryGetValue(o.PlayerId, out var u) && u > VgState.NowTicks() + 30000000L) return;
            // Within that margin, or after it, the server performs the timer wake itself. With no
            // server torpor entry at all, only diablerie sessions involving the player are
            // cancelled.
            if (TorporUntil.ContainsKey(o.PlayerId)) { Wake28(o.PlayerId, WakeKind.Timer, 0L, ""); return; }
            CancelSessionsWith(o.PlayerId, "$vg_reason_server_torpor_ended");
        }

        // Diablerie: both characters must be registered vampires, within range,
        // the victim helpless, no double session, and not in a spawn safe zone.
        internal static void OnDiablerieStart(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out var me)) return;
            var victimZdo = pkg.ReadZDOID();

            var vz = ZDOMan.instance.GetZDO(victimZdo);
            long victimId = vz?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            var victim = victimId != 0L ? _register.Get(victimId) : null;
            var victimOnline = victimId != 0L ? FindOnlineByPlayerId(victimId) : null;
            // Falls back to float.MaxValue when either ZDO is missing, so the range check fails
            // instead of reading a null position.
            float distance = vz != null && o.Zdo != null ? Vector3.Distance(vz.GetPosition(), o.Zdo.GetPosition()) : float.MaxValue;
            // The request counts as busy if either player already takes part in any session, as
            // diablerist or as victim.
            bool duplicate = Sessions.Any(s => s.DiableristId == o.PlayerId || s.VictimId == o.PlayerId
                || s.DiableristId == victimId || s.VictimId == victimId);
            bool inSafeZone = InSafeZone(o.Zdo) || InSafeZone(vz);
            // Every fact gathered above goes to DiablerieRules.CheckStart, which returns one
            // verdict; Reason turns any non-Ok verdict into a message key for the requester.
            var check = DiablerieRules.CheckStart(
                me.IsVampire && VgState.VampirizmVampire(o.Zdo),
                victim != null && victim.IsVampire && VgState.VampirizmVampire(vz),
                victimOnline != null && Helpless(victimId),
                victimId == o.PlayerId,
                distance, S.DiablerieRange,
                duplicate,
                inSafeZone, S.SpawnZoneProtectsVampires);
            if (check != DiablerieCheck.Ok) {
                VgNet.ToPeer(o.Uid, "VG_DiablerieStop", VgNet.Pkg(Reason(check)));
                return;
            }
            // StartTime is ZNet game time and StartPos is the diablerist's position; TickSessions
            // measures channel time and movement from these.
            var s = new DiablerieSession {
                DiableristId = o.PlayerId, VictimId = victimId,
                DiableristUid = o.Uid, VictimUid = victimOnline.Uid,
                StartTime = ZNet.instance.GetTimeSeconds(),
                StartPos = o.Zdo.GetPosition()
            };
            Sessions.Add(s);
            // the timer is the server's; the client starts its meter when told to
            VgNet.ToPeer(o.Uid, "VG_DiablerieBegin", VgNet.Pkg(victimZdo, S.DiablerieChannelSeconds));
            VgNet.ToPeer(victimOnline.Uid, "VG_DiablerieVictim", VgNet.Pkg(true));
            Plugin.Log.LogInfo(string.Format(
                "Diablerie started: {0} (gen {1}) on {2} (gen {3})",
                me.Name, me.Generation, victim.Name, victim.Generation));
        }

        internal static void OnDiablerieCancel(long sender, ZPackage pkg) {
            if (!Ready(sender, out var o, out _)) return;
            // The client's reason string is passed on unchanged to both players' diablerie
            // sessions and to boss sessions.
            string reason = pkg.ReadString();
            CancelSessionsWith(o.PlayerId, reason);
            CancelBossSessions(o.PlayerId, reason);
        }

        /// <summary>
        /// Logs the player with platform id and cause, appends the no-sire line to the diablerie
        /// log file, reverts the client, updates clan membership, then saves and pushes the record.
        /// </summary>
        private static void RevertNoSire(OnlinePlayer o, PlayerRecord r, string cause) {
            Plugin.Log.LogWarning(string.Format(
                "{0} ({1}, {2}) is a vampire without a Blóðætt sire record ({3}); turned back into a mortal.",
                o.Name, o.PlayerId, o.PlatformId, cause));
            WriteLog(GenerationRegister.NoSireLogLine(global::System.DateTime.UtcNow, o.Name, o.PlayerId, cause));
            VgNet.ToPeer(o.Uid, "VG_RevertConversion", VgNet.Pkg("$vg_msg_p27_no_sire_reverted"));
            VampireClanMoves.OnLeftVampirism(o.PlayerId);
            Save(); Push(o, r);
        }

        private static bool IsServerTorpid(long playerId) {
            // False when there is no server entry. Otherwise TorporRules compares the stored wake
            // time with the current ticks.
            return TorporUntil.TryGetValue(playerId, out var u) && TorporRules.IsTorpid(u, VgState.NowTicks());
        }

        private static bool InSafeZone(ZDO zdo) {
            // With ClanWars not loaded there is no safe zone, and a null ZDO is never inside one.
            return zdo != null && Plugin.ClanWarsLoaded && ClanWarsCompat.InSpawnSafeZone(zdo.GetPosition());
        }

        private static void TickSessions() {
            double now = ZNet.instance.GetTimeSeconds();
            // Iterates over a copy because Cancel and Complete remove entries from Sessions.
            foreach (var s in Sessions.ToList()) {
                var d = FindOnlineByPlayerId(s.DiableristId);
                var v = FindOnlineByPlayerId(s.VictimId);
                // If either player is offline, the session is cancelled before any position is
                // read.
                if (d == null || v == null) { Cancel(s, "$vg_reason_server_disconnected"); continue; }
                float distance = Vector3.Distance(d.Zdo.GetPosition(), v.Zdo.GetPosition());
                float moved = Vector3.Distance(d.Zdo.GetPosition(), s.StartPos);
                bool torpid = Helpless(s.VictimId);
                // The victim must still be helpless and within DiablerieRange, and the
                // diablerist's movement from StartPos must pass CheckOngoing.
                var ongoing = DiablerieRules.CheckOngoing(torpid, distance, S.DiablerieRange, moved);
                if (ongoing != DiablerieCheck.Ok) { Cancel(s, Reason(ongoing)); continue; }
                // Example: with a channel of 10 s and 9.9995 s elapsed, 9.9995 + 0.001 is at least
                // 10, so the session completes on this tick.
                double less = 0.001; // avoid float rounding end early
                if (now - s.StartTime + less >= S.DiablerieChannelSeconds)
                    Complete(s, d, v, distance, moved, now - s.StartTime, torpid);
            }
        }

        /// <summary>
        /// Removes the session first, so a failed final check or an Invalid outcome also ends it.
        /// The final check repeats vampire, helplessness, range, movement, elapsed time and
        /// safe-zone conditions.
        /// </summary>
        private static void Complete(DiablerieSession s, OnlinePlayer d, OnlinePlayer v,
            float distance, float moved, double elapsed, bool torpid) {
            Sessions.Remove(s);
            var dr = _register.Get(s.DiableristId);
            var vr = _register.Get(s.VictimId);
            bool inSafeZone = InSafeZone(d.Zdo) || InSafeZone(v.Zdo);
            var finalCheck = DiablerieRules.CheckComplete(
                dr != null && dr.IsVampire && VgState.VampirizmVampire(d.Zdo),
                vr != null && vr.IsVampire && VgState.VampirizmVampire(v.Zdo),
                torpid, distance, S.DiablerieRange, moved, elapsed, S.DiablerieChannelSeconds,
                inSafeZone, S.SpawnZoneProtectsVampires);
            // On failure both players are told to stop and nothing in the register changes.
            if (finalCheck != DiablerieCheck.Ok) {
                VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg(Reason(finalCheck)));
                VgNet.ToPeer(s.VictimUid, "VG_DiablerieVictim", VgNet.Pkg(false));
                return;
            }
            // The register applies the outcome; Kind, the generations before and after, the stain
            // time and any returned seat all come from it.
            var outcome = _register.Diablerize(s.DiableristId, s.VictimId, S, NowUtc);

            VampireClanMoves.OnLeftVampirism(s.VictimId);
            if (outcome.Kind == DiablerieKind.Invalid) {
                VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg("$vg_reason_server_not_possible"));
                return;
            }

            // The victim's server torpor and stake are cleared before Save, so the saved state no
            // longer holds the victim helpless.
            TorporUntil.Remove(s.VictimId);
            Unstake(s.VictimId, null, "diablerie");
            Save();
            WriteLog(RegisterStore.FormatLogLine(outcome, dr.Name, vr.Name, global::System.DateTime.UtcNow));
            RaiseFeat67(s.DiableristId, Logic.Feats67.FeatKind67.Diablerie, 1, outcome.Kind.ToString(), s.VictimId);
            Plugin.Log.LogInfo(string.Format("Diablerie complete: {0} -> {1}: {2}, gen {3} -> {4}",
                dr.Name, vr.Name, outcome.Kind, outcome.DiableristGenerationBefore, outcome.DiableristGenerationAfter));
            // Blood loss applies only when the victim was weaker; every other kind sends 0.
            float bloodLoss = outcome.Kind == DiablerieKind.WeakerVictim ? S.WeakVictimBloodLossFraction : 0f;
            VgNet.ToPeer(s.VictimUid, "VG_Ashes", VgNet.Pkg());
            // Result order: kind as int, the diablerist's new generation, blood loss fraction,
            // stain-until.
            VgNet.ToPeer(s.DiableristUid, "VG_DiablerieResult", VgNet.Pkg((int)outcome.Kind, outcome.DiableristGenerationAfter, bloodLoss, outcome.StainUntilUtc));
            Push(d, dr); Push(v, vr);
            // Cross-clan case: the victim's seat goes back to its elder rather than to the
            // diablerist. The diablerist is told, the event goes to the BepInEx log and the
            // diablerie file, and then seat state is flushed, re-keyed and broadcast.
            if (outcome.SeatReturnedToElder != null) {
                var seat = _register.FindSeat(outcome.SeatReturnedToElder);
                string seatClan = GenerationRegister.SeatClan(seat);
                // Uses the raw seat id when FindSeat finds no seat.
                string seatName = seat != null ? Logic.ElderSeats.ElderDisplay(seat.Id, seat.ElderName) : outcome.SeatReturnedToElder;
                VgNet.ToPeer(s.DiableristUid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_seat_other_clan",
                    seatName, VampireClans24.Show(seatClan))));
                Plugin.Log.LogInfo("Diablerie across clans: " + dr.Name + " (" + dr.Bloodline + ") gains no seat; "
                    + outcome.SeatReturnedToElder + " (" + seatClan + ") returns to its elder.");
                // A tab-separated line with an invariant-culture UTC timestamp, matching the style
                // of the other diablerie log lines.
                WriteLog(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tdiablerist={2}({3})\tclan={4}\tseat={5}\tseatClan={6}",
                    global::System.DateTime.UtcNow, "seat_returned_other_clan", dr.Name, s.DiableristId, dr.Bloodline, outcome.SeatReturnedToElder, seatClan));
                FlushSeatLog();
                UpdateSeatKeys(true);
                BroadcastSeats(true);
            }
        }

        /// <summary>
        /// Removes the session and tells both players, the victim through VG_DiablerieVictim with
        /// false.
        /// </summary>
        private static void Cancel(DiablerieSession s, string reason) {
            Sessions.Remove(s);
            VgNet.ToPeer(s.DiableristUid, "VG_DiablerieStop", VgNet.Pkg(reason));
            VgNet.ToPeer(s.VictimUid, "VG_DiablerieVictim", VgNet.Pkg(false));
        }

        private static void CancelSessionsWith(long playerId, string reason) {
            // ToList takes a copy because Cancel removes from Sessions during the loop.
            foreach (var s in Sessions.Where(x => x.DiableristId == playerId || x.VictimId == playerId).ToList())
                Cancel(s, reason);
        }

        /// <summary>
        /// Maps each check to a localized message key. Unlisted values fall back to the enum name,
        /// which the client then receives as raw text.
        /// </summary>
        private static string Reason(DiablerieCheck c) {
            switch (c) {
                case DiablerieCheck.DiableristNotVampire: return "$vg_reason_server_not_vampire";
                case DiablerieCheck.VictimNotVampire: return "$vg_reason_server_target_not_vampire";
                case DiablerieCheck.VictimNotInTorpor: return "$vg_reason_server_target_not_torpid";
                case DiablerieCheck.SamePlayer: return "$vg_reason_server_invalid_target";
                case DiablerieCheck.OutOfRange: return "$vg_reason_server_out_of_range";
                case DiablerieCheck.DiableristMoved: return "$vg_reason_server_moved";
                case DiablerieCheck.DuplicateSession: return "$vg_reason_server_busy";
                case DiablerieCheck.InSpawnSafeZone: return "$vg_reason_server_safe_zone";
                case DiablerieCheck.TooEarly: return "$vg_reason_server_too_early";
                default: return c.ToString();
            }
        }

        /// <summary>
        /// Does nothing without a log path. Appends one line per call in UTF-8 without a byte-order
        /// mark; failures are logged and swallowed, so callers carry on.
        /// </summary>
        private static void WriteLog(string line) {
            if (_logPath == null) return;
            try { File.AppendAllText(_logPath, line + global::System.Environment.NewLine, new UTF8Encoding(false)); }
            catch (Exception e) { Plugin.Log.LogError("Could not write diablerie log: " + e.Message); }
        }

        // ----- admin command relay -----

        internal static void OnCommand(long sender, ZPackage pkg) {
            // Admin-ness is re-derived on the server; a client boolean is not trusted.
            string cmd = pkg.ReadString();
            // Splits on spaces and drops empty entries, so "a  b" yields two words.
            var words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool view78 = Logic.Admin78.AdminView78.IsCommand(words);
            bool panel82 = !view78 && PanelBackOnly82(sender, words);
            // Audit26 runs before any branch, so refused commands are recorded too. View commands
            // are audited against real admin status; the rest count as allowed when they are
            // back-only panel requests or AdminTools26.MayRun permits them.
            Audit26(sender, null, cmd, view78 ? IsRealAdminSender(sender) : (panel82 || AdminTools26.MayRun(IsAdminSender(sender), words)));
            if (view78) {
                VgNet.ToPeer(sender, "VG_CommandReply", VgNet.Pkg(TestAs78(sender, words)));
                return;
            }
            if (panel82) {
                VgNet.ToPeer(sender, "VG_CommandReply", VgNet.Pkg(OpenBackOnly82(sender)));
                return;
            }
            // Raid event commands are answered by VanillaRaids with its own reply, and processing
            // ends there.
            if (VanillaRaids.TryAdminEventCommand(sender, cmd, out var gated)) {
                VgNet.ToPeer(sender, "VG_CommandReply", VgNet.Pkg(gated));
                return;
            }
            string reply;
            // Refusals are checked in order: the server is not ready, the sender is not an admin,
            // and then the torpor refusal. Only after all three does RunCommand run.
            if (!Ready(sender, out var o, out var r)) reply = DedicatedRules.CommandRefusal(_register != null, false);
            else if (!IsAdminSender(sender)) reply = NotAdminText;
            else if (TorporCommandRefusal28(sender, cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) is string torpor) reply = torpor;
            else { try { reply = RunCommand(o, r, cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                   catch (Exception e) { reply = Logic.VgLang.T("$vg_cmd_server_failed", e.Message); Plugin.Log.LogError(e); }
                   // Runs after RunCommand whether it returned or threw, and its exceptions turn
                   // into a failure reply.
                   FlushSeatLog(); }
            // String equality compares values, so any reply equal to NotAdminText is replaced by
            // the Refusal78 text.
            if (reply == NotAdminText) reply = Refusal78(sender, NotAdminText);
            VgNet.ToPeer(sender, "VG_CommandReply", VgNet.Pkg(reply));
        }

        private static bool IsAdmin(long sender) {
            return IsAdminSender(sender);
        }

        /// <summary>
        /// Returns the reply to show and sets target only on a unique match. A missing register
        /// gives the not-ready key with empty rest, and a parse failure or a missing argument gives
        /// usage. Otherwise LookupReply builds the reply from the token and the candidate matches.
        /// </summary>
        internal static string Target(string[] a, CommandNameSpec spec, string usage, out PlayerRecord target, out string[] rest) {
            target = null;
            var reg = _register;
            if (reg == null) { rest = new string[0]; return "$vg_cmd_server_not_ready"; }
            // The predicate lets Parse recognise words that name an existing seat.
            var err = Logic.CommandNames.Parse(a, spec, w => reg.FindSeat(w) != null, out var token, out rest);
            if (err != Logic.NameParseResult.Ok) return usage;
            IReadOnlyList<PlayerRecord> matches;
            target = reg.FindByNameOrPrefix(token, out matches);
            // When the matched name has taken words from the arguments, rest is adjusted; if that
            // leaves a required argument missing, the target is dropped and usage is returned.
            if (target != null && Logic.CommandNames.ResolveSwallowed(token, ref rest, target.Name)
                    == Logic.SwallowResult.MissingArgument) { target = null; return usage; }
            return Logic.CommandNames.LookupReply(token, matches);
        }
    }

}
