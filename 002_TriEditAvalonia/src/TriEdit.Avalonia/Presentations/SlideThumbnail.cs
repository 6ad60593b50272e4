/*
 * Draws a slide scaled uniformly to fit the control, clipped to its bounds, and covers hidden
 * slides with a translucent white layer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Presentations;

// A small live rendering of one slide, for the navigation sidebar.
internal sealed class SlideThumbnail : Control
{
    public PresentationDocument? Presentation { get; set; }
    public Slide? Slide { get; set; }

    public override void Render(DrawingContext context)
    {
        if (Presentation is null || Slide is null) return;
        var native = SlideRenderer.SlideSize(Presentation);
        // The smaller ratio keeps the whole slide visible: a 960x540 slide in a 192x192 control
        // scales by 0.2 to 192x108, leaving space below.
        var scale = Math.Min(Bounds.Width / native.Width, Bounds.Height / native.Height);
        using (context.PushClip(new Rect(Bounds.Size)))
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            SlideRenderer.Draw(context, Presentation, Slide, null, null, false);
        // The overlay covers the whole control, not only the scaled slide area.
        if (Slide.Hidden)
            context.FillRectangle(new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
                new Rect(Bounds.Size));
    }
}
