// The engine's plain stand-in: the UI event system; the first enabled one is current, and it keeps the selected object (sending deselect and select to it).
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Enabled = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get
            {
                Enabled.RemoveAll(system => system == null);
                return Enabled.Count > 0 ? Enabled[0] : null;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                Enabled.Remove(value);
                Enabled.Insert(0, value);
            }
        }

        internal static void ResetCurrent()
        {
            Enabled.Clear();
        }

        public GameObject currentSelectedGameObject => _selected;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected virtual void OnEnable()
        {
            if (!Enabled.Contains(this))
            {
                Enabled.Add(this);
            }
        }

        protected virtual void OnDisable()
        {
            Enabled.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested select is dropped silently here; Unity also logs an error.
            if (_selecting || selected == _selected)
            {
                return;
            }
            _selecting = true;
            try
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                _selecting = false;
            }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Only empties the list, so no hits are ever found; Unity fills it from all active
            // raycasters.
            raycastResults?.Clear();
        }
    }
}
