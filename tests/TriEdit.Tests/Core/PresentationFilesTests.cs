/*
 * Tests for opening and saving presentation files. One test writes a deck to .pptx, reads it back
 * and compares the two slide by slide. Two tests read legacy .ppt input: one is a checked-in
 * LibreOffice file, and the other is a compound file built in memory. That file holds two chained
 * edits, and the reader must follow them to the newest one. The last test checks that presentation
 * template extensions are routed to the presentation editor.
 */
using System.Text;
using OpenMcdf;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using TriEdit.Core.Presentations;
using TriEdit.Core.Services;

namespace TriEdit.Tests.Core;

public class PresentationFilesTests
{
    [Fact]
    public void SaveAndOpen_Pptx_KeepsTheDeck()
    {
        // The blank deck's first slide has a title element at index 0 and a second text element at
        // index 1; the casts below rely on that order.
        var deck = PresentationDocument.CreateBlank();
        var title = (SlideTextElement)deck.Slides[0].Elements[0];
        title.Paragraphs.Clear();
        title.Paragraphs.Add(RichParagraph.FromText("Launch plan", new CharacterFormat { Bold = true, Color = "#C00000", FontSize = 48 },
            new ParagraphFormat { Alignment = ParagraphAlignment.Center }));
        ((SlideTextElement)deck.Slides[0].Elements[1]).SetText("Spring", alignment: ParagraphAlignment.Left);

        // The title-and-content layout supplies title and body text elements at indexes 0 and 1,
        // so the table added below lands at index 2.
        var numbers = Slide.Create(SlideLayouts.TitleAndContent, deck);
        ((SlideTextElement)numbers.Elements[0]).SetText("Numbers");
        ((SlideTextElement)numbers.Elements[1]).SetText("Growth\nMargin", ListKind.Bulleted);
        // Exercises per-element animation, slide notes, a table, a transition and a bulleted
        // two-paragraph body, so each of these must survive the round trip.
        numbers.Elements[1].Animation = new SlideAnimation(AnimationEffect.FlyIn, 1);
        numbers.Elements.Add(new SlideTableElement { Table = TableModel.Create(2, 2), X = 60, Y = 300, Width = 400, Height = 80 });
        ((SlideTableElement)numbers.Elements[2]).Table.Rows[0].Cells[0] = "Region";
        numbers.Notes = "Speak slowly";
        numbers.Transition = new SlideTransition(TransitionEffect.Push, 1.0);
        deck.Slides.Add(numbers);

        // A hidden slide with a picture and a chart, so that binary data, its content type, the
        // alt text and the chart series all go through the writer and the reader.
        var pictures = Slide.Create(SlideLayouts.Blank, deck);
        pictures.Hidden = true;
        pictures.Elements.Add(new SlidePictureElement
        {
            Data = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="),
            X = 40, Y = 40, Width = 200, Height = 120, Description = "Logo"
        });
        pictures.Elements.Add(new SlideChartElement
        {
            Chart = new ChartModel(ChartKind.Column, "Sales", ["Q1", "Q2"], [new ChartSeries("2026", [3, 5])]),
            X = 300, Y = 40, Width = 400, Height = 300
        });
        deck.Slides.Add(pictures);
        // A fresh GUID name keeps parallel test runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pptx");

        PresentationFiles.Save(deck, path);
        var opened = PresentationFiles.Open(path);
        // The file is removed before the asserts run, so a failing assert does not leave it in the
        // temp folder.
        File.Delete(path);

        // Describe does not record character formatting, so the title run's bold, colour and size
        // are checked on their own afterwards.
        Assert.Equal(Describe(deck), Describe(opened));
        var run = Assert.IsType<TextRun>(((SlideTextElement)opened.Slides[0].Elements[0]).Paragraphs[0].Inlines[0]);
        Assert.Equal((true, "#C00000", 48d), (run.Format.Bold, run.Format.Color, run.Format.FontSize));
    }

    /// <summary>The meaningful parts of a deck, one line per slide and per element.</summary>
    private static List<string> Describe(PresentationDocument deck) => deck.Slides.SelectMany(slide =>
        new[] { $"{slide.Layout} hidden={slide.Hidden} notes={slide.Notes} {slide.Transition}" }.Concat(slide.Elements.Select(element =>
            $"{Math.Round(element.X)},{Math.Round(element.Y)} {Math.Round(element.Width)}x{Math.Round(element.Height)} {element.Animation} " + element switch
            {
                SlideTextElement text => $"{text.Placeholder} {text.PlainText} {string.Join(",", text.Paragraphs.Select(p => $"{p.Format.List}/{p.Format.Alignment}"))}",
                SlidePictureElement picture => $"{picture.ContentType} {Convert.ToBase64String(picture.Data)} {picture.Description}",
                SlideTableElement table => string.Join("|", table.Table.Rows.Select(row => string.Join(",", row.Cells))),
                SlideChartElement chart => $"{chart.Chart.Kind} {chart.Chart.Title} {string.Join(",", chart.Chart.Categories)} "
                    + string.Join(",", chart.Chart.Series.Select(series => series.Name + ":" + string.Join("/", series.Values))),
                _ => element.GetType().Name
            }))).ToList();

    /// <summary>The deck Data/libreoffice-small.ppt was made from: written with PptxWriter, converted with
    /// <c>soffice --headless --convert-to ppt</c>, its summary-information streams (a 600 KB thumbnail) dropped.</summary>
    private static PresentationDocument SmallDeck()
    {
        // Zip pairs each layout text element with a string and stops at the shorter list, so the
        // title-only slide sets just its title. SetText is given each element's own list kind and
        // alignment, which keeps the layout's bullets and placement.
        var deck = new PresentationDocument { SlideWidth = PresentationDocument.StandardWidth, SlideHeight = PresentationDocument.StandardHeight };
        foreach (var (layout, texts) in new[]
                 {
                     (SlideLayouts.TitleSlide, new[] { "Quarterly Review", "Prepared by the finance team" }),
                     (SlideLayouts.TitleAndContent, ["Agenda", "Results\nNext steps"]),
                     (SlideLayouts.TitleOnly, ["Questions"]),
                 })
        {
            var slide = Slide.Create(layout, deck);
            foreach (var (element, text) in slide.Elements.OfType<SlideTextElement>().Zip(texts))
                element.SetText(text, element.Paragraphs[0].Format.List, element.Paragraphs[0].Format.Alignment);
            deck.Slides.Add(slide);
        }
        return deck;
    }

    [Fact]
    public void Open_LibreOfficePpt_ShowsItsSlideTexts()
    {
        // The deck is compared by plain text only, because the .ppt conversion is not expected to
        // keep every detail that SmallDeck builds.
        var deck = PresentationFiles.Open(Path.Combine(AppContext.BaseDirectory, "Data", "libreoffice-small.ppt"));

        Assert.Equal(SmallDeck().Slides.Select(slide => slide.PlainText), deck.Slides.Select(slide => slide.PlainText));
        Assert.Equal((720d, 540d), (deck.SlideWidth, deck.SlideHeight));
        Assert.Equal((SlideLayouts.TitleSlide, "Quarterly Review"), (deck.Slides[0].Layout, deck.Slides[0].Title));
        // The deck title comes from the file name, since the test data has no summary-information
        // streams. ImportNotice must be set for a legacy format.
        Assert.Equal("libreoffice-small", deck.Title);
        Assert.NotNull(deck.ImportNotice);
    }

    [Fact]
    public void Open_Ppt_ReadsTheSlideListTextOfTheNewestEdit()
    {
        // Each record is a little-endian header (a 16-bit version, a 16-bit type and a 32-bit body
        // length) followed by the concatenated parts.
        static byte[] Record(int version, int type, params byte[][] parts)
        {
            var body = parts.SelectMany(part => part).ToArray();
            return [.. BitConverter.GetBytes((ushort)version), .. BitConverter.GetBytes((ushort)type), .. BitConverter.GetBytes(body.Length), .. body];
        }
        static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        // Builds one document record whose first integer is the slide width, plus a slide list.
        // The title text is stored as UTF-16 and the body as single-byte text with a carriage
        // return between its two paragraphs.
        static byte[] Document(int width, string title) => Record(0xF, 0x03E8,
            Record(1, 0x03E9, Ints(width, 4320, 0, 0, 0, 0, 0, 0, 0, 0)),
            Record(0xF, 0x0FF0, Record(0, 0x03F3, Ints(2, 0, 0, 256, 0)),
                Record(0, 0x0F9F, Ints(0)), Record(0, 0x0FA0, Encoding.Unicode.GetBytes(title)),
                Record(0, 0x0F9F, Ints(1)), Record(0, 0x0FA8, Encoding.Latin1.GetBytes("Rent\rFood"))));
        var stream = new List<byte>();
        // Returns the offset at which the appended record starts, which later records use as a
        // pointer.
        int Append(byte[] record)
        {
            stream.AddRange(record);
            return stream.Count - record.Length;
        }
        // The inner Append is evaluated while the outer record's integers are built, so the record
        // holding the document offset comes before the edit record. The edit record stores that
        // offset along with the previous edit's offset, and Edit returns the edit record's offset.
        int Edit(int document, int lastEdit) =>
            Append(Record(0, 0x0FF5, Ints(0, 0, lastEdit, Append(Record(0, 0x1772, Ints(1 | 1 << 20, document))), 1, 3, 0)));
        // Arguments run left to right, so the Budget document is written first, then the Draft
        // document and its edit, and the Budget edit comes last. The reader must therefore follow
        // the newest edit rather than take the last document in the stream.
        var current = Edit(Append(Document(7680, "Budget")), Edit(Append(Document(5760, "Draft")), 0));
        using var file = new MemoryStream();
        // LeaveOpen keeps the MemoryStream usable after the compound file is disposed, and
        // disposing it first writes out the storage before ToArray.
        using (var root = RootStorage.Create(file, flags: StorageModeFlags.LeaveOpen))
        {
            using (var document = root.CreateStream("PowerPoint Document")) document.Write(stream.ToArray());
            using var user = root.CreateStream("Current User");
            // The current-user record carries the offset of the newest edit, which is where the
            // reader starts.
            user.Write(Record(0, 0x0FF6, Ints(20, unchecked((int)0xE391C05F), current, 0)));
        }

        var deck = PresentationFiles.Open(file.ToArray());

        var slide = Assert.Single(deck.Slides);
        // The newest document's width of 7680 is expected back as 960, one eighth, and the newest
        // title Budget wins over Draft.
        Assert.Equal((960d, SlideLayouts.TitleAndContent, "Budget"), (deck.SlideWidth, slide.Layout, slide.Title));
        var body = (SlideTextElement)slide.Elements[1];
        // The carriage return splits the body into two paragraphs joined by a newline in
        // PlainText, and the body placeholder makes them bulleted.
        Assert.Equal(("Rent\nFood", ListKind.Bulleted), (body.PlainText, body.Paragraphs[1].Format.List));
    }

    [Fact]
    public void Templates_OpenInThePresentationEditor()
    {
        Assert.All(new[] { "deck.pot", "deck.potx" }, path =>
            Assert.Equal(DocumentKind.Presentation, DocumentWorkspaceService.GetKindFromPath(path)));
    }
}
