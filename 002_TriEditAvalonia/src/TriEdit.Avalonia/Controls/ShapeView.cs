/*
 * Draws a ShapeModel inside the control's bounds. Render insets the bounds so the stroke fits,
 * gets the outline from CreateGeometry (or draws a line from bottom-left to top-right), then
 * centres any label text over it. Colour strings that fail to parse are drawn gray.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TriEdit.Core.Documents;
using TriEdit.Avalonia.Documents;

namespace TriEdit.Avalonia.Controls;

/// <summary>Draws the shared shape model with its styles.</summary>
internal sealed class ShapeView : Control
{
    public static readonly StyledProperty<ShapeModel?> ShapeProperty =
        AvaloniaProperty.Register<ShapeView, ShapeModel?>(nameof(Shape));

    /// <summary>
    /// Setting Shape to a different value invalidates the visual, so Render runs again.
    /// </summary>
    static ShapeView() => AffectsRender<ShapeView>(ShapeProperty);
    public ShapeModel? Shape { get => GetValue(ShapeProperty); set => SetValue(ShapeProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Shape is not { } shape)
        {
            return;
        }
        var strokeWidth = Math.Max(0, shape.StrokeThickness);
        // The pen is centred on the path, so insetting by half the stroke plus half a pixel keeps
        // the outline inside the control. Example: a 4 px stroke on 100x50 gives a 95x45 rectangle
        // at (2.5, 2.5).
        var bounds = new Rect(Bounds.Size).Deflate(strokeWidth / 2 + 0.5);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        var fill = Brush(shape.Fill);
        var stroke = strokeWidth > 0 ? new Pen(Brush(shape.Stroke), strokeWidth) : null;
        var geometry = CreateGeometry(shape.Kind, bounds);
        if (shape.Kind == ShapeKind.Line)
        {
            // A line has no fill, so a zero stroke still draws at 2 px.
            context.DrawLine(stroke ?? new Pen(Brush(shape.Stroke), 2), bounds.BottomLeft, bounds.TopRight);
        }
        else
        {
            context.DrawGeometry(fill, stroke, geometry);
        }
        // Lines get no label. Without a set font size, the size follows the shape height, clamped
        // to 9..28. Example: a height of 60 gives 15.
        if (!string.IsNullOrWhiteSpace(shape.Text) && shape.Kind != ShapeKind.Line)
        {
            // The model stores text size in points.
            var size = shape.FontSize is { } typed ? DocumentUnits.PointsToPixels(typed) : Math.Clamp(bounds.Height / 4, 9, 28);
            var typeface = RichTextResources.Typeface(shape.FontFamily ?? "Calibri", shape.Bold, shape.Italic);
            // The text wraps inside 6 px of padding on each side, matching the X + 6 origin below.
            // The width never goes under 10.
            var text = new FormattedText(shape.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, size, Brush(shape.TextColor)) { MaxTextWidth = Math.Max(10, bounds.Width - 12), TextAlignment = TextAlignment.Center };
            if (shape.Underline)
            {
                text.SetTextDecorations(TextDecorations.Underline);
            }
            // Shape labels are drawn without ligatures.
            RichTextResources.WithoutLigatures(text);
            // The clip covers the whole control, not the inset rectangle, so text may reach the
            // stroke area but is cut off at the control's edges.
            using var _ = context.PushClip(new Rect(Bounds.Size));
            context.DrawText(text, new Point(bounds.X + 6, bounds.Y + (bounds.Height - text.Height) / 2));
        }
    }

    public static Geometry CreateGeometry(ShapeKind kind, Rect bounds)
    {
        switch (kind)
        {
            case ShapeKind.Ellipse:
                return new EllipseGeometry(bounds);
            case ShapeKind.RoundedRectangle:
                // The corner radius is a sixth of the shorter side. Example: 60x30 gives 5.
                var radius = Math.Min(bounds.Width, bounds.Height) / 6;
                return new RectangleGeometry(bounds, radius, radius);
            case ShapeKind.Triangle:
                return Polygon([new Point(bounds.Center.X, bounds.Top), bounds.BottomRight, bounds.BottomLeft]);
            case ShapeKind.Arrow:
                // The shaft is half the height thick. The head is as wide as the height, but never
                // more than half the width.
                var shaftHalf = bounds.Height / 4;
                var headWidth = Math.Min(bounds.Width / 2, bounds.Height);
                return Polygon(
                [
                    new Point(bounds.Left, bounds.Center.Y - shaftHalf),
                    new Point(bounds.Right - headWidth, bounds.Center.Y - shaftHalf),
                    new Point(bounds.Right - headWidth, bounds.Top),
                    new Point(bounds.Right, bounds.Center.Y),
                    new Point(bounds.Right - headWidth, bounds.Bottom),
                    new Point(bounds.Right - headWidth, bounds.Center.Y + shaftHalf),
                    new Point(bounds.Left, bounds.Center.Y + shaftHalf),
                ]);
            case ShapeKind.Star:
                var points = new List<Point>();
                for (var point = 0; point < 10; point++)
                {
                    // The ten points start at the top (-π/2) and step 36°, alternating between the
                    // outer edge (scale 1) and 40% of it. Together they make a five-pointed star
                    // fitted to the bounds' ellipse.
                    var angle = -Math.PI / 2 + point * Math.PI / 5;
                    var scale = point % 2 == 0 ? 1 : 0.4;
                    points.Add(new Point(bounds.Center.X + bounds.Width / 2 * scale * Math.Cos(angle), bounds.Center.Y + bounds.Height / 2 * scale * Math.Sin(angle)));
                }
                return Polygon(points);
            case ShapeKind.Line:
                return new LineGeometry(bounds.BottomLeft, bounds.TopRight);
            default:
                return new RectangleGeometry(bounds);
        }
    }

    private static Geometry Polygon(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // The figure is filled, and closing it joins the last point back to the first. The list
        // must hold at least one point.
        context.BeginFigure(points[0], true);
        foreach (var point in points.Skip(1))
        {
            context.LineTo(point);
        }
        context.EndFigure(true);
        return geometry;
    }

    /// <summary>
    /// A null or unparsable colour falls back to gray.
    /// </summary>
    private static IBrush Brush(string? color) => Color.TryParse(color, out var parsed) ? new SolidColorBrush(parsed, 1) : Brushes.Gray;
}
