/*
 * Nested helper types support the main window's slide, document and sheet editors. The two find
 * scopes present their content to a shared find-and-replace interface as numbered text items.
 * Select and Replace map a match back onto the window's editors, and RunBulk groups many
 * replacements into one change. The slide scope stores its last match in the window so
 * CurrentPosition can resume from it. The other types forward object callbacks to the window,
 * compute page layout, paint match highlights or draw a slide for printing.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ClosedXML.Excel;
using System.Collections.ObjectModel;
using System.Text.Json;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Holds the undo and redo work as closures, so undoing a sheet step only needs to run the
    /// stored action.
    /// </summary>
    private sealed record SheetUndoStep(string Label, Action Undo, Action Redo);
    private sealed record SheetClipboard(string SheetName, CellBlock Block, string? Text, bool Cut);
    /// <summary>
    /// Lets document objects call back into the window; each property reads window state on every
    /// access rather than caching it.
    /// </summary>
    private sealed class ObjectHost : IDocumentObjectHost
    {
        private readonly MainWindow _window;
        public ObjectHost(MainWindow window) => _window = window;
        /// <summary>
        /// An editor with no explicit Width reports NaN, so the body width falls back to 520.
        /// </summary>
        public double BodyWidth => double.IsNaN(_window.DocumentBodyEditor.Width) ? 520 : _window.DocumentBodyEditor.Width;
        /// <summary>
        /// The page geometry has zero width until one has been applied, so 860 stands in for the
        /// body height until then.
        /// </summary>
        public double BodyHeight => _window._appliedPageGeometry.Width > 0 ? _window._appliedPageGeometry.BodyHeight : 860;
        /// <summary>
        /// Outside the main view model this returns a new empty list on each call.
        /// </summary>
        public IReadOnlyList<CitationSource> Sources => _window.DataContext is MainWindowViewModel view ? view.Sources : new ObservableCollection<CitationSource>();
        public IReadOnlyList<ContentsEntry> Contents => _window.BuildContentsEntries();
        public int FootnoteNumber(FootnoteObject footnote) => _window._richText.FootnoteNumber(footnote);
        public void SelectObject(DocumentObject documentObject) => _window.SelectDocumentObject(documentObject);
        public void ReplaceObject(DocumentObject current, DocumentObject replacement) => _window.ReplaceDocumentObject(current, replacement);
        public void DeleteObject(DocumentObject documentObject) => _window.DeleteDocumentObject(documentObject);
        /// <summary>
        /// The edit is started without awaiting, so EditObject returns before the edit finishes.
        /// </summary>
        public void EditObject(DocumentObject documentObject) => _ = _window.EditDocumentObjectAsync(documentObject);
        public void NavigateTo(int offset) => _window.NavigateToOffset(offset);
        public void LeaveObject(DocumentObject documentObject)
        {
            // FindObjectOffset gives a negative offset when the object is not found, and then the
            // caret is not moved, but focus still returns to the text area.
            var offset = _window.FindObjectOffset(documentObject);
            if (offset >= 0) _window.NavigateToOffset(offset + 1);
            _window.DocumentBodyEditor.TextArea.Focus();
        }
    }
    /// <summary>
    /// The items are gathered once, in the constructor, and item indices refer to that list.
    /// </summary>
    private sealed class SlideFindScope : FindScope
    {
        private readonly MainWindow _window;
        private readonly List<(int Slide, SlideTextElement? Element)> _items = [];
        private bool _bulk;

        public SlideFindScope(MainWindow window)
        {
            _window = window;
            window.CommitSlideEdit();
            var deck = window.Deck;
            for (var slideIndex = 0; slideIndex < deck.Slides.Count; slideIndex++)
            {
                foreach (var element in deck.Slides[slideIndex].Elements.OfType<SlideTextElement>())
                    _items.Add((slideIndex, element));
                // Each slide adds its text boxes in element order, then one null entry for its
                // notes; slide 0 with boxes a and b plus an empty slide 1 gives (0,a), (0,b),
                // (0,null), (1,null).
                _items.Add((slideIndex, null));
            }
        }

        public override int ItemCount => _items.Count;
        public override string ItemName => "text boxes";
        public override string GetText(int item)
        {
            var entry = _items[item];
            return entry.Element?.PlainText ?? _window.Deck.Slides[entry.Slide].Notes;
        }

        public override (int Item, int Start, int Length) CurrentPosition
        {
            get
            {
                var selected = _window._slideEditing ?? _window.SlideEditorSurface.Selected as SlideTextElement;
                // The current item is the text element being edited, else the selected one, else
                // the notes of the current slide if the last match was there.
                var item = selected is null ? -1 : _items.FindIndex(entry => ReferenceEquals(entry.Element, selected));
                // With no slide element selected, a last match in this slide's notes is where the search stands.
                var notes = _items.IndexOf((_window._slideIndex, null));
                if (item < 0 && _window._lastSlideFindMatch?.Item == notes) item = notes;
                // If nothing else applies, the search starts at the current slide's first item,
                // and Math.Max turns a failed FindIndex of -1 into item 0.
                if (item < 0) item = Math.Max(0, _items.FindIndex(entry => entry.Slide == _window._slideIndex));
                // The stored match offsets are reused only when that match is in the chosen item;
                // otherwise the search starts at offset 0.
                return _window._lastSlideFindMatch is { } last && last.Item == item
                    ? (item, last.Start, last.End)
                    : (item, 0, 0);
            }
        }

        public override void Select(FindMatch match)
        {
            var entry = _items[match.Item];
            _window._lastSlideFindMatch = match;
            if (entry.Slide != _window._slideIndex) _window.GoToSlide(entry.Slide);
            // A notes match clears the surface selection, shows the notes panel and selects the
            // range in the notes box.
            if (entry.Element is null)
            {
                _window.SlideEditorSurface.Select(null);
                _window.SlideNotesPanel.IsVisible = true;
                _window.SlideNotesTextBox.SelectionStart = match.Start;
                _window.SlideNotesTextBox.SelectionEnd = match.End;
            }
            else
            {
                _window.SlideEditorSurface.Select(entry.Element);
                _window.SlideEditorSurface.InvalidateVisual();
            }
        }

        public override void Replace(FindMatch match, string replacement)
        {
            var (slide, element) = _items[match.Item];
            var deck = _window.Deck;
            void Replace()
            {
                if (element is null)
                {
                    var notes = deck.Slides[slide].Notes;
                    // The notes are changed only when the match still ends within them; otherwise
                    // nothing happens.
                    if (match.End <= notes.Length) deck.Slides[slide].Notes = notes[..match.Start] + replacement + notes[match.End..];
                }
                else
                {
                    ReplaceInParagraphs(element.Paragraphs, match.Start, match.Length, replacement);
                }
            }
            // Inside RunBulk the edit runs directly, because the whole batch is already one deck
            // change; a single replace becomes its own "Replace" change.
            if (_bulk) Replace();
            else _window.ChangeDeck("Replace", Replace, "Replaced.");
            // The stored match now covers the new text, so a match at 5 of length 3 replaced by
            // "abcd" becomes (item, 5, 4) and the next search continues after it.
            _window._lastSlideFindMatch = new FindMatch(match.Item, match.Start, replacement.Length);
        }

        public override void RunBulk(Action action) => _window.ChangeDeck("Replace All", () =>
        {
            // The flag holds only while the batch runs, and finally clears it even if a
            // replacement throws.
            _bulk = true;
            try { action(); }
            finally { _bulk = false; }
        }, "Replaced.", true);
    }
    private readonly record struct DocumentPageGeometry(double Width, double Height, Thickness Margins)
    {
        /// <summary>
        /// Stride is the distance from one page's top to the next page's top.
        /// </summary>
        public double Stride => Height + DocumentPageGap;
        public double BodyTop => Margins.Top + DocumentHeaderHeight + DocumentBodyTopPadding;
        /// <summary>
        /// The body keeps at least 80 units of height and 120 of width, however large the margins
        /// are.
        /// </summary>
        public double BodyHeight => Math.Max(80, Height - BodyTop - DocumentBodyBottomPadding - DocumentFooterHeight - Margins.Bottom);
        public double BodyBottom => BodyTop + BodyHeight;
        public double BodyLeft => Margins.Left;
        public double BodyWidth => Math.Max(120, Width - Margins.Left - Margins.Right);
    }
    private sealed class DocumentFindScope : FindScope
    {
        private readonly MainWindow _window;
        public DocumentFindScope(MainWindow window) => _window = window;
        private AvaloniaEdit.Document.TextDocument Document => _window.DocumentBodyEditor.Document;
        /// <summary>
        /// The whole document is a single item, number 0.
        /// </summary>
        public override int ItemCount => 1;
        public override string GetText(int item) => Document.Text;
        public override (int Item, int Start, int Length) CurrentPosition
        {
            get
            {
                var editor = _window.DocumentBodyEditor;
                // The third value is the selection end, start plus length.
                return (0, editor.SelectionStart, editor.SelectionStart + editor.SelectionLength);
            }
        }
        public override void Select(FindMatch match)
        {
            var editor = _window.DocumentBodyEditor;
            var document = Document;
            // The match is clamped to the current text, so with length 10 a match at 12 of length
            // 3 becomes start 10 and length 0.
            var start = Math.Clamp(match.Start, 0, document.TextLength);
            var length = Math.Clamp(match.Length, 0, document.TextLength - start);
            editor.Select(start, length);
            editor.TextArea.Caret.Offset = start + length;
            _window.RememberEditor(editor);
            // Background priority runs the scroll after pending layout work, so visual positions
            // are current.
            Dispatcher.UIThread.Post(_window.EnsureMatchVisible, DispatcherPriority.Background);
        }
        public override void Replace(FindMatch match, string replacement) => Document.Replace(match.Start, match.Length, replacement);
        public override void RunBulk(Action action)
        {
            // RunUpdate wraps all replacements in one document update, so they undo as one step.
            using (Document.RunUpdate()) action();
        }
    }
    private sealed class FindHighlightRenderer : AvaloniaEdit.Rendering.IBackgroundRenderer
    {
        /// <summary>
        /// An alpha of 128 makes the highlight about half transparent over the text.
        /// </summary>
        private static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(128, 255, 213, 79));
        public IReadOnlyList<FindMatch> Matches { get; set; } = Array.Empty<FindMatch>();
        public AvaloniaEdit.Rendering.KnownLayer Layer => AvaloniaEdit.Rendering.KnownLayer.Selection;
        public void Draw(AvaloniaEdit.Rendering.TextView textView, DrawingContext drawingContext)
        {
            if (Matches.Count == 0 || !textView.VisualLinesValid || textView.VisualLines.Count == 0) return;
            var first = textView.VisualLines[0].FirstDocumentLine.Offset;
            var last = textView.VisualLines[^1].LastDocumentLine.EndOffset;
            var documentLength = textView.Document.TextLength;
            foreach (var match in Matches)
            {
                // Matches are checked against the visible offset range; the break assumes Matches
                // is ordered by start.
                if (match.End < first) continue;
                if (match.Start > last) break;
                // Matches past the current document end are skipped, because their segment cannot
                // be measured.
                if (match.End > documentLength) continue;
                foreach (var rectangle in AvaloniaEdit.Rendering.BackgroundGeometryBuilder.GetRectsForSegment(
                    textView, new AvaloniaEdit.Document.SimpleSegment(match.Start, match.Length)))
                    drawingContext.FillRectangle(Fill, rectangle);
            }
        }
    }

    private sealed record FormatPainter(CharacterFormat Characters, ParagraphFormat Paragraph, bool Sticky);

    /// <summary>
    /// Control that draws one slide of the given presentation by passing both to SlideRenderer.
    /// </summary>
    private sealed class SlidePrintPage(PresentationDocument presentation, Slide slide) : Control
    {
        public override void Render(DrawingContext context) => SlideRenderer.Draw(context, presentation, slide);
    }
}
