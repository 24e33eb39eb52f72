// The engine's plain stand-in: a UI toggle; setting isOn (or clicking) invokes onValueChanged, SetIsOnWithoutNotify does not.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public Graphic graphic { get; set; }

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            // There is no toggle group here, and the graphic's alpha is set at once, while Unity
            // cross-fades it unless the transition is None.
            if (graphic != null)
            {
                graphic.canvasRenderer.SetColor(new Color(1f, 1f, 1f, _isOn ? 1f : 0f));
            }
            if (sendCallback)
            {
                onValueChanged?.Invoke(_isOn);
            }
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                InternalToggle();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            InternalToggle();
        }
    }
}
