using Avalonia.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TriEdit.Avalonia.Controls;
using TriEdit.Core;
using TriEdit.Core.Documents;
using ITextSource = Avalonia.Media.TextFormatting.ITextSource;
namespace TriEdit.Avalonia.Documents;

/// <summary>The shading and border box drawn behind one formatted line.</summary>
internal sealed record RichLineBox(double Left,
    double Right,
    global::Avalonia.Media.IBrush? Shading,
    ParagraphBorders? Borders,
    bool JoinsPrevious,
    bool JoinsNext,
    bool IsFirst,
    bool IsLast);

/// <summary>
/// Pass-through paragraph formatting that wraps each line in a RichTextLine
/// carrying the paragraph's space before and after.
/// </summary>
internal sealed class RichParagraphFormatter : TextFormatter
{
    private RichTextState state = null!;
    private TextFormatter inner = null!;
    public RichParagraphFormatter(RichTextState state, TextFormatter inner)
    { this.state = state; this.inner = inner; }

    /// <summary>Returns the wrapped TextFormatter.</summary>
    public TextFormatter Inner => inner;

    /// <summary>Installs the formatter on a TextView. Idempotent.</summary>
    public static bool Install(TextView textView, RichTextState state)
    {
        if (!textView.BackgroundRenderers.OfType<RichShadingRenderer>().Any())
            textView.BackgroundRenderers.Add(new RichShadingRenderer());
        // If the private field is not found, the shading renderer is still added but the TextView
        // keeps its own formatter.
        if (FormatterField == null) return false;
        var formatter = FormatterField.GetValue(textView) as TextFormatter;
        // This check makes a second install a no-op.
        if (formatter is RichParagraphFormatter) return true;
        FormatterField.SetValue(textView, new RichParagraphFormatter(
            state, formatter ?? TextFormatter.Current));
        textView.Redraw();
        return true;
    }

    /// <summary>Chains the wrapped formatter, then carries the paragraph's space before and after and the line's shading box.</summary>
    public override TextLine FormatLine(ITextSource textSource, int firstTextSourceIndex,
        double paragraphWidth, TextParagraphProperties paragraphProperties,
        TextLineBreak? previousLineBreak = null)
    {
        var context = textSource as ITextRunConstructionContext;
        var visualLine = context?.VisualLine;
        // Text sources from other documents, or without a visual line, are formatted by the
        // wrapped formatter unchanged.
        if (visualLine == null || state.Document == null
            || context!.Document != state.Document)
            return inner.FormatLine(textSource, firstTextSourceIndex, paragraphWidth,
                paragraphProperties, previousLineBreak);

        var documentLine = visualLine.FirstDocumentLine;
        // Page-break lines keep plain formatting, with no insets, spacing or boxes.
        if (state.IsPageBreakLine(documentLine))
            return inner.FormatLine(textSource, firstTextSourceIndex, paragraphWidth,
                paragraphProperties, previousLineBreak);
        var format = state.GetParagraphFormat(documentLine);
        var firstLine = firstTextSourceIndex == 0;
        var rightToLeft = format.RightToLeft;
        var indent = DocumentUnits.PointsToPixels(format.TextIndent);
        var rightInset = DocumentUnits.PointsToPixels(format.IndentRight);
        var firstLineIndent = firstLine ? DocumentUnits.PointsToPixels(format.FirstLineIndent) : 0;
        // The inset is measured from the leading edge. Right-to-left paragraphs therefore swap
        // which indent leads, and the first-line indent always follows the left indent.
        var inset = rightToLeft ? rightInset : indent + firstLineIndent;
        var otherInset = rightToLeft ? indent + firstLineIndent : rightInset;
        // The leading inset may take at most three quarters of the width, however large the
        // indents are.
        inset = Math.Clamp(inset, 0, paragraphWidth * .75);
        // The trailing inset is capped so at least 24 px stay free after the leading inset. For
        // example, width 400 and leading inset 350 clamp the leading inset to 300, which caps the
        // trailing inset at 76.
        otherInset = Math.Clamp(otherInset, 0, Math.Max(0, paragraphWidth - inset - 24));
        // Text never gets less than 24 px, even when the width itself is smaller.
        var available = Math.Max(24, paragraphWidth - inset - otherInset);
        var paragraphMark = ParagraphMarkOffset(documentLine);
        var defaultProperties = RichTextResources.RunProperties(state.BaseFormat(format.Style).Merge(
            state.FormatAt(paragraphMark) with { Baseline = null }));
        var properties = new RichParagraphProperties(
            paragraphProperties,
            format.Alignment switch
            {
                ParagraphAlignment.Center => TextAlignment.Center,
                ParagraphAlignment.Right  => TextAlignment.Right,
                _                         => TextAlignment.Left
            },
            defaultProperties,
            rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
        var textLine = inner.FormatLine(new RichTextSource(textSource, state, visualLine,
            RichTextPass.Text), firstTextSourceIndex, available, properties, previousLineBreak);
        if (textLine == null) return null;
        // Lines holding page space are returned unwrapped, so no spacing, marker or box is added
        // to them.
        if (textLine.TextRuns.Any(run => run is DocumentPageSpaceElement.DocumentPageSpaceRun))
            return textLine;
        var lineEnd = firstTextSourceIndex + textLine.Length;
        // A line is last if it reaches the end of the visual line, including the end-of-line
        // marker. It is also last if it stops at a page-space element that runs to the end of the
        // visual line.
        var lastLine = lineEnd >= visualLine.VisualLengthWithEndOfLineMarker ||
                       visualLine.Elements.Any(element => element is DocumentPageSpaceElement space
                           && space.SpaceColumn == lineEnd && space.VisualColumn + space.VisualLength
                           >= visualLine.VisualLength);
        // Justification needs a following line break and the reflected justification type. The
        // last line of a paragraph stays ragged.
        var canJustify = format.Alignment == ParagraphAlignment.Justify && !lastLine
            && textLine.TextLineBreak != null && InterWordJustification != null;
        if (canJustify) Justify(textLine, available);

        TextLine? shadow = null, outline = null;
        var start = visualLine.StartOffset + visualLine.GetRelativeOffset(firstTextSourceIndex);
        var end = visualLine.StartOffset + visualLine.GetRelativeOffset(lineEnd);
        var (shadowed, outlined) = Effects(start, end);
        if (shadowed) shadow = PassLine(RichTextPass.Shadow);
        if (outlined) outline = PassLine(RichTextPass.Outline);
        bool embeddedObject = textLine.TextRuns.Any(run => run is InlineObjectRun);
        // Space before is added only on a paragraph's first line, and never when that line holds
        // an inline object.
        var lineSpace = firstLine && !embeddedObject
            ? DocumentUnits.PointsToPixels(state.SpaceBefore(format)) : 0;
        var spaceAfter = lastLine ? DocumentUnits.PointsToPixels(SpaceAfter(documentLine, format)) : 0;
        // Line spacing is kept between half and five times the line height.
        double spacing = Math.Clamp(format.LineSpacing ?? state.DefaultLineSpacing, .5, 5);
        double? naturalHeight = null;
        // When spacing is not 1, a line with an inline object scales from the tallest text run's
        // height, capped at the line height, rather than from the object's height.
        if (embeddedObject && Math.Abs(spacing - 1) > .001)
        {
            double natural = TextHeight(defaultProperties);
            foreach (var run in textLine.TextRuns)
                if (run is not InlineObjectRun && run.Properties is { } runProperties)
                    natural = Math.Max(natural, TextHeight(runProperties));
            naturalHeight = Math.Min(textLine.Height, natural);
        }

        global::Avalonia.Media.FormattedText? marker = null;
        if (firstLine && format.List != ListKind.None)
        {
            // Only numbered lists count. Other kinds pass 0.
            int number = format.List == ListKind.Numbered ? state.ListNumber(documentLine) : 0;
            marker = new global::Avalonia.Media.FormattedText(
                RichTextState.ListMarker(format.List, format.ListLevel, number),
                System.Globalization.CultureInfo.CurrentCulture,
                global::Avalonia.Media.FlowDirection.LeftToRight, defaultProperties.Typeface,
                defaultProperties.FontRenderingEmSize, defaultProperties.ForegroundBrush
                                                       ?? RichTextResources.DefaultForeground);
        }
        // A left-to-right marker ends 18 pt before the first-line text start, never left of 0. A
        // right-to-left marker starts 4 px past the text's right edge.
        var markerRight = rightToLeft ? inset + available + 4 : Math.Max(0, inset - firstLineIndent
                                                                           - DocumentUnits.PointsToPixels(18));
        RichLineBox? richLine = null;
        if (format.Shading != null || format.Borders is { Any: true })
        {
            var previous = documentLine.PreviousLine is { } before ? state.GetParagraphFormat(before) : null;
            var following = documentLine.NextLine is { } after ? state.GetParagraphFormat(after) : null;
            var indentLeft = DocumentUnits.PointsToPixels(format.IndentLeft);
            // The box reaches 4 px beyond the paragraph indents on each side, but never past the
            // left edge.
            richLine = new RichLineBox(Math.Max(0, (rightToLeft ? rightInset : indentLeft) - 4),
                paragraphWidth - (rightToLeft ? indentLeft : rightInset) + 4,
                format.Shading == null ? null
                    : RichTextResources.Brush(format.Shading), format.Borders,
                firstLine && previous != null && SameBox(previous, format), lastLine
                    && following != null && SameBox(following, format), firstLine, lastLine);
        }
        return new RichTextLine(textLine, inset, lineSpace, spaceAfter, spacing, marker,
            markerRight, richLine, shadow, outline, naturalHeight);

        TextLine? PassLine(RichTextPass pass)
        {
            var passLine = inner.FormatLine(new RichTextSource(textSource, state, visualLine, pass),
                firstTextSourceIndex, available, properties, previousLineBreak);
            if (passLine == null) return null;
            // Shadow and outline lines are drawn over the main line, so they must cover exactly
            // the same text. A pass line whose length differs is disposed and dropped rather than
            // drawn misaligned.
            if (passLine.Length != textLine.Length)
            {
                passLine.Dispose();
                return null;
            }
            if (canJustify) Justify(passLine, available);
            return passLine;
        }
    }

    private static readonly Type? InterWordJustification =
        typeof(global::Avalonia.Media.TextFormatting.TextLine).Assembly.GetType(
            "Avalonia.Media.TextFormatting.InterWordJustification");
    private static readonly FieldInfo? FormatterField =
        typeof(TextView).GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Reads whether any span in the range has shadow or outline.</summary>
    private (bool Shadow, bool Outline) Effects(int start, int end)
    {
        bool shadow = false, outline = false;
        foreach (var span in state.SpansIn(start, end))
        {
            // A null effect counts as off. Any one span with the effect turns it on for the whole
            // line.
            shadow |= span.Format.Shadow ?? false;
            outline |= span.Format.Outline ?? false;
        }
        return (shadow, outline);
    }

    /// <summary>Match consecutive paragraphs that should join one border box (same borders,
    /// shading and indents); differing ones stay separate boxes.</summary>
    private static bool SameBox(ParagraphFormat first, ParagraphFormat second)
        => first.Borders == second.Borders && first.Shading == second.Shading
           && Math.Abs(first.IndentLeft - second.IndentLeft) < .1
           && Math.Abs(first.IndentRight - second.IndentRight) < .1;

    /// <summary>List paragraphs automatically lose their gap between each other, while explicit spacing remains.</summary>
    private double SpaceAfter(DocumentLine line, ParagraphFormat format)
    {
        // List items followed by another list item get no gap unless space after is set
        // explicitly.
        if (!format.SpaceAfter.HasValue && format.List != ListKind.None
            && line.NextLine is { } next && state.GetParagraphFormat(next).List != ListKind.None)
            return 0;
        return state.SpaceAfter(format);
    }

    /// <summary>Returns the paragraph mark's document offset for any line ending, including Enter at EOF.</summary>
    private static int ParagraphMarkOffset(DocumentLine line) => line.DelimiterLength > 0
        ? line.EndOffset : line.Length > 0 ? line.EndOffset - 1 : Math.Max(0, line.Offset - 1);
    private static readonly Dictionary<(Typeface Typeface, double Size), double> TextHeights = [];
    /// <summary>Justifies the line through the internal inter-word justification; failures leave it unjustified.</summary>
    private static void Justify(TextLine line, double width)
    {
        // Any reflection or cast failure leaves the line unjustified instead of failing the
        // layout.
        try
        { line.Justify((JustificationProperties)Activator.CreateInstance(InterWordJustification!, width)!); }
        catch (Exception ex) when (ex is System.Reflection.TargetInvocationException
            or MissingMethodException or InvalidCastException) { }
    }

    /// <summary>Measures and caches the text height for a typeface and size.</summary>
    private static double TextHeight(TextRunProperties properties)
    {
        // Sizes are rounded to two decimals so near-equal sizes share one cached measurement.
        var key = (properties.Typeface, Math.Round(
            properties.FontRenderingEmSize, 2));
        if (!TextHeights.TryGetValue(key, out var height))
        {
            // The sample holds a capital and a descender, so the height spans both.
            height = new global::Avalonia.Media.FormattedText("Xg", System.Globalization.CultureInfo.InvariantCulture,
                global::Avalonia.Media.FlowDirection.LeftToRight, properties.Typeface,
                properties.FontRenderingEmSize, null).Height;
            TextHeights[key] = height;
        }
        return height;
    }


    /// <summary>
    /// Replaces alignment, flow direction and default run. Every other property is forwarded to the
    /// wrapped properties.
    /// </summary>
    private sealed class RichParagraphProperties : TextParagraphProperties
    {
        private TextParagraphProperties inner;
        private TextAlignment alignment;
        private TextRunProperties defaultRun;
        private FlowDirection flowDirection;
        public RichParagraphProperties(TextParagraphProperties inner,
            TextAlignment alignment, TextRunProperties defaultRun,
            FlowDirection flowDirection)
        { this.inner = inner; this.alignment = alignment;
          this.defaultRun = defaultRun; this.flowDirection = flowDirection; }
        public override FlowDirection FlowDirection => flowDirection;
        public override TextAlignment TextAlignment => alignment;
        public override double LineHeight => inner.LineHeight;
        public override bool FirstLineInParagraph => inner.FirstLineInParagraph;
        public override bool AlwaysCollapsible => inner.AlwaysCollapsible;
        public override TextRunProperties DefaultTextRunProperties => defaultRun;
        public override TextDecorationCollection TextDecorations => inner.TextDecorations;
        public override TextWrapping TextWrapping => inner.TextWrapping;
        public override double Indent => inner.Indent;
        public override double ParagraphIndent => inner.ParagraphIndent;
        public override double DefaultIncrementalTab => inner.DefaultIncrementalTab;
        public override double LetterSpacing => inner.LetterSpacing;
    }
}
