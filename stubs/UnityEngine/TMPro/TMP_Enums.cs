// The engine's plain stand-in: the enums of TextMeshPro (alignment, styles, overflow, wrapping).
using System;

namespace TMPro
{
    /// <summary>
    /// These alignment values are sequential and fewer than TextMeshPro's, which are bit-coded.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap
    }
}
