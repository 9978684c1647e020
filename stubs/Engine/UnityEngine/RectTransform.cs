// Stand-in for UnityEngine.RectTransform: anchors, pivot, anchoredPosition and sizeDelta; rect and localPosition are
// worked out from them and the parent's rect. Nothing is drawn.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }

        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }

        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }

        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // The rect in this transform's own space: its origin is the pivot.
        public Rect rect
        {
            get
            {
                var parentSize = ParentRect.size;
                var size = Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        // Where anchoredPosition is measured from, in the parent's space.
        private Vector2 AnchorReference
        {
            get
            {
                var parentRect = ParentRect;
                var anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
                return parentRect.min + Vector2.Scale(parentRect.size, anchor);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var at = AnchorReference + m_anchoredPosition;
                return new Vector3(at.x, at.y, m_localPosition.z);
            }
            set
            {
                m_anchoredPosition = (Vector2)value - AnchorReference;
                m_localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                var move = value - offsetMin;
                m_sizeDelta -= move;
                m_anchoredPosition += Vector2.Scale(move, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                var move = value - offsetMax;
                m_sizeDelta += move;
                m_anchoredPosition += Vector2.Scale(move, m_pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect.size;
            var delta = m_sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (m_anchorMax.x - m_anchorMin.x);
            else delta.y = size - parentSize.y * (m_anchorMax.y - m_anchorMin.y);
            m_sizeDelta = delta;
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one with fewer than four slots throws here, unlike Unity, which logs
            // an error and returns without filling it.
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
