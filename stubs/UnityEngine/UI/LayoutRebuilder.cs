// The engine's plain stand-in: the UI layout rebuilder (layouts are not worked out here, so there is nothing to rebuild).
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
