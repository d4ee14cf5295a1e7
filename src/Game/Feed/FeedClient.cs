using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Feed
{
    // The client's half of the feed. It finds the victim under the crosshair and
    // starts the bite when the vampire's hands are free. It then holds the drain
    // while the secondary attack stays down. The server decides what a bite does;
    // this class only decides what the button means.
    internal static class FeedClient
    {
        // How long an embrace request waits for the server's reply.
        private const float EmbracePendingSeconds = 2.0f;

        private static bool _active;
        /// <summary>
        /// Set only once VG_BiteStart has gone out, so Release sends VG_BiteStop only for a drain
        /// the server was told about.
        /// </summary>
        private static bool _started;
        private static bool _villager;
        private static ZDOID _targetId = ZDOID.None;
        private static Character _target;
        private static float _pressedAt;
        private static float _nextHold;
        /// <summary>
        /// Starting far in the past means the first Say is never throttled: Time.time minus -100 is
        /// at least 100, well over 1.5.
        /// </summary>
        private static float _lastSayAt = -100.0f;
        private static bool _busyWarned;
        private static bool _embracePending;
        private static Player _embraceTarget;
        private static float _embracePendingUntil;
        private static bool _embraceHeld;

        /// <summary>
        /// True while draining, while an embrace request waits, and while the embrace pose still
        /// holds the button.
        /// </summary>
        internal static bool Active => _active || _embracePending || _embraceHeld;

        // Called from the SetControls prefix, before the game consumes the buttons.
        internal static void OnControls(Player p, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Only the local player's input is handled; any other player passes through unchanged.
            if (p == null || p != Player.m_localPlayer) return;

            // Embrace pose: hold the attack bits down so the melee swing never
            // starts even on a perfectly timed double press.
            if (_embraceHeld)
            {
                // The pose lasts as long as the button stays down. On the first frame without it
                // the flag clears and the input is handled normally below.
                if (secondaryAttackHold)
                {
                    secondaryAttack = secondaryAttackHold = false;
                    return;
                }

                _embraceHeld = false;
            }

            // Past EmbracePendingSeconds the request is dropped and this frame's press is read as
            // a fresh one.
            if (_embracePending)
            {
                // While the server decides, the buttons stay swallowed.
                if (Time.time < _embracePendingUntil)
                {
                    secondaryAttack = secondaryAttackHold = false;
                    return;
                }

                ClearEmbrace();
            }

            if (_active)
            {
                // Letting go of the button or failing a check both end the drain the same way,
                // with a stop sent to the server.
                bool alive = StillValid(p);
                if (!secondaryAttackHold || !alive)
                {
                    Release();
                    secondaryAttack = secondaryAttackHold = false;
                    return;
                }

                // Our own feed gesture owns the button while it runs: the melee
                // swing must not interrupt the drain.
                secondaryAttack = secondaryAttackHold = false;
                // Hold messages go out at most once per DrainTickSeconds. The first one comes a
                // full tick after the start, because the start sets _nextHold.
                if (Time.time >= _nextHold)
                {
                    _nextHold = Time.time + VgConfig15C.DrainTickSeconds.Value;
                    VgNet.ToServer("VG_BiteHold", VgNet.Pkg(_targetId));
                }

                return;
            }

            if (!secondaryAttack) return;
            if (!Eligible(p)) return;

            // The out values describe the target only when it is not null.
            Character target = FindTarget(p, out bool villager, out bool fainted, out bool armed);
            if (target == null) return;

            // The press is our gesture while a bite is possible: never let it
            // also start a melee swing.
            secondaryAttack = secondaryAttackHold = false;

            // An armed target: say why nothing happened instead of starting a swing.
            if (BiteRules.EffectiveArmed(armed, fainted))
            {
                Say("$vg_msg_bite_armed");
                return;
            }

            // Without a ZDO the press does nothing, but the buttons are already swallowed.
            ZDO zdo = VgState.Zdo(target);
            if (zdo == null) return;

            // The posture picks the route: an embrace is asked of the server and
            // waits for its reply; otherwise the drain starts right away.
            if (BiteRules.Route(FeedCrouch.Local(p), villager) == InputRoute.Embrace)
            {
                // _embraceTarget is null when the target is not a Player. The reply then finds no
                // pending target and is ignored.
                _embracePending = true;
                _embraceHeld = true;
                _embraceTarget = target as Player;
                _embracePendingUntil = Time.time + EmbracePendingSeconds;
                VgNet.ToServer("VG_EmbraceBite", VgNet.Pkg(zdo.m_uid));
                return;
            }

            _active = true;
            _started = true;
            _target = target;
            _targetId = zdo.m_uid;
            _villager = villager;
            _pressedAt = Time.time;

            VgNet.ToServer("VG_BiteStart", VgNet.Pkg(_targetId, _villager, false));
            _nextHold = Time.time + VgConfig15C.DrainTickSeconds.Value;
        }

        /// <summary>
        /// The flag and the id are copied before the reset, so the stop names the target that was
        /// being drained.
        /// </summary>
        private static void Release()
        {
            bool started = _started;
            ZDOID tid = _targetId;

            _active = false;
            _started = false;
            _target = null;
            _targetId = ZDOID.None;

            if (started) VgNet.ToServer("VG_BiteStop", VgNet.Pkg(tid));
        }

        /// <summary>
        /// _embraceHeld is left alone, so the pose keeps swallowing the button until the player
        /// lets go.
        /// </summary>
        private static void ClearEmbrace()
        {
            _embracePending = false;
            _embraceTarget = null;
            _embracePendingUntil = 0;
        }

        // Server verdict on an Embrace press. A denial shows the reason; an
        // approval requests the core mod's bite on the same target while the
        // request is still fresh.
        internal static void OnEmbraceBiteReply(long sender, ZPackage pkg)
        {
            // Both fields are read before anything else, so every reply consumes its payload
            // whatever happens next.
            bool granted = pkg.ReadBool();
            string text = pkg.ReadString();

            bool waiting = _embracePending && Time.time < _embracePendingUntil;
            Player pending = _embraceTarget;
            // Any reply ends the request. A second reply finds nothing pending.
            ClearEmbrace();

            // A denial shows its reason even when the request has already expired.
            if (!granted)
            {
                if (!string.IsNullOrEmpty(text)) Say(text);
                return;
            }

            // A reply that comes after the request expired, or for a target that
            // is gone, is ignored.
            if (!waiting || pending == null) return;

            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || pending == p || pending.IsDead()) return;
            // The same 0.35 m tolerance as StillValid. With a reach of 2.0, a bite starts within
            // 2.0 m and goes on up to 2.35 m.
            if (Vector3.Distance(p.transform.position, pending.transform.position) > VgConfig15C.ReachMeters.Value + 0.35f) return;

            // Every check runs again, because the vampire or the target may have changed while the
            // server decided. Villagers never get an embrace bite.
            if (!Eligible(p) || !ValidVictim(p, pending, out bool villager) || villager) return;

            // Exceptions from the core mod's bite are logged and the reply is dropped.
            try
            {
                Vampirizm.Networking.DrainNetwork.RequestBite(
                    pending,
                    p.GetZDOID(),
                    p.GetPlayerName());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Embrace bite failed: " + ex.Message);
            }
        }

        // The local check that a running drain may go on. Ending the intent on a
        // missed check keeps the client and the server agreeing on when the
        // channel is over.
        private static bool StillValid(Player p)
        {
            if (p.IsDead()) return false;
            if (VgClient.ActionsBlocked || VgClient.AbilitiesBlocked || VampirizmBusy()) return false;
            if (_target == null || _target.IsDead()) return false;
            if (Vector3.Distance(p.transform.position, _target.transform.position) > VgConfig15C.ReachMeters.Value + 0.35f) return false;

            // Re-checked on every hold, so a victim who takes up a weapon mid-drain ends it, as
            // far as EffectiveArmed counts it.
            bool armed = BiteRules.ArmedForBite(WeaponInHand(_target), _villager);
            if (BiteRules.EffectiveArmed(armed, FeedFaint.IsFainted(_target))) return false;

            return true;
        }

        internal static bool Eligible(Player p)
        {
            // Non-vampires, the dead and players under a block can never start a bite.
            if (p == null || p.IsDead() || !VgState.IsVampire(p)) return false;
            if (VgClient.ActionsBlocked || VgClient.AbilitiesBlocked) return false;
            // Empty hands are required: a held attack is otherwise still melee.
            if (p.GetRightItem() != null || p.GetLeftItem() != null) return false;
            // A swing already running rules out a bite on the same press.
            if (p.InAttack()) return false;
            return !VampirizmBusy();
        }

        /// <summary>
        /// Any of the four core abilities running counts as busy.
        /// </summary>
        private static bool VampirizmBusy()
        {
            try
            {
                VampireController v = VampireController.Local;
                if (v == null) return false;

                if (v.BloodRage != null && v.BloodRage.Active) return true;
                if (v.BatForm != null && v.BatForm.Active) return true;
                if (v.Dash != null && v.Dash.Active) return true;
                if (v.Drain != null && v.Drain.Active) return true;
            }
            catch (Exception ex)
            {
                // The warning is logged once until Reset, but every failed read still reports
                // busy.
                if (!_busyWarned)
                {
                    _busyWarned = true;
                    // An unreadable Vampirizm state must not count as "free": the
                    // press could start a bite at the same moment a core ability
                    // begins. Our side simply stays off until the state reads again.
                    Plugin.Log.LogWarning("Vampirizm ability state unreadable; our bite stays off: " + ex.Message);
                }

                return true;
            }

            return false;
        }

        internal static Character FindTarget(Player p, out bool villager, out bool fainted, out bool armed)
        {
            // Set first, so every early return leaves the outs false.
            villager = fainted = armed = false;

            Character target;
            try
            {
                // A failing hover lookup counts as no target.
                target = p.GetHoverCreature();
            }
            catch
            {
                return null;
            }

            if (!ValidVictim(p, target, out villager)) return null;

            // Only within reach.
            if (Vector3.Distance(p.transform.position, target.transform.position) > VgConfig15C.ReachMeters.Value) return null;

            fainted = FeedFaint.IsFainted(target);
            armed = BiteRules.ArmedForBite(WeaponInHand(target), villager);
            return target;
        }

        // Whom the local vampire may drink from: living players who are not
        // vampires, torpid, staked, in mist, downed or choosing as a raid NPC;
        // any other character only if the villager hook accepts it.
        private static bool ValidVictim(Player self, Character c, out bool villager)
        {
            villager = false;
            if (c == null || c == self || c.IsDead()) return false;

            if (c is Player q)
            {
                if (VgState.IsVampire(q)) return false;
                ZDO zdo = VgState.Zdo(q);
                if (zdo == null || VgState.IsTorpid(zdo) || VgState.IsStaked(zdo) || VgState.InMist(zdo)) return false;
                if (ZaltaVel.Game.Downed.DownedModule.IsDowned(zdo) || ZaltaVel.Game.Shared.VgRaidNpc.IsChoosing(q)) return false;
                return true;
            }

            // A non-player is a victim only if the villager hook accepts it. Without a hook, none
            // are.
            villager = FeedHooks.IsVillagerSafe(c);
            return villager;
        }

        // Whether the character holds what the bite rules count as a weapon.
        internal static bool WeaponInHand(Character c)
        {
            // Characters that are not Humanoid never count as armed.
            if (!(c is Humanoid h)) return false;

            // Null means the hand is empty or its item carries no shared data.
            int? rt = null, lt = null;
            try
            {
                ItemDrop.ItemData r = h.GetRightItem();
                ItemDrop.ItemData l = h.GetLeftItem();
                if (r?.m_shared != null) rt = (int)r.m_shared.m_itemType;
                if (l?.m_shared != null) lt = (int)l.m_shared.m_itemType;
            }
            catch
            {
                // When the hands cannot be read, treat the character as armed.
                return true;
            }

            return BiteRules.WeaponInHand(rt, lt);
        }

        private static void Say(string text)
        {
            // At most one message every 1.5 seconds, so held presses don't spam.
            if (Time.time - _lastSayAt < 1.5f) return;
            // The timestamp is kept only for messages that are actually shown.
            _lastSayAt = Time.time;
            VgClient.Show(text);
        }

        // ---- the hover suffix the feed decides from ------------------------------

        internal static string WithHoverSuffix(string text, Character target)
        {
            string suffix = HoverSuffix(target);
            // An empty suffix, null text, or text that already carries the suffix comes back
            // unchanged, so the suffix is never added twice.
            if (suffix.Length == 0 || text == null || text.Contains(suffix)) return text;
            return text + suffix;
        }

        internal static string HoverSuffix(Character target)
        {
            if (target == null) return "";

            string suffix = "";
            bool fainted = FeedFaint.IsFainted(target);
            // The faint tag shows to everyone. The feed hints below show only to a local vampire
            // with empty hands.
            if (fainted) suffix += VgText.L("$vg_hover_faint_tag");

            Player self = Player.m_localPlayer;
            if (self == null || self == target || !VgState.IsVampire(self) || VgClient.ActionsBlocked) return suffix;
            if (self.GetRightItem() != null || self.GetLeftItem() != null) return suffix;

            if (!ValidVictim(self, target, out bool villager)) return suffix;
            // Exact reach, as in FindTarget, so the hint appears only where a press would find the
            // target.
            if (Vector3.Distance(self.transform.position, target.transform.position) > VgConfig15C.ReachMeters.Value) return suffix;

            bool armed = BiteRules.ArmedForBite(WeaponInHand(target), villager);
            if (BiteRules.EffectiveArmed(armed, fainted)) return suffix + VgText.L("$vg_hover_feed_armed");
            // Villagers are always offered the sip and never the embrace.
            if (villager) return suffix + VgText.L("$vg_hover_feed_sip");

            // The posture decides between the two ways to drink, so the hover line
            // names the one the player has in hand.
            if (BiteRules.Route(FeedCrouch.Local(self), false) == InputRoute.Embrace)
                return suffix + VgText.L("$vg_hover_bite_embrace");

            return suffix + VgText.L("$vg_hover_feed_sip") + VgText.L("$vg_hover_bite_embrace_hint");
        }

        // ---- what the server decided ----------------------------------------------

        internal static void OnFeedApply(long sender, ZPackage pkg)
        {
            // The read order must match what the server writes.
            ZDOID id = pkg.ReadZDOID();
            float health = pkg.ReadSingle();
            bool faints = pkg.ReadBool();
            bool kill = pkg.ReadBool();
            ZDOID vampire = pkg.ReadZDOID();
            string vampireName = pkg.ReadString();
            bool sayToVictim = pkg.ReadBool();

            Player local = Player.m_localPlayer;
            // The local player is the victim. Anything else is handled as a villager.
            if (local != null && local.GetZDOID() == id)
            {
                // Already dead: a late apply changes nothing.
                if (local.IsDead()) return;

                if (kill)
                {
                    FeedFaint.Kill(local, vampire, vampireName);
                    return;
                }

                // Negative health from the server is clamped to 0.
                local.SetHealth(Mathf.Max(0f, health));
                // A failing damage flash must not stop the rest of the apply.
                try { global::Hud.instance?.DamageFlash(); } catch { }

                if (sayToVictim) VgClient.Show(VgLang.T("$vg_msg_feed_drinks_you", vampireName));
                if (faints) FeedFaint.Begin(local);
                return;
            }

            // Otherwise a villager: only its owner applies the result.
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            // Only the owner of the villager's ZDO applies the result. Every other client does
            // nothing.
            Character c = obj != null ? obj.GetComponent<Character>() : null;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner() || c.IsDead()) return;

            if (kill)
            {
                c.SetHealth(0f);
                return;
            }

            c.SetHealth(Mathf.Max(0f, health));
            if (faints) FeedFaint.BeginVillager(c);
        }

        // The vampire's share of blood from a feed, and an optional line naming
        // the victim.
        internal static void OnFeedBlood(long sender, ZPackage pkg)
        {
            // The read order must match what the server writes.
            float blood = pkg.ReadSingle();
            string victimName = pkg.ReadString();
            bool say = pkg.ReadBool();

            try
            {
                VampireController core = VampireController.Local;
                // Blood is added only to an active vampire and only for a positive amount. Zero or
                // negative is ignored.
                if (core != null && core.IsActiveVampire && blood > 0f) core.AddBlood(blood);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("AddBlood after a feed failed: " + ex.Message);
            }

            // The message is shown even if AddBlood threw.
            if (say) VgClient.Show(VgLang.T("$vg_msg_feed_you_drink", VgText.Resolve(victimName)));
        }

        internal static void ClientUpdate(Player p)
        {
            // On death or without a player, a running drain is stopped on the server and all
            // embrace state is dropped.
            if (p == null || p.IsDead())
            {
                if (_active) Release();
                if (_embracePending) ClearEmbrace();
                _embraceHeld = false;
            }
        }

        internal static void Reset()
        {
            _active = false;
            _started = false;
            _villager = false;
            _target = null;
            _targetId = ZDOID.None;
            // Clearing the flag lets the unreadable-state warning be logged again.
            _busyWarned = false;
            ClearEmbrace();
            _embraceHeld = false;
        }
    }
}
