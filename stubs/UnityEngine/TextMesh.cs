// The engine's plain stand-in: a 3D text mesh.
namespace UnityEngine
{
    public class TextMesh : Component
    {
    }
}
