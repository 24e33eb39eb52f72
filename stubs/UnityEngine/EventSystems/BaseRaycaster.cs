// The engine's plain stand-in: the base of UI raycasters.
namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}
