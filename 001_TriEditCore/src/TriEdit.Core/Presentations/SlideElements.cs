namespace TriEdit.Core.Presentations;

using TriEdit.Core.Documents;

/// <summary>A single absolutely-positioned element on a slide.</summary>
/// <remarks>
/// <para>
/// Positions and sizes are in editor-space points, the origin is the slide's top-left corner, and
/// <see cref="Rotation"/> is in degrees clockwise.
/// </para>
/// <para>
/// Every concrete element carries shared polish: a friendly <see cref="Name"/>, and optional
/// <see cref="Animation"/> applied during a slideshow.
/// </para>
/// </remarks>
public abstract class SlideElement
{
    /// <summary>Gets or sets the element's user-friendly name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the element's x position, in editor points.</summary>
    public double X { get; set; }

    /// <summary>Gets or sets the element's y position, in editor points.</summary>
    public double Y { get; set; }

    /// <summary>Gets or sets the element's width, in editor points.</summary>
    public double Width { get; set; }

    /// <summary>Gets or sets the element's height, in editor points.</summary>
    public double Height { get; set; }

    /// <summary>Gets or sets the element's rotation, in degrees clockwise.</summary>
    public double Rotation { get; set; }

    /// <summary>Gets or sets the slideshow animation applied to this element, or <see langword="null"/>.</summary>
    public SlideAnimation? Animation { get; set; }

    /// <summary>Returns a deep copy of the element.</summary>
    public abstract SlideElement Clone();

    /// <summary>Copies the shared geometry/polish fields onto <paramref name="copy"/> and returns it.</summary>
    /// <typeparam name="T">The concrete element type being cloned.</typeparam>
    /// <param name="copy">The freshly created clone to fill.</param>
    protected T CopyBase<T>(T copy)
        where T : SlideElement
    {
        // Every concrete Clone passes its fresh instance through here. A field added to
        // SlideElement must also be copied here, or clones will come back with that field at its
        // default value.
        copy.X = X;
        copy.Y = Y;
        copy.Width = Width;
        copy.Height = Height;
        copy.Rotation = Rotation;
        // SlideAnimation is a positional record with init-only properties. The original and the
        // copy can share one instance without an edit on one showing up on the other.
        copy.Animation = Animation;
        copy.Name = Name;
        return copy;
    }
}

/// <summary>A text element (title, subtitle, body, caption, etc.) backed by rich paragraphs.</summary>
public sealed class SlideTextElement : SlideElement
{
    /// <summary>Gets the paragraphs of text in the element.</summary>
    public List<RichParagraph> Paragraphs { get; } = [];

    /// <summary>Gets or sets the placeholder role of the element.</summary>
    public PlaceholderKind Placeholder { get; set; }

    /// <summary>Gets or sets the vertical anchor of the text within the frame.</summary>
    public SlideTextAnchor Anchor { get; set; }

    /// <summary>Gets or sets the element's fill color, or <see langword="null"/> for no fill.</summary>
    public string? Fill { get; set; }

    /// <summary>Gets or sets the element's outline color, or <see langword="null"/> for no outline.</summary>
    public string? Outline { get; set; }

    /// <summary>Gets a value indicating whether the element has no visible text.</summary>
    public bool IsEmpty => Paragraphs.All(paragraph => paragraph.PlainText.Length == 0);

    /// <summary>Gets a muted hint shown for an empty placeholder, e.g. "Click to add title".</summary>
    public string Prompt => Placeholder switch
    {
        PlaceholderKind.Title or PlaceholderKind.CenteredTitle => "Click to add title",
        PlaceholderKind.Subtitle => "Click to add subtitle",
        PlaceholderKind.Body => "Click to add text",
        _ => string.Empty,
    };

    /// <summary>Gets the text of every paragraph, joined by a line break.</summary>
    public string PlainText => string.Join("\n", Paragraphs.Select(paragraph => paragraph.PlainText));

    /// <summary>Gets the default font size, in points, used when nothing overrides it.</summary>
    public double DefaultFontSize => Placeholder switch
    {
        PlaceholderKind.CenteredTitle => 54,
        PlaceholderKind.Title => 40,
        PlaceholderKind.Subtitle => 24,
        PlaceholderKind.Body => 24,
        _ => 18,
    };

    /// <summary>Gets a value indicating whether the element is a (centered) title.</summary>
    public bool IsTitle => Placeholder is PlaceholderKind.Title or PlaceholderKind.CenteredTitle;

    /// <summary>Replaces the element's text with paragraphs built from the lines of <paramref name="text"/>.</summary>
    /// <param name="text">The text; lines become separate paragraphs.</param>
    /// <param name="list">The list bullet to apply (``None`` for plain prose).</param>
    /// <param name="alignment">The horizontal alignment to apply.</param>
    public void SetText(string text, ListKind list = ListKind.None, ParagraphAlignment alignment = ParagraphAlignment.Left)
    {
        // Clearing first makes this a full replace: earlier paragraphs and their per-paragraph
        // formatting are dropped, not merged.
        Paragraphs.Clear();
        foreach (var line in DocumentText.SplitLines(text))
        {
            // Each line gets its own ParagraphFormat with no space before it. List items get 6
            // after, so bullets stay visibly apart, while prose gets 0. Character formatting
            // always starts empty.
            Paragraphs.Add(RichParagraph.FromText(line, CharacterFormat.Empty, new ParagraphFormat
            {
                List = list,
                Alignment = alignment,
                SpaceBefore = 0,
                SpaceAfter = list == ListKind.None ? 0 : 6,
            }));
        }
    }

    /// <summary>Returns a deep copy of the element and its paragraphs.</summary>
    public override SlideElement Clone()
    {
        // The initializer carries the text-specific fields, and CopyBase then adds position, size,
        // rotation, name and animation.
        var copy = CopyBase(new SlideTextElement
        {
            Placeholder = Placeholder,
            Anchor = Anchor,
            Fill = Fill,
            Outline = Outline,
        });
        // Paragraphs are rebuilt as new RichParagraph objects rather than added as-is. Inserting,
        // removing or reordering paragraphs in the copy then leaves the original's list unchanged.
        foreach (var paragraph in Paragraphs)
        {
            var paragraphCopy = new RichParagraph { Format = paragraph.Format, IsPageBreak = paragraph.IsPageBreak };
            paragraphCopy.Inlines.AddRange(paragraph.Inlines);
            copy.Paragraphs.Add(paragraphCopy);
        }

        return copy;
    }
}

/// <summary>A picture element holding raw image bytes.</summary>
public sealed class SlidePictureElement : SlideElement
{
    /// <summary>Gets the raw image bytes.</summary>
    public required byte[] Data { get; init; }

    /// <summary>Gets the image MIME content type, e.g. "image/png".</summary>
    public string ContentType { get; init; } = "image/png";

    /// <summary>Gets or sets the descriptive alt text for accessibility.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Returns a deep copy of the element.</summary>
    public override SlideElement Clone() => CopyBase(new SlidePictureElement
    {
        Data = Data,
        ContentType = ContentType,
        Description = Description,
    });
}

/// <summary>A preset shape element reusing the document <see cref="ShapeModel"/>.</summary>
public sealed class SlideShapeElement : SlideElement
{
    /// <summary>Gets or sets the underlying shape definition.</summary>
    public required ShapeModel Shape { get; set; }

    /// <summary>Returns a deep copy of the element.</summary>
    public override SlideElement Clone() => CopyBase(new SlideShapeElement
    {
        Shape = Shape,
    });
}

/// <summary>A table element reusing the document <see cref="TableModel"/>.</summary>
public sealed class SlideTableElement : SlideElement
{
    /// <summary>Gets or sets the underlying table.</summary>
    public required TableModel Table { get; set; }

    /// <summary>Returns a deep copy of the element.</summary>
    public override SlideElement Clone() => CopyBase(new SlideTableElement { Table = Table.Clone() });
}

/// <summary>A chart element reusing the document <see cref="ChartModel"/>.</summary>
public sealed class SlideChartElement : SlideElement
{
    /// <summary>Gets or sets the underlying chart.</summary>
    public required ChartModel Chart { get; set; }

    /// <summary>Returns a deep copy of the element.</summary>
    public override SlideElement Clone() => CopyBase(new SlideChartElement { Chart = Chart });
}
