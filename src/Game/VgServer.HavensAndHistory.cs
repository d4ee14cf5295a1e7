/*
 * Server handlers for haven banners, an admin thrall bond and settlement history records, all
 * acting on networked ZDOs. A client report of a placed banner is queued in Pending43c2 with a
 * ten-second deadline, and RunPending43c2 (called from the handler and from Tick43c2) passes each
 * banner whose ZDO has arrived to CheckBanner43c2. CheckBanner43c2 either marks the banner checked
 * and, for the haven banner prefab, writes its owner and inert fields, or destroys it and drops
 * its recipe. Every ten seconds Tick43c2 also scans banners and settler prefabs: banners left
 * unchecked for a minute are rechecked or removed, and newcomers near a working haven become
 * thralls. History lines are appended to a string field on a place's anchor ZDO and read back
 * through an RPC or a command; Reset43c2 clears the shared queues and the sweep timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Part43c2;
using ZaltaVel.Settlements.Part53_4;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The server side of P-VAMP-43 (part 3) and P-VAMP-C1. It runs on the server and applies
    /// the rules of the Logic types to the ZDOs.
    /// </summary>
    internal static partial class VgServer
    {
        /// <summary>The admin's thrall bond: binds the settler the admin aimed at to a vampire. C1.</summary>
        private static string AdminBond_c1(OnlinePlayer self, PlayerRecord target)
        {
            KeyValuePair<ZDOID, double> aim;
            // The aim must exist and be no older than 30 on the Now_c1 clock; a missing caller
            // also ends here.
            if (self == null || !Aims_c1.TryGetValue(self.Uid, out aim) || Now_c1 - aim.Value > 30)
                return "$vg_cmd_c1_thrall_no_aim";
            // The aim is consumed as soon as it is found fresh, so any failure below needs a new
            // aim.
            Aims_c1.Remove(self.Uid);
            if (!target.IsVampire) return VgLang.T("$vg_cmd_c1_thrall_not_vampire", target.Name);

            // The aimed ZDO may have been destroyed since the aim was stored; GetZDO then yields
            // null and the bond is refused.
            ZDO settler = aim.Key.IsNone() ? null : ZDOMan.instance?.GetZDO(aim.Key);
            if (settler == null || !IsSettler43(settler) || Settlers43b4.IsCaptiveZdo(settler))
                return "$vg_cmd_c1_thrall_no_aim";
            // A settler already bound, or with any nonzero state, counts as taken.
            if (IsThrallZdo_c1(settler) || Settlers43b4.StateOf(settler) != 0) return "$vg_cmd_c1_thrall_taken";
            // Room is judged from the target's current party count against the configured maximum.
            if (!Thralls43c1.BandHasRoom(PartyCount43(target.PlayerId), ModConfig.MaxPartySize.Value))
                return VgLang.T("$vg_cmd_c1_thrall_full", target.Name);

            // The bond is written and stored before the settler joins the party, so the stored
            // record already holds the thrall.
            MakeThrall_c1(settler, target.PlayerId);
            SaveStore_c1();
            JoinParty_c1(target.PlayerId, settler);
            // An unnamed settler falls back to the generic settler token, both here and in the
            // reply below.
            Tell_c1(target.PlayerId, VgLang.T("$vg_thrall_bond_done",
                string.IsNullOrEmpty(NameOf_c1(settler)) ? "$vs_settler" : NameOf_c1(settler)));
            // The log line is tab-separated with an invariant-culture UTC timestamp, so it reads
            // the same on every server locale.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tthrall_admin_bond\towner={1}\tsettler={2}",
                DateTime.UtcNow, target.PlayerId, SettlerId_c1(settler, false)));
            return VgLang.T("$vg_cmd_c1_thrall_bonded",
                string.IsNullOrEmpty(NameOf_c1(settler)) ? "$vs_settler" : NameOf_c1(settler), target.Name);
        }

        // ----- P-VAMP-43 (part 3): settlers.

        private static double Now43c2 { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>Empties what a new world must not inherit. 43c2.</summary>
        internal static void Reset43c2()
        {
            // Pending deadlines, unconfirmed timestamps and the sweep time all use
            // realtimeSinceStartup, so they mean nothing once the world changes.
            Pending43c2.Clear();
            Unconfirmed43c2.Clear();
            _sweepAt43c2 = 0;
        }

        /// <summary>Handles the report-new-banner operation.</summary>
        private static void OnHavenPlaced43c2(long sender, ZPackage pkg)
        {
            // The id is read before any check, so the package is consumed even when the report is
            // then ignored.
            ZDOID id = pkg.ReadZDOID();
            OnlinePlayer self; PlayerRecord rec;
            if (!SettlementsModule43.Active || !Ready(sender, out self, out rec)) return;
            // Reports are dropped when AllowReport refuses them, when the id is empty, or once
            // MaxPending43c2 entries are queued.
            if (!AllowReport(sender, "haven-placed") || id.IsNone() || Pending43c2.Count >= MaxPending43c2) return;
            // The banner's ZDO may not have reached the server yet, so the report waits up to ten
            // seconds; reported at 100, it is dropped at the first run after 110.
            Pending43c2.Add(new PendingBanner43c2 { Id = id, Uid = self.Uid, Until = Now43c2 + 10 });
            // A banner whose ZDO is already known is handled at once rather than on the next tick.
            RunPending43c2();
        }

        /// <summary>Confirms every banner whose ZDO has now arrived. 43c1.</summary>
        private static void RunPending43c2()
        {
            double now = Now43c2;
            // Walking backwards lets RemoveAt drop entries without skipping the one that follows.
            for (int i = Pending43c2.Count - 1; i >= 0; i--)
            {
                PendingBanner43c2 p = Pending43c2[i];
                ZDO z = ZDOMan.instance?.GetZDO(p.Id);
                // A ZDO not yet present keeps its entry until the deadline passes, then the entry
                // is silently discarded.
                if (z == null) { if (now > p.Until) Pending43c2.RemoveAt(i); continue; }
                // The entry is removed before the check, so a report is checked only once whatever
                // the outcome.
                Pending43c2.RemoveAt(i);
                CheckBanner43c2(z, p.Uid, reported: true);
            }
        }

        /// <summary>Confirms a haven banner or removes it, dropping the materials. It verifies
        /// the claim because it cannot trust a client. 43c2.</summary>
        private static void CheckBanner43c2(ZDO zdo, long uid, bool reported)
        {
            OnlinePlayer self; PlayerRecord rec;
            // If the player behind uid is not ready, nothing is decided and the banner is left for
            // the unconfirmed sweep.
            if (!Ready(uid, out self, out rec)) return;
            string prefab = HavenBanner43c2.PrefabOf(zdo);
            UnityEngine.Vector3 at = zdo.GetPosition();
            // Only a client report measures the builder's distance (NaN if the player has no ZDO);
            // the sweep path passes 0 so distance cannot disqualify it.
            float d = reported
                ? (self.Zdo != null ? UnityEngine.Vector3.Distance(self.Zdo.GetPosition(), at) : float.NaN)
                : 0f;

            // ReportCounts decides from validity, prefab, the checked flag, the creator and the
            // distance whether this check proceeds at all.
            if (!Haven43c2.ReportCounts(zdo.IsValid(), prefab,
                    zdo.GetBool("vg_s43_banner_checked", false),
                    zdo.GetLong(ZDOVars.s_creator, 0L), self.PlayerId, d)) return;

            bool isVampire = rec != null && rec.IsVampire;
            bool isBanner = prefab == "VG_HavenBanner";
            // The undercroft test and the coffin distance apply only to a vampire placing the
            // haven banner; for anything else the coffin distance stays NaN.
            bool undercroft = isVampire && isBanner && HavenBanner43c2.InsideUndercroft(at, null);
            float coffinDist = (isVampire && isBanner)
                ? HavenBanner43c2.OwnCoffinDistance(self.PlayerId, at, Module43c2.CoffinReach.Value, out _)
                : float.NaN;

            HavenPlace43c2 r = Haven43c2.CheckPlacement(prefab, isVampire, undercroft, coffinDist,
                Module43c2.CoffinReach.Value);
            if (r == HavenPlace43c2.Ok)
            {
                // The server takes ownership before writing, so its values are the ones that
                // spread to peers.
                Own43(zdo);
                zdo.Set("vg_s43_banner_checked", true);
                if (isBanner)
                {
                    // Only the haven banner prefab gets owner and variant fields; other accepted
                    // prefabs are just marked checked.
                    zdo.Set("vg_s43_banner_variant", 1);
                    zdo.Set("vg_s43_haven_owner", self.PlayerId);
                    zdo.Set("vg_s43_haven_inert", false);
                    Plugin.Log.LogInfo("P-VAMP-43c part 2: haven banner of " + self.Name + " confirmed (" +
                        (undercroft ? "undercroft" : "coffin") + ").");
                }
                // A confirmed banner leaves the unconfirmed table so the sweep no longer times it.
                Unconfirmed43c2.Remove(zdo.m_uid);
                return;
            }
            // Results for which Removes is false leave the piece standing and unconfirmed.
            if (!Haven43c2.Removes(r)) return;
            Remove43c2(zdo);
            Unconfirmed43c2.Remove(zdo.m_uid);
            // The leading 0 marks a placement result; assignment refusals use 1 on the same RPC.
            VgNet.ToPeer(self.Uid, "VG_HavenResult", VgNet.Pkg(0, (int)r, Haven43c2.PlacementToken(r)));
            Plugin.Log.LogInfo("P-VAMP-43c part 2: banner " + prefab + " of " + self.Name + " removed (" +
                r + "), materials dropped.");
        }

        /// <summary>Removes a piece the server does not accept: refunds its recipe and destroys it. 43c2.</summary>
        private static void Remove43c2(ZDO zdo)
        {
            // Refunds spawn one metre above the piece so they land on top of it.
            UnityEngine.Vector3 origin = zdo.GetPosition() + UnityEngine.Vector3.up;
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null && piece.m_resources != null)
                {
                    foreach (var req in piece.m_resources)
                    {
                        // Only recoverable requirements with an item are refunded.
                        if (req == null || req.m_resItem == null || !req.m_recover) continue;
                        var dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(req.m_resItem.gameObject));
                        int remaining = req.m_amount;
                        // Each amount is split into stacks of at most the item's stack size, never
                        // less than one; 25 with a stack size of 10 gives 10, 10 and 5.
                        while (dropPrefab != null && remaining > 0)
                        {
                            var go = UnityEngine.Object.Instantiate(dropPrefab, origin, UnityEngine.Quaternion.identity);
                            var drop = go.GetComponent<ItemDrop>();
                            // A prefab without ItemDrop stops that requirement's refund after one
                            // spawned object.
                            if (drop == null) break;
                            int stack = Mathf.Min(remaining, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                            drop.SetStack(stack);
                            ItemDrop.OnCreateNew(drop);
                            remaining -= stack;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-43c part 2 refund: " + e.Message); }
            // Destruction sits in its own try, so a failed refund still removes the piece;
            // ownership is taken first so this session may destroy it.
            try { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-43c part 2 removal: " + e.Message); }
        }

        /// <summary>The server's half of P-VAMP-43c part 2, driven from Update: runs the pending
        /// reports and, every ten seconds, sweeps the unconfirmed banners and the newcomers.</summary>
        internal static void Tick43c2()
        {
            // Nothing runs until the module is active and both the ZDO manager and the register
            // exist.
            if (!SettlementsModule43.Active || ZDOMan.instance == null || _register == null) return;
            // Pending reports are retried every tick, not only every ten seconds.
            if (Pending43c2.Count > 0) RunPending43c2();

            double now = Now43c2;
            // The sweep runs at most once per ten seconds: a sweep at 100 sets the next for 110.
            if (now < _sweepAt43c2) return;
            _sweepAt43c2 = now + 10;

            // Index 0 is read as the banners and every later list as settlers, matching the
            // banner-first prefab order.
            List<ZDO>[] scan = AllWithPrefabs43(Sweep43c2Prefabs);
            List<ZDO> havens = scan[0];
            SweepUnconfirmed43c2(havens, now);
            SweepNewcomers43c2(havens, scan);
        }

        /// <summary>Every prefab a haven scan needs, banner first. 43c2.</summary>
        private static string[] Sweep43c2List()
        {
            // Slot 0 is reserved for the banner and the settler prefabs follow in their own order.
            var names = new string[Places43b.SettlerPrefabs.Length + 1];
            names[0] = "VG_HavenBanner";
            Array.Copy(Places43b.SettlerPrefabs, 0, names, 1, Places43b.SettlerPrefabs.Length);
            return names;
        }

        /// <summary>Checks a banner left unconfirmed for a minute against its builder, and removes
        /// it when the builder is not online. 43c2.</summary>
        private static void SweepUnconfirmed43c2(List<ZDO> havens, double now)
        {
            // Banners seen this sweep are recorded so stale timestamps can be pruned afterwards.
            var seen = new HashSet<ZDOID>();
            foreach (ZDO z in havens)
            {
                if (z == null || !z.IsValid()) continue;
                // Banners that already have an owner or the checked flag are not timed at all.
                if (z.GetLong("vg_s43_haven_owner", 0L) != 0) continue;       // already a haven
                if (z.GetBool("vg_s43_banner_checked", false)) continue;
                seen.Add(z.m_uid);

                // The first sighting only starts the clock; nothing is decided that sweep.
                if (!Unconfirmed43c2.TryGetValue(z.m_uid, out double since)) { Unconfirmed43c2[z.m_uid] = now; continue; }

                // A banner first seen at 100 is acted on at the first sweep at or after 160.
                if (now - since < 60) continue;     // the confirmation may still be in flight

                long creator = z.GetLong(ZDOVars.s_creator, 0L);
                long onlineUid = 0;
                // The creator is matched against online module sessions; a creator of 0 never
                // matches.
                foreach (ModuleOnline s in OnlineForModules())
                    if (creator != 0 && s.PlayerId == creator) { onlineUid = s.Uid; break; }
                // An online builder gets the same check as a report, with distance 0 since no
                // report was made.
                if (onlineUid != 0) CheckBanner43c2(z, onlineUid, reported: false);
                else
                {
                    Remove43c2(z);
                    Plugin.Log.LogInfo("P-VAMP-43c part 2: an unconfirmed haven banner was removed " +
                        "(its builder is not online), materials dropped.");
                }
                // The timestamp is dropped whatever the outcome; a banner still unchecked starts a
                // new minute on the next sweep.
                Unconfirmed43c2.Remove(z.m_uid);
            }

            // Entries for banners absent from this scan are collected first and removed
            // afterwards, since a Dictionary cannot change while it is enumerated.
            var gone = new List<ZDOID>();
            foreach (var kv in Unconfirmed43c2) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (ZDOID id in gone) Unconfirmed43c2.Remove(id);
        }

        /// <summary>Makes thralls of the newcomers whose home lies by a working haven. 43c2.</summary>
        private static void SweepNewcomers43c2(List<ZDO> havens, List<ZDO>[] scan)
        {
            // The settler list is merged only once, and only if some banner works.
            List<ZDO> settlers = null;
            foreach (ZDO banner in havens)
            {
                if (banner == null || !banner.IsValid()) continue;
                long owner = banner.GetLong("vg_s43_haven_owner", 0L);
                // Banners without an owner or that are inert are skipped according to
                // Haven43c2.Works.
                if (Haven43c2.Works(true, owner, banner.GetBool("vg_s43_haven_inert", false)) == false) continue;

                if (settlers == null)
                {
                    settlers = new List<ZDO>();
                    for (int p = 1; p < scan.Length; p++) settlers.AddRange(scan[p]);
                }
                UnityEngine.Vector3 at = banner.GetPosition();
                foreach (ZDO s in settlers)
                {
                    if (s == null || !s.IsValid() || Settlers43b4.IsCaptiveZdo(s)) continue;
                    // A settler without a stored home is judged from where it stands now.
                    UnityEngine.Vector3 home = s.GetVec3("vs_home", s.GetPosition());
                    // The home-to-banner distance and a 4-metre reach go to NewcomerBecomesThrall
                    // along with state, owner kind and recruiter.
                    if (!Haven43c2.NewcomerBecomesThrall(true, owner, s.GetInt("vs_state", 0),
                        s.GetInt("vg_s43_owner_kind", 0),
                        s.GetLong("vs_recruiter", 0L), UnityEngine.Vector3.Distance(home, at),
                        4f)) continue;

                    // Ownership is taken before the settler's recruiter, owner kind and party flag
                    // are rewritten.
                    Own43(s);
                    s.Set("vs_recruiter", owner);
                    s.Set("vg_s43_owner_kind", 2);
                    s.Set("vs_party", false);
                }
            }
        }

        /// <summary>Whether a banner may take this settler. Silent when either is missing;
        /// tells the player why about anything else. 43c2.</summary>
        private static bool AssignAllowed43c2(long uid, ZDO banner, ZDO settler)
        {
            // A missing banner or settler is refused without sending anything to the player.
            if (banner == null || settler == null) return false;
            HavenAssign43c2 r = Haven43c2.CheckAssign(HavenBanner43c2.IsHaven(banner),
                banner.GetLong("vg_s43_haven_owner", 0L),
                banner.GetBool("vg_s43_haven_inert", false),
                settler.GetInt("vg_s43_owner_kind", 0),
                settler.GetLong("vs_recruiter", 0L));
            if (r == HavenAssign43c2.Ok) return true;
            // The leading 1 marks an assignment result on the shared result RPC.
            VgNet.ToPeer(uid, "VG_HavenResult", VgNet.Pkg(1, (int)r, Haven43c2.AssignToken(r)));
            return false;
        }

        /// <summary>43c2: the owner's haven banners go inert.</summary>
        internal static void OnThrallsFreed43c2(long ownerPlayerId, string why)
        {
            // Only the server changes banners; on a client the call does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            int stood = 0;
            foreach (ZDO z in AllWithPrefab43("VG_HavenBanner"))
            {
                if (z == null || !z.IsValid()) continue;
                // GoesInert picks the banners of this owner; ownership is taken before each is
                // marked inert.
                if (!Haven43c2.GoesInert(true, z.GetLong("vg_s43_haven_owner", 0L), ownerPlayerId)) continue;
                Own43(z);
                z.Set("vg_s43_haven_inert", true);
                stood++;
            }
            // The log line is written only when at least one banner changed.
            if (stood > 0) Plugin.Log.LogInfo("P-VAMP-43c part 2: " + stood +
                " haven banner(s) of player " + ownerPlayerId + " are inert (" + why + ").");
        }

        /// <summary>43c2: the owner was embraced again; their haven banners work again.</summary>
        internal static void OnOwnerEmbracedAgain43c2(long ownerPlayerId)
        {
            // Server-only, like the freeing above.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            int woke = 0;
            foreach (ZDO z in AllWithPrefab43("VG_HavenBanner"))
            {
                if (z == null || !z.IsValid()) continue;
                // WakesUp is given the current inert flag, so a banner is counted only when it
                // actually comes back to work.
                bool wakes = Haven43c2.WakesUp(true, z.GetLong("vg_s43_haven_owner", 0L),
                    z.GetBool("vg_s43_haven_inert", false), ownerPlayerId);
                if (!wakes) continue;
                Own43(z);
                z.Set("vg_s43_haven_inert", false);
                woke++;
            }
            if (woke > 0) Plugin.Log.LogInfo("P-VAMP-43c part 2: " + woke +
                " haven banner(s) of player " + ownerPlayerId + " work again.");
        }

        /// <summary>The world time in seconds and the in-game day. The history records by the day.</summary>
        private static long WorldNow53_4 =>
            ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
        /// <summary>
        /// Both values fall back to 0 when the world or environment objects do not exist yet.
        /// </summary>
        private static long Today53_4 =>
            EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0L;

        /// <summary>The two operations the history adds: the read on the server and its answer on the client. 53/4.</summary>
        internal static void RegisterRpcs53_4(ZRoutedRpc rpc)
        {
            // The read is handled on the server and the answer on the client, so both sides
            // register the pair.
            VgNet.Server(rpc, "VG_L534HistoryRead", OnHistoryRead53_4);
            VgNet.Client(rpc, "VG_L534History", HistoryClient53_4.OnAnswer);
        }

        /// <summary>Appends a line to a settlement's record on its anchor, server-side.</summary>
        internal static bool HistoryAdd53_4(ZDO anchor, long day, string token, string[] args, bool oncePerDay = false)
        {
            // Writes happen only on the server and only to a valid anchor.
            if (anchor == null || !anchor.IsValid() || ZNet.instance == null || !ZNet.instance.IsServer())
                return false;
            // Tokens that IsHistoryToken does not accept are refused before anything is read.
            if (!SettlementHistory53_4.IsHistoryToken(token)) return false;
            try
            {
                string was = anchor.GetString("vg_l534_history", "");
                // A negative day means the current in-game day; the event handlers below pass -1.
                string now = SettlementHistory53_4.Append(was, day < 0 ? Today53_4 : day, token, args, oncePerDay);
                if (now == was) return false;         // once a day and demanded twice, or nothing changed
                // Ownership is taken only when the text changed, just before writing it.
                Own43(anchor);
                anchor.Set("vg_l534_history", now);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Settlement history: a line was not written: " + e.Message); return false; }
        }

        /// <summary>Appends to one place's record, naming it by its id.</summary>
        internal static bool HistoryAdd53_4(long placeId, long day, string token, string[] args, bool oncePerDay = false)
        {
            // Places_b5 is called before Anchors_b5 is read; an id with no anchor returns false.
            Places_b5(false);
            return Anchors_b5.TryGetValue(placeId, out var z) && HistoryAdd53_4(z, day, token, args, oncePerDay);
        }

        /// <summary>Appends to the place within eight metres of a spot.</summary>
        internal static bool HistoryAddAt53_4(UnityEngine.Vector3 at, long day, string token, string[] args,
            bool oncePerDay = false)
        {
            // Only x and z are passed to PlaceAt, with an 8-metre reach, so the spot's height does
            // not matter.
            var near = Takeover43b.PlaceAt(Places_b5(false), at.x, at.z, 8f);
            return near != null && HistoryAdd53_4(near.Id, day, token, args, oncePerDay);
        }

        //  The events the server already handles, and their lines. The clan is named by its token and
        // never by its name, so the record does not change what a player sees if a clan is renamed.

        internal static void OnPlaceTaken53_4(PlaceRef43 p, string clan, bool adminTakeover)
        {
            if (p == null) return;
            // The history line is written before the refugee step, and that step has its own try,
            // so a refugee failure cannot lose the line.
            HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_taken", new[] { VampireClans24.DisplayToken(clan) });
            try { if (Config53_4.RefugeesOn) Flee53_4(p, adminTakeover); }
            catch (Exception e) { Plugin.Log.LogWarning("Refugees: " + e.Message); }
        }

        internal static void OnPlaceFreed53_4(PlaceRef43 p, long freer)
        {
            if (p == null) return;
            // A freer of 0, or one with no registered name, gets the unnamed line.
            string name = freer != 0 ? _register?.Get(freer)?.Name : null;
            if (string.IsNullOrEmpty(name)) HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_freed", null);
            else HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_freed_by", new[] { name });
        }

        internal static void OnPlacePeopled53_4(PlaceRef43 p)
        {
            // Once per day, so a place repeopled several times in a day records one line.
            if (p != null) HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_people_back", null, oncePerDay: true);
        }

        /// <summary>A person of a place was killed: by a clan's raid, or by a vampire player.</summary>
        internal static void OnPersonKilled53_4(PlaceRef43 p, long killerPlayerId, string bloodreaverClan)
        {
            if (p == null) return;
            // A clan raid is recorded only when no player is the killer; a player's kill is
            // recorded only if that player is a vampire, so other kills leave no line.
            if (killerPlayerId == 0 && !string.IsNullOrEmpty(bloodreaverClan))
                HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_raided", new[] { VampireClans24.DisplayToken(bloodreaverClan) }, oncePerDay: true);
            else if (killerPlayerId != 0)
            {
                var r = _register?.Get(killerPlayerId);
                if (r != null && r.IsVampire) HistoryAdd53_4(p.Id, -1, "$vg_l534_hist_attacked", new[] { r.Name }, oncePerDay: true);
            }
        }

        internal static void OnMissionDelivered53_4(ZDO place, string player, int count, string item)
        {
            // The item shows as its shared name, as the raw id when that is null, or as empty when
            // no item is given.
            string name = string.IsNullOrEmpty(item) ? "" : (SettlerWork.SharedName(item) ?? item);
            HistoryAdd53_4(place, -1, "$vg_l534_hist_delivered",
                new[] { player ?? "", count.ToString(CultureInfo.InvariantCulture), name });
        }

        /// <summary>Reads a place's record from its board; the text goes back to the reader alone.</summary>
        private static void OnHistoryRead53_4(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            OnlinePlayer self; PlayerRecord rec;
            if (!SettlementsModule43.Active || !Ready(sender, out self, out rec)) return;
            // Reads are rate-limited per sender, keyed by the sender id as an invariant string.
            bool allowed = HistoryReads53_4.Allow(sender.ToString(CultureInfo.InvariantCulture),
                Time.realtimeSinceStartupAsDouble, 1d);
            ZDO placed = id.IsNone() ? null : ZDOMan.instance?.GetZDO(id);
            // Only the board prefab is accepted as a place; its anchor is then looked up from the
            // board's position.
            bool isPlace = placed != null && placed.GetPrefab() == BoardHash43b3;
            ZDO anchor = null;
            if (isPlace) PlaceOf43b3(placed.GetPosition(), out anchor);
            // Distance is NaN when the id is not a board or the player has no ZDO; CheckRead
            // weighs it with the place, anchor and rate results.
            float dist = isPlace && self.Zdo != null ? UnityEngine.Vector3.Distance(self.Zdo.GetPosition(), placed.GetPosition()) : float.NaN;
            HistoryVerdict53 v = SettlementHistory53_4.CheckRead(isPlace, anchor != null, dist, allowed);
            if (v == HistoryVerdict53.Busy) return;                // the coalescer gets no answer
            // Only an Ok verdict sends the record; other verdicts send empty text with the verdict
            // code.
            string text = v == HistoryVerdict53.Ok ? SettlementHistory53_4.RenderAll(anchor.GetString("vg_l534_history", "")) : "";
            // The answer echoes the board id so the client can match it to its request.
            VgNet.ToPeer(self.Uid, "VG_L534History", VgNet.Pkg(id, (int)v, text));
        }

        /// <summary>What a player is told about a settlement near them.</summary>
        private static string RunCommand53_4(OnlinePlayer self, string sub, string[] a)
        {
            int n;
            // Anything other than the settlement subcommand, or arguments ParseCommand rejects,
            // returns null.
            if (sub != "settlement" || !SettlementHistory53_4.ParseCommand(a, out n)) return null;
            if (!SettlementsModule43.Active) return "$vg_cmd_p43_settlement_off";
            // A negative parsed number means the arguments were not usable and the usage text is
            // returned.
            if (n < 0) return "$vg_l534_cmd_usage";
            if (self == null || self.Zdo == null) return "$vg_cmd_p43_settlement_no_player";
            UnityEngine.Vector3 p = self.Zdo.GetPosition();
            var rows = ListRows_b5();
            // PickIndex chooses among rows that have an anchor, using the requested number and the
            // player's x and z.
            int i = Takeover43b.PickIndex(rows, n, p.x, p.z, r => r.HasAnchor);
            if (i < 0 || !rows[i].HasAnchor || !Anchors_b5.TryGetValue(rows[i].Id, out ZDO anchor) || anchor == null)
                return "$vg_cmd_p43b5_no_place";
            var r0 = rows[i];
            return VgLang.Concat(new[] {
                VgLang.T("$vg_l534_cmd_head", i + 1, Takeover43b.KindToken(r0.Kind), Num_b5(r0.X), Num_b5(r0.Z)),
                "\n",
                SettlementHistory53_4.RenderAll(anchor.GetString("vg_l534_history", "")) });
        }

        /// <summary>The prefab name of a ZDO, "" if it is unknown. 53/4.</summary>
        private static string PrefabOf53_4(ZDO z)
        {
            // A prefab with no known name yields an empty string rather than null.
            return PrefabName_b5(z.GetPrefab()) ?? "";
        }

        /// <summary>Puts a spot on the ground, never below it, and half a metre above. 53/4.</summary>
        private static UnityEngine.Vector3 Ground53_4(UnityEngine.Vector3 p)
        {
            // The height is raised to ground level when below it, then lifted half a metre: y 10
            // over ground 12 gives 12.5, y 15 gives 15.5; any exception leaves the spot unchanged.
            try { if (WorldGenerator.instance != null) p.y = Mathf.Max(p.y, WorldGenerator.instance.GetHeight(p.x, p.z)) + 0.5f; }
            catch { }
            return p;
        }

        /// <summary>Whether a ZDO is simulated now: owned by another peer, or owned here with an
        /// instance in the scene. 59a.</summary>
        private static bool Simulated53_4(ZDO z)
        {
            long owner = z.GetOwner();
            // An unowned ZDO is not simulated anywhere.
            if (owner == 0) return false;
            if (owner != ZDOMan.GetSessionID()) return true;
            // When this session owns it, it counts only if an instance exists in the scene.
            return ZNetScene.instance != null && ZNetScene.instance.FindInstance(z) != null;
        }

        /// <summary>What the refugees' scheduler is given: each place in order, and for a friendly
        /// one its beds, its living settlers and how many refugees are coming towards it (59a).</summary>
        private static List<RefugePlace53> RefugePlaces53_4(List<PlaceRef43> places)
        {
            var result = new List<RefugePlace53>();
            var coming = new List<UnityEngine.Vector3>();
            // Destinations of refugees still on the way (state 1) are gathered once and reused for
            // every place.
            foreach (ZDOID id in RefugeeIds53_4)
            {
                ZDO q = ZDOMan.instance.GetZDO(id);
                if (q == null || !q.IsValid() || q.GetInt("vg_l534_ref_state", 0) != 1) continue;
                coming.Add(q.GetVec3("vg_l534_ref_dest", UnityEngine.Vector3.zero));
            }
            foreach (PlaceRef43 p in places)
            {
                // Built requires an anchor; every place gets an entry, but only friendly ones get
                // counts.
                var rp = new RefugePlace53 { Id = p.Id, X = p.X, Z = p.Z, Kind = p.Kind, State = p.State,
                    Built = p.HasAnchor && p.Built, Ashlands = Village56.NoAshlands56Game.At(p.X, p.Z) };
                if (Refugees53_4.Friendly(rp, 0))
                {
                    // The nearby ZDOs are copied into a new list before they are walked.
                    foreach (ZDO z in new List<ZDO>(ZdosNear_b5(new UnityEngine.Vector3(p.X, p.Y, p.Z), p.Radius)))
                    {
                        string pf = PrefabOf53_4(z);
                        // Beds are counted by prefab; living settlers need health above zero and
                        // must not be refugees still in transit.
                        if (SettlerBeds52_2.IsBed(pf)) rp.Beds++;
                        else if (Places43b.IsSettlerPrefab(pf) && z.GetFloat(ZDOVars.s_health, 1f) > 0f
                            && z.GetInt("vg_l534_ref_state", 0) != 1) rp.Living++;
                    }
                    // A refugee counts as incoming when its destination lies within the place's
                    // radius by SettlementServer43.Flat.
                    foreach (UnityEngine.Vector3 d in coming)
                        if (SettlementServer43.Flat(d.x, d.z, p.X, p.Z) <= p.Radius) rp.Incoming++;
                }
                // Places are added in the order given, friendly or not.
                result.Add(rp);
            }
            return result;
        }
    }
}
