using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Rov;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Game.Spawn60
{
    // ===================================================================
    // The "Then they choose" window.
    //
    // [HarmonyPatch(typeof(Menu), "Update")]
    //
    //   While a choice is open and holds Escape, Valheim's menu does not
    //   update, so Escape does not reach it.
    //
    // [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    //
    //   While the window is open, the cursor is unlocked and shown after
    //   the camera has updated its mouse capture.
    // ===================================================================
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class ChoiceMenuPatch60
    {
        /// <summary>
        /// Returning false skips Menu.Update entirely for that frame, not just its Escape handling,
        /// so nothing else in the menu updates while the window holds Escape.
        /// </summary>
        private static bool Prefix() { return !ChoiceWindow60.HoldsEscape; }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class ChoiceCursorPatch60
    {
        private static void Postfix()
        {
            if (!ChoiceWindow60.IsOpen) return;
            // This runs after the camera has set its own capture, so the unlock must be repeated
            // every frame or the camera locks the cursor again.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    // ===================================================================
    // Races of Valheim's own words about a race.
    //
    // Nothing depends on Races of Valheim being there: when it is not
    // installed, or cannot be read, the race gets data marked as not read.
    //
    // It asks twice.
    //
    //   1. Localization.m_translations - the keys already loaded.
    //   2. The Translations/English folder in the mod's own directory,
    //      read off the disc.
    //
    // The mod's README and config are read off disc too.
    // ===================================================================
    internal static class RovRaceReader60
    {
        /// <summary>
        /// A race id that differs only in letter case shares one entry, and a null id is stored
        /// under the empty key. A failed read is cached too, so it is not retried until Reset.
        /// </summary>
        private static readonly Dictionary<string, RovRaceData60> Cache =
            new Dictionary<string, RovRaceData60>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _files;
        private static string _readme;

        /// <summary>
        /// This drops the per-race cache and the disc caches together, so the next Read goes back
        /// to the game and the disc.
        /// </summary>
        internal static void Reset()
        {
            Cache.Clear();
            _files = null;
            _readme = null;
        }

        internal static RovRaceData60 Read(string raceId)
        {
            RovRaceData60 cached;
            if (Cache.TryGetValue(raceId ?? "", out cached)) return cached;

            RovRaceData60 data;
            try { data = ReadNow(raceId); }
            catch (Exception ex)
            {
                RovInterop.Once("p60-read:" + raceId,
                    () => Plugin.Log.LogWarning("Choice window: Races of Valheim's data of " + raceId
                        + " could not be read: " + ex.GetBaseException().Message));
                data = null;
            }
            // A missing mod and a thrown read both end here as data marked not read, so callers
            // never get null.
            if (data == null) data = new RovRaceData60 { RaceId = raceId, Read = false };
            Cache[raceId ?? ""] = data;
            return data;
        }

        private static RovRaceData60 ReadNow(string raceId)
        {
            if (!RovInterop.Installed) return null;

            Dictionary<string, string> loc = Translations();
            string desc = Lookup(loc, RovRaceText60.DescKey(raceId));

            var keys = new List<KeyValuePair<string, string>>();
            string prefix = RovRaceText60.CompendiumPrefix(raceId);
            // The prefix match is case-sensitive, unlike the cache key, and entries with empty
            // values are left out.
            if (loc != null)
                foreach (var kv in loc)
                    if (kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value != null && kv.Value != "")
                        keys.Add(kv);

            // Nothing loaded yet: fall back to the mod's own files
            if (desc == null && keys.Count == 0)
            {
                // The disc is consulted only when the loaded translations gave neither a
                // description nor a single prefixed key. One hit in memory is enough to skip the
                // files.
                Dictionary<string, string> files = Files();
                desc = Lookup(files, RovRaceText60.DescKey(raceId));
                if (files != null)
                    foreach (var kv in files)
                        if (kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value != null && kv.Value != "")
                            keys.Add(kv);
            }

            var ex = new RovExtras60
            {
                PeaceWith = RovRaceText60.PeaceFromReadme(Readme(), raceId),
                TruceOn = TruceOn(),
            };

            ex.Stations = RovRaceText60.StationsFrom(loc, raceId);
            // Stations fall back to the files separately from the description. A race can
            // therefore take its text from memory and its stations from disc.
            if (ex.Stations.Count == 0) ex.Stations = RovRaceText60.StationsFrom(Files(), raceId);

            RovRaceData60 data = RovRaceText60.Build(
                raceId, desc, keys, Sections(raceId), ex);

            Plugin.Log.LogInfo(string.Format(
                "Choice window: Races of Valheim's {0}: {1} ({2} power line(s), {3} weak spot(s)).",
                raceId, data.Read ? "read" : "nothing found", data.Powers.Count, data.Weaknesses.Count));
            return data;
        }

        /// <summary>The key, then the key with Valheim's dollar sign; an empty value counts as missing.</summary>
        private static string Lookup(Dictionary<string, string> dict, string key)
        {
            if (dict == null) return null;
            string v;
            // An empty value counts as missing, so an empty plain key still lets the
            // dollar-prefixed key answer.
            if (dict.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
            if (dict.TryGetValue("$" + key, out v) && !string.IsNullOrEmpty(v)) return v;
            return null;
        }

        private static Dictionary<string, string> Translations()
        {
            try
            {
                Localization l = Localization.instance;
                // A missing field gives null through the null-conditional call, and any reflection
                // failure is swallowed, so callers treat "not reachable" the same as "no
                // translations".
                return l == null ? null
                    : AccessTools.Field(typeof(Localization), "m_translations")?.GetValue(l) as Dictionary<string, string>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Translations/English in the Races of Valheim's own folder, read
        /// once. A missing folder is not an event.
        /// </summary>
        private static Dictionary<string, string> Files()
        {
            // The map is kept even when empty or only part-filled after an exception, so a missing
            // folder is searched only once until Reset.
            if (_files != null) return _files;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);

            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(RovInterop.Guid, out info)
                    && info != null && !string.IsNullOrEmpty(info.Location))
                {
                    string dir = Path.Combine(
                        Path.Combine(Path.GetDirectoryName(info.Location) ?? "", "Translations"),
                        "English");
                    if (Directory.Exists(dir))
                    {
                        foreach (string f in Directory.GetFiles(dir, "*.json"))
                        {
                            var rejected = new List<string>();
                            // Keys the parser rejects are collected here and then dropped.
                            var parsed = VgLang.ParseFile(File.ReadAllText(f, new UTF8Encoding(false)), rejected);
                            // When two files share a key, the later file wins. Directory.GetFiles
                            // gives no guaranteed order, so which file is later is not fixed.
                            foreach (var kv in parsed) map[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RovInterop.Once("p60-files", () =>
                    Plugin.Log.LogInfo("Choice window: Races of Valheim's Translations files not read: " + ex.Message));
            }

            _files = map;
            return map;
        }

        private static string Readme()
        {
            if (_readme != null) return _readme;
            // A missing README is cached as an empty text. That text is non-null, so the disc is
            // searched only once until Reset.
            string text = "";
            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(RovInterop.Guid, out info)
                    && info != null && !string.IsNullOrEmpty(info.Location))
                {
                    string dir = Path.GetDirectoryName(info.Location) ?? "";
                    // The first name that exists wins, in this order.
                    foreach (string name in new[] { "README.md", "Readme.md", "readme.md" })
                    {
                        string p = Path.Combine(dir, name);
                        if (File.Exists(p)) { text = File.ReadAllText(p, new UTF8Encoding(false)); break; }
                    }
                }
            }
            catch (Exception ex)
            {
                RovInterop.Once("p61-readme", () =>
                    Plugin.Log.LogInfo("Choice window: Races of Valheim's README not read: " + ex.Message));
            }
            _readme = text;
            return text;
        }

        /// <summary>
        /// Races of Valheim's [Factions] "Faction truce" setting, read off
        /// the mod's own config. On when it cannot be read.
        /// </summary>
        private static bool TruceOn()
        {
            try
            {
                PluginInfo info;
                // The value is not cached here: every call walks the config again. Read's per-race
                // cache keeps this to once per race.
                if (!Chainloader.PluginInfos.TryGetValue(RovInterop.Guid, out info)
                    || info?.Instance == null) return true;
                ConfigFile cfg = info.Instance.Config;
                foreach (ConfigDefinition d in cfg.Keys)
                    if (d != null
                        && string.Equals(d.Section, "Factions", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(d.Key, "Faction truce", StringComparison.OrdinalIgnoreCase)
                        && cfg[d].BoxedValue is bool on) return on;
            }
            catch (Exception ex)
            {
                RovInterop.Once("p61-truce", () =>
                    Plugin.Log.LogInfo("Choice window: Races of Valheim's [Factions] not read: " + ex.Message));
            }
            return true;
        }

        /// <summary>
        /// The race's sections, and whether each is on - read from the
        /// mod's own config file.
        /// </summary>
        private static List<RovSection60> Sections(string raceId)
        {
            var list = new List<RovSection60>();
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(RovInterop.Guid, out info)
                    || info?.Instance == null) return list;
                ConfigFile cfg = info.Instance.Config;
                string prefix = RovRaceText60.SectionPrefix(raceId);
                var byName = new Dictionary<string, RovSection60>(StringComparer.OrdinalIgnoreCase);
                foreach (ConfigDefinition d in cfg.Keys)
                {
                    if (d == null || d.Section == null) continue;
                    // The section prefix is matched ignoring case. The rest of the section name,
                    // trimmed, is the section's name.
                    if (!d.Section.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string name = d.Section.Substring(prefix.Length).Trim();
                    RovSection60 s;
                    // Every key of a section lands in one entry, and the list keeps the order of
                    // first appearance. A section without an "Enabled" bool keeps the default of
                    // RovSection60.
                    if (!byName.TryGetValue(name, out s))
                    {
                        s = new RovSection60 { Name = name };
                        byName[name] = s;
                        list.Add(s);
                    }
                    if (string.Equals(d.Key, "Enabled", StringComparison.OrdinalIgnoreCase)
                        && cfg[d].BoxedValue is bool b) s.Enabled = b;
                }
            }
            catch (Exception ex)
            {
                // After an exception, the sections gathered so far are still returned.
                RovInterop.Once("p60-config", () =>
                    Plugin.Log.LogInfo("Choice window: Races of Valheim's config not read: " + ex.Message));
            }
            return list;
        }
    }

    // ===================================================================
    // The client face of the race choice: who is held, the teleport to
    // the home town, and the pull back to the start temple.
    // ===================================================================
    internal static class Spawn60Client
    {
        /// <summary>
        /// This distance is horizontal only and is compared squared, so the limit is 900. Height
        /// never triggers a pull.
        /// </summary>
        private const float PullDistance = 30f;
        private const double PullRetrySeconds = 8d;

        /// <summary>
        /// The set is replaced, never changed in place, by OnHeld and Reset.
        /// </summary>
        private static HashSet<long> _held = new HashSet<long>();
        /// <summary>
        /// Negative infinity makes "now minus last" infinite, so the first Tick is never throttled.
        /// </summary>
        private static double _lastPull = double.NegativeInfinity;
        private static double _releasedAt = double.NegativeInfinity;

        internal static bool LocalHeld { get { return Spawn60LocalState.Held; } }

        /// <summary>
        /// The local player by its own state, any other player by the held
        /// list the server sent.
        /// </summary>
        internal static bool IsHeld(Player p)
        {
            if (p == null) return false;
            // The local player's own state decides first. The server's list is still checked when
            // that state is off.
            if (p == Player.m_localPlayer && Spawn60LocalState.Held) return true;
            long id;
            try { id = p.GetPlayerID(); } catch { return false; }
            // An id of 0, or a thrown GetPlayerID, never counts as held.
            return id != 0L && _held.Contains(id);
        }

        /// <summary>Clears the held list and the pull timers.</summary>
        internal static void Reset()
        {
            _held = new HashSet<long>();
            _lastPull = double.NegativeInfinity;
            _releasedAt = double.NegativeInfinity;
        }

        internal static void OnHeld(long sender, ZPackage pkg)
        {
            // Each message replaces the whole held set. A player missing from it is released.
            _held = Spawn60Rules.ParseHeld(pkg.ReadString());
        }

        internal static void OnTeleport(long sender, ZPackage pkg)
        {
            // The landmark travels because the client must not go looking
            // for it in its own zone data before the zone has been entered.
            Vector3 dest = pkg.ReadVector3();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Stamping the release time keeps Tick from pulling the player back to the temple for
            // 8 seconds while the held state may still be set.
            _releasedAt = Time.realtimeSinceStartupAsDouble;
            // The destination is raised 2 units so the player does not land inside the ground.
            p.TeleportTo(dest + Vector3.up * 2f, p.transform.rotation, true);
            Plugin.Log.LogInfo(string.Format(
                "Spawn choice: teleporting to the home town ({0:0},{1:0},{2:0}).",
                dest.x, dest.y, dest.z));
        }

        /// <summary>
        /// While the local player is held, pulls them back to the start
        /// temple once they are more than PullDistance away - at most once
        /// every PullRetrySeconds, and not right after a teleport.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || !Spawn60LocalState.Held) return;
            if (p.IsDead() || p.IsTeleporting()) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // Both timers share the 8-second window: one limits repeated pulls, the other guards
            // the teleport home.
            if (now - _lastPull < PullRetrySeconds || now - _releasedAt < PullRetrySeconds) return;
            ZoneSystem zs = ZoneSystem.instance;
            Vector3 tp;
            // When the start temple's icon is not known to the client, there is no pull.
            if (zs == null || !zs.GetLocationIcon("StartTemple", out tp)) return;
            Vector3 wp = p.transform.position;
            float dx = wp.x - tp.x, dz = wp.z - tp.z;
            // Example: an offset of 20 and 25 gives 400 + 625 = 1025, which is over 900, so the
            // player is pulled.
            if (dx * dx + dz * dz <= PullDistance * PullDistance) return;
            // The pull time is stamped before teleporting, so a teleport that throws is still
            // throttled.
            _lastPull = now;
            p.TeleportTo(tp + Vector3.up * 2f, p.transform.rotation, true);
            Plugin.Log.LogInfo("Spawn choice: held at the start temple while the choice window is open.");
        }

        internal static Type[] Patches
        {
            get
            {
                return new Type[]
                {
                    typeof(Spawn60ControlsPatch),
                    typeof(Spawn60UseItemPatch),
                    typeof(Spawn60DamagePatch),
                    typeof(Spawn60PullPatch),
                };
            }
        }
    }

    /// <summary>No movement, no attack, no block, no jump, while held.</summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Spawn60ControlsPatch
    {
        /// <summary>
        /// Last priority makes this prefix run after other prefixes, so its zeroed inputs are what
        /// SetControls receives.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance,
            ref Vector3 movedir,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge)
        {
            // Only the local player's input is touched. Other players are left to their own
            // clients.
            if (__instance != Player.m_localPlayer || !Spawn60LocalState.Held) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class Spawn60UseItemPatch
    {
        /// <summary>No item use by the local player while held.</summary>
        [HarmonyPriority(800)]
        private static bool Prefix(Humanoid __instance)
        {
            // Returning false skips UseItem for the held local player only.
            return __instance != Player.m_localPlayer || !Spawn60LocalState.Held;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Spawn60DamagePatch
    {
        /// <summary>
        /// No damage while held, both directions: a held player takes no
        /// hit, and a hit from a held player does not land.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player victim = __instance as Player;
                // Remote players count as held through the server's list, so a hit between two
                // clients is blocked either way.
                if (victim != null && Spawn60Client.IsHeld(victim)) return false;
                if (hit != null)
                {
                    Player attacker = hit.GetAttacker() as Player;
                    if (attacker != null && Spawn60Client.IsHeld(attacker)) return false;
                }
            }
            catch { }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Spawn60PullPatch
    {
        private static void Postfix(Player __instance)
        {
            // Exceptions are swallowed so the pull can never break Player.Update.
            try { Spawn60Client.Tick(__instance); } catch { }
        }
    }
}
