using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Havens
{
    // Is a point inside an undercroft interior (P-VAMP-37 2.3)? OdinsUndercroft's
    // own box test answers when it can be found; otherwise the croft pieces
    // near by are checked by geometry. The local player's answer is cached
    // briefly on a timer.
    internal static class HavenSense
    {
        /// <summary>
        /// These names are looked up by reflection in the other mod. If they no longer match, the
        /// geometry fallback is used.
        /// </summary>
        private const string BasementTypeName = "OdinUndercroft.Basement";
        private const string BoxMethodName = "IsInsideLoadedBasement";
        private const string HeightKey = "OU_InteriorHeight";
        private const float LocalRefresh = 0.25f;
        private const float CroftScanEvery = 2f;

        private static bool _resolved;
        private static Func<Vector3, bool> _box;             // the other mod's own test, when present
        private static float _nextLocal;
        private static bool _localInside;
        private static float _nextScan;
        /// <summary>
        /// Filled lazily on the first scan. Zero means not computed yet.
        /// </summary>
        private static int _hashA, _hashB;
        private static readonly List<ZDO> Crofts = new List<ZDO>();

        /// <summary>Is the local player standing in the croft's bubble (cached
        /// briefly - this is read from hot patches).</summary>
        internal static bool LocalInside
        {
            get
            {
                if (Time.time >= _nextLocal) RefreshLocal(Player.m_localPlayer);
                return _localInside;
            }
        }

        /// <summary>If the cached answer is stale - called from events that
        /// are about to use it (a sleep, a placement), so a step across the
        /// edge immediately before can't leave the old answer in force.</summary>
        internal static void RefreshLocalIfDue(Player p)
        {
            if (Time.time >= _nextLocal) RefreshLocal(p);
        }

        /// <summary>Always looks, and restarts the cache timer.</summary>
        internal static void RefreshLocal(Player p)
        {
            // The timer is restarted before the check, so a failing check is retried only every
            // 0.25 s and not every frame.
            _nextLocal = Time.time + LocalRefresh;
            bool inside = false;
            try
            {
                if (p != null)
                {
                    string env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
                    inside = Inside(p.transform.position, env);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Haven interior check failed: " + e.Message);
            }
            // Logged only when the answer changes, since this runs every quarter second.
            if (inside != _localInside)
                Plugin.Log.LogInfo(inside
                    ? "Havens: inside an undercroft interior (sun-safe)."
                    : "Havens: left the undercroft interior.");
            _localInside = inside;
        }

        internal static bool Inside(Vector3 point, string environmentName)
        {
            Resolve();
            // neighbour stays null when there is no box test or it throws. Only then is the slower
            // croft geometry consulted.
            bool? neighbour = null;
            if (_box != null)
                try { neighbour = _box(point); } catch { neighbour = null; }
            return HavenRules.InsideInterior(environmentName, neighbour,
                neighbour == null && InBand(point));
        }

        /// <summary>Resolved once: the other mod's own interior test, through the
        /// delegate cached on it when its assembly is already loaded.</summary>
        private static void Resolve()
        {
            if (_resolved) return;
            // Resolution happens once, even on failure. A mod that loads later is never picked up,
            // and geometry is used for the session.
            _resolved = true;
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                        "gravebear.odinsundercroft", out var info) || info?.Instance == null)
                {
                    Plugin.Log.LogWarning("Havens: OdinsUndercroft not loaded; using geometry for the interior test.");
                    return;
                }
                var t = info.Instance.GetType().Assembly.GetType(BasementTypeName, false);
                var m = t?.GetMethod(BoxMethodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(Vector3) }, null);
                // The return type must be bool for CreateDelegate to bind to Func<Vector3, bool>.
                // Otherwise it would throw.
                if (m == null || m.ReturnType != typeof(bool))
                    Plugin.Log.LogWarning("Havens: OdinsUndercroft interior test not found; using geometry for the interior test.");
                else
                {
                    _box = (Func<Vector3, bool>)System.Delegate.CreateDelegate(
                        typeof(Func<Vector3, bool>), m);
                    Plugin.Log.LogInfo("Havens: using OdinsUndercroft's interior box test.");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Havens: interior test not resolved (" + e.Message + "); using geometry.");
            }
        }

        /// <summary>The per-croft geometry: the point's offset from each
        /// croft, with the croft's interior height, checked by HavenRules.</summary>
        private static bool InBand(Vector3 point)
        {
            ScanCrofts();
            foreach (var zdo in Crofts)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                var c = zdo.GetPosition();
                // NaN stands for a croft with no stored interior height. HavenRules receives it as
                // it is.
                var h = zdo.GetFloat(HeightKey, float.NaN);
                // The horizontal offset is passed as x and z, and the height above the croft's
                // origin as y.
                if (HavenRules.InInteriorBand(point.x - c.x, point.z - c.z,
                    point.y - c.y, h)) return true;
            }
            return false;
        }

        private static void ScanCrofts()
        {
            // The croft list is rebuilt at most every 2 seconds and reused between scans.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + CroftScanEvery;
            Crofts.Clear();
            var z = ZNetScene.instance;
            if (z == null) return;
            if (_hashA == 0)
            {
                _hashA = "OdinsUndercroft".GetStableHashCode();
                _hashB = "OdinsMinicroft".GetStableHashCode();
            }
            // Only objects currently instanced by ZNetScene are seen, so crofts outside the loaded
            // area never count.
            foreach (var inst in z.m_instances)
            {
                var zdo = inst.Key;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == _hashA || prefab == _hashB) Crofts.Add(zdo);
            }
        }

        internal static void Reset()
        {
            _localInside = false;
            // Zeroed timers make the next read check again at once.
            _nextLocal = 0f;
            _nextScan = 0f;
            Crofts.Clear();
        }
    }
}
