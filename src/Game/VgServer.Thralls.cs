/*
 * Settlers become thralls of a vampire in two ways: through recruitment, or through a blood bond
 * that is counted over separate nights of feeding. Each thrall is filed in _store_c1 with its
 * packed ZDO id, prefab, name, level and last position. Tick43c1 drives the periodic work: it
 * hooks the ZDO destroy event, polls player lives every 5 seconds to free the thralls of owners
 * who lost their vampire life or are helpless, and saves the store whenever _storeDirty_c1 is set.
 * Freeing turns a surviving instance into a loose settler near a hamlet, or spawns a new one from
 * the record; ids of instances that were gone become freed notices. Reconnecting owners report
 * respawned instances or ask after settler ids, and get VG_ThrallAnswer lists of freed and kept
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Part43c1;
using static ZaltaVel.Logic.Settlements43.Thralls43c1;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Turn a settler into a thrall: write the recruit, mark the owner kind and
        /// file the thrall in the store.
        /// </summary>
        private static Thrall MakeThrall_c1(ZDO z, long owner)
        {
            WriteSettler43(z, SettlementAction.Recruit, owner);
            // Owner kind 2 marks a thrall. ThrallDismissed43c1 only acts on this value, and both
            // dismissal and SpawnFreed_c1 write 0 back.
            z.Set(@"vg_s43_owner_kind", 2);

            // The id is asked for with true, as at every point here that files a record; lookups
            // that only read pass false.
            long sid = SettlerId_c1(z, true);
            Vector3 p = z.GetPosition();
            // The record keeps the packed ZDO id and the last x/z. This lets the thrall be found
            // again, listed or respawned after its instance is gone.
            Thrall t = _store_c1.Add(sid, owner, Pack4(z.m_uid), z.GetPrefab(), NameOf_c1(z), z.GetInt(ZDOVars.s_level, 1), p.x, p.z);
            // Nothing is saved here. Tick43c1 writes the store on its next pass because of this
            // flag.
            _storeDirty_c1 = true;
            return t;
        }

        /// <summary>
        /// Answer the owner, when online, with the recruit's Ok reply.
        /// </summary>
        private static void JoinParty_c1(long owner, ZDO z)
        {
            OnlinePlayer op = FindOnlineByPlayerId(owner);
            // An owner who is offline gets no reply, and nothing is queued for later.
            if (op != null) Reply43(op.Uid, SettlementAction.Recruit, z.m_uid, SettlementVerdict.Ok, 0, 0);
        }

        /// <summary>
        /// The recruit check of a vampire against the settler's nearest hamlet and
        /// whether that hamlet is revealed to the player. False for non-vampires or
        /// without a register.
        /// </summary>
        internal static bool RecruitRevealed43c1(long playerId, bool senderIsVampire, Vector3 settlerPos)
        {
            if (!senderIsVampire || _register == null) return false;
            ZDO heart = NearestHeart43(settlerPos);
            // With no hamlet nearby, known stays false. The register is keyed by the hamlet
            // centre's x and z, not by the settler's position.
            bool known = heart != null && _register.IsRevealedTo(playerId, SettlerRules43b.HeartKey(heart.GetPosition().x, heart.GetPosition().z));
            // The vampire flag is passed as true because non-vampires have already returned false
            // above.
            return Thralls43c1.RecruitRefusedRevealed(true, heart != null, known);
        }

        /// <summary>File a recruited settler as the player's thrall and run the reveal check.</summary>
        private static void ThrallRecruited43c1(long uid, long playerId, string name, ZDO z)
        {
            // Every entry point that touches _store_c1 ensures it first. OnZdoDestroyed_c1 is only
            // hooked by Tick43c1 after that has done so.
            EnsureStore_c1();
            // Unlike MakeThrall_c1, this path writes only the owner kind and does not call
            // WriteSettler43.
            z.Set(@"vg_s43_owner_kind", 2);

            long sid = SettlerId_c1(z, true);
            Vector3 p = z.GetPosition();
            _store_c1.Add(sid, playerId, Pack4(z.m_uid), z.GetPrefab(), NameOf_c1(z), z.GetInt(ZDOVars.s_level, 1), p.x, p.z);
            _storeDirty_c1 = true;
            RevealCheck(uid, @"feed");
            Plugin.Log.LogInfo(string.Format(@"Thrall: {0} ({1}) recruited {2} ({3}) as a thrall.", name, playerId, NameOf_c1(z), sid));
        }

        /// <summary>The instance-level effect of a dismissal: the thrall comes loose.</summary>
        private static void ThrallDismissed43c1(ZDO z)
        {
            // A dismissal of an instance that is not marked as a thrall leaves both the instance
            // and the store untouched.
            if (z == null || OwnerKind_c1(z) != 2) return;
            EnsureStore_c1();

            Own43(z);
            z.Set(@"vg_s43_owner_kind", 0);

            long sid = SettlerId_c1(z, false);
            // Every record with this settler id is removed. The flag is set only when at least one
            // record matched.
            if (_store_c1.Thralls.RemoveAll(delegate (Thrall t) { return t.SettlerId == sid; }) > 0) _storeDirty_c1 = true;
        }

        /// <summary>
        /// The blood a vampire takes from a settler victim, as the thrall rules decide
        /// it; any other victim gives the normal amount.
        /// </summary>
        internal static float SipBlood43c1(ZDO victim, long vampire, float normal)
        {
            // Inactive settlements, a null victim or a non-person victim all yield the unchanged
            // normal amount.
            if (!SettlementsModule43.Active || victim == null || !Settlers43b4.IsPersonZdo(victim)) return normal;
            // The owner amount is the configured OwnerSipAmount, or 10 when that entry is not
            // bound. Thralls43c1.SipBlood chooses between it and normal depending on whether the
            // victim is this vampire's own thrall.
            return Thralls43c1.SipBlood(Thralls43c1.IsThrallOf(OwnerKind_c1(victim), Recruiter_c1(victim), vampire), normal, Module43c1.OwnerSipAmount != null ? Module43c1.OwnerSipAmount.Value : 10f);
        }

        /// <summary>
        /// A meal on a settler counts one night of the blood bond; a completed bond
        /// makes the settler a thrall.
        /// </summary>
        internal static void OnFeedForBond43c1(Game.Feed.FeedEvent e)
        {
            // Feeding is ignored until the register, the module and the ZDO manager are all
            // available.
            if (e == null || _register == null || !SettlementsModule43.Active || ZDOMan.instance == null) return;
            if (e.VictimKind != Game.Feed.FeedVictimKind.Settler) return;
            EnsureStore_c1();

            ZDO z = ZDOMan.instance.GetZDO(e.VictimZdo);
            if (z == null) return;
            PlayerRecord vamp = _register.Get(e.VampirePlayerId);
            bool isVamp = vamp != null && vamp.IsVampire;
            int kind = OwnerKind_c1(z);
            int state = Settlers43b4.StateOf(z);
            long recruiter = Recruiter_c1(z);
            bool captive = Settlers43b4.IsCaptiveZdo(z);
            long sid = SettlerId_c1(z, false);
            // The existing bond for this settler and vampire pair is fetched. A settler without an
            // id (sid 0) has no bond yet.
            BondRecord target = sid != 0L ? _store_c1.Bond(sid, e.VampirePlayerId) : null;
            // The current night number is compared with the bond's LastNight, so feeds on the same
            // night can be told apart.
            int n = Night_c1();
            // The party count is only computed when a bond could count: a vampire, no full drain,
            // not captive, state 0 and not already a thrall. Otherwise 0 is passed.
            int party = isVamp && !e.FullDrain && !captive && state == 0 && !Thralls43c1.IsThrall(kind, recruiter)
                ? PartyCount43(e.VampirePlayerId) : 0;
            // BondNights defaults to 3 when the config entry is not bound.
            int bondNights = Module43c1.BondNights != null ? Module43c1.BondNights.Value : 3;
            int count;
            BondResult verdict = Thralls43c1.Bond(
                !e.FullDrain, isVamp, state, captive, kind, recruiter, e.VampirePlayerId,
                target != null, target != null ? target.Nights : 0, target != null ? target.LastNight : 0, n, bondNights,
                party, ModConfig.MaxPartySize.Value, out count);
            switch (verdict)
            {
                case BondResult.Counted:
                case BondResult.BandFull:
                    // The id is fetched again with true, because the lookup above used false and
                    // may have returned 0.
                    sid = SettlerId_c1(z, true);
                    // BandFull stores the progress as well, so the nights already counted are kept
                    // while the party is full.
                    _store_c1.SetBond(sid, e.VampirePlayerId, Pack4(z.m_uid), count, n);
                    _storeDirty_c1 = true;
                    // Only Counted fills in numbers: a count of 2 with bondNights 3 formats the
                    // token with 2 and 3. BandFull sends the bare token.
                    Tell_c1(e.VampirePlayerId, verdict == BondResult.Counted ? VgLang.T(Thralls43c1.BondToken(verdict), count, bondNights) : Thralls43c1.BondToken(verdict));
                    break;
                case BondResult.Complete:
                    // The thrall is filed first, and then the owner is answered as for a recruit.
                    MakeThrall_c1(z, e.VampirePlayerId);
                    JoinParty_c1(e.VampirePlayerId, z);
                    // An empty settler name falls back to the $vs_settler token.
                    Tell_c1(e.VampirePlayerId, VgLang.T(Thralls43c1.BondToken(verdict), string.IsNullOrEmpty(NameOf_c1(z)) ? @"$vs_settler" : NameOf_c1(z)));
                    Plugin.Log.LogInfo(string.Format(@"Thrall: {0} ({1}) completed the blood bond with {2} ({3}).", vamp?.Name, e.VampirePlayerId, NameOf_c1(z), SettlerId_c1(z, false)));
                    break;
                // These verdicts only inform the vampire. Any verdict not listed here changes
                // nothing and says nothing.
                case BondResult.OtherOwner:
                case BondResult.SameNight:
                    Tell_c1(e.VampirePlayerId, Thralls43c1.BondToken(verdict));
                    break;
            }
        }

        /// <summary>A thrall's instance died: drop the thrall and any bonds that point at it.</summary>
        private static void ThrallDied43c1(ZDOID id)
        {
            // An empty id cannot match any record.
            if (id.IsNone()) return;
            EnsureStore_c1();

            // The packed string is the same form that Thrall.Zdo and bond records store, so it
            // matches both.
            string z = Pack4(id);
            Thrall t = _store_c1.FindByZdo(z);
            if (t != null) { _store_c1.Thralls.Remove(t); Plugin.Log.LogInfo(string.Format(@"Thrall: {0} ({1}) of {2} died.", t.Name, t.SettlerId, t.Owner)); }
            int before = _store_c1.Bonds.Count;
            // Bonds are forgotten by ZDO string even when no thrall matched; the settler id is
            // then 0.
            _store_c1.ForgetBonds(t != null ? t.SettlerId : 0L, z);
            // Saving is needed only if a thrall was removed or the bond count changed.
            if (t != null || before != _store_c1.Bonds.Count) _storeDirty_c1 = true;
        }

        /// <summary>A thrall's instance is gone. Remember where and what it was.</summary>
        private static void OnZdoDestroyed_c1(ZDO z)
        {
            // Exceptions are caught and logged at debug level, so a failure here never propagates
            // out of the ZDO manager's destroy event.
            try
            {
                if (z == null || !SettlementsModule43.Active) return;
                // Only person prefabs that are still marked as thralls are considered.
                if (!Settlers43b4.IsPersonHash(z.GetPrefab()) || !IsThrallZdo_c1(z)) return;
                Thrall t = _store_c1.FindByZdo(Pack4(z.m_uid));
                if (t == null) return;

                Vector3 p = z.GetPosition();
                // Gone plus the last position lets FreeAll_c1 respawn the thrall there and lets
                // List_c1 show where it was.
                t.Gone = true; t.X = p.x; t.Z = p.z;
                // An instance with an empty name keeps the stored name.
                t.Name = NameOf_c1(z).Length > 0 ? NameOf_c1(z) : t.Name;
                // The stored level is used when the field is absent, and the result is never below
                // 1.
                t.Level = Math.Max(1, z.GetInt(ZDOVars.s_level, t.Level));
                _storeDirty_c1 = true;
            }
            catch (Exception e) { Plugin.Log.LogDebug(@"P-VAMP-43c part 1 destroy hook: " + e.Message); }
        }

        /// <summary>
        /// A reconnecting owner reports a settler instance for one of their thralls by
        /// settler id. A freed one is removed and answered as freed; a valid one is
        /// re-owned by the server and filed again. Anything else is logged and ignored.
        /// </summary>
        private static void OnThrallRespawn_c1(long sender, ZPackage pkg)
        {
            ZDOID zdo = pkg.ReadZDOID();
            long sid = pkg.ReadLong();
            // The report is dropped unless the module is on, the sender resolves to an online
            // player and record, and AllowReport passes for thrall-respawn.
            if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer op, out PlayerRecord rec) || !AllowReport(sender, @"thrall-respawn")) return;

            EnsureStore_c1();
            ZDO z;

            Thrall t = _store_c1.Find(sid);
            bool freed = _store_c1.IsFreed(op.PlayerId, sid);
            // The instance is only looked up when an id was sent and a ZDO manager exists.
            z = zdo.IsNone() ? null : (ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zdo) : null);
            // Distance is measured from the reporting player's own ZDO. It stays NaN when there is
            // no settler instance or no player ZDO.
            bool maybeLoose = z != null && IsSettler43(z);
            float distance = maybeLoose && op.Zdo != null ? Vector3.Distance(op.Zdo.GetPosition(), z.GetPosition()) : float.NaN;
            // The thrall counts as known when it is on file or has a freed notice. Its owner is
            // the filed owner, the reporter when only a notice exists, or 0 otherwise.
            RespawnVerdict verdict = Thralls43c1.CheckRespawn(
                t != null || freed, t != null ? t.Owner : freed ? op.PlayerId : 0L, freed, op.PlayerId,
                maybeLoose, maybeLoose ? Settlers43b4.StateOf(z) : -1, maybeLoose ? Recruiter_c1(z) : 0L, distance);
            if (verdict == RespawnVerdict.Freed)
            {
                // The thrall was freed while its instance was stowed, so the reported instance is
                // destroyed. The owner gets the id back as freed, and its notice is cleared.
                if (maybeLoose) Destroy4(z);
                _store_c1.Freed.RemoveAll(delegate (FreedNotice f) { return f.Owner == op.PlayerId && f.SettlerId == sid; });
                _storeDirty_c1 = true;
                SendAnswer_c1(op.Uid, new List<long>{ sid }, new List<long>());
                return;
            }
            // Every verdict other than Freed and Ok is only logged.
            if (verdict != RespawnVerdict.Ok)
            {
                Plugin.Log.LogInfo(string.Format("{0}: thrall respawn report ignored ({1}).", op.Name, verdict));
                return;
            }

            Own43(z);
            z.Set(@"vg_s43_owner_kind", 2);
            // The settler id is written onto the instance so later lookups on it find this record.
            z.Set(@"vg_s43_settler_id", sid);
            Vector3 p = z.GetPosition();
            // The record now points at the new instance with its current position, and is no
            // longer marked gone.
            t.Zdo = Pack4(z.m_uid); t.Gone = false; t.X = p.x; t.Z = p.z; t.Prefab = z.GetPrefab();
            string nm = NameOf_c1(z); if (nm.Length > 0) t.Name = nm;
            _storeDirty_c1 = true;
        }

        /// <summary>
        /// A reconnecting owner asks after settler ids: the freed ones are answered as
        /// freed and cleared, the rest are answered as kept.
        /// </summary>
        private static void OnThrallAsk_c1(long sender, ZPackage pkg)
        {
            // The count is clamped to 0..16. A negative count reads no ids, and a count of 40
            // reads only the first 16.
            int n = Math.Max(0, Math.Min(pkg.ReadInt(), 16));
            List<long> asked = new List<long>();
            // The ids are read before the guards below.
            for (int i = 0; i < n; i++) asked.Add(pkg.ReadLong());

            if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer op, out PlayerRecord rec) || !AllowReport(sender, @"thrall-ask")) return;

            EnsureStore_c1();
            List<long> freed = new List<long>(), kept = new List<long>();
            foreach (long id in asked)
            {
                if (_store_c1.IsFreed(op.PlayerId, id))
                {
                    freed.Add(id);
                    // The notice is removed once it has been reported, so each freed id is
                    // answered as freed by one ask.
                    _store_c1.Freed.RemoveAll(delegate (FreedNotice f) { return f.Owner == op.PlayerId && f.SettlerId == id; });
                    _storeDirty_c1 = true;
                }
                else kept.Add(id);
            }
            SendAnswer_c1(op.Uid, freed, kept);
        }

        /// <summary>Send the freed and kept settler ids to one peer.</summary>
        private static void SendAnswer_c1(long uid, List<long> freed, List<long> kept)
        {
            // The layout is the freed count and its ids, then the kept count and its ids. The
            // receiver must read them in that order.
            ZPackage p = new ZPackage();
            p.Write(freed.Count); foreach (long id in freed) p.Write(id);
            p.Write(kept.Count); foreach (long id in kept) p.Write(id);
            VgNet.ToPeer(uid, @"VG_ThrallAnswer", p);
        }

        /// <summary>An admin aims at a settler; the aim is remembered with the time it came in.</summary>
        private static void OnThrallAim_c1(long sender, ZPackage pkg)
        {
            ZDOID target = pkg.ReadZDOID();
            if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer op, out PlayerRecord rec) || !AllowReport(sender, @"thrall-aim")) return;
            // A non-admin aim is dropped silently, after the shared guards.
            if (!IsAdminSender(sender)) return;

            // One aim is kept per peer uid, and a newer aim replaces the older one.
            Aims_c1[op.Uid] = new KeyValuePair<ZDOID, double>(target, Now_c1);
        }

        /// <summary>
        /// Hook the destroy event once per ZDO manager, check lives every 5 seconds,
        /// and save the store whenever it has changed.
        /// </summary>
        internal static void Tick43c1()
        {
            if (_register == null || ZDOMan.instance == null || !SettlementsModule43.Active) return;
            EnsureStore_c1();

            // The handler is attached again only when ZDOMan.instance changes. A new manager gets
            // the hook, and the same manager is never hooked twice.
            if (_hookedMan_c1 != ZDOMan.instance) { ZDOMan.instance.m_onZDODestroyed += OnZdoDestroyed_c1; _hookedMan_c1 = ZDOMan.instance; }

            double now = Now_c1;
            if (now >= _pollAt_c1)
            {
                // The next poll is set 5 ahead, so a poll at 100 means the next one comes at 105
                // or later.
                _pollAt_c1 = now + 5;
                PollLives_c1();
            }
            // The save comes after the poll, so thralls freed in this tick are written in the same
            // tick.
            if (_storeDirty_c1) SaveStore_c1();
        }

        /// <summary>The cause of this player's latest archived life, or empty.</summary>
        private static string LastCause_c1(long playerId)
        {
            List<ArchivedLife> arch = _register.Data.Archive;
            // The scan runs from the end, so the most recent archived life of the player decides
            // the cause. A null cause becomes empty.
            for (int i = arch.Count - 1; i >= 0; i--) if (arch[i].PlayerId == playerId) return arch[i].Cause ?? @"";
            return @"";
        }

        /// <summary>
        /// Free the thralls of owners whose vampire life ended or who are helpless;
        /// raise an event for an owner embraced again.
        /// </summary>
        private static void PollLives_c1()
        {
            foreach (PlayerRecord rec in _register.Data.Players.Values)
            {
                bool was;
                // On the first poll for a player, seen is false, so Detect has no earlier state to
                // compare with.
                bool seen = WasVampire_c1.TryGetValue(rec.PlayerId, out was);
                // The current state is stored for comparison on the next poll.
                WasVampire_c1[rec.PlayerId] = rec.IsVampire;
                LifeChange change = Thralls43c1.Detect(seen, was, rec.IsVampire);
                if (change == LifeChange.Ended)
                    FreeAll_c1(rec.PlayerId, Thralls43c1.FreeReason(LastCause_c1(rec.PlayerId)), true);
                else if (change == LifeChange.Embraced)
                    Events43c.RaiseOwnerEmbracedAgain(rec.PlayerId);
            }

            // The owners are snapshotted with ToList because FreeAll_c1 removes thralls from the
            // list while this loop runs.
            foreach (long owner in _store_c1.Thralls.Select(delegate (Thrall t) { return t.Owner; }).Distinct().ToList())
            {
                PlayerRecord rec = _register.Get(owner);
                // This pass also frees owners who are not vampires or who are helpless, even
                // without a change having been detected. Owners freed by the first pass no longer
                // appear in the snapshot.
                if (Thralls43c1.FreesThralls(rec != null && rec.IsVampire, Helpless(owner)))
                    FreeAll_c1(owner, Thralls43c1.FreeReason(LastCause_c1(owner)), true);
            }
        }

        /// <summary>Every hamlet as a decision input: position, biome, and placed; plus the centres themselves for spawn points.</summary>
        private static List<Place> Places_c1(out List<Vector3> centres)
        {
            List<Place> places = new List<Place>();
            centres = new List<Vector3>();
            foreach (ZDO h in AllWithPrefab43(@"VS_VillageHeart"))
            {
                if (h == null || !h.IsValid()) continue;
                Vector3 p = h.GetPosition();
                // A hamlet counts as placed unless its vg_s43_place_state is exactly 1.
                places.Add(new Place(p.x, p.z, Biome_c1(p), h.GetInt(@"vg_s43_place_state", 0) != 1));
                // centres is filled in step with places, so an index into places from JoinTarget
                // also selects its centre.
                centres.Add(p);
            }
            return places;
        }

        /// <summary>The hamlet's biome value.</summary>
        private static int Biome_c1(Vector3 p)
        {
            // Without a world generator, or when the lookup throws, the biome is 0.
            try { return WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) : 0; } catch { return 0; }
        }

        /// <summary>
        /// Every thrall of an owner becomes a loose settler, near a hamlet or at the
        /// place it stood. Returns how many thralls the owner had on file.
        /// </summary>
        private static int FreeAll_c1(long owner, string why, bool raise)
        {
            EnsureStore_c1();
            List<Thrall> mine = _store_c1.Of(owner);
            List<long> stowed = new List<long>();
            if (mine.Count > 0)
            {
                List<Place> places = Places_c1(out List<Vector3> centres);
                foreach (Thrall t in mine)
                {
                    // Each thrall is freed inside its own try block, so one failure does not stop
                    // the rest. Its bonds are forgotten either way.
                    try { FreeOne_c1(t, places, centres, stowed); }
                    catch (Exception e) { Plugin.Log.LogWarning(string.Format(@"P-VAMP-43c part 1: thrall {0} not freed cleanly: {1}", t.SettlerId, e.Message)); }
                    _store_c1.ForgetBonds(t.SettlerId, t.Zdo);
                }
                _store_c1.Thralls.RemoveAll(delegate (Thrall t) { return t.Owner == owner; });
                // Only thralls whose instance was gone get freed notices, for the owner to collect
                // later.
                foreach (long id in stowed) _store_c1.Freed.Add(new FreedNotice { Owner = owner, SettlerId = id });
                _storeDirty_c1 = true;

                Tell_c1(owner, @"$vg_thrall_freed");
                OnlinePlayer op = FindOnlineByPlayerId(owner);
                // An owner who is online gets the stowed ids at once, and all of that owner's
                // notices are then dropped as delivered. Offline owners keep them for
                // OnThrallAsk_c1 or a respawn report.
                if (op != null && stowed.Count > 0)
                {
                    SendAnswer_c1(op.Uid, stowed, new List<long>());
                    _store_c1.Freed.RemoveAll(delegate (FreedNotice f) { return f.Owner == owner; });
                }
                Plugin.Log.LogInfo(string.Format(@"Thralls: {0} thrall(s) of {1} freed ({2}; {3} were stowed).", mine.Count, _register?.Get(owner)?.Name ?? owner.ToString(System.Globalization.CultureInfo.InvariantCulture), why, stowed.Count));
                WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tthralls_freed\towner={1}\twhy={2}\tcount={3}", DateTime.UtcNow, owner, why, mine.Count));
            }
            if (raise)
            {
                // When raising, the bonds this owner had in progress are dropped and the event
                // fires, even if the owner had no thralls on file.
                if (_store_c1.Bonds.RemoveAll(delegate (BondRecord b) { return b.Vampire == owner; }) > 0) _storeDirty_c1 = true;
                Events43c.RaiseThrallsFreed(owner, why);
            }
            // The count is taken before the removal above, so it reports the thralls that were on
            // file.
            return mine.Count;
        }

        /// <summary>One thrall's freeing: a place to go (or none), and the instance transformed where one survives.</summary>
        private static void FreeOne_c1(Thrall t, List<Place> places, List<Vector3> centres, List<long> stowed)
        {
            // A gone thrall has no instance to look up.
            ZDO z = t.Gone ? null : Zdo4(t.Zdo);
            // An instance that is no longer a settler, or no longer this owner's thrall, is set
            // aside. The thrall is then spawned fresh, but it is not stowed unless it was gone.
            if (z != null && (!IsSettler43(z) || !Thralls43c1.IsThrallOf(OwnerKind_c1(z), Recruiter_c1(z), t.Owner))) z = null;

            Vector3 at = z != null ? z.GetPosition() : new Vector3(t.X, 0f, t.Z);
            // JoinTarget gives an index into places, or a negative value when no hamlet is chosen.
            int target = Thralls43c1.JoinTarget(places, at.x, at.z, Biome_c1(at));
            Vector3 centre = target >= 0 ? centres[target] : at;
            double a = Rng_c1.NextDouble() * Math.PI * 2;
            // The settler is placed on a 6-unit circle around the hamlet at a random angle. An
            // angle of 0 gives centre.x + 6 and centre.z. Without a hamlet, it stays where it is.
            Vector3 free = target >= 0 ? new Vector3(centre.x + (float)Math.Cos(a) * 6f, centre.y, centre.z + (float)Math.Sin(a) * 6f) : at;

            if (z != null)
            {
                // Captivity is read from the current owner before Own43 runs.
                bool wasCaptive = z.GetOwner() != 0;
                Own43(z);
                foreach (KeyValuePair<string, long> w in Thralls43c1.FreedWrites())
                {
                    // The value type depends on the key: vs_party is written as a bool,
                    // vs_recruiter as a long, and every other key as an int.
                    if (w.Key == @"vs_party") z.Set(w.Key, w.Value != 0);
                    else if (w.Key == @"vs_recruiter") z.Set(w.Key, w.Value);
                    else z.Set(w.Key, (int)w.Value);
                }
                z.Set(@"vs_home", centre);
                z.Set(ZDOVars.s_patrolPoint, free);
                z.Set(ZDOVars.s_patrol, true);
                // The instance is moved only when PlaceAtVillage allows it and a hamlet was
                // chosen. Otherwise only its home and patrol point change.
                if (Thralls43c1.PlaceAtVillage(true, wasCaptive) && target >= 0) z.SetPosition(Ground_c1(free));
                return;
            }

            if (t.Gone) stowed.Add(t.SettlerId);
            SpawnFreed_c1(t, Ground_c1(free), centre);
        }

        /// <summary>Raise a point above whatever ground is under it.</summary>
        private static Vector3 Ground_c1(Vector3 p)
        {
            // The point is raised above the terrain plus 0.5. A y of 0 over ground at 30 gives
            // 30.5. On an error the point is left unchanged.
            try { if (WorldGenerator.instance != null) p.y = Mathf.Max(p.y, WorldGenerator.instance.GetHeight(p.x, p.z)) + 0.5f; } catch { }
            return p;
        }

        /// <summary>Create an unowned wild settler from the thrall's record.</summary>
        private static void SpawnFreed_c1(Thrall t, Vector3 pos, Vector3 home)
        {
            // A missing or non-person prefab hash falls back to VS_Settler.
            int prefab = t.Prefab != 0 && Settlers43b4.IsPersonHash(t.Prefab) ? t.Prefab : @"VS_Settler".GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, prefab);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(prefab);
            z.Set(@"vs_state", 0);
            z.Set(@"vg_s43_owner_kind", 0);
            // The new instance carries the old settler id, so a reconnecting owner's report or ask
            // can refer to it.
            z.Set(@"vg_s43_settler_id", t.SettlerId);
            z.Set(@"vs_home", home);
            z.Set(ZDOVars.s_patrolPoint, pos);
            z.Set(ZDOVars.s_patrol, true);
            if (!string.IsNullOrEmpty(t.Name)) z.Set(@"vs_settlername", t.Name);
            // The name and level are only written when present, and the level only when above 1.
            if (t.Level > 1) z.Set(ZDOVars.s_level, t.Level);
            // Owner 0 leaves the new settler unowned.
            z.SetOwner(0L);
        }

        /// <summary>How many thralls a vampire has on file (0 with settlements off).</summary>
        internal static int ThrallCount43c1(long playerId)
        {
            if (!SettlementsModule43.Active || _register == null) return 0;
            EnsureStore_c1();
            // This counts only filed thralls. Bonds still in progress are not included.
            return _store_c1.Of(playerId).Count;
        }

        /// <summary>The thrall list of one owner for the command breakdown; every thrall of every owner when only is null. The neutral phrase when there are none.</summary>
        private static string List_c1(PlayerRecord only)
        {
            // Owners are collected from both thralls and bonds, so a vampire with only bonds in
            // progress is still listed. only narrows the list to one player.
            List<long> owners = _store_c1.Thralls.Select(delegate (Thrall t) { return t.Owner; })
                .Concat(_store_c1.Bonds.Select(delegate (BondRecord b) { return b.Vampire; }))
                .Distinct().Where(delegate (long id) { return only == null || id == only.PlayerId; }).ToList();
            if (owners.Count == 0) return @"$vg_cmd_c1_thrall_none";

            // Shown nights are capped at the quota: 5 nights with a quota of 3 display as 3 of 3.
            int quota = Module43c1.BondNights != null ? Module43c1.BondNights.Value : 3;
            List<string> lines = new List<string> { @"$vg_cmd_c1_thrall_head" };
            foreach (long owner in owners)
            {
                string who = _register.Get(owner)?.Name ?? owner.ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (Thrall t in _store_c1.Of(owner))
                {
                    ZDO z = t.Gone ? null : Zdo4(t.Zdo);
                    // A live instance gives the current position; otherwise the last stored x/z is
                    // shown.
                    Vector3 p = z != null ? z.GetPosition() : new Vector3(t.X, 0f, t.Z);
                    lines.Add(VgLang.T(@"$vg_cmd_c1_thrall_line", who, string.IsNullOrEmpty(t.Name) ? @"$vs_settler" : t.Name,
                        PrefabName4(t.Prefab), Thralls43c1.StateToken(z != null, z != null ? Settlers43b4.StateOf(z) : 0),
                        p.x.ToString(@"0", System.Globalization.CultureInfo.InvariantCulture), p.z.ToString(@"0", System.Globalization.CultureInfo.InvariantCulture)));
                }
                foreach (BondRecord b in _store_c1.Bonds.Where(delegate (BondRecord x) { return x.Vampire == owner; }))
                {
                    ZDO z = Zdo4(b.Zdo);
                    // A bond line shows the instance's name when it is live and named, and
                    // otherwise the settler id.
                    lines.Add(VgLang.T(@"$vg_cmd_c1_thrall_bond_line", who, z != null && NameOf_c1(z).Length > 0 ? NameOf_c1(z) : b.SettlerId.ToString(System.Globalization.CultureInfo.InvariantCulture), Math.Min(b.Nights, quota), quota));
                }
            }
            return LangParts.Concat(lines.ToArray());
        }
    }
}
