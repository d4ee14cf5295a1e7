/*
 * Runs the server side of the mod for each world. Update turns frame calls into a Tick of about
 * once a second, and on first use it loads the generation register stored beside the world. Tick
 * refreshes the shared online list and updates each player's record. It then compares the vampire
 * flag on each player's ZDO with the register and runs every feature's server tick. It finishes
 * with inactivity demotions and saves only when something changed. Load and Save switch server
 * features off for the world when the register file comes from a newer build, and Shutdown saves
 * and then clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Elders;
using ZaltaVel.Game.Hud;
using ZaltaVel.Game.Havens;
using ZaltaVel.Game.ClanPaths;
using ZaltaVel.Game.Bell;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.SeaBoss24;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Game.SectAccess;
using ZaltaVel.Game.Feed;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The authoritative server side: runs on the dedicated server and on the host in single player. It
    /// owns the generation register, decides who may sire, demotes the inactive and, above all, keeps
    /// the session flag in step with the generation (the client cannot be allowed to do that itself).
    /// </summary>
    internal static partial class VgServer
    {
        /// <summary>
        /// True only while a register is loaded. Load sets it, and Shutdown or a newer-build file
        /// met in Save clears it.
        /// </summary>
        internal static bool Active => _register != null;

        internal static GenerationRegister Register => _register;

        /// <summary>
        /// Wall-clock seconds since the Unix epoch, used for login and record timestamps. This is
        /// separate from the game clock that Load hands to the register.
        /// </summary>
        private static long NowUtc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>The current settings (valid only on the server, which re-read them when it opened the world).</summary>
        private static VgSettings S => VgConfig.Settings;

        /// <summary>
        /// Returns at once on clients, with no world open, or after a world file was refused. Load
        /// is tried only while no register is held. The timer adds up frame deltas and passes the
        /// whole span to Tick, so frames of 0.4, 0.4 and 0.3 s give one Tick with a step of 1.1.
        /// </summary>
        internal static void Update(float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null) return;
            if (_disabledForWorld) return;
            if (_register == null && !Load()) return;

            _tickTimer += dt;
            if (_tickTimer < 1f) return;
            float step = _tickTimer;
            _tickTimer = 0f;
            Tick(step);
        }

        #region Boss deaths

        /// <summary>
        /// Reads the package in a fixed order (boss id, prefab name, position, hitter list), so the
        /// sender must write the fields in that same order.
        /// </summary>
        private static void OnBossDeath61(long sender, ZPackage pkg)
        {
            var uid = pkg.ReadZDOID();           // the boss' own id, for the de-dup below
            string prefab = pkg.ReadString();    // the boss' prefab name
            Vector3 at = pkg.ReadVector3();      // where it died
            string hitters = pkg.ReadString();   // who hit it
            var svc = Unlocks61Engine();
            if (svc == null) return;

            // Refuse the report when it is not credible: the reporter must be near the place he claims,
            // the body must be the boss named, and the same boss is counted only once in ten minutes.
            var self = FindOnlineBySender(sender);
            // A report from the host's own routed id is taken at distance 0. A peer whose ZDO is
            // not found gets NaN, which is passed to AcceptBossReport as it is.
            bool host = ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;
            float dist = host ? 0f : self?.Zdo != null ? Vector3.Distance(self.Zdo.GetPosition(), at) : float.NaN;
            var bossZdo = uid.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(uid);
            // The named prefab's stable hash must match the prefab of the ZDO found by the
            // reported id, so a report cannot name a different creature than the body it points
            // to.
            bool ofOurs = bossZdo != null && bossZdo.GetPrefab() == (prefab ?? "").GetStableHashCode();
            double now = Time.realtimeSinceStartupAsDouble;
            // Entries older than 600 s of real time are removed first, so a boss id can be counted
            // again ten minutes after it was last counted. ToList copies the keys so that removing
            // them does not change the dictionary while it is being enumerated.
            foreach (var id in CountedBosses61.Where(kv => now - kv.Value > 600).Select(kv => kv.Key).ToList())
                CountedBosses61.Remove(id);
            // Only a report that carries an id can be marked as repeated. Reports without one are
            // never de-duplicated.
            bool repeated = !uid.IsNone() && CountedBosses61.ContainsKey(uid);
            // AllowReport is checked first under the key "u61-boss". Because of short-circuiting,
            // AcceptBossReport runs only when that check passes.
            if (!AllowReport(sender, "u61-boss") || !ZaltaVel.Logic.Unlocks61.UnlockCommand61.AcceptBossReport(host || self != null, dist, BossReportMaxDistance,
                prefab, bossZdo != null, ofOurs, repeated))
            {
                // Repeated reports are dropped without a warning, so one kill reported several
                // times logs nothing more after the first.
                if (!repeated) Plugin.Log.LogWarning($"Race unlocks: boss death report ({prefab}) from peer {sender} ignored (not near: {dist:0} m, not a boss, or too often).");
                return;
            }
            // The boss is recorded only after the report is accepted, so a rejected report never
            // blocks a later valid one for the same boss.
            if (!uid.IsNone()) CountedBosses61[uid] = now;

            // Who did it: the report's own list, plus the hitters tagged on the boss' own ZDO.
            var hitterIds = ZaltaVel.Logic.Unlocks61.BossParticipation61.ParseHitters(hitters);
            // Ids tagged on the boss's ZDO under "vg_u61_hit" are added only when they are not
            // already in the report's list, so a player named in both places is credited once.
            if (bossZdo != null)
                foreach (long h in ZaltaVel.Logic.Unlocks61.BossParticipation61.ParseHitters(bossZdo.GetString("vg_u61_hit", "")))
                    if (!hitterIds.Contains(h)) hitterIds.Add(h);
            // The shared online list is refreshed just before the engine credits the kill.
            _online = CollectOnline();
            var credited = svc.OnBossKilled(prefab, at.x, at.z, hitterIds);
            Plugin.Log.LogInfo($"Race unlocks: {prefab} died at ({at.x:0},{at.z:0}); took part: {credited.Count} player(s).");
        }

        #endregion

        #region Admin panel

        /// <summary>
        /// Every request is audited before the admin check, so refused attempts are recorded too.
        /// The sender always gets a VG_AdminPanelResult reply. Its json stays empty unless the try
        /// block was reached and got as far as building the snapshot.
        /// </summary>
        private static void OnUnlockAdmin61(long sender, ZPackage pkg)
        {
            string action = pkg.ReadString();
            long playerId = pkg.ReadLong();
            string race = pkg.ReadString();
            bool isAdmin = IsAdminSender(sender);
            // Clean61 shortens the action and race text and flattens it before it goes into the
            // audit line.
            Audit26(sender, null, "panel unlock " + Clean61(action) + " " + playerId.ToString(CultureInfo.InvariantCulture) + " " + Clean61(race), isAdmin);
            string message; string json = "";

            // The checks run in order: server not ready, then caller not an admin, then the action
            // itself.
            if (!Ready(sender, out var self, out _)) message = DedicatedRules.CommandRefusal(_register != null, false);
            else if (!isAdmin) message = NotAdminText;
            else
                try
                {
                    var target = _register.Get(playerId);
                    var svc = Unlocks61Engine();
                    _online = CollectOnline();
                    // When the unlock engine is unavailable, the reply is the bare message key
                    // without translation arguments.
                    if (svc == null) { message = "$vg_cmd_server_not_ready"; }
                    else if (target == null) message = VgLang.T("$vg_l61unlocks_unknown", playerId.ToString(CultureInfo.InvariantCulture));
                    else if (!ZaltaVel.Logic.Unlocks61.UnlockCommand61.TryAction(action, out var act)) message = VgLang.T("$vg_l61unlocks_usage", NameUsage);
                    else message = Run61(svc, act, target.PlayerId, target.Name, race, self.Name);
                    // The snapshot is built after the action, so the reply reflects any give or
                    // take. It is also built when the target was unknown or the action did not
                    // parse.
                    json = AdminPanel29.ToJson(Snapshot29(self.PlayerId));
                }
                catch (Exception e) { message = VgLang.T("$vg_cmd_server_failed", e.Message); Plugin.Log.LogError(e); }

            VgNet.ToPeer(sender, "VG_AdminPanelResult", VgNet.Pkg(message ?? "", json));
        }

        /// <summary>
        /// Give and Take each call PushRaceLocks81 for that one player after changing the unlocks.
        /// Any other action lists the player's unlocks against the allowed set from VgConfig24D.
        /// The engine's message string is returned as the reply.
        /// </summary>
        private static string Run61(ZaltaVel.Logic.Unlocks61.Unlocks61Server svc, ZaltaVel.Logic.Unlocks61.UnlockAction61 act, long playerId, string name, string race, string adminName)
        {
            switch (act)
            {
                case ZaltaVel.Logic.Unlocks61.UnlockAction61.Give:
                    var gave = svc.AdminGive(playerId, name, race, adminName);
                    PushRaceLocks81(null, playerId);
                    return gave;
                case ZaltaVel.Logic.Unlocks61.UnlockAction61.Take:
                    var took = svc.AdminTake(playerId, name, race, adminName);
                    PushRaceLocks81(null, playerId);
                    return took;
                default: return svc.AdminList(playerId, name, VgConfig24D.Allowed());
            }
        }

        #endregion

        #region #admin unlock

        /// <summary>
        /// Returns null for any sub-command other than "unlock", leaving it unhandled here. Split
        /// parses the arguments, and Target resolves the player from the tokens. The first leftover
        /// token is the race, or empty when there is none.
        /// </summary>
        private static string RunCommand61(OnlinePlayer self, string sub, string[] a)
        {
            if (sub != "unlock") return null;
            var svc = Unlocks61Engine();
            if (svc == null) return "$vg_cmd_server_not_ready";

            var msg = ZaltaVel.Logic.Unlocks61.UnlockCommand61.Split(a, NameUsage, out var undo, out var tokens, out var spec);
            if (msg != null) return msg;
            msg = Target(tokens, spec, VgLang.T("$vg_l61unlocks_usage", NameUsage), out var who, out var more);
            if (msg != null) return msg;

            _online = CollectOnline();
            // The value Split produced as undo is passed as the action. When self is null, the
            // admin name passed on is null as well.
            return Run61(svc, undo, who.PlayerId, who.Name, more.Length != 0 ? more[0] : "", self?.Name);
        }

        /// <summary>
        /// Turns null into an empty string and cuts anything longer than 32 characters down to its
        /// first 32. Tabs and newlines become spaces, so "ab\tc" becomes "ab c" and the value stays
        /// on one line.
        /// </summary>
        private static string Clean61(string s)
        {
            if (s == null) return "";
            return (s.Length > 32 ? s.Substring(0, 32) : s).Replace('\t', ' ').Replace('\n', ' ');
        }

        #endregion

        #region Public hooks for follow-up slices

        /// <summary>The loaded world's name, or null when no register is open.</summary>
        internal static string WorldName52_3 => _world;

        /// <summary>A file beside the register, named after the world with the given suffix; null when no register is open.</summary>
        internal static string WorldStorePath52_3(string suffix)
        {
            // Null before Load or after Shutdown. For a world named Midgard and the suffix ".x",
            // the result is "Midgard.x" in the register's folder. When the world name is missing,
            // "world" is used instead.
            if (string.IsNullOrEmpty(_path)) return null;
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + suffix);
        }

        /// <summary>Remembers a Mist Escape grant, so that a failed mist grave can give the cooldown back.</summary>
        private static void NoteMistEscapeGranted(long playerId, long previousUntilUtc)
        {
            // A failure to record is logged only at debug level and does not affect the grant
            // itself.
            try { MistRefunds.Record(playerId, previousUntilUtc, Time.realtimeSinceStartupAsDouble); }
            catch (Exception e) { Plugin.Log.LogDebug("Mist Escape grant not recorded: " + e.Message); }
        }

        /// <summary>The player's mist grave failed: give the Mist Escape cooldown back.</summary>
        internal static void OnMistGraveRefund(long sender, ZPackage pkg)
        {
            // Ready supplies the sender's online entry and register record. The call returns
            // silently when they are not available.
            if (!Ready(sender, out OnlinePlayer self, out PlayerRecord rec)) return;
            // The client's detail text is optional. A package without it yields an empty string,
            // and the text is capped at 200 characters before it is logged.
            string detail = ""; try { detail = pkg.ReadString() ?? ""; } catch { }
            if (detail.Length > 200) detail = detail.Substring(0, 200);
            if (!AllowLogReport(sender, "mist-grave-refund")) return;

            // The refund window comes from the config entry, with 30 s used when that entry is
            // absent.
            float window = VgConfig24E.MistGraveRefundWindowSeconds != null ? VgConfig24E.MistGraveRefundWindowSeconds.Value : 30f;
            // Take consumes the grant noted by NoteMistEscapeGranted. It succeeds only for a grant
            // within the window, and a second refund for the same grant finds nothing.
            if (!MistRefunds.Take(self.PlayerId, Time.realtimeSinceStartupAsDouble, window, out long previousUntilUtc))
            {
                Plugin.Log.LogWarning($"Mist Escape refund refused for {self.Name}: no Mist Escape granted in the last {window:0} s (or already refunded). Client said: {detail}");
                return;
            }
            long before = rec.MistCooldownUntilUtc;
            // MistRefundLedger works out the new end time from the cooldown before the grant and
            // the current one. The record is then saved, pushed to the player, and a message is
            // sent to them.
            rec.MistCooldownUntilUtc = MistRefundLedger.RefundedUntil(previousUntilUtc, before);
            Save();
            Push(self, rec);
            VgNet.ToPeer(self.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_mist_escape_refunded")));
            Plugin.Log.LogWarning($"Mist Escape cooldown refunded for {self.Name} (the mist grave failed and its items were lost; see that client's log). Client said: {detail}");
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Clears only the refused-world flag, so the next Update tries Load again.
        /// </summary>
        internal static void ForgetWorld() { _disabledForWorld = false; }

        /// <summary>True when this server just refused to open a world whose file it did not understand, and is therefore acting as if
        /// it had no mod installed at all (no sire request, no session flipping, no status) until it is restarted with a newer one.</summary>
        internal static bool DisabledForWorld => _disabledForWorld;

        /// <summary>
        /// Works out the register and log paths from the world folder and takes a backup before
        /// reading. A file from a newer build sets the disabled flag and returns false, and Update
        /// then stops retrying. A null result means there is no file, so a new register is created
        /// and saved at once.
        /// </summary>
        private static bool Load()
        {
            try
            {
                var world = ZNet.World;
                _world = world.m_name;
                string dir = WorldFolder(world);
                _path = RegisterStore.PathFor(dir, _world);
                _logPath = RegisterStore.LogPathFor(dir, _world);

                Backup.BackupService.BeforeLoad(_path, _world);
                RegisterData data;
                string loadNote;
                try { data = RegisterStore.Load(_path, out loadNote); }
                catch (FutureVersionException e)
                {
                    _disabledForWorld = true;
                    Plugin.Log.LogError(e.Message + " File: " + _path + ". It will NOT be loaded or overwritten. " + VgText.ModName + "'s server features are disabled for this world; update the mod to the version that wrote it.");
                    return false;
                }
                // A load note is logged as a warning only. Loading carries on with the data that
                // was returned.
                if (loadNote != null) Plugin.Log.LogWarning("Generation register: " + loadNote);
                bool created = data == null;
                if (created)
                    data = GenerationRegister.CreateNew(_world, NowUtc);
                _register = new GenerationRegister(data);
                // The delegate reads GameNow each time it is called, so the register always sees
                // the current game time rather than the time at load.
                _register.GameClock = () => GameNow;
                RestoreStakesFromRegister();    // before MarkOnline, or a staked vampire reconnects as a live one (Add-10)
                RestoreTorporFromRegister28();    // before the first tick: a torpored vampire reconnecting must not come back to life (M-16)
                // Short-circuiting means migrations are logged only for a register that was loaded
                // from a file, never for a newly created one.
                bool migrationChanged = !created && WriteMigrationLog();

                if (created || migrationChanged) Save();

                // Flags the lair check as pending for the ticks after this load.
                _lairCheckPending = true;
                Plugin.Log.LogInfo($"Generation register {(created ? "created" : "loaded")}: {_path} ({_register.Data.Players.Count} players, {_register.Data.Seats.Count} seats)");
                ReportRegisterPlace(created);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not load the generation register: " + e);
                // On any other failure no register is held, so Active stays false.
                _register = null;
                _tickTimer = -30f;      // back off before trying again
                return false;
            }
            return true;
        }

        /// <summary>
        /// The folder a world's files live in: the one its save is in. When that is not a local folder,
        /// the game's own local worlds folder is used instead.
        /// </summary>
        private static string WorldFolder(World world)
        {
            // Exceptions from GetDBPath are swallowed. The game's local worlds folder is used when
            // the save is not local, has no path, or its folder does not exist. A failure to
            // report this to the health hooks is ignored.
            string dbPath = null;
            try { dbPath = world.GetDBPath(); } catch { }
            string beside = string.IsNullOrEmpty(dbPath) ? null : Path.GetDirectoryName(dbPath);

            if (world.m_fileSource != FileHelpers.FileSource.Local || string.IsNullOrEmpty(beside) || !Directory.Exists(beside))
            {
                string fallback = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local");
                Plugin.Log.LogInfo($"World save folder '{beside}' is not a local folder; storing the generation register in {fallback}");
                try { ZaltaVel.Game.Health.HealthHooks.Report("world", $"The world is not in a local folder ({world.m_fileSource}); the generation register is kept in {fallback}. Back up that folder together with the world."); } catch { }
                beside = fallback;
            }
            return beside;
        }

        /// <summary>
        /// Does nothing without a loaded register and path. Stakes and torpors are copied into the
        /// register data before the write, each in its own try, so a failed copy still lets the
        /// rest be saved.
        /// </summary>
        internal static void Save()
        {
            if (_register == null || _path == null) return;
            try { SyncStakesToRegister(); }
            catch (Exception e) { Plugin.Log.LogError("Could not record the stakes for the register: " + e.Message); }
            // M-16: the register is where a torpored vampire's TimeLeft survives the host being shut down, so it has to be
            // refreshed on the same schedule.
            try { SyncTorporToRegister28(); }
            catch (Exception e) { Plugin.Log.LogError("Could not record the torpors for the register: " + e.Message); }

            try
            {
                RegisterStore.Save(_path, _register.Data);
            }
            catch (FutureVersionException e)
            {
                // The file on disk belongs to another build: never replace it. Server features stay off until the
                // host loads a newer one.
                _disabledForWorld = true;
                // Dropping the register makes Active false and skips the backup step below. The
                // file on disk is left as it is.
                _register = null;
                Plugin.Log.LogError(e.Message + " The file on disk was not overwritten; server features are now disabled for this world.");
            }
            catch (Exception e) { Plugin.Log.LogError("Could not save the generation register: " + e); }

            // The snapshot goes AFTER the store write, so it captures the new state.
            if (_register != null) Backup.BackupService.AfterSave(_path, _world);
        }

        /// <summary>
        /// Save must run first: it returns early once the path is cleared, so clearing the path
        /// first would lose the last changes. After that, the per-session caches and each feature's
        /// state are reset.
        /// </summary>
        internal static void Shutdown()
        {
            Save();
            _register = null;
            _disabledForWorld = false;
            _world = null; _logPath = null; _path = null;
            GreetedThisSession.Clear();
            TorporUntil.Clear();
            LastPush.Clear();
            Sessions.Clear();
            _online.Clear();
            _seatSignature = ""; BondListSent.Clear();
            ShutdownP5();
            ShutdownTorpor28();
            ResetP22(); Reset51R(); Reset54_5(); Reset53_2(); Reset54_2(); Reset55_3(); Reset54_1(); Reset54_3();
            ZaltaVel.Game.Village54.ArcherGame54_3.Reset();
            Reset56_2(); Reset57(); Reset58Chest(); Reset60Server(); Reset61(); Reset81Race(); Reset100People(); Reset100Forge(); Reset67Seasons(); Reset67Quests(); Reset67Ranks(); Reset67Codex(); Reset68Lore(); Reset73Hunts();
        }

        private static void Tick(float dt)
        {
            _online = CollectOnline();
            var onlineIds = new HashSet<long>(_online.Select(o => o.PlayerId));
            bool changed = false;
            long nowUtc = NowUtc;

            foreach (var o in _online)
            {
                // Touch creates the record or updates it with the current name and platform id
                // each second. MarkOnline then stamps the player's presence.
                var rec = _register.Touch(o.PlayerId, o.Name, o.PlatformId, nowUtc);
                _register.MarkOnline(o.PlayerId, nowUtc);
                // Add returns true only the first time in a session. Because the pruning below
                // removes players who went offline, a player who leaves and rejoins is greeted
                // again.
                if (GreetedThisSession.Add(o.PlayerId))
                {
                    rec.LastLoginUtc = nowUtc;
                    changed |= Greet(o, rec);
                }

                // vampire means the ZDO shows a vampire while the register does not. The mismatch
                // is reverted at once when a cause was recorded; otherwise it is reverted when
                // DefaultTracker reports true, and then with an Unknown cause.
                bool vampire = VgState.VampirizmVampire(o.Zdo) && !rec.IsVampire;
                bool reported = vampire && _register.NoSireCauses.ContainsKey(o.PlayerId);
                if (reported || DefaultTracker.Observe(o.PlayerId, vampire, UnityEngine.Time.realtimeSinceStartup))
                {
                    if (reported) DefaultTracker.Forget(o.PlayerId);
                    RevertNoSire(o, rec, _register.TakeNoSireCause(o.PlayerId)
                        ?? GenerationRegister.NoSireCause(ConversionKind.Unknown, 0, false));
                    changed = true;
                }
                else if (!vampire && _register.NoSireCauses.ContainsKey(o.PlayerId) && !VgState.VampirizmVampire(o.Zdo))
                {
                    _register.TakeNoSireCause(o.PlayerId);
                    if (!ZdoMatches(o.Zdo, rec)) Push(o, rec);
                }
                else if (!ZdoMatches(o.Zdo, rec) && UnityEngine.Time.realtimeSinceStartup - LastPushTime(o.PlayerId) > 5f)
                    Push(o, rec);
            }

            // Players no longer online lose their greeted mark, so they are greeted on their next
            // sighting.
            foreach (var id in GreetedThisSession.Where(id => !onlineIds.Contains(id)).ToList())
                GreetedThisSession.Remove(id);

            // The torpor tick can report a change through the shared flag, which leads to a save
            // at the end.
            TickTorpor28(onlineIds, ref changed);
            TickSessions();
            BroadcastSeats(false);
            TickP5();
            // From here on, each feature tick sits in its own try. An exception only logs its
            // message, and the ticks after it still run.
            try { TickSpawners31(); }
            catch (Exception e) { Plugin.Log.LogError($"Spawner tick failed: {e.Message}"); }
            TickBonds();
            TickP9();
            TickLairCheck();
            try { TickBloodMoon37(); }
            catch (Exception e) { Plugin.Log.LogError($"Blood Moon tick failed: {e.Message}"); }
            try { TickTracks37(); }
            catch (Exception e) { Plugin.Log.LogError($"Vampire tracks tick failed: {e.Message}"); }
            try { TickSire37(); }
            catch (Exception e) { Plugin.Log.LogError($"Sire tick failed: {e.Message}"); }
            try { TickBounty40(); }
            catch (Exception e) { Plugin.Log.LogError($"Bounty tick failed: {e.Message}"); }
            try { TickVillages51R(); }
            catch (Exception e) { Plugin.Log.LogError($"Village houses tick failed: {e.Message}"); }
            try { TickChains54_5(); }
            catch (Exception e) { Plugin.Log.LogError($"Village production chains tick failed: {e.Message}"); }
            try { TickHouses53_2(); }
            catch (Exception e) { Plugin.Log.LogError($"Settlement houses tick failed: {e.Message}"); }
            try { TickVillage54_1(); }
            catch (Exception e) { Plugin.Log.LogError($"Village needs tick failed: {e.Message}"); }
            try { TickArchers54_3(); }
            catch (Exception e) { Plugin.Log.LogError($"Village archers tick failed: {e.Message}"); }
            try { TickLife56_2(); }
            catch (Exception e) { Plugin.Log.LogError($"Village life tick failed: {e.Message}"); }
            try { DownedModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Downed server tick failed: {e.Message}"); }
            try { ZaltaVel.Game.Elders.EldersModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Elders server tick failed: {e.Message}"); }
            try { HudModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Hud server tick failed: {e.Message}"); }
            try { HavensModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Havens server tick failed: {e.Message}"); }
            try { ClanPathsModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"ClanPaths server tick failed: {e.Message}"); }
            try { BellModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Bell server tick failed: {e.Message}"); }
            try { SeaBossModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Sea boss server tick failed: {e.Message}"); }
            try { RaidScheduler.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Raid scheduler tick failed: {e.Message}"); }
            try { SectClansModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"SectClans server tick failed: {e.Message}"); }
            try { SectAccessModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"SectAccess server tick failed: {e.Message}"); }
            try { SabbatModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Raider server tick failed: {e.Message}"); }
            try { HuntersModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Hunters server tick failed: {e.Message}"); }
            try { FeedModule.ServerTick(); }
            catch (Exception e) { Plugin.Log.LogError($"Feed server tick failed: {e.Message}"); }
            try { TickPanel29(); }
            catch (Exception e) { Plugin.Log.LogError($"Admin panel tick failed: {e.Message}"); }
            try { TickSpawn60(); }
            catch (Exception e) { Plugin.Log.LogError($"Spawn choice tick failed: {e.Message}"); }
            try { TickUnlocks61(dt); }
            catch (Exception e) { Plugin.Log.LogError($"Race unlocks tick failed: {e.Message}"); }
            try { TickSeasons67(dt); }
            catch (Exception e) { Plugin.Log.LogError($"Seasons tick failed: {e.Message}"); }
            try { TickQuests67(); }
            catch (Exception e) { Plugin.Log.LogError($"Starter quests tick failed: {e.Message}"); }
            try { Tick67Ranks(); }
            catch (Exception e) { Plugin.Log.LogError($"Nightwarden tick failed: {e.Message}"); }
            try { TickCodex67(); }
            catch (Exception e) { Plugin.Log.LogError($"Codex tick failed: {e.Message}"); }
            try { TickLore68(); }
            catch (Exception e) { Plugin.Log.LogError($"Overseer line tick failed: {e.Message}"); }
            try { TickHunts73(); }
            catch (Exception e) { Plugin.Log.LogError($"Blood Hunts tick failed: {e.Message}"); }
            try { TickCity100(); }
            catch (Exception e) { Plugin.Log.LogError($"Nidavellir city tick failed: {e.Message}"); }

            // Inactivity is counted with the whole accumulated step and the ids online now. Each
            // demotion is logged with the seat and generations and marks the register as changed.
            foreach (var dneg in _register.TickInactivity(dt, onlineIds, S))
            {
                var demoted = _register.Get(dneg.PlayerId);
                Plugin.Log.LogInfo($"{demoted?.Name} ({dneg.PlayerId}) lost seat {dneg.SeatId} to inactivity: generation {dneg.FromGeneration} -> {dneg.ToGeneration}; the seat {VgText.Resolve(_register.SeatLeftText(dneg.SeatId))}");
                changed = true;
            }

            // Seat log entries alone are enough to force a save.
            changed |= FlushSeatLog();
            if (changed) Save();
        }

        /// <summary>
        /// Copies the static migration list and writes each entry to the server log and,
        /// tab-separated with a UTC timestamp, to the log file. Clearing the list keeps a later
        /// world load from repeating it. Returning true makes Load save.
        /// </summary>
        private static bool WriteMigrationLog()
        {
            var entries = new List<string>(ZaltaVel.Logic.RegisterMigrations.Log);
            if (entries.Count == 0) return false;

            Plugin.Log.LogInfo($"Generation register migrated to schema {11}: {entries.Count} change(s) (see {_logPath}).");
            foreach (string entry in entries)
            {
                Plugin.Log.LogInfo("Migration: " + entry);
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tschema {2}\t{3}", DateTime.UtcNow, "migration", 11, entry));
            }
            FlushSeatLog();
            ZaltaVel.Logic.RegisterMigrations.Log.Clear();
            return true;
        }

        /// <summary>
        /// Writes the register's pending seat log to the server log and the log file, then clears it.
        /// True when there was anything to write.
        /// </summary>
        internal static bool FlushSeatLog()
        {
            // Each entry is written as a UTC timestamp, the word "seat" and the entry, separated
            // by tabs. Clearing the list afterwards keeps an entry from being written twice.
            if (_register == null || _register.SeatLog.Count == 0) return false;
            foreach (string entry in _register.SeatLog)
            {
                Plugin.Log.LogInfo("Seat: " + entry);
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}", DateTime.UtcNow, "seat", entry));
            }
            _register.SeatLog.Clear();
            return true;
        }

        #endregion

        /// <summary>First sighting in this session: delivers the pending notices, pushes the player's state and
        /// sends everyone the seats.</summary>
        private static bool Greet(OnlinePlayer o, PlayerRecord r)
        {
            // A pending torpor death is only cleared here, with no message. A pending demotion
            // notice is sent with the player's current generation. Either one marks the record as
            // changed.
            bool changed = false;
            if (r.PendingTorporDeath)
            {
                r.PendingTorporDeath = false;
                changed = true;
            }
            if (r.PendingDemotionNotice)
            {
                r.PendingDemotionNotice = false;
                VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_server_seat_lost", r.Generation)));
                changed = true;
            }

            // Pushes the player's state and forces a seat broadcast, so the player gets both even
            // if the seats are unchanged.
            Push(o, r);
            BroadcastSeats(true);
            GreetP5(o);
            GreetTorpor28(o, r);
            return changed;
        }

        #region Seats and the player list

        private static void BroadcastSeats(bool force)
        {
            if (_register == null) return;
            // Free-seat flags are collected for generations 1 to 3, then one flag per clan for
            // generation 2 followed by one per clan for generation 3.
            bool s1 = _register.HasFreeSeat(1), s2 = _register.HasFreeSeat(2), s3 = _register.HasFreeSeat(3);
            int clanCount = Contract24.VampireClans.Length;
            var clanSeats = new bool[2 * clanCount];
            for (int gen = 2; gen <= 3; gen++)
                for (int c = 0; c < clanCount; c++)
                    clanSeats[(gen - 2) * clanCount + c] = _register.HasFreeSeat(gen, Contract24.VampireClans[c]);
            // For example, with two clans, generations 1 and 3 free, generation 2 clan 0 free and
            // generation 3 clan 1 free, the signature is "101" followed by "1001", giving
            // "1011001".
            string signature = (s1 ? "1" : "0") + (s2 ? "1" : "0") + (s3 ? "1" : "0")
                + string.Concat(clanSeats.Select(f => f ? "1" : "0"));
            // A broadcast per second would be wasteful: send what changed, a refresh every 30 s, or what was asked for.
            if (!force && signature == _seatSignature && UnityEngine.Time.realtimeSinceStartup - _lastSeatBroadcast < 30f) return;
            _seatSignature = signature;
            _lastSeatBroadcast = UnityEngine.Time.realtimeSinceStartup;
            // The package holds the three generation flags and then the clan flags in the same
            // order as the signature, so the receiver must read that layout.
            var pkg = VgNet.Pkg(s1, s2, s3);
            foreach (bool flag in clanSeats) pkg.Write(flag);
            VgNet.ToEveryone("VG_Seats", pkg);
        }

        /// <summary>
        /// Skips peers with no character, no ZDO, or a player id of 0. The name comes from the ZDO,
        /// falling back to the peer's name. The platform id is the socket host name, or empty when
        /// that fails.
        /// </summary>
        private static List<OnlinePlayer> CollectOnline()
        {
            var list = new List<OnlinePlayer>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone()) continue;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                long id = zdo?.GetLong(ZDOVars.s_playerID, 0) ?? 0L;
                if (id == 0) continue;
                string platform = "";
                try { platform = peer.m_socket?.GetHostName() ?? ""; } catch { }
                list.Add(new OnlinePlayer { Uid = peer.m_uid, PlayerId = id, Zdo = zdo,
                    Name = zdo.GetString(ZDOVars.s_playerName, peer.m_playerName), PlatformId = platform });
            }
            // The host's own character is not a peer: in a hosted game it is added from the local player.
            var local = Player.m_localPlayer;
            // On a hosted game the local player gets the routed RPC id as its Uid. This is the id
            // the boss handler treats as the host.
            if (!ZNet.instance.IsDedicated() && local != null)
            {
                var zdo = VgState.Zdo(local);
                long id = local.GetPlayerID();
                if (zdo != null && id != 0)
                {
                    string platform = "";
                    try { platform = UserInfo.GetLocalUser().UserId.ToString(); } catch { }
                    list.Add(new OnlinePlayer { Uid = ZRoutedRpc.instance.m_id,
                        PlayerId = id, Zdo = zdo, Name = local.GetPlayerName(), PlatformId = platform });
                }
            }
            return list;
        }

        private static OnlinePlayer FindOnlineBySender(long sender)
        {
            // The cached list is searched first. On a miss it is rebuilt, which replaces the
            // shared list, and searched again. Null means the sender has no character online.
            var hit = _online.FirstOrDefault(p => p.Uid == sender);
            if (hit != null) return hit;
            _online = CollectOnline();
            return _online.FirstOrDefault(p => p.Uid == sender);
        }

        /// <summary>
        /// Searches only the cached list and never refreshes it, so callers depend on a recent
        /// CollectOnline.
        /// </summary>
        private static OnlinePlayer FindOnlineByPlayerId(long playerId)
            => _online.FirstOrDefault(p => p.PlayerId == playerId);

        /// <summary>
        /// A player never pushed reads as -999, far enough in the past that the 5 s push gap in
        /// Tick is always exceeded.
        /// </summary>
        private static float LastPushTime(long id) => LastPush.TryGetValue(id, out var t) ? t : -999f;

        #endregion
    }
}
