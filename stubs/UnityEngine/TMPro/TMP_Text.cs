// The engine's plain stand-in: the base of TextMeshPro texts; it holds its text and settings, and measures itself with the stand-in's text layout.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        private Color _fontColor = Color.white;
        private float _fontSize = 36f;

        // Set when a change is waiting for the text to be laid out again; the layout the engine does before
        // drawing (ForceMeshUpdate here) clears them.
        protected bool m_havePropertiesChanged;
        protected bool m_isLayoutDirty;
        protected bool m_isPreferredWidthDirty;
        protected bool m_isPreferredHeightDirty;
        protected bool m_IsTextBackingStringDirty;

        public virtual string text
        {
            get => _text;
            set
            {
                string next = value ?? string.Empty;
                if (_text == next)
                {
                    return;
                }
                _text = next;
                MarkChanged();
            }
        }

        public override Color color
        {
            get => _fontColor;
            set
            {
                if (_fontColor == value)
                {
                    return;
                }
                _fontColor = value;
                m_havePropertiesChanged = true;
            }
        }

        public float fontSize
        {
            get => _fontSize;
            set
            {
                if (_fontSize == value)
                {
                    return;
                }
                _fontSize = value;
                MarkChanged();
            }
        }

        private void MarkChanged()
        {
            m_havePropertiesChanged = true;
            m_isLayoutDirty = true;
            m_isPreferredWidthDirty = true;
            m_isPreferredHeightDirty = true;
        }

        public TMP_FontAsset font { get; set; }

        public virtual Material fontSharedMaterial { get; set; }

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public float characterSpacing { get; set; }

        public Vector4 margin { get; set; }

        public bool richText { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        private Vector2 Area
        {
            get
            {
                RectTransform rect = rectTransform;
                Vector2 size = rect != null ? rect.rect.size : Vector2.zero;
                Vector4 edges = margin;
                return new Vector2(Mathf.Max(0f, size.x - edges.x - edges.z), Mathf.Max(0f, size.y - edges.y - edges.w));
            }
        }

        private bool Wraps => textWrappingMode != TextWrappingModes.NoWrap && textWrappingMode != TextWrappingModes.PreserveWhitespaceNoWrap;

        private float SizeUsed
        {
            get
            {
                if (!enableAutoSizing)
                {
                    return fontSize;
                }
                string visible = TextLayout.Visible(_text, richText);
                Vector2 area = Area;
                for (float size = fontSizeMax; size > fontSizeMin; size -= 1f)
                {
                    if (Fits(visible, size, area))
                    {
                        return size;
                    }
                }
                return fontSizeMin;
            }
        }

        private bool Fits(string visible, float size, Vector2 area)
        {
            Vector2 needed = TextLayout.Size(TextLayout.Lines(visible, size, area.x, Wraps, characterSpacing * size * 0.01f), size, 1f, characterSpacing * size * 0.01f);
            return needed.y <= area.y + 0.01f && needed.x <= area.x + 0.01f;
        }

        public bool isTextOverflowing
        {
            get
            {
                if (string.IsNullOrEmpty(_text) || overflowMode == TextOverflowModes.Overflow)
                {
                    return false;
                }
                return !Fits(TextLayout.Visible(_text, richText), SizeUsed, Area);
            }
        }

        public float preferredWidth => GetPreferredValues(_text).x;

        public float preferredHeight => GetPreferredValues(_text, Area.x, 0f).y;

        public Vector2 GetPreferredValues() => GetPreferredValues(_text);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float spacing = characterSpacing * size * 0.01f;
            string visible = TextLayout.Visible(text, richText);
            Vector2 needed = TextLayout.Size(TextLayout.Lines(visible, size, width, Wraps && width > 0f, spacing), size, 1f, spacing);
            Vector4 edges = margin;
            return new Vector2(needed.x + edges.x + edges.z, needed.y + edges.y + edges.w);
        }

        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(_text))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                RectTransform rect = rectTransform;
                Rect area = rect != null ? rect.rect : new Rect(0f, 0f, 0f, 0f);
                // textBounds is centred on the rect whatever the alignment, unlike TextMeshPro,
                // whose bounds follow the laid-out glyphs.
                Vector2 size = GetPreferredValues(_text, Area.x, 0f);
                return new Bounds(new Vector3(area.center.x, area.center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        /// <summary>
        /// This only clears the dirty flags and builds no mesh or text info, unlike TextMeshPro.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_havePropertiesChanged = false;
            m_isLayoutDirty = false;
            m_isPreferredWidthDirty = false;
            m_isPreferredHeightDirty = false;
            m_IsTextBackingStringDirty = false;
        }
    }
}
