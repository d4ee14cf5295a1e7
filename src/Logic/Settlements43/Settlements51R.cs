/*
 * Holds the table of planned settlements: the fixed defs here, with the home-town defs appended.
 * It turns a def into a layout by building a request, planning it with VillagePlanner, and
 * building it with VillageLayout51. Dress then adjusts the markers for the def's kind, and later
 * steps add platforms, chests, a signpost and a lectern. Each Plan, Across or TownGrowthBuildings
 * call plans again from the def's fixed seed. The remaining helpers serve placement (radius and
 * terrain depth), the villages report (house counts), and run-time pacing of a build through
 * NextPlots, TownStep and the ZDO keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Settlements43;

/// <summary>
/// P-VAMP-51 R: builds additions (the town growth) round a Vikings Village template core
/// (built by Vikings Village's own Architect as P-VAMP-41), and villages (vs-village,
/// vs-outpost, vs-steading, the biome settlements) and the clanless camp as plain
/// settlement layouts.
/// </summary>
public static class Settlements51R
{
    public const string TownHamlet = "town-hamlet";
    public const string TownFishing = "town-fishing";
    public const string TownMarket = "town-market";
    public const bool TownBuildingsOnTopOfTemplate = true;

    /// <summary>
    /// ZdoKeys below lists all nine of these keys, so a new key belongs there too.
    /// </summary>
    public const string KeyPlots = "vg_r51_plots";
    public const string KeyDesigns = "vg_r51_designs";
    public const string KeyFallbacks = "vg_r51_fallbacks";
    public const string KeyDone = "vg_r51_done";
    public const string KeyTown = "vg_r51_town";
    public const string KeyYaw = "vg_r51_yaw";
    public const string KeyParts = "vg_r51_parts";
    public const string KeyTerrainAt = "vg_r51_terrain_at";
    public const string KeyLayout = "vg_r51_layout";

    public const string RpcTownTerrain = "VG_R51TownTerrain";
    public const string RpcTownTerrainDone = "VG_R51TownTerrainDone";
    public const string VillageCsvSuffix = ".vg_villages.csv";

    // a town's build states
    public const int TownNone = 0;
    public const int TownTerrain = 1;
    public const int TownBuilding = 2;
    public const int TownDone = 3;

    public const float BuildRange = 300f;
    public const int PlotsPerTick = 2;
    public const int PartsPerTick = 200;
    /// <summary>
    /// TownStep stops waiting after this many seconds. For example, a terrain order at 100 s is
    /// treated as finished at 160 s even if the builder never answered.
    /// </summary>
    public const float TerrainWaitSeconds = 60f;

    /// <summary>
    /// ByLayout and ByLocation return the first match, so a layout or location name that repeats
    /// later in Defs can never be found. The home-town defs come after these ten entries.
    /// </summary>
    public static readonly SettlementDef51R[] Defs = new SettlementDef51R[]
    {
        new SettlementDef51R { Layout = "vs-village", Location = "VS_MeadowsVillage", Kind = ZaltaVel.Logic.Build.VillageKind51.VsVillage, Biome = ZaltaVel.Logic.Build.VillageBiome51.Meadows, Seed = 4301, Settler = "VS_Settler", Settlers = 6, Seer = true },
        new SettlementDef51R { Layout = "vs-outpost", Location = "VS_ForestOutpost", Kind = ZaltaVel.Logic.Build.VillageKind51.Outpost, Biome = ZaltaVel.Logic.Build.VillageBiome51.BlackForest, Seed = 4302, Settler = "VS_Settler", Settlers = 3 },
        new SettlementDef51R { Layout = "vs-steading", Location = "VS_PlainsSteading", Kind = ZaltaVel.Logic.Build.VillageKind51.Steading, Biome = ZaltaVel.Logic.Build.VillageBiome51.Plains, Seed = 4303, Settler = "VS_Settler", Settlers = 3, Seer = true },
        new SettlementDef51R { Layout = "vs-camp", Location = "VS_ClanlessCamp", Kind = ZaltaVel.Logic.Build.VillageKind51.Camp, Biome = ZaltaVel.Logic.Build.VillageBiome51.BlackForest, Seed = 4304 },
        new SettlementDef51R { Layout = "swamp-settlement", Location = "VG_SwampSettlement", Kind = ZaltaVel.Logic.Build.VillageKind51.SwampSettlement, Biome = ZaltaVel.Logic.Build.VillageBiome51.Swamp, Seed = 4311, Settler = "VG_SwampSettler", Settlers = 4, Seer = true },
        new SettlementDef51R { Layout = "mountain-settlement", Location = "VG_MountainSettlement", Kind = ZaltaVel.Logic.Build.VillageKind51.MountainSettlement, Biome = ZaltaVel.Logic.Build.VillageBiome51.Mountain, Seed = 4312, Settler = "VG_MountainSettler", Settlers = 4, Seer = true },
        new SettlementDef51R { Layout = "mistlands-settlement", Location = "VG_MistlandsSettlement", Kind = ZaltaVel.Logic.Build.VillageKind51.MistlandsSettlement, Biome = ZaltaVel.Logic.Build.VillageBiome51.Mistlands, Seed = 4313, Settler = "VG_MistlandsSettler", Settlers = 4, Seer = true },
        new SettlementDef51R { Layout = TownHamlet, Kind = ZaltaVel.Logic.Build.VillageKind51.VvTown, Biome = ZaltaVel.Logic.Build.VillageBiome51.Meadows, Seed = 4321, Town = true, CoreRadius = 40f },
        new SettlementDef51R { Layout = TownFishing, Kind = ZaltaVel.Logic.Build.VillageKind51.VvTown, Biome = ZaltaVel.Logic.Build.VillageBiome51.Meadows, Seed = 4322, Town = true, CoreRadius = 45f },
        new SettlementDef51R { Layout = TownMarket, Kind = ZaltaVel.Logic.Build.VillageKind51.MarketTown, Biome = ZaltaVel.Logic.Build.VillageBiome51.Plains, Seed = 4323, Town = true, CoreRadius = 60f }
    }.Concat(HomeTowns60.HomeTowns60.SettlementDefs()).ToArray();

    public static readonly string[] ZdoKeys = new string[]
    {
        KeyPlots, KeyDesigns, KeyFallbacks, KeyDone, KeyTown, KeyYaw, KeyParts, KeyTerrainAt, KeyLayout
    };

    // the plot sizes reserved per building kind
    public static System.Collections.Generic.Dictionary<string, float[]> PlotReserve()
    {
        // The dictionary uses ordinal keys and is new on each call, so a request can change its
        // copy without affecting others. Each kind has two sizes, for example a house has 8 and
        // 18.
        var reserve = new System.Collections.Generic.Dictionary<string, float[]>(System.StringComparer.Ordinal);
        reserve["house"] = new float[] { 8f, 18f };
        reserve["hall"] = new float[] { 16f, 16f };
        reserve["workshop"] = new float[] { 10f, 14f };
        reserve["farm"] = new float[] { 12f, 14f };
        return reserve;
    }

    /// <summary>The def by layout name, or null.</summary>
    public static SettlementDef51R ByLayout(string layout)
        => Defs.FirstOrDefault(d => d.Layout == layout);

    /// <summary>By location name.</summary>
    public static SettlementDef51R ByLocation(string location)
        => location == null ? null : Defs.FirstOrDefault(d => d.Location == location);

    /// <summary>
    /// This is true for any layout in Defs, including the town growths and the home towns.
    /// </summary>
    public static bool IsPlanned(string layout) => ByLayout(layout) != null;

    /// <summary>The town of a location's own town kind.</summary>
    public static SettlementDef51R TownOf(VillageKind kind)
        => ByLayout(kind == VillageKind.Market ? Settlements51R.TownMarket
            : kind == VillageKind.Fishing ? Settlements51R.TownFishing
            : Settlements51R.TownHamlet);

    /// <summary>
    /// Sizes may be null and Designs is always null. CoreRadius is NaN for every def that is not a
    /// town.
    /// </summary>
    public static Build.VillageRequest51 Request(SettlementDef51R d, Build.VillageSizes51 sizes = null)
        => new Build.VillageRequest51
        {
            Kind = d.Kind,
            Biome = d.Biome,
            Seed = d.Seed,
            Name = d.Layout,
            Sizes = sizes,
            PlotReserve = PlotReserve(),
            Designs = null,
            // a town's growth keeps its distance from the template core
            CoreRadius = d.Town ? d.CoreRadius : float.NaN
        };

    public static Build.VillagePlan51 Plan(SettlementDef51R d, Build.VillageSizes51 sizes = null)
        => ZaltaVel.Logic.Build.VillagePlanner.Plan(Request(d, sizes));

    /// <summary>A town's growth buildings (zero for a non-town def).</summary>
    public static int TownGrowthBuildings(SettlementDef51R d, Build.VillageSizes51 sizes = null)
        => d != null && d.Town ? Plan(d, sizes).Buildings : 0;

    /// <summary>
    /// An unknown layout name throws ArgumentException rather than returning null.
    /// </summary>
    public static Layouts47.LayoutFile47 Build(string layout, Build.Catalogue cat, Build.VillageSizes51 sizes = null)
        => Build(ByLayout(layout) ?? throw new System.ArgumentException("not a planned settlement: " + layout), cat, sizes);

    public static Layouts47.LayoutFile47 Build(SettlementDef51R d, Build.Catalogue cat, Build.VillageSizes51 sizes = null)
    {
        // Dress runs before the added pieces, so its notes and its drop-chest check see only the
        // markers present at that point. The layout's Name is replaced with the def's layout name.
        var plan = Plan(d, sizes);
        var l = ZaltaVel.Logic.Build.VillageLayout51.Build(plan, cat);
        l.Name = d.Layout;
        Dress(d, plan, l);
        // P-VAMP-54 3: the archers' platforms
        Village54.Archers54_3.AddPlatforms(d, plan, l, cat);
        // P-VAMP-55 4: a settlement's tribute chest
        Village55.TownLife55_4.AddTributeChest(d, l);
        // P-VAMP-57: the loot chest
        ZaltaVel.Logic.Build.KitExt57.AddLootChest(l, cat);
        // P-VAMP-60: the home town's signpost
        HomeTowns60.HomeTowns60.AddSignpost(d, plan, l, cat);
        // P-VAMP-67: the home town's codex lectern
        Codex67.CodexLectern67.AddToHomeTown(d, plan, l, cat);
        return l;
    }

    private static void Dress(SettlementDef51R d, Build.VillagePlan51 plan, Layouts47.LayoutFile47 l)
    {
        // Stone markers are removed for every kind of settlement.
        l.Markers.RemoveAll(m => m.Type == "stone-marker");
        // The heart is captured before the camp/town branch removes it. The settlement branch
        // needs it for the seer's height and as a home when there are none.
        var heart = l.Markers.FirstOrDefault(m => m.Type == "heart");
        if (d.Kind == ZaltaVel.Logic.Build.VillageKind51.Camp || d.Town)
        {
            // the camp and a town growth carry no centre of their own
            l.Markers.RemoveAll(m => m.Type == "heart" || m.Type == "board" || m.Type == "trader"
                || (m.Type == "work-spot" && m.Data == "centre")
                || (d.Kind == ZaltaVel.Logic.Build.VillageKind51.Camp && (m.Type == "home" || m.Type == "work-spot")));
            l.Kind = d.Town ? "addition" : "camp";
        }
        else
        {
            l.Kind = "settlement";
            // the seer, if the def has one
            if (d.Seer && heart != null)
            {
                // The seer stands 2.5 m along +z from the plan's centre, at the heart's height,
                // turned to yaw 180. It uses VS_Seer when SeerPrefab is empty.
                var ctr = plan.Centre;
                l.Markers.Add(new Layouts47.LayoutMarker47 { Type = "seer", Pos = new float[] { ctr.CentreX, heart.Pos[1], ctr.CentreZ + 2.5f }, Rot = new float[] { 0, 180, 0 }, Data = string.IsNullOrEmpty(d.SeerPrefab) ? "VS_Seer" : d.SeerPrefab });
            }
            // P-VAMP-53 6: the drop chest beside the mission board
            AddDropChest53_6(l);
            // the village's people: one NPC per settler, spread off the house doors
            var homes = l.Markers.Where(m => m.Type == "home").ToList();
            // With no home markers, the heart becomes the only source of a door point.
            if (homes.Count == 0 && heart != null) homes.Add(heart);
            if (homes.Count > 0 && d.Settlers > 0)
            {
                // Each door point is the home's position plus a 1 m vector (0, 0, 1) passed
                // through KitMath.Rot with the home's yaw, rounded to two decimals.
                var doors = homes.Select(h => { var o = ZaltaVel.Logic.Build.KitMath.Rot(new Build.PieceVec(0, 0, 1), Yaw72(h)); return new SpreadPoint72(R2(h.Pos[0] + o.X), R2(h.Pos[2] + o.Z)); }).ToList();
                // Settlers are dealt round the doors in turn. For example, 6 settlers and 4 doors
                // give doors 0, 1, 2, 3, 0, 1.
                var spawns = Enumerable.Range(0, d.Settlers).Select(i => doors[i % doors.Count]).ToList();
                // Seer and trader positions go to Spread as the forbidden list. Only markers with
                // a three-element Pos are taken.
                var forbidden = l.Markers.Where(m => (m.Type == "seer" || m.Type == "trader") && m.Pos != null && m.Pos.Length == 3)
                    .Select(m => new SpreadPoint72(m.Pos[0], m.Pos[2])).ToList();
                // The keep list holds every door point plus each work-spot with a three-element
                // Pos.
                var keep = doors.Concat(l.Markers.Where(m => m.Type == "work-spot" && m.Pos != null && m.Pos.Length == 3).Select(m => new SpreadPoint72(m.Pos[0], m.Pos[2]))).ToList();
                var spread = SettlerSpread72.Spread(spawns, forbidden, keep, plan.Centre.CentreX, plan.Centre.CentreZ, 3f);
                for (int i = 0; i < spread.Count; i++)
                {
                    // Spawn i takes its height and yaw from home i mod the number of homes, and
                    // every spawn uses the def's Settler prefab.
                    var home = homes[i % homes.Count];
                    l.Markers.Add(new Layouts47.LayoutMarker47 { Type = "spawn", Pos = new float[] { spread[i].X, home.Pos[1], spread[i].Z }, Rot = new float[] { 0, Yaw72(home), 0 }, Data = d.Settler });
                }
            }
        }
        l.Notes.Add($"P-VAMP-51 R: " + (d.Town ? $"the growth of a Vikings Village {(d.Kind == ZaltaVel.Logic.Build.VillageKind51.MarketTown ? "Market town" : "town")} round its template core (r {F(d.CoreRadius)} m, built by Vikings Village's Architect as P-VAMP-41): the " +
            $"server builds these parts and houses round the core once Vikings Village has placed it, turned with it."
            : d.Kind == ZaltaVel.Logic.Build.VillageKind51.Camp ? $"the clanless camp, planned: the totem holds it (Bloodreaver guards: camp-guards)."
            : $"the {d.Location ?? d.Layout} world location, planned: heart, mission board and trader on the centre, " + $"{(d.Seer ? "the seer beside them, " : "")}{d.Settlers} settlers ({d.Settler}) at the first houses' doors."));
        l.Notes.Add($"P-VAMP-81: every plot gets one whole ready-made building at run time from the server's [VillageBuildings] " +
            $"{ZaltaVel.Logic.Build.VillageTypes81.Of(d.Layout)} list (Vikings Village, PlanBuild), placed unchanged with its door to the street; flatten markers level the ground (circles), street markers paint it.");
        // This note is written only when Dress itself has placed a drop chest or the layout
        // already had one.
        if (l.Markers.Any(IsDropChest))
        {
            l.Notes.Add($"P-VAMP-53 6: the drop chest (VG_CaravanDropChest) stands {F(DropChestBeside)} m beside the mission board, its lock to the same side as the board's face: " +
                $"players deliver a house upgrade's materials there (alt-use) or at the board; couriers' goods go into it.");
        }
    }

    /// <summary>The drop chest stands this far along the +x of the board's own yawed frame.</summary>
    public const float DropChestBeside = 2f;

    /// <summary>P-VAMP-53 6: one drop chest per settlement, beside its mission board.</summary>
    private static void AddDropChest53_6(Layouts47.LayoutFile47 l)
    {
        // Only the first board is used, and only if its Pos has exactly three values.
        var board = l.Markers.FirstOrDefault(m => m.Type == "board");
        if (board == null || board.Pos == null || board.Pos.Length != 3) return;
        // If the layout already has a drop chest, no second one is added.
        if (l.Markers.Any(IsDropChest)) return;   // a layout's own single chest is never doubled
        // The yaw is Rot[1] when present, otherwise 0. The offset is (2, 0, 0) passed through
        // KitMath.Rot with that yaw, so with yaw 0 the chest stands 2 m along +x from the board.
        float yaw = board.Rot != null && board.Rot.Length > 1 ? board.Rot[1] : 0f;
        var side = ZaltaVel.Logic.Build.KitMath.Rot(new Build.PieceVec(DropChestBeside, 0, 0), yaw);
        l.Markers.Add(new Layouts47.LayoutMarker47
        {
            Type = "chest", Pos = new float[] { R2(board.Pos[0] + side.X), board.Pos[1], R2(board.Pos[2] + side.Z) },
            Rot = new float[] { 0, yaw, 0 }, Data = "VG_CaravanDropChest"
        });
    }

    /// <summary>The deliverable chest for upgrade materials and caravan goods.</summary>
    public static bool IsDropChest(Layouts47.LayoutMarker47 m)
        => m != null && m.Type == "chest" && m.Data == "VG_CaravanDropChest";

    /// <summary>-new- names in the order they are written.</summary>
    public static System.Collections.Generic.IEnumerable<string> NewLayoutNames()
    {
        // Names come out in this order: the town layouts in Defs order, then "village-annexes",
        // then the VillageLife56_2 names.
        foreach (var d in Defs)
            if (d.Town) yield return d.Layout;
        yield return "village-annexes";
        foreach (var n in Village56.VillageLife56_2.LayoutNames()) yield return n;
    }

    // R as a Layout43, for the hash list
    public static Layout43 ToLayout43(Layouts47.LayoutFile47 l, string name)
    {
        var o = new Layout43(name);
        // Every piece must have Pos and Rot arrays, because Pos[0..2] and Rot[1] are read without
        // checks. Only the yaw is kept.
        foreach (var p in l.Pieces) o.Add(p.Prefab, p.Pos[0], p.Pos[1], p.Pos[2], p.Rot[1]);
        foreach (var m in l.Markers)
        {
            // Only these six marker types enter the list, each under its Data as the prefab name.
            if (m.Type == "heart" || m.Type == "board" || m.Type == "trader" || m.Type == "seer" || m.Type == "spawn" || m.Type == "totem")
                o.Add(m.Data, m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1]);
        }
        // Plot corners are added at height 0 with yaw 0.
        foreach (var p in ZaltaVel.Logic.Build.VillagePlots53_1.PlotCorners(l)) o.Add("plot-corner", p.X, 0f, p.Z, 0f);
        return o;
    }

    /// <summary>R's exterior radius, or 0.</summary>
    public static float ExteriorRadius(Layouts47.LayoutFile47 l)
        => l == null ? 0f : (float)System.Math.Ceiling(l.Radius);

    /// <summary>A placed R's exterior radius, by its location.</summary>
    public static float PlacedExteriorRadius(string location, Layouts47.LayoutFile47 layout, float before)
        => ByLocation(location) != null && layout != null ? System.Math.Max(before, ExteriorRadius(layout)) : before;

    /// <summary>A placed R's terrain flattening by its location: a location's levelling depth
    /// is kept if it is deeper than the one given.</summary>
    public static float PlacedMaxTerrainDelta(string location, float before)
    {
        var d = ByLocation(location);
        if (d == null) return before;
        // A swamp settlement levels 3, a hamlet-sized def 4, and every other def 6. The larger of
        // this and before wins, so before = 5 for a swamp stays 5.
        float levelling = d.Kind == ZaltaVel.Logic.Build.VillageKind51.SwampSettlement ? 3f : (d.Size == ZaltaVel.Logic.Build.VillageSize51.Hamlet ? 4f : 6f);
        return System.Math.Max(before, levelling);
    }

    /// <summary>Its planned diameter and its named/fallback house count.</summary>
    public static float Across(SettlementDef51R d) => Plan(d, null).Diameter;
    public static void HouseCounts(Layouts47.LayoutFile47 l, out int named, out int fallbackOnly)
    {
        // A house with an empty or null Design counts as fallback-only, and every other house
        // counts as named.
        named = 0; fallbackOnly = 0;
        foreach (var h in ZaltaVel.Logic.Build.VillageRealise51R.Houses(l, null))
        {
            if (string.IsNullOrEmpty(h.Design)) fallbackOnly++;
            else named++;
        }
    }

    /// <summary>Whether a marker's distance from the layout origin matches the anchor's
    /// distance (within 0.3 m, and not at the origin itself).</summary>
    public static bool AnchorMatches(float markerX, float markerZ, float anchorDistance)
    {
        // The marker's distance from the origin must be over 0.5 m and within 0.3 m of the
        // anchor's distance. A marker at (3, 4) is 5 m out, so it matches an anchor distance of
        // 5.2 but not 5.4.
        float mine = (float)System.Math.Sqrt(markerX * markerX + markerZ * markerZ);
        return mine > 0.5f && System.Math.Abs(anchorDistance - mine) <= 0.3f;
    }

    // the settlement's anchor: its heart, or a camp's totem
    public static Layouts47.LayoutMarker47 Anchor(Layouts47.LayoutFile47 l)
        => l?.Markers.FirstOrDefault(m => m.Type == "heart") ?? l?.Markers.FirstOrDefault(m => m.Type == "totem");

    /// <summary>
    /// Each coordinate is rounded to an int and multiplied with wrap-around on overflow, and the
    /// two products are XORed. For example, x = 1 and z = 0 give 73856093. Math.Round rounds halves
    /// to even, so 2.5 becomes 2.
    /// </summary>
    public static int SeedAt(float x, float z)
        => unchecked((int)System.Math.Round(x) * 73856093) ^ unchecked((int)System.Math.Round(z) * 19349663);

    /// <summary>The next plots to build in one tick and whether the layout still has a plot
    /// to write.</summary>
    public static bool NextPlots(int done, int total, int perTick, out int from, out int to)
    {
        // A negative done is clamped to 0, and perTick is at least 1. With done 4, total 5 and
        // perTick 2, the result is from 4, to 5, true. With done 5, it is from 5, to 5, false.
        from = System.Math.Max(0, done);
        to = System.Math.Min(total, from + System.Math.Max(1, perTick));
        return from < total;
    }

    /// <summary>A town waiting for its terrain moves on to building once the builder has
    /// answered or the wait is over.</summary>
    public static int TownStep(int state, double orderedAt, double now, bool builderAnswered)
    {
        // The builder's answer or the end of the wait moves the town on. Every other state is
        // returned unchanged.
        if (state == TownTerrain && (builderAnswered || now - orderedAt >= TerrainWaitSeconds))
            return TownBuilding;
        return state;
    }

    private static float R2(float v) => (float)System.Math.Round(v, 2);

    private static float Yaw72(Layouts47.LayoutMarker47 m)
        => m.Rot == null || m.Rot.Length <= 1 ? 0f : m.Rot[1];

    /// <summary>
    /// Trailing zeros are dropped, so 2 prints as "2" and 2.5 as "2.5".
    /// </summary>
    private static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
