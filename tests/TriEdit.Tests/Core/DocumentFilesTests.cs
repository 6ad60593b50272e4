/*
 * Round-trips rich documents through the Word file layer and checks what each format keeps. A
 * sample document with a heading, formatted runs, lists, a table, a page break and a picture is
 * saved as .docx or .rtf in a temporary folder and then opened again. Snapshot reduces both
 * documents to comparable text. The .docx variant adds a theme, page decoration, styles,
 * citations, ink, a chart, a shape and other blocks. Other tests read RTF from bytes, open a Word
 * binary file and a plain text file, and check that saving to an unsupported extension throws
 * without creating a file.
 */
using System.Text;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;

namespace TriEdit.Tests.Core;

public class DocumentFilesTests : IDisposable
{
    /// <summary>
    /// Bytes of a small PNG image, used both as an inline picture and as the header image, so the
    /// round trip can compare them byte for byte.
    /// </summary>
    private static readonly byte[] _png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder,
    /// which Dispose deletes along with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("triedit-docs").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static RichParagraph Paragraph(ParagraphFormat format, params RichInline[] inlines)
    {
        var paragraph = new RichParagraph { Format = format };
        paragraph.Inlines.AddRange(inlines);
        return paragraph;
    }

    private static RichParagraph Block(RichInline inline) => Paragraph(ParagraphFormat.Default, inline);

    /// <summary>
    /// Builds the sample document. With rtfOnly true, it stops after the content RTF is expected to
    /// carry; otherwise it adds the features that only the .docx test checks.
    /// </summary>
    private static RichDocument Sample(bool rtfOnly)
    {
        var table = TableModel.Create(2, 2);
        table.Rows[0].Cells[0] = "Name";
        table.Rows[1].Cells[1] = "42";
        var document = new RichDocument
        {
            Title = "Report",
            Page = new PageSettings { PaperSize = DocumentPaperSize.Letter, Landscape = true, Margins = new PageMargins(50, 60, 70, 80) },
            Header = new HeaderFooterContent { Text = "Page {PAGE} of {NUMPAGES}" },
            Footer = new HeaderFooterContent { Text = "Confidential" },
        };
        // Later edits reach these paragraphs by index: 0 is the heading, 1 the centred paragraph
        // with mixed inlines, and 2 the bulleted item.
        document.Paragraphs.AddRange(
        [
            Paragraph(new ParagraphFormat { Style = ParagraphStyles.Heading1 }, new TextRun("Overview", CharacterFormat.Empty)),
            Paragraph(new ParagraphFormat { Alignment = ParagraphAlignment.Center, IndentLeft = 12, FirstLineIndent = 6, SpaceBefore = 4, SpaceAfter = 3, LineSpacing = 1.5 },
                new TextRun("Grüße – ", CharacterFormat.Empty),
                new TextRun("loud", new CharacterFormat
                {
                    FontFamily = "Arial", FontSize = 14, Bold = true, Italic = true, Underline = true, UnderlineStyle = UnderlineStyle.Wavy,
                    Strikethrough = true, Baseline = BaselinePosition.Superscript, Color = "#FF0000", Highlight = "#FFFF00"
                }),
                new FootnoteObject("A note."),
                new MergeFieldObject("FirstName")),
            Paragraph(new ParagraphFormat { List = ListKind.Bulleted }, new TextRun("Point", CharacterFormat.Empty)),
            Paragraph(new ParagraphFormat { List = ListKind.Numbered, RightToLeft = true }, new TextRun("Step", CharacterFormat.Empty)),
            Block(new TableObject(table)),
            RichParagraph.PageBreak(),
            Block(new ImageObject(_png, "image/png", 30, 20)),
        ]);
        if (rtfOnly) return document;

        document.ThemeName = "Facet";
        // These with-expressions make new records that keep every member except the ones named.
        document.Page = document.Page with
        {
            LineSpacing = 1.15,
            PageColor = "#F0F0F0",
            Border = new PageBorder(2, "Dashed", "#336699"),
            Watermark = new Watermark("DRAFT", "#C0C0C0", Diagonal: true)
        };
        // The header also gets formatting, a border and a picture; only the .docx test checks that
        // these are kept.
        document.Header = document.Header with { FontSize = 9, Bold = true, HasBorder = true, Image = _png };
        document.Footer = document.Footer with { Italic = true };
        document.StyleOverrides[ParagraphStyles.Normal] = new StyleDefinition(new CharacterFormat { FontFamily = "Georgia", FontSize = 12 }, SpaceAfter: 10);
        // The citation added to paragraph 1 below refers to this source by its key "Smi24", so the
        // two keys must match.
        document.Sources.Add(new CitationSource("Smi24", "Smith, Jane", "Rivers", "2024") { Publisher = "Acme", Url = "https://example.org" });
        document.Ink.Add(new InkStroke(1, [new InkPoint(10.5, 20), new InkPoint(30, 40.25)], "#FF0000", 3, IsHighlighter: true));
        document.Paragraphs[0].Inlines.Add(new TextRun(" now", new CharacterFormat { Bold = false, Color = "#000000" }));
        document.Paragraphs[1].Format = document.Paragraphs[1].Format with { Shading = "#FFF2CC", Borders = ParagraphBorders.Box, Alignment = ParagraphAlignment.Justify };
        document.Paragraphs[1].Inlines.AddRange(
        [
            new TextRun(" quiet", new CharacterFormat { SmallCaps = true, Outline = true, Shadow = true, Baseline = BaselinePosition.Subscript, Highlight = "#ABCDEF" }),
            new TextRun(" caps", new CharacterFormat { AllCaps = true, DoubleStrikethrough = true, Underline = true, UnderlineStyle = UnderlineStyle.Double }),
            new CitationObject("Smi24"),
        ]);
        // Setting level 1 on the bulleted item checks that list nesting survives the .docx round
        // trip.
        document.Paragraphs[2].Format = document.Paragraphs[2].Format with { ListLevel = 1 };
        document.Paragraphs.AddRange(
        [
            Block(new ChartObject(new ChartModel(ChartKind.Bar, "Sales", ["Q1", "Q2"], [new ChartSeries("2024", [3, 4.5])]), 300, 200)),
            Block(new ShapeObject(new ShapeModel(ShapeKind.Ellipse, 100, 50)
            {
                Fill = "#70AD47", Stroke = "#000000", StrokeThickness = 2, Text = "Hi", TextColor = "#000000", FontFamily = "Arial", FontSize = 12, Bold = true
            })),
            Block(new TableOfContentsObject(2)),
            Block(new ColumnsObject(2, "Left\nRight")),
            Block(new BibliographyObject("Works Cited")),
        ]);
        return document;
    }

    /// <summary>Each paragraph as text: its format and its inlines, with pictures and charts by their contents.</summary>
    private static List<string> Snapshot(RichDocument document) => document.Paragraphs
        .Where(paragraph => paragraph.IsPageBreak || paragraph.Inlines.Count > 0)
        .Select(paragraph => $"{paragraph.IsPageBreak} {paragraph.Format} | " + string.Join(" | ", paragraph.Inlines.Select(inline => inline switch
        {
            ImageObject image => $"image {image.ContentType} {Convert.ToHexString(image.Data)} {image.WidthPoints}x{image.HeightPoints}",
            ChartObject chart => $"chart {chart.Chart.Kind} {chart.Chart.Title} {string.Join(',', chart.Chart.Categories)} "
                + string.Join(';', chart.Chart.Series.Select(series => series.Name + ":" + string.Join(',', series.Values))) + $" {chart.WidthPoints}x{chart.HeightPoints}",
            TableObject table => $"table {table.PlainText}",
            FootnoteObject note => $"footnote {note.NoteText}",
            _ => inline.ToString()
        })))
        .ToList();

    /// <summary>
    /// The file is always named "saved" plus the extension, so the format for both writing and
    /// reading comes from the extension alone; the RTF test then reads the bytes of saved.rtf
    /// directly.
    /// </summary>
    private RichDocument SaveAndOpen(RichDocument document, string extension)
    {
        var path = Path.Combine(_folder, "saved" + extension);
        WordDocumentFiles.Save(document, path);
        return WordDocumentFiles.Open(path);
    }

    [Fact]
    public void Docx_SavesEveryKindOfContentAndOpensItAgain()
    {
        var document = Sample(rtfOnly: false);

        var read = SaveAndOpen(document, ".docx");

        // Every non-empty paragraph and page break must match in format and inlines after the
        // .docx round trip.
        Assert.Equal(Snapshot(document), Snapshot(read));
        Assert.Equal(document.Title, read.Title);
        Assert.Equal(document.ThemeName, read.ThemeName);
        Assert.Equal(document.Page, read.Page);
        // Record equality compares arrays by reference, so the header image is left out of the
        // record comparison and checked by content on the next line.
        Assert.Equal(document.Header with { Image = null }, read.Header with { Image = null });
        Assert.Equal(_png, read.Header.Image);
        Assert.Equal(document.Footer, read.Footer);
        Assert.Equal(document.StyleOverrides, read.StyleOverrides);
        Assert.Equal(document.Sources, read.Sources);
        var stroke = Assert.Single(read.Ink);
        // Ink points are handled the same way: the stroke is compared without its points, and the
        // point lists are compared item by item.
        Assert.Equal(document.Ink[0] with { Points = [] }, stroke with { Points = [] });
        Assert.Equal(document.Ink[0].Points, stroke.Points);
    }

    [Fact]
    public void Rtf_SavesWhatRtfCarriesAndOpensItAgain()
    {
        // RTF gets only the shared sample content, and only the text of the header and footer is
        // compared.
        var document = Sample(rtfOnly: true);

        var read = SaveAndOpen(document, ".rtf");

        Assert.Equal(Snapshot(document), Snapshot(read));
        Assert.Equal(document.Page, read.Page);
        Assert.Equal(document.Header.Text, read.Header.Text);
        Assert.Equal(document.Footer.Text, read.Footer.Text);
        // Every byte of the written RTF must be below 128, so the non-ASCII characters in the
        // sample, such as those in "Grüße –", must be written as escapes.
        Assert.All(File.ReadAllBytes(Path.Combine(_folder, "saved.rtf")), value => Assert.True(value < 128));
    }

    [Fact]
    public void RtfFormat_ReadsABoldRunAndParagraphs()
    {
        // The group {\b bold} turns bold on only inside its braces, and each \par ends a
        // paragraph.
        var document = RtfFormat.Read(Encoding.ASCII.GetBytes(@"{\rtf1\ansi Plain {\b bold}\par Next\par}"));

        Assert.Equal(["Plain bold", "Next"], document.Paragraphs.Select(paragraph => paragraph.PlainText));
        // The first paragraph becomes a plain run followed by the bold run, so the bold run is
        // inline 1.
        Assert.Equal(new TextRun("bold", new CharacterFormat { Bold = true }), document.Paragraphs[0].Inlines[1]);
        // A double-byte code page writes one character as two escaped bytes.
        var japanese = RtfFormat.Read(Encoding.ASCII.GetBytes(@"{\rtf1\ansi\ansicpg932 \'93\'fa\'96\'7b\par}"));
        Assert.Equal("日本", japanese.Paragraphs[0].PlainText);
    }

    [Fact]
    public void Open_ReadsAWordBinaryDocument()
    {
        // Reads Letter.doc from the Data folder under the test's base directory.
        var document = WordDocumentFiles.Open(Path.Combine(AppContext.BaseDirectory, "Data", "Letter.doc"));

        Assert.Equal("Hello world", document.Paragraphs[0].PlainText);
        Assert.Contains(document.Paragraphs[0].Inlines, inline => inline is TextRun { Text: "world", Format.Bold: true });
        Assert.Equal("Second paragraph", document.Paragraphs[1].PlainText);
    }

    [Fact]
    public void Open_ReadsPlainTextAsParagraphs()
    {
        var path = Path.Combine(_folder, "notes.txt");
        // A Windows line break must split the text into two paragraphs, with no carriage return
        // left at the end of the first.
        File.WriteAllText(path, "First\r\nSecond");

        Assert.Equal(["First", "Second"], WordDocumentFiles.Open(path).Paragraphs.Select(paragraph => paragraph.PlainText));
    }

    [Fact]
    public void Save_RefusesAFormatItCannotWrite()
    {
        var path = Path.Combine(_folder, "old.doc");

        // A .doc file can be opened but not written: CanSave reports false, Save throws
        // NotSupportedException, and no file is left behind.
        Assert.False(WordDocumentFiles.CanSave(path));
        Assert.Throws<NotSupportedException>(() => WordDocumentFiles.Save(RichDocument.FromPlainText("Text"), path));
        Assert.False(File.Exists(path));
    }
}
