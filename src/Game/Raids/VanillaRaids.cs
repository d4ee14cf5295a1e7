using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    // Stops the game's own random events (raids) when the config disables them: on the server a
    // running one is stopped and the no-event state syncs to every client. The admin "event" /
    // "event NAME" command is routed here; StarLevelSystem hooks are looked up when present.
    internal static class VanillaRaids
    {
        private static float _nextGuard;

        // Admin bypass scope: opened around an admin's own "event NAME" / "event" command.
        internal static int AdminScope;
        internal static string AdminEventName;

        /// <summary>Seconds after an admin's own event command during which its start is let through - wall clock.</summary>
        internal const float AdminGraceSeconds = 10f;
        /// <summary>
        /// Wall clock (realtimeSinceStartup), so game time scaling does not stretch or shrink the
        /// window.
        /// </summary>
        internal static float AdminGraceUntil;

        private static string _lastLogged;

        internal static bool InAdminScope { get { return AdminScope > 0; } }

        internal static bool InAdminGrace { get { return UnityEngine.Time.realtimeSinceStartup < AdminGraceUntil; } }

        /// <summary>Opens the admin scope and stamps the grace window.</summary>
        internal static void OpenAdminScope()
        {
            AdminScope++;
            // Each open resets the window to 10 s from now.
            AdminGraceUntil = UnityEngine.Time.realtimeSinceStartup + AdminGraceSeconds;
        }

        internal static bool AllowAdmin
        {
            get { return VgConfig13.AllowAdminEvents != null && VgConfig13.AllowAdminEvents.Value; }
        }

        /// <summary>Server tick: stop a random event already running when the rules say so.</summary>
        internal static void ServerGuard()
        {
            // Checked at most every 5 s of game time.
            if (UnityEngine.Time.time < _nextGuard) return;
            _nextGuard = UnityEngine.Time.time + 5f;
            RandEventSystem sys = RandEventSystem.instance;
            if (sys == null || ZNet.instance == null) return;
            RandomEvent running = sys.m_randomEvent;
            // With nothing running, the admin event name is cleared, so a later event is not taken
            // for the admin's.
            if (running == null) { AdminEventName = null; return; }
            if (!VanillaRaidRules.StopRunning(VgConfig12.DisableVanillaRaids.Value, ZNet.instance.IsServer(), running.m_name, "vg_raid_",
                AdminEventName, AllowAdmin))
                return;

            Plugin.Log.LogInfo("Vanilla raids are off: stopping the running random event '" + running.m_name + "'.");
            // Setting a null event stops the running one.
            sys.SetRandomEvent(null, Vector3.zero);
        }

        /// <summary>Logs a blocked start once per event name.</summary>
        internal static void LogBlocked(string name)
        {
            // Repeats of the same name are logged once; a different name in between, or a Reset,
            // lets it log again.
            if (name == _lastLogged) return;
            _lastLogged = name;
            Plugin.Log.LogInfo("Vanilla raids are off: random event '" + name + "' not started.");
        }

        /// <summary>True when StarLevelSystem is loaded.</summary>
        internal static bool SlsLoaded
        {
            // The key is the plugin's BepInEx GUID.
            get { return Chainloader.PluginInfos.ContainsKey("MidnightsFX.StarLevelSystem"); }
        }

        /// <summary>The named SLS hook when present, else null - never a throw.</summary>
        internal static MethodBase SlsMethod(string typeName, string methodName)
        {
            try
            {
                Type t = VgReflect.TypeByName(typeName);
                return t != null ? AccessTools.Method(t, methodName) : null;
            }
            catch { return null; }
        }

        /// <summary>One warning when an SLS hook is missing.</summary>
        internal static void WarnSlsMissing(string what)
        {
            Plugin.Log.LogWarning("SLS raid hooks not found (" + what + "): StarLevelSystem raids "
                + "cannot be stopped at runtime. See the server config fallback (StarLevelSystem "
                + "[Raids] UseVanillaRaidConfiguration = true, RaidSettings.yaml "
                + "GlobalSettings DisableAllRaids: true).");
        }

        /// <summary>Fresh world: clears the guard timer, the log state and the admin window.</summary>
        internal static void Reset()
        {
            _nextGuard = 0f;
            _lastLogged = null;
            AdminScope = 0;
            AdminGraceUntil = 0f;
            AdminEventName = null;
        }

        /// <summary>Handles admin "event" / "event NAME". False lets the line pass on unhandled.</summary>
        internal static bool TryAdminEventCommand(long sender, string line, out string reply)
        {
            reply = null;
            // A null line becomes empty, and runs of spaces or tabs give no empty words.
            string[] kw = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string name;
            AdminEventKind kind = VanillaRaidRules.ParseAdminEvent(kw, out name);
            if (kind == AdminEventKind.None) return false;

            RandEventSystem sys = RandEventSystem.instance;
            // The object cast compares references only, skipping Unity's destroyed-object check.
            if ((object)ZNet.instance == null || !ZNet.instance.IsServer())
            {
                reply = "$vg_cmd_event_server_only";
                return true;
            }
            bool admin = SenderIsAdmin(sender);
            bool known = kind == AdminEventKind.Named && (object)sys != null
                         && !string.IsNullOrEmpty(name) && sys.HaveEvent(name);
            bool disable = VgConfig12.DisableVanillaRaids != null && VgConfig12.DisableVanillaRaids.Value;
            AdminEventVerdict verdict = VanillaRaidRules.DecideAdminEvent(kind, name, admin, known,
                disable, AllowAdmin, "vg_raid_");

            if (verdict == AdminEventVerdict.NotAdmin)
                Plugin.Log.LogInfo("vg " + kw[0] + ": refused for peer " + sender + " (not on the admin list).");
            // Only Run and Refused need the event system; other verdicts reply without it.
            if ((object)sys == null)
            {
                if (verdict == AdminEventVerdict.Run || verdict == AdminEventVerdict.Refused)
                {
                    reply = "$vg_cmd_event_world_not_ready";
                    return true;
                }
            }

            switch (verdict)
            {
                case AdminEventVerdict.Run:
                // A refused verdict still tries the start inside the admin scope; whether it
                // happened is read back from the system afterwards.
                case AdminEventVerdict.Refused:
                    RandomEvent before = sys.m_randomEvent;
                    _lastLogged = null;          // the next refused start may log again
                    OpenAdminScope();
                    try
                    {
                        if (kind == AdminEventKind.Named) sys.SetRandomEventByName(name, CallerPosition(sender));
                        else sys.StartRandomEvent();
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("vg event failed: " + e.Message); }
                    finally { if (AdminScope > 0) AdminScope--; }

                    // Started only if the system now holds a different event (of the asked name).
                    RandomEvent after = sys.m_randomEvent;
                    // Compared by reference. A random start accepts any new event; a named start
                    // must match the name.
                    bool started = after != null && after != before
                        && (kind == AdminEventKind.Random || after.m_name == name);
                    if (verdict == AdminEventVerdict.Refused && !started)
                        Plugin.Log.LogInfo("vg " + kw[0] + (name != null ? " " + name : "") + ": "
                            + "refused ([Raids] AllowAdminEvents is false).");
                    // A start that did happen is reported as Run, even when the verdict was
                    // Refused.
                    reply = VanillaRaidRules.AdminEventReply(
                        started ? AdminEventVerdict.Run : verdict, kind, name, started,
                        started ? after.m_name : null);
                    return true;

                default:
                    reply = VanillaRaidRules.AdminEventReply(verdict, kind, name, false, null);
                    return true;
            }
        }

        private static bool SenderIsAdmin(long sender) { return VgServer.IsAdminSender(sender); }

        /// <summary>
        /// Position lookup order: the sender's ZDO, the local player when the sender is this host,
        /// the peer's reference position, any online player, and finally the origin.
        /// </summary>
        private static Vector3 CallerPosition(long sender)
        {
            // Spawn near the admin when we know where they are.
            foreach (VgServer.ModuleOnline m in VgServer.OnlineForModules())
                if (m.Uid == sender && m.Zdo != null) return m.Zdo.GetPosition();
            // A sender equal to our own routed RPC id is this host.
            if ((object)ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id)
                if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if ((object)peer != null) return peer.m_refPos;
            foreach (VgServer.ModuleOnline m in VgServer.OnlineForModules())
                if (m.Zdo != null) return m.Zdo.GetPosition();
            return Vector3.zero;
        }
    }
}
