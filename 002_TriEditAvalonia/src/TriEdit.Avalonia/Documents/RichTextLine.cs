using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using TriEdit.Core.Documents;
using TextRun = Avalonia.Media.TextFormatting.TextRun;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// A TextLine that is offset by a given number of pixels from its containing
/// visual line's paint origin. It adds paragraph spacing, a list marker, borders
/// and shading, and optional shadow and outline copies of its text.
/// </summary>
internal sealed class RichTextLine : TextLine
{
    /// <summary>
    /// TextBounds.Rectangle has no public setter; this reaches its private one so
    /// that bounds reported by the inner line can be shifted by the offset.
    /// </summary>
    private static readonly Action<TextBounds, Rect>? SetRectangle = CreateRectangleSetter();

    private TextLine inner;
    private double offsetX;
    private readonly double spaceBefore;
    private readonly double spaceAfter;
    private readonly double lineSpacing;
    private readonly FormattedText? marker;
    private readonly double markerLeft;
    private readonly RichLineBox? box;
    private readonly TextLine? shadowLine;
    private readonly TextLine? outlineLine;
    private readonly double? spacingBase;
    private RunPlace[]? _places;

    /// <summary>
    /// Position of one of this line's runs, with the text it covers and where it
    /// sits along the line.
    /// </summary>
    private readonly record struct RunPlace(int Start, int Length, double Left, double Width, TextRun Run)
    {
        /// <summary>
        /// An odd bidi level is right to left. Runs that aren't shaped count as left to right.
        /// </summary>
        public bool RightToLeft => Run is ShapedTextRun shaped && shaped.BidiLevel % 2 == 1;
    }

    public RichTextLine(TextLine inner, double offsetX, double spaceBefore, double spaceAfter,
        double lineSpacing, FormattedText? marker, double markerLeft, RichLineBox? box = null,
        TextLine? shadowLine = null, TextLine? outlineLine = null, double? spacingBase = null)
    {
        this.inner = inner;
        this.offsetX = offsetX;
        this.spaceBefore = spaceBefore;
        this.spaceAfter = spaceAfter;
        this.lineSpacing = lineSpacing;
        this.marker = marker;
        this.markerLeft = markerLeft;
        this.box = box;
        this.shadowLine = shadowLine;
        this.outlineLine = outlineLine;
        this.spacingBase = spacingBase;
    }

    /// <summary>
    /// The height of the text with line spacing applied, without the paragraph's
    /// space before and after.
    /// </summary>
    private double SpacedHeight =>
        Math.Max(1, this.inner.Height + (this.lineSpacing - 1) * (this.spacingBase ?? this.inner.Height));

    public TextLine Inner => this.inner;

    public override IReadOnlyList<TextRun> TextRuns => this.inner.TextRuns;

    public override int FirstTextSourceIndex => this.inner.FirstTextSourceIndex;

    public override int Length => this.inner.Length;

    public override TextLineBreak? TextLineBreak => this.inner.TextLineBreak;

    /// <summary>
    /// The text is drawn below the space before, so the baseline moves down with it.
    /// </summary>
    public override double Baseline => this.inner.Baseline + this.spaceBefore;

    public override double Extent => this.inner.Extent;

    public override bool HasCollapsed => this.inner.HasCollapsed;

    public override bool HasOverflowed => this.inner.HasOverflowed;

    public override double Height => SpacedHeight + this.spaceBefore + this.spaceAfter;

    public override int NewLineLength => this.inner.NewLineLength;

    public override double OverhangAfter => this.inner.OverhangAfter;

    public override double OverhangLeading => this.inner.OverhangLeading;

    public override double OverhangTrailing => this.inner.OverhangTrailing;

    public override double Start => this.inner.Start + this.offsetX;

    public override int TrailingWhitespaceLength => this.inner.TrailingWhitespaceLength;

    /// <summary>
    /// Width counts the offset, because the text ends that far to the right.
    /// </summary>
    public override double Width => this.inner.Width + this.offsetX;

    public override double WidthIncludingTrailingWhitespace =>
        this.inner.WidthIncludingTrailingWhitespace + this.offsetX;

    /// <summary>
    /// Draws the paragraph's borders, then the shadow and outline copies of the
    /// text, the text itself and the list marker.
    /// </summary>
    public override void Draw(DrawingContext drawingContext, Point lineOrigin)
    {
        if (this.box is not null)
            DrawBox(drawingContext, lineOrigin, this.box);

        var origin = new Point(lineOrigin.X + this.offsetX, lineOrigin.Y + this.spaceBefore);
        // The shadow is drawn before the text so the text covers it. It sits 1.4 px down and to
        // the right.
        this.shadowLine?.Draw(drawingContext, origin + new Point(1.4, 1.4));

        // Eight copies 0.85 px around the text, drawn before it, leave only a thin rim visible.
        if (this.outlineLine is not null)
            foreach (var (dx, dy) in new (double, double)[]
                     { (-0.85, 0), (0.85, 0), (0, -0.85), (0, 0.85),
                       (-0.85, -0.85), (0.85, 0.85), (-0.85, 0.85), (0.85, -0.85) })
                this.outlineLine.Draw(drawingContext, origin + new Point(dx, dy));

        this.inner.Draw(drawingContext, origin);

        if (this.marker is not null)
        {
            // The marker's baseline is aligned to the text's. With a text baseline of 14, a marker
            // baseline of 12 and 6 px before, the marker's top is 8 px below the origin.
            var markerY = lineOrigin.Y + this.spaceBefore + this.inner.Baseline - this.marker.Baseline;
            drawingContext.DrawText(this.marker, new Point(lineOrigin.X + this.markerLeft, markerY));
        }
    }

    /// <summary>
    /// Fills the paragraph's shading behind this line's text.
    /// </summary>
    public void DrawShading(DrawingContext context, Point origin)
    {
        var shading = this.box?.Shading;
        if (shading is null)
            return;

        var area = BoxArea(origin, this.box!);
        if (area.Width > 0 && area.Height > 0)
            context.FillRectangle(shading, area, 0);
    }

    /// <summary>
    /// The box the paragraph draws behind itself: from just above its text to just
    /// below it, or to the edge of the line where it joins the paragraph before or
    /// after, and out to its indents.
    /// </summary>
    private Rect BoxArea(Point origin, RichLineBox decoration)
    {
        var top = origin.Y + this.spaceBefore;
        var bottom = top + this.SpacedHeight;
        // A box joined to the paragraph before reaches the top of the line, including the space
        // before; otherwise it starts 1 px above the text. A joined bottom goes 1 px past the
        // line, so it overlaps the next box.
        var spaceAbove = decoration.JoinsPrevious ? origin.Y : top - 1;
        var spaceBelow = decoration.JoinsNext ? origin.Y + this.Height + 1 : bottom + 1;
        var left = origin.X + decoration.Left;
        var right = origin.X + decoration.Right;
        // The size is clamped at zero when the right indent lies left of the left one.
        return new Rect(left, spaceAbove, Math.Max(0, right - left), Math.Max(0, spaceBelow - spaceAbove));
    }

    private void DrawBox(DrawingContext context, Point origin, RichLineBox decoration)
    {
        var area = BoxArea(origin, decoration);
        if (area.Width <= 0 || area.Height <= 0)
            return;

        var left = area.Left;
        var spaceAbove = area.Top;
        var right = area.Right;
        var spaceBelow = area.Bottom;

        var borders = decoration.Borders;
        if (borders is null || !borders.Any)
            return;

        // The border is never thinner than one pixel.
        var pen = Pen(borders.Color, Math.Max(1, DocumentUnits.PointsToPixels(borders.Width)));
        if (borders.Left)
            context.DrawLine(pen, new Point(left, spaceAbove), new Point(left, spaceBelow));
        if (borders.Right)
            context.DrawLine(pen, new Point(right, spaceAbove), new Point(right, spaceBelow));
        // Top and bottom borders are drawn only on a paragraph's first and last lines, and never
        // where boxes join.
        if (borders.Top && decoration.IsFirst && !decoration.JoinsPrevious)
            context.DrawLine(pen, new Point(left, spaceAbove), new Point(right, spaceAbove));
        if (borders.Bottom && decoration.IsLast && !decoration.JoinsNext)
            context.DrawLine(pen, new Point(left, spaceBelow), new Point(right, spaceBelow));
    }

    private static IPen Pen(string color, double width)
    {
        // Pens are shared by colour and width across all lines, in one static cache.
        if (!Pens.TryGetValue((color, width), out var pen))
        {
            pen = new Pen(RichTextResources.Brush(color), width);
            Pens[(color, width)] = pen;
        }

        return pen;
    }

    public override TextLine Collapse(params TextCollapsingProperties[] collapsingPropertiesList)
        => new RichTextLine(inner.Collapse(collapsingPropertiesList), offsetX, spaceBefore,
            spaceAfter, lineSpacing, marker, markerLeft, box, spacingBase: spacingBase);

public override void Justify(JustificationProperties justificationProperties)
    {
        this.inner.Justify(justificationProperties);
        this.shadowLine?.Justify(justificationProperties);
        this.outlineLine?.Justify(justificationProperties);
        // Justifying changes run widths, so cached places are cleared and rebuilt on the next
        // query.
        this._places = null;
    }

    public override CharacterHit GetCharacterHitFromDistance(double distance)
        => this.inner.GetCharacterHitFromDistance(distance - this.offsetX);

    public override double GetDistanceFromCharacterHit(CharacterHit characterHit)
        => (BidiDistance(characterHit) ?? this.inner.GetDistanceFromCharacterHit(characterHit)) + this.offsetX;

    /// <summary>
    /// The distance of a caret stop from the left edge of the inner line, or null
    /// when the line has no right-to-left runs to place it by.
    /// </summary>
    private double? BidiDistance(CharacterHit hit)
    {
        this._places ??= LocateRuns();
        var places = this._places;
        if (places.Length == 0)
            return null;

        var index = hit.FirstCharacterIndex;
        foreach (var place in places)
        {
            if (index < place.Start || index >= place.Start + place.Length)
                continue;

            // A shaped run measures the stop inside its own glyph run, which accounts for
            // direction. Any other run counts as its left edge, or as its full width once the stop
            // is past its first character.
            return place.Run is ShapedTextRun shaped
                ? place.Left + shaped.GlyphRun.GetDistanceFromCharacterHit(
                    new CharacterHit(index - place.Start, hit.TrailingLength))
                : place.Left + (index > place.Start || hit.TrailingLength > 0 ? place.Width : 0);
        }

        // A stop before the line falls at the start of its first run, and a stop
        // past it at the end of its last run.
        var first = places.MinBy(place => place.Start);
        var last = places.MaxBy(place => place.Start);
        // For a right-to-left run, the text's start is at its right edge and its end is at its
        // left edge.
        return index < first.Start
            ? first.RightToLeft ? first.Left + first.Width : first.Left
            : last.RightToLeft ? last.Left : last.Left + last.Width;
    }

    /// <summary>
    /// Where each run of inner sits along the line, in the order of its text. Empty
    /// when the line has no right-to-left runs or its runs cannot be matched to the
    /// text they cover.
    /// </summary>
    private RunPlace[] LocateRuns()
    {
        var runs = this.inner.TextRuns;
        // Without a right-to-left run the result is empty, so callers use the inner line.
        if (!runs.Any(run => run is ShapedTextRun shaped && shaped.BidiLevel % 2 == 1))
            return Array.Empty<RunPlace>();

        var slots = new List<(int Index, double Left, double Width, TextRun Run)>();
        var position = this.inner.Start;
        foreach (var run in runs)
        {
            var width = run is DrawableTextRun drawable ? drawable.Size.Width : 0;
            if (width > 0 && run.Length > 0)
                slots.Add((this.inner.GetCharacterHitFromDistance(position + width / 2).FirstCharacterIndex,
                    position, width, run));
            position += width;
        }

        // Sorting by the probed index puts the runs back into text order, so starts can be summed
        // from the line's first index.
        slots.Sort((a, b) => a.Index.CompareTo(b.Index));
        var places = new RunPlace[slots.Count];
        var start = this.inner.FirstTextSourceIndex;
        for (var index = 0; index < slots.Count; index++)
        {
            var (at, left, width, run) = slots[index];
            // The probed index must fall inside the range this run is given by summing lengths. If
            // any run fails that check, all places are dropped and callers use the inner line's
            // own measurements.
            if (at < start || at >= start + run.Length)
                return Array.Empty<RunPlace>();
            // The start comes from the running sum, not from the probe. For example, with the
            // first index at 10 and lengths 4 and 3, the starts are 10 and 14.
            places[index] = new RunPlace(start, run.Length, left, width, run);
            start += run.Length;
        }

        return places;
    }

    public override CharacterHit GetNextCaretCharacterHit(CharacterHit characterHit)
        => this.inner.GetNextCaretCharacterHit(characterHit);

    public override CharacterHit GetPreviousCaretCharacterHit(CharacterHit characterHit)
        => this.inner.GetPreviousCaretCharacterHit(characterHit);

    public override CharacterHit GetBackspaceCaretCharacterHit(CharacterHit characterHit)
        => this.inner.GetBackspaceCaretCharacterHit(characterHit);

    public override IReadOnlyList<TextBounds> GetTextBounds(int firstTextSourceCharacterIndex, int textLength)
    {
        // Lines with right-to-left runs get their bounds from the runs' own places.
        var runs = this._places ??= LocateRuns();
        // If the constructor can't be found, no custom bounds can be built and the inner line's
        // bounds are used.
        if (runs.Length != 0 && BoundsConstructor is not null)
            return BidiBounds(runs, firstTextSourceCharacterIndex,
                firstTextSourceCharacterIndex + textLength);

        var bounds = inner.GetTextBounds(firstTextSourceCharacterIndex, textLength);
        // This rewrites, in place, the bounds objects the inner line returned.
        if (offsetX != 0 && SetRectangle is not null)
            foreach (var bound in bounds)
                SetRectangle(bound, bound.Rectangle.Translate(new Vector(offsetX, 0)));
        return bounds;
    }

    public override void Dispose()
    {
        // The shadow and outline lines belong to this line and are disposed with it.
        this.inner.Dispose();
        this.shadowLine?.Dispose();
        this.outlineLine?.Dispose();
    }

    /// <summary>
    /// The bounds of each run's share of the given range, from left to right, with
    /// ranges that touch merged into one.
    /// </summary>
    private List<TextBounds> BidiBounds(RunPlace[] places, int start, int end)
    {
        var items = new List<(double Left, double Right, FlowDirection Flow)>();
        foreach (var place in places.OrderBy(place => place.Left))
        {
            var first = Math.Max(start, place.Start);
            var last  = Math.Min(end, place.Start + place.Length);
            if (first >= last)
                continue;
            // A is the leading edge of the first character and b is the trailing edge of the last.
            // In a right-to-left run a lies to the right of b, hence the min and max.
            var a = BidiDistance(new CharacterHit(first, 0)) ?? 0;
            var b = BidiDistance(new CharacterHit(last - 1, 1)) ?? 0;
            var left  = Math.Min(a, b) + offsetX;
            var right = Math.Max(a, b) + offsetX;
            var direction = place.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // Pieces closer than half a pixel are merged. The merged piece keeps the direction of
            // the leftmost one.
            if (items.Count > 0 && Math.Abs(items[^1].Right - left) < 0.5)
                items[^1] = (items[^1].Left, right, items[^1].Flow);
            else
                items.Add((left, right, direction));
        }

        return items
            .Select(item => (TextBounds)BoundsConstructor!.Invoke(new object[]
            {
                new Rect(item.Left, 0, item.Right - item.Left, inner.Height),
                item.Flow,
                new List<TextRunBounds>()
            }))
            .ToList();
    }

    private static Action<TextBounds, Rect>? CreateRectangleSetter()
    {
        // Passing true also finds a non-public setter. If there is none, bounds are returned
        // unshifted.
        var setter = typeof(TextBounds).GetProperty("Rectangle")?.GetSetMethod(true);
        if (setter is not null)
            return (Action<TextBounds, Rect>)Delegate.CreateDelegate(typeof(Action<TextBounds, Rect>), setter);
        return null;
    }

    private static readonly Dictionary<(string Color, double Width), IPen> Pens = new();

    /// <summary>
    /// TextBounds has no public constructor, so custom bounds are built through
    /// this one.
    /// </summary>
    private static readonly ConstructorInfo? BoundsConstructor = typeof(TextBounds)
        .GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .FirstOrDefault(constructor =>
            constructor.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(new[] { typeof(Rect), typeof(FlowDirection), typeof(IList<TextRunBounds>) }));
}
