namespace TriEdit.Core.Documents;

/// <summary>The alignment of a paragraph's text.</summary>
public enum ParagraphAlignment { Left, Center, Right, Justify }

/// <summary>What, if anything, is drawn before a paragraph.</summary>
public enum ListKind { None, Bulleted, Numbered }

/// <summary>
/// Formatting for a whole paragraph, the unit of layout.
/// </summary>
public sealed record ParagraphFormat
{
    /// <summary>
    /// The paragraph's named style, one of <see cref="ParagraphStyles"/>.
    /// This is what headings and the interface's style picker are about;
    /// everything else below only adjusts around it.
    /// </summary>
    public string Style { get; init; } = ParagraphStyles.Normal;

    /// <summary>How the paragraph's text sits within its margins.</summary>
    public ParagraphAlignment Alignment { get; init; } = ParagraphAlignment.Left;

    /// <summary>What is drawn before the paragraph: a bullet, a number, or nothing.</summary>
    public ListKind List { get; init; } = ListKind.None;

    /// <summary>
    /// How deep the paragraph is nested in lists, starting at 0 for a first
    /// level list item.
    /// </summary>
    public int ListLevel { get; init; } = 0;

    /// <summary>
    /// How far the paragraph is indented from the left margin, in points,
    /// on top of whatever its list level already provides.
    /// </summary>
    public double IndentLeft { get; init; } = 0;

    /// <summary>
    /// The space above the paragraph, in points, or null when the paragraph
    /// carries no spacing of its own and its <see cref="Style"/> supplies the
    /// distance.
    /// </summary>
    public double? SpaceBefore { get; init; } = null;

    /// <summary>The space below the paragraph, in points, or null to inherit from its style.</summary>
    public double? SpaceAfter { get; init; } = null;

    /// <summary>The height of a line, as a multiple of its font's line height, or null for the default.</summary>
    public double? LineSpacing { get; init; } = null;

    /// <summary>How far the paragraph is indented from the right margin, in points.</summary>
    public double IndentRight { get; init; } = 0;

    /// <summary>
    /// How far the first line is indented beyond <see cref="IndentLeft"/>,
    /// in points. Negative values hang the text out to the left.
    /// </summary>
    public double FirstLineIndent { get; init; } = 0;

    /// <summary>Text written into the paragraph runs right to left.</summary>
    public bool RightToLeft { get; init; } = false;

    /// <summary>The background colour behind the whole paragraph, or null for none.</summary>
    public string? Shading { get; init; } = null;

    /// <summary>The rules around whichever edges are drawn.</summary>
    public ParagraphBorders Borders { get; init; } = ParagraphBorders.None;

    /// <summary>How far the list marker is indented from the paragraph edge, per level.</summary>
    public const double ListIndentPerLevel = 18;

    /// <summary>Whether the paragraph is a heading and so belongs in the outline.</summary>
    public bool IsHeading => ParagraphStyles.HeadingLevel(Style) > 0;

    /// <summary>The space above, resolved against what the style would supply.</summary>
    public double EffectiveSpaceBefore => SpaceBefore ?? ParagraphStyles.DefaultSpaceBefore(Style);

    /// <summary>The space below, resolved against what the style would supply.</summary>
    public double EffectiveSpaceAfter => SpaceAfter ?? ParagraphStyles.DefaultSpaceAfter(Style);

    /// <summary>
    /// Where the paragraph's text begins: the paragraph's own indent plus
    /// whatever room a list marker needs at its level.
    /// </summary>
    public double TextIndent =>
        IndentLeft + (List == ListKind.None ? 0 : ListIndentPerLevel * (ListLevel + 1));

    /// <summary>The default for newly created paragraphs.</summary>
    public static readonly ParagraphFormat Default = new();
}
