/*
 * Prints one page of a spreadsheet view. The page covers a range of rows and columns, draws the
 * cells and gridlines, overlays every chart that overlaps that range, and centres a footer line
 * below them. Two records carry a named cell style and a sheet name paired with a cell block and a
 * flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;
using TriEdit.Core.Spreadsheets;
using ClosedXML.Excel;
using Avalonia.Media.Imaging;
using Color = Avalonia.Media.Color;
using Pen = Avalonia.Media.Pen;
using ZXing;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private sealed class SheetPrintPage(SheetView view, int firstRow, int lastRow, int firstColumn, int lastColumn, bool gridlines, IReadOnlyList<SpreadsheetChart> charts, string footer, double footerTop) : Control
    {
        public override void Render(DrawingContext context)
        {
            view.DrawPage(context, firstRow, lastRow, firstColumn, lastColumn, new Point(), gridlines);
            var left = view.ColumnLeft(firstColumn);
            var top = view.RowTop(firstRow);
            // Chart ends are exclusive, so a chart covers rows FromRow through ToRow-1. A chart
            // with FromRow 5 and ToRow 10 covers rows 5–9, so a page starting at row 10 skips it.
            foreach (var chart in charts.Where(chart => chart.FromRow <= lastRow && chart.ToRow - 1 >= firstRow && chart.FromColumn <= lastColumn && chart.ToColumn - 1 >= firstColumn))
            {
                // The rectangle is offset by the page's first column and row, so the chart lands
                // in page coordinates. Width and height come from differences of column and row
                // edges.
                var rectangle = new Rect(view.ColumnLeft(chart.FromColumn) - left, view.RowTop(chart.FromRow) - top, view.ColumnLeft(chart.ToColumn) - view.ColumnLeft(chart.FromColumn), view.RowTop(chart.ToRow) - view.RowTop(chart.FromRow));
                var rendered = new ChartView { Chart = chart.Chart };
                // The chart view is not in the visual tree, so it must be measured and arranged
                // here before Render can lay out its contents.
                rendered.Measure(rectangle.Size);
                rendered.Arrange(new Rect(rectangle.Size));
                // These are using declarations inside the loop body, so the transform and clip pop
                // after each chart and don't stack onto the next one.
                using var transform = context.PushTransform(Matrix.CreateTranslation(rectangle.X, rectangle.Y));
                using var clip = context.PushClip(new Rect(rectangle.Size));
                context.FillRectangle(Brushes.White, new Rect(rectangle.Size));
                context.DrawRectangle(new Pen(new SolidColorBrush(Color.Parse("#BFBFBF")), lineJoin: PenLineJoin.Miter), new Rect(rectangle.Size));
                rendered.Render(context);
            }
            var footerText = new FormattedText(footer, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Calibri, Carlito, Inter"), 11, new SolidColorBrush(Color.Parse("#595959")));
            // The footer is centred across the control's full width and drawn 4 units below
            // footerTop.
            context.DrawText(footerText, new Point((Bounds.Width - footerText.Width) / 2, footerTop + 4));
        }
    }
    /// <summary>
    /// Border fields use ClosedXML's border-style enum, so a style's borders map directly onto
    /// workbook border settings.
    /// </summary>
    internal sealed record SheetCellStyle(string Name, string Group, string? Fill = null, string? Text = null, bool Bold = false, bool Italic = false, double? Size = null, XLBorderStyleValues? Box = null, XLBorderStyleValues? Top = null, XLBorderStyleValues? Bottom = null, string? BorderColor = null, string? NumberFormat = null);
    private sealed record SheetPainter(string SheetName, CellBlock Block, bool Sticky);
}
