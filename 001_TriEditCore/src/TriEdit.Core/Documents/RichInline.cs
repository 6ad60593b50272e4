/*
 * Inline content of a paragraph: text runs and embedded objects, each exposing a plain-text form.
 * The base returns empty text, so images, charts, footnotes, citations and bibliography blocks add
 * nothing to a paragraph's plain text.
 */
namespace TriEdit.Core.Documents;

public abstract record RichInline
{
    public virtual string PlainText => string.Empty;
}

public sealed record TextRun(string Text, CharacterFormat Format) : RichInline
{
    public override string PlainText => Text;
}

public abstract record DocumentObject : RichInline
{
    public CharacterFormat Format { get; init; } = CharacterFormat.Empty;
}

public sealed record ImageObject(byte[] Data, string ContentType, double WidthPoints, double HeightPoints) : DocumentObject
{
    public string Description { get; init; } = string.Empty;
}

public sealed record TableObject(TableModel Table) : DocumentObject
{
    /// <summary>
    /// For example, rows (a, b) and (c, d) become a, tab, b, newline, c, tab, d.
    /// </summary>
    public override string PlainText => string.Join("\n", Table.Rows.Select(row => string.Join("\t", row.Cells)));
}

public sealed record ChartObject(ChartModel Chart, double WidthPoints, double HeightPoints) : DocumentObject;

public sealed record ShapeObject(ShapeModel Shape) : DocumentObject
{
    public override string PlainText => Shape.Text;
}

public sealed record FootnoteObject(string NoteText) : DocumentObject;

public sealed record CitationObject(string SourceTag) : DocumentObject;

public sealed record BibliographyObject(string Heading) : DocumentObject;
