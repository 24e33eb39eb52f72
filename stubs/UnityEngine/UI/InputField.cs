// The engine's plain stand-in: a UI text input field; setting text invokes onValueChanged; leaving the field invokes onEndEdit; while focused it takes the characters typed (Input.inputString), Enter ending a single line, Escape letting go of focus.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        private string _text = string.Empty;
        private bool _focused;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public int characterLimit { get; set; }

        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        /// <summary>
        /// The contentType is stored but never applied here, so text is not filtered by it; Unity
        /// validates each character, for example digits only for IntegerNumber.
        /// </summary>
        private void SetText(string value, bool sendCallback)
        {
            string next = value ?? string.Empty;
            if (lineType == LineType.SingleLine)
            {
                next = next.Replace("\n", string.Empty).Replace("\r", string.Empty);
            }
            if (characterLimit > 0 && next.Length > characterLimit)
            {
                next = next.Substring(0, characterLimit);
            }
            if (_text == next)
            {
                return;
            }
            _text = next;
            if (textComponent != null)
            {
                textComponent.text = next;
            }
            if (sendCallback)
            {
                onValueChanged?.Invoke(_text);
            }
        }

        // The caret is not kept (typed characters always go at the end), so there is nothing to move.

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                _focused = true;
            }
        }

        public void DeactivateInputField()
        {
            if (!_focused)
            {
                return;
            }
            _focused = false;
            onEndEdit?.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        private void Update()
        {
            if (!_focused)
            {
                return;
            }
            // Escape keeps the edited text in this stub, whereas Unity's field by default puts
            // back the text it held when editing began.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                DeactivateInputField();
                return;
            }
            string edited = _text;
            bool submitted = InputTyping.Apply(ref edited, lineType == LineType.MultiLineNewline, characterLimit);
            SetText(edited, true);
            if (submitted)
            {
                DeactivateInputField();
            }
        }
    }
}
