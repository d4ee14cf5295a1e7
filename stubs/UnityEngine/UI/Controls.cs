// Stand-in for the Unity engine: UnityEngine.UI controls (Selectable, Button, Toggle, Slider, Dropdown, Scrollbar,
// ScrollRect, ContentSizeFitter, AspectRatioFitter, LayoutGroup, LayoutRebuilder, GraphicRaycaster); they hold their
// values and report no clicks; a value set in code calls its onValueChanged listeners as the engine does.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float m_value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue or maxValue here leaves value as it is. Unity clamps the current value
        /// into the new range.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        public float value
        {
            get => m_value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (m_value == v) return;
                m_value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable { }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int m_value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public RectTransform template { get; set; }
        public Text captionText { get; set; }

        public int value
        {
            get => m_value;
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (m_value == v) return;
                m_value = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            m_value = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string o in options) this.options.Add(new OptionData(o));
            RefreshShownValue();
        }

        // The caption shows the chosen option's text.
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_value < options.Count ? options[m_value].text : "";
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        /// <summary>
        /// This is only a stored number: setting it moves no content, and reading it ignores
        /// scrolling. Unity derives it from the content and viewport bounds.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public abstract class LayoutGroup : MonoBehaviour { }

    // Only the content size fitters lay anything out: a rebuild sets the height of each one that fits its
    // text's preferred height.
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (ContentSizeFitter fitter in layoutRoot.GetComponentsInChildren<ContentSizeFitter>())
            {
                Text text = fitter.GetComponent<Text>();
                var rt = fitter.transform as RectTransform;
                if (fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize || text == null || rt == null) continue;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, text.preferredHeight);
            }
        }

        /// <summary>
        /// The rebuild runs at once here. Unity only queues it for the next canvas layout pass.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);
    }

    public class GraphicRaycaster : MonoBehaviour { }
}
