using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Rov
{
    // Reflection door to Races of Valheim: its types, method lookup, the race reader,
    // the policy gate of the race hooks and the admin's race assignment. A member
    // changed by a later RoV build degrades through once-logs, never deeper.
    internal static class RovInterop
    {
        internal const string Guid = "com.nandor.racesofvalheim";

        internal static bool Installed
        {
            // Presence is checked by plugin GUID. Every type below is looked up only when RoV is
            // present, and is null otherwise.
            get { return Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        internal static Type PluginType
        {
            get { return Installed ? VgReflect.TypeByName("RacesOfValheim.RacesOfValheim") : null; }
        }

        internal static Type WardType
        {
            get { return Installed ? VgReflect.TypeByName("RacesOfValheim.RaceMenuWard") : null; }
        }

        internal static Type WardBehaviourType
        {
            get { return Installed ? VgReflect.TypeByName("RacesOfValheim.RaceMenuWardBehavior") : null; }
        }

        internal static Type WardUiType
        {
            get { return Installed ? VgReflect.TypeByName("RacesOfValheim.RaceMenuWardUI") : null; }
        }

        internal static Type ResetCommandType
        {
            get { return Installed ? VgReflect.TypeByName("RacesOfValheim.ResetRaceCommand") : null; }
        }

        // True while ApplyLocal invokes RoV's reset and pick methods.
        internal static bool Assigning { get; private set; }

        // RoV method resolution: the declared method if RoV is installed and the
        // member and its shape match, else null; absence logs once per session, no exception.
        internal static MethodInfo Method(Type type, string typeName, string name, Type[] args)
        {
            // Without RoV there is no lookup and no log.
            if (!Installed) return null;
            MethodInfo m = null;
            // A lookup that throws counts as not found.
            if (type != null) { try { m = AccessTools.DeclaredMethod(type, name, args); } catch { m = null; } }
            // The key holds both type and member, so each missing hook logs once.
            if (m == null) Once("missing:" + typeName + "." + name, delegate { Plugin.Log.LogWarning("Races of Valheim: " + typeName + "." + name + " not found (RoV update?); that hook is off."); });
            return m;
        }

        // Once per session, on any path that reaches it.
        internal static void Once(string key, Action log)
        {
            // The lock guards only the set, and the log runs outside it. A log that throws still
            // leaves its key marked, so it is never retried.
            lock (Logged) { if (!Logged.Add(key)) return; }
            try { log(); } catch { }
        }

        // Without a network everyone counts as an admin; otherwise the admin-or-host
        // status as passed through the allow-list client.
        internal static bool LocalIsAdmin()
        {
            ZNet net = ZNet.instance;
            // With no ZNet instance, the player counts as an admin.
            if (net == null) return true;
            // If asking the allow-list client fails, the player is refused.
            try { return TestAs78.TestAs78Client.LocalIsAdmin(net.LocalPlayerIsAdminOrHost()); }
            catch { return false; }
        }

        // The policy door every race hook asks first; refusal by return value, with a
        // throttled message and a once-per-hook log.
        internal static bool Pass(RaceHook hook, bool message = true)
        {
            // Assigning lets the gate tell the calls ApplyLocal makes into RoV apart from a
            // player's own use.
            RaceGate g = RaceRules.Gate(hook, Assigning, LocalIsAdmin());
            if (g == RaceGate.Allow) return true;
            // Only Refuse shows a message. Any other non-Allow result refuses silently.
            if (g == RaceGate.Refuse && message)
            {
                double t = Time.realtimeSinceStartupAsDouble;   // per-frame hooks: throttle the message
                // _lastRefusal starts at negative infinity, so the first refusal shows. Later ones
                // show at most once every 3 s.
                if (t - _lastRefusal >= 3.0) { _lastRefusal = t; Player p = Player.m_localPlayer; if (p != null) p.Message(MessageHud.MessageType.Center, RaceRules.RefusalFor(hook), 0, null, false); }
                Once("refused:" + hook, delegate { Plugin.Log.LogInfo(hook == RaceHook.SelectionMenu ? "Races of Valheim: the race picker refused (closed for everybody, admins too, P-VAMP-81; logged once)." : "Races of Valheim: " + hook + " refused (not an admin; logged once per hook)."); });
            }
            return false;
        }

        // The race a local player already holds, read through RoV's own readers.
        // Unknown (RoV missing/changed) is reported as such, never as an empty race.
        internal static string RaceOf(Player p, out bool known)
        {
            known = false;
            if (p == null || !Installed) return null;
            // The readers are tried in order. The first one that exists, is static and returns
            // string decides the result.
            foreach (string[] entry in new string[][] { new string[] { "RacesOfValheim.RaceRadial", "RaceOf" }, new string[] { "RacesOfValheim.RaceClawSet", "GetRace" } })
            {
                string typeName = entry[0]; string member = entry[1];
                Type t = VgReflect.TypeByName(typeName);
                MethodInfo m = null;
                try { m = t != null ? AccessTools.DeclaredMethod(t, member, new Type[] { typeof(Player) }) : null; } catch { continue; }
                if (m == null || !m.IsStatic || m.ReturnType != typeof(string)) continue;
                // A null race from a working reader means the race is known and there is none. A
                // throw logs once per reader, and then the next reader is tried.
                try { string race = m.Invoke(null, new object[] { p }) as string; known = true; return race; }
                catch (Exception e) { string tn = typeName; Once("raceof:" + tn, delegate { Plugin.Log.LogWarning("Races of Valheim: " + tn + "." + member + " failed: " + e.GetBaseException().Message); }); }
            }
            // This is reached only when no reader answered, so known stays false.
            Once("raceof-none", delegate { Plugin.Log.LogWarning("Races of Valheim: no race reader found (RaceRadial.RaceOf / RaceClawSet.GetRace); vg race applies without reading back."); });
            return null;
        }

        // Applies the admin's race to the local player; always a result text, never a throw.
        internal static string ApplyLocal(string race)
        {
            Player p = Player.m_localPlayer;
            string name = p != null ? p.GetPlayerName() : null;
            string n = RaceRules.Normalize(race);
            // Normalize gives null for a race it does not recognise. The raw text goes into the
            // reason.
            if (n == null) return RaceRules.ResultText(name, race, false, false, null, VgLang.T("$vg_reason_race_unknown", race));
            if (p == null) return RaceRules.ResultText(name, n, false, false, null, "$vg_reason_race_not_spawned");
            if (!Installed) return RaceRules.ResultText(name, n, false, false, null, "$vg_reason_race_not_installed");
            Type pluginType = PluginType;
            if (pluginType == null) return RaceRules.ResultText(name, n, false, false, null, "$vg_reason_race_no_plugin");

            // This is checked only when the plan holds a Reset step.
            MethodInfo reset = AccessTools.DeclaredMethod(pluginType, "ResetRace", Type.EmptyTypes);
            MethodInfo pick = null; object target = null;
            string pickName = RaceRules.SelectMethod(n);
            if (pickName != null)
            {
                pick = AccessTools.DeclaredMethod(pluginType, pickName, Type.EmptyTypes);
                FieldInfo fi = AccessTools.DeclaredField(pluginType, "Instance");
                try { target = fi != null && fi.IsStatic ? fi.GetValue(null) : null; } catch { target = null; }
                // The pick method is called on RoV's static Instance. It must be an instance
                // method, and Instance must be set.
                if (pick == null || pick.IsStatic) return RaceRules.ResultText(name, n, false, false, null, VgLang.T("$vg_reason_race_no_method", pickName));
                if (target == null) return RaceRules.ResultText(name, n, false, false, null, "$vg_reason_race_no_instance");
            }

            bool hookKnown; string current = RaceOf(p, out hookKnown);
            RaceStep[] plan = RaceRules.Plan(hookKnown, current, n);
            // An empty plan means no step is needed. It is reported with the race read before.
            if (plan.Length == 0) return RaceRules.ResultText(name, n, false, hookKnown, current, null);
            // Every Reset step is checked before any step runs, so a missing reset never leaves
            // the plan half done.
            foreach (RaceStep s in plan) if (s == RaceStep.Reset && (reset == null || !reset.IsStatic)) return RaceRules.ResultText(name, n, false, false, null, "$vg_reason_race_no_reset");

            string error = null; string errType = null; string errMsg = null;
            // This is cleared in finally, so a throwing step never leaves Assigning set.
            Assigning = true;
            try
            {
                foreach (RaceStep s in plan)
                {
                    if (s == RaceStep.Reset) reset.Invoke(null, null); else pick.Invoke(target, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Races of Valheim: applying the admin's race threw: " + e.GetBaseException()); errType = e.GetBaseException().GetType().Name; errMsg = e.GetBaseException().Message; error = VgLang.T("$vg_reason_race_threw", errType, errMsg); }
            finally { Assigning = false; }

            // The race read back through RoV's own reader tells the outcome.
            bool knownAfter; string after = RaceOf(p, out knownAfter);
            Plugin.Log.LogInfo("Races of Valheim: an admin set this character's race to " + n + " (was " + (hookKnown ? string.IsNullOrEmpty(current) ? "none" : current : "unknown") + ", now " + (knownAfter ? string.IsNullOrEmpty(after) ? "none" : after : "unknown") + ").");
            // A throw counts as failure only when the read-back does not show the race that was
            // asked for. If the race landed anyway, success is reported with a note about the
            // throw.
            if (error != null && (!knownAfter || !RaceRules.Same(after, n))) return RaceRules.ResultText(name, n, false, false, null, error);
            return VgLang.Concat(RaceRules.ResultText(name, n, true, knownAfter, after, null), error != null ? VgLang.T("$vg_reason_race_threw_afterwards", errType, errMsg) : "");
        }

        internal static void Reset()
        {
            // Logged is not cleared here, so once-logs stay once across resets.
            Assigning = false;
            _lastRefusal = double.NegativeInfinity;
        }

        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
        private static double _lastRefusal = double.NegativeInfinity;
    }
}
