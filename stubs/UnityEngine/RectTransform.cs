// The engine's plain stand-in: the place of a UI element: anchors, pivot and size within its parent's rectangle; its rect and corners are worked out from them.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector3? _appliedLocalPosition;

        public RectTransform()
        {
        }

        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin
        {
            get => _anchorMin;
            set => ChangeGeometry(() => _anchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set => ChangeGeometry(() => _anchorMax = value);
        }

        public Vector2 pivot
        {
            get => _pivot;
            set => ChangeGeometry(() => _pivot = value);
        }

        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set => ChangeGeometry(() => _sizeDelta = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return _anchoredPosition;
            }
            set
            {
                _anchoredPosition = value;
                Apply();
            }
        }

        // The anchored position is kept; the local position follows it whenever this rectangle or its
        // parent's changes. When the local position was set through the Transform, the anchored
        // position is worked out from it again.
        private void Sync()
        {
            if (_appliedLocalPosition.HasValue && SameAs(_appliedLocalPosition.Value, _localPosition))
            {
                return;
            }
            Vector2 reference = AnchorReference();
            _anchoredPosition = new Vector2(_localPosition.x - reference.x, _localPosition.y - reference.y);
            _appliedLocalPosition = _localPosition;
        }

        private void Apply()
        {
            Vector2 reference = AnchorReference();
            localPosition = new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, _localPosition.z);
            _appliedLocalPosition = _localPosition;
        }

        private static bool SameAs(Vector3 first, Vector3 second) => first.x == second.x && first.y == second.y && first.z == second.z;

        private void ChangeGeometry(System.Action change)
        {
            SyncDeep(this);
            change();
            ApplyDeep(this);
        }

        private static void SyncDeep(RectTransform rectTransform)
        {
            rectTransform.Sync();
            foreach (Transform child in rectTransform._children)
            {
                if (child is RectTransform childRect)
                {
                    SyncDeep(childRect);
                }
            }
        }

        private static void ApplyDeep(RectTransform rectTransform)
        {
            rectTransform.Apply();
            foreach (Transform child in rectTransform._children)
            {
                if (child is RectTransform childRect)
                {
                    ApplyDeep(childRect);
                }
            }
        }

        internal override void OnParentChanged()
        {
            if (_appliedLocalPosition.HasValue && SameAs(_appliedLocalPosition.Value, _localPosition))
            {
                Apply();
            }
            else
            {
                _appliedLocalPosition = null;
            }
        }

        public Vector2 offsetMin
        {
            get
            {
                Vector2 anchored = anchoredPosition;
                return new Vector2(anchored.x - _sizeDelta.x * _pivot.x, anchored.y - _sizeDelta.y * _pivot.y);
            }
            set
            {
                Vector2 offset = value - offsetMin;
                ChangeGeometry(() =>
                {
                    _sizeDelta -= offset;
                    _anchoredPosition = new Vector2(_anchoredPosition.x + offset.x * (1f - _pivot.x), _anchoredPosition.y + offset.y * (1f - _pivot.y));
                });
            }
        }

        public Vector2 offsetMax
        {
            get
            {
                Vector2 anchored = anchoredPosition;
                return new Vector2(anchored.x + _sizeDelta.x * (1f - _pivot.x), anchored.y + _sizeDelta.y * (1f - _pivot.y));
            }
            set
            {
                Vector2 offset = value - offsetMax;
                ChangeGeometry(() =>
                {
                    _sizeDelta += offset;
                    _anchoredPosition = new Vector2(_anchoredPosition.x + offset.x * _pivot.x, _anchoredPosition.y + offset.y * _pivot.y);
                });
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                // Here the root screen-space canvas's size shows only through rect, and sizeDelta
                // keeps whatever was set on it. In Unity, the canvas drives that RectTransform's
                // sizeDelta to the screen size divided by the scale factor.
                if (TryGetCanvasSize(out Vector2 canvasSize))
                {
                    return canvasSize;
                }
                Rect parentRect = ParentRect;
                return new Vector2(
                    parentRect.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                    parentRect.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
            }
        }

        private bool TryGetCanvasSize(out Vector2 size)
        {
            size = Vector2.zero;
            Canvas canvas = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
            {
                return false;
            }
            float factor = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            size = new Vector2(Screen.width / factor, Screen.height / factor);
            return true;
        }

        private Rect ParentRect => parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect;
            return new Vector2(
                parentRect.x + parentRect.width * Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x),
                parentRect.y + parentRect.height * Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parentRect = ParentRect;
            int index = (int)axis;
            Vector2 delta = _sizeDelta;
            float parentSize = index == 0 ? parentRect.width : parentRect.height;
            float anchorSpan = index == 0 ? _anchorMax.x - _anchorMin.x : _anchorMax.y - _anchorMin.y;
            if (index == 0)
            {
                delta.x = size - parentSize * anchorSpan;
            }
            else
            {
                delta.y = size - parentSize * anchorSpan;
            }
            ChangeGeometry(() => _sizeDelta = delta);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Canvas canvas = GetComponentInParent<Canvas>(true);
            if (canvas != null)
            {
                canvas.rootCanvas.PlaceOnScreen();
            }
            Rect local = rect;
            fourCornersArray[0] = new Vector3(local.xMin, local.yMin, 0f);
            fourCornersArray[1] = new Vector3(local.xMin, local.yMax, 0f);
            fourCornersArray[2] = new Vector3(local.xMax, local.yMax, 0f);
            fourCornersArray[3] = new Vector3(local.xMax, local.yMin, 0f);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        internal override void CopyExtraFrom(Transform source)
        {
            if (source is RectTransform other)
            {
                _anchorMin = other._anchorMin;
                _anchorMax = other._anchorMax;
                _sizeDelta = other._sizeDelta;
                _pivot = other._pivot;
                _anchoredPosition = other._anchoredPosition;
                _appliedLocalPosition = other._appliedLocalPosition;
            }
        }
    }
}
