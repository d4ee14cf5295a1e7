// Stand-in for the Unity engine: UnityEngine.UI.DefaultControls, which builds the standard control trees
// (a scroll view, a slider) from GameObjects with their parts wired together.
namespace UnityEngine.UI
{
    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite knob;
        }

        static GameObject Element(string name, Transform parent, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            if (parent != null) rt.SetParent(parent, false);
            return go;
        }

        static RectTransform Stretch(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        public static GameObject CreateScrollView(Resources resources)
        {
            GameObject root = Element("Scroll View", null, new Vector2(200f, 200f));
            root.AddComponent<Image>().sprite = resources.background;
            GameObject viewport = Element("Viewport", root.transform, Vector2.zero);
            RectTransform viewportRt = Stretch(viewport);
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            viewport.AddComponent<Image>().sprite = resources.standard;
            GameObject content = Element("Content", viewport.transform, new Vector2(0f, 300f));
            var contentRt = (RectTransform)content.transform;
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = Vector2.one;
            contentRt.pivot = new Vector2(0f, 1f);
            GameObject horizontal = Scrollbar("Scrollbar Horizontal", root.transform, resources);
            GameObject vertical = Scrollbar("Scrollbar Vertical", root.transform, resources);
            ScrollRect scroll = root.AddComponent<ScrollRect>();
            scroll.content = contentRt;
            scroll.viewport = viewportRt;
            scroll.horizontalScrollbar = horizontal.GetComponent<Scrollbar>();
            scroll.verticalScrollbar = vertical.GetComponent<Scrollbar>();
            return root;
        }

        static GameObject Scrollbar(string name, Transform parent, Resources resources)
        {
            GameObject bar = Element(name, parent, new Vector2(20f, 20f));
            Image back = bar.AddComponent<Image>();
            back.sprite = resources.background;
            GameObject area = Element("Sliding Area", bar.transform, Vector2.zero);
            Stretch(area);
            GameObject handle = Element("Handle", area.transform, Vector2.zero);
            Image knob = handle.AddComponent<Image>();
            knob.sprite = resources.standard;
            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = knob;
            return bar;
        }

        public static GameObject CreateSlider(Resources resources)
        {
            GameObject root = Element("Slider", null, new Vector2(160f, 20f));
            GameObject background = Element("Background", root.transform, Vector2.zero);
            Stretch(background);
            background.AddComponent<Image>().sprite = resources.background;
            GameObject fillArea = Element("Fill Area", root.transform, Vector2.zero);
            Stretch(fillArea);
            GameObject fill = Element("Fill", fillArea.transform, new Vector2(10f, 0f));
            fill.AddComponent<Image>().sprite = resources.standard;
            GameObject handleArea = Element("Handle Slide Area", root.transform, Vector2.zero);
            Stretch(handleArea);
            GameObject handle = Element("Handle", handleArea.transform, new Vector2(20f, 0f));
            Image knob = handle.AddComponent<Image>();
            knob.sprite = resources.knob;
            Slider slider = root.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = knob;
            return root;
        }
    }
}
