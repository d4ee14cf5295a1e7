/*
 * Runs the client side of building villages on reported sites. ClientTick runs at most once a
 * second for the local player. It pins state-1 sites on the minimap and reports nearby state-0
 * sites to the server as ready. OnOrder receives the server's build order and starts the Build
 * coroutine, which checks the ground and claims around the site and picks a rotation. Build then
 * places the blueprint through Vv41, waits for the village stone, names it, can add a bounty
 * board, and sends the result back. Only one build runs at a time, guarded by _building. Vv41
 * looks up the VikingsVillage Blueprint and Architect methods by reflection once.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using ZaltaVel.Game.Shared;
using ZaltaVel.Game.SectAccess;
using ZaltaVel.Settlements;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic;
using ZaltaVel.Game.Village54;
using ZaltaVel.Game.Village55;
using ZaltaVel.Game.Village99;
using ZaltaVel.Game.Village56;
using ZaltaVel.Game.Village57;
using ZaltaVel.Game.Village58;
using SideType = Vampirizm.Shared.SideType;
using ZaltaVel.Settlements.Part43b3;
using SideType47 = Vampirizm.Shared.SideType;
using SideType59 = Vampirizm.Shared.SideType;
namespace ZaltaVel.Game.Villages41
{
    internal static class VillageSites41Client
    {
        /// <summary>
        /// Per site, the Time.time after which another ready report may be sent.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> NextReport = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Sites already pinned this session. The id is added before the pin call, so a failed pin
        /// is not retried.
        /// </summary>
        private static readonly HashSet<ZDOID> Pinned = new HashSet<ZDOID>();
        private static float _nextTick;
        /// <summary>
        /// True while Build runs; it makes OnOrder answer busy and stops ready reports meanwhile.
        /// </summary>
        private static bool _building;
        internal static void ClientTick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || Time.time < _nextTick
                || VgVillageSite41.Live.Count == 0) return;
            _nextTick = Time.time + 1f;
            float pinRadius = VgConfig41.PinRadius?.Value ?? 100f;
            // Iterates a copy, so changes to Live during the loop cannot break the enumeration.
            foreach (VgVillageSite41 s in VgVillageSite41.Live.ToList())
            {
                var zdo = s != null ? s.Zdo : null;
                if (zdo == null) continue;
                int state = zdo.GetInt("vg_site_state", 0);
                float dist = Vector3.Distance(p.transform.position, s.transform.position);
                if (state == 1)
                {
                    if (ZaltaVel.Logic.VillageSites41.Pins(true, dist, pinRadius)
                        && !Pinned.Contains(zdo.m_uid))
                    {
                        Pinned.Add(zdo.m_uid);
                        try
                        {
                            Minimap.instance?.DiscoverLocation(
                                s.transform.position, Minimap.PinType.Icon3,
                                zdo.GetString("vg_site_name", ""), false);
                        }
                        catch (Exception ex) { Plugin.Log.LogDebug("Village pin: " + ex.Message); }
                    }
                }
                else if (state == 0 && !_building && dist <= 120f
                    && (!NextReport.TryGetValue(zdo.m_uid, out float next) || Time.time >= next))
                {
                    NextReport[zdo.m_uid] = Time.time + 15f;
                    VgNet.ToServer("VG_VillageSiteReady", VgNet.Pkg(zdo.m_uid));
                }
            }
        }

        internal static void OnOrder(long sender, ZPackage pkg)
        {
            // Fields are read in a fixed order that must match the order in which the sender wrote
            // them.
            ZDOID site = pkg.ReadZDOID();
            string template = pkg.ReadString();
            string name = pkg.ReadString();
            bool fishing = pkg.ReadBool();
            bool bountyBoard = pkg.ReadBool();
            // A busy client or one with no plugin instance cannot start the coroutine, so it
            // answers at once instead of dropping the order.
            if (_building || Plugin.Instance == null) { Report(site, false, "busy", ZDOID.None); return; }
            Plugin.Instance.StartCoroutine(Build(site, template, name, fishing, bountyBoard));
        }

        /// <summary>
        /// The yaw defaults to NaN for results with no placement; null text is sent as an empty
        /// string.
        /// </summary>
        private static void Report(ZDOID site, bool ok, string text, ZDOID stone, float yaw = float.NaN)
            => VgNet.ToServer("VG_VillageSiteResult",
                VgNet.Pkg(site, ok, text ?? "", stone, yaw));

        private static System.Collections.IEnumerator Build(ZDOID site, string template,
                                                            string name, bool fishing,
                                                            bool bountyBoard)
        {
            // The finally below clears this flag on every exit, including each yield break.
            _building = true;
            try
            {
                // The site must be loaded on this client; otherwise the order fails with
                // not_loaded.
                GameObject siteObj = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(site) : null;
                if (siteObj == null) { Report(site, false, "not_loaded", ZDOID.None); yield break; }
                Vector3 at = siteObj.transform.position;
                string path = Vv41.TemplatePath(template);
                string text = null;
                // A missing or unreadable file leaves text null, which still goes to
                // ParseTemplate.
                try { if (path != null && File.Exists(path)) text = File.ReadAllText(path); }
                catch (Exception ex) { Plugin.Log.LogWarning("Village: template not read: " + ex.Message); }
                VillageTemplate bp = ZaltaVel.Logic.VillageSites41.ParseTemplate(text);
                // A template with no positive radius is treated as 45 m for the ward, claim and
                // water checks.
                float radius = bp.Radius > 0f ? bp.Radius : 45f;

                // Blocked returns a reason string, or null when the site may be built.
                string why = ZaltaVel.Logic.VillageSites41.Blocked(
                    UnderWater(at), InsideWard(at, radius), OnClanLand(at, radius));
                if (why != null)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "Village site at ({0:0},{1:0}) is not built: {2}.", at.x, at.z, why));
                    Report(site, false, why, ZDOID.None);
                    yield break;
                }

                // The water direction is sampled only for fishing villages; other villages pass
                // NaN.
                float yaw = ZaltaVel.Logic.VillageSites41.Yaw(
                    bp, fishing, fishing ? WaterAngle(at, radius) : float.NaN, at.x, at.z);
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);

                float started = Time.realtimeSinceStartup;
                // Any placement failure is reported to the server as no_route; the detailed error
                // only goes to the log.
                if (!Vv41.PlaceDirect(path, at, rot, out string err))
                {
                    Plugin.Log.LogWarning("Village: Vikings Village could not place "
                        + template + ": " + err);
                    Report(site, false, "no_route", ZDOID.None);
                    yield break;
                }
                Plugin.Log.LogInfo(string.Format(
                    "Village: Vikings Village places {0} ({1} pieces, {2} homes) at ({3:0},{4:0}), turned {5:0}°, as '{6}'.",
                    template, bp.Pieces, bp.Homes, at.x, at.z, yaw, name));

                // The template's stone offset is turned by the same yaw as the village; a template
                // without a stone is searched for at the site centre.
                Vector3 stoneAt = at;
                if (bp.HasStone)
                {
                    ZaltaVel.Logic.VillageSites41.Rotate(yaw, bp.StoneX, bp.StoneZ,
                        out float rx, out float rz);
                    stoneAt = new Vector3(at.x + rx, at.y, at.z + rz);
                }
                ZDOID stoneId = ZDOID.None;
                // Polls once a second for up to 60 s and takes the first loaded stone within 6 m
                // horizontally of the expected spot.
                float until = Time.time + 60f;
                while (Time.time < until && stoneId.IsNone())
                {
                    yield return new WaitForSeconds(1f);
                    foreach (var st in VvInterop.LoadedStones())
                    {
                        if (new Vector2(st.Center.x - stoneAt.x,
                                        st.Center.z - stoneAt.z).magnitude < 6f)
                        { stoneId = st.Stone; break; }
                    }
                }
                // If no stone turns up, the build is still reported as a success, with ZDOID.None
                // as the stone.
                if (!stoneId.IsNone())
                    NameStone(stoneId, name);
                if (bountyBoard && bp.HasBoard)
                    PlaceBountyBoard(at, yaw, bp);
                Plugin.Log.LogInfo(string.Format("Village '{0}': built in {1:0.0} s{2}.",
                    name, Time.realtimeSinceStartup - started,
                    stoneId.IsNone() ? " (its Village stone was not found within 60 s)" : ""));
                Report(site, true, name, stoneId, yaw);
            }
            finally { _building = false; }
        }

        private static bool UnderWater(Vector3 at)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // The ground must lie at least 0.3 m above water level; with no ZoneSystem the site
            // never counts as under water.
            return zs != null && zs.GetGroundHeight(at) < zs.m_waterLevel + 0.3f;
        }

        private static bool InsideWard(Vector3 at, float radius)
        {
            try
            {
                // A ward blocks when the two areas overlap: a 32 m ward with a 45 m village blocks
                // if its centre is closer than 77 m. Any exception counts as no ward.
                return PrivateArea.m_allAreas.Any(a =>
                    a != null && Vector3.Distance(a.transform.position, at) < a.m_radius + radius);
            }
            catch { return false; }
        }

        private static bool OnClanLand(Vector3 at, float radius)
        {
            try
            {
                const int n = 5;
                for (int i = 0; i < n; i++)
                {
                    // Samples the centre, then points at the radius at 90°, 180°, 270° and 360°.
                    // With radius 45 these lie 45 m east, south, west and north of the centre.
                    Vector3 p = i == 0 ? at : at + Quaternion.Euler(0f, i * 90f, 0f)
                        * Vector3.forward * radius;
                    if (!string.IsNullOrEmpty(SectAccessGame.HolderAt(p))) return true;
                }
            }
            catch { }
            // A holder found before an exception still returns true; an exception otherwise counts
            // as no claim.
            return false;
        }

        private static float WaterAngle(Vector3 at, float radius)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return float.NaN;
            // Ground height at 16 points every 22.5° on the village radius; LowestAngle turns them
            // into one angle. There is no value without a ZoneSystem.
            const int sectors = 16;
            var grounds = new List<float>(sectors);
            for (int i = 0; i < sectors; i++)
                grounds.Add(zs.GetGroundHeight(at
                    + Quaternion.Euler(0f, i * 360f / sectors, 0f) * Vector3.forward * radius));
            return ZaltaVel.Logic.VillageSites41.LowestAngle(grounds);
        }

        private static void NameStone(ZDOID stone, string name)
        {
            try
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(stone);
                string zNameKey = VvInterop.StoneNameZ;
                if (zdo == null || string.IsNullOrEmpty(zNameKey) || string.IsNullOrEmpty(name)) return;
                // Takes ownership first, so the name is written as the ZDO's owner.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(zNameKey, name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village: the stone was not named: " + ex.Message);
            }
        }

        private static void PlaceBountyBoard(Vector3 at, float yaw, VillageTemplate t)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // With Settlements on and VS_BountyBoard available, it places that board and also
                // a caravan drop chest; otherwise it places VG_BountyBoard alone.
                bool sett = SettlementsModule43.Active && scene != null
                    && scene.GetPrefab("VS_BountyBoard") != null;
                GameObject bp = scene != null
                    ? scene.GetPrefab(sett ? "VS_BountyBoard" : "VG_BountyBoard") : null;
                if (bp == null) return;
                // Board and chest sit 2.5 m either side of the template's board spot along its
                // local x axis, 5 m apart.
                PlaceBeside(bp, at, yaw, t.BoardX + 2.5f, t.BoardZ);
                GameObject cp = sett ? scene.GetPrefab("VG_CaravanDropChest") : null;
                if (cp != null) PlaceBeside(cp, at, yaw, t.BoardX - 2.5f, t.BoardZ);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village: Bounty board not placed: " + ex.Message);
            }
        }

        private static void PlaceBeside(GameObject prefab, Vector3 at, float yaw, float lx, float lz)
        {
            ZaltaVel.Logic.VillageSites41.Rotate(yaw, lx, lz, out float rx, out float rz);
            // The local offset is turned by the yaw and dropped onto the terrain; without a
            // ZoneSystem the site's height is used.
            Vector3 p = new Vector3(at.x + rx, 0f, at.z + rz);
            p.y = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(p) : at.y;
            UnityEngine.Object.Instantiate(prefab, p, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>
        /// Clears all client state, including a _building flag that a stopped build may have left
        /// set.
        /// </summary>
        internal static void Reset()
        {
            NextReport.Clear();
            Pinned.Clear();
            _building = false;
            _nextTick = 0f;
        }
    }

    internal static class Vv41
    {
        private const string BlueprintType = "VikingsVillage.Blueprint";
        private const string ArchitectType = "VikingsVillage.Architect";
        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried and the method fields stay
        /// null.
        /// </summary>
        private static bool _resolved;
        private static MethodInfo _load;        // Blueprint.Load(path)
        private static MethodInfo _placeDirect; // Architect.PlaceDirect(Blueprint, pos, rot, force)
        private static MethodInfo _dir;         // Blueprint.Dir

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                Type bp = VgReflect.TypeByName(BlueprintType);
                Type ar = VgReflect.TypeByName(ArchitectType);
                if (bp == null || ar == null) return;
                // Matched by exact parameter types, so a changed signature leaves the field null
                // instead of binding a wrong overload.
                _load = bp.GetMethod("Load", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(string) }, null);
                _dir = bp.GetProperty("Dir", BindingFlags.Static | BindingFlags.Public)?.GetGetMethod();
                _placeDirect = ar.GetMethod("PlaceDirect", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { bp, typeof(Vector3), typeof(Quaternion), typeof(bool) }, null);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Vikings Village blueprint route not found: " + ex.Message); }
        }

        // False when the calls did not resolve.
        internal static bool RouteFound { get { Resolve(); return _load != null && _placeDirect != null; } }

        /// <summary>
        /// Uses Blueprint.Dir when it returns a non-empty path, otherwise BepInEx's config folder
        /// under VikingsVillage/blueprints. The prefix ends in a separator, so a name like "../x",
        /// or one landing in a sibling such as blueprints2, is refused and returns null.
        /// </summary>
        internal static string TemplatePath(string template)
        {
            Resolve();
            string dir = null;
            try { dir = _dir?.Invoke(null, null) as string; } catch { }
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(BepInEx.Paths.ConfigPath, "VikingsVillage", "blueprints");
            try
            {
                string baseDir = Path.GetFullPath(dir);
                string full = Path.GetFullPath(Path.Combine(baseDir, template + ".vvb"));
                string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!full.StartsWith(prefix, StringComparison.Ordinal))
                {
                    Plugin.Log.LogWarning("Village: template name outside the blueprints folder: " + template);
                    return null;
                }
                return full;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village: template path not valid: " + ex.Message);
                return null;
            }
        }

        // Land a template at a pose with no settling. Returns false with the reason.
        internal static bool PlaceDirect(string path, Vector3 at, Quaternion rot, out string why)
        {
            // Left empty on success.
            why = "";
            Resolve();
            if (_load == null || _placeDirect == null)
            {
                why = "Blueprint.Load or Architect.PlaceDirect not found";
                return false;
            }
            try
            {
                object bp = _load.Invoke(null, new object[] { path });
                if (bp == null) { why = "the template " + path + " did not load"; return false; }
                // force=true: the pose is already decided.
                _placeDirect.Invoke(null, new[] { bp, at, rot, (object)true });
                return true;
            }
            catch (Exception ex) { why = (ex.GetBaseException() ?? ex).Message; return false; }
        }
    }
}
