// The engine's plain stand-in: a TextMeshPro text in the UI.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
