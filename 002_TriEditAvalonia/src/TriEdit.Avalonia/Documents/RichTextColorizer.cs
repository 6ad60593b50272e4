/*
 * Colors each non-empty document line that is not a page break. It asks the shared rich text state
 * for the spans in the line's offset range and combines each span's format with the base format of
 * the paragraph's style. The combined format becomes a typeface, pixel size, brush, decorations
 * and baseline from RichTextResources, which are applied to that span's range through
 * ChangeLinePart.
 */
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TriEdit.Core.Documents;
using DocumentLine = AvaloniaEdit.Document.DocumentLine;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// Draws the text the way the document holds it: each span of a line gets its own typeface, size,
/// brush, decorations, baseline and highlight.
/// </summary>
internal sealed class RichTextColorizer : DocumentColorizingTransformer
{
    private RichTextState _state;

    public RichTextColorizer(RichTextState state)
    {
        _state = state;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        // Empty lines have no characters to format, and page-break lines are left without span
        // formatting.
        if (line.Length == 0 || _state.IsPageBreakLine(line))
        {
            return;
        }
        var paragraph = _state.BaseFormat(_state.GetParagraphFormat(line).Style);
        foreach (var span in _state.SpansIn(line.Offset, line.EndOffset))
        {
            var format = paragraph.Merge(span.Format);
            var typeface = RichTextResources.Typeface(format.FontFamily, format.Bold == true, format.Italic == true);
            // PixelSize already scales superscript and subscript by ScriptScale (0.65), so the
            // baseline shift set below goes with a smaller font size.
            var size = RichTextResources.PixelSize(format);
            // Outlined text is filled white here; its color is drawn behind it by the outline pass.
            var foreground = format.Outline == true ? OutlineFill : RichTextResources.Brush(format.Color);
            var background = format.Highlight is null ? null : RichTextResources.Brush(format.Highlight);
            var decorations = RichTextResources.Decorations(format);
            var baseline = format.Baseline switch
            {
                BaselinePosition.Superscript => BaselineAlignment.Superscript,
                BaselinePosition.Subscript => BaselineAlignment.Subscript,
                _ => BaselineAlignment.Baseline
            };
            // These values are computed once per span, outside the callback, so every element in
            // the span's range reuses the same objects.
            ChangeLinePart(span.Start, span.End, element =>
            {
                var properties = element.TextRunProperties;
                properties.SetTypeface(typeface);
                properties.SetFontRenderingEmSize(size);
                properties.SetForegroundBrush(foreground);
                // Decorations, baseline and background are set only when the format calls for
                // them; otherwise the element keeps the values it already has.
                if (decorations is not null)
                {
                    properties.SetTextDecorations(decorations);
                }
                if (baseline != BaselineAlignment.Baseline)
                {
                    properties.SetBaselineAlignment(baseline);
                }
                if (background is not null)
                {
                    element.BackgroundBrush = background;
                }
            });
        }
    }

    /// <summary>
    /// A single white brush is shared by every outlined span.
    /// </summary>
    private static readonly IBrush OutlineFill = new SolidColorBrush(Colors.White);
}
