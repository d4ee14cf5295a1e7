using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using ZaltaVel.Game.Terrain52;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.Catalogue92ui
{
    /// <summary>
    /// P-VAMP-92 house catalogue - the window, the rpcs to the server, and
    /// the levelling of the ground a placement creates.
    ///
    /// The catalogue itself is on the server. This class asks for it when
    /// an admin presses the key, shows it in tabs, and when a design is
    /// chosen it hands over to the preview and placing classes.
    ///
    /// HoldsEscape keeps the Esc that closes the window from also bringing
    /// up Valheim's menu.
    /// </summary>
    internal static class CatalogueWindow92
    {
        /// <summary>
        /// A fresh array on every read, so no caller can change the list the next caller sees.
        /// </summary>
        internal static Type[] Patches { get { return new Type[]
        {
            typeof(CatalogueMenuPatch92),
            typeof(CatalogueCursorPatch92),
            typeof(CatalogueAttackPatch92),
            typeof(CatalogueZoomPatch92),
        }; } }

        // ---------------------------------------------------------- state

        private static bool _open;
        /// <summary>
        /// Set by Ask and consumed by OnIndex. Close clears it, so a reply that lands after the
        /// window was closed does not open it again.
        /// </summary>
        private static bool _openWanted;
        /// <summary>
        /// True only after BlockInput(true) succeeded, so Close undoes only a block this class
        /// made.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// True from Ask until an index arrives. While it is true and nothing is known yet, the
        /// window shows the asking text instead of the empty-catalogue one.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// -1 matches no frame, so nothing is held before the first close.
        /// </summary>
        private static int _closedFrame = -1;

        // After Esc closes the window, Esc must not also reach Menu.Update
        // and bring Valheim's menu up. Only while the window actually was open.
        internal static bool IsOpen { get { return _open; } }
        internal static bool HoldsEscape
        {
            // Also true for the rest of the frame in which the window closed, so a Menu.Update
            // later in that frame still sees the Esc as taken.
            get { return _open || Time.frameCount == _closedFrame; }
        }

        /// <summary>
        /// Only ever replaced whole, by OnIndex and Reset.
        /// </summary>
        private static List<CatalogueEntry92> _entries = new List<CatalogueEntry92>();
        private static List<TabPage92> _pages = new List<TabPage92>();
        /// <summary>
        /// Index into _pages. A smaller index can leave it out of range, which is why OnIndex
        /// resets it and OnGUI clamps it.
        /// </summary>
        private static int _page;
        private static Vector2 _listScroll;
        private static Vector2 _matScroll;
        /// <summary>
        /// The key, not the entry, so the selection survives an index refresh that brings new entry
        /// objects.
        /// </summary>
        private static string _selected;

        // The chosen design's materials, counted once on the client.
        private static MaterialList92 _materials;

        // ------------------------------------------------------- styles

        private static GUIStyle _box, _title, _row, _rowSel, _text, _tab, _tabSel;

        /// <summary>
        /// The names must match what the other side sends. Four handlers run on the client and
        /// VG_L92Place runs on the server.
        /// </summary>
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_L92Index", OnIndex);
            VgNet.Client(rpc, "VG_L92Design", PlacePreview92.OnDesign);
            VgNet.Client(rpc, "VG_L92Placed", PlacePreview92.OnPlaced);
            VgNet.Client(rpc, "VG_L92Flatten", Flatten92Game.OnFlatten);
            VgNet.Server(rpc, "VG_L92Place", PlaceServer92.OnPlace);
        }

        // ----------------------------------------------------- per-frame

        internal static void ClientUpdate(Player p)
        {
            // The levelling continues when the window closes, so it runs
            // here and not in OnGUI.
            Flatten92Game.Tick();

            // While a design is being placed, the preview owns the keys.
            if (PlacePreview92.Active) { PlacePreview92.ClientUpdate(p); return; }

            // None means the key never opens the window. Esc still closes it.
            KeyCode k = Config92ui.KeyValue;

            // While the window is open, this branch returns every frame and the opening checks
            // below never run.
            if (_open)
            {
                // Esc or the key closes it again. A demoted admin must not
                // keep the window.
                if (p == null || p.IsDead() || Input.GetKeyDown(KeyCode.Escape) ||
                    (k != KeyCode.None && Config92ui.Down(k)) ||
                    Admin() == false) { Close(); return; }

                if (Input.GetKeyDown(KeyCode.Q)) Step(-1);
                if (Input.GetKeyDown(KeyCode.E)) Step(1);
                return;
            }

            // Nothing reopens the window in the frame it closed in.
            if (Time.frameCount == _closedFrame || p == null || p.IsDead()) return;
            // The admin answer below is only asked on the frame the key went down, not every
            // frame.
            if (k == KeyCode.None || !Config92ui.Down(k) || !VgInput.TakeInput()) return;

            // Only an admin gets far. The key itself is free to press.
            if (Admin() != true) return;

            Ask();
        }

        /// <summary>
        /// Three states, and a throw counts as no. The open window closes only on false, so an
        /// unknown (null) keeps it. Opening needs a true.
        /// </summary>
        private static bool? Admin()
        {
            try { return TerrainLock52Game.AdminAnswer(); } catch { return false; }
        }

        internal static void Ask()
        {
            // One lost packet must not turn into one packet a frame.
            if (Time.realtimeSinceStartup - _askedAt < 0.6f) return;
            // Example: a press at 10.0 s opens, one at 10.2 s closes, and one at 10.4 s is dropped
            // with nothing sent.
            _askedAt = Time.realtimeSinceStartup;

            // The window opens before the reply, so it shows the asking text at once.
            _openWanted = true;
            _asked = true;
            Open();
            VgNet.ToServer("VG_L92Ask", new ZPackage());
        }

        /// <summary>
        /// -99 so the first Ask is never held back, even when realtimeSinceStartup is near 0. Reset
        /// keeps it, so the 0.6 s spans a scene load.
        /// </summary>
        private static float _askedAt = -99f;

        // --------------------------------------------------------- rpcs in

        private static void OnIndex(long sender, ZPackage pkg)
        {
            _entries = CatalogueWire92.ReadIndex(pkg.ReadString());
            _pages = CatalogueView92.Pages(_entries);
            _asked = false;
            // Example: on tab 2 of three, an index with two tabs moves to tab 0. With no tabs at
            // all it also becomes 0.
            if (_page >= _pages.Count) _page = 0;

            // A design that is gone from the catalogue is no longer selected.
            if (_selected != null &&
                _entries.Find(delegate (CatalogueEntry92 e) { return e.Key == _selected; }) == null)
            { _selected = null; _materials = null; }

            // An index that comes without a pending Ask only updates the lists.
            if (!_open && _openWanted) Open();
            _openWanted = false;
        }

        // -------------------------------------------------------- window

        private static void Open()
        {
            if (_open) return;
            _open = true;

            // If blocking throws, the window still opens, only with a warning.
            if (!_blocked)
            {
                try { GUIManager.BlockInput(true); _blocked = true; }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Catalogue window: input not blocked: " + e.Message);
                }
            }
        }

        internal static void Close()
        {
            // Close on a closed window, from Reset or elsewhere, does not swallow that frame's
            // Esc.
            if (_open) _closedFrame = Time.frameCount;
            _open = false;
            _openWanted = false;

            if (_blocked)
            {
                // Never leave the game without a cursor, even if this throws.
                try { GUIManager.BlockInput(false); } catch { }
                // Cleared even when unblocking threw, so the next Open tries to block again.
                _blocked = false;
            }
        }

        /// Scene load: drop everything, including the preview and the
        /// levelling still queued.
        internal static void Reset()
        {
            // Close first, so the input block is released before the lists are dropped.
            Close();
            PlacePreview92.Stop();
            Flatten92Game.Clear();
            _entries = new List<CatalogueEntry92>();
            _pages = new List<TabPage92>();
            _page = 0;
            _selected = null;
            _materials = null;
            _asked = false;
        }

        private static void Step(int step)
        {
            if (_pages.Count == 0) return;
            _page = CatalogueView92.Step(_page, _pages.Count, step);
            // The new tab has a different list, so the old scroll offset would not fit it.
            _listScroll = Vector2.zero;
        }

        // ------------------------------------------------------- OnGUI

        private static void Select(CatalogueEntry92 e)
        {
            _selected = e == null ? null : e.Key;
            // Counted here, not in every OnGUI. The held amounts are the inventory at the click
            // and only change when a design is chosen again.
            _materials = e == null ? null : MaterialsOf(e);
            _matScroll = Vector2.zero;
        }

        // Only to be called on the client: it reads the prefabs of the
        // local scene.
        private static IList<KeyValuePair<string, int>> Recipe(string prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            // Null when there is no scene or the prefab has no Piece. An empty list means a piece
            // with no counted cost.
            if (piece == null) return null;

            List<KeyValuePair<string, int>> rows = new List<KeyValuePair<string, int>>();
            if (piece.m_resources != null)
                foreach (Piece.Requirement rq in piece.m_resources)
                {
                    // Null requirements and amounts of zero or less are left out.
                    if (rq == null || rq.m_resItem == null || rq.m_amount <= 0) continue;
                    // Keyed by the item's name token, which CountItems takes and ItemName
                    // localizes later.
                    rows.Add(new KeyValuePair<string, int>(rq.m_resItem.m_itemData.m_shared.m_name, rq.m_amount));
                }
            return rows;
        }

        /// What placing the chosen design would cost, client side only: it
        /// reads the local player's inventory.
        private static MaterialList92 MaterialsOf(CatalogueEntry92 e)
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            return Materials92.Sum(e.PieceCounts, Recipe, delegate(string item)
            {
                // With no local player, every item counts as held zero times.
                return inv != null ? inv.CountItems(item, -1, true) : 0;
            });
        }

        // The item's name token, localized when the game's localization is up.
        private static string ItemName(string token)
        {
            // Before Localization exists, the raw token is shown.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        internal static void OnGUI()
        {
            // The preview draws whether or not the window is open.
            PlacePreview92.OnGUI();

            if (!_open) return;

            // Unity's GUI.skin is only usable inside OnGUI, so the styles are built here, once.
            // _box stands guard for all seven.
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box);
                _box.fontSize = 18;
                _box.alignment = TextAnchor.UpperCenter;
                _box.wordWrap = true;

                _title = new GUIStyle(GUI.skin.label);
                _title.fontSize = 20;
                _title.fontStyle = FontStyle.Bold;
                _title.alignment = TextAnchor.MiddleCenter;
                _title.normal.textColor = new Color(1f, 0.63f, 0.24f);

                _row = new GUIStyle(GUI.skin.button);
                _row.fontSize = 15;
                _row.alignment = TextAnchor.MiddleLeft;

                _rowSel = new GUIStyle(_row);
                _rowSel.fontStyle = FontStyle.Bold;
                _rowSel.normal.textColor = new Color(1f, 0.82f, 0.4f);

                _text = new GUIStyle(GUI.skin.label);
                _text.fontSize = 15;
                _text.wordWrap = true;
                _text.richText = true;

                _tab = new GUIStyle(GUI.skin.button);
                _tab.fontSize = 14;

                _tabSel = new GUIStyle(_tab);
                _tabSel.fontStyle = FontStyle.Bold;
                _tabSel.normal.textColor = new Color(1f, 0.82f, 0.4f);
            }

            // At most 820×640 and at least 20 px inside each screen edge. Example: 1280×720 gives
            // 820×640 at x 230, y 40.
            float w = Mathf.Min(820f, Screen.width - 40f);
            float h = Mathf.Min(640f, Screen.height - 40f);
            Rect area = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

            GUI.Box(area, "", _box);
            // Inner margin of 14 px at the sides and 10 px at top and bottom.
            GUILayout.BeginArea(new Rect(area.x + 14f, area.y + 10f, area.width - 28f, area.height - 20f));

            GUILayout.Label(VgText.L("$vg_l92ui_title"), _title);

            if (!TerrainLock52Game.PlanBuildInstalled)
                GUILayout.Label("<color=#ff6060>" + VgText.L("$vg_l92ui_planbuild_missing") + "</color>", _text);

            // A refresh that already has entries keeps showing the old list instead of the asking
            // text.
            if (_asked && _entries.Count == 0)
                GUILayout.Label(VgText.L("$vg_l92ui_asking"), _text);
            else if (_pages.Count == 0)
                GUILayout.Label(VgText.L("$vg_l92ui_none"), _text);
            else
            {
                // Example: an 820 px window leaves 792 px inside, which fits 6 tabs of 114 px a
                // row. At least one tab always fits.
                int per = Mathf.Max(1, (int)((area.width - 28f) / 120f));
                for (int page0 = 0; page0 < _pages.Count; page0 += per)
                {
                    GUILayout.BeginHorizontal();
                    for (int p = page0; p < Math.Min(_pages.Count, page0 + per); p++)
                    {
                        if (GUILayout.Button(_pages[p].Label(delegate (string s) { return VgText.L(s); }), p == _page ? _tabSel : _tab, GUILayout.Width(114f)))
                        { _page = p; _listScroll = Vector2.zero; }
                    }
                    GUILayout.EndHorizontal();
                }

                // Clamped so a stale _page never indexes past the list.
                List<CatalogueEntry92> rows = CatalogueView92.On(_entries, _pages[Mathf.Clamp(_page, 0, _pages.Count - 1)]);

                // 42% of the window height for the list, 268.8 px at h 640. The materials pane
                // takes the rest.
                _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(h * 0.42f));
                foreach (CatalogueEntry92 e in rows)
                    if (GUILayout.Button(
                        VgText.L("$vg_l92ui_row", e.Name.Length > 0 ? e.Name : e.Key, e.Pieces, CatalogueView92.Size(e)),
                        e.Key == _selected ? _rowSel : _row))
                        Select(e);
                GUILayout.EndScrollView();

                // Looked up fresh each frame, so a design gone from the index reads as no choice.
                CatalogueEntry92 chosen = _selected == null ? null :
                    _entries.Find(delegate (CatalogueEntry92 x) { return x.Key == _selected; });

                _matScroll = GUILayout.BeginScrollView(_matScroll, GUILayout.ExpandHeight(true));
                GUILayout.Label(chosen == null ? VgText.L("$vg_l92ui_pick_one") : MaterialText(chosen), _text);
                GUILayout.EndScrollView();

                GUILayout.BeginHorizontal();
                // The button is greyed with no choice. The second check still guards the click.
                GUI.enabled = chosen != null;
                if (GUILayout.Button(VgText.L("$vg_l92ui_place"), GUILayout.Height(34f)) && chosen != null)
                {
                    // Placing closes the window and hands the mouse on.
                    Close();
                    // The window closes first, so its input block is released before the preview
                    // takes the keys.
                    PlacePreview92.Start(chosen);
                }
                // Without this reset the close button and the hint would be greyed too.
                GUI.enabled = true;
                if (GUILayout.Button(VgText.L("$vg_l92ui_close"), GUILayout.Height(34f))) Close();
                GUILayout.EndHorizontal();
            }

            // With no tabs the close button above is never drawn. Without this one, only the key
            // or Esc would close the window.
            if (_pages.Count == 0)
                if (GUILayout.Button(VgText.L("$vg_l92ui_close"), GUILayout.Height(34f))) Close();

            GUILayout.Label(VgText.L("$vg_l92ui_hint", KeyName()), _text);

            GUILayout.EndArea();
        }

        // The rich text of the materials pane: what you hold, and what is
        // missing. A piece whose mod is not installed is said so, never
        // hidden.
        private static string MaterialText(CatalogueEntry92 e)
        {
            // Rebuilt on demand when nothing is cached for the chosen design.
            if (_materials == null) _materials = MaterialsOf(e);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(VgText.L("$vg_l92ui_materials", e.Name.Length > 0 ? e.Name : e.Key));
            foreach (MaterialRow92 r in _materials.Rows)
            {
                string line = VgText.L("$vg_l92ui_mat_line", ItemName(r.Item), r.Need, r.Have);
                sb.Append('\n').Append(r.Missing ? "<color=#ff5050>" + line + "</color>" : line);
            }
            // Listed after the held rows, in grey, each with its number.
            foreach (KeyValuePair<string, int> n in _materials.NotInstalled)
                sb.Append('\n').Append("<color=#a0a0a0>").Append(VgText.L("$vg_l92ui_not_installed", n.Key, n.Value)).Append("</color>");
            return sb.ToString();
        }

        internal static string KeyName()
        {
            KeyCode k = Config92ui.KeyValue;
            // With no key, Esc is the only way to close, so the hint names it.
            return k == KeyCode.None ? "Esc" : Config92ui.Name(k);
        }
    }

    // --------------------------------------------------------------------
    // Levelling the terrain.
    // --------------------------------------------------------------------

    /// <summary>
    /// What a design's ground was levelled to, on the client. Each cell is
    /// one TerrainOp (level on, radius 0.75, offset 0; square, smooth, raise
    /// and paint-cleared off) applied with TerrainComp.ApplyOperation.
    ///
    /// The cells are queued and forty a frame go out, so a large design
    /// does not stutter.
    /// </summary>
    internal static class Flatten92Game
    {
        /// <summary>
        /// Shared by all placements, so a second design's cells wait behind the first's.
        /// </summary>
        private static readonly Queue<Vector3> Todo = new Queue<Vector3>();
        /// <summary>
        /// Example: 1000 cells take 25 frames.
        /// </summary>
        private const int PerFrame = 40;

        /// From the server: the design's name, its pivot, its rotation, its
        /// box, its base height, then the smoothing ring's height (P-VAMP-93).
        internal static void OnFlatten(long sender, ZPackage pkg)
        {
            // The read order must match the server's write order field for field.
            string name = pkg.ReadString();
            Vector3 pivot = pkg.ReadVector3();
            float rotY = pkg.ReadSingle();
            var box = new Box92
            {
                MinX = pkg.ReadSingle(), MaxX = pkg.ReadSingle(),
                MinZ = pkg.ReadSingle(), MaxZ = pkg.ReadSingle(),
            };
            float baseY = pkg.ReadSingle();

            // P-VAMP-93: the edge of the flattened ground is smoothed into
            // the ground around it, in a 3 m band.
            float edgeHeight = pkg.ReadSingle();
            // Without a zone system there are no ground heights. The message is dropped only after
            // it has been fully read.
            if (ZoneSystem.instance == null) return;

            List<float[]> plan = FlattenEdge93.Plan(box, pivot.x, pivot.z, rotY, baseY,
                edgeHeight, 3f, delegate (float x, float z)
                {
                    // A throw gives NaN as the height of that point.
                    try { return ZoneSystem.instance.GetGroundHeight(new Vector3(x, baseY, z)); }
                    catch { return float.NaN; }
                });

            int level = 0;
            foreach (float[] c in plan)
            {
                // Plan rows are {x, z, height}, so the height goes into the Vector3's y.
                Todo.Enqueue(new Vector3(c[0], c[2], c[1]));
                // Cells exactly at the base are counted as levelled and the rest as the smoothing
                // band. Only the log uses this split.
                if (c[2] == baseY) level++;
            }

            Plugin.Log.LogInfo("P-VAMP-92 catalogue: levelling " + level + " ground cells under " + name +
                               ", " + (plan.Count - level) + " more smoothed into the ground around it.");
        }

        internal static void Tick()
        {
            // Runs from ClientUpdate whether or not the window is open.
            for (int i = 0; i < PerFrame && Todo.Count > 0; i++)
                Level(Todo.Dequeue());
        }

        /// <summary>
        /// Cells already applied stay applied.
        /// </summary>
        internal static void Clear() { Todo.Clear(); }

        private static void Level(Vector3 at)
        {
            GameObject go = null;
            try
            {
                // With no TerrainComp at this point, the cell is skipped and not retried.
                TerrainComp tc = TerrainComp.FindTerrainCompiler(at);
                if (tc == null) return;

                // One throwaway object per cell, destroyed in finally even when ApplyOperation
                // throws.
                go = new GameObject("VG_L92Flatten_op");
                // No Awake before the settings are in place.
                go.SetActive(false);
                go.transform.position = at;
                TerrainOp op = go.AddComponent<TerrainOp>();

                TerrainOp.Settings s = op.m_settings;
                s.m_level = true;
                s.m_levelRadius = 0.75f;
                s.m_levelOffset = 0f;
                s.m_square = false;
                s.m_smooth = false;
                s.m_raise = false;
                s.m_paintCleared = false;
                // If the cells are 1 m apart, a 0.75 m radius reaches past a cell's corners, which
                // are 0.71 m from its centre.
                tc.ApplyOperation(op);
            }
            catch (Exception e)
            {
                // A failed cell is only logged. The rest of the queue goes on.
                Plugin.Log.LogDebug("Catalogue flatten op not applied: " + e.Message);
            }
            finally
            {
                // Unity destroys it at the end of the frame, after ApplyOperation has returned.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }

    // --------------------------------------------------------------------
    // The catalogue while a design is being placed (P-VAMP-92).
    // --------------------------------------------------------------------

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class CatalogueMenuPatch92
    {
        // Neither the window nor the placing lets Esc open Valheim's menu.
        static bool Prefix()
        {
            // A false return skips Menu.Update for the whole frame.
            return !CatalogueWindow92.HoldsEscape && !PlacePreview92.HoldsEscape;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class CatalogueCursorPatch92
    {
        // A free cursor, only while the window is open.
        static void Postfix()
        {
            if (!CatalogueWindow92.IsOpen) return;
            // Runs after the camera has set its own capture, so this wins every frame.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class CatalogueAttackPatch92
    {
        // While a placement is pending, the local player's clicks must not
        // also swing a weapon.
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Only the local player and only while placing. Every other attack runs as usual.
            if (!PlacePreview92.Active || __instance != Player.m_localPlayer) return true;
            // Tells the caller that no attack started.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class CatalogueZoomPatch92
    {
        // P-VAMP-92: the wheel while a design is being placed moves the ghost
        // (PlacePreview92.ClientUpdate), not the camera's distance. Remember
        // the distance before UpdateCamera changes it, and put it back after.
        static void Prefix(GameCamera __instance, out float __state)
        {
            // Harmony passes __state from this prefix to the postfix of the same call.
            __state = __instance.m_distance;
        }

        static void Postfix(GameCamera __instance, float __state)
        {
            // The distance is restored only while placing. Otherwise the zoom stays as the camera
            // left it.
            if (PlacePreview92.Active) __instance.m_distance = __state;
        }
    }
}
