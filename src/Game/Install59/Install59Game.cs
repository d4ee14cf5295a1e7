using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Install59;

namespace ZaltaVel.Game.Install59
{
    /// <summary>P-VAMP-59: the start-up check (is every required mod there). When a required mod is missing,
    /// nothing of this mod's own is switched in; the centre message, the chat, the vg console command and a box
    /// on screen say that a required mod is missing and name it.
    ///
    /// Registering vg waits until the console is initialised. An optional mod that is missing is named in the
    /// client log, not via vg.</summary>
    internal static class Install59Game
    {
        /// <summary>
        /// Replaced as a whole by CheckAtStart. Until then it is empty, so readers before the check
        /// see no problems.
        /// </summary>
        private static List<InstallProblem59> _problems = new List<InstallProblem59>();
        private static List<InstallMod59> _missingOptional = new List<InstallMod59>();
        private static ManualLogSource _log;
        private static bool _problemMode;
        private static readonly List<string> _failures = new List<string>();
        /// <summary>
        /// Stays "unknown" until CheckAtStart reads the game version, and also when that read
        /// throws.
        /// </summary>
        private static string _running = "unknown";
        private static bool _fallbackVg;
        private static bool _vgDone;
        /// <summary>
        /// The Player object the centre message and chat lines were last given to. A different
        /// local Player object gets them again.
        /// </summary>
        private static Player _shownFor;
        /// <summary>
        /// -1 means never shown. OnGUI keeps the in-world box only for 60 seconds after this time.
        /// </summary>
        private static float _shownAt = -1f;
        private static GUIStyle _box;

        internal static bool ProblemMode { get { return _problemMode; } }
        internal static IList<InstallProblem59> Problems { get { return _problems; } }
        internal static IList<InstallMod59> MissingOptional { get { return _missingOptional; } }
        internal static IList<string> StartupFailures { get { return _failures; } }
        internal static string RunningValheim { get { return _running; } }
        /// <summary>The warning (the game changed since VG was built), or null.</summary>
        internal static string ValheimWarning { get { return InstallRules59.ValheimWarning(_running, "1.0.32"); } }

        /// <summary>The loaded plugins, this mod excluded.</summary>
        internal static List<LoadedPlugin59> Loaded()
        {
            List<LoadedPlugin59> result = new List<LoadedPlugin59>();
            foreach (KeyValuePair<string, PluginInfo> info in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                // Skips this mod's own entry and any entry without plugin info.
                if (info.Key == "kim.pridalio.zaltavel" || info.Value == null) continue;
                string version = "";
                // The version stays an empty string when the metadata is missing or reading it
                // throws.
                try { if (info.Value.Metadata != null && info.Value.Metadata.Version != null) version = info.Value.Metadata.Version.ToString(); } catch { }
                result.Add(new LoadedPlugin59(info.Key, version));
            }
            return result;
        }

        /// <summary>The start-up check, logged; the problems themselves are put to the player by the message line and
        /// by vg. The Valheim warning is noted too. Returns whether nothing is missing or too old.</summary>
        internal static bool CheckAtStart(ManualLogSource log)
        {
            _log = log;
            try { _running = Version.CurrentVersion.ToString(); } catch { _running = "unknown"; }
            List<LoadedPlugin59> loaded = Loaded();
            _problems = InstallRules59.Check(loaded);
            _missingOptional = InstallRules59.MissingOptional(loaded);
            foreach (InstallProblem59 problem in _problems)
            {
                log.LogError(InstallRules59.LogLine(problem));
            }
            string warning = ValheimWarning;
            if (warning != null) log.LogWarning(warning);
            // Missing optional mods are logged only when nothing required is missing, so they do
            // not crowd the error lines.
            if (_problems.Count == 0)
            {
                // Not a problem for the player; named for the log
                foreach (InstallMod59 optional in _missingOptional)
                {
                    log.LogInfo("Optional mod: " + InstallRules59.OptionalLine(optional));
                }
            }
            return _problems.Count == 0;
        }

        /// <summary>From here on the mod-off line and vg speak to the player.</summary>
        internal static void EnterProblemMode() { _problemMode = true; }

        /// <summary>A failure while starting; kept and named by vg and the status lines.</summary>
        internal static void StartupFailed(string part, Exception e)
        {
            string reason = e == null ? "unknown error" : e.ToString();
            string full = InstallRules59.StartupFailedLine(part, reason);
            try
            {
                // _log is still null when a failure comes before CheckAtStart, so Plugin.Log is
                // used instead.
                ManualLogSource log = _log ?? Plugin.Log;
                if (log != null) log.LogError(full);
            }
            catch { }
            // The log gets the full exception. The player-facing list keeps only the base
            // exception's type and message, e.g. "Hunts: NullReferenceException: ...".
            _failures.Add(part + ": " + (e == null ? "unknown error" : e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message));
        }

        /// <summary>Something of this mod's own did not start; vg is registered so it can be named.</summary>
        internal static void NeedFallbackVg() { _fallbackVg = true; }

        /// <summary>The lines vg gives: outside problem mode the start-up failures, otherwise the missing mods.</summary>
        private static List<string> VgReply()
        {
            // Without problem mode, vg exists only because of NeedFallbackVg, so it reports the
            // start-up failures.
            if (!_problemMode)
            {
                return InstallRules59.FallbackMessage("0.57.27", _failures);
            }
            return InstallRules59.Message("0.57.27", _problems);
        }

        internal static void Update()
        {
            // Not returning here keeps TryRegisterVg retrying every frame until the console is
            // initialised.
            if (!_problemMode && !_fallbackVg) return;
            if (!_vgDone) TryRegisterVg();
            // The fallback case only registers vg. The centre message and chat lines are for
            // problem mode.
            if (!_problemMode) return;
            try
            {
                Player player = Player.m_localPlayer;
                // Once per Player object. The same player returns here every later frame.
                if (player == null || player == _shownFor) return;
                MessageHud hud = MessageHud.instance;
                if (hud == null) return;
                // Set before showing, so a throw further down is not retried every frame for this
                // player.
                _shownFor = player;
                _shownAt = Time.unscaledTime;
                hud.ShowMessage(MessageHud.MessageType.Center, "Blóðætt is switched off: a required mod is missing. Type vg in the console (F5).", 0, null, false, false);
                Chat chat = Chat.instance;
                if (chat != null)
                {
                    foreach (string line in VgReply())
                    {
                        chat.AddString(line);
                    }
                }
            }
            catch
            {
                // The box drawn in OnGUI carries this anyway
            }
        }

        private static void TryRegisterVg()
        {
            try
            {
                // Private Terminal fields are read by reflection. Returning without setting
                // _vgDone makes Update try again next frame.
                if (!(bool)AccessTools.Field(typeof(Terminal), "m_terminalInitialized").GetValue(null)) return;
                object dict = AccessTools.Field(typeof(Terminal), "commands").GetValue(null);
                System.Collections.IDictionary commands = dict as System.Collections.IDictionary;
                // An existing vg entry is left in place rather than registered a second time.
                if (commands != null && commands.Contains("vg"))
                {
                    _vgDone = true;
                    return;
                }
                new Terminal.ConsoleCommand("vg", "Blóðætt: install problem (type vg)", (Terminal.ConsoleEvent)Reply);
                // Set only after construction succeeds. A throw goes to the catch, which also ends
                // the retries.
                _vgDone = true;
            }
            catch (Exception e)
            {
                // Mark done, so one failure is not retried every frame (the on-screen box stays the source)
                _vgDone = true;
                try { _log?.LogError("ZENMENIA INSTALL PROBLEM: the vg console command could not be registered: " + e.Message); } catch { }
            }
        }

        private static void Reply(Terminal.ConsoleEventArgs args)
        {
            try
            {
                foreach (string line in VgReply())
                {
                    // Replies go only to the terminal that ran the command. Without a context
                    // nothing is written.
                    if (args.Context != null) args.Context.AddString(line);
                }
            }
            catch
            {
                // The on-screen box is the source
            }
        }

        internal static void OnGUI()
        {
            if (!_problemMode) return;
            bool atStart = FejdStartup.instance != null;
            // In the world the box shows only within 60 seconds of the centre message and only
            // while a local player exists. At the title screen it always shows.
            bool inWorld = _shownAt >= 0f && Time.unscaledTime - _shownAt < 60f && Player.m_localPlayer != null;
            if (!atStart && !inWorld) return;
            string text = string.Join("\n", VgReply().ToArray());
            Box(text, new Color(0.55f, 0.05f, 0.05f, 0.92f));
        }

        /// <summary>The Valheim version note at the title screen; nothing when there is no note.</summary>
        internal static void OnGuiVersionNote()
        {
            if (FejdStartup.instance == null) return;
            string text = InstallRules59.ValheimNote(_running, "1.0.32");
            if (text == null) return;
            Box(text, new Color(0.45f, 0.35f, 0.02f, 0.88f));
        }

        private static void Box(string text, Color bg)
        {
            if (_box == null)
            {
                // Built lazily on the first draw, because GUI.skin is only usable inside OnGUI.
                _box = new GUIStyle(GUI.skin.box);
                _box.wordWrap = true;
                _box.fontSize = 16;
                _box.alignment = TextAnchor.UpperLeft;
                _box.normal.textColor = Color.white;
                _box.padding = new RectOffset(12, 12, 10, 10);
                // A 1x1 white texture, so GUI.backgroundColor tints the box to exactly the colour
                // passed in.
                Texture2D tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
                _box.normal.background = tex;
            }
            // Keeps 20 px free on each side, capped at 900. At 1920 px wide that gives width 900
            // at x 510; at 800 px it gives width 760 at x 20.
            float width = Mathf.Min(Screen.width - 40f, 900f);
            float height = _box.CalcHeight(new GUIContent(text), width);
            Color oldBg = GUI.backgroundColor;
            GUI.backgroundColor = bg;
            GUI.Box(new Rect((Screen.width - width) / 2f, 20f, width, height), text, _box);
            // Restored so later IMGUI drawing is not tinted by this box.
            GUI.backgroundColor = oldBg;
        }

        /// <summary>The client-log lines: the optional mods that are missing, the Valheim warning, and any startup
        /// failures. The missing-required lines are logged in <see cref="CheckAtStart(ManualLogSource)"/>.</summary>
        internal static List<string> StatusLines()
        {
            List<string> lines = new List<string>();
            // Unlike CheckAtStart, this lists missing optional mods even when required ones are
            // missing.
            foreach (InstallMod59 optional in _missingOptional)
            {
                lines.Add(InstallRules59.OptionalLine(optional));
            }
            string warning = ValheimWarning;
            if (warning != null) lines.Add(warning);
            foreach (string failure in _failures)
            {
                lines.Add("ZENMENIA INSTALL PROBLEM: start-up failed in " + failure);
            }
            return lines;
        }
    }
}
