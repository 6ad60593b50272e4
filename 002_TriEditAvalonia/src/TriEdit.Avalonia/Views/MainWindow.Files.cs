using Avalonia;
using Avalonia.Platform.Storage;
using SkiaSharp;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Asks for a file and opens it in the editor for its kind.</summary>
    private async Task OpenFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open", AllowMultiple = false });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await OpenPathWithFormattingAsync(path);
        }
    }

    /// <summary>Opens a path, after the unsaved-changes question, reporting a file that cannot be read.</summary>
    private async Task OpenPathWithFormattingAsync(string path)
    {
        if (DataContext is not MainWindowViewModel viewModel || !await ConfirmDiscardChangesAsync()) return;
        try
        {
            await viewModel.OpenPathAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
        {
            viewModel.SetRibbonStatus($"Could not open {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    /// <summary>Saves where the document already is, or asks where when it has no such place.</summary>
    private async Task SaveDocumentAsync(MainWindowViewModel viewModel)
    {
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
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            viewModel.SetRibbonStatus($"Could not save {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    Task IPresentationEditorBridge.ExportPdfAsync(string path) => ExportSlidesPdfAsync(path);

    /// <summary>Writes one PDF page per slide, at the slide's size, through <see cref="SlidePrintPage"/>.</summary>
    private async Task ExportSlidesPdfAsync(string path)
    {
        if (Deck is not { } deck) return;
        ((IPresentationEditorBridge)this).CommitPendingEdit();
        var size = new Size(Presentations.SlideRenderer.Px(deck.SlideWidth), Presentations.SlideRenderer.Px(deck.SlideHeight));
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = Path.GetFileNameWithoutExtension(path), Creator = "TriEdit", Producer = "TriEdit" }))
        {
            foreach (var slide in deck.Slides)
            {
                var canvas = document.BeginPage((float)deck.SlideWidth, (float)deck.SlideHeight);
                canvas.Scale(0.75f);
                var page = new SlidePrintPage(deck, slide);
                page.Measure(size);
                page.Arrange(new Rect(size));
                await DrawVisualOnPageAsync(canvas, page, new Rect(size));
                document.EndPage();
            }

            document.Close();
        }

        await File.WriteAllBytesAsync(path, stream.ToArray());
    }
}
