/*
 * Keeps one ClanWars clan per race group on the server and keeps mortal players in the clan of
 * their race. Reconcile, run from the inactivity cleanup hook, makes sure the clans exist. It then
 * settles players whose cure has completed through SettleCured and places the other mortals
 * through PlaceMortals. Finally it strips cleanup state from each race clan, promotes a leader and
 * rewrites the clan's invites. JoinAfterCure joins a freshly cured mortal at once, and
 * AllowCommand screens clan commands against the cross-race rules, with LeaveLastMember handling
 * the last member leaving a race clan. The static sets and the pending notice map persist across
 * calls until Reset clears them, and DeliverNotices later sends queued texts to players who are
 * online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ClanWars;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Server;
using BepInEx.Configuration;
using HarmonyLib;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Game.Rov;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.RaceClans
{
    /// <summary>
    /// P-VAMP-24 D: the race clans, server side. There is one ClanWars clan per race
    /// group, named and tagged from config, created as needed (Peaceful unless
    /// configured otherwise) and kept out of the inactivity cleanup. Mortals are
    /// placed in the clan of their race; for a cured vampire the race clan
    /// membership and the ClanWars combatant flag are settled once the cure is
    /// complete (<see cref="ZaltaVel.Logic.RaceClans24.CureSettled"/>).
    /// </summary>
    internal static class RaceClansServer
    {
        /// <summary>
        /// The founder id EnsureClan passes to CreateClan. EnsureClan then removes any member
        /// carrying this id, so a race clan is created with no members.
        /// </summary>
        private const long SentinelFounder = -1L;

        /// <summary>
        /// Keys of log lines LogOnce has already written. Removing a key lets the same line be
        /// written again, which the join and leave paths do once their waiting condition has
        /// passed.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Notice texts per player id waiting for DeliverNotices. Queue keeps each text at most
        /// once per player, and an entry stays until that player is seen online.
        /// </summary>
        private static readonly Dictionary<long, List<string>> Pending = new Dictionary<long, List<string>>();
        /// <summary>
        /// "playerId:lifeId" keys for which the drop-the-relic notice has been queued, so a player
        /// who keeps carrying a relic gets that notice once per life rather than on every
        /// reconcile.
        /// </summary>
        private static readonly HashSet<string> RelicWaiting = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set by HealthOnce on its first call, so the health report is written once until Reset.
        /// </summary>
        private static bool _healthDone;

        /// <summary>
        /// Clears all per-run state. Afterwards the health report runs again, remembered log lines
        /// may repeat and notices not yet delivered are dropped.
        /// </summary>
        internal static void Reset()
        {
            LoggedOnce.Clear();
            Pending.Clear();
            RelicWaiting.Clear();
            _healthDone = false;
        }

        /// <summary>True while race clans are filled: [RaceClans] Enabled and
        /// Races of Valheim installed.</summary>
        internal static bool Active
        {
            get
            {
                // A missing config entry counts as enabled, so the clans are off only when the
                // race mod is absent or the option is set to false.
                return (VgConfig24D.RaceClansEnabled?.Value ?? true)
                    && RovInterop.Installed;
            }
        }

        /// <summary>
        /// Maps a ClanWars clan id back to its race key by scanning the register's stored race clan
        /// ids. It returns null for an empty id, a missing register or a clan that is not a race
        /// clan. If two keys hold the same id, the first one enumerated wins.
        /// </summary>
        internal static string RaceClanKeyOf(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            var dv = VgServer.RegisterForModules?.Data;
            if (dv?.RaceClanIds == null) return null;
            foreach (var kv in dv.RaceClanIds)
            {
                if (kv.Value == clanId) return kv.Key;
            }
            return null;
        }

        internal static bool IsRaceClanId(string clanId)
        {
            return RaceClanKeyOf(clanId) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsRaceClan(Clan clan)
        {
            // A null clan counts as not a race clan, so callers can pass the result of ByPlayer
            // directly.
            return clan != null && IsRaceClanId(clan.id);
        }

        // ----------------------------------------------------------------- groups

        private static string GroupOfPlayer(long playerId)
        {
            var rec = VgServer.RegisterForModules?.Get(playerId);
            // A player with no record gives a null race, and GroupOf decides which group that maps
            // to.
            return RaceClans24.GroupOf(rec?.Race);
        }

        /// <summary>The race groups represented in a clan's members (its race clan
        /// keys, or the group of each member's stored race for another clan).</summary>
        private static List<string> GroupsOf(Clan clan)
        {
            // For a race clan, its key alone stands for the clan, even when the clan has no
            // members. For any other clan one entry is added per member, so duplicate groups are
            // kept and an empty clan yields an empty list.
            var groups = new List<string>();
            // A null clan (a player in no clan) gives an empty list rather than null.
            if (clan == null) return groups;
            var key = RaceClanKeyOf(clan.id);
            if (key != null)
            {
                groups.Add(key);
                return groups;
            }
            foreach (var m in clan.members) groups.Add(GroupOfPlayer(m.playerId));
            return groups;
        }

        // ------------------------------------------------------------- user handling

        private static bool LogOnce(string key, string line)
        {
            // HashSet.Add returns false when the key is already present, so a repeated key writes
            // nothing and returns false.
            if (!LoggedOnce.Add(key)) return false;
            Log(line);
            return true;
        }

        private static void Log(string line)
        {
            Plugin.Log.LogInfo("Race clans: " + line);
            // The module log is best-effort: any exception from it is swallowed, so logging cannot
            // break a reconcile.
            try { VgServer.LogForModules("race_clan " + line); } catch { }
        }

        private static void Queue(long playerId, string text)
        {
            // Player id zero and empty text are ignored; zero is what the command hook uses for a
            // player it could not resolve.
            if (playerId == 0 || string.IsNullOrEmpty(text)) return;
            List<string> list;
            if (!Pending.TryGetValue(playerId, out list)) Pending[playerId] = list = new List<string>();
            // Duplicate texts for the same player are dropped, so a condition that is re-checked
            // on every reconcile queues only one notice.
            if (!list.Contains(text)) list.Add(text);
        }

        internal static void DeliverNotices()
        {
            if (Pending.Count == 0) return;
            try
            {
                // ToList snapshots the online list first. Each player's queue is removed before
                // its texts are sent, and an exception from any send ends the whole pass; players
                // not reached yet stay queued for the next call.
                foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules().ToList())
                {
                    List<string> msgs;
                    if (!Pending.TryGetValue(o.PlayerId, out msgs)) continue;
                    Pending.Remove(o.PlayerId);
                    foreach (string text in msgs)
                        VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(text));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Race clans: message failed: " + e.Message);
            }
        }

        // =========================================================== reconcile

        /// <summary>Inactivity cleanup hook: the race clans created when active,
        /// cured mortals settled, mortals placed, then every race clan kept out of
        /// the inactivity cleanup, given a leader when it has none and its invites
        /// taken from the allow list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Reconcile(GenerationRegister reg, object clanServer, long now,
            ref bool changed, ref bool regChanged, ref bool saveNow)
        {
            // If the object is not a ClanServer, or the register is missing, the hook does
            // nothing.
            var server = clanServer as ClanServer;
            if (server == null || reg == null) return;
            var db = server.Db;
            // Active is read once so that every step in this pass sees the same value.
            bool active = Active;
            HealthOnce();

            var clans = new Dictionary<string, Clan>(StringComparer.Ordinal);
            foreach (string key in RaceClans24.ClanKeys)
            {
                // When active, each race key's clan is found or created. When inactive, only clans
                // already stored are looked up and none is made, so settling and cleanup
                // protection still cover clans made earlier.
                Clan c = active ? EnsureClan(reg, db, key, ref regChanged, ref changed)
                    : (reg.Data.RaceClanIds.TryGetValue(key, out string id) ? db.ById(id) : null);
                if (c != null) clans[key] = c;
            }

            // SettleCured runs first because PlaceMortals skips any player whose cured life is not
            // settled yet; a player settled here can be placed later in the same pass.
            SettleCured(reg, server, clans, active, now, ref changed, ref regChanged, ref saveNow);
            if (active) PlaceMortals(reg, server, clans, now, ref changed, ref regChanged, ref saveNow);

            // A race clan is kept out of the inactivity cleanup and always has a
            // leader: the oldest officer, else the oldest member, is raised.
            foreach (var kv in clans)
            {
                Clan clan = kv.Value;
                // Any started cleanup or listed cleanup members are wiped on every pass, which
                // keeps a race clan from ever completing the inactivity cleanup.
                if (clan.inactivityCleanupStartedAt != 0 || clan.cleanupMemberIds.Count > 0)
                {
                    clan.inactivityCleanupStartedAt = 0;
                    clan.cleanupMemberIds.Clear();
                    changed = true;
                }
                // LeaderToPromote gets each member's id, rank and join time. A result of 0 means
                // nothing to do; otherwise the chosen member is raised to Leader and leaderSince
                // is set to now.
                long leader = RaceClans24.LeaderToPromote(clan.members.Select(m =>
                    new ClanMemberInfo(m.playerId, m.rank, m.joinedAt)).ToList());
                if (leader != 0)
                {
                    // If the returned id is not in the member list, Find gives null and the clan
                    // stays unchanged.
                    ClanMember m = clan.Find(leader);
                    if (m != null)
                    {
                        m.Rank = ClanRank.Leader;
                        clan.leaderSince = now;
                        changed = true;
                        Log(String.Format("[{0}] had no leader; {1} ({2}) leads it now (oldest officer, else oldest member).",
                            clan.tag, m.name, m.playerId));
                    }
                }

                // The allow list (P-VAMP-24 D28): the invites are recomputed from the
                // register and stored only when they change.
                string key = kv.Key;
                // Invites gets the race key, the current invites, every player record, a test for
                // being in any clan and an open-to-own-race flag. That flag is forced false
                // whenever race clans are inactive, whatever OpenToOwnRace says.
                List<long> target = RaceClans24.Invites(key, clan.invites,
                    reg.Data.Players.Values,
                    id => db.ByPlayer(id) != null,
                    active && (VgConfig24D.OpenToOwnRace?.Value ?? true));
                // SequenceEqual also compares order, so a list with the same ids in a different
                // order is rewritten too and counts as a change.
                if (!target.SequenceEqual(clan.invites))
                {
                    clan.invites.Clear();
                    clan.invites.AddRange(target);
                    changed = true;
                }
            }
        }

        // ----------------------------------------------- health report

        /// <summary>Once per server start: reports to the health report when the
        /// race clans are off, when a patched ClanWars method is missing and when
        /// [Races] AllowedRaces names unknown races or none at all.</summary>
        private static void HealthOnce()
        {
            // The flag is set before the checks, so a failure inside them is not retried on every
            // pass.
            if (_healthDone) return;
            _healthDone = true;
            try
            {
                // A missing race mod is reported ahead of the disabled option, so only one of the
                // two messages appears.
                if (!RovInterop.Installed)
                    HealthHooks.Report("partner", "Races of Valheim not installed on the server: "
                        + "race clans are off (no race clans created or filled; everyone counts as Human for "
                        + "the cross-race invite/join check) (P-VAMP-24 D).");
                else if (!(VgConfig24D.RaceClansEnabled?.Value ?? true))
                    HealthHooks.Report("feature", "[RaceClans] Enabled = false: race clans are not "
                        + "created or filled; the cross-race invite/join check stays on (P-VAMP-24 D).");
                // Each entry pairs a ClanServer method name with the rule that depends on it. Any
                // name SectClanPatchUtil.Present cannot find is reported as that rule being off.
                var patches = new[] {
                    new[] { "HandleCommand", "the cross-race invite/join check and the race clan disband/look/leave rules" },
                    new[] { "DisbandClan", "the race clans' no-disband backstop" },
                    new[] { "CommitAbandonmentLocked", "the race clans' no-retirement rule" },
                    new[] { "TryCompleteInactivityCleanup", "the race clans' no-cleanup backstop" },
                    new[] { "MemberLimit", "the race clans' member limit ([RaceClans] MemberLimit)" } };
                foreach (var p in patches)
                    if (!SectClanPatchUtil.Present("ClanWars.Server.ClanServer", p[0]))
                        HealthHooks.Report("partner", "ClanWars: ClanServer."
                            + p[0] + " not found (ClanWars update?): "
                            + p[1] + " is off (P-VAMP-24 D).");
                var ignored = new List<string>();
                // ParseAllowed returns the accepted races and fills ignored with unrecognised
                // names. The two reports are independent, so a value naming only unknown races
                // produces both.
                List<string> kept = RaceClans24.ParseAllowed(VgConfig24D.AllowedRaces?.Value, ignored);
                if (ignored.Count > 0)
                    HealthHooks.Report("config", "[Races] AllowedRaces: unknown race(s) ignored: "
                        + String.Join(", ", ignored.ToArray()) + " (P-VAMP-24 D2).");
                if (kept.Count == 0)
                    HealthHooks.Report("config", "[Races] AllowedRaces names no race: vg race can "
                        + "only set none (P-VAMP-24 D2).");
            }
            catch (Exception e)
            {
                // A failure is only logged; _healthDone stays set, so the check does not repeat
                // until Reset.
                Plugin.Log.LogWarning("Race clans: health check failed: " + e.Message);
            }
        }

        /// <summary>The join a mortal gets when their bite is cured (VampireServer's
        /// OnCure, right after the mortal record is written): a cured mortal in no
        /// clan is added to the race clan of their race when it exists and has room
        /// (P-VAMP-24 A2).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void JoinAfterCure(object clanServer, long playerId, long now,
            ref bool changed, ref bool saveNow)
        {
            var server = clanServer as ClanServer;
            PlayerRecord rec = VgServer.RegisterForModules?.Get(playerId);
            // Nothing happens when the server or record is missing, the player is still a vampire
            // or race clans are inactive.
            if (server == null || rec == null || rec.IsVampire || !Active) return;
            // A player already in any clan is not moved by this path.
            if (server.Db.ByPlayer(playerId) != null) return;
            string key = RaceClans24.ClanKeyOf(rec.Race);
            // A null key, or a race IsKnown rejects, leaves no clan to join.
            if (key == null || !RaceClans24.IsKnown(rec.Race)) return;
            // Only an existing clan is used, because this path never creates one. A clan missing
            // at cure time is left to the next Reconcile.
            Clan clan = VgServer.RegisterForModules.Data.RaceClanIds.TryGetValue(key, out string id)
                ? server.Db.ById(id) : null;
            // Join still applies its own raid and member-limit checks. Its result is not used
            // here; any join shows up through the changed and saveNow flags.
            if (clan != null) Join(server, clan, rec, now, ref changed, ref saveNow);
        }

        /// <summary>
        /// Returns the race clan for a key, creating it when the stored id is empty or no longer
        /// found in ClanWars. It returns null, logging once per key, when no tag or no
        /// colour/emblem pair is free.
        /// </summary>
        private static Clan EnsureClan(GenerationRegister reg, ClanDatabase db, string key,
            ref bool regChanged, ref bool changed)
        {
            reg.Data.RaceClanIds.TryGetValue(key, out string storedId);
            // An empty stored id means the clan was never created. A stored id that ById cannot
            // find means the clan is gone and is recreated, and the final log line tells the two
            // cases apart.
            Clan c = string.IsNullOrEmpty(storedId) ? null : db.ById(storedId);
            if (c != null) return c;
            // The configured name and tag are sanitised, with the race's defaults as fallback. The
            // tag is also held to ClanWars' minimum and maximum tag length.
            string name = VampireClanRules.SanitiseName(VgConfig24D.ClanName(key), RaceClans24.DefaultName(key));
            string baseTag = VampireClanRules.SanitiseTag(VgConfig24D.ClanTag(key), RaceClans24.DefaultTag(key),
                ClanWars.ModConfig.TagMin, ClanWars.ModConfig.TagMax);
            // PickTag tests each candidate against the tags already in use; null means the base
            // tag and every variant it tried were taken.
            string tag = VampireClanRules.PickTag(baseTag, ClanWars.ModConfig.TagMax, t => db.ByTag(t) != null);
            if (tag == null)
            {
                LogOnce("notag:" + key, "no free tag for the " + key + " race clan (tried " + baseTag
                    + " and numbered variants); not created.");
                return null;
            }
            if (tag != baseTag) Log("tag " + baseTag + " is taken; the " + key + " race clan uses " + tag + ".");
            // PickLook starts from the race's preferred colour and emblem and searches with 15 and
            // ClanEmblems.Count as bounds for a pair that PairOwner reports as unowned. If none is
            // free, the clan is not created.
            if (!VampireClanRules.PickLook(RaceClans24.PreferredColour(key), RaceClans24.PreferredEmblem(key),
                    15, ClanEmblems.Count,
                    (col, emb) => db.PairOwner(col, emb, null) != null,
                    out int colour, out int emblem))
            {
                LogOnce("nolook:" + key, "no free colour/emblem pair for the " + key + " race clan; not created.");
                return null;
            }
            c = db.CreateClan(tag, name, SentinelFounder, "", colour, emblem);
            // Removes any member entry made for the founder id, so the new clan holds no members
            // until Join adds real players.
            c.members.RemoveAll(m => m.playerId == SentinelFounder);
            // Only a missing or true StartPeaceful clears warbound; when it is false, whatever
            // CreateClan set stays.
            if (VgConfig24D.StartPeaceful?.Value ?? true) c.warbound = false;
            c.invites.Clear();              // invites come from the allow list in Reconcile
            // regChanged tells the caller the register holds a new key-to-clan link to save, and
            // changed does the same for ClanWars data.
            reg.Data.RaceClanIds[key] = c.id;
            regChanged = true;
            changed = true;
            Log((string.IsNullOrEmpty(storedId)
                ? string.Format("created the {0} race clan [{1}] {2} (id {3}, colour {4}, emblem {5}, {6}).",
                    key, c.tag, c.name, c.id, colour, emblem, c.warbound ? "Warbound" : "Peaceful")
                : "the " + key + " race clan " + storedId + " is missing from ClanWars; recreated as [" + c.tag + "] (id " + c.id + ")."));
            return c;
        }

        /// <summary>For every remembered mortal whose cure has completed: in a race
        /// clan once their current race is an allowed race's group, and the
        /// combatant flag cleared (peaceful) once they are no longer a vampire.</summary>
        private static void SettleCured(GenerationRegister reg, ClanServer server,
            Dictionary<string, Clan> clans, bool active, long now,
            ref bool changed, ref bool regChanged, ref bool saveNow)
        {
            ClanDatabase db = server.Db;
            // The life -> vampire-clan-value map is built on the first cured mortal
            // only (most ticks have none).
            Dictionary<long, ArchivedLife> byLife = null;
            // Iterates a snapshot of the player records while clans and records are changed inside
            // the loop.
            foreach (PlayerRecord rec in reg.Data.Players.Values.ToList())
            {
                if (rec == null || rec.IsVampire) continue;          // still a vampire
                if (rec.LastLifeId == 0 || rec.PeacefulLifeId == rec.LastLifeId) continue; // unbitten, or already settled
                long playerId = rec.PlayerId;
                // A player still in a vampire clan is settled only once the clan side is settled too.
                Clan inNow = db.ByPlayer(playerId);
                if (inNow != null && SectClansServer.IsVampireClanId(inNow.id)) continue;
                if (byLife == null)
                {
                    byLife = new Dictionary<long, ArchivedLife>();
                    // If two archive entries share a LifeId, the later one replaces the earlier.
                    foreach (ArchivedLife left in reg.Data.Archive)
                        if (left != null) byLife[left.LifeId] = left;
                }
                // The result, vampireClan, combines with the combatant and relic checks below to
                // decide what happens to the ClanWars combatant flag.
                bool vampireClan = RaceClans24.InVampireClanSincePeaceful(byLife, playerId,
                    rec.LastLifeId, rec.PeacefulLifeId);
                // Key for this player's current life, shared by RelicWaiting and the relic log
                // key, so both reset once the life settles or changes.
                string relicSeen = playerId + ":" + rec.LastLifeId;
                bool joined = false;

                string key = RaceClans24.ClanKeyOf(rec.Race);
                Clan target = key != null && clans.TryGetValue(key, out Clan t) ? t : null;
                // A known race with no race clan on this server never gets a clan:
                // settleable once the flag has had its turn.
                bool canBePlaced = active && (target != null || !RaceClans24.IsKnown(rec.Race));

                Clan own = db.ByPlayer(playerId);
                string ownKey = own != null ? RaceClanKeyOf(own.id) : null;
                // Placement gets false for the first argument and true for the last here, where
                // PlaceMortals passes false. Only Join and Move lead to action in this method;
                // other results leave membership alone.
                RacePlacement p = RaceClans24.Placement(false, rec.Race, rec.RaceClanPlacedFor,
                    own != null, ownKey, true);
                if (active && target != null && (p == RacePlacement.Join || p == RacePlacement.Move))
                {
                    // A Move first leaves the current clan. If LeaveClan refuses, Join still runs
                    // but fails because the player is still in a clan, so nothing moves this pass.
                    if (p == RacePlacement.Move && own != null)
                        LeaveClan(server, own, playerId, now, ref changed, ref saveNow);
                    joined = Join(server, target, rec, now, ref changed, ref saveNow);
                }

                // A null combatant list counts as not a combatant.
                bool vampireInClan = db.Store.combatants != null && db.IsCombatant(playerId);
                // Relics are checked only for combatants; HoldsRelic is given each relic's holder
                // id and place.
                bool carriesRelic = vampireInClan && db.Store.relics != null
                    && db.Store.relics.Any(r => r != null && VampireClanRules.HoldsRelic(r.holderId, (int)r.Place, playerId));
                // CureCombatant returns DeferRelic, Clear or a result that needs no action on the
                // flag.
                CombatantClear todo = RaceClans24.CureCombatant(vampireInClan, vampireClan, carriesRelic);
                if (todo == CombatantClear.DeferRelic)
                {
                    // RelicWaiting limits the drop-relic notice to one per life, and LogOnce does
                    // the same for the log line.
                    if (RelicWaiting.Add(relicSeen)) Queue(playerId, "$vg_msg_sectclan_drop_relic");
                    LogOnce("relic:" + relicSeen, string.Format("{0} ({1}) is no longer a vampire but carries a ClanWars relic; they stay a combatant until they no longer hold it.", rec.Name, playerId));
                }
                else if (todo == CombatantClear.Clear)
                {
                    // The flag is cleared in both places it is kept: the store's combatant list
                    // and every member entry for this id in any clan. saveNow asks for an
                    // immediate save.
                    db.Store.combatants.RemoveAll(x => x == playerId);
                    foreach (Clan c in db.Store.clans)
                    {
                        ClanMember m = c.Find(playerId);
                        if (m != null) m.combatant = false;
                    }
                    changed = true;
                    saveNow = true;
                    Log(string.Format("{0} ({1}) is no longer a vampire; ClanWars combatant flag cleared (peaceful).", rec.Name, playerId));
                }
                else RelicWaiting.Remove(relicSeen);

                // Membership is read again, after a possible join or move above.
                bool nowInClan = db.ByPlayer(playerId) != null;
                // CureSettled decides from membership, placeability and the combatant outcome.
                // Until it agrees, this player is revisited on every reconcile.
                if (RaceClans24.CureSettled(nowInClan, canBePlaced, todo))
                {
                    // Making PeacefulLifeId equal LastLifeId is what makes both this method and
                    // PlaceMortals treat the life as settled.
                    rec.PeacefulLifeId = rec.LastLifeId;
                    // RaceClanPlacedFor is stored only when the player is in a clan; otherwise it
                    // is left for PlaceMortals, through Placement.
                    if (nowInClan || joined) rec.RaceClanPlacedFor = RaceClans24.GroupOf(rec.Race);
                    regChanged = true;
                    // Relic tracking for this life is cleared, so a later life starts fresh.
                    RelicWaiting.Remove(relicSeen);
                    LoggedOnce.Remove("relic:" + relicSeen);
                    Clan after = db.ByPlayer(playerId);
                    Queue(playerId, joined || (after != null && IsRaceClan(after))
                        ? "$vg_msg_raceclan_cured"
                        : "$vg_msg_raceclan_cured");
                    Log(string.Format("{0} ({1}) cure settled: ", rec.Name, playerId)
                        + (after != null ? "in [" + after.tag + "]" : "in no ClanWars clan (no race clan for them)") + ".");
                }
            }
        }

        /// <summary>Mortals that are in no vampire clan are marked as placed, added
        /// to the race clan of their race, or moved into it from another clan
        /// (P-VAMP-24 A4).</summary>
        private static void PlaceMortals(GenerationRegister reg, ClanServer server,
            Dictionary<string, Clan> clans, long now,
            ref bool changed, ref bool regChanged, ref bool saveNow)
        {
            ClanDatabase db = server.Db;
            foreach (PlayerRecord rec in reg.Data.Players.Values.ToList())
            {
                if (rec == null || rec.IsVampire) continue;
                if (rec.LastLifeId != 0 && rec.PeacefulLifeId != rec.LastLifeId) continue; // cured life not settled: SettleCured's
                // Players for whom VgServer.Spawn60Pending is true are skipped this pass and
                // picked up on a later one.
                if (VgServer.Spawn60Pending(rec.PlayerId)) continue;
                long playerId = rec.PlayerId;
                Clan own = db.ByPlayer(playerId);
                // Members of a vampire clan or a retired sect clan are left to those clans' rules.
                if (own != null && (SectClansServer.IsVampireClanId(own.id)
                    || SectClansServer.IsRetiredSectClanId(own.id))) continue;

                string ownKey = own != null ? RaceClanKeyOf(own.id) : null;
                // Placement gets the race, the group last placed for, whether the player has a
                // clan and that clan's race key. MarkPlaced, Join and Move are acted on; any other
                // result does nothing.
                RacePlacement p = RaceClans24.Placement(false, rec.Race, rec.RaceClanPlacedFor,
                    own != null, ownKey, false);
                string group = RaceClans24.GroupOf(rec.Race);
                string joinKey = RaceClans24.ClanKeyOf(rec.Race);
                Clan target = joinKey != null && clans.TryGetValue(joinKey, out Clan t) ? t : null;
                switch (p)
                {
                    case RacePlacement.MarkPlaced:
                        // MarkPlaced records the group without moving the player.
                        rec.RaceClanPlacedFor = group;
                        regChanged = true;
                        if (own != null)
                            Log(string.Format("{0} ({1}) stays in [{2}] ({3}; first time seen or race changed while in their race clan).", 
                                rec.Name, playerId, own.tag, group));
                        break;
                    case RacePlacement.Join:
                        // A failed join (no clan, a raid or a full clan) leaves RaceClanPlacedFor
                        // unchanged, so the join is tried again next pass.
                        if (target != null && Join(server, target, rec, now, ref changed, ref saveNow))
                        {
                            rec.RaceClanPlacedFor = group;
                            regChanged = true;
                            Queue(playerId, VgLang.T("$vg_msg_raceclan_joined", target.tag));
                        }
                        break;
                    case RacePlacement.Move:
                        // The checks short-circuit: the player leaves only when a target exists,
                        // and joins only after LeaveClan has succeeded.
                        if (target != null && own != null
                            && LeaveClan(server, own, playerId, now, ref changed, ref saveNow)
                            && Join(server, target, rec, now, ref changed, ref saveNow))
                        {
                            rec.RaceClanPlacedFor = group;
                            regChanged = true;
                            // own still refers to the clan just left, so its tag is available for
                            // the notice.
                            Queue(playerId, VgLang.T("$vg_msg_raceclan_moved", own.tag, target.tag));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a mortal who is in no clan to the given clan as a plain Member. It returns false
        /// without changes for a vampire, a player already in any clan, a clan held by a raid lock
        /// or a clan at its member limit.
        /// </summary>
        private static bool Join(ClanServer server, Clan clan, PlayerRecord rec,
            long now, ref bool changed, ref bool saveNow)
        {
            ClanDatabase db = server.Db;
            long playerId = rec.PlayerId;
            if (rec.IsVampire || db.ByPlayer(playerId) != null) return false;
            if (server.RaidLocking(clan) != null)
            {
                LogOnce("joinraid:" + clan.id + ":" + playerId, string.Format("{0} ({1}) waits to join [{2}] (a raid is under way).", rec.Name, playerId, clan.tag));
                return false;
            }
            // The configured limit, 0 when unset, is turned into the effective one by
            // EffectiveMemberLimit before HasRoom compares it with the current count.
            int limit = VampireClanRules.EffectiveMemberLimit(VgConfig24D.RaceClanMemberLimit?.Value ?? 0);
            if (!VampireClanRules.HasRoom(clan.members.Count, limit))
            {
                LogOnce("full:" + clan.id + ":" + playerId, string.Format("[{0}] is full ([RaceClans] MemberLimit); {1} ({2}) is not added.", clan.tag, rec.Name, playerId));
                return false;
            }
            // Clears the raid-wait log key, so a later raid wait is logged again.
            LoggedOnce.Remove("joinraid:" + clan.id + ":" + playerId);
            // The new member keeps any ClanWars combatant flag they already have; joinedAt and
            // lastActiveAt both start at now.
            clan.members.Add(new ClanMember { playerId = playerId, name = rec.Name ?? "", rank = (int)ClanRank.Member,
                combatant = db.IsCombatant(playerId), joinedAt = now, lastActiveAt = now });
            // Math.Max keeps the clan's last-activity time from moving backwards.
            clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, now);
            // Open invites to this player are withdrawn from every clan once they are placed.
            foreach (Clan other in db.Store.clans) other.invites.Remove(playerId);
            changed = true;
            saveNow = true;
            Log(string.Format("added {0} ({1}) to race clan [{2}] (race {3}).", rec.Name, playerId, clan.tag, RaceClans24.ShowStored(rec.Race)));
            return true;
        }

        /// <summary>Takes a player out of a clan for the move into their race clan.
        /// Returns false (the move waits) while a raid, a battle setup, a clan battle
        /// or an inactivity cleanup holds the clan. A leader first hands the clan to
        /// the successor named by <see cref="VampireClanRules.Successor"/>; the last
        /// member leaves the clan empty.</summary>
        private static bool LeaveClan(ClanServer server, Clan clan, long playerId,
            long now, ref bool changed, ref bool saveNow)
        {
            ClanMember m = clan.Find(playerId);
            // A player not in the clan counts as already gone, so the move can go on.
            if (m == null) return true;
            HumanClanExit exit = VampireClanRules.HumanClanExitFor(clan.members.Count,
                ((ClanRank)m.Rank) == ClanRank.Leader);
            // A pending battle blocks the leave only if this player fights in it; a live battle
            // blocks it if it involves this clan.
            bool clanBattlePending = server.Db.Store.clanBattles.Any(
                b => b.State == ClanBattleState.Pending && b.FighterOf(playerId) != null);
            bool clanBattleLive = server.Db.Store.clanBattles.Any(b => b.Live && b.Involves(clan.id));
            if (!VampireClanRules.MayLeaveHumanClanNow(exit,
                    server.RaidLocking(clan) != null,
                    server.HasPendingBattleSetup(clan.id),
                    clanBattlePending, clan.inactivityCleanupStartedAt > 0, clanBattleLive))
            {
                // Logged once per clan and player until the leave succeeds and the key is removed.
                LogOnce("defer:" + clan.id + ":" + playerId, string.Format("{0} stays in [{1}] for now (raid, battle setup, clan battle or cleanup); moved to the race clan later.", playerId, clan.tag));
                return false;
            }
            LoggedOnce.Remove("defer:" + clan.id + ":" + playerId);
            if (exit == HumanClanExit.HandOverThenLeave)
            {
                var players = clan.members.Select(x => new ClanMemberInfo(x.playerId, x.rank, x.joinedAt)).ToList();
                // If Find cannot locate the successor id, no one is promoted and the leader still
                // leaves.
                long successor = VampireClanRules.Successor(players, playerId);
                ClanMember next = clan.Find(successor);
                if (next != null)
                {
                    next.Rank = ClanRank.Leader;
                    clan.leaderSince = now;
                    Log(String.Format("[{0}] leadership passed to {1} ({2}) because the leader moved to their race clan.", clan.tag, next.name, next.playerId));
                }
            }
            clan.members.Remove(m);
            if (exit == HumanClanExit.LeaveEmpty)
            {
                // LastMemberActiveAfterEmptying sets the activity time the empty clan keeps.
                clan.lastMemberActiveAt = VampireClanRules.LastMemberActiveAfterEmptying(clan.lastMemberActiveAt, now);
                // Invites are cleared only for a clan that is not a race clan; a race clan's
                // invites are rewritten by Reconcile.
                if (!IsRaceClan(clan))
                {
                    clan.invites.Clear();
                }
                Log(String.Format("{0} left [{1}] as its only member; the clan stays with no members",
                    playerId, clan.tag) + (IsRaceClan(clan) ? " (a race clan is never retired)." : " until ClanWars retires it."));
            }
            else
            {
                Log(String.Format("{0} left [{1}] for their race clan.", playerId, clan.tag));
            }
            changed = true;
            saveNow = true;
            return true;
        }

        // ============================================================ /c hook

        /// <summary>ClanWars.Server.ClanServer.HandleCommand hook (P-VAMP-24 D): the
        /// cross-race clan rules. A vampire is left to the vampire rules; a refused
        /// command gets its refusal text and returns false; the last member leaving
        /// a race clan is handled by <see cref="LeaveLastMember"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AllowCommand(ClanServer server, long peer, CommandRequest req)
        {
            // Returning true lets ClanWars run the command as usual. Unwatched verbs and missing
            // inputs pass through untouched.
            if (server == null || req == null || !RaceClans24.IsWatchedVerb(req.verb)) return true;
            ClanDatabase db = server.Db;
            var data = VgServer.RegisterForModules;
            if (db?.Store == null || data == null) return true;
            // The player id comes from the peer, then from the peer's true player, then from the
            // request. 0 means none was found.
            long player = server.PlayerOf(peer);
            if (player == 0) player = ClanServer.TruePlayerOf(peer);
            if (player == 0) player = req.playerId;
            if (SectClansServer.IsVampireId(player)) return true; // a vampire is penned by the vampire rules
            List<string> args = req.args ?? new List<string>();
            string verb = req.verb.Trim().ToLowerInvariant();
            Clan own = db.ByPlayer(player);
            // The context holds only groups, counts and flags, and RaceClans24.Decide rules on it
            // without touching ClanWars.
            var ctx = new RaceCommandContext
            {
                RequesterGroup = GroupOfPlayer(player),
                OwnClanIsRaceClan = IsRaceClan(own),
                OwnClanMemberCount = own?.members.Count ?? 0,
                OwnClanGroups = GroupsOf(own)
            };
            if (verb == "invite" && own != null && args.Count > 0)
            {
                // All arguments are joined with spaces so a name containing spaces can be matched.
                // An offline or unknown name leaves InviteeGroup unset.
                long invitee = server.FindOnlinePlayerId(string.Join(" ", args.ToArray()).Trim(), out _);
                if (invitee != 0) ctx.InviteeGroup = GroupOfPlayer(invitee);
            }
            if (verb == "join" && args.Count > 0)
            {
                // The first argument is taken as the tag. An unknown tag or a vampire clan leaves
                // the target fields unset.
                Clan target = db.ByTag(args[0]);
                if (target != null && !SectClansServer.IsVampireClanId(target.id))
                {
                    ctx.TargetClanGroups = GroupsOf(target);
                    ctx.TargetIsRaceClan = IsRaceClan(target);
                }
            }
            RaceVeto veto = RaceClans24.Decide(verb, ctx);
            if (veto == RaceVeto.Allow) return true;
            // If LeaveLastMember performed the leave, the command was handled here and is blocked
            // (false). If it refused, ClanWars runs the command normally.
            if (veto == RaceVeto.LeaveLastOfRaceClan) return !LeaveLastMember(server, peer, own, player);
            // Any other veto sends its refusal text and blocks the command.
            Rpc.SendText(peer, RaceClans24.RefusalText(veto));
            return false;
        }

        /// <summary>The last member leaving a race clan: allowed only when the
        /// player is its only member and no raid lock, battle setup, clan battle or
        /// inactivity cleanup holds the clan. The clan stays, with no members.
        /// Returns false when refused, so the command takes its standard
        /// course.</summary>
        private static bool LeaveLastMember(ClanServer server, long peer, Clan clan, long playerId)
        {
            if (clan == null) return false;
            // The checks and the removal run under ClanServer's _clanMutationLock, together with
            // any other code that takes the same lock.
            lock (server._clanMutationLock)
            {
                ClanMember m = clan.Find(playerId);
                // Only a sole member may leave this way. With more members, false hands the
                // command back to ClanWars.
                if (m == null || clan.members.Count != 1) return false;
                bool clanBattlePending = server.Db.Store.clanBattles.Any(b =>
                    b.State == ClanBattleState.Pending && b.FighterOf(playerId) != null);
                bool clanBattleLive = server.Db.Store.clanBattles.Any(b => b.Live && b.Involves(clan.id));
                if (!VampireClanRules.MayLeaveHumanClanNow(HumanClanExit.LeaveEmpty,
                        server.RaidLocking(clan) != null,
                        server.HasPendingBattleSetup(clan.id),
                        clanBattlePending, clan.inactivityCleanupStartedAt > 0, clanBattleLive))
                    return false;
                long now = ClanDatabase.Now();
                clan.members.Remove(m);
                clan.lastMemberActiveAt = VampireClanRules.LastMemberActiveAfterEmptying(clan.lastMemberActiveAt, now);
                // Dirty keeps the change marked for saving if SaveInactivityState does not save
                // it.
                server.Db.Dirty = true;
                PlayerRecord rec = VgServer.RegisterForModules?.Get(playerId);
                // Stores the player's current group as placed-for, the same value a successful
                // join stores.
                if (rec != null) rec.RaceClanPlacedFor = RaceClans24.GroupOf(rec.Race);
                Log(String.Format("{0} left race clan [{1}] as its last member; the clan stays (never disbanded).",
                    playerId, clan.tag));
                // If the save is refused or fails the change stays in memory (Dirty).
                if (!server.Db.SaveInactivityState())
                    Plugin.Log.LogWarning("Race clans: ClanWars refused or failed to save; the change stays"
                        + " in memory (Dirty).");
                server.PushNow();
                ClanWars.Server.PlayerListFilter.Resend();
            }
            // The register save and the reply happen after the lock is released.
            VgServer.SaveForModules();
            // The reply is the text for this veto with the clan tag filled in.
            Rpc.SendText(peer, VgLang.T(RaceClans24.RefusalText(RaceVeto.LeaveLastOfRaceClan), clan.tag));
            return true;
        }

        // ------------------------------------------------------------- debug line

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string DebugText(PlayerRecord r)
        {
            // Builds one status line of race, race clan state and the group last placed for, for
            // example "race R; race clan [T] N (Peaceful): member; placed for G".
            if (r == null) return null;
            GenerationRegister reg = VgServer.RegisterForModules;
            // A race that IsKnown does not recognise is shown as not reported yet.
            string race = RaceClans24.IsKnown(r.Race) ? r.Race : "not reported yet";
            string key = RaceClans24.ClanKeyOf(r.Race);
            string state;
            if (!Active)
            {
                state = RovInterop.Installed ? "race clans off ([RaceClans] Enabled = false)"
                    : "race clans off (Races of Valheim not installed on the server)";
            }
            else if (key == null)
            {
                state = RaceClans24.IsKnown(r.Race) ? "no race clan for this race (not allowed on this server?)" : "waits for their client's race report";
            }
            else
            {
                string id = reg?.Data?.RaceClanIds != null && reg.Data.RaceClanIds.TryGetValue(key, out string stored) ? stored : null;
                // If there is no ClanServer.Instance or Db, the clan reads as not created yet.
                Clan clan = id != null ? ClanServer.Instance?.Db?.ById(id) : null;
                if (clan == null)
                {
                    state = "race clan " + key + " not created yet";
                }
                else
                {
                    Clan mine = ClanServer.Instance.Db.ByPlayer(r.PlayerId);
                    // A vampire found as a member of the race clan is flagged in capitals.
                    string member = ReferenceEquals(mine, clan) ? "member" + (r.IsVampire ? " (A VAMPIRE IN A RACE CLAN: the reconcile removes them)" : "")
                        : (r.IsVampire ? "not a member (vampires are never in a race clan)" : (mine != null ? "not a member (in [" + mine.tag + "])" : "not a member (in no ClanWars clan)"));
                    state = "race clan [" + clan.tag + "] " + clan.name
                        + " (" + (clan.warbound ? "Warbound" : "Peaceful") + "): " + member;
                }
            }
            // An empty placed-for group is shown as "-".
            return "race " + race + "; " + state + "; placed for " + (string.IsNullOrEmpty(r.RaceClanPlacedFor) ? "-" : r.RaceClanPlacedFor);
        }
    }
}
