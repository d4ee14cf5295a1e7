/*
 * Runs settlement houses and village hearts on the server. TickSite53_2 rebuilds a site's plan
 * whenever its key changes and rescans nearby pieces on a timer. It then passes plan, record and
 * scan to Houses53_2.Step, applies the returned actions to the world, may post an upgrade job,
 * saves the record and finally raises each event. Material deliveries arrive in
 * OnUpgradeDeliver53_2, which fills the job kept in the heart's site record, starts the upgrade
 * once the job is full and answers the sender. Tick53_3 drives annexes and work spots per heart
 * through frame, skip and name caches that Reset53_3 empties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The server end of settlement houses: each tick a site's plan is kept current, its pieces are
    /// scanned, one step of work is applied and the record is saved. Players deliver upgrade materials
    /// here, and village hearts get their annexes and work spots.
    /// </summary>
    internal static partial class VgServer
    {
        private static void TickSite53_2(ZDO anchor, bool town, double now, HouseSettings53_2 settings, List<float[]> players)
        {
            Site53_2 site = SiteOf53_2(anchor, town);
            // A site marked Town is ignored when ticked with town false, so town sites advance
            // only through the town call.
            if (site == null || !town && site.Town)
                return;
            bool rules = false;
            bool townHere = town && TownHouses55_4(anchor, site.Layout, out rules);
            // Non-town sites are always active; a town is active only when TownHouses55_4 finds
            // its houses here and also reports rules.
            bool active = !town || townHere & rules;
            SiteRecord53_2 rec = Load53_2(anchor);
            bool recordChanged = false;
            // The plan is rebuilt when none exists yet or when the record's plan key or the life
            // key no longer matches the one stored with the plan.
            string key = PlanKey53_2(rec) + LifeKey58(site);
            if (site.Plan == null || site.PlanKey != key)
            {
                bool changed;
                // An inactive site is planned with the passive flag set; changed reports whether
                // planning altered the record, which then has to be saved.
                site.Plan = ZaltaVel.Logic.Settlements43.Houses53_2.Plan(site.Id, !active, site.File, site.Biome,
                    rec, VillageRuntime51R.Designs(), site.Seed, site.Frame, Resolve53_2, out changed);
                FilterPlan55_1(anchor, site.Town, site.Layout, site.Plan);
                recordChanged |= changed;
                // The key is recomputed after planning because Plan may have changed rec; reusing
                // the earlier key would force a rebuild on the next tick.
                site.PlanKey = PlanKey53_2(rec) + LifeKey58(site);
                site.Names.Clear();
                // Every planned piece, including each house's old pieces, is indexed by stable
                // hash so the scan can recognise placed ZDOs by prefab hash alone.
                foreach (PlanPiece53_2 p in site.Plan.Parts.Concat(site.Plan.Houses.SelectMany(h => h.Pieces.Concat(h.Old))))
                    site.Names[p.Prefab.GetStableHashCode()] = p.Prefab;
                // Negative infinity makes the scan below run on this same tick, so the new plan is
                // never stepped against an old scan.
                site.ScannedAt = double.NegativeInfinity;
                AddLife58(site);
                int skipped = site.Plan.Houses.Count(h => !h.Usable);
                if (skipped > 0)
                    Plugin.Log.LogInfo(string.Format(
                        "Settlement houses {0}: {1} house(s) left alone (what stands there is not what this server would build now, e.g. a design no longer installed).",
                        site.Id, skipped));
            }
            // A scan runs when ScanSeconds have passed since the last one, or when no scan exists
            // yet.
            if (now - site.ScannedAt >= settings.ScanSeconds || site.Seen == null)
            {
                ScanPieces53_2(site);
                LifeScan58(site);
                // A town whose houses are not there counts no one, so the houses already up stay up.
                site.Settlers = (town && !townHere) ? 0
                    : CountSettlers52_2(anchor.GetPosition(), Math.Max(20f, site.File.Radius));
                site.ScannedAt = now;
            }
            // The first step counts as one second; later steps use the real gap clamped to 0..5
            // seconds, so a 12-second gap counts as 5 and a clock going backwards counts as 0.
            double delta = double.IsNegativeInfinity(site.SteppedAt) ? 1.0 : Math.Min(5.0, Math.Max(0, now - site.SteppedAt));
            site.SteppedAt = now;
            // When a town's houses are not here, services count as running regardless of the place
            // state.
            bool servicesRunning = town && !townHere
                || ZaltaVel.Logic.Settlements43.Places43b.ServicesRunning(StateOf43b3(anchor));
            StepInput53_2 step = new StepInput53_2
            {
                Plan = site.Plan,
                Record = rec,
                Seen = site.Seen,
                Players = players,
                Settlers = site.Settlers,
                ServicesRunning = servicesRunning,
                Seconds = delta,
                Settings = settings,
                Budget = site.Budget,
            };
            StepResult53_2 result = ZaltaVel.Logic.Settlements43.Houses53_2.Step(step);
            Apply53_2(site, result);
            LifeStep58(site, step, result);
            recordChanged |= result.RecordChanged;
            StepEvent53_2 posted;
            // Only active sites may post a job; a posted job changes the record and joins this
            // tick's events.
            if (active && ZaltaVel.Logic.Settlements43.Houses53_2.Post(site.Plan, rec,
                MaxTier53_2(settings), site.Settlers, servicesRunning, settings, out posted,
                UpgradeAllowed55_2(anchor, site, rec)))
            {
                recordChanged = true;
                result.Events.Add(posted);
            }
            // The record is saved before the events are raised.
            if (recordChanged)
                Save53_2(anchor, rec);
            // Each event goes to the info log (except repairs, which are too frequent to list), to
            // the tab-separated log file and to SettlementHouseEvents53_2 listeners.
            foreach (StepEvent53_2 e in result.Events)
            {
                if (e.Kind != "repaired")
                    Plugin.Log.LogInfo(string.Format("Settlement houses {0}: {1} (plot {2}{3}).", site.Id, e.Kind, e.Plot,
                        e.Tier > 0 ? ", " + ZaltaVel.Logic.Settlements43.HouseTiers53_2.Word(e.Tier) : ""));
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_house\tsite={1}\tevent={2}\tplot={3}\ttier={4}\tcount={5}",
                    DateTime.UtcNow, site.Id, e.Kind, e.Plot, e.Tier, e.Count));
                SettlementHouseEvents53_2.Raise(site.Id, e);
            }
        }

        /// <summary>
        /// Rebuilds the site's scan from scratch: every ZDO in the zones around the frame centre is
        /// collected, filtered by flat distance, and given a fresh id from _seenIds53_2, with Zdos
        /// mapping that id back to the ZDO so step actions can name pieces by id.
        /// </summary>
        private static void ScanPieces53_2(Site53_2 site)
        {
            site.Seen = new List<SeenPiece53_2>();
            site.Zdos.Clear();
            Vector3 centre = new Vector3(site.Frame.X, site.Frame.Y, site.Frame.Z);
            float radius = site.File.Radius + 4f;
            Scan53_2.Clear();
            ScanVisited53_2.Clear();
            Vector2s centreZone = ZoneSystem.GetZone(centre);
            // Zones are 64 units wide; a site radius of 60 gives 64 and range 1, a 3x3 zone block,
            // while a radius of 100 gives 104 and range 2, a 5x5 block.
            int range = Mathf.CeilToInt(radius / 64f);
            for (int dx = -range; dx <= range; dx++)
            {
                for (int dz = -range; dz <= range; dz++)
                    ZDOMan.instance.FindObjects(new Vector2s(centreZone.x + dx, centreZone.y + dz), Scan53_2, ScanVisited53_2);
            }
            foreach (ZDO o in Scan53_2)
            {
                if (o == null || !o.IsValid())
                    continue;
                Vector3 p = o.GetPosition();
                if (ZaltaVel.Logic.Settlements43.Camps43b.Flat(p.x, p.z, centre.x, centre.z) > radius)
                    continue;
                long creator = o.GetLong(ZDOVars.s_creator, 0L);
                bool known = site.Names.TryGetValue(o.GetPrefab(), out string name);
                // Pieces whose prefab is not in the plan are dropped unless a player created them;
                // player pieces of unknown prefab are kept with the name "?".
                if (!known && creator == 0L)
                    continue;
                long id = ++_seenIds53_2;
                site.Seen.Add(new SeenPiece53_2 { Id = id, Prefab = known ? name : "?", X = p.x, Y = p.y, Z = p.z, Creator = creator });
                site.Zdos[id] = o;
            }
            // The shared buffer lets go of what it looked at.
            Scan53_2.Clear();
        }

        private static void Apply53_2(Site53_2 site, StepResult53_2 result)
        {
            // Take-downs first, then new pieces from the lowest up. Only a piece no person
            // placed is ever destroyed.
            foreach (StepAction53_2 a in result.Actions.Where(x => !x.Create).Concat(result.Actions.Where(x => x.Create).OrderBy(a => a.Piece.Y)))
            {
                if (a.Create)
                {
                    ZDO created = CreatePiece53_2(a.Piece);
                    // SeenId links a created piece to the scanned piece it replaces, so the scan
                    // stays current without waiting for the next rescan.
                    SeenPiece53_2 applied = site.Seen.FirstOrDefault(x => x.Id == a.SeenId);
                    if (applied != null)
                    {
                        // The piece the caller saw is gone and a new one stands where it stood, possibly
                        // nothing if the prefab is no longer installed.
                        if (created == null) site.Seen.Remove(applied);
                        else { applied.Id = ++_seenIds53_2; site.Zdos[applied.Id] = created; }
                    }
                }
                else if (site.Zdos.TryGetValue(a.RemoveId, out ZDO remove))
                {
                    site.Zdos.Remove(a.RemoveId);
                    if (remove != null && remove.IsValid() && remove.GetLong(ZDOVars.s_creator, 0L) == 0L)
                    {
                        try
                        {
                            // Ownership is moved to this session before destroying; any failure is
                            // only logged at debug level and the remaining actions still run.
                            remove.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(remove);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogDebug("Upgrade: a piece was not taken down: " + ex.Message);
                        }
                    }
                }
            }
            if (result.Created > 0 || result.Removed > 0)
                Plugin.Log.LogDebug(string.Format("Settlement houses {0}: {1} piece(s) put up, {2} taken down ({3}).",
                    site.Id, result.Created, result.Removed, string.Join(", ", result.Actions.GroupBy(x => x.Why).Select(g => g.Key + " " + g.Count()).ToArray())));
        }

        /// <summary>
        /// Raises one settlement piece: a new ZDO at the spot with its prefab, rotation and the
        /// settlement's placement marker on it.
        /// </summary>
        private static ZDO CreatePiece53_2(PlanPiece53_2 p)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
            // Null is returned when the prefab is not registered or ZDOMan is absent; Apply53_2
            // then removes the matching seen entry.
            if (prefab == null || ZDOMan.instance == null)
                return null;
            int hash = p.Prefab.GetStableHashCode();
            ZNetView view = prefab.GetComponent<ZNetView>();
            ZDO o = ZDOMan.instance.CreateNewZDO(new Vector3(p.X, p.Y, p.Z), hash);
            // Without a ZNetView the ZDO defaults to persistent, default type and not distant.
            o.Persistent = view == null || view.m_persistent;
            o.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            o.Distant = view != null && view.m_distant;
            o.SetPrefab(hash);
            o.SetRotation(new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W));
            o.Set("vg_p532_placed", true);
            // Whether the no-support flag is written is decided by Support72 from whether the
            // prefab has a WearNTear component.
            if (ZaltaVel.Logic.Build.Support72.WritesNoCollapse(prefab.GetComponent<WearNTear>() != null))
                o.Set("vg_l45_nosupport", true);
            return o;
        }

        private static int MaxTier53_2(HouseSettings53_2 s)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Without a ZoneSystem every global key reads as unset.
            return ZaltaVel.Logic.Settlements43.Houses53_2.MaxTier(k => zs != null && zs.GetGlobalKey(k), s);
        }

        // ----- the upgrade -----
        internal static void SendUpgradeJob53_2(long uid, ZDOID board, ZDO heart)
        {
            try
            {
                // A missing ZDO or one that is not a heart gets a reply carrying only the board
                // and empty values, so the client still receives an answer.
                if (heart == null || heart.GetPrefab() != HeartHash51R)
                {
                    VgNet.ToPeer(uid, "VG_P532UpgradeJob", VgNet.Pkg(board, false, 0, 0, 0, "", false, false));
                    return;
                }
                SiteRecord53_2 record = Load53_2(heart);
                UpgradeJob53_2 job = record.Job;
                // Needs are sent as item=count=got joined by "/", for example "A=10=4/B=5=0"; with
                // no job the string is empty.
                string needs = job == null ? ""
                    : string.Join("/", job.Needs.Select(n => n.Item + "=" + n.Count.ToString(CultureInfo.InvariantCulture)
                        + "=" + n.Got.ToString(CultureInfo.InvariantCulture)).ToArray());
                // Field order is board, has job, target tier, coins, standing, needs, any
                // upgrading, hall job; standing is sent as 0 whenever reputation is off.
                VgNet.ToPeer(uid, "VG_P532UpgradeJob", VgNet.Pkg(board,
                    job != null,
                    job != null ? job.ToTier : 0,
                    job != null ? job.CoinsTotal : 0,
                    ModConfig.ReputationEnabled.Value ? (job != null ? job.StandingTotal : 0) : 0,
                    needs,
                    record.AnyUpgrading,
                    HallJob55_2(heart, record)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Upgrade job not sent: " + ex.Message);
            }
        }

        private static void OnUpgradeDeliver53_2(long sender, ZPackage pkg)
        {
            ZDOID spot = pkg.ReadZDOID();
            int n = pkg.ReadInt();
            var offered = new Dictionary<string, int>(StringComparer.Ordinal);
            // At most 16 entries are read; unknown names and non-positive counts are dropped,
            // counts are capped at 9999 and a repeated item keeps its last count.
            for (int i = 0; i < n && i < 16; i++)
            {
                string item = pkg.ReadString();
                int count = pkg.ReadInt();
                if (Missions43b.IsName(item) && count > 0) offered[item] = Math.Min(count, 9999);
            }
            // The whole package is read before any early return.
            if (!ZaltaVel.Settlements.SettlementsModule43.Active || !Ready(sender, out OnlinePlayer on, out PlayerRecord rec))
                return;
            // A sender over the report limit gets Busy and nothing is delivered.
            if (!AllowReport(sender, "upgrade-deliver"))
            {
                UpgradeReply53_2(on.Uid, UpgradeVerdict53_2.Busy, null, 0, 0, false);
                return;
            }
            ZDO board = spot.IsNone() ? null : ZDOMan.instance?.GetZDO(spot);
            int boardHash = board == null ? 0 : board.GetPrefab();
            // A heart is used directly; a board or chest resolves to the nearest heart within 48
            // units; any other prefab leaves heart null.
            ZDO heart = board == null || !(boardHash == HeartHash51R || boardHash == BoardHash43b3 || boardHash == ChestHash43b3)
                ? null
                : (boardHash == HeartHash51R ? board : HeartNear43b3(board.GetPosition(), 48f));
            Site53_2 town = heart == null ? null : SiteOf53_2(heart, false);
            // Distance is NaN when the board or the player's ZDO is missing; CheckDeliver decides
            // from the values it gets.
            float dist = board != null && on.Zdo != null ? Vector3.Distance(on.Zdo.GetPosition(), board.GetPosition()) : float.NaN;
            SiteRecord53_2 record = heart == null ? null : Load53_2(heart);
            var verdict = Houses53_2.CheckDeliver(town != null, dist, heart != null && ZaltaVel.Logic.Settlements43.Places43b.ServicesRunning(StateOf43b3(heart)), record == null ? null : record.Job);
            // A vampire who is shunned here gets no job.
            if (verdict == UpgradeVerdict53_2.Ok)
                if (Answers44.Shunned(rec != null && rec.IsVampire, RevealedHere44(on.PlayerId, heart)))
                    verdict = UpgradeVerdict53_2.NoJob;
            Dictionary<string, int> taken = null;
            int coins = 0, standing = 0;
            if (verdict == UpgradeVerdict53_2.Ok)
                verdict = Houses53_2.Deliver(record.Job, offered, out taken, out coins, out standing);
            if (verdict != UpgradeVerdict53_2.Ok)
            {
                UpgradeReply53_2(on.Uid, verdict, null, 0, 0, false);
                return;
            }
            int units = taken.Values.Sum();
            bool full = record.Job.Full;
            StepEvent53_2 posted = null;
            if (full)
            {
                int plot = record.Job.Plot, toTier = record.Job.ToTier;
                // Starts the upgrade of this plot's house to the job's tier.
                HouseRecord53_2 hr = record.GetOrAdd(plot);
                // The plot indexes the realised house list; ElementAtOrDefault yields null for a
                // plot past its end.
                BpHouse51R pieces = VillageRealise51R.Houses(town.File, null).ElementAtOrDefault(plot);
                posted = Houses53_2.Start(record, Houses53_2.UpgradeSource(pieces, town.Biome, hr.Source, toTier, VillageRuntime51R.Designs(), town.Seed, UpgradeDesignFilter55_2(heart, pieces)));
            }
            // The record is saved once, after the upgrade start, so the saved job and the started
            // upgrade agree.
            Save53_2(heart, record);
            if (!ModConfig.ReputationEnabled.Value) standing = 0;
            // Standing is zeroed when reputation is off; otherwise it passes through HumanGain62
            // and is added only if still non-zero.
            if (standing != 0) standing = HumanGain62(heart, standing, on.PlayerId, StandingSource62.UpgradeDelivery);
            if (standing != 0) AddStanding43(heart, standing);
            // The sender is answered before logging and before listeners hear of the delivery or
            // the upgrade start.
            UpgradeReply53_2(on.Uid, verdict, taken, coins, standing, full);
            Plugin.Log.LogInfo(string.Format(
                "Settlement houses {0}: {1} delivered {2} upgrade materials ({3}): {4} coins, standing {5}{6}.",
                town.Id, on.Name, units, string.Join(", ", taken.Select(kv => kv.Value + " " + kv.Key).ToArray()), coins, standing,
                full ? "; everything is in, the upgrade starts" : ""));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_upgrade_delivery\tsite={1}\tplayer={2}\tunits={3}\tcoins={4}\tstanding={5}\tfull={6}",
                DateTime.UtcNow, town.Id, on.PlayerId, units, coins, standing, full));
            SettlementHouseEvents53_2.RaiseDelivered(town.Id, on.PlayerId, on.Name, units);
            if (full)
                RaiseFeat67(on.PlayerId, ZaltaVel.Logic.Feats67.FeatKind67.SettlementUpgraded, 1, "", 0);
            if (posted != null)
                SettlementHouseEvents53_2.Raise(town.Id, posted);
        }

        private static void UpgradeReply53_2(long uid, UpgradeVerdict53_2 v, Dictionary<string, int> taken, int coins, int standing, bool full)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)v);
            // A non-Ok verdict always sends an empty list and zero coins and standing; the layout
            // is verdict, count, item/count pairs, coins, standing, full.
            var list = v == UpgradeVerdict53_2.Ok && taken != null ? taken.ToList() : new List<KeyValuePair<string, int>>();
            pkg.Write(list.Count);
            foreach (var kv in list)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(v == UpgradeVerdict53_2.Ok ? coins : 0);
            pkg.Write(v == UpgradeVerdict53_2.Ok ? standing : 0);
            pkg.Write(full);
            VgNet.ToPeer(uid, "VG_P532UpgradeResult", pkg);
        }

        // ----- village annexes and work spots -----
        internal static void Reset53_3()
        {
            // Clearing Skip53_3 lets hearts that failed or were rejected be tried again.
            Frames53_3.Clear();
            Skip53_3.Clear();
            Names53_3.Clear();
        }

        internal static void Tick53_3(ZDO anchor)
        {
            try
            {
                // Only valid hearts are handled, minus those in Skip53_3 or Old51R.
                if (anchor == null || !anchor.IsValid() || anchor.GetPrefab() != HeartHash51R
                    || Skip53_3.Contains(anchor.m_uid) || Old51R.Contains(anchor.m_uid))
                    return;
                Frame53_3 frame = FrameOf53_3(anchor);
                if (frame == null)
                    return;
                // Work spots run until the heart carries its done flag; annexes wait until the
                // village itself is marked done.
                if (Config53_3.WorkSpotsOn && !anchor.GetBool("vg_p53_3_work_done", false))
                    WorkSpots53_3Tick(anchor, frame);
                if (Config53_3.AnnexesOn && anchor.GetBool("vg_r51_done", false))
                    Annexes53_3Tick(anchor, frame);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village annexes and work spots: " + ex.Message);
                // A heart that throws is skipped from then on, until Reset53_3 clears the skip
                // set.
                Skip53_3.Add(anchor.m_uid);
            }
        }

        private static Frame53_3 FrameOf53_3(ZDO anchor)
        {
            Frame53_3 frame;
            // Frames are cached per heart uid, so the layout lookup and frame maths run once per
            // heart.
            if (Frames53_3.TryGetValue(anchor.m_uid, out frame))
                return frame;
            if (IsTownHeart55_4(anchor))
            {
                frame = TownFrame55_4(anchor);
                // A town heart without a frame is neither cached nor skipped, so it is tried again
                // next tick.
                if (frame == null)
                    return null;
                Frames53_3[anchor.m_uid] = frame;
                return frame;
            }
            Vector3 locPos;
            LayoutFile47 layout;
            string location = PlannedLocationOf51R(anchor, out locPos, out layout);
            LayoutMarker47 marker = Settlements51R.Anchor(layout);
            SettlementDef51R def = location != null ? Settlements51R.ByLocation(location) : null;
            Vector3 pos = anchor.GetPosition();
            // A village heart is rejected for good when its planned location, layout, heart marker
            // or definition is missing, when the definition is a town or has kind 0, or when the
            // anchor does not match the planned position.
            if (def == null || layout == null || marker == null || marker.Type != "heart" || def.Town || def.Kind == 0
                || !Settlements51R.AnchorMatches(marker.Pos[0], marker.Pos[2], Camps43b.Flat(pos.x, pos.z, locPos.x, locPos.z)))
            {
                Skip53_3.Add(anchor.m_uid);
                return null;
            }
            float originX, originZ, yaw;
            // The layout origin and yaw are derived from where the heart marker sits in the layout
            // and where the heart actually stands and faces.
            VillageRealise51R.FrameFromAnchor(marker.Pos[0], marker.Pos[2], marker.Rot[1], pos.x, pos.z,
                anchor.GetRotation().eulerAngles.y, out originX, out originZ, out yaw);
            frame = new Frame53_3
            {
                Def = def,
                Layout = layout,
                LocPos = locPos,
                Origin = new Vector3(originX, pos.y - marker.Pos[1], originZ),
                Yaw = yaw,
                Location = location,
                Seed = Settlements51R.SeedAt(locPos.x, locPos.z),
            };
            Frames53_3[anchor.m_uid] = frame;
            return frame;
        }

        private static string PrefabName53_3(int hash)
        {
            string name;
            if (Names53_3.TryGetValue(hash, out name))
                return name;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            name = prefab != null ? prefab.name : null;
            // Unknown hashes are cached as null too, so a missing prefab stays unnamed until
            // Reset53_3.
            Names53_3[hash] = name;
            return name;
        }

        /// <summary>
        /// True only when every zone in the square around the centre is generated; false when there
        /// is no ZoneSystem.
        /// </summary>
        private static bool AreaGenerated53_3(Vector3 centre, float radius)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
                return false;
            Vector2s centreZone = ZoneSystem.GetZone(centre);
            int range = Mathf.CeilToInt(radius / 64f);
            for (int dx = -range; dx <= range; dx++)
            {
                for (int dz = -range; dz <= range; dz++)
                {
                    if (!zs.IsZoneGenerated(new Vector2s(centreZone.x + dx, centreZone.y + dz)))
                        return false;
                }
            }
            return true;
        }
    }
}
