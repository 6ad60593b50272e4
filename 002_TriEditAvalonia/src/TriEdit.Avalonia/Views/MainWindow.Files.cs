/*
 * Handles the main window's file commands: opening through a picker or a given path, saving to the
 * current path or a chosen one, the About box, and the install-report consent prompt. A picker
 * result is used only when it maps to a local path. Opening first asks about unsaved changes. Both
 * opening and saving turn the listed I/O and format exceptions into a ribbon status message, and
 * other exceptions still propagate. The consent answer is stored as the enum name in privacy.txt
 * in the appearance settings folder.
 */
using Avalonia.Platform.Storage;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Asks for a file and opens it in the editor for its kind.</summary>
    private async Task OpenFileAsync()
    {
        // Turns extensions into glob patterns: ".pdf" becomes "*.pdf".
        static FilePickerFileType Filter(string name, IEnumerable<string> extensions) =>
            new(name) { Patterns = extensions.Select(extension => "*" + extension).ToList() };
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open",
            AllowMultiple = false,
            FileTypeFilter =
            [
                Filter("Documents", TemplateExtensions), Filter("PDF files", [".pdf"]),
                Filter("Workbooks", Core.Spreadsheets.WorkbookFiles.OpenExtensions),
                Filter("Presentations", Core.Presentations.PresentationFiles.OpenExtensions), FilePickerFileTypes.All
            ]
        });
        // A cancelled picker returns no files, and a file without a local path is ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await OpenPathWithFormattingAsync(path);
        }
    }

    /// <summary>Opens a path, after the unsaved-changes question, reporting a file that cannot be read.</summary>
    private async Task OpenPathWithFormattingAsync(string path)
    {
        // Nothing opens when the DataContext is not the view model or when the user declines to
        // discard changes.
        if (DataContext is not MainWindowViewModel viewModel || !await ConfirmDiscardChangesAsync()) return;
        try
        {
            await viewModel.OpenPathAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
        {
            // Only the message shows in the status line; the document already open stays as it
            // was.
            viewModel.SetRibbonStatus($"Could not open {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    /// <summary>Saves where the document already is, or asks where when it has no such place.</summary>
    private async Task SaveDocumentAsync(MainWindowViewModel viewModel)
    {
        // RequiresSaveAs forces the picker even when a current path exists.
        if (viewModel.RequiresSaveAs || viewModel.CurrentSavePath is not { } path)
        {
            await SaveDocumentAsAsync(viewModel);
            return;
        }
        await SaveToAsync(viewModel, path);
    }

    private async Task SaveDocumentAsAsync(MainWindowViewModel viewModel)
    {
        var destination = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = viewModel.SaveAsReason ?? "Save As",
            SuggestedFileName = viewModel.SuggestedSaveFileName,
            DefaultExtension = viewModel.SuggestedSaveExtension
        });
        // A cancelled save picker returns null, and then nothing is saved.
        if (destination?.TryGetLocalPath() is { } path)
        {
            await SaveToAsync(viewModel, path);
        }
    }

    private static async Task SaveToAsync(MainWindowViewModel viewModel, string path)
    {
        try
        {
            await viewModel.SavePathAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            viewModel.SetRibbonStatus($"Could not save {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    /// <summary>
    /// The version is cut to three parts, such as "1.2.3", and falls back to "1.0.0" when the
    /// assembly has none.
    /// </summary>
    private static string Version => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Help and About: what TriEdit is, and its version.</summary>
    private Task ShowAboutAsync() => PromptWindow.ChooseAsync(this, "About TriEdit",
        $"TriEdit {Version}\n\nA word processor (documents and PDF import), a spreadsheet and a presentation editor " +
        "behind one window: start from the dashboard, and find every command on the ribbon's tabs.", "OK");

    private static string? PrivacyFile => string.IsNullOrWhiteSpace(AppearanceSettings.Folder) ? null : Path.Combine(AppearanceSettings.Folder, "privacy.txt");

    /// <summary>The install-report consent, kept in the settings folder; closing the window keeps the earlier answer.</summary>
    private async Task AskPrivacyAsync()
    {
        var file = PrivacyFile;
        // A missing file, or text that does not parse as a choice, counts as NotAsked, which the
        // call below treats as the first run.
        var current = file is not null && File.Exists(file) && Enum.TryParse<InstallReportChoice>(File.ReadAllText(file), out var saved) ? saved : InstallReportChoice.NotAsked;
        var report = new Core.Services.InstallReport(Version, System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(), System.Globalization.CultureInfo.CurrentUICulture.Name);
        var choice = await PrivacyWindow.AskAsync(this, report, current, sent: false, firstRun: current == InstallReportChoice.NotAsked);
        // A NotAsked answer, which closing the window gives, writes nothing, so the earlier saved
        // choice stays; without a settings folder nothing is stored.
        if (choice == InstallReportChoice.NotAsked || file is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, choice.ToString());
    }
}
