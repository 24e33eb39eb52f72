// The engine's plain stand-in: a TextMeshPro text in the world.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
