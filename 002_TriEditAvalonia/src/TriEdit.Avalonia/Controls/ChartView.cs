using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Controls;

/// <summary>
/// Draws a <see cref="ChartModel"/>: its title, then columns, bars or lines against a value axis
/// with the category names below, or a pie of the first series; a legend names the series.
/// </summary>
internal sealed class ChartView : Control
{
    private static readonly IBrush[] SeriesBrushes = new[] { "#4472C4", "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47" }
        .Select(hex => (IBrush)new SolidColorBrush(Color.Parse(hex))).ToArray();
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.Parse("#BFBFBF")), 1);
    private static readonly Typeface LabelFace = new("Calibri, Carlito, Arial, sans-serif");

    public ChartModel? Chart { get; init; }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (Chart is not { } chart || size.Width < 20 || size.Height < 20) return;

        double top = 4;
        if (!string.IsNullOrWhiteSpace(chart.Title))
        {
            var title = Text(chart.Title, 14, Brushes.Black);
            context.DrawText(title, new Point((size.Width - title.Width) / 2, top));
            top += title.Height + 4;
        }

        // the legend, one swatch and name per series (per category for a pie), along the bottom
        var names = chart.Kind == ChartKind.Pie ? chart.Categories : chart.Series.Select(series => series.Name).ToList();
        double x = 6, bottom = size.Height - 18;
        for (var i = 0; i < names.Count; i++)
        {
            var name = Text(names[i], 10, Brushes.DimGray);
            context.FillRectangle(SeriesBrushes[i % SeriesBrushes.Length], new Rect(x, bottom + 4, 8, 8));
            context.DrawText(name, new Point(x + 11, bottom + 8 - name.Height / 2));
            x += name.Width + 22;
        }

        // The left margin of 30 leaves room for bar labels, and Math.Max keeps the plot size
        // positive.
        var plot = new Rect(30, top, Math.Max(1, size.Width - 36), Math.Max(1, bottom - top - 16));
        if (chart.Kind == ChartKind.Pie) DrawPie(context, chart, plot);
        else DrawAxes(context, chart, plot);
    }

    private static void DrawPie(DrawingContext context, ChartModel chart, Rect plot)
    {
        // Negative values are clamped to zero so they take no slice and do not shrink the total.
        var values = chart.Series.FirstOrDefault()?.Values.Select(value => Math.Max(0, value)).ToList() ?? [];
        var total = values.Sum();
        if (total <= 0) return;

        var radius = Math.Min(plot.Width, plot.Height) / 2;
        var centre = plot.Center;
        // Slices start at twelve o'clock and run clockwise.
        double angle = -Math.PI / 2;
        for (var i = 0; i < values.Count; i++)
        {
            var sweep = values[i] / total * 2 * Math.PI;
            // A slice that holds the whole total would start and end at the same point, and an arc
            // between them draws nothing, so a full circle is drawn instead.
            if (values[i] >= total)
            {
                context.DrawEllipse(SeriesBrushes[i % SeriesBrushes.Length], new Pen(Brushes.White, 1), centre, radius, radius);
                break;
            }
            var geometry = new StreamGeometry();
            using (var figure = geometry.Open())
            {
                figure.BeginFigure(centre, true);
                figure.LineTo(centre + new Point(Math.Cos(angle), Math.Sin(angle)) * radius);
                figure.ArcTo(centre + new Point(Math.Cos(angle + sweep), Math.Sin(angle + sweep)) * radius,
                    new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise);
                figure.EndFigure(true);
            }
            context.DrawGeometry(SeriesBrushes[i % SeriesBrushes.Length], new Pen(Brushes.White, 1), geometry);
            angle += sweep;
        }
    }

    private static void DrawAxes(DrawingContext context, ChartModel chart, Rect plot)
    {
        var values = chart.Series.SelectMany(series => series.Values).ToList();
        // The range always includes zero so columns grow from the zero line. With values from -2
        // to 5 the axis spans -2..5; with no values it spans 0..1.
        double low = Math.Min(0, values.DefaultIfEmpty(0).Min()), high = Math.Max(0, values.DefaultIfEmpty(1).Max());
        // When every value is zero the span would be zero, and Along would divide by it.
        if (high - low <= 0) high = low + 1;
        // A series longer than the category list still gets slots, just without names.
        var categories = Math.Max(chart.Categories.Count, chart.Series.Select(series => series.Values.Count).DefaultIfEmpty(0).Max());
        if (categories == 0) return;

        var horizontal = chart.Kind == ChartKind.Bar;
        var length = horizontal ? plot.Width : plot.Height;
        // Along gives the distance from the low end of the value axis. Vertical charts subtract it
        // from plot.Bottom because screen y grows downward.
        double Along(double value) => (value - low) / (high - low) * length;
        var slot = (horizontal ? plot.Height : plot.Width) / categories;

        // the value axis's zero line, and the category names along the other side
        var zero = Along(0);
        context.DrawLine(AxisPen, horizontal ? new Point(plot.Left + zero, plot.Top) : new Point(plot.Left, plot.Bottom - zero),
            horizontal ? new Point(plot.Left + zero, plot.Bottom) : new Point(plot.Right, plot.Bottom - zero));
        for (var c = 0; c < chart.Categories.Count && c < categories; c++)
        {
            var label = Text(chart.Categories[c], 10, Brushes.DimGray);
            context.DrawText(label, horizontal
                ? new Point(plot.Left - label.Width - 3, plot.Top + slot * (c + 0.5) - label.Height / 2)
                : new Point(plot.Left + slot * (c + 0.5) - label.Width / 2, plot.Bottom + 2));
        }

        for (var s = 0; s < chart.Series.Count; s++)
        {
            var brush = SeriesBrushes[s % SeriesBrushes.Length];
            var series = chart.Series[s].Values;
            if (chart.Kind == ChartKind.Line)
            {
                var pen = new Pen(brush, 2);
                // Points sit at slot centres, and a series with one value draws no line.
                for (var c = 1; c < series.Count; c++)
                    context.DrawLine(pen, new Point(plot.Left + slot * (c - 0.5), plot.Bottom - Along(series[c - 1])),
                        new Point(plot.Left + slot * (c + 0.5), plot.Bottom - Along(series[c])));
                continue;
            }

            // columns or bars: the series side by side in each category's slot
            var width = slot * 0.7 / chart.Series.Count;
            for (var c = 0; c < series.Count; c++)
            {
                var from = Math.Min(zero, Along(series[c]));
                var extent = Math.Abs(Along(series[c]) - zero);
                var across = slot * (c + 0.15) + width * s;
                context.FillRectangle(brush, horizontal
                    ? new Rect(plot.Left + from, plot.Top + across, extent, width)
                    : new Rect(plot.Left + across, plot.Bottom - from - extent, width, extent));
            }
        }
    }

    private static FormattedText Text(string text, double size, IBrush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, size, brush);
}
