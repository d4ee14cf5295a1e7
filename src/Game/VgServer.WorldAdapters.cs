/*
 * Adapts live server state to the interfaces the village logic layer reads and writes: ZDO fields,
 * online players, the world clock and the day cycle. In each adapter the logic classes make the
 * decisions; the adapter only gathers inputs from ZDOs and then applies results with Set calls.
 * World55_3 rebuilds its work-site cache in Begin at most once every ten seconds of real time, and
 * its other members read _sites, _byAnchor and _radius from that cache. GuardWorld58Chest converts
 * stored camp loot into chest records for the chest guard and stores its verdicts on the chest
 * ZDOs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Logic.Village57;
using Settlements43 = ZaltaVel.Logic.Settlements43;
using Build = ZaltaVel.Logic.Build;

namespace ZaltaVel.Game;

internal static partial class VgServer
{
    private sealed partial class World54_2 : ICaravanWorld54, IGoodsCaravanWorld54, IRealClock54, IPackWorld55, ILootWorld57
    {
        private List<CaravanPlace54> _places = new List<CaravanPlace54>();
        /// <summary>
        /// -1000 is the same value Sweep99 writes back to _tradersAt to mark a cache as out of
        /// date.
        /// </summary>
        private double _placesAt = -1000;
        private readonly Dictionary<long, IList<Street54>> _streets = new Dictionary<long, IList<Street54>>();
        private List<ZDO> _traders = new List<ZDO>();
        private double _tradersAt = -1000;

        /// <summary>
        /// Builds the stall plan inputs from the cached _places and from every VS_Trader ZDO. The
        /// ask for Stalls99.Resolve is whether a trip is still live, and the director answers it.
        /// The plan's removals, stall records and cleared away-flags are then applied in that
        /// order.
        /// </summary>
        internal void Sweep99(CaravanDirector54 director)
        {
            // One street trader per settlement: Stalls99 makes the decision, this only gathers the
            // ZDOs and applies it.
            List<StallPlace99> places = new List<StallPlace99>();
            Dictionary<long, string> sites = new Dictionary<long, string>();
            foreach (CaravanPlace54 place in _places)
            {
                // A place whose anchor ZDO can't be found is left out of the plan input, so the
                // resolver never sees it.
                ZDO anchor = Anchor(place.Id);
                if (anchor == null)
                {
                    continue;
                }
                // Recorded is the stall string this method stored on the anchor in an earlier
                // sweep, and it is empty before the first one.
                places.Add(new StallPlace99 { Id = place.Id, Site = place.Site, X = place.X, Z = place.Z, Recorded = anchor.GetString("vg_l542_stall", "") });
                // This map is used only to label log lines for removed traders.
                sites[place.Id] = place.Site;
            }
            List<StallTrader99> traders = new List<StallTrader99>();
            foreach (ZDO z in AllWithPrefab43("VS_Trader"))
            {
                if (z == null || !z.IsValid()) { continue; }
                Vector3 at = z.GetPosition();
                traders.Add(new StallTrader99
                {
                    Id = Sid55_3(z.m_uid), X = at.x, Z = at.z,
                    Away = z.GetLong("vg_l542_away", 0L), Visit = z.GetLong("vg_l542_visit", 0L),
                });
            }

            // A trip counts as live only when the director has a current trip for that place and
            // its Id equals the given trip. If there is no current trip, the answer is false.
            StallPlan99 plan = Stalls99.Resolve(places, traders, (placeId, trip) =>
            {
                CaravanTrip54 current = director.TripOf(placeId);
                return current != null && current.Id == trip;
            });

            foreach (StallRemoval99 removal in plan.Remove)
            {
                Despawn(removal.Id);
                // The label falls back to "no place" when the removal names a place that wasn't
                // gathered above.
                string where = sites.TryGetValue(removal.PlaceId, out string label) ? label : "no place";
                Plugin.Log.LogInfo("Trading caravan: P-VAMP-99: removed a " + removal.Why + " (" + removal.Id + ") at " + where + "; one trader per settlement.");
                // The log line is tab-separated with a UTC timestamp; the invariant culture keeps
                // the timestamp and numbers identical on every server locale.
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\ttrader_removed\tid={1}\tsite={2}\twhy={3}", DateTime.UtcNow, removal.Id, where, removal.Why));
            }
            foreach (KeyValuePair<long, string> record in plan.Record)
            {
                ZDO anchor = Anchor(record.Key);
                if (anchor == null) { continue; }
                // As with the other writes on existing ZDOs here, Own43 runs before Set.
                Own43(anchor);
                anchor.Set("vg_l542_stall", record.Value);
            }
            foreach (string id in plan.ClearAway)
            {
                ZDO z = Zdo55_3(id);
                if (z == null) { continue; }
                Own43(z);
                // Setting the flag to 0L makes the next sweep read this trader as not away,
                // matching the default read above.
                z.Set("vg_l542_away", 0L);
                Plugin.Log.LogInfo("Trading caravan: P-VAMP-99: the trader " + id + " was marked away on a trip that no longer runs; back at its stall.");
            }
            // The trader cache is marked stale only when traders were despawned or changed, so a
            // sweep that only records stall values keeps the cache.
            if (plan.Remove.Count > 0 || plan.ClearAway.Count > 0)
            {
                _tradersAt = -1000;
            }
        }
        private static readonly int TraderHash = "VS_Trader".GetStableHashCode();
        private List<Camp57> _camps57 = new List<Camp57>();
        private double _camps57At = -1000;
    }

    /// <summary>
    /// Per-site archer bookkeeping. Due is a time value, EmptySince maps an int key to a time, and
    /// Hits counts per ZDOID.
    /// </summary>
    private sealed class ArcherSiteState54_3
    {
        public double Due;
        public readonly Dictionary<int, double> EmptySince = new Dictionary<int, double>();
        public readonly Dictionary<ZDOID, int> Hits = new Dictionary<ZDOID, int>();
        public readonly Archers54_3.RaidWatch Watch = new Archers54_3.RaidWatch();
    }

    /// <summary>
    /// Per-site record pairing the heart ZDOID with its definition, layout, location position and
    /// plots. Next and Skip hold its scheduling state.
    /// </summary>
    private sealed class Site54_5
    {
        public ZDOID Heart;
        public Settlements43.SettlementDef51R Def;
        public Logic.Layouts47.LayoutFile47 Layout;
        public Vector3 LocPos;
        public double Next;
        public bool Skip;
        public Dictionary<string, Build.BpHouse51R> Plots;
        public string Site = "";
        public string Location = "";
    }

    /// <summary>
    /// Work-site world for the Village55 logic. Begin refreshes the cached sites, and the remaining
    /// members answer queries or write ZDO fields for one site or worker.
    /// </summary>
    private sealed class World55_3 : Logic.Village55.IWorkWorld55_3
    {
        private List<Logic.Village55.WorkSite55_3> _sites = new List<Logic.Village55.WorkSite55_3>();
        private readonly Dictionary<long, Logic.Village55.WorkSite55_3> _byAnchor = new Dictionary<long, Logic.Village55.WorkSite55_3>();
        /// <summary>
        /// Holds the scan radius per anchor id. Begin fills it and Workers reads it, falling back
        /// to 48 when an entry is missing.
        /// </summary>
        private readonly Dictionary<long, float> _radius = new Dictionary<long, float>();
        private double _sitesAt = -1000;

        /// <summary>
        /// Resetting _sitesAt to -1000 makes the next Begin rebuild immediately instead of waiting
        /// out the ten-second throttle.
        /// </summary>
        internal void Clear() { _sites.Clear(); _byAnchor.Clear(); _radius.Clear(); _sitesAt = -1000; }
        internal void Begin()
        {
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // Example: a last rebuild at 100.0 and a call at 105.0 gives 5 < 10, so the call
            // returns and the old cache stays.
            if (now - _sitesAt < 10) { return; }
            _sitesAt = now;
            // The new list is built separately and swapped in at the end. _byAnchor, by contrast,
            // is cleared and refilled in place.
            List<Logic.Village55.WorkSite55_3> fresh = new List<Logic.Village55.WorkSite55_3>();
            _byAnchor.Clear();
            foreach (Settlements43.PlaceRef43 place in Places_b5(false))
            {
                if (!place.HasAnchor || !Anchors_b5.TryGetValue(place.Id, out ZDO anchor) || anchor == null || !anchor.IsValid()) { continue; }
                bool town = place.Kind == Settlements43.PlaceKind43.VvTown;
                // Outside towns, only anchors with no creator recorded (s_creator of 0) become
                // work sites.
                if (!town && anchor.GetLong(ZDOVars.s_creator, 0L) != 0L) { continue; }
                // Towns keep their work spots on the heart found through TownHeartOf55_4, while
                // other places keep them on the anchor itself.
                ZDO heart = town ? TownHeartOf55_4(anchor) : anchor;
                if (heart == null) { continue; }
                string packed = heart.GetString("vg_p53_3_workspots", "");
                if (packed.Length == 0) { continue; }
                // Only spots marked Found are kept. A site whose parsed list has no found spots is
                // skipped entirely.
                List<Build.WorkSpot53_3> spots = Build.WorkSpots53_3.Parse(packed).Where(x => x.Found).ToList();
                if (spots.Count == 0) { continue; }
                Logic.Village55.WorkSite55_3 site = new Logic.Village55.WorkSite55_3
                {
                    Site = SiteIdOfAnchor54_6(anchor, town),
                    AnchorId = place.Id,
                    X = place.X,
                    Z = place.Z,
                    Town = town,
                    Running = Settlements43.Places43b.ServicesRunning(place.State),
                    Biome = string.IsNullOrEmpty(place.Biome) ? "Meadows" : place.Biome,
                    Spots = spots,
                };
                // The reach is at least 48 and grows to the farthest spot plus 20. Example: a spot
                // 40 units from the place gives 60, while spots within 28 leave the reach at 48.
                float reach = 48f;
                foreach (Build.WorkSpot53_3 spot in spots) { reach = Math.Max(reach, Settlements43.SettlementServer43.Flat(spot.X, spot.Z, place.X, place.Z) + 20f); }
                _radius[place.Id] = reach;
                fresh.Add(site);
                _byAnchor[place.Id] = site;
            }
            _sites = fresh;
        }

        internal Logic.Village55.WorkSite55_3 SiteOf(long anchorId) { return _byAnchor.TryGetValue(anchorId, out Logic.Village55.WorkSite55_3 s) ? s : null; }
        internal ZDO AnchorOf(Logic.Village55.WorkSite55_3 s) { return s == null || !Anchors_b5.TryGetValue(s.AnchorId, out ZDO z) || z == null || !z.IsValid() ? null : z; }
        internal ZDO HeartOf(Logic.Village55.WorkSite55_3 s) { ZDO anchor = AnchorOf(s); return s != null && s.Town ? TownHeartOf55_4(anchor) : anchor; }

        /// <summary>
        /// Reads 0 while ZNet has no instance.
        /// </summary>
        public double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; } }
        public double DayLength { get { return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800d; } }
        /// <summary>
        /// Without EnvMan, the day falls back to whole 1800-second days. Example: t = 4000 gives 2.
        /// </summary>
        public long Day(double t) { return EnvMan.instance != null ? EnvMan.instance.GetDay(t) : (long)(t / 1800d); }
        /// <summary>
        /// Returns the fraction of the current day. Example: with a day of 1800 and t = 2700, raw =
        /// 900 / 1800 = 0.5, which is then passed to RescaleDayFraction. Any exception from that
        /// call returns the raw fraction instead.
        /// </summary>
        public float Visible(double t)
        {
            double day = DayLength;
            float raw = (float)(t % day / day);
            try { return EnvMan.instance != null ? EnvMan.instance.RescaleDayFraction(raw) : raw; } catch { return raw; }
        }
        public double Random() { return UnityEngine.Random.value; }
        public IList<Logic.Village55.WorkSite55_3> Sites() { return _sites; }
        /// <summary>
        /// Returns float.MaxValue when no online player has a ZDO. Callers then see no player as
        /// infinitely far away.
        /// </summary>
        public float NearestPlayer(float x, float z)
        {
            float best = float.MaxValue;
            foreach (OnlinePlayer online in _online)
            {
                if (online.Zdo == null) { continue; }
                Vector3 at = online.Zdo.GetPosition();
                best = Math.Min(best, Settlements43.SettlementServer43.Flat(at.x, at.z, x, z));
            }
            return best;
        }
        public float PlayerDistance(long player, float x, float z)
        {
            OnlinePlayer online = FindOnlineByPlayerId(player);
            // NaN, not a large distance, signals that the player is offline or has no ZDO.
            if (online == null || online.Zdo == null) { return float.NaN; }
            Vector3 at = online.Zdo.GetPosition();
            return Settlements43.SettlementServer43.Flat(at.x, at.z, x, z);
        }
        /// <summary>
        /// Offline players are named by the localisation token $vg_l534_someone.
        /// </summary>
        public string PlayerName(long player) { return FindOnlineByPlayerId(player)?.Name ?? "$vg_l534_someone"; }

        private static int[] _settlerHashes;
        public IList<Logic.Village55.Worker55_3> Workers(Logic.Village55.WorkSite55_3 site)
        {
            List<Logic.Village55.Worker55_3> workers = new List<Logic.Village55.Worker55_3>();
            // City sites report no workers at all.
            if (CitySite100(site.Spots)) { return workers; }
            // The settler prefab hashes are computed once on first use and kept for the lifetime
            // of the process.
            if (_settlerHashes == null) { _settlerHashes = Settlements43.Places43b.SettlerPrefabs.Select(x => x.GetStableHashCode()).ToArray(); }
            float radius = _radius.TryGetValue(site.AnchorId, out float grown) ? grown : 48f;
            foreach (int hash in _settlerHashes)
            {
                if (Settlements.Npcs.SettlerPrefabs.IsSeerHash(hash)) { continue; }
                // The scan is centred on the site's X and Z, at the anchor's height, or 0 when the
                // anchor is gone.
                foreach (ZDO z in ScanNear4(new Vector3(site.X, AnchorY(site), site.Z), radius, hash))
                {
                    // Excludes dead settlers and any settler whose vs_state, vs_cstate or
                    // vg_l534_ref_state is nonzero. It also excludes caravan settlers, caravan
                    // members, captives and archers, so only idle village settlers are offered as
                    // workers.
                    if (z.GetInt("vs_state", 0) != 0 || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                    if (z.GetInt("vs_cstate", 0) != 0 || z.GetBool("vg_s43_caravan", false) || z.GetLong("vg_l542_member", 0L) != 0L) { continue; }
                    if (z.GetInt("vg_l534_ref_state", 0) != 0 || Settlements.Part43b4.Settlers43b4.IsCaptiveZdo(z) || z.GetBool("vg_l543_archer", false)) { continue; }
                    Vector3 at = z.GetPosition();
                    workers.Add(new Logic.Village55.Worker55_3
                    {
                        Id = Sid55_3(z.m_uid), Job = z.GetInt("vs_job", 0), Hungry = z.GetBool("vs_hungry", false),
                        Morale = z.GetInt("vs_morale", 50), X = at.x, Z = at.z, Kind = z.GetString("vg_l553_kind", ""),
                    });
                }
            }
            return workers;
        }
        private float AnchorY(Logic.Village55.WorkSite55_3 s) { ZDO anchor = AnchorOf(s); return anchor == null ? 0f : anchor.GetPosition().y; }
        public bool WorkerAlive(string id) { ZDO z = Zdo55_3(id); return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f; }
        public void SetKind(string id, string kind)
        {
            ZDO z = Zdo55_3(id);
            // Nothing is written when the stored kind already matches. A null kind is stored and
            // compared as an empty string.
            if (z == null || z.GetString("vg_l553_kind", "") == (kind ?? "")) { return; }
            Own43(z); z.Set("vg_l553_kind", kind ?? "");
        }
        /// <summary>
        /// Sends an NPC to a point, or back home when home is true. The first outbound walk records
        /// the home post, and the patrol fields carry the target.
        /// </summary>
        public void Walk(string id, float x, float z, bool home)
        {
            ZDO npc = Zdo55_3(id);
            if (npc == null) { return; }
            Vector3 post = npc.GetVec3("vg_l553_home", Vector3.zero);
            Vector3 target;
            if (home)
            {
                // An NPC with no recorded post has never been sent out, so there is no home to
                // return to.
                if (post == Vector3.zero) { return; }
                target = post;
            }
            else
            {
                target = Ground55_3(x, npc.GetPosition().y, z);
            }
            Vector3 sent = npc.GetVec3("vg_l553_walk", Vector3.zero);
            // A target within 1 unit of the one already sent is skipped, so repeated calls don't
            // rewrite the same fields.
            if (sent != Vector3.zero && Settlements43.SettlementServer43.Flat(sent.x, sent.z, target.x, target.z) < 1f) { return; }
            // When home is requested but no walk was ever sent, the NPC is already home.
            if (home && sent == Vector3.zero) { return; }
            Own43(npc);
            if (!home && post == Vector3.zero)
            {
                // The home post is the existing patrol point, or the current position if no patrol
                // point is set. It is captured before the patrol point is overwritten below.
                Vector3 anchor = npc.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
                npc.Set("vg_l553_home", anchor != Vector3.zero ? anchor : npc.GetPosition());
            }
            npc.Set("vg_l553_walk", target);
            npc.Set(ZDOVars.s_patrolPoint, target);
            npc.Set(ZDOVars.s_patrol, true);
        }
        public void AddFood(Logic.Village55.WorkSite55_3 site, float amount) { Logic.Village54.VillageLife54.AddStore(site.Site, "food", amount, "work"); }
        public bool DeliverChain(Logic.Village55.WorkSite55_3 site, string good, int units) { ZDO heart = HeartOf(site); return heart != null && DeliverChainGoods54_5(heart, good, units); }
        public void AddStock(Logic.Village55.WorkSite55_3 site, string item, int count) { Logic.Village54.VillageLife54.AddTraderStock(site.Site, item, count, "work"); }
        public string LoadLedger(Logic.Village55.WorkSite55_3 site) { return AnchorOf(site)?.GetString("vg_l553_ledger", "") ?? ""; }
        public void SaveLedger(Logic.Village55.WorkSite55_3 site, string packed) { Save(site, "vg_l553_ledger", packed); }
        public string LoadJob(Logic.Village55.WorkSite55_3 site) { return AnchorOf(site)?.GetString("vg_l553_job", "") ?? ""; }
        public void SaveJob(Logic.Village55.WorkSite55_3 site, string packed) { Save(site, "vg_l553_job", packed); }
        /// <summary>
        /// Writes the key on the site's anchor only when the value changes, treating null as an
        /// empty string. A missing anchor drops the write.
        /// </summary>
        private void Save(Logic.Village55.WorkSite55_3 site, string key, string packed)
        {
            ZDO anchor = AnchorOf(site);
            if (anchor == null || anchor.GetString(key, "") == (packed ?? "")) { return; }
            Own43(anchor); anchor.Set(key, packed ?? "");
        }
        /// <summary>
        /// History is recorded against the anchor id, with -1L passed as the second argument.
        /// </summary>
        public void History(Logic.Village55.WorkSite55_3 site, string token, params string[] args) { SettlementHistory53.Add(site.AnchorId, -1L, token, args); }
        /// <summary>
        /// Spawns up to count monsters around (x, z), each tagged with jobId, and returns their
        /// ids. If a create fails, spawning stops there and a shorter list is returned.
        /// </summary>
        public List<string> SpawnMonsters(Logic.Village55.WorkSite55_3 site, string prefab, int count, float x, float z, long jobId)
        {
            List<string> raised = new List<string>();
            Vector3 footing = Ground55_3(x, 0, z);
            for (int i = 0; i < count; i++)
            {
                // The angles are spread evenly plus a 0.4-radian offset. Example: for count 4 they
                // are 0.4, about 1.97, 3.54 and 5.11 radians.
                float angle = (float)(i * Math.PI * 2 / Math.Max(1, count)) + 0.4f;
                // When the ground height read is above 3000, monsters are placed 1.5 units around
                // the footing. Otherwise each one is grounded on a 12-unit ring.
                Vector3 at = footing.y > 3000 ? footing + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 1.5f : Ground55_3(x + Mathf.Cos(angle) * 12f, footing.y, z + Mathf.Sin(angle) * 12f);
                Vector3 look = footing - at; look.y = 0;
                // Each monster faces the centre. When it stands within 0.1 units of the centre,
                // the rotation falls back to identity.
                ZDO monster = Create_b5(prefab, at, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity);
                if (monster == null) { break; }
                monster.Set("vg_l553_mon", jobId); raised.Add(Sid55_3(monster.m_uid));
            }
            return raised;
        }
        public bool MonsterAlive(string id) { ZDO z = Zdo55_3(id); return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f; }
        public void Load(long player, long jobId, string item, int count)
        {
            OnlinePlayer online = FindOnlineByPlayerId(player);
            // Nothing is sent to an offline player, and a negative count is sent as 0.
            if (online != null) { VgNet.ToPeer(online.Uid, "VG_L553Load", VgNet.Pkg(jobId, item ?? "", Math.Max(0, count))); }
        }
        /// <summary>
        /// Notifies the player if they are online, sending 0 coins when unpaid. Standing is added
        /// only when the job is paid, standing is positive, reputation is enabled and the heart is
        /// a settlement heart; HumanGain62 first adjusts the amount.
        /// </summary>
        public void End(Logic.Village55.WorkSite55_3 site, long player, long jobId, bool paid, int coins, int standing, int reason)
        {
            OnlinePlayer online = FindOnlineByPlayerId(player);
            if (online != null) { VgNet.ToPeer(online.Uid, "VG_L553End", VgNet.Pkg(jobId, paid, paid ? Math.Max(0, coins) : 0, reason)); }
            ZDO heart = HeartOf(site);
            if (paid && standing > 0 && Settlements.ModConfig.ReputationEnabled.Value && heart != null && heart.GetPrefab() == HeartHash43)
            {
                standing = HumanGain62(heart, standing, player, Settlements43.StandingSource62.WorkJob);
                AddStanding43(heart, standing);
            }
            if (paid) { Plugin.Log.LogInfo("Work-spot job: " + (online?.Name ?? player.ToString(CultureInfo.InvariantCulture)) + " paid " + coins + " coins at " + site.Site + "."); }
            if (paid) { RaiseFeat67(player, ZaltaVel.Logic.Feats67.FeatKind67.MissionFinished, 1, "work", 0L); }
        }
        /// <summary>
        /// Tabs inside the line are replaced with spaces so the tab-separated fields of the log
        /// stay aligned.
        /// </summary>
        public void Log(string line) { WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_work\t{1}", DateTime.UtcNow, (line ?? "").Replace('\t', ' '))); }
    }

    /// <summary>
    /// Chest-guard world backed by the camp loot store. Chest objects are reused between calls
    /// rather than rebuilt.
    /// </summary>
    private sealed class GuardWorld58Chest : ZaltaVel.Logic.Village58.IChestGuardWorld58
    {
        private readonly List<ZaltaVel.Logic.Village58.GuardChest58> _chests =
            new List<ZaltaVel.Logic.Village58.GuardChest58>();

        public double Now { get { return CaravanWorld54_2.Now; } }
        public float GuardRadius { get { return Village57.Config57.GuardRadius; } }

        /// <summary>
        /// Rewrites the pooled chest list from the camps that have a chest. Example: with three
        /// camps, one without a chest, two entries are filled and any extras are trimmed. The same
        /// list instance is returned each time and is overwritten by the next call.
        /// </summary>
        public IList<ZaltaVel.Logic.Village58.GuardChest58> Chests()
        {
            IList<CampLoot57> camps = Carry57.Store.Camps;
            int used = 0;
            for (int i = 0; i < camps.Count; i++)
            {
                CampLoot57 camp = camps[i];
                if (camp == null || string.IsNullOrEmpty(camp.Chest)) { continue; }
                if (used == _chests.Count) { _chests.Add(new ZaltaVel.Logic.Village58.GuardChest58()); }
                ZaltaVel.Logic.Village58.GuardChest58 chest = _chests[used++];
                chest.Id = camp.Chest;
                // The guard stands at the chest; the camp is where the raiders came from.
                chest.X = camp.ChestX;
                chest.Z = camp.ChestZ;
                chest.CampX = camp.X;
                chest.CampZ = camp.Z;
            }
            if (_chests.Count > used) { _chests.RemoveRange(used, _chests.Count - used); }
            return _chests;
        }

        public float NearestPlayer(float x, float z) { return CaravanWorld54_2.NearestPlayer(x, z); }

        public bool TotemBroken(ZaltaVel.Logic.Village58.GuardChest58 chest)
        {
            // The totem stands where the raid was raised, at the camp, not beside the chest.
            try { return ZaltaVel.Settlements.Raids.Abduction.CampClearedNear(new Vector3(chest.CampX, 0f, chest.CampZ)); }
            catch { return false; }
        }

        /// <summary>
        /// Lists raiders near the chest's ZDO position, or near the stored X and Z if the ZDO is
        /// missing. The scan radius is widened by 16.
        /// </summary>
        public IList<ZaltaVel.Logic.Village58.GuardRaider58> RaidersNear(
            ZaltaVel.Logic.Village58.GuardChest58 chest, float radius)
        {
            List<ZaltaVel.Logic.Village58.GuardRaider58> found =
                new List<ZaltaVel.Logic.Village58.GuardRaider58>();
            ZDO center = Zdo55_3(chest.Id);
            Vector3 at = center != null ? center.GetPosition() : new Vector3(chest.X, 0f, chest.Z);
            foreach (ZDO z in ScanNear4(at, radius + 16f, SabbatHash4))
            {
                Vector3 now = z.GetPosition();
                // A zero vector means the field is unset, which is why OfCamp receives a presence
                // flag next to each position.
                Vector3 basePos = z.GetVec3(BaseHash58Chest, Vector3.zero);
                Vector3 origin = z.GetVec3(OriginHash58Chest, Vector3.zero);
                found.Add(new ZaltaVel.Logic.Village58.GuardRaider58
                {
                    X = now.x,
                    Z = now.z,
                    Alive = z.GetFloat(ZDOVars.s_health, 1f) > 0f,
                    OfCamp = ZaltaVel.Logic.Village58.ChestGuard58.OfCamp(
                        basePos != Vector3.zero, basePos.x, basePos.z,
                        origin != Vector3.zero, origin.x, origin.z,
                        chest.CampX, chest.CampZ),
                });
            }
            return found;
        }

        public int GuardOf(string chest)
        {
            // No chest reads as "keep guarding".
            ZDO z = Zdo55_3(chest);
            // A missing chest ZDO reads as Guarded. An existing chest with no verdict stored returns
            // -1.
            return z == null ? (int)ZaltaVel.Logic.Village58.ChestGuardVerdict58.Guarded
                            : z.GetInt(GuardHash58Chest, -1);
        }

        /// <summary>
        /// A missing chest ZDO is ignored, so no verdict is stored for it.
        /// </summary>
        public void SetGuard(string chest, ZaltaVel.Logic.Village58.ChestGuardVerdict58 verdict)
        {
            ZDO z = Zdo55_3(chest);
            if (z == null) { return; }
            Own43(z);
            z.Set(GuardHash58Chest, (int)verdict);
        }
    }

    private sealed class LifeLayouts58
    {
        public int Generation = -1;
        public List<Logic.Layouts47.LayoutFile47> Files = new List<Logic.Layouts47.LayoutFile47>();
    }

    /// <summary>
    /// Repair state for one site. The string sets compare ordinally, so names that differ only by
    /// case are kept apart.
    /// </summary>
    private sealed class LifeSite58
    {
        public ZaltaVel.Logic.Village58.LifeRepairPlan58 Plan;
        public readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> Own = new HashSet<string>(StringComparer.Ordinal);
        public List<Settlements43.PlanPiece53_2> Missing = new List<Settlements43.PlanPiece53_2>();
        public readonly Settlements43.Budget53_2 Budget = new Settlements43.Budget53_2();
    }

    private sealed class SiteRow41
    {
        public VillageSiteDef Def;
        public Vector3 At;
        public ZDO Zdo;
    }

    private sealed class VampireFlags
    {
        public bool Bat;
        public bool Rage;
        public bool Mist;
        public bool Seen;
    }
}
