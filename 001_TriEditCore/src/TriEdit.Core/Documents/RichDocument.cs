using TriEdit.Core.Models;

namespace TriEdit.Core.Documents;

/// <summary>
/// Format-neutral rich document. Format readers produce this model, then TriEdit converts it to its canonical
/// RTF source. The page layout and typography are defined by the source file itself.
/// </summary>
public sealed class RichDocument
{
    public string Title { get; set; }
    /// <summary>
    /// A transparency note describing fidelity limits discovered while
    /// importing this file, for example embedded objects (charts, diagrams)
    /// that could not be converted to native content.
    /// </summary>
    public string ImportNotice { get; set; }
    public List<RichParagraph> Paragraphs { get; } = [];
    public HeaderFooterContent Header { get; set; } = new();
    public HeaderFooterContent Footer { get; set; } = new();
    public PageSettings Page { get; set; } = new();
    public List<CitationSource> Sources { get; } = [];
    public List<InkStroke> Ink { get; } = [];
    /// <summary>Name of the document theme (theme fonts and color palette).</summary>
    public string ThemeName { get; set; } = DocumentThemes.Default.Name;

    /// <summary>
    /// Authored page-number layout of an imported document, captured by the
    /// importers as page -> number (page 1 is the first page). Empty for
    /// plain continuously-numbered documents.
    /// </summary>
    public Dictionary<int, int> PageNumbers { get; } = [];

    /// <summary>
    /// Per-document overrides of the built-in paragraph styles (imported
    /// documents ship their own style definitions): style name to overridden
    /// font family and size.
    /// </summary>
    public Dictionary<string, StyleDefinition> StyleOverrides { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Yields headings of levels 1 through maxLevel in document order and skips headings whose text
    /// is blank. The index points into Paragraphs, page-break paragraphs included, and the returned
    /// text is trimmed.
    /// </summary>
    public IEnumerable<(int ParagraphIndex, int Level, string Text)> Headings(int maxLevel = 4)
    {
        for (int index = 0; index < Paragraphs.Count; index++)
        {
            RichParagraph paragraph = Paragraphs[index];
            int level = ParagraphStyles.HeadingLevel(paragraph.Format.Style);
            if (level > 0 && level <= maxLevel && !string.IsNullOrWhiteSpace(paragraph.PlainText))
            {
                yield return (index, level, paragraph.PlainText.Trim());
            }
        }
    }

    public static RichDocument FromPlainText(string text)
    {
        RichDocument document = new();
        foreach (string line in DocumentText.SplitLines(text))
        {
            // A page-break marker line becomes a hard page break instead of
            // literal text.
            document.Paragraphs.Add(DocumentPageBreaks.IsMarkerLine(line)
                ? RichParagraph.PageBreak()
                : RichParagraph.FromText(line));
        }

        // Empty input still yields one empty paragraph, so a document built here always has at
        // least one paragraph.
        if (document.Paragraphs.Count == 0)
        {
            document.Paragraphs.Add(new RichParagraph());
        }

        return document;
    }

    public string ToPlainText(string newLine = "\n")
    {
        // A page break becomes a fixed marker line, and every other paragraph gives only its
        // inline plain text. Formatting is dropped, and objects without text contribute nothing.
        return string.Join(newLine, Paragraphs.Select(paragraph =>
            paragraph.IsPageBreak
                ? "--- Page Break ---"
                : paragraph.PlainText));
    }
}
