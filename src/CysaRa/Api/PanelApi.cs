using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Api
{
    /// <summary>
    /// An add-on's own panel sized the way CysaRa's are: scaled as a whole to
    /// fit the screen it is on, with the same floor on how small it may get.
    /// </summary>
    public static class PanelApi
    {
        public static void Fit(RectTransform panel, Vector2 design)
        {
            // Does nothing until an add-on has registered.
            if (!MidgardApi.Active || panel == null) return;
            // 0.3 is the smallest scale the panel may shrink to.
            Content.PanelScale.Attach(panel, design, 0.3f, null);
        }
    }
}
