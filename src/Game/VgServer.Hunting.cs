/*
 * Runs the hunting side of the server, with stake and stake-removal channels at its core.
 * OnChannelStart validates a request and adds a ChannelSession to Channels. TickChannels then
 * re-checks each session until it fails, in which case the actor gets VG_ChannelStop, or until its
 * Duration passes. A finished session either stakes the target through ApplyStake or wakes it
 * through Wake28. Staked state is kept in StakedUntil (expiry ticks) and StakerOf (who staked),
 * and Unstake clears both along with any Dragging entry that holds the victim. The same shared
 * state feeds dragging, final death, garlic bites, holy splashes, Fen and admin cures, and the
 * admin commands and resist status.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Hunting: stake by /stake (and /cure), presets by /expose.
    internal static partial class VgServer
    {
        /// <summary>
        /// Only logs; the helpless flag is noted in the log but does not stop the mist return.
        /// </summary>
        internal static void OnMistReturnLog(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var player, out _)) return;
            if (!AllowLogReport(sender, "mist-return")) return;
            // Fields are read in sender order: cause string, three floats for the death position,
            // then the safe-destination string.
            string cause = pkg.ReadString();
            Vector3 death = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            string safe = pkg.ReadString();
            bool helpless = Helpless(player.PlayerId);
            RevealCheck(player.Uid, "mist_return");
            Plugin.Log.LogInfo($"Mist Return: {player.Name} died at {Fmt(death)} (cause: {cause}); mist travels to {safe}."
                + (helpless ? " WARNING: the server considers this vampire torpid/staked (escape blocked)." : ""));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tmist_return\t{1}({2})\tat={3}\tcause={4}\tto={5}",
                DateTime.UtcNow, player.Name, player.PlayerId, Fmt(death), cause, safe));
        }

        /// <summary>
        /// Rounds each axis to a whole number in invariant culture, so (12.6, 3.2, -0.4) prints as
        /// (13,3,-0).
        /// </summary>
        private static string Fmt(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0},{2:0})", v.x, v.y, v.z); }

        // ========= Stake / staked state =========

        internal static void OnChannelStart(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var actor, out var me)) return;
            // Every refusal goes back to the actor as VG_ChannelStop carrying a localized reason.
            void err(string reason) { VgNet.ToPeer(actor.Uid, "VG_ChannelStop", VgNet.Pkg(reason)); }
            var kind = (VgHunt.ChannelKind)pkg.ReadInt();
            var targetZdoId = pkg.ReadZDOID();
            var targetZdo = ZDOMan.instance.GetZDO(targetZdoId);
            long targetPid = targetZdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            var target = targetPid != 0 ? _register.Get(targetPid) : null;
            var targetOnline = targetPid != 0 ? FindOnlineByPlayerId(targetPid) : null;
            // The target must be both registered and online, because the tick later looks the
            // target up by player id.
            if (targetOnline == null || target == null) { err(VgLang.T("$vg_reason_client_target_gone")); return; }
            // Only one channel per actor at a time.
            if (Channels.Any(x => x.ActorId == actor.PlayerId)) { err(VgLang.T("$vg_reason_stake_busy")); return; }

            float dist = Vector3.Distance(actor.Zdo.GetPosition(), targetZdo.GetPosition());
            // Vampire status requires both the register flag and the live ZDO state to agree.
            bool actorV = me.IsVampire && VgState.VampirizmVampire(actor.Zdo);
            bool targetV = target.IsVampire && VgState.VampirizmVampire(targetZdo);
            float duration;
            if (kind == VgHunt.ChannelKind.Stake)
            {
                var check = StakeRules.CanStake(targetPid == actor.PlayerId, actorV, true, targetV,
                    targetZdo.GetBool(ZDOVars.s_dead, false), IsServerStaked(targetPid), VgState.InMist(targetZdo),
                    dist, S5.StakeRange, ZdoHealth(targetZdo), ZdoMaxHealth(targetZdo), S5.StakeHealthFraction);
                if (check != StakeCheck.Ok) { err(VgHunt.Explain(check)); return; }
                duration = S5.StakeChannelSeconds;
            }
            else
            {
                // Any kind other than Stake is handled as stake removal. The actor must not be
                // helpless, the target must already be staked, and the actor must be within 2.85
                // units.
                if (Helpless(actor.PlayerId)) { err(VgLang.T("$vg_reason_stake_cannot_now")); return; }
                if (!IsServerStaked(targetPid)) { err(VgLang.T("$vg_reason_stake_not_staked")); return; }
                if (dist > 2.85f) { err(VgLang.T("$vg_reason_stake_too_far")); return; }
                duration = S5.StakeRemoveChannelSeconds;
            }
            // StartPos is kept so TickChannels can measure how far the actor has moved since the
            // channel began.
            Channels.Add(new ChannelSession
            {
                Kind = kind, ActorId = actor.PlayerId, TargetId = targetPid, ActorUid = actor.Uid, TargetUid = targetOnline.Uid,
                StartTime = ZNet.instance.GetTimeSeconds(), Duration = duration, StartPos = actor.Zdo.GetPosition()
            });
            VgNet.ToPeer(actor.Uid, "VG_ChannelBegin", VgNet.Pkg((int)kind, targetZdoId, duration));
            Plugin.Log.LogInfo($"{kind} started: {actor.Name} on {target.Name}");
        }

        internal static void OnChannelCancel(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var actor, out _)) return;
            string reason = pkg.ReadString();
            // Copies to a list before removing, because Channels cannot be changed while it is
            // being enumerated. The client's reason is only logged.
            foreach (var c in Channels.Where(x => x.ActorId == actor.PlayerId).ToList()) Channels.Remove(c);
            Plugin.Log.LogInfo($"{actor.Name}: channel cancelled ({VgText.Resolve(reason)}).");
        }

        private static void TickChannels()
        {
            double now = ZNet.instance.GetTimeSeconds();
            // Iterates a copy because sessions are removed inside the loop.
            foreach (var c in Channels.ToList())
            {
                var actor = FindOnlineByPlayerId(c.ActorId);
                var target = FindOnlineByPlayerId(c.TargetId);
                string fail = null;
                // Conditions are checked in order and the first failure wins. A missing player
                // comes first, then an actor who is staked, torpid or in mist, then checks
                // specific to the channel kind.
                if (actor == null || target == null) fail = VgLang.T("$vg_reason_stake_disconnected");
                else if (IsServerStaked(c.ActorId) || IsServerTorpid(c.ActorId) || VgState.InMist(actor.Zdo)) fail = VgLang.T("$vg_reason_stake_cannot_now");
                else
                {
                    float dist = Vector3.Distance(actor.Zdo.GetPosition(), target.Zdo.GetPosition());
                    float moved = Vector3.Distance(actor.Zdo.GetPosition(), c.StartPos);
                    if (c.Kind == VgHunt.ChannelKind.Stake)
                    {
                        var outcome = StakeRules.CheckChannel(dist, S5.StakeRange, moved, ZdoHealth(target.Zdo), ZdoMaxHealth(target.Zdo), S5.StakeHealthFraction);
                        if (outcome != StakeCheck.Ok) fail = VgHunt.Explain(outcome);
                        else if (VgState.InMist(target.Zdo) || target.Zdo.GetBool(ZDOVars.s_dead, false)) fail = VgLang.T("$vg_reason_client_target_gone");
                    }
                    else
                    {
                        // Removal tolerates 1.35 units of actor movement and uses the same 2.85
                        // reach as the start check.
                        if (!IsServerStaked(c.TargetId)) fail = VgLang.T("$vg_reason_stake_not_staked");
                        else if (moved > 1.35f) fail = VgLang.T("$vg_reason_client_moved");
                        else if (dist > 2.85f) fail = VgLang.T("$vg_reason_client_out_of_range");
                    }
                }
                if (fail != null)
                {
                    Channels.Remove(c);
                    VgNet.ToPeer(c.ActorUid, "VG_ChannelStop", VgNet.Pkg(fail));
                    continue;
                }
                // The 0.001 s slack lets a session finish on the tick that lands at its end. With
                // start 100 and duration 5, a tick at 104.9995 gives 4.9995 + 0.001 = 5.0005,
                // which is not below 5, so the session completes.
                if (now - c.StartTime + 0.001 < c.Duration) continue;
                // At this point actor is known to be online, because a null actor would have set
                // fail above.
                Channels.Remove(c);
                if (c.Kind == VgHunt.ChannelKind.Stake)
                {
                    ApplyStake(c.TargetId, c.ActorId, actor.Name);
                    RaiseFeat67(c.ActorId, Logic.Feats67.FeatKind67.StakeLanded, 1, "", c.TargetId);
                }
                else
                {
                    Wake28(c.TargetId, WakeKind.StakeRemoved, actor.Uid, actor.Name);
                }
                VgNet.ToPeer(c.ActorUid, "VG_ChannelDone", VgNet.Pkg((int)c.Kind));
            }
        }

        private static void ApplyStake(long victimId, long stakerId, string stakerName)
        {
            // Converts seconds to .NET ticks (10,000,000 per second), so 60 s adds 600,000,000
            // ticks. Restaking overwrites the expiry and the staker.
            float duration = WakeSecondsFor(_register.Get(victimId));
            long until = VgState.NowTicks() + (long)(duration * 10000000L);
            StakedUntil[victimId] = until;
            StakerOf[victimId] = stakerId;
            // Any other session involving the victim is cancelled once the victim is staked.
            CancelSessionsWith(victimId, VgLang.T("$vg_reason_diablerie_staked"));
            var v = FindOnlineByPlayerId(victimId);
            if (v != null) VgNet.ToPeer(v.Uid, "VG_Staked", VgNet.Pkg(until, stakerId));
            Plugin.Log.LogInfo($"{_register.Get(victimId)?.Name} was staked by {stakerName} for {duration:0} s.");
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tstaked\tvictim={1}({2})\tby={3}({4})",
                DateTime.UtcNow, _register.Get(victimId)?.Name, victimId, stakerName, stakerId));
            // The bounty runs after the stake state is set and is wrapped in try/catch, so a
            // failing payout is only logged and the stake stands.
            try { BountyOnStake40(victimId, stakerId); }
            catch (Exception e) { Plugin.Log.LogWarning($"Bounty stake payout failed: {e.Message}"); }
        }

        private static void Unstake(long victimId, string message, string by)
        {
            // Returns with no message or log when the player was not staked.
            if (!StakedUntil.Remove(victimId)) return;
            StakerOf.Remove(victimId);
            // Releases every dragger currently holding this victim.
            foreach (var k in Dragging.Where(x => x.Value == victimId).Select(x => x.Key).ToList()) Dragging.Remove(k);
            var v = FindOnlineByPlayerId(victimId);
            if (v != null) VgNet.ToPeer(v.Uid, "VG_Unstaked", VgNet.Pkg(message ?? ""));
            Plugin.Log.LogInfo($"{_register.Get(victimId)?.Name} unstaked ({by}).");
        }

        internal static void OnStakeEnded(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var player, out _)) return;
            // The client reports when its local stake duration passes; the server confirms only if its clock agrees.
            if (StakedUntil.TryGetValue(player.PlayerId, out long until) && until <= VgState.NowTicks() + 30000000L)
                Wake28(player.PlayerId, WakeKind.Timer, 0L, "");
        }

        // ========= Dragging (staked) =========

        internal static void OnDragUpdate(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var self, out var me)) return;
            var zdoid = pkg.ReadZDOID();
            Vector3 target = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            var zdo = ZDOMan.instance.GetZDO(zdoid);
            long targetId = zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            var victim = targetId != 0 ? FindOnlineByPlayerId(targetId) : null;
            // Helpless on the target id covers staked and torpid targets.
            bool staked = Helpless(targetId), canDrag = Rules30.MayDrag(me.IsVampire);
            // One dragger per victim (the first to start keeps the hold) and a small source-to-target step,
            // making the drag a chase rather than an instant relocation.
            bool valid = victim != null && staked && canDrag
                && Vector3.Distance(self.Zdo.GetPosition(), zdo.GetPosition()) <= 6f
                && Vector3.Distance(self.Zdo.GetPosition(), target) <= 3f
                && !Dragging.Any(d => d.Value == targetId && d.Key != self.PlayerId);
            // An invalid update also drops any hold this dragger already had.
            if (!valid) { Dragging.Remove(self.PlayerId); return; }
            Dragging[self.PlayerId] = targetId;
            // The victim's client receives the destination position and the dragger's id.
            var p = new ZPackage();
            p.Write(target);
            p.Write(self.PlayerId);
            VgNet.ToPeer(victim.Uid, "VG_DragTo", p);
        }

        internal static void OnDragStop(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var self, out _)) return;
            Dragging.Remove(self.PlayerId);
        }

        internal static void OnFinalDeath(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var victim, out var victimRec)) return;
            string reason = pkg.ReadString();
            // Any reason other than "fire" is recorded as "sun".
            var how = reason == "fire" ? "fire" : "sun";
            // With no recorded staker, 0 and an empty name are passed on.
            long stakerId = StakerOf.TryGetValue(victim.PlayerId, out var s) ? s : 0;
            string stakerName = stakerId != 0 ? (_register.Get(stakerId)?.Name ?? "") : "";
            FinalDeathServer28(victim, victimRec, how, stakerId, stakerName);
        }

        internal static void OnGarlicBite(long sender, ZPackage pkg)
        {
            // The sender is the player with garlic breath. The player the package names is the
            // vampire who bit them, and that vampire receives the garlic exposure.
            if (!Ready(sender, out var snapper, out _)) return;
            var targetZdoId = pkg.ReadZDOID();
            var targetZdo = ZDOMan.instance.GetZDO(targetZdoId);
            long victimPid = targetZdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            var victim = victimPid != 0 ? FindOnlineByPlayerId(victimPid) : null;
            if (victim == null || !IsVampirePeer(victim.Uid)) return;
            if (snapper.Zdo == null || Vector3.Distance(targetZdo.GetPosition(), snapper.Zdo.GetPosition()) > BiteSireMaxDistance) return;
            // The report gate is consulted only after the target and distance checks pass.
            if (!AllowReport(sender, "garlic")) return;
            float stacks = VgConfig34.S.BiteStacks;
            VgNet.ToPeer(victim.Uid, "VG_Expose", VgNet.Pkg("garlic", stacks, 0f));
            VgNet.ToPeer(victim.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_hunt_garlic_bite")));
            Plugin.Log.LogInfo($"{victim.Name} bit {snapper.Name}, who had Garlic breath: bite failed, {stacks:0} Garlic stacks.");
        }

        internal static void OnHolySplash(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var attacker, out _)) return;
            Vector3 origin = pkg.ReadVector3();
            // The claimed hit count is capped at MaxPending43c2, and a negative count makes the
            // loop run zero times. Package ids are read only inside the loop.
            int count = System.Math.Min(pkg.ReadInt(), MaxPending43c2);
            if (attacker.Zdo == null || !AllowReport(sender, "holy-splash")) return;
            if (Vector3.Distance(origin, attacker.Zdo.GetPosition()) > TorporAttackerMaxDistance) return;
            for (int i = 0; i < count; i++)
            {
                var z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                long pid = z?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                var p = pid != 0 ? FindOnlineByPlayerId(pid) : null;
                if (p == null || !VgState.IsVampire(z)) continue;
                // Hits are accepted up to 2 units beyond the splash radius, and only online
                // vampires are exposed.
                if (Vector3.Distance(z.GetPosition(), origin) > S5.HolySplashRadius + 2f) continue;
                VgNet.ToPeer(p.Uid, "VG_Expose", VgNet.Pkg("holy", S5.HolyExposureSeconds, S5.HolySplashDamage));
            }
        }

        internal static void OnFenCure(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var o, out var r)) return;
            var verdict = _register.CheckFenCure(o.PlayerId, VgState.VampirizmVampire(o.Zdo), GameNow, DayLengthSec);
            // Seals are flushed after the verdict is taken, whatever the verdict is.
            FlushEmbraceSeals();
            if (verdict == CureCheck.Ok) { DoCure(o, r, "Fen cure", consume: true); return; }
            // Sealed and WindowClosed produce the "sealed" message, and every other refusal
            // produces "no effect". The refusal path also saves.
            bool expired = verdict == CureCheck.Sealed || verdict == CureCheck.WindowClosed;
            VgNet.ToPeer(o.Uid, "VG_CureResult", VgNet.Pkg(false, false,
                expired ? "$vg_msg_embrace_cure_sealed" : "$vg_msg_embrace_cure_no_effect"));
            Plugin.Log.LogInfo($"{o.Name}: Fen cure refused ({verdict}).");
            Save();
        }

        private static void DoCure(OnlinePlayer o, PlayerRecord r, string how, bool consume)
        {
            // Seat, sire and Embrace time are read before _register.Cure, so the log reports the
            // values from before the cure.
            string seat = r.SeatId;
            long sire = r.SireId;
            // Elapsed time since the Embrace is divided by 60 for minutes: a 1800 difference logs
            // 30 min. A value of -1 means no Embrace time was recorded, and the minutes clause is
            // then left out.
            long sinceMin = r.EmbracedUtc > 0 ? (NowUtc - r.EmbracedUtc) / 60 : -1;
            // Any how other than "Fen cure" is recorded as an admin cure with actor label "admin".
            _register.Cure(o.PlayerId, how == "Fen cure" ? "fen_cure" : "admin_cure", 0L, how == "Fen cure" ? "" : "admin", NowUtc);
            SectClans.VampireClanMoves.OnLeftVampirism(o.PlayerId);
            // Curing also lifts any stake, passing how as the reason in the log.
            Unstake(o.PlayerId, null, how);
            Save();
            Push(o, r); BroadcastSeats(true);
            // The consume flag is forwarded to the client; the Fen cure passes true and the admin
            // cure false.
            VgNet.ToPeer(o.Uid, "VG_CureResult", VgNet.Pkg(true, consume,
                VgLang.T("$vg_msg_embrace_human_again")));
            Plugin.Log.LogInfo($"{how}: {o.Name} cured to human" + (sinceMin >= 0 ? $" {sinceMin} min after the Embrace" : "")
                + (sire != 0 ? $", sire link to {_register.Get(sire)?.Name ?? sire.ToString()} removed" : "")
                + (seat != null ? $", seat {seat} {VgText.Resolve(_register.SeatLeftText(seat))}" : "") + ".");
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tcure\t{1}({2})\thow={3}\tseat={4}", DateTime.UtcNow, o.Name, o.PlayerId, how, seat ?? "-"));
        }

        // ----- Other /v commands (part 5): resist, stake, expose, mistcd, cure -----
        private static string RunCommandP5(OnlinePlayer self, PlayerRecord me, string sub, string[] a)
        {
            // Returns null for subcommands not handled here.
            switch (sub)
            {
                case "resist":
                    // Echoes the remaining arguments back, turning a literal backslash-n into a
                    // real line break.
                    if (a.Length > 1) return string.Join(" ", a.Skip(1)).Replace("\\n", "\n");
                    return VgLang.T("$vg_cmd_resist_no_data");
                // An admin stake requires the target to be online, vampire by both the register
                // and the ZDO, not already staked and not in mist. The issuer is recorded as the
                // staker with an "(admin)" label.
                case "stake": { var t = Target(a, CommandNames.Stake, VgLang.T("$vg_cmd_stake_usage", NameUsage), out var tr, out var _); if (t != null) return t; var to = FindOnlineByPlayerId(tr.PlayerId); if (to == null) return VgLang.T("$vg_cmd_hunt_no_player", tr.Name);
                        if (!tr.IsVampire || !VgState.VampirizmVampire(to.Zdo)) return VgLang.T("$vg_cmd_hunt_not_vampire", tr.Name);
                        if (IsServerStaked(tr.PlayerId)) return VgLang.T("$vg_cmd_stake_already", tr.Name);
                        if (VgState.InMist(to.Zdo)) return VgLang.T("$vg_cmd_stake_mist", tr.Name);
                        ApplyStake(tr.PlayerId, me.PlayerId, me.Name + " (admin)"); return VgLang.T("$vg_cmd_stake_done", tr.Name, WakeSecondsFor(tr).ToString("0"));
                    }
                case "expose": {
                    var usage = VgLang.T("$vg_cmd_hunt_expose_usage", NameUsage);
                    var t2 = Target(a, CommandNames.Expose, usage, out var tr2, out var ex);
                    if (t2 != null) return t2;
                    // Expects a kind followed by seconds parsed in invariant culture. Any missing
                    // or unparseable value returns the usage text.
                    if (ex.Length < 2 || !float.TryParse(ex[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return usage;
                    string kind = ex[0].ToLowerInvariant();
                    var tto = FindOnlineByPlayerId(tr2.PlayerId); if (tto == null) return VgLang.T("$vg_cmd_hunt_no_player", tr2.Name);
                    // Admin exposure carries zero damage; the kind is lowercased and passed on
                    // unchecked.
                    VgNet.ToPeer(tto.Uid, "VG_Expose", VgNet.Pkg(kind, seconds, 0f)); return VgLang.T("$vg_cmd_hunt_expose_done", tr2.Name, kind, seconds.ToString("0.#"));
                }
                case "mistcd":
                    // Only the exact argument "reset" is accepted.
                    if (a.Length < 2 || a[1] != "reset") return VgLang.T("$vg_cmd_mist_usage");
                    me.MistCooldownUntilUtc = 0; Save();
                    return VgLang.T("$vg_cmd_mist_reset");
                case "cure": { var t = Target(a, CommandNames.Cure, VgLang.T("$vg_cmd_hunt_cure_usage", NameUsage), out var tr, out var _); if (t != null) return t; var to = FindOnlineByPlayerId(tr.PlayerId); if (to == null) return VgLang.T("$vg_cmd_hunt_no_player", tr.Name);
                        // A cure is refused only when neither the register nor the ZDO marks the
                        // target as a vampire. Stake, by contrast, requires both.
                        if (!tr.IsVampire && !VgState.VampirizmVampire(to.Zdo)) return VgLang.T("$vg_cmd_hunt_not_vampire", tr.Name);
                        DoCure(to, tr, "Admin cure", consume: false); return VgLang.T("$vg_cmd_hunt_cured", tr.Name);
                    }
            }
            return null;
        }

        // ----- /resist status -----
        private static string StatusP5(OnlinePlayer self, PlayerRecord me)
        {
            var ratings = VgState.Resist(self.Zdo);
            var rows = new System.Collections.Generic.List<string>();
            if (me.IsVampire) rows.Add(VgLang.T("$vg_cmd_resist_status", VgResist.RatingsText(ratings)));
            if (IsServerStaked(me.PlayerId)) rows.Add(VgLang.T("$vg_cmd_stake_status"));
            // Remaining cooldown is shown in minutes rounded up, so 90 units left shows as 2.
            if (me.MistCooldownUntilUtc > NowUtc) rows.Add(VgLang.T("$vg_cmd_mist_status", Math.Ceiling((me.MistCooldownUntilUtc - NowUtc) / 60.0)));
            rows.Add(StatusVillages(me));
            return VgLang.Concat(rows.ToArray());
        }

        internal static bool IsVampirePeer(long uid)
        {
            if (_register == null) return false;
            var o = FindOnlineBySender(uid);
            var r = o != null ? _register.Get(o.PlayerId) : null;
            // A peer counts as a vampire only if it is online and both the register record and its
            // live ZDO mark it as one.
            return r != null && r.IsVampire && VgState.VampirizmVampire(o.Zdo);
        }
    }
}
