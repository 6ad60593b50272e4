/*
 * A paragraph holds a format, an ordered list of inlines and a page-break flag. Its plain text
 * joins each inline's plain text, so a page break or an empty paragraph yields an empty string.
 */
namespace TriEdit.Core.Documents;

public sealed class RichParagraph
{
    public ParagraphFormat Format { get; set; } = ParagraphFormat.Default;
    public List<RichInline> Inlines { get; } = [];
    public bool IsPageBreak { get; set; }
    public string PlainText => string.Concat(Inlines.Select(inline => inline.PlainText));

    /// <summary>
    /// A hard page break occupying its own paragraph.
    /// </summary>
    public static RichParagraph PageBreak() => new() { IsPageBreak = true };

    public static RichParagraph FromText(string text, CharacterFormat? run = null, ParagraphFormat? format = null)
    {
        RichParagraph paragraph = new() { Format = format ?? ParagraphFormat.Default };
        // Empty text leaves Inlines empty rather than adding a zero-length run.
        if (text.Length > 0)
        {
            paragraph.Inlines.Add(new TextRun(text, run ?? CharacterFormat.Empty));
        }

        return paragraph;
    }
}
