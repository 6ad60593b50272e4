/*
 * Lays out the document editor as a column of fixed-size pages, with header and footer copies,
 * footnote areas and watermarks drawn on each page. Edits and visual-line changes call
 * ScheduleDocumentPagination, which posts one background RunDocumentPagination. That pass measures
 * the rendered lines and calls DocumentPaginator.Paginate with a footnote reservation. It stores
 * the resulting layout, resizes the editor and page border, and refreshes the page chrome. It then
 * hands new spacers to _pageSpacingGenerator, whose redraw raises VisualLinesChanged and schedules
 * another pass. The passes repeat until the spacers stop changing or _paginationPasses exceeds its
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using AvaloniaEdit.Rendering;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow {
    /// <summary>
    /// Results are cached per footnote together with the width they were measured at. A cached
    /// height is reused only while the width is within half a pixel of that width, so a body-width
    /// change forces a fresh TextLayout measurement.
    /// </summary>
    private double FootnoteHeight(FootnoteObject footnote, double width) {
        if (_footnoteHeights.TryGetValue(footnote, out var cached) &&
            Math.Abs(cached.Width - width) < 0.5)
            return cached.Height;
        // The plain label text is measured in the body font at the footnote size, with the wrap
        // width never below 40 pixels.
        var measured = new TextLayout(FootnoteLabel(footnote), new Typeface(_richText.Theme.BodyFont),
            DocumentUnits.PointsToPixels(FootnoteFontSize), FootnoteTextBrush,
            TextAlignment.Left, TextWrapping.Wrap, null, null, FlowDirection.LeftToRight,
            Math.Max(40, width), fontFeatures: RichTextResources.NoLigatures);
        // Rounds up and adds 2 pixels for the block's bottom margin. For example, a measured 27.3
        // becomes 28 + 2 = 30.
        var height = Math.Ceiling(measured.Height) + 2;
        _footnoteHeights[footnote] = (width, height);
        return height;
    }

    private string FootnoteLabel(FootnoteObject footnote) =>
        _richText.FootnoteNumber(footnote).ToString(System.Globalization.CultureInfo.CurrentCulture) + "  " + footnote.NoteText;

    /// <summary>
    /// Returns null when there are no footnotes, so the paginator gets no reservation at all. The
    /// closure sums the heights of footnotes whose offset is in [start, end). Because of the break,
    /// it relies on CurrentFootnotes being ordered by ascending offset. With footnotes at 10, 50
    /// and 120 and a range of [40, 100), only the one at 50 is counted. The separator height is
    /// added only when something was counted.
    /// </summary>
    private Func<int, int, double>? CreateFootnoteReservation(double bodyWidth) {
        var footnotes = CurrentFootnotes();
        if (footnotes.Count == 0) return null;
        return (start, end) => {
            double height = 0;
            foreach (var (offset, footnote) in footnotes) {
                if (offset < start) continue;
                if (offset >= end) break;
                height += FootnoteHeight(footnote, bodyWidth);
            }
            return height <= 0 ? 0 : height + FootnoteSeparatorHeight;
        };
    }

    /// <summary>
    /// Builds a key from the page count and, for each footnote, its page index and a hash of its
    /// text, for example "3|0:12345,2:-678,". The key changes when pages are added or removed, a
    /// footnote moves to another page, or a note's text changes.
    /// </summary>
    private string BuildChromeKey(MainWindowViewModel viewModel) {
        var key = new System.Text.StringBuilder();
        key.Append(_documentPageLayout.Pages.Count).Append('|');
        var footnotes = CurrentFootnotes();
        if (footnotes.Count > 0) {
            foreach (var (offset, footnote) in footnotes)
                key.Append(_documentPageLayout.PageIndexAt(offset)).Append(':')
                    .Append(footnote.NoteText.GetHashCode()).Append(',');
        }
        return key.ToString();
    }

    private void RefreshPageDecorationsIfNeeded(MainWindowViewModel viewModel) {
        var key = BuildChromeKey(viewModel);
        // Skips the rebuild unless the key changed or a geometry change has marked the chrome
        // dirty.
        if (key == _chromeKey && !_pageChromeDirty) return;
        _chromeKey = key;
        RebuildDocumentPageChrome(Math.Max(1, _documentPageLayout.Pages.Count));
    }

    private IBrush PageBrush(MainWindowViewModel viewModel) =>
        viewModel.PageColor is null ? viewModel.EditorPageBrush : viewModel.DocumentPageColorBrush;

    /// <summary>
    /// The page count passed on is at least 1, even before any layout exists.
    /// </summary>
    private void UpdateHeaderFooterFieldDisplay() {
        if (DataContext is not MainWindowViewModel viewModel) return;
        int pageCount = Math.Max(1, _documentPageLayout.Pages.Count);
        RenderHeaderFooterZone(DocumentHeaderTextBox, DocumentHeaderFieldText, viewModel.DocumentHeader, pageCount);
        RenderHeaderFooterZone(DocumentFooterTextBox, DocumentFooterFieldText, viewModel.DocumentFooter, pageCount);
    }

    /// <summary>
    /// Makes a non-interactive per-page copy of the header or footer. Its fields are resolved with
    /// the 1-based page number and the total count. The header copy spans from the page top to
    /// BodyTop, and the footer copy from BodyBottom to the page bottom. Its alignment follows the
    /// live header or footer text box.
    /// </summary>
    private Control CreateHeaderFooterCopy(DocumentPageGeometry geometry, MainWindowViewModel viewModel,
        bool isHeader, int pageIndex, int pageCount) {
        var text = new TextBlock {
            Text = HeaderFooterContent.ResolveFields(isHeader ? viewModel.DocumentHeader : viewModel.DocumentFooter,
                pageIndex + 1, pageCount),
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 1, 0, 0),
            Foreground = new SolidColorBrush(Color.Parse("#333333")),
            FontSize = isHeader ? viewModel.HeaderFontSize : viewModel.FooterFontSize,
            FontWeight = isHeader ? viewModel.HeaderFontWeight : viewModel.FooterFontWeight,
            FontStyle = isHeader ? viewModel.HeaderFontStyle : viewModel.FooterFontStyle,
            TextAlignment = (isHeader ? DocumentHeaderTextBox : DocumentFooterTextBox).TextAlignment
        };
        // The image goes in the Auto column and the text in the star column, so the text takes the
        // width left beside the image.
        Grid.SetColumn(text, 1);
        var copyImage = new Image {
            Width = DocumentFooterHeight, Height = 36, VerticalAlignment = VerticalAlignment.Top,
            Stretch = Stretch.Uniform, Source = isHeader ? viewModel.HeaderImage : viewModel.FooterImage,
            IsVisible = isHeader ? viewModel.HasHeaderImage : viewModel.HasFooterImage
        };
        var bar = new Border {
            Height = isHeader ? DocumentHeaderHeight : DocumentFooterHeight,
            Padding = isHeader ? new(4, 4, 4, 6) : new(4),
            BorderBrush = viewModel.HeaderFooterBorderBrush,
            BorderThickness = isHeader ? viewModel.HeaderBorderThickness : viewModel.FooterBorderThickness,
            Child = new Grid {
                ColumnDefinitions = new("Auto,*"), ColumnSpacing = DocumentBodyBottomPadding,
                Children = { copyImage, text }
            }
        };
        return new Border {
            Width = geometry.Width,
            Height = isHeader ? geometry.BodyTop : geometry.Height - geometry.BodyBottom,
            Background = PageBrush(viewModel),
            IsHitTestVisible = false,
            Padding = isHeader
                ? new(geometry.Margins.Left + 6, geometry.Margins.Top, geometry.Margins.Right, 8)
                : new(geometry.Margins.Left + 6, DocumentBodyBottomPadding, geometry.Margins.Right, geometry.Margins.Bottom),
            Child = bar
        };
    }

    /// <summary>
    /// Each page's range runs from its own Start to the next page's Start, and the last page is
    /// open-ended at int.MaxValue. Page indexes past the layout's page list start at int.MaxValue,
    /// so they match no footnotes.
    /// </summary>
    private void AddFootnoteAreas(DocumentPageGeometry geometry, int pageCount) {
        var footnotes = CurrentFootnotes();
        if (footnotes.Count == 0) return;
        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++) {
            int start = _documentPageLayout.Pages.Count > pageIndex ? _documentPageLayout.Pages[pageIndex].Start : int.MaxValue;
            int end = pageIndex + 1 < _documentPageLayout.Pages.Count ? _documentPageLayout.Pages[pageIndex + 1].Start : int.MaxValue;
            var pageFootnotes = footnotes.Where(item => item.Offset >= start && item.Offset < end).ToList();
            if (pageFootnotes.Count == 0) continue;
            var stack = new StackPanel { Width = geometry.BodyWidth, Spacing = 0 };
            stack.Children.Add(new global::Avalonia.Controls.Shapes.Rectangle {
                Width = Math.Min(180, geometry.BodyWidth / 3), Height = .8, Fill = FootnoteRuleBrush,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 7.2)
            });
            // The height starts from the separator height so it agrees with the reservation that
            // CreateFootnoteReservation gave the paginator.
            double footnoteAreaHeight = FootnoteSeparatorHeight;
            foreach (var (_, footnote) in pageFootnotes) {
                var label = _richText.FootnoteNumber(footnote).ToString(System.Globalization.CultureInfo.CurrentCulture);
                var block = new TextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily(_richText.Theme.BodyFont),
                    FontSize = DocumentUnits.PointsToPixels(FootnoteFontSize),
                    Foreground = FootnoteTextBrush,
                    Margin = new(0, 0, 0, 2)
                };
                block.Inlines.Add(new Run(label) { BaselineAlignment = BaselineAlignment.Superscript,
                    FontSize = DocumentUnits.PointsToPixels(7.2) });
                block.Inlines.Add(new Run("  " + footnote.NoteText));
                stack.Children.Add(block);
                footnoteAreaHeight += FootnoteHeight(footnote, geometry.BodyWidth);
            }
            // The area's bottom sits on the page's body bottom. With Stride 1100, BodyBottom 1000
            // and an area height of 80, page index 2 is placed at 2200 + 1000 - 80 = 3120.
            AddToCanvas(DocumentPageChromeCanvas, new Border {
                Child = stack, IsHitTestVisible = false, Background = Brushes.Transparent
            }, geometry.BodyLeft, pageIndex * geometry.Stride + geometry.BodyBottom - footnoteAreaHeight);
        }
    }

    /// <summary>
    /// Does nothing for a missing or blank watermark. An unparsable colour falls back to light
    /// grey, and the brush is drawn at half opacity. One full-page view is placed per page at
    /// pageIndex * Stride.
    /// </summary>
    private static void AddWatermarks(Canvas canvas, DocumentPageGeometry geometry, Watermark? watermark, int pageCount) {
        if (watermark is null || string.IsNullOrWhiteSpace(watermark.Text)) return;
        var brush = new SolidColorBrush(Color.TryParse(watermark.Color, out var color)
            ? color : Color.Parse("#C8C8C8"), 0.5);
        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++) {
            var view = new Controls.WatermarkView {
                Text = watermark.Text.Trim(), Foreground = brush,
                Diagonal = watermark.Diagonal, Width = geometry.Width, Height = geometry.Height,
                IsHitTestVisible = false
            };
            AddToCanvas(canvas, view, 0, pageIndex * geometry.Stride);
        }
    }
    private void ConfigureDocumentPagination() {
        var textView = DocumentBodyEditor.TextArea.TextView;
        textView.ElementGenerators.Add(_pageBreakMarkerGenerator);
        textView.ElementGenerators.Add(_pageSpacingGenerator);
        textView.BackgroundRenderers.Add(_pageSpaceMask);
        // Any re-render of visual lines, including the one caused by new spacers, schedules
        // another pagination pass.
        textView.VisualLinesChanged += (_, _) => ScheduleDocumentPagination();
        // Spacer offsets are shifted to follow each edit, and the pass counter is reset so the new
        // edit gets a fresh budget of passes.
        DocumentBodyEditor.Document.Changed += (_, e) => {
            _pageSpacingGenerator.AdjustForChange(e.Offset, e.RemovalLength, e.InsertionLength);
            _paginationPasses = 0;
        };
        // A tunnelling handler sees key presses before the text area itself does.
        DocumentBodyEditor.TextArea.AddHandler(InputElement.KeyDownEvent, DocumentEditor_PageKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        DocumentBodyEditor.TextArea.TextEntering += DocumentEditor_TextEntering;
        DocumentBodyEditor.TextArea.Caret.PositionChanged += (_, _) => UpdateCurrentDocumentPage();
        foreach (var editor in new[] { DocumentHeaderTextBox, DocumentFooterTextBox }) {
            editor.GotFocus += (_, _) => UpdateHeaderFooterFieldDisplay();
            editor.LostFocus += (_, _) => UpdateHeaderFooterFieldDisplay();
            // The theme's hover and focus fills (dark in the dark theme) would hide the text on the page.
            editor.Resources["TextControlBackgroundPointerOver"] = editor.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Typing on a page-break line never lands inside the marker. The text goes onto a new line
    /// before the marker when the caret is at the line start, and onto a new line after it
    /// otherwise. Empty input, newlines and typing over a selection pass through unchanged.
    /// </summary>
    private void DocumentEditor_TextEntering(object? sender, TextInputEventArgs e) {
        if (string.IsNullOrEmpty(e.Text) || e.Text is "\n" or "\r" or "\r\n"
            || !DocumentBodyEditor.TextArea.Selection.IsEmpty) return;

        var document = DocumentBodyEditor.Document;
        int caret = DocumentBodyEditor.CaretOffset;
        var line = document.GetLineByOffset(caret);
        if (!IsPageBreakLine(document, line)) return;

        // Uses CRLF when this line or the previous one ends with a two-character delimiter, and LF
        // otherwise.
        string delimiter = line.DelimiterLength == 2 || line.PreviousLine?.DelimiterLength == 2 ? "\r\n" : "\n";
        int start = line.Offset;
        int end = line.EndOffset;
        // For a break line at 100 to 105, typing "a" with the caret at 100 inserts "a\n" at 100
        // and leaves the caret at 101. With the caret after the start, it inserts "\na" at 105 and
        // leaves the caret at 107.
        using (document.RunUpdate()) {
            if (caret <= start) {
                document.Insert(start, e.Text + delimiter);
                DocumentBodyEditor.CaretOffset = start + e.Text.Length;
            } else {
                document.Insert(end, delimiter + e.Text);
                DocumentBodyEditor.CaretOffset = end + delimiter.Length + e.Text.Length;
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Resets the pass budget before scheduling, so an explicit request always gets its full set of
    /// passes.
    /// </summary>
    private void UpdateDocumentPagination() {
        _paginationPasses = 0;
        ApplyDocumentPageGeometry();
        ScheduleDocumentPagination();
    }

    /// <summary>
    /// Coalesces requests into one queued background pass. PaginateRenderedDocument clears the flag
    /// when the pass starts.
    /// </summary>
    private void ScheduleDocumentPagination() {
        if (_paginationScheduled) return;
        _paginationScheduled = true;
        Dispatcher.UIThread.Post(RunDocumentPagination, DispatcherPriority.Background);
    }

    private DocumentPageGeometry GetDocumentPageGeometry(MainWindowViewModel viewModel) => new(
        viewModel.DocumentPageWidth,
        viewModel.DocumentPageHeight,
        viewModel.EditorPagePadding);

    private void ApplyDocumentPageGeometry() {
        if (DataContext is not MainWindowViewModel viewModel) return;
        var geometry = GetDocumentPageGeometry(viewModel);
        // Only a real geometry change marks the chrome dirty, so repeated calls with the same
        // sizes do not force a rebuild.
        if (geometry != _appliedPageGeometry) {
            _appliedPageGeometry = geometry;
            _pageChromeDirty = true;
        }
        DocumentRulerBorder.Width = geometry.Width;
        DocumentPageBorder.Width = geometry.Width;
        DocumentBodyEditor.Margin = new(geometry.BodyLeft, geometry.BodyTop, 0, 0);
        DocumentBodyEditor.Width = geometry.BodyWidth;
        DocumentBodyEditor.MinHeight = 0;
        _pageBreakMarkerGenerator.LabelWidth = geometry.BodyWidth - 8;
        DocumentHeaderHost.Width = geometry.Width;
        DocumentHeaderHost.Height = geometry.BodyTop;
        DocumentHeaderHost.Padding = new(geometry.Margins.Left, geometry.Margins.Top, geometry.Margins.Right, 8);
        DocumentFooterHost.Width = geometry.Width;
        DocumentFooterHost.Margin = new(0, geometry.BodyBottom, 0, 0);
        DocumentFooterHost.Height = geometry.Height - geometry.BodyBottom;
        DocumentFooterHost.Padding = new(geometry.Margins.Left, DocumentBodyBottomPadding, geometry.Margins.Right, geometry.Margins.Bottom);
        ApplyDocumentPageCount(Math.Max(1, _documentPageLayout.Pages.Count));
    }

    /// <summary>
    /// Does nothing until a geometry with a positive width has been applied. Three pages of height
    /// 1100 with a 20-pixel gap give a border height of 3300 + 40 = 3340. The editor spans every
    /// stride except the last page's, plus that page's body height.
    /// </summary>
    private void ApplyDocumentPageCount(int pageCount) {
        var geometry = _appliedPageGeometry;
        if (geometry.Width <= 0) return;
        pageCount = Math.Max(1, pageCount);
        DocumentPageBorder.Height = pageCount * geometry.Height + (pageCount - 1) * DocumentPageGap;
        DocumentBodyEditor.Height = (pageCount - 1) * geometry.Stride + geometry.BodyHeight;
        if (pageCount != _renderedPageCount || _pageChromeDirty)
            RebuildDocumentPageChrome(pageCount);
        if (DataContext is MainWindowViewModel viewModel) viewModel.DocumentPageCount = pageCount;
    }

    /// <summary>
    /// The elapsed time is recorded even when pagination throws.
    /// </summary>
    private void RunDocumentPagination() {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try { PaginateRenderedDocument(); }
        finally { _lastPaginationMilliseconds = stopwatch.Elapsed.TotalMilliseconds; }
    }

    private void PaginateRenderedDocument() {
        // Cleared first, so a schedule raised during this pass can queue the next one.
        _paginationScheduled = false;
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.IsDocumentVisible) return;
        var textView = DocumentBodyEditor.TextArea.TextView;
        // Bails out until the text view has valid, non-empty visual lines and a real width.
        if (!textView.VisualLinesValid || textView.Bounds.Width <= 1 || textView.VisualLines.Count == 0) return;
        var geometry = _appliedPageGeometry;
        if (geometry.Width <= 0 || geometry != GetDocumentPageGeometry(viewModel))
            ApplyDocumentPageGeometry();
        geometry = _appliedPageGeometry;
        var document = DocumentBodyEditor.Document;
        var visualLines = textView.VisualLines;

        // While only part of the document is rendered, reserve an estimated
        // height instead of paginating the partial view.
        if (visualLines[0].FirstDocumentLine.LineNumber > 1
            || visualLines[^1].LastDocumentLine.LineNumber < document.LineCount) {
            // The average is taken over the rendered span and is never below the default line
            // height. For example, 50 rendered lines spanning 900 pixels give 18. With 950 lines
            // unrendered, the estimate adds 950 * 18 * 1.10 = 18810 plus a stride. The editor
            // grows by at least one stride per pass, and this branch never shrinks the page
            // border.
            var first = visualLines[0];
            var last = visualLines[^1];
            int renderedLines = last.LastDocumentLine.LineNumber - first.FirstDocumentLine.LineNumber + 1;
            double averageLineHeight = Math.Max(textView.DefaultLineHeight,
                renderedLines > 0 ? (last.VisualTop + last.Height - first.VisualTop) / renderedLines : 0);
            int unrenderedLines = document.LineCount - renderedLines;
            double observedHeight = double.IsNaN(DocumentBodyEditor.Height)
                ? textView.Bounds.Height : DocumentBodyEditor.Height;
            double desiredHeight = Math.Max(Math.Max(observedHeight + geometry.Stride,
                textView.DocumentHeight + geometry.Stride),
                observedHeight + unrenderedLines * averageLineHeight * 1.10 + geometry.Stride);
            DocumentBodyEditor.Height = desiredHeight;
            DocumentPageBorder.Height = Math.Max(DocumentPageBorder.Height,
                geometry.BodyTop + desiredHeight + geometry.Height - geometry.BodyBottom);
            return;
        }
        // A NaN bias means none was observed this pass, so the last known bias is kept.
        var measured = MeasureRenderedDocumentLines(textView, out double observedBias,
            out var rendered);
        if (!double.IsNaN(observedBias)) _pageSpacerBias = observedBias;
        var layout = DocumentPaginator.Paginate(measured, document.TextLength,
            geometry.BodyHeight, geometry.Stride, CreateFootnoteReservation(geometry.BodyWidth));
        var spacers = CreatePageSpacers(document, layout.Spacings, double.IsNaN(_pageSpacerBias) ? 0 : _pageSpacerBias, rendered);
        _documentPageLayout = layout;
        ApplyDocumentPageCount(layout.Pages.Count);
        RefreshPageDecorationsIfNeeded(viewModel);
        UpdateHeaderFooterFieldDisplay();
        UpdateCurrentDocumentPage();

        // Spacers identical to the current ones end the loop. Otherwise the passes stop once they
        // exceed MaxPaginationPassesPerEdit, since each spacer change re-renders lines and
        // schedules yet another pass.
        if (HasSameSpacers(spacers, _pageSpacingGenerator.Spacers)) return;
        if (++_paginationPasses > MaxPaginationPassesPerEdit) return;
        var before = _pageSpacingGenerator.Spacers;
        _pageSpacingGenerator.SetSpacers(spacers);
        RedrawChangedSpacerLines(textView, before, _pageSpacingGenerator.Spacers);
    }

    // Redraws only the document offsets whose spacers were added, removed or changed.
    private static void RedrawChangedSpacerLines(TextView textView,
        IReadOnlyList<DocumentPageSpacer> before, IReadOnlyList<DocumentPageSpacer> after) {
        // Keys spacers by element offset. When two share an offset, TryAdd keeps the first.
        static Dictionary<int, DocumentPageSpacer> ByOffset(IReadOnlyList<DocumentPageSpacer> spacers) {
            var result = new Dictionary<int, DocumentPageSpacer>(spacers.Count);
            foreach (var spacer in spacers) result.TryAdd(spacer.ElementOffset, spacer);
            return result;
        }
        // Spacers count as unchanged when their consumed lengths match and their heights differ by
        // no more than SpacerHeightTolerance.
        static bool Same(DocumentPageSpacer left, DocumentPageSpacer right) =>
            left.ConsumedLength == right.ConsumedLength
            && Math.Abs(left.RequestedHeight - right.RequestedHeight) <= SpacerHeightTolerance;
        var previous = ByOffset(before);
        var next = ByOffset(after);
        var changedOffsets = new SortedSet<int>();
        // An offset is marked when its spacer disappeared or changed. The second loop also marks
        // newly added offsets.
        foreach (var spacer in before)
            if (!next.TryGetValue(spacer.ElementOffset, out var replacement) || !Same(spacer, replacement))
                changedOffsets.Add(spacer.ElementOffset);
        foreach (var spacer in after)
            if (!previous.TryGetValue(spacer.ElementOffset, out var replaced) || !Same(spacer, replaced))
                changedOffsets.Add(spacer.ElementOffset);

        // With many changes, one full redraw is cheaper than many range redraws.
        if (changedOffsets.Count > Math.Max(32, textView.VisualLines.Count / 4)) {
            textView.Redraw();
            return;
        }
        // Offsets are clamped to the document length so a spacer left past the end after a
        // deletion still redraws a valid position.
        int length = textView.Document.TextLength;
        foreach (int changedOffset in changedOffsets)
            textView.Redraw(Math.Min(changedOffset, length), 0);
    }
}
