// The engine's plain stand-in: a UI outline effect.
namespace UnityEngine.UI
{
    public class Outline : Shadow
    {
    }
}
