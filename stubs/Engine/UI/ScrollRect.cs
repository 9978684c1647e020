// Stand-in for UnityEngine.UI's ScrollRect: a content rect moved inside a viewport, tied to a vertical scrollbar.
// Nothing is drawn and no drag or wheel input is read.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        private Scrollbar _verticalScrollbar;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        // Binds itself to the bar: moving the bar moves the content.
        public Scrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                if (_verticalScrollbar != null) _verticalScrollbar.onValueChanged.RemoveListener(SetVerticalPosition);
                _verticalScrollbar = value;
                if (value != null) value.onValueChanged.AddListener(SetVerticalPosition);
            }
        }

        // 1 shows the top of the content, 0 its bottom; the content's y position runs from 0 down to the
        // height that does not fit in the view.
        public float verticalNormalizedPosition
        {
            get
            {
                var hidden = HiddenHeight();
                if (hidden <= 0f) return 1f;
                return 1f - content.anchoredPosition.y / hidden;
            }
            set
            {
                if (content == null) return;
                var position = content.anchoredPosition;
                content.anchoredPosition = new Vector2(position.x, (1f - value) * Mathf.Max(0f, HiddenHeight()));
                if (_verticalScrollbar != null) _verticalScrollbar.SetValueWithoutNotify(value);
            }
        }

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        private float HiddenHeight()
        {
            if (content == null || View == null) return 0f;
            return content.rect.height - View.rect.height;
        }

        private void SetVerticalPosition(float value)
        {
            verticalNormalizedPosition = value;
        }

        // The bar follows the content each frame: its handle is the share that fits, its value the position.
        private void LateUpdate()
        {
            if (_verticalScrollbar == null || content == null || View == null) return;
            var height = content.rect.height;
            _verticalScrollbar.size = height > 0f ? Mathf.Clamp01(View.rect.height / height) : 1f;
            _verticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        }
    }
}
