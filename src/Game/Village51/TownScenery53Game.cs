/*
 * Builds a town site's non-networked pieces on each client as local objects without a ZDO, driven
 * by keys the server writes into the site's ZDO. Update polls every three seconds and waits until
 * the site reports a finished town with local scenery enabled. It then loads the layout once and
 * compares each plot's signature with the one it last built, and starts the Build coroutine for
 * the first pass or for changed plots. Build spawns the layout's pieces and the people's pieces
 * once each, then rebuilds each changed plot under its own child object, yielding every PerFrame
 * pieces. The static helpers share the Networked cache with the server path: SkipOnServer skips
 * the pieces clients build, and NotePlot writes the per-plot design name and biome that Update and
 * Build later read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Runtime96;
using ZaltaVel.Game.Village56;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Game.Village51
{
    /// <summary>P-VAMP-53-P1, scenery only: a human town site (vg_r51_town montage 3) built on each client
    /// as local objects from the anchor's own record: the layout's pieces, the people's scenery pieces and
    /// each plot's building, rebuilt when a plot's building changes. Networked pieces stay the server's;
    /// the dedicated server builds none of it.</summary>
    internal sealed class TownScenery53Game : MonoBehaviour
    {
        /// <summary>Pieces built a frame before yielding.</summary>
        internal const int PerFrame = 150;

        /// <summary>
        /// Taken in Awake; Update does nothing while it is null or invalid.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// _off stops this component for good (dedicated server, scenery not local here, missing
        /// layout or an error). _busy blocks a new pass while a Build coroutine runs.
        /// </summary>
        private bool _off, _busy;
        /// <summary>
        /// Time.time before which Update does nothing; it moves forward only when a poll gets past
        /// the _off and _busy checks.
        /// </summary>
        private float _next;

        /// <summary>
        /// Loaded on the first poll that reaches it and kept for the component's life; _houses is
        /// derived from it once.
        /// </summary>
        private LayoutFile47 _layout;
        private List<BpHouse51R> _houses;
        /// <summary>
        /// Plot index mapped to the signature last built for it. A plot is queued again only when
        /// its current signature differs.
        /// </summary>
        private readonly Dictionary<int, string> _built = new Dictionary<int, string>();
        /// <summary>
        /// Plot index mapped to the child object holding that plot's pieces, destroyed when the
        /// plot is rebuilt.
        /// </summary>
        private readonly Dictionary<int, GameObject> _plots = new Dictionary<int, GameObject>();
        /// <summary>
        /// Both flags are set when their pass starts, so each of those passes runs at most once.
        /// </summary>
        private bool _partsBuilt;
        private bool _life56;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_off || _busy || Time.time < _next) return;
            // Polls three seconds apart, which limits the ZDO reads and signature checks.
            _next = Time.time + 3f;
            try
            {
                // Returns without setting _off, so the component keeps waiting for the net view
                // and scene.
                if (_nview == null || !_nview.IsValid() || ZNetScene.instance == null) return;
                // the dedicated server builds no scenery
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) { _off = true; return; }
                ZDO zdo = _nview.GetZDO();
                // Any other stage is not ready yet; the next poll checks again.
                if (zdo.GetInt("vg_r51_town", 0) != 3) return;
                string name = zdo.GetString("vg_r51_layout", "");
                // When scenery is not local at this site, the server builds these pieces itself,
                // so this client stops polling.
                if (!VgServer.SceneryAt55_1(zdo, name)) { _off = true; return; }
                if (_layout == null)
                {
                    _layout = Layouts47Game.Get(name);
                    if (_layout == null) { _off = true; return; }
                    // Plot list for the layout, computed once alongside it.
                    _houses = VillageRealise51R.Houses(_layout, null);
                }
                // Unpacked again on every poll, so server edits to the record are picked up.
                SiteRecord53_2 record = SiteRecord53_2.Unpack(zdo.GetString("vg_p532_houses", ""));
                var work = new List<KeyValuePair<int, string>>();
                for (int i = 0; i < _houses.Count; i++)
                {
                    // The signature combines the record entry with the plot's design key that
                    // NotePlot wrote.
                    string sig = PlaceScenery55_1.Signature(record.Get(i),
                        zdo.GetString(TownScenery53_1.KeyPlot(_houses[i].Plot), null));
                    if (sig == null) continue;                 // no building known for this plot yet
                    string built;
                    // A plot last built with signature A that now reads B is queued; one still
                    // reading A is skipped.
                    if (!_built.TryGetValue(i, out built) || built != sig)
                        work.Add(new KeyValuePair<int, string>(i, sig));
                }
                // the layout's own pieces on the first pass, then every plot whose building changed
                if (!_partsBuilt || work.Count > 0)
                {
                    // Set before the coroutine starts; only the end of Build clears it.
                    _busy = true;
                    StartCoroutine(Build(zdo, work));
                }
            }
            catch (Exception e)
            {
                // After any exception this component does not retry.
                _off = true;
                Plugin.Log.LogWarning("Town scenery: " + e.Message);
            }
        }

        /// <summary>
        /// n counts pieces tried across all three phases and yields after every PerFrame of them;
        /// made counts successful spawns for the final log line.
        /// </summary>
        private IEnumerator Build(ZDO z, List<KeyValuePair<int, string>> work)
        {
            Vector3 at = transform.position;
            // Site yaw written on the anchor; World and Rot turn layout-local coordinates into
            // world space with it.
            float yaw = z.GetFloat("vg_r51_yaw", 0f);
            int made = 0, n = 0;
            if (!_partsBuilt)
            {
                // Set before the loop, so a coroutine stopped partway does not repeat the layout
                // pieces.
                _partsBuilt = true;
                // the layout's own pieces; networked ones stay the server's
                foreach (var piece in _layout.Pieces)
                {
                    // Layout pieces use kit names, so they are checked and spawned with hardened
                    // set to true.
                    if (Networked(piece.Prefab, true)) continue;
                    Vector3 spot = VillageRuntime51R.World(at, yaw,
                        piece.Pos[0], piece.Pos[1], piece.Pos[2]);
                    if (Spawn(transform, piece.Prefab, true, spot,
                            Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(
                                piece.Rot[0], piece.Rot[1], piece.Rot[2]), piece.Scale)) made++;
                    // With PerFrame 150, the coroutine yields after pieces 150, 300 and so on,
                    // including pieces that failed to spawn.
                    n++; if (n % PerFrame == 0) yield return null;
                }
            }

            if (!_life56)
            {
                _life56 = true;
                // P-VAMP-56-W2: the people's scenery pieces, once
                foreach (var piece in LifeGame56_2.SceneryPieces(_layout.Name, z))
                {
                    var spot = VillageRuntime51R.World(at, yaw, piece.Pos[0], piece.Pos[1], piece.Pos[2]);
                    Quaternion rot = LifeGame56_2.Rot(piece, yaw);
                    if (Spawn(transform, piece.Prefab, true, spot, rot, piece.Scale)) made++;
                    n++; if (n % PerFrame == 0) yield return null;
                }
            }

            SettlementDef51R settlement = Settlements51R.ByLayout(_layout.Name);
            // The biome written by NotePlot wins; otherwise the settlement's biome for this layout
            // is used, and 0 if the layout has none.
            VillageBiome51 biome = (VillageBiome51)z.GetInt("vg_p53_1_biome",
                settlement != null ? (int)settlement.Biome : 0);
            // The seed depends only on the site's x and z here, so it does not change between
            // passes.
            int seed = Settlements51R.SeedAt(at.x, at.z);
            foreach (var work1 in work)
            {
                HouseBuild51R build = null;
                bool was = false;
                try
                {
                    // was comes back true when the named design is not installed and a kit build
                    // is used instead.
                    build = PlaceScenery55_1.Realise(_houses[work1.Key], biome,
                        work1.Value, VillageRuntime51R.Designs(), seed, out was);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Town scenery plot " + _houses[work1.Key].Plot + ": " + e.Message); }
                if (was) Plugin.Log.LogWarning("Town scenery " + _houses[work1.Key].Plot + ": '" + work1.Value +
                    "' is not installed here; its kit stand-in is shown instead.");
                GameObject old;
                // The plot's old pieces go before the new holder is made, so the two never show
                // together.
                if (_plots.TryGetValue(work1.Key, out old) && old != null) Destroy(old);
                var plot = new GameObject("VG_TownScenery_plot" + work1.Key);
                // With worldPositionStays false the holder sits at the site's transform. Pieces
                // are placed by world position through Instantiate.
                plot.transform.SetParent(transform, false);
                _plots[work1.Key] = plot;
                _built[work1.Key] = work1.Value;
                if (build == null) continue;
                foreach (var piece in build.Pieces)
                {
                    // Design pieces use their names as stored (hardened false); kit builds are
                    // resolved to kit names first.
                    if (Networked(piece.Prefab, !build.IsDesign)) continue;
                    if (Spawn(plot.transform, piece.Prefab, !build.IsDesign,
                            VillageRuntime51R.World(at, yaw, piece.X, piece.Y, piece.Z),
                            VillageRuntime51R.Rot(piece.Rot, yaw), piece.Scale)) made++;
                    n++; if (n % PerFrame == 0) yield return null;
                }
                build = null;
            }
            Plugin.Log.LogInfo(string.Format("Town scenery {0} at ({1:0},{2:0}): {3} plot(s), " +
                "{4} scenery pieces built here.", _layout.Name, at.x, at.z, work.Count, made));
            // Cleared only here, so a coroutine stopped early keeps Update from starting another
            // pass.
            _busy = false;
        }

        /// <summary>Spawn a prefab already placed, without a ZDO (the game's own way for world scenery),
        /// physics cut off and scene logic removed. A hardened piece is resolved to its kit name first.</summary>
        private static bool Spawn(Transform parent, string prefab, bool hardened, Vector3 pos,
            Quaternion rot, float scale)
        {
            // A null name from ResolveName, or a prefab ZNetScene does not know, returns false and
            // is not counted in made.
            string target = hardened ? LayoutBuilder.ResolveName(prefab) : prefab;
            GameObject source = target != null ? ZNetScene.instance.GetPrefab(target) : null;
            if (source == null) return false;
            // While the flag is set, ZNetView skips its setup, so the copy gets no ZDO. finally
            // resets it even if Instantiate throws, so other spawns are not affected.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = Instantiate(source, pos, rot, parent); }
            finally { ZNetView.m_forceDisableInit = false; }
            // A scale of 0 or below, or within 0.0001 of 1, is ignored; 1.5 multiplies the
            // prefab's own localScale by 1.5.
            if (scale > 0f && Math.Abs(scale - 1f) > 0.0001f) go.transform.localScale *= scale;
            MakeScenery(go);
            return true;
        }

        /// <summary>
        /// Runs up to four passes over all MonoBehaviours, last first. A component counts as stuck
        /// if DestroyImmediate throws or it still exists afterwards, and a pass with none stuck
        /// ends the loop. Rigidbodies are removed afterwards.
        /// </summary>
        internal static void MakeScenery(GameObject go)
        {
            // a few passes, last component first, so components other components depend on go once
            // those are gone
            for (int pass = 0; pass < 4; pass++)
            {
                int stuck = 0;
                var recs = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = recs.Length - 1; i >= 0; i--)
                {
                    var mb = recs[i];
                    if (mb == null) continue;
                    try { DestroyImmediate(mb); } catch { stuck++; }
                    if (mb != null) stuck++;
                }
                if (stuck == 0) break;
            }
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
        }

        /// <summary>Whether a kit piece is networked (ZNetView) by the game itself: doors, beds, stations,
        /// containers, furnaces, fires, signs, stands carry one and keep their own builder's copy (P-VAMP-55-W2).</summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Results are cached per name and mode. The "h:" and "v:" prefixes keep a resolved lookup
        /// and a raw lookup of the same name apart.
        /// </summary>
        internal static bool Networked(string prefab, bool hardened)
        {
            // An empty name counts as not networked.
            if (string.IsNullOrEmpty(prefab)) return false;
            string key = (hardened ? "h:" : "v:") + prefab;
            bool was;
            if (Cache.TryGetValue(key, out was)) return was;
            string target = hardened ? LayoutBuilder.ResolveName(prefab) : prefab;
            GameObject go = target != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(target) : null;
            // A prefab that cannot be found counts as networked, so clients skip it and the server
            // keeps it. Lights and chairs count as networked too.
            was = go == null || go.GetComponentInChildren<Door>(true) != null
                  || go.GetComponentInChildren<Bed>(true) != null
                  || go.GetComponentInChildren<CraftingStation>(true) != null
                  || go.GetComponentInChildren<StationExtension>(true) != null
                  || go.GetComponentInChildren<Container>(true) != null
                  || go.GetComponentInChildren<Fireplace>(true) != null
                  || go.GetComponentInChildren<Light>(true) != null
                  || go.GetComponentInChildren<Chair>(true) != null
                  || go.GetComponentInChildren<Sign>(true) != null
                  || go.GetComponentInChildren<ItemStand>(true) != null
                  || go.GetComponentInChildren<Smelter>(true) != null
                  || go.GetComponentInChildren<Fermenter>(true) != null
                  || go.GetComponentInChildren<Beehive>(true) != null
                  || go.GetComponentInChildren<CookingStation>(true) != null;
            Cache[key] = was;
            return was;
        }

        /// <summary>P-VAMP-55-W2 server path: a piece the clients build as local scenery at this site is
        /// skipped by the server.</summary>
        internal static bool SkipOnServer(ZDO anchor, string layoutName, string prefab, bool hardened)
        {
            // The inverse of the client test in Build, which spawns only pieces Networked reports
            // false for, at sites where scenery is local.
            return VgServer.SceneryAt55_1(anchor, layoutName) && !Networked(prefab, hardened);
        }

        internal static void NotePlot(ZDO site, string layoutName, BpHouse51R m, HouseBuild51R b,
            VillageBiome51 biome)
        {
            // Does nothing unless the site has local scenery and both the plot and its build are
            // given.
            if (site == null || m == null || b == null || !VgServer.SceneryAt55_1(site, layoutName)) return;
            // Compares against SiteHash; an anchor of any other prefab is handed to
            // VgServer.NotePlot55_1 instead.
            if (site.GetPrefab() != SiteHash) { VgServer.NotePlot55_1(site, m, b); return; }
            // Takes ownership for this session before writing the two keys.
            if (!site.IsOwner()) site.SetOwner(ZDOMan.GetSessionID());
            // A kit build stores an empty string. This key is the second argument Update passes to
            // Signature for the plot.
            site.Set(TownScenery53_1.KeyPlot(m.Plot), b.IsDesign ? b.DesignName : "");
            // Build reads this biome first, ahead of the settlement's own.
            site.Set("vg_p53_1_biome", (int)biome);
        }

        /// <summary>
        /// Stable hash of the site prefab name, compared with ZDO.GetPrefab in NotePlot.
        /// </summary>
        private static readonly int SiteHash = StringExtensionMethods.GetStableHashCode("VG_VillageSite");
    }
}
