// The engine's plain stand-in: a UI slider; setting value invokes onValueChanged, SetValueWithoutNotify does not.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform handleRect { get; set; }

        public virtual float value
        {
            get => _value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            // The slider runs from 0 to 1, the engine's default range.
            float clamped = Mathf.Clamp01(input);
            if (_value == clamped)
            {
                return;
            }
            _value = clamped;
            if (sendCallback)
            {
                onValueChanged?.Invoke(clamped);
            }
        }
    }
}
