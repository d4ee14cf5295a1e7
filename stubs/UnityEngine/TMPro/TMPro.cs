// Stand-in for the Unity engine: TMPro (TextMeshPro) text components; they hold the values set on them and draw nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Real TextMeshPro numbers these 257, 513 and 514, so integer casts differ here.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0,
        Left = 1,
        Center = 2
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
