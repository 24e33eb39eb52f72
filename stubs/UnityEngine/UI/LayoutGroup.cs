// The engine's plain stand-in: the base of UI layout groups; they hold their padding and alignment (children are not moved).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        private RectOffset _padding = new RectOffset();

        public RectOffset padding
        {
            get => _padding;
            set => _padding = value ?? new RectOffset();
        }

        public TextAnchor childAlignment { get; set; }
    }
}
