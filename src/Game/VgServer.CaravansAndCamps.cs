/*
 * Runs the server side of mission boards, caravans and part 4's camp bookkeeping. Each network
 * handler reads its whole package first, then drops the report or answers with a verdict. A report
 * must pass the module switch, Ready and AllowReport, and the pure Missions43b, Caravans43b and
 * Camps43b classes decide the outcome before any ZDO is written or any reply goes to the peer's
 * uid. Several pieces of state are shared across calls: the place lists read after Places43b3, the
 * runner map GoodsRunners43b3 with its trader set GoodsWithTrader43b3, and a per-world part 4
 * store. Tick43b4 loads that store first, hooks ZDO destruction, drains the totem and death queues
 * the hook fills, and saves the store when it is dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b3;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Server rules 43: the mission board (the place's counter keyed by board id, the jobs of the day, hand-ins of
    /// materials and broken totems), the travelling caravan (a courier asks for its route, is sent with cargo and can be
    /// ambushed), and part 4's camp store, totem scan and destroy hook. Every answer carries the sender's uid.
    /// Every rule is decided in its pure class.
    /// </summary>
    internal static partial class VgServer
    {
        // -------------------------------------------------------------------
        // 43 part B3 - the mission board and the caravans.
        // -------------------------------------------------------------------

        /// <summary>A delivery to a mission board was reported (board, slot, amount).</summary>
        private static void OnMissionDeliver43b3(long sender, ZPackage pkg)
        {
            // All three fields are read before any check, in the order the sender wrote them, so a
            // dropped report still consumes its package.
            ZDOID board = pkg.ReadZDOID(); var slot = (MissionSlot43)pkg.ReadInt(); int amount = pkg.ReadInt();

            // A report that fails these gates is dropped without any reply; Ready also supplies
            // the peer and its player record.
            if (!SettlementsModule43.Active || !Ready(sender, out var peer, out var record)) { return; }
            // A slot number outside the two known slots is ignored, again with no answer.
            if (slot != MissionSlot43.Shared && slot != MissionSlot43.Personal) { return; }
            // Unlike the earlier gates, a rate-limited report is answered, with Busy, so the
            // client learns why nothing happened.
            if (!AllowReport(sender, "mission-deliver")) { MissionReply43b3(peer.Uid, board, slot, MissionVerdict43.Busy, null, 0); return; }
            // A none id or an unloaded board gives a null ZDO, and typed then stays false, so
            // CheckRead receives the failure instead of this code throwing.
            var z = board.IsNone() ? null : ZDOMan.instance?.GetZDO(board);
            bool typed = z != null && z.GetPrefab() == BoardHash43b3;
            ZDO place = null;
            // The place is looked up only for a real board; otherwise place stays null and None is
            // passed on.
            MissionPlace43 where = typed ? PlaceOf43b3(z.GetPosition(), out place) : MissionPlace43.None;
            // The distance is NaN when the board is not typed or the peer has no ZDO, and
            // CheckRead receives it as is.
            float dist = typed && peer.Zdo != null ? Vector3.Distance(peer.Zdo.GetPosition(), z.GetPosition()) : float.NaN;
            // This first verdict gates everything after it: shunning, loading the board state, and
            // finally CheckDeliver.
            MissionVerdict43 that = Missions43b.CheckRead(typed, where, dist, StateOf43b3(place));

            if (that == MissionVerdict43.Ok)
            {
                // Shunned gets the vampire flag and, only at a VsPlace, whether the player is
                // revealed there; a shunned player is told NoJob.
                if (Answers44.Shunned(record != null && record.IsVampire, where == MissionPlace43.VsPlace && RevealedHere44(peer.PlayerId, place))) { MissionReply43b3(peer.Uid, board, slot, MissionVerdict43.NoJob, null, 0); return; }
            }
            MissionBoardState43 st = null;
            if (that == MissionVerdict43.Ok)
            {
                // The board state is loaded and today's jobs are posted for this player; it is
                // saved at once only when Post43b3 returns true.
                st = Load43b3(z);
                if (Post43b3(z, st, Today43b3(), peer.PlayerId)) { Save43b3(z, st); }
            }
            // CheckDeliver receives the earlier verdict, so a failed read falls through with st
            // still null.
            MissionVerdict43 v = Missions43b.CheckDeliver(that, st, slot, peer.PlayerId, amount);
            // Claim runs only after CheckDeliver approves, and its own verdict replaces v.
            if (v == MissionVerdict43.Ok) { v = st.Claim(slot, peer.PlayerId, peer.Name); }
            if (v != MissionVerdict43.Ok) { MissionReply43b3(peer.Uid, board, slot, v, null, 0); return; }
            // The claim is saved before payment, so the board keeps it even if a later step fails.
            Save43b3(z, st);
            MissionJob43 job = st.JobOf(slot, peer.PlayerId);
            int coins;
            // reptaken is the standing that was actually added, 0 away from a heart; coins comes
            // back through the out parameter.
            int reptaken = Pay43b3(peer.PlayerId, where, place, job, out coins);
            MissionReply43b3(peer.Uid, board, slot, v, job, coins);
            // Only delivery jobs raise the part 53 hook; totem jobs are paid by OnTotemBroken43b3.
            if (job != null && job.Kind == MissionKind43.Deliver) { OnMissionDelivered53_4(place, peer.Name, job.Count, job.Item); }
            Plugin.Log.LogInfo("Mission: " + peer.Name + " delivered " + job.Count + " " + job.Item + " (" + slot + ") at board " + board
                + ": " + coins + " coins" + (reptaken != 0 ? ", standing " + reptaken.ToString("+0;-0", CultureInfo.InvariantCulture) : "") + ".");
        }

        /// <summary>The answer to a mission report: the item and count only for a delivery that went through.</summary>
        private static void MissionReply43b3(long uid, ZDOID board, MissionSlot43 slot, MissionVerdict43 v, MissionJob43 job, int coins)
        {
            // The item and count are sent only for an Ok delivery job; any other answer carries ""
            // and 0, and the coins are 0 unless the verdict is Ok.
            bool delivered = v == MissionVerdict43.Ok && job != null && job.Kind == MissionKind43.Deliver;
            // Field order on the wire is board, slot, verdict, item, count, coins, with the enums
            // sent as ints.
            VgNet.ToPeer(uid, "VG_MissionResult", VgNet.Pkg(new object[] { board, (int)slot, (int)v, delivered ? job.Item : "", delivered ? job.Count : 0, v == MissionVerdict43.Ok ? coins : 0 }));
        }

        /// <summary>
        /// Pays a finished mission: the coins of its reward, and its standing at the heart that asked it (capped by
        /// HumanGain62). Standing is only paid at a settlement heart.
        /// </summary>
        /// <returns>The standing actually added at the heart.</returns>
        private static int Pay43b3(long player, MissionPlace43 place, ZDO placeZdo, MissionJob43 job, out int coins)
        {
            int rep;
            // Reward sets both coins and raw standing from the job, the place kind and the
            // reputation switch.
            Missions43b.Reward(job, place, ModConfig.ReputationEnabled.Value, out coins, out rep);
            // Standing goes only to a ZDO with the heart prefab; at a banner, a town or with no
            // place, rep is zeroed and the method returns 0.
            if (rep != 0 && placeZdo != null && placeZdo.GetPrefab() == HeartHash43)
            {
                // HumanGain62 may lower the raw amount, and its result is what gets added and
                // returned.
                rep = HumanGain62(placeZdo, rep, player, StandingSource62.Mission);
                AddStanding43(placeZdo, rep);
            }
            else { rep = 0; }
            // The mission is noted and the feat is raised on every payout, whether or not standing
            // was paid; a null job gives the feat an empty tag.
            NoteMission61(player);
            RaiseFeat67(player, ZaltaVel.Logic.Feats67.FeatKind67.MissionFinished, 1, job != null ? job.Kind.ToString().ToLowerInvariant() : "", 0L);
            return rep;
        }

        /// <summary>A camp totem was broken: every board of today with a matching totem job pays the breaker.</summary>
        internal static void OnTotemBroken43b3(long playerId, Vector3 totem, string clan, bool takenPlace)
        {
            // Player id 0 is treated as no breaker and pays nothing.
            if (!SettlementsModule43.Active || playerId == 0L || ZDOMan.instance == null) { return; }
            OnlinePlayer online = FindOnlineByPlayerId(playerId);
            // The name comes from the online player, then the register, then ""; it is used for
            // the claim and the log.
            string name = online?.Name ?? _register?.Get(playerId)?.Name ?? "";
            int today = Today43b3();
            // The totem match radius falls back to 40 when its config entry is missing.
            float match = Config43b3.TotemMatch?.Value ?? 40f;
            // As in Stops43b3, Places43b3 runs before the place lists are read.
            Places43b3();
            foreach (ZDO board in _boards43b3)
            {
                if (board == null || !board.IsValid() || board.GetPrefab() != BoardHash43b3) { continue; }
                MissionBoardState43 st = Load43b3(board);
                // Only boards already posted for today count; this path never posts jobs, unlike a
                // delivery report.
                if (st.Day != today) { continue; }
                MissionPlace43 where = PlaceOf43b3(board.GetPosition(), out ZDO place);
                // A board with no place, or whose place has its services stopped, pays nothing for
                // a totem.
                if (where == MissionPlace43.None || !Places43b.ServicesRunning(StateOf43b3(place))) { continue; }
                PlayerRecord record = _register?.Get(playerId);
                if (Answers44.Shunned(record != null && record.IsVampire, where == MissionPlace43.VsPlace && RevealedHere44(playerId, place))) { continue; }
                bool claimed = false;
                // Both slots are tried on every board, so one totem can pay the shared and the
                // personal job, and jobs on several boards.
                foreach (MissionSlot43 slot in new[] { MissionSlot43.Shared, MissionSlot43.Personal })
                {
                    MissionJob43 job = st.JobOf(slot, playerId);
                    // The job must match the totem's x and z within the radius, and the claim must
                    // also succeed before anything is paid.
                    if (!Missions43b.TotemMatches(job, totem.x, totem.z, match) || st.Claim(slot, playerId, name) != MissionVerdict43.Ok) { continue; }
                    claimed = true;
                    int coins;
                    int standing = Pay43b3(playerId, where, place, job, out coins);
                    // The breaker is paid even when offline; only the reply is skipped, and the
                    // log line marks that case.
                    if (online != null) { MissionReply43b3(online.Uid, board.m_uid, slot, MissionVerdict43.Ok, job, coins); }
                    Plugin.Log.LogInfo("Mission: " + name + " broke the totem for board " + board.m_uid + " (" + slot + "): " + coins + " coins"
                        + (online == null ? " NOT delivered: offline" : "") + ", standing " + standing + ".");
                }
                // Each board is saved once, after all its claims, and only when something was
                // claimed.
                if (claimed) { Save43b3(board, st); }
            }
        }

        /// <summary>Every place a caravan may stop at: banners, settlement hearts and towns with a standing site.</summary>
        private static List<Stop43> Stops43b3()
        {
            // Stops are rebuilt from the place lists on every call; nothing is cached here.
            Places43b3();
            var stops = new List<Stop43>();
            foreach (ZDO banner in _banners43b3)
            {
                if (banner == null || !banner.IsValid()) { continue; }
                // Banner stops never set ServicesRunning; only hearts and towns fill it in.
                stops.Add(new Stop43 { Kind = StopKind43.Banner, X = banner.GetPosition().x, Z = banner.GetPosition().z, Ashlands = ZaltaVel.Game.Village56.NoAshlands56Game.At(banner.GetPosition()) });
            }
            foreach (ZDO heart in _hearts43b3)
            {
                if (heart == null || !heart.IsValid()) { continue; }
                stops.Add(new Stop43 { Kind = StopKind43.VsPlace, X = heart.GetPosition().x, Z = heart.GetPosition().z, ServicesRunning = Places43b.ServicesRunning(StateOf43b3(heart)), Ashlands = ZaltaVel.Game.Village56.NoAshlands56Game.At(heart.GetPosition()) });
            }
            foreach (ZDO site in _sites43b3)
            {
                // Only sites whose vg_site_state is exactly 1 become town stops.
                if (site == null || !site.IsValid() || site.GetInt("vg_site_state", 0) != 1) { continue; }
                // A town stop sits at its nearest drop chest within TownRadius43b3, or at the site
                // itself when there is none; HasDropChest records which.
                ZDO chest = Nearest43b3(_chests43b3, ChestHash43b3, site.GetPosition(), TownRadius43b3);
                Vector3 at = chest != null ? chest.GetPosition() : site.GetPosition();
                stops.Add(new Stop43 { Kind = StopKind43.VvTown, X = at.x, Z = at.z, ServicesRunning = Places43b.ServicesRunning(StateOf43b3(site)), HasDropChest = chest != null, Ashlands = ZaltaVel.Game.Village56.NoAshlands56Game.At(at) });
            }
            return stops;
        }

        /// <summary>A caravan asks where to go from its village.</summary>
        private static void OnCaravanRoute43b3(long sender, ZPackage pkg)
        {
            // The caravan id comes first and then its claimed start point.
            ZDOID cid = pkg.ReadZDOID(); Vector3 from = pkg.ReadVector3();

            // Failed gates and rate limits drop the request without any reply.
            if (!SettlementsModule43.Active || !Ready(sender, out var peer, out _) || !AllowReport(sender, "caravan-route")) { return; }
            var z = cid.IsNone() ? null : ZDOMan.instance?.GetZDO(cid);
            bool real = z != null;
            float dist = real && peer.Zdo != null ? Vector3.Distance(peer.Zdo.GetPosition(), z.GetPosition()) : float.NaN;
            // A missing caravan is passed as state -1 and distance NaN so that CheckRoute rejects
            // it.
            CaravanVerdict43 verdict = Caravans43b.CheckRoute(real, IsSettlerZdo43b3(z), real ? z.GetInt("vs_cstate", 0) : -1, dist);
            Stop43 stop = null;
            if (verdict == CaravanVerdict43.Ok)
            {
                // A start far from the caravan is not believed: it starts where it stands.
                if (Vector3.Distance(from, z.GetPosition()) > ModConfig.SettlementRadius.Value * 2f) { from = z.GetPosition(); }
                // A start with no heart within 48 counts as having services running.
                ZDO heart = HeartNear43b3(from, 48f);
                // Choose is fed one random roll; a null stop turns the verdict into NoStop.
                stop = Caravans43b.Choose(from.x, from.z, heart == null || Places43b.ServicesRunning(StateOf43b3(heart)), Stops43b3(), Config54_2.Range, UnityEngine.Random.value);
                if (stop == null) { verdict = CaravanVerdict43.NoStop; }
            }
            if (verdict != CaravanVerdict43.Ok)
            {
                // Any refusal is answered with false, a zero vector and kind 0.
                VgNet.ToPeer(peer.Uid, "VG_CaravanRouteReply", VgNet.Pkg(new object[] { cid, false, Vector3.zero, 0 }));
                return;
            }
            // The server takes ownership before writing the start and the stop kind; the ambush
            // handler later reads the start back as the caravan's home.
            Own43(z);
            z.Set("vg_s43_cfrom", from);
            z.Set("vg_s43_cstop", (int)stop.Kind);
            // Only x and z come from the stop; the target keeps the caravan's current height.
            Vector3 to = new Vector3(stop.X, z.GetPosition().y, stop.Z);
            VgNet.ToPeer(peer.Uid, "VG_CaravanRouteReply", VgNet.Pkg(new object[] { cid, true, to, (int)stop.Kind }));
        }

        /// <summary>A caravan and its attacker reported (server): an ambush costs the caravan's village standing.</summary>
        private static void OnCaravanAmbush43b3(long sender, ZPackage pkg)
        {
            // The caravan id comes first and then the escort id, which may be none.
            ZDOID cid = pkg.ReadZDOID(); ZDOID escortId = pkg.ReadZDOID();

            if (!SettlementsModule43.Active || !Ready(sender, out var peer, out _) || !AllowReport(sender, "caravan-ambush")) { return; }
            // With reputation off an ambush has no effect at all.
            if (!ModConfig.ReputationEnabled.Value) { return; }
            var z = cid.IsNone() ? null : ZDOMan.instance?.GetZDO(cid);
            bool real = z != null;
            Vector3 pos = real ? z.GetPosition() : Vector3.zero;
            Vector3 home = real ? z.GetVec3("vg_s43_cfrom", z.GetVec3("vs_home", pos)) : pos;   // Old caravans stored vs_home only: the village was always where the caravan began.
            Vector3 to = real ? z.GetVec3("vs_cdest", pos) : pos;                       // Where it was heading.
            // The reporter must be close to the caravan; NaN stands for a reporter without a ZDO.
            float dist = real && peer.Zdo != null ? Vector3.Distance(peer.Zdo.GetPosition(), pos) : float.NaN;
            var esc = escortId.IsNone() ? null : ZDOMan.instance?.GetZDO(escortId);

            // bandit stays false without an escort ZDO; otherwise IsAmbusher decides from three
            // facts: a player prefab, the prefab name (null without a scene) and the NPC kind tag.
            bool bandit = false;
            if (esc != null)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(esc.GetPrefab()) : null;
                bandit = Caravans43b.IsAmbusher(esc.GetPrefab() == PlayerHash43b3, prefab != null ? prefab.name : null, esc.GetString("vg_npc_kind", ""));
            }

            // escAway is NaN when the escort ZDO is missing.
            float escAway = esc != null ? Vector3.Distance(esc.GetPosition(), pos) : float.NaN;
            // The village heart is the one within 48 of the home, and CheckAmbush receives whether
            // it was found.
            ZDO heart = real ? HeartNear43b3(home, 48f) : null;
            // CheckAmbush also weighs how far the caravan is from its home and from its
            // destination.
            if (Caravans43b.CheckAmbush(real, IsSettlerZdo43b3(z), real ? z.GetInt("vs_cstate", 0) : -1, Vector3.Distance(pos, home), Vector3.Distance(pos, to), dist, bandit, escAway, heart != null) != CaravanVerdict43.Ok) { return; }

            var cfg = Config54_2.Settings();
            // The cooldown is keyed by caravan, so repeated reports about one caravan within
            // AmbushCooldownSeconds of real time change nothing.
            if (!AmbushCooldowns43b3.Allow("ambush:" + IdKey43(cid).ToString(CultureInfo.InvariantCulture), Time.realtimeSinceStartupAsDouble, cfg.AmbushCooldownSeconds)) { return; }
            // AmbushStanding is added as configured, and the returned total is only logged.
            int now = AddStanding43(heart, cfg.AmbushStanding);
            Plugin.Log.LogInfo("Caravan: the courier " + cid + " was ambushed (reported by " + peer.Name + "); its village's standing "
                + cfg.AmbushStanding + ", now " + now + ".");
        }

        /// <summary>A village sends goods: one runner per place, a free settler near it carries the cargo to a stop.</summary>
        internal static bool SendGoods43b3(long placeId, Vector3 at, bool toGiven, float toX, float toZ, float range, int cargoMin, int cargoMax)
        {
            if (!SettlementsModule43.Active || ZDOMan.instance == null) { return false; }
            // One runner per place: a known runner still on the road (nonzero vs_cstate) blocks a
            // new send, while a stopped or unloaded one is forgotten from both collections.
            if (GoodsRunners43b3.TryGetValue(placeId, out ZDOID runnerId))
            {
                ZDO gone = ZDOMan.instance.GetZDO(runnerId);
                if (gone != null && gone.GetInt("vs_cstate", 0) != 0) { return false; }
                GoodsRunners43b3.Remove(placeId);
                GoodsWithTrader43b3.Remove(placeId);
            }
            Places43b3();
            List<Stop43> were = Stops43b3();
            // With a given target, the stop must lie within 100 of it; failing that, or with no
            // target, Choose picks with services assumed running.
            Stop43 stop = toGiven ? Caravans43b.StopNear(at.x, at.z, were, range, toX, toZ, 100f) : null;
            stop = stop ?? Caravans43b.Choose(at.x, at.z, true, were, range, UnityEngine.Random.value);
            // A courier is looked up only once a stop exists, and no runner means no send.
            ZDO runner = stop != null ? WildCourier43b3(at) : null;
            if (runner == null) { return false; }
            // Cargo comes from the stock of the village's biome, with an empty biome name when no
            // world generator exists; empty cargo aborts before any field is written on the
            // runner.
            string cargo = Caravans43b.Cargo(Config43b3.StockFor(Traders43b.BiomeOf(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at).ToString() : "")), UnityEngine.Random.value, UnityEngine.Random.value, cargoMin, cargoMax);
            if (cargo.Length == 0) { return false; }
            // Ownership is taken before the writes; chome is where the runner stood, while cfrom
            // is the village point it is sent from.
            Own43(runner);
            runner.Set("vg_s43_caravan", true);
            runner.Set("vg_s43_chome", runner.GetPosition());
            runner.Set("vg_s43_cfrom", at);
            runner.Set("vg_s43_cstop", (int)stop.Kind);
            runner.Set("vs_cargo", cargo);
            runner.Set("vs_cdest", new Vector3(stop.X, at.y, stop.Z));
            runner.Set("vs_cstate", 1);                                                      // Travelling: it moves right away.
            // The runner is recorded under its place, and the trader set follows toGiven, so
            // GoodsOnRoad43b3 can leave trader runs out of its count.
            GoodsRunners43b3[placeId] = runner.m_uid;
            if (toGiven) { GoodsWithTrader43b3.Add(placeId); } else { GoodsWithTrader43b3.Remove(placeId); }
            Plugin.Log.LogInfo("Caravan: the village at (" + at.x.ToString("0", CultureInfo.InvariantCulture) + "," + at.z.ToString("0", CultureInfo.InvariantCulture) + ") sends "
                + cargo + " to a " + stop.Kind + " at (" + stop.X.ToString("0", CultureInfo.InvariantCulture) + "," + stop.Z.ToString("0", CultureInfo.InvariantCulture) + ").");
            return true;
        }

        /// <summary>Goods on a road right now, not counting those sent to a trader; runners that stopped are forgotten.</summary>
        internal static int GoodsOnRoad43b3()
        {
            if (ZDOMan.instance == null) { return 0; }
            int onRoad = 0;
            List<long> stopped = null;
            // Stopped runners are gathered first and removed after the loop, because the
            // dictionary cannot change while it is being enumerated.
            foreach (KeyValuePair<long, ZDOID> pair in GoodsRunners43b3)
            {
                ZDO runner = ZDOMan.instance.GetZDO(pair.Value);
                // A runner that is gone or back at vs_cstate 0 counts as stopped. For example,
                // three runners with one stopped and one sent to a trader give 1, and the stopped
                // one is forgotten.
                if (runner != null && runner.GetInt("vs_cstate", 0) != 0)
                {
                    if (!GoodsWithTrader43b3.Contains(pair.Key)) { onRoad++; }
                }
                else
                {
                    stopped = stopped ?? new List<long>();
                    stopped.Add(pair.Key);
                }
            }
            if (stopped != null)
            {
                foreach (long id in stopped)
                {
                    GoodsRunners43b3.Remove(id);
                    GoodsWithTrader43b3.Remove(id);
                }
            }
            return onRoad;
        }

        /// <summary>
        /// A free settler near the heart, not on a caravan already and no member of anyone: the courier for a village's goods.
        /// </summary>
        private static ZDO WildCourier43b3(Vector3 heart)
        {
            // pops is indexed in step with SettlerPrefabs; idx is bumped before the seer skip, so
            // the two stay aligned.
            List<ZDO>[] pops = AllSettlers43();
            int idx = -1;
            foreach (string prefab in Places43b.SettlerPrefabs)
            {
                idx++;
                if (RaceLooks73.IsSeerPrefab(prefab)) { continue; }   // The seer is no runner.
                foreach (ZDO z in pops[idx])
                {
                    // A courier must be valid, idle in both vs_state and vs_cstate, within 48 of
                    // the heart and with no vg_l542_member, and the first one found in prefab
                    // order is taken.
                    if (z == null || !z.IsValid()) { continue; }
                    if (z.GetInt("vs_state", 0) != 0) { continue; }
                    if (z.GetInt("vs_cstate", 0) != 0) { continue; }
                    if (Vector3.Distance(z.GetPosition(), heart) > 48f) { continue; }
                    if (z.GetLong("vg_l542_member", 0L) != 0L) { continue; }
                    return z;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the hunter board, the runner map and the trader set, and sets the places
        /// timestamp to -1000.
        /// </summary>
        internal static void Reset43b3() { HunterBoard43b3.Clear(); HunterBoardDay43b3.Clear(); GoodsRunners43b3.Clear(); GoodsWithTrader43b3.Clear(); _placesAt43b3 = -1000.0; }

        // -------------------------------------------------------------------
        // 43 part B4 - the camp store, the totem scan and the destroy hook.
        // -------------------------------------------------------------------

        private static double Now4 => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Day 0 stands in while no EnvMan exists.
        /// </summary>
        private static int Day4 => EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;

        internal static void Reset43b4()
        {
            TotemMatch4.Clear();
            DeathMatch4.Clear();
            Totems4.Clear();
            ScanList4.Clear();
            // Clearing _store4World makes EnsureStore4 reload from disk on the next tick, and
            // clearing _hookedMan4 makes Tick43b4 hook the destroy event again.
            _store4 = new Camps43b.Store();
            _store4World = null;
            _store4Dirty = false;
            _hookedMan4 = null;
            _scanIdx4 = 0;
            _scanStage4 = 0;
            _scanAgainAt4 = 0d;
            _camps4 = null;
            _campsAt4 = -1000d;
            _betrayalsSent4 = null;
            Reset44a();
        }

        /// <summary>The world's part 4 store, beside the register's file; null without a register path.</summary>
        private static string StorePath4()
        {
            // The store sits in the register file's folder and is named after the world, with
            // "world" when no world name is set.
            if (string.IsNullOrEmpty(_path)) { return null; }
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vg_s43b4.txt");
        }

        /// <summary>Loads the store once per world; an unreadable file starts empty.</summary>
        private static void EnsureStore4()
        {
            // The store is loaded only when the world changes, and never while no world is set.
            if (_world == null || _store4World == _world) { return; }
            _store4World = _world;
            // A fresh store is made before parsing, so a missing or unreadable file leaves it
            // empty.
            _store4 = new Camps43b.Store();
            string path = StorePath4();
            try
            {
                if (path != null && File.Exists(path)) { _store4 = Camps43b.Store.Parse(File.ReadAllText(path, Encoding.UTF8)); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43b part 4 store unreadable (starting empty): " + e.Message);
            }
            // The loaded betrayals are handed to Betrayals43b4, and clearing _betrayalsSent4
            // leaves them to be pushed again.
            Betrayals43b4.Set(_store4.Betrayals);
            _betrayalsSent4 = null;
        }

        /// <summary>Writes the store through a temporary file.</summary>
        private static void SaveStore4()
        {
            // The dirty flag is cleared before writing, so a failed save is not retried until
            // something marks the store dirty again.
            _store4Dirty = false;
            string path = StorePath4();
            if (path == null) { return; }
            try
            {
                // Text goes to a .tmp file first, as UTF-8 without a byte order mark, and then
                // replaces the old file.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _store4.ToText(), new UTF8Encoding(false));
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43b part 4 store not saved: " + e.Message);
            }
        }

        private static string Pack4(ZDOID id)
        {
            // The packed form is "user:id" in invariant digits, and a none id packs to "".
            if (id.IsNone()) { return ""; }
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        private static ZDOID Unpack4(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ZDOID.None; }
            string[] parts = s.Split(':');
            // Anything but exactly two integer parts unpacks to ZDOID.None.
            if (parts.Length != 2
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
            {
                return ZDOID.None;
            }
            return new ZDOID(user, id);
        }

        private static ZDO Zdo4(string packed)
        {
            ZDOID id = Unpack4(packed);
            // Gives null for an unparsable string or while no ZDOMan exists.
            return !id.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        }

        private static void Own4(ZDO z)
        {
            // Ownership is claimed only when this session is not already the owner.
            if (z != null && !z.IsOwner()) { z.SetOwner(ZDOMan.GetSessionID()); }
        }

        private static void Destroy4(ZDO z)
        {
            if (z == null || ZDOMan.instance == null) { return; }
            try
            {
                // Unlike Own4, ownership is set unconditionally right before the destroy, and any
                // failure is only logged.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43b part 4: an object was not removed: " + e.Message);
            }
        }

        /// <summary>Part 4's server tick: the scan, the matched totems and deaths, the slow checks every five seconds, and the store.</summary>
        internal static void Tick43b4()
        {
            // Nothing in part 4 runs without a register, since the store path depends on it.
            if (_register == null || ZDOMan.instance == null || !SettlementsModule43.Active) { return; }
            EnsureStore4();
            // The destroy hook is attached once per ZDOMan instance, so a new manager after a
            // world change is hooked again.
            if (_hookedMan4 != ZDOMan.instance)
            {
                ZDOMan.instance.m_onZDODestroyed += OnZdoDestroyed4;
                _hookedMan4 = ZDOMan.instance;
            }
            double now = Now4;
            ScanStep4(now);
            // The matchers are drained each tick, with totem entries going to HandleTotem4 and
            // deaths to HandleDeath4.
            foreach (DestroyMatch43b.Entry entry in TotemMatch4.Take(now, true)) { HandleTotem4(entry); }
            foreach (DestroyMatch43b.Entry entry in DeathMatch4.Take(now, false)) { HandleDeath4(entry); }
            if (now >= _slowAt4)
            {
                // The slow checks run at most once every five seconds of real time.
                _slowAt4 = now + 5d;
                CaptiveTick4();
                WaitTick4();
                BetrayalFadeTick44();
                CampGuardTick44(now);
            }
            PushBetrayals4(now);
            // The store is written at the end of the tick, and only when something marked it
            // dirty.
            if (_store4Dirty) { SaveStore4(); }
        }

        /// <summary>One step of the scan: totems (their clan), then banners (a variant); a full round waits thirty seconds.</summary>
        private static void ScanStep4(double now)
        {
            // Each call takes one batch of the prefab's ZDOs, and _scanIdx4 keeps the place
            // between calls.
            if (now < _scanAgainAt4) { return; }
            string prefab = _scanStage4 == 0 ? "VS_CampTotem" : "VS_SettlementBanner";
            ScanList4.Clear();
            bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, ScanList4, ref _scanIdx4);
            foreach (ZDO z in ScanList4)
            {
                if (z == null || !z.IsValid()) { continue; }
                if (_scanStage4 == 0)
                {
                    // In the totem stage every seen totem's record is refreshed, and its clan is
                    // written back when it changed.
                    Totems4[z.m_uid] = TotemOf4(z, true);
                }
                else if (z.GetInt("vg_s43_banner_variant", -1) < 0)
                {
                    Own4(z);
                    z.Set("vg_s43_banner_variant", 0);
                }
            }
            ScanList4.Clear();
            if (!done) { return; }
            _scanIdx4 = 0;
            // When a stage finishes it flips; after totems the banners start on the next call, and
            // only after banners does the scan pause for thirty seconds.
            _scanStage4 = 1 - _scanStage4;
            if (_scanStage4 == 0) { _scanAgainAt4 = now + 30d; }
        }

        private static int WorldSeed4()
        {
            try
            {
                // A missing or failing generator gives seed 0.
                return WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>The clanless camps of the world, read again every two minutes.</summary>
        private static List<Vector3> Camps4()
        {
            // The camp list is reused for 120 seconds of real time.
            if (_camps4 != null && Now4 - _campsAt4 < 120d) { return _camps4; }
            var camps = new List<Vector3>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null && zs.m_locationInstances != null)
            {
                foreach (ZoneSystem.LocationInstance instance in zs.m_locationInstances.Values)
                {
                    string name = null;
                    // A location whose prefab cannot be read gives a null name and is skipped.
                    try
                    {
                        ZoneSystem.ZoneLocation location = instance.m_location;
                        name = location == null ? null : location.m_prefab.name;
                    }
                    catch
                    {
                    }
                    if (name == "VS_ClanlessCamp") { camps.Add(instance.m_position); }
                }
            }
            // A camp an admin spawned has no location: its totem, in a fresh camp's state, stands for it.
            foreach (TotemInfo4 t in Totems4.Values)
            {
                // A loaded totem with place state 0 and no camp within 40 becomes a camp; an
                // unloaded totem's ZDO is null, so it is skipped.
                if (ZDOMan.instance?.GetZDO(t.Id)?.GetInt("vg_s43_place_state", 0) == 0 && !camps.Exists(c => Camps43b.Flat(c.x, c.z, t.Pos.x, t.Pos.z) <= 40f)) { camps.Add(t.Pos); }
            }
            _camps4 = camps;
            _campsAt4 = Now4;
            return camps;
        }

        private static bool NearestCamp4(Vector3 pos, float max, out Vector3 camp)
        {
            camp = Vector3.zero;
            // best starts at max, so only camps within max, inclusive, are found, and the nearest
            // one wins.
            float best = max;
            bool found = false;
            foreach (Vector3 c in Camps4())
            {
                float d = Camps43b.Flat(c.x, c.z, pos.x, pos.z);
                if (d > best) { continue; }
                best = d;
                camp = c;
                found = true;
            }
            return found;
        }

        /// <summary>A totem's record; its clan is settled by the nearest camp and, when asked, written back.</summary>
        private static TotemInfo4 TotemOf4(ZDO z, bool writeClan)
        {
            Vector3 pos = z.GetPosition();
            string stored = z.GetString("vg_s43_clan", "");
            // Only a camp within 40 counts, and the clan is decided from the stored value, that
            // camp and the world seed.
            bool atCamp = NearestCamp4(pos, 40f, out Vector3 camp);
            string clan = Camps43b.TotemClan(stored, atCamp, WorldSeed4(), camp.x, camp.z, pos.x, pos.z);
            // The clan is written back only when asked and when it changed; the scan asks, the
            // destroy hook does not.
            if (writeClan && stored != clan)
            {
                Own4(z);
                z.Set("vg_s43_clan", clan);
            }
            // Taken is true only for place state 1.
            return new TotemInfo4 { Id = z.m_uid, Pos = pos, Clan = clan, Taken = z.GetInt("vg_s43_place_state", 0) == 1 };
        }

        /// <summary>The destroy hook: a totem or a settler/villager gone is queued for matching.</summary>
        private static void OnZdoDestroyed4(ZDO z)
        {
            try
            {
                if (z == null || !SettlementsModule43.Active) { return; }
                int prefab = z.GetPrefab();
                if (prefab == TotemHash4)
                {
                    // The totem's scanned record is used when there is one; otherwise it is worked
                    // out without writing to the dying ZDO.
                    if (!Totems4.TryGetValue(z.m_uid, out TotemInfo4 info)) { info = TotemOf4(z, false); }
                    Totems4.Remove(z.m_uid);
                    TotemMatch4.Destroyed(z.m_uid.ToString(), z.GetOwner(), info, Now4);
                    return;
                }
                bool settler = Settlers43b4.IsPersonHash(prefab);
                // A villager is checked only when VvInterop is installed, the ZDO has no player id
                // and ReadVillager accepts it.
                bool villager = !settler && ZaltaVel.Game.Villages.VvInterop.Installed && z.GetLong(ZDOVars.s_playerID, 0L) == 0L && ZaltaVel.Game.Villages.VvInterop.ReadVillager(z, out long _);
                if (!settler && !villager) { return; }
                // Deaths are queued with their id string, owner and time, like totems, for
                // Tick43b4 to match later.
                DeathMatch4.Destroyed(z.m_uid.ToString(), z.GetOwner(), new DeadInfo4
                {
                    Id = z.m_uid,
                    Pos = z.GetPosition(),
                    Settler = settler,
                    VvVillager = villager,
                    Captive = Settlers43b4.IsCaptiveZdo(z),
                    State = Settlers43b4.StateOf(z)
                }, Now4);
            }
            catch (Exception e)
            {
                // Exceptions are logged at debug level and never leave the hook, so they do not
                // reach the ZDO manager's destroy event.
                Plugin.Log.LogDebug("P-VAMP-43b part 4 destroy hook: " + e.Message);
            }
        }
    }
}
