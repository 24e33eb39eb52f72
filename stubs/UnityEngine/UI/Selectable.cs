// The engine's plain stand-in: the base of interactive UI elements; it holds whether it can be used, its colours and navigation, and tints its graphic as it changes.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        private bool _interactable = true;
        private ColorBlock _colors = ColorBlock.defaultColorBlock;
        private Graphic _targetGraphic;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors
        {
            get => _colors;
            set
            {
                _colors = value;
                ShowState();
            }
        }

        public Graphic targetGraphic
        {
            get => _targetGraphic;
            set
            {
                _targetGraphic = value;
                ShowState();
            }
        }

        public Image image
        {
            get => _targetGraphic as Image;
            set => targetGraphic = value;
        }

        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value)
                {
                    return;
                }
                _interactable = value;
                ShowState();
            }
        }

        public virtual bool IsInteractable()
        {
            if (!_interactable)
            {
                return false;
            }
            // Unlike Unity, a CanvasGroup with ignoreParentGroups set does not end this walk, so
            // groups above it can still block interaction.
            for (Transform at = transform; at != null; at = at.parent)
            {
                foreach (CanvasGroup group in at.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Unity finds nothing up or down when the mode lacks the Vertical flag, or left or right
        /// when it lacks Horizontal; these search every direction unless the mode is None or
        /// Explicit.
        /// </summary>
        public Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : FindSelectable(Vector3.up);

        public Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : FindSelectable(Vector3.down);

        public Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : FindSelectable(Vector3.left);

        public Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : FindSelectable(Vector3.right);

        // The nearest active, usable selectable whose centre lies in the given direction.
        private Selectable FindSelectable(Vector3 dir)
        {
            if (navigation.mode == Navigation.Mode.None)
            {
                return null;
            }
            Vector3 way = (transform.rotation * dir).normalized;
            Vector3 from = transform.position;
            Selectable best = null;
            float bestScore = float.MaxValue;
            foreach (Selectable other in Object.FindObjectsOfType<Selectable>())
            {
                if (other == this || !other.IsActive() || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }
                Vector3 offset = other.transform.position - from;
                float along = Vector3.Dot(way, offset);
                if (along <= 0f)
                {
                    continue;
                }
                float score = offset.sqrMagnitude / along;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system != null)
            {
                system.SetSelectedGameObject(gameObject);
            }
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        private void ShowState()
        {
            if (transition != Transition.ColorTint || _targetGraphic == null)
            {
                return;
            }
            // Only normal and disabled tints are shown, set at once; Unity also tints highlighted,
            // pressed and selected states and fades over fadeDuration.
            Color tint = _interactable ? _colors.normalColor : _colors.disabledColor;
            _targetGraphic.CrossFadeColor(tint * _colors.colorMultiplier, 0f, true, true);
        }
    }
}
