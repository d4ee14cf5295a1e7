/*
 * Collects the world's placed locations into place records for a check map and a lair spacing
 * overlay, and paints that map. Gather44World walks the zone system's location instances and
 * classifies each one. It matches towns, peopled places and camps to the nearest loaded site,
 * stone or camp object to read their state and names, then appends sky islands through
 * Gather45Sky. DrawMap44World is a coroutine: it paints biome rows on the main thread in slices of
 * about 8 ms per frame. It then hands marker drawing, PNG encoding and the file write to a
 * background task, clears _worldCheckBusy44 and replies to the requesting peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using ZaltaVel;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>Every place by fact: zone sites that are loaded, stones with the person they speak for, the placed lairs, the
        /// distant worlds and, outside every bound, the sky islands.</summary>
        private static List<WorldPlace44> Gather44World()
        {
            List<WorldPlace44> list = new List<WorldPlace44>();
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            // Without a zone system or location table the result is empty, and no sky islands are
            // added either.
            if (zs?.m_locationInstances == null) return list;
            // Altitude is terrain height minus this water level, so 0 means sea level and negative
            // values lie under water.
            float water = zs.m_waterLevel;

            // The three object lists are read once, before the loop. Without ZDOMan they stay
            // empty, so every town, peopled place and camp then gets "zone not loaded yet".
            List<ZDO> sites = ZDOMan.instance != null ? AllWithPrefab43("VG_VillageSite") : new List<ZDO>();
            List<ZDO> stones = ZDOMan.instance != null ? AllWithPrefab43("VS_VillageHeart") : new List<ZDO>();
            List<ZDO> camps = ZDOMan.instance != null ? AllWithPrefab43("VS_CampTotem") : new List<ZDO>();
            foreach (ZoneSystem.LocationInstance loc in zs.m_locationInstances.Values)
            {
                string location = LocName41(loc);
                WorldKind44 kind = WorldCheck44.KindOf(location);
                // Locations whose kind is None are left out of the list entirely.
                if (kind == WorldKind44.None) continue;
                Vector3 p = loc.m_position;
                WorldPlace44 wp = new WorldPlace44 { Kind = kind, Location = location, X = p.x, Z = p.z };
                if (wg != null)
                {
                    // A failing biome or height lookup leaves that field at its default; the place
                    // is still listed.
                    try { wp.Biome = wg.GetBiome(p.x, p.z, 0.02f, false).ToString(); } catch { }
                    try { wp.Altitude = wg.GetHeight(p.x, p.z) - water; } catch { }
                }
                if (WorldCheck44.IsTown(kind))
                {
                    // Each kind is matched with its own distance argument: 4 for village sites, 64
                    // for stones, 48 for camp totems.
                    ZDO site = Nearest44World(sites, p, 4f);
                    // With no site found, false and two zeros are passed, so TownState alone
                    // decides the label for the unloaded case.
                    wp.State = WorldCheck44.TownState(site != null,
                                                      site?.GetInt("vg_site_state", 0) ?? 0,
                                                      site?.GetInt("vg_s43_place_state", 0) ?? 0);
                    if (site != null) { wp.Name = site.GetString("vg_site_name", ""); wp.Reason = site.GetString("vg_site_reason", ""); wp.Clan = site.GetString("vg_s43_clan", ""); }
                    else wp.Reason = "zone not loaded yet";
                }
                else if (WorldCheck44.IsPeopled(kind))
                {
                    ZDO stone = Nearest44World(stones, p, 64f);
                    // The claim and start values fall back to 0 when no stone matched, and
                    // StoneState receives both.
                    long claim = stone?.GetLong("vg_s43_stone_claim", 0L) ?? 0L;
                    wp.State = WorldCheck44.PlaceState(stone != null, stone?.GetInt("vg_s43_place_state", 0) ?? 0);
                    wp.Stone = WorldCheck44.StoneState(stone != null, stone?.GetInt("vg_s43_stone_state", 0) ?? 0,
                                                       claim, stone?.GetLong("vg_s43_stone_started", 0L) ?? 0L);
                    if (stone != null) { wp.Name = stone.GetString("vg_s43_stone_name", ""); wp.Reason = stone.GetString("vg_s43_stone_reason", ""); wp.Clan = stone.GetString("vg_s43_clan", ""); }
                    else wp.Reason = "zone not loaded yet";
                }
                else if (kind == WorldKind44.Camp)
                {
                    ZDO camp = Nearest44World(camps, p, 48f);
                    // Camps have no stored place state, so 0 is passed and only the found or
                    // not-found flag varies.
                    wp.State = WorldCheck44.PlaceState(camp != null, 0);
                    if (camp != null) wp.Clan = camp.GetString("vg_s43_clan", "");
                    else wp.Reason = "zone not loaded yet";
                }
                else wp.State = "placed";
                list.Add(wp);
            }
            // Sky islands are appended after every located place, so they always come last in the
            // list.
            Gather45Sky(list, wg, water);
            return list;
        }

        /// <summary>Every lair on the map for the spacing overlay, the sky islands last.</summary>
        private static List<SpacingSpot50> Gather50Spacing()
        {
            List<SpacingSpot50> list = new List<SpacingSpot50>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances == null) return list;
            foreach (ZoneSystem.LocationInstance loc in zs.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance instance = loc;
                string location = LocName41(instance);
                SpacingRole50 role = LairSpacing50.RoleOf(location);
                // Only locations with a spacing role are kept. The spot records x and z and drops
                // the height.
                if (role == SpacingRole50.None) continue;
                list.Add(new SpacingSpot50(instance.m_position.x, instance.m_position.z, role, location));
            }
            // The sky spots come from the current sky spec and are appended after all zone
            // locations.
            list.AddRange(LairSpacing50.SkySpots(Game.LairSpacing50Game.LairSpacing50Game.SkySpecNow()));
            return list;
        }

        /// <summary>The sky islands on the check map, each with its biome and height at sea level. They sit
        /// outside every bound and inside no zone, so the ZDO and zone look misses. Islands that are not made
        /// yet are drawn from the spec the module would build; with the module off, none are drawn.</summary>
        private static void Gather45Sky(List<WorldPlace44> list, WorldGenerator wg, float water)
        {
            try
            {
                // A non-null result means the islands exist; their places are marked built with an
                // empty reason.
                SkySpec45 built = Lairs45.Part45_1.SkyIslands45.Built();
                List<WorldPlace44> sky;
                if (built != null)
                    sky = WorldCheck44.SkyPlaces(built, true, "");
                else
                {
                    // A null Enabled setting counts as enabled. A disabled module or a missing
                    // Count setting returns without adding any island.
                    if (!(Lairs45.Part45_1.Module45_1.Enabled?.Value ?? true) || Lairs45.Part45_1.Module45_1.Count == null) return;
                    // The unbuilt islands come from the clamped count and radius settings plus the
                    // start angle, and are marked unbuilt with the reason "not made yet".
                    sky = WorldCheck44.SkyPlaces(new SkySpec45
                    {
                        Count = SkyRing45.ClampCount(Lairs45.Part45_1.Module45_1.Count.Value),
                        Radius = SkyRing45.ClampRadius(Lairs45.Part45_1.Module45_1.Radius.Value),
                        StartAngle = Lairs45.Part45_1.Module45_1.StartAngle.Value
                    }, false, "not made yet");
                }
                foreach (WorldPlace44 wp in sky)
                {
                    if (wg != null)
                    {
                        try { wp.Biome = wg.GetBiome(wp.X, wp.Z, 0.02f, false).ToString(); } catch { }
                        try { wp.Altitude = wg.GetHeight(wp.X, wp.Z) - water; } catch { }
                    }
                    list.Add(wp);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("World check: sky islands not read: " + e.Message);
            }
        }

        /// <summary>Draws the map behind the markers: one biome color per world pixel, painted a few rows per frame (the writer
        /// is never made to wait for a painter), then the lair spacing and the marks, and the PNG file.</summary>
        private static IEnumerator DrawMap44World(long uid, int size, int marker, List<WorldPlace44> places,
                                                  WorldCheckSettings44 s, string png,
                                                  List<Logic.LairSpacing50.Row> lairRows = null,
                                                  LairSpacingSettings50 spacing = null)
        {
            // The total timer spans both painting and writing; biomeMs later captures the painting
            // part alone.
            System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
            WorldMap44 map = new WorldMap44(size);
            System.Diagnostics.Stopwatch frame = new System.Diagnostics.Stopwatch();
            int frames = 0;
            // The biome enum is cast to int so that WorldMap44 can look up colors by number.
            Func<float, float, int> biome = (x, z) => (int)WorldGenerator.instance.GetBiome(x, z, 0.02f, false);
            string error = null;
            while (!map.Done)
            {
                // This is checked before every slice because the world can close between frames.
                // The error stops the loop, and the file is not written.
                if (WorldGenerator.instance == null || ZNet.instance == null) { error = "the world was closed"; break; }
                frame.Reset(); frame.Start();
                // Rows are painted one at a time until 8 ms have passed, then the coroutine
                // yields. At 2 ms a row, about four rows are painted per frame.
                try { while (!map.Done && frame.Elapsed.TotalMilliseconds < 8) map.PaintRows(biome, 1); }
                catch (Exception e) { error = e.Message; break; }
                frames++;
                yield return null;
            }
            long biomeMs = total.ElapsedMilliseconds;
            Task<string> write = null;
            if (error == null)
            {
                // The lair spacing and the markers are drawn after all biome rows, so they sit on
                // top. The task returns the size in KB, with " stored" appended when ToPng reports
                // stored.
                write = Task.Run(delegate
                {
                    map.DrawLairSpacing(lairRows, spacing, marker);
                    map.DrawMarkers(places, s, marker);
                    bool stored; byte[] b = map.ToPng(s, out stored, false);
                    File.WriteAllBytes(png, b);
                    // This is integer division: 5,000 bytes gives "4".
                    return (b.Length / 1024).ToString(CultureInfo.InvariantCulture) + (stored ? " stored" : "");
                });
                while (!write.IsCompleted) yield return null;
                // GetBaseException unwraps the AggregateException so the message names the real
                // cause.
                if (write.IsFaulted) error = write.Exception?.GetBaseException().Message ?? "write failed";
            }
            // The busy flag is cleared on both the failure and the success path, before anything
            // is reported.
            _worldCheckBusy44 = false;
            string line;
            if (error != null)
            {
                Plugin.Log.LogError("World check map not written (" + png + "): " + error);
                line = VgLang.T("$vg_cmd_w44_map_failed", error);
            }
            else
            {
                string kb = write.Result;
                bool stored = kb.EndsWith(" stored", StringComparison.Ordinal);
                // " stored" is 7 characters long, so this strips exactly the suffix added by the
                // task.
                if (stored) kb = kb.Substring(0, kb.Length - 7);
                double seconds = total.ElapsedMilliseconds / 1000.0;
                Plugin.Log.LogInfo(string.Format("World check map written: {0} ({1}x{2}, {3} KB{4}); {5} biome samples in {6} ms over {7} frames, {8:0.0} s in all.",
                    png, size, size, kb, stored ? ", uncompressed: no zlib at run time" : "", map.BiomeSamples, biomeMs, frames, seconds));
                line = VgLang.T("$vg_cmd_w44_map_done", png, kb, seconds.ToString("0.0", CultureInfo.InvariantCulture));
            }
            // A uid of 0 means there is no peer to answer. Send failures are ignored because the
            // result is already in the log.
            if (uid != 0) { try { VgNet.ToPeer(uid, "VG_CommandReply", VgNet.Pkg(line)); } catch { } }
        }
    }
}
