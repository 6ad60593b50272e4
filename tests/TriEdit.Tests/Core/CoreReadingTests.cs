/*
 * Checks the core readers and helpers using inputs built in memory: a Word package assembled with
 * the Open XML SDK, a PDF written with PdfPig, generated resumes, an English proofing service
 * given a tiny dictionary, the paginator and the spreadsheet function search. Each test builds its
 * input, calls one entry point and asserts on the model that comes back.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using TriEdit.Core.Spreadsheets;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TriEdit.Tests.Core;

public class CoreReadingTests
{
    [Fact]
    public void DocxReader_ReadsHeadingBoldListAndTable()
    {
        using var stream = new MemoryStream();
        using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            // The list paragraph below points at numbering instance 1, which leads to abstract
            // definition 1 whose level 0 is a bullet; the reader must follow this chain to report
            // ListKind.Bulleted.
            var numbering = main.AddNewPart<NumberingDefinitionsPart>();
            numbering.Numbering = new Numbering(
                new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }, new LevelText { Val = "•" }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
            main.Document = new Document(new Body(
                new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Report"))),
                new Paragraph(new Run(new RunProperties(new Bold()), new Text("Strong"))),
                new Paragraph(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })),
                    new Run(new Text("First item"))),
                new Table(new TableRow(
                    new TableCell(new Paragraph(new Run(new Text("A1")))),
                    new TableCell(new Paragraph(new Run(new Text("B1"))))))));
        }
        // Disposing the package flushes it into the stream and leaves the stream at its end, so
        // the position must go back to zero before reading.
        stream.Position = 0;

        var document = DocxReader.Read(stream);

        var heading = document.Paragraphs.First(p => p.PlainText == "Report");
        Assert.Equal(ParagraphStyles.Heading1, heading.Format.Style);
        var bold = document.Paragraphs.First(p => p.PlainText == "Strong");
        Assert.True(Assert.IsType<TextRun>(bold.Inlines[0]).Format.Bold);
        Assert.Equal(ListKind.Bulleted, document.Paragraphs.First(p => p.PlainText == "First item").Format.List);
        // The reader puts a table inside a paragraph as a TableObject inline, and its cells
        // compare as plain strings.
        var table = document.Paragraphs.SelectMany(p => p.Inlines).OfType<TableObject>().Single();
        Assert.Equal(["A1", "B1"], table.Table.Rows[0].Cells);
    }

    [Fact]
    public void PdfImporter_ReadsTheTextOfEachPage()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Quarterly results", 12, new UglyToad.PdfPig.Core.PdfPoint(72, 700), font);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Second page", 12, new UglyToad.PdfPig.Core.PdfPoint(72, 700), font);

        var document = PdfImporter.Read(builder.Build());

        var text = document.ToPlainText("\n");
        Assert.Contains("Quarterly results", text);
        Assert.Contains("Second page", text);
        // Text from the first page must come before text from the second, so pages are read in
        // order.
        Assert.True(text.IndexOf("Quarterly", StringComparison.Ordinal) < text.IndexOf("Second", StringComparison.Ordinal));
    }

    [Fact]
    public void ResumeBuilder_BuildsEveryDesign()
    {
        // Only the design, accent and font from each five-part tuple are passed to the builder.
        foreach (var (design, _, _, accent, font) in ResumeDesigns.All)
        {
            var document = ResumeBuilder.Build(new ResumeDetails
            {
                Name = "Ada Lovelace", Headline = "Analyst", Email = "ada@example.org",
                Experience = "Engine notes", Skills = "Mathematics", Design = design, Accent = accent, Font = font
            });
            var text = document.ToPlainText("\n");
            // The name is matched without regard to case, so a design that changes the letter case
            // of the name still passes.
            Assert.Contains("Ada Lovelace", text, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Engine notes", text);
        }
    }

    [Fact]
    public void ProofingService_FlagsMisspeltWordAndSuggestsTheRightOne()
    {
        var dictionary = "garden  n. a piece of ground for growing flowers\nflower  n. the bloom of a plant\n";
        var service = new EnglishProofingService(new StringReader(dictionary));

        var issues = service.Check("the gardn is open", ProofingKind.Spelling);

        var issue = Assert.Single(issues);
        Assert.Equal("gardn", issue.Text);
        // Offsets count characters from zero: "the " fills positions 0 to 3, so "gardn" begins at
        // 4.
        Assert.Equal(4, issue.Start);
        Assert.Contains("garden", service.Suggest("gardn"));
        Assert.Equal("a useful", Assert.Single(service.Check("It is an useful tool.", ProofingKind.Grammar)).Replacement);
        // The a/an rule must not go by the first letter alone: "an useful" becomes "a useful"
        // while "an unintended" yields no issue.
        Assert.Empty(service.Check("It is an unintended change.", ProofingKind.Grammar));
    }

    [Fact]
    public void Paginator_SplitsLongTextIntoPages()
    {
        // Ten lines start ten units apart and together cover positions 0 to 99.
        var lines = Enumerable.Range(0, 10).Select(i => new MeasuredDocumentLine(i * 10, i * 10 + 9, 20, i)).ToList();

        var layout = DocumentPaginator.Paginate(lines, 100, bodyHeight: 50, pageStride: 60);

        // With a body height of 50, the ten lines make five pages, position 25 falls on page index
        // 1, and 99, the last line, falls on index 4.
        Assert.Equal(5, layout.Pages.Count);
        Assert.Equal(new DocumentPage(0, 20), layout.Pages[0]);
        Assert.Equal(1, layout.PageIndexAt(25));
        Assert.Equal(4, layout.PageIndexAt(99));
    }

    [Fact]
    public void FunctionSearch_MatchesNameOrDescription()
    {
        Assert.Contains(SpreadsheetFunctions.Search("vlook"), function => function.Name == "VLOOKUP");
        Assert.All(SpreadsheetFunctions.Search("average"), function => Assert.True(
            function.Name.Contains("AVERAGE") || function.Description.Contains("average", StringComparison.OrdinalIgnoreCase)));
        // An empty query matches every function.
        Assert.Equal(SpreadsheetFunctions.All.Count, SpreadsheetFunctions.Search("").Count());
    }
}
