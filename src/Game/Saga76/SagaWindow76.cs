/*
 * Shows the server's saga sheet in a modal uGUI panel and removes it again. Show stores the sheet
 * and builds the panel on the first call; every call then goes through Refresh, which redraws the
 * body text and rebuilds the button row only when the sheet's button list has changed, so periodic
 * updates reuse the same panel. While the window is open, SagaClient76 calls ClientUpdate every
 * frame, and it closes the window on death, when the spawn-choice or codex window opens, or on
 * Escape or the configured key. Close destroys the object tree, releases the input block and
 * records the frame, and ClosedThisFrame and HoldsEscape use that frame so the closing key press
 * neither reopens the window nor reaches the vanilla menu. Two Harmony patches hold back the
 * menu's Update and free the cursor while the window holds Escape or is open.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using ZaltaVel.Game.Codex67;
using ZaltaVel.Game.Spawn60;
using ZaltaVel.Logic.Saga76;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Game.Saga76
{
    // P-VAMP-76: the saga window, built with uGUI through Jotunn's GUIManager. It does not
    // open while the spawn-choice window or the codex is open, closes when either opens,
    // and blocks game input while it is open.
    internal static class SagaWindow76
    {
        /// <summary>
        /// The full-screen backdrop. IsOpen means this is non-null, and its first child is the wood
        /// panel that Refresh looks up.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// True only after GUIManager.BlockInput(true) succeeded, so Close releases the block only
        /// when it was actually taken.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// Set by Build and cleared by Close; Refresh checks for null before writing to it.
        /// </summary>
        private static Text _body;
        private static ScrollRect _scroll;
        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so ClosedThisFrame is false until the
        /// first Close.
        /// </summary>
        private static int _closedFrame = -1;
        // P-VAMP-46: one frame's cool-down - the key that closed the window can never
        // reopen it the same frame.
        internal static bool IsOpen { get { return _root != null; } }

        /// <summary>
        /// SagaClient76.ClientUpdate returns early on this frame, so the key press that closed the
        /// window cannot reopen it.
        /// </summary>
        internal static bool ClosedThisFrame { get { return Time.frameCount == _closedFrame; } }

        /// <summary>
        /// Covers the open window and also the frame it closed on, so the Escape press that closes
        /// it is kept from the vanilla menu on that same frame too.
        /// </summary>
        internal static bool HoldsEscape
        {
            get { return _root != null || Time.frameCount == _closedFrame; }
        }

        /// <summary>
        /// The buttons currently on the panel. Refresh destroys and rebuilds them all together.
        /// </summary>
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        /// <summary>
        /// The last sheet passed to Show. Close keeps it and only Reset clears it; Press re-reads
        /// party rows into it.
        /// </summary>
        private static Logic.Saga76.SagaSheet76 _sheet;
        /// <summary>
        /// The button ids last built, joined with "|". Close sets it to null, which forces the next
        /// Refresh to rebuild.
        /// </summary>
        private static string _buttonSig;

        /// <summary>
        /// A null sheet is ignored. If the window is open, the new sheet replaces the old one in
        /// place. If it is closed, the sheet is stored, but nothing is built while another modal
        /// window is open or Jotunn's front canvas is missing.
        /// </summary>
        internal static void Show(Logic.Saga76.SagaSheet76 sheet)
        {
            if (sheet == null)
            {
                return;
            }
            _sheet = sheet;
            if (_root == null)
            {
                // P-VAMP-46: never open over the spawn choice or the codex.
                if (ChoiceWindow60.IsOpen || CodexWindow67.IsOpen)
                {
                    return;
                }
                if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
                {
                    return;
                }
                Build();
            }
            Refresh();
        }

        // Called from SagaClient76.ClientUpdate while the window is open.
        internal static void ClientUpdate(Player p)
        {
            if (_root == null)
            {
                return;
            }
            // Death or another modal window opening closes the saga; this is how it steps aside
            // for them.
            if (p == null || p.IsDead() || ChoiceWindow60.IsOpen || CodexWindow67.IsOpen)
            {
                Close();
                return;
            }
            KeyCode key = Config76Saga.Key != null ? Config76Saga.Key.Value : KeyCode.None;
            // Either key closes the window. Close records the frame, so SagaClient76 will not
            // treat the same press as an open request.
            if (Input.GetKeyDown(KeyCode.Escape) || (key != KeyCode.None && Input.GetKeyDown(key)))
            {
                Close();
            }
        }

        /// <summary>
        /// Differs from Close only in that it also drops the stored sheet.
        /// </summary>
        internal static void Reset()
        {
            Close();
            _sheet = null;
        }

        /// <summary>
        /// Can run when nothing is open, because each step checks its own state. The references and
        /// the button signature are cleared so the next Build and Refresh start from nothing.
        /// </summary>
        internal static void Close()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                _closedFrame = Time.frameCount;
            }
            if (_blocked)
            {
                // A failure to unblock is swallowed so teardown still finishes, and _blocked is
                // cleared either way.
                try { GUIManager.BlockInput(false); }
                catch { }
                _blocked = false;
            }
            Buttons.Clear();
            _body = null;
            _scroll = null;
            _buttonSig = null;
        }

        /// <summary>
        /// Routes a button id to its action. The close button is wired straight to Close, and any
        /// unknown id does nothing.
        /// </summary>
        private static void Press(string id)
        {
            if (id == "call")
            {
                SagaClient76.CallFledglings();
                return;
            }
            if (id == "recall")
            {
                Player p = Player.m_localPlayer;
                SagaClient76.RecallParty(p);
                // The party rows are re-read so the window shows the recalled party.
                if (_sheet != null && p != null)
                {
                    SagaClient76.RefreshParty(_sheet, p);
                    // Redraws the body with the re-read party rows; the buttons are rebuilt only
                    // if the sheet's button list changed.
                    Refresh();
                }
                return;
            }
            if (id == "codex")
            {
                // Closing first releases the input block; otherwise ClientUpdate would close the
                // window anyway once the codex window opens.
                Close();
                SagaClient76.OpenCodex();
                return;
            }
        }

        // Builds the dimmed backdrop, the wood panel, the title, the scrolling body and
        // the key hint, and blocks game input.
        private static void Build()
        {
            GUIManager manager = GUIManager.Instance;
            _root = new GameObject("VG_SagaWindow76", typeof(RectTransform), typeof(Image));
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            Fill(_root, 0f, 0f, 1f, 1f);
            // Black at 60% alpha over the whole front canvas dims the game behind the panel.
            _root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // The 400x300 size is replaced by Fill, which anchors the panel to 20–80% of the width
            // and 8–92% of the height with zero offsets.
            GameObject panel = manager.CreateWoodpanel(_root.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, 400, 300, false);
            Fill(panel, 0.2f, 0.08f, 0.8f, 0.92f);
            Transform parent = panel.transform;

            Label(parent, VgText.L("$vg_l76saga_name"), 0.04f, 0.9f, 0.96f, 0.98f,
                34, manager.ValheimOrange, TextAnchor.MiddleCenter);

            // The sheet is scrollable, so a long family or a long party can never push the
            // buttons off the panel.
            GameObject scrollObj = DefaultControls.CreateScrollView(new DefaultControls.Resources());
            scrollObj.name = "VG_SagaText76";
            scrollObj.transform.SetParent(parent, false);
            // The body takes 20–88% of the panel height, leaving room below for the button row
            // (8.5–17.5%) and the key hint (2–7%).
            Fill(scrollObj, 0.04f, 0.2f, 0.96f, 0.88f);
            Image scrollImage = scrollObj.GetComponent<Image>();
            if (scrollImage != null)
            {
                scrollImage.color = new Color(0f, 0f, 0f, 0.35f);
            }
            _scroll = scrollObj.GetComponent<ScrollRect>();
            // Only vertical scrolling is used. The horizontal scrollbar object is destroyed and
            // its reference cleared so the ScrollRect no longer drives it.
            _scroll.horizontal = false;
            _scroll.scrollSensitivity = 30f;
            if (_scroll.horizontalScrollbar != null)
            {
                UnityEngine.Object.Destroy(_scroll.horizontalScrollbar.gameObject);
                _scroll.horizontalScrollbar = null;
            }
            // With a top anchor and top pivot, content.anchoredPosition.y is the distance scrolled
            // down from the top; Refresh saves and clamps this value.
            RectTransform content = _scroll.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);

            GameObject bodyObj = manager.CreateText("", content, new Vector2(0f, 1f),
                new Vector2(1f, 1f), Vector2.zero, manager.AveriaSerifBold, 19, manager.ValheimBeige,
                true, Color.black, 0f, 0f, false);
            _body = bodyObj.GetComponent<Text>();
            RectTransform rect = _body.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // The body is inset 16 pixels at the left and 26 at the right, clear of the
            // scroll bar.
            rect.offsetMin = new Vector2(16f, 0f);
            rect.offsetMax = new Vector2(-26f, 0f);
            // Set after the offsets, so the whole body shifts 5 pixels left and 10 pixels down
            // from the top of the content.
            rect.anchoredPosition = new Vector2(-5f, -10f);
            _body.alignment = TextAnchor.UpperLeft;
            _body.supportRichText = true;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow plus a preferred-size fitter let the text grow as tall as it
            // needs; Refresh then sizes the scroll content to that height.
            _body.verticalOverflow = VerticalWrapMode.Overflow;
            ContentSizeFitter fit = bodyObj.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Label(parent, VgText.L("$vg_l76saga_hint", KeyName()),
                0.04f, 0.02f, 0.96f, 0.07f, 17, manager.ValheimBeige, TextAnchor.MiddleCenter);

            // The block is taken once. If it fails, the failure is logged and the window still
            // works, with _blocked left false so Close does not release it.
            if (!_blocked)
            {
                try
                {
                    GUIManager.BlockInput(true);
                    _blocked = true;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Saga window: input not blocked: " + exception.Message);
                }
            }
        }

        private static string KeyName()
        {
            KeyCode key = Config76Saga.Key != null ? Config76Saga.Key.Value : KeyCode.None;
            // The hint names the configured key, or "Esc" when no key is set.
            return key != KeyCode.None ? key.ToString() : "Esc";
        }

        // Draws the sheet's body and rebuilds the buttons when the sheet's button list
        // changes.
        private static void Refresh()
        {
            if (_root == null || _sheet == null)
            {
                return;
            }
            if (_body != null)
            {
                // P-VAMP-77: a periodic refresh must not jump a page someone was reading -
                // the scroll position survives a refresh.
                string text = Logic.Saga76.MySaga76.Body(_sheet, VgText.Resolve);
                RectTransform content = _scroll != null ? _scroll.content : null;
                // Identical text skips the layout work and leaves the scroll position untouched.
                if (text != _body.text)
                {
                    float scrollY = content != null ? content.anchoredPosition.y : 0f;
                    // The font size is chosen from the new text before it is assigned, so the
                    // forced layout rebuild measures at that size.
                    _body.fontSize = WindowText73.BodySize(text);
                    _body.text = text;
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_body.rectTransform);
                    if (content != null)
                    {
                        // Content height is the body's preferred height plus 24 pixels. For
                        // example, a 900 px body in a 500 px viewport gives 924, so the scroll
                        // limit is 424, and a saved offset of 600 clamps to 424; a 300 px body
                        // gives 324, the limit is 0, and the view returns to the top.
                        content.sizeDelta = new Vector2(content.sizeDelta.x, _body.preferredHeight + 24f);
                        float viewport = _scroll.viewport != null ? _scroll.viewport.rect.height : 0f;
                        float max = Mathf.Max(0f, content.sizeDelta.y - viewport);
                        content.anchoredPosition = new Vector2(content.anchoredPosition.x,
                            Mathf.Clamp(scrollY, 0f, max));
                    }
                }
            }

            // An empty id stands for the close button, which is always last. Sheet buttons
            // ["call","codex"] give three ids and the signature "call|codex|".
            List<string> withClose = new List<string>(_sheet.Buttons) { "" };
            string sig = string.Join("|", withClose.ToArray());
            // The rebuild is skipped only when both the signature and the count match. After
            // Close, Buttons is empty and the signature is null, so a fresh window always builds
            // its buttons.
            if (sig == _buttonSig && Buttons.Count == withClose.Count)
            {
                return;
            }
            _buttonSig = sig;
            foreach (GameObject old in Buttons)
            {
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }
            }
            Buttons.Clear();

            GUIManager manager = GUIManager.Instance;
            // The wood panel is the root's first child, as created in Build.
            Transform panel = _root.transform.childCount > 0 ? _root.transform.GetChild(0) : null;
            if (panel == null)
            {
                return;
            }

            // P-VAMP-46: the buttons share the row between 0.04 and 0.96 of the panel width
            // equally, with a 0.015 gutter between them.
            const float gutter = 0.015f;
            float left = 0.04f;
            // With three buttons, width = (0.96 − 0.04 − 0.03) / 3 ≈ 0.2967. The left edges fall
            // at 0.04, 0.3517 and 0.6633, and the last button ends exactly at 0.96.
            float width = (0.96f - left - gutter * (withClose.Count - 1)) / withClose.Count;
            for (int i = 0; i < withClose.Count; i++)
            {
                string id = withClose[i];
                GameObject btn = manager.CreateButton(
                    VgText.L(id.Length == 0 ? "$vg_l76saga_close" : SagaButtons76.Token(id)), panel,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 200, 50);
                btn.name = "VG_SagaButton76_" + (id.Length == 0 ? "close" : id);
                float x0 = left + i * (width + gutter);
                Fill(btn, x0, 0.085f, x0 + width, 0.175f);
                Button button = btn.GetComponent<Button>();
                // Navigation is off, so arrow keys or a gamepad do not move the selection between
                // the buttons.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                if (id.Length == 0)
                {
                    button.onClick.AddListener(Close);
                }
                else
                {
                    // id is declared inside the loop, so each lambda captures its own button's id.
                    button.onClick.AddListener(() => Press(id));
                }
                Fit(btn.GetComponentInChildren<Text>(), 20);
                Buttons.Add(btn);
            }
        }

        /// <summary>
        /// Stretches the object over the given anchor fractions with zero offsets, so the fractions
        /// alone decide its rectangle within the parent.
        /// </summary>
        private static void Fill(GameObject go, float x0, float y0, float x1, float y1)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static Text Label(Transform parent, string text, float x0, float y0, float x1, float y1,
            int size, Color color, TextAnchor anchor)
        {
            // The 100x30 size is replaced by the following Fill call.
            GameObject go = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, size, color,
                true, Color.black, 100f, 30f, false);
            Fill(go, x0, y0, x1, y1);
            Text txt = go.GetComponent<Text>();
            txt.alignment = anchor;
            txt.supportRichText = true;
            Fit(txt, size);
            return txt;
        }

        // P-VAMP-46: a label never leaves its box - the size steps down (best fit) until
        // the text fits.
        private static void Fit(Text txt, int size)
        {
            if (txt == null)
            {
                return;
            }
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            txt.verticalOverflow = VerticalWrapMode.Truncate;
            txt.resizeTextForBestFit = true;
            // Best fit can shrink the text down to 12, or to the requested size if that is
            // smaller; a 34 title ranges from 12 to 34.
            txt.resizeTextMinSize = Math.Min(12, size);
            txt.resizeTextMaxSize = size;
            txt.fontSize = size;
        }
    }

    // P-VAMP-76: while the saga window holds Escape, the vanilla menu does not react to it,
    // and while the window is open the cursor stays free.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class SagaWindowMenuPatch76
    {
        /// <summary>
        /// Returning false skips Menu.Update entirely while the window is open and on the frame it
        /// closed.
        /// </summary>
        private static bool Prefix()
        {
            return !SagaWindow76.HoldsEscape;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class SagaWindowCursorPatch76
    {
        /// <summary>
        /// Runs after the camera's own mouse-capture logic and overrides it every frame while the
        /// window is open.
        /// </summary>
        private static void Postfix()
        {
            if (!SagaWindow76.IsOpen)
            {
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
