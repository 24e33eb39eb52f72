// The engine's plain stand-in: sends a UI event to the handlers on a GameObject (its active, enabled components).
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (handler, eventData) => handler.OnPointerClick(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (handler, eventData) => handler.OnPointerEnter(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (handler, eventData) => handler.OnPointerExit(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<ISubmitHandler> submitHandler { get; } = (handler, eventData) => handler.OnSubmit(eventData);

        internal static EventFunction<ISelectHandler> selectHandler { get; } = (handler, eventData) => handler.OnSelect(eventData);

        internal static EventFunction<IDeselectHandler> deselectHandler { get; } = (handler, eventData) => handler.OnDeselect(eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T typed)
            {
                return typed;
            }
            throw new System.ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            // Unlike Unity, the target itself is not checked for being active in the hierarchy.
            // Unity sends nothing to an inactive GameObject, but here a component that is not a
            // Behaviour still gets the event.
            if (target == null || functor == null)
            {
                return false;
            }
            var handlers = new List<T>();
            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (System.Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            return handlers.Count > 0;
        }
    }
}
