using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Route32Game
{
    /// <summary>
    /// P-VAMP-32: drawing a patrol route on the map. The map opens in edit mode; click points in
    /// order, press Enter (or the button) to keep it; Esc or the cancel button cancels. While
    /// editing, map clicks add points instead of placing pins. The owner's saved routes are
    /// drawn on the large map.
    /// </summary>
    internal static class RouteMap32
    {
        /// <summary>The object the route is for (ZDOID.None = not open).</summary>
        static ZDOID _target = ZDOID.None;
        static Vector3 _start;
        static PatrolRoute _route = new PatrolRoute();

        static readonly List<RectTransform> Dots = new List<RectTransform>();
        static readonly List<RectTransform> Bars = new List<RectTransform>();

        internal static bool Editing => _target != ZDOID.None;

        /// <summary>
        /// For a den only the too-far message differs. Every other result uses the shared text.
        /// </summary>
        static string Why(RouteCheck c) => _den && c == RouteCheck.TooFarFromStart
            ? "$vg_msg_p35_route_too_far_den" : Ids32R.Why(c);
        static string Why(RouteAdd a) => _den && a == RouteAdd.TooFarFromStart
            ? "$vg_msg_p35_route_too_far_den" : Ids32R.Why(a);

        static bool _den;
        static Action<ZDOID, PatrolRoute> _confirm;

        internal static System.Type[] Patches => new[]
        {
            typeof(RouteLeftClickPatch32), typeof(RouteRightClickPatch32),
            typeof(RouteDblClickPatch32), typeof(RouteMapModePatch32),
            typeof(RouteMapUpdatePatch32)
        };

        // --- Opening and closing ---------------------------------------------------------

        /// <summary>
        /// Open the map on the start point, already in edit mode, with the current route
        /// (empty for a new one). The map is the whole UI of this tool.
        /// </summary>
        internal static void Open(ZDOID target, Vector3 start, string current,
            Action<ZDOID, PatrolRoute> confirm, bool den = false)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            _den = den;
            _target = target;
            _start = start;
            // A current value that does not decode starts an empty route.
            _route = Route32.Decode(current) ?? new PatrolRoute();
            _confirm = confirm;
            map.SetMapMode(Minimap.MapMode.Large);
            map.ShowPointOnMap(start);
            Ensure(map);
            // Null when building the buttons failed in Ensure.
            if (_panel != null) _panel.SetActive(true);
            Refresh();
        }

        /// <summary>Leave the tool. closeMap=false when the map itself already closed.</summary>
        internal static void Cancel(bool closeMap)
        {
            if (!Editing) return;
            // Cleared before SetMapMode below. The mode postfix then calls Cancel(false) again,
            // the Editing check at the top makes that call do nothing, and the message shows once.
            _target = ZDOID.None;
            _route = new PatrolRoute();
            if (_panel != null) _panel.SetActive(false);
            if (closeMap && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_p32_route_cancelled"), 0, null);
        }

        static void Confirm()
        {
            if (!Editing) return;
            RouteCheck ok = Route32.Validate(_route, _start.x, _start.z, VgConfig32R.MaxPoints.Value,
                VgConfig32R.MaxLength.Value, VgConfig32R.MaxFromStart.Value);
            if (ok != RouteCheck.Ok)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, VgText.L(Why(ok)), 0, null);
                return;   // still editing - the player fixes it
            }
            // Copied first because the fields are reset below. The callback gets the route as
            // validated, and a throw from it is only logged, so the map still goes back to small.
            ZDOID target = _target;
            PatrolRoute route = _route;
            Action<ZDOID, PatrolRoute> confirm = _confirm;
            // Cleared before the callback and before the switch to the small map, so the
            // SetMapMode postfix finds Editing false and does not call Cancel, which would show
            // the cancelled message after a confirm.
            _target = ZDOID.None;
            if (_panel != null) _panel.SetActive(false);
            try { confirm?.Invoke(target, route); }
            catch (Exception e) { Plugin.Log.LogError($"Route confirm failed: {e.Message}"); }
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        // --- Clicks, wheel, keys (from the patches) ---------------------------------------

        internal static void LeftClick(Vector3 world)
        {
            RouteAdd r = Route32.Add(_route, new RoutePoint(world.x, world.z), _start.x, _start.z,
                VgConfig32R.MaxPoints.Value, VgConfig32R.MaxLength.Value,
                VgConfig32R.MaxFromStart.Value, CloseMeters());
            // ClosedLoop counts as a success too, so only refusals show a message.
            if (r != RouteAdd.Added && r != RouteAdd.ClosedLoop)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, VgText.L(Why(r)), 0, null);
            Refresh();
        }

        internal static void RightClick()
        {
            Route32.RemoveLast(_route);
            Refresh();
        }

        /// <summary>How close a click counts as the start of the route (1.5 % of the shown map, at least 8 m).</summary>
        static float CloseMeters()
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_mapImageLarge == null) return 8f;
            // This is the visible height in metres, because uvRect.height is the shown share of
            // the map texture. At 0.25 of 2048 pixels at 12 m each, 6144 m shows and 1.5 % is
            // about 92 m. Zoomed to 0.01 it is about 3.7 m, so the 8 m floor applies.
            float world = map.m_mapImageLarge.uvRect.height * map.m_textureSize * map.m_pixelSize;
            return Math.Max(8f, world * 0.015f);
        }

        // --- Drawing ----------------------------------------------------------------------

        static Text _hint;

        internal static void Update()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            if (Editing)
            {
                // Checked every frame as well as in the SetMapMode postfix. False leaves the map
                // mode as it is, since it has already changed.
                if (map.m_mode != Minimap.MapMode.Large) { Cancel(false); return; }   // M closes the map -> tool off
                if (ZInput.GetKeyDown(KeyCode.Escape)) { Cancel(true); return; }
                if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))
                { Confirm(); return; }
            }
            Draw(map);
        }

        static void Refresh()
        {
            if (_hint == null) return;
            _hint.text = VgText.L("$vg_ui_p32_route_hint", _route.Count, VgConfig32R.MaxPoints.Value,
                Route32.Length(_route.Points, _route.Closed).ToString("0"),
                VgConfig32R.MaxLength.Value.ToString("0"),
                VgText.L(_route.Closed ? "$vg_ui_p32_route_loop" : "$vg_ui_p32_route_line"));
        }

        /// <summary>Build the panel and the layer the route is drawn on, once, on the map UI.</summary>
        static void Ensure(Minimap map)
        {
            // Built once: after _layer is set, later calls return here, also when the panel part
            // below threw.
            if (_layer != null || map.m_mapImageLarge == null) return;
            // A small white texture, so the dots and segments are plain UI images.
            Texture2D t = new Texture2D(2, 2);
            // White, so each Image's colour alone sets the dot or bar colour.
            t.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            t.Apply();
            _sprite = Sprite.Create(t, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
            // A layer over the map image, in its own size.
            _layer = new GameObject("VG_RouteLayer32", typeof(RectTransform));
            RectTransform lrt = (RectTransform)_layer.transform;
            lrt.SetParent(map.m_mapImageLarge.transform, false);
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.sizeDelta = Vector2.zero;
            lrt.anchoredPosition = Vector2.zero;
            lrt.SetAsLastSibling();

            try
            {
                _panel = new GameObject("VG_RoutePanel32", typeof(RectTransform));
                RectTransform prt = (RectTransform)_panel.transform;
                prt.SetParent(map.m_largeRoot.transform, false);
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0f);   // bottom middle of the map page
                prt.anchoredPosition = new Vector2(0f, 120f);
                prt.sizeDelta = new Vector2(900f, 110f);
                GUIManager gui = GUIManager.Instance;
                _hint = gui.CreateText("", _panel.transform, new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), gui.AveriaSerifBold,
                    18, gui.ValheimBeige, true, Color.black, 880f, 70f, false).GetComponent<Text>();
                _hint.alignment = TextAnchor.MiddleCenter;
                gui.CreateButton(VgText.L("$vg_ui_p32_route_confirm"), _panel.transform,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        new Vector2(-90f, -35f), 160f, 38f)
                    .GetComponent<Button>().onClick.AddListener(() => Confirm());
                gui.CreateButton(VgText.L("$vg_ui_p32_route_cancel"), _panel.transform,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        new Vector2(90f, -35f), 160f, 38f)
                    .GetComponent<Button>().onClick.AddListener(() => Cancel(true));
                _panel.SetActive(false);
            }
            catch (Exception e)
            {
                // The drawing works without the buttons: Enter confirms, Esc cancels.
                Plugin.Log.LogWarning($"Route tool: buttons not built (Enter / Esc still work): {e.Message}");
            }
        }

        static void Draw(Minimap map)
        {
            bool onMap = map.m_mode == Minimap.MapMode.Large;
            int uDots = 0, uBars = 0;
            // Saved routes need ShowOnMap bound and true and at least one route. The route being
            // edited is drawn regardless.
            if (onMap && (Editing || ((VgConfig32R.ShowOnMap != null && VgConfig32R.ShowOnMap.Value) && Mine.Count > 0)))
            {
                Ensure(map);
                // Ensure leaves _layer null when the map has no large image.
                if (_layer == null) return;   // no map image to draw on
                RawImage img = map.m_mapImageLarge;
                // Saved routes show only while not editing. The route being drawn uses its own
                // colour, with a distinct first point.
                if (!Editing)
                    foreach (PatrolRoute r in Mine)
                        DrawRoute(map, img, r, Saved, Saved, ref uDots, ref uBars);
                if (Editing) DrawRoute(map, img, _route, Editing1, First, ref uDots, ref uBars);
            }
            // Pieces past this frame's count are hidden, not destroyed. When nothing is drawn both
            // counts stay 0 and every piece is hidden.
            for (int i = uDots; i < Dots.Count; i++)
                if (Dots[i].gameObject.activeSelf) Dots[i].gameObject.SetActive(false);
            for (int i = uBars; i < Bars.Count; i++)
                if (Bars[i].gameObject.activeSelf) Bars[i].gameObject.SetActive(false);
        }

        static void DrawRoute(Minimap map, RawImage img, PatrolRoute r, Color line, Color first,
            ref int dots, ref int bars)
        {
            if (r == null || r.Count == 0) return;
            Vector2[] pts = new Vector2[r.Count];
            for (int i = 0; i < r.Count; i++) pts[i] = Local(map, img, r.Points[i]);
            for (int i = 1; i < r.Count; i++) Bar(pts[i - 1], pts[i], line, ref bars);
            // A closing segment needs at least three points. With two it would lie on top of the
            // only segment.
            if (r.Closed && r.Count > 2) Bar(pts[r.Count - 1], pts[0], line, ref bars);
            for (int i = 0; i < r.Count; i++)
                Dot(pts[i], i == 0 ? 12f : 8f, i == 0 ? first : line, ref dots);
        }

        /// <summary>A world point as an offset from the middle of the map in the image (pixels).</summary>
        static Vector2 Local(Minimap map, RawImage img, RoutePoint p)
        {
            map.WorldToMapPoint(new Vector3(p.X, 0f, p.Z), out float mx, out float my);
            Rect uv = img.uvRect;
            Rect size = img.rectTransform.rect;
            // mx and my are texture coordinates. u and v are their place within the part the image
            // shows, shifted to the centre because every piece is anchored at (0.5, 0.5). u = 0.75
            // on an image 1000 px wide gives x = +250.
            float u = (mx - uv.xMin) / uv.width, v = (my - uv.yMin) / uv.height;
            return new Vector2((u - 0.5f) * size.width, (v - 0.5f) * size.height);
        }

        // Parts of the drawing are reused, so no new objects are born every frame.
        static RectTransform Piece(List<RectTransform> pool, ref int n, string name)
        {
            RectTransform part;
            // n counts the pieces handed out this frame. A pooled piece is reused before a new one
            // is made.
            if (n < pool.Count) { part = pool[n++]; if (!part.gameObject.activeSelf) part.gameObject.SetActive(true); return part; }
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            part = (RectTransform)go.transform;
            part.SetParent(_layer.transform, false);
            part.anchorMin = part.anchorMax = new Vector2(0.5f, 0.5f);
            Image img = go.GetComponent<Image>();
            img.sprite = _sprite;
            // Not a raycast target, so clicks reach the map under the route.
            img.raycastTarget = false;
            pool.Add(part);
            n++;
            return part;
        }

        static void Dot(Vector2 at, float size, Color c, ref int n)
        {
            RectTransform p = Piece(Dots, ref n, "VG_RouteDot");
            // Later siblings draw on top, so moving each dot last keeps it above every bar,
            // including bars created after it.
            p.SetAsLastSibling();
            p.anchoredPosition = at;
            p.sizeDelta = new Vector2(size, size);
            p.localRotation = Quaternion.identity;
            p.GetComponent<Image>().color = c;
        }

        static void Bar(Vector2 a, Vector2 b, Color c, ref int n)
        {
            RectTransform p = Piece(Bars, ref n, "VG_RouteBar");
            Vector2 d = b - a;
            // A 3 px strip as long as the segment, centred on its midpoint and turned by its
            // angle. From (0,0) to (30,40) gives length 50, centre (15,20) and about 53.1°.
            p.anchoredPosition = (a + b) * 0.5f;
            p.sizeDelta = new Vector2(d.magnitude, 3f);
            p.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            p.GetComponent<Image>().color = c;
        }

        // --- Server's answer on our route channel -----------------------------------------

        internal static readonly List<PatrolRoute> Mine = new List<PatrolRoute>();

        internal static void OnRoutes(long sender, ZPackage pkg)
        {
            // Cleared first, so an empty body means no saved routes. Each line holds one route,
            // and lines that don't decode or hold no points are dropped.
            Mine.Clear();
            string body = pkg.ReadString() ?? "";
            if (body == "") return;
            foreach (string line in body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                PatrolRoute r = Route32.Decode(line);
                if (r != null && r.Count > 0) Mine.Add(r);
            }
        }

        static GameObject _layer;
        static GameObject _panel;
        static Sprite _sprite;
        static readonly Color Editing1 = new Color(1f, 0.55f, 0.15f, 1f);
        static readonly Color First = new Color(0.3f, 1f, 0.35f, 1f);
        static readonly Color Saved = new Color(0.95f, 0.85f, 0.35f, 0.85f);
    }

    /// <summary>Draw the paths after the map's own drawing of pins.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    static class RouteMapUpdatePatch32
    {
        static void Postfix()
        {
            // Caught so a drawing error is logged instead of escaping from Minimap.Update every
            // frame.
            try { RouteMap32.Update(); }
            catch (Exception e) { Plugin.Log.LogDebug($"Route map update: {e.Message}"); }
        }
    }

    /// <summary>While drawing, a left click adds a route point instead of a pin.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    static class RouteLeftClickPatch32
    {
        static bool Prefix(Minimap __instance)
        {
            if (!RouteMap32.Editing) return true;
            RouteMap32.LeftClick(__instance.ScreenToWorldPoint(ZInput.pointerPosition));
            // Returning false skips the game's handler, so no pin is placed.
            return false;
        }
    }

    /// <summary>Right click while editing takes the last point back, not the map mode.</summary>
    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    static class RouteRightClickPatch32
    {
        static bool Prefix()
        {
            if (!RouteMap32.Editing) return true;
            RouteMap32.RightClick();
            return false;
        }
    }

    /// <summary>Double click = create a pin; while drawing, a double click does nothing.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    static class RouteDblClickPatch32
    {
        static bool Prefix() => !RouteMap32.Editing;
    }

    /// <summary>The map leaving <see cref="Minimap.MapMode.Large"/> (M pressed normally) ends the tool.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    static class RouteMapModePatch32
    {
        static void Postfix(Minimap.MapMode mode)
        {
            // Also reached from Cancel and Confirm. They clear the target first, so this does
            // nothing then.
            if (mode != Minimap.MapMode.Large && RouteMap32.Editing) RouteMap32.Cancel(false);
        }
    }
}
