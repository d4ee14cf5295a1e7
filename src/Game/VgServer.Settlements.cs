/*
 * Runs the server side of the settlement features inside the partial VgServer class: the `season`,
 * `settlement` and `mission` chat commands, the RPC registrations, and the handlers for courier
 * placement, settler actions and standing reports. Each handler follows the same order. It checks
 * that the module is active and the sender is Ready, passes the AllowReport gate, reads the target
 * ZDOs, and lets a logic class such as SettlementServer43 or CourierReturn48 pick a verdict. Only
 * then does it take ownership to write ZDO fields and reply to the sender's peer. Cached scans of
 * havens, village hearts and boards are shared through static timestamps that force a re-read when
 * set far into the past.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Seasons67;
using ZaltaVel.Logic.Settlements43;
using Net = ZaltaVel.Game;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ------------------------------------------------------------------ 67 --

        private static string RunCommand67Seasons(OnlinePlayer self, string sub, string[] a)
        {
            // Returns null for any other subcommand, unlike a bad verb, which gets the usage text.
            if (sub != "season") return null;
            Season67Server seasons = Season67Engine();
            if (seasons == null) return "$vg_cmd_server_not_ready";
            string usage = VgLang.T("$vg_l67seasons_usage", new object[] { NameUsage });
            // a[1] is the verb. A missing verb becomes the empty string and falls through to the
            // usage reply.
            string verb = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // The shared online snapshot is refreshed before any season call runs, so every verb
            // sees current players.
            _online = CollectOnline();
            switch (verb)
            {
                case "start":
                    // These four verbs take no arguments, so exactly two tokens are accepted. A
                    // null caller, such as one with no player object, is recorded as "?".
                    return a.Length == 2 ? seasons.Start(self?.Name ?? "?", NowUtc, DateTime.Now) : usage;
                case "status":
                    return a.Length == 2 ? seasons.Status(NowUtc) : usage;
                case "end":
                    return a.Length == 2 ? seasons.End(self?.Name ?? "?", NowUtc) : usage;
                case "history":
                    return a.Length == 2 ? seasons.History() : usage;
                case "points":
                {
                    if (a.Length < 3) return usage;
                    // The whole remainder is tried as a clan name first: `season points Red
                    // Wolves` joins to "Red Wolves". Only when that does not parse is a player
                    // looked up.
                    string clan = SeasonRules67.ParseClan(string.Join(" ", a.Skip(2).ToArray()));
                    if (clan != null) return seasons.PointsOfClan(clan);
                    // The argument array is rebuilt with "season" in front, so Target gets the
                    // same leading token shape it would from the command itself.
                    string error = Target(new[] { "season" }.Concat(a.Skip(2)).ToArray(), SeasonPointsSpec, usage,
                        out PlayerRecord who, out _);
                    if (error != null) return error;
                    return seasons.PointsOfPlayer(who.PlayerId, who.Name);
                }
                default:
                    return usage;
            }
        }

        // ------------------------------------------------------------------ 44 --

        internal static void RegisterRpcs44Search(ZRoutedRpc rpc)
        {
            // The server handles courier placement requests, and each client handles the reply
            // sent back to the asking peer.
            Net.VgNet.Server(rpc, "VG_S44_CourierPlace", OnCourierPlace44);
            Net.VgNet.Client(rpc, "VG_S44_CourierPlaceReply", ZaltaVel.Settlements.Index44.CourierPlace44.OnReply);
        }

        /// <summary>
        /// A client asks what its courier should do at its destination. Everything is read from the
        /// courier's ZDO, CourierReturn48.Decide picks a verdict, and the verdict goes back with a
        /// stop kind and four extra numbers.
        /// </summary>
        private static void OnCourierPlace44(long sender, ZPackage pkg)
        {
            ZDOID dest = pkg.ReadZDOID();
            OnlinePlayer p; ZDO zdo; bool alive; float dist; StopKind43 kind; Vector3 destXz; int st;
            bool home; float homeLeash; bool wasCaravan; Vector3 cfrom;
            float i0, i1, i2, i3;
            // An inactive module or an unready sender gets no reply at all. Later failures still
            // answer.
            if (!ZaltaVel.Settlements.SettlementsModule43.Active || !Ready(sender, out p, out _)) return;
            if (!AllowReport(sender, "courier-place"))
            {
                // When AllowReport refuses, a Busy verdict is sent with zeroed kind, vector and
                // number, so the client is not left waiting.
                Net.VgNet.ToPeer(p.Uid, "VG_S44_CourierPlaceReply", Net.VgNet.Pkg(dest, (int)CourierPlaceVerdict44.Busy, 0, Vector3.zero, 0f));
                return;
            }
            // A none ID or a vanished ZDO makes alive false. Every value below then takes a
            // fallback: NaN distance, kind 0, zero destination, state -1.
            zdo = dest.IsNone() ? null : ZDOMan.instance?.GetZDO(dest);
            alive = zdo != null;
            // The distance is measured flat on x and z between the player and the courier. It is
            // NaN when either ZDO is missing.
            dist = alive && p.Zdo != null ? SettlementServer43.Flat(p.Zdo.GetPosition().x, p.Zdo.GetPosition().z, zdo.GetPosition().x, zdo.GetPosition().z) : float.NaN;
            // Kind 0 means no stop was recorded. The reply below sends Banner in its place.
            kind = (StopKind43)(alive ? zdo.GetInt("vg_s43_cstop", 0) : 0);
            // A courier with no stored destination is treated as already standing at it.
            destXz = alive ? zdo.GetVec3("vs_cdest", zdo.GetPosition()) : Vector3.zero;
            st = alive ? zdo.GetInt("vs_cstate", 0) : -1;
            // This is called even with a null ZDO, so IsSettlerZdo43b3 must cope with null.
            home = IsSettlerZdo43b3(zdo);
            homeLeash = ZaltaVel.Settlements.ModConfig.SettlementRadius.Value;
            wasCaravan = alive && zdo.GetBool("vg_s43_caravan", false);
            // The origin falls back first to the settler's home and then to its current position.
            cfrom = alive ? zdo.GetVec3("vg_s43_cfrom", zdo.GetVec3("vs_home", zdo.GetPosition())) : Vector3.zero;
            // Two radii reach Decide: the settlement radius as the home leash, and the town
            // radius, with TorporAttackerMaxDistance used when that config entry is null.
            float leash = ZaltaVel.Settlements.Part43b3.Config43b3.TownRadius?.Value ?? TorporAttackerMaxDistance;
            // The first decision uses the cached stop list, whose havens may be up to 30 s old.
            var v = CourierReturn48.Decide(alive, home, st, dist, kind,
                destXz.x, destXz.y, destXz.z, wasCaravan, cfrom.x, cfrom.y, cfrom.z,
                CourierStops48(false), homeLeash, leash,
                out i0, out i1, out i2, out i3, out CourierGone48 gone);
            // A turn-round verdict may only mean the cache is stale. The board cache timestamp is
            // forced into the past and havens are re-read before deciding again, and the log line
            // appears only if the courier still turns round.
            if (CourierReturn48.TurnsRound(v))
            {
                _placesAt43b3 = -1000f;
                v = CourierReturn48.Decide(alive, home, st, dist, kind,
                    destXz.x, destXz.y, destXz.z, wasCaravan, cfrom.x, cfrom.y, cfrom.z,
                    CourierStops48(true), homeLeash, leash,
                    out i0, out i1, out i2, out i3, out gone);
                if (CourierReturn48.TurnsRound(v))
                    Plugin.Log.LogInfo($"Courier {dest}: its destination at ({destXz.x:0},{destXz.z:0}) is gone ({gone}); it turns round {(v == CourierPlaceVerdict44.ReturnHome ? "with the goods for home's chests" : "and leaves the goods at home's gate (home is gone too)")}.");
            }
            // The reply carries dest, the verdict, the stop kind, the first three outputs packed
            // as a Vector3 and the fourth as a float.
            Net.VgNet.ToPeer(p.Uid, "VG_S44_CourierPlaceReply", Net.VgNet.Pkg(dest, (int)v, (int)(kind == 0 ? StopKind43.Banner : kind), new Vector3(i0, i1, i2), i3));
        }

        /// The stops a courier may head for: the town stops and every haven banner,
        /// the banners re-read at most every 30 s unless a fresh list is asked for.
        private static List<Stop43> CourierStops48(bool fresh)
        {
            // The haven banners are appended to the list Stops43b3 returns.
            List<Stop43> stops = Stops43b3();
            double now = Time.realtimeSinceStartupAsDouble;
            // The interval is measured in real time. With the last read at 75 s, a call at 100 s
            // reuses the list, and a call at 105 s rescans.
            if (fresh || now - _havensAt48 >= 30)
            {
                _havensAt48 = now;
                _havens48 = new List<Stop43>();
                foreach (ZDO h in AllWithPrefab43("VG_HavenBanner"))
                    if (h != null && h.IsValid())
                        _havens48.Add(new Stop43 { Kind = StopKind43.Banner, X = h.GetPosition().x, Z = h.GetPosition().z });
            }
            stops.AddRange(_havens48);
            return stops;
        }

        // ------------------------------------------------------------------ 43 --

        internal static void RegisterRpcs43(ZRoutedRpc rpc)
        {
            // With the module inactive, none of these RPC names is registered on this side.
            if (!Settlements.SettlementsModule43.Active) return;
            Net.VgNet.Server(rpc, "VG_SettlementAct", OnSettlementAct43);
            Net.VgNet.Server(rpc, "VG_SettlementStanding", OnSettlementStanding43);
            Net.VgNet.Client(rpc, "VG_SettlementResult", Settlements.Net.SettlementNet43.OnResult);
            Net.VgNet.Client(rpc, "VG_SettlementSpawnOrder", Settlements.Net.SettlementNet43.OnSpawnOrder);
            Net.VgNet.Client(rpc, "VG_SettlementFindPin", Settlements.Net.SettlementNet43.OnFindPin);
        }

        /// Takes ownership of the ZDO before it is written to.
        private static void Own43(ZDO zdo)
        {
            // Writes from a non-owner would not persist, so the session ID takes ownership first.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        }

        /// <summary>
        /// Packs a ZDOID into one long for cooldown keys, with the none ID giving 0. For UserID 5
        /// and ID 3, 3 &lt;&lt; 32 is 12884901888, and XOR with 5 gives 12884901893.
        /// </summary>
        private static long IdKey43(ZDOID z) =>
            z.IsNone() ? 0L : (z.UserID ^ ((long)z.ID << 32));

        private static bool IsSettler43(ZDO zdo)
        {
            if (zdo == null) return false;
            int p = zdo.GetPrefab();
            // Settler status depends only on the prefab hash being listed in SettlerHashes43.
            return Array.IndexOf(SettlerHashes43, p) >= 0;
        }

        /// Every ZDO of one prefab, read by the game's batched scan into a fresh list.
        private static List<ZDO> AllWithPrefab43(string prefab)
        {
            var result = new List<ZDO>();
            int cursor = 0;
            try
            {
                // Each call adds a batch to result and advances the cursor, and the loop ends when
                // the call reports it is done. An exception keeps whatever was gathered so far.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, result, ref cursor)) { }
            }
            catch { }
            return result;
        }

        /// Several prefabs in one pass over the sectors; one scan per prefab if that fails.
        internal static List<ZDO>[] AllWithPrefabs43(params string[] prefabs)
        {
            var man = ZDOMan.instance;
            try
            {
                // The fast path scans the sector map and the portal objects once, matching prefabs
                // by their stable name hashes.
                if (man?.m_objectsBySector != null)
                    return ZaltaVel.Logic.Perf101.PrefabScan101.All(new ZdoAccess101(),
                        man.m_objectsBySector, man.m_portalObjects?.Values,
                        Array.ConvertAll(prefabs, p => p.GetStableHashCode()));
            }
            catch { }
            var lists = new List<ZDO>[prefabs.Length];
            // Any failure of the fast path lands here. Slot i always holds prefabs[i], and the
            // lists are empty when there is no ZDOMan.
            for (int i = 0; i < prefabs.Length; i++) lists[i] = man != null ? AllWithPrefab43(prefabs[i]) : new List<ZDO>();
            return lists;
        }

        private static List<ZDO>[] AllSettlers43() => AllWithPrefabs43(Places43b.SettlerPrefabs);

        /// Heart of the nearest village within 48 m; the hearts are re-read every 30 s.
        private static ZDO NearestHeart43(Vector3 pos)
        {
            if (ZDOMan.instance == null) return null;
            // The first call always scans, and later calls rescan once more than 30 s of real time
            // have passed.
            if (_hearts43 == null || Time.realtimeSinceStartupAsDouble - _heartsAt43 > 30)
            {
                _hearts43 = AllWithPrefab43("VS_VillageHeart");
                _heartsAt43 = Time.realtimeSinceStartupAsDouble;
            }
            ZDO best = null;
            // The comparison uses <=, so a heart at exactly 48 m qualifies, and on equal distance
            // the later heart in the list wins.
            float bestD = 48f;
            foreach (ZDO h in _hearts43)
            {
                // The cached list can hold ZDOs that have since been destroyed, so validity and
                // prefab are checked again on every call.
                if (h == null || !h.IsValid() || h.GetPrefab() != HeartHash43) continue;
                float d = Vector3.Distance(h.GetPosition(), pos);
                if (d <= bestD) { best = h; bestD = d; }
            }
            return best;
        }

        private static int PartyCount43(long playerId)
        {
            int n = 0; int i = 0;
            List<ZDO>[] all = AllSettlers43();
            // The prefab names serve only to step i through the parallel lists in order, so every
            // list is visited once.
            foreach (string _ in Places43b.SettlerPrefabs)
                foreach (ZDO s in all[i++])
                    if (SettlementServer43.IsPartyMemberOf(s.GetInt("vs_state", 0), s.GetLong("vs_recruiter", 0L),
                        s.GetBool("vs_party", false), playerId)) n++;
            return n;
        }

        private static ZDO BannerNear43(Vector3 reported)
        {
            // Only banners within 4 m of the client-reported position count. Settlement banners
            // are checked first and haven banners second, and with <= a haven at equal distance
            // wins.
            ZDO best = null; float bestD = 4f;
            foreach (ZDO zdo in AllWithPrefab43("VS_SettlementBanner"))
            {
                int p = zdo.GetPrefab();
                if (p != BannerHash43) continue;
                float d = Vector3.Distance(zdo.GetPosition(), reported);
                if (d <= bestD) { best = zdo; bestD = d; }
            }
            foreach (ZDO b in AllWithPrefab43("VG_HavenBanner"))
            {
                float d = Vector3.Distance(b.GetPosition(), reported);
                if (d <= bestD) { best = b; bestD = d; }
            }
            return best;
        }

        private static int AddStanding43(ZDO heart, int delta)
        {
            // ApplyStanding derives the new reputation from the stored one, and the caller gets
            // the value actually written.
            int r = SettlementServer43.ApplyStanding(heart.GetInt("vs_rep", 0), delta);
            Own43(heart);
            heart.Set("vs_rep", r);
            return r;
        }

        private static void WriteSettler43(ZDO zdo, SettlementAction action, long player)
        {
            Own43(zdo);
            // The Writes entries carry long values. vs_party is stored as a bool, with any nonzero
            // value true, vs_recruiter as a long, and every other key as an int.
            foreach (var e in SettlementServer43.Writes(action, player))
            {
                if (e.Key == "vs_party") zdo.Set(e.Key, e.Value != 0);
                else if (e.Key == "vs_recruiter") zdo.Set(e.Key, e.Value);
                else zdo.Set(e.Key, (int)e.Value);
            }
        }

        private static void Reply43(long uid, SettlementAction action, ZDOID settler, SettlementVerdict v, int cost, int standing)
        {
            // The package order is action, settler, verdict, cost, standing, which the client's
            // result handler must read back in the same order.
            Net.VgNet.ToPeer(uid, "VG_SettlementResult", Net.VgNet.Pkg((int)action, settler, (int)v, cost, standing));
        }

        private static void OnSettlementAct43(long sender, ZPackage pkg)
        {
            // The reads must follow the client's write order: action int, settler ID, offered
            // cost, then the reported position.
            SettlementAction action = (SettlementAction)pkg.ReadInt();
            ZDOID settler = pkg.ReadZDOID();
            int cost = pkg.ReadInt();
            Vector3 reported = pkg.ReadVector3();
            OnlinePlayer p; PlayerRecord rec;
            // An inactive module or an unready sender gets no reply.
            if (!Settlements.SettlementsModule43.Active || !Ready(sender, out p, out rec)) return;
            if (!AllowReport(sender, "settlement-act"))
            {
                Reply43(p.Uid, action, settler, SettlementVerdict.Busy, 0, 0);
                return;
            }
            ZDO zdo = settler.IsNone() ? null : ZDOMan.instance?.GetZDO(settler);
            // Captive settlers fail the settler test, so no action can target them.
            bool isSettler = zdo != null && IsSettler43(zdo) && !Settlements.Part43b4.Settlers43b4.IsCaptiveZdo(zdo);
            Vector3 at = isSettler ? zdo.GetPosition() : Vector3.zero;
            // The distance is NaN when the target is not a settler or the player has no ZDO. The
            // Check methods receive it as it is.
            float dist = isSettler && p.Zdo != null ? Vector3.Distance(p.Zdo.GetPosition(), at) : float.NaN;
            int state = isSettler ? zdo.GetInt("vs_state", 0) : -1;
            long recruiter = isSettler ? zdo.GetLong("vs_recruiter", 0L) : 0L;
            bool repEnabled = Settlements.ModConfig.ReputationEnabled.Value;
            // A heart is only looked up with reputation on, so standingNow stays 0 when reputation
            // is off.
            ZDO heart = isSettler && repEnabled ? NearestHeart43(at) : null;
            int standingNow = heart != null ? heart.GetInt("vs_rep", 0) : 0;
            int maxParty = Settlements.ModConfig.MaxPartySize.Value;

            SettlementVerdict v; int charged = 0;
            switch (action)
            {
                case SettlementAction.Recruit:
                {
                    bool asVampire = rec != null && rec.IsVampire;
                    // PartyCount43 scans every settler prefab, so it is only run when the target
                    // really is a settler.
                    v = SettlementServer43.CheckRecruit(isSettler, state, dist,
                        isSettler ? PartyCount43(p.PlayerId) : 0, maxParty, repEnabled, heart != null,
                        standingNow, Settlements.ModConfig.RecruitCostCoins.Value, cost, out charged);
                    // A recruit that passed every check can still be turned into Revealed, and
                    // then nothing is charged.
                    if (v == SettlementVerdict.Ok && RecruitRevealed43c1(p.PlayerId, asVampire, at))
                    {
                        v = SettlementVerdict.Revealed; charged = 0;
                    }
                    if (v == SettlementVerdict.Ok)
                    {
                        // A successful recruit costs 2 standing at the nearest heart, and the
                        // reply carries the lowered value.
                        if (heart != null) standingNow = AddStanding43(heart, -2);
                        WriteSettler43(zdo, action, p.PlayerId);
                        // Vampires recruit through the thrall path. Anyone else marks the settler
                        // with owner kind 1.
                        if (asVampire) ThrallRecruited43c1(p.Uid, p.PlayerId, p.Name, zdo);
                        else zdo.Set("vg_s43_owner_kind", 1);
                    }
                    break;
                }
                case SettlementAction.Dismiss:
                    v = SettlementServer43.CheckDismiss(isSettler, state, recruiter, p.PlayerId, dist);
                    if (v == SettlementVerdict.Ok)
                    {
                        WriteSettler43(zdo, action, p.PlayerId);
                        ThrallDismissed43c1(zdo);
                    }
                    break;
                case SettlementAction.Assign:
                {
                    // The banner is found near the client-reported point, but its distance is
                    // measured from the settler and checked against the settlement radius.
                    ZDO banner = isSettler ? BannerNear43(reported) : null;
                    float bd = banner != null ? Vector3.Distance(banner.GetPosition(), at) : float.NaN;
                    v = SettlementServer43.CheckAssign(isSettler, state, recruiter, p.PlayerId, dist,
                        banner != null, bd, Settlements.ModConfig.SettlementRadius.Value);
                    // An Ok verdict is downgraded to Busy when AssignAllowed43c2 refuses this
                    // banner for this settler.
                    if (v == SettlementVerdict.Ok && !AssignAllowed43c2(p.Uid, banner, zdo)) v = SettlementVerdict.Busy;
                    if (v == SettlementVerdict.Ok)
                    {
                        WriteSettler43(zdo, action, p.PlayerId);
                        // Home is set after Writes, so the settler's home is always the chosen
                        // banner's position.
                        zdo.Set("vs_home", banner.GetPosition());
                    }
                    break;
                }
                case SettlementAction.Unassign:
                    // Unassigning returns the settler to the party, so the current party count and
                    // size cap are part of the check.
                    v = SettlementServer43.CheckUnassign(isSettler, state, recruiter, p.PlayerId, dist,
                        isSettler ? PartyCount43(p.PlayerId) : 0, maxParty);
                    if (v == SettlementVerdict.Ok) WriteSettler43(zdo, action, p.PlayerId);
                    break;
                case SettlementAction.Donate:
                {
                    // The price is the configured donation clamped at 0. CheckDonate compares it
                    // with the cost the client offered, and the charge is cleared on any refusal.
                    charged = Mathf.Max(0, Settlements.ModConfig.DonationCostCoins.Value);
                    v = SettlementServer43.CheckDonate(isSettler, state, dist, repEnabled,
                        heart != null, charged, cost);
                    // The configured reputation passes through HumanGain62 before being added, and
                    // the reply carries the new standing.
                    if (v == SettlementVerdict.Ok)
                        standingNow = AddStanding43(heart,
                            HumanGain62(heart, Settlements.ModConfig.DonationReputation.Value,
                                        p.PlayerId, StandingSource62.Donation));
                    else charged = 0;
                    break;
                }
                // An unknown action gets no reply.
                default: return;
            }
            // Only an Ok verdict reports a charge. Every other verdict reports 0.
            Reply43(p.Uid, action, settler, v, v == SettlementVerdict.Ok ? charged : 0, standingNow);
        }

        private static void OnSettlementStanding43(long sender, ZPackage pkg)
        {
            // The reads must follow the client's order: reason, settler ID, reported position.
            StandingReason reason = (StandingReason)pkg.ReadInt();
            ZDOID settler = pkg.ReadZDOID();
            Vector3 reported = pkg.ReadVector3();
            OnlinePlayer p; PlayerRecord rec;
            if (!Settlements.SettlementsModule43.Active || !Ready(sender, out p, out rec) ||
                !AllowReport(sender, "settlement-standing")) return;
            // Reasons a client may not report for itself are dropped before any lookup.
            if (!Missions43b.ClientStandingAllowed(reason)) return;
            ZDO zdo = settler.IsNone() ? null : ZDOMan.instance?.GetZDO(settler);
            bool have = zdo != null;
            // When the ZDO is gone, the client-reported position stands in for the heart search
            // and the distance.
            Vector3 at = have ? zdo.GetPosition() : reported;
            float dist = p.Zdo != null ? Vector3.Distance(p.Zdo.GetPosition(), at) : float.NaN;
            bool repEnabled = Settlements.ModConfig.ReputationEnabled.Value;
            ZDO heart = repEnabled ? NearestHeart43(at) : null;
            if (SettlementServer43.CheckStanding(reason, repEnabled, have, IsSettler43(zdo),
                    have && zdo.GetPrefab() == BoardHash43, have ? zdo.GetInt("vs_state", 0) : -1,
                    dist, heart != null) != SettlementVerdict.Ok) return;
            // The day is 0 when there is no environment manager. With the day in the key, a
            // reason, sender, settler and heart combination can gain once per cooldown within each
            // game day.
            int day = EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
            string key = SettlementServer43.StandingKeyFor(reason, sender, IdKey43(settler), IdKey43(heart.m_uid), day);
            // A report still inside its cooldown for this key adds nothing.
            if (!StandingCooldowns43.Allow(key, Time.realtimeSinceStartupAsDouble,
                    SettlementServer43.StandingCooldown(reason))) return;
            int gained = SettlementServer43.StandingDelta(reason);
            // A defense gain is passed through the shared-gain rule before being added.
            if (reason == StandingReason.Defense)
                gained = HumanGainShared62(heart, gained, at, p.PlayerId, StandingSource62.Defense);
            AddStanding43(heart, gained);
        }

        private static string RunCommand43(OnlinePlayer self, string sub, string[] a)
        {
            if (sub != "settlement") return null;
            if (!Settlements.SettlementsModule43.Active) return "$vg_cmd_p43_settlement_off";
            SettlementCommand k = SettlementServer43.ParseCommand(a, out SettlementKind place);
            // The usage check comes before the player check, so a malformed command is answered
            // even without a player.
            if (k == SettlementCommand.Usage) return "$vg_cmd_p43_settlement_usage";
            if (self == null || self.Zdo == null) return "$vg_cmd_p43_settlement_no_player";
            string word = SettlementServer43.KindWord(place);

            // Spawning is left to the player's own game: the server only sends it the order.
            if (k == SettlementCommand.Spawn)
            {
                // Only the place kind is sent. The player's client chooses where to build.
                Net.VgNet.ToPeer(self.Uid, "VG_SettlementSpawnOrder", Net.VgNet.Pkg((int)place));
                Plugin.Log.LogInfo("vg settlement spawn " + word + ": " + self.Name + "'s game builds it.");
                return VgLang.T("$vg_cmd_p43_settlement_spawn_sent", new object[] { word, self.Name });
            }
            Vector3 at = self.Zdo.GetPosition();
            // The closest generated location of the kind's location name is looked up around the
            // player.
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.FindClosestLocation(SettlementServer43.KindLocation(place), at, out ZoneSystem.LocationInstance loc))
                return VgLang.T("$vg_cmd_p43_settlement_none", new object[] { word });
            Vector3 found = loc.m_position;
            // A map pin goes to the asking player, and the reply text gives the kind word, the
            // flat distance and the x and z, all rounded to whole numbers.
            Net.VgNet.ToPeer(self.Uid, "VG_SettlementFindPin", Net.VgNet.Pkg((int)place, found));
            return VgLang.T("$vg_cmd_p43_settlement_found", new object[]
            {
                word,
                SettlementServer43.Flat(at.x, at.z, found.x, found.z).ToString("0", CultureInfo.InvariantCulture),
                found.x.ToString("0", CultureInfo.InvariantCulture),
                found.z.ToString("0", CultureInfo.InvariantCulture),
            });
        }

        // ------------------------------------------------------------------ 43b2 --

        private static void RegisterRpcs43b2(ZRoutedRpc rpc)
        {
            // Stone readiness, results and starts come in from clients, and the order goes out to
            // clients.
            Net.VgNet.Server(rpc, "VG_StoneReady43b", OnStoneReady43b2);
            Net.VgNet.Client(rpc, "VG_StoneOrder43b", Settlements.Part43b2.StonesClient43b2.OnOrder);
            Net.VgNet.Server(rpc, "VG_StoneResult43b", OnStoneResult43b2);
            Net.VgNet.Server(rpc, "VG_StoneStart43b", OnStoneStart43b2);
        }

        // ------------------------------------------------------------------ 43b3 --

        private static void RegisterRpcs43b3(ZRoutedRpc rpc)
        {
            // Mission board reads, deliveries, caravan routes and ambushes are handled on the
            // server, and board, result and route replies are handled on the client.
            Net.VgNet.Server(rpc, "VG_MissionRead", OnMissionRead43b3);
            Net.VgNet.Server(rpc, "VG_MissionDeliver", OnMissionDeliver43b3);
            Net.VgNet.Client(rpc, "VG_MissionBoard", Settlements.Part43b3.MissionClient43b3.OnBoard);
            Net.VgNet.Client(rpc, "VG_MissionResult", Settlements.Part43b3.MissionClient43b3.OnResult);
            Net.VgNet.Server(rpc, "VG_CaravanRoute", OnCaravanRoute43b3);
            Net.VgNet.Server(rpc, "VG_CaravanAmbush", OnCaravanAmbush43b3);
            Net.VgNet.Client(rpc, "VG_CaravanRouteReply", Settlements.Part43b3.CaravanClient43b3.OnRouteReply);
        }

        // ------------------------------------------------------------------ 43b4 --

        private static void RegisterRpcs43b4(ZRoutedRpc rpc)
        {
            // Totem breaks and deaths are reported to the server, and the betrayal list goes out
            // to clients.
            Net.VgNet.Server(rpc, "VG_S43TotemBroken", OnTotemBroken43b4);
            Net.VgNet.Server(rpc, "VG_S43PersonDied", OnPersonDied43b4);
            Net.VgNet.Client(rpc, "VG_S43Betrayals", Settlements.Part43b4.Betrayals43b4.OnList);
        }

        // ------------------------------------------------------------------ 43b5 --

        private static void RegisterRpcs43b5(ZRoutedRpc rpc)
        {
            // Raid reports have only a server handler here.
            Net.VgNet.Server(rpc, "VG_S43RaidReport", OnRaidReport_b5);
        }

        // ------------------------------------------------------------------ 43c1 --

        private static void RegisterRpcs43c1(ZRoutedRpc rpc)
        {
            // Thrall respawn, ask and aim requests go to the server, and answers come back on the
            // client.
            Net.VgNet.Server(rpc, "VG_ThrallRespawn", OnThrallRespawn_c1);
            Net.VgNet.Server(rpc, "VG_ThrallAsk", OnThrallAsk_c1);
            Net.VgNet.Server(rpc, "VG_ThrallAim", OnThrallAim_c1);
            Net.VgNet.Client(rpc, "VG_ThrallAnswer", Settlements.Part43c1.ThrallClient43c1.OnAnswer);
        }

        // ------------------------------------------------------------------ 43c2 --

        private static void RegisterRpcs43c2(ZRoutedRpc rpc)
        {
            // Haven placement is handled on the server, and the result is handled on the client.
            Net.VgNet.Server(rpc, "VG_HavenPlaced", OnHavenPlaced43c2);
            Net.VgNet.Client(rpc, "VG_HavenResult", Settlements.Part43c2.HavenBanner43c2.OnResult);
        }

        // ------------------------------------------------------------------ 43b3 commands --

        /// `vg mission`: resets the missions of the nearest board, or of every board.
        private static void RunCommand43b3(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            // Other subcommands leave reply untouched.
            if (sub != "mission") return;
            if (!Settlements.SettlementsModule43.Active) { reply = "$vg_cmd_p43_settlement_off"; return; }
            MissionCommand43 k = Missions43b.ParseCommand(a);
            if (k == MissionCommand43.Usage) { reply = "$vg_cmd_p43b3_mission_usage"; return; }

            // Re-read the boards now rather than from the cache.
            _placesAt43b3 = -1000; Places43b3();
            var targets = new List<ZDO>();
            // ResetAll takes every board just re-read. Otherwise only the nearest board within 30
            // m of the player counts.
            if (k == MissionCommand43.ResetAll) targets.AddRange(_boards43b3);
            else
            {
                if (self == null || self.Zdo == null) { reply = "$vg_cmd_p43_settlement_no_player"; return; }
                ZDO near = Nearest43b3(_boards43b3, BoardHash43b3, self.Zdo.GetPosition(), 30f);
                if (near == null) { reply = VgLang.T("$vg_cmd_p43b3_mission_none", new object[]
                    { 30f.ToString("0", CultureInfo.InvariantCulture) }); return; }
                targets.Add(near);
            }
            int done = 0, today = Today43b3();
            foreach (ZDO b in targets)
            {
                // Boards that became invalid or carry another prefab are skipped and not counted.
                if (b == null || !b.IsValid() || b.GetPrefab() != BoardHash43b3) continue;
                // The state is rolled to today before the reset and the new posting, and it is
                // saved last so the stored board holds both.
                MissionBoardState43 s = Load43b3(b);
                s.Roll(today);
                s.Reset();
                Post43b3(b, s, today, 0);
                Save43b3(b, s);
                done++;
            }
            // done counts only boards actually reset.
            Plugin.Log.LogInfo($"vg mission reset: {done} board(s) by {self?.Name ?? "?"}.");
            reply = VgLang.T("$vg_cmd_p43b3_mission_reset", new object[] { done });
        }

        /// `vg settlement pardon <player>`: clears the betrayals recorded against that player.
        private static void RunCommand43b4(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            // This shares `settlement` with RunCommand43. A null name means the command is not a
            // pardon, and reply stays as it was.
            if (sub != "settlement") return;
            string one = Answers44.PardonName(a);
            if (one == null) return;
            if (!Settlements.SettlementsModule43.Active) { reply = "$vg_cmd_p43_settlement_off"; return; }
            // An empty name or a missing player register gets the usage reply.
            if (one.Length == 0 || _register == null) { reply = "$vg_cmd_p44_pardon_usage"; return; }
            // Matching is by full name or prefix. When nothing matches, alike holds the
            // candidates, and LookupReply may build a reply from them.
            PlayerRecord who = _register.FindByNameOrPrefix(one, out IReadOnlyList<PlayerRecord> alike);
            if (who == null)
            {
                reply = CommandNames.LookupReply(one, alike) ?? "$vg_cmd_p44_pardon_usage";
                return;
            }
            // The pardon clears every betrayal recorded against that player, and a count of 0
            // selects the "none" reply.
            int cleared = ClearBetrayal43b4(who.PlayerId, BetrayalClear44.Pardon, null);
            reply = cleared > 0
                ? VgLang.T("$vg_cmd_p44_pardoned", new object[] { LangParts.Own(who.Name), cleared })
                : VgLang.T("$vg_cmd_p44_pardon_none", new object[] { LangParts.Own(who.Name) });
        }
    }
}
