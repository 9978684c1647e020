// Stand-in for TMPro's TMP_InputField: a text whose change through `text` fires onValueChanged, focus set by
// Activate/DeactivateInputField. No keys are read; a test types by setting `text`.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }

        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                if (!Apply(value)) return;
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            Apply(input);
        }

        public void ActivateInputField()
        {
            if (!enabled || !gameObject.activeInHierarchy || !interactable) return;
            isFocused = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        // The shown text follows the field's text, cut to the character limit; the placeholder shows while it is empty.
        private bool Apply(string input)
        {
            input = input ?? "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = input;
            if (placeholder != null) placeholder.enabled = input.Length == 0;
            if (input == _text) return false;
            _text = input;
            return true;
        }

        private void OnDisable()
        {
            DeactivateInputField();
        }
    }
}
