/*
 * Exercises the word processor through its ribbon in a headless main window. Each test starts from
 * NewDocumentAsync, which types the given text and presses Enter at each newline. It then clicks
 * ribbon buttons with ClickRibbon, picks menu entries with Choose and fills prompts with Answer.
 * Results are read from ExportBody, whose inlines Runs flattens into text runs, or from a file
 * saved through the view model and reopened with WordDocumentFiles. Some tests check pixels of
 * CaptureRenderedFrame, which TestApp makes possible by rendering with Skia.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Graphics.Operations;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

/// <summary>The word processor's ribbon commands, clicked in the real window on a typed document.</summary>
public class WordCommandTests
{
    [AvaloniaFact]
    public async Task Every_word_command_launcher_and_split_arrow_reaches_a_handler()
    {
        var (window, viewModel) = await NewDocumentAsync("some text");
        var unhandled = new List<string>();
        // File and Help belong to the app-wide commands; the font boxes are driven by their own controls.
        foreach (var command in CommandCatalogs.WordCommands.Where(c => c.Tab is not ("File" or "Help") && c.Control is RibbonControlKind.Button or RibbonControlKind.StyleGallery))
        {
            // Split buttons are clicked twice, once on the main part and once on the arrow. Every
            // other command is clicked once.
            foreach (var arrow in command.Menu == RibbonMenuKind.Split ? new[] { false, true } : [false])
            {
                // The status is cleared before each click so a message left by the previous
                // command cannot be blamed on this one.
                viewModel.SetRibbonStatus(string.Empty);
                ClickRibbon(window, command.Tab, command.Name, arrow);
                // A failing arrow click is listed with "▾" after its name, so the report tells it
                // apart from the main part.
                if (viewModel.StatusText.Contains("not available here")) unhandled.Add(command.Name + (arrow ? " ▾" : ""));
            }
        }

        // Each launcher entry is keyed by a tab and a second value, which is not used. Only the
        // tab and the launcher's name are needed to click it.
        foreach (var ((tab, _), launcher) in CommandCatalogs.WordDialogLaunchers)
        {
            viewModel.SetRibbonStatus(string.Empty);
            ClickRibbon(window, tab, launcher);
            if (viewModel.StatusText.Contains("not available here")) unhandled.Add(launcher);
        }

        // Failures are collected rather than asserted one by one, so a single run reports every
        // command that reached no handler.
        Assert.Empty(unhandled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Character_commands_format_the_selected_run_and_clear_formatting_removes_it()
    {
        var (window, viewModel) = await NewDocumentAsync("formatted words");
        window.DocumentBodyEditor.SelectAll();
        // Each command is clicked once on the whole selection. Grow Font is what gives the run an
        // explicit FontSize.
        foreach (var name in new[] { "Bold", "Italic", "Underline", "Strikethrough", "Superscript", "Grow Font" })
        {
            ClickRibbon(window, "Home", name);
        }

        // Single requires the formatting to cover the whole text as one run.
        var format = Runs(window).Single().Format;
        Assert.True(format is { Bold: true, Italic: true, Underline: true, Strikethrough: true, Baseline: BaselinePosition.Superscript });
        Assert.NotNull(format.FontSize);

        ClickRibbon(window, "Home", "Clear Formatting");
        Assert.All(Runs(window), run => Assert.NotEqual(true, run.Format.Bold));
        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyPressQwerty(PhysicalKey.I, RawInputModifiers.Control);
        Assert.Equal(true, Runs(window).Single().Format.Italic);

        // With the caret at the end and nothing selected, Bold applies to what is typed next. "
        // typed" becomes its own bold run.
        window.DocumentBodyEditor.Select(window.DocumentBodyEditor.Document.TextLength, 0);
        ClickRibbon(window, "Home", "Bold");
        window.KeyTextInput(" typed");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(true, Runs(window).Single(run => run.Text == " typed").Format.Bold);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Paragraph_commands_number_center_and_indent_the_selected_paragraphs()
    {
        var (window, viewModel) = await NewDocumentAsync("first\nsecond");
        window.DocumentBodyEditor.SelectAll();
        // Numbering, Center and Right-to-Left are clicked on both selected paragraphs. A second
        // Numbering click clears the list again.
        ClickRibbon(window, "Home", "Numbering");
        ClickRibbon(window, "Home", "Center");
        ClickRibbon(window, "Home", "Right-to-Left");

        var paragraphs = window.ExportBody().Paragraphs;
        Assert.Equal(2, paragraphs.Count);
        Assert.All(paragraphs, p => Assert.True(p.Format is { List: ListKind.Numbered, Alignment: ParagraphAlignment.Center, RightToLeft: true }));

        ClickRibbon(window, "Home", "Numbering");
        Assert.All(window.ExportBody().Paragraphs, p => Assert.Equal(ListKind.None, p.Format.List));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Insert_pages_put_a_title_page_first_and_breaks_and_a_text_box_in_the_body()
    {
        var (window, viewModel) = await NewDocumentAsync("body text");
        // The title page goes before the body, and the typed text lands in its title paragraph.
        ClickRibbon(window, "Insert", "Title Page");
        window.KeyTextInput("My Report");
        Dispatcher.UIThread.RunJobs();
        // Ctrl+End moves the caret to the end of the body before the page break and text box are
        // inserted.
        window.KeyPress(Key.End, RawInputModifiers.Control, PhysicalKey.End, null);
        window.KeyRelease(Key.End, RawInputModifiers.Control, PhysicalKey.End, null);
        ClickRibbon(window, "Insert", "Page Break");
        ClickRibbon(window, "Insert", "Text Box");

        var paragraphs = window.ExportBody().Paragraphs;
        Assert.Equal(ParagraphStyles.Title, paragraphs[0].Format.Style);
        Assert.Equal("My Report", paragraphs[0].PlainText);
        Assert.True(paragraphs[1].IsPageBreak);
        Assert.Equal("body text", paragraphs[2].PlainText);
        // The two page breaks, one after the title page and one inserted here, make three pages.
        Assert.Equal(2, paragraphs.Count(p => p.IsPageBreak));
        Assert.Contains(paragraphs.SelectMany(p => p.Inlines), inline => inline is ShapeObject { Shape.Kind: ShapeKind.Text });
        Assert.Equal(3, viewModel.DocumentPageCount);
        ClickRibbon(window, "Review", "Word Count"); // the break markers are neither words nor characters
        var count = Assert.Single(window.OwnedWindows).GetVisualDescendants().OfType<TextBlock>().First().Text;
        // Counted over "My Report" and "body text": 2 + 2 = 4 words, 8 + 8 = 16 characters without
        // spaces, and 9 + 9 = 18 with spaces.
        Assert.Contains("Words: 4\nCharacters (no spaces): 16\nCharacters (with spaces): 18", count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Header_and_page_number_show_alike_on_every_page_and_survive_saving_as_docx_with_the_bold_body()
    {
        var (window, viewModel) = await NewDocumentAsync("kept bold");
        window.DocumentBodyEditor.SelectAll();
        ClickRibbon(window, "Home", "Bold");
        ClickRibbon(window, "Insert", "Header");
        Assert.True(viewModel.IsHeaderFooterDesignerVisible);
        window.DocumentHeaderTextBox.Text = "Quarterly header";
        var image = Path.Combine(Path.GetTempPath(), $"triedit-mark-{Guid.NewGuid():N}.png"); // a black mark beside header and footer
        // A 12 × 12 black square is rendered and saved as a PNG, to be used as both the header
        // image and the footer image.
        using (var mark = new RenderTargetBitmap(new PixelSize(12, 12)))
        {
            using (var context = mark.CreateDrawingContext()) context.FillRectangle(Brushes.Black, new Rect(0, 0, 12, 12));
            mark.Save(image);
        }

        viewModel.SetHeaderImage(image);
        viewModel.SetFooterImage(image);
        File.Delete(image);
        Dispatcher.UIThread.RunJobs();

        // Bold header and a page number on two pages: each page shows them and the images as the first does, in the page's text colour.
        window.GetVisualDescendants().OfType<CheckBox>().First(box => box.IsEffectivelyVisible && Equals(box.Content, "Bold")).IsChecked = true;
        // The page number style is picked by its palette label, which shows a sample text.
        ClickRibbon(window, "Insert", "Page Number");
        Choose(window, "Bottom of page: Page 1 of 5");
        window.DocumentBodyEditor.CaretOffset = window.DocumentBodyEditor.Document.TextLength;
        ClickRibbon(window, "Insert", "Page Break");
        // The test polls until layout reports two pages, for up to 600 rounds 25 ms apart.
        await UntilAsync(() => viewModel.DocumentPageCount == 2);
        // A tall window keeps both pages inside the captured frame.
        window.Height = 2600;
        var frame = window.CaptureRenderedFrame()!;
        // The stride is taken as the vertical offset from a point on one page to the same point on
        // the next.
        var stride = window.DocumentPageBorder.Bounds.Height - viewModel.DocumentPageHeight;
        // Points are relative to the zone's own origin, so two equal lists mean the zone drew the
        // same dark pixels on both pages. A pixel counts as dark when every channel is below 100.
        List<Point> Ink(Control zone, int page) // the dark pixels of the zone on that page, the gap below left out
        {
            var origin = zone.TranslatePoint(new Point(0, page * stride), window)!.Value;
            return [.. from x in Enumerable.Range(0, (int)zone.Bounds.Width) from y in Enumerable.Range(0, (int)zone.Bounds.Height - 2)
                where Pixel(frame, origin.X + x, origin.Y + y) is { R: < 100, G: < 100, B: < 100 } select new Point(x, y)];
        }

        Assert.NotEmpty(Ink(window.DocumentHeaderHost, 0));
        Assert.Equal(Ink(window.DocumentHeaderHost, 0), Ink(window.DocumentHeaderHost, 1));
        Assert.NotEmpty(Ink(window.DocumentFooterHost, 0)); // "Page 1 of 2", then "Page 2 of 2" from the same place
        // The footer text differs between pages, so only the leftmost dark column is compared:
        // both page numbers must start at the same x.
        Assert.Equal(Ink(window.DocumentFooterHost, 0).Min(point => point.X), Ink(window.DocumentFooterHost, 1).Min(point => point.X));
        window.DocumentHeaderTextBox.Focus(); // and the header stays readable while it is edited
        var inside = window.DocumentHeaderTextBox.TranslatePoint(new Point(window.DocumentHeaderTextBox.Bounds.Width - 20, 10), window)!.Value;
        // A red value above 128 near the box's right end shows a light background behind the
        // focused header box.
        Assert.True(Pixel(window.CaptureRenderedFrame()!, inside.X, inside.Y).R > 128);

        var path = Path.Combine(Path.GetTempPath(), $"triedit-words-{Guid.NewGuid():N}.docx");
        try
        {
            await viewModel.SavePathAsync(path);
            var reopened = WordDocumentFiles.Open(path);
            Assert.Equal("Quarterly header", reopened.Header.Text);
            // The reopened file must keep the header text and the body as a single bold run.
            Assert.Equal(true, reopened.Paragraphs[0].Inlines.OfType<TextRun>().Single().Format.Bold);
        }
        finally
        {
            File.Delete(path);
        }

        window.Close();
    }

    [AvaloniaFact]
    public async Task Replace_all_changes_every_match()
    {
        var (window, viewModel) = await NewDocumentAsync("cat and cat and dog");
        // Replace opens the find and replace panel, whose boxes are then filled directly before
        // Replace All is clicked.
        ClickRibbon(window, "Home", "Replace");
        Assert.True(window.FindReplacePanel.IsVisible);
        window.FindTextBox.Text = "cat";
        window.ReplaceTextBox.Text = "bird";
        window.ReplaceAllButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("bird and bird and dog", window.ExportBody().Paragraphs[0].PlainText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Cut_paste_undo_redo_and_the_format_painter_carry_text_and_its_formatting()
    {
        var (window, viewModel) = await NewDocumentAsync("moved words");
        window.DocumentBodyEditor.SelectAll();
        ClickRibbon(window, "Home", "Bold");
        // Cut empties the editor. Paste brings back the text with its bold. Undo and Redo then
        // remove and restore that paste.
        ClickRibbon(window, "Home", "Cut");
        Assert.Equal(string.Empty, window.DocumentBodyEditor.Text);
        ClickRibbon(window, "Home", "Paste");
        Assert.Equal("moved words", window.DocumentBodyEditor.Text);
        Assert.All(Runs(window), run => Assert.Equal(true, run.Format.Bold));
        ClickRibbon(window, "Home", "Undo");
        Assert.Equal(string.Empty, window.DocumentBodyEditor.Text);
        ClickRibbon(window, "Home", "Redo");
        Assert.Equal("moved words", window.DocumentBodyEditor.Text);

        // The Paste arrow's Keep Text Only pastes at the caret, which is at the end, so the text
        // appears twice.
        ClickRibbon(window, "Home", "Paste", arrow: true);
        Choose(window, "Keep Text Only");
        Assert.Equal("moved wordsmoved words", window.DocumentBodyEditor.Text);

        // Offsets 6 to 10 hold the first "words", which loses its bold here.
        window.DocumentBodyEditor.Select(6, 5);
        ClickRibbon(window, "Home", "Clear Formatting");
        Assert.Contains(Runs(window), run => run.Format.Bold != true);
        window.DocumentBodyEditor.Select(0, 5);
        ClickRibbon(window, "Home", "Format Painter");
        ClickText(window, 1, 9);
        Assert.All(Runs(window), run => Assert.Equal(true, run.Format.Bold));

        // A double-clicked painter stays on until Esc.
        window.DocumentBodyEditor.Select(0, 5);
        ClickRibbon(window, "Home", "Clear Formatting");
        // Two clicks on Format Painter keep it on. After Escape, the click at column 19, inside
        // the last "words", must not paint.
        ClickRibbon(window, "Home", "Format Painter");
        ClickRibbon(window, "Home", "Format Painter");
        ClickText(window, 1, 9);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        ClickText(window, 1, 19);
        // The still-painting click gave "wordsmoved" the unbolded format of "moved". The last word
        // stays bold because Escape ended the painter.
        Assert.Contains(Runs(window), run => run is { Text: "wordsmoved", Format.Bold: not true });
        Assert.Equal(true, Runs(window).Last().Format.Bold);

        // Ctrl+V over a selection puts the copy in its place, and one Undo brings the selection back.
        window.DocumentBodyEditor.Select(0, 5);
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        // The Ctrl+V paste is waited for, and the clipboard's "moved words" replaces the selected
        // "moved".
        await UntilAsync(() => window.DocumentBodyEditor.Text == "moved words wordsmoved words");
        ClickRibbon(window, "Home", "Undo");
        Assert.Equal("moved wordsmoved words", window.DocumentBodyEditor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Styles_gallery_and_select_menu_style_the_chosen_paragraph()
    {
        var (window, viewModel) = await NewDocumentAsync("heading line\nbody line");
        // Ctrl+Home puts the caret in the first paragraph, so Select Paragraph selects it. TrimEnd
        // drops any line end the selection includes.
        window.KeyPress(Key.Home, RawInputModifiers.Control, PhysicalKey.Home, null);
        window.KeyRelease(Key.Home, RawInputModifiers.Control, PhysicalKey.Home, null);
        ClickRibbon(window, "Home", "Select");
        Choose(window, "Select Paragraph");
        Assert.Equal("heading line", window.DocumentBodyEditor.SelectedText.TrimEnd());
        ClickRibbon(window, "Home", "Styles");
        Choose(window, "Heading 1");

        var paragraphs = window.ExportBody().Paragraphs;
        // Only the selected paragraph takes Heading 1, and the second stays Normal.
        Assert.Equal(ParagraphStyles.Heading1, paragraphs[0].Format.Style);
        Assert.Equal(ParagraphStyles.Normal, paragraphs[1].Format.Style);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Table_of_contents_footnote_and_a_table_of_the_asked_size_are_inserted()
    {
        var (window, viewModel) = await NewDocumentAsync("Chapter one");
        // The text is styled Heading 1 and the caret moved to the start before the table of
        // contents is inserted and updated.
        window.DocumentBodyEditor.SelectAll();
        ClickRibbon(window, "Home", "Styles");
        Choose(window, "Heading 1");
        window.KeyPress(Key.Home, RawInputModifiers.Control, PhysicalKey.Home, null);
        window.KeyRelease(Key.Home, RawInputModifiers.Control, PhysicalKey.Home, null);
        ClickRibbon(window, "References", "Table of Contents");
        ClickRibbon(window, "References", "Update Table");
        ClickRibbon(window, "References", "Footnote");
        Answer(window, "OK", "A note");
        ClickRibbon(window, "Insert", "Table");
        // The prompt's boxes are filled in order with 4 and then 2, which the assert below reads
        // back as 4 columns and 2 rows.
        Answer(window, "Insert", "4", "2");

        // The first cell of the inserted table is found by its "table-cell" class and clicked near
        // its top-left corner.
        var cell = window.DocumentBodyEditor.TextArea.TextView.GetVisualDescendants().OfType<TextBox>().First(box => box.Classes.Contains("table-cell"));
        var point = cell.TranslatePoint(new Point(3, 3), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        TypeKeys(window, "Name");
        Assert.True(Pixel(window.CaptureRenderedFrame()!, point.X, point.Y).R > 128); // the focused cell stays light
        // Tab moves to the next cell in the row, so "Qty" lands in cell 1 and the other two cells
        // stay empty.
        window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        TypeKeys(window, "Qty");
        // The click returns to the body text before the document is exported.
        ClickText(window, 1, 3);

        var objects = window.ExportBody().Paragraphs.SelectMany(p => p.Inlines).ToList();
        Assert.Single(objects.OfType<TableOfContentsObject>());
        Assert.Equal("A note", Assert.Single(objects.OfType<FootnoteObject>()).NoteText);
        var table = Assert.Single(objects.OfType<TableObject>()).Table;
        Assert.Equal((2, 4), (table.Rows.Count, table.ColumnCount));
        Assert.Equal(["Name", "Qty", "", ""], table.Rows[0].Cells);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Layout_design_and_page_number_menus_set_the_page_and_survive_saving()
    {
        var (window, viewModel) = await NewDocumentAsync("page text");
        ClickRibbon(window, "Layout", "Orientation");
        Choose(window, "Landscape");
        ClickRibbon(window, "Layout", "Margins");
        Choose(window, "Narrow");
        ClickRibbon(window, "Design", "Watermark");
        Choose(window, "DRAFT");
        ClickRibbon(window, "Insert", "Page Number");
        Choose(window, "Bottom of page: 1");
        ClickRibbon(window, "View", "Ruler");
        Assert.True(viewModel.IsRulerVisible);

        var path = Path.Combine(Path.GetTempPath(), $"triedit-words-{Guid.NewGuid():N}.docx");
        try
        {
            await viewModel.SavePathAsync(path);
            var page = WordDocumentFiles.Open(path);
            Assert.True(page.Page.Landscape);
            Assert.Equal(PageMargins.Narrow, page.Page.Margins);
            Assert.Equal("DRAFT", page.Page.Watermark?.Text);
            Assert.Contains("{PAGE}", page.Footer.Text);
            Assert.Null(page.Page.Border); // the default grey border only marks the page edge on screen
            await viewModel.ExportPdfAsync(Path.ChangeExtension(path, ".pdf"));
            using (var pdf = PdfDocument.Open(Path.ChangeExtension(path, ".pdf")))
            {
                Assert.DoesNotContain(pdf.GetPage(1).Operations, operation => operation is SetStrokeColorDeviceRgb { R: > 0.83 and < 0.84 });
            }

            // A border style set through the view model shows in BuildRichDocument straight away,
            // without saving.
            viewModel.SetPageBorderStyle("Dashed");
            Assert.Equal("Dashed", viewModel.BuildRichDocument().Page.Border?.Style);
        }
        finally
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".pdf"));
        }

        window.Close();
    }

    [AvaloniaFact]
    public async Task Pen_strokes_land_in_the_document_ink_and_clear_ink_removes_them()
    {
        var (window, viewModel) = await NewDocumentAsync("ink here");
        // Each tool is used before any colour is picked, and each draws one stroke 40 to the right
        // and 20 down, at its own height.
        foreach (var (tool, y) in new[] { ("Pen", 300), ("Highlighter", 360) }) // before any colour is picked
        {
            ClickRibbon(window, "Draw", tool);
            Choose(window, "Start drawing");
            var start = window.DocumentInkCanvas.TranslatePoint(new Point(200, y), window)!.Value;
            window.MouseDown(start, MouseButton.Left);
            // The move passes the held left button as a modifier, so the canvas takes it as
            // drawing between the press and the release.
            window.MouseMove(start + new Point(40, 20), RawInputModifiers.LeftMouseButton);
            window.MouseUp(start + new Point(40, 20), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.All(viewModel.BuildRichDocument().Ink, stroke => Assert.True(stroke.Points.Count >= 2 && stroke.Thickness > 0));
        var path = Path.Combine(Path.GetTempPath(), $"triedit-ink-{Guid.NewGuid():N}.docx");
        try
        {
            await viewModel.SavePathAsync(path); // in the menus' first colours
            // The saved strokes keep their drawing order, pen then highlighter, each in the first
            // colour of its tool's menu.
            Assert.Equal(["#1F1F1F", "#FFE600"], WordDocumentFiles.Open(path).Ink.Select(stroke => stroke.Color));
        }
        finally
        {
            File.Delete(path);
        }

        // Clear Ink empties the view model's strokes.
        ClickRibbon(window, "Draw", "Clear Ink");
        Assert.Empty(viewModel.Ink);
        window.Close();
    }

    /// <summary>
    /// Flattens every paragraph's inlines into the text runs alone, in document order.
    /// </summary>
    private static IEnumerable<TextRun> Runs(MainWindow window) =>
        window.ExportBody().Paragraphs.SelectMany(p => p.Inlines).OfType<TextRun>();

    /// <summary>Fills the open prompt's text boxes in order and presses its accept button.</summary>
    private static void Answer(MainWindow window, string accept, params string[] values)
    {
        // The last owned window is taken as the prompt opened most recently.
        var prompt = window.OwnedWindows.Last();
        // Zip stops at the shorter sequence: extra text boxes are left as they are, and extra
        // values are ignored.
        foreach (var (box, value) in prompt.GetLogicalDescendants().OfType<TextBox>().Zip(values))
        {
            box.Text = value;
        }

        prompt.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, accept)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
