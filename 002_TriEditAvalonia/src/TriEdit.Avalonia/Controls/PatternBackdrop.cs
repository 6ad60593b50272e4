using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using TriEdit.Avalonia.Appearance;

namespace TriEdit.Avalonia.Controls;

/// <summary>Tiles an <see cref="InterfacePattern"/> across whatever it sits on. Clipped
/// to its own bounds: this is a <i>page</i>, so a pattern bleeding past the sheet would
/// too, and would paint over whatever drawn next.</summary>
public sealed class PatternBackdrop : Control
{
    public static readonly StyledProperty<InterfacePattern> PatternProperty =
        AvaloniaProperty.Register<PatternBackdrop, InterfacePattern>(nameof(Pattern), InterfacePattern.None);

    public static readonly StyledProperty<Color> TintProperty =
        AvaloniaProperty.Register<PatternBackdrop, Color>(nameof(Tint), InterfaceColors.Teal.Accent);

    public static readonly StyledProperty<bool> IsDarkProperty =
        AvaloniaProperty.Register<PatternBackdrop, bool>(nameof(IsDark), true);

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<PatternBackdrop, double>(nameof(Zoom), 1.0);

    public static readonly StyledProperty<bool> FollowsWindowProperty =
        AvaloniaProperty.Register<PatternBackdrop, bool>(nameof(FollowsWindow), true);

    static PatternBackdrop()
    {
        AffectsRender<PatternBackdrop>(PatternProperty, TintProperty, IsDarkProperty, ZoomProperty, FollowsWindowProperty);
        InputElement.IsHitTestVisibleProperty.OverrideDefaultValue<PatternBackdrop>(false);
        ClipToBoundsProperty.OverrideDefaultValue<PatternBackdrop>(true);
    }

    public InterfacePattern Pattern { get => GetValue(PatternProperty); set => SetValue(PatternProperty, value); }
    public Color Tint { get => GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public bool IsDark { get => GetValue(IsDarkProperty); set => SetValue(IsDarkProperty, value); }

    /// <summary>This backdrop's own zoom of its tile, for one that stands a
    /// small way off the sheet - the ruler's white band does, and at full size
    /// it showed the repeat at a ninety-degree turn from the canvas behind it.
    /// Independent of the editor's zoom: growing the pattern
    /// with the page says *this document is large*, which is not what a margin
    /// band is saying.</summary>
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }

    /// <summary>Off for the tiles drawn OVER a surface rather than under one - there
    /// the alignment is to the sheet itself, and anchoring to the window would misplace it.</summary>
    public bool FollowsWindow { get => GetValue(FollowsWindowProperty); set => SetValue(FollowsWindowProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Pattern == InterfacePattern.None || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var zoom = System.Math.Clamp(Zoom, 0.25, 2);
        var tile = PatternTiles.Get(Pattern, Tint, IsDark, scaling * zoom);
        if (tile is null) return;

        double tileW = PatternArt.TileWidth * zoom;
        double tileH = PatternArt.TileHeight * zoom;

        // The tile is anchored to the WINDOW, not to this surface. Drawn from our own
        // origin a pattern would realign wherever it starts on every resize and at every
        // place it is repeated on screen - two hatching directions visibly out of step.
        // Asking where the window's origin sits on us and offsetting by that pins it to
        // one place on the desktop: resize or scroll and nothing slides.
        Point origin = FollowsWindow && TopLevel.GetTopLevel(this) is { } top
            ? this.TranslatePoint(new Point(0, 0), top) ?? default
            : default;
        double offX = -Wrap(origin.X, tileW);
        double offY = -Wrap(origin.Y, tileH);

        using (context.PushClip(new Rect(Bounds.Size)))
            for (double y = offY; y < Bounds.Height; y += tileH)
                for (double x = offX; x < Bounds.Width; x += tileW)
                    context.DrawImage(tile, new Rect(x, y, tileW, tileH));
    }

    private static double Wrap(double value, double size) => ((value % size) + size) % size;
}
