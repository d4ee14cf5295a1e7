/*
 * Keeps a client-side Embrace window status effect in step with state the server sends over
 * VG_CureWindow, and reports the local vampire's feeding to the server over VG_Fed.
 * EmbraceWindowModule only forwards install, RPC registration, per-frame update and reset to
 * EmbraceWindowClient and the server. EmbraceWindowClient stores the open flag, end time and day
 * length from each server package, and adds or removes the effect at most every half second.
 * Feeding is caught by Harmony patches on the drain result and on the bat swarm's blood gain. The
 * swarm's target is held in a static field only while the swarm's Update runs, and reports are
 * throttled per target.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // The Embrace window: a status effect shown while the server reports the window open. Its end is
    // measured in server game time. Feeding is reported to the server, which rules on the window.
    internal static class EmbraceWindowModule
    {
        internal static void Install()
        {
            EmbraceWindowClient.RegisterEffect();
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_Fed", VgServer.OnFed);
            VgNet.Client(rpc, "VG_CureWindow", EmbraceWindowClient.OnCureWindow);
        }

        internal static void ClientUpdate(Player p) { EmbraceWindowClient.Update(p); }
        /// <summary>
        /// Clears the client's window state and the server's window records together.
        /// </summary>
        internal static void Reset() { EmbraceWindowClient.Reset(); VgServer.ResetEmbraceWindows(); }
    }

    internal static class EmbraceWindowClient
    {
        /// <summary>
        /// Must hash the same name given to the template in RegisterEffect, because the effect is
        /// added, found and removed only by this hash.
        /// </summary>
        internal static readonly int EffectHash = StringExtensionMethods.GetStableHashCode("VG_EmbraceWindow");

        // Presentation only: the host's day length, used to print the remaining time.
        internal static double DayLength { get; private set; } = 1800d;

        internal static bool Open { get; private set; }
        internal static double EndGameTime { get; private set; }

        /// <summary>
        /// Time.time before which Update does nothing; OnCureWindow sets it to zero so the next
        /// Update applies new server state at once rather than up to half a second later.
        /// </summary>
        private static float _nextCheck;
        private static SE_VgEmbraceWindow _template;

        internal static void RegisterEffect()
        {
            _template = ScriptableObject.CreateInstance<SE_VgEmbraceWindow>();
            _template.name = "VG_EmbraceWindow";
            _template.m_name = "$vg_se_embrace_fresh";
            _template.m_tooltip = "$vg_se_embrace_fresh_tip";
            // With no time-to-live, the effect does not expire by itself; Update removes it when
            // the window closes.
            _template.m_ttl = 0f;
            // Registered with Jotunn so that adding it by hash finds it in ObjectDB.
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_template, false));

            // The icon is borrowed from a vanilla status effect once vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += () => BorrowIcon();
        }

        private static void BorrowIcon()
        {
            try
            {
                ObjectDB odb = ObjectDB.instance;
                // Returning when an icon is already set keeps the repeated calls from Update
                // cheap.
                if (odb == null || _template == null || _template.m_icon != null) return;
                // Donors are tried in order and the first with an icon wins, so "Wet" is used only
                // when "Rested" is missing or has no icon.
                foreach (string sibling in new string[] { "Rested", "Wet" })
                {
                    string n = sibling;
                    StatusEffect donor = odb.m_StatusEffects.Find(
                        delegate (StatusEffect s) { return s != null && s.name == n; });
                    if (donor != null && donor.m_icon != null) { _template.m_icon = donor.m_icon; return; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not borrow the Embrace window icon: " + e.Message); }
        }

        internal static void OnCureWindow(long sender, ZPackage pkg)
        {
            // Read in the order the server writes them.
            Open = pkg.ReadBool();
            EndGameTime = pkg.ReadDouble();
            DayLength = EmbraceWindowRules.DayLength(pkg.ReadDouble());
            _nextCheck = 0f;
        }

        internal static void Update(Player p)
        {
            if (p == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            SEMan sem = p.GetSEMan();
            if (sem == null) return;
            // Open alone is not enough: with EndGameTime 1000 and server time 1000.2, Remaining is
            // 0 and the effect is removed.
            bool want = Open && !p.IsDead() && Remaining > 0d;
            bool has = sem.HaveStatusEffect(EffectHash);
            if (want && !has)
            {
                // Retries the icon here in case it was not available when vanilla prefabs loaded.
                if (_template != null && _template.m_icon == null) BorrowIcon();
                sem.AddStatusEffect(EffectHash);
            }
            else if (!want && has) sem.RemoveStatusEffect(EffectHash, true);
        }

        internal static double Remaining
        {
            get
            {
                if (!Open || ZNet.instance == null) return 0d;
                // Counts down against server network time and never goes below zero; for example,
                // end 5400 and now 5000 gives 400 seconds.
                return Math.Max(0d, EndGameTime - ZNet.instance.GetTimeSeconds());
            }
        }

        /// <summary>
        /// Time.time of the last report sent for each target's ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastReport = new Dictionary<ZDOID, float>();

        internal static void Report(Character target, FeedChannel channel)
        {
            Player p = Player.m_localPlayer;
            // Only the local player, while a vampire, reports, and never for feeding on itself.
            if (p == null || target == null || target == p || !VgState.IsVampire(p)) return;
            ZNetView view = target.GetComponent<ZNetView>();
            ZDO t = view != null && view.IsValid() ? view.GetZDO() : null;
            if (t == null) return;
            // One report per target per 2s.
            float last;
            // A report at 10.0 blocks one at 11.5 for the same target; a report at 12.1 is sent.
            if (LastReport.TryGetValue(t.m_uid, out last) && Time.time - last < 2f) return;
            LastReport[t.m_uid] = Time.time;
            // Clearing the whole map once it passes 64 entries bounds its size, including the
            // entry just written, so any target may be reported again at once.
            if (LastReport.Count > 64) LastReport.Clear();
            // The package carries the target's ZDOID and the channel as an int, which
            // VgServer.OnFed receives.
            VgNet.ToServer("VG_Fed", VgNet.Pkg(t.m_uid, (int)channel));
        }

        internal static void Reset()
        {
            Open = false;
            EndGameTime = 0d;
            LastReport.Clear();
            // Also drops any swarm target still captured, so no feed is attributed after a reset.
            FeedSwarmContextPatch.Current = null;
        }
    }

    // The status shown while the Embrace window is open; its text is the remaining in-game time.
    public class SE_VgEmbraceWindow : StatusEffect
    {
        public override string GetIconText()
        {
            return VgText.Resolve(EmbraceWindowRules.InGameTimeText(EmbraceWindowClient.Remaining,
                EmbraceWindowClient.DayLength));
        }

        public override string GetTooltipString()
        {
            return VgText.Resolve(EmbraceWindowRules.TooltipText(EmbraceWindowClient.Remaining,
                EmbraceWindowClient.DayLength));
        }
    }

    // A successful local drain reports its target to the server.
    [HarmonyPatch(typeof(Vampirizm.Abilities.DrainAbility), "OnResult")]
    internal static class FeedDrainResultPatch
    {
        private static void Postfix(Vampirizm.Abilities.DrainAbility __instance, Vampirizm.Networking.DrainStatus status, float blood)
        {
            try
            {
                // !(blood > 0f) also rejects NaN along with zero and negative amounts.
                if (status != Vampirizm.Networking.DrainStatus.Success || !(blood > 0f)
                    || __instance == null || __instance._player != Player.m_localPlayer) return;
                EmbraceWindowClient.Report(__instance._target, FeedChannel.Drain);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Feed report (drain) skipped: " + e.Message); }
        }
    }

    // The swarm's target is captured around its Update and read by the AddBlood prefix that runs inside it.
    [HarmonyPatch(typeof(Vampirizm.Abilities.Orb.BatSwarm), "Update")]
    internal static class FeedSwarmContextPatch
    {
        internal static Character Current;

        private static void Prefix(Vampirizm.Abilities.Orb.BatSwarm __instance)
        {
            // Cleared first so a target from an earlier frame, or from a swarm that is not the
            // local player's, is never kept.
            Current = null;
            try
            {
                if (__instance != null && __instance._player == Player.m_localPlayer) Current = __instance._target;
            }
            catch { Current = null; }
        }

        /// <summary>
        /// Runs whether Update finishes or throws, so an AddBlood call outside a swarm's Update
        /// finds no target; the exception is returned unchanged and still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            Current = null;
            return __exception;
        }
    }

    /// <summary>
    /// Reports a swarm feed only when blood is gained while a local swarm's target is captured.
    /// </summary>
    [HarmonyPatch(typeof(Vampirizm.Core.VampireController), "AddBlood")]
    internal static class FeedSwarmBloodPatch
    {
        private static void Prefix(Vampirizm.Core.VampireController __instance, float amount)
        {
            Character target = FeedSwarmContextPatch.Current;
            // Checked before the try so that ordinary AddBlood calls without a captured target
            // return at once.
            if (target == null || !(amount > 0f)) return;
            try
            {
                if (__instance == null || __instance._player != Player.m_localPlayer) return;
                EmbraceWindowClient.Report(target, FeedChannel.Swarm);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Feed report (swarm) skipped: " + e.Message); }
        }
    }
}
