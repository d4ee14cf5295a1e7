/*
 * Client side of settlement stone building. Tick scans the loaded village hearts once a second,
 * puts a minimap pin on stoned hearts and asks the server about unstoned, unclaimed hearts within
 * 120 m. The server answers through OnOrder, which starts the Build coroutine. Build writes or
 * refreshes the layout's stone template file, refuses footprints in wards or on clan land, places
 * the template through VvRoute43b2, then finds and names the new stone and counts what was built;
 * every outcome is sent back as VG_StoneResult43b. The _building flag, shared by Tick, OnOrder and
 * Build, keeps to one build at a time and holds back new reports while it runs, and Reset clears
 * the session state when the local player goes away.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using Jotunn.Managers;
using ZaltaVel.Game;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Villages41;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Settlements.Part43b2
{
    /// <summary>Client half of a settlement's stone. A client near an unstoned heart reports
    /// VG_StoneReady43b; the server's order comes back here to build the layout's stone through
    /// Vikings Village's blueprint route (Blueprint.Load, then Architect.PlaceDirect), reached
    /// by reflection. The result is reported back with VG_StoneResult43b.</summary>
    internal static class StonesClient43b2
    {
        /// <summary>
        /// When UseShippedMarkerNames is on, the known marker names are read from this template
        /// file.
        /// </summary>
        private const string HamletTemplate = "Village - Template - Hamlet";

        /// <summary>The layout whose marker names form this location's stone, or null when the
        /// layout is not loaded.</summary>
        internal static LayoutFile47 StoneLayout(string location)
        {
            // A null location gives null without a lookup.
            return location == null ? null : Layouts47Game.Get(LayoutNames47.StoneOf(location));
        }

        /// <summary>The layout's template, built from the loaded layouts by LayoutStones47;
        /// null when the layout is not loaded.</summary>
        internal static StoneTemplate43b TemplateOf(string location, ICollection<string> known)
        {
            var stone = StoneLayout(location);
            if (stone == null) return null;
            var body = Layouts47Game.Get(LayoutNames47.OfLocation(location));
            // RadiusMargin falls back to 8 when the entry is unbound.
            return LayoutStones47.ToTemplate(stone, body, known, Config43b2.RadiusMargin?.Value ?? 8f, location);
        }

        // ---- heart side ----
        private static float _nextTick;
        /// <summary>A report was sent for this heart; retries no sooner than this time.</summary>
        private static readonly Dictionary<ZDOID, float> NextReport = new Dictionary<ZDOID, float>();
        /// <summary>The settlement hearts whose minimap pin was placed this session.</summary>
        private static readonly HashSet<ZDOID> Pinned = new HashSet<ZDOID>();
        /// <summary>
        /// True while Build runs; OnOrder answers "busy" and Tick sends no reports while it is set.
        /// </summary>
        private static bool _building;
        /// <summary>
        /// Records that a local player was seen, so Reset runs once when the player goes away
        /// instead of on every call.
        /// </summary>
        private static bool _hadPlayer;

        /// <summary>Once a second: pins loaded settlement stones near the player and reports
        /// unstoned, unclaimed hearts within reach to the server.</summary>
        internal static void Tick()
        {
            var me = Player.m_localPlayer;
            if (me == null) { if (_hadPlayer) Reset(); return; }
            _hadPlayer = true;
            // With no hearts loaded the tick timer is not advanced, and the check repeats on the
            // next call.
            if (Time.time < _nextTick || VillageHeart.Instances.Count == 0) return;
            _nextTick = Time.time + 1f;
            // The timer advances before this check, so a disabled feature or an absent Vikings
            // Village is also checked only once a second.
            if (!(Config43b2.Enabled?.Value ?? true) || !VvInterop.Installed) return;

            var pinRadius = Config43b2.PinRadius?.Value ?? 100f;
            // Loops over a copy, so changes to the instance list during the pass do not affect it.
            foreach (var heart in VillageHeart.Instances.ToList())
            {
                if (heart == null) continue;
                var nview = heart.GetComponent<ZNetView>();
                var zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
                if (zdo == null) continue;
                // State 1 gets a pin, state 0 may be reported, and any other value is skipped.
                var state = zdo.GetInt("vg_s43_stone_state", 0);
                var distance = Vector3.Distance(me.transform.position, heart.transform.position);
                if (state == 1)
                {
                    // Pins decides by state, distance and radius, and Pinned limits each heart to
                    // one pin per session.
                    if (Stones43b.Pins(state, distance, pinRadius) && !Pinned.Contains(zdo.m_uid))
                    {
                        // Added before the call, so a pin that throws is not retried every second.
                        Pinned.Add(zdo.m_uid);
                        try
                        {
                            Minimap.instance?.DiscoverLocation(heart.transform.position,
                                Minimap.PinType.Icon3, zdo.GetString("vg_s43_stone_name", ""), false);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogDebug("Settlement stone pin: " + e.Message);
                        }
                    }
                    continue;
                }
                if (state != 0) continue;
                // A nonzero claim is skipped, whatever its value.
                if (zdo.GetLong("vg_s43_stone_claim", 0L) != 0L) continue;
                if (_building) continue;
                // The 120 m report reach is fixed and does not depend on PinRadius.
                if (distance > 120f) continue;
                if (NextReport.TryGetValue(zdo.m_uid, out var nextAt) && Time.time < nextAt) continue;
                // A report at time 100 blocks the next one for this heart until 115, whether or
                // not the server answers.
                NextReport[zdo.m_uid] = Time.time + 15f;
                VgNet.ToServer("VG_StoneReady43b", VgNet.Pkg(zdo.m_uid));
            }
        }

        /// <summary>The server's order: heart, location and the stone's name. One build at a time.</summary>
        internal static void OnOrder(long sender, ZPackage pkg)
        {
            // Read in the order the server writes them: heart id, location, stone name.
            var heartId = pkg.ReadZDOID();
            var location = pkg.ReadString();
            var name = pkg.ReadString();
            // A busy or missing plugin is answered right away with "busy" and empty counts.
            if (_building || Plugin.Instance == null)
            {
                Report(heartId, false, "busy", ZDOID.None, null, 0, 0, false, 0);
                return;
            }
            // Build runs as a coroutine on the plugin instance, since it waits across frames.
            Plugin.Instance.StartCoroutine(Build(heartId, location, name));
        }

        private static void Report(ZDOID heart, bool ok, string text, ZDOID stone, StoneTemplate43b t,
            int homes, int work, bool board, int villagers)
        {
            // Built and planned counts alternate in the package (homes, template homes, work
            // spots, template work spots); the planned values are 0 when no template is given.
            VgNet.ToServer("VG_StoneResult43b", VgNet.Pkg(heart, ok, text ?? "", stone, homes,
                t != null ? t.Homes : 0, work, t != null ? t.WorkSpots : 0, board, villagers));
        }

        // ---- client: build ----

        /// <summary>The folder the built stone templates are written to.</summary>
        internal static string TemplateDir
        {
            get
            {
                // Lies under BepInEx's config folder.
                return Path.Combine(Paths.ConfigPath, "evvetia.pridalio.zaltavel", "vv-stones");
            }
        }

        private static StoneTemplate43b Template(string location, out string path)
        {
            path = null;
            HashSet<string> known = null;
            // known stays null when the option is off, the file is missing or it cannot be read.
            if (Config43b2.UseShippedMarkerNames?.Value ?? true)
                try
                {
                    var src = Vv41.TemplatePath(HamletTemplate);
                    if (src != null && File.Exists(src))
                        known = Stones43b.KnownMarkers(File.ReadAllText(src));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Settlement stones: the Hamlet template was not read: " + e.Message);
                }
            var t = TemplateOf(location, known);
            if (t == null) return null;
            path = Path.Combine(TemplateDir, Stones43b.TemplateName(location) + ".vvb");
            try
            {
                // The file is written only when missing or different, so an unchanged template is
                // not rewritten on each build. A write failure is logged and the template is still
                // returned.
                if (!File.Exists(path) || File.ReadAllText(path) != t.Text)
                {
                    Directory.CreateDirectory(TemplateDir);
                    // UTF-8 without a byte order mark.
                    File.WriteAllText(path, t.Text, new UTF8Encoding(false));
                    Plugin.Log.LogInfo(string.Format("Settlement stones: wrote {0} ({1} homes, {2} work spots{3}).",
                        path, t.Homes, t.WorkSpots,
                        t.Dropped > 0 ? ", " + t.Dropped + " markers left out" : ""));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settlement stones: the template was not written: " + e.Message);
            }
            return t;
        }
        private static System.Collections.IEnumerator Build(ZDOID heartId, string location, string name)
        {
            _building = true;
            try
            {
                // The heart must be loaded on this client, or the order ends with "not_loaded".
                var heart = (ZNetScene.instance != null) ? ZNetScene.instance.FindInstance(heartId) : null;
                if (heart == null) { Report(heartId, false, "not_loaded", ZDOID.None, null, 0, 0, false, 0); yield break; }
                var at = heart.transform.position;
                // Only the heart's yaw is kept, so the build stays level even if the heart is
                // tilted.
                var yaw = heart.transform.rotation.eulerAngles.y;
                var rot = Quaternion.Euler(0f, yaw, 0f);

                string vvbPath = null;
                // A null location or an unloaded layout ends with "no_layout".
                StoneTemplate43b t = (location != null) ? Template(location, out vvbPath) : null;
                if (t == null) { Report(heartId, false, "no_layout", ZDOID.None, null, 0, 0, false, 0); yield break; }

                // No build inside a ward or on clan land.
                var blocked = Stones43b.Blocked(InsideWard(at, t.Radius), OnClanLand(at, t.Radius));
                // Blocked returns null when building may go on, and otherwise a reason that
                // becomes the report's text.
                if (blocked != null)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "Settlement stone at ({0:0},{1:0}) is not built: {2}.",
                        at.x, at.z, blocked));
                    Report(heartId, false, blocked, ZDOID.None, t, 0, 0, false, 0);
                    yield break;
                }

                // Real time is used only for the elapsed time written to the log.
                var started = Time.realtimeSinceStartup;
                // VG_StoneStart43b goes to the server before placement is tried, so it is sent
                // even when placement fails.
                VgNet.ToServer("VG_StoneStart43b", VgNet.Pkg(heartId));
                string why;
                if (!VvRoute43b2.PlaceDirect(vvbPath, at, rot, out why))
                {
                    Plugin.Log.LogWarning("Settlement stones: Vikings Village could not place " + vvbPath + ": " + why);
                    Report(heartId, false, "no_route", ZDOID.None, t, 0, 0, false, 0);
                    yield break;
                }
                Plugin.Log.LogInfo(string.Format(
                    "Settlement stones: Vikings Village places {0} ({1} homes, {2} work spots) at ({3:0},{4:0}), turned {5:0}°, as '{6}'.",
                    Stones43b.TemplateName(location), t.Homes, t.WorkSpots, at.x, at.z, yaw, name));

                // Find the just-built stone by position (up to 60 s) and give it the ordered name.
                var stoneAt = at;
                // The stone marker's offset is turned by the heart's yaw; a marker at (0, 5) with
                // yaw 90 lies 5 m along +x from the heart.
                var stoneMarker = t.Stone;
                if (stoneMarker != null) stoneAt = at + rot * new Vector3(stoneMarker.X, 0f, stoneMarker.Z);
                ZDOID stone = ZDOID.None;
                var until = Time.time + 60f;
                // Polls once a second for up to 60 s, and the first loaded stone whose centre is
                // within 6 m horizontally is taken.
                while (Time.time < until && stone.IsNone())
                {
                    yield return new WaitForSeconds(1f);
                    foreach (var info in VvInterop.LoadedStones())
                        if (new Vector2(info.Center.x - stoneAt.x, info.Center.z - stoneAt.z).magnitude < 6f)
                        { stone = info.Stone; break; }
                }
                // The stone is named only when it was found; the build still counts and reports if
                // it was not.
                if (!stone.IsNone()) NameStone(stone, name);

                // Count what was built once the build has settled.
                yield return new WaitForSeconds(20f);
                // Counts every home marker within the radius after a 20 s wait, whatever placed
                // it.
                var homes = CountNear(new[] { "VV_Mark_home" }, at, t.Radius);
                // Work spots are all distinct marker prefabs in the template other than the stone,
                // the board and the home marker.
                var workSpots = CountNear(
                    t.Markers.Select(m => m.Prefab).Distinct().Where(n =>
                        n != "VV_Mark_stone" && n != "VV_Board" && n != "VV_Mark_home").ToArray(),
                    at, t.Radius);
                var board = CountNear(new[] { "VV_Board" }, at, t.Radius) > 0;
                var villagers = 0;
                try
                {
                    // A failure while reading villagers is swallowed and leaves the count at 0.
                    villagers = VvInterop.AllVillagers().Count(c => c != null
                        && Vector3.Distance(c.transform.position, at) <= t.Radius);
                }
                catch { }

                Plugin.Log.LogInfo(string.Format(
                    "Settlement stone '{0}': built in {1:0.0} s{2}; ",
                    name, Time.realtimeSinceStartup - started,
                    stone.IsNone() ? " (its stone was not found within 60 s)" : "")
                    + Stones43b.Accepted(homes, t.Homes, workSpots, t.WorkSpots, board, villagers) + ".");

                // A success report carries the stone's name as its text.
                Report(heartId, true, name, stone, t, homes, workSpots, board, villagers);
            }
            finally
            {
                // Runs when the coroutine ends, on every early exit and on an exception, so later
                // orders are not answered "busy" forever.
                _building = false;
            }
        }

        private static int CountNear(string[] prefabs, Vector3 at, float radius)
        {
            int n = 0;
            if (ZDOMan.instance == null) return 0;
            foreach (var prefab in prefabs)
            {
                var find = new List<ZDO>();
                var from = 0;
                try
                {
                    // The iterative query returns true once it has gone through everything, so the
                    // empty loop repeats until then. An exception leaves whatever was collected so
                    // far.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, find, ref from)) { }
                }
                catch { }
                // Uses full 3D distance, so height differences count toward the radius.
                n += find.Count(z => z != null && Vector3.Distance(z.GetPosition(), at) <= radius);
            }
            return n;
        }

        private static bool InsideWard(Vector3 at, float radius)
        {
            try
            {
                // The circles are treated as overlapping when the centres are closer than the sum
                // of the radii; a 32 m ward blocks a 40 m footprint whose centre is within 72 m.
                // An exception counts as no ward.
                return PrivateArea.m_allAreas.Any(a => a != null
                    && Vector3.Distance(a.transform.position, at) < a.m_radius + radius);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Clan land on any point of the stone's footprint -- the centre and four
        /// directions at the route's radius.</summary>
        private static bool OnClanLand(Vector3 at, float radius)
        {
            try
            {
                // Point 0 is the centre; points 1 to 4 turn forward by 90, 180, 270 and 360
                // degrees, which gives east, south, west and north at the given radius.
                for (var i = 0; i < 5; i++)
                {
                    var p = i == 0 ? at : at + Quaternion.Euler(0f, i * 90f, 0f) * (Vector3.forward * radius);
                    // Any non-empty holder at a point counts as clan land.
                    if (!string.IsNullOrEmpty(Game.SectAccess.SectAccessGame.HolderAt(p))) return true;
                }
            }
            catch { }
            return false;
        }

        private static void NameStone(ZDOID stone, string name)
        {
            try
            {
                var zdo = ZDOMan.instance?.GetZDO(stone);
                var key = VvInterop.StoneNameZ;
                if (zdo == null || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name)) return;
                // Takes ownership of the stone's data before writing, so the write is made by this
                // client.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(key, name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settlement stones: the stone was not named: " + e.Message);
            }
        }

        /// <summary>Session: the pin set and the in-progress state.</summary>
        internal static void Reset()
        {
            // Clears report retry times, pins, the build flag and the timer, so the next session
            // starts with no pins.
            NextReport.Clear();
            Pinned.Clear();
            _building = false;
            _hadPlayer = false;          // so the in-world return resets too
            _nextTick = 0f;
        }
    }
    /// <summary>
    /// Reaches the Vikings Village Blueprint.Load and Architect.PlaceDirect methods by reflection
    /// and uses them to place a template file.
    /// </summary>
    internal static class VvRoute43b2
    {
        /// <summary>Vikings Village's runtime, reached through reflection:
        ///
        ///   Blueprint.Load(string) (static)                 -> the loaded template or null
        ///   Architect.PlaceDirect(Blueprint, Vector3,
        ///                         Quaternion, bool) (static) -> the build
        ///</summary>
        private const string BlueprintType = "VikingsVillage.Blueprint";
        private const string ArchitectType = "VikingsVillage.Architect";

        /// <summary>
        /// Lookup happens once; after a failed lookup the methods stay null and every later
        /// PlaceDirect returns false.
        /// </summary>
        private static bool _resolved;
        private static MethodInfo _load;
        private static MethodInfo _placeDirect;

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                var blueprint = Game.Shared.VgReflect.TypeByName(BlueprintType);
                var architect = Game.Shared.VgReflect.TypeByName(ArchitectType);
                if (blueprint == null || architect == null) return;
                // Both methods are looked up by their exact public static signatures, so an
                // overload with other parameter types is not matched.
                _load = blueprint.GetMethod("Load", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);
                _placeDirect = architect.GetMethod("PlaceDirect", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { blueprint, typeof(Vector3), typeof(Quaternion), typeof(bool) }, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settlement stones: Vikings Village's blueprint route not found: " + e.Message);
            }
        }

        private static object Load(string path)
        {
            try
            {
                // A null or missing path gives null without invoking; exceptions are unwrapped to
                // their base message and logged at debug level.
                return (path != null && File.Exists(path))
                    ? _load.Invoke(null, new object[] { path }) : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Settlement stones: Blueprint.Load failed: " + e.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>Loads the template from the path we wrote, else from a copy in Vikings
        /// Village's own folder, and places it.</summary>
        internal static bool PlaceDirect(string path, Vector3 at, Quaternion rot, out string why)
        {
            why = "";
            Resolve();
            // Fails early with the reason when either reflected method was not found.
            if (_load == null || _placeDirect == null) { why = "Blueprint.Load or Architect.PlaceDirect not found"; return false; }
            try
            {
                var bp = Load(path);
                if (bp == null)
                {
                    // Used only after the first load failed, when CopyToVikingsVillageFolder
                    // allows it (on by default).
                    if (Stones43b.ShouldCopyToVv(false, Config43b2.CopyToVikingsVillageFolder?.Value ?? true))
                    {
                        var vv = Vv41.TemplatePath(Path.GetFileNameWithoutExtension(path));
                        var copied = false;
                        // Copies only when no file exists at the target, so an existing copy is
                        // never overwritten and is loaded as it stands.
                        if (vv != null && !File.Exists(vv) && File.Exists(path))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(vv) ?? ".");
                            File.Copy(path, vv);
                            copied = true;
                        }
                        Plugin.Log.LogWarning("Settlement stones: Blueprint.Load did not take Blóðætt's own folder ("
                            + path + "); " + (copied ? "copied the template to " : "using the copy already in ")
                            + "Vikings Village's folder: " + vv);
                        bp = Load(vv);
                    }
                }
                if (bp == null) { why = "the template did not load: " + path; return false; }
                // The built object is passed with the template's position, rotation and false; any
                // return value is ignored.
                _placeDirect.Invoke(null, new object[] { bp, at, rot, false });
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the reflected call are unwrapped, so the reason is the
                // underlying message.
                why = e.GetBaseException().Message;
                return false;
            }
        }
    }
}
