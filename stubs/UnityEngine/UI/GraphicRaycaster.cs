// The engine's plain stand-in: the UI raycaster; nothing is hit here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
