/*
 * Each elder altar tracks its awake instances and, on the owning client only, moves itself
 * vertically onto the highest solid surface below it. Update polls once per second, waits 2 s
 * after Awake, and retries the snap until it succeeds or 60 s pass. It then stores a flag in the
 * ZDO so later owners and reloads skip the snap and disable the component at once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    /// <summary>
    /// Snaps the offering bowl to the floor underneath it, once, once the ground has streamed in.
    /// </summary>
    internal sealed class VgElderAltar : MonoBehaviour
    {
        internal const string SnappedKey = "vg_altar_snapped";
        /// <summary>
        /// Filled by Awake and emptied by OnDestroy, so it holds only altars that still exist.
        /// </summary>
        internal static readonly HashSet<VgElderAltar> Live = new HashSet<VgElderAltar>();
        /// <summary>
        /// The layer mask is built on first use and shared by all altars.
        /// </summary>
        private static int _mask = -1;
        private ZNetView _nview;
        private float _start;
        private float _next;
        public string ElderId = "";

        internal ElderDef Def
        {
            get { return ElderDefs.ById(ElderId); }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _start = Time.time;
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Only the owner moves the altar and writes the ZDO, which avoids conflicting writes
            // from other clients.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetBool(SnappedKey, false))
            {
                enabled = false;
                return;
            }
            if (Time.time - _start < 2f) return;
            float dy;
            // After 60 s the flag is set even without a hit, so the altar stops trying.
            if (TrySnap(out dy) || Time.time - _start > 60f)
            {
                zdo.Set(SnappedKey, true);
                Plugin.Log.LogInfo(Utils.GetPrefabName(gameObject) + ": floor snap " +
                    (Mathf.Abs(dy) > 0f ? "moved " + dy.ToString("0.00") + " m" : "found nothing / not needed") +
                    " at (" + transform.position.x.ToString("0") + "," + transform.position.y.ToString("0") + "," + transform.position.z.ToString("0") + ").");
                enabled = false;
            }
        }

        private bool TrySnap(out float dy)
        {
            dy = 0f;
            if (_mask < 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Physics.SyncTransforms();
            // The ray starts 3 m above the altar and runs 9 m down, so floors from 3 m above to 6
            // m below the altar count.
            RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 3f, Vector3.down, 9f, _mask, QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            foreach (RaycastHit h in hits)
            {
                // The altar's own colliders and rigidbody objects are ignored, so the altar cannot
                // snap onto itself or loose debris.
                if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.collider.attachedRigidbody != null) continue;
                if (h.point.y > top) top = h.point.y;
            }
            if (float.IsNegativeInfinity(top)) return false;
            dy = top - transform.position.y;
            // Within 5 cm counts as already seated and needs no move.
            if (Mathf.Abs(dy) < 0.05f)
            {
                dy = 0f;
                return true;
            }
            Vector3 np = transform.position;
            np.y = top;
            transform.position = np;
            // Writing the ZDO position saves and syncs the move; otherwise only this client's
            // transform would change.
            _nview.GetZDO().SetPosition(np);
            return true;
        }
    }
}
