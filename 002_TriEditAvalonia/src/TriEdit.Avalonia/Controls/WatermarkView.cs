using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TriEdit.Avalonia.Controls;

/// <summary>
/// A full-page watermark: the text is centred on the page, sized to fit it, and optionally
/// drawn along the page diagonal.
/// </summary>
internal sealed class WatermarkView : Control
{
    private static readonly Typeface WatermarkTypeface = new(new FontFamily(
        "Calibri, Carlito, Arial, Liberation Sans, sans-serif"), FontStyle.Normal, FontWeight.SemiBold);

    public string Text { get; init; } = string.Empty;

    public IBrush Foreground { get; init; } = Brushes.LightGray;

    public bool Diagonal { get; init; } = true;

    /// <summary>The font size, in device pixels, to draw <paramref name="text"/> at so it spans
    /// the page. Zero or negative when there is nothing to span.</summary>
    public static double FontSizeFor(string text, Size page, bool diagonal)
    {
        if (string.IsNullOrWhiteSpace(text) || page.Width <= 0 || page.Height <= 0)
        {
            return 0;
        }
        // Measured at a reference size: metrics scale linearly, so the size that spans a given
        // distance is that distance divided by the natural width.
        var measured = new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, WatermarkTypeface, 100, Brushes.Black);
        // For example, on an 800×600 page the diagonal target is 0.7 × 1000 = 700, and the
        // straight target is 640.
        var target = diagonal ? Math.Sqrt(page.Width * page.Width + page.Height * page.Height) * 0.7 : page.Width * 0.8;
        // Max(1, …) avoids dividing by zero for text that measures empty.
        var widthLimited = 100 * target / Math.Max(1, measured.WidthIncludingTrailingWhitespace);
        // The text height is capped at 42% of the shorter page side, so short words do not grow
        // too tall.
        var heightLimited = 100 * Math.Min(page.Width, page.Height) * 0.42 / Math.Max(1, measured.Height);
        // The result is always 10–170 here, so only the blank or empty-page check returns 0.
        return Math.Clamp(Math.Min(widthLimited, heightLimited), 10, 170);
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        var fontSize = FontSizeFor(Text, size, Diagonal);
        if (fontSize <= 0)
        {
            return;
        }
        var text = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, WatermarkTypeface, fontSize, Foreground);
        // Along the diagonal the text rises from the bottom-left towards the top-right.
        var angle = Diagonal ? -Math.Atan2(size.Height, size.Width) : 0;
        // The transform centres the text on the origin, rotates it there, then moves it to the
        // page centre. Reordering would rotate around the corner.
        var transform = Matrix.CreateTranslation(-text.WidthIncludingTrailingWhitespace / 2, -text.Height / 2)
            * Matrix.CreateRotation(angle) * Matrix.CreateTranslation(size.Width / 2, size.Height / 2);
        using var _ = context.PushClip(new Rect(size));
        using var __ = context.PushTransform(transform);
        context.DrawText(text, new Point(0, 0));
    }
}
