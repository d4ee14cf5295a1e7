/*
 * Shared building blocks for the HUD. HudGroup fades a GameObject by setting the alpha of a
 * CanvasGroup it adds through reflection. When that type or component is unavailable, it shows or
 * hides the object by scaling it. HudUi builds white, disc and ring sprites from textures filled
 * in code and caches them in static fields. It also creates RectTransform, Image and TextMeshPro
 * widgets under a parent, finds icons by status effect, item or pin type, and shortens key-binding
 * labels.
 */
using System;
using BepInEx;
using UnityEngine;
using TMPro;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hud
{
    /// <summary>
    /// Fades a HUD part through a CanvasGroup reached by reflection; without one
    /// the part is only shown or hidden.
    /// </summary>
    internal sealed class HudGroup
    {
        /// <summary>
        /// This is null when the UIModule assembly cannot be resolved; the constructor then returns
        /// early and Alpha uses the scale fallback.
        /// </summary>
        private static readonly Type GroupType = Type.GetType("UnityEngine.CanvasGroup, UnityEngine.UIModule");

        private readonly GameObject _go;
        private readonly Component _group;
        private readonly System.Reflection.PropertyInfo _alpha;

        /// <summary>
        /// Starting at -1, outside the 0..1 range, ensures the first assignment is never skipped by
        /// the equality check in Alpha.
        /// </summary>
        private float _value = -1f;

        internal HudGroup(GameObject go)
        {
            _go = go;

            try
            {
                if (GroupType == null) return;

                // The component type is known only at runtime, so the result is held as a plain
                // Component and its properties are set by reflection.
                _group = go.AddComponent(GroupType);
                _alpha = GroupType.GetProperty("alpha");

                // Raycast blocking and interaction are turned off so the group does not take
                // pointer input; the null-conditional skips a property that cannot be found.
                GroupType.GetProperty("blocksRaycasts")?.SetValue(_group, false, null);
                GroupType.GetProperty("interactable")?.SetValue(_group, false, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("HUD: no CanvasGroup (" + ex.Message + "); fading falls back to on/off.");
                // If anything failed after AddComponent, clearing the reference ensures Alpha
                // never writes to a half-prepared group and uses the scale fallback instead.
                _group = null;
            }
        }

        internal float Alpha
        {
            get { return _value; }
            set
            {
                // Unchanged values return early, so per-frame assignments cost no reflection call.
                if (Mathf.Approximately(value, _value)) return;
                _value = value;

                if (_group != null && _alpha != null)
                {
                    _alpha.SetValue(_group, value, null);
                    return;
                }

                // The fallback is binary: 0.5 shows the object at full scale, 0.005 collapses it
                // to zero. Any other localScale set on the object is overwritten.
                _go.transform.localScale = value > 0.01f ? Vector3.one : Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Sprites and widget helpers shared by every part of the HUD. Everything is
    /// generated in code – no asset needs to travel with the plugin.
    /// </summary>
    internal static class HudUi
    {
        private static Sprite _white;
        private static Sprite _disc;
        private static Sprite _ring;

        internal static Sprite White
        {
            // A 4×4 texture that is fully opaque everywhere; Image.color gives it its tint.
            get { return _white != null ? _white : (_white = MakeSprite(4, (x, y) => 1f)); }
        }

        internal static Sprite Disc
        {
            get
            {
                return _disc != null ? _disc : (_disc = MakeSprite(64, (x, y) =>
                {
                    float d = Dist(x, y);
                    // This soft edge keeps alpha at 1 up to a radius of about 30.67 and brings it
                    // to 0 at 31.5. For example, d = 31 gives (0.5 × 1.2) = 0.6.
                    return Mathf.Clamp01((31.5f - d) * 1.2f);
                }));
            }
        }

        internal static Sprite Ring
        {
            get
            {
                return _ring != null ? _ring : (_ring = MakeSprite(64, (x, y) =>
                {
                    float d = Dist(x, y);
                    float outer = Mathf.Clamp01((31.5f - d) * 1.2f);
                    // The inner term fades in between radius 25 and about 25.83. Multiplying by
                    // the outer term leaves a band: d = 28 gives 1, and d = 20 gives 0.
                    float inner = Mathf.Clamp01((d - 25f) * 1.2f);
                    return outer * inner;
                }));
            }
        }

        private static float Dist(int x, int y)
        {
            // 31.5 is the midpoint of pixel indices 0..63, so the shape is symmetric. It matches
            // only the 64-pixel sprites that call this.
            float dx = x - 31.5f, dy = y - 31.5f;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static Sprite MakeSprite(int size, Func<int, int, float> alpha)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);

            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "VgHudShape";

            // Pixels are stored row-major as y × size + x, the layout SetPixels32 reads.
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The alpha callback is expected to return 0..1; 0.6 becomes 153.
                    byte a = (byte)Mathf.RoundToInt(alpha(x, y) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // The static fields keep returning these objects, so they must survive scene loads
            // rather than being destroyed with a scene.
            UnityEngine.Object.DontDestroyOnLoad(tex);

            // The pivot is at the centre, with 100 pixels per unit.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The widget takes its parent's layer so it renders with the rest of that UI.
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            // With worldPositionStays false, the widget keeps its local layout values instead of
            // being moved to preserve a world position.
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        internal static void Anchor(RectTransform rt, Vector2 anchor, Vector2 pivot)
        {
            rt.anchorMin = anchor;
            // Equal min and max anchors pin the widget to one point, so sizeDelta is its actual
            // size.
            rt.anchorMax = anchor;
            rt.pivot = pivot;
        }

        internal static UnityEngine.UI.Image Img(string name, Transform parent, Sprite sprite, Color color, Vector2 size)
        {
            var rt = Rect(name, parent, size);
            var img = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.color = color;
            // The image ignores pointer hits, so it cannot block clicks.
            img.raycastTarget = false;
            img.preserveAspect = true;
            return img;
        }

        internal static UnityEngine.UI.Image Filled(string name, Transform parent, Sprite sprite, Color color,
            Vector2 size, UnityEngine.UI.Image.FillMethod method)
        {
            var img = Img(name, parent, sprite, color, size);
            // A filled bar or dial must stretch to its rect, so aspect preservation set by Img is
            // undone.
            img.preserveAspect = false;
            img.type = UnityEngine.UI.Image.Type.Filled;
            img.fillMethod = method;

            if (method == UnityEngine.UI.Image.FillMethod.Radial360)
            {
                // Counter-clockwise from the top
                img.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
                img.fillClockwise = false;
            }
            else
            {
                img.fillOrigin = (int)UnityEngine.UI.Image.OriginHorizontal.Left;
            }

            // The image starts empty; callers raise fillAmount toward 1.
            img.fillAmount = 0f;
            return img;
        }

        internal static TMP_Text Text(string name, Transform parent, Vector2 size, float fontSize,
            TextAlignmentOptions align, Color color)
        {
            var rt = Rect(name, parent, size);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();

            // The game's own font, so the HUD matches the rest of the UI
            global::Hud hud = global::Hud.instance;
            // Before the game HUD exists, TextMeshPro's default font stays in place.
            if (hud != null && hud.m_healthText != null)
            {
                t.font = hud.m_healthText.font;
                t.fontSharedMaterial = hud.m_healthText.fontSharedMaterial;
            }

            t.fontSize = fontSize;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.text = "";

            return t;
        }

        /// <summary>
        /// The first sprite found among `se:NAME`, `item:NAME` and `pin:TYPE` sources,
        /// resolved against the live ObjectDB and minimap, or null.
        /// </summary>
        internal static Sprite Icon(params string[] sources)
        {
            foreach (string source in sources)
            {
                try
                {
                    // The name after "se:" is hashed with GetStableHashCode to look up the status
                    // effect.
                    if (source.StartsWith("se:", StringComparison.Ordinal))
                    {
                        StatusEffect se = ObjectDB.instance?.GetStatusEffect(
                            source.Substring(3).GetStableHashCode());
                        if (se?.m_icon != null) return se.m_icon;
                        continue;
                    }

                    if (source.StartsWith("item:", StringComparison.Ordinal))
                    {
                        GameObject prefab = ObjectDB.instance?.GetItemPrefab(source.Substring(5));
                        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        // Only items that have at least one icon are accepted; otherwise the next
                        // source is tried.
                        if (item != null && item.m_itemData.m_shared.m_icons != null
                            && item.m_itemData.m_shared.m_icons.Length > 0)
                        {
                            return item.m_itemData.GetIcon();
                        }
                        continue;
                    }

                    if (source.StartsWith("pin:", StringComparison.Ordinal))
                    {
                        // An unknown enum name skips this source.
                        if (!Enum.TryParse(source.Substring(4), out Minimap.PinType pin)) continue;

                        Sprite sprite = PinSprite(pin);
                        if (sprite != null) return sprite;
                    }
                }
                catch { /* a source that cannot be resolved is skipped */ }
            }

            return null;
        }

        internal static Sprite PinSprite(Minimap.PinType type)
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_icons == null) return null;

            // The first icon entry whose type matches wins.
            foreach (Minimap.SpriteData icon in map.m_icons)
            {
                if (icon.m_name == type) return icon.m_icon;
            }

            return null;
        }

        /// <summary>
        /// Display string of a rebindable button, cut to at most six characters.
        /// </summary>
        internal static string KeyLabel(string button)
        {
            try
            {
                if (ZInput.instance == null) return "";

                string key = ZInput.instance.GetBoundKeyString(button, true);
                if (string.IsNullOrEmpty(key)) return "";

                // Only bindings containing a '$' token are localized.
                if (key.IndexOf('$') >= 0 && Localization.instance != null)
                {
                    key = Localization.instance.Localize(key);
                }

                // "Escape" stays whole, while "Backspace" becomes "Backsp".
                return key.Length > 6 ? key.Substring(0, 6) : key;
            }
            catch
            {
                // Any failure while reading the binding yields an empty label instead of an
                // exception.
                return "";
            }
        }
    }
}
