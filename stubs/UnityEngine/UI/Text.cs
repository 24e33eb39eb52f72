// The engine's plain stand-in: a UI text; it holds its text and settings, and measures itself with the stand-in's text layout.
namespace UnityEngine.UI
{
    /// <summary>
    /// Only vertices are marked dirty, while Unity's Text also marks its layout dirty when the text
    /// changes.
    /// </summary>
    public class Text : MaskableGraphic
    {
        private string _text = string.Empty;
        private TextGenerator _generator;
        private TextGenerator _generatorForLayout;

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
                SetVerticesDirty();
            }
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool supportRichText { get; set; } = true;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public float pixelsPerUnit
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Only the canvas scale is used, while Unity gives the font's size over fontSize
                // for a non-dynamic font.
                Canvas owner = canvas;
                return owner != null && owner.scaleFactor > 0f ? owner.scaleFactor : 1f;
            }
        }

        private Vector2 Extents
        {
            get
            {
                RectTransform rect = rectTransform;
                return rect != null ? rect.rect.size : Vector2.zero;
            }
        }

        public TextGenerator cachedTextGenerator
        {
            get
            {
                // The generator is refilled on every read, while Unity's getter only creates it.
                _generator ??= new TextGenerator();
                _generator.Populate(_text, GetGenerationSettings(Extents));
                return _generator;
            }
        }

        public TextGenerator cachedTextGeneratorForLayout => _generatorForLayout ??= new TextGenerator();

        public float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(_text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        public float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(_text, GetGenerationSettings(new Vector2(Extents.x, 0f))) / pixelsPerUnit;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            float scale = pixelsPerUnit;
            // lineSpacing is fixed at 1 here, while Unity's Text passes its own lineSpacing.
            return new TextGenerationSettings
            {
                generationExtents = extents * scale,
                font = font,
                fontSize = Mathf.RoundToInt(fontSize * scale),
                resizeTextMinSize = Mathf.RoundToInt(resizeTextMinSize * scale),
                resizeTextMaxSize = Mathf.RoundToInt(resizeTextMaxSize * scale),
                textAnchor = alignment,
                scaleFactor = scale,
                color = color,
                pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
                richText = supportRichText,
                lineSpacing = 1f,
                fontStyle = fontStyle,
                resizeTextForBestFit = resizeTextForBestFit,
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow
            };
        }
    }
}
