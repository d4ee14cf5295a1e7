/*
 * Client-side blood frenzy for vampire players. Install registers the VG_Frenzy status effect and
 * borrows an icon once the vanilla prefabs are available. ClientUpdate reads blood as a percent of
 * capacity through Hud.VzReader and advances the single FrenzyState with Frenzy28.Tick. On Begin
 * or End it adds or removes the status effect, writes vg_frenzy_until to the player's ZDO, shows a
 * message and reports VG_FrenzyState to the server. While a frenzy is active, a target is picked
 * every 0.5 s and build mode is cancelled. The Harmony patches steer the player toward the target
 * and block consumables and teleports, and OnGUI tints the screen red. OnForce lets the server
 * start a frenzy of a given length.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Torpor28Game
{
    internal static class FrenzyClient28
    {
        /// <summary>
        /// Hash used to add, find and remove the frenzy status effect on the SE manager.
        /// </summary>
        internal static readonly int FrenzyHash = "VG_Frenzy".GetStableHashCode();
        /// <summary>
        /// The only frenzy state on this client. Tick, Force and Stop all change it in place.
        /// </summary>
        private static readonly FrenzyState State = new FrenzyState();
        private static Character _target;
        /// <summary>
        /// Time.time at which the next target pick is due.
        /// </summary>
        private static float _nextTarget;
        /// <summary>
        /// Time.time at which the next village "frenzy" trigger is due.
        /// </summary>
        private static float _nextReveal;
        /// <summary>
        /// 1×1 overlay texture, created lazily on the first OnGUI during a frenzy.
        /// </summary>
        private static Texture2D _red;
        private static SE_Stats _se;

        internal static bool Active => State.Active;

        internal static void Install()
        {
            _se = ScriptableObject.CreateInstance<SE_Stats>();
            _se.name = "VG_Frenzy";
            _se.m_name = "$vg_se_p28_frenzy";
            _se.m_tooltip = "$vg_se_p28_frenzy_tip";
            // The 20 s duration and 0.2 speed modifier are only initial values; OnBegin overwrites
            // both each time a frenzy starts.
            _se.m_ttl = 20f;
            _se.m_speedModifier = 0.2f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_se, false));
            PrefabManager.OnVanillaPrefabsAvailable += BorrowIcon;
        }

        private static void BorrowIcon()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                // Returns early once an icon is set, so the later calls from OnBegin cost nothing
                // after the first success.
                if (db == null || _se == null || _se.m_icon != null)
                {
                    return;
                }
                // The first of these effects found with an icon supplies it.
                string[] shared = { "Burning", "Rested", "Wet" };
                foreach (string name in shared)
                {
                    StatusEffect s = db.m_StatusEffects.Find(i => i != null && i.name == name);
                    if (s != null && s.m_icon != null)
                    {
                        _se.m_icon = s.m_icon;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Frenzy icon not set: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the state fields and target; the status effect and ZDO key are left as they
        /// are.
        /// </summary>
        internal static void Reset()
        {
            State.Active = false;
            State.Forced = false;
            State.CooldownUntil = 0;
            _target = null;
        }

        /// <summary>
        /// State times such as Until and CooldownUntil use this Unity clock, not the VgState ticks
        /// stored in the ZDO.
        /// </summary>
        private static double Now => Time.timeAsDouble;

        internal static void ClientUpdate(Player p)
        {
            if (p == null)
            {
                return;
            }
            bool blocked = VgClient.ActionsBlocked;
            // pct stays -1 and readable stays false unless the player is an active vampire with a
            // positive capacity and non-negative blood. Example: 30 blood of a 120 capacity gives
            // 25.
            float pct = -1f;
            bool readable = false;
            object vc = Hud.VzReader.Controller();
            bool active = VgState.IsVampire(p) && vc != null && Hud.VzReader.IsActiveVampire(vc);
            if (active)
            {
                float cap = Hud.VzReader.Capacity(vc);
                float blood = Hud.VzReader.Blood(vc);
                readable = cap > 0f && blood >= 0f;
                if (readable)
                {
                    pct = blood / cap * 100f;
                }
            }
            // The feature counts as on when the config entry is missing.
            bool feature = VgConfig28.FrenzyEnabled == null || VgConfig28.FrenzyEnabled.Value;

            // A forced frenzy bypasses the feature switch but still needs an active vampire.
            FrenzyStep step = Frenzy28.Tick(State, Now, active && (feature || State.Forced), readable,
                pct, VgConfig28.FrenzyThresholdPercent.Value, VgConfig28.FrenzySeconds.Value,
                VgConfig28.FrenzyCooldownSeconds.Value, blocked, p.IsDead());
            if (step == FrenzyStep.Begin)
            {
                OnBegin(p);
            }
            else if (step == FrenzyStep.End)
            {
                OnEnd(p);
            }
            if (!State.Active)
            {
                return;
            }
            // While frenzied, build mode is cancelled on every update that finds it on, and the
            // message is shown each time.
            if (p.InPlaceMode())
            {
                try
                {
                    p.SetPlaceMode(null);
                }
                catch
                {
                }
                VgClient.Show("$vg_msg_p28_frenzy_blocked");
            }
            if (Time.time >= _nextTarget)
            {
                _nextTarget = Time.time + 0.5f;
                _target = PickTarget(p);
            }
            // OnBegin sets _nextReveal to 0, so the trigger fires on the first update of each
            // frenzy and then every 5 s.
            if (Time.time >= _nextReveal)
            {
                _nextReveal = Time.time + 5f;
                try
                {
                    Villages.VillageClient.Trigger("frenzy", false);
                }
                catch
                {
                }
            }
        }

        internal static void OnForce(long sender, ZPackage pkg)
        {
            // The length is read before the player check, so the package is consumed even when
            // there is no local player.
            float length = pkg.ReadSingle();
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            if (State.Active)
            {
                // A running frenzy is stopped with the Admin reason before Force starts the new
                // one; OnEnd is not run for it.
                Frenzy28.Stop(State, Now, FrenzyEnd.Admin, 0f);
            }
            if (Frenzy28.Force(State, Now, length, VgState.IsVampire(p), VgClient.ActionsBlocked, p.IsDead()))
            {
                OnBegin(p);
            }
        }

        private static void OnBegin(Player p)
        {
            // At least 1 second. Example: Until − Now of 0.4 gives 1.
            float seconds = (float)Math.Max(1, State.Until - Now);
            if (_se != null)
            {
                if (_se.m_icon == null)
                {
                    BorrowIcon();
                }
                _se.m_ttl = seconds;
                // SE_Stats takes a modifier relative to 1, so one is subtracted from the speed
                // factor.
                _se.m_speedModifier = Frenzy28.SpeedFactor(VgConfig28.FrenzySpeedBonusPercent.Value) - 1f;
                var man = p.GetSEMan();
                // Removing before adding restarts the effect with the new duration if it is
                // already present.
                if (man.HaveStatusEffect(FrenzyHash))
                {
                    man.RemoveStatusEffect(FrenzyHash, true);
                }
                man.AddStatusEffect(FrenzyHash, true);
            }
            // The ZDO expiry is in VgState ticks (TimeSpan.TicksPerSecond per second) so other
            // clients can test it through IsFrenzied.
            WriteKey(p, VgState.NowTicks() + (long)(seconds * TimeSpan.TicksPerSecond));
            VgClient.Show("$vg_msg_p28_frenzy_begin");
            VgNet.ToServer("VG_FrenzyState", VgNet.Pkg(true, ""));
            _nextReveal = 0;
        }

        private static void OnEnd(Player p)
        {
            try
            {
                if (p.GetSEMan().HaveStatusEffect(FrenzyHash))
                {
                    p.GetSEMan().RemoveStatusEffect(FrenzyHash, true);
                }
            }
            catch
            {
            }
            // Writing 0 makes IsFrenzied false for everyone at once.
            WriteKey(p, 0);
            _target = null;
            VgClient.Show(State.LastEnd == FrenzyEnd.Fed ? "$vg_msg_p28_frenzy_fed" : "$vg_msg_p28_frenzy_end");
            VgNet.ToServer("VG_FrenzyState", VgNet.Pkg(false, Frenzy28.EndWord(State.LastEnd)));
        }

        private static void WriteKey(Player p, long until)
        {
            ZDO zdo = VgState.Zdo(p);
            // Only the owner of the player's network view writes the key.
            if (zdo != null && p.m_nview.IsOwner())
            {
                zdo.Set("vg_frenzy_until", until);
            }
        }

        internal static bool IsFrenzied(Character c)
        {
            ZDO zdo = VgState.Zdo(c);
            return zdo != null && zdo.GetLong("vg_frenzy_until", 0) > VgState.NowTicks();
        }

        internal static bool BlocksInteract()
        {
            // Nothing is blocked when no frenzy is active or Frenzy28 allows interaction.
            if (!State.Active || Frenzy28.Allowed(FrenzyAction.Interact))
            {
                return false;
            }
            VgClient.Show("$vg_msg_p28_frenzy_blocked");
            return true;
        }

        private static Character PickTarget(Player self)
        {
            // chars and list are filled in the same order. The index returned by
            // Frenzy28.PickTarget is used directly into chars, and a negative index means no
            // target.
            var list = new System.Collections.Generic.List<Frenzy28.Candidate>();
            var chars = new System.Collections.Generic.List<Character>();
            float range = VgConfig28.FrenzyTargetRange.Value;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null)
                {
                    continue;
                }
                float dist = Vector3.Distance(self.transform.position, c.transform.position);
                // Characters beyond FrenzyTargetRange are skipped. The player itself, at distance
                // 0, stays in the list and is flagged by IsSelf.
                if (dist > range)
                {
                    continue;
                }
                bool isPlayer = c is Player;
                chars.Add(c);
                list.Add(new Frenzy28.Candidate
                {
                    Id = chars.Count,
                    Distance = dist,
                    Alive = !c.IsDead() && c.GetHealth() > 0f,
                    IsPlayer = isPlayer,
                    IsVampire = isPlayer ? VgState.IsVampire(c) : ZaltaVel.Game.Holy.HolyNpc.IsVampireNpc(c),
                    IsSelf = c == self,
                    Tamed = c.IsTamed()
                });
            }
            int idx = Frenzy28.PickTarget(list, range);
            return idx >= 0 ? chars[idx] : null;
        }

        internal static void Steer(Player p, ref Vector3 movedir)
        {
            // Nothing is steered without an active frenzy and a living target.
            if (!State.Active || _target == null || _target.IsDead())
            {
                return;
            }
            Vector3 to = _target.transform.position - p.transform.position;
            // Only the horizontal direction is used, so the look direction stays level.
            to.y = 0f;
            // Within 0.1 m (squared length 0.01) there is no usable direction, so the player is
            // left alone.
            if (to.sqrMagnitude < 0.01f)
            {
                return;
            }
            Vector3 dir = to.normalized;
            p.SetLookDir(dir);
            // When pull is on, the player gives no movement input and the target is over 1.8 m
            // away, the empty input is replaced with forward input.
            if (VgConfig28.FrenzyPull.Value && movedir.sqrMagnitude < 0.01f && to.magnitude > 1.8f)
            {
                movedir = Vector3.forward;
            }
        }

        internal static void OnGUI()
        {
            if (!State.Active)
            {
                return;
            }
            if (_red == null)
            {
                _red = new Texture2D(1, 1);
                // A dark red pixel at 28% alpha, stretched over the whole screen.
                _red.SetPixel(0, 0, new Color(0.7f, 0f, 0f, 0.28f));
                _red.Apply();
            }
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _red);
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class FrenzyControlsPatch28
    {
        private static void Prefix(Player __instance, ref Vector3 movedir)
        {
            // Only the local player's controls are changed, and only during a frenzy.
            if (__instance != Player.m_localPlayer || !FrenzyClient28.Active)
            {
                return;
            }
            FrenzyClient28.Steer(__instance, ref movedir);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class FrenzyUseItemPatch28
    {
        /// <summary>
        /// Priority.First runs this prefix before other prefixes, so consumables are refused early
        /// during a frenzy.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer || !FrenzyClient28.Active || item?.m_shared == null)
            {
                return true;
            }
            // Only consumables are blocked; other items are used normally.
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                return true;
            }
            VgClient.Show("$vg_msg_p28_frenzy_blocked");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class FrenzyTeleportPatch28
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // Teleports marked by VgMist.OwnTeleport pass through, as do all teleports when no
            // frenzy is active or Frenzy28 allows portals.
            if (__instance != Player.m_localPlayer || VgMist.OwnTeleport || !FrenzyClient28.Active ||
                Frenzy28.Allowed(FrenzyAction.Portal))
            {
                return true;
            }
            // __result false reports to the caller that no teleport happened, and the original
            // method is skipped.
            __result = false;
            VgClient.Show("$vg_msg_p28_frenzy_blocked");
            return false;
        }
    }
}
