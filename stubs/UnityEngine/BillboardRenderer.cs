// The engine's plain stand-in: the renderer of a billboard.
namespace UnityEngine
{
    public class BillboardRenderer : Renderer
    {
    }
}
