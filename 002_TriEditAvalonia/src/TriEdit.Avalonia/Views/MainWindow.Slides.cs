using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;
using SkiaSharp;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Shows the deck full screen from the given slide until the show ends or is closed.</summary>
    private async Task StartSlideShowAsync(int firstSlide)
    {
        if (Deck is not { } deck || deck.Slides.Count == 0 || DataContext is not MainWindowViewModel viewModel) return;
        CommitSlideEdit();
        viewModel.PresentationView = "Present";
        try
        {
            await new SlideShowWindow(deck, firstSlide) { WindowState = WindowState.FullScreen }.ShowDialog(this);
        }
        finally
        {
            viewModel.PresentationView = "Normal";
        }
    }

    /// <summary>Plays the current slide's transition over the slide, coming from the slide before it.</summary>
    private void PreviewTransition()
    {
        if (Deck is not { } deck || CurrentSlide is not { } slide) return;
        SlidePreviewPlayer.IsVisible = true;
        SlidePreviewPlayer.PreviewTransition(deck, slide, deck.Slides.ElementAtOrDefault(_slideIndex - 1));
    }

    private void PreviewAnimations()
    {
        if (Deck is not { } deck || CurrentSlide is not { } slide) return;
        SlidePreviewPlayer.IsVisible = true;
        SlidePreviewPlayer.PreviewAnimations(deck, slide);
    }

    private void StopSlidePreview()
    {
        SlidePreviewPlayer.Stop();
        SlidePreviewPlayer.IsVisible = false;
    }

    /// <summary>The order after the last animation on the slide, so a new one plays last.</summary>
    private static int NextAnimationOrder(Slide slide) =>
        slide.Elements.Select(element => element.Animation?.Order ?? 0).DefaultIfEmpty().Max() + 1;

    Task IPresentationEditorBridge.ExportPdfAsync(string path) => ExportSlidesPdfAsync(path);

    /// <summary>Draws the slides one under another on one continuous PDF page, then writes the file off the UI thread.</summary>
    private async Task ExportSlidesPdfAsync(string path)
    {
        if (Deck is not { } deck) return;
        CommitSlideEdit();
        var size = SlideRenderer.SlideSize(deck);
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = Path.GetFileNameWithoutExtension(path), Creator = "TriEdit", Producer = "TriEdit" }))
        {
            // Points per drawing unit, as the workbook export prints.
            var canvas = document.BeginPage((float)size.Width * 0.75f, (float)size.Height * 0.75f * deck.Slides.Count);
            canvas.Scale(0.75f);
            foreach (var slide in deck.Slides)
            {
                var page = new SlidePrintPage(deck, slide);
                page.Measure(size);
                page.Arrange(new Rect(size));
                await DrawVisualOnPageAsync(canvas, page, new Rect(size));
                canvas.Translate(0, (float)size.Height);
            }
            document.EndPage();
            document.Close();
        }
        var bytes = stream.ToArray();
        await Task.Run(() => File.WriteAllBytes(path, bytes));
    }

    private FindScope? CreatePresentationFindScope() => Deck is null ? null : new SlideFindScope(this);

    /// <summary>Shows a new deck when the view model opens one, as the workbook does for sheets.</summary>
    private void PresentationPropertyChanged(MainWindowViewModel viewModel, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(viewModel.Presentation)
            || e.PropertyName is nameof(viewModel.IsPresentationVisible) or nameof(viewModel.ActiveDocumentKind)
            && viewModel.IsPresentationVisible && !ReferenceEquals(_shownPresentation, viewModel.Presentation))
        {
            ShowPresentation(true);
        }
    }

    private void ChangeSlideLayout(string layout, int index)
    {
        if (Deck is not { } deck || deck.Slides.ElementAtOrDefault(index) is not { } slide) return;
        ChangeDeck("Layout", () => ApplyLayout(deck, slide, layout, false), $"Layout changed to {layout}.");
    }

    private void ToggleNotes() => SlideNotesPanel.IsVisible = !SlideNotesPanel.IsVisible;

    /// <summary>The slides a slide-list command applies to: the current one.</summary>
    private IEnumerable<int> RolePickerIndices() =>
        Deck is { } deck && (uint)_slideIndex < (uint)deck.Slides.Count ? [_slideIndex] : [];

    private static MenuItem Item(string header, Func<object?, RoutedEventArgs, Task> run, bool enabled = true, bool isChecked = false)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled, ToggleType = isChecked ? MenuItemToggleType.CheckBox : MenuItemToggleType.None, IsChecked = isChecked };
        item.Click += async (sender, e) => await run(sender, e);
        return item;
    }

    /// <summary>A menu item for a command that removes or resets something, in red.</summary>
    private static MenuItem DangerItem(string header, Func<object?, RoutedEventArgs, Task> run, bool enabled = true)
    {
        var item = Item(header, run, enabled);
        item.Foreground = Brushes.Firebrick;
        return item;
    }

    /// <summary>Replaces a span of a text element's paragraphs (joined by line breaks) with plain text in the formatting of the run it starts in.</summary>
    private static void ReplaceInParagraphs(List<RichParagraph> paragraphs, int start, int length, string replacement)
    {
        foreach (var paragraph in paragraphs)
        {
            int paragraphLength = paragraph.PlainText.Length;
            if (start > paragraphLength)
            {
                start -= paragraphLength + 1;
                continue;
            }

            int position = 0, end = start + length;
            bool placed = false;
            for (int i = 0; i < paragraph.Inlines.Count; i++)
            {
                int inlineLength = paragraph.Inlines[i].PlainText.Length;
                int from = Math.Max(start, position), to = Math.Min(end, position + inlineLength);
                if (paragraph.Inlines[i] is TextRun run && (from < to || length == 0 && from == to && !placed))
                {
                    paragraph.Inlines[i] = run with { Text = run.Text[..(from - position)] + (placed ? "" : replacement) + run.Text[(to - position)..] };
                    placed = true;
                }
                position += inlineLength;
            }
            return;
        }
    }
}
