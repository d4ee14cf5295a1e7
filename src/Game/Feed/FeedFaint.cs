using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Feed
{
    // Fainting: a victim drained far enough rests for a while. The faint is a
    // pose, a status effect and a ZDO key holding the end time, and the player
    // cannot log out meanwhile. Players run it on their own client; villagers
    // run it on the owner of their ZDO.
    internal static class FeedFaint
    {
        /// <summary>
        /// Matches the status effect's name set in Install.
        /// </summary>
        internal static readonly int FaintedHash = StringExtensionMethods.GetStableHashCode("VG_Fainted");
        /// <summary>
        /// The AI patch reads the key through this hash, while the rest of the file uses the
        /// string, so both must name the same key.
        /// </summary>
        internal static readonly int FaintKeyHash = StringExtensionMethods.GetStableHashCode("vg_faint_until");
        internal static StatusEffect FaintedSE;

        private static bool _active;
        /// <summary>
        /// End time in VgState.NowTicks units. 0 means no faint.
        /// </summary>
        private static long _until;
        /// <summary>
        /// Throttles the per-frame checks to one every 0.5 s.
        /// </summary>
        private static float _nextKeyCheck;

        internal static bool LocalFainted => _active;

        internal static float LocalRemainingSeconds =>
            _active ? BiteRules.FaintRemaining(_until, VgState.NowTicks()) : 0f;

        internal static bool IsFainted(ZDO zdo)
        {
            return zdo != null && BiteRules.IsFainted(zdo.GetLong("vg_faint_until", 0L), VgState.NowTicks());
        }

        internal static bool IsFainted(Character c)
        {
            if (c == null) return false;
            // The local player's faint comes from the local flag, not the ZDO.
            if (c == Player.m_localPlayer) return _active;
            return IsFainted(VgState.Zdo(c));
        }

        internal static void Install()
        {
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "VG_Fainted";
            se.m_name = "$vg_se_faint_name";
            se.m_tooltip = "$vg_se_faint_tooltip";
            // Only a default: ApplySE sets the ttl from the config on every faint.
            se.m_ttl = 30f;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            FaintedSE = se;

            // The icon is borrowed from a vanilla status once the prefabs exist;
            // ApplySE tries again if it is still missing.
            PrefabManager.OnVanillaPrefabsAvailable += BorrowIcon;
        }

        private static void BorrowIcon()
        {
            try
            {
                ObjectDB odb = ObjectDB.instance;
                if (odb == null || FaintedSE == null || FaintedSE.m_icon != null) return;

                // The first of these with an icon wins. If none has one, the icon stays null and
                // ApplySE tries again.
                string[] names = { "Cold", "Wet", "Encumbered" };
                for (int i = 0; i < names.Length; i++)
                {
                    string n = names[i];
                    StatusEffect se = odb.m_StatusEffects.Find(s => s != null && s.name == n);
                    if (se != null && se.m_icon != null)
                    {
                        FaintedSE.m_icon = se.m_icon;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fainted icon not set: " + ex.Message);
            }
        }

        // -------------------------------------------------------------------------
        // Local player

        // Runs on the victim's own client. It writes the end time to the ZDO and
        // applies the status effect. On a fresh faint it also ends whatever the
        // player was doing and starts resting.
        internal static void Begin(Player p)
        {
            if (p == null || p.IsDead()) return;

            float seconds = VgConfig15C.FaintSeconds.Value;
            // Fainting again while already fainted moves the end time, but the side effects below
            // run only on a fresh faint.
            _until = BiteRules.FaintUntil(VgState.NowTicks(), seconds);

            bool wasFainted = _active;
            _active = true;

            WriteKey(p, _until);
            ApplySE(p, seconds);

            // Let go of every channel the player holds.
            if (!wasFainted)
            {
                try { VgBloodSense.Stop(p, null); } catch { }
                VgClient.CancelChannel("$vg_reason_faint_fainted", true);
                try { p.StartEmote("rest", false); } catch { }
                VgClient.Show("$vg_msg_faint_feel");
            }
        }

        internal static void ClientUpdate(Player p)
        {
            if (p == null) return;

            if (_active)
            {
                if (p.IsDead())
                {
                    // Death ends the faint silently. Running out of time shows the wake-up
                    // message.
                    Finish(p, false);
                    return;
                }

                if (VgState.NowTicks() >= _until)
                {
                    Finish(p, true);
                    return;
                }

                if (Time.time < _nextKeyCheck) return;
                // Restarting the rest pose is throttled to twice a second.
                _nextKeyCheck = Time.time + 0.5f;

                // Resting ends on movement and similar; restart it while the
                // faint lasts.
                if (!p.InEmote()) { try { p.StartEmote("rest", false); } catch { } }
                return;
            }

            if (Time.time < _nextKeyCheck) return;
            _nextKeyCheck = Time.time + 0.5f;

            // Not fainted: clear a stale key left on the ZDO.
            ZDO zdo = VgState.Zdo(p);
            // Only the owner writes, and only when a nonzero value is left over.
            if (zdo != null && p.m_nview.IsOwner() && zdo.GetLong("vg_faint_until", 0L) != 0)
                zdo.Set("vg_faint_until", 0L);
        }

        private static void Finish(Player p, bool message)
        {
            // The state is cleared before the null check, so it resets even without a player.
            _active = false;
            _until = 0;
            WriteKey(p, 0);

            if (p == null) return;

            try
            {
                if (p.GetSEMan().HaveStatusEffect(FaintedHash)) p.GetSEMan().RemoveStatusEffect(FaintedHash, true);
            }
            catch { }

            try
            {
                if (p.InEmote()) p.StopEmote();
            }
            catch { }

            if (message) VgClient.Show("$vg_msg_faint_cometo");
        }

        // Killed by the feed. The vampire is recorded as the last hit, so the
        // death is credited to him and faces him. Then the faint ends and health
        // drops to zero.
        internal static void Kill(Player p, ZDOID vampire, string vampireName)
        {
            if (p == null || p.IsDead()) return;

            try
            {
                HitData hit = new HitData();
                // At least 1 and never less than the current health, so the recorded hit covers
                // the full remaining health.
                hit.m_damage.m_damage = Mathf.Max(1f, p.GetHealth());
                hit.m_point = p.GetCenterPoint();
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_attacker = vampire;

                // With no vampire id there is no lookup, and the hit keeps only the raw attacker
                // id.
                GameObject vobj = ZNetScene.instance != null && !vampire.IsNone() ? ZNetScene.instance.FindInstance(vampire) : null;
                Character vchar = vobj != null ? vobj.GetComponent<Character>() : null;
                // With the live character at hand, SetAttacker fills in the rest
                // of the attacker fields.
                if (vchar != null) hit.SetAttacker(vchar);

                p.m_lastHit = hit;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Feed death: last hit not set: " + ex.Message);
            }

            // The faint is finished first, so the player dies outside it with the key cleared.
            // ForcedDeath is set before health reaches zero.
            Finish(p, false);
            VgClient.ForcedDeath = true;

            Plugin.Log.LogInfo("Drained to death by " + vampireName + ".");
            p.SetHealth(0f);
        }

        private static void WriteKey(Player p, long until)
        {
            ZDO zdo = VgState.Zdo(p);
            // Only the owner writes, and only when the value changes.
            if (zdo != null && p != null && p.m_nview.IsOwner() && zdo.GetLong("vg_faint_until", 0L) != until)
                zdo.Set("vg_faint_until", until);
        }

        private static void ApplySE(Player p, float seconds)
        {
            if (FaintedSE == null) return;
            if (FaintedSE.m_icon == null) BorrowIcon();

            // At least 0.5 s: a FaintSeconds of 0 gives 0.5. The ttl is set on the shared effect
            // before it is added.
            FaintedSE.m_ttl = Mathf.Max(0.5f, seconds);

            SEMan se = p.GetSEMan();
            // Removing it first makes a repeated faint restart with the new ttl.
            if (se.HaveStatusEffect(FaintedHash)) se.RemoveStatusEffect(FaintedHash, true);
            se.AddStatusEffect(FaintedHash, true, 0, 0f, -1);
        }

        // -------------------------------------------------------------------------
        // Villagers, on the owner of their ZDO

        internal static void BeginVillager(Character c)
        {
            ZDO zdo = VgState.Zdo(c);
            if (zdo == null || c.m_nview == null || !c.m_nview.IsOwner()) return;

            // The end time lives only on the ZDO. The AI patch reads it there.
            zdo.Set("vg_faint_until", BiteRules.FaintUntil(VgState.NowTicks(), VgConfig15C.FaintSeconds.Value));

            // The rest pose and the status effect, as for a player.
            try { c.m_zanim?.SetBool("emote_rest", true); } catch { }
            try { c.GetSEMan()?.AddStatusEffect(FaintedHash, true, 0, 0f, -1); } catch { }
        }

        internal static void WakeVillager(Character c, ZDO zdo)
        {
            if (zdo == null || c == null || c.m_nview == null || !c.m_nview.IsOwner()) return;

            zdo.Set("vg_faint_until", 0L);
            try { c.m_zanim?.SetBool("emote_rest", false); } catch { }
            try { c.m_zanim?.SetTrigger("emote_stop"); } catch { }
            try
            {
                SEMan se = c.GetSEMan();
                if (se != null && se.HaveStatusEffect(FaintedHash)) se.RemoveStatusEffect(FaintedHash, true);
            }
            catch { }
        }

        internal static void Reset()
        {
            _active = false;
            _until = 0;
            _nextKeyCheck = 0f;
        }
    }

    // ---- the villager half ------------------------------------------------------

    // While the key says fainted, the AI stands still and skips its update. Once
    // the time has run out, the owner wakes the villager.
    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    internal static class FeedFaintAIPatch
    {
        private static bool Prefix(BaseAI __instance, ref bool __result)
        {
            return Freeze(__instance, ref __result);
        }

        internal static bool Freeze(BaseAI ai, ref bool result)
        {
            try
            {
                ZNetView nv = ai.m_nview;
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (zdo == null) return true;

                long until = zdo.GetLong(FeedFaint.FaintKeyHash, 0L);
                // 0 means never fainted or already woken, and the AI runs normally.
                if (until == 0) return true;

                if (BiteRules.IsFainted(until, VgState.NowTicks()))
                {
                    try { ai.StopMoving(); } catch { }
                    // Skipping the original UpdateAI freezes the villager for this frame.
                    result = false;
                    return false;
                }

                // Time is up: the owner clears the faint.
                if (nv.IsOwner()) FeedFaint.WakeVillager(ai.m_character, zdo);
            }
            catch (Exception ex)
            {
                // On any error the AI runs normally.
                Plugin.Log.LogDebug("Feed AI: " + ex.Message);
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(global::Game), nameof(global::Game.Logout))]
    internal static class FeedFaintLogoutPatch
    {
        private static bool Prefix()
        {
            // Logout is refused only while the local faint lasts.
            if (!FeedFaint.LocalFainted) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vg_msg_faint_nologout");
            return false;
        }
    }

    // Wiring for the feed: patches, install, RPCs, per-frame updates and reset.
    internal static class FeedModule
    {
        internal static Type[] Patches => new[]
        {
            typeof(FeedControlsPatch),
            typeof(FeedPlayerHoverPatch),
            typeof(FeedCharacterHoverPatch),
            typeof(FeedFaintAIPatch),
            typeof(FeedFaintLogoutPatch)
        };

        internal static void Install(ConfigFile cfg)
        {
            FeedFaint.Install();
            FeedServer.Install();
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_BiteStart", FeedServer.OnBiteStart);
            VgNet.Server(rpc, "VG_BiteHold", FeedServer.OnBiteHold);
            VgNet.Server(rpc, "VG_BiteStop", FeedServer.OnBiteStop);
            VgNet.Client(rpc, "VG_FeedApply", FeedClient.OnFeedApply);
            VgNet.Client(rpc, "VG_FeedBlood", FeedClient.OnFeedBlood);
            VgNet.Server(rpc, "VG_EmbraceBite", FeedServer.OnEmbraceBite);
            VgNet.Client(rpc, "VG_EmbraceBiteReply", FeedClient.OnEmbraceBiteReply);
        }

        internal static void ClientUpdate(Player p)
        {
            FeedFaint.ClientUpdate(p);
            FeedClient.ClientUpdate(p);
        }

        internal static void ServerTick() => FeedServer.Tick();

        internal static void Reset()
        {
            FeedClient.Reset();
            FeedCrouch.Reset();
            FeedFaint.Reset();
            FeedServer.Reset();
        }
    }

    // Reads the local player's attack buttons before SetControls passes them
    // on, so a feed press can swallow them.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class FeedControlsPatch
    {
        /// <summary>
        /// Runs ahead of normal-priority prefixes, so they see the buttons already swallowed.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static void Prefix(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;

            try { FeedClient.OnControls(__instance, ref secondaryAttack, ref secondaryAttackHold); }
            catch (Exception ex) { Plugin.Log.LogDebug("Feed controls: " + ex.Message); }
        }
    }

    // Players get the feed hint appended to their hover name.
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class FeedPlayerHoverPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            // A throwing suffix leaves the name as it was.
            try { __result += FeedClient.HoverSuffix(__instance); } catch { }
        }
    }

    // Villagers get it too, once.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class FeedCharacterHoverPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Players are left to the Player patch.
            if (string.IsNullOrEmpty(__result) || __instance is Player) return;

            try
            {
                if (FeedHooks.IsVillagerSafe(__instance))
                    __result = FeedClient.WithHoverSuffix(__result, __instance);
            }
            catch { }
        }
    }
}
