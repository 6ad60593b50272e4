namespace TriEdit.Core.Documents;

/// <summary>
/// Defines which borders should be drawn on a paragraph.
/// <para>
/// Borders are expressed as booleans per edge, together with a pen colour and width
/// (a black 0.75 pt line by default).
/// This record has no dependency on the rendering layer.
/// </para>
/// </summary>
/// <param name="Top">Draw a border along the top edge of the paragraph block.</param>
/// <param name="Bottom">Draw a border along the bottom edge of the paragraph block.</param>
/// <param name="Left">Draw a border along the left edge of the paragraph block.</param>
/// <param name="Right">Draw a border along the right edge of the paragraph block.</param>
/// <param name="Color">The border colour as a hex string.</param>
/// <param name="Width">The border width in points.</param>
public sealed record ParagraphBorders(bool Top, bool Bottom, bool Left, bool Right,
    string Color = "#000000", double Width = 0.75)
{
    /// <summary>Convenience value: no borders.</summary>
    public static ParagraphBorders None { get; } = new(false, false, false, false);

    /// <summary>Convenience value: bottom border only (a horizontal-line separator).</summary>
    public static ParagraphBorders BottomOnly { get; } = new(
        Top: false, Bottom: true, Left: false, Right: false);

    /// <summary>Convenience value: all four borders (a paragraph "box").</summary>
    public static ParagraphBorders Box { get; } = new(Top: true, Bottom: true, Left: true, Right: true);

    /// <summary>Returns <see langword="true"/> when at least one border edge is enabled.</summary>
    public bool Any => Top || Bottom || Left || Right;
}
