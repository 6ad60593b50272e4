using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;
using TriEdit.Core.Services;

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
            foreach (var arrow in command.Menu == RibbonMenuKind.Split ? new[] { false, true } : [false])
            {
                viewModel.SetRibbonStatus(string.Empty);
                Click(window, viewModel, command.Tab, command.Name, arrow);
                if (viewModel.StatusText.Contains("not available here")) unhandled.Add(command.Name + (arrow ? " ▾" : ""));
            }
        }

        foreach (var ((tab, _), launcher) in CommandCatalogs.WordDialogLaunchers)
        {
            viewModel.SetRibbonStatus(string.Empty);
            Click(window, viewModel, tab, launcher);
            if (viewModel.StatusText.Contains("not available here")) unhandled.Add(launcher);
        }

        Assert.Empty(unhandled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Character_commands_format_the_selected_run_and_clear_formatting_removes_it()
    {
        var (window, viewModel) = await NewDocumentAsync("formatted words");
        window.DocumentBodyEditor.SelectAll();
        foreach (var name in new[] { "Bold", "Italic", "Underline", "Strikethrough", "Superscript", "Grow Font" })
        {
            Click(window, viewModel, "Home", name);
        }

        var format = Runs(window).Single().Format;
        Assert.True(format is { Bold: true, Italic: true, Underline: true, Strikethrough: true, Baseline: BaselinePosition.Superscript });
        Assert.NotNull(format.FontSize);

        Click(window, viewModel, "Home", "Clear Formatting");
        Assert.All(Runs(window), run => Assert.NotEqual(true, run.Format.Bold));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Paragraph_commands_number_center_and_indent_the_selected_paragraphs()
    {
        var (window, viewModel) = await NewDocumentAsync("first\nsecond");
        window.DocumentBodyEditor.SelectAll();
        Click(window, viewModel, "Home", "Numbering");
        Click(window, viewModel, "Home", "Center");
        Click(window, viewModel, "Home", "Right-to-Left");

        var paragraphs = window.ExportBody().Paragraphs;
        Assert.Equal(2, paragraphs.Count);
        Assert.All(paragraphs, p => Assert.True(p.Format is { List: ListKind.Numbered, Alignment: ParagraphAlignment.Center, RightToLeft: true }));

        Click(window, viewModel, "Home", "Numbering");
        Assert.All(window.ExportBody().Paragraphs, p => Assert.Equal(ListKind.None, p.Format.List));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Insert_pages_put_a_title_page_first_and_breaks_and_a_text_box_in_the_body()
    {
        var (window, viewModel) = await NewDocumentAsync("body text");
        Click(window, viewModel, "Insert", "Title Page");
        window.KeyTextInput("My Report");
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.End, RawInputModifiers.Control, PhysicalKey.End, null);
        window.KeyRelease(Key.End, RawInputModifiers.Control, PhysicalKey.End, null);
        Click(window, viewModel, "Insert", "Page Break");
        Click(window, viewModel, "Insert", "Text Box");

        var paragraphs = window.ExportBody().Paragraphs;
        Assert.Equal(ParagraphStyles.Title, paragraphs[0].Format.Style);
        Assert.Equal("My Report", paragraphs[0].PlainText);
        Assert.True(paragraphs[1].IsPageBreak);
        Assert.Equal("body text", paragraphs[2].PlainText);
        Assert.Equal(2, paragraphs.Count(p => p.IsPageBreak));
        Assert.Contains(paragraphs.SelectMany(p => p.Inlines), inline => inline is ShapeObject { Shape.Kind: ShapeKind.Text });
        window.Close();
    }

    [AvaloniaFact]
    public async Task Header_text_and_bold_body_survive_saving_as_docx_and_reopening()
    {
        var (window, viewModel) = await NewDocumentAsync("kept bold");
        window.DocumentBodyEditor.SelectAll();
        Click(window, viewModel, "Home", "Bold");
        Click(window, viewModel, "Insert", "Header");
        Assert.True(viewModel.IsHeaderFooterDesignerVisible);
        window.DocumentHeaderTextBox.Text = "Quarterly header";
        Dispatcher.UIThread.RunJobs();

        var path = Path.Combine(Path.GetTempPath(), $"triedit-words-{Guid.NewGuid():N}.docx");
        try
        {
            await viewModel.SavePathAsync(path);
            var reopened = WordDocumentFiles.Open(path);
            Assert.Equal("Quarterly header", reopened.Header.Text);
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
        Click(window, viewModel, "Home", "Replace");
        Assert.True(window.FindReplacePanel.IsVisible);
        window.FindTextBox.Text = "cat";
        window.ReplaceTextBox.Text = "bird";
        window.ReplaceAllButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("bird and bird and dog", window.ExportBody().Paragraphs[0].PlainText);
        window.Close();
    }

    private static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> NewDocumentAsync(string text)
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        await viewModel.NewDocumentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        window.DocumentBodyEditor.TextArea.Focus();
        foreach (var (line, index) in text.Split('\n').Select((line, index) => (line, index)))
        {
            if (index > 0) window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
            window.KeyTextInput(line);
        }

        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    private static IEnumerable<TextRun> Runs(MainWindow window) =>
        window.ExportBody().Paragraphs.SelectMany(p => p.Inlines).OfType<TextRun>();

    /// <summary>Clicks a ribbon button, launcher or split arrow of the given tab, as the user does.</summary>
    private static void Click(MainWindow window, MainWindowViewModel viewModel, string tab, string name, bool arrow = false)
    {
        viewModel.ActiveRibbonTab = tab;
        Dispatcher.UIThread.RunJobs();
        var button = window.RibbonGroupsHost.GetVisualDescendants().OfType<Button>().First(b => b.Tag switch
        {
            RibbonButtonViewModel command => command.Name == name && b.Classes.Any(c => c.EndsWith("-arrow")) == arrow,
            WordCommand launcher => launcher.Name == name && !arrow,
            _ => false
        });
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
