// The engine's plain stand-in: the base of UI mesh effects.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
    }
}
