// Stand-in for TextMeshPro's enums (TMPro): TextAlignmentOptions, FontStyles, TextWrappingModes and TMP_VertexDataUpdateFlags, with Unity's values.
using System;

namespace TMPro
{
    /// <summary>Horizontal flag | vertical flag, as in TMP (Left 0x1, Center 0x2; Top 0x100, Middle 0x200).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Left = 0x201,
        Center = 0x202,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3,
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0x0,
        Vertices = 0x1,
        Uv0 = 0x2,
        Uv2 = 0x4,
        Uv4 = 0x8,
        Colors32 = 0x10,
        All = 0xFF,
    }
}
