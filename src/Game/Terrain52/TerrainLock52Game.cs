/*
 * Holds the admin-only switch for other mods' ground tools and decides whether the local player
 * may use such a tool. A client cannot read the admin list itself. It sends one routed ask to the
 * server, throttled to once every five seconds, and keeps the reply: the server's lock setting and
 * whether the asker is an admin. The server or host decides in place instead. The Harmony patches
 * call MayUse, which runs Decide and shows a throttled refusal message. Forget and
 * OnLocalPlayerSpawned drop the stored answer and ask again, and ReportHealth files which patches
 * took effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.TestAs78;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Terrain52
{
    /// <summary>
    /// P-VAMP-52 game side: who is an admin, asked of the server one routed call at a time,
    /// the "AdminOnly" switch, and the patches that say no to another mod's ground tools.
    /// </summary>
    internal static class TerrainLock52Game
    {
        // --- Config --------------------------------------------------------------
        internal static ConfigEntry<bool> AdminOnly;
        /// <summary>
        /// Comma-separated prefab names. Pieces parses them lazily and caches the result against
        /// the raw string.
        /// </summary>
        internal static ConfigEntry<string> AdminOnlyPieces;

        // --- Client's copy of the server's answer --------------------------------
        private static bool _answered;
        /// <summary>
        /// Starts true, so a client that has no reply yet passes the lock to the decision as on.
        /// </summary>
        private static bool _serverLock = true;
        private static bool _serverAdmin;
        /// <summary>
        /// -100 lets the first Ask pass the five-second throttle at once, since
        /// realtimeSinceStartup starts near zero.
        /// </summary>
        private static float _askedAt = -100f;
        private static List<string> _pieces;
        private static string _piecesFrom;

        // --- Which blocks really went in, for the health line ---------------------
        internal static bool TerrainBlockReady, ObjectsBlockReady, PlanAreaBlockReady, PieceBlockReady;

        /// <summary>
        /// Every entry bound here is marked admin-only for the configuration manager.
        /// </summary>
        private static ConfigDescription Admin(string text) =>
            new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            AdminOnly = cfg.Bind("TerrainTools", "AdminOnly", true, Admin(
                "P-VAMP-52: only admins may change the ground with another mod's tools: PlanBuild's terrain, paint and Objects tools, the terrain lines of a placed blueprint (its ground flattening), PlanBuild's area removal of plans, and the pieces in AdminOnlyPieces (Rune Magic's terrain runes). The server decides who is an admin (its admin list). The hoe and the cultivator stay vanilla for everyone; Blóðætt's own village levelling is not affected. Off = Blóðætt adds no block (PlanBuild's own 'Allow terrain tools' still applies)."));
            AdminOnlyPieces = cfg.Bind("TerrainTools", "AdminOnlyPieces", TerrainTools52.DefaultAdminOnlyPieces,
                Admin("P-VAMP-52: pieces only admins may place while AdminOnly is on (prefab names, comma separated). Default: Rune Magic's terrain runes (Foundation levels, Restoration resets the ground)."));
        }

        /// <summary>
        /// While the config is not yet bound, the lock counts as on.
        /// </summary>
        internal static bool LockOn =>
            AdminOnly == null || AdminOnly.Value;

        internal static List<string> Pieces()
        {
            // Falls back to the default list when the entry is not bound.
            string raw = AdminOnlyPieces?.Value ?? TerrainTools52.DefaultAdminOnlyPieces;
            // Re-parses only when the text has changed. For example, going from "a,b" to "a"
            // rebuilds the list on the next call; otherwise the same list instance is returned to
            // every caller.
            if (_pieces == null || _piecesFrom != raw)
            {
                _pieces = TerrainTools52.ParseList(raw);
                _piecesFrom = raw;
            }
            return _pieces;
        }

        // --- The server's answer to "is this peer an admin?" ----------------------

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // The ask is handled on the server and the answer on the client; these names must
            // match the ones Ask and OnAsk send.
            VgNet.Server(rpc, "VG_L524TerrainAsk", OnAsk);
            VgNet.Client(rpc, "VG_L524TerrainAnswer", OnAnswer);
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            // Admin status is judged from the sender's peer id, so the reply is about the asking
            // client, not the server's own player.
            bool admin = VgServer.IsAdminSender(sender);
            // The server's lock setting goes first and the admin flag second; OnAnswer reads them
            // in that order.
            VgNet.ToPeer(sender, "VG_L524TerrainAnswer", VgNet.Pkg(LockOn, admin));
        }

        private static void OnAnswer(long sender, ZPackage pkg)
        {
            _serverLock = pkg.ReadBool();
            _serverAdmin = pkg.ReadBool();
            // Set only after both values are stored.
            _answered = true;
        }

        internal static void OnLocalPlayerSpawned()
        {
            _answered = false;
            // Clearing the timestamp lets this ask go out at once instead of waiting out the
            // throttle.
            _askedAt = -100f;
            Ask();
        }

        /// <summary>Forget the answer and ask again. For when the test-as switch has changed.</summary>
        internal static void Forget()
        {
            // Until the new reply arrives, AdminAnswer returns null and Decide sees no answer.
            _answered = false;
            _askedAt = -100f;
            Ask();
        }

        /// <summary>
        /// Ask the server, at most once every five seconds; the server itself never asks.
        /// </summary>
        private static void Ask()
        {
            // The server or host never asks, because Decide judges it locally; without a network
            // or routed RPC there is nobody to ask.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // For example, after an ask at 12.0 s, a call at 15.5 s returns here and a call at
            // 17.0 s sends.
            if (Time.realtimeSinceStartup - _askedAt < 5f) return;
            _askedAt = Time.realtimeSinceStartup;
            VgNet.ToServer("VG_L524TerrainAsk", VgNet.Pkg());
        }

        // --- The decision ---------------------------------------------------------

        internal static TerrainTools52.Verdict Decide()
        {
            ZNet net = ZNet.instance;
            // On the server, the local player's real admin status is passed through
            // TestAs78Client.LocalIsAdmin, which also weighs the test-as switch.
            bool server = net != null && net.IsServer();

            bool localAdmin = false;
            if (server)
            {
                // Any exception counts as not admin.
                try { localAdmin = TestAs78Client.LocalIsAdmin(net.LocalPlayerIsAdminOrHost()); }
                catch { localAdmin = false; }
            }
            else if (_answered && LockOn != _serverLock)
            {
                // The switch has changed since the answer came, so the answer is stale.
                _answered = false;
                // The throttle is reset too, so the ask that may follow is not held back.
                _askedAt = -100f;
            }

            // A server uses its own switch; a client uses the switch value the server last
            // reported.
            TerrainTools52.Verdict v = TerrainTools52.Decide(
                server ? LockOn : _serverLock, server, localAdmin, _answered, _serverAdmin);
            // Only a refusal for lack of an answer starts a new ask, and that ask is itself
            // throttled.
            if (v == TerrainTools52.Verdict.RefuseNoAnswer) Ask();
            return v;
        }

        /// <summary>
        /// Is the local player an admin, as the server sees it?
        /// <c>null</c> means the answer from the server is still missing.
        /// </summary>
        internal static bool? AdminAnswer()
        {
            ZNet net = ZNet.instance;
            // With no network the player counts as not admin rather than unknown.
            if (net == null) return false;
            if (net.IsServer())
            {
                try { return TestAs78Client.LocalIsAdmin(net.LocalPlayerIsAdminOrHost()); }
                catch { return false; }
            }
            // A missing answer starts an ask and reports unknown.
            if (!_answered) { Ask(); return null; }
            return _serverAdmin;
        }

        /// <summary>
        /// May the local player use the tool? If not, tells them why.
        /// </summary>
        internal static bool MayUse(string notAdminToken = null)
        {
            TerrainTools52.Verdict v = Decide();
            if (v == TerrainTools52.Verdict.Allow) return true;
            // The caller's own token replaces the generic one only for a not-admin refusal; other
            // refusals use the token for their verdict.
            Tell(v == TerrainTools52.Verdict.RefuseNotAdmin && notAdminToken != null
                ? notAdminToken : TerrainTools52.RefusalToken(v));
            return false;
        }

        /// <summary>
        /// Shared by all refusals, so when two tools are refused within two seconds only the first
        /// message shows.
        /// </summary>
        private static float _messageAt = -100f;

        private static void Tell(string token)
        {
            // A refusal can fire many times in a row; say so once a spell.
            if (Time.realtimeSinceStartup - _messageAt < 2f) return;
            // Stamped even when there is no local player, so the pause still applies.
            _messageAt = Time.realtimeSinceStartup;
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, VgLang.T(token));
        }

        // --- Health -----------------------------------------------------------------

        internal static bool PlanBuildInstalled
        {
            get
            {
                // Looks the plugin up by its BepInEx GUID; a failure counts as not installed.
                try { return Chainloader.PluginInfos.ContainsKey("marcopogo.PlanBuild"); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Never cleared in this class, so each missing name is warned about at most once while the
        /// process runs.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Once per client session.</summary>
        internal static void LogMissingOnce(string what)
        {
            // Nothing is logged without PlanBuild, because a missing target is then expected; Add
            // returns false for a name already logged.
            if (!PlanBuildInstalled || !Logged.Add(what)) return;
            Plugin.Log.LogWarning("P-VAMP-52 terrain tools: PlanBuild is installed but " + what
                + " was not found (a PlanBuild update?); that part of the admin-only block is off. "
                + "PlanBuild's own 'Allow terrain tools' still applies.");
        }

        /// <summary>
        /// Reads a PlanBuild config entry through reflection, by the name of a static field.
        /// </summary>
        internal static bool PlanBuildBool(string field, bool fallback)
        {
            try
            {
                Type c = AccessTools.TypeByName(TerrainTools52.PlanBuildConfigType);
                FieldInfo f = c != null ? AccessTools.Field(c, field) : null;
                // The field must be static and hold a config entry whose boxed value is a bool; a
                // missing type or field, another value type or an exception all yield the
                // fallback.
                if (f != null && f.GetValue(null) is ConfigEntryBase e && e.BoxedValue is bool b) return b;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Case-insensitive prefix match over the GUIDs of loaded plugins.
        /// </summary>
        private static bool PluginByPrefix(string prefix)
        {
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                    if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>How many of the admin-only pieces exist as prefabs; <c>-1</c> if unknown.</summary>
        private static int KnownPieces()
        {
            ZNetScene sc = ZNetScene.instance;
            // Before the scene exists, prefabs cannot be looked up, so -1 marks unknown.
            if (sc == null) return -1;
            int known = 0;
            // For example, three listed names of which two resolve to prefabs give 2.
            foreach (string name in Pieces())
                if (sc.GetPrefab(name) != null) known++;
            return known;
        }

        /// <summary>Files the state of the blocks with HealthHooks; warnings also go to the log.</summary>
        internal static void ReportHealth()
        {
            try
            {
                // Gathers every fact into one object and lets TerrainTools52 word the line.
                string line = TerrainTools52.HealthLine(new TerrainTools52.Facts
                {
                    AdminOnly = LockOn,
                    PlanBuild = PlanBuildInstalled,
                    PlanBuildAllowTerrain = PlanBuildBool(TerrainTools52.AllowTerrainField, false),
                    PlanBuildAllowDirect = PlanBuildBool(TerrainTools52.AllowDirectBuildField, false),
                    BlockTerrainWrites = TerrainBlockReady,
                    BlockObjects = ObjectsBlockReady,
                    BlockPlanArea = PlanAreaBlockReady,
                    BlockPieces = PieceBlockReady,
                    RuneMagic = AccessTools.TypeByName("ValheimMod.Monobehaviours.FoundationRune") != null,
                    RunePiecesKnown = KnownPieces(),
                    WorldEdit = global::ZaltaVel.Game.Vcb51.Vcb51Game.WorldEditInstalled,
                    WorldEditLocked = (global::ZaltaVel.Game.Vcb51.Config51V.ServerSetsNoCreatorKey?.Value ?? false)
                        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("cb_nocreator")),
                    WorldEditCommands = PluginByPrefix("world_edit_commands"),
                });
                // The line is always filed; only lines starting with WARNING also reach the log.
                HealthHooks.Report("partner", line);
                if (line.StartsWith("WARNING", StringComparison.Ordinal)) Plugin.Log.LogWarning(line);
            }
            catch (Exception ex)
            {
                // A failure while gathering any fact is filed in place of the line, with the
                // innermost exception's message.
                HealthHooks.Report("partner", "Terrain tools (P-VAMP-52): check failed (" + ex.GetBaseException().Message + ")");
            }
        }
    }
}
