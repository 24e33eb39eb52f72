// The engine's plain stand-in: a UI canvas; it holds its settings and finds its root canvas.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public bool isRootCanvas => ParentCanvas == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas above = ParentCanvas; above != null; above = above.ParentCanvas)
                {
                    root = above;
                }
                return root;
            }
        }

        private Canvas ParentCanvas
        {
            get
            {
                Transform parent = transform != null ? transform.parent : null;
                return parent != null ? parent.GetComponentInParent<Canvas>(true) : null;
            }
        }

        public static void ForceUpdateCanvases()
        {
        }

        // A root canvas that draws over the screen is placed by the engine so that its world space is the screen's pixels.
        internal void PlaceOnScreen()
        {
            if (!isRootCanvas || renderMode == RenderMode.WorldSpace || transform == null)
            {
                return;
            }
            float factor = scaleFactor > 0f ? scaleFactor : 1f;
            transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            transform.rotation = Quaternion.identity;
            transform.localScale = new Vector3(factor, factor, factor);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }
}
