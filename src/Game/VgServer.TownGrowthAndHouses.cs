/*
 * Grows a planned town in stages and runs the server-side house work for finished towns and
 * villages. A town's progress lives on its site ZDO under "vg_r51_town". TownGrowStart51R sets it
 * to 1 and sends the levelling to the builder's game. OnTownTerrainDone51R marks the answer in
 * TerrainAnswered51R, which TownTick51R waits on before it places kit pieces and then house plots
 * in small batches. The file also builds world-check rows and spawns bed-based settlers once per
 * village. It ticks repair, ruins and upgrades around online players, caching each anchor's frame,
 * biome and seed in Sites53_2 or rejecting it in NotSites53_2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game.Village51;
using ZaltaVel.Settlements.World;
using UnityEngine;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ---- Town growth.
        //
        // A town grows once, from its planned spot ("vg_r51_town": 0 not started / 1 levelling /
        // 2 the kit and the houses / 3 done). Every step re-reads the state the ZDO holds.

        internal static void TownGrowStart51R(ZDO site, VillageSiteDef def, long builderUid, float yaw)
        {
            // Growth starts only from state 0, so a second call on a site already growing or grown
            // does nothing.
            if (site == null || def == null || site.GetInt("vg_r51_town", 0) != 0) return;

            // This check comes before any key is written, so an Ashlands site stays at state 0.
            if (Village56.NoAshlands56Game.At(site.GetPosition()))
            {
                Plugin.Log.LogWarning(
                    "Town growth: the site is in the Ashlands; no growth there (P-VAMP-56 1)");
                return;
            }

            SettlementDef51R s = Settlements51R.TownOf(def.Kind);
            LayoutFile47 layout = s == null ? null : ZaltaVel.Game.Layouts47.Layouts47Game.Get(s.Layout);
            // A null layout covers both an unknown town kind and a layout that is not loaded;
            // nothing is written, so the site stays at state 0.
            if (layout == null)
            {
                // Without the layout the town cannot grow.
                Plugin.Log.LogWarning("Town growth: layout " + (s == null ? null : s.Layout)
                    + " is not loaded; the town stays as Vikings Village built it.");
                return;
            }

            // TownTick51R reads the layout name and yaw back from the ZDO rather than from the
            // def, so they must be stored before the state becomes 1; a NaN yaw is stored as 0.
            SetKey51R(site, "vg_r51_layout", s.Layout);
            SetKey51R(site, "vg_r51_yaw",
                float.IsNaN(yaw) ? 0f : yaw);
            MarkLife56_2(site, s.Layout);
            SetKey51R(site, "vg_r51_town", 1);
            // Stored as whole milliseconds in a long and divided by 1000 in TownTick51R; for
            // example, 1234.5678 s is stored as 1234567.
            SetKey51R(site, "vg_r51_terrain_at",
                (long)(Time.realtimeSinceStartupAsDouble * 1000.0));
            SendTownTerrain51R(site, layout, builderUid);
        }

        /// <summary>
        /// The level ask: the terrain operations of the layout (and of a living site's wilderness)
        /// are sent to the builder's game, which levels and paints the ground.
        /// </summary>
        private static void SendTownTerrain51R(ZDO site, LayoutFile47 layout, long uid)
        {
            // The layout's own operations always go; the wilderness operations are appended only
            // when the site's "vg_l562_life" is 1, otherwise an empty list is added.
            List<TerrainOp51R> ops = VillageRealise51R.TerrainOps(layout).Concat(
                site.GetInt("vg_l562_life", 0) == 1 ? Village56.LifeGame56_2.TerrainOps(layout.Name) : new List<TerrainOp51R>()).ToList();
            Vector3 at = site.GetPosition();
            float yaw = site.GetFloat("vg_r51_yaw", 0f);

            // Wire order is the site id, the count, then eight values per operation; the builder's
            // side must read them in exactly this order, with y written after z.
            ZPackage pkg = new ZPackage();
            pkg.Write(site.m_uid);
            pkg.Write(ops.Count);
            foreach (TerrainOp51R t in ops)
            {
                // The operation's X, Level and Z are layout offsets, turned by the site's yaw
                // around the site position.
                Vector3 p = Village51.VillageRuntime51R.World(at, yaw, t.X, t.Level, t.Z);
                pkg.Write(p.x);
                pkg.Write(p.z);
                pkg.Write(p.y);
                pkg.Write(t.Radius);
                pkg.Write(t.LevelOn);
                pkg.Write(t.SmoothRadius);
                // A null Paint goes out as the empty string, so every operation always writes all
                // eight values.
                pkg.Write(t.Paint ?? "");
                pkg.Write(t.PaintRadius);
            }

            // Cleared before sending, so an answer from an earlier send cannot let the levelling
            // wait end early.
            TerrainAnswered51R[site.m_uid] = false;
            VgNet.ToPeer(uid, "VG_R51TownTerrain", pkg);
            Plugin.Log.LogInfo(string.Format(
                "Town growth at ({0:0},{1:0}): {2} terrain operations sent to the builder.",
                at.x, at.z, ops.Count));
        }

        private static void OnTownTerrainDone51R(long sender, ZPackage pkg)
        {
            // Both values are read before any check, in the order the package was written.
            ZDOID id = pkg.ReadZDOID();
            int done = pkg.ReadInt();
            VgServer.OnlinePlayer op; ZDO z; PlayerRecord rec;
            // The answer is ignored unless the sender passes both the readiness check and the
            // report limit.
            if (!Ready(sender, out op, out rec) || !AllowReport(sender, "town-terrain")) return;
            z = ZDOMan.instance?.GetZDO(id);
            // The answer counts only for a site marker claimed by the sender that is still waiting
            // at state 1; late answers and answers for other players' sites are dropped.
            if (z == null || z.GetPrefab() != SiteHash51R || z.GetLong("vg_site_claim", 0L) != op.Uid) return;
            if (z.GetInt("vg_r51_town", 0) != 1) return;

            // Keyed by the ZDOID, the same key SendTownTerrain51R cleared under site.m_uid.
            TerrainAnswered51R[id] = true;
            Plugin.Log.LogInfo(string.Format("Town growth: {0}'s game levelled the ground ({1} operations).",
                op.Name, done));
        }

        /// <summary>
        /// The growth of one town, one pass: the levelling waited out, the kit built part by part, then
        /// the house plots a few at a time.
        /// </summary>
        private static void TownTick51R(ZDO site, double now)
        {
            int state = site.GetInt("vg_r51_town", 0);
            // A finished town only gets its life tick; no layout lookup happens.
            if (state == 3)
            {
                TownLife55_4Tick(site);
                return;
            }
            if (state == 0) return;

            LayoutFile47 layout = ZaltaVel.Game.Layouts47.Layouts47Game.Get(site.GetString("vg_r51_layout", ""));
            // If the stored layout is not loaded, the pass does nothing and the state is kept for
            // a later pass.
            if (layout == null) return;

            // Wait out the levelling: the game's answer, or the give-way.
            if (state == 1)
            {
                bool answered;
                // With no entry in the dictionary, answered stays false, so only the give-way can
                // end the wait.
                TerrainAnswered51R.TryGetValue(site.m_uid, out answered);
                double at = site.GetLong("vg_r51_terrain_at", 0L) / 1000.0;
                // For example, a stored 5000 s with now at 30 s after a restart sets at to 30, so
                // the wait starts over from now.
                if (at > now + 1.0) at = now; // a clock that has gone backwards
                // When TownStep keeps the state, the pass ends here; when it moves on, the same
                // pass goes straight on to building.
                int next = Settlements51R.TownStep(state, at, now, answered);
                if (next == state) return;
                SetKey51R(site, "vg_r51_town", next);
                state = next;
            }

            Vector3 o = site.GetPosition();
            float yaw = site.GetFloat("vg_r51_yaw", 0f);

            DecideTown55_1(site, layout);

            int parts = site.GetInt("vg_r51_parts", 0);
            // Kit pieces all come before any house plot, because this branch returns after every
            // batch.
            if (parts < layout.Pieces.Count)
            {
                // With 45 pieces, parts at 40 and a batch of 8, to is 45, so the last five pieces
                // are handled in this pass.
                int to = Math.Min(layout.Pieces.Count, parts + PiecesPerTick56_2);
                for (int i = parts; i < to; i++)
                {
                    LayoutPiece47 p = layout.Pieces[i];
                    // Skipped pieces still count towards the saved index, so they are not looked
                    // at again.
                    if (Village51.TownScenery53Game.SkipOnServer(site, layout.Name, p.Prefab, true)) continue;
                    Vector3 at = Village51.VillageRuntime51R.World(o, yaw, p.Pos[0], p.Pos[1], p.Pos[2]);
                    // The site's yaw is applied after the piece's own rotation, turning the whole
                    // kit as one.
                    Village51.VillageRuntime51R.CreatePiece(p.Prefab, true,
                        at, Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(p.Rot[0], p.Rot[1], p.Rot[2]));
                }
                // The index is kept on the ZDO, so growth carries on from the same piece after a
                // restart.
                SetKey51R(site, "vg_r51_parts", to);
                return;
            }

            // The house list is rebuilt on every pass, so the saved plot index depends on it
            // coming out in the same order each time.
            List<BpHouse51R> houses = VillageRealise51R.Houses(layout, null);
            int first, last;
            // Plots go two at a time as the range from first up to, but not including, last; when
            // NextPlots returns false, the pass falls through and marks the town done.
            if (Settlements51R.NextPlots(site.GetInt("vg_r51_plots", 0), houses.Count, 2, out first, out last))
            {
                // The biome of the spot itself; the layout's own biome where the world can't tell.
                VillageBiome51? found = BiomeOf51R(o);
                SettlementDef51R known = found.HasValue ? null : Settlements51R.ByLayout(layout.Name);
                // Falls back from the world's biome, to the biome of the settlement that owns the
                // layout, and finally to Meadows.
                VillageBiome51 biome = found.HasValue ? found.Value : known == null ? VillageBiome51.Meadows : known.Biome;
                // The seed comes from the position, so every pass realises the same houses for the
                // same spot.
                int seed = Settlements51R.SeedAt(o.x, o.z);
                for (int i = first; i < last; i++)
                    RealisePlot51R(site, houses[i], biome, seed, o, yaw, layout.Name);
                SetKey51R(site, "vg_r51_plots", last);
                return;
            }

            // State 3 is written only once every kit piece and every plot has been handled.
            SetKey51R(site, "vg_r51_town", 3);
            Plugin.Log.LogInfo(string.Format("Town growth at ({0:0},{1:0}) done: {2} kit parts, {3} house plots ({4} whole buildings, {5} empty yards).",
                o.x, o.z, layout.Pieces.Count, houses.Count, site.GetInt("vg_r51_designs", 0), site.GetInt("vg_r51_fallbacks", 0)));
        }

        private static VillageBiome51? BiomeOf51R(Vector3 at)
        {
            try
            {
                // Biomes outside these six, a missing world generator and any exception all give
                // null, which leaves the choice to the callers' fallbacks.
                switch (WorldGenerator.instance == null ? (Heightmap.Biome?)null : WorldGenerator.instance.GetBiome(at))
                {
                    case Heightmap.Biome.Meadows:         return VillageBiome51.Meadows;
                    case Heightmap.Biome.BlackForest:     return VillageBiome51.BlackForest;
                    case Heightmap.Biome.Plains:          return VillageBiome51.Plains;
                    case Heightmap.Biome.Swamp:           return VillageBiome51.Swamp;
                    case Heightmap.Biome.Mountain:        return VillageBiome51.Mountain;
                    case Heightmap.Biome.Mistlands:       return VillageBiome51.Mistlands;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The width of a settlement's layout, worked out once per layout.
        /// </summary>
        private static float AcrossOf51R(SettlementDef51R d)
        {
            float a;
            // The first result is stored under the layout name and reused for every later row.
            if (!Across51R.TryGetValue(d.Layout, out a))
                Across51R[d.Layout] = a = VillagePlots53_1.AcrossOf(
                    ZaltaVel.Game.Layouts47.Layouts47Game.Get(d.Layout));
            return a;
        }

        /// <summary>
        /// Every planned village the world check can see: towns by their site marker, the others by
        /// their totem or heart, each with the counts its ZDO holds.
        /// </summary>
        internal static List<VillageRow51R> Gather51RVillages(IList<WorldPlace44> places)
        {
            List<VillageRow51R> rows = new List<VillageRow51R>();
            foreach (WorldPlace44 w in places)
            {
                try
                {
                    SettlementDef51R d;
                    ZDO zdo = null;
                    Vector3 at = new Vector3(w.X, 0f, w.Z);
                    // Towns are found through their site definition and site marker; every other
                    // settlement is found through its own definition.
                    if (ZaltaVel.Logic.WorldCheck44.IsTown(w.Kind))
                    {
                        VillageSiteDef v = VillageSites41.ByLocation(w.Location);
                        if (v == null) continue;
                        d = Settlements51R.TownOf(v.Kind);
                        // Searches within 12 m of the place; a marker still at state 0 counts as
                        // no ZDO, so its row shows zero counts.
                        zdo = ScanNear4(at, 12f, SiteHash51R).FirstOrDefault();
                        if (zdo != null && zdo.GetInt("vg_r51_town", 0) == 0) zdo = null;
                    }
                    else
                    {
                        d = Settlements51R.ByLocation(w.Location);
                        if (d == null) continue;
                        // Hamlets are found by their totem; other villages are found by their
                        // heart.
                        zdo = ScanNear4(at, 12f, d.Kind == VillageKind51.Hamlet
                            ? TotemHash51R : HeartHash51R).FirstOrDefault();
                    }
                    if (d == null) continue;
                    LayoutFile47 layout = ZaltaVel.Game.Layouts47.Layouts47Game.Get(d.Layout);
                    string kind = (d.Town ? (d.Kind == VillageKind51.MarketTown ? "Market town" : "Vikings Village town")
                        : d.Kind.ToString()) + " (" + d.Size.ToString().ToLowerInvariant() + ")";
                    rows.Add(VillageCheck51R.Row(kind, w.Location, w.X, w.Z, layout, AcrossOf51R(d), zdo != null,
                        zdo == null ? 0 : zdo.GetInt("vg_r51_plots", 0),
                        zdo == null ? 0 : zdo.GetInt("vg_r51_designs", 0),
                        zdo == null ? 0 : zdo.GetInt("vg_r51_fallbacks", 0)));
                }
                catch (Exception e) { Plugin.Log.LogDebug("World check village row " + w.Location + ": " + e.Message); }
            }
            return rows;
        }

        // Growth keys are written by the owner only.
        private static void SetKey51R(ZDO z, string key, int v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }
        private static void SetKey51R(ZDO z, string key, long v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }
        private static void SetKey51R(ZDO z, string key, float v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }
        private static void SetKey51R(ZDO z, string key, bool v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }
        private static void SetKey51R(ZDO z, string key, string v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }
        private static void SetKey51R(ZDO z, string key, Vector3 v) { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); z.Set(key, v); }

        // ---- Village people by beds.
        //
        // The settlers of a village are counted from the beds of its realised houses; those already
        // living around it count towards the target, and the rest come once, one per bed.

        private static void SettleBeds52_2(ZDO anchor, SettlementDef51R def, LayoutFile47 layout,
            Vector3 locPos, Vector3 origin, float oyaw, string location)
        {
            try
            {
                // Only non-town villages that are not hamlets get settlers, and "vg_p52_2_settled"
                // makes it happen once per anchor.
                if (anchor == null || def == null || layout == null || def.Town || def.Kind == VillageKind51.Hamlet
                    || anchor.GetBool("vg_p52_2_settled", false)) return;

                int seed = Settlements51R.SeedAt(locPos.x, locPos.z);
                IBlueprintSource51R designs = Village51.VillageRuntime51R.Designs();
                // The same buildings the village raised, re-made from name and seed.
                List<HouseBuild51R> buildings = VillageRealise51R.Houses(layout, null)
                    .Select(h => VillageRealise51R.Realise(h, def.Biome, designs, seed, null)).ToList();
                List<SettlerSpot52_2> beds = SettlerBeds52_2.Spots(layout, buildings);
                int total = beds.Count;
                int target = SettlerBeds52_2.Target(def.Kind, total, Village51.Config52_2.Caps());
                // Counts within the layout's radius, but never within less than 20 m.
                int living = CountSettlers52_2(anchor.GetPosition(), Math.Max(20f, layout.Radius));
                List<SettlerSpot52_2> n = SpreadSpots72(SettlerBeds52_2.ToPlace(beds, target, living),
                    layout, origin, oyaw, Math.Max(20f, layout.Radius));

                string skin = def.Settler;
                // An empty or unknown settler prefab falls back to the first entry of
                // Places43b.SettlerPrefabs.
                if (string.IsNullOrEmpty(skin) || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(skin) == null)
                    skin = Places43b.SettlerPrefabs[0];
                int came = 0;
                foreach (SettlerSpot52_2 s in n)
                {
                    Vector3 p = Village51.VillageRuntime51R.World(origin, oyaw, s.X, s.Y, s.Z);
                    Vector3 home = Village51.VillageRuntime51R.World(origin, oyaw, s.HomeX, s.HomeY, s.HomeZ);
                    // The spot is lifted to ground height if it lies below it; a failing height
                    // lookup is ignored. It is then raised a further 0.5.
                    try { if (WorldGenerator.instance != null) p.y = Mathf.Max(p.y, WorldGenerator.instance.GetHeight(p.x, p.z)); } catch { }
                    p.y += 0.5f;
                    // The first failed spawn stops the loop, yet the village is still marked
                    // settled below, so the rest never come later.
                    if (CreateSettler52_2(skin, p, Quaternion.Euler(0f, KitMath.NormYaw(s.Yaw + oyaw), 0f), home) == null) break;
                    came++;
                }
                SetKey51R(anchor, "vg_p52_2_beds", total);
                SetKey51R(anchor, "vg_p52_2_target", target);
                SetKey51R(anchor, "vg_p52_2_settled", true);
                Plugin.Log.LogInfo(string.Format("Village {0} at ({1:0},{2:0}): {3} beds, {4} settlers living there, {5} more came (one per bed, at most {6}).",
                    location, locPos.x, locPos.z, total, living, came, target));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_settlers\tlocation={1}\tat={2:0},{3:0}\tbeds={4}\ttarget={5}\tliving={6}\tcame={7}",
                    DateTime.UtcNow, location, locPos.x, locPos.z, total, target, living, came));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village settlers by beds at " + location + ": " + e.Message); }
        }

        /// <summary>The living settlers within a radius of a point.</summary>
        private static int CountSettlers52_2(Vector3 at, float radius)
        {
            // The hashes are worked out once and then reused.
            if (_settlerHashes52_2 == null)
                _settlerHashes52_2 = Places43b.SettlerPrefabs.Select(s => s.GetStableHashCode()).ToArray();
            int n = 0;
            foreach (int hash in _settlerHashes52_2)
                foreach (ZDO z in ScanNear4(at, radius, hash))
                    if (z.GetFloat(ZDOVars.s_health, 1f) > 0f
                        && Camps43b.Flat(at.x, at.z, z.GetPosition().x, z.GetPosition().z) <= radius) n++;
            return n;
        }

        private static ZDO CreateSettler52_2(string prefabName, Vector3 pos, Quaternion rot, Vector3 home)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || ZDOMan.instance == null)
            {
                Plugin.Log.LogWarning("Village settlers: prefab not found: " + prefabName);
                return null;
            }
            int hash = prefabName.GetStableHashCode();
            ZNetView view = prefab.GetComponent<ZNetView>();
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, hash);
            // The ZDO takes its persistence, type and distance flags from the prefab's ZNetView;
            // with no view, it is persistent and of the default type.
            z.Persistent = view == null || view.m_persistent;
            z.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            z.Distant = view != null && view.m_distant;
            z.SetPrefab(hash);
            z.SetRotation(rot);
            z.Set("vs_state", 0);
            z.Set("vs_homepos", home); // the village position
            z.SetOwner(0L);
            return z;
        }

        // ---- Upgrades.

        internal static void RegisterRpcs53_2(ZRoutedRpc rpc)
        {
            // Nothing is hooked or registered while the settlements module is inactive.
            if (!ZaltaVel.Settlements.SettlementsModule43.Active) return;
            HookHistory53_5();
            VgNet.Server(rpc, "VG_P532UpgradeDeliver", OnUpgradeDeliver53_2);
            VgNet.Client(rpc, "VG_P532UpgradeJob", ZaltaVel.Game.Village51.UpgradeClient53_2.OnJob);
            VgNet.Client(rpc, "VG_P532UpgradeResult", ZaltaVel.Game.Village51.UpgradeClient53_2.OnResult);
        }

        internal static void Reset53_2()
        {
            Sites53_2.Clear();
            NotSites53_2.Clear();
            // A zero time lets the next TickHouses53_2 run at once.
            _next53_2 = 0;
            Reset55_2();
            Reset58Repair();
        }

        internal static void TickHouses53_2()
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || _online.Count == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;

            // The house work runs at most once a second.
            if (now < _next53_2) return;
            _next53_2 = now + 1.0;

            HouseSettings53_2 settings = Village51.Config53_2.Settings();
            if (!settings.Repair && !settings.Ruins && !settings.Upgrades) return;

            // The flat positions of all online players are gathered once and passed to every site
            // tick.
            List<float[]> positions = new List<float[]>();
            foreach (OnlinePlayer p in _online)
                if (p.Zdo != null) positions.Add(new float[] { p.Zdo.GetPosition().x, p.Zdo.GetPosition().z });

            // An anchor near several players is still ticked only once per pass.
            HashSet<ZDOID> done = new HashSet<ZDOID>();
            foreach (OnlinePlayer p in _online.ToList())
            {
                if (p.Zdo == null) continue;
                Vector3 at = p.Zdo.GetPosition();
                // Village hearts and town site markers within 300 m of each player are ticked;
                // town hearts are redirected in SiteOf53_2.
                foreach (ZDO anchor in ScanNear4(at, 300f, HeartHash51R))
                    if (done.Add(anchor.m_uid)) TickSite53_2(anchor, false, now, settings, positions);
                foreach (ZDO anchor in ScanNear4(at, 300f, SiteHash51R))
                    if (done.Add(anchor.m_uid)) TickSite53_2(anchor, true, now, settings, positions);
            }
        }

        // ---- One settlement.

        private static Site53_2 SiteOf53_2(ZDO anchor, bool town)
        {
            // Anchors already found not to be sites are answered at once without recomputing.
            if (anchor == null || !anchor.IsValid() || NotSites53_2.Contains(anchor.m_uid)) return null;
            // A village heart that belongs to a town is the town's site.
            if (!town && IsTownHeart55_4(anchor))
            {
                ZDO m = TownMarkerOf55_4(anchor);
                return m == null ? null : SiteOf53_2(m, true);
            }
            // A cached site is returned before the finished check, so it stays a site once found.
            if (Sites53_2.TryGetValue(anchor.m_uid, out Site53_2 known)) return known;

            // Only a finished town or a finished village is a site.
            if (town ? anchor.GetInt("vg_r51_town", 0) != 3 : !anchor.GetBool("vg_r51_done", false)) return null;

            Site53_2 s = new Site53_2 { Anchor = anchor, Town = town };
            if (town)
            {
                s.Layout = anchor.GetString("vg_r51_layout", "");
                s.File = ZaltaVel.Game.Layouts47.Layouts47Game.Get(s.Layout);
                Vector3 at = anchor.GetPosition();
                s.Frame = new Houses53_2.Frame { X = at.x, Y = at.y, Z = at.z, Yaw = anchor.GetFloat("vg_r51_yaw", 0f) };
                VillageBiome51? found = BiomeOf51R(at);
                SettlementDef51R def = found.HasValue ? null : Settlements51R.ByLayout(s.Layout);
                // Uses the same biome fallback as TownTick51R, so the houses are judged against
                // the biome they were built with.
                s.Biome = found.HasValue ? found.Value : def == null ? VillageBiome51.Meadows : def.Biome;
                s.Seed = Settlements51R.SeedAt(at.x, at.z);
                s.Id = Houses53_2.SiteId(s.Layout, at.x, at.z);
            }
            else
            {
                Vector3 locPos;
                LayoutFile47 file;
                string loc = PlannedLocationOf51R(anchor, out locPos, out file);
                LayoutMarker47 m = Settlements51R.Anchor(file);
                SettlementDef51R d = Settlements51R.ByLocation(loc);
                // A village whose planned location, layout, anchor marker or definition is
                // missing, or whose marker is not a heart, is rejected for good.
                if (loc == null || file == null || m == null || d == null || m.Type != "heart")
                {
                    NotSites53_2.Add(anchor.m_uid);
                    return null;
                }
                Vector3 a = anchor.GetPosition();
                // Works back from where the heart stands and faces to the layout's origin and yaw,
                // using the marker's place in the layout.
                VillageRealise51R.FrameFromAnchor(m.Pos[0], m.Pos[2], m.Rot[1], a.x, a.z, anchor.GetRotation().eulerAngles.y,
                    out float ox, out float oz, out float oyaw);
                s.Layout = file.Name;
                s.File = file;
                // The origin's height is the heart's height minus the marker's height in the
                // layout.
                s.Frame = new Houses53_2.Frame { X = ox, Y = a.y - m.Pos[1], Z = oz, Yaw = oyaw };
                s.Biome = d.Biome;
                s.Seed = Settlements51R.SeedAt(locPos.x, locPos.z);
                s.Id = Houses53_2.SiteId(d.Layout, locPos.x, locPos.z);
            }
            // A town whose layout is not loaded is rejected until Reset53_2 clears the list.
            if (s.File == null) { NotSites53_2.Add(anchor.m_uid); return null; }
            Sites53_2[anchor.m_uid] = s;
            return s;
        }

        /// <summary>
        /// The prefab name to place, hardened through the layout builder when asked; null when the
        /// scene does not know it.
        /// </summary>
        private static string Resolve53_2(string prefab, bool hardened)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return null;
            string r = hardened ? LayoutBuilder.ResolveName(prefab) : prefab;
            // Returns null when hardening gives no name or the scene has no such prefab.
            return r != null && ZNetScene.instance.GetPrefab(r) != null ? r : null;
        }

        private static SiteRecord53_2 Load53_2(ZDO anchor)
        {
            // Reads from the state anchor that Save53_2 also writes to, so a town's heart and
            // marker share one record.
            return SiteRecord53_2.Unpack(StateAnchor55_4(anchor).GetString("vg_p532_houses", ""));
        }

        private static void Save53_2(ZDO anchor, SiteRecord53_2 rec)
        {
            anchor = StateAnchor55_4(anchor);
            if (!anchor.IsOwner()) anchor.SetOwner(ZDOMan.GetSessionID());
            anchor.Set("vg_p532_houses", rec.Pack());
        }

        /// <summary>
        /// The plan key of a record: the part of the packed record after its last '|'.
        /// </summary>
        private static string PlanKey53_2(SiteRecord53_2 rec)
        {
            string full = rec.Pack();
            int i = full.LastIndexOf('|');
            // For example, a packed "a|b|c" gives "c"; with no '|', the whole packed string is the
            // key.
            return i < 0 ? full : full.Substring(i + 1);
        }
    }
}
