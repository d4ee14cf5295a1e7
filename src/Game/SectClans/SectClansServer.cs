using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ClanWars;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Server;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.RaceClans;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SectClans
{
    /// <summary>
    /// Server-side reconciler for the vampire clans.
    ///
    /// One guarded pass (every 5 s, plus on demand when a vampire joins or leaves
    /// or a clan mutation targets a vampire clan):
    ///   * ensure one clan per VCLAN through the public API only (CreateClan,
    ///     MakeCombatant);
    ///   * make each vampire clan warbound and keep it that way, clear its
    ///     invites and cleanup state, set ranks from the register, hand
    ///     departed vampires to the departure path;
    ///   * move vampires out of human clans when allowed;
    ///   * break vampire clan alliances (symmetric).
    ///
    /// GUARDS: the pass writes ONLY while ClanWars is actually serving a live
    /// world — Store + Journal ready, ClanServer.WorldLoaded, not Unreadable,
    /// EconomicRecoveryRequired, InactivityPersistenceBlocked or WorldSaveContext
    /// — under ClanWars's clan mutation lock.
    /// </summary>
    internal static class SectClansServer
    {
        private const float ReconcileInterval = 5f;
        private const float SaveInterval = 15f;
        private const long SentinelFounder = -1L;

        private static float _nextReconcile;
        private static bool _pendingSave;
        /// <summary>
        /// Starting far in the past means the first pending save passes the 15 s interval check at
        /// once.
        /// </summary>
        private static float _lastSave = -1000f;
        private static bool _trophyWarned;
        private static bool _requested;

        /// <summary>World teardown: re-register and re-reconcile next boot.</summary>
        internal static void Reset()
        {
            _nextReconcile = 0f;
            _requested = false;
            _lastSave = -1000f;
            _pendingSave = false;
            // Clearing the once-keys lets waiting, deferral and full-clan messages appear again in
            // the next world. _trophyWarned is not cleared, so the trophy warning stays once per
            // process.
            LoggedOnce.Clear();
            RaceClansServer.Reset();
        }

        /// <summary>A vampire joined/left or a mutation targeted a vampire clan.</summary>
        internal static void Request()
        {
            _requested = true;
        }

        /// <summary>Every tick: deliver queued notices; every 5 s (and on demand): reconcile.</summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            RaceClansServer.DeliverNotices();
            if (now < _nextReconcile && !_requested)
            {
                return;
            }
            // The request flag and the next deadline are reset before the register check. If the
            // register is missing, a request is used up and the next try waits the full 5 s.
            _requested = false;
            _nextReconcile = now + ReconcileInterval;
            GenerationRegister reg = VgServer.RegisterForModules;
            if (reg == null)
            {
                return;
            }
            // The trophy warning runs only once a register exists, and only on the first such
            // pass.
            if (!_trophyWarned)
            {
                _trophyWarned = true;
                WarnTrophyDrops();
            }
            Reconcile(reg, now);
        }

        /// <summary>Is this clan one of the vampire clans?</summary>
        internal static bool IsVampireClanId(string clanId)
        {
            if (string.IsNullOrEmpty(clanId))
            {
                return false;
            }
            GenerationRegister reg = VgServer.RegisterForModules;
            if (reg?.Data?.VampireClanIds == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> pair in reg.Data.VampireClanIds)
            {
                if (pair.Value == clanId)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsRetiredSectClanId(string clanId)
        {
            if (string.IsNullOrEmpty(clanId))
            {
                return false;
            }
            List<string> retired = VgServer.RegisterForModules?.Data?.RetiredSectClanIds;
            return retired != null && retired.Contains(clanId);
        }

        /// <summary>The vclan a ClanWars clan id belongs to, or null for human clans.</summary>
        internal static string VampireClanOf(string clanId)
        {
            if (string.IsNullOrEmpty(clanId))
            {
                return null;
            }
            Dictionary<string, string> map = VgServer.RegisterForModules?.Data?.VampireClanIds;
            if (map == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, string> pair in map)
            {
                if (pair.Value == clanId)
                {
                    return pair.Key;
                }
            }
            return null;
        }

        /// <summary>Register flag for a player id.</summary>
        internal static bool IsVampireId(long playerId)
        {
            // Id 0 stands for no player here and is never looked up.
            if (playerId == 0L)
            {
                return false;
            }
            PlayerRecord rec = VgServer.RegisterForModules?.Get(playerId);
            return rec != null && rec.IsVampire;
        }

        // --- Logging -------------------------------------------------------------
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>(StringComparer.Ordinal);

        private static bool LogOnce(string key, string line)
        {
            // HashSet.Add returns false for a key already logged, so each key prints at most once
            // until it is removed or Reset clears the set.
            if (!LoggedOnce.Add(key))
            {
                return false;
            }
            Log(line);
            return true;
        }

        private static void Log(string line)
        {
            Plugin.Log.LogInfo("Vampire clans: " + line);
            // A failure in the module log is swallowed so that logging can never abort a reconcile
            // pass or a save.
            try
            {
                VgServer.LogForModules("VCLAN " + line);
            }
            catch
            {
            }
        }

        private static void WarnTrophyDrops()
        {
            try
            {
                List<string> bad = VampireClanRules.TrophiesIn(VgConfig12.RaiderDrops?.Value);
                bad.AddRange(VampireClanRules.TrophiesIn(VgConfig12.HunterDrops?.Value));
                if (bad.Count > 0)
                {
                    Plugin.Log.LogWarning("Vampire clans: raid drop lists contain trophies (" +
                        string.Join(", ", bad.ToArray()) + "); ClanWars' Trophies deed would accept them. " +
                        "Remove them from [Raids] RaiderDrops / HunterDrops (B5).");
                }
            }
            catch
            {
            }
        }

        // --- Guards: a write may happen only while these hold -------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GuardsPass(ClanServer server, out string why)
        {
            why = null;
            if (server == null)
            {
                why = "ClanWars server not started";
                return false;
            }
            if (!ClanServer.WorldLoaded)
            {
                why = "world not loaded";
                return false;
            }
            ClanDatabase db = server.Db;
            if (db == null || db.Store == null)
            {
                why = "no clan database";
                return false;
            }
            if (db.Unreadable)
            {
                why = "ClanWars database unreadable";
                return false;
            }
            if (db.EconomicRecoveryRequired)
            {
                why = "ClanWars economic recovery required";
                return false;
            }
            if (db.InactivityPersistenceBlocked)
            {
                why = "ClanWars inactivity persistence blocked";
                return false;
            }
            if (WorldSaveContext.Blocked)
            {
                why = "ClanWars world save in progress";
                return false;
            }
            if (!server.Journal.Ready)
            {
                why = "ClanWars journal not ready";
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Reconcile(GenerationRegister reg, float now)
        {
            ClanServer server = ClanServer.Instance;
            string why;
            // The first check skips taking the lock while ClanWars is blocked. Each distinct
            // reason is logged once until Reset.
            if (!GuardsPass(server, out why))
            {
                LogOnce("gate:" + why, "waiting (" + why + "); nothing changed.");
                return;
            }
            ClanDatabase db = server.Db;
            bool changed = false;
            bool regChanged = false;
            bool saveNow = false;  // capped actions (forced leave) save promptly

            // The server mutation lock, the same one ClanWars's mutations use.
            lock (server._clanMutationLock)
            {
                // The guards are checked again under the lock because state can change while this
                // thread waits for it. A check made before the lock does not cover the writes.
                if (!GuardsPass(server, out why))
                {
                    return; // a save began while we waited for the lock
                }
                long now64 = ClanDatabase.Now();

                // A vclan whose clan could not be created has no entry here and is skipped for the
                // rest of this pass.
                Dictionary<string, ClanWars.Model.Clan> clanByVclan = new Dictionary<string, ClanWars.Model.Clan>(StringComparer.Ordinal);
                foreach (string vclan in Contract24.VampireClans)
                {
                    ClanWars.Model.Clan clan = EnsureClan(reg, db, vclan, ref regChanged, ref changed);
                    if (clan != null)
                    {
                        clanByVclan[vclan] = clan;
                    }
                }
                foreach (KeyValuePair<string, ClanWars.Model.Clan> kv in clanByVclan)
                {
                    ReconcileClan(reg, server, kv.Key, kv.Value, now64, ref changed, ref saveNow);
                }
                // Alliances are broken only after every clan's membership is settled. A pair of
                // vampire clans is checked from both sides, but after the first BreakAlliance the
                // second check finds nothing.
                foreach (KeyValuePair<string, ClanWars.Model.Clan> kv in clanByVclan)
                {
                    BreakAlliances(db, kv.Value, ref changed);
                }
                // Retired clans must not ally either.
                foreach (string retired in reg.Data.RetiredSectClanIds)
                {
                    ClanWars.Model.Clan rc = db.ById(retired);
                    if (rc != null)
                    {
                        BreakAlliances(db, rc, ref changed);
                    }
                }

                // Racial vampire clans (separate reconciler; same lock, same pass).
                RaceClansServer.Reconcile(reg, server, now64, ref changed, ref regChanged, ref saveNow);

                // Setting Dirty keeps the change in ClanWars's own save even if this reconciler's
                // save below is refused.
                if (changed)
                {
                    // Mark dirty so ClanWars's next save carries the change too.
                    db.Dirty = true;
                    _pendingSave = true;
                }
                // A prompt save takes priority over the interval and clears the pending flag, so
                // the interval branch cannot save the same change again in this pass.
                if (saveNow)
                {
                    _lastSave = now;
                    _pendingSave = false;
                    if (!db.SaveInactivityState())
                    {
                        Plugin.Log.LogWarning("Vampire clans: ClanWars refused or failed to save; the change stays in memory (Dirty) for ClanWars' next save.");
                    }
                }
                else if (_pendingSave && now - _lastSave >= SaveInterval)
                {
                    _lastSave = now;
                    _pendingSave = false;
                    if (!db.Save(false))
                    {
                        Plugin.Log.LogWarning("Vampire clans: ClanWars refused or failed to save; the change stays in memory (Dirty) for ClanWars' next world save.");
                    }
                }
                if (changed)
                {
                    server.PushNow();
                    PlayerListFilter.Resend();
                }
            }

            // The register is saved after the clan lock is released, so its write never holds up
            // ClanWars mutations.
            if (regChanged)
            {
                VgServer.SaveForModules();
            }
        }

        /// <summary>
        /// Return the clan recorded for the vclan, or create it with a free tag
        /// and a free colour/emblem pair.
        /// </summary>
        private static ClanWars.Model.Clan EnsureClan(GenerationRegister reg, ClanDatabase db, string vclan, ref bool regChanged, ref bool changed)
        {
            string recorded;
            reg.Data.VampireClanIds.TryGetValue(vclan, out recorded);
            // A recorded id that ClanWars no longer knows is treated like a missing one, and the
            // clan is recreated under a new id.
            ClanWars.Model.Clan clan = string.IsNullOrEmpty(recorded) ? null : db.ById(recorded);
            if (clan != null)
            {
                return clan;
            }
            string name = VampireClanRules.SanitiseName(VgConfig24A.ClanName(vclan), VgConfig24A.DefaultName(vclan));
            string wanted = VampireClanRules.SanitiseTag(VgConfig24A.ClanTag(vclan), VampireClanRules.DefaultTag(vclan),
                ModConfig.TagMin, ModConfig.TagMax);
            // PickTag gets a predicate for tags already in use and returns null when neither the
            // wanted tag nor its variants are free.
            string tag = VampireClanRules.PickTag(wanted, ModConfig.TagMax, t => db.ByTag(t) != null);
            if (tag == null)
            {
                LogOnce("notag:" + vclan, "no free tag for the " + vclan + " clan (tried " + wanted + " and numbered variants); not created.");
                return null;
            }
            if (tag != wanted)
            {
                Log("tag " + wanted + " is taken; the " + vclan + " clan uses " + tag + ".");
            }
            int colour, emblem;
            if (!VampireClanRules.PickLook(
                    VampireClanRules.PreferredColour(vclan), VampireClanRules.PreferredEmblem(vclan),
                    15, ClanEmblems.Count,
                    (c, e) => db.PairOwner(c, e, null) != null, out colour, out emblem))
            {
                LogOnce("nolook:" + vclan, "no free colour/emblem pair for the " + vclan + " clan; not created.");
                return null;
            }
            // Create with a sentinel founder, then drop the sentinel so the
            // clan starts with no members.
            clan = db.CreateClan(tag, name, SentinelFounder, "", colour, emblem);
            // Only SentinelFounder is dropped here, so the new clan starts empty. If a sentinel
            // member ever survives, the removal loop in ReconcileClan drops it without the
            // departure path and without a log line.
            clan.members.RemoveAll(m => m.playerId == SentinelFounder);
            clan.warbound = true;
            clan.invites.Clear();
            // Recording the id in the register makes the next pass find this clan instead of
            // creating another.
            reg.Data.VampireClanIds[vclan] = clan.id;
            regChanged = true;
            changed = true;
            Log(string.IsNullOrEmpty(recorded)
                ? string.Format("created the {0} clan [{1}] {2} (id {3}, colour {4}, emblem {5}).",
                    vclan, clan.tag, clan.name, clan.id, colour, emblem)
                : "the " + vclan + " clan " + recorded + " is missing from ClanWars; recreated as [" + clan.tag + "] (id " + clan.id + ").");
            return clan;
        }

        private static void ReconcileClan(GenerationRegister reg, ClanServer server, string vclan, ClanWars.Model.Clan clan, long now, ref bool changed, ref bool saveNow)
        {
            ClanDatabase db = server.Db;
            // The target is fixed, so warbound is enforced again on every pass, whoever changed
            // it.
            bool shouldWarbound = true;
            if (clan.warbound != shouldWarbound)
            {
                clan.warbound = shouldWarbound;
                changed = true;
            }
            // Vampire clans keep no invites.
            if (clan.invites.Count > 0)
            {
                clan.invites.Clear();
                changed = true;
            }
            // Nor any inactivity cleanup state.
            if (clan.inactivityCleanupStartedAt != 0L || clan.cleanupMemberIds.Count > 0)
            {
                clan.inactivityCleanupStartedAt = 0L;
                clan.cleanupMemberIds.Clear();
                changed = true;
            }

            // The order of desired is the priority order. The loops below depend on it, so which
            // arrivals the member limit keeps out is deterministic.
            List<long> desired = VampireClanRules.DesiredByPriority(reg.Data.Players.Values, reg.Data.Seats, vclan);
            List<long> current = clan.members.Select(m => m.playerId).ToList();
            MembershipPlan plan = VampireClanRules.Diff(current, desired,
                VampireClanRules.EffectiveMemberLimit(VgConfig24A.MemberLimit.Value));

            // Removals first, so freed slots can be used below.
            foreach (long id in plan.Remove)
            {
                if (!MayRemove(server, clan, id))
                {
                    LogOnce("defer:" + clan.id + ":" + id, "removal of " + id + " from [" + clan.tag + "] deferred (raid, battle setup or clan battle).");
                    continue;
                }
                // The deferral key is cleared so that a later deferral of the same player is
                // logged again.
                LoggedOnce.Remove("defer:" + clan.id + ":" + id);
                PlayerRecord rec = reg.Get(id);
                // The sentinel has no player record, so without this exception it would be sent to
                // OnLeftVampirism like a real player.
                bool sentinel = id == SentinelFounder;
                // A missing record counts as no longer a vampire, so that player also goes to the
                // departure path.
                if (!sentinel && (rec == null || !rec.IsVampire))
                {
                    // No longer a vampire: hand off to the departure path.
                    VampireClanMoves.OnLeftVampirism(server, clan, id, now, ref changed, ref saveNow);
                    continue;
                }
                clan.members.RemoveAll(m => m.playerId == id);
                changed = true;
                if (!sentinel)
                {
                    Log(string.Format("removed {0} from [{1}] (no longer of the {2}: clan changed).", id, clan.tag, vclan));
                }
            }

            // Desired members still in another clan: move them out of another
            // vampire clan, or let them leave a human clan.
            HashSet<long> addedByRace = new HashSet<long>(plan.Add);
            foreach (long id in desired) // deterministic priority order
            {
                ClanWars.Model.Clan home = db.ByPlayer(id);
                // A player in no clan, or already in this one, needs no move.
                if (home == null || home == clan)
                {
                    continue;
                }
                if (IsVampireClanId(home.id))
                {
                    // Move only if this clan adds the member and the old clan
                    // allows the removal now; otherwise a later pass retries.
                    if (addedByRace.Contains(id) && MayRemove(server, home, id))
                    {
                        home.members.RemoveAll(m => m.playerId == id);
                        changed = true;
                        Log(string.Format("moved {0} from [{1}] to [{2}] (clan changed).", id, home.tag, clan.tag));
                    }
                    continue;
                }
                RemoveFromHumanClan(server, home, id, now, ref changed, ref saveNow);
            }

            // Additions the API permits.
            foreach (long id in plan.Add)
            {
                // This player is still in another clan because a move or a human-clan exit was
                // deferred. Adding them now would put them in two clans.
                if (db.ByPlayer(id) != null)
                {
                    continue; // still in another clan; a later pass retries
                }
                PlayerRecord rec = reg.Get(id);
                // A missing record gives an empty name, never null.
                ClanMember member = new ClanMember { playerId = id, name = (rec != null ? rec.Name : null) ?? "" };
                member.rank = 0;
                member.combatant = true;
                member.joinedAt = now;
                member.lastActiveAt = now;
                clan.members.Add(member);
                db.MakeCombatant(id);
                clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, now);
                // Once the player is a member, outstanding invites from every other clan are
                // withdrawn.
                foreach (ClanWars.Model.Clan other in db.Store.clans)
                {
                    other.invites.Remove(id);
                }
                changed = true;
                Log(string.Format("added {0} ({1}) to [{2}].", rec != null ? rec.Name : null, id, clan.tag));
            }
            // New arrivals we wanted but the member cap kept out.
            foreach (long id in plan.SkippedForLimit)
            {
                LogOnce("full:" + clan.id + ":" + id, "[" + clan.tag + "] is full ([VampireClans] MemberLimit); " + id + " keeps the clan but is not in the ClanWars clan.");
            }

            // Ranks follow the register.
            Dictionary<long, int> wantedRank = VampireClanRules.RanksFor(reg.Data.Players.Values, reg.Data.Seats, vclan,
                clan.members.Select(m => m.playerId).ToList());
            foreach (ClanWars.Model.ClanMember member in clan.members)
            {
                int should;
                // A member with no rank from the register falls back to Member, so stale higher
                // ranks are removed.
                should = wantedRank.TryGetValue(member.playerId, out should) ? should : (int)ClanRank.Member;
                if (member.rank != should)
                {
                    member.rank = should;
                    if (should == (int)ClanRank.Leader)
                    {
                        // leaderSince changes only when a member is newly raised to leader, not on
                        // every pass.
                        clan.leaderSince = now;
                    }
                    changed = true;
                }
                // Combatant flag for clan members the API did not add this pass.
                if (!db.IsCombatant(member.playerId) && VampireClanRules.BelongsTo(reg.Get(member.playerId), vclan))
                {
                    db.MakeCombatant(member.playerId);
                    changed = true;
                }
                // This syncs the member's own flag with ClanWars's combatant list.
                if (!member.combatant && db.IsCombatant(member.playerId))
                {
                    member.combatant = true;
                    changed = true;
                }
            }
        }

        /// <summary>
        /// A member may be removed only while the clan holds no raid lock, has
        /// no pending battle setup and no cleanup running, and the player is not
        /// fighting in an active clan battle.
        /// </summary>
        private static bool MayRemove(ClanServer server, ClanWars.Model.Clan clan, long playerId)
        {
            bool inBattle = server.Db.Store.clanBattles.Any(b => b.State == ClanBattleState.Active && b.FighterOf(playerId) != null);
            return VampireClanRules.MayRemoveNow(server.RaidLocking(clan) != null,
                server.HasPendingBattleSetup(clan.id), inBattle,
                clan.inactivityCleanupStartedAt > 0);
        }

        /// <summary>
        /// A vampire departing a HUMAN clan: leave if allowed; a leader of a
        /// clan that keeps members first hands leadership to the successor.
        /// A clan emptied this way stays with no members until ClanWars retires it.
        /// </summary>
        private static void RemoveFromHumanClan(ClanServer server, ClanWars.Model.Clan clan, long playerId, long now, ref bool changed, ref bool saveNow)
        {
            ClanMember member = clan.Find(playerId);
            if (member == null)
            {
                return;
            }
            // The exit mode depends on how many members the clan has and whether the leaving
            // player leads it.
            HumanClanExit mode = VampireClanRules.HumanClanExitFor(clan.members.Count, member.Rank == ClanRank.Leader);
            bool inBattle = server.Db.Store.clanBattles.Any(b => b.State == ClanBattleState.Active && b.FighterOf(playerId) != null);
            // Only a human-clan exit also waits while any live battle involves the clan, not just
            // while the player is fighting.
            bool clanFighting = server.Db.Store.clanBattles.Any(b => b.Live && b.Involves(clan.id));
            if (!VampireClanRules.MayLeaveHumanClanNow(mode, server.RaidLocking(clan) != null,
                server.HasPendingBattleSetup(clan.id), inBattle,
                clan.inactivityCleanupStartedAt > 0, clanFighting))
            {
                LogOnce("defer:" + clan.id + ":" + playerId,
                    "vampire " + playerId + " stays in human clan [" + clan.tag + "] for now (raid, battle setup, clan battle or cleanup).");
                return;
            }
            LoggedOnce.Remove("defer:" + clan.id + ":" + playerId);
            if (mode == HumanClanExit.HandOverThenLeave)
            {
                // Shared successor rule (ranks of the others unchanged).
                List<ClanMemberInfo> snapshot = clan.members.Select(m => new ClanMemberInfo(m.playerId, m.rank, m.joinedAt)).ToList();
                ClanMember successor = clan.Find(VampireClanRules.Successor(snapshot, playerId));
                // If no successor is found, the leader still leaves, and the clan is left without
                // a leader.
                if (successor != null)
                {
                    successor.Rank = ClanRank.Leader;
                    clan.leaderSince = now;
                    Log(string.Format("[{0}] leadership passed to {1} ({2}) because the leader became a vampire.", clan.tag, successor.name, successor.playerId));
                }
            }
            // The member is removed after the hand-over, so a successor is already leader when the
            // old leader goes.
            clan.members.Remove(member);
            if (mode == HumanClanExit.LeaveEmpty)
            {
                // Emptied clan: set its activity time and drop its invites.
                clan.lastMemberActiveAt = VampireClanRules.LastMemberActiveAfterEmptying(clan.lastMemberActiveAt, now);
                clan.invites.Clear();
                // An emptied clan is saved promptly instead of waiting for the save interval.
                saveNow = true;
                Log(string.Format("vampire {0} left human clan [{1}] as its only member; the clan stays with no members until ClanWars retires it.", playerId, clan.tag));
            }
            else
            {
                Log(string.Format("vampire {0} removed from human clan [{1}].", playerId, clan.tag));
            }
            changed = true;
            Tell(server, playerId, VgLang.T("$vg_msg_vclan_left_human", clan.tag));
        }

        /// <summary>
        /// Remove every alliance and proposal between a vampire clan and any
        /// other clan, in both directions.
        /// </summary>
        private static void BreakAlliances(ClanDatabase db, ClanWars.Model.Clan vclan, ref bool changed)
        {
            // The loop walks a copy, so the store's clan list can change during BreakAlliance
            // without breaking enumeration.
            foreach (ClanWars.Model.Clan other in db.Store.clans.ToList())
            {
                if (other == vclan)
                {
                    continue;
                }
                if (vclan.allies.Contains(other.id) || vclan.allyProposals.Contains(other.id) ||
                    other.allies.Contains(vclan.id) || other.allyProposals.Contains(vclan.id))
                {
                    db.BreakAlliance(vclan, other);
                    changed = true;
                    Log("alliance or proposal between [" + vclan.tag + "] and [" + other.tag + "] removed (vampire clans cannot ally).");
                }
            }
            // Ids left after the loop can point to clans no longer in the store. They are cleared
            // directly.
            if (vclan.allies.Count > 0 || vclan.allyProposals.Count > 0)
            {
                vclan.allies.Clear();
                vclan.allyProposals.Clear();
                changed = true;
            }
        }

        /// <summary>The player's ClanWars clan, for profile/notice code (null if none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ClanTextOf(long playerId)
        {
            ClanWars.Model.Clan clan = ClanServer.Instance?.Db?.ByPlayer(playerId);
            return clan != null ? "[" + clan.tag + "] " + clan.name : null;
        }

        internal static void TellPlayer(ClanServer server, long playerId, string text) { Tell(server, playerId, text); }
        internal static void LogLine(string line) { Log(line); }

        private static void Tell(ClanServer server, long playerId, string text)
        {
            try
            {
                long peer;
                // Only players with a live peer mapping get the text, and offline players get
                // nothing. A send failure is swallowed.
                if (server._playerToPeer.TryGetValue(playerId, out peer))
                {
                    Rpc.SendText(peer, text);
                }
            }
            catch
            {
            }
        }

        // --- Command-gate helpers used by the ClanWars command patch ----------

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AllowCommand(ClanServer server, long peer, CommandRequest req)
        {
            // Unwatched verbs, and calls missing a server or request, always pass through
            // unchanged.
            if (server == null || req == null || !VampireClanRules.IsWatchedVerb(req.verb))
            {
                return true;
            }
            ClanDatabase db = server.Db;
            if (db?.Store == null)
            {
                return true; // let ClanWars produce its own "no save file" answer
            }
            long player = server.PlayerOf(peer); // server's session binding (never a client field)
            // Without a session binding, the player is resolved from the peer. It can still be 0,
            // which every register check below treats as not a vampire.
            if (player == 0)
            {
                player = ClanServer.TruePlayerOf(peer);
            }
            List<string> args = req.args ?? new List<string>();
            string verb = req.verb.ToLowerInvariant();
            ClanCommandContext ctx = new ClanCommandContext
            {
                RequesterIsVampire = VgServer.RegisterForModules != null && player != 0
                    ? IsVampireId(player)
                    : VgServer.IsVampirePeer(peer),
                OwnClanIsVampireClan = IsVampireClanId(db.ByPlayer(player)?.id)
            };
            if (VampireClanRules.VerbHasTargetTag(verb) && args.Count > 0)
            {
                string targetId = db.ByTag(args[0])?.id;
                // A retired clan id counts as a vampire target too, so commands cannot target
                // those clans either.
                ctx.TargetClanIsVampireClan = IsVampireClanId(targetId) || IsRetiredSectClanId(targetId);
            }
            // The invitee is looked up only for a human requester in a human clan. Other cases are
            // decided without knowing the target.
            if (verb == "invite" && !ctx.OwnClanIsVampireClan && !ctx.RequesterIsVampire && args.Count > 0)
            {
                string reason; // ClanWars's own resolver
                // The arguments are joined because a player name can contain spaces. A failed
                // lookup gives an id that IsVampireId treats as not a vampire when it is 0.
                long target = server.FindOnlinePlayerId(string.Join(" ", args.ToArray()).Trim(), out reason);
                ctx.InviteeIsVampire = IsVampireId(target);
            }
            ClanVeto veto = VampireClanRules.Decide(verb, ctx);
            if (veto == ClanVeto.Allow)
            {
                return true;
            }
            // Refuse with one info line; nothing else changes.
            Rpc.SendText(peer, VampireClanRules.RefusalText(veto));
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsSect(ClanWars.Model.Clan clan)
        {
            // A null clan is not a vampire clan.
            return clan != null && IsVampireClanId(clan.id);
        }
    }
}
