/*
 * Exercises the File tab and the app-wide jobs in the real headless window. These cover saving and
 * reopening each document kind, PDF export and print, and the save-changes prompt. They also cover
 * Help, legacy-file handling and the appearance menu. xUnit builds a new instance per test, so
 * each test gets its own temporary settings folder, which is deleted in Dispose. Files are saved
 * and opened by passing paths straight to the view model, and a private save method is reached by
 * reflection. Keyboard shortcuts are sent through the headless helpers, followed by dispatcher
 * runs or UntilAsync polling.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Models;
using UglyToad.PdfPig;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

/// <summary>The File tab's jobs and the app-wide ones, run in the real window. The pickers can't be driven
/// headless, so paths go to the methods the pickers hand them to.</summary>
public class FilesTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps recent lists, privacy answers and appearance choices
    /// from leaking between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("triedit-files").FullName;

    public FilesTests() => AppearanceSettings.Folder = _folder;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Ctrl+M only reaches the slide editor when the editor has focus; running jobs lets the new
    /// slide land before the next step.
    /// </summary>
    private static void AddSlide(MainWindow window)
    {
        window.SlideEditorSurface.Focus();
        window.KeyPressQwerty(PhysicalKey.M, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
    }

    private static int PdfPages(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.NumberOfPages;
    }

    [AvaloniaFact]
    public async Task A_typed_document_saved_as_docx_reopens_from_the_recent_list_of_a_new_window()
    {
        var (window, viewModel) = Start();
        window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.True(viewModel.IsDocumentVisible);
        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyTextInput("saved words");
        var odt = Path.Combine(_folder, "letter.odt");
        // The private static SaveToAsync is called by reflection with an .odt path; saving to it
        // fails with a status message and the document stays dirty.
        await (Task)typeof(MainWindow).GetMethod("SaveToAsync", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [viewModel, odt])!;
        Assert.StartsWith("Could not save letter.odt", viewModel.StatusText);
        Assert.True(viewModel.IsDirty);
        var path = Path.Combine(_folder, "letter.docx");
        // Saving once to a path makes it the current one, so the later Ctrl+S writes there without
        // a picker.
        await viewModel.SavePathAsync(path);
        window.KeyTextInput(" and more");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await UntilAsync(() => !viewModel.IsDirty);
        Assert.False(viewModel.IsDirty);
        window.Close();

        var (second, reopened) = Start();
        // Single requires the new window's recent list to hold exactly the one saved document.
        await reopened.OpenRecentCommand.ExecuteAsync(reopened.RecentDocuments.Single());
        Dispatcher.UIThread.RunJobs();
        // TrimEnd drops any trailing line end the editor adds on load.
        Assert.Equal("saved words and more", second.DocumentBodyEditor.Text.TrimEnd());
        Assert.Equal(path, reopened.CurrentSavePath);
        second.Close();
    }

    [AvaloniaFact]
    public async Task A_workbook_and_a_deck_saved_and_reopened_keep_their_content()
    {
        var (window, viewModel) = Start();
        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        viewModel.Workbook.Workbook.Worksheets.First().Cell("B2").Value = 42;
        var book = Path.Combine(_folder, "book.xlsx");
        await viewModel.SavePathAsync(book);

        // The workbook was just saved, so switching to a presentation needs no prompt; one added
        // slide gives the deck two slides.
        await viewModel.NewPresentationCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        AddSlide(window);
        var deck = Path.Combine(_folder, "deck.pptx");
        await viewModel.SavePathAsync(deck);

        await viewModel.OpenPathAsync(book);
        Assert.Equal(42, viewModel.Workbook.Workbook.Worksheets.First().Cell("B2").GetDouble());
        Assert.True(window.SheetGrid.IsEffectivelyVisible);
        window.SheetGrid.Focus();
        // Ctrl+N with the sheet focused starts a new spreadsheet of the same kind, with no save
        // path and an empty B2.
        window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
        await UntilAsync(() => viewModel.CurrentSavePath is null);
        Assert.Equal(DocumentKind.Spreadsheet, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.Workbook.Workbook.Worksheets.First().Cell("B2").IsEmpty());
        await viewModel.OpenPathAsync(deck);
        Assert.Equal(2, viewModel.Presentation.Slides.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Export_pdf_writes_a_page_per_document_page_and_sheet_area_and_draws_every_slide()
    {
        var (window, viewModel) = Start();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyTextInput("first page");
        // Ctrl+Enter adds a page break, which is why the export has two pages.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        window.KeyTextInput("second page");
        Dispatcher.UIThread.RunJobs();
        var document = Path.Combine(_folder, "document.pdf");
        await viewModel.ExportPdfAsync(document);
        Assert.Equal(2, PdfPages(document));
        // Clearing the dirty flag keeps the save-changes prompt from blocking OpenPathAsync.
        viewModel.IsDirty = false;
        await viewModel.OpenPathAsync(document);
        await UntilAsync(() => viewModel.DocumentPageCount == 2);
        // The reopened PDF comes back as text with no U+FFFC, so its pages are not represented as
        // embedded objects.
        Assert.DoesNotContain('\uFFFC', window.DocumentBodyEditor.Text);

        viewModel.IsDirty = false;
        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        viewModel.Workbook.Workbook.Worksheets.First().Cell("A1").Value = "first";
        // One sheet plus an added "Second" sheet, each with a filled A1, gives two pages.
        viewModel.Workbook.Workbook.Worksheets.Add("Second").Cell("A1").Value = "second";
        var workbook = Path.Combine(_folder, "workbook.pdf");
        await viewModel.ExportPdfAsync(workbook);
        Assert.Equal(2, PdfPages(workbook));

        await viewModel.NewPresentationCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        AddSlide(window);
        AddSlide(window);
        var slides = Path.Combine(_folder, "slides.pdf");
        await viewModel.ExportPdfAsync(slides);
        using (var pdf = PdfDocument.Open(slides))
        {
            var page = Assert.Single(pdf.GetPages());
            // All three slides are stacked on one page at page width, e.g. 720-point width with
            // 4:3 slides gives 3 × 720 × 3 / 4 = 1620 points of height, within 1.
            Assert.Equal(3 * page.Width * viewModel.Presentation.SlideHeight / viewModel.Presentation.SlideWidth, page.Height, tolerance: 1);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Cancel_in_the_save_changes_prompt_keeps_the_document_open()
    {
        var (window, viewModel) = Start();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.DocumentBodyEditor.TextArea.Focus();
        window.KeyTextInput("unsaved");
        Dispatcher.UIThread.RunJobs();
        Assert.True(viewModel.IsDirty);

        // The command waits on the save prompt, so it is started, the prompt is answered, and only
        // then awaited.
        var closing = viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var prompt = Assert.Single(window.OwnedWindows);
        prompt.GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Cancel")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        await closing;

        Assert.Equal(DocumentKind.Document, viewModel.ActiveDocumentKind);
        Assert.True(viewModel.IsDirty);
        Assert.Contains("unsaved", window.DocumentBodyEditor.Text);

        // Home keeps the edits: the next new file asks about them first.
        viewModel.ShowDashboardCommand.Execute(null);
        closing = viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        ClickButton(Assert.Single(window.OwnedWindows), "Cancel");
        Dispatcher.UIThread.RunJobs();
        await closing;
        Assert.True(window.DocumentBodyEditor.IsEffectivelyVisible);
        Assert.Contains("unsaved", window.DocumentBodyEditor.Text);
        viewModel.IsDirty = false;
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ctrl_N_asks_about_a_slide_title_or_a_cell_still_being_typed()
    {
        var (window, viewModel, deck) = await OpenDeckAsync();
        // F2 on the selected first element starts editing the slide title, and the typed text is
        // still being edited when Ctrl+N is pressed.
        window.SlideEditorSurface.Select(deck.Slides[0].Elements[0]);
        window.SlideEditorSurface.Focus();
        window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        window.KeyTextInput("Deck title");
        // Each press opens the save prompt as the only owned window and answers it with the given
        // button.
        void PressCtrlN(string choice)
        {
            window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control);
            Dispatcher.UIThread.RunJobs();
            ClickButton(Assert.Single(window.OwnedWindows), choice);
            Dispatcher.UIThread.RunJobs();
        }

        PressCtrlN("Cancel");
        Assert.Equal("Deck title", viewModel.Presentation.Slides[0].Title);
        // Don't Save drops the edits and replaces the deck with a new one that is not dirty.
        PressCtrlN("Don't Save");
        Assert.NotSame(deck, viewModel.Presentation);
        Assert.False(viewModel.IsDirty);

        await viewModel.NewSpreadsheetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        // Typing starts an edit in the selected cell; after Cancel the cell holds the number 77.
        window.KeyTextInput("77");
        PressCtrlN("Cancel");
        Assert.Equal(77, viewModel.Workbook.Workbook.Worksheet(1).Cell("A1").Value.GetNumber());

        // Text typed only in the header asks too; Save writes it, and the saved file opens unchanged.
        viewModel.IsDirty = false;
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.DocumentHeaderTextBox.Focus();
        window.KeyTextInput("Header words");
        PressCtrlN("Cancel");
        Assert.Equal("Header words", viewModel.DocumentHeader);
        var path = Path.Combine(_folder, "header.docx");
        await viewModel.SavePathAsync(path);
        await viewModel.OpenPathAsync(path);
        Assert.Equal("Header words", viewModel.DocumentHeader);
        Assert.False(viewModel.IsDirty);
        viewModel.IsDirty = false;
        window.Close();
    }

    [AvaloniaFact]
    public async Task Help_tab_shows_about_and_keeps_the_privacy_answer()
    {
        var (window, viewModel) = Start();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        ClickRibbon(window, "Help", "About");
        var about = Assert.Single(window.OwnedWindows);
        // Only the product name and major version are checked, so the test does not depend on the
        // full version.
        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), text => text.Text?.StartsWith("TriEdit 1.") == true);
        about.Close();
        Dispatcher.UIThread.RunJobs();

        ClickRibbon(window, "Help", "Privacy");
        Assert.Single(window.OwnedWindows).GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Decline")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Declining writes "Declined" to privacy.txt in the settings folder, and the write is
        // polled for because it happens asynchronously.
        await UntilAsync(() => File.Exists(Path.Combine(_folder, "privacy.txt")));
        Assert.Equal("Declined", File.ReadAllText(Path.Combine(_folder, "privacy.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Print_hands_the_printable_pdf_to_the_system_viewer_or_says_there_is_none()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var viewer = Path.Combine(_folder, "xdg-open");
        // The fake xdg-open copies the handed PDF and then renames the copy, so printed.pdf
        // appears only once it is complete and the poll never reads a partial file.
        File.WriteAllText(viewer, $"#!/bin/sh\n/bin/cp \"$1\" '{_folder}/copy' && /bin/mv '{_folder}/copy' '{_folder}/printed.pdf'\n");
        File.SetUnixFileMode(viewer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var (window, viewModel) = await NewDocumentAsync("to print");
        try
        {
            // PATH holds only the temporary folder, so the fake viewer is the only one found; the
            // original PATH is put back in finally.
            Environment.SetEnvironmentVariable("PATH", _folder);
            window.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
            await UntilAsync(() => File.Exists(Path.Combine(_folder, "printed.pdf")));
            Assert.Equal(1, PdfPages(Path.Combine(_folder, "printed.pdf")));
            Assert.StartsWith("The document opened", viewModel.StatusText);

            // With the viewer gone, no system viewer is found and Print reports that in the status
            // text.
            File.Delete(viewer);
            ClickRibbon(window, "File", "Print");
            await UntilAsync(() => viewModel.StatusText == "Print is not available from the system right now.");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_legacy_file_asks_to_be_saved_in_a_modern_format()
    {
        var path = Path.Combine(_folder, "old.doc");
        // A .doc file, even one holding plain text, opens in a state that requires Save As and
        // suggests the same name with a .docx extension.
        File.WriteAllText(path, "old words");
        var (window, viewModel) = Start();
        await viewModel.OpenPathAsync(path);

        Assert.True(viewModel.RequiresSaveAs);
        Assert.Equal("old.docx", viewModel.SuggestedSaveFileName);
        Assert.Contains(".docx", viewModel.SaveAsReason);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_appearance_menu_refreshes_in_place_and_its_choice_is_kept_for_the_next_start()
    {
        var (window, viewModel) = Start();
        window.AppearanceButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var menu = window.LastMenuFlyout!;
        var texts = () => ((Control)menu.Content!).GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        // Each choice redraws the menu in place and leaves it open, which is what the IsOpen and
        // checkmark assertions check.
        Choose(window, "light");
        Choose(window, "Urban");
        Choose(window, "Purple");
        Assert.True(menu.IsOpen);
        Assert.Contains("✓ light", ((Control)menu.Content!).GetLogicalDescendants().OfType<Button>().Select(chip => chip.Content as string));
        Assert.Contains("Colour: Purple", texts());
        Assert.Contains("Pattern: Urban Grid", texts());
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(InterfacePattern.UrbanGrid, window.GetVisualDescendants().OfType<PatternBackdrop>().Single(backdrop => backdrop.IsEffectivelyVisible).Pattern);
        window.Close();

        // A new view model reads the saved mode from the settings folder, which shows the choice
        // survives to the next start.
        Assert.Equal(AppearanceMode.Light, new MainWindowViewModel().AppearanceMode);
        (window, viewModel) = Start();
        window.AppearanceButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        menu = window.LastMenuFlyout!;
        ((Control)menu.Content!).GetLogicalDescendants().OfType<Slider>().Single().Value = 200;
        await UntilAsync(() => viewModel.InterfaceColorName == "Custom");
        Assert.Contains($"Colour: custom ({InterfaceColors.ToHex(InterfaceColors.FromHue(200))})", texts());
        Choose(window, "Custom colour…");
        // "blue" is not a hex colour, so OK only puts the warning in the status text.
        Assert.Single(window.OwnedWindows).GetLogicalDescendants().OfType<TextBox>().Single().Text = "blue";
        ClickButton(window.OwnedWindows.Single(), "OK");
        await UntilAsync(() => viewModel.StatusText == "That is not a colour like #2F5496.");
        window.AppearanceButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Choose(window, "Reset appearance");
        // Reset puts back the defaults: dark mode, the Teal colour and no pattern.
        Assert.Equal((AppearanceMode.Dark, "Teal", InterfacePattern.None), (viewModel.AppearanceMode, viewModel.InterfaceColorName, viewModel.InterfacePattern));
        window.Close();
    }
}
