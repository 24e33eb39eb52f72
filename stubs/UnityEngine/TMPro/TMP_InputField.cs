// The engine's plain stand-in: a TextMeshPro input field; setting text invokes onValueChanged (SetTextWithoutNotify does not); selecting and leaving it invoke onSelect, onEndEdit and onDeselect; while focused it takes the characters typed (Input.inputString), Enter invoking onSubmit on a single line.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The text is kept with single-line stripping and the character limit applied. The field
    /// focuses on select and ends editing on deselect, submit or Escape. Unlike TextMeshPro,
    /// contentType applies no validation here.
    /// </summary>
    public class TMP_InputField : Selectable, ISubmitHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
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
        private string _textWhenFocused = string.Empty;
        private bool _focused;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public TMP_Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public int characterLimit { get; set; }

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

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

        public void ActivateInputField()
        {
            if (_focused || !IsActive() || !IsInteractable())
            {
                return;
            }
            _focused = true;
            _textWhenFocused = _text;
        }

        public void DeactivateInputField(bool clearSelection = false)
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
            onSelect?.Invoke(_text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect?.Invoke(_text);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            if (!_focused)
            {
                ActivateInputField();
                return;
            }
            onSubmit?.Invoke(_text);
            DeactivateInputField();
        }

        private void Update()
        {
            if (!_focused)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (restoreOriginalTextOnEscape)
                {
                    SetText(_textWhenFocused, true);
                }
                DeactivateInputField();
                return;
            }
            string edited = _text;
            bool submitted = InputTyping.Apply(ref edited, lineType == LineType.MultiLineNewline, characterLimit);
            SetText(edited, true);
            if (submitted)
            {
                onSubmit?.Invoke(_text);
                DeactivateInputField();
            }
        }
    }
}
