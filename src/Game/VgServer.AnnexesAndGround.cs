/*
 * Runs a village's slow server-side growth and reports what it does. Work-spot props are placed
 * once per village. Annexes are built one at a time, a few pieces per tick. Ground levelling for
 * designed houses is stored as orders on a counter ZDO and sent to a nearby player's client, and
 * stays queued until that client reports every cell done. House and annex events are written into
 * settlement history, and each site's daily life state (needs, price, witness, stock) is kept on
 * its heart ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        static void WorkSpots53_3Tick(ZDO anchor, Frame53_3 f)
        {
            // Nothing is placed until the terrain around the village centre exists, so the tick
            // simply returns and runs again later until AreaGenerated53_3 passes.
            float area = WorkArea55_4(f, Village51.Config53_3.AreaRadius);
            Vector3  centre = VillageRuntime51R.World(f.Origin, f.Yaw, 0f, 0f, 0f);
            if (!AreaGenerated53_3(centre, area))
                return;
            // The old spot is the layout's own work position, turned into world x/z so FindAll can
            // compare candidate spots against it.
            PieceVec at = WorkSpots53_3.OldSpot(f.Layout);
            Vector3 old  = VillageRuntime51R.World(f.Origin, f.Yaw, at.X, at.Y, at.Z);
            List<WorkSpot53_3> spots =
                WorkSpots53_3.FindAll(new GameWorld53_3(), centre.x, centre.z,
                                      f.Layout.Radius, area, old.x, old.z);
            LayoutFile47 annexes = Layouts47.Layouts47Game.Get("village-annexes");
            int pieces = 0;
            // Only found spots get props; a spot that was not found is reported as "old spot" and
            // keeps what the layout already has.
            foreach (WorkSpot53_3 s in spots.Where(x => x.Found))
            {
                // Without a world generator the props fall back to the village centre's height.
                float y = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(s.X, s.Z) : centre.y;
                foreach (LayoutPiece47 pc in Annexes53_3.Pieces(annexes, Annexes53_3.PropPart(s.Kind)))
                {
                    // Each piece's x/z offset is turned by the spot's yaw about the spot, and its
                    // height is added to the ground height. For example, offset (2,0,0) with yaw
                    // 90 lands about two metres to the side of the spot rather than along x,
                    // depending on KitMath.Rot's convention.
                    PieceVec rp = KitMath.Rot(new PieceVec(pc.Pos[0], 0f, pc.Pos[2]), s.Yaw);
                    Vector3 wp = new Vector3(s.X + rp.X, y + pc.Pos[1], s.Z + rp.Z);
                    if (VillageRuntime51R.CreatePiece(pc.Prefab, true, wp,
                        Quaternion.Euler(pc.Rot[0], KitMath.NormYaw(pc.Rot[1] + s.Yaw), pc.Rot[2])))
                        pieces++;
                }
            }
            SetKey51R(anchor, "vg_p53_3_workspots", WorkSpots53_3.Text(spots));
            // The done flag is written whether or not any spot was found, so the result recorded
            // here stands for this village.
            SetKey51R(anchor, "vg_p53_3_work_done", true);
            string where = string.Join(", ", spots.Select(s => s.Kind + " " + (s.Found
                ? ("by " + s.Source + " at (" + s.X.ToString("0", CultureInfo.InvariantCulture)
                   + "," + s.Z.ToString("0", CultureInfo.InvariantCulture) + ")")
                : "old spot")));
            Plugin.Log.LogInfo(string.Format(
                "Village {0} at ({1:0},{2:0}): work spots {3} ({4} prop pieces).",
                f.Location, f.LocPos.x, f.LocPos.z, where, pieces));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_workspots\tlocation={1}\tat={2:0},{3:0}\tspots={4}",
                DateTime.UtcNow, f.Location, f.LocPos.x, f.LocPos.z, WorkSpots53_3.Text(spots)));
        }

        static AnnexState53_3 AnnexState53_3Of(ZDO anchor)
        {
            // Missing keys give LastDay -1, which Annexes53_3Tick treats as a village that has
            // never been baselined.
            AnnexState53_3 st = new AnnexState53_3
            {
                LastDay = anchor.GetInt("vg_p53_3_annex_day", -1),
                Current = anchor.GetString("vg_p53_3_annex_cur", ""),
                PiecesDone = anchor.GetInt("vg_p53_3_annex_pcs", 0),
            };
            st.Built.AddRange(AnnexState53_3.ParseBuilt(anchor.GetString("vg_p53_3_annexes", "")));
            return st;
        }

        static List<AnnexSite53_3> Sites53_3(Frame53_3 f)
        {
            // Sites are computed once per frame object and cached on it, so later calls in the
            // same frame reuse the list.
            if (f.Sites != null) return f.Sites;
            f.Sites = AnnexSites55_2(f.Layout, f.Def.Biome, f.Seed);
            return f.Sites;
        }

        static void Annexes53_3Tick(ZDO anchor, Frame53_3 f)
        {
            // With no environment manager the day is 0, so all day arithmetic stays defined.
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            AnnexState53_3 st = AnnexState53_3Of(anchor);
            // The first tick only records today as the baseline, so the first annex waits a full
            // DaysPerAnnex interval instead of appearing at once.
            if (st.LastDay < 0) { SetKey51R(anchor, "vg_p53_3_annex_day", today); return; }  // baseline
            if (st.Building) { BuildAnnex53_3(anchor, f, st, today); return; }
            if (!Annexes53_3.Due(st, today, Village51.Config53_3.DaysPerAnnex)) return;
            HashSet<string> busy = UpgradingPlots55_2(anchor, f.Layout);     // one job on a house at a time
            // Plots with an upgrade running are removed before choosing, so an annex never starts
            // on a house that is already being worked on.
            string kind = Annexes53_3.Next(Sites53_3(f).Where(x => !busy.Contains(x.Plot)).ToList(),
                                           st, f.Seed, Village51.Config53_3.MaxPerSettlement, out AnnexSite53_3 site);
            if (kind == null) { SetKey51R(anchor, "vg_p53_3_annex_day", today); return; } // nothing fits: look again a day on
            // The job is stored as "plot:kind" with a zero piece count; BuildAnnex53_3 splits it
            // back and resumes from the stored count on later ticks.
            SetKey51R(anchor, "vg_p53_3_annex_cur", site.Plot + ":" + kind);
            SetKey51R(anchor, "vg_p53_3_annex_pcs", 0);
        }

        static void BuildAnnex53_3(ZDO anchor, Frame53_3 f, AnnexState53_3 st, int today)
        {
            string plot, kind;
            // If the stored job cannot be split, or its plot no longer has a site, site is null
            // and the job is abandoned below.
            AnnexSite53_3 site = AnnexState53_3.Split(st.Current, out plot, out kind)
                ? Sites53_3(f).FirstOrDefault(s => s.Plot == plot) : null;
            // Pieces are sorted bottom-up, so anything that rests on another piece is placed after
            // it.
            List<RealPiece51R> pieces = site != null
                ? Support72.BottomUp(Annexes53_3.Realise(site, VillageRuntime51R.Designs())).ToList()
                : new List<RealPiece51R>();
            if (site == null || pieces.Count == 0)
            {
                Plugin.Log.LogInfo("Village " + f.Location + ": annex " + st.Current
                    + " given up (" + (site == null ? "no room on that plot now" : "its building " + site.Key
                        + " cannot be read") + ").");
                SetKey51R(anchor, "vg_p53_3_annex_cur", "");
                // Giving up also resets the day, so the next attempt waits a full interval from
                // today.
                SetKey51R(anchor, "vg_p53_3_annex_day", today);
                return;
            }
            int done = Math.Max(0, st.PiecesDone);
            // At most four pieces are placed per tick. For 10 pieces, successive ticks place 0–3,
            // 4–7, then 8–9, storing 4, 8 and 10 as progress.
            int stop = Math.Min(pieces.Count, done + 4);
            for (int i = done; i < stop; i++)
            {
                RealPiece51R p = pieces[i];
                VillageRuntime51R.CreatePiece(p.Prefab, false,
                    VillageRuntime51R.World(f.Origin, f.Yaw, p.X, p.Y, p.Z),
                    VillageRuntime51R.Rot(p.Rot, f.Yaw));
            }
            SetKey51R(anchor, "vg_p53_3_annex_pcs", stop);
            // The annex counts as built only after the tick that places its last piece.
            if (stop < pieces.Count) return;
            st.Built.Add(st.Current);
            SetKey51R(anchor, "vg_p53_3_annexes", st.BuiltText);
            SetKey51R(anchor, "vg_p53_3_annex_cur", "");
            SetKey51R(anchor, "vg_p53_3_annex_day", today);
            Plugin.Log.LogInfo(string.Format(
                "Village {0} at ({1:0},{2:0}): a {3} ({4}) built beside {5} on day {6} ({7} pieces; {8} of at most {9} annexes).",
                f.Location, f.LocPos.x, f.LocPos.z, kind, site.Key, plot, today,
                pieces.Count, st.Count, Village51.Config53_3.MaxPerSettlement));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_annex\tlocation={1}\tat={2:0},{3:0}\tplot={4}\tkind={5}\tday={6}\tcount={7}",
                DateTime.UtcNow, f.Location, f.LocPos.x, f.LocPos.z, plot, kind, today, st.Count));
            // The anchor is registered under the site id before the Built event fires, so the
            // history handler can find it through HistoryAnchor53_5.
            AnnexAnchors53_5[Houses53_2.SiteId(f.Def.Layout,
                f.LocPos.x, f.LocPos.z)] = anchor;       // its History row lives on the plot counter
            AnnexEvents53_3.RaiseBuilt(Houses53_2.SiteId(f.Def.Layout,
                f.LocPos.x, f.LocPos.z), plot, kind);
        }

        internal static void HookHistory53_5()
        {
            // The flag keeps these lambda handlers from being attached twice, since a new lambda
            // cannot be detached with -=.
            if (_historyHooked53_5) return;
            _historyHooked53_5 = true;
            SettlementHouseEvents53_2.Ruined += (site, plot) =>
                History53_5Write(site, History53_5.ForHouseEvent("ruined", 0));
            SettlementHouseEvents53_2.Rebuilt += (site, plot) =>
                History53_5Write(site, History53_5.ForHouseEvent("rebuilt", 0));
            SettlementHouseEvents53_2.Repaired += (site, n) =>
                History53_5Write(site, History53_5.ForHouseEvent("repaired", 0));
            SettlementHouseEvents53_2.UpgradePosted += (site, plot, tier) =>
                History53_5Write(site, Logic.Village55.Halls55_2.ForEvent("upgrade_posted", tier,
                    RoleOf55_2(site, plot)));
            SettlementHouseEvents53_2.Upgraded += (site, plot, tier) =>
                History53_5Write(site, Logic.Village55.Halls55_2.ForEvent("upgraded", tier,
                    RoleOf55_2(site, plot)));
            SettlementHouseEvents53_2.UpgradeDelivered += (site, player, name, units) =>
                History53_5Write(site, History53_5.ForDelivery(name, units));
            Logic.Build.AnnexEvents53_3.Built += (site, plot, kind) =>
                History53_5Write(site, History53_5.ForAnnex(kind));
        }

        static void History53_5Write(string site, HistoryEntry53_5 e)
        {
            // History is written only on the server. A null entry means the event has nothing to
            // record.
            if (e == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDO anchor = HistoryAnchor53_5(site);
                // An anchor ZDO is preferred; otherwise the entry is written by the site's
                // position, and only if that position can be recovered from the site id.
                if (anchor != null) { HistoryAdd53_4(anchor, -1L, e.Token, e.Args, e.OncePerDay); return; }
                if (History53_5.SitePosition(site, out float sx, out float sz))
                {
                    Vector3 center = new Vector3(sx, 0f, sz);
                    if (e.OncePerDay) SettlementHistory53.AddOncePerDay(center, -1L, e.Token, e.Args);
                    else SettlementHistory53.AddAt(center, -1L, e.Token, e.Args);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Settlement history (houses and annexes): " + ex.Message); }
        }

        /// <summary>
        /// Live settlement sites are searched first; the annex anchor map covers sites found only
        /// through annex building.
        /// </summary>
        static ZDO HistoryAnchor53_5(string site)
        {
            foreach (VgServer.Site53_2 s in VgServer.Sites53_2.Values)
                if (s.Id == site && s.Anchor != null && s.Anchor.IsValid()) return s.Anchor;
            if (VgServer.AnnexAnchors53_5.TryGetValue(site, out ZDO a) && a != null && a.IsValid()) return a;
            return null;
        }

        const string Vg98Ground = "VG_P98Ground";
        const string Vg98Done = "VG_P98GroundDone";

        internal static void RegisterRpcs98Ground(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, Vg98Ground, OnGround98);
            VgNet.Server(rpc, Vg98Done, OnGroundDone98);
        }

        internal static void Reset98Ground()
        {
            SentGround98.Clear();
            _loggedGroundMissing98 = false;
        }

        /// <summary>
        /// One key per anchor and plot, so each plot has at most one send in flight per counter.
        /// </summary>
        static string SentKey98(ZDOID anchor, string plot) { return anchor.ToString() + "|" + plot; }

        static void QueueGround98(ZDO counter, BpHouse51R m, HouseBuild51R now,
                                                  Vector3 origin, float oyaw, string where)
        {
            // Only designed builds that carry terrain lines queue ground work; anything else
            // returns without writing.
            if (counter == null || m == null || now == null || !now.IsDesign
                || now.Terrain.Count == 0) return;
            Vector3 at = VillageRuntime51R.World(origin, oyaw, now.OriginX, now.OriginY, now.OriginZ);
            Order98 order = new Order98
            {
                Plot = m.Plot,
                Key = now.DesignName,
                X = at.x,
                Y = at.y,            // the site's own base height, exactly as its pieces sit
                Z = at.z,
                Yaw = KitMath.NormYaw(oyaw + now.Yaw),
                PadY = now.PadY,
            };
            // The new order is appended to whatever orders the counter already holds; Strike98
            // later removes every order for the plot.
            List<Order98> all = VillageGround98.ReadOrders(counter.GetString("vg_p98_ground", ""));
            all.Add(order);
            SetKey51R(counter, "vg_p98_ground", VillageGround98.WriteOrders(all));
            int cells = VillageGround98.Cells(now.Terrain, now.PadY).Count;
            Plugin.Log.LogInfo(string.Format(
                "Village {0} {1}: {2} has {3} #Terrain line(s); its ground ({4} cells of 1 m) is shaped as they say once a player is near (P-VAMP-98).",
                where, m.Plot, now.DesignName, now.Terrain.Count, cells));
        }

        static void TickGround98(ZDO anchor, double now)
        {
            if (anchor == null || !anchor.IsValid()) return;
            string storage = anchor.GetString("vg_p98_ground", "");
            if (string.IsNullOrEmpty(storage)) return;
            List<Order98> orders = VillageGround98.ReadOrders(storage);
            foreach (Order98 o in orders)
            {
                string key = SentKey98(anchor.m_uid, o.Plot);
                // A plot sent to less than 20.0 ago on the given clock is skipped, which gives the
                // client time to answer before a resend.
                if (SentGround98.TryGetValue(key, out Sent98 sent) && now - sent.At < 20.0) continue;
                // The first online player within 48 m on the flat x/z plane is the one asked to
                // level the ground.
                OnlinePlayer near = _online.FirstOrDefault(p => p.Zdo != null
                    && Flat98(p.Zdo.GetPosition(), o.X, o.Z) <= 48f);
                if (near == null) continue;
                BlueprintFile47 design = VillageRuntime51R.Designs().Load(o.Key);
                List<float[]> cells = design == null ? new List<float[]>()
                    : VillageGround98.WorldCells(o, DesignGround96.Mods(design.TerrainLines));
                if (cells.Count == 0)
                {
                    // The missing-design warning is logged once until Reset98Ground; the order is
                    // still struck each time.
                    if (!_loggedGroundMissing98)
                    {
                        _loggedGroundMissing98 = true;
                        Plugin.Log.LogWarning("Village ground (P-VAMP-98): " + o.Key + " on " + o.Plot
                            + " is not readable here any more; its #Terrain ground is left as it is.");
                    }
                    Strike98(anchor, o.Plot);
                    // Returning after a strike or a send means at most one order is handled per
                    // tick.
                    return;
                }
                ZPackage pkg = new ZPackage();
                pkg.Write(anchor.m_uid);
                pkg.Write(o.Plot);
                pkg.Write(cells.Count);
                // Each cell is written as three floats, and OnGround98 reads them back as x, z, y
                // in that order.
                foreach (float[] c in cells) { pkg.Write(c[0]); pkg.Write(c[1]); pkg.Write(c[2]); }
                // The send is recorded before the package goes out; OnGroundDone98 accepts a reply
                // only from this player with this exact count.
                SentGround98[key] = new Sent98 { Uid = near.Uid, At = now, Count = cells.Count };
                VgNet.ToPeer(near.Uid, Vg98Ground, pkg);
                Plugin.Log.LogInfo(string.Format(
                    "Village ground (P-VAMP-98): {0} ({1}): {2} cells sent to {3}'s game to level.",
                    o.Plot, o.Key, cells.Count, near.Name));
                return;
            }
        }

        static float Flat98(Vector3 p, float x, float z)
        {
            float dx = p.x - x, dz = p.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        static void Strike98(ZDO anchor, string plot)
        {
            List<Order98> all = VillageGround98.ReadOrders(anchor.GetString("vg_p98_ground", ""))
                                 .Where(x => x.Plot != plot).ToList();
            SetKey51R(anchor, "vg_p98_ground", VillageGround98.WriteOrders(all));
            SentGround98.Remove(SentKey98(anchor.m_uid, plot));
        }

        static void OnGroundDone98(long sender, ZPackage pkg)
        {
            ZDOID anchor = pkg.ReadZDOID(); string plot = pkg.ReadString();
            int done = pkg.ReadInt(), count = pkg.ReadInt();
            if (!Ready(sender, out OnlinePlayer who, out PlayerRecord rec)
                || !AllowReport(sender, "ground98")) return;
            string key = SentKey98(anchor, plot);
            // Reports with no matching send, from another player, or with a different count are
            // ignored.
            if (!SentGround98.TryGetValue(key, out Sent98 sent) || sent.Uid != sender
                || count != sent.Count) return;
            ZDO counter = ZDOMan.instance?.GetZDO(anchor);
            if (counter == null) return;
            // Only a full report removes the order. A partial one leaves it queued, so
            // TickGround98 sends it again once the 20.0 window has passed.
            if (done >= sent.Count)
            {
                Strike98(counter, plot);
                Plugin.Log.LogInfo(string.Format(
                    "Village ground (P-VAMP-98): {0}: {1}'s game levelled all {2} cells as the building's #Terrain lines say.",
                    plot, who.Name, done));
                return;
            }
            Plugin.Log.LogInfo(string.Format(
                "Village ground (P-VAMP-98): {0}: {1}'s game levelled {2} of {3} cells (the rest is not loaded there); sent again later.",
                plot, who.Name, done, sent.Count));
        }

        static void OnGround98(long sender, ZPackage pkg)
        {
            ZDOID counter = pkg.ReadZDOID();
            string plot = pkg.ReadString();
            int count = pkg.ReadInt();
            int done = 0;
            // At most 4000 cells are read and applied. The original count is echoed back so the
            // server can match it against its record.
            for (int i = 0; i < count && i < 4000; i++)
            {
                float x = pkg.ReadSingle(), z = pkg.ReadSingle(), y = pkg.ReadSingle();
                if (VillageRuntime51R.ApplyTerrain(new Vector3(x, y, z), 0.75f, true, 0f, "", 0f)) done++;
            }
            // The package order (counter, plot, done, count) matches the read order in
            // OnGroundDone98.
            VgNet.ToServer(Vg98Done, VgNet.Pkg(counter, plot, done, count));
        }

        // ---- P-VAMP-54.1: what a village does every day ------------------------
        static long Day54_1 { get { return EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0; } }

        internal static void RegisterRpcs54_1(ZRoutedRpc rpc)
        {
            // When the settlements module is off, none of the daily-life handlers or RPCs are
            // registered.
            if (!ZaltaVel.Settlements.SettlementsModule43.Active) return;
            Hook54_1();
            VgNet.Server(rpc, "VG_L541Deliver", OnNeedsDeliver54_1);
            VgNet.Server(rpc, "VG_L541StockBought", OnStockBought54_1);
            VgNet.Client(rpc, "VG_L541Needs", ZaltaVel.Game.Village54.NeedsClient54_1.OnNeeds);
            VgNet.Client(rpc, "VG_L541Result", ZaltaVel.Game.Village54.NeedsClient54_1.OnResult);
        }

        internal static void Reset54_1()
        {
            Life54ByHeart.Clear();
            Life54BySite.Clear();
            _next54_1 = 0;
            _settingsAt54_1 = double.NegativeInfinity;
            ZaltaVel.Logic.Village54.VillageLife54.Clear();
            ZaltaVel.Logic.Village54.VillageLife54.Loader = null;
        }

        static void Hook54_1()
        {
            // Removing the handler before adding it keeps exactly one feed handler attached
            // however often this runs; -= on a handler that is not attached does nothing.
            ZaltaVel.Game.Feed.FeedHooks.OnFeedServer -= OnFeed54_1;
            ZaltaVel.Game.Feed.FeedHooks.OnFeedServer += OnFeed54_1;
            // The house-event lambdas cannot be detached that way, so a flag ensures they are
            // added only once.
            if (_hooked54_1) return;
            _hooked54_1 = true;
            ZaltaVel.Logic.Settlements43.SettlementHouseEvents53_2.Repaired += (site, n) => OnHouseRepaired54_1(site);
            ZaltaVel.Logic.Settlements43.SettlementHouseEvents53_2.Rebuilt += (site, plot) =>
            {
                if (IsServer54_1)
                    ZaltaVel.Logic.Village54.VillageLife54.ChangeMood(site,
                        ZaltaVel.Logic.Village54.VillageLife54.Settings.MoodRebuilt, "rebuilt");
            };
        }

        static bool IsServer54_1 { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        static string SiteOfHeart54_1(ZDO heart)
        {
            if (heart == null || !heart.IsValid()) return null;
            // A cached heart answers at once; otherwise the site comes from the settlement lookup,
            // or from the heart's position if it is listed in NotSites53_2.
            if (Life54ByHeart.TryGetValue(heart.m_uid, out Life54 entry)) return entry.Site;
            Site53_2 site = SiteOf53_2(heart, false);
            string id = site != null ? site.Id
                : NotSites53_2.Contains(heart.m_uid)
                    ? ZaltaVel.Logic.Village54.VillageLife54.HeartSite(
                        heart.GetPosition().x, heart.GetPosition().z) : null;
            if (id == null) return null;
            // Both maps are filled together, so heart-to-site and site-to-heart lookups stay
            // paired.
            Life54ByHeart[heart.m_uid] = new Life54 { Heart = heart, Site = id };
            Life54BySite[id] = heart.m_uid;
            return id;
        }

        // The fixed point of a settlement is searched once (43.b.3's own search), then
        // kept; a line whose heart has gone is read again.
        static ZDO HeartOfSite54_1(string site)
        {
            if (string.IsNullOrEmpty(site) || ZDOMan.instance == null) return null;
            if (Life54BySite.TryGetValue(site, out ZDOID old))
            {
                ZDO held = ZDOMan.instance.GetZDO(old);
                // A cached heart is trusted only while its ZDO is still valid; a stale entry is
                // removed from both maps and searched for again.
                if (held != null && held.IsValid()) return held;
                Life54BySite.Remove(site);
                Life54ByHeart.Remove(old);
            }
            if (!ZaltaVel.Logic.Village54.VillageLife54.SitePosition(site, out float x, out float z)) return null;
            ZDO heart = HeartNear43b3(new Vector3(x, 0f, z), 88f);
            // A heart found within 88 m is accepted only if it maps back to the same site, and
            // that check also caches it.
            return heart != null && SiteOfHeart54_1(heart) == site ? heart : null;
        }

        static string Load54_1(string site)
        {
            ZDO heart = HeartOfSite54_1(site);
            // Null means no heart was found, while an empty string means a heart exists but has no
            // needs stored.
            return heart != null ? heart.GetString("vg_l541_needs", "") : null;
        }

        // One housing settlement a short way from the point, and its fixed point:
        // what a repair, a delivery or a raise knows is the spot they acted at.
        static string SiteAt54_1(Vector3 at, float radius, out ZDO heart)
        {
            heart = HeartNear43b3(at, radius);
            // A heart with a nonzero creator was placed by a player, so it is not treated as a
            // settlement's heart.
            if (heart == null || heart.GetLong(ZDOVars.s_creator, 0L) != 0L)
            { heart = null; return null; }
            return SiteOfHeart54_1(heart);
        }

        static void Flush54_1()
        {
            if (ZaltaVel.Logic.Village54.VillageLife54.Dirty.Count == 0) return;
            // The loop runs over a copy because sites are removed from Dirty inside it. A site
            // with no heart is dropped and not retried.
            foreach (string site in ZaltaVel.Logic.Village54.VillageLife54.Dirty.ToList())
            {
                ZaltaVel.Logic.Village54.VillageLife54.Dirty.Remove(site);
                ZDO heart = HeartOfSite54_1(site);
                Life54 entry;
                if (heart == null || !Life54ByHeart.TryGetValue(heart.m_uid, out entry)) continue;
                string line = ZaltaVel.Logic.Village54.VillageLife54.Pack(site);
                // Own43 is called on the heart before any of its keys are set.
                Own43(heart);
                if (heart.GetString("vg_l541_needs", "") != line)
                    heart.Set("vg_l541_needs", line);
                // Price and witness are compared as three-decimal text, so a change smaller than
                // 0.0005 does not rewrite the key. The stored value itself is the unrounded float.
                string price = ZaltaVel.Logic.Village54.VillageLife54.PriceMultiplier(site)
                    .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                string wit = ZaltaVel.Logic.Village54.VillageLife54.WitnessMultiplier(site)
                    .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                string stock = ZaltaVel.Logic.Village54.VillageNeeds54.StockText(ZaltaVel.Logic.Village54.VillageLife54.Record(site).Stock);
                if (price != entry.Price)
                {
                    entry.Price = price;
                    heart.Set("vg_l541_price", ZaltaVel.Logic.Village54.VillageLife54.PriceMultiplier(site));
                }
                if (wit != entry.Witness)
                {
                    entry.Witness = wit;
                    heart.Set("vg_l541_wit", ZaltaVel.Logic.Village54.VillageLife54.WitnessMultiplier(site));
                }
                // What the houses keep of what is sold to them: one key, only when it changes.
                if (stock != entry.Stock)
                {
                    entry.Stock = stock;
                    heart.Set("vg_l541_stock", stock);
                }
            }
        }
    }
}
