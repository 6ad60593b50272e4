/*
 * Runs the word processor's tools through a real headless main window and checks the results in
 * the editor text, the status text or owned windows. Proofing results are read by reflection from
 * the editor's proofing background renderer. Many steps finish asynchronously, so the tests poll
 * with UntilAsync instead of asserting at once. Tests that touch add-ins or dictation point the
 * appearance settings folder at a temporary folder. They restore it afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.Dictation;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

/// <summary>The word processor's tools driven from the running window: proofing, dictionary, add-ins, résumé, dictation.</summary>
public class DocToolsTests
{
    /// <summary>Runs with the settings folder (add-ins, speech models, dictation.json) in a fresh temporary folder.</summary>
    private static async Task WithSettingsFolderAsync(Func<string, Task> test)
    {
        // The previous folder is put back and the temporary one deleted recursively even when the
        // test throws.
        var saved = AppearanceSettings.Folder;
        var folder = Directory.CreateTempSubdirectory("triedit-").FullName;
        AppearanceSettings.Folder = folder;
        try
        {
            await test(folder);
        }
        finally
        {
            AppearanceSettings.Folder = saved;
            Directory.Delete(folder, true);
        }
    }

    [AvaloniaFact]
    public async Task Misspelt_words_are_underlined_and_their_menu_replaces_one_and_ignores_another()
    {
        var (window, viewModel) = await NewDocumentAsync("A smal garden grws.");
        // Reads the Issues property of the first background renderer whose type is named
        // ProofingRenderer, and yields an empty list when no such renderer is attached.
        IReadOnlyList<ProofingIssue> Issues() =>
            window.DocumentBodyEditor.TextArea.TextView.BackgroundRenderers.Where(r => r.GetType().Name == "ProofingRenderer")
                .Select(r => (IReadOnlyList<ProofingIssue>)r.GetType().GetProperty("Issues")!.GetValue(r)!).FirstOrDefault() ?? [];

        // Proofing runs after the text is loaded, so the test polls until the first issues appear.
        await UntilAsync(() => Issues().Count > 0);
        Assert.Equal(["smal", "grws"], Issues().Select(issue => issue.Text));

        // Offset 3 falls on the "m" of "smal" (A=0, space=1, s=2), which makes that word the one
        // under the caret.
        window.DocumentBodyEditor.CaretOffset = 3;
        var menu = window.DocumentBodyEditor.ContextMenu!;
        menu.Open(window.DocumentBodyEditor);
        // Suggestions fill the context menu asynchronously, so the test waits for the "small"
        // entry to appear.
        await UntilAsync(() => menu.Items.OfType<MenuItem>().Any(item => Equals(item.Header, "small")));
        Assert.Contains(menu.Items.OfType<MenuItem>(), item => Equals(item.Header, "Add to Dictionary"));
        menu.Items.OfType<MenuItem>().First(item => Equals(item.Header, "small")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
        // Running pending dispatcher jobs applies the replacement before the text is read.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("A small garden grws.", window.DocumentBodyEditor.Document.Text);
        // Only "grws" remains once the document is re-proofed.
        await UntilAsync(() => Issues().Count == 1);

        // Offset 17 is the "w" of "grws" in "A small garden grws.", one character longer after the
        // replacement.
        window.DocumentBodyEditor.CaretOffset = 17;
        menu.Open(window.DocumentBodyEditor);
        await UntilAsync(() => menu.Items.OfType<MenuItem>().Any(item => Equals(item.Header, "Ignore Word")));
        menu.Items.OfType<MenuItem>().First(item => Equals(item.Header, "Ignore Word")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await UntilAsync(() => Issues().Count == 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Review_dictionary_shows_the_meaning_of_the_clicked_word()
    {
        // The expected definition is that of "garden", so the click has to land inside that word
        // on the first line.
        var (window, viewModel) = await NewDocumentAsync("my garden\nis green");
        ClickText(window, 1, 6);
        ClickRibbon(window, "Review", "Dictionary");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var dictionary = window.OwnedWindows[0];

        await UntilAsync(() => dictionary.GetLogicalDescendants().OfType<TextBox>().Any(box => box.Text?.Contains("flowers, fruit or vegetables") == true));
        dictionary.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Review_spelling_lists_only_the_misspelt_word_and_changes_it()
    {
        // The lower-case "the" at the start is not a spelling error, which leaves "gardn" as the
        // only entry the Spelling dialog lists.
        var (window, viewModel) = await NewDocumentAsync("the gardn is open");
        ClickRibbon(window, "Review", "Spelling");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var proofing = window.OwnedWindows[0];
        Assert.Equal("Spelling", proofing.Title);
        var change = proofing.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, "Change"));
        await UntilAsync(() => change.IsEnabled); // the lower-case start is a grammar issue, left out here

        ClickButton(proofing, "Change");
        await UntilAsync(() => window.DocumentBodyEditor.Document.Text == "the garden is open");
        proofing.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Add_in_tiles_insert_lorem_ipsum_the_date_a_qr_code_a_word_cloud_and_a_symbol_and_clean_up_double_spaces()
    {
        // The two spaces between the words are what the Clean Up Text add-in collapses.
        var (window, viewModel) = await NewDocumentAsync("one  two");
        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Clean Up Text");
        Choose(window, "All of the above except quotes");
        Assert.Equal("one two", window.DocumentBodyEditor.Document.Text);

        // The caret is moved to the end, so the lorem ipsum is added straight after "one two" with
        // no space, as the assertion expects.
        window.DocumentBodyEditor.CaretOffset = window.DocumentBodyEditor.Document.TextLength;
        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Lorem Ipsum");
        Choose(window, "1 paragraph");
        Assert.StartsWith("one twoLorem ipsum", window.DocumentBodyEditor.Document.Text);

        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Date & Time");
        // The assertion expects the fifth date choice to read as yyyy-MM-dd, appended after the
        // lorem paragraph's closing "laborum.".
        Choose(window, MainWindow.DateTimeChoices(DateTime.Now)[4]);
        Assert.EndsWith("laborum." + DateTime.Now.ToString("yyyy-MM-dd"), window.DocumentBodyEditor.Document.Text);

        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "QR Code");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var barcode = window.OwnedWindows[0];
        barcode.GetLogicalDescendants().OfType<TextBox>().First().Text = "https://example.org";
        ClickButton(barcode, "Insert");
        await UntilAsync(() => viewModel.StatusText == "QR code inserted.");
        // The inserted QR image is represented in the editor text by U+FFFC, the object
        // replacement character.
        Assert.Contains('\uFFFC', window.DocumentBodyEditor.Document.Text);

        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Word Cloud");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        // The word cloud dialog is accepted with its defaults; success shows only in the status
        // text.
        ClickButton(window.OwnedWindows[0], "Insert");
        await UntilAsync(() => viewModel.StatusText == "Word cloud inserted.");

        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Symbols");
        Choose(window, "©");
        Assert.EndsWith("©", window.DocumentBodyEditor.Document.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Create_resume_turns_the_form_into_a_new_document()
    {
        var (window, viewModel) = await NewDocumentAsync("");
        ClickRibbon(window, "Home", "Create Resume");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var form = window.OwnedWindows[0];
        form.GetLogicalDescendants().OfType<TextBox>().First(box => box.PlaceholderText == "Full name").Text = "Jordan Lee";
        ClickButton(form, "Create resume");

        await UntilAsync(() => window.DocumentBodyEditor.Document.Text.StartsWith("Jordan Lee"));
        window.Close();
    }

    [AvaloniaFact]
    public Task Dictate_keeps_its_language_and_without_a_speech_model_says_which_model_it_needs() => WithSettingsFolderAsync(async folder =>
    {
        var (window, viewModel) = await NewDocumentAsync("");
        // With arrow: true only the drop-down of the Dictate button opens, so picking French
        // changes the setting without starting dictation.
        ClickRibbon(window, "Home", "Dictate", arrow: true);
        Choose(window, "French");
        // Choosing a language saves it at once to dictation.json, together with the model choice,
        // which stays Fast.
        Assert.Equal(("fr", "Fast"), DictationSettings.Load());
        Assert.True(File.Exists(Path.Combine(folder, "dictation.json")));

        ClickRibbon(window, "Home", "Dictate");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        var prompt = window.OwnedWindows[0];
        // With no model in the temporary folder, Dictate asks to download the fast model instead
        // of listening.
        Assert.Contains(prompt.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.Contains("download of the fast speech model") == true);

        ClickButton(prompt, "Cancel");
        Dispatcher.UIThread.RunJobs();
        // Cancelling the download prompt must not start listening.
        Assert.DoesNotContain("Listening", viewModel.StatusText);

        File.WriteAllText(Path.Combine(folder, "Speech models"), ""); // the download cannot make its folder
        ClickRibbon(window, "Home", "Dictate");
        await UntilAsync(() => window.OwnedWindows.Count == 1);
        ClickButton(window.OwnedWindows[0], "Download");
        // The failed download is reported in the status text rather than thrown.
        await UntilAsync(() => viewModel.StatusText.StartsWith("The speech model could not be downloaded"));
        window.Close();
    });

    [AvaloniaFact]
    public Task My_add_ins_insert_a_snippet_from_the_add_ins_folder() => WithSettingsFolderAsync(async folder =>
    {
        Directory.CreateDirectory(Path.Combine(folder, "Add-ins"));
        // A .txt file in the Add-ins folder appears in the Add-ins menu as an "Insert" entry named
        // after the file.
        File.WriteAllText(Path.Combine(folder, "Add-ins", "Signature.txt"), "Kind regards, Jo");
        var (window, viewModel) = await NewDocumentAsync("Thanks. ");
        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Insert “Signature”");

        // The snippet is inserted where the caret is, here after "Thanks. ".
        await UntilAsync(() => window.DocumentBodyEditor.Document.Text == "Thanks. Kind regards, Jo");
        // Choosing a snippet closes the flyout.
        Assert.False(window.LastMenuFlyout!.IsOpen);
        window.Close();
    });

    [AvaloniaFact]
    public Task My_add_ins_start_a_new_document_from_a_template() => WithSettingsFolderAsync(async folder =>
    {
        Directory.CreateDirectory(Path.Combine(folder, "Add-ins"));
        // A .docx file in the Add-ins folder becomes a "New from" entry that opens a new document
        // with that file's content.
        WordDocumentFiles.Save(RichDocument.FromPlainText("Dear customer,"), Path.Combine(folder, "Add-ins", "Letter.docx"));
        var (window, viewModel) = await NewDocumentAsync("");
        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "New from “Letter”");

        await UntilAsync(() => window.DocumentBodyEditor.Document.Text == "Dear customer,");
        window.Close();
    });

    [AvaloniaFact]
    public async Task In_the_spreadsheet_an_add_in_fills_the_selected_cell()
    {
        var (window, _) = await OpenWorkbookAsync();
        ClickRibbon(window, "Home", "Add-ins");
        Choose(window, "Lorem Ipsum");
        Choose(window, "1 paragraph");

        // In a workbook the add-in text goes into the selected cell, here A1, instead of a text
        // editor.
        Assert.StartsWith("Lorem ipsum", window.SheetGrid.Sheet!.Cell("A1").GetString());
        window.Close();
    }

    /// <summary>
    /// A plain Fact with no UI, because the proofing service is tested on its own with a personal
    /// dictionary at a throwaway path.
    /// </summary>
    [Fact]
    public async Task A_word_added_to_the_personal_dictionary_is_known_after_a_restart()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var service = EnglishProofingService.LoadBundled(path);
            Assert.False(service.IsKnownWord("Trieditt"));
            await service.AddPersonalWordAsync("Trieditt");
            // A fresh load from the same file knows the word, and it matches in lower case as
            // well.
            Assert.True(EnglishProofingService.LoadBundled(path).IsKnownWord("trieditt"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
