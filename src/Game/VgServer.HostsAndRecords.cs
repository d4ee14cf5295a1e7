/*
 * Adapts the server's shared static state to the interfaces of the logic-layer modules (codex,
 * starter quests, ranks, seasons, spawn choice, race unlocks, building and caravans), and declares
 * the small records the server keeps for sessions and pending work. Each host reads the `_online`
 * list, the `_register` generation register and config entries, and answers with plain rows or
 * results. Outgoing effects go through `VgNet` RPCs to one peer or to everyone. Stores are saved
 * by writing a `.tmp` file and moving it over the old one. The world adapters refill their cached
 * places and traders only after set real-time intervals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Game.Seasons67;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Seasons67;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Pairs an admin's uid with an `Until` time up to which the entry applies.
        /// </summary>
        private sealed class PendingBlood26
        {
            public long AdminUid;
            public double Until;
        }
        /// <summary>
        /// Remembers an admin's request against one target, with a percentage and the `Due` time
        /// when it takes effect.
        /// </summary>
        private sealed class PanelBlood29
        {
            public long AdminUid;
            public long TargetId;
            public float Percent;
            public double Due;
        }
        /// <summary>
        /// Codex host. `Enabled` needs a loaded register, and a missing config entry counts as on:
        /// when `Enabled` is null, `null != false` is true. A missing `ReadRange` entry falls back
        /// to 5.
        /// </summary>
        private sealed class Codex67Host : ZaltaVel.Logic.Codex67.ICodex67Host {
            public bool Enabled { get { return _register != null && ZaltaVel.Game.Codex67.Config67Codex.Enabled?.Value != false; } }
            public bool GiveBooks { get { return ZaltaVel.Game.Codex67.Config67Codex.GiveBook?.Value != false; } }
            public float ReadRange { get { return ZaltaVel.Game.Codex67.Config67Codex.ReadRange?.Value ?? 5f; } }
            public bool BloodMoon { get { return BloodMoonActive37; } }
            /// <summary>
            /// Works in two passes over `_online`. The first collects the positions of vampires
            /// whose ZDO carries a non-empty revealed string. The second builds one row per player
            /// with a ZDO and a nonzero `PlayerId`, flagging players within `see` units of any such
            /// position other than their own. A revealed vampire therefore does not count itself.
            /// </summary>
            public System.Collections.Generic.IList<ZaltaVel.Logic.Codex67.Codex67Online> Online() {
                var o = new System.Collections.Generic.List<ZaltaVel.Logic.Codex67.Codex67Online>();
                // The reveal radius defaults to 30 and the camp radius to 60 when the config
                // entries are missing.
                var see = ZaltaVel.Game.Codex67.Config67Codex.RevealSeeRange?.Value ?? 30f;
                var camp = ZaltaVel.Game.Codex67.Config67Codex.CampSeeRange?.Value ?? 60f;
                var shown = new System.Collections.Generic.List<UnityEngine.Vector3>();
                foreach (var q in _online) if (q?.Zdo != null && _register?.Get(q.PlayerId)?.IsVampire == true
                    && !string.IsNullOrEmpty(q.Zdo.GetString(RevealedHash67, ""))) shown.Add(q.Zdo.GetPosition());
                // The totem list is fetched at most once per call, on the first row that needs it,
                // and then shared by the later rows.
                System.Collections.Generic.List<ZDO> camps = null;
                foreach (var p in _online) {
                    if (p == null || p.Zdo == null || p.PlayerId == 0) continue;
                    var pos = p.Zdo.GetPosition();
                    var row = new ZaltaVel.Logic.Codex67.Codex67Online { Uid = p.Uid, PlayerId = p.PlayerId, Name = p.Name ?? "",
                        OwnsCharacter = p.Zdo.GetOwner() == p.Uid, Ready = GreetedThisSession.Contains(p.PlayerId) && !p.Zdo.GetBool(ZDOVars.s_dead, false),
                        Pending = Spawn60Pending(p.PlayerId),
                        IsVampire = _register?.Get(p.PlayerId)?.IsVampire == true, X = pos.x, Y = pos.y, Z = pos.z,
                        NearRevealedVampire = shown.Any(r => r != pos && UnityEngine.Vector3.Distance(r, pos) <= see) };
                    // Each optional lookup has its own try, so a failure leaves just that flag
                    // false and the row is still added. If `CampTotems67` throws, `camps` stays
                    // null and the next row tries again.
                    try { row.NearSettlement = NearestHeart43(pos) != null; } catch { }
                    try { row.InAncestors = InAncestors100(pos); } catch { }
                    try { camps = camps ?? CampTotems67(); row.NearCamp = camps.Any(t => t != null && t.IsValid() && UnityEngine.Vector3.Distance(t.GetPosition(), pos) <= camp); } catch { }
                    o.Add(row);
                }
                return o;
            }
            public bool IsVampire(long playerId) { return _register?.Get(playerId)?.IsVampire == true; }
            /// <summary>
            /// Null text is sent as an empty string, so the receiver always gets a package.
            /// </summary>
            public void Send(long uid, string rpc, string text) { VgNet.ToPeer(uid, rpc, VgNet.Pkg(text ?? "")); }
            public void GiveBook(long uid) { VgNet.ToPeer(uid, "VG_Codex67_GiveBook", new ZPackage()); }
            public void Message(long uid, string packed) { VgNet.ToPeer(uid, "VG_Message", VgNet.Pkg(packed ?? "")); }
            public void Raise(ZaltaVel.Logic.Feats67.Feat67 feat) { ZaltaVel.Logic.Feats67.Feats67.Raise(feat); }
            /// <summary>
            /// Does nothing when no path is configured. The text is first written to `path.tmp` as
            /// UTF-8 without a byte-order mark, then the old file is deleted and the temporary file
            /// moved into its place. Any IO error is logged and swallowed, so a failed save never
            /// throws into the codex logic.
            /// </summary>
            public void SaveStore(string text) {
                var path = Codex67Path(); if (path == null) return;
                try {
                    var tmp = path + ".tmp"; File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
                    if (File.Exists(path)) File.Delete(path); File.Move(tmp, path);
                } catch (Exception e) { Plugin.Log.LogError("Codex store not saved: " + e.Message); }
            }
            /// <summary>
            /// Writes to the plugin log and appends a tab-separated line to the server log: a UTC
            /// timestamp such as 2000-01-01T00:00:00Z, the tag `codex`, then the text.
            /// </summary>
            public void Log(string line) { Plugin.Log.LogInfo("Codex: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tcodex\t{1}", System.DateTime.UtcNow, line));}
        }
        /// <summary>
        /// Starter-quest host: it feeds quest logic with player positions, town locations,
        /// reputation changes and store persistence.
        /// </summary>
        private sealed class Quests67Host : ZaltaVel.Logic.Quests67.IQuests67Host {
            public ZaltaVel.Logic.Quests67.Quest67Settings Settings {
                get { return ZaltaVel.Game.Quests67.Config67Quests.Settings(); }
            }
            public long NowUtc { get { return VgServer.NowUtc; } }
            /// <summary>
            /// Quest rows carry only the horizontal position (X and Z) and skip players with no ZDO
            /// or a zero `PlayerId`.
            /// </summary>
            public System.Collections.Generic.IList<ZaltaVel.Logic.Quests67.Quest67Online> Online() {
                var o = new System.Collections.Generic.List<ZaltaVel.Logic.Quests67.Quest67Online>();
                foreach (var p in _online) {
                    if (p == null || p.Zdo == null || p.PlayerId == 0) continue;
                    var pos = p.Zdo.GetPosition();
                    o.Add(new ZaltaVel.Logic.Quests67.Quest67Online { Uid = p.Uid, PlayerId = p.PlayerId, Name = p.Name ?? "", X = pos.x, Z = pos.z });
                }
                return o;
            }
            /// <summary>
            /// `x` and `z` are copied from `at` whatever `TryHome67` returns, so read them only
            /// when the method returns true.
            /// </summary>
            public bool TryHome(string town, out float x, out float z) {
                UnityEngine.Vector3 at; var ok = TryHome67(town, out at); x = at.x; z = at.z; return ok;
            }
            public bool TryNearest(string town, out float x, out float z) {
                UnityEngine.Vector3 at; var ok = TryNearest67(town, out at); x = at.x; z = at.z; return ok;
            }
            /// <summary>
            /// Returns null when the spawn engine is absent or has no record for the player.
            /// </summary>
            public string HomeTownOf(long playerId) {
                var e = Spawn60Engine(); var rec = e == null ? null : e.Store.Get(playerId);
                return rec == null ? null : rec.Town;
            }
            public void Send(long uid, string rpc, string text) { VgNet.ToPeer(uid, rpc, VgNet.Pkg(text ?? "")); }
            public void Message(long uid, string packed) { VgNet.ToPeer(uid, "VG_Message", VgNet.Pkg(packed ?? "")); }
            /// <summary>
            /// Returns the change actually made to the settlement's `vs_rep`, not the requested
            /// delta. It returns 0 for a zero delta, when settlements or reputation are off, when
            /// the town has no home, or when no heart lies within 64 units of it. The delta is
            /// first passed through `HumanGain62` as a starter-quest source. For example, if
            /// `vs_rep` was 10 and `AddStanding43` returns 13, the caller gets 3.
            /// </summary>
            public int AddStanding(string town, int delta, long playerId) {
                UnityEngine.Vector3 at;
                if (delta == 0 || !ZaltaVel.Settlements.SettlementsModule43.Active
                    || !ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value || !TryHome67(town, out at)) return 0;
                var z = HeartNear43b3(at, 64f); if (z == null) return 0;
                var before = z.GetInt("vs_rep", 0);
                return AddStanding43(z, HumanGain62(z, delta, playerId, ZaltaVel.Logic.Settlements43.StandingSource62.StarterQuest)) - before;
            }
            public void SaveStore(string text) {
                var path = Quests67Path(); if (path == null) return;
                try {
                    var tmp = path + ".tmp"; File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
                    if (File.Exists(path)) File.Delete(path); File.Move(tmp, path);
                } catch (Exception e) { Plugin.Log.LogError("Starter quest store not saved: " + e.Message); }
            }
            /// <summary>
            /// Same log format as the codex host, but without a tag column: a timestamp, a tab,
            /// then the text.
            /// </summary>
            public void Log(string line) { Plugin.Log.LogInfo("Starter quests: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}", System.DateTime.UtcNow, line));}
        }
        /// <summary>
        /// Ranks host. It exposes the register's Nightwarden records and lets rank logic message
        /// players and save the register.
        /// </summary>
        private sealed class Ranks67Host : ZaltaVel.Logic.Ranks67.IRanks67Host {
            public ZaltaVel.Logic.Ranks67.RankRules67 Rules { get { return ZaltaVel.Game.Ranks67.Config67Ranks.Rules; } }
            /// <summary>
            /// Creates the Nightwarden dictionary inside the register data on first use, so every
            /// caller gets the same instance that `Save` persists. It is null while no register is
            /// loaded.
            /// </summary>
            public System.Collections.Generic.Dictionary<long, ZaltaVel.Logic.Ranks67.NightwardenRecord67> Store {
                get {
                    if (_register == null) return null;
                    var s = _register.Data.Nightwarden;
                    return s ?? (_register.Data.Nightwarden = new System.Collections.Generic.Dictionary<long, ZaltaVel.Logic.Ranks67.NightwardenRecord67>());
                }
            }
            public ZaltaVel.Logic.PlayerRecord Player(long playerId) { return _register == null ? null : _register.Get(playerId); }
            /// <summary>
            /// Returns peer uid 0 when the player is not online.
            /// </summary>
            public long PeerOf(long playerId) { var p = FindOnlineByPlayerId(playerId); return p == null ? 0L : p.Uid; }
            public void Message(long peer, string packed) { VgNet.ToPeer(peer, "VG_Message", VgNet.Pkg(packed ?? "")); }
            public void SaveRegister() { Save(); }
            public void Log(string line) { Plugin.Log.LogInfo("Nightwarden: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}", System.DateTime.UtcNow, line)); }
        }
        private sealed class Season67Host : ZaltaVel.Logic.Seasons67.ISeasonHost67 {
            public ZaltaVel.Logic.Seasons67.SeasonSettings67 Settings { get { return ZaltaVel.Game.Seasons67.Config67Seasons.Settings(); } }
            public ZaltaVel.Logic.PlayerRecord Record(long playerId) { return _register == null ? null : _register.Get(playerId); }
            /// <summary>
            /// Lists the holders of occupied seats who are currently online, and returns an empty
            /// list when the register, its data or its seats are missing. A seat with holder 0
            /// counts as empty. A player holding two seats is listed twice.
            /// </summary>
            public System.Collections.Generic.IList<long> OnlineSeatHolders() {
                var h = new System.Collections.Generic.List<long>();
                if (_register == null || _register.Data == null || _register.Data.Seats == null) return h;
                foreach (var s in _register.Data.Seats) {
                    if (s == null || s.HolderPlayerId == 0) continue;
                    if (FindOnlineByPlayerId(s.HolderPlayerId) != null) h.Add(s.HolderPlayerId);
                }
                return h;
            }
            /// <summary>
            /// Empty messages are dropped. Otherwise every online peer is sent the same package.
            /// </summary>
            public void MessageAll(string packed) {
                if (string.IsNullOrEmpty(packed)) return;
                foreach (var q in _online) VgNet.ToPeer(q.Uid, "VG_Message", VgNet.Pkg(packed));
            }
            /// <summary>
            /// Looks the player up by `PlayerId`, so a message to someone offline is silently
            /// dropped.
            /// </summary>
            public void Message(long playerId, string packed) {
                var p = FindOnlineByPlayerId(playerId);
                if (p != null && !string.IsNullOrEmpty(packed)) VgNet.ToPeer(p.Uid, "VG_Message", VgNet.Pkg(packed));
            }
            public void SaveStore(string json) { SaveSeasons67(json); }
            /// <summary>
            /// Tabs inside the text are turned into spaces, so the tab-separated log line keeps its
            /// three columns. Null text logs as empty.
            /// </summary>
            public void Log(string line) { Plugin.Log.LogInfo("Seasons: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tseason67\t{1}", System.DateTime.UtcNow, (line ?? "").Replace('\t', ' '))); }
        }
        /// <summary>
        /// Shared title source backed by the season engine. With no engine it yields an empty title
        /// list and an empty name tag.
        /// </summary>
        private sealed class SeasonTitles67 : ZaltaVel.Logic.Feats67.ITitleSource67 {
            internal static readonly ZaltaVel.Game.VgServer.SeasonTitles67 Instance = new ZaltaVel.Game.VgServer.SeasonTitles67();
            public System.Collections.Generic.IList<string> TitlesOf(long playerId) { return _season67?.TitlesOf(playerId) ?? new string[0]; }
            public string NameTagOf(long playerId) { return _season67?.NameTagOf(playerId) ?? ""; }
        }
        /// <summary>
        /// Gives the generic Perf101 code access to a ZDO's prefab hash and validity.
        /// </summary>
        private struct ZdoAccess101 : ZaltaVel.Logic.Perf101.IPrefabAccess101<ZDO> {
            public int Prefab(ZDO z) { return z.GetPrefab(); }
            public bool Valid(ZDO z) { return z.IsValid(); }
        }
        /// <summary>
        /// A clan totem's ZDO, owning clan, position and whether it has been taken.
        /// </summary>
        private sealed class TotemInfo4 { public ZDOID Id; public string Clan = ""; public UnityEngine.Vector3 Pos; public bool Taken; }
        /// <summary>
        /// Snapshot of a dead character's ZDO and position, with flags for its kind and an integer
        /// state.
        /// </summary>
        private sealed class DeadInfo4 { public ZDOID Id; public UnityEngine.Vector3 Pos; public bool Settler; public bool Captive; public bool VvVillager; public int State; }
        /// <summary>
        /// A banner ZDO awaiting a peer's action until the `Until` time.
        /// </summary>
        private sealed class PendingBanner43c2 { public ZDOID Id; public long Uid; public double Until; }
        /// <summary>
        /// Spawn-choice host. It is enabled whenever the register is loaded, and it reads allowed
        /// races and the current home-town index at each access.
        /// </summary>
        private sealed class Spawn60Host : ZaltaVel.Logic.Spawn60.ISpawn60Host {
            public bool Enabled { get { return _register != null; } }
            public ZaltaVel.Logic.GenerationRegister Register { get { return _register; } }
            public System.Collections.Generic.IList<string> AllowedRaces { get { return ZaltaVel.Game.VgConfig24D.Allowed(); } }
            public ZaltaVel.Logic.Spawn60.IHomeTownIndex60 Towns { get { return ZaltaVel.Logic.Spawn60.HomeTownIndex60.Current; } }
            public long NowUtc { get { return VgServer.NowUtc; } }
            /// <summary>
            /// Rows match the codex host's ownership and readiness rules, and also carry the
            /// player's platform id, empty when unknown.
            /// </summary>
            public System.Collections.Generic.IList<ZaltaVel.Logic.Spawn60.Spawn60Online> Online() {
                var o = new System.Collections.Generic.List<ZaltaVel.Logic.Spawn60.Spawn60Online>();
                foreach (var p in _online) {
                    if (p == null || p.Zdo == null || p.PlayerId == 0) continue;
                    var pos = p.Zdo.GetPosition();
                    o.Add(new ZaltaVel.Logic.Spawn60.Spawn60Online {
                        Uid = p.Uid, PlayerId = p.PlayerId, Name = p.Name ?? "", OwnsCharacter = p.Zdo.GetOwner() == p.Uid,
                        Ready = GreetedThisSession.Contains(p.PlayerId) && !p.Zdo.GetBool(ZDOVars.s_dead, false), X = pos.x, Z = pos.z, Platform = p.PlatformId ?? "" });
                }
                return o;
            }
            public bool TryTemple(out float x, out float z) { return FindTemple60(out x, out z); }
            public bool IsAdmin(long sender) { return IsAdminSender(sender); }
            public void Send(long uid, string rpc, string text) { VgNet.ToPeer(uid, rpc, VgNet.Pkg(text ?? "")); }
            /// <summary>
            /// Unlike `Send`, this goes to every peer, so all clients learn of the held state at
            /// once.
            /// </summary>
            public void BroadcastHeld(string text) { VgNet.ToEveryone("VG_Spawn60_Held", VgNet.Pkg(text ?? "")); }
            public void SetRace(long uid, string race) { VgNet.ToPeer(uid, "VG_RaceSet", VgNet.Pkg(race)); }
            public void RequestReconcile() { SectClansModule.RequestReconcile(); }
            /// <summary>
            /// The target is sent as a single `Vector3`, so the client receives the full height as
            /// well as the map position.
            /// </summary>
            public void Teleport(long uid, float x, float y, float z) {
                VgNet.ToPeer(uid, "VG_Spawn60_Teleport", VgNet.Pkg(new UnityEngine.Vector3(x, y, z)));
            }
            public void Message(long uid, string packed) { VgNet.ToPeer(uid, "VG_Message", VgNet.Pkg(packed ?? "")); }
            public void SaveRegister() { Save(); }
            /// <summary>
            /// Same save pattern as the other stores: write `.tmp`, delete the old file, move the
            /// new one in, and log any failure without throwing.
            /// </summary>
            public void SaveStore(string text) {
                var path = Spawn60Path(); if (path == null) return;
                try {
                    var tmp = path + ".tmp"; File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
                    if (File.Exists(path)) File.Delete(path); File.Move(tmp, path);
                } catch (Exception e) { Plugin.Log.LogError("Spawn choice store not saved: " + e.Message); }
            }
            public void Log(string line) { Plugin.Log.LogInfo("Spawn choice: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}", System.DateTime.UtcNow, line)); }
        }
        /// <summary>
        /// One queued ZDO write: the target id, the key, a kind, the value as text, and a count in
        /// `Tries`.
        /// </summary>
        private sealed class PendingWrite {
            public ZDOID Id; public string Key, Kind, Value; public int Tries;
        }
        /// <summary>
        /// Saved torpor state: the amount `Left`, its source, and optionally a position when
        /// `HaveSpot` is set.
        /// </summary>
        private sealed class KeptTorpor28 {
            public long Left;
            public ZaltaVel.Logic.TorporSource Source;
            public bool HaveSpot;
            public UnityEngine.Vector3 Spot;
        }
        /// <summary>
        /// Race-unlocks host. Progress is kept per string key in the register data.
        /// </summary>
        private sealed class Unlocks61Host : ZaltaVel.Logic.Unlocks61.IUnlocks61Host {
            public ZaltaVel.Logic.Unlocks61.UnlockRules61 Rules { get { return ZaltaVel.Game.Unlocks61.Config61Unlocks.Rules; } }
            /// <summary>
            /// Created on first use with an ordinal comparer, so keys match case-sensitively and
            /// independently of culture.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, ZaltaVel.Logic.Unlocks61.UnlockProgress61> Store {
                get {
                    if (_register == null) return null;
                    var s = _register.Data.RaceUnlocks;
                    return s ?? (_register.Data.RaceUnlocks = new System.Collections.Generic.Dictionary<string, ZaltaVel.Logic.Unlocks61.UnlockProgress61>(StringComparer.Ordinal));
                }
            }
            /// <summary>
            /// The reputation switch is checked once per call and treated as off if reading it
            /// throws. Biome and standing are filled only when place-based unlocks are on.
            /// `HasStanding` separates a settlement with standing 0 from there being no settlement
            /// near the player.
            /// </summary>
            public System.Collections.Generic.IList<ZaltaVel.Logic.Unlocks61.Unlocks61Online> Online() {
                var o = new System.Collections.Generic.List<ZaltaVel.Logic.Unlocks61.Unlocks61Online>();
                var reputation = false;
                try { reputation = _placesUnlocks61 && ZaltaVel.Settlements.SettlementsModule43.Active
                    && ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value; } catch { }
                foreach (var p in _online) {
                    if (p == null || p.Zdo == null || p.PlayerId == 0) continue;
                    var pos = p.Zdo.GetPosition();
                    var row = new ZaltaVel.Logic.Unlocks61.Unlocks61Online {
                        Uid = p.Uid, PlayerId = p.PlayerId, Name = p.Name ?? "", Platform = p.PlatformId ?? "", X = pos.x, Z = pos.z };
                    if (_placesUnlocks61) {
                        try { row.Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : null; } catch { }
                        if (reputation) try {
                            var heart = NearestHeart43(pos);
                            if (heart != null) { row.HasStanding = true; row.Standing = heart.GetInt("vs_rep", 0); }
                        } catch { }
                    }
                    o.Add(row);
                }
                return o;
            }
            /// <summary>
            /// Returns an empty string both without a register and when the player has no record or
            /// platform.
            /// </summary>
            public string PlatformOf(long playerId) {
                return _register == null ? "" : _register.Get(playerId)?.PlatformId ?? "";
            }
            public void Message(long uid, string packed) { VgNet.ToPeer(uid, "VG_Message", VgNet.Pkg(packed ?? "")); }
            public void SaveRegister() { Save(); }
            public void Log(string line) { Plugin.Log.LogInfo("Race unlocks: " + line); WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}", System.DateTime.UtcNow, line ?? "")); }
            /// <summary>
            /// First asks the spawn engine to re-offer the race window for the key; a failure there
            /// is only logged as a warning. The race locks are then pushed in any case.
            /// </summary>
            public void Unlocked(string key, string race) {
                try { var spawn = Spawn60Engine(); if (spawn != null) spawn.Reoffer(key); }
                catch (Exception e) { Plugin.Log.LogWarning("Race unlocks: the open race window was not updated: " + (e.Message ?? "")); }
                PushRaceLocks81(key, 0L);
            }
        }
        /// <summary>
        /// One connected player: `Uid` is the network peer, `PlayerId` the character. Hosts skip
        /// entries with no ZDO or a zero `PlayerId`.
        /// </summary>
        private sealed class OnlinePlayer
        {
            public long Uid;
            public long PlayerId;
            public ZDO Zdo;
            public string Name;
            public string PlatformId;
        }
        /// <summary>
        /// A running diablerie between two characters, kept by both player ids and peer uids, with
        /// its start time and start position.
        /// </summary>
        private sealed class DiablerieSession
        {
            public long DiableristId, VictimId;
            public long DiableristUid, VictimUid;
            public double StartTime;
            public Vector3 StartPos;
        }

        /// <summary>
        /// A timed channel of some kind from actor to target, holding both ids and uids, the start
        /// time, the duration and the start position.
        /// </summary>
        private sealed class ChannelSession
        {
            public ZaltaVel.Game.VgHunt.ChannelKind Kind;
            public long ActorId, TargetId;
            public long ActorUid, TargetUid;
            public double StartTime;
            public float Duration;
            public Vector3 StartPos;
        }

        /// <summary>
        /// Minimal online-player row, with both ids, a name and a ZDO, visible to other internal
        /// code.
        /// </summary>
        internal sealed class ModuleOnline { public long Uid, PlayerId; public string Name; public ZDO Zdo; }
        /// <summary>
        /// A boss encounter for one diablerist, holding the boss ZDO, the clone and seat
        /// identifiers, and its start time and position.
        /// </summary>
        private sealed class BossSession
        {
            public long DiableristId, DiableristUid;
            public ZDOID Boss;
            public string Clone, SeatId;
            public double StartTime;
            public Vector3 StartPos;
        }
        /// <summary>
        /// Working state for one building site: its anchor, layout, biome, frame, seed and plan,
        /// plus caches of its ZDOs and names and a spending budget.
        /// </summary>
        private sealed class Site53_2
        {
            public string Id = "";
            public string Layout = "";
            public ZDO Anchor;
            public ZaltaVel.Logic.Layouts47.LayoutFile47 File;
            public ZaltaVel.Logic.Build.VillageBiome51 Biome;
            public bool Town;
            public ZaltaVel.Logic.Settlements43.Houses53_2.Frame Frame;
            public int Seed;
            public ZaltaVel.Logic.Settlements43.SitePlan53_2 Plan;
            public string PlanKey;
            public List<ZaltaVel.Logic.Settlements43.SeenPiece53_2> Seen;
            public readonly Dictionary<long, ZDO> Zdos = new Dictionary<long, ZDO>();
            public readonly Dictionary<int, string> Names = new Dictionary<int, string>();
            /// <summary>
            /// Both timestamps start at negative infinity, so any elapsed-time check passes on
            /// first use.
            /// </summary>
            public double ScannedAt = double.NegativeInfinity;
            public double SteppedAt = double.NegativeInfinity;
            public int Settlers;
            public readonly ZaltaVel.Logic.Settlements43.Budget53_2 Budget = new ZaltaVel.Logic.Settlements43.Budget53_2();
        }
        /// <summary>
        /// Placement of a settlement definition: its layout, location and origin positions, yaw,
        /// seed and annex sites.
        /// </summary>
        private sealed class Frame53_3
        {
            public ZaltaVel.Logic.Settlements43.SettlementDef51R Def;
            public ZaltaVel.Logic.Layouts47.LayoutFile47 Layout;
            public Vector3 LocPos;
            public Vector3 Origin;
            public float Yaw;
            public string Location;
            public int Seed;
            public List<ZaltaVel.Logic.Build.AnnexSite53_3> Sites;
        }
        /// <summary>
        /// World view for the build logic. Height falls back to 0 without a world generator, and
        /// the water level falls back to 30 without a zone system.
        /// </summary>
        private sealed class GameWorld53_3 : ZaltaVel.Logic.Build.IWorld53_3 {
            public float Height(float x, float z) { return WorldGenerator.instance == null ? 0f : WorldGenerator.instance.GetHeight(x, z); }
            public float WaterLevel { get { return ZoneSystem.instance == null ? 30f : ZoneSystem.instance.m_waterLevel; } }
            /// <summary>
            /// Scans a square of zones around the point, one ring for each 64 units of radius or
            /// part of one. A radius of 100 gives 2 rings, so 5 by 5 zones. Only trees and rocks
            /// within the radius are kept. The shared `Near4_53` and `Visited53` buffers are
            /// cleared first and reused, so the method must not be called again while a call is
            /// running.
            /// </summary>
            public IList<ZaltaVel.Logic.Build.WorldThing53_3> Things(float x, float z, float radius) {
                var outp = new List<ZaltaVel.Logic.Build.WorldThing53_3>();
                Near4_53.Clear(); Visited53.Clear();
                var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
                var rings = Mathf.CeilToInt(radius / 64f);
                for (var avoidDx = -rings; avoidDx <= rings; avoidDx++)
                    for (var avoidDz = -rings; avoidDz <= rings; avoidDz++)
                        ZDOMan.instance.FindObjects(new Vector2s(zone.x + avoidDx, zone.y + avoidDz), Near4_53, Visited53);
                foreach (var zdo in Near4_53) {
                    if (zdo == null || !zdo.IsValid()) continue;
                    var prefab = PrefabName53_3(zdo.GetPrefab());
                    if (prefab == null || !(ZaltaVel.Logic.Build.WorkSpots53_3.IsTree(prefab) || ZaltaVel.Logic.Build.WorkSpots53_3.IsRock(prefab))) continue;
                    var at = zdo.GetPosition();
                    // Anything farther than `radius` by `Camps43b.Flat` is skipped, even though
                    // the zone square reaches past the radius at its corners.
                    if (ZaltaVel.Logic.Settlements43.Camps43b.Flat(at.x, at.z, x, z) > radius) continue;
                    outp.Add(new ZaltaVel.Logic.Build.WorldThing53_3(prefab, at.x, at.z));
                }
                // Emptying the shared buffer afterwards keeps it from holding ZDO references
                // between calls.
                Near4_53.Clear();
                return outp;
            }
        }

        /// <summary>
        /// A per-peer count paired with the time it was recorded.
        /// </summary>
        private sealed class Sent98 { public long Uid; public double At; public int Count; }

        /// <summary>
        /// Per-site village life state, keyed by heart ZDO. `LastTick` starts at negative infinity
        /// so the first tick is never throttled.
        /// </summary>
        private sealed class Life54
        {
            public ZDO Heart;
            public string Site;
            public double Next;
            public bool Hunt;
            public bool Fish;
            public bool SpotsRead;
            public double LastTick = double.NegativeInfinity;
            public string Price = ""; public string Witness = ""; public string Stock = "";
        }

        private sealed partial class World54_2 : ZaltaVel.Logic.Village54.ICaravanWorld54, ZaltaVel.Logic.Village54.IGoodsCaravanWorld54, ZaltaVel.Logic.Village54.IRealClock54, ZaltaVel.Logic.Village55.IPackWorld55, ZaltaVel.Logic.Village57.ILootWorld57
        {
            /// <summary>
            /// Layout markers for totems and chests, read once and then cached for the whole
            /// process, as `_markers57Read` records.
            /// </summary>
            private static ZaltaVel.Logic.Layouts47.LayoutMarker47 _totemMarker57, _chestMarker57;
            private static bool _markers57Read;
            /// <summary>
            /// Setting both timestamps to -1000 makes the next `Begin` refresh both caches, since
            /// `now - (-1000)` is at least 1000 seconds, well past the 10 and 30 second limits.
            /// </summary>
            internal void Clear() { _places.Clear(); _placesAt = -1000d; _streets.Clear(); _traders.Clear(); _tradersAt = -1000d; }
            /// <summary>
            /// Refreshes the caravan places at most every 10 seconds and the trader list at most
            /// every 30, measured in real time since startup, so calling it every frame stays
            /// cheap.
            /// </summary>
            internal void Begin()
            {
                var now = Time.realtimeSinceStartupAsDouble;
                if (now - _placesAt >= 10d)
                {
                    _placesAt = now;
                    var got = new List<ZaltaVel.Logic.Village54.CaravanPlace54>();
                    foreach (var p in Places_b5(false))
                    {
                        ZDO z;
                        // Places without a valid anchor ZDO are skipped, because the site id and
                        // the saved trip are read from that ZDO.
                        if (!p.HasAnchor || !Anchors_b5.TryGetValue(p.Id, out z) || z == null || !z.IsValid()) continue;
                        // Only places with people, and VvTowns, become caravan stops.
                        if (!ZaltaVel.Logic.Settlements43.Places43b.HasPeople(p.Kind) && p.Kind != ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown) continue;
                        got.Add(new ZaltaVel.Logic.Village54.CaravanPlace54 { Id = p.Id, Kind = p.Kind, X = p.X, Y = p.Y, Z = p.Z,
                            Running = ZaltaVel.Logic.Settlements43.Places43b.ServicesRunning(p.State), Built = p.Built,
                            Ashlands = ZaltaVel.Game.Village56.NoAshlands56Game.At(p.X, p.Z), Site = SiteIdOf(z, p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown),
                            Saved = z.GetString("vg_l542_trip", "") });
                    }
                    // The cache is replaced with a new list rather than changed in place, so any
                    // code still holding the old list is not disturbed.
                    _places = got;
                }
                if (now - _tradersAt >= 30d) { _tradersAt = now; _traders = AllWithPrefab43("VS_Trader"); }
            }
            private static string SiteIdOf(ZDO anchor, bool town) {
                return ZaltaVel.Game.VgServer.SiteIdOfAnchor54_6(anchor, town);
            }
            private static ZDO Anchor(long id) {
                ZDO z;
                return Anchors_b5.TryGetValue(id, out z) && z != null && z.IsValid() ? z : null;
            }
            /// <summary>
            /// Game time in seconds from the network clock, or 0 before `ZNet` exists.
            /// </summary>
            public double Now { get { return ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds(); } }
            /// <summary>
            /// Wall-clock Unix time in seconds, unlike `Now`, which follows the game clock.
            /// </summary>
            public double RealNow { get { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        }

    }
}
