// The engine's plain stand-in: the base of UI graphics; it holds its colour, material and raycast target.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private Material _material;
        private bool _raycastTarget = true;

        protected static Material s_DefaultUI;

        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value)
                {
                    return;
                }
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => _raycastTarget;
            set => _raycastTarget = value;
        }

        public virtual Material material
        {
            get => _material != null ? _material : defaultMaterial;
            set => _material = value;
        }

        internal virtual Material defaultMaterial => s_DefaultUI;

        public virtual Texture mainTexture => s_WhiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => gameObject != null ? gameObject.GetComponentInParent<Canvas>(true) : null;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        // Nothing is drawn here, so a graphic marked dirty is never rebuilt.
        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
        }

        /// <summary>
        /// Unlike Unity's Graphic, which fills the mesh with one quad over its rectangle in its
        /// colour, this stub leaves the mesh empty.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        /// <summary>
        /// The duration and ignoreTimeScale arguments are ignored here, so the colour is set at
        /// once; Unity's Graphic fades to it over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            Color current = canvasRenderer.GetColor();
            canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, current.a));
        }
    }
}
