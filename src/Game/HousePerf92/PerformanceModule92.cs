/*
 * Lowers the rendering cost of building pieces and smoke, with each change kept reversible.
 * PiecePerf92 sits on a piece. It turns the piece's mesh shadows off while remembering their
 * modes, and culls the piece at a distance by pulling in the last level of its own LOD groups, or
 * by adding a one-level group where it has none. RestoreShadows and RestoreCull undo each change
 * from the saved state. Two Harmony patches, skipped on a headless instance, hand each new
 * WearNTear piece and each smoke spawn to Perf92Game, swallowing every exception so the game's
 * method goes on.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.HousePerf92
{
    // Per-piece shadow trim and distance cull, each with its restore.
    internal sealed class PiecePerf92 : MonoBehaviour
    {
        /// <summary>
        /// Non-null means the shadow trim is in effect. Entries pair by index with _modes.
        /// </summary>
        private Renderer[] _shadowed;
        private ShadowCastingMode[] _modes;
        /// <summary>
        /// At most one of _ours and _theirs is set at a time.
        /// </summary>
        private LODGroup _ours;
        private LODGroup[] _theirs;
        /// <summary>
        /// The original last-level heights, by index of _theirs, used by RestoreCull.
        /// </summary>
        private float[] _theirHeights;

        internal void TrimShadows()
        {
            // A second trim would record Off as the original mode, so it is refused.
            if (_shadowed != null) return;
            var all = GetComponentsInChildren<Renderer>(true);
            var meshes = new List<Renderer>(all.Length);
            foreach (var r in all)
            {
                // Only mesh and skinned-mesh renderers lose their shadows; other renderer kinds
                // keep theirs.
                if (r is MeshRenderer || r is SkinnedMeshRenderer) meshes.Add(r);
            }
            _shadowed = meshes.ToArray();
            _modes = new ShadowCastingMode[_shadowed.Length];
            for (int i = 0; i < _shadowed.Length; i++)
            {
                _modes[i] = _shadowed[i].shadowCastingMode;
                _shadowed[i].shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        internal void RestoreShadows()
        {
            if (_shadowed == null) return;
            for (int i = 0; i < _shadowed.Length; i++)
            {
                // Renderers destroyed since the trim compare equal to null and are skipped.
                if (_shadowed[i] != null) _shadowed[i].shadowCastingMode = _modes[i];
            }
            _shadowed = null;
            _modes = null;
        }

        private static float WorldSize(LODGroup group)
        {
            var scale = group.transform.lossyScale;
            // group.size is in local units; it is scaled by the longest axis, taken as absolute
            // values so mirrored pieces are measured correctly.
            return group.size * Perf92.LongestSide(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        }

        // Pieces with their own LOD groups get their last level pulled in;
        // pieces without one get a single-level group of ours.
        internal void Cull(float distance)
        {
            float fov = Perf92Game.Fov();
            float bias = Perf92Game.LodBias();
            // The first call picks a path, which is kept until RestoreCull.
            if (_ours == null && _theirs == null)
            {
                var groups = GetComponentsInChildren<LODGroup>(true);
                if (groups.Length != 0)
                {
                    _theirs = groups;
                    _theirHeights = new float[groups.Length];
                    for (int i = 0; i < groups.Length; i++)
                    {
                        var levels = groups[i].GetLODs();
                        // An empty group records 0 as its original height.
                        _theirHeights[i] = levels.Length != 0 ? levels[levels.Length - 1].screenRelativeTransitionHeight : 0f;
                    }
                }
                else
                {
                    _ours = gameObject.AddComponent<LODGroup>();
                    // The 0.01 height is only a starting value; it is overwritten just below.
                    _ours.SetLODs(new[] { new LOD(0.01f, GetComponentsInChildren<Renderer>(true)) });
                    _ours.RecalculateBounds();
                }
            }
            if (_ours != null)
            {
                var lods = _ours.GetLODs();
                if (lods.Length == 0) return;
                lods[0].screenRelativeTransitionHeight = Perf92.CullHeight(WorldSize(_ours), distance, fov, bias);
                _ours.SetLODs(lods);
                return;
            }
            for (int i = 0; i < _theirs.Length; i++)
            {
                var group = _theirs[i];
                if (group == null) continue;
                var lods = group.GetLODs();
                if (lods.Length == 0) continue;
                int last = lods.Length - 1;
                // The level above is passed along with the original height; with a single level, 1
                // stands in for it.
                float above = last > 0 ? lods[last - 1].screenRelativeTransitionHeight : 1f;
                lods[last].screenRelativeTransitionHeight = Perf92.LastLodHeight(_theirHeights[i],
                    Perf92.CullHeight(WorldSize(group), distance, fov, bias), above);
                group.SetLODs(lods);
            }
        }

        internal void RestoreCull()
        {
            if (_ours != null)
            {
                // Destroy takes effect at the end of the frame.
                Destroy(_ours);
                _ours = null;
            }
            if (_theirs == null) return;
            for (int i = 0; i < _theirs.Length; i++)
            {
                var group = _theirs[i];
                if (group == null) continue;
                var lods = group.GetLODs();
                if (lods.Length == 0) continue;
                // Puts back the height recorded on the first cull.
                lods[lods.Length - 1].screenRelativeTransitionHeight = _theirHeights[i];
                group.SetLODs(lods);
            }
            _theirs = null;
            _theirHeights = null;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class SmallPiecePatch92
    {
        /// <summary>
        /// Returning false on a headless instance makes Harmony skip this patch.
        /// </summary>
        private static bool Prepare() => !Perf92Game.Headless;
        private static void Postfix(WearNTear __instance)
        {
            try { Perf92Game.OnPiece(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class SmokeAmountPatch92
    {
        private static bool Prepare() => !Perf92Game.Headless;
        private static void Prefix(out int __state)
        {
            // A value of -1 reaches SmokeAfter whenever SmokeBefore throws.
            __state = -1;
            try { __state = Perf92Game.SmokeBefore(); } catch { }
        }
        private static void Postfix(int __state)
        {
            try { Perf92Game.SmokeAfter(__state); } catch { }
        }
    }
}
