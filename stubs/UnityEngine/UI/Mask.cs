// The engine's plain stand-in: a UI mask; it holds whether its own graphic is shown.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
