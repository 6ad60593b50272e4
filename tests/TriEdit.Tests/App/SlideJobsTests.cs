/*
 * Drives the presentation editor end to end in a headless main window. Each test opens a new deck
 * through WindowDriver.OpenDeckAsync and runs ribbon commands by name through Run, which reaches
 * the window's private ribbon router via RunCommand with the slide editor surface as the target.
 * It then checks the deck model, the surface's selection and the window's panels. A command that
 * opens a palette is followed by Choose on the last flyout, and one that opens a dialog by Confirm
 * on the single owned window. After any step that queues UI work, Dispatcher.UIThread.RunJobs
 * drains the queue so the asserts read the settled state.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Models;
using TriEdit.Core.Presentations;
using TriEdit.Core.Services;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

/// <summary>The presentation editor's jobs, run on the real window by their ribbon names.</summary>
public class SlideJobsTests
{
    /// <summary>Runs a command as the ribbon does; returns its task.</summary>
    private static Task Run(MainWindow window, string name) => RunCommand(window, name, window.SlideEditorSurface);

    /// <summary>Clicks a button of the dialog the last command opened.</summary>
    private static void Confirm(MainWindow window, string label)
    {
        // Assert.Single requires exactly one owned window, so a command that opened no dialog, or
        // left an earlier one open, fails here instead of clicking a button in the wrong window.
        ClickButton(Assert.Single(window.OwnedWindows), label);
        // Draining the queue lets the click finish its work, so the caller can await the command's
        // task and read the model afterwards.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Every_presentation_command_reaches_its_handler()
    {
        var (window, viewModel, _) = await OpenDeckAsync();
        // Only plain ribbon buttons outside the File tab are run. Distinct drops names that the
        // catalog lists more than once, so each name goes through the router a single time.
        var names = CommandCatalogs.PresentationCommands.Where(command => command.Control == RibbonControlKind.Button && command.Tab != "File")
            .Select(command => command.Name).Distinct();
        foreach (var name in names)
        {
            // Clearing the status first means the check below sees only what this command wrote,
            // not a message left by the previous one.
            viewModel.StatusText = string.Empty;
            var task = Run(window, name);
            // ToList copies the owned windows before closing them, because closing a dialog
            // changes OwnedWindows while it is being enumerated.
            foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close();
            Dispatcher.UIThread.RunJobs();
            // The task is not awaited, since a dialog the command opened has just been closed.
            // Only whether it has faulted by now is checked, and the exception is put in the
            // failure message.
            Assert.False(task.IsFaulted, $"{name}: {task.Exception}");
            // The test treats this status text as the sign that no handler took the name.
            Assert.DoesNotContain("is not available here", viewModel.StatusText);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Slides_are_added_with_a_layout_changed_hidden_duplicated_moved_and_deleted()
    {
        var (window, _, deck) = await OpenDeckAsync();
        // The blank deck starts with one slide, so the slide added from the layout palette is at
        // index 1. The Two Content layout gives it three text elements.
        await Run(window, "New Slide");
        Choose(window, SlideLayouts.TwoContent);
        Assert.Equal(2, deck.Slides.Count);
        Assert.Equal(SlideLayouts.TwoContent, deck.Slides[1].Layout);
        Assert.Equal(3, deck.Slides[1].Elements.OfType<SlideTextElement>().Count());

        // Switching the same slide to Title Only leaves a single element. The next switch, to
        // Blank, checks that the title's text survives.
        await Run(window, "Layout");
        Choose(window, SlideLayouts.TitleOnly);
        Assert.Equal(SlideLayouts.TitleOnly, deck.Slides[1].Layout);
        Assert.Single(deck.Slides[1].Elements);
        // A layout with no title keeps the title's text as a text box.
        deck.Slides[1].Elements.OfType<SlideTextElement>().Single().SetText("Plan");
        await Run(window, "Layout");
        Choose(window, SlideLayouts.Blank);
        Assert.Equal("Plan", Assert.Single(deck.Slides[1].Elements.OfType<SlideTextElement>()).PlainText);

        // Hide Slide and Duplicate Slide act on the current slide, which is still index 1. The
        // duplicate brings the count to three, and the slide at index 2 is remembered for the move
        // below.
        await Run(window, "Hide Slide");
        Assert.True(deck.Slides[1].Hidden);
        await Run(window, "Duplicate Slide");
        Assert.Equal(3, deck.Slides.Count);
        var moved = deck.Slides[2];
        // Ctrl+Up sent to the thumbnail rail moves the current slide one place up, from index 2 to
        // index 1.
        window.SlideThumbnailsScroller.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Up, KeyModifiers = KeyModifiers.Control });
        Assert.Same(moved, deck.Slides[1]);
        var rows = window.SlideThumbnailsPanel.Children;
        var first = deck.Slides[0];
        // Dragging the first thumbnail row onto the third uses the same point (40, 20) inside each
        // row: press, move, release. Afterwards the former first slide sits at index 2.
        window.MouseDown(rows[0].TranslatePoint(new Point(40, 20), window)!.Value, MouseButton.Left);
        window.MouseMove(rows[2].TranslatePoint(new Point(40, 20), window)!.Value);
        window.MouseUp(rows[2].TranslatePoint(new Point(40, 20), window)!.Value, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(first, deck.Slides[2]);
        // Delete Slide removes the slide that was just dragged, taking the count from 3 to 2. A
        // single Undo restores it.
        await Run(window, "Delete Slide");
        Assert.Equal(2, deck.Slides.Count);
        Assert.DoesNotContain(first, deck.Slides);
        await Run(window, "Undo");
        Assert.Equal(3, deck.Slides.Count);

        // The thumbnail row's context menu is driven by raising Click on its item directly. Its
        // Duplicate takes the deck from 3 to 4 slides.
        var railMenu = window.SlideThumbnailsPanel.Children[0].ContextMenu!;
        railMenu.Items.OfType<MenuItem>().First(item => Equals(item.Header, "Duplicate")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(4, deck.Slides.Count);
        // Ctrl+X followed by two Ctrl+V on the rail removes one slide and pastes it twice: 4 − 1 +
        // 2 = 5.
        foreach (var key in new[] { Key.X, Key.V, Key.V })
            window.SlideThumbnailsScroller.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = KeyModifiers.Control });
        Assert.Equal(5, deck.Slides.Count);
        // The list is copied first so that Except can single out the one slide the menu adds.
        var before = deck.Slides.ToList();
        // New Slide from the second row's menu puts the new slide right after that row, at index
        // 2.
        window.SlideThumbnailsPanel.Children[1].ContextMenu!.Items.OfType<MenuItem>().First(item => Equals(item.Header, "New Slide")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, deck.Slides.IndexOf(deck.Slides.Except(before).Single()));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Typing_into_a_placeholder_changes_the_slide_text_and_Bold_formats_it()
    {
        var (window, _, deck) = await OpenDeckAsync();
        // The title placeholder is selected on the surface and focused before F2, so the key
        // starts text editing in that placeholder instead of going to another control.
        var title = deck.Slides[0].Elements.OfType<SlideTextElement>().First(element => element.IsTitle);
        window.SlideEditorSurface.Select(title);
        window.SlideEditorSurface.Focus();
        window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("Quarterly review");
        Dispatcher.UIThread.RunJobs();
        // Ctrl+A selects all the typed text, so Bold and the size change below apply to the whole
        // title.
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        await Run(window, "Bold");
        // The second ComboBox among the ribbon's visual descendants is taken as the font-size box.
        // Choosing its last entry is expected to give 72.
        var sizeBox = window.RibbonGroupsHost.GetVisualDescendants().OfType<ComboBox>().ElementAt(1);
        sizeBox.Focus();
        sizeBox.SelectedIndex = sizeBox.ItemCount - 1;
        Dispatcher.UIThread.RunJobs();
        // Deselect and Next Slide move away from the placeholder before the model is read.
        await Run(window, "Deselect");
        await Run(window, "Next Slide");

        Assert.Equal("Quarterly review", deck.Slides[0].Title);
        // A single TextRun shows that bold and the size covered the whole title without splitting
        // it into runs.
        var run = Assert.Single(title.Paragraphs[0].Inlines.OfType<TriEdit.Core.Documents.TextRun>());
        Assert.True(run.Format.Bold);
        Assert.Equal(72, run.Format.FontSize);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Objects_are_inserted_arranged_nudged_duplicated_and_deleted()
    {
        var (window, _, deck) = await OpenDeckAsync();
        var slide = deck.Slides[0];
        // The count of layout placeholders is the baseline for the element counts asserted at the
        // end.
        var placeholders = slide.Elements.Count;
        await Run(window, "Shapes");
        Choose(window, "Rectangle");
        // The inserted rectangle is appended as the last element and becomes the surface's
        // selection, which later commands act on.
        var shape = Assert.IsType<SlideShapeElement>(slide.Elements[^1]);
        Assert.Same(shape, window.SlideEditorSurface.Selected);

        // The z-order commands move the shape within Elements: back puts it at index 0, forward
        // moves it one step to index 1, and front puts it last.
        await Run(window, "Send to Back");
        Assert.Same(shape, slide.Elements[0]);
        await Run(window, "Bring Forward");
        Assert.Same(shape, slide.Elements[1]);
        await Run(window, "Bring to Front");
        Assert.Same(shape, slide.Elements[^1]);

        var x = shape.X;
        window.SlideEditorSurface.Focus();
        // One Right arrow press with no modifier nudges the selected shape 6 units along X.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        Assert.Equal(x + 6, shape.X);
        // Dragging the shape's bottom-right corner by (40, 40) must widen it while X stays where
        // the nudge left it, which shows the press on the corner resized the shape rather than
        // moving it.
        var corner = SlideRenderer.Bounds(shape).BottomRight;
        var width = shape.Width;
        window.MouseDown(window.SlideEditorSurface.TranslatePoint(corner, window)!.Value, MouseButton.Left);
        window.MouseMove(window.SlideEditorSurface.TranslatePoint(corner + new Vector(40, 40), window)!.Value);
        window.MouseUp(window.SlideEditorSurface.TranslatePoint(corner + new Vector(40, 40), window)!.Value, MouseButton.Left);
        Assert.True(shape.Width > width);
        Assert.Equal(x + 6, shape.X);

        // The command's task is kept and awaited only after Confirm has answered the dialog it
        // opened.
        var table = Run(window, "Table");
        Confirm(window, "Insert");
        await table;
        var tableElement = Assert.IsType<SlideTableElement>(slide.Elements[^1]);
        // The inserted table starts with three rows.
        Assert.Equal(3, tableElement.Table.Rows.Count);
        window.SlideEditorSurface.ContextMenu!.Items.OfType<MenuItem>().First(item => Equals(item.Header, "Edit…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // In the table editor's text, a '|' separates cells and a newline separates rows, so "Ada"
        // lands in row 1, cell 0.
        Assert.Single(window.OwnedWindows).GetLogicalDescendants().OfType<TextBox>().First().Text = "Name | Score\nAda | 9";
        Confirm(window, "OK");
        Assert.Equal("Ada", tableElement.Table.Rows[1].Cells[0]);
        var chart = Run(window, "Chart");
        Confirm(window, "Insert");
        await chart;
        var chartElement = Assert.IsType<SlideChartElement>(slide.Elements[^1]);
        // The inserted chart starts with four categories.
        Assert.Equal(4, chartElement.Chart.Categories.Count);
        // Edited where a comma is the decimal mark, the data keeps its values.
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE a comma is the decimal mark, so the chart editor formats and parses its
        // numbers in that culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            window.SlideEditorSurface.ContextMenu!.Items.OfType<MenuItem>().First(item => Equals(item.Header, "Edit…")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Confirm(window, "OK");
        }
        finally
        {
            // The culture is restored in finally so a failing assert does not leave de-DE on the
            // thread for later code.
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal(4.3, chartElement.Chart.Series[0].Values[0]);
        await Run(window, "Copy");
        await Run(window, "Paste");
        Assert.IsType<SlideChartElement>(slide.Elements[^1]);
        // The elements added to the placeholders so far are the shape, the table, the chart and
        // the pasted chart, four in all.
        Assert.Equal(placeholders + 4, slide.Elements.Count);

        // The shape is reselected so Duplicate and Delete act on it: one more element, then back
        // to four.
        window.SlideEditorSurface.Select(shape);
        await Run(window, "Duplicate");
        Assert.Equal(placeholders + 5, slide.Elements.Count);
        await Run(window, "Delete");
        Assert.Equal(placeholders + 4, slide.Elements.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_theme_recolours_every_slide()
    {
        var (window, _, deck) = await OpenDeckAsync();
        // A second slide is added so the check covers more than the first slide.
        await Run(window, "New Slide Now");
        await Run(window, "Themes");
        Choose(window, "Ion");
        // After the Ion theme is chosen, every slide carries the same background value and the
        // deck records the theme's name.
        Assert.All(deck.Slides, slide => Assert.Equal("#1B5E7B", slide.Background));
        Assert.Equal("Ion", deck.ThemeName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_transition_and_an_animation_preview_then_save_read_back_and_export()
    {
        var (window, viewModel, deck) = await OpenDeckAsync();
        await Run(window, "New Slide Now");
        // The second slide gets text that the PDF check below looks for.
        deck.Slides[1].Elements.OfType<SlideTextElement>().First().SetText("Second");
        await Run(window, "Previous Slide");
        // Fade on the first slide also shows the preview player.
        await Run(window, "Fade");
        Assert.True(window.SlidePreviewPlayer.IsVisible);
        await Run(window, "Transition Speed");
        Choose(window, "Slow (1 s)");
        window.SlideEditorSurface.Select(deck.Slides[0].Elements[0]);
        // Fly In on element 0 and then Grow In on element 1 give orders 1 and 2. Move Earlier on
        // the selected element 1 swaps them.
        await Run(window, "Fly In");
        window.SlideEditorSurface.Select(deck.Slides[0].Elements[1]);
        await Run(window, "Grow In");
        Assert.Equal(2, deck.Slides[0].Elements[1].Animation?.Order);
        await Run(window, "Move Earlier");
        Assert.Equal(1, deck.Slides[0].Elements[1].Animation?.Order);
        Assert.Equal(2, deck.Slides[0].Elements[0].Animation?.Order);
        await Run(window, "Preview Animations");
        Assert.True(window.SlidePreviewPlayer.IsPreview);

        // A unique temporary name keeps test runs apart, and the PDF goes beside it under the same
        // name.
        var path = Path.Combine(Path.GetTempPath(), $"triedit-{Guid.NewGuid():N}.pptx");
        var pdf = Path.ChangeExtension(path, ".pdf");
        try
        {
            await viewModel.SavePathAsync(path);
            // Reopening replaces the view model's presentation, so the slide is read from
            // viewModel.Presentation and not from the old deck.
            await viewModel.OpenPathAsync(path);
            var slide = viewModel.Presentation!.Slides[0];
            Assert.Equal(new SlideTransition(TransitionEffect.Fade, 1), slide.Transition);
            Assert.Equal(new SlideAnimation(AnimationEffect.FlyIn, 2), slide.Elements[0].Animation);
            // The Grow In animation is expected back from the file as the Zoom effect, with the
            // swapped orders kept.
            Assert.Equal(new SlideAnimation(AnimationEffect.Zoom, 1), slide.Elements[1].Animation);
            await viewModel.ExportPdfAsync(pdf);
            using var exported = UglyToad.PdfPig.PdfDocument.Open(pdf);
            var page = exported.GetPage(1);
            // Page 1 must be two slide heights tall at its own width, within one unit, and carry
            // the second slide's text. For a 960 × 540 slide on a page 960 wide, that is 2 × 960 ×
            // 540 / 960 = 1080.
            Assert.Equal(2 * page.Width * deck.SlideHeight / deck.SlideWidth, page.Height, tolerance: 1);
            Assert.Contains("Second", page.Text);
        }
        finally
        {
            // File.Delete does not throw for a file that does not exist, so cleanup works even if
            // saving or exporting failed first.
            File.Delete(path);
            File.Delete(pdf);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_slide_show_starts_by_keys_advances_by_clicks_and_keys_skips_a_hidden_slide_and_ends()
    {
        var (window, viewModel, deck) = await OpenDeckAsync();
        // The deck gets three slides with the middle one hidden, and the last one ends up current.
        await Run(window, "New Slide Now");
        await Run(window, "Hide Slide");
        await Run(window, "New Slide Now");
        window.SlideEditorSurface.Focus();
        // Shift+F5 starts the show from the current slide. The player holds only the two shown
        // slides and starts at index 1, the last.
        window.KeyPress(Key.F5, RawInputModifiers.Shift, PhysicalKey.F5, null);
        Dispatcher.UIThread.RunJobs();
        var showWindow = Assert.IsType<SlideShowWindow>(Assert.Single(window.OwnedWindows));
        var player = Assert.IsType<SlidePlayer>(showWindow.Content);
        Assert.Equal("Present", viewModel.PresentationView);
        Assert.Equal(2, player.SlideCount);
        Assert.Equal(1, player.CurrentIndex);

        // Home jumps to the first shown slide, and a left click advances past the hidden slide to
        // index 1.
        showWindow.KeyPress(Key.Home, RawInputModifiers.None, PhysicalKey.Home, null);
        Assert.Equal(0, player.CurrentIndex);
        showWindow.MouseDown(new Point(100, 100), MouseButton.Left);
        showWindow.MouseUp(new Point(100, 100), MouseButton.Left);
        Assert.Equal(1, player.CurrentIndex);
        // Escape ends the show: the view goes back to Normal, the show window closes, and the deck
        // still has all three slides.
        showWindow.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Normal", viewModel.PresentationView);
        Assert.Empty(window.OwnedWindows);
        Assert.Equal(3, deck.Slides.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Notes_are_shown_and_kept_with_the_slide_and_the_view_zooms()
    {
        var (window, _, deck) = await OpenDeckAsync();
        // The scale fitted on open is kept so Fit to Window can be checked to restore exactly that
        // value after Zoom In raised it.
        var fitted = ((ScaleTransform)window.SlideZoomHost.LayoutTransform!).ScaleX;
        await Run(window, "Zoom In");
        Assert.True(((ScaleTransform)window.SlideZoomHost.LayoutTransform!).ScaleX > fitted);
        await Run(window, "Fit to Window");
        Assert.Equal(fitted, ((ScaleTransform)window.SlideZoomHost.LayoutTransform!).ScaleX);
        var shown = window.SlideNotesPanel.IsVisible;
        // Notes toggles the panel, so the check only needs the visibility to change from what it
        // was.
        await Run(window, "Notes");
        Assert.NotEqual(shown, window.SlideNotesPanel.IsVisible);
        // The notes box writes to the current slide once the queue has run.
        window.SlideNotesTextBox.Text = "Welcome everyone";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Welcome everyone", deck.Slides[0].Notes);
        // Adding a slide makes it current: the box empties while the first slide keeps its notes.
        await Run(window, "New Slide Now");
        Assert.Equal("Welcome everyone", deck.Slides[0].Notes);
        Assert.Equal(string.Empty, window.SlideNotesTextBox.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Replace_all_changes_the_text_on_every_slide()
    {
        var (window, _, deck) = await OpenDeckAsync();
        await Run(window, "New Slide Now");
        await Run(window, "New Slide Now");
        // SkipLast(1) gives the title text to every slide but the last. The notes typed below go
        // to the last slide, which is the current one.
        foreach (var slide in deck.Slides.SkipLast(1)) slide.Elements.OfType<SlideTextElement>().First().SetText("Budget plan");
        window.SlideNotesTextBox.Text = "Speak about revenue first";
        window.SlideEditorSurface.Select(deck.Slides[2].Elements[0]);
        // Ctrl+H opens find and replace, and typing "B" finds "b" in "about" in the current
        // slide's notes, so the search ignores case and opens the notes panel.
        window.KeyPress(Key.H, RawInputModifiers.Control, PhysicalKey.H, "h");
        window.KeyTextInput("B");
        Assert.Equal((true, "b"), (window.SlideNotesPanel.IsVisible, window.SlideNotesTextBox.SelectedText));
        // Next leaves the notes match for the first slide's title; Previous comes back to it.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        Assert.Equal((deck.Slides[0].Elements[0], "1 of 3"), (window.SlideEditorSurface.Selected, window.FindResultText.Text));
        window.KeyPress(Key.Enter, RawInputModifiers.Shift, PhysicalKey.Enter, "\r");
        Assert.Equal(("b", "3 of 3"), (window.SlideNotesTextBox.SelectedText, window.FindResultText.Text));
        // Typing "udget" after "B" makes the query "Budget", which no longer matches the notes.
        foreach (var letter in "udget") window.KeyTextInput(letter.ToString());
        window.ReplaceTextBox.Text = "Final";
        // Replace All turns each "Budget" title into "Final plan", keeps the query in the find
        // box, and leaves the notes unchanged.
        window.ReplaceAllButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Budget", window.FindTextBox.Text);
        Assert.Equal("Speak about revenue first", deck.Slides[2].Notes);
        Assert.All(deck.Slides.SkipLast(1), slide => Assert.Equal("Final plan", slide.Title));
        window.Close();
    }
}
