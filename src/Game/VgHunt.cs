/*
 * Client-side handling of a vampire being hunted and of a human hunting one. Server RPC handlers
 * (staked, unstaked, drag point, channel begin/stop/done, exposure, cure result) update static
 * fields for the stake deadline, channel and drag. Those values are mirrored onto the local
 * player's ZDO, but only when that player owns it. Update is the per-frame driver: it enforces the
 * local stake expiry, cancels a channel that is no longer valid, reacts to the Use key on a
 * hovered body, and sends drag points. It also runs the aura check and replication at half-second
 * intervals. Requests go out through VgNet.ToServer and nothing changes state until the server
 * answers, except cancels and drag stops, which are cleared locally first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using ZaltaVel.Game.Downed;
using ZaltaVel.Logic;
using Vampirizm.Core;

namespace ZaltaVel.Game
{
    // Being hunted: stakes, dragging, rescue, and the exposures.
    internal static class VgHunt
    {
        /// <summary>
        /// Values start at 1 so that default(ChannelKind), which is 0, means no channel;
        /// Channelling and every reset rely on that.
        /// </summary>
        internal enum ChannelKind { Stake = 1, Rescue = 2 }

        /// <summary>
        /// Zero means not staked. A non-zero value already in the past means the stake lapsed
        /// locally and Update has not yet cleared it.
        /// </summary>
        static long _stakedUntil;             // ticks when release is possible
        /// <summary>
        /// Time.time of the last drag point from OnDragTo. Starting at -100 makes the 0.75 s
        /// freshness test fail until a first point arrives.
        /// </summary>
        static float _dragSeenAt = -100f;
        static Vector3 _dragPoint;
        /// <summary>
        /// Player ID of the dragger from the last OnDragTo package; Replicate publishes it only
        /// while the drag point is fresh.
        /// </summary>
        static long _draggedBy;
        /// <summary>
        /// Next Time.time at which Update calls Replicate.
        /// </summary>
        static float _nextReplicate;
        /// <summary>
        /// Time of the last VG_ChannelStart request; TryStake and HandleUse both check it, so one
        /// request per 1.5 s covers both stake and rescue.
        /// </summary>
        static float _requestAt = -100f;
        /// <summary>
        /// ZDOID of the body this player is dragging; None when not dragging.
        /// </summary>
        static ZDOID _dragging = ZDOID.None;

        [ThreadStatic] internal static bool InSunTick;
        [ThreadStatic] internal static bool InSilverTick;

        /// <summary>
        /// An expired deadline reads as not staked even before ClearStake runs, so code gated on
        /// Staked stops at the deadline itself.
        /// </summary>
        internal static bool Staked => _stakedUntil > 0 && VgState.NowTicks() < _stakedUntil;

        // --- channelling (Stake / Pull Stake) ---
        static ChannelKind _channel;
        /// <summary>
        /// Update cancels the channel when this ZDO disappears or moves out of range.
        /// </summary>
        static ZDOID _channelTarget;
        /// <summary>
        /// Start time for the progress bar in OnGUI.
        /// </summary>
        static float _channelBegan;
        /// <summary>
        /// Sent by the server and used only to scale the progress bar; the local code never ends a
        /// channel on its own timer.
        /// </summary>
        static float _channelDuration;
        /// <summary>
        /// Moving more than 1 m from this point cancels the channel in Update.
        /// </summary>
        static Vector3 _channelStart;
        /// <summary>
        /// HandleUse sets this to 0 so the first drag point goes out on the next Update.
        /// </summary>
        static float _nextDragSend;

        // Exposure stacks: re-casting the spell adds to the timer.
        static float _nextAura;
        /// <summary>
        /// Raised by Expose and stepped on every aura tick; any value above 0 counts as exposed.
        /// </summary>
        static float _garlicStacks;
        /// <summary>
        /// A value of -1 means no previous step, so the first StepGarlic after a clear uses an
        /// elapsed time of 0.
        /// </summary>
        static double _garlicStepAt = -1d;
        // A final death that is moments away; holds for a second while staked or in torpor.
        static float _finalDeathAt = -100f;
        internal static string FinalDeathCause = "";
        internal static float GarlicStacks { get { return _garlicStacks; } }

        internal static bool FinalDeathPending
        {
            // True for one second after being set, and only while staked or in torpor. For
            // example, if it is set at t=10, it still reads true at 10.9 but false at 11.0, or
            // sooner if the stake and torpor both end.
            get { return (Staked || VgClient.InTorpor) && Time.time - _finalDeathAt < 1f; }
            // Setting false moves the timestamp to -100 so the window is closed at once.
            set { _finalDeathAt = value ? Time.time : -100f; }
        }

        /// <summary>
        /// Clears only in-memory state. The ZDO is left alone and the server is not told, unlike
        /// ClearStake and CancelChannel.
        /// </summary>
        internal static void Reset()
        {
            _stakedUntil = 0;
            _channel = default(ChannelKind);
            _dragging = ZDOID.None;
            FinalDeathPending = false;
            ClearGarlic();
            HolyAura.Reset();
        }

        // Per-frame hold state follows the local player object, not a session flag.
        // A respawn rebuilds Player.m_localPlayer while the vampire/staked ZDO state
        // is still current, so the channel, drag and stale flags are reset here.
        internal static void OnLocalSpawned(Player p)
        {
            _channel = default(ChannelKind);
            _dragging = ZDOID.None;
            FinalDeathPending = false;

            // The stake and mist keys are wiped only when no stake is live locally, so a respawn
            // during a live stake keeps it replicated.
            if (!Staked)
            {
                ZDO cleanup = VgState.Zdo(p);
                if (cleanup != null && p.m_nview.IsOwner())
                {
                    cleanup.Set("vg_staked_until", 0L);
                    cleanup.Set("vg_mist", false);
                }
            }

            // Spawn re-apply clears drag state tied to the body being carried.
            ZDO z = VgState.Zdo(p);
            // ZDO writes here and elsewhere in this class happen only while the local view owns
            // the object.
            if (z != null && p.m_nview.IsOwner())
            {
                z.Set("vg_dragged_by", 0L);
                z.Set("vg_garlic_exposed_until", 0L);
                z.Set("vg_holy_exposed_until", 0L);
                z.Set("vg_garlic_breath_until", 0L);
            }
        }

        internal static bool HolyExposed(Player p)
        {
            // Read from the status effect, so it works for any player carrying it, not only the
            // local one.
            return VgEffects5.Has(p, VgEffects5.HolyExposureHash);
        }

        internal static bool GarlicExposed(Player p)
        {
            // Stacks are held locally, so any player other than the local one always reads as not
            // garlic-exposed here.
            return p != null && p == Player.m_localPlayer && _garlicStacks > 0f;
        }

        static void ClearGarlic()
        {
            _garlicStacks = 0f;
            _garlicStepAt = -1d;
        }

        static void StepGarlic(Player p, bool inSource)
        {
            double now = Time.timeAsDouble;
            // Elapsed seconds since the last step, capped at 5. A 12 s gap gives 5; the first step
            // after ClearGarlic gives 0.
            float dt = _garlicStepAt < 0d ? 0f : (float)Math.Min(5d, now - _garlicStepAt);
            _garlicStepAt = now;
            // Garlic34.Step gets the current stacks, the elapsed time, whether a source is near,
            // the local garlic resist, config and the blood-moon build; its result replaces the
            // stacks.
            _garlicStacks = Garlic34.Step(_garlicStacks, dt, inSource,
                VgResist.Local.Garlic, VgConfig34.S, BloodMoon37.GarlicBuild(ZaltaVel.Game.BloodMoon37Game.Active, VgConfig37M.Effects()));
            ShowGarlic(p);
        }

        static void ShowGarlic(Player p)
        {
            // Keeps the status-effect icon in step with the stacks: shown while they are above 0,
            // removed at 0.
            VgEffects5.Toggle(p, VgEffects5.GarlicExposureSE, VgEffects5.GarlicExposureHash,
                _garlicStacks > 0f);
        }

        // --- blood thief escape windows ---

        internal static bool EscapeBlocked(Player p)
        {
            // Torpor and the local stake block without a ZDO read; otherwise the ZDO's
            // escape-block deadline decides.
            return VgClient.InTorpor || Staked || VgState.EscapeBlocked(VgState.Zdo(p));
        }

        internal static void SetEscapeBlocked(Player p, long untilTicks)
        {
            ZDO z = VgState.Zdo(p);
            if (z == null || !p.m_nview.IsOwner()) return;
            // Only ever extends the deadline, except that 0 always clears it. With 500 stored, 300
            // is ignored, 800 replaces it and 0 clears it.
            if (untilTicks > z.GetLong("vg_escape_blocked_until", 0L) || untilTicks == 0L)
                z.Set("vg_escape_blocked_until", untilTicks);
        }

        // Ends any running Vampirizm ability (bat form, invisibility, blood rage).
        internal static void EndVampirizmAbilities(Player p)
        {
            // Acts on the local controller, not on p.
            VampireController vc = VampireController.Local;
            if (vc == null) return;
            // Each ability is ended in its own try so a throw from one still lets the others end;
            // exceptions are swallowed.
            try { if (vc.BatForm != null && vc.BatForm.Active) vc.BatForm.End(false); } catch { }
            try { if (vc.Invisibility != null && vc.Invisibility.Active) vc.Invisibility.Toggle(); } catch { }
            try { if (vc.BloodRage != null && vc.BloodRage.Active) vc.BloodRage.Toggle(); } catch { }
        }

        internal static void OnStaked(long sender, ZPackage pkg)
        {
            // Package order is the release time in ticks, then the staker's ID.
            long until = pkg.ReadLong();
            long stakerId = pkg.ReadLong();
            Player p = Player.m_localPlayer;
            // A missing or dead local player ignores the stake entirely.
            if (p == null || p.IsDead()) return;

            _stakedUntil = until;
            ZDO z = VgState.Zdo(p);
            if (z != null && p.m_nview.IsOwner()) { z.Set("vg_staked_until", until); z.Set("vg_staker", stakerId); }

            // Keep escape blocked a little past the release.
            SetEscapeBlocked(p, until + 20000000L);   // +2 s
            VgBloodSense.Stop(p);
            EndVampirizmAbilities(p);
            VgClient.CancelChannel(VgLang.T("$vg_reason_hunt_staked"), true);
            VgMist.Abort(p);
            DownedModule.OnLocalStaked(p);
            // A staked player cannot keep a channel or a drag running; both paths also tell the
            // server.
            if (Channelling) CancelChannel(VgLang.T("$vg_reason_hunt_staked"));
            if (!_dragging.IsNone()) StopDrag(VgLang.T("$vg_reason_hunt_staked"));
            // Remaining ticks as seconds, clamped at 0 if the deadline has passed. 30,000,000
            // ticks ahead gives 3 s for the status effect.
            float duration = (float)TimeSpan.FromTicks(Math.Max(0L, until - VgState.NowTicks())).TotalSeconds;
            VgEffects5.Apply(p, VgEffects5.StakedSE, VgEffects5.StakedHash, duration);
            VgClient.Show(VgLang.T("$vg_msg_stake_staked"));
        }

        internal static void OnUnstaked(long sender, ZPackage pkg)
        {
            string reason = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // The server sent the release, so it is not told again.
            ClearStake(p, false);
            if (!string.IsNullOrEmpty(reason)) VgClient.Show(VgText.Resolve(reason));
        }

        // The server already knows the stake ended; reconcile silently.
        internal static void ClearStakeFromServer(Player p)
        {
            ClearStake(p, false);
        }

        internal static float StakedSecondsLeft
        {
            get { return !Staked ? 0f : (float)TimeSpan.FromTicks(
                Math.Max(0L, _stakedUntil - VgState.NowTicks())).TotalSeconds; }
        }

        static void ClearStake(Player p, bool tellServer)
        {
            // Read before zeroing so the server is told only when a stake was actually held.
            bool wasStaked = _stakedUntil > 0;
            _stakedUntil = 0;
            ZDO z = VgState.Zdo(p);
            if (z != null && p.m_nview.IsOwner())
            {
                z.Set("vg_staked_until", 0L);
                z.Set("vg_staker", 0L);
                // Also drops the escape block that OnStaked pushed 2 s past release.
                z.Set("vg_escape_blocked_until", 0L);
            }
            if (VgEffects5.Has(p, VgEffects5.StakedHash))
                p.GetSEMan().RemoveStatusEffect(VgEffects5.StakedHash, true);
            // A stake that ran out locally is reported so the server clears it too.
            if (wasStaked && tellServer) VgNet.ToServer("VG_StakeEnded", VgNet.Pkg());
            // Undoes the forced walk that DragMove turns on.
            p.SetWalk(false);
        }

        // --- dragging ---

        internal static void OnDragTo(long sender, ZPackage pkg)
        {
            // Package order is the point, then the dragger's player ID.
            _dragPoint = pkg.ReadVector3();
            _draggedBy = pkg.ReadLong();
            _dragSeenAt = Time.time;
        }

        // True while we are being dragged.
        internal static bool DragMove(Player p, out Vector3 dir)
        {
            dir = Vector3.zero;
            bool canBeDragged = Rules30.CanBeDragged(Staked, VgClient.InTorpor);
            // A drag point older than 0.75 s means the drag ended. The forced walk is released
            // only if the body is still in a draggable state.
            if (!canBeDragged || Time.time - _dragSeenAt > 0.75f)
            {
                if (canBeDragged && p.GetWalk()) p.SetWalk(false);
                return false;
            }
            // Head toward the dragger's point; close enough and we stop.
            Vector3 to = _dragPoint - p.transform.position;
            // Only the horizontal offset is used, so height differences do not count toward
            // distance or direction.
            to.y = 0f;
            p.SetWalk(true);
            // Within 0.4 m the method still reports being dragged but leaves dir at zero, so the
            // body holds still. A point 0.3 m away returns true with no motion.
            if (to.magnitude < 0.4f) return true;
            dir = to.normalized;
            return true;
        }

        // --- the vampire's side ---

        internal static bool Channelling { get { return _channel != default(ChannelKind); } }

        internal static bool TryStake(Player self)
        {
            // False is returned only for a vampire; every other path returns true, including those
            // that only show a refusal.
            if (VgState.IsVampire(self)) return false;   // a vampire cannot stake
            // The nearest unstaked vampire in range, not only the crosshair target.
            Player vampire = NearestVampire(self, VgConfig5.S.StakeRange + 0.5f, v => !VgState.IsStaked(v));
            if (vampire == null)
            {
                VgClient.Show(VgLang.T("$vg_msg_stake_none_close"));
                return true;
            }
            // An active channel or a request within the last 1.5 s blocks a new one silently.
            if (Channelling || Time.time - _requestAt < 1.5f) return true;
            ZDO zdo = VgState.Zdo(vampire);
            // A local pre-check with the staker fixed as a human holding a stake and the target as
            // a vampire; the server makes the final decision.
            StakeCheck check = StakeRules.CanStake(samePlayer: false, stakerIsVampire: false,
                holdsStake: true, targetIsVampire: true,
                targetDead: vampire.IsDead(), targetStaked: VgState.IsStaked(zdo),
                targetInMist: VgState.InMist(zdo),
                distance: Vector3.Distance(self.transform.position, vampire.transform.position),
                range: VgConfig5.S.StakeRange,
                targetHealth: vampire.GetHealth(), targetMaxHealth: vampire.GetMaxHealth(),
                thresholdFraction: VgConfig5.S.StakeHealthFraction,
                targetDowned: DownedModule.IsDowned(vampire));
            if (check != StakeCheck.Ok) { VgClient.Show(Explain(check)); return true; }
            _requestAt = Time.time;
            // Only a request: _channel is set when the server replies through OnChannelBegin.
            VgNet.ToServer("VG_ChannelStart", VgNet.Pkg((int)ChannelKind.Stake, vampire.GetZDOID()));
            return true;
        }

        internal static string Explain(StakeCheck c)
        {
            switch (c)
            {
                case StakeCheck.HealthTooHigh: return VgLang.T("$vg_reason_stake_health_high");
                case StakeCheck.OutOfRange: return VgLang.T("$vg_reason_stake_out_of_range");
                case StakeCheck.AlreadyStaked: return VgLang.T("$vg_reason_stake_already");
                case StakeCheck.TargetInMist: return VgLang.T("$vg_reason_stake_mist");
                case StakeCheck.StakerNotHuman: return VgLang.T("$vg_reason_stake_not_human");
                case StakeCheck.TargetNotVampire: return VgLang.T("$vg_reason_stake_not_vampire");
                case StakeCheck.NoStake: return VgLang.T("$vg_reason_stake_no_stake");
                // Any other result, including ones not listed, falls back to a generic refusal.
                default: return VgLang.T("$vg_reason_client_cannot_now");
            }
        }

        static Player NearestVampire(Player self, float range, Func<Player, bool> extra)
        {
            Player best = null;
            // Starting at range excludes anyone farther. Because of <=, the later of two equally
            // distant players wins.
            float bestDist = range;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == self || p.IsDead() || !VgState.IsVampire(p)) continue;
                if (!extra(p)) continue;
                float d = Vector3.Distance(self.transform.position, p.transform.position);
                if (d <= bestDist) { best = p; bestDist = d; }
            }
            return best;
        }

        internal static void OnChannelBegin(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Package order is kind, target ZDOID, then duration; a non-zero kind makes
            // Channelling true.
            _channel = (ChannelKind)pkg.ReadInt();
            _channelTarget = pkg.ReadZDOID();
            _channelDuration = pkg.ReadSingle();
            _channelBegan = Time.time;
            _channelStart = p.transform.position;
            VgClient.Show(_channel == ChannelKind.Stake
                ? VgLang.T("$vg_msg_stake_staking")
                : VgLang.T("$vg_msg_stake_pulling"));
        }

        internal static void OnChannelStop(long sender, ZPackage pkg)
        {
            string reason = pkg.ReadString();
            // If no channel was running, the stop means the server refused the start, so a
            // different message is shown.
            bool wasChanneling = Channelling;
            _channel = default(ChannelKind);
            VgClient.Show(wasChanneling
                ? VgLang.T("$vg_msg_hunt_interrupted", reason)
                : VgLang.T("$vg_msg_hunt_not_possible", reason));
        }

        internal static void OnChannelDone(long sender, ZPackage pkg)
        {
            // The kind is read before the state is cleared.
            ChannelKind kind = (ChannelKind)pkg.ReadInt();
            _channel = default(ChannelKind);
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (kind == ChannelKind.Stake)
            {
                // The stake is used up.
                Inventory inv = p.GetInventory();
                // After a successful stake, one wooden stake is removed; only the first matching
                // stack is considered.
                ItemDrop.ItemData stake = inv.GetAllItems().FirstOrDefault(i => VgItems.Is(i, "VG_WoodenStake"));
                if (stake != null)
                {
                    // Unequipped first so an equipped stake is not removed from the hands while in
                    // use.
                    if (p.IsItemEquiped(stake)) p.UnequipItem(stake, false);
                    inv.RemoveOneItem(stake);
                }
                VgClient.Show(VgLang.T("$vg_msg_stake_done"));
            }
            else
            {
                VgClient.Show(VgLang.T("$vg_msg_stake_pulled"));
            }
        }

        /// <summary>
        /// The only sender of VG_ChannelCancel. State is cleared before sending, so repeated calls
        /// do nothing.
        /// </summary>
        static void CancelChannel(string reason)
        {
            if (!Channelling) return;
            _channel = default(ChannelKind);
            VgNet.ToServer("VG_ChannelCancel", VgNet.Pkg(reason));
            VgClient.Show(VgLang.T("$vg_msg_hunt_interrupted", reason));
        }

        // Damage cuts the channel and also drops a drag.
        internal static void OnLocalDamaged(float damage)
        {
            // Zero or negative damage interrupts nothing.
            if (damage <= 0f) return;
            if (Channelling) CancelChannel(VgLang.T("$vg_reason_client_took_damage"));
            if (!_dragging.IsNone()) StopDrag(VgLang.T("$vg_reason_client_took_damage"));
        }

        static void StopDrag(string reason)
        {
            // The ZDOID is cleared before notifying the server, so a second call is a no-op. A
            // null or empty reason makes the stop silent, as when Use is released.
            if (_dragging.IsNone()) return;
            _dragging = ZDOID.None;
            VgNet.ToServer("VG_DragStop", VgNet.Pkg());
            if (!string.IsNullOrEmpty(reason)) VgClient.Show(VgLang.T("$vg_msg_hunt_drag_stopped", reason));
        }

        // --- hover ---

        // The staked or torpid body the crosshair is resting on, within range.
        static Player HoveredStaked(Player self, float range)
        {
            // Only another player in a draggable state (staked or torpid per Rules30) within range
            // qualifies.
            Player p = self.GetHoverCreature() as Player;
            if (p == null || p == self || !Rules30.CanBeDragged(VgState.IsStaked(p), VgState.IsTorpid(p))) return null;
            return Vector3.Distance(self.transform.position, p.transform.position) <= range ? p : null;
        }

        // The hover line for a staked body: pull the stake, drag, and the beheading prompt.
        internal static string HoverPrompt(Player target)
        {
            Player p = Player.m_localPlayer;
            // Empty unless the target is a staked player other than the local one. The three parts
            // are joined, and each may be empty.
            if (p == null || target == p || !VgState.IsStaked(target)) return "";
            return VgText.L("$vg_hover_p30_pull_stake")
                + DragHover(p, true, VgState.IsTorpid(target))
                + ZaltaVel.Game.Torpor28Game.BeheadClient28.HoverPrompt(p);
        }

        internal static string DragHover(Player self, bool targetStaked, bool targetTorpid)
        {
            // The drag hint appears only when Rules30.ShowsDrag allows it for this role and body
            // state.
            if (self == null || !Rules30.ShowsDrag(VgState.IsVampire(self), targetStaked, targetTorpid)) return "";
            return VgText.L("$vg_hover_p30_drag");
        }

        // --- per-frame work ---

        internal static void Update(Player p)
        {
            if (p == null) return;
            VgSettings5 s = VgConfig5.S;

            // The server sends the release; the local expiry guard is a hard stop in
            // case that signal was lost, and then tells the server.
            if (_stakedUntil > 0)
            {
                // A dead player's stake is dropped silently. A lapsed stake is dropped and
                // reported, covering a release signal that never arrived.
                if (p.IsDead()) ClearStake(p, false);
                else if (!Staked)
                {
                    ClearStake(p, true);
                    VgClient.Show(VgLang.T("$vg_msg_stake_gone"));
                }
            }

            // Channelling: let go when anything walks off.
            if (Channelling)
            {
                // A missing ZDOMan gives a null target and cancels the channel the same way a
                // vanished ZDO does.
                ZDO target = ZDOMan.instance?.GetZDO(_channelTarget);
                if (target == null) CancelChannel(VgLang.T("$vg_reason_client_target_gone"));
                else if (Vector3.Distance(p.transform.position, _channelStart) > 1f)
                    CancelChannel(VgLang.T("$vg_reason_client_moved"));
                else if (Vector3.Distance(p.transform.position, target.GetPosition()) >
                         (_channel == ChannelKind.Stake ? s.StakeRange : 2.5f) + 0.35f)
                    CancelChannel(VgLang.T("$vg_reason_client_out_of_range"));
            }

            // Runs before the drag block, so a drag started this frame is checked in the same
            // frame.
            if (!p.IsDead() && !VgClient.ActionsBlocked) HandleUse(p);

            // Dragging: the right target moves us along, and we let go with it.
            if (!_dragging.IsNone())
            {
                ZDO z = ZDOMan.instance?.GetZDO(_dragging);
                // Checked in order: body gone or no longer draggable, Use released, then attached,
                // teleporting or dead; only then is a point sent.
                if (z == null || !Rules30.CanBeDragged(VgState.IsStaked(z), VgState.IsTorpid(z)))
                    StopDrag(VgLang.T("$vg_reason_hunt_stake_gone"));
                else if (!ZInput.GetButton("Use")) StopDrag(null);
                else if (p.IsAttached() || p.IsTeleporting() || p.IsDead())
                    StopDrag(VgLang.T("$vg_reason_hunt_moved_away"));
                else if (Time.time >= _nextDragSend)
                {
                    // At most five drag points a second.
                    _nextDragSend = Time.time + 0.2f;
                    Vector3 behind = p.transform.forward;
                    behind.y = 0f;
                    // The point sits 1.5 m behind the dragger on the horizontal plane. Facing +z
                    // at the origin gives (0, 0, -1.5).
                    Vector3 point = p.transform.position - behind.normalized * 1.5f;
                    VgNet.ToServer("VG_DragUpdate", VgNet.Pkg(_dragging, point.x, point.y, point.z));
                }
            }

            // Aura checks and replication each run at most twice a second.
            if (Time.time >= _nextAura)
            {
                _nextAura = Time.time + 0.5f;
                UpdateAuras(p, s);
            }

            // Our replicated view of our own state, for the dots.
            if (Time.time >= _nextReplicate)
            {
                _nextReplicate = Time.time + 0.5f;
                Replicate(p);
            }
        }

        static void Replicate(Player p)
        {
            ZDO z = VgState.Zdo(p);
            // Only the owner writes; for anyone else nothing is mirrored.
            if (z == null || !p.m_nview.IsOwner()) return;
            long now = VgState.NowTicks();
            // Mirror each exposure as an end time; written only when it changes by more than a second.
            void Mirror(string key, int hash)
            {
                // A dead vampire has no exposure worth carrying.
                float left = p.IsDead() ? 0f : VgEffects5.Remaining(p, hash);
                // Remaining time is floored at 0.5 s, so an active effect never mirrors as already
                // over. 0.2 s left becomes now plus 0.5 s.
                long want = !p.IsDead() && VgEffects5.Has(p, hash)
                    ? now + (long)(Mathf.Max(0.5f, left) * TimeSpan.TicksPerSecond) : 0L;
                long cur = z.GetLong(key, 0L);
                // Also written whenever the value turns on or off, whatever the difference.
                if (want == 0L != (cur == 0L) || Math.Abs(want - cur) > TimeSpan.TicksPerSecond)
                    z.Set(key, want);
            }
            Mirror("vg_garlic_exposed_until", VgEffects5.GarlicExposureHash);
            Mirror("vg_holy_exposed_until", VgEffects5.HolyExposureHash);
            Mirror("vg_garlic_breath_until", VgEffects5.GarlicBreathHash);

            // The dragger is published only while staked and while the last drag point is at most
            // 0.75 s old.
            long draggedBy = Staked && (Time.time - _dragSeenAt) <= 0.75f
                ? _draggedBy
                : 0L;
            if (z.GetLong("vg_dragged_by", 0L) != draggedBy)
                z.Set("vg_dragged_by", draggedBy);
        }

        // --- the use key ---

        static void HandleUse(Player p)
        {
            // Acts only on the frame Use is first pressed, and only when VgInput lets this code
            // take input.
            if (!VgInput.TakeInput() || !ZInput.GetButtonDown("Use")) return;
            // 2.5 m matches the rescue range that Update enforces for a running channel.
            Player target = HoveredStaked(p, 2.5f);
            if (target == null) return;
            // Rules30 picks the action from the user's role, crouching and the body's state.
            Rules30.UseOnBody use = Rules30.Use(VgState.IsVampire(p), p.IsCrouching(),
                VgState.IsStaked(target), VgState.IsTorpid(target));
            if (use == Rules30.UseOnBody.None) return;
            if (use == Rules30.UseOnBody.PullStake)
            {
                // Pulling the stake out is a rescue channel.
                if (!Channelling && Time.time - _requestAt > 1.5f)
                {
                    _requestAt = Time.time;
                    VgNet.ToServer("VG_ChannelStart",
                        VgNet.Pkg((int)ChannelKind.Rescue, target.GetZDOID()));
                }
                return;
            }
            // drag the staked body to a new spot
            if (_dragging.IsNone())
            {
                ZDO z = VgState.Zdo(target);
                long other = VgState.DraggedBy(z);
                // A drag recorded on the ZDO by another player refuses this one; the player's own
                // ID does not.
                if (other != 0L && other != p.GetPlayerID())
                { VgClient.Show(VgLang.T("$vg_msg_hunt_someone_dragging")); return; }
                _dragging = target.GetZDOID();
                _nextDragSend = 0f;
                VgClient.Show(VgLang.T("$vg_msg_hunt_dragging"));
            }
        }

        // --- auras and exposures ---

        static readonly AuraTracker HolyAura = new AuraTracker();

        static void UpdateAuras(Player p, VgSettings5 s)
        {
            // A non-vampire or dead player has garlic stacks, the garlic icon and the holy tracker
            // all cleared.
            if (!VgState.IsVampire(p) || p.IsDead())
            { ClearGarlic(); ShowGarlic(p); HolyAura.Reset(); return; }
            // A vampire in mist takes no burn from wreaths, plants or fonts.
            double now = Time.timeAsDouble;
            Vector3 pos = p.transform.position;

            // Garlic wreaths and garlic plants nearby feed the garlic stacks.
            int wreath = VgMist.Active ? 0 : VgAura.CountAround(VgAura.AuraKind.Garlic, pos, s.GarlicWreathRadius);
            int plants = VgMist.Active ? 0 : VgAura.CountAround(VgAura.AuraKind.GarlicPlant, pos, VgConfig34.S.PlantRadius);
            StepGarlic(p, Garlic34.InSource(wreath, plants));
            // Mist also skips fonts entirely and restarts the holy tick timing.
            if (VgMist.Active) { HolyAura.Reset(); return; }

            // Holy fonts: keep the exposure up and burn on each tick.
            int fonts = VgAura.CountAround(VgAura.AuraKind.Holy, pos, s.HolyFontRadius);
            // Refreshed to 2 s whenever under 1.5 s remain, so exposure lasts while near a font
            // and runs out about 2 s after leaving.
            if (fonts > 0 && VgEffects5.Remaining(p, VgEffects5.HolyExposureHash) < 1.5f)
                VgEffects5.Apply(p, VgEffects5.HolyExposureSE, VgEffects5.HolyExposureHash, 2f);
            // Even when more than one tick is due, a single hit is dealt.
            int due = HolyAura.DueTicks(fonts, now, s.HolyFontTickSeconds);
            if (due > 0) HolyDamage(p, s.HolyFontDamagePerTick);
        }

        internal static void HolyDamage(Player p, float baseDamage)
        {
            // Holy resist reduction is capped by MaxReduction, then scaled by the blood-moon
            // multiplier.
            float burn = ExposureRules.HolyDamage(baseDamage, VgResist.Local.Holy, VgConfig5.S.MaxReduction)
                * BloodMoon37.HolyOnVampire(BloodMoon37Game.Active, VgConfig37M.Effects());
            // A burn reduced to 0 or less deals no hit.
            if (burn <= 0f || p.IsDead()) return;
            HitData hit = new HitData();
            // Dealt as spirit damage through the normal Damage path.
            hit.m_damage.m_spirit = burn;
            hit.m_point = p.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Undefined;
            p.Damage(hit);
        }

        // --- expose server calls ---

        internal static void OnExpose(long sender, ZPackage pkg)
        {
            string kind = pkg.ReadString();
            float seconds = pkg.ReadSingle();
            float damage = pkg.ReadSingle();   // optional burn (0 = none)
            Player p = Player.m_localPlayer;
            // Ignored unless the local player is a living vampire outside mist.
            if (p == null || p.IsDead() || !VgState.IsVampire(p) || VgMist.Active) return;
            // Any kind is passed on, but Expose acts only on "garlic" and "holy"; extra damage
            // applies only to "holy" and "sun".
            Expose(p, kind, seconds);
            if (damage > 0f && kind == "holy") HolyDamage(p, damage);
            if (damage > 0f && kind == "sun") HunterTools37Game.SunDamage(p, damage);
        }

        internal static void Expose(Player p, string kind, float seconds)
        {
            if (kind == "garlic")
            {
                // Garlic34.Burst works the exposure seconds into the existing stacks, using the
                // local garlic resist.
                _garlicStacks = Garlic34.Burst(_garlicStacks, seconds, VgResist.Local.Garlic, VgConfig34.S);
                ShowGarlic(p);
                VgClient.Show(VgLang.T("$vg_msg_hunt_garlic_exposure"));
            }
            else if (kind == "holy")
            {
                float applied = ExposureRules.HolyExposureSeconds(seconds, VgResist.Local.Holy, VgConfig5.S.MaxReduction);
                // Only lengthens a holy exposure already in place, never shortens it.
                if (applied > VgEffects5.Remaining(p, VgEffects5.HolyExposureHash))
                    VgEffects5.Apply(p, VgEffects5.HolyExposureSE, VgEffects5.HolyExposureHash, applied);
                VgBloodSense.Stop(p);
                VgClient.Show(VgLang.T("$vg_msg_hunt_holy_exposure"));
            }
        }

        // Sends every visible vampire within the splash radius; the server re-checks ranges.
        internal static void HolySplash(Vector3 point)
        {
            VgSettings5 s = VgConfig5.S;
            List<ZDOID> ids = new List<ZDOID>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !VgState.IsVampire(player)) continue;
                // Vampires in mist are left out.
                if (VgState.InMist(player)) continue;
                if (Vector3.Distance(player.GetCenterPoint(), point) > s.HolySplashRadius) continue;
                ids.Add(player.GetZDOID());
            }
            // Package layout is the point, the count, then each ZDOID.
            ZPackage pkg = new ZPackage();
            pkg.Write(point);
            pkg.Write(ids.Count);
            for (int i = 0; i < ids.Count; i++) pkg.Write(ids[i]);
            VgNet.ToServer("VG_HolySplash", pkg);
        }

        internal static bool HasGarlicBreath(Player p) { return VgEffects5.Has(p, VgEffects5.GarlicBreathHash); }

        // --- the cure ---
        internal static void OnCureResult(long sender, ZPackage pkg)
        {
            // Package order is cured flag, consume flag, then message.
            bool cured = pkg.ReadBool();
            bool consume = pkg.ReadBool();
            string message = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (cured)
            {
                VampireController vc = VampireController.Ensure(p);
                VgBloodSense.Stop(p);
                // Cure is called only if the controller still counts as a vampire; a false result
                // is logged, and the method continues.
                if (vc.State.IsVampire && !vc.Cure())
                    Plugin.Log.LogWarning("Vampirizm Cure() returned false for the Fen cure.");
                if (consume)
                {
                    Inventory inv = p.GetInventory();
                    // The vial is removed only when the server asks for it.
                    ItemDrop.ItemData vial = inv.GetAllItems().FirstOrDefault(i => VgItems.Is(i, "VG_FenCure"));
                    if (vial != null) inv.RemoveOneItem(vial);
                }
            }
            if (!string.IsNullOrEmpty(message)) VgClient.Show(VgText.Resolve(message));
        }

        // --- UI ---

        static GUIStyle _box;

        internal static void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Built lazily inside OnGUI because GUI.skin can only be read during OnGUI.
            if (_box == null) _box = new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter };

            if (Channelling)
            {
                // Duration is floored at 0.1 s to avoid dividing by zero. 3 s into a 6 s channel
                // gives 0.5: a half-width bar and "50".
                float f = Mathf.Clamp01((Time.time - _channelBegan) / Mathf.Max(0.1f, _channelDuration));
                Rect r = new Rect(Screen.width / 2f - 150f, Screen.height * 0.7f, 300f, 34f);
                GUI.Box(r, "");
                // The inner box is inset 2 px and grows with f.
                GUI.Box(new Rect(r.x + 2f, r.y + 2f, (r.width - 4f) * f, r.height - 4f), "");
                GUI.Label(r, VgText.L(_channel == ChannelKind.Stake
                    ? "$vg_ui_stake_staking_pct" : "$vg_ui_stake_pulling_pct", (f * 100f).ToString("0")), _box);
            }
            if (Staked)
            {
                float left = (float)TimeSpan.FromTicks(Math.Max(0L, _stakedUntil - VgState.NowTicks())).TotalSeconds;
                GUI.Label(new Rect(Screen.width / 2f - 150f, Screen.height * 0.25f, 300f, 30f),
                    VgText.L("$vg_ui_stake_left", left.ToString("0")), _box);
            }
            // The resist summary is shown only while a vampire has the inventory open.
            if (InventoryGui.IsVisible() && VgState.IsVampire(p))
            {
                GUI.Label(new Rect(Screen.width / 2f - 260f, 8f, 520f, 26f),
                    VgText.L("$vg_ui_resist_short", VgResist.Short()), _box);
            }
        }
    }
}
