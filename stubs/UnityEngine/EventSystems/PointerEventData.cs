// The engine's plain stand-in: the data of a pointer event; it holds what is set on it.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public bool eligibleForClick { get; set; }

        public GameObject pointerEnter { get; set; }

        public GameObject pointerPress { get; set; }

        public Camera pressEventCamera { get; set; }
    }
}
