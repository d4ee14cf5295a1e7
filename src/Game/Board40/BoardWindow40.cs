/*
 * Shows one wood-panel window on the custom front GUI layer, holding a title, a scrolling
 * rich-text body, and a centred row of caller-supplied buttons followed by Close. Show builds the
 * panel on first use, fills in the text, then lays out the buttons. Calling Show again for the
 * same kind keeps the reader's scroll position. ClientUpdate closes the window on escape, death or
 * a missing player. Close destroys the panel, releases the input block taken in Build, and records
 * the frame so HoldsEscape still reports true for that frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Board40
{
    /// <summary>One shared window for every presentation-only board, so the boards look alike and share
    /// the close and escape handling.</summary>
    internal static class BoardWindow40
    {
        /// <summary>
        /// Tags the board that is currently shown; it is reset to empty by Close.
        /// </summary>
        internal static string Kind { get; private set; } = "";
        internal static bool IsOpen { get { return _root != null; } }

        /// <summary>Held for the escape key while a window is shown or has just closed, keeping the
        /// radial from opening under the same key.</summary>
        internal static bool HoldsEscape { get { return _root != null || Time.frameCount == _closedFrame; } }

        /// <summary>
        /// Panel size in pixels; the 660-wide title and scroll view and the button row at y -345
        /// are placed around its centre.
        /// </summary>
        private const float W = 720f;

        private const float H = 780f;

        private static GameObject _root;
        private static Text _title;
        private static Text _body;
        private static ScrollRect _scroll;
        /// <summary>
        /// Set only when BlockInput(true) succeeded, so Close releases only a block it actually
        /// took.
        /// </summary>
        private static bool _blocked;
        private static GameObject _close;

        internal static void Show(string kind, string title, string richBody)
        { Show(kind, title, richBody, null); }

        internal static void Show(string kind, string title, string richBody,
            IList<KeyValuePair<string, Action>> buttons)
        {
            // ShowText returns early when there is no local player or no GUI, so buttons are laid
            // out only when a panel exists.
            ShowText(kind, title, richBody);
            if (_root != null) SetButtons(buttons);
        }

        /// <summary>Lays the window's own buttons in a row over the body, centred, with Close after them
        /// so its place is always known. The window uses fixed 42-pixel buttons, so the width is
        /// shared out to keep the row inside it.</summary>
        private static void SetButtons(IList<KeyValuePair<string, Action>> buttons)
        {
            // Buttons from an earlier Show are destroyed first, so showing again replaces the row
            // instead of stacking a second one.
            foreach (GameObject b in _extra) if (b != null) GameObject.Destroy(b);
            _extra.Clear();

            int n = buttons != null ? buttons.Count : 0;
            // Each slot is cell + 10 wide and n + 1 slots share 660 pixels. With n = 3, 660/4 - 10
            // = 155; with no buttons, Close keeps 160.
            float cell = n == 0 ? 160f : Mathf.Min(160f, 660f / (n + 1) - 10f);
            float y = -345f;
            // Positions are button centres, so this spreads the n + 1 centres symmetrically. With
            // n = 3 and cell 155, start is -247.5, the buttons sit at -247.5, -82.5 and 82.5, and
            // Close sits at 247.5.
            float start = -(n * (cell + 10f)) / 2f;

            GUIManager g = GUIManager.Instance;
            for (int i = 0; i < n; i++)
            {
                // The action is copied to a local because the for loop's i is shared by every
                // lambda; reading buttons[i] inside the listener would use i's value after the
                // loop.
                Action act = buttons[i].Value;
                GameObject b = g.CreateButton(buttons[i].Key ?? "", _root.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(start + i * (cell + 10f), y), cell, 42f);
                b.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // An exception from a caller's action is logged instead of escaping the UI
                    // click handler.
                    try { act?.Invoke(); } catch (Exception ex) { Plugin.Log.LogWarning("Board window button: " + ex.Message); }
                });
                _extra.Add(b);
            }

            if (_close != null)
            {
                RectTransform rt = _close.GetComponent<RectTransform>();
                // Close takes slot n, the one right after the custom buttons, and gets the same
                // width.
                rt.anchoredPosition = new Vector2(start + n * (cell + 10f), y);
                rt.sizeDelta = new Vector2(cell, 42f);
            }
        }

        /// <summary>
        /// The custom buttons are children of _root, so destroying the panel removes them; Close
        /// only drops these references.
        /// </summary>
        private static readonly List<GameObject> _extra = new List<GameObject>();

        private static void ShowText(string kind, string title, string richBody)
        {
            if (Player.m_localPlayer == null) return;
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                VgClient.Show(VgText.L("$vg_cmd_p29_panel_no_gui"));
                return;
            }
            // Re-reading an already open board updates the text but not the window, so the reader keeps
            // the scroll they had.
            bool reopened = _root != null && Kind == kind;
            if (_root == null) Build();
            Kind = kind ?? "";
            _title.text = title ?? "";
            _body.text = richBody ?? "";
            // Forces the layout to update now, so preferredHeight already reflects the new text on
            // the next line.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_body.rectTransform);
            RectTransform content = _scroll != null ? _scroll.content : null;
            // Content is never shorter than the 610-pixel viewport; a body 900 high gives content
            // 920 (20 pixels of margin).
            if (content != null) content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(610f, _body.preferredHeight + 20f));
            // A new window or a different kind starts scrolled to the top (1 is the top).
            if (!reopened && _scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>Escape, death or a missing player closes the window.</summary>
        internal static void ClientUpdate(Player p)
        {
            if (_root == null) return;
            if (p == null || p.IsDead() || Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        internal static void Close()
        {
            if (_root != null)
            {
                GameObject.Destroy(_root);
                _root = null;
                // HoldsEscape compares against this, so the Escape press that closed the window
                // still counts as held for that frame.
                _closedFrame = Time.frameCount;
            }
            _close = null;
            _extra.Clear();
            if (_blocked)
            {
                try { GUIManager.BlockInput(false); } catch { }
                _blocked = false;
            }
            Kind = "";
        }

        private static void Build()
        {
            GUIManager g = GUIManager.Instance;
            _root = g.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "VG_BoardWindow40";
            Transform p = _root.transform;

            _title = g.CreateText("", p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 345f), g.AveriaSerifBold, 26, g.ValheimOrange, true, Color.black, 660f, 36f, false)
                .GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleCenter;

            // The default scroll view comes with a horizontal scrollbar; it is removed below
            // because only vertical scrolling is used.
            GameObject scrollGo = DefaultControls.CreateScrollView(new DefaultControls.Resources());
            scrollGo.name = "VG_BoardScroll40";
            scrollGo.transform.SetParent(p, false);
            RectTransform sr = scrollGo.GetComponent<RectTransform>();
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
            sr.anchoredPosition = new Vector2(0f, -5f);
            sr.sizeDelta = new Vector2(660f, 610f);
            Image bg = scrollGo.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0f, 0f, 0f, 0.35f);

            _scroll = scrollGo.GetComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.scrollSensitivity = 30f;
            Scrollbar hs = _scroll.horizontalScrollbar;
            // Cleared along with the destroy, so the ScrollRect keeps no reference to the removed
            // bar.
            if (hs != null) { GameObject.Destroy(hs.gameObject); _scroll.horizontalScrollbar = null; }

            RectTransform content = _scroll.content;
            // Content is anchored across the top with a top pivot, so a taller height extends it
            // downward from the top edge.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, 610f);

            GameObject bodyGo = g.CreateText("", content, new Vector2(0f, 1f), new Vector2(1f, 1f),
                Vector2.zero, g.AveriaSerifBold, 16, g.ValheimBeige, true, Color.black, 0f, 0f, false);
            _body = bodyGo.GetComponent<Text>();
            RectTransform tr = _body.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.offsetMin = new Vector2(14f, 0f);
            tr.offsetMax = new Vector2(-24f, 0f);
            tr.anchoredPosition = new Vector2(-5f, -8f);
            _body.alignment = TextAnchor.UpperLeft;
            _body.supportRichText = true;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            _body.verticalOverflow = VerticalWrapMode.Overflow;
            // Fits the body to its preferred height, so long text grows the body instead of being
            // clipped.
            bodyGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject closeGo = g.CreateButton(VgText.L("$vg_ui_p40_close"), p,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -345f), 160f, 42f);
            closeGo.GetComponent<Button>().onClick.AddListener(Close);
            _close = closeGo;
            _extra.Clear();
            // If blocking fails, _blocked stays false and Close will not try to unblock.
            try { GUIManager.BlockInput(true); _blocked = true; }
            catch (Exception ex) { Plugin.Log.LogWarning("Board window: input not blocked: " + ex.Message); }
        }

        internal static void Reset()
        {
            Close();
        }

        /// <summary>
        /// Starts at -1 so that no frame matches before the first close.
        /// </summary>
        private static int _closedFrame = -1;
    }
}
