/*
 * Carries an admin's race choice from host to client and back, and keeps Races of Valheim's own
 * race pickers and ward behind a gate. On the host, AdminCommand checks the target and race,
 * records a pending request keyed by the target's peer uid, and sends VG_RaceSet. The client
 * applies it through RovInterop.ApplyLocal, sends its race report, and answers with VG_RaceResult.
 * The host then relays that answer to the asking admin while the request is still within its time
 * window. The Harmony patches skip RoV's starter ward placement and pass its selection menu, ward
 * UI and ward interaction through RovInterop.Pass.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;   // Time (host race read-back window)
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Rov
{
    // Races of Valheim's half of the race contract - starter-ward suppression, the
    // host's vg race verb, the client's receive-and-apply, the lobby race report -
    // while RoV stays installed; absent, the rpcs stay registered so a host request
    // is answered, just not applied.
    internal static class RovModule
    {
        /// <summary>
        /// Until is a deadline on Time.realtimeSinceStartupAsDouble; Race holds the normalized race
        /// that was sent.
        /// </summary>
        private sealed class Pending { public long AdminUid; public double Until; public string Name, Race; }
        /// <summary>
        /// Keyed by the target's peer uid. A second request to the same target overwrites the
        /// first, so only the latest admin gets the reply.
        /// </summary>
        private static readonly Dictionary<long, Pending> PendingByTarget = new Dictionary<long, Pending>();
        /// <summary>
        /// A request sent at t=100 s stays answerable until t=130 s. A reply at t=131 s is consumed
        /// without being relayed.
        /// </summary>
        private const double PendingSeconds = 30.0;

        /// <summary>
        /// Each shown patch finds its target by reflection, and its Prepare returns false when RoV
        /// or that method is missing, so Harmony skips it.
        /// </summary>
        internal static Type[] Patches
        {
            get { return new Type[] { typeof(RovWardSpawnPatch), typeof(RovSelectionMenuPatch), typeof(RovWardUiPatch), typeof(RovWardInteractPatch), typeof(RovWardUseItemPatch), typeof(RovResetCommandPatch), typeof(RovPieceAwakePatch), typeof(RovPieceCopyPatch) }; }
        }

        internal static void Install(ConfigFile cfg)
        {
            // Without RoV no pieces are installed. RegisterRpcs still runs, so the client answers
            // with ApplyLocal's not-installed text.
            if (!RovInterop.Installed) { Plugin.Log.LogInfo("Races of Valheim not installed: race hooks are off (vg race replies that RoV is missing on the target's client)."); return; }
            Plugin.Log.LogInfo("Races of Valheim found: races are chosen by an admin (vg race); starter ward and build-menu ward removed, wards and race menus refuse non-admins.");
            RovPieces.Install();
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // Registered whether or not RoV is present, so a host request always gets an answer.
            VgNet.Client(rpc, "VG_RaceSet", OnRaceSet);
            VgNet.Server(rpc, "VG_RaceResult", OnRaceResult);
            RaceReport.RegisterRpcs(rpc);   // the lobby race report
        }

        internal static void Reset()
        {
            // Drops every pending request and resets the interop's Assigning flag and refusal
            // throttle.
            PendingByTarget.Clear();
            RovInterop.Reset();
            RovPieces.Reset();
            RaceReport.Reset();
            RovPicker81Game.Reset();
        }

        // The race being sent to this target while its reply is still awaited, else null.
        internal static string AssigningRace(long targetUid)
        {
            Pending p;
            if (!PendingByTarget.TryGetValue(targetUid, out p) || p == null) return null;
            // An expired entry reads as null but stays in the dictionary until a reply, a new
            // request or Reset removes it.
            if (Time.realtimeSinceStartupAsDouble > p.Until) return null;
            return p.Race;
        }

        // Host side: `vg race <name> <race>` sends the race to the target's client and
        // keeps the request pending until the client's result comes back.
        internal static string AdminCommand(long adminUid, string[] a)
        {
            List<string> allowed = VgConfig24D.Allowed();
            string usage = RaceRules.Usage("$vg_cmd_server_name_usage", RaceClans24.AllowedList(allowed));
            PlayerRecord target; string[] extra;
            // A non-null string from the shared target lookup is the whole answer; otherwise extra
            // holds the words after the player name.
            string err = VgServer.Target(a, CommandNames.Race, usage, out target, out extra);
            if (err != null) return err;   // the shared target contract
            // Only the first extra word is used; a race that does not normalize gets the usage
            // text back.
            string race = extra.Length > 0 ? RaceRules.Normalize(extra[0]) : null;
            if (race == null) return usage;
            if (!RaceClans24.IsAllowed(race, allowed)) return VgLang.T("$vg_cmd_race_not_allowed", race, RaceClans24.AllowedList(allowed));
            VgServer.ModuleOnline on = null;
            // The race can only be delivered live, so the target's PlayerId is matched against the
            // online list to get its peer uid.
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
                if (o.PlayerId == target.PlayerId) { on = o; break; }
            if (on == null) return VgLang.T("$vg_cmd_race_must_be_online", target.Name);
            // Stored before sending, so even an immediate reply finds its entry.
            PendingByTarget[on.Uid] = new Pending() { AdminUid = adminUid, Until = Time.realtimeSinceStartupAsDouble + PendingSeconds, Name = target.Name, Race = race };
            VgNet.ToPeer(on.Uid, "VG_RaceSet", VgNet.Pkg(race));
            Plugin.Log.LogInfo("vg race: " + (RaceRules.IsNone(race) ? "race reset" : race) + " sent to " + target.Name + ".");
            string s = VgLang.T("$vg_cmd_race_sent", RaceRules.IsNone(race) ? "$vg_name_race_none_reset" : race, target.Name);
            string note = target.IsVampire ? VgLang.T("$vg_cmd_race_note_vampire", target.Name) : VgLang.T("$vg_cmd_race_note_clan", target.Name);
            return VgLang.Concat(s, note);
        }

        // Host side: the target client's result, relayed to the admin who asked.
        private static void OnRaceResult(long sender, ZPackage pkg)
        {
            string result = pkg.ReadString();
            Pending p;
            // Replies from peers with no pending request are ignored.
            if (!PendingByTarget.TryGetValue(sender, out p)) return;
            // Removed before the expiry check, so a late reply still clears the entry.
            PendingByTarget.Remove(sender);
            if (Time.realtimeSinceStartupAsDouble > p.Until) return;
            // Caps the client-supplied text at 2000 characters before it is logged and relayed.
            if (result != null && result.Length > 2000) result = result.Substring(0, 2000);
            Plugin.Log.LogInfo("vg race: " + VgText.Resolve(result));
            VgNet.ToPeer(p.AdminUid, "VG_CommandReply", VgNet.Pkg(VgLang.T("$vg_cmd_race_reply", result)));
        }

        // Client side: apply the admin's race locally and report the outcome.
        private static void OnRaceSet(long sender, ZPackage pkg)
        {
            string race = pkg.ReadString();
            string result;
            // If ApplyLocal throws anyway, the exception's base message becomes a failure result,
            // so the host still gets a reply.
            try { result = RovInterop.ApplyLocal(race); }
            catch (Exception e)
            {
                Player local = Player.m_localPlayer;
                result = RaceRules.ResultText(local != null ? local.GetPlayerName() : null, race, false, false, null, e.GetBaseException().Message);
            }
            // The race report goes out before the result, so the lobby report reflects the new
            // race.
            RaceReport.SendNow();
            VgNet.ToServer("VG_RaceResult", VgNet.Pkg(result));
        }
    }

    // RoV's starter ward placement is skipped; its race menus and ward use are gated
    // by RovInterop.Pass.
    [HarmonyPatch]
    internal static class RovWardSpawnPatch
    {
        /// <summary>
        /// RovInterop.Method logs the missing member once per session and returns null instead of
        /// throwing.
        /// </summary>
        private static System.Reflection.MethodBase Target() { return RovInterop.Method(RovInterop.WardType, "RacesOfValheim.RaceMenuWard", "TryPlaceAtSpawn", Type.EmptyTypes); }
        private static bool Prepare() { return RovInterop.Installed && Target() != null; }
        private static System.Reflection.MethodBase TargetMethod() { return Target(); }
        /// <summary>
        /// Runs ahead of other prefixes, so the skip cannot be undone by a later one.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            RovInterop.Once("ward-spawn", delegate { Plugin.Log.LogInfo("Races of Valheim: starter Race Menu Ward placement skipped (races are chosen by an admin; logged once)."); });
            // The starter ward is never placed, whoever spawns.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class RovSelectionMenuPatch
    {
        private static System.Reflection.MethodBase Target() { return RovInterop.Method(RovInterop.PluginType, "RacesOfValheim.RacesOfValheim", "ShowRaceSelectionMenu", Type.EmptyTypes); }
        private static bool Prepare() { return RovInterop.Installed && Target() != null; }
        private static System.Reflection.MethodBase TargetMethod() { return Target(); }
        [HarmonyPriority(Priority.First)]
        private static bool Prefix() { return RovInterop.Pass(RaceHook.SelectionMenu); }
    }

    [HarmonyPatch]
    internal static class RovWardUiPatch
    {
        private static System.Reflection.MethodBase Target() { return RovInterop.Method(RovInterop.WardUiType, "RacesOfValheim.RaceMenuWardUI", "Show", Type.EmptyTypes); }
        private static bool Prepare() { return RovInterop.Installed && Target() != null; }
        private static System.Reflection.MethodBase TargetMethod() { return Target(); }
        [HarmonyPriority(Priority.First)]
        private static bool Prefix() { return RovInterop.Pass(RaceHook.WardMenu); }
    }

    // Using a ward: only the local player's interaction is gated; a held use is
    // refused without a message.
    [HarmonyPatch]
    internal static class RovWardInteractPatch
    {
        private static System.Reflection.MethodBase Target() { return RovInterop.Method(RovInterop.WardBehaviourType, "RacesOfValheim.RaceMenuWardBehavior", "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) }); }
        private static bool Prepare() { return RovInterop.Installed && Target() != null; }
        private static System.Reflection.MethodBase TargetMethod() { return Target(); }
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid user, bool hold, ref bool __result)
        {
            // Interactions by other humanoids run unchanged; a null user is gated like the local
            // player.
            if (user != null && user != Player.m_localPlayer) return true;
            // A held interaction passes message=false, so holding the key does not repeat the
            // refusal text; a refusal reports false as the result.
            if (RovInterop.Pass(RaceHook.WardInteract, !hold)) return true;
            __result = false; return false;
        }
    }
}
