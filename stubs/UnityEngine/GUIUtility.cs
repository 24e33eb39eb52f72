// The engine's plain stand-in: GUI helpers; the system copy buffer is held here (there is no system clipboard).
namespace UnityEngine
{
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
