namespace TriEdit.Core.Presentations;

using TriEdit.Core.Documents;

/// <summary>The built-in slide layouts and the PowerPoint-default placeholder geometry each one uses.</summary>
public static class SlideLayouts
{
    /// <summary>A title slide: a centered title with a subtitle below it.</summary>
    public const string TitleSlide = "Title Slide";

    /// <summary>The workhorse layout: a small title and a body text placeholder beneath it.</summary>
    public const string TitleAndContent = "Title and Content";

    /// <summary>A section header: a large title over a body text block.</summary>
    public const string SectionHeader = "Section Header";

    /// <summary>A two-column layout: a title spanning two half-width body placeholders.</summary>
    public const string TwoContent = "Two Content";

    /// <summary>A title alone, with nothing else on the slide.</summary>
    public const string TitleOnly = "Title Only";

    /// <summary>A blank slide with no placeholders.</summary>
    public const string Blank = "Blank";

    /// <summary>Gets every layout name, in the order they should appear in a layout picker.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        TitleSlide,
        TitleAndContent,
        SectionHeader,
        TwoContent,
        TitleOnly,
        Blank,
    ];

    /// <summary>
    /// Returns the default placeholders for a slide using <paramref name="layout"/> on a slide of size
    /// <paramref name="width"/> × <paramref name="height"/>.
    /// </summary>
    /// <param name="layout">A layout name. See <see cref="All"/>.</param>
    /// <param name="width">The slide width, in editor points.</param>
    /// <param name="height">The slide height, in editor points.</param>
    public static IReadOnlyList<SlideTextElement> Placeholders(string layout, double width, double height)
    {
        // The margin is one sixteenth of the slide width on each side. A slide 960 wide gives a
        // margin of 60 and a content width of 840; a slide 720 wide gives 45 and 630.
        var margin = width * 0.0625;
        var contentWidth = width - (margin * 2);
        // Horizontal values scale with width and vertical ones with height, so a 4:3 slide keeps
        // the same vertical placement as a 16:9 one. Any name not matched below, including Title
        // and Content, gets a title plus a bulleted body. In Two Content the columns leave a
        // 16-point gutter: on a slide 960 wide each column is 840 / 2 − 8 = 412 wide, and the
        // right one starts at 60 + 420 + 8 = 488.
        return layout switch
        {
            TitleSlide => [
                Placeholder(PlaceholderKind.CenteredTitle, width * 0.125, height * 0.1636, width * 0.750, height * 0.3480, SlideTextAnchor.Bottom, ParagraphAlignment.Center),
                Placeholder(PlaceholderKind.Subtitle, width * 0.125, height * 0.525, width * 0.750, height * 0.2414, SlideTextAnchor.Top, ParagraphAlignment.Center),
            ],
            SectionHeader => [
                Placeholder(PlaceholderKind.Title, margin * 1.1, height * 0.2494, contentWidth * 0.98, height * 0.4160, SlideTextAnchor.Bottom, ParagraphAlignment.Left),
                Placeholder(PlaceholderKind.Body, margin * 1.1, height * 0.6692, contentWidth * 0.98, height * 0.2188, SlideTextAnchor.Top, ParagraphAlignment.Left),
            ],
            TwoContent => [
                Placeholder(PlaceholderKind.Title, margin, height * 0.0532, contentWidth, height * 0.2016, SlideTextAnchor.Middle, ParagraphAlignment.Left),
                Placeholder(PlaceholderKind.Body, margin, height * 0.2662, (contentWidth / 2) - 8, height * 0.6343, SlideTextAnchor.Top, ParagraphAlignment.Left, ListKind.Bulleted),
                Placeholder(PlaceholderKind.Body, margin + (contentWidth / 2) + 8, height * 0.2662, (contentWidth / 2) - 8, height * 0.6343, SlideTextAnchor.Top, ParagraphAlignment.Left, ListKind.Bulleted),
            ],
            TitleOnly => [
                Placeholder(PlaceholderKind.Title, margin, height * 0.0532, contentWidth, height * 0.2016, SlideTextAnchor.Middle, ParagraphAlignment.Left),
            ],
            Blank => [],
            _ => [
                Placeholder(PlaceholderKind.Title, margin, height * 0.0532, contentWidth, height * 0.2016, SlideTextAnchor.Middle, ParagraphAlignment.Left),
                Placeholder(PlaceholderKind.Body, margin, height * 0.2662, contentWidth, height * 0.6343, SlideTextAnchor.Top, ParagraphAlignment.Left, ListKind.Bulleted),
            ],
        };
    }

    /// <summary>
    /// Name comes from the kind, so both body placeholders in Two Content are named "Body".
    /// </summary>
    internal static SlideTextElement Placeholder(PlaceholderKind kind, double x, double y, double w, double h, SlideTextAnchor anchor, ParagraphAlignment alignment = ParagraphAlignment.Left, ListKind list = ListKind.None)
    {
        var element = new SlideTextElement
        {
            Placeholder = kind,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Anchor = anchor,
            Name = kind.ToString(),
        };
        // The element is seeded through SetText with empty text, so any paragraph it produces
        // carries this layout's list kind and alignment.
        element.SetText(string.Empty, list, alignment);
        return element;
    }
}
