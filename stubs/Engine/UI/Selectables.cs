// Stand-in for UnityEngine.UI's Selectable, Button, Toggle and Scrollbar: plain state whose events really call
// their listeners (a button's onClick, a toggle's or scrollbar's onValueChanged when the value changes).
using UnityEngine.Events;
using UnityEngine.EventSystems;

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

    public class Selectable : UIBehaviour
    {
        /// <summary>
        /// This is only stored and nothing here reads it, while Unity's controls ignore clicks and
        /// show a disabled state when it is false.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation {mode = Navigation.Mode.Automatic};

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        /// <summary>
        /// Nothing here touches this graphic, while Unity fades it in when the toggle turns on and
        /// out when it turns off.
        /// </summary>
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _size = 0.2f;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get => _value;
            set
            {
                var clamped = Mathf.Clamp01(value);
                if (clamped == _value) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public float size
        {
            get => _size;
            set => _size = Mathf.Clamp01(value);
        }

        public void SetValueWithoutNotify(float input)
        {
            _value = Mathf.Clamp01(input);
        }
    }
}
