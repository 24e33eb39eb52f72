// The engine's plain stand-in: a UI canvas; it holds its settings and finds its root canvas.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                PlaceOnScreen();
            }
        }

        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                PlaceOnScreen();
            }
        }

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

        // A root canvas that draws over the screen is kept by the engine so that its world space is the screen's pixels
        // (placed here when its mode or scale is set, and when screen points or corners are worked out).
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
