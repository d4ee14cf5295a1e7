// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin). Styles
// hold the values set on them; calls draw nothing, but the text of each frame's labels, boxes and buttons (and each
// texture's place and colour) is recorded, so the host can tell what the last frame showed; a button the host
// presses returns true once, in the next frame.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; } = "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        // Nothing is laid out: the height is the padding and one line (of the font size, 13 when unset) for each
        // line of the text as wrapped to the width at about half a font size a character.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                int perLine = wordWrap ? System.Math.Max(1, (int)((width - padding.horizontal) / (size * 0.5f))) : int.MaxValue;
                lines += System.Math.Max(1, (line.Length + perLine - 1) / perLine);
            }
            return padding.vertical + lines * size * 1.2f;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }

        internal string Kind { get; }
        internal object Value { get; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        static readonly List<string> s_drawing = new List<string>();
        static List<string> s_drawn = new List<string>();

        /// <summary>What the last frame's OnGUI calls showed, in order: "label: TEXT", "box: TEXT", "button: TEXT", "texture: ...".</summary>
        public static IReadOnlyList<string> LastFrame => s_drawn;

        static string s_pressed;

        internal static void BeginFrame() => s_drawing.Clear();

        internal static void EndFrame()
        {
            s_drawn = new List<string>(s_drawing);
            s_pressed = null;
        }

        /// <summary>The host clicks the button drawn with this text: in the next frame's OnGUI it returns true, once.</summary>
        public static void Press(string text) => s_pressed = text;

        // A button is recorded as greyed while GUI.enabled is off, and then can't be pressed.
        internal static bool Pressed(string text)
        {
            if (!string.IsNullOrEmpty(text)) s_drawing.Add("button: " + text + (enabled ? "" : " (can't be pressed)"));
            if (!enabled || text != s_pressed) return false;
            s_pressed = null;
            return true;
        }

        internal static void Record(string kind, string text)
        {
            if (!string.IsNullOrEmpty(text)) s_drawing.Add(kind + ": " + text);
        }

        public static void Label(Rect position, string text) => Record("label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);
        public static void Box(Rect position, string text) => Record("box", text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", text);
        public static bool Button(Rect position, string text) => Pressed(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(text);

        // Recorded as where it covers the screen and the mean colour of its pixels.
        public static void DrawTexture(Rect position, Texture image)
        {
            Color32[] px = (image as Texture2D)?.GetPixels32() ?? new Color32[0];
            System.Func<System.Func<Color32, byte>, float> mean = part => px.Length == 0 ? 0f : (float)px.Average(p => part(p)) / 255f;
            Record("texture", string.Format(CultureInfo.InvariantCulture, "{0}x{1} at {2},{3}, {4}", position.width, position.height, position.x, position.y,
                new Color(mean(p => p.r), mean(p => p.g), mean(p => p.b), mean(p => p.a))));
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand);
    }
}
