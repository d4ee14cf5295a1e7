using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using ZaltaVel.Game.Village56;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.World;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village56;
using ZaltaVel.Logic.Village57;
using ZaltaVel.Logic.Village58;
using UnityEngine;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The server side of the mod: owns the shared game rules and tells every player only what
    /// they may see.
    /// </summary>
    internal static partial class VgServer
    {
        // ---- Section 57: raiding loot ---------------------------------------------------------

        // A player asks the guard to carry goods out. The director records the carry slots under
        // the chest so one raid does not buy two carriers.
        private static void OnLootTake57(long sender, ZPackage pkg)
        {
            ZDOID chest = pkg.ReadZDOID();
            OnlinePlayer o;
            PlayerRecord rec;
            if (!SettlementsModule43.Active || !Ready(sender, out o, out rec) || !AllowReport(sender, "l57-loot")) return;

            // The take starts its wait even when the guard turns it away at once, so a refused
            // raider cannot spam the request.
            bool cool = Takes57.Allow(sender.ToString(CultureInfo.InvariantCulture), Time.realtimeSinceStartupAsDouble, 1d);

            // No chest id, or no ZDO manager, leaves zdo null and the chest not valid.
            ZDO zdo = chest.IsNone() ? null : ZDOMan.instance?.GetZDO(chest);
            // Only the camp chest prefab that carries the chest flag counts.
            bool chestOk = zdo != null && zdo.GetPrefab() == ChestHash57 && zdo.GetBool(ChestKeyHash57);
            // The distance is NaN when the chest is not valid or the player has no ZDO of their
            // own.
            float dist = chestOk && o.Zdo != null ? Vector3.Distance(o.Zdo.GetPosition(), zdo.GetPosition()) : float.NaN;

            CaravanWorld54_2.Begin();
            // A chest that is not valid is passed as an empty id. A missing record counts as no
            // vampire with an empty bloodline.
            LootTakeVerdict57 v = Carry57.Take(CaravanWorld54_2, chestOk ? Sid55_3(chest) : "", dist, cool,
                rec != null && rec.IsVampire, rec?.Bloodline ?? "", out List<Goods57> goods);
            if (v != LootTakeVerdict57.Ok)
            {
                string key = RaidLoot57.RefusalToken(v);
                string clan = chestOk ? zdo.GetString("vg_s43_clan") : "";
                // An empty refusal token sends no message. The clan refusal fills in the chest
                // clan's display name.
                if (key.Length > 0)
                    VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(key == "$vg_l57_refused_clan"
                        ? Logic.VgLang.T(key, VampireClans24.DisplayToken(clan)) : key));
                return;
            }

            string pack = RaidLoot57.Pack(goods);
            int n = 0;
            // The message gives the total item count, e.g. 3 bones and 2 hides make 5.
            foreach (Goods57 g in goods) n += g.Count;
            VgNet.ToPeer(o.Uid, "VG_L57LootGive", VgNet.Pkg(pack));
            VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(Logic.VgLang.T("$vg_l57_msg_taken", n)));
            Vector3 at = zdo.GetPosition();
            Plugin.Log.LogInfo(string.Format("Raid loot: {0} took {1} from the Bloodreaver camp chest at ({2:0},{3:0}).",
                o.Name, pack, at.x, at.z));
            // A tab-separated log line with a UTC timestamp, written in the invariant culture.
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tl57_loot_taken\t{1}({2})\tgoods={3}\tat={4:0},{5:0}",
                DateTime.UtcNow, o.Name, o.PlayerId, pack, at.x, at.z));
        }

        // ---- Section 58: the chest guards -----------------------------------------------------

        /// <summary>
        /// Called from the server's tick: the watched loot chests may have changed.
        /// </summary>
        internal static void Tick58Chest()
        {
            // A failing guard tick is logged at debug level only and does not stop the server
            // tick.
            try { Guard58Chest.Tick(GuardChestWorld58); }
            catch (Exception x) { Plugin.Log.LogDebug("Loot chest guard: " + x.Message); }
        }

        internal static void Reset58Chest() { Guard58Chest.Reset(); }
        internal static void Reset58Repair() { Life58.Clear(); LifeFiles58.Clear(); }

        // The houses and sheds a life lives in, as the server knows them, rebuilt whenever the
        // layouts change. Empty when the place is not a life's town.
        static List<LayoutFile47> LifeLayoutsOf58(string place)
        {
            // Places with no life get a fresh empty list and are never cached.
            if (string.IsNullOrEmpty(place) || Village56.LifeGame56_2.LifeOf(place) == null) return new List<LayoutFile47>();
            LifeLayouts58 hit;
            // One cache entry per place. Its files are rebuilt only when the layouts' generation
            // number has moved on.
            if (!LifeFiles58.TryGetValue(place, out hit)) LifeFiles58[place] = hit = new LifeLayouts58();
            if (hit.Generation != Layouts47.Layouts47Game.Generation)
            {
                hit.Generation = Layouts47.Layouts47Game.Generation;
                hit.Files = LifeRepair58.RepairLayouts(place, Layouts47.Layouts47Game.Get);
            }
            return hit.Files;
        }

        // One layout's network pieces, with the scenery setting applied.
        static List<LayoutPiece47> LifeServerPieces58(LayoutFile47 l, bool scenery)
        {
            return VillageLife56_2.ServerPieces(l, VillageLife56_2.Settings, scenery,
                name => Village51.TownScenery53Game.Networked(name, true));
        }

        static bool LifeReady58(Site53_2 site, out List<LayoutFile47> lifes, out bool scenery, out int total)
        {
            // The outputs get defaults first because every early return leaves them as they are.
            // Callers read lifes even after a false result, and it is null when the anchor is
            // missing.
            lifes = null; scenery = false; total = 0;
            ZDO anchor = site != null ? site.Anchor : null;
            if (anchor == null || !VillageLife56_2.Settings.Enabled) return false;
            int state = anchor.GetInt("vg_l562_life");
            // Only life state 1 is repaired.
            if (state != 1) return false;
            lifes = LifeLayoutsOf58(site.Layout);
            if (lifes.Count == 0) return false;
            scenery = SceneryAt55_1(anchor, site.Layout);
            // The total covers every layout with the same scenery setting, e.g. layouts of 12 and
            // 8 pieces give 20.
            foreach (LayoutFile47 l in lifes) total += LifeServerPieces58(l, scenery).Count;
            return LifeRepair58.Ready(state, anchor.GetInt("vg_l562_built"), total);
        }

        // A fingerprint of the life's repair plan: whether it is ready, its layouts and its
        // piece count. Empty when it cannot be worked out.
        static string LifeKey58(Site53_2 site)
        {
            try
            {
                int total;
                bool scenery;
                List<LayoutFile47> lifes;
                return LifeRepair58.PlanKey(
                    LifeReady58(site, out lifes, out scenery, out total),
                    lifes != null ? lifes.Count : 0, total);
            }
            catch (Exception x) { Plugin.Log.LogDebug("Village life repair key: " + x.Message); return ""; }
        }

        static void AddLife58(Site53_2 site)
        {
            if (site == null || site.Anchor == null) return;
            try
            {
                // The old entry is dropped first, so a site that is no longer ready ends with no
                // repair list instead of a stale one.
                Life58.Remove(site.Anchor.m_uid);
                List<LayoutFile47> files;
                bool scenery;
                int total;
                if (site.Plan == null || !LifeReady58(site, out files, out scenery, out total)) return;
                var life = new LifeSite58
                {
                    Plan = LifeRepair58.Plan(files, l => LifeServerPieces58(l, scenery), site.Frame, Resolve53_2),
                };
                // A piece is told apart by its name alone, so a name the place already uses is
                // not counted as the life's own.
                HashSet<string> own = new HashSet<string>(site.Names.Values, StringComparer.Ordinal);
                foreach (PlanPiece53_2 p in life.Plan.Pieces)
                    if (life.Names.Add(p.Prefab))
                    {
                        if (!own.Contains(p.Prefab)) life.Own.Add(p.Prefab);
                        // Names are keyed by their stable hash, the same hash the game stores as a
                        // prefab.
                        site.Names[StringExtensionMethods.GetStableHashCode(p.Prefab)] = p.Prefab;
                    }
                Life58[site.Anchor.m_uid] = life;
                Plugin.Log.LogDebug(string.Format("Settlement houses {0}: {1} village life pieces in the repair list ({2}{3}; {4} carts, {5} crops left out).",
                    site.Id, life.Plan.Pieces.Count, string.Join(", ", life.Plan.Layouts.ToArray()), scenery ? ", network objects only" : "",
                    life.Plan.Carts.Count, life.Plan.Skipped));
            }
            catch (Exception x) { Plugin.Log.LogWarning("Village life repair list: " + x.Message); }
        }

        static bool CartAlive58(long user, long id)
        {
            if (ZDOMan.instance == null) return false;
            // The id is kept as a long in the record and narrowed back to the ZDO's uint id here.
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id));
            return z != null && z.IsValid();
        }

        // What of the life stands: every piece a player placed or whose name the life uses, plus
        // the carts it has recorded.
        static void LifeScan58(Site53_2 site)
        {
            LifeSite58 life;
            if (site == null || site.Anchor == null || site.Seen == null || !Life58.TryGetValue(site.Anchor.m_uid, out life)) return;
            try
            {
                List<SeenPiece53_2> pieces = new List<SeenPiece53_2>();
                foreach (SeenPiece53_2 s in site.Seen)
                    if (s.Creator != 0 || life.Names.Contains(s.Prefab)) pieces.Add(s);
                // A piece only the life uses, which no player made, belongs to the life and not
                // to the place.
                site.Seen.RemoveAll(s => s.Creator == 0 && life.Own.Contains(s.Prefab));

                if (life.Plan.Carts.Count > 0)
                {
                    ZDO anchor = site.Anchor;
                    CartRecord58 rec = CartRecord58.Unpack(anchor.GetString("vg_l58repair_carts"));
                    // Carts still alive keep their piece, so no two spots adopt the same one.
                    bool changed = false;
                    // A first pass gathers every cart that is recorded and still alive, so no spot
                    // can adopt a live cart that belongs to a spot later in the list.
                    HashSet<ZDOID> taken = new HashSet<ZDOID>();
                    foreach (KeyValuePair<PlanPiece53_2, string> c in life.Plan.Carts)
                    {
                        long u, i;
                        if (rec.TryGet(c.Value, out u, out i) && CartAlive58(u, i)) taken.Add(new ZDOID(u, (uint)i));
                    }
                    foreach (KeyValuePair<PlanPiece53_2, string> c in life.Plan.Carts)
                    {
                        long u, i;
                        if (rec.TryGet(c.Value, out u, out i) && CartAlive58(u, i)) continue;
                        Func<SeenPiece53_2, bool> fresh = s => { ZDO z; return site.Zdos.TryGetValue(s.Id, out z) && z != null && z.IsValid() && !taken.Contains(z.m_uid); };
                        SeenPiece53_2 hit = LifeRepair58.Adopt(c.Key, pieces.Where(fresh));
                        ZDO z2;
                        // The adopted cart joins the taken set at once, so a later spot in this
                        // same pass cannot adopt it too.
                        if (hit != null) { if (site.Zdos.TryGetValue(hit.Id, out z2)) { rec.Set(c.Value, z2.m_uid.UserID, z2.m_uid.ID); taken.Add(z2.m_uid); changed = true; } }
                    }
                    // The anchor is only written when an adoption happened, so a scan with no
                    // change leaves the anchor untouched.
                    if (changed) SetKey51R(anchor, "vg_l58repair_carts", rec.Pack());
                    // Live recorded carts are counted as standing pieces. Each gets a new id from
                    // the shared seen-piece counter, which goes up by one per cart.
                    pieces.AddRange(LifeRepair58.LiveCarts(life.Plan, rec, CartAlive58, () => ++_seenIds53_2));
                }
                life.Missing = LifeRepair58.Missing(life.Plan, pieces);
            }
            catch (Exception x) { Plugin.Log.LogWarning("Village life repair scan: " + x.Message); }
        }

        // Section 58: puts back the life's missing pieces, a few at a time, and records any cart
        // that is made.
        static void LifeStep58(Site53_2 site, StepInput53_2 input, StepResult53_2 result)
        {
            LifeSite58 life;
            if (site == null || site.Anchor == null || input == null || result == null || !Life58.TryGetValue(site.Anchor.m_uid, out life)) return;
            try
            {
                // Whether the main plan already creates a repair piece this step.
                bool already = result.Actions.Any(a => a.Create && a.Why == "repair");
                List<PlanPiece53_2> fix = LifeRepair58.Step(life.Missing, input.Players, input.Settings,
                    input.Seconds, input.ServicesRunning, already, life.Budget);
                int n = 0;
                foreach (PlanPiece53_2 p in fix)
                {
                    ZDO z = CreatePiece53_2(p);
                    // A piece that could not be made is neither counted nor recorded as a cart.
                    if (z == null) continue;
                    n++;
                    string spot;
                    if (life.Plan.Carts.TryGetValue(p, out spot)) NoteCart58(site.Anchor, spot, z);
                }
                // A step that made nothing adds no event.
                if (n == 0) return;
                result.Events.Add(new StepEvent53_2 { Kind = "repaired", Count = n });
                Plugin.Log.LogDebug(string.Format("Settlement houses {0}: {1} village life piece(s) put back.", site.Id, n));
            }
            catch (Exception x) { Plugin.Log.LogWarning("Village life repair: " + x.Message); }
        }

        // Records a cart under the anchor by its spot, and marks the cart with that spot.
        static void NoteCart58(ZDO anchor, string spot, ZDO cart)
        {
            // Read, change and write back the whole packed record. The cart also carries its spot,
            // so the anchor and the cart each point to the other.
            CartRecord58 rec = CartRecord58.Unpack(anchor.GetString("vg_l58repair_carts"));
            rec.Set(spot, cart.m_uid.UserID, cart.m_uid.ID);
            SetKey51R(anchor, "vg_l58repair_carts", rec.Pack());
            cart.Set("vg_l58repair_cart", spot);
        }

        // Creates one life piece: a cart is made here and recorded under the anchor, anything
        // else goes the usual way.
        internal static bool CreateLifePiece58(ZDO anchor, LayoutFile47 life, LayoutPiece47 p, Vector3 pos, Quaternion rot)
        {
            // Anything that is not a cart, or that lacks its anchor or layout, goes the usual way.
            // A null piece passes a null prefab name.
            if (p == null || anchor == null || life == null || !LifeRepair58.IsCart(p.Prefab)) return Village51.VillageRuntime51R.CreatePiece(p != null ? p.Prefab : null, true, pos, rot);
            if (ZDOMan.instance == null || ZNetScene.instance == null) return false;
            string name = LayoutBuilder.ResolveName(p.Prefab);
            GameObject prefab = name != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return false;
            // The hash comes from the resolved name, not the layout's own prefab text.
            int hash = StringExtensionMethods.GetStableHashCode(name);
            ZNetView view = prefab.GetComponent<ZNetView>();
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, hash);
            // With no ZNetView the cart is made persistent and of the default type.
            z.Persistent = view == null || view.m_persistent;
            z.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            z.Distant = view != null ? view.m_distant : false;
            z.SetPrefab(hash);
            z.SetRotation(rot);
            // A cart that cannot be recorded still stands, and the call still reports success.
            try { NoteCart58(anchor, LifeRepair58.BuilderSpot(life, p), z); }
            catch (Exception x) { Plugin.Log.LogWarning("Village life cart not recorded: " + x.Message); }
            return true;
        }

        // Sweeps the stalled caravans every half minute.
        static void Stalls99Tick()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextStalls99) return;
            // The next sweep is booked before this one runs, so a sweep that throws is not retried
            // every tick.
            _nextStalls99 = now + 30d;
            CaravanWorld54_2.Sweep99(Caravans54_2Director);
        }

        // Section 37 / 41: player-proposed village locations.

        internal static void RegisterRpcs41(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_VillageSiteReady", OnSiteReady41);
            VgNet.Client(rpc, "VG_VillageSiteOrder", Villages41.VillageSites41Client.OnOrder);
            VgNet.Server(rpc, "VG_VillageSiteResult", OnSiteResult41);
        }

        static double Now41 { get { return Time.realtimeSinceStartupAsDouble; } }

        // What a placed location is called: its prefab name, or else the prefab's object name.
        static string LocName41(ZoneSystem.LocationInstance inst)
        {
            ZoneSystem.ZoneLocation loc = inst.m_location;
            if (loc == null) return "";
            if (!string.IsNullOrEmpty(loc.m_prefabName)) return loc.m_prefabName;
            // A missing or unreadable prefab gives an empty name.
            try { return loc.m_prefab.name ?? ""; } catch { return ""; }
        }

        // The site's entry in the registry when the flag stands on one; null on ordinary ground.
        static VillageSiteDef SiteAt41(Vector3 pos, out Vector3 at)
        {
            // With no match, at stays the flag's own position.
            at = pos;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return null;
            foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
            {
                VillageSiteDef def = VillageSites41.ByLocation(LocName41(inst));
                if (def == null) continue;
                Vector3 ip = inst.m_position;
                // Only horizontal distance counts and height is ignored. A location at (102, 53)
                // matches a flag at (100, 50), since 3.6 is under 4. The first match wins.
                if (new Vector2(ip.x - pos.x, ip.z - pos.z).magnitude >= 4f) continue;
                at = ip;
                return def;
            }
            return null;
        }

        // Every placed location, for the overlap and separation checks.
        static List<PlacedLocation> PlacedLocations41()
        {
            var list = new List<PlacedLocation>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return list;
            foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance i = inst;
                list.Add(new PlacedLocation
                {
                    Name = LocName41(i), X = i.m_position.x, Z = i.m_position.z,
                    Radius = i.m_location != null ? i.m_location.m_exteriorRadius : 0f
                });
            }
            return list;
        }

        // Takes ownership of the flag before writing to it, so the write is kept.
        static void SetSite41(ZDO zdo, string key, int value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }
        static void SetSite41(ZDO zdo, string key, string value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }
        static void SetSite41(ZDO zdo, string key, long value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }

        // A client's game reports a village flag; the server checks it and, when it passes,
        // orders the build.
        static void OnSiteReady41(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            OnlinePlayer o;
            PlayerRecord rec;
            if (!Ready(sender, out o, out rec) || !AllowReport(sender, "village-site")) return;
            // A missing config entry counts as enabled.
            if (!(VgConfig41.Enabled?.Value ?? true)) return;
            if (!Villages.VvInterop.Installed) return;
            string reply;
            // The reply is for the admin console only; a player's report gets no answer.
            TryOrder41(o, id, false, out reply);
        }

        // The server's checks and, when they pass, the order. Returns the reason for the choice;
        // the admin console reads it back.
        static SiteCheck TryOrder41(OnlinePlayer o, ZDOID id, bool admin, out string reply)
        {
            reply = "";
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            bool is_flag = zdo != null && zdo.GetPrefab() == SiteHash41;
            Vector3 ignore;
            VillageSiteDef def = is_flag ? SiteAt41(zdo.GetPosition(), out ignore) : null;
            Vector3 sitePos = zdo != null ? zdo.GetPosition() : Vector3.zero;
            float dist = o.Zdo != null && zdo != null ? Vector3.Distance(o.Zdo.GetPosition(), sitePos) : float.NaN;
            // A flag with no registry entry is checked with a 45 m radius.
            float rad = def != null ? def.DefaultRadius : 45f;
            SiteCheck ok = VillageSites41.CanOrder(is_flag && def != null, zdo?.GetInt("vg_site_state") ?? 0,
                zdo?.GetLong("vg_site_claim") ?? 0, zdo != null ? zdo.GetLong("vg_site_claim_at") / 1000.0 : 0,
                o.Uid, Now41, dist, sitePos.x, sitePos.z, rad, PlacedLocations41(),
                VgConfig41.CentreMin?.Value ?? 300f, VgConfig41.BossLairMin?.Value ?? 300f,
                VgConfig41.OverlapMargin?.Value ?? 20f, VgConfig41.BuildRange?.Value ?? 200f);
            // The Ashlands gate runs after the other checks and may override their verdict.
            ok = NoAshlands56_1.Gate(ok, zdo != null && NoAshlands56Game.At(sitePos));
            if (VillageSites41.SkipsForGood(ok))
            {
                // Site states: 0 open, 1 built, 2 skipped for good.
                SetSite41(zdo, "vg_site_state", 2);
                SetSite41(zdo, "vg_site_reason", ok.ToString());
                Plugin.Log.LogInfo(string.Format("Village site {0} at ({1:0},{2:0}) is skipped for good: {3}.",
                    def != null ? def.Location : null, sitePos.x, sitePos.z, ok));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_site_skipped\tsite={1}\tat={2:0},{3:0}\treason={4}",
                    DateTime.UtcNow, def != null ? def.Location : null, sitePos.x, sitePos.z, ok));
                reply = Logic.VgLang.T("$vg_cmd_p41_village_skipped", ok.ToString());
                return ok;
            }
            // A refusal leaves the state at 0 and writes nothing to the flag.
            if (ok != SiteCheck.Ok)
            {
                // Left unbuilt, not skipped: the flag may be tried again later.
                reply = Logic.VgLang.T("$vg_cmd_p41_village_refused", ok.ToString());
                return ok;
            }
            // The names already in use, so no two villages share one.
            var taken = new HashSet<string>(Villages.VillageSense.Villages().Select(v => v.Name), StringComparer.Ordinal);
            string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(sitePos).ToString() : "";
            string pick = VillageSites41.PickName(def.Kind, biome, sitePos.x, sitePos.z, taken);
            // The claim is written before the order is sent, so the result handler accepts the
            // verdict only from this player.
            SetSite41(zdo, "vg_site_claim", o.Uid);
            SetSite41(zdo, "vg_site_claim_at", (long)(Now41 * 1000));
            SetSite41(zdo, "vg_site_name", pick);
            VgNet.ToPeer(o.Uid, "VG_VillageSiteOrder", VgNet.Pkg(id, def.Template, pick,
                def.Kind == VillageKind.Fishing, VgConfig41.AddBountyBoard?.Value ?? true));
            Plugin.Log.LogInfo(string.Format("Village site {0} at ({1:0},{2:0}): {3}'s game builds '{4}'{5}.",
                def.Location, sitePos.x, sitePos.z, o.Name, pick, admin ? " (vg village build)" : ""));
            reply = Logic.VgLang.T("$vg_cmd_p41_village_ordered", pick, o.Name);
            return ok;
        }

        // The builder's verdict on a site it was told about. The reporter is believed only for the
        // claim it holds.
        static void OnSiteResult41(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            bool ok = pkg.ReadBool();
            string reason = pkg.ReadString();
            ZDOID main = pkg.ReadZDOID();
            // spawnY is an optional last field; it is NaN when the package ends after the main
            // stone id.
            float spawnY = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : float.NaN;
            OnlinePlayer o;
            PlayerRecord rec;
            if (!Ready(sender, out o, out rec) || !AllowReport(sender, "village-result")) return;
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null || zdo.GetPrefab() != SiteHash41) return;
            // Only the player holding the claim may report its result. A claim that was freed to 0
            // never matches an online player's id.
            if (zdo.GetLong("vg_site_claim") != o.Uid) return;
            // Only an open site (state 0) takes a result. A repeated or late report for a built
            // (1) or skipped (2) site is ignored.
            if (zdo.GetInt("vg_site_state") != 0) return;
            Vector3 sitePos = zdo.GetPosition();
            if (ok)
            {
                // The state is set before growth starts, so the village counts as built even if
                // growth throws below.
                SetSite41(zdo, "vg_site_state", 1);
                string name = zdo.GetString("vg_site_name");
                // Remember the village's main stone when the builder reported one.
                ZDO mzdo = main.IsNone() ? null : ZDOMan.instance.GetZDO(main);
                if (mzdo != null && Villages.VvInterop.ReadStone(mzdo, out long mid, out float mr, out string mn))
                    Villages.VillageSense.Remember(main, mid, mzdo.GetPosition(), mr, mn);
                Plugin.Log.LogInfo(string.Format("Village '{0}' built at ({1:0},{2:0}) by {3}'s game{4}.",
                    name, sitePos.x, sitePos.z, o.Name, mzdo == null ? " (no Village stone reported)" : ""));
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_built\tname={1}\tat={2:0},{3:0}\tby={4}({5})",
                    DateTime.UtcNow, name, sitePos.x, sitePos.z, o.Name, o.PlayerId));
                // The built village starts to grow; a failure here is logged as an error.
                try {
                    Vector3 iignore; TownGrowStart51R(zdo, SiteAt41(sitePos, out iignore), o.Uid, spawnY);
                } catch (Exception gx) { Plugin.Log.LogError("Town growth not started: " + gx.Message); }
                return;
            }
            // A site the builder judged unbuildable in the world as it stands is settled for
            // good: leaving it live would re-order it against the same facts every session.
            if (reason == "water" || reason == "ward" || reason == "clan_land")
            {
                SetSite41(zdo, "vg_site_state", 2);
                SetSite41(zdo, "vg_site_reason", reason);
                Plugin.Log.LogInfo(string.Format("Village site at ({0:0},{1:0}) is skipped for good: {2}.",
                    sitePos.x, sitePos.z, reason));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_site_skipped\tat={1:0},{2:0}\treason={3}",
                    DateTime.UtcNow, sitePos.x, sitePos.z, reason));
                return;
            }
            // Freed for another try.
            SetSite41(zdo, "vg_site_claim", 0L);
            Plugin.Log.LogInfo(string.Format("Village site at ({0:0},{1:0}) was not built by {2}'s game: {3}. It is tried again later.",
                sitePos.x, sitePos.z, o.Name, reason));
        }

        // Every location that is a proposed village, with its flag, for the console.
        static List<SiteRow41> SiteRows41()
        {
            var rows = new List<SiteRow41>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return rows;
            foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
            {
                VillageSiteDef def = VillageSites41.ByLocation(LocName41(inst));
                if (def != null) rows.Add(new SiteRow41 { Def = def, At = inst.m_position });
            }
            // Sorted by x, then z, so the console lists sites in a steady order.
            rows.Sort((a, b) => a.At.x != b.At.x ? a.At.x.CompareTo(b.At.x) : a.At.z.CompareTo(b.At.z));
            // One pass over the flags the server knows; each site takes the flag within a few
            // metres of it.
            var flags = new List<ZDO>();
            int cursor = 0;
            // The iterative call returns true once every flag is gathered. Any failure leaves the
            // list as far as it got.
            try { while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VG_VillageSite", flags, ref cursor)) { } }
            catch { }
            foreach (SiteRow41 r in rows)
                r.Zdo = flags.FirstOrDefault(z => new Vector2(z.GetPosition().x - r.At.x, z.GetPosition().z - r.At.z).magnitude < 4f);
            return rows;
        }

        static string SiteState41(SiteRow41 r)
        {
            // The unvisited and unbuilt states return their bare tokens, with no arguments.
            if (r.Zdo == null) return "$vg_cmd_p41_village_state_unvisited";
            switch (r.Zdo.GetInt("vg_site_state"))
            {
                case 1: return Logic.VgLang.T("$vg_cmd_p41_village_state_built", Logic.LangParts.Own(r.Zdo.GetString("vg_site_name")));
                case 2: return Logic.VgLang.T("$vg_cmd_p41_village_state_skipped", r.Zdo.GetString("vg_site_reason"));
                default: return "$vg_cmd_p41_village_state_unbuilt";
            }
        }
    }
}
