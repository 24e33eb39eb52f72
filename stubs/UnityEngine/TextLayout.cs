// The engine's plain stand-in: how text is measured without a font renderer: every character is half the font size wide and a line is the font size times 1.15 times the line spacing high; words wrap at the width.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    internal static class TextLayout
    {
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.15f;
        private static readonly Regex RichTextTag = new Regex("<[^<>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Strips every run between angle brackets, whether or not it is a known tag, where Unity's
        /// rich text shows unknown tags as plain text.
        /// </summary>
        public static string Visible(string text, bool richText)
        {
            text ??= string.Empty;
            return richText ? RichTextTag.Replace(text, string.Empty) : text;
        }

        public static float WidthOf(string line, float fontSize, float characterSpacing = 0f) =>
            line.Length * (fontSize * CharacterWidth + characterSpacing);

        public static float LineHeightOf(float fontSize, float lineSpacing) => fontSize * LineHeight * (lineSpacing > 0f ? lineSpacing : 1f);

        public static List<string> Lines(string visible, float fontSize, float maxWidth, bool wrap, float characterSpacing = 0f)
        {
            var lines = new List<string>();
            foreach (string paragraph in visible.Replace("\r\n", "\n").Split('\n'))
            {
                if (!wrap || maxWidth <= 0f || WidthOf(paragraph, fontSize, characterSpacing) <= maxWidth)
                {
                    lines.Add(paragraph);
                    continue;
                }
                var line = new StringBuilder();
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && WidthOf(candidate, fontSize, characterSpacing) > maxWidth)
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                        candidate = word;
                    }
                    string rest = candidate;
                    while (WidthOf(rest, fontSize, characterSpacing) > maxWidth && rest.Length > 1)
                    {
                        int fits = Mathf.Max(1, (int)(maxWidth / (fontSize * CharacterWidth + characterSpacing)));
                        if (fits >= rest.Length)
                        {
                            break;
                        }
                        lines.Add(rest.Substring(0, fits));
                        rest = rest.Substring(fits);
                    }
                    line.Clear();
                    line.Append(rest);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        public static Vector2 Size(List<string> lines, float fontSize, float lineSpacing, float characterSpacing = 0f)
        {
            float width = 0f;
            foreach (string line in lines)
            {
                width = Mathf.Max(width, WidthOf(line, fontSize, characterSpacing));
            }
            return new Vector2(width, lines.Count * LineHeightOf(fontSize, lineSpacing));
        }

        public static int BestFit(string visible, int minSize, int maxSize, Vector2 extents, bool wrap, float lineSpacing)
        {
            for (int size = maxSize; size > minSize; size--)
            {
                Vector2 needed = Size(Lines(visible, size, extents.x, wrap), size, lineSpacing);
                if (needed.y <= extents.y && (wrap || needed.x <= extents.x))
                {
                    return size;
                }
            }
            return minSize;
        }
    }
}
