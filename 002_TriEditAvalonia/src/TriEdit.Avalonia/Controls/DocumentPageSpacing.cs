/*
 * Adds vertical gaps between pagination segments of an AvaloniaEdit text view, and draws
 * page-break marker lines in place of their text. DocumentPageSpacingGenerator holds spacers
 * sorted by offset. Callers set them and keep them aligned with edits through AdjustForChange.
 * During line construction the generator turns each spacer into a DocumentPageSpaceElement: a line
 * end, a tall invisible run and, unless the line ends there, another line end.
 * DocumentPageSpaceMaskRenderer then paints each gap with the page brush.
 * DocumentPageBreakMarkerGenerator replaces a whole marker line with one element that draws a
 * dashed rule and a centred label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using global::Avalonia;
using global::Avalonia.Media;
using global::Avalonia.Media.TextFormatting;
using LogicalDirection = AvaloniaEdit.Document.LogicalDirection;

namespace TriEdit.Avalonia.Controls;

// Keeps ordinary selection and editing semantics while adding blank document
// space between the measured pagination segments.

internal sealed record DocumentPageSpacer(int ElementOffset, int ConsumedLength, double RequestedHeight);

internal sealed class DocumentPageSpacingGenerator : VisualLineElementGenerator
{
    /// <summary>
    /// Kept sorted by ElementOffset, because the binary search in FindFirstAtOrAfter depends on
    /// that order.
    /// </summary>
    private DocumentPageSpacer[] _spacers = Array.Empty<DocumentPageSpacer>();

    public IReadOnlyList<DocumentPageSpacer> Spacers => _spacers;

    public void SetSpacers(IEnumerable<DocumentPageSpacer> spacers) =>
        _spacers = spacers.OrderBy(spacer => spacer.ElementOffset).ToArray();

    /// <summary>
    /// Keeps the spacers that lie wholly before the edit, shifts those after the
    /// removed range by the change in length, and drops the ones the edit touched.
    /// </summary>
    public void AdjustForChange(int offset, int removedLength, int insertedLength)
    {
        if (_spacers.Length == 0) return;

        // A spacer survives only if it lies wholly before the edit or starts at or after the
        // removed range; any other spacer is dropped. For example, with offset 10, nothing removed
        // and 3 inserted, a zero-length spacer at 10 is not before the edit (10 < 10 fails) but
        // starts at removedEnd 10, so it moves to 13.
        int removedEnd = offset + removedLength;
        int delta = insertedLength - removedLength;
        List<DocumentPageSpacer> adjusted = new(_spacers.Length);
        foreach (DocumentPageSpacer spacer in _spacers)
        {
            int spacerEnd = spacer.ElementOffset + spacer.ConsumedLength;
            // A zero-length spacer counts as before only if it starts strictly before the edit, so
            // typing exactly at its offset pushes it forward. A spacer that consumes text must end
            // at or before the edit.
            bool before = spacer.ConsumedLength > 0 ? spacerEnd <= offset : spacer.ElementOffset < offset;
            if (before) adjusted.Add(spacer);
            else if (spacer.ElementOffset >= removedEnd)
                adjusted.Add(spacer with { ElementOffset = spacer.ElementOffset + delta });
        }
        _spacers = adjusted.ToArray();
    }

    public override int GetFirstInterestedOffset(int startOffset)
    {
        // Returns -1 when no spacer starts at or after startOffset within the current visual line,
        // so the generator is asked again on a later line.
        int first = FindFirstAtOrAfter(startOffset);
        if (first >= _spacers.Length) return -1;

        int offset = _spacers[first].ElementOffset;
        return offset <= CurrentContext.VisualLine.LastDocumentLine.EndOffset ? offset : -1;
    }

    public override VisualLineElement ConstructElement(int offset)
    {
        int first = FindFirstAtOrAfter(offset);
        // Builds an element only for a spacer that starts exactly at this offset.
        if (first >= _spacers.Length || _spacers[first].ElementOffset != offset) return null;

        var spacer = _spacers[first];
        TextDocument document = CurrentContext.Document;
        int lineEnd = CurrentContext.VisualLine.LastDocumentLine.EndOffset;
        int consumed = spacer.ConsumedLength;
        // The consumed text is kept only if it fits within the line and its first character is a
        // tab or space; otherwise the element covers no document text.
        if (consumed > 0 && (offset + consumed > lineEnd || document.GetCharAt(offset) is not ('\t' or ' ')))
            consumed = 0;

        return new DocumentPageSpaceElement(
            spacer.RequestedHeight,
            consumed,
            offset + consumed >= lineEnd);
    }

    /// <summary>
    /// Lower-bound binary search that returns _spacers.Length when none qualifies. For example,
    /// with offsets [5, 20, 40], an offset of 20 gives 1 and an offset of 41 gives 3.
    /// </summary>
    private int FindFirstAtOrAfter(int offset)
    {
        int low = 0;
        int high = _spacers.Length - 1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2;
            if (_spacers[middle].ElementOffset < offset) low = middle + 1;
            else high = middle - 1;
        }
        return low;
    }
}

internal sealed class DocumentPageSpaceElement : VisualLineElement
{
    /// <summary>A line end, the space, and a line end unless the line ends there anyway.</summary>
    public DocumentPageSpaceElement(double requestedHeight, int documentLength, bool atLineEnd)
        : base(atLineEnd ? 2 : 3, documentLength) => RequestedHeight = requestedHeight;

    public double RequestedHeight { get; }

    public int SpaceColumn => VisualColumn + 1;

    public override bool HandlesLineBorders => true;

    /// <summary>
    /// Only relative column 1 becomes the tall run; columns 0 and 2 each become a one-character
    /// line end. The height is held to at least 1.
    /// </summary>
    public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
    {
        if (startVisualColumn - VisualColumn != 1) return new TextEndOfLine(1);
        return new DocumentPageSpaceRun(Math.Max(1, RequestedHeight), TextRunProperties);
    }

    /// <summary>
    /// The only caret stop is the element's start column, so the caret can move past the gap but
    /// never land inside it.
    /// </summary>
    public override int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode)
    {
        if (direction == LogicalDirection.Forward && visualColumn >= VisualColumn) return -1;
        if (direction == LogicalDirection.Backward && visualColumn <= VisualColumn) return -1;
        return VisualColumn;
    }

    /// <summary>
    /// Offsets inside the consumed text map to the element's start column, and offsets past it map
    /// to its end. With no consumed text, every offset maps to the start.
    /// </summary>
    public override int GetVisualColumn(int relativeTextOffset) =>
        DocumentLength <= 0 || relativeTextOffset < RelativeTextOffset + DocumentLength
            ? VisualColumn
            : VisualColumn + VisualLength;

    public override bool IsWhitespace(int visualColumn) => true;

    /// <summary>
    /// Zero width and drawn empty. Setting the baseline equal to the height puts the whole run
    /// above the baseline, so it only makes its line taller.
    /// </summary>
    internal sealed class DocumentPageSpaceRun : DrawableTextRun
    {
        private readonly double _height;
        private readonly TextRunProperties _properties;

        public DocumentPageSpaceRun(double height, TextRunProperties properties)
        {
            _height = height;
            _properties = properties;
        }

        public override TextRunProperties Properties => _properties;
        public override int Length => 1;
        public override double Baseline => _height;
        public override Size Size => new(0, _height);
        public override void Draw(DrawingContext drawingContext, Point origin) { }
    }
}

internal sealed class DocumentPageSpaceMaskRenderer : IBackgroundRenderer
{
    public KnownLayer Layer => KnownLayer.Text;
    public IBrush PageBrush { get; set; } = Brushes.White;

    /// <summary>
    /// Painted on the text layer so the gap is filled with page colour. The line top comes from the
    /// text line holding the space column, shifted by the vertical scroll.
    /// </summary>
    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (!textView.VisualLinesValid) return;
        foreach (VisualLine visualLine in textView.VisualLines)
        {
            foreach (var element in visualLine.Elements)
            {
                if (element is not DocumentPageSpaceElement spacer) continue;
                TextLine line = visualLine.GetTextLine(spacer.SpaceColumn);
                double y = visualLine.GetTextLineVisualYPosition(line, VisualYPosition.LineTop)
                           - textView.ScrollOffset.Y;
                // Uses at least the default line height, so a short gap still covers a full line.
                double height = Math.Max(line.Height, textView.DefaultLineHeight);
                drawingContext.FillRectangle(PageBrush, new Rect(0, y, textView.Bounds.Width, height));
            }
        }
    }
}

internal sealed class DocumentPageBreakMarkerGenerator : VisualLineElementGenerator
{
    public double LabelWidth { get; set; } = 400;

    public override int GetFirstInterestedOffset(int startOffset)
    {
        DocumentLine line = CurrentContext.VisualLine.FirstDocumentLine;
        // Reports interest only at the start of a visual line whose first document line is
        // non-empty and passes IsMarkerLine; the element then starts there.
        if (startOffset > line.Offset || line.Length == 0) return -1;

        string text = CurrentContext.Document.GetText(line.Offset, line.Length);
        return TriEdit.Core.Models.DocumentPageBreaks.IsMarkerLine(text) ? line.Offset : -1;
    }

    /// <summary>
    /// The element spans the whole line's text in one visual column, and its width is held to at
    /// least 40.
    /// </summary>
    public override VisualLineElement ConstructElement(int offset) =>
        new DocumentPageBreakMarkerElement(
            CurrentContext.Document.GetLineByOffset(offset).Length,
            Math.Max(40, LabelWidth));
}

internal sealed class DocumentPageBreakMarkerElement : VisualLineElement
{
    private static readonly IBrush LineBrush = new SolidColorBrush(Color.Parse("#9AA9AF"));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#6B7C83"));
    /// <summary>Removed in print/preview, where the page boundary must read as
    /// one unbroken sheet line (Word shows no marker there, only on screen).</summary>
    public static bool PrintMode { get; set; }

    private static readonly IPen RulePen = new Pen(LineBrush, 1,
        new DashStyle(new[] { 3d, 3d }, 0));

    private readonly double _width;

    public DocumentPageBreakMarkerElement(int documentLength, double width)
        : base(1, documentLength) => _width = width;

    /// <summary>
    /// The row is at least the default line height, or 1.2 em if that is larger. The default
    /// baseline is used so the row aligns with ordinary text.
    /// </summary>
    public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
    {
        var properties = TextRunProperties;
        double height = Math.Max(context.TextView.DefaultLineHeight,
            properties.FontRenderingEmSize * 1.2);
        return new MarkerRun(_width, height, context.TextView.DefaultBaseline, properties);
    }

    private sealed class MarkerRun : DrawableTextRun
    {
        private readonly double _width;
        private readonly double _height;
        private readonly double _baseline;
        private readonly TextRunProperties _properties;

        public MarkerRun(double width, double height, double baseline, TextRunProperties properties)
        {
            _width = width;
            _height = height;
            _baseline = baseline;
            _properties = properties;
        }

        public override TextRunProperties Properties => _properties;
        public override int Length => 1;
        public override double Baseline => _baseline;
        public override Size Size => new(_width, _height);

        public override void Draw(DrawingContext drawingContext, Point origin)
        {
            // In print mode the run still takes up its row but draws nothing.
            if (DocumentPageBreakMarkerElement.PrintMode) return;   // no dashes in print/preview
            double top = origin.Y - _baseline;
            // Rounding and then adding 0.5 centres the one-unit dashed pen on a pixel row.
            double lineY = Math.Round(top + _height / 2) + 0.5;
            FormattedText label = new(
                "Page Break",
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                _properties.Typeface,
                Math.Max(9, _properties.FontRenderingEmSize * 0.72),
                LabelBrush);

            // The label is centred in the run. Each dash segment stops 8 units short of it and is
            // clamped to the run's edges.
            double labelX = origin.X + (_width - label.Width) / 2;
            drawingContext.DrawLine(RulePen, new Point(origin.X, lineY),
                new Point(Math.Max(origin.X, labelX - 8), lineY));
            drawingContext.DrawLine(RulePen, new Point(Math.Min(origin.X + _width, labelX + label.Width + 8), lineY),
                new Point(origin.X + _width, lineY));
            drawingContext.DrawText(label, new Point(labelX, top + (_height - label.Height) / 2));
        }
    }
}
