// The engine's plain stand-in: the immediate-mode GUI; it holds its colour and depth and draws nothing.
namespace UnityEngine
{
    public class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static int depth { get; set; }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}
