// Stand-in for ClanWars' clan server: on the machine that hosts the world it keeps the clan database, binds
// peers to players, runs the clan commands, the inactivity rules (leadership, cleanup, abandonment), watches
// players leave and world keys appear, and pushes the clans to every client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using ClanWars.Model;
using ClanWars.Net;

namespace ClanWars.Server
{
    public class ClanServer
    {
        internal const float PassSeconds = 60f;
        private const long Day = 86400L;

        public static ClanServer Instance;
        public static bool WorldLoaded { get; private set; }

        public ClanDatabase Db;
        public ClanJournal Journal { get; }
        public readonly object _clanMutationLock = new object();
        public readonly Dictionary<long, long> _playerToPeer = new Dictionary<long, long>();
        private readonly Dictionary<long, long> _peerToPlayer = new Dictionary<long, long>();
        private readonly Dictionary<long, ZDO> _online = new Dictionary<long, ZDO>();
        private float _nextPass;
        private readonly HashSet<string> _keysSeen = new HashSet<string>();
        private bool _keysRead;

        // The game's boss keys, watched so that each one newly set reaches OnGlobalKey.
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking",
            "defeated_serpent", "defeated_queen", "defeated_fader", "defeated_hive", "defeated_frozenking",
        };

        private ClanServer(string folder, string world)
        {
            Db = new ClanDatabase(Path.Combine(folder, world + ".clans.json"));
            Journal = new ClanJournal(Path.Combine(folder, world + ".clans.log"));
        }

        internal static void Start()
        {
            string world = ZNet.instance.GetWorldName();
            Instance = new ClanServer(Path.Combine(Paths.ConfigPath, "ClanWars"), string.IsNullOrEmpty(world) ? "world" : world);
            WorldLoaded = true;
        }

        internal static void Stop()
        {
            ClanServer s = Instance;
            Instance = null;
            WorldLoaded = false;
            if (s != null) s.Db.Save(false);
        }

        internal void Update()
        {
            WatchKeys();
            if (Time.time < _nextPass) return;
            _nextPass = Time.time + PassSeconds;
            WatchPlayers();
            InactivityPass();
        }

        // --- peers and players ------------------------------------------------

        internal void Bind(long peer, long playerId)
        {
            if (playerId == 0L) return;
            _peerToPlayer[peer] = playerId;
            _playerToPeer[playerId] = peer;
            PushNow();
        }

        // The player this peer said hello as.
        public long PlayerOf(long peer)
        {
            long id;
            return _peerToPlayer.TryGetValue(peer, out id) ? id : 0L;
        }

        // The player whose character the peer controls, read from the game.
        public static long TruePlayerOf(long peer)
        {
            ZDO zdo = CharacterOf(peer);
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        private static ZDO CharacterOf(long peer)
        {
            if (ZNet.instance == null) return null;
            ZNetPeer p = ZNet.instance.GetPeer(peer);
            if (p != null) return ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            Player local = Player.m_localPlayer;
            if (local != null && ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.GetServerPeerID())
                return local.m_nview != null && local.m_nview.IsValid() ? local.m_nview.GetZDO() : null;
            return null;
        }

        // The player id of the one online player of that name; 0 with the reason when there is none or several.
        public long FindOnlinePlayerId(string name, out string reason)
        {
            reason = null;
            var found = new List<long>();
            foreach (KeyValuePair<long, ZDO> kv in OnlinePlayers())
                if (string.Equals(kv.Value.GetString(ZDOVars.s_playerName, ""), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    found.Add(kv.Key);
            if (found.Count == 1) return found[0];
            reason = found.Count == 0 ? "no player of that name is online" : "several players online have that name";
            return 0L;
        }

        private Dictionary<long, ZDO> OnlinePlayers()
        {
            var list = new Dictionary<long, ZDO>();
            if (ZNet.instance == null) return list;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
                long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (id != 0L) list[id] = zdo;
            }
            Player local = Player.m_localPlayer;
            if (local != null && local.m_nview != null && local.m_nview.IsValid()) list[local.GetPlayerID()] = local.m_nview.GetZDO();
            return list;
        }

        // Players who left since the last pass are passed to OnZdoLeaving; the others are marked active.
        private void WatchPlayers()
        {
            Dictionary<long, ZDO> now = OnlinePlayers();
            foreach (KeyValuePair<long, ZDO> kv in _online.ToList())
                if (!now.ContainsKey(kv.Key)) OnZdoLeaving(kv.Value);
            _online.Clear();
            long t = ClanDatabase.Now();
            foreach (KeyValuePair<long, ZDO> kv in now)
            {
                _online[kv.Key] = kv.Value;
                Clan clan = Db.ByPlayer(kv.Key);
                ClanMember m = clan != null ? clan.Find(kv.Key) : null;
                if (m == null) continue;
                m.lastActiveAt = t;
                clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, t);
                Db.Dirty = true;
            }
        }

        // An object leaves the world: a player leaving drops the relics they carry where they stand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnZdoLeaving(ZDO zdo)
        {
            if (zdo == null) return;
            long playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
            if (playerId == 0L) return;
            foreach (RelicRecord r in Db.Store.relics)
            {
                if (r == null || r.holderId != playerId || (r.Place != RelicPlace.Carried && r.Place != RelicPlace.Equipped)) continue;
                r.Place = RelicPlace.Ground;
                Db.Dirty = true;
                Journal.Write("relic " + r.id + " dropped: " + playerId + " left.");
            }
        }

        // Keys already set when the server starts are not news.
        private void WatchKeys()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;
            foreach (string key in BossKeys)
                if (zones.GetGlobalKey(key) && _keysSeen.Add(key) && _keysRead) OnGlobalKey(key);
            _keysRead = true;
        }

        // A world key was set (a boss fell): it goes into the journal.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGlobalKey(string name)
        {
            if (!string.IsNullOrEmpty(name)) Journal.Write("world key " + name + " set.");
        }

        // --- what the clans may do ------------------------------------------

        // The live battle over this clan, if any: it locks the clan's membership.
        public ClanBattle RaidLocking(Clan clan)
        {
            return clan == null ? null : Db.Store.clanBattles.Find(b => b != null && b.Live && b.Involves(clan.id));
        }

        public bool HasPendingBattleSetup(string clanId)
        {
            return Db.Store.clanBattles.Exists(b => b != null && b.State == ClanBattleState.Pending && b.Involves(clanId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int MemberLimit(Clan clan)
        {
            return ModConfig.Int(ModConfig.MemberLimit, 10);
        }

        public string HolderOfGround(Vector3 pos)
        {
            string id = ClanWard.HolderAt(pos);
            return Db.ById(id) != null ? id : null;
        }

        // --- the inactivity rules ---------------------------------------------

        private void InactivityPass()
        {
            bool changed = false;
            lock (_clanMutationLock)
            {
                foreach (Clan clan in Db.Store.clans.ToList())
                {
                    if (clan.members.Count == 0) { changed |= CommitAbandonmentLocked(clan); continue; }
                    changed |= TryTransferInactiveLeadership(clan);
                    changed |= TryCompleteInactivityCleanup(clan);
                }
            }
            if (changed) { Db.SaveInactivityState(); PushNow(); }
            else Db.Save(false);
        }

        // A leader away too long hands the clan to the longest-standing officer, else member, who is not.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTransferInactiveLeadership(Clan clan)
        {
            if (clan == null) return false;
            long now = ClanDatabase.Now(), limit = ModConfig.Int(ModConfig.LeaderInactiveDays, 14) * Day;
            ClanMember leader = clan.Leader;
            if (leader == null || now - leader.lastActiveAt < limit) return false;
            ClanMember next = clan.members
                .Where(m => m != leader && now - m.lastActiveAt < limit)
                .OrderByDescending(m => m.rank).ThenBy(m => m.joinedAt).FirstOrDefault();
            if (next == null) return false;
            leader.Rank = ClanRank.Member;
            next.Rank = ClanRank.Leader;
            clan.leaderSince = now;
            Db.Dirty = true;
            Journal.Write("[" + clan.tag + "] leadership passed to " + next.name + " (leader inactive).");
            return true;
        }

        // Members away too long are marked; once the grace has passed, the marked are removed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCompleteInactivityCleanup(Clan clan)
        {
            if (clan == null) return false;
            long now = ClanDatabase.Now();
            if (clan.inactivityCleanupStartedAt == 0L)
            {
                long limit = ModConfig.Int(ModConfig.CleanupDays, 30) * Day;
                List<long> away = clan.members.Where(m => now - m.lastActiveAt >= limit).Select(m => m.playerId).ToList();
                if (away.Count == 0) return false;
                clan.inactivityCleanupStartedAt = now;
                clan.cleanupMemberIds = away;
                Db.Dirty = true;
                return false;
            }
            if (now - clan.inactivityCleanupStartedAt < ModConfig.Int(ModConfig.CleanupGraceDays, 7) * Day) return false;
            clan.members.RemoveAll(m => clan.cleanupMemberIds.Contains(m.playerId) && now - m.lastActiveAt >= Day);
            clan.inactivityCleanupStartedAt = 0L;
            clan.cleanupMemberIds.Clear();
            if (clan.members.Count > 0 && clan.Leader == null)
                clan.members.OrderByDescending(m => m.rank).ThenBy(m => m.joinedAt).First().Rank = ClanRank.Leader;
            Db.Dirty = true;
            Journal.Write("[" + clan.tag + "] inactive members removed.");
            return true;
        }

        // A clan left with no members is retired. Called under the mutation lock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CommitAbandonmentLocked(Clan clan)
        {
            if (clan == null || clan.members.Count > 0) return false;
            return Remove(clan, "retired (no members)");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DisbandClan(Clan clan)
        {
            return clan != null && Remove(clan, "disbanded");
        }

        private bool Remove(Clan clan, string why)
        {
            if (!Db.Store.clans.Remove(clan)) return false;
            foreach (Clan other in Db.Store.clans) Db.BreakAlliance(clan, other);
            Db.Dirty = true;
            Journal.Write("[" + clan.tag + "] " + why + ".");
            return true;
        }

        // --- commands -----------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCommand(long peer, CommandRequest req)
        {
            if (req == null) return;
            long player = PlayerOf(peer);
            if (player == 0L) player = TruePlayerOf(peer);
            if (player == 0L) player = req.playerId;
            string text;
            lock (_clanMutationLock) text = Run(player, (req.verb ?? "").Trim().ToLowerInvariant(), req.args ?? new List<string>());
            if (Db.Dirty) { Db.Save(false); PushNow(); }
            Rpc.SendText(peer, text);
        }

        private string Run(long player, string verb, List<string> args)
        {
            Clan own = Db.ByPlayer(player);
            ClanMember me = own != null ? own.Find(player) : null;
            string rest = string.Join(" ", args).Trim();
            switch (verb)
            {
                case "create":
                {
                    if (own != null) return "You are already in a clan.";
                    string tag = args.Count > 0 ? args[0] : "";
                    if (tag.Length < ModConfig.TagMin || tag.Length > ModConfig.TagMax) return "A tag has " + ModConfig.TagMin + " to " + ModConfig.TagMax + " letters.";
                    if (Db.ByTag(tag) != null) return "That tag is taken.";
                    int colour = 0, emblem = 0;
                    while (Db.PairOwner(colour, emblem, null) != null) { if (++emblem >= ClanEmblems.Count) { emblem = 0; colour++; } }
                    Clan c = Db.CreateClan(tag, string.Join(" ", args.Skip(1)), player, NameOf(player), colour, emblem);
                    Journal.Write("[" + c.tag + "] founded by " + player + ".");
                    return "Clan [" + c.tag + "] founded.";
                }
                case "invite":
                {
                    if (me == null || me.Rank < ClanRank.Officer) return "Only officers invite.";
                    string reason;
                    long target = FindOnlinePlayerId(rest, out reason);
                    if (target == 0L) return reason;
                    if (Db.ByPlayer(target) != null) return "They are in a clan.";
                    if (own.members.Count >= MemberLimit(own)) return "The clan is full.";
                    if (!own.invites.Contains(target)) own.invites.Add(target);
                    Db.Dirty = true;
                    return "Invited.";
                }
                case "join":
                {
                    if (own != null) return "You are already in a clan.";
                    Clan c = Db.ByTag(rest);
                    if (c == null || !c.invites.Contains(player)) return "No invitation from that clan.";
                    if (RaidLocking(c) != null) return "The clan is under raid.";
                    if (c.members.Count >= MemberLimit(c)) return "The clan is full.";
                    long now = ClanDatabase.Now();
                    c.members.Add(new ClanMember { playerId = player, name = NameOf(player), combatant = Db.IsCombatant(player), joinedAt = now, lastActiveAt = now });
                    foreach (Clan other in Db.Store.clans) other.invites.Remove(player);
                    Db.Dirty = true;
                    return "You joined [" + c.tag + "].";
                }
                case "leave":
                {
                    if (me == null) return "You are in no clan.";
                    if (RaidLocking(own) != null) return "The clan is under raid.";
                    own.members.Remove(me);
                    if (me.Rank == ClanRank.Leader && own.members.Count > 0)
                    {
                        own.members.OrderByDescending(m => m.rank).ThenBy(m => m.joinedAt).First().Rank = ClanRank.Leader;
                        own.leaderSince = ClanDatabase.Now();
                    }
                    if (own.members.Count == 0) CommitAbandonmentLocked(own);
                    Db.Dirty = true;
                    return "You left [" + own.tag + "].";
                }
                case "kick":
                case "promote":
                case "demote":
                {
                    long byId;
                    long.TryParse(rest, out byId);
                    ClanMember target = own != null ? own.members.Find(m => string.Equals(m.name, rest, StringComparison.OrdinalIgnoreCase) || (byId != 0L && m.playerId == byId)) : null;
                    if (me == null || target == null || target == me) return "No such member.";
                    if (verb == "kick")
                    {
                        if (me.Rank < ClanRank.Officer || target.Rank >= me.Rank) return "You cannot kick them.";
                        own.members.Remove(target);
                    }
                    else if (me.Rank != ClanRank.Leader) return "Only the leader changes ranks.";
                    else if (verb == "promote")
                    {
                        if (target.Rank == ClanRank.Officer) { me.Rank = ClanRank.Officer; target.Rank = ClanRank.Leader; own.leaderSince = ClanDatabase.Now(); }
                        else target.Rank = ClanRank.Officer;
                    }
                    else target.Rank = ClanRank.Member;
                    Db.Dirty = true;
                    return "Done.";
                }
                case "disband":
                    if (me == null || me.Rank != ClanRank.Leader) return "Only the leader disbands.";
                    return DisbandClan(own) ? "Clan disbanded." : "The clan could not be disbanded.";
                case "ally":
                {
                    Clan other = Db.ByTag(rest);
                    if (me == null || me.Rank < ClanRank.Officer || other == null || other == own) return "No such clan.";
                    if (own.allyProposals.Contains(other.id))
                    {
                        own.allyProposals.Remove(other.id);
                        own.allies.Add(other.id);
                        other.allies.Add(own.id);
                        Db.Dirty = true;
                        return "Allied with [" + other.tag + "].";
                    }
                    if (!other.allyProposals.Contains(own.id)) other.allyProposals.Add(own.id);
                    Db.Dirty = true;
                    return "Alliance proposed to [" + other.tag + "].";
                }
                case "colour":
                case "emblem":
                {
                    int n;
                    if (me == null || me.Rank < ClanRank.Officer || !int.TryParse(rest, out n) || n < 0) return "Usage: " + verb + " NUMBER";
                    int colour = verb == "colour" ? n : own.colour, emblem = verb == "emblem" ? n : own.emblem;
                    if (emblem >= ClanEmblems.Count || Db.PairOwner(colour, emblem, own.id) != null) return "That look is taken.";
                    own.colour = colour;
                    own.emblem = emblem;
                    Db.Dirty = true;
                    return "Done.";
                }
                default:
                    return "Unknown clan command: " + verb;
            }
        }

        private string NameOf(long playerId)
        {
            ZDO zdo;
            return _online.TryGetValue(playerId, out zdo) || OnlinePlayers().TryGetValue(playerId, out zdo) ? zdo.GetString(ZDOVars.s_playerName, "") : "";
        }

        // --- to the clients -------------------------------------------------------

        // Sends every clan as clients see it.
        public void PushNow()
        {
            var pkg = new ZPackage();
            List<Clan> clans = Db.Store.clans;
            pkg.Write(clans.Count);
            foreach (Clan c in clans)
            {
                new SyncClan
                {
                    id = c.id, tag = c.tag, name = c.name, warbound = c.warbound, raided = RaidLocking(c) != null,
                    memberLimit = MemberLimit(c),
                    members = c.members.Select(m => new SyncMember { playerId = m.playerId, name = m.name, rank = m.rank }).ToList(),
                    allies = new List<string>(c.allies),
                    posts = new List<TradePost>(c.posts),
                }.Write(pkg);
            }
            Rpc.SendSync(pkg);
        }
    }

    // The server's journal of clan events, kept beside the clan file.
    public class ClanJournal
    {
        private readonly string _path;

        internal ClanJournal(string path)
        {
            _path = path;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Ready = true;
            }
            catch (Exception) { Ready = false; }
        }

        public bool Ready { get; private set; }

        internal void Write(string line)
        {
            if (!Ready) return;
            try { File.AppendAllText(_path, DateTime.UtcNow.ToString("u") + " " + line + Environment.NewLine); }
            catch (Exception) { Ready = false; }
        }
    }

    // Set while the clan file is being written.
    public static class WorldSaveContext
    {
        private static int _depth;

        public static bool Blocked => _depth > 0;

        internal static void Enter() { _depth++; }
        internal static void Exit() { if (_depth > 0) _depth--; }
    }

    // The player list each client sees follows the clans; it is sent again when memberships change.
    public static class PlayerListFilter
    {
        public static void Resend()
        {
            ClanServer.Instance?.PushNow();
        }
    }
}
