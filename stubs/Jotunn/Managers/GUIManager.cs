// Stand-in for Jotunn's GUI manager: builds uGUI objects in the game's style (wood panels, texts,
// buttons, dropdowns, toggles) on the Unity stand-in's UI components, under a front canvas object
// (CustomGUIFront), and keeps whether mods block the player's input. Drawing is not rebuilt: the
// objects hold their text, sizes and listeners and draw nothing.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance { get { return _instance ?? (_instance = new GUIManager()); } }

        private static GameObject _customGuiFront;
        private static int _inputBlocks;

        /// <summary>The front canvas custom windows are put under (made on first use).</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_customGuiFront == null)
                {
                    _customGuiFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Object.DontDestroyOnLoad(_customGuiFront);
                }
                return _customGuiFront;
            }
        }

        public static void BlockInput(bool block)
        {
            if (block) _inputBlocks++;
            else if (_inputBlocks > 0) _inputBlocks--;
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.858f, 0.823f, 0.678f, 1f);
        public Color ValheimYellow { get; } = new Color(1f, 0.82f, 0.329f, 1f);
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// The draggable flag is ignored: Jotunn adds its drag-window component to the panel when
        /// it is true, but no such component is added here.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            // Outline and outlineColor are ignored here, where Jotunn adds an Outline effect in
            // that colour to the text.
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false);
            return go;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize = 16, float width = 100f, float height = 30f)
        {
            GameObject go = Make("Dropdown", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            // fontSize is ignored here, while Jotunn's dropdown uses it for its texts.
            go.AddComponent<Dropdown>();
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject go = Make("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Toggle>();
            return go;
        }

        /// <summary>Gives a slider the game's look; nothing is drawn here.</summary>
        public void ApplySliderStyle(Slider slider)
        {
        }
    }
}
