/*
 * Lays out a paginated document editor on top of an AvaloniaEdit text view, draws the page visuals
 * around it and keeps caret movement out of the gaps between pages. Rendered visual lines are
 * measured into text rows and spacer rows. Each spacer's rendered height minus its requested
 * height becomes a bias, which CreatePageSpacers subtracts from the next round of spacing
 * requests. RebuildDocumentPageChrome stacks sheets, header/footer copies, gap strips and borders
 * at multiples of the page stride across three canvases. The key handlers step the caret past
 * spacer rows and keep the scroll viewer following it. Page breaks are marker text lines that are
 * inserted and removed as ordinary document edits.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Utils;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Models;
using SkiaSharp;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Splits every rendered row into either a spacer row or a text row. A spacer row is one whose
    /// start column matches a DocumentPageSpaceElement. Spacer rows are left out of the result and
    /// only feed the bias outputs. Text rows become MeasuredDocumentLine entries holding document
    /// offsets. For example, a spacer requested at 300 that renders 304 tall records a bias of 4.
    /// </summary>
    private static List<MeasuredDocumentLine> MeasureRenderedDocumentLines(
        TextView textView,
        out double spacerBias,
        out Dictionary<int, double> spacerBiases)
    {
        // Capacity is a guess (visual lines + generated spacers); the backing
        // array doubles exactly once at worst instead of doubling repeatedly
        // across thousands of rendered lines.
        var result = new List<MeasuredDocumentLine>(textView.VisualLines.Count + 16);
        // A row shorter than the default line height is reported at the default height, so an
        // empty or tiny row never measures as zero.
        double fallbackLineHeight = textView.DefaultLineHeight;
        double spacerExtraHeight = 0;
        int spacerCount = 0;
        spacerBiases = new Dictionary<int, double>();
        foreach (VisualLine visualLine in textView.VisualLines)
        {
            // Stays null for the common visual line that has no spacer; FindSpaceAtColumn accepts
            // null.
            List<DocumentPageSpaceElement> spaces = null;
            bool hasPageBreakMarker = false;
            foreach (VisualLineElement element in visualLine.Elements)
            {
                if (element is DocumentPageSpaceElement spaceElement)
                    (spaces ??= new List<DocumentPageSpaceElement>()).Add(spaceElement);
                // The marker flag belongs to the whole visual line, so every text row it wraps
                // into carries it.
                hasPageBreakMarker |= element is DocumentPageBreakMarkerElement;
            }

            // The running sum of row lengths gives each row's starting visual column, which is the
            // value spacers are matched against.
            int visualColumn = 0;
            foreach (TextLine textLine in visualLine.TextLines)
            {
                // Page spacer lines are emitted with their requested height;
                // this line's actual height is the measured spacer height.
                // The bias is the difference between the two.
                double measured = Math.Max(textLine.Height, fallbackLineHeight);
                DocumentPageSpaceElement space = FindSpaceAtColumn(spaces, visualColumn);
                if (space is not null)
                {
                    // Uses the raw row height rather than the floored `measured`, so the bias
                    // reflects exactly what was rendered.
                    double bias = textLine.Height - space.RequestedHeight;
                    // Per spacer offset: every visible spacer is measured
                    // fresh, so its own bias is exact.
                    spacerBiases[visualLine.StartOffset + space.RelativeTextOffset] = bias;
                    spacerExtraHeight += bias;
                    spacerCount++;
                }
                else
                {
                    // Clamping to VisualLength keeps the end column inside the line's own text
                    // before it is converted to a document offset.
                    int end = Math.Min(visualColumn + textLine.Length, visualLine.VisualLength);
                    int start = visualLine.StartOffset + visualLine.GetRelativeOffset(visualColumn);
                    int lineEnd = visualLine.StartOffset + visualLine.GetRelativeOffset(end);
                    // Math.Max keeps the row's end offset from ever falling before its start.
                    result.Add(new MeasuredDocumentLine(
                        start,
                        Math.Max(start, lineEnd),
                        measured,
                        visualLine.FirstDocumentLine.LineNumber,
                        hasPageBreakMarker));
                }

                visualColumn += textLine.Length;
            }
        }

        // Spacers of the same shape share one height, so the mean is that height.
        spacerBias = spacerCount == 0 ? double.NaN : spacerExtraHeight / spacerCount;
        return result;
    }

    /// <summary>
    /// Returns the first spacer whose SpaceColumn equals the column, or null when the list is null
    /// or nothing matches.
    /// </summary>
    private static DocumentPageSpaceElement FindSpaceAtColumn(List<DocumentPageSpaceElement> spaces, int column)
    {
        if (spaces is null)
            return null;
        foreach (DocumentPageSpaceElement space in spaces)
        {
            if (space.SpaceColumn == column)
                return space;
        }

        return null;
    }

    /// <summary>
    /// Turns each requested page spacing into a spacer anchored where the text view can emit an
    /// element. A spacing at a line start anchors at the end of the previous line. A spacing past a
    /// line's end anchors at that end. A spacing just after mid-line whitespace consumes that one
    /// character. Any other mid-line spacing anchors in place. Heights are reduced by the measured
    /// bias: spacing 300 with bias 4 requests 296.
    /// </summary>
    private static List<DocumentPageSpacer> CreatePageSpacers(
        TextDocument document,
        IReadOnlyList<DocumentPageSpacing> spacings,
        double bias,
        IReadOnlyDictionary<int, double> spacerBiases = null)
    {
        var result = new List<DocumentPageSpacer>(spacings.Count);
        foreach (DocumentPageSpacing spacing in spacings)
        {
            // Clamping keeps GetLineByOffset and GetCharAt inside the document for out-of-range
            // offsets.
            int offset = Math.Clamp(spacing.Offset, 0, document.TextLength);
            DocumentLine line = document.GetLineByOffset(offset);
            DocumentPageSpacer spacer;

            if (offset <= line.Offset && line.PreviousLine is { } previous)
                spacer = new DocumentPageSpacer(previous.EndOffset, 0, 0);
            else if (offset >= line.EndOffset)
                spacer = new DocumentPageSpacer(line.EndOffset, 0, 0);
            else if (offset - 1 > line.Offset && document.GetCharAt(offset - 1) is '\t' or ' ')
                spacer = new DocumentPageSpacer(offset - 1, 1, 0);
            else if (offset > line.Offset)
                spacer = new DocumentPageSpacer(offset, 0, 0);
            else
                continue;

            // Spacers keep their own measured bias when one is known.
            double spacerBias = spacerBiases is not null
                && spacerBiases.TryGetValue(spacer.ElementOffset, out double own) ? own : bias;
            // Copies the record with a new height, floored at 1 so a bias larger than the spacing
            // still yields a positive height.
            result.Add(spacer with
            {
                RequestedHeight = Math.Max(1, spacing.Height - spacerBias)
            });
        }

        return result;
    }

    /// <summary>
    /// Compares two spacer lists pairwise and in order. Offsets and consumed lengths must match
    /// exactly, while heights may differ by up to SpacerHeightTolerance and still count as equal.
    /// </summary>
    private static bool HasSameSpacers(
        IReadOnlyList<DocumentPageSpacer> left,
        IReadOnlyList<DocumentPageSpacer> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int index = 0; index < left.Count; index++)
        {
            if (left[index].ElementOffset != right[index].ElementOffset ||
                left[index].ConsumedLength != right[index].ConsumedLength ||
                Math.Abs(left[index].RequestedHeight - right[index].RequestedHeight) > SpacerHeightTolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reports the caret's page to the view model as a one-based number together with that page's
    /// text. The page index is capped at the last page. The page bounds are clamped, and the end is
    /// clamped at or after the start, so GetText never receives a negative length.
    /// </summary>
    private void UpdateCurrentDocumentPage()
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            viewModel.ActiveDocumentKind != DocumentKind.Document)
            return;

        TextDocument document = DocumentBodyEditor.Document;
        int caret = Math.Clamp(DocumentBodyEditor.CaretOffset, 0, document.TextLength);
        int pageIndex = Math.Min(_documentPageLayout.PageIndexAt(caret), _documentPageLayout.Pages.Count - 1);
        DocumentPage page = _documentPageLayout.Pages[pageIndex];
        int start = Math.Clamp(page.Start, 0, document.TextLength);
        int end = Math.Clamp(page.End, start, document.TextLength);
        viewModel.UpdateCurrentPage(pageIndex + 1, document.GetText(start, end - start));
    }

    // ---- Page chrome: shadow sheets, header/footer copies, borders, watermark ----

    private void RebuildDocumentPageChrome(int pageCount)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;
        // Records the page count and clears the dirty flag before rebuilding, so the caller's
        // state reflects this rebuild.
        _renderedPageCount = pageCount;
        _pageChromeDirty = false;

        // The page-chrome cache key covers the inputs that change the visuals below.
        _chromeKey = BuildChromeKey(viewModel);

        // Page n sits at n × Stride on every canvas, which keeps sheets, copies and borders
        // aligned.
        DocumentPageGeometry geometry = _appliedPageGeometry;
        // All three canvases are rebuilt from scratch on each call; nothing from the previous page
        // count survives.
        DocumentPageSheetCanvas.Children.Clear();
        DocumentPageChromeCanvas.Children.Clear();
        DocumentPageOutlineCanvas.Children.Clear();

        IBrush editorBackground = viewModel.CanvasBackgroundBrush;
        IBrush paperBrush = PageBrush(viewModel);
        // The spacer mask paints with the same paper brush as the sheets.
        _pageSpaceMask.PageBrush = paperBrush;
        var pageShadow = BoxShadows.Parse("0 1 4 0 #2A000000");
        for (int page = 0; page < pageCount; page++)
        {
            double top = page * geometry.Stride;
            DocumentPageSheetCanvas.Children.Add(new Border
            {
                Width = geometry.Width,
                Height = geometry.Height,
                Background = paperBrush,
                BoxShadow = pageShadow
            });
            // Children[^1] is the sheet just added, so its position is set right after it is
            // inserted.
            Canvas.SetLeft(DocumentPageSheetCanvas.Children[^1], 0);
            Canvas.SetTop(DocumentPageSheetCanvas.Children[^1], top);

            // Page 0 gets no copies. Each later page gets a header copy at its top and a footer
            // copy at top + BodyBottom.
            if (page > 0)
            {
                DocumentPageChromeCanvas.Children.Add(CreateHeaderFooterCopy(geometry, viewModel, true, page, pageCount));
                Canvas.SetLeft(DocumentPageChromeCanvas.Children[^1], 0);
                Canvas.SetTop(DocumentPageChromeCanvas.Children[^1], top);
                DocumentPageChromeCanvas.Children.Add(CreateHeaderFooterCopy(geometry, viewModel, false, page, pageCount));
                Canvas.SetLeft(DocumentPageChromeCanvas.Children[^1], 0);
                Canvas.SetTop(DocumentPageChromeCanvas.Children[^1], top + geometry.BodyBottom);
            }

            // Every page except the last gets a strip in the editor background, DocumentPageGap
            // tall, directly under the sheet.
            if (page < pageCount - 1)
            {
                DocumentPageChromeCanvas.Children.Add(new Border
                {
                    Width = geometry.Width,
                    Height = DocumentPageGap,
                    Background = editorBackground
                });
                Canvas.SetLeft(DocumentPageChromeCanvas.Children[^1], 0);
                Canvas.SetTop(DocumentPageChromeCanvas.Children[^1], top + geometry.Height);
            }

            if (viewModel.IsPageBorderVisible && viewModel.PageBorderWeight > 0)
            {
                double weight = viewModel.PageBorderWeight;
                // A stroke is centered on the shape's edge, so the rectangle is shrunk by the
                // weight and shifted by half of it. With weight 2 it is drawn 2 px smaller at
                // offset 1, and the stroke then covers the sheet exactly.
                var rect = new Rectangle
                {
                    Width = Math.Max(0, geometry.Width - weight),
                    Height = Math.Max(0, geometry.Height - weight),
                    Stroke = viewModel.EditorPageStrokeBrush,
                    StrokeThickness = weight
                };
                // The style comparison ignores case; any value other than Dashed or Dotted draws a
                // solid line.
                if (string.Equals(viewModel.PageBorderStyle, "Dashed", StringComparison.OrdinalIgnoreCase))
                    rect.StrokeDashArray = [4, 3];
                else if (string.Equals(viewModel.PageBorderStyle, "Dotted", StringComparison.OrdinalIgnoreCase))
                    rect.StrokeDashArray = [1, 2];
                DocumentPageOutlineCanvas.Children.Add(rect);
                Canvas.SetLeft(DocumentPageOutlineCanvas.Children[^1], weight / 2);
                Canvas.SetTop(DocumentPageOutlineCanvas.Children[^1], top + weight / 2);
            }
        }

        // Footnote areas, watermarks and ink are added after the loop, once per rebuild, for the
        // same page count.
        AddFootnoteAreas(geometry, pageCount);
        AddWatermarks(DocumentPageOutlineCanvas, geometry, viewModel.Watermark, pageCount);
        RenderInk(geometry, pageCount);
        // Re-stamp field copies: new header/footer elements may have been
        // inserted so pooled content is stale.
        UpdateHeaderFooterFieldDisplay();

        // Forces the editor's text layer to re-render once the chrome has been rebuilt.
        DocumentBodyEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Text);
    }

    /// <summary>
    /// Sets the position before adding the control, so it is placed correctly from its first
    /// layout.
    /// </summary>
    private static void AddToCanvas(Canvas canvas, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        canvas.Children.Add(control);
    }

    // ---- Caret visibility ----

    private void EnsureDocumentCaretVisible()
    {
        // Entry point that starts the retry counter at zero.
        EnsureDocumentCaretVisible(0);
    }

    /// <summary>
    /// Scrolls so the caret stays at least 24 px inside the viewport. While visual lines are
    /// invalid it re-posts itself at Background priority, at most six more times. For example, with
    /// offset 1000, viewport 600 and caret bottom 1590, 1614 exceeds 1600, so the target becomes
    /// 1014.
    /// </summary>
    private void EnsureDocumentCaretVisible(int attempt)
    {
        if (!DocumentBodyEditor.TextArea.IsKeyboardFocusWithin ||
            DocumentScrollViewer.Content is not Visual content)
            return;
        TextView textView = DocumentBodyEditor.TextArea.TextView;
        if (!textView.VisualLinesValid)
        {
            if (attempt < 6)
                Dispatcher.UIThread.Post(() => EnsureDocumentCaretVisible(attempt + 1),
                    DispatcherPriority.Background);
            return;
        }

        var caret = DocumentBodyEditor.TextArea.Caret.CalculateCaretRectangle();
        // A default rectangle means no caret geometry is available yet.
        if (caret == default)
            return;
        Point? top = textView.TranslatePoint(caret.TopLeft, content);
        Point? bottom = textView.TranslatePoint(caret.BottomLeft, content);
        if (top is null || bottom is null)
            return;

        Vector offset = DocumentScrollViewer.Offset;
        double viewportHeight = DocumentScrollViewer.Viewport.Height;
        if (viewportHeight <= 0)
            return;
        double verticalMargin = 24;
        double targetY = offset.Y;
        if (top.Value.Y - verticalMargin < targetY)
            targetY = Math.Max(0, top.Value.Y - verticalMargin);
        else if (bottom.Value.Y + verticalMargin > targetY + viewportHeight)
            targetY = bottom.Value.Y + verticalMargin - viewportHeight;
        // Moves of half a pixel or less are ignored, to avoid rewriting the offset on rounding
        // noise.
        if (Math.Abs(targetY - offset.Y) > 0.5)
        {
            DocumentScrollViewer.Offset = new Vector(offset.X, targetY);
            _lastDocumentScrollOffset = DocumentScrollViewer.Offset;
        }
    }

    /// <summary>
    /// Keys that must respect page gaps: consecutive display rows may belong
    /// to different pages, so Ctrl+Home/End, Up/Down, PageUp/PageDown and
    /// page-break deletion are handled here.</summary>
    private void DocumentEditor_PageKeyDown(object sender, KeyEventArgs e)
    {
        // Leave each overlay object's own key handling (and its undo unit) intact.
        if (e.Source is Visual source && IsInsideDocumentObject(source))
            return;

        // Shift only means "extend the selection"; it is stripped before the modifiers are
        // compared.
        bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        KeyModifiers modifiers = e.KeyModifiers & ~KeyModifiers.Shift;
        if (modifiers == KeyModifiers.Control && (e.Key == Key.Home || e.Key == Key.End))
        {
            MoveCaretToDocumentEdge(e.Key == Key.End, extend);
            e.Handled = true;
            return;
        }

        // Any other modifier combination falls through to the TextArea's own handling.
        if (modifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.Down:
            case Key.Up:
                if (TryMoveCaretAcrossPageGap(e.Key == Key.Down, extend))
                    e.Handled = true;
                break;
            case Key.PageDown:
            case Key.PageUp:
                if (TryMoveCaretByScreen(e.Key == Key.PageDown, extend))
                    e.Handled = true;
                break;
            case Key.Delete:
            case Key.Back:
                // Only a collapsed caret adjacent to break text is a command,
                // never a selected-text deletion; an active selection falls
                // through so TextArea deletes just the selection.
                if (!extend && TryRemovePageBreakAtCaret(e.Key == Key.Back))
                    e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Jumps to offset 0 or to the text length and scrolls straight to the top or bottom of the
    /// extent. Setting DesiredXPos to NaN forgets the remembered column. A posted
    /// EnsureDocumentCaretVisible corrects the scroll position after layout.
    /// </summary>
    private void MoveCaretToDocumentEdge(bool end, bool extendSelection)
    {
        TextArea textArea = DocumentBodyEditor.TextArea;
        TextViewPosition previousPosition = textArea.Caret.Position;
        textArea.Caret.Offset = end ? DocumentBodyEditor.Document.TextLength : 0;
        textArea.Caret.DesiredXPos = double.NaN;
        if (extendSelection)
            textArea.Selection = textArea.Selection.StartSelectionOrSetEndpoint(previousPosition, textArea.Caret.Position);
        else
            textArea.ClearSelection();

        double viewport = DocumentScrollViewer.Viewport.Height;
        double y = end ? Math.Max(0, DocumentScrollViewer.Extent.Height - viewport) : 0;
        DocumentScrollViewer.Offset = new Vector(DocumentScrollViewer.Offset.X, y);
        _lastDocumentScrollOffset = DocumentScrollViewer.Offset;
        CaptureDocumentScrollForEdit();
        Dispatcher.UIThread.Post(EnsureDocumentCaretVisible, DispatcherPriority.Background);
    }

    /// <summary>
    /// Acts only when the very next row in the chosen direction is a spacer row; otherwise it
    /// returns false and the TextArea moves the caret normally. It skips any run of spacer rows. At
    /// a document edge it still reports the key as handled and leaves the caret where it is.
    /// </summary>
    private bool TryMoveCaretAcrossPageGap(bool down, bool extendSelection)
    {
        if (_pageSpacingGenerator.Spacers.Count == 0)
            return false;

        TextArea textArea = DocumentBodyEditor.TextArea;
        TextView textView = textArea.TextView;
        TextViewPosition caret = textArea.Caret.Position;
        TextDocument document = textView.Document;
        if (caret.Line < 1 || caret.Line > document.LineCount)
            return false;

        VisualLine visualLine = textView.GetOrConstructVisualLine(document.GetLineByNumber(caret.Line));
        // A negative VisualColumn means the position carries only a document location, so the
        // column is derived from the offset.
        int column = Math.Clamp(
            caret.VisualColumn < 0
                ? visualLine.GetVisualColumn(Math.Max(0, document.GetOffset(caret.Location) - visualLine.StartOffset))
                : caret.VisualColumn,
            0,
            visualLine.VisualLengthWithEndOfLineMarker);
        // IsAtEndOfLine selects the row before a wrap boundary when the column sits exactly on it.
        TextLine textLine = visualLine.GetTextLine(column, caret.IsAtEndOfLine);
        var candidate = StepTextLine(textView, visualLine, textLine, down);
        if (candidate is not { } first || !IsPageSpaceTextLine(first.Line, first.TextLine))
            return false;
        while (candidate is { } value && IsPageSpaceTextLine(value.Line, value.TextLine))
            candidate = StepTextLine(textView, value.Line, value.TextLine, down);
        if (candidate is null)
            return true;

        // Keeps the remembered x when there is one, so repeated Up/Down presses stay in the same
        // column.
        double xPosition = double.IsNaN(textArea.Caret.DesiredXPos)
            ? visualLine.GetTextLineVisualXPosition(textLine, column)
            : textArea.Caret.DesiredXPos;
        MoveCaretToTextLine(candidate.Value.Line, candidate.Value.TextLine, xPosition, extendSelection);
        Dispatcher.UIThread.Post(EnsureDocumentCaretVisible, DispatcherPriority.Background);
        return true;
    }

    // Page keys move the caret and the view by one viewport less two lines,
    // stepping off any page gap row the caret would land on.
    private bool TryMoveCaretByScreen(bool down, bool extendSelection)
    {
        TextArea textArea = DocumentBodyEditor.TextArea;
        TextView textView = textArea.TextView;
        double viewport = DocumentScrollViewer.Viewport.Height;
        if (viewport <= 0 || !textView.VisualLinesValid)
            return false;
        Rect caretRect = textArea.Caret.CalculateCaretRectangle();
        if (caretRect == default)
            return false;

        // Not Down/Up: those look a fixed number of view *lines* ahead,
        // which on a continuous page gap that large never reaches the next
        // printed page — the caret would stall.
        double step = Math.Max(textView.DefaultLineHeight, viewport - 2 * textView.DefaultLineHeight);
        double xPosition = double.IsNaN(textArea.Caret.DesiredXPos) ? caretRect.X : textArea.Caret.DesiredXPos;
        double targetTop = Math.Clamp(
            caretRect.Top + caretRect.Height / 2 + (down ? step : -step),
            0,
            Math.Max(0, textView.DocumentHeight - 1));
        VisualLine visualLine = textView.GetVisualLineFromVisualTop(targetTop);
        if (visualLine is null)
            return false;
        (VisualLine Line, TextLine TextLine)? candidate = (visualLine, visualLine.GetTextLineByVisualYPosition(targetTop));
        // Never settle on a page spacer row: step past it, or back when
        // nothing follows in that direction.
        while (candidate is { } value && IsPageSpaceTextLine(value.Line, value.TextLine))
            candidate = StepTextLine(textView, value.Line, value.TextLine, down)
                ?? StepTextLine(textView, value.Line, value.TextLine, !down);
        if (candidate is null)
            return false;

        Vector offset = DocumentScrollViewer.Offset;
        double maximumY = Math.Max(0, DocumentScrollViewer.Extent.Height - viewport);
        // The view scrolls by the same step as the caret, clamped to the scrollable range.
        DocumentScrollViewer.Offset = new Vector(offset.X, Math.Clamp(offset.Y + (down ? step : -step), 0, maximumY));
        _lastDocumentScrollOffset = DocumentScrollViewer.Offset;
        CaptureDocumentScrollForEdit();
        MoveCaretToTextLine(candidate.Value.Line, candidate.Value.TextLine, xPosition, extendSelection);
        Dispatcher.UIThread.Post(EnsureDocumentCaretVisible, DispatcherPriority.Background);
        return true;
    }

    /// <summary>
    /// Hit-tests the row at its vertical middle. A column past the row's end but still within the
    /// line would be the wrap point belonging to the next row, so it is pulled back to the row's
    /// last column. For example, a row starting at 40 with length 30 that hits column 72 yields
    /// column 69.
    /// </summary>
    private void MoveCaretToTextLine(VisualLine line, TextLine textLine, double xPosition, bool extendSelection)
    {
        TextArea textArea = DocumentBodyEditor.TextArea;
        double y = line.GetTextLineVisualYPosition(textLine, VisualYPosition.LineMiddle);
        int column = line.GetVisualColumn(new Point(xPosition, y));
        int start = line.GetTextLineVisualStartColumn(textLine);
        if (column >= start + textLine.Length && column <= line.VisualLength)
            column = Math.Max(start, start + textLine.Length - 1);

        TextViewPosition previousPosition = textArea.Caret.Position;
        textArea.Caret.Position = line.GetTextViewPosition(column);
        // Stores the requested x rather than the snapped one, so later moves keep the original
        // column.
        textArea.Caret.DesiredXPos = xPosition;
        if (extendSelection)
            textArea.Selection = textArea.Selection.StartSelectionOrSetEndpoint(previousPosition, textArea.Caret.Position);
        else
            textArea.ClearSelection();
    }

    /// <summary>
    /// Steps to the adjacent row, first within the visual line and then into the next or previous
    /// document line's first or last row. It returns null at either end of the document. A row not
    /// found in the line (index -1) moves to the neighbouring line.
    /// </summary>
    private static (VisualLine Line, TextLine TextLine)? StepTextLine(
        TextView textView,
        VisualLine line,
        TextLine textLine,
        bool down)
    {
        int index = line.TextLines.IndexOf(textLine);
        if (down)
        {
            if (index >= 0 && index + 1 < line.TextLines.Count)
                return (line, line.TextLines[index + 1]);
            DocumentLine nextDocumentLine = line.LastDocumentLine.NextLine;
            if (nextDocumentLine is null)
                return null;
            VisualLine nextLine = textView.GetOrConstructVisualLine(nextDocumentLine);
            return (nextLine, nextLine.TextLines[0]);
        }

        if (index > 0)
            return (line, line.TextLines[index - 1]);
        DocumentLine previousDocumentLine = line.FirstDocumentLine.PreviousLine;
        if (previousDocumentLine is null)
            return null;
        VisualLine previousLine = textView.GetOrConstructVisualLine(previousDocumentLine);
        return (previousLine, previousLine.TextLines[^1]);
    }

    /// <summary>
    /// Uses the same start-column test as MeasureRenderedDocumentLines, so both agree on what
    /// counts as a spacer row.
    /// </summary>
    private static bool IsPageSpaceTextLine(VisualLine line, TextLine textLine)
    {
        int start = line.GetTextLineVisualStartColumn(textLine);
        foreach (VisualLineElement element in line.Elements)
        {
            if (element is DocumentPageSpaceElement space && space.SpaceColumn == start)
                return true;
        }

        return false;
    }

    // ---- Page breaks ----

    private static bool IsPageBreakLine(TextDocument document, DocumentLine line)
    {
        // An empty line is never treated as a marker.
        return line.Length > 0 && DocumentPageBreaks.IsMarkerLine(document.GetText(line.Offset, line.Length));
    }

    /// <summary>
    /// Removes a marker line when the caret is on it, on Backspace at the start of the line after
    /// it, or on Delete at the end of the line before it. It returns false for any non-empty
    /// selection.
    /// </summary>
    private bool TryRemovePageBreakAtCaret(bool backward)
    {
        if (!DocumentBodyEditor.TextArea.Selection.IsEmpty)
            return false;

        TextDocument document = DocumentBodyEditor.Document;
        int caret = DocumentBodyEditor.CaretOffset;
        DocumentLine line = document.GetLineByOffset(caret);
        DocumentLine breakLine = null;
        if (IsPageBreakLine(document, line))
            breakLine = line;
        else if (backward && caret == line.Offset && line.PreviousLine is { } before && IsPageBreakLine(document, before))
            breakLine = before;
        else if (!backward && caret == line.EndOffset && line.NextLine is { } after && IsPageBreakLine(document, after))
            breakLine = after;

        if (breakLine is null)
            return false;

        int removeOffset = breakLine.Offset;
        int removeLength = breakLine.TotalLength;
        // A final marker line has no delimiter of its own, so the preceding delimiter is removed
        // instead. For "abc\n--- Page Break ---", the 19 characters starting at offset 3 are
        // removed.
        if (breakLine.NextLine is null && breakLine.PreviousLine is { } previous)
        {
            removeOffset = previous.EndOffset;
            removeLength = breakLine.EndOffset - previous.EndOffset;
        }

        document.Remove(removeOffset, removeLength);
        // The caret offset is clamped because the removal may have ended at the document's end.
        DocumentBodyEditor.CaretOffset = Math.Min(removeOffset, document.TextLength);
        if (DataContext is MainWindowViewModel viewModel)
            viewModel.SetRibbonStatus("Page break removed.");
        return true;
    }

    /// <summary>
    /// Inserts the marker only in the body editor, on its own line.
    /// </summary>
    private void InsertPageBreakAtCaret(object editor, MainWindowViewModel viewModel)
    {
        if (editor != DocumentBodyEditor)
        {
            viewModel.SetRibbonStatus("Click inside the document body first.");
            return;
        }

        TextDocument document = DocumentBodyEditor.Document;
        int caret = Math.Clamp(DocumentBodyEditor.CaretOffset, 0, document.TextLength);
        DocumentLine current = document.GetLineByOffset(caret);
        // A two-character delimiter on the current or previous line selects "\r\n", matching the
        // document's existing line endings.
        string newline = current.DelimiterLength == 2 || current.PreviousLine?.DelimiterLength == 2
            ? "\r\n"
            : "\n";
        // Mid-line, a leading newline splits the line first. For example, at offset 5 of "hello
        // world" the inserted text is 20 characters long and the caret ends at 25, at the start of
        // " world".
        string prefix = caret > current.Offset ? newline : string.Empty;
        string text = prefix + "--- Page Break ---" + newline;

        document.Insert(caret, text);
        DocumentBodyEditor.CaretOffset = caret + text.Length;
        DocumentBodyEditor.Focus();
        viewModel.SetRibbonStatus("Page break inserted.");
    }
}
