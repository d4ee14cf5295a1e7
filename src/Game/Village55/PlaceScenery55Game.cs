/*
 * Builds village scenery on the client from one persistent holder object whose ZDO stores a layout
 * name, yaw, biome, seed and per-plot keys. Every few seconds Update derives each house plot's
 * signature from the site record on the anchor ZDO and that plot's key, then compares it with what
 * it last built. Plots that differ go to the Build coroutine, which replaces each plot's child
 * object and spreads instantiation across frames. A dedicated server, a missing layout or any
 * exception in Update switches the component off for good. Install and Register add the holder
 * prefab once, after the vanilla prefabs exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village56;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Perf101;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Game.Village55
{
    // The per-plot scenery root: one persistent ZDO holds a layout name and each plot's
    // desired signature; the plots build their own pieces under the holder.
    internal sealed class PlaceScenery55Game : MonoBehaviour
    {
        /// <summary>
        /// Pieces handled before the coroutine yields a frame, counted across plots: 400 pieces
        /// yield after the 150th and the 300th.
        /// </summary>
        internal const int PerFrame = 150;
        /// <summary>
        /// Seconds between signature checks.
        /// </summary>
        internal const float LookSeconds = 3f;

        private ZNetView _nview;
        private float _next;
        /// <summary>
        /// _off stops Update permanently, _busy blocks checks while a Build runs, and _life56 lets
        /// the life village build once per component.
        /// </summary>
        private bool _off, _busy, _life56;
        /// <summary>
        /// Plot index to the signature last built; _plots maps the same index to that plot's child
        /// object.
        /// </summary>
        private Dictionary<int, string> _built = new Dictionary<int, string>();
        private Dictionary<int, GameObject> _plots = new Dictionary<int, GameObject>();
        private LayoutFile47 _layout;                      // resolved once, by name
        private List<BpHouse51R> _houses;                  // its houses, computed once
        // Memoised by text: a changed record is a new string and misses on its own.
        private TextMemo101<SiteRecord53_2> _record = new TextMemo101<SiteRecord53_2>();

        /// <summary>
        /// Static, so the prefab is registered once for all instances.
        /// </summary>
        private static bool _registered;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (_off || _busy || Time.time < _next) return;
            _next = Time.time + LookSeconds;
            try
            {
                // Missing pieces just wait for the next look, while a dedicated server switches
                // the component off.
                if (_nview == null || !_nview.IsValid() || ZNetScene.instance == null || ZDOMan.instance == null) return;
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) { _off = true; return; }
                // With the TownScenery setting off, the check repeats every 3 seconds without
                // building.
                if (!Config53_1.TownScenery) return;

                ZDO z = _nview.GetZDO();
                // The layout and its house list are resolved on the first successful look and then
                // kept; a layout name not loaded here disables the component.
                if (_layout == null)
                {
                    _layout = Layouts47Game.Get(z.GetString("vg_p55_1_layout", ""));
                    if (_layout == null)
                    {
                        _off = true;
                        Plugin.Log.LogWarning("Village scenery: layout '" + z.GetString("vg_p55_1_layout", "")
                            + "' is not loaded here.");
                        return;
                    }
                    _houses = VillageRealise51R.Houses(_layout, null);
                }
                // The one record, once, not once per plot.
                // The anchor that owns the record, without a throwaway id per look.
                ZDO anchor = ZDOMan.instance.GetZDO(z.GetZDOID(ZDO.GetHashZDOID("vg_p55_1_anchor")));
                // Without an anchor ZDO, every plot gets an empty record.
                SiteRecord53_2 record = anchor != null
                    ? _record.Get(anchor.GetString("vg_p532_houses", ""), SiteRecord53_2.Unpack)
                    : new SiteRecord53_2();
                List<KeyValuePair<int, string>> work = new List<KeyValuePair<int, string>>();
                for (int i = 0; i < _houses.Count; i++)
                {
                    // A null signature skips the plot and leaves whatever it had. A plot is queued
                    // when it was never built or was built with another signature.
                    string sig = PlaceScenery55_1.Signature(record.Get(i), z.GetString(TownScenery53_1.KeyPlot(_houses[i].Plot), null));
                    if (sig == null) continue;
                    string built;
                    if (!_built.TryGetValue(i, out built) || built != sig) work.Add(new KeyValuePair<int, string>(i, sig));
                }
                // _busy holds until the coroutine ends, so a second Build cannot start over the
                // first.
                if (work.Count > 0) { _busy = true; StartCoroutine(Build(z, work)); }
            }
            catch (Exception e) { _off = true; Plugin.Log.LogWarning("Village scenery: " + e.Message); }
        }

        // Each plot is its own child of the holder; the work yields every PerFrame pieces.
        private IEnumerator Build(ZDO z, List<KeyValuePair<int, string>> work)
        {
            // Position, yaw, biome and seed are read once at the start, so changes during the
            // build apply only on a later pass.
            Vector3 at = transform.position;
            float yaw = z.GetFloat("vg_p55_1_yaw", 0f);
            VillageBiome51 biome = (VillageBiome51)z.GetInt("vg_p55_1_biome", 0);
            int seed = z.GetInt("vg_p55_1_seed", 0);
            int n = 0; int made = 0;

            // Each plot: its pieces are rebuilt whole whenever its signature changes.
            foreach (KeyValuePair<int, string> it in work)
            {
                BpHouse51R plan = _houses[it.Key];
                HouseBuild51R hb = null; bool miss = false;
                try
                {
                    // A throw leaves hb null; the plot still gets an empty child and its signature
                    // is recorded, so it is built again only when its signature changes.
                    hb = PlaceScenery55_1.Realise(plan, biome, it.Value, VillageRuntime51R.Designs(), seed, out miss);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Village scenery plot " + plan.Plot + ": " + e.Message); }
                if (miss) Plugin.Log.LogWarning("Village scenery " + plan.Plot + ": '" + it.Value
                    + "' is not installed here; its kit stand-in is shown instead.");
                // The plot's old child, if any, is destroyed and replaced by a fresh empty one.
                if (_plots.TryGetValue(it.Key, out GameObject old) && old != null) Destroy(old);
                GameObject plot = new GameObject("VG_PlaceScenery55_plot" + it.Key);
                plot.transform.SetParent(transform, false);
                _plots[it.Key] = plot;
                _built[it.Key] = it.Value;
                if (hb == null) continue;

                // Networked pieces are left out of the scenery.
                bool acted = hb.IsDesign;
                // Design builds spawn prefabs as named, while kit builds ask for hardened names.
                foreach (RealPiece51R p in hb.Pieces)
                {
                    if (TownScenery53Game.Networked(p.Prefab, !acted)) continue;
                    if (Spawn(plot.transform, p.Prefab, !acted,
                              VillageRuntime51R.World(at, yaw, p.X, p.Y, p.Z),
                              VillageRuntime51R.Rot(p.Rot, yaw), p.Scale))
                        made++;
                    // The counter runs across all plots and the life pieces, so the per-frame
                    // limit is shared.
                    if (++n % PerFrame == 0) yield return null;
                }
                hb = null;
            }

            // The life village, once, not once per plot.
            if (!_life56)
            {
                // Set before building, so the life pieces are attempted once even if none of them
                // resolve.
                _life56 = true;
                ZDO anchor = ZDOMan.instance.GetZDO(
                    z.GetZDOID(ZDO.GetHashZDOID("vg_p55_1_anchor")));
                GameObject life = new GameObject("VG_PlaceScenery55_life56");
                life.transform.SetParent(transform, false);
                foreach (LayoutPiece47 p in LifeGame56_2.SceneryPieces(_layout.Name, anchor))
                {
                    if (Spawn(life.transform, p.Prefab, true,
                              VillageRuntime51R.World(at, yaw, p.Pos[0], p.Pos[1], p.Pos[2]),
                              LifeGame56_2.Rot(p, yaw), p.Scale))
                        made++;
                    if (++n % PerFrame == 0) yield return null;
                }
            }

            Plugin.Log.LogDebug($"Village scenery at ({at.x:0},{at.z:0}): {work.Count} plot(s), {made} scenery pieces built here.");
            _busy = false;
        }

        // The hardened name when asked for, else the prefab as given; instantiated with network init held off.
        private static bool Spawn(Transform parent, string prefab, bool hardened,
                                  Vector3 pos, Quaternion rot, float scale)
        {
            // Hardened names go through LayoutBuilder.ResolveName. A null name or a prefab unknown
            // to ZNetScene spawns nothing and returns false, which keeps it out of the made count.
            string resolved = hardened ? LayoutBuilder.ResolveName(prefab) : prefab;
            GameObject pf = resolved != null ? ZNetScene.instance.GetPrefab(resolved) : null;
            if (pf == null) return false;
            GameObject go;
            // m_forceDisableInit makes the copy's ZNetView skip its network setup, and the finally
            // restores the flag even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { go = UnityEngine.Object.Instantiate(pf, pos, rot, parent); }
            finally { ZNetView.m_forceDisableInit = false; }
            // Scale multiplies the prefab's own scale, and is skipped at 0 or below or within
            // 0.0001 of 1.
            if (scale > 0f && Mathf.Abs(scale - 1f) > 0.0001f) go.transform.localScale *= scale;
            TownScenery53Game.MakeScenery(go);
            return true;
        }

        // --- the registration ------------------------------------------------------------------
        internal static void Install()
        {
            // Subscribes once; Register unsubscribes itself when it runs.
            if (_registered) return;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            if (_registered) return;
            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // Colliders and mesh parts are stripped so the holder has no collision or mesh.
                // Its ZNetView is made persistent so the ZDO with the layout and plot keys is
                // kept.
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab("VG_PlaceScenery55", true);
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (MeshRenderer m in go.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(m);
                foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                // Every instance of the prefab then runs the checks in Update.
                go.AddComponent<PlaceScenery55Game>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            }
            catch (Exception e) { Plugin.Log.LogError("Village scenery holder not registered: " + e.Message); }
        }
    }
}
