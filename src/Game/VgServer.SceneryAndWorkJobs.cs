/*
 * Server-side village logic that moves delivered goods into a heart's production chain, decides
 * once per place whether a town or settlement is built as client-side scenery, checks house
 * upgrades against annex boxes, and runs work-spot jobs. Scenery answers are written to the
 * anchor's "vg_p55_1_scenery" key: 1 means scenery and 2 means plain, and a nonzero value stops
 * any later decision. A scenery settlement also gets a holder object linked both ways with its
 * anchor, and plot notes are written to that holder. Upgrade answers are cached in Allowed55_2,
 * which Reset55_2 clears. Work jobs run through a once-per-second tick and two RPC handlers, and a
 * handed-in load goes to the chain before the village trader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // Stock for the heart's chain: how many of each held item went into the chain, with the units
        // delivered in total.
        internal static System.Collections.Generic.Dictionary<string, int> ChainDeliver54_6(ZDO heart, System.Collections.Generic.IDictionary<string, int> held, System.Collections.Generic.IDictionary<string, int> takenForStores, out int units)
        {
            // Units start at zero so every early return reports nothing delivered.
            units = 0;
            var taken = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            // An empty result is returned when the heart is missing, invalid, not a heart prefab,
            // or the chain feature is off.
            if (heart == null || !heart.IsValid() || heart.GetPrefab() != HeartHash51R || !ZaltaVel.Game.Village54.Config54_5.Settings.Enabled) { return taken; }
            // What the chain wants comes from the workshops recorded as built under
            // "vg_l545_built".
            var wanted = ZaltaVel.Logic.Village54.Glue54_6.Wanted(ZaltaVel.Logic.Village54.Workshops54_5.ParseBuilt(heart.GetString("vg_l545_built", "")).Select(kv => kv.Value));
            // With no built workshops nothing is wanted, so nothing is taken from the held items.
            if (wanted.Count == 0) { return taken; }
            var st = ZaltaVel.Logic.Village54.ChainState54_5.Parse(heart.GetString("vg_l545_state", ""));
            // Room for each good is the per-tick cap minus what the chain state says was already
            // delivered; if the cap were 10 and 4 were delivered, the plan could place at most 6
            // more.
            var plan = ZaltaVel.Logic.Village54.Glue54_6.Plan(held, takenForStores, wanted, g => PiecesPerTick56_2 - st.DeliveredOf(g));
            // Plan entries are grouped into one total per good, and each total is delivered in a
            // single call.
            foreach (var goods in ZaltaVel.Logic.Village54.Glue54_6.Goods(plan))
            {
                // A good whose delivery fails adds nothing to units or to the taken items.
                if (!DeliverChainGoods54_5(heart, goods.Key, goods.Value)) { continue; }
                units += goods.Value;
                // Every plan entry for the delivered good adds its count to its source item, so an
                // item feeding the good through several entries accumulates.
                foreach (var t in plan.Where(t => t.Good == goods.Key)) { int prev; taken[t.Item] = (taken.TryGetValue(t.Item, out prev) ? prev : 0) + t.Count; }
            }
            return taken;
        }
        /// <summary>Whether the place was decided as scenery — every client builds it itself.</summary>
        internal static bool SceneryAt55_1(ZDO anchor, string layoutName) { return ZaltaVel.Logic.Village55.PlaceScenery55_1.IsScenery(anchor != null ? anchor.GetInt("vg_p55_1_scenery", 0) : 0, layoutName, ZaltaVel.Game.Village51.Config53_1.TownScenery); }

        /// <summary>
        /// Decides how this town or settlement is built: counts the pieces the plain build would place
        /// (kit parts and house pieces) and, with the option on, records the answer; a settlement built as
        /// scenery hands its layout, biome and seed to a holder every client asks for it. A plain answer is
        /// recorded too, so the client builds plainly without counting again.
        /// </summary>
        internal static void DecideSettlement55_1(ZDO anchor, int done, LayoutFile47 layout, IList<BpHouse51R> houses, VillageBiome51 biome, int seed, Vector3 origin, float yaw, string location) { if (done != 0) { return; } Decide55_1(anchor, layout, houses, biome, seed, false, origin, yaw, location); }
        /// <summary>
        /// Builds the scenery decision for a town from its site object, reusing the shared
        /// Decide55_1 with town set to true.
        /// </summary>
        internal static void DecideTown55_1(ZDO site, LayoutFile47 layout)
        {
            // A site whose "vg_r51_parts" is already nonzero is skipped.
            if (site == null || layout == null || site.GetInt("vg_r51_parts", 0) != 0) { return; }
            // The biome comes from the position first, then from the settlement listed for this
            // layout, and falls back to Meadows.
            var pos = site.GetPosition(); var biome = BiomeOf51R(pos) ?? ZaltaVel.Logic.Settlements43.Settlements51R.ByLayout(layout.Name)?.Biome ?? VillageBiome51.Meadows;
            // The seed is taken from the site's x and z, so the same position always counts with
            // the same seed.
            Decide55_1(site, layout, VillageRealise51R.Houses(layout), biome, ZaltaVel.Logic.Settlements43.Settlements51R.SeedAt(pos.x, pos.z), true, pos, site.GetFloat("vg_r51_yaw", 0f), layout.Name);
        }
        /// <summary>
        /// Counts the pieces a place would place and records the scenery answer on the anchor; a
        /// nonzero answer already on the anchor makes this a no-op, so a place is decided only
        /// once.
        /// </summary>
        private static void Decide55_1(ZDO anchor, LayoutFile47 layout, IList<BpHouse51R> houses, VillageBiome51 biome, int seed, bool town, Vector3 origin, float yaw, string where)
        {
            if (anchor == null || layout == null || anchor.GetInt("vg_p55_1_scenery", 0) != 0) { return; }
            try
            {
                // Times the whole decision for the log line and LastDecideMs55_1.
                var sw = Stopwatch.StartNew();
                var designs = ZaltaVel.Game.Village51.VillageRuntime51R.Designs();
                // A null house list counts as no houses; each house is realised with the same
                // biome, designs and seed that the count relies on.
                var built = (houses ?? new List<BpHouse51R>()).Select(m => VillageRealise51R.Realise(m, biome, designs, seed)).ToList();
                var count = PlaceScenery55_1.Count(layout, town, built, ZaltaVel.Game.Village51.TownScenery53Game.Networked);
                // The life data for the layout is passed only when the anchor's "vg_l562_life" is
                // 1; otherwise null is passed.
                ZaltaVel.Logic.Village56.VillageLife56_2.AddCount(count, anchor.GetInt("vg_l562_life", 0) == 1 ? ZaltaVel.Game.Village56.LifeGame56_2.LifeOf(layout.Name) : null, ZaltaVel.Logic.Village56.VillageLife56_2.Settings, ZaltaVel.Game.Village51.TownScenery53Game.Networked);
                // Scenery only with the option on; otherwise the place is built plainly.
                var asScenery = ZaltaVel.Game.Village51.Config53_1.TownScenery ? PlaceScenery55_1.Answer(count) : 2;
                // The answer is stored before any holder is made, so a failure after this line
                // still leaves the place decided.
                SetKey51R(anchor, "vg_p55_1_scenery", asScenery);
                // Only settlements get a holder; a town keeps its answer on the site alone.
                if (asScenery == 1 && !town) { CreateHolder55_1(anchor, layout.Name, biome, seed, origin, yaw); }
                LastDecideMs55_1 = sw.Elapsed.TotalMilliseconds;
                // Invariant culture keeps the millisecond figure in the same format on every
                // machine.
                Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Village {0}: {1} pieces ({2} kit parts, {3} in {4} houses); {5}: {6} network objects ({7:0.0} ms).",
                    where, count.All, count.KitParts, count.HousePieces, count.Houses,
                    asScenery == 1 ? "built as scenery (over " + 3000 + ")" : "built plainly",
                    asScenery == 1 ? count.AsScenery : count.Plain, LastDecideMs55_1));
            }
            catch (Exception ex)
            {
                // Any failure records the plain answer (2), so the place is not counted again and
                // is built plainly.
                SetKey51R(anchor, "vg_p55_1_scenery", 2);
                Plugin.Log.LogWarning("Village " + where + ": the scenery count failed (" + ex.Message + "); built plainly.");
            }
        }
        // The holder of a scenery place — one persistent object per place, linked both ways with the
        // anchor, carrying the layout, biome, seed and yaw.
        private static void CreateHolder55_1(ZDO anchor, string layoutName, VillageBiome51 biome, int seed, Vector3 origin, float yaw)
        {
            // The holder prefab hash is computed on first use and then reused from the field.
            if (_holderHash55_1 == 0) { _holderHash55_1 = StringExtensionMethods.GetStableHashCode("VG_PlaceScenery55"); }
            var z = ZDOMan.instance.CreateNewZDO(origin, _holderHash55_1);
            // Persistent keeps the holder in the saved world along with its anchor.
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(_holderHash55_1);
            // Only the yaw is used for rotation, so the holder stands upright.
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            z.Set("vg_p55_1_layout", layoutName ?? "");
            z.Set("vg_p55_1_biome", (int)biome);
            z.Set("vg_p55_1_seed", seed);
            z.Set("vg_p55_1_yaw", yaw);
            // The holder points to its anchor, and the anchor's link is written just below, so the
            // two are linked both ways.
            z.Set(ZDO.GetHashZDOID("vg_p55_1_anchor"), anchor.m_uid);
            // Ownership of the anchor is taken before the holder link is written to it.
            if (!anchor.IsOwner()) { anchor.SetOwner(ZDOMan.GetSessionID()); }
            anchor.Set(ZDO.GetHashZDOID("vg_p55_1_holder"), z.m_uid);
        }
        /// <summary>
        /// Returns null when there is no link or the linked object cannot be found.
        /// </summary>
        internal static ZDO HolderOf55_1(ZDO anchor)
        {
            if (anchor == null || ZDOMan.instance == null) { return null; }
            var link = anchor.GetZDOID(ZDO.GetHashZDOID("vg_p55_1_holder"));
            return link.IsNone() ? null : ZDOMan.instance.GetZDO(link);
        }
        // A plot's built design is noted on the holder (empty for a build that is no design).
        internal static void NotePlot55_1(ZDO anchor, BpHouse51R m, HouseBuild51R b)
        {
            // Nothing is noted without a holder, house or build, which means only scenery
            // settlements get plot notes.
            var h = HolderOf55_1(anchor);
            if (h == null || m == null || b == null) { return; }
            // The holder is claimed before the plot key is written.
            if (!h.IsOwner()) { h.SetOwner(ZDOMan.GetSessionID()); }
            // A build that is not a design stores an empty string, not a name.
            h.Set(TownScenery53_1.KeyPlot(m.Plot), b.IsDesign ? b.DesignName : "");
        }
        /// <summary>Take the scenery pieces out of a place's plan — they are not repaired as network
        /// objects, each game builds them.</summary>
        internal static void FilterPlan55_1(ZDO anchor, bool town, string layoutName, ZaltaVel.Logic.Settlements43.SitePlan53_2 plan)
        {
            // Only places decided as scenery have pieces removed from their plan.
            if (plan == null || !SceneryAt55_1(anchor, layoutName)) { return; }
            // The predicate passed here reports for each piece name whether it stays a network
            // object; FilterPlan returns the number it removed.
            var removed = ZaltaVel.Logic.Village55.PlaceScenery55_1.FilterPlan(plan, town, name => ZaltaVel.Game.Village51.TownScenery53Game.Networked(name, false));
            if (removed > 0) { Plugin.Log.LogDebug("Settlement houses " + plan.Id + ": " + removed + " scenery pieces are not repaired as network objects (each game builds them)."); }
        }

        // Annexes — the host's upgrade answers.
        internal static void Reset55_2() { Allowed55_2.Clear(); }
        // The annex sites of a layout, with every house realised.
        private static System.Collections.Generic.List<AnnexSite53_3> AnnexSites55_2(ZaltaVel.Logic.Layouts47.LayoutFile47 layout, VillageBiome51 biome, int seed)
        {
            // Realises every house of the layout so the annex sites are computed against the
            // actual builds.
            var designs = ZaltaVel.Game.Village51.VillageRuntime51R.Designs();
            var houses = new System.Collections.Generic.Dictionary<string, HouseBuild51R>(System.StringComparer.Ordinal);
            // Houses are keyed by plot, so a later house on the same plot replaces an earlier one.
            foreach (var m in VillageRealise51R.Houses(layout)) { houses[m.Plot] = VillageRealise51R.Realise(m, biome, designs, seed); }
            return Annexes55_2.Sites(layout, houses, biome, designs, seed);
        }
        // Every plot being upgraded: the job's plot and every house in the upgrading state.
        private static System.Collections.Generic.HashSet<string> UpgradingPlots55_2(ZDO heart, ZaltaVel.Logic.Layouts47.LayoutFile47 layout)
        {
            // Always returns a set, empty for a missing heart or layout.
            var plots = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            if (heart == null || layout == null) { return plots; }
            var rec = Load53_2(heart);
            var houses = VillageRealise51R.Houses(layout);
            // Plot indices outside the layout's house list are ignored.
            Action<int> add = i => { if (i >= 0 && i < houses.Count) { plots.Add(houses[i].Plot); } };
            if (rec.Job != null) { add(rec.Job.Plot); }
            // State 2 marks a house that is being upgraded.
            foreach (var h in rec.Houses) { if (h.State == 2) { add(h.Plot); } }
            return plots;
        }
        // The annex boxes on a plot that an upgraded design must stay clear of.
        private static System.Collections.Generic.List<Obb2> AnnexBoxes55_2(ZDO heart, string plot)
        {
            // Gives an empty list when annexes are switched off, the plot has no annex, or the
            // heart has no frame.
            if (heart == null || !ZaltaVel.Game.Village51.Config53_3.AnnexesOn) { return new System.Collections.Generic.List<Obb2>(); }
            var ann = AnnexState53_3Of(heart);
            if (!ann.Has(plot)) { return new System.Collections.Generic.List<Obb2>(); }
            var f = FrameOf53_3(heart);
            return f == null ? new System.Collections.Generic.List<Obb2>() : Annexes55_2.BoxesOn(plot, ann, Sites53_3(f));
        }
        // The site's upgrade answer: an annexed house takes only a tier whose design fits the plot clear
        // of its annex. The answers are kept per site, plot, tier and annex state.
        private static System.Func<ZaltaVel.Logic.Settlements43.HousePlan53_2, int, bool> UpgradeAllowed55_2(ZDO heart, Site53_2 site, ZaltaVel.Logic.Settlements43.SiteRecord53_2 rec)
        {
            // The returned check captures the heart, site and record; it is evaluated per house
            // and tier each time it is called.
            return (h, tier) =>
            {
                try
                {
                    var houses = VillageRealise51R.Houses(site.File);
                    // A plot index outside the layout allows the upgrade without any check.
                    if (h.Plot < 0 || h.Plot >= houses.Count) { return true; }
                    var m = houses[h.Plot];
                    // Both annex strings go into the cache key, so any change to the annex state
                    // yields a new key and a fresh check.
                    var boxes = heart.GetString("vg_p53_3_annexes", "") + "|" + heart.GetString("vg_p53_3_annex_cur", "");
                    var src = rec.Get(h.Plot)?.Source ?? "";
                    // The key looks like "<heart id>#3#2#<annexes>|<current annex>" for plot 3 and
                    // tier 2.
                    var key = heart.m_uid + "#" + h.Plot.ToString(System.Globalization.CultureInfo.InvariantCulture) + "#" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture) + "#" + boxes;
                    if (Allowed55_2.TryGetValue(key, out var known)) { return known; }
                    // Boxes are loaded only when the annex string mentions this plot followed by a
                    // colon; otherwise an empty list lets any design pass the clearance test.
                    var own = boxes.Contains(m.Plot + ":") ? AnnexBoxes55_2(heart, m.Plot) : new System.Collections.Generic.List<Obb2>();
                    // The tier is allowed when an upgrade source exists among designs that clear
                    // this plot's annex boxes.
                    var ok = ZaltaVel.Logic.Settlements43.Houses53_2.UpgradeSource(m, site.Biome, src, tier, ZaltaVel.Game.Village51.VillageRuntime51R.Designs(), site.Seed, d => Annexes55_2.DesignClear(m, d, own)) != null;
                    // Past 4096 entries the whole cache is dropped, which bounds its size at the
                    // cost of recomputing.
                    if (Allowed55_2.Count > 4096) { Allowed55_2.Clear(); }
                    Allowed55_2[key] = ok;
                    if (!ok)
                    {
                        Plugin.Log.LogInfo("Settlement houses " + site.Id + ": " + m.Plot + " is not upgraded to " + ZaltaVel.Logic.Settlements43.HouseTiers53_2.Word(tier) + ": no listed whole building fits the plot clear of its annex ([VillageBuildings] Upgrade*).");
                    }
                    return ok;
                }
                catch (Exception ex)
                {
                    // Any error allows the upgrade, so a failing check never blocks an upgrade.
                    Plugin.Log.LogDebug("Upgrade annex check: " + ex.Message);
                    return true;
                }
            };
        }
        // The design filter for one house's pick: designs clear of the plot's annexes, none without annexes.
        private static Func<HouseDesign51, bool> UpgradeDesignFilter55_2(ZDO heart, BpHouse51R m)
        {
            // A null filter, both here and below when there are no boxes, means no design is
            // excluded.
            if (m == null) { return null; }
            var boxes = AnnexBoxes55_2(heart, m.Plot);
            return boxes.Count == 0 ? (Func<HouseDesign51, bool>)null : d => Annexes55_2.DesignClear(m, d, boxes);
        }
        // True when the site's upgrade job (or, with none, the first upgrading house) sits on the
        // village's hall plot.
        private static bool HallJob55_2(ZDO heart, ZaltaVel.Logic.Settlements43.SiteRecord53_2 rec)
        {
            // Uses the job's plot, or else the first house in state 2; a missing site, record or
            // plot, or any exception, gives false.
            try { var site = SiteOf53_2(heart, false); if (site == null || rec == null) { return false; } var plot = rec.Job != null ? rec.Job.Plot : (rec.Houses.FirstOrDefault(h => h.State == 2)?.Plot ?? -1); var houses = VillageRealise51R.Houses(site.File); var m = plot >= 0 ? houses.ElementAtOrDefault(plot) : null; return m != null && m.Role == "hall"; }
            catch (Exception) { return false; }
        }
        // The role of a living site's house.
        private static string RoleOf55_2(string siteId, int plot)
        {
            // The first live site with this id and a layout answers; an out-of-range plot or no
            // such site gives an empty role.
            foreach (var v in Sites53_2.Values) { if (v.Id == siteId && v.File != null) { return VillageRealise51R.Houses(v.File).ElementAtOrDefault(plot)?.Role ?? ""; } }
            return "";
        }

        // ---- Work-spot jobs ------------------------------------------------------------ VG_L553* ----
        internal static void RegisterRpcs55_3(ZRoutedRpc rpc) { VgNet.Server(rpc, "VG_L553Take", OnWorkTake55_3); VgNet.Server(rpc, "VG_L553HandIn", OnWorkHandIn55_3); VgNet.Client(rpc, "VG_L553Job", ZaltaVel.Game.Village55.WorkClient55_3.OnJob); VgNet.Client(rpc, "VG_L553Taken", ZaltaVel.Game.Village55.WorkClient55_3.OnTaken); VgNet.Client(rpc, "VG_L553Load", ZaltaVel.Game.Village55.WorkClient55_3.OnLoad); VgNet.Client(rpc, "VG_L553End", ZaltaVel.Game.Village55.WorkClient55_3.OnEnd); VgNet.Client(rpc, "VG_L553Result", ZaltaVel.Game.Village55.WorkClient55_3.OnResult); }

        /// <summary>
        /// Clearing the next tick time lets the following TickWork55_3 run at once.
        /// </summary>
        internal static void Reset55_3()
        {
            Work55_3Director.Reset();
            WorkWorld55_3.Clear();
            _nextWorkTick55_3 = 0d;
        }

        internal static void TickWork55_3()
        {
            // Work runs only on the server with the settlements module active and the register in
            // place.
            if (!SettlementsModule43.Active || ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || _register == null) { return; }
            // Ticks at most once per real second.
            var now = Time.realtimeSinceStartupAsDouble; if (now < _nextWorkTick55_3) { return; }
            // The next time is set before the work, so a tick that throws still waits a second
            // before trying again.
            _nextWorkTick55_3 = now + 1d;
            var sw = Stopwatch.StartNew();
            try
            {
                // The current settings are published on Work55_3.Live before the director runs.
                var s = ZaltaVel.Game.Village55.Config55_3.Settings(); Work55_3.Live = s;
                // Begin is called before each use of WorkWorld55_3 in this file.
                WorkWorld55_3.Begin();
                Work55_3Director.Tick(WorkWorld55_3, s, ZaltaVel.Game.Village55.Config55_3.JobSettings());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Settlement work: " + ex.Message); }
            // The duration is stored even when the tick failed.
            LastWorkTickMs55_3 = sw.Elapsed.TotalMilliseconds;
        }

        // Sends a board's open job to one player.
        private static void SendWorkJob55_3(OnlinePlayer o, ZDOID board, ZDO anchor)
        {
            try
            {
                if (o == null) { return; }
                WorkWorld55_3.Begin();
                // The site is looked up by the anchor's id key, so a board without an anchor has
                // no job.
                var site = anchor != null ? WorkWorld55_3.SiteOf(IdKey43(anchor.m_uid)) : null;
                var j = site != null ? WorkJob55_3.Unpack(WorkWorld55_3.LoadJob(site)) : null;
                // With no job or jobs disabled, every field below is sent as zero or empty, so the
                // packet keeps the same layout either way.
                var has = j != null && ZaltaVel.Game.Village55.Config55_3.JobSettings().Enabled;
                // The distance is flat (x and z only) and rounded to whole metres.
                var dist = 0; if (has && o.Zdo != null) { dist = Mathf.RoundToInt(ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(o.Zdo.GetPosition().x, o.Zdo.GetPosition().z, j.X, j.Z)); }
                // Standing is sent only while reputation is enabled.
                var standOn = ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value;
                VgNet.ToPeer(o.Uid, "VG_L553Job", VgNet.Pkg(board, has, has ? (int)j.Kind : 0, has ? j.Spot : "", dist, has ? j.Coins : 0, has && standOn ? j.Standing : 0,
                    has && j.Takers.Contains(o.PlayerId), has ? j.Takers.Count : 0, has ? (int)j.State : 0, has && j.Loaded.Contains(o.PlayerId), has ? j.X : 0f, has ? j.Z : 0f, has ? j.Id : 0L, has ? j.Item : "", has ? j.Count : 0));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Work-spot job not sent: " + ex.Message); }
        }

        // The work site of a board, with the player's distance to the board and whether the place shuns
        // the player.
        private static Logic.Village55.WorkSite55_3 BoardSite55_3(ZDOID id, OnlinePlayer o, PlayerRecord r, out float dist, out bool shunned)
        {
            // The defaults are NaN distance and not shunned, which is what every null return
            // reports.
            dist = float.NaN; shunned = false;
            var z = id.IsNone() ? null : ZDOMan.instance?.GetZDO(id);
            // An id that is not a board gives no site.
            if (z == null || z.GetPrefab() != BoardHash43b3) { return null; }
            ZDO anchor; var place = PlaceOf43b3(z.GetPosition(), out anchor);
            if (anchor == null) { return null; }
            // Distance stays NaN when the player has no network object.
            dist = o.Zdo != null ? Vector3.Distance(o.Zdo.GetPosition(), z.GetPosition()) : float.NaN;
            // Shunning depends on the player being a vampire and on whether they were revealed at
            // this anchor, which counts only at the vampire place.
            shunned = ZaltaVel.Logic.Settlements43.Answers44.Shunned(r != null && r.IsVampire, place == ZaltaVel.Logic.Settlements43.MissionPlace43.VsPlace && RevealedHere44(o.PlayerId, anchor));
            WorkWorld55_3.Begin();
            return WorkWorld55_3.SiteOf(IdKey43(anchor.m_uid));
        }
        private static void OnWorkTake55_3(long sender, ZPackage pkg)
        {
            // The board id is read before the checks so that even a Busy reply can name the board.
            var boardId = pkg.ReadZDOID();
            if (!SettlementsModule43.Active || !Ready(sender, out var o, out var r)) { return; }
            // A throttled sender gets a Busy verdict in the same packet layout as a normal
            // answer.
            if (!AllowReport(sender, "work-take")) { VgNet.ToPeer(o.Uid, "VG_L553Taken", VgNet.Pkg(boardId, (int)WorkJobVerdict55_3.Busy, 0L, 0, "", 0f, 0f, 0f)); return; }
            var site = BoardSite55_3(boardId, o, r, out var dist, out var shunned);
            var v = WorkJobs55_3.Take(WorkWorld55_3, site, o.PlayerId, dist, shunned, ZaltaVel.Game.Village55.Config55_3.JobSettings(), out var j);
            // A job counts as taken only with an Ok verdict and a job returned.
            var took = v == WorkJobVerdict55_3.Ok && j != null;
            // the arrival mark's ground height travels only with a taken job
            var ground = took ? Ground55_3(j.X, 0f, j.Z).y : 0f;
            // Position fields are zero unless the job was taken.
            VgNet.ToPeer(o.Uid, "VG_L553Taken", VgNet.Pkg(boardId, (int)v, took ? j.Id : 0L, took ? (int)j.Kind : 0, took ? j.Spot : "", took ? j.X : 0f, ground, took ? j.Z : 0f));
            if (took) { Plugin.Log.LogInfo(string.Format("Work-spot job: {0} took the {1} job at {2}.", o.Name, j.Kind, site.Site)); }
        }
        private static void OnWorkHandIn55_3(long sender, ZPackage pkg)
        {
            // Both values are read from the packet before any check.
            var boardId = pkg.ReadZDOID(); var loaded = pkg.ReadInt();
            if (!SettlementsModule43.Active || !Ready(sender, out var o, out var r)) { return; }
            // A throttled hand-in gets Busy with an empty item and zero count.
            if (!AllowReport(sender, "work-handin")) { VgNet.ToPeer(o.Uid, "VG_L553Result", VgNet.Pkg(boardId, (int)WorkJobVerdict55_3.Busy, "", 0)); return; }
            var site = BoardSite55_3(boardId, o, r, out var dist, out _);
            var v = WorkJobs55_3.HandIn(WorkWorld55_3, site, o.PlayerId, loaded, dist, ZaltaVel.Game.Village55.Config55_3.JobSettings(), out var j);
            // Nothing is stored unless the hand-in was accepted.
            var ok = v == WorkJobVerdict55_3.Ok && j != null;
            VgNet.ToPeer(o.Uid, "VG_L553Result", VgNet.Pkg(boardId, (int)v, ok ? j.Item : "", ok ? j.Count : 0));
            if (!ok) { return; }
            // the load goes to the village's chain first; the rest is stocked at the village's trader
            try
            {
                var heart = WorkWorld55_3.HeartOf(site);
                // The trader gets the full count unless the chain takes part of it.
                var stocked = j.Count;
                if (heart != null)
                {
                    // what the village's chain takes is stocked there; only the leftover reaches the trader
                    var chain = ChainDeliver54_6(heart, new System.Collections.Generic.Dictionary<string, int> { { j.Item, j.Count } }, new System.Collections.Generic.Dictionary<string, int>(), out _);
                    // With 10 handed in and 6 taken by the chain, 4 remain for the trader.
                    if (chain.TryGetValue(j.Item, out var inChain)) { stocked -= inChain; }
                }
                // Nothing is stocked when the chain took the whole load.
                if (stocked > 0) { ZaltaVel.Logic.Village54.VillageLife54.AddTraderStock(site.Site, j.Item, stocked, "work"); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Work-spot job: the load was not stored: " + ex.Message); }
            // The result packet has already been sent, so this log line follows even when storing
            // failed.
            Plugin.Log.LogInfo(string.Format("Work-spot job: {0} brought {1} {2} to {3}.", o.Name, j.Count, j.Item, site.Site));
        }
        // The ground at a spot: a city's own spot where there is one, else the terrain or the water level,
        // half a metre up.
        private static Vector3 Ground55_3(float x, float y, float z)
        {
            // A city spot is returned as it is, without the half-metre lift.
            var c = CitySpot100(x, z);
            if (c != null) { return c.Value; }
            // The height is the higher of terrain and water level; with no world generator, or on
            // an exception, the given y is kept.
            var h = y; try { if (WorldGenerator.instance != null) { h = Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f); } } catch { }
            return new Vector3(x, h + 0.5f, z);
        }
        /// <summary>
        /// Writes an id as "user:id" in invariant digits, or an empty string for none; Zdo55_3
        /// parses this form back.
        /// </summary>
        private static string Sid55_3(ZDOID z) { return z.IsNone() ? "" : z.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + z.ID.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        private static ZDO Zdo55_3(string id)
        {
            // Returns null for an empty id or when there is no object manager.
            if (string.IsNullOrEmpty(id) || ZDOMan.instance == null) { return null; }
            var cut = id.IndexOf(':'); long u; uint i;
            // A missing colon, a leading colon, or either part failing to parse gives null.
            if (cut <= 0 || !long.TryParse(id.Substring(0, cut), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out u) || !uint.TryParse(id.Substring(cut + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i)) { return null; }
            var z = ZDOMan.instance.GetZDO(new ZDOID(u, i));
            // An object that exists but is no longer valid is also treated as missing.
            return z != null && z.IsValid() ? z : null;
        }

        // ---- Vampire towns ------------------------------------------------------------
        // A town heart is a heart linked to its town marker.
        internal static bool IsTownHeart55_4(ZDO z) { return z != null && z.IsValid() && z.GetPrefab() == HeartHash51R && !z.GetZDOID(SiteLink55_4).IsNone(); }
        /// <summary>
        /// Returns the town marker of a town heart, or null when the heart is not a town heart.
        /// </summary>
        internal static ZDO TownMarkerOf55_4(ZDO heart)
        {
            if (!IsTownHeart55_4(heart) || ZDOMan.instance == null) { return null; }
            var m = ZDOMan.instance.GetZDO(heart.GetZDOID(SiteLink55_4));
            // The linked object must be valid and carry the site prefab, otherwise null is
            // returned.
            return m != null && m.IsValid() && m.GetPrefab() == SiteHash51R ? m : null;
        }
    }
}
