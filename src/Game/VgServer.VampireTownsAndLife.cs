/*
 * Ties town site markers to a separate heart object and gives towns and villages their running
 * life on the server. On a town tick, a marker without a heart gets one: the heart is created at
 * the marker, linked both ways, given its built chain workshops, and filled with settlers up to a
 * bed-based target. While a heart exists, later ticks only copy the marker's place state onto it.
 * Other helpers build frames, workshop chain sites, tribute chests and item drops from the
 * marker's layout, yaw and position. A once-per-second pass near online players builds life pieces
 * in batches and refills pens, and a ZDO-destroyed hook passes raid loot events to Carry57.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Logic.Village56;
using ZaltaVel.Logic.Village57;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Returns the heart only when the marker is a valid site-prefab ZDO and its HeartLink55_4
        /// points to a valid ZDO of the heart prefab. A link whose target is gone or has another
        /// prefab gives null, the same as no link at all.
        /// </summary>
        internal static ZDO TownHeartOf55_4(ZDO marker)
        {
            if ((object)marker == null || !marker.IsValid() || marker.GetPrefab() != SiteHash51R || (object)ZDOMan.instance == null) return null;
            ZDOID link = marker.GetZDOID(HeartLink55_4);
            if (link.IsNone()) return null;
            ZDO heart = ZDOMan.instance.GetZDO(link);
            if ((object)heart == null || !heart.IsValid() || heart.GetPrefab() != HeartHash51R) return null;
            return heart;
        }

        /// <summary>
        /// State is kept on the site marker, so a heart is redirected to its marker. If the marker
        /// cannot be found, the heart itself is used. Any ZDO that is not a heart is returned
        /// unchanged.
        /// </summary>
        internal static ZDO StateAnchor55_4(ZDO z)
        {
            if (!IsTownHeart55_4(z)) return z;
            return TownMarkerOf55_4(z) ?? z;
        }

        /// <summary>
        /// Acts only on site markers whose vg_r51_town value is 3. Any exception is logged as a
        /// warning and does not escape the tick.
        /// </summary>
        internal static void TownLife55_4Tick(ZDO site)
        {
            try
            {
                if ((object)site == null || !site.IsValid() || site.GetInt("vg_r51_town", 0) != 3) return;
                ZDO heart = TownHeartOf55_4(site);
                if ((object)heart != null)
                {
                    // The marker's state is the source. The heart's copy is written only when the
                    // two differ, so an unchanged state causes no write on the heart.
                    int state = site.GetInt("vg_s43_place_state", 0);
                    if (heart.GetInt("vg_s43_place_state", 0) != state)
                    {
                        Own43(heart);
                        heart.Set("vg_s43_place_state", state);
                    }
                    return;
                }
                // A link that is set but does not resolve, such as a heart that was deleted or has
                // the wrong prefab, stops here. No second heart is made while that link remains.
                if (!site.GetZDOID(HeartLink55_4).IsNone()) return;
                if (!Village55.Config55_4.Settings().Enabled || !ZaltaVel.Settlements.SettlementsModule43.Active) return;
                MakeTownHeart55_4(site);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Town life: " + e.Message); }
        }

        /// <summary>
        /// Every lookup is checked before the heart ZDO is created, so a missing layout, life def,
        /// prefab or ZDOMan leaves nothing half-made and lets a later tick try again.
        /// </summary>
        private static void MakeTownHeart55_4(ZDO site)
        {
            string layoutName = site.GetString("vg_r51_layout", "");
            LayoutFile47 layout = Layouts47.Layouts47Game.Get(layoutName);
            Vector3 origin = site.GetPosition();
            SettlementDef51R def = TownLife55_4.LifeDef(layoutName, BiomeOf51R(origin));
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VS_VillageHeart") : null;
            if (layout == null || def == null || prefab == null || (object)ZDOMan.instance == null) return;
            float yaw = site.GetFloat("vg_r51_yaw", 0f);
            int hash = "VS_VillageHeart".GetStableHashCode();
            ZNetView view = prefab.GetComponent<ZNetView>();
            Vector3 at = new Vector3(origin.x, origin.y, origin.z);
            ZDO heart = ZDOMan.instance.CreateNewZDO(at, hash);
            // With no ZNetView on the prefab, the heart defaults to persistent, the Default object
            // type and not distant.
            heart.Persistent = view == null || view.m_persistent;
            heart.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            heart.Distant = view != null && view.m_distant;
            heart.SetPrefab(hash);
            heart.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            Own43(heart);
            // The link is made in both directions. The marker's HeartLink55_4 is what makes
            // TownLife55_4Tick mirror state instead of calling this method again.
            heart.Set(SiteLink55_4, site.m_uid);
            heart.Set("vg_r51_done", true);
            heart.Set("vg_s43_stone_state", 2);
            heart.Set("vg_s43_stone_reason", "VikingsVillageTown");
            heart.Set("vg_s43_place_state", site.GetInt("vg_s43_place_state", 0));
            Own43(site);
            site.Set(HeartLink55_4, heart.m_uid);
            IBlueprintSource51R designs = Village51.VillageRuntime51R.Designs();
            // The seed comes from the marker's x and z and is shared by every house realised
            // below.
            int seed = Settlements51R.SeedAt(origin.x, origin.z);
            List<BpHouse51R> houses = VillageRealise51R.Houses(layout, null);
            // Select keeps the order of houses, so builds[i] belongs to houses[i], which the loop
            // below relies on.
            List<HouseBuild51R> builds = houses.Select(h => VillageRealise51R.Realise(h, def.Biome, designs, seed, null)).ToList();
            Dictionary<string, string> sources = new Dictionary<string, string>(StringComparer.Ordinal);
            // If two houses share a plot name, the later house's source replaces the earlier one
            // in the dictionary.
            for (int i = 0; i < houses.Count; i++) sources[houses[i].Plot] = builds[i].Source;
            List<KeyValuePair<string, string>> chains = TownLife55_4.BuiltChains(layout, sources, def.Biome, Village54.Config54_5.Settings);
            // vg_l545_built is written only when at least one chain workshop was found.
            if (chains.Count > 0) heart.Set("vg_l545_built", Workshops54_5.BuiltText(chains));
            Sites53_2.Remove(site.m_uid);
            // The site name falls back to the layout name when vg_site_name is not set.
            string name = site.GetString("vg_site_name", layoutName);
            int settlers = SettleTown55_4(heart, def, layout, builds, origin, yaw, name);
            Plugin.Log.LogInfo(string.Format("Town life: {0} at ({1:0},{2:0}) has Blóðætt's village life: a heart at its site marker, {3} chain workshop(s), {4} settler(s) came.", name, origin.x, origin.z, chains.Count, settlers));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\ttown_life\ttown={1}\tlayout={2}\tat={3:0},{4:0}\tchains={5}\tsettlers={6}", DateTime.UtcNow, name, layoutName, origin.x, origin.z, chains.Count, settlers));
        }

        /// <summary>
        /// Counts beds in the realised houses, asks TownLife55_4 for a settler target, and counts
        /// settlers already living within the town radius. It then places new settlers on
        /// spread-out bed spots and returns how many were actually created.
        /// </summary>
        private static int SettleTown55_4(ZDO heart, SettlementDef51R def, LayoutFile47 layout, List<HouseBuild51R> builds, Vector3 origin, float oyaw, string name)
        {
            List<SettlerSpot52_2> spots = SettlerBeds52_2.Spots(layout, builds);
            int beds = spots.Count;
            int target = TownLife55_4.SettlerTarget(def.Kind, beds, Village55.Config55_4.Settings());
            // The search radius has a floor of 20. A layout with radius 12 is searched out to 20,
            // and one with radius 35 out to 35.
            int living = CountSettlers52_2(origin, Math.Max(20f, layout.Radius));
            List<SettlerSpot52_2> toPlace = SpreadSpots72(SettlerBeds52_2.ToPlace(spots, target, living), layout, origin, oyaw, Math.Max(20f, layout.Radius));
            string settler = def.Settler;
            // A settler prefab that is empty or not registered in the scene is replaced by the
            // first entry of Places43b.SettlerPrefabs.
            if (string.IsNullOrEmpty(settler) || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(settler) == null)
                settler = Places43b.SettlerPrefabs[0];
            int came = 0;
            foreach (SettlerSpot52_2 spot in toPlace)
            {
                Vector3 pos = Village51.VillageRuntime51R.World(origin, oyaw, spot.X, spot.Y, spot.Z);
                Vector3 home = Village51.VillageRuntime51R.World(origin, oyaw, spot.HomeX, spot.HomeY, spot.HomeZ);
                try
                {
                    // Terrain height can only raise the spot, never lower it. If the height lookup
                    // throws, the layout height is kept.
                    if ((object)WorldGenerator.instance != null) pos.y = Mathf.Max(pos.y, WorldGenerator.instance.GetHeight(pos.x, pos.z));
                }
                catch { }
                pos.y += 0.5f;
                // The first failed creation ends the loop, so came counts only settlers that were
                // created in order before it.
                if ((object)CreateSettler52_2(settler, pos, Quaternion.Euler(0f, KitMath.NormYaw(spot.Yaw + oyaw), 0f), home) == null) break;
                came++;
            }
            // Beds, target and the settled flag are written even when no settler came.
            Own43(heart);
            heart.Set("vg_p52_2_beds", beds);
            heart.Set("vg_p52_2_target", target);
            heart.Set("vg_p52_2_settled", true);
            Plugin.Log.LogInfo(string.Format("Town life: {0}: {1} beds in the growth's houses, {2} of our settlers living there, {3} more came (one per bed, at most {4}).", name, beds, living, came, target));
            return came;
        }

        /// <summary>
        /// Passes the biome as a nullable value to TownLife55_4.LifeDef.
        /// </summary>
        private static SettlementDef51R TownLifeDef55_4(string layout, VillageBiome51 biome)
        {
            return TownLife55_4.LifeDef(layout, (VillageBiome51?)biome);
        }

        /// <summary>
        /// Reads the current Config55_4 settings on every call.
        /// </summary>
        private static int TownSettlerTarget55_4(VillageKind51 kind, int beds)
        {
            return TownLife55_4.SettlerTarget(kind, beds, Village55.Config55_4.Settings());
        }

        /// <summary>
        /// full comes from TownLife55_4.FullHouses, given whether the marker currently has a heart.
        /// </summary>
        private static bool TownHouses55_4(ZDO marker, string layout, out bool full)
        {
            bool town = (object)TownHeartOf55_4(marker) != null;
            full = TownLife55_4.FullHouses(town);
            return town;
        }

        /// <summary>
        /// Builds the frame for a heart from its marker. It returns null when the marker is
        /// missing, is not a town (vg_r51_town other than 3), or its layout or life def cannot be
        /// resolved.
        /// </summary>
        private static Frame53_3 TownFrame55_4(ZDO heart)
        {
            ZDO marker = TownMarkerOf55_4(heart);
            if ((object)marker == null || marker.GetInt("vg_r51_town", 0) != 3) return null;
            string layoutName = marker.GetString("vg_r51_layout", "");
            LayoutFile47 layout = Layouts47.Layouts47Game.Get(layoutName);
            Vector3 at = marker.GetPosition();
            SettlementDef51R def = TownLife55_4.LifeDef(layoutName, BiomeOf51R(at));
            if (layout == null || def == null) return null;
            // LocPos and Origin are both set to the marker position, and the yaw is the marker's
            // vg_r51_yaw.
            Frame53_3 frame = new Frame53_3
            {
                Def = def,
                Layout = layout,
                LocPos = at,
                Origin = at,
                Yaw = marker.GetFloat("vg_r51_yaw", 0f),
                Location = marker.GetString("vg_site_name", layoutName),
                Seed = Settlements51R.SeedAt(at.x, at.z)
            };
            // The frame's sites are those from Sites53_3, narrowed by TownLife55_4.TownAnnexSites
            // using the def's core radius.
            frame.Sites = TownLife55_4.TownAnnexSites(Sites53_3(frame), def.CoreRadius);
            return frame;
        }

        /// <summary>
        /// The configured value is returned as it is, unless the frame is a town with a def and a
        /// layout. Only then is the work area derived from the layout radius.
        /// </summary>
        private static float WorkArea55_4(Frame53_3 f, float configured)
        {
            if (f == null || f.Def == null || !f.Def.Town || f.Layout == null) return configured;
            return TownLife55_4.WorkArea(f.Layout.Radius, configured);
        }

        /// <summary>
        /// Returns false for anything that is not a heart, leaving that ZDO to the caller. For a
        /// heart it returns true, and marks the site Skip when no life def can be found.
        /// </summary>
        private static bool TownChainSite55_4(ZDO heart, Site54_5 s)
        {
            if (!IsTownHeart55_4(heart)) return false;
            ZDO marker = TownMarkerOf55_4(heart);
            // A missing marker gives a null layout name, then a null layout and a null def. That
            // path ends in Skip, so the marker is only read below when it exists.
            string layoutName = marker?.GetString("vg_r51_layout", "");
            LayoutFile47 layout = layoutName != null ? Layouts47.Layouts47Game.Get(layoutName) : null;
            Vector3 at = (object)marker != null ? marker.GetPosition() : Vector3.zero;
            SettlementDef51R def = layout != null ? TownLife55_4.LifeDef(layoutName, BiomeOf51R(at)) : null;
            if (def == null)
            {
                s.Skip = true;
                return true;
            }
            s.Def = def;
            s.Layout = layout;
            s.LocPos = at;
            s.Location = marker.GetString("vg_site_name", layoutName);
            s.Site = Houses53_2.SiteId(def.Layout, at.x, at.z);
            // Only chain plots are kept. Houses are grouped by plot name and the first of each
            // group is kept, so duplicate plot names do not make ToDictionary throw.
            s.Plots = VillageRealise51R.Houses(layout, null)
                .Where(h => Workshops54_5.IsChainPlot(h))
                .GroupBy(h => h.Plot)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            return true;
        }

        private static bool TributeApplies55_4(PlaceRef43 p)
        {
            if (p == null) return false;
            ZDO anchor;
            // A place counts as a town only when it is a VvTown whose anchor is known and
            // currently has a heart.
            bool town = p.Kind == PlaceKind43.VvTown && Anchors_b5.TryGetValue(p.Id, out anchor) && (object)TownHeartOf55_4(anchor) != null;
            return TownLife55_4.TributeApplies(p.Kind, town);
        }

        /// <summary>
        /// Returns false when the place is not a town with a heart or its layout has no tribute
        /// chest marker. Otherwise it reuses a keyed chest within 3 units of the marker's world
        /// position, or creates one there.
        /// </summary>
        private static bool TownChest55_4(PlaceRef43 p, string clan, out ZDO chest)
        {
            chest = null;
            ZDO anchor;
            if (p == null || p.Kind != PlaceKind43.VvTown || !Anchors_b5.TryGetValue(p.Id, out anchor) || (object)TownHeartOf55_4(anchor) == null) return false;
            LayoutMarker47 marker = TownLife55_4.TributeChest(Layouts47.Layouts47Game.Get(anchor.GetString("vg_r51_layout", "")));
            if (marker == null) return false;
            Vector3 origin = anchor.GetPosition();
            float yaw = anchor.GetFloat("vg_r51_yaw", 0f);
            Vector3 at = Village51.VillageRuntime51R.World(origin, yaw, marker.Pos[0], marker.Pos[1], marker.Pos[2]);
            foreach (ZDO z in ZdosNear_b5(at, 3f))
            {
                if (z.GetPrefab() == ChestPrefabHash54_4 && z.GetBool(ChestKeyHash54_4, false))
                {
                    chest = z;
                    return true;
                }
            }
            // The new chest's yaw is the town yaw plus the marker's second rotation value, or plus
            // 0 when Rot has fewer than two entries.
            chest = Create_b5("VG_LootChest58", at, Quaternion.Euler(0f, KitMath.NormYaw(yaw + (marker.Rot != null && marker.Rot.Length > 1 ? marker.Rot[1] : 0f)), 0f));
            // This still returns true with chest set to null when creation failed, so callers have
            // to check chest as well as the result.
            if ((object)chest == null) return true;
            chest.Set("vg_l544_chest", true);
            chest.Set("vg_s43_clan", clan ?? "");
            chest.Set("vg_l544_vials", 0);
            return true;
        }

        /// <summary>
        /// Returns how many items were placed. That is 0 for an empty name, a count of zero or
        /// less, a missing scene, an unknown prefab, or a prefab without an ItemDrop.
        /// </summary>
        internal static int DropItems55_6(string item, int count, Vector3 at)
        {
            if (string.IsNullOrEmpty(item) || count <= 0 || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(item) == null) return 0;
            int stackSize = 1;
            try
            {
                ItemDrop drop = ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Plugin.Log.LogWarning("Drop: " + item + " is not an item.");
                    return 0;
                }
                // The stack size is at least 1. If reading the shared item data throws, the size
                // falls back to 1.
                stackSize = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            }
            catch
            {
                stackSize = 1;
            }
            // Caravans55_6.Stacks splits count by stackSize, and each stack gets its own spot from
            // DropSpot based on its index and the total number of stacks.
            List<int> stacks = Caravans55_6.Stacks(count, stackSize);
            int dropped = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                Pt54 spot = Caravans55_6.DropSpot(at.x, at.z, i, stacks.Count);
                // The yaw steps by 47 degrees per stack and wraps at 360, so stack 8 gets 376 %
                // 360 = 16 degrees.
                ZDO stack = Create_b5(item, new Vector3(spot.X, at.y, spot.Z), Quaternion.Euler(0f, i * 47 % 360, 0f));
                // Placement stops at the first failed creation, so the result can be less than
                // count.
                if ((object)stack == null) break;
                stack.Set(ZDOVars.s_stack, stacks[i], false);
                dropped += stacks[i];
            }
            return dropped;
        }

        /// <summary>
        /// The number of vials to drop comes from Tribute55_6.DropCount. A null place or a count of
        /// zero or less ends here.
        /// </summary>
        internal static void OnTributeFreed55_6(PlaceRef43 p, bool hadTribute, int waiting, Vector3? chestAt)
        {
            try
            {
                int count = Tribute55_6.DropCount(hadTribute, waiting);
                if (p == null || count <= 0) return;
                Vector3 at;
                if (chestAt.HasValue)
                {
                    Vector3 chest = chestAt.Value;
                    // With a known chest, the spot comes from the chest's x and z together with
                    // the place's x and z, and sits half a unit above the chest.
                    Pt54 spot = Tribute55_6.DropSpot(chest.x, chest.z, p.X, p.Z);
                    at = new Vector3(spot.X, chest.y + 0.5f, spot.Z);
                }
                else
                {
                    LayoutMarker47 marker = LayoutRead47.First(Layouts47.Layouts47Game.Get("taken-town"), "chest", null);
                    // Without a chest position, the offset of the "chest" marker in the taken-town
                    // layout is added straight to the place's x and z without any rotation. If
                    // that marker is absent, the offset is (5, -2).
                    float x = p.X + (marker != null ? marker.Pos[0] : 5f);
                    float z = p.Z + (marker != null ? marker.Pos[2] : -2f);
                    at = new Vector3(x, GroundY_b5(p, x, z), z);
                }
                int dropped = DropItems55_6(Village54.Module54_4.Item, count, at);
                // A history entry and the log lines are written only when at least one vial was
                // dropped.
                if (dropped <= 0)
                {
                    Plugin.Log.LogWarning("Blood tribute: " + count.ToString() + " vials were not dropped (item " + Village54.Module54_4.Item + " unknown).");
                    return;
                }
                SettlementHistory53.Add(p.Id, -1L, "$vg_l534_hist_l556_tribute_dropped", new string[] { dropped.ToString(CultureInfo.InvariantCulture) });
                Plugin.Log.LogInfo(string.Format("Blood tribute: {0} uncollected vials dropped at the chest of the freed {1} at ({2:0},{3:0}).", dropped, p.Kind, p.X, p.Z));
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\ttribute_dropped\tkind={1}\tat={2:0},{3:0}\tcount={4}", DateTime.UtcNow, p.Kind, p.X, p.Z, dropped));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood tribute: the tribute was not dropped: " + e.Message); }
        }

        /// <summary>
        /// Clears the once-per-second throttle and every pen's due time, so the next TickLife56_2
        /// runs at once.
        /// </summary>
        internal static void Reset56_2()
        {
            _next56_2 = 0d;
            NextPen56_2.Clear();
        }

        internal static void MarkLife56_2(ZDO anchor, string placeLayout)
        {
            // The life flag is set only when life is enabled, the layout has a life layout, and
            // the flag is still 0. Any other value is left alone.
            if ((object)anchor == null || !VillageLife56_2.Settings.Enabled || Village56.LifeGame56_2.LifeOf(placeLayout) == null || anchor.GetInt("vg_l562_life", 0) != 0) return;
            SetKey51R(anchor, "vg_l562_life", 1);
        }

        internal static void TickLife56_2()
        {
            if (!ZaltaVel.Settlements.SettlementsModule43.Active || (object)ZDOMan.instance == null || ZNetScene.instance == null || _online.Count == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // Runs at most once per second of real time.
            if (now < _next56_2) return;
            _next56_2 = now + 1d;
            // seen makes each anchor run once per pass, even when it is near several players or is
            // found both through its heart and through its site marker.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            // The loop works on a copy of the online list.
            foreach (OnlinePlayer player in _online.ToList())
            {
                if ((object)player.Zdo == null) continue;
                Vector3 pos = player.Zdo.GetPosition();
                foreach (ZDO heart in ScanNear4(pos, 300f, HeartHash51R)) LifeSite56_2(heart, false, now, seen);
                foreach (ZDO site in ScanNear4(pos, 300f, SiteHash51R)) LifeSite56_2(site, true, now, seen);
            }
        }

        /// <summary>
        /// Returns the flat distance to the closest online player that has a ZDO, or float.MaxValue
        /// when there is none.
        /// </summary>
        private static float NearestPlayer56_2(Vector3 p)
        {
            float best = float.MaxValue;
            foreach (OnlinePlayer player in _online)
            {
                if ((object)player.Zdo != null)
                    best = Math.Min(best, Camps43b.Flat(p.x, p.z, player.Zdo.GetPosition().x, player.Zdo.GetPosition().z));
            }
            return best;
        }

        /// <summary>
        /// Resolves the site from a heart or a marker, then builds its life pieces in batches. Once
        /// every piece is built, it refills animal pens on a timer that depends on player distance.
        /// </summary>
        private static void LifeSite56_2(ZDO z, bool town, double now, HashSet<ZDOID> seen)
        {
            try
            {
                Site53_2 site = SiteOf53_2(z, town);
                // The anchor is added to seen before any other check, so a second hit on the same
                // anchor in this pass returns at once.
                if (site == null || (object)site.Anchor == null || !seen.Add(site.Anchor.m_uid)) return;
                ZDO anchor = site.Anchor;
                if (anchor.GetInt("vg_l562_life", 0) != 1) return;
                // Non-town places whose state is TakenOver get no life.
                if (!site.Town && Takeover43b.StateOf(anchor.GetInt("vg_s43_place_state", 0)) == PlaceState43.TakenOver) return;
                LayoutFile47 life = Village56.LifeGame56_2.LifeOf(site.Layout);
                if (life == null) return;
                LifeSettings56_2 settings = VillageLife56_2.Settings;
                Vector3 origin = new Vector3(site.Frame.X, site.Frame.Y, site.Frame.Z);
                float yaw = site.Frame.Yaw;
                int built = anchor.GetInt("vg_l562_built", 0);
                bool scenery = SceneryAt55_1(anchor, site.Layout);
                List<LayoutPiece47> pieces = VillageLife56_2.ServerPieces(life, settings, scenery, name => Village51.TownScenery53Game.Networked(name, true));
                // Progress is stored on the anchor in vg_l562_built. For example, 25 pieces at 10
                // per tick are built as 0–10, 10–20 and 20–25 over three passes.
                if (built < pieces.Count)
                {
                    int end = Math.Min(pieces.Count, built + PiecesPerTick56_2);
                    for (int i = built; i < end; i++)
                    {
                        LayoutPiece47 piece = pieces[i];
                        CreateLifePiece58(anchor, life, piece, Village51.VillageRuntime51R.World(origin, yaw, piece.Pos[0], piece.Pos[1], piece.Pos[2]), Village56.LifeGame56_2.Rot(piece, yaw));
                    }
                    SetKey51R(anchor, "vg_l562_built", end);
                    // The completion line is logged only on the pass that builds the last piece.
                    if (end >= pieces.Count)
                        Plugin.Log.LogInfo(string.Format("Village life {0} at ({1:0},{2:0}): {3} pieces made by the server{4}.", site.Layout, origin.x, origin.z, pieces.Count, scenery ? " (a scenery place: each game builds the rest)" : ""));
                    return;
                }
                if (!settings.Animals) return;
                float every = VillageLife56_2.TickSeconds(NearestPlayer56_2(origin), settings);
                // An interval of zero or less means no pen refill at this distance.
                if (every <= 0f) return;
                double due;
                if (NextPen56_2.TryGetValue(anchor.m_uid, out due) && now < due) return;
                // The next due time is set before the pens are processed, so a pass that throws
                // still waits a full interval.
                NextPen56_2[anchor.m_uid] = now + every;
                Stopwatch watch = Stopwatch.StartNew();
                int brought = 0;
                foreach (LifePen56_2 pen in VillageLife56_2.Pens(life, settings))
                {
                    int animalHash = pen.Animal.GetStableHashCode();
                    Vector3 penAt = Village51.VillageRuntime51R.World(origin, yaw, pen.X, pen.Level, pen.Z);
                    int alive = 0;
                    foreach (ZDO animal in ScanNear4(penAt, 40f, animalHash))
                    {
                        // Only animals tagged with this pen's part and with health above zero
                        // count as alive.
                        if (animal.GetString(PenKeyHash56_2, "") == pen.Part && animal.GetFloat(ZDOVars.s_health, 1f) > 0f) alive++;
                    }
                    // At most one animal per pen is brought in per pass, whatever positive value
                    // PenStep returns.
                    if (VillageLife56_2.PenStep(alive, pen.Count, NearestPlayer56_2(penAt)) <= 0) continue;
                    PieceVec spot = VillageLife56_2.AnimalSpot(pen, alive);
                    Vector3 at = Village51.VillageRuntime51R.World(origin, yaw, spot.X, spot.Y + 0.3f, spot.Z);
                    // Each new animal's yaw turns by 90 degrees per animal already alive in the
                    // pen.
                    ZDO animalZdo = Create_b5(pen.Animal, at, Quaternion.Euler(0f, yaw + 90f * alive, 0f));
                    if ((object)animalZdo != null)
                    {
                        animalZdo.Set(PenKeyHash56_2, pen.Part);
                        brought++;
                    }
                }
                LastPenMs56_2 = watch.Elapsed.TotalMilliseconds;
                if (brought > 0)
                    Plugin.Log.LogDebug(string.Format("Village life {0}: {1} pen animal(s) brought in ({2:0.00} ms).", site.Layout, brought, LastPenMs56_2));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village life: " + e.Message); }
        }

        internal static void RegisterRpcs57(ZRoutedRpc rpc)
        {
            // Registers the server's handler for loot takes and the client's handler for loot
            // gives.
            VgNet.Server(rpc, "VG_L57LootTake", (Action<long, ZPackage>)OnLootTake57);
            VgNet.Client(rpc, "VG_L57LootGive", (Action<long, ZPackage>)Village57.CarryClient57.OnGive);
        }

        /// <summary>
        /// Clears Carry57 and forgets the hooked ZDOMan, so the next Hook57 subscribes again.
        /// </summary>
        internal static void Reset57() { Carry57.Reset(); _hookedMan57 = null; }
        internal static void Hook57()
        {
            // The hook is added once per ZDOMan instance. A new instance is hooked again because
            // the reference comparison fails.
            if ((object)ZDOMan.instance == null || (object)_hookedMan57 == (object)ZDOMan.instance) return;
            ZDOMan.instance.m_onZDODestroyed += (Action<ZDO>)OnZdoDestroyed57;
            _hookedMan57 = ZDOMan.instance;
        }
        /// <summary>
        /// A destroyed sabbat is reported to Carry57 as a death. A destroyed chest is reported as
        /// broken only when it carries the chest key. Both reports use the ZDO's id and position.
        /// </summary>
        private static void OnZdoDestroyed57(ZDO z)
        {
            try
            {
                if ((object)z == null || !ZaltaVel.Settlements.SettlementsModule43.Active) return;
                int prefab = z.GetPrefab();
                if (prefab != SabbatHash57 && prefab != ChestHash57) return;
                Vector3 at = z.GetPosition();
                string sid = Sid55_3(z.m_uid);
                if (prefab == SabbatHash57) Carry57.Died(CaravanWorld54_2, sid, at.x, at.z);
                else if (z.GetBool(ChestKeyHash57, false)) Carry57.ChestBroken(CaravanWorld54_2, sid, at.x, at.y, at.z);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Raid loot destroy hook: " + e.Message); }
        }

        /// <summary>
        /// Finds the nearest caravan camp to (x, z). The camp's y is always 0. If there is no camp,
        /// it returns false with a zero vector and an empty clan.
        /// </summary>
        internal static bool RaidCamp57(float x, float z, out Vector3 camp, out string clan)
        {
            camp = Vector3.zero;
            clan = "";
            Camp57 c = RaidLoot57.Nearest(CaravanWorld54_2.Camps(), x, z, null);
            if (c == null) return false;
            camp = new Vector3(c.X, 0f, c.Z);
            clan = c.Clan;
            return true;
        }
    }
}
