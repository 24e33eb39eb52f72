// The engine's plain stand-in: the text generator and its settings; it lays text out with the stand-in's measure (see TextLayout).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Lays text out with TextLayout's measure of the visible text, size, width and line spacing
    /// alone, where Unity measures the glyphs of settings.font; font, colour, style, anchor, pivot
    /// and scale factor are ignored here.
    /// </summary>
    public sealed class TextGenerator
    {
        private List<string> _lines = new List<string>();
        private int _characterCountVisible;
        private int _fontSizeUsedForBestFit;

        public int lineCount => _lines.Count;

        public int characterCountVisible => _characterCountVisible;

        public int fontSizeUsedForBestFit => _fontSizeUsedForBestFit;

        /// <summary>
        /// Internal in this stub, where Unity's Populate is public; here it returns true for any
        /// input.
        /// </summary>
        internal bool Populate(string str, TextGenerationSettings settings)
        {
            string visible = TextLayout.Visible(str, settings.richText);
            Vector2 extents = settings.generationExtents;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap;
            int size = settings.fontSize;
            if (settings.resizeTextForBestFit)
            {
                size = TextLayout.BestFit(visible, settings.resizeTextMinSize, settings.resizeTextMaxSize, extents, wrap, settings.lineSpacing);
            }
            _fontSizeUsedForBestFit = size;
            _lines = TextLayout.Lines(visible, size, extents.x, wrap);
            _characterCountVisible = visible.Length;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && extents.y > 0f)
            {
                float lineHeight = TextLayout.LineHeightOf(size, settings.lineSpacing);
                int fitting = Mathf.Max(0, Mathf.FloorToInt(extents.y / Mathf.Max(lineHeight, 0.0001f) + 0.001f));
                if (fitting < _lines.Count)
                {
                    _lines = _lines.GetRange(0, fitting);
                    int shown = 0;
                    foreach (string line in _lines)
                    {
                        shown += line.Length;
                    }
                    _characterCountVisible = shown;
                }
            }
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            string visible = TextLayout.Visible(str, settings.richText);
            return TextLayout.Size(TextLayout.Lines(visible, settings.fontSize, 0f, false), settings.fontSize, settings.lineSpacing).x;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            string visible = TextLayout.Visible(str, settings.richText);
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap;
            return TextLayout.Size(TextLayout.Lines(visible, settings.fontSize, settings.generationExtents.x, wrap), settings.fontSize, settings.lineSpacing).y;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }
}
