/*
 * Holds the data shapes a writer view uses for layout and proofing, plus helpers that turn paper
 * sizes into pixel page sizes and recognise page-break marker lines. Measured lines and pages
 * carry text offsets, and a DocumentPageLayout maps an offset back to the page that holds it.
 */
namespace TriEdit.Core.Models;

public sealed record MeasuredDocumentLine(
    int Start,
    int End,
    double Height,
    int Paragraph,
    bool IsPageBreak = false);

public sealed record DocumentPage(int Start, int End);

public sealed record DocumentPageSpacing(int Offset, double Height);

public sealed record DocumentPageLayout
{
    public DocumentPageLayout(IReadOnlyList<DocumentPage> Pages, IReadOnlyList<DocumentPageSpacing> Spacings)
    {
        this.Pages = Pages;
        this.Spacings = Spacings;
    }

    public IReadOnlyList<DocumentPage> Pages { get; init; }

    public IReadOnlyList<DocumentPageSpacing> Spacings { get; init; }

    public static DocumentPageLayout SinglePage(int textLength) =>
        new(new[] { new DocumentPage(0, textLength) }, System.Array.Empty<DocumentPageSpacing>());

    /// <summary>
    /// Scans pages from the last back to the second and returns the first whose Start is at or
    /// before offset, so Pages must be sorted by Start; with starts 0, 100 and 250, offset 120
    /// gives 1. Offsets before the second page, and an empty list, give 0.
    /// </summary>
    public int PageIndexAt(int offset)
    {
        for (int i = Pages.Count - 1; i > 0; i--)
        {
            if (offset >= Pages[i].Start)
            {
                return i;
            }
        }
        return 0;
    }
}

public static class DocumentPageSetup
{
    public const double PixelsPerMillimetre = 3.238095238095238;

    public static (double Width, double Height) GetPageSize(DocumentPaperSize size, bool landscape)
    {
        // Any size other than Letter or Legal uses the A4 dimensions.
        var (widthMm, heightMm) = size switch
        {
            DocumentPaperSize.Letter => (215.9, 279.4),
            DocumentPaperSize.Legal => (215.9, 355.6),
            _ => (210.0, 297.0),
        };

        // For A4 portrait, 210 mm gives 680 and 297 mm gives 961.71, which rounds to 962.
        var width = Math.Round(widthMm * PixelsPerMillimetre);
        var height = Math.Round(heightMm * PixelsPerMillimetre);
        return landscape ? (height, width) : (width, height);
    }

    public static string GetLabel(DocumentPaperSize size) => size switch
    {
        DocumentPaperSize.Letter => "Letter (8.5\" x 11\")",
        DocumentPaperSize.Legal => "Legal (8.5\" x 14\")",
        _ => "A4 (210 x 297 mm)",
    };
}

public static partial class DocumentPageBreaks
{
    public const string Marker = "--- Page Break ---";

    public static bool IsMarkerLine(string line) => MarkerLineRegex().IsMatch(line);

    [System.Text.RegularExpressions.GeneratedRegex(
        @"^\s*---\s*(?:Blank Page|Page Break)\s*---\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex MarkerLineRegex();

    public static System.Text.RegularExpressions.Regex MarkerLines => MarkerLinesRegex();

    /// <summary>
    /// Multiline and case-insensitive; only spaces and tabs count as padding, so a match stays on
    /// one line, and the lookahead lets a CRLF line match without taking its carriage return.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?im)^[ \t]*---[ \t]*(?:Blank Page|Page Break)[ \t]*---[ \t]*(?=\r?$)")]
    private static partial System.Text.RegularExpressions.Regex MarkerLinesRegex();
}

public sealed record ProofingIssue(
    int Start,
    int Length,
    string Text,
    ProofingKind Kind,
    string Message,
    string? Replacement = null)
{
    public int End => Start + Length;

    /// <summary>
    /// Line breaks become spaces so the text shows on one line.
    /// </summary>
    public override string ToString() => $"{Text.Replace("\n", " ").Replace("\r", " ")} - {Message}";
}

public sealed record DictionaryEntry(string Word, string Definition);

public sealed record RecentDocumentViewModel(WorkspaceDocument Document, string IconPath)
{
    public string Title => Document.Title;

    public string Subtitle => Document.Path ?? Document.Kind.ToString();

    public DocumentKind Kind => Document.Kind;
}
