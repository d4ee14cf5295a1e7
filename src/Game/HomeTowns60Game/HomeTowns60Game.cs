/*
 * Places the home towns in new worlds and answers where each one and its spawn spot are. Install
 * plugs HomeTownIndexGame60 into the shared index, so spawn lookups reach TrySpawn.
 * RegisterLocations builds each town's prefab from its layout and adds it once as a Jotunn custom
 * location. Before locations are generated, HomeTownOrder60 moves the towns to the front of the
 * list and resets HomeTownSiteGuard60. That guard's HaveLocationInRange prefix rejects sites that
 * fail a town's own rule, and village sites too near a placed town, by reporting a location
 * already in range. On the server, Update refreshes the town signs every ten seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic.HomeTowns60;
using ZaltaVel.Logic.Spawn60;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Game.HomeTowns60Game
{
    // P-VAMP-60: the four race home towns, registered as Jotunn custom
    // locations (new worlds only).
    internal static class HomeTowns60Game
    {
        /// <summary>
        /// Summary strings of the towns that were added, joined into the info log line.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();
        /// <summary>
        /// Set before the loop and never cleared, not even by Reset, so locations are added at most
        /// once per process.
        /// </summary>
        private static bool _registered;

        internal static void Install()
        {
            HomeTownIndex60.Current = new HomeTownIndexGame60();
        }

        internal static void RegisterLocations()
        {
            if (_registered) return;
            _registered = true;
            foreach (var d in HomeTowns60.Defs)
            {
                try
                {
                    // A town that throws is logged and skipped; the remaining towns still
                    // register.
                    Register(d);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("P-VAMP-60 home town " + d.Location + " not registered: " + e.Message);
                }
            }
            Plugin.Log.LogInfo("P-VAMP-60 home towns (new worlds only, placed before every other Blóðætt place): " + string.Join("; ", Registered));
        }

        private static void Register(HomeTownDef60 d)
        {
            var layout = Layouts.ForLocation(d.Location);
            // Without its layout a town is skipped rather than added as an empty location.
            if (layout == null)
            {
                Plugin.Log.LogWarning("Home town " + d.Location + ": its layout " + d.Layout + " is not loaded, not registered");
                return;
            }
            var root = ZoneManager.Instance.CreateLocationContainer(d.Location);
            // BuildInto returns how many parts it built; zero means nothing usable was built.
            var n = LayoutBuilder.BuildInto(root.transform, layout);
            if (n == 0)
            {
                Plugin.Log.LogWarning("Home town " + d.Location + " has no valid parts, not registered");
                return;
            }
            Config60Towns.Band(d, out var lo, out var hi);
            // The config asks for one prioritised copy in the named biome. The four towns share
            // one Group, and MinDistanceFromSimilar takes the spacing, floored at 0.01 so a
            // configured 0 stays positive.
            var cfg = new LocationConfig
            {
                Biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), d.Biome),
                Quantity = 1,
                Priotized = true,
                ExteriorRadius = 26f,
                ClearArea = true,
                RandomRotation = false,
                MinAltitude = d.MinAltitude,
                MaxAltitude = d.MaxAltitude,
                MinDistance = lo,
                MaxDistance = hi,
                MaxTerrainDelta = d.MaxTerrainDelta,
                Group = "vg_hometowns",
                MinDistanceFromSimilar = Math.Max(0.01f, Config60Towns.SpacingValue)
            };
            SettlementLocations.Placed51R(d.Location, root.transform, cfg);
            SettlementLocations.RegisterRebuild(d.Location, root.transform);

            var loc = new CustomLocation(root, false, cfg);
            // If Jotunn builds no ZoneLocation, the biome area and the unique flag stay as the
            // config left them.
            if (loc.ZoneLocation != null)
            {
                // Median: the biome's inner area; otherwise anywhere in it. One per world.
                loc.ZoneLocation.m_biomeArea = d.BiomeArea == "Median" ? Heightmap.BiomeArea.Median : Heightmap.BiomeArea.Everything;
                loc.ZoneLocation.m_unique = true;
            }
            ZoneManager.Instance.AddCustomLocation(loc);
            // Distances print as whole metres; for example, 300.4 shows as 300.
            Registered.Add(string.Format("{0} ({1}, {2}, {3:0}-{4:0} m, layout {5}, {6} parts)",
                d.Location, d.Biome, d.Rule, lo, hi, layout.Name, n));
        }

        // ---- ZoneSystem location name ----

        internal static string LocName(ZoneSystem.LocationInstance inst)
        {
            // A location with no entry yields an empty name, which matches no town.
            var l = inst.m_location;
            if (l == null) return "";
            if (!string.IsNullOrEmpty(l.m_prefabName)) return l.m_prefabName;
            // Reading the prefab can throw, so any failure also gives an empty name.
            try { return l.m_prefab.name ?? ""; } catch { return ""; }
        }

        internal static bool TryPlaced(HomeTownDef60 d, out Vector3 at)
        {
            if (TryPlacedOld(d, out at)) return true;
            // Nidavellir may be present without a generated instance, so the city's own home town
            // position is tried last.
            return d != null && d.Location == "VG_HomeTown_Nidavellir" && CityGame100.TryHomeTown(out at);
        }

        internal static bool TryPlacedOld(HomeTownDef60 d, out Vector3 at)
        {
            at = Vector3.zero;
            var zs = ZoneSystem.instance;
            if (d == null || zs?.m_locationInstances == null) return false;
            // The first instance whose name matches wins, which suits towns that are unique per
            // world.
            foreach (var kv in zs.m_locationInstances)
            {
                if (LocName(kv.Value) != d.Location) continue;
                at = kv.Value.m_position;
                return true;
            }
            return false;
        }

        // This home town's fixed spawn spot, or false when it is not present
        // in the world right now.
        internal static bool TrySpawn(HomeTownDef60 d, out Vector3 spot)
        {
            spot = Vector3.zero;
            // Nidavellir with no generated instance takes the city's own spawn spot and skips the
            // layout offset below.
            if (d != null && d.Location == "VG_HomeTown_Nidavellir" && !TryPlacedOld(d, out _))
                return CityGame100.TryHomeSpawn(out spot);
            if (!TryPlaced(d, out var at)) return false;
            // A layout with no spawn spot falls back to local 0,0, the town's placed position.
            if (!HomeTowns60.SpawnSpot(Layouts47Game.Get(d.Layout), out float lx, out _, out float lz)) { lx = 0f; lz = 0f; }
            HomeTowns60.ToWorld(at.x, at.z, lx, lz, out var wx, out var wz);
            // Height is the town's placed height; the layout's own height output is discarded.
            spot = new Vector3(wx, at.y, wz);
            return true;
        }

        // ---- runtime work ----

        internal static void Update()
        {
            // Only the server runs the sign work.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.time < _nextTick) return;
            // The first call after Reset runs at once, because _nextTick is 0.
            _nextTick = Time.time + 10f;
            // A failure is logged at debug level and tried again ten seconds later.
            try { VgServer.NameSigns60Towns(); }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-60 home town signs: " + e.Message); }
        }

        private static float _nextTick;

        /// <summary>
        /// Registered and _registered survive this, so locations are not added again.
        /// </summary>
        internal static void Reset()
        {
            _nextTick = 0f;
            HomeTownSiteGuard60.Reset();
        }
    }

    // The spawn index's read of the home towns.
    internal sealed class HomeTownIndexGame60 : IHomeTownIndex60
    {
        public bool TryGetSpawn(string town, out float x, out float y, out float z)
        {
            // All three coordinates stay 0 whenever false is returned.
            x = y = z = 0f;
            var d = HomeTowns60.DefOfTown(town);
            if (d == null || !HomeTowns60Game.TrySpawn(d, out var at)) return false;
            x = at.x; y = at.y; z = at.z;
            return true;
        }
    }

    // P-VAMP-60: the four race home towns are generated first, right after
    // the start temple, before every other Blóðætt place.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
    internal static class HomeTownOrder60
    {
        /// <summary>
        /// Priority.Last runs this prefix after the other prefixes on the method, so it reorders
        /// the list as they leave it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ZoneSystem __instance)
        {
            try
            {
                // When generation is already under way the list is left alone, so it is not
                // reshuffled mid-run.
                if (__instance.m_generateLocationsCoroutine != null) return;   // already running
                // Refusal counts restart with each generation, so relaxing begins again from its
                // first stage.
                HomeTownSiteGuard60.Reset();
                var zones = __instance.m_locations;
                var names = new List<string>(zones.Count);
                foreach (var l in zones) names.Add(LocNames101.Of(l));
                var ord = HomeTowns60.PlaceOrder(names);
                // An order that already matches the list leaves it untouched.
                if (ZaltaVel.Logic.Settlements43.WorldGen43b.InOrder(ord)) return;
                // The copy is needed because writing zones[i] in place would overwrite entries not
                // yet read. For example, with ord {2, 0, 1} the third location moves to the front
                // and the first two shift back one slot.
                var tmp = new List<ZoneSystem.ZoneLocation>(zones);
                for (int i = 0; i < ord.Length; i++) zones[i] = tmp[ord[i]];
                Plugin.Log.LogInfo("P-VAMP-60: the race home towns are generated first (after the start temple), before the elder lairs and every other Blóðætt place.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-60: home town order unchanged: " + e.Message);
            }
        }
    }

    // P-VAMP-60: the home towns' own site rule, and village sites kept off
    // the placed home towns.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
    internal static class HomeTownSiteGuard60
    {
        /// <summary>
        /// Asset id to location name. The cache is rebuilt when the location list changes instance
        /// or count.
        /// </summary>
        private static readonly Dictionary<SoftReferenceableAssets.AssetID, string> Names = new Dictionary<SoftReferenceableAssets.AssetID, string>();
        private static int _namesCount = -1;
        /// <summary>
        /// Refusals counted per town; the count picks the stage passed to RelaxStage.
        /// </summary>
        private static readonly Dictionary<string, int> Refused = new Dictionary<string, int>();

        internal static void Reset()
        {
            Refused.Clear();
            _namesFor = null;
            _namesCount = -1;
            _homesFor = null;
            _homesCount = -1;
        }

        private static List<ZoneSystem.ZoneLocation> _namesFor;
        private static object _homesFor;
        private static int _homesCount = -1;
        private static readonly List<ZaltaVel.Logic.Settlements43.GuardSpot43b> Homes =
            new List<ZaltaVel.Logic.Settlements43.GuardSpot43b>();

        /// <summary>
        /// Setting __result true and skipping the original tells the game a location is already in
        /// range, so this spot is passed over.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, Vector3 p,
            bool maxGroup, ref bool __result)
        {
            try
            {
                // Calls with maxGroup set pass through untouched.
                if (maxGroup) return true;
                var name = NameOf(__instance, assetID);
                if (name == null) return true;
                var d = HomeTowns60.DefOfLocation(name);
                if (d != null)
                {
                    var wg = WorldGenerator.instance;
                    if (wg == null) return true;
                    Refused.TryGetValue(name, out var n);
                    // Heights are measured against the water level, so 0 means sea level.
                    float water = __instance.m_waterLevel;
                    var why = HomeTowns60.SiteRefusal(d, p.x, p.z, HomeTowns60.RelaxStage(n),
                        (x, z) => wg.GetBiome(x, z, 0.02f).ToString(),
                        (x, z) => wg.GetHeight(x, z) - water);
                    if (why == null) return true;
                    Refused[name] = n + 1;
                    // Logs only at a town's 3000th and 8000th refusal.
                    if (n + 1 == 3000 || n + 1 == 8000)
                        Plugin.Log.LogInfo("P-VAMP-60: " + name + ": " + (n + 1)
                            + " spots refused by its site rule (" + why + "); the rule is relaxed now.");
                    __result = true;
                    return false;
                }
                if (name.StartsWith("VG_VillageSite", System.StringComparison.Ordinal))
                {
                    // The guard distance falls back to 300 when the setting is unbound.
                    var g = ZaltaVel.Settlements.Part43b1.BiomeSettlements43b.GuardDistance?.Value ?? 300f;
                    var dict = __instance.m_locationInstances;
                    // The list of placed towns is rebuilt only when the instance dictionary
                    // changes instance or count.
                    if (!object.ReferenceEquals(dict, _homesFor) || dict.Count != _homesCount)
                    {
                        Homes.Clear();
                        foreach (var inst in dict.Values)
                        {
                            if (HomeTowns60.IsHomeTown(HomeTowns60Game.LocName(inst)))
                                Homes.Add(new ZaltaVel.Logic.Settlements43.GuardSpot43b(
                                    inst.m_position.x, inst.m_position.z,
                                    ZaltaVel.Logic.Settlements43.GuardTarget43b.HomeTown));
                        }
                        _homesFor = dict; _homesCount = dict.Count;
                    }
                    if (!HomeTowns60.RefuseNearHomeTown(name, p.x, p.z, Homes, g)) return true;
                    __result = true;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure lets the game's own range check decide.
                Plugin.Log.LogDebug("P-VAMP-60 home town site rule skipped: " + e.Message);
                return true;
            }
        }

        private static string NameOf(ZoneSystem zs, SoftReferenceableAssets.AssetID id)
        {
            var zones = zs.m_locations;
            if (!object.ReferenceEquals(zones, _namesFor) || zones.Count != _namesCount)
            {
                Names.Clear();
                foreach (var l in zones)
                {
                    // Null entries and unnamed locations are skipped.
                    if (l == null) continue;
                    var n = LocNames101.Of(l);
                    if (n == null) continue;
                    // When two locations share an asset id, the first name is kept unless a later
                    // one is a home town, which then overrides it. This way a town's site rule is
                    // never hidden behind another name.
                    if (!Names.ContainsKey(l.m_prefab.m_assetID) || HomeTowns60.IsHomeTown(n))
                        Names[l.m_prefab.m_assetID] = n;
                }
                _namesFor = zones; _namesCount = zones.Count;
            }
            return Names.TryGetValue(id, out var s) ? s : null;
        }
    }
}
