// The engine's plain stand-in: the data of a UI event.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            _eventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public void Use()
        {
            used = true;
        }

        /// <summary>
        /// Gives null when built with a null event system; Unity's would throw.
        /// </summary>
        public BaseInputModule currentInputModule => _eventSystem != null ? _eventSystem.currentInputModule : null;
    }
}
