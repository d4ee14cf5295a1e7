// Stand-in for the Unity engine: RectTransform, a UI element's rectangle (anchors, pivot, size) under its parent.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        // The rectangle in local space: the parent's size between the anchors plus sizeDelta, around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = parentSize.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x;
                float h = parentSize.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Scale(m_sizeDelta, m_pivot));
                m_sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Scale(m_sizeDelta, Vector2.one - m_pivot));
                m_sizeDelta += offset;
                anchoredPosition += Scale(offset, m_pivot);
            }
        }

        /// <summary>The rectangle's four corners in world space, from the bottom left, clockwise.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // This stub does not check the array, so a null or short array throws. Unity logs an
            // error and leaves the array unchanged.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}
