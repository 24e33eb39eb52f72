// The engine's plain stand-in: a UI scrollbar.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
    }
}
