/*
 * Holds the admin-only settings for the codex feature, and runs the clan demigod path feature that
 * sits on top of the interop layer in NdInterop. The server keeps each player record's path up to
 * date in ClanPathsServer.Tick and sends each online peer a vampire flag and an assigned path over
 * VG_DemigodPath. ClanPathsClient stores that message and, on a one-second poll after a spawn
 * grace, asks ClanPathRules whether to revoke the current path or set up the assigned one. Harmony
 * prefixes close the runestone menu, refuse demigod setups outside the assignment, and mute
 * abilities and secondary attacks in bat form. Two altars are added: a mortals-only Eir altar
 * piece whose use sends a request to the server, and an alt-use on a built elder lair altar that
 * opens the path panel. Every part has a Reset that clears its static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;
using Splatform;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Codex67
{
    /// <summary>
    /// Static holders for the codex settings. Every entry stays null until Bind has run, so readers
    /// must not touch them before plugin start-up binds the config.
    /// </summary>
    internal static class Config67Codex
    {
        internal const string Section = "Codex";
        internal static ConfigEntry<bool> Enabled, GiveBook, AltarLecterns;
        internal static ConfigEntry<string> BookRecipe;
        internal static ConfigEntry<float> ReadRange, AltarLecternGap;
        internal static ConfigEntry<float> RevealSeeRange, CampSeeRange;

        /// <summary>
        /// Wraps a description and an optional value range, and tags the entry as admin-only for
        /// the configuration manager.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Binds every codex entry under the single "Codex" section. The float entries carry
        /// ranges, so ReadRange is kept within 1 to 20 m and CampSeeRange within 5 to 300 m.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Enabled", true, Admin("P-VAMP-67 codex: the codex (book, lecterns, pages). false = the book and the lecterns do nothing and no page unlocks (what was unlocked is kept)."));
            GiveBook = cfg.Bind(Section, "GiveBook", true, Admin("P-VAMP-67 codex: every character gets one codex book the first time the server sees it after its race choice (once per character per world)."));
            // The recipe is a comma-separated list of item:amount pairs. The default asks for two
            // of each of two items.
            BookRecipe = cfg.Bind(Section, "BookRecipe", "LeatherScraps:2,Resin:2", Admin("P-VAMP-67 codex: a copy of the codex book at a workbench (item:amount, ...). Only a character without a book can craft one. Read at start-up."));
            ReadRange = cfg.Bind(Section, "ReadRange", 5f, Admin("P-VAMP-67 codex: how close (metres) a reader must stand to a lectern; the server checks it.", new AcceptableValueRange<float>(1f, 20f)));
            AltarLecterns = cfg.Bind(Section, "AltarLecterns", true, Admin("P-VAMP-67 codex: the server puts a codex lectern beside every Vampirizm blood altar ([Gear] BloodAltarPrefab, found by name) that has none within 4 m."));
            AltarLecternGap = cfg.Bind(Section, "AltarLecternGap", 0.75f, Admin("P-VAMP-67 codex: the open gap (metres) between a blood altar's side and its lectern.", new AcceptableValueRange<float>(0f, 5f)));
            RevealSeeRange = cfg.Bind(Section, "RevealSeeRange", 30f, Admin("P-VAMP-67 codex: a revealed vampire this close (metres) counts as seen (opens the hunters page).", new AcceptableValueRange<float>(5f, 200f)));
            CampSeeRange = cfg.Bind(Section, "CampSeeRange", 60f, Admin("P-VAMP-67 codex: a Bloodreaver camp's war totem this close (metres) counts as a camp met (opens the Bloodreavers page).", new AcceptableValueRange<float>(5f, 300f)));
        }
    }
}

namespace ZaltaVel.Game.ClanPaths
{
    internal static class ClanPathsClient
    {
        /// <summary>
        /// Poll gap, wait after a new Player object appears, wait after a successful action, and
        /// wait after a failure, all in seconds of Time.time.
        /// </summary>
        private const float CheckInterval = 1f, SpawnGrace = 5f, ActionCooldown = 3f, RetryCooldown = 15f;
        /// <summary>
        /// Warning keys already logged. Each key logs once until Reset clears the set.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();
        /// <summary>
        /// False until the first VG_DemigodPath message arrives. Until then no path action is
        /// taken, and LocalIsVampire falls back to the player's own state.
        /// </summary>
        private static bool _known;
        private static bool _vampire;
        /// <summary>
        /// An empty string means the server assigned no path.
        /// </summary>
        private static string _assigned = "";
        /// <summary>
        /// The Player instance last seen and when it was first seen. A new instance, as after a
        /// respawn, restarts the spawn grace.
        /// </summary>
        private static Player _seenPlayer;
        private static float _seenAt;
        private static float _nextCheck;

        /// <summary>
        /// Prefers the server's answer once one has arrived, and otherwise asks VgState.
        /// </summary>
        internal static bool LocalIsVampire(Player p)
        {
            return _known ? _vampire : VgState.IsVampire(p);
        }

        /// <summary>
        /// Reads a bool then a string, the same order ClanPathsServer.Tick packs them. A null
        /// string becomes empty. Because the server also resends unchanged data every 60 s, only a
        /// real change is logged, and it clears _nextCheck so the next Update evaluates at once
        /// instead of waiting out the poll gap.
        /// </summary>
        internal static void OnPath(long sender, ZPackage pkg)
        {
            bool v = pkg.ReadBool();
            string a = pkg.ReadString() ?? "";
            bool changed = !_known || v != _vampire || a != _assigned;
            _known = true;
            _vampire = v;
            _assigned = a;
            if (changed)
            {
                Plugin.Log.LogInfo("Clan path from the server: " + (v ? "vampire, path " + (a.Length > 0 ? a : "none") : "not a vampire"));
                _nextCheck = 0f;
            }
        }

        /// <summary>
        /// The gates run in a fixed order. The player tracking comes before the poll check so the
        /// grace clock starts on the first frame. For example, if a player appears at t=100 and the
        /// server message arrives at t=101, the polls at 101 to 104 stop at the grace check, and
        /// the first decision is taken at about t=105.
        /// </summary>
        internal static void Update(Player p)
        {
            if (p == null || !NdInterop.Installed) return;
            float now = Time.time;
            if (p != _seenPlayer) { _seenPlayer = p; _seenAt = now; }
            if (now < _nextCheck) return;
            // Setting the next check before the remaining gates means every early return below
            // still waits one poll gap.
            _nextCheck = now + CheckInterval;
            if (!_known) return;
            if (now - _seenAt < SpawnGrace || p.IsDead() || p.IsTeleporting()) return;
            // Installed but without a resolved API only warns once, and it rechecks each second.
            if (!NdInterop.Loaded) { Once("notloaded", "NorseDemigods is installed but its API was not found; clan paths are not applied."); return; }
            string current = NdInterop.CurrentPath(p);
            // The rules compare the server's answer with the path the interop layer reports. Any
            // action other than None or Revoke means the assigned path should be set up.
            var action = ClanPathRules.DecideClient(_known, _vampire, _assigned, current);
            if (action == ClanPathRules.ClientAction.None) return;
            try
            {
                if (action == ClanPathRules.ClientAction.Revoke)
                {
                    // SoftRevoke chooses, from the vampire flag and the assignment, between a soft
                    // reset and a full removal.
                    bool soft = ClanPathRules.SoftRevoke(_vampire, _assigned);
                    NdInterop.Revoke(p, soft);
                    Plugin.Log.LogInfo("NorseDemigods: demigod path " + current + " removed (" + (_vampire ? "not this vampire's clan path" : "not a vampire") + (soft ? ", soft reset" : ", full removal") + ").");
                }
                else
                {
                    // The assigned name is made canonical before the defaults lookup, and the
                    // canonical form is used in the logs and messages.
                    string want = ClanPathRules.CanonicalPath(_assigned);
                    var data = NdInterop.FindDefaults(want);
                    // With no defaults for that name, it warns once per name and waits
                    // RetryCooldown, 15 s, before trying again.
                    if (data == null)
                    {
                        Once("nodefaults_" + want, "NorseDemigods has no demigod named " + want + " (Demigods.yaml); the clan path cannot be applied.");
                        _nextCheck = now + RetryCooldown; return;
                    }
                    // A successful setup tells the player. A failed one warns once per path and
                    // backs off 15 s, and the early return skips the shorter success cooldown.
                    if (NdInterop.Setup(p, data)) { Plugin.Log.LogInfo("NorseDemigods: clan path " + want + " set up."); p.Message(MessageHud.MessageType.TopLeft, ClanPathText.Assigned(want), 0, null); }
                    else { Once("setupfail_" + want, "NorseDemigods: setting up the clan path " + want + " returned nothing; retrying every " + RetryCooldown + " s."); _nextCheck = now + RetryCooldown; return; }
                }
                // After a revoke or a setup, the next decision waits 3 s instead of the 1 s poll.
                _nextCheck = now + ActionCooldown;
            }
            catch (Exception e)
            {
                // The key includes the action, so a failing revoke and a failing setup each warn
                // once.
                Once("error_" + action, "NorseDemigods: clan path " + action + " failed (retrying every " + RetryCooldown + " s): " + e.GetBaseException().Message);
                _nextCheck = now + RetryCooldown;
            }
        }

        private static void Once(string key, string line)
        {
            if (LoggedOnce.Add(key)) Plugin.Log.LogWarning(line);
        }

        /// <summary>
        /// Returns the client to its pre-message state. With _known false, no path action runs
        /// until the server sends again, and the once-only warnings can log again.
        /// </summary>
        internal static void Reset()
        {
            _known = false;
            _vampire = false;
            _assigned = "";
            _seenPlayer = null;
            _seenAt = 0f;
            _nextCheck = 0f;
            LoggedOnce.Clear();
        }
    }

    internal static class ClanPathText
    {
        internal static string Assigned(string path)
        {
            // The path is passed as a token argument, so the localized message shows the gift's
            // display name.
            return VgLang.T("$vg_msg_path_assigned", DarkGifts35.Token(path));
        }
    }

    internal static class ClanPathsModule
    {
        /// <summary>
        /// The Harmony patch types this module applies. Each Nd patch has its own Prepare, so a
        /// patch whose target is missing is skipped rather than failing.
        /// </summary>
        internal static Type[] Patches
        {
            get
            {
                return new[]
                {
                    typeof(NdRunestoneMenuOpenPatch), typeof(NdGiftNamesPatch35), typeof(NdRunestoneChoosePatch), typeof(NdRunestoneConfirmPatch), typeof(NdSetupDemigodPatch), typeof(NdAbilityInputPatch), typeof(BatFormSecondaryAttackPatch), typeof(NdRunestoneRecipeAwakePatch), typeof(NdRunestoneRecipeCopyPatch),
                    typeof(NdPathAltarInteractPatch), typeof(NdPathAltarHoverPatch), typeof(NdPathPanelCursorPatch), typeof(NdHitScalePatch), typeof(NdHealScopePatch), typeof(NdStatusEffectPatch), typeof(NdStatusEffectObjectPatch), typeof(NdProjectileTagPatch), typeof(NdProjectileHitPatch), typeof(NdAoeTagPatch), typeof(NdAoeHitPatch),
                    typeof(NdEirAltarPlacePatch), typeof(Powers24.GraveBrewConsumePatch)
                };
            }
        }

        /// <summary>
        /// The runestone recipe gate installs whether or not the interop target is present.
        /// ModQuery is enabled only when it is present. An Eir altar failure is logged without
        /// stopping the Powers24 install that follows.
        /// </summary>
        internal static void Install(ConfigFile cfg)
        {
            Plugin.Log.LogInfo(NdInterop.Installed ? "NorseDemigods found: vampires choose a demigod path of their clan at a blood altar, mortals get Eir at an Eir altar (runestone menu closed, runestone recipe hidden)." : "NorseDemigods not installed: clan paths are off.");
            NdRunestoneRecipeGate.Install();
            if (NdInterop.Installed)
            {
                try { ModQuery.Enable(); } catch (Exception e) { Plugin.Log.LogWarning("Jötunn ModQuery not enabled: " + e.Message); }
            }
            try { EirAltar24.Install(); }
            catch (Exception e) { Plugin.Log.LogError("Eir altar not installed: " + e.Message); }
            Game.Powers24.Powers24Module.Install();
        }

        /// <summary>
        /// Each name must match the sender side. For example, VG_DemigodPath is packed in
        /// ClanPathsServer.Tick and read by ClanPathsClient.OnPath, while VG_EirRequest is sent by
        /// EirAltar24.Use.
        /// </summary>
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_DemigodPath", ClanPathsClient.OnPath);
            VgNet.Server(rpc, "VG_PathChoose", PathsServer24.OnChoose);
            VgNet.Client(rpc, "VG_PathChooseReply", PathsClient24.OnChooseReply);
            VgNet.Client(rpc, "VG_PathState", PathsClient24.OnState);
            VgNet.Server(rpc, "VG_EirRequest", PathsServer24.OnEir);
            VgNet.Server(rpc, "VG_Gift77_LairChoose", PathsServer24.OnLairChoose);
            VgNet.Client(rpc, "VG_EirReply", EirAltar24.OnReply);
            Game.Powers24.Powers24Module.RegisterRpcs(rpc);
        }

        /// <summary>
        /// Runs every client part each frame with the same player. Each part does its own
        /// throttling.
        /// </summary>
        internal static void ClientUpdate(Player p)
        {
            ClanPathsClient.Update(p);
            PathsClient24.Update(p);
            if (NdInterop.Installed) NdPowers24.EnsureInventory();
            Game.Powers24.Powers24Module.ClientUpdate(p);
        }

        internal static void ServerTick()
        {
            ClanPathsServer.Tick();
            if (NdInterop.Installed) NdPowers24.EnsureInventory();
        }

        internal static void OnGUI()
        {
            PathsClient24.OnGUI();
        }

        /// <summary>
        /// Clears the static state of every part, client and server.
        /// </summary>
        internal static void Reset()
        {
            ClanPathsClient.Reset();
            ClanPathsServer.Reset();
            NdRunestoneRecipeGate.Reset();
            PathsClient24.Reset();
            PathsServer24.Reset();
            NdPowers24.Reset();
            EirAltar24.Reset();
            Game.Powers24.Powers24Module.Reset();
        }
    }

    [HarmonyPatch]
    internal static class NdRunestoneMenuOpenPatch
    {
        /// <summary>
        /// Harmony applies this patch only when the UI type and a parameterless RunestoneMenuOpen
        /// both resolve.
        /// </summary>
        private static bool Prepare()
        {
            return NdInterop.Installed && NdInterop.CustomUIType != null && TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(NdInterop.CustomUIType, "RunestoneMenuOpen", Type.EmptyTypes);
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes. Returning false skips the
        /// original, so the menu does not open.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            if (ClanPathRules.MenuMayOpen()) return true;
            Player local = Player.m_localPlayer;
            // The refusal text depends on whether the local player is a vampire, using the
            // server's answer when one is known.
            if (local != null) local.Message(MessageHud.MessageType.Center, ClanPathRules.MenuRefusal(ClanPathsClient.LocalIsVampire(local)), 0, null);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class NdRunestoneChoosePatch
    {
        private static bool Prepare()
        {
            return NdInterop.Installed && NdInterop.CustomUIType != null && TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(NdInterop.CustomUIType, "RunestoneMenuChooseDemigod", Type.EmptyTypes);
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            // Choosing in the runestone menu is always refused, and the menu is closed.
            return Game.ClanPaths.NdMenuClose.Refuse();
        }
    }

    [HarmonyPatch]
    internal static class NdRunestoneConfirmPatch
    {
        private static bool Prepare()
        {
            return NdInterop.Installed && NdInterop.CustomUIType != null && TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(NdInterop.CustomUIType, "RunestoneMenuConfirmChoice", Type.EmptyTypes);
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            // Confirming a choice is refused in the same way as choosing.
            return Game.ClanPaths.NdMenuClose.Refuse();
        }
    }

    /// <summary>
    /// Shared refusal for the menu prefixes. It always returns false so the original is skipped.
    /// The close call is looked up each time and invoked as a static parameterless method, and any
    /// error from it is ignored.
    /// </summary>
    internal static class NdMenuClose
    {
        internal static bool Refuse()
        {
            Player local = Player.m_localPlayer;
            if (local != null) local.Message(MessageHud.MessageType.Center, ClanPathRules.MenuRefusal(ClanPathsClient.LocalIsVampire(local)), 0, null);
            try { var close = AccessTools.Method(NdInterop.CustomUIType, "RunestoneMenuClose", Type.EmptyTypes); if (close != null) close.Invoke(null, null); }
            catch { }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class NdSetupDemigodPatch
    {
        private static bool Prepare()
        {
            // The target comes from NdInterop.SetupTarget, so the patch exists only when that
            // lookup succeeds.
            return NdInterop.Installed && NdInterop.SetupTarget() != null;
        }

        private static MethodBase TargetMethod()
        {
            return NdInterop.SetupTarget();
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(bool noSaveData)
        {
            if (ClanPathRules.SetupAllowed(noSaveData, NdInterop.Assigning)) return true;
            Plugin.Log.LogInfo("NorseDemigods: a new demigod setup outside the clan assignment was refused.");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class NdAbilityInputPatch
    {
        private static bool Prepare()
        {
            return NdInterop.Installed && NdInterop.AbilityType != null && TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(NdInterop.AbilityType, "ProcessAbilityInput", Type.EmptyTypes);
        }

        /// <summary>
        /// Skips the ability input handler whenever MuteAbilities says the local bat form state
        /// mutes abilities.
        /// </summary>
        private static bool Prefix()
        {
            return !ClanPathRules.MuteAbilities(NdInterop.LocalBatForm());
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class BatFormSecondaryAttackPatch
    {
        private static bool Prepare()
        {
            return NdInterop.Installed;
        }

        /// <summary>
        /// Runs before the game applies a frame of controls. For the local player in a muting bat
        /// form, both secondary-attack flags are cleared through ref. Frames with neither flag set
        /// return before any interop call.
        /// </summary>
        private static void Prefix(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance != Player.m_localPlayer || (!secondaryAttack && !secondaryAttackHold)) return;
            if (!ClanPathRules.MuteAbilities(NdInterop.LocalBatForm())) return;
            secondaryAttack = secondaryAttackHold = false;
        }
    }
}

namespace ZaltaVel.Game.ClanPaths
{
    internal static class ClanPathsServer
    {
        /// <summary>
        /// An unchanged path message is repeated to a peer at most once per minute.
        /// </summary>
        private const float ResendSeconds = 60f;

        private static readonly ClanPathRules.Tracker Tracker = new ClanPathRules.Tracker();
        /// <summary>
        /// Per peer uid, the last signature sent and the realtime it was sent. Entries for peers
        /// that go offline are pruned each tick.
        /// </summary>
        private static readonly Dictionary<long, string> SentSig = new Dictionary<long, string>();
        private static readonly Dictionary<long, float> SentAt = new Dictionary<long, float>();

        /// <summary>
        /// The first pass steps every stored record, saving once if anything changed. The second
        /// pass sends each online player its state when the signature changed or 60 s have passed.
        /// For example, "42|1|X" sent at t=10 is skipped until t=70 and then sent again, while a
        /// path change sends at once.
        /// </summary>
        internal static void Tick()
        {
            var reg = VgServer.RegisterForModules;
            if (reg == null) return;
            bool changed = false;
            foreach (var rec in reg.Data.Players.Values)
            {
                // Captured before the tracker steps, so the logs show the old path and the new
                // one, with "-" for none.
                string before = rec.DemigodPath ?? "";
                bool innerChanged = Tracker.Step(rec);
                // PathsServer24.Step runs for every record whatever the tracker returned, and its
                // own change also triggers the save.
                if (PathsServer24.Step(rec)) changed = true;
                if (innerChanged)
                {
                    changed = true;
                    VgServer.LogForModules(string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}\tdemigod_path\t{1}({2})\t{3} -> {4}\t{5}", DateTime.UtcNow, rec.Name, rec.PlayerId, before.Length > 0 ? before : "-", rec.DemigodPath.Length > 0 ? rec.DemigodPath : "-", rec.Bloodline));
                    Plugin.Log.LogInfo(string.Format("Clan path: {0} ({1}) {2} -> {3} (clan {4})", rec.Name, rec.PlayerId, before.Length > 0 ? before : "-", rec.DemigodPath.Length > 0 ? rec.DemigodPath : "-", VgText.Resolve(VampireClans24.Show(rec.Bloodline))));
                }
            }
            if (changed) VgServer.SaveForModules();
            // Realtime keeps counting while the game's scaled clock is paused or slowed.
            float now = Time.realtimeSinceStartup;
            var alive = new HashSet<long>();
            foreach (var on in VgServer.OnlineForModules())
            {
                alive.Add(on.Uid);
                var rec = reg.Get(on.PlayerId);
                // A connected peer with no record gets nothing yet, and is retried on the next
                // tick.
                if (rec == null) continue;
                string path = rec.DemigodPath ?? "";
                // The signature joins the player id, the vampire flag and the path, so a change in
                // any of them forces a resend.
                string sig = on.PlayerId + "|" + (rec.IsVampire ? "1" : "0") + "|" + path;
                if (SentSig.TryGetValue(on.Uid, out string last) && last == sig
                    && SentAt.TryGetValue(on.Uid, out float at) && now - at < ResendSeconds) continue;
                SentSig[on.Uid] = sig;
                SentAt[on.Uid] = now;
                VgNet.ToPeer(on.Uid, "VG_DemigodPath", VgNet.Pkg(rec.IsVampire, path));
            }
            // Iterates a copy of the keys, since removing from a dictionary while enumerating it
            // would throw.
            foreach (long uid in new List<long>(SentSig.Keys))
            {
                if (alive.Contains(uid)) continue;
                SentSig.Remove(uid);
                SentAt.Remove(uid);
            }
            // Pushed after the path messages, once per tick.
            PathsServer24.PushStates();
        }

        /// <summary>
        /// Builds a founder line when the player's seat has a founder, and a path line for
        /// vampires, using the "none" token when the path is empty. It returns an empty string when
        /// neither line applies.
        /// </summary>
        internal static string StatusText(GenerationRegister reg, PlayerRecord me)
        {
            if (reg == null || me == null) return "";
            var lines = new List<string>();
            var seat = me.SeatId != null ? reg.FindSeat(me.SeatId) : null;
            if (seat != null && !string.IsNullOrEmpty(seat.Founder))
                lines.Add(VgLang.T("$vg_cmd_path_status_founder", VampireClans24.Show(seat.Founder)));
            if (me.IsVampire)
                lines.Add(VgLang.T("$vg_cmd_path_status_path", string.IsNullOrEmpty(me.DemigodPath) ? "$vg_cmd_path_status_none" : DarkGifts35.Token(me.DemigodPath)));
            return lines.Count == 0 ? "" : VgLang.Concat(lines.ToArray());
        }

        internal static void Reset()
        {
            Tracker.Clear();
            SentSig.Clear();
            SentAt.Clear();
        }
    }

    internal static class EirAltar24
    {
        internal const float UseRange = 5f;
        /// <summary>
        /// Guards Register so the piece is built only once, even if the event fires again.
        /// </summary>
        private static bool _registered;
        private static float _nextRequest;
        /// <summary>
        /// Tried in order, and the first prefab that exists is cloned as the altar's body.
        /// </summary>
        private static readonly string[] SourceCandidates = { "piece_pot1_red", "blackmarble_2x2x1" };

        /// <summary>
        /// Does nothing when the interop target is absent. The cost is reapplied both when the
        /// recipe setting changes and after items register.
        /// </summary>
        internal static void Install()
        {
            if (!NdInterop.Installed) return;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            VgConfig24B.RecipesChanged += ApplyCost;
            ItemManager.OnItemsRegistered += ApplyCost;
        }

        /// <summary>
        /// Unsubscribes itself, clones the source, and strips interactable, hoverable, container
        /// and fireplace behaviours from the clone and all its children, inactive ones included.
        /// DestroyImmediate removes them at once, so EirAltarPiece is the only handler left when
        /// the prefab is registered.
        /// </summary>
        private static void Register()
        {
            if (_registered) return;
            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // A throw expression. When no candidate exists, the catch below logs the error and
                // the altar is not registered.
                string source = SourceCandidates.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null)
                    ?? throw new Exception("no source prefab among " + string.Join("/", SourceCandidates));
                var piece = new Jotunn.Configs.PieceConfig
                {
                    Name = "$vg_piece_eir_altar",
                    Description = "$vg_piece_eir_altar_desc",
                    PieceTable = "_HammerPieceTable",
                    Category = "Misc",
                    CraftingStation = "piece_workbench",
                    Requirements = VgItems.ParseRequirements(VgConfig24B.EirAltarRecipe.Value)
                };
                var custom = new CustomPiece("VG_EirAltar", source, piece);
                var go = custom.PiecePrefab;
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    if (mb is Interactable || mb is Hoverable || mb is Container || mb is Fireplace) UnityEngine.Object.DestroyImmediate(mb);
                }
                go.AddComponent<EirAltarPiece>();
                VgRegister.AddPiece(custom, source);
                Plugin.Log.LogInfo("Eir altar registered (VG_EirAltar <- " + source + "), mortals only.");
            }
            catch (Exception e) { Plugin.Log.LogError("Could not create the Eir altar: " + e.Message); }
        }

        /// <summary>
        /// Resolves each recipe entry to an ItemDrop in ObjectDB and drops unknown names. For
        /// example, "Stone:10,Nope:2" keeps one requirement. If none resolve, the existing cost is
        /// left as it is. The list is written both to the Jötunn piece and to the ZNetScene prefab,
        /// with resources recovered on deconstruction.
        /// </summary>
        private static void ApplyCost()
        {
            try
            {
                var odb = ObjectDB.instance;
                if (odb == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var r in VgItems.ParseRequirements(VgConfig24B.EirAltarRecipe.Value))
                {
                    var item = odb.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                    if (item != null) reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
                }
                if (reqs.Count == 0) return;
                var piece = PieceManager.Instance.GetPiece("VG_EirAltar")?.Piece;
                if (piece != null) piece.m_resources = reqs.ToArray();
                var styled = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VG_EirAltar") : null;
                var sp = styled != null ? styled.GetComponent<Piece>() : null;
                if (sp != null) sp.m_resources = reqs.ToArray();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Eir altar cost not applied: " + e.Message); }
        }

        /// <summary>
        /// Acts only on a press, not a hold, by the local player. Vampires get a refusal. At most
        /// one request per second is sent, and it carries the altar's ZDO uid for the server to
        /// resolve. Returning true tells the game the interaction was handled.
        /// </summary>
        internal static bool Use(EirAltarPiece altar, Humanoid user, bool hold)
        {
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            if (VgState.IsVampire(p)) { VgClient.Show(VgLang.T("$vg_msg_eir_vampire")); return false; }
            var nv = altar != null ? altar.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return false;
            if (Time.time < _nextRequest) return false;
            _nextRequest = Time.time + 1f;
            VgNet.ToServer("VG_EirRequest", VgNet.Pkg(nv.GetZDO().m_uid));
            return true;
        }

        internal static void OnReply(long sender, ZPackage pkg)
        {
            // The leading bool is read only to reach the message string, which is shown when it is
            // not empty.
            pkg.ReadBool();
            string text = pkg.ReadString();
            if (!string.IsNullOrEmpty(text)) VgClient.Show(text);
        }

        internal static string HoverText(EirAltarPiece altar)
        {
            var p = Player.m_localPlayer;
            string name = VgText.L("$vg_piece_eir_altar");
            // Vampires see the name with a refusal line instead of the use prompt.
            if (p != null && VgState.IsVampire(p)) return name + VgText.L("$vg_hover_eir_altar_refuses");
            return name + VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_Use</b></color>] ", "$vg_hover_eir_altar_use"));
        }

        internal static void Reset()
        {
            _nextRequest = 0f;
        }
    }

    /// <summary>
    /// The component put on the Eir altar prefab. Hover and interaction are handed to EirAltar24,
    /// and items cannot be used on it.
    /// </summary>
    internal sealed class EirAltarPiece : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() { return EirAltar24.HoverText(this); }
        public string GetHoverName() { return VgText.L("$vg_piece_eir_altar"); }
        public float GetHoverOffset() { return 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt) { return EirAltar24.Use(this, user, hold); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class NdEirAltarPlacePatch
    {
        private static bool Prepare()
        {
            return NdInterop.Installed;
        }

        /// <summary>
        /// Leaves every piece alone except the Eir altar placed by the local player. A vampire gets
        /// a message, and placement reports failure with the original skipped. Mortals place it
        /// normally.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null || Utils.GetPrefabName(piece.gameObject) != "VG_EirAltar") return true;
            if (!VgState.IsVampire(__instance)) return true;
            __instance.Message(MessageHud.MessageType.Center, VgLang.T("$vg_msg_eir_vampire_build"));
            __result = false;
            return false;
        }
    }
}

namespace ZaltaVel.Game.ClanPaths
{
    internal static class LairGift77Client
    {
        /// <summary>
        /// The Harmony patch types for the lair gift, applied with the module's other patches.
        /// </summary>
        internal static Type[] Patches
        {
            get
            {
                return new[] { typeof(LairGiftInteractPatch77), typeof(LairGiftHoverPatch77) };
            }
        }

        // The altar this press targets: the collider it came from is a child of
        // the built lair altar.
        internal static ZaltaVel.Game.Elders.VgElderAltar AltarOf(GameObject go)
        {
            if (go == null) return null;
            return go.GetComponentInParent<ZaltaVel.Game.Elders.VgElderAltar>();
        }

        /// <summary>
        /// The bloodline is read from the player's ZDO under "vg_bloodline", with empty used when
        /// there is no ZDO. LairGift77.Shows then decides from the vampire flag, the generation,
        /// the bloodline and the altar's definition.
        /// </summary>
        internal static bool ShowsFor(Player p, ZaltaVel.Game.Elders.VgElderAltar altar)
        {
            var def = altar != null ? altar.Def : null;
            if (p == null || def == null) return false;
            var d = VgState.Zdo(p);
            string line = d != null ? d.GetString("vg_bloodline", "") : "";
            return ZaltaVel.Logic.Gift77.LairGift77.Shows(VgState.IsVampire(p), VgState.Generation(p), line, def.Altar);
        }

        /// <summary>
        /// Opens the path panel tied to this altar's ZDO uid and position. It fails only when the
        /// altar has no valid network view.
        /// </summary>
        internal static bool Use(ZaltaVel.Game.Elders.VgElderAltar altar)
        {
            var nv = altar != null ? altar.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return false;
            PathsClient24.OpenAtLair(nv.GetZDO().m_uid, altar.transform.position);
            return true;
        }

        internal static string HoverLine()
        {
            // The hint names the alt-place and use keys together, matching the alt-press the
            // interact patch handles.
            return VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ", "$vg_l77gift_hover"));
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class LairGiftInteractPatch77
    {
        private static bool Prepare()
        {
            return NdInterop.Installed;
        }

        /// <summary>
        /// Only an alt press, not a hold, by the local player is considered. When the altar offers
        /// the gift and the panel opens, it returns false so the game's own interaction is skipped.
        /// Any exception is logged and falls back to the normal interaction.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            if (!alt || hold || __instance == null || __instance != Player.m_localPlayer) return true;
            try
            {
                var altar = LairGift77Client.AltarOf(go);
                if (altar == null || !LairGift77Client.ShowsFor(__instance, altar)) return true;
                return !LairGift77Client.Use(altar);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Dark gift: lair altar interaction failed: " + e.Message); return true; }
        }
    }
}
