using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic.Catalogue92;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Catalogue92ui
{
    /// <summary>The aim ghost you place a catalogue build with: a footprint box that follows the crosshair
    /// with a live blocker check (the box's outline turns red and the blockers themselves are marked with
    /// beams), the scroll wheel to turn it, and the build itself standing in the box while you choose
    /// (left out on a big build, where only the box is shown). The design is asked from the server once per
    /// key and kept; a key the server does not know is answered with an empty design and one message.
    ///
    /// Clicks go through VgInput.TakeInput, so a click another window takes is not a placement. Esc or a
    /// right-click closes the preview.
    /// </summary>
    internal static class PlacePreview92
    {
        // ----- one preview -----

        private static CatalogueEntry92 _entry;
        private static BlueprintFile47 _bp;
        private static Box92 _box;
        private static float _yaw, _scanAt, _flashUntil;
        private static Vector3 _at;
        private static bool _hit;
        private static GameObject _root, _ghosts;
        private static LineRenderer _outline;
        private static readonly List<LineRenderer> Markers = new List<LineRenderer>();
        private static List<Vector3> _blockers = new List<Vector3>();
        private static List<Vector3> _serverBlockers = new List<Vector3>();
        private static float _lastX = float.NaN, _lastZ = float.NaN, _lastYaw;
        private static Material _lineMat;
        private static GUIStyle _style;
        private static int _stoppedFrame = -1;

        // The decoded designs, keyed by entry key: asked for once, then kept, so reopening a preview is free.
        // No file is read here -- the server has the only copy of them.
        private static readonly Dictionary<string, BlueprintFile47> Designs =
            new Dictionary<string, BlueprintFile47>(StringComparer.Ordinal);

        internal static bool Active { get { return _entry != null; } }

        /// <summary>True while a preview is open or until the end of the frame one was closed on, so the Esc
        /// handling further up can tell the one Esc that closed it apart from the next one (which should open
        /// the Escape menu if one is wanted).</summary>
        internal static bool HoldsEscape { get { return Active || Time.frameCount == _stoppedFrame; } }

        internal static void Start(CatalogueEntry92 e)
        {
            // Stop runs first so an earlier preview's root, markers and blockers never carry over
            // into this one.
            Stop();
            if (e == null) { return; }
            _entry = e;
            // Starts the turn from the player's facing, snapped to 22.5° steps: facing 100° gives
            // 100 / 22.5 = 4.44, rounded to 4, so 90°.
            _yaw = Player.m_localPlayer != null ? PlaceRules92.Turn(Mathf.Round(Player.m_localPlayer.transform.eulerAngles.y / 22.5f) * 22.5f, 0) : 0f;
            _lastX = float.NaN;
            BlueprintFile47 cached;
            if (Designs.TryGetValue(e.Key, out cached)) { Use(cached); }
            else { VgNet.ToServer("VG_L92AskDesign", VgNet.Pkg(e.Key)); }
        }

        internal static void Stop()
        {
            // _stoppedFrame is set only when a preview was actually open, so HoldsEscape stays
            // true for the rest of the frame that closed it.
            if (_entry != null) { _stoppedFrame = Time.frameCount; }
            _entry = null;
            _bp = null;
            _hit = false;
            _blockers = new List<Vector3>();
            _serverBlockers = new List<Vector3>();
            // Destroying the root also destroys the outline, the markers and the ghosts, which are
            // all its children; the references are dropped to match.
            if (_root != null) { UnityEngine.Object.Destroy(_root); }
            _root = null;
            _ghosts = null;
            _outline = null;
            Markers.Clear();
        }

        /// <summary>The reply to the request: the design, or none when the key is not one the server knows.
        /// A design for a book the player has already closed is kept for the next time they open it.</summary>
        internal static void OnDesign(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            string text = pkg.ReadString();
            // An empty text means the server has no such key. Nothing is cached then, so the next
            // Start asks again.
            if (string.IsNullOrEmpty(text))
            {
                if (_entry != null && _entry.Key == key) { Show(VgText.L("$vg_l92_unknown")); Stop(); }
                return;
            }
            BlueprintFile47 file = Blueprint47.Read(text, BlueprintFormat47.Blueprint, new List<string>());
            // The design is cached even when the preview was closed or switched meanwhile; it is
            // only applied if the same key is still open.
            Designs[key] = file;
            if (_entry != null && _entry.Key == key) { Use(file); }
        }

        /// <summary>The server's note about one attempt: its message, and the blockers it found, which are
        /// marked for a few seconds. A placement of the open entry closes the preview.</summary>
        internal static void OnPlaced(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            string token = pkg.ReadString();
            string blockers = pkg.ReadString();
            Show(VgText.Resolve(token));
            List<Vector3> found = new List<Vector3>();
            foreach (float[] b in Obstacles92.Read(blockers))
            {
                // Blocker spots arrive as x,z pairs, so the height is taken from the ground there,
                // or from the last aim point when no zone system exists.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(b[0], 0f, b[1])) : _at.y;
                found.Add(new Vector3(b[0], ground, b[1]));
            }
            _serverBlockers = found;
            if (found.Count > 0) { _flashUntil = Time.time + 6f; }
            // Only a placed token for the open key closes the preview. Any other answer leaves it
            // open so the player can move or turn and try again.
            if (token.StartsWith("$vg_l92_placed", StringComparison.Ordinal)
                && _entry != null && _entry.Key == key)
            { Stop(); }
        }

        private static void Show(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(text)) { p.Message(MessageHud.MessageType.Center, text); }
        }

        private static void Use(BlueprintFile47 bp)
        {
            _bp = bp;
            _box = Footprint92.Of(bp);
            // Use can run again for a preview that already has a root, for example on a second
            // design reply, so the old root is destroyed rather than stacked.
            if (_root != null) { UnityEngine.Object.Destroy(_root); }
            Markers.Clear();
            _root = new GameObject("VG_L92Preview");
            _outline = Line(_root.transform, new Color(0.4f, 0.9f, 1f, 1f), 0.08f);
            if (!PlaceRules92.LightPreview(bp.Pieces.Count, Config92ui.LightLimit)) { BuildGhosts(bp); }
            // else: only the box -- a big build is not rendered at aim time.
        }

        // ----- per frame -----

        internal static void ClientUpdate(Player p)
        {
            if (_entry == null) { return; }
            // Checked before the design has arrived, so a preview still loading can be closed the
            // same way.
            if (p == null || p.IsDead() || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Stop(); return; }
            if (_bp == null) { return; }

            // The ±0.01 dead zone keeps scroll-wheel noise from turning the build.
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (scroll > 0.01f) { _yaw = PlaceRules92.Turn(_yaw, 1); }
            else if (scroll < -0.01f) { _yaw = PlaceRules92.Turn(_yaw, -1); }

            _hit = Aim(out _at);
            if (_root != null)
            {
                _root.SetActive(_hit);
                if (_hit) { _root.transform.position = _at; _root.transform.rotation = Quaternion.Euler(0f, _yaw, 0f); }
            }
            if (!_hit) { return; }

            DrawOutline();
            // The blocker scan runs at most every 0.3 s. The outline is redrawn every frame, but
            // its colour follows the latest scan.
            if (Time.time >= _scanAt)
            {
                _scanAt = Time.time + 0.3f;
                _blockers = Obstacles92Game.Find(_box, _at, _yaw);
            }
            DrawMarkers();

            if (Input.GetMouseButtonDown(0) && VgInput.TakeInput()) { Click(); }
        }

        /// <summary>A left-click: place when clear; when blocked, the first press is held back and explained,
        /// and (when allowed) the second press on the same spot and turn is the decision to do it anyway.</summary>
        private static void Click()
        {
            bool anyway = false;
            if (_blockers.Count > 0)
            {
                // The first press on a blocked spot only remembers the spot and turn. A confirming
                // press must match them and needs AnywayOn; without AnywayOn a blocked spot never
                // sends a request.
                if (!(Config92ui.AnywayOn && PlaceRules92.SameSpot(_lastX, _lastZ, _lastYaw, _at.x, _at.z, _yaw)))
                {
                    _lastX = _at.x; _lastZ = _at.z; _lastYaw = _yaw;
                    _flashUntil = Time.time + 3f;
                    Show(VgText.L(Config92ui.AnywayOn ? "$vg_l92ui_blocked_anyway" : "$vg_l92ui_blocked", _blockers.Count));
                    return;
                }
                anyway = true;  // the confirming press
            }
            // Clears the remembered press, so any later blocked attempt starts again with a
            // held-back press.
            _lastX = float.NaN;
            VgNet.ToServer("VG_L92Place", VgNet.Pkg(_entry.Key, _at, _yaw, anyway));
        }

        private static bool Aim(out Vector3 at)
        {
            at = Vector3.zero;
            GameCamera cam = GameCamera.instance;
            if (cam == null) { return false; }
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "vehicle");
            Transform t = cam.transform;
            RaycastHit hit;
            // The aim reach is 60 m and trigger colliders are ignored. The ghosts have no
            // colliders left, so the ray cannot land on the preview itself.
            if (!Physics.Raycast(t.position, t.forward, out hit, 60f, mask, QueryTriggerInteraction.Ignore)) { return false; }
            at = hit.point;
            return true;
        }

        // ----- drawing -----

        private static Material LineMaterial()
        {
            if (_lineMat != null) { return _lineMat; }
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            // HideAndDontSave keeps the shared material out of the scene and stops it being
            // unloaded with it. When no shader is found, lines keep their default material.
            _lineMat = shader != null ? new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "VG_L92Line" } : null;
            return _lineMat;
        }

        private static LineRenderer Line(Transform parent, Color c, float width)
        {
            GameObject go = new GameObject("VG_L92Line");
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.startWidth = lr.endWidth = width;
            Material m = LineMaterial();
            if (m != null) { lr.sharedMaterial = m; }
            lr.startColor = lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private static void DrawOutline()
        {
            if (_outline == null) { return; }
            List<float[]> c = Footprint92.Corners(_box, _at.x, _at.z, _yaw);
            float floor = _at.y + 0.05f;
            // The box is at least 1 m tall: a build with MaxY 0.4 is still drawn 1 m high. The
            // floor line sits 0.05 m above the hit point.
            float top = _at.y + Mathf.Max(1f, _box.Empty ? 1f : _box.MaxY);
            List<Vector3> pts = new List<Vector3>();
            // i % 4 wraps back to the first corner to close each loop. The path is the bottom loop
            // (5 points), then the top loop with a down-and-up stroke at each corner for the
            // vertical edges: 5 + 5 + 4×2 = 18 points.
            for (int i = 0; i <= 4; i++) { pts.Add(new Vector3(c[i % 4][0], floor, c[i % 4][1])); }
            for (int i = 0; i <= 4; i++)
            {
                pts.Add(new Vector3(c[i % 4][0], top, c[i % 4][1]));
                if (i < 4) { pts.Add(new Vector3(c[i % 4][0], floor, c[i % 4][1])); pts.Add(new Vector3(c[i % 4][0], top, c[i % 4][1])); }
            }
            _outline.positionCount = pts.Count;
            _outline.SetPositions(pts.ToArray());
            Color cl = _blockers.Count > 0 ? new Color(1f, 0.25f, 0.2f, 1f) : new Color(0.4f, 0.9f, 1f, 1f);
            _outline.startColor = _outline.endColor = cl;
        }

        private static void DrawMarkers()
        {
            // While a refused attempt's own blockers are still on screen, they are marked beside this
            // client's scan, so the next scan does not wipe the spots the refusal points at.
            List<Vector3> spots = new List<Vector3>(_blockers);
            if (Time.time < _flashUntil) { spots.AddRange(_serverBlockers); }

            // The marker pool only grows. Unused markers are disabled, not destroyed, and the loop
            // stops once the root is gone.
            while (Markers.Count < spots.Count && _root != null) { Markers.Add(Line(_root.transform, Color.red, 0.35f)); }
            // Blinks on a 0.5 s cycle, visible for 0.3 s of it.
            bool blink = (Time.time * 4f) % 2f < 1.2f;
            for (int i = 0; i < Markers.Count; i++)
            {
                LineRenderer lr = Markers[i];
                if (lr == null) { continue; }
                bool show = i < spots.Count && blink;
                lr.enabled = show;
                if (!show) { continue; }
                Vector3 s = spots[i];
                lr.positionCount = 2;
                lr.SetPosition(0, s + Vector3.up * 0.1f);
                lr.SetPosition(1, s + Vector3.up * 6f);
            }
        }

        // The dead copy of the build rendered in the box while you choose: the very prefabs the build is made
        // of, stripped of every behaviour. Instantiated under an inactive holder so their Awake/Start never
        // run, cast shadows off. A piece whose prefab is missing from the scene is just not shown -- the
        // outline and the count remain the truth.
        private static void BuildGhosts(BlueprintFile47 bp)
        {
            if (ZNetScene.instance == null || _root == null) { return; }
            GameObject holder = new GameObject("VG_L92Ghosts");
            // The holder is only activated after every copy has been stripped, so no game
            // behaviour ever wakes up on a ghost.
            holder.SetActive(false);   // the children stay inactive too, so their Awake/Start never run
            holder.transform.SetParent(_root.transform, false);
            int shown = 0;
            foreach (BlueprintPiece47 p in bp.Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Blueprint47.CleanName(p.Name));
                if (prefab == null) { continue; }   // mod not installed here; the count below still says so
                GameObject go;
                // Set only around Instantiate, so the copy's ZNetView does not initialise into a
                // networked object. The finally block resets it even when Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                try { go = UnityEngine.Object.Instantiate(prefab, holder.transform, false); }
                catch { continue; }
                finally { ZNetView.m_forceDisableInit = false; }
                go.transform.localPosition = new Vector3(p.PosX, p.PosY, p.PosZ);
                go.transform.localRotation = new Quaternion(p.Rot.X, p.Rot.Y, p.Rot.Z, p.Rot.W);
                // The piece's scale is multiplied onto the prefab's own scale rather than
                // replacing it.
                go.transform.localScale = Vector3.Scale(go.transform.localScale, new Vector3(p.ScaleX, p.ScaleY, p.ScaleZ));
                Strip(go);
                shown++;
            }
            holder.SetActive(true);
            _ghosts = holder;
            Plugin.Log.LogDebug("P-VAMP-92 catalogue preview: " + shown + " of " + bp.Pieces.Count + " pieces shown.");
        }

        private static void Strip(GameObject go)
        {
            const int MAXPASSES = 4;   // a component another one depends on can only go after that one
            for (int pass = 0; pass < MAXPASSES; pass++)
            {
                int failures = 0;
                MonoBehaviour[] components = go.GetComponentsInChildren<MonoBehaviour>(true);
                // Runs in reverse order, so later components, which tend to depend on earlier
                // ones, go first. At most four passes are made; the loop stops at the first pass
                // with no failures.
                for (int i = components.Length - 1; i >= 0; i--)
                {
                    if (components[i] == null) { continue; }
                    try { UnityEngine.Object.DestroyImmediate(components[i]); }
                    catch { failures++; }   // refused this time; a later pass tries again
                }
                if (failures == 0) { break; }
            }
            // Joints go before rigidbodies because a joint needs its rigidbody. Colliders go so
            // the ghost neither blocks the aim ray nor counts as an obstacle.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true)) { UnityEngine.Object.DestroyImmediate(j); }
            foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) { UnityEngine.Object.DestroyImmediate(r); }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(c); }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) { UnityEngine.Object.DestroyImmediate(l); }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetType().Name.Contains("Particle")) { r.enabled = false; continue; }   // fire, smoke
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // ----- the note above the ghost -----

        internal static void OnGUI()
        {
            if (_entry == null) { return; }
            if (_style == null)
            {
                // Created lazily because GUI.skin can only be read from inside OnGUI.
                _style = new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            }
            string name = _entry.Name.Length > 0 ? _entry.Name : _entry.Key;
            string text = _bp == null
                ? VgText.L("$vg_l92ui_loading", name)
                : VgText.L("$vg_l92ui_preview_help", name) + (PlaceRules92.LightPreview(_bp.Pieces.Count, Config92ui.LightLimit) ? "\n" + VgText.L("$vg_l92ui_light_preview") : "");
            // A 600 × 64 box, centred horizontally, 150 px above the bottom of the screen.
            GUI.Box(new Rect(Screen.width / 2f - 300, Screen.height - 150, 600, 64), text, _style);
        }
    }
}
