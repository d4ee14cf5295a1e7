/*
 * Applies the small-piece shadow and draw-distance trims to building pieces and thins out smoke
 * spawns, doing nothing on an instance with a null graphics device. OnPiece handles one piece,
 * SettingsChanged sweeps all WearNTear instances, and both go through Apply. Apply measures the
 * piece's rendered size and then adds, updates or resets a PiecePerf92 marker component.
 * SmokeBefore and SmokeAfter bracket one smoke spawn: the first records how many Smoke instances
 * exist, and the second destroys the newest one when KeepSmoke rejects it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.HousePerf92
{
    internal static class Perf92Game
    {
        /// <summary>
        /// Detected once and cached. If reading the device type throws, the instance is treated as
        /// having graphics.
        /// </summary>
        private static bool? _headless;
        internal static bool Headless
        {
            get
            {
                if (_headless == null)
                {
                    try { _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
                    catch { _headless = false; }
                }
                return _headless.Value;
            }
        }

        internal static void OnPiece(WearNTear w)
        {
            // The cheapest check comes first: when neither trim is on, the piece is neither
            // measured nor given a marker.
            if (!Perf92.PiecesActive(Config92perf.Trim, Config92perf.Distance)) return;
            if (Headless) return;
            // Pieces without a network view or ZDO are skipped.
            if (w == null || w.m_nview == null || w.m_nview.GetZDO() == null) return;
            Apply(w);
        }

        internal static void SettingsChanged()
        {
            if (Headless) return;
            List<WearNTear> all;
            // Any failure reaching the instance list ends the sweep quietly.
            try { all = WearNTear.s_allInstances; } catch { return; }
            if (all == null) return;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var w = all[i];
                if (w == null) continue;
                // Apply also runs on pieces that are no longer small, or when both trims are off,
                // and this removes their trims. n counts only the pieces left trimmed, and the log
                // line is written only for the first change.
                try { if (Apply(w)) n++; } catch { }
            }
            if (!_loggedChange)
            {
                _loggedChange = true;
                Plugin.Log.LogInfo("P-VAMP-92: look settings changed; " + n + " small piece(s) of " + all.Count + " updated.");
            }
        }

        private static bool _loggedChange;

        internal static bool Apply(WearNTear w)
        {
            var go = w.gameObject;
            var mark = go.GetComponent<PiecePerf92>();
            bool trim = Config92perf.Trim;
            float dist = Config92perf.Distance;
            // small is false whenever both trims are off, so the same call that trims a piece also
            // undoes its trims.
            bool small = Perf92.PiecesActive(trim, dist)
                && Perf92.IsSmall(LongestSide(go), Config92perf.Size);
            if (!small)
            {
                if (mark != null) { mark.RestoreShadows(); mark.RestoreCull(); }
                return false;
            }
            // The marker is added only to small pieces and stays on the piece, so later calls can
            // restore it.
            if (mark == null) mark = go.AddComponent<PiecePerf92>();
            if (trim) mark.TrimShadows();
            else mark.RestoreShadows();
            if (dist > 0f) mark.Cull(dist);
            else mark.RestoreCull();
            return true;
        }

        private static readonly List<Renderer> TmpRenderers = new List<Renderer>();
        /// <summary>
        /// Sizes the piece by the union of the world-space bounds of its enabled mesh and
        /// skinned-mesh renderers in active children; a piece with none measures 0. The shared list
        /// avoids a new allocation per piece and is cleared afterwards so it keeps no renderer
        /// references.
        /// </summary>
        private static float LongestSide(GameObject go)
        {
            TmpRenderers.Clear();
            go.GetComponentsInChildren(false, TmpRenderers);
            bool any = false;
            Bounds box = new Bounds();
            for (int i = 0; i < TmpRenderers.Count; i++)
            {
                var r = TmpRenderers[i];
                if (r == null || !r.enabled) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(r.bounds);
                }
            }
            TmpRenderers.Clear();
            if (!any) return 0f;
            var s = box.size;
            return Perf92.LongestSide(s.x, s.y, s.z);
        }

        internal static float Fov()
        {
            try
            {
                var gc = GameCamera.instance;
                // A field of view of 1 degree or less is treated as unset, and 65 is used instead.
                if (gc != null && gc.m_fov > 1f) return gc.m_fov;
            }
            catch { }
            return 65f;
        }

        internal static float LodBias()
        {
            try { return QualitySettings.lodBias; }
            catch { return 1f; }
        }

        internal static int SmokeBefore()
        {
            // -1 tells SmokeAfter to do nothing. This happens when there is no graphics device or
            // when smoke is at full amount.
            if (Headless || Config92perf.Smoke >= 1f) return -1;
            var ups = Smoke.Instances;
            return ups == null ? -1 : ups.Count;
        }

        internal static void SmokeAfter(int before)
        {
            if (before < 0) return;
            var ups = Smoke.Instances;
            // Acts only when the spawn actually added an instance, and then only on the last one
            // in the list.
            if (ups == null || ups.Count <= before) return;
            if (Perf92.KeepSmoke(ref _smokeAcc, Config92perf.Smoke)) return;
            var comp = ups[ups.Count - 1] as Component;
            if (comp != null) UnityEngine.Object.Destroy(comp.gameObject);
        }

        /// <summary>
        /// Passed by reference to KeepSmoke on every spawn, so its value carries from one spawn to
        /// the next.
        /// </summary>
        private static float _smokeAcc;
    }
}
