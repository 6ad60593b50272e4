using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Controls;

/// <summary>A thumbnail page whose shaded frame is that sheet's print area: a
/// live version of the sketch Page Setup shows, here kept in step with the
/// margin boxes and shared with every preset's row.</summary>
internal sealed class MarginPreview : Control
{
    public static readonly StyledProperty<PageMargins> MarginsProperty =
        AvaloniaProperty.Register<MarginPreview, PageMargins>(nameof(Margins), PageMargins.Normal);

    public static readonly StyledProperty<Size> PageSizeProperty =
        AvaloniaProperty.Register<MarginPreview, Size>(nameof(PageSize), new Size(DocumentPreview.PageWidthPoints, DocumentPreview.PageHeightPoints));

    private static readonly IBrush Sheet = Brushes.White;
    private static readonly IPen SheetEdge = new Pen(new SolidColorBrush(Color.Parse("#8A8F98")));
    private static readonly IPen MarginLine = new Pen(
        new SolidColorBrush(Color.Parse("#2F7FE0")), 1, new DashStyle(new[] { 2d, 2d }, 0));
    private static readonly IBrush TextLine = new SolidColorBrush(Color.Parse("#C5CAD3"));

    static MarginPreview() => AffectsRender<MarginPreview>(MarginsProperty, PageSizeProperty);

    public PageMargins Margins
    {
        get => GetValue(MarginsProperty);
        set => SetValue(MarginsProperty, value);
    }

    public Size PageSize
    {
        get => GetValue(PageSizeProperty);
        set => SetValue(PageSizeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        Size page = PageSize;
        if (page.Width <= 0 || page.Height <= 0 || Bounds.Width <= 2 || Bounds.Height <= 2) return;
        double scale = Math.Min((Bounds.Width - 2) / page.Width, (Bounds.Height - 2) / page.Height);
        Rect sheet = new((Bounds.Width - page.Width * scale) / 2, (Bounds.Height - page.Height * scale) / 2,
            page.Width * scale, page.Height * scale);
        context.DrawRectangle(Sheet, SheetEdge, sheet.Deflate(0.5));

        // The print area, filled with stand-in lines of text and framed by a dashed rule.
        PageMargins m = Margins;
        Rect area = new(sheet.X + m.Left * scale, sheet.Y + m.Top * scale,
            Math.Max(1, (page.Width - m.Left - m.Right) * scale),
            Math.Max(1, (page.Height - m.Top - m.Bottom) * scale));
        double pitch = Math.Max(2.5, Math.Min(6, area.Height / 9));
        double stroke = Math.Max(1, pitch * 0.38);
        int row = 0;
        for (double y = area.Y + pitch * 0.6; y + stroke <= area.Bottom; y += pitch, row++)
        {
            // Not every line runs full width: a paragraph's last line is short,
            // which is what shows that this frame is making the text wrap.
            double length = row % 5 == 4 ? area.Width * 0.62 : area.Width;
            context.DrawRectangle(TextLine, null, new Rect(area.X, y, length, stroke));
        }
        context.DrawRectangle(null, MarginLine, area);
    }
}
