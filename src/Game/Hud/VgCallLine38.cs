/*
 * Shows a one-line clickable label under the compass while the local player has a fledgling to
 * call, and sends the call when it is clicked. Ensure builds the line under the hud root and keeps
 * it as the single static instance, with its own sorting Canvas, a raycaster, a background image
 * and a text. LateUpdate then shows or hides it each frame, scales it with the compass and
 * rewrites the text only when it changes. OnPointerClick acts only while the background is shown.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZaltaVel.Game.Hud
{
    /// <summary>P-VAMP-38: the small line under the compass, shown while the local player has a fledgling to call
    /// (Sire37Client.ShownFledgling; the label vg_hud_p38_call). Clicking it sends the call (Sire37Client.CallShown).
    /// Its own Canvas sorts it above the hud; the background is the click target.</summary>
    internal sealed class VgCallLine38 : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// The one live line; Ensure replaces it when the hud root changes.
        /// </summary>
        private static VgCallLine38 _instance;
        /// <summary>
        /// Last text written, so _text.text is assigned only when the localized string differs.
        /// </summary>
        private string _shown = "";

        void LateUpdate()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // A null line hides everything: hud or compass off, no local player, a dead
                // player, or ShownFledgling returning null.
                string line = VgConfig10.UseHud != null && VgConfig10.UseHud.Value && VgConfig10.CompassEnabled.Value && player != null && !player.IsDead()
                    ? Sire37Client.ShownFledgling(VgState.IsVampire(player)) : null;
                bool show = line != null;
                // Background and text are toggled together, and only when their state differs.
                if (_bg.gameObject.activeSelf != show) { _bg.gameObject.SetActive(show); _text.gameObject.SetActive(show); }
                if (!show) return;
                float s = VgConfig10.CompassScale.Value;
                _rt.localScale = new Vector3(s, s, 1f);
                // The offset grows with the scale so the line stays below the compass; at scale
                // 1.5 it sits 75 units under the anchor.
                _rt.anchoredPosition = new Vector2(0f, -50f * s);
                // An empty key selects the label variant without a key name.
                string key = VgConfig37S.CallKey != null && VgConfig37S.CallKey.Value != KeyCode.None ? VgConfig37S.CallKey.Value.ToString() : "";
                string count = Sire37Client.FledglingCount.ToString(CultureInfo.InvariantCulture);
                string next = key.Length > 0 ? VgText.L("$vg_hud_p38_call_key", line, key, count) : VgText.L("$vg_hud_p38_call", line, count);
                if (next != _shown) { _shown = next; _text.text = next; }
            }
            catch (Exception e)
            {
                // Logged only on frames whose count is a multiple of 600, so a repeating failure
                // does not flood the log.
                if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("Call line failed: " + e.Message);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            try
            {
                // A click on a hidden line does nothing.
                if (_bg.gameObject.activeSelf) Sire37Client.CallShown();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Call line click failed: " + e.Message);
            }
        }

        internal static void Ensure(Transform hudRoot)
        {
            if (hudRoot == null) return;
            // A destroyed instance compares equal to null in Unity, so it is rebuilt rather than
            // reused.
            if (_instance != null && _instance.transform.parent == hudRoot) return;
            if (_instance != null) { try { UnityEngine.Object.Destroy(_instance.gameObject); } catch { } _instance = null; }
            RectTransform rt = HudUi.Rect("VG_CallLine38", hudRoot, new Vector2(260, 22));
            HudUi.Anchor(rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
            rt.anchoredPosition = new Vector2(0f, -50f);
            Canvas canvas = rt.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // overrideSorting lets this canvas draw at order 30 regardless of its parent; the
            // GraphicRaycaster is what lets it receive the click.
            canvas.sortingOrder = 30;
            rt.gameObject.AddComponent<GraphicRaycaster>();
            var inst = rt.gameObject.AddComponent<VgCallLine38>();
            inst._rt = rt;
            inst._bg = HudUi.Img("Bg", rt, HudUi.White, new Color(0f, 0f, 0f, 0.45f), new Vector2(260, 22));
            inst._bg.preserveAspect = false;
            // The background is the raycast target, so the whole 260 by 22 strip takes clicks.
            inst._bg.raycastTarget = true;
            inst._text = HudUi.Text("Text", rt, new Vector2(256, 22), 14f, TextAlignmentOptions.Center, new Color(1f, 0.85f, 0.75f));
            rt.gameObject.SetActive(true);
            _instance = inst;
        }

        private TMP_Text _text;
        private Image _bg;
        private RectTransform _rt;
    }
}
