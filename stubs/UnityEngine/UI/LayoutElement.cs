// The engine's plain stand-in: a UI layout element; it holds the sizes it asks of its layout group (-1 means not set).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }

        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;
    }
}
