/*
 * Shows a workbook's charts as draggable overlays on the active sheet and keeps them in step with
 * the sheet data. Also exports the visible sheets to a paged A4 PDF and responds when the view
 * model's workbook changes. RebuildSheetObjects creates one view per chart on the active sheet and
 * records each pair in _sheetObjectViews, which PositionSheetObjects later maps from cell anchors
 * to canvas rectangles. Every drag or menu edit goes through ReplaceChart, which swaps the entry
 * in book.Charts, pushes an undo step holding full before/after lists, and rebuilds the overlays.
 * Formula-engine exceptions from workbook commands are turned into a status message.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using SkiaSharp;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Only views recorded in _sheetObjectViews are taken off the overlay canvas, so any other
    /// children of the canvas stay in place.
    /// </summary>
    private void RebuildSheetObjects()
    {
        foreach (var (_, view) in _sheetObjectViews)
            SheetOverlayCanvas.Children.Remove(view);

        _sheetObjectViews.Clear();

        // With no workbook or no active sheet the overlay is left empty.
        if (Book is not { } book || _activeSheet is null)
        {
            return;
        }

        // Sheet names are compared ignoring case, so a chart stored under "sheet1" still appears
        // on "Sheet1".
        foreach (var chart in book.Charts.Where(chart =>
                     string.Equals(chart.SheetName, _activeSheet.Name,
                         StringComparison.OrdinalIgnoreCase)))
        {
            var view = CreateSheetChartView(chart);
            _sheetObjectViews.Add((chart, view));
            SheetOverlayCanvas.Children.Add(view);
        }

        PositionSheetObjects();
    }

    /// <summary>
    /// Each handler and menu item captures the chart record this view was built from, so after an
    /// edit the view is not patched; RebuildSheetObjects throws it away and creates a new one for
    /// the new record.
    /// </summary>
    private Control CreateSheetChartView(SpreadsheetChart chart)
    {
        var view = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#BFBFBF")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Child = new ChartView { Chart = chart.Chart },
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // dragStart also marks whether a drag is in progress: it stays null until a left press on
        // this view. dragCell holds the chart's top-left cell as it was at press time.
        Point? dragStart = null;
        CellRef dragCell = default;

        view.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(view).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The position is taken relative to SheetPanel, not the view, because the view itself
            // moves during the drag and would skew the delta.
            dragStart = e.GetPosition(SheetPanel);
            dragCell = new CellRef(chart.FromRow, chart.FromColumn);
            // Capturing the pointer keeps move and release events coming to this view after the
            // pointer leaves it.
            e.Pointer.Capture(view);
            view.BorderBrush = new SolidColorBrush(Color.Parse("#217346"));
            e.Handled = true;
        };
        view.PointerMoved += (_, e) =>
        {
            if (dragStart is not { } start)
            {
                return;
            }

            var delta = e.GetPosition(SheetPanel) - start;
            // This is only a live preview built from the anchor cell plus the pointer delta; the
            // chart record is not changed until release.
            var origin = SheetGrid.CellRect(dragCell.Row, dragCell.Column);
            Canvas.SetLeft(view, origin.Left + delta.X);
            Canvas.SetTop(view, origin.Top + delta.Y);
        };
        view.PointerReleased += (_, e) =>
        {
            if (dragStart is not { } start)
            {
                return;
            }

            var delta = e.GetPosition(SheetPanel) - start;
            dragStart = null;
            e.Pointer.Capture(null);
            view.BorderBrush = new SolidColorBrush(Color.Parse("#BFBFBF"));
            // A point 2 units inside the view's top-left corner picks the cell where the chart
            // lands.
            var hit = SheetGrid.HitTest(new Point(Canvas.GetLeft(view) + 2, Canvas.GetTop(view) + 2));
            // A drop outside the cell area, or a movement under 3 units in total (delta (1,1) sums
            // to 2), snaps the view back with no undo step. This also makes a plain click a no-op.
            if (hit.Header != SheetHeaderHit.Cell || Math.Abs(delta.X) + Math.Abs(delta.Y) < 3)
            {
                PositionSheetObjects();
                return;
            }

            // Both corners shift by the same offsets, so the chart keeps its size in cells: rows
            // 5–15, columns 2–8 dropped on row 7, column 4 become rows 7–17, columns 4–10.
            var rowOffset = hit.Row - chart.FromRow;
            var columnOffset = hit.Column - chart.FromColumn;
            var moved = chart with
            {
                FromRow = chart.FromRow + rowOffset,
                ToRow = chart.ToRow + rowOffset,
                FromColumn = chart.FromColumn + columnOffset,
                ToColumn = chart.ToColumn + columnOffset
            };
            ReplaceChart(chart, moved, "Chart moved.");
        };

        var menu = new ContextMenu();
        // There is one menu item for each ChartKind value; only the kind changes and the anchor is
        // kept.
        foreach (var kind in Enum.GetValues<ChartKind>())
        {
            menu.Items.Add(CreateContextMenuItem($"{kind} Chart", string.Empty, () =>
                ReplaceChart(chart, chart with
                {
                    Chart = chart.Chart with { Kind = kind }
                }, "Chart type changed.")));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Edit Title…", string.Empty, async () =>
        {
            var title = await PromptWindow.AskAsync(this, "Chart Title", "Title", chart.Chart.Title);
            if (title is not null)
            {
                ReplaceChart(chart, chart with { Chart = chart.Chart with { Title = title } }, "Chart title changed.");
            }
        }));
        // Keeps the top-left corner and grows the span by 2 columns and 4 rows.
        menu.Items.Add(CreateContextMenuItem("Larger", string.Empty, () =>
            ReplaceChart(chart, chart with
            {
                ToColumn = chart.ToColumn + 2,
                ToRow = chart.ToRow + 4
            }, "Chart resized.")));
        // Shrinks by the same steps but keeps a span of at least 2 columns and 4 rows: FromColumn
        // 3, ToColumn 6 gives Max(5, 4) = 5.
        menu.Items.Add(CreateContextMenuItem("Smaller", string.Empty, () =>
            ReplaceChart(chart, chart with
            {
                ToColumn = Math.Max(chart.FromColumn + 2, chart.ToColumn - 2),
                ToRow = Math.Max(chart.FromRow + 4, chart.ToRow - 4)
            }, "Chart resized.")));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Delete Chart", string.Empty, () =>
            ReplaceChart(chart, null, "Chart deleted.")));
        view.ContextMenu = menu;

        return view;
    }

    /// <summary>
    /// IndexOf finds the first entry equal to current. If that chart was already replaced or
    /// removed, the result is -1 and nothing changes, so no undo step is pushed.
    /// </summary>
    private void ReplaceChart(SpreadsheetChart current, SpreadsheetChart? replacement, string status)
    {
        if (Book is not { } book)
        {
            return;
        }

        // Undo and redo restore whole copies of the chart list rather than reversing one edit,
        // then rebuild the overlays for the active sheet.
        var before = book.Charts.ToList();
        var index = book.Charts.IndexOf(current);
        if (index < 0)
        {
            return;
        }

        if (replacement is null)
        {
            book.Charts.RemoveAt(index);
        }
        else
        {
            book.Charts[index] = replacement;
        }

        var after = book.Charts.ToList();
        PushSheetUndo(new SheetUndoStep("Chart",
            () => { book.Charts.Clear(); book.Charts.AddRange(before); RebuildSheetObjects(); },
            () => { book.Charts.Clear(); book.Charts.AddRange(after); RebuildSheetObjects(); }));
        RebuildSheetObjects();
        Status(status);
    }

    /// <summary>
    /// ToRow and ToColumn are treated as exclusive, so the block ends one row and one column before
    /// them. A view never gets smaller than 60×40.
    /// </summary>
    private void PositionSheetObjects()
    {
        foreach ((var chart, var view) in _sheetObjectViews)
        {
            var rect = SheetGrid.BlockRect(new CellBlock(
                chart.FromRow,
                chart.FromColumn,
                chart.ToRow - 1,
                chart.ToColumn - 1));
            Canvas.SetLeft(view, rect.Left);
            Canvas.SetTop(view, rect.Top);
            view.Width = Math.Max(60, rect.Width);
            view.Height = Math.Max(40, rect.Height);
            // The view is hidden unless its right edge is beyond DocumentFooterHeight and its
            // bottom edge is beyond 24.
            view.IsVisible = rect.Right > DocumentFooterHeight && rect.Bottom > 24;
        }
    }

    /// <summary>
    /// Recomputes every chart that has a SourceRange, keeping its kind and title. A chart whose
    /// sheet is missing or whose range cannot be read stays as it is. Changes here push no undo
    /// step, and the overlays are rebuilt only if at least one chart really changed.
    /// </summary>
    private void RefreshChartsFromData()
    {
        if (Book is not { } book)
        {
            return;
        }

        var changed = false;
        for (var index = 0; index < book.Charts.Count; index++)
        {
            var chart = book.Charts[index];
            if (chart.SourceRange is not { } range
                || !book.Workbook.Worksheets.TryGetWorksheet(chart.SheetName, out var sheet))
            {
                continue;
            }

            var refreshed = ChartFromRange(sheet, range, chart.Chart.Kind, chart.Chart.Title);
            if (refreshed is not null && !ChartsEqual(refreshed, chart.Chart))
            {
                book.Charts[index] = chart with { Chart = refreshed };
                changed = true;
            }
        }

        if (changed)
        {
            RebuildSheetObjects();
        }
    }

    /// <summary>
    /// The checks compare values, and series are matched pairwise in order, so reordered series
    /// count as a change.
    /// </summary>
    private static bool ChartsEqual(ChartModel a, ChartModel b) =>
        a.Kind == b.Kind && a.Title == b.Title
        && a.Categories.SequenceEqual(b.Categories)
        && a.Series.Count == b.Series.Count
        && a.Series.Zip(b.Series).All(pair =>
            pair.First.Name == pair.Second.Name
            && pair.First.Values.SequenceEqual(pair.Second.Values));

    /// <summary>
    /// A range address that ClosedXML rejects with an ArgumentException or FormatException gives
    /// null rather than an exception.
    /// </summary>
    internal static ChartModel? ChartFromRange(IXLWorksheet sheet, string rangeAddress, ChartKind kind, string title)
    {
        IXLRange range;
        try
        {
            range = sheet.Range(rangeAddress);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return null;
        }

        var rowCount = range.RowCount();
        var columnCount = range.ColumnCount();
        if (rowCount < 1 || columnCount < 1)
        {
            return null;
        }

        // Column headers come from the first row when its cells beyond the
        // corner are text; row labels likewise from the first column. The dead
        // top-left of an unlabeled range is treated as missing labels, so a
        // numbers-only range still charts with generated category names.
        var hasHeaders = rowCount > 1
            && Enumerable.Range(2, columnCount - 1)
                .Any(column => WorkbookDocument.SafeValue(range.Cell(1, column)).IsText);
        // Category labels are looked for only below the header row. For example, A1:C4 with text
        // in B1 and A2 has headers and categories, giving 3 categories and 2 series.
        var hasCategories = columnCount > 1
            && Enumerable.Range(hasHeaders ? 2 : 1, Math.Max(0, rowCount - (hasHeaders ? 1 : 0)))
                .Any(row => WorkbookDocument.SafeValue(range.Cell(row, 1)).IsText);
        var firstDataRow = hasHeaders ? 2 : 1;
        var firstColumn = hasCategories ? 2 : 1;
        if (firstDataRow > rowCount || firstColumn > columnCount)
        {
            return null;
        }

        // Without label text, categories are numbered "1", "2", … in the current culture.
        var categories = Enumerable.Range(firstDataRow, rowCount - firstDataRow + 1)
            .Select(row => hasCategories
                ? WorkbookDocument.SafeText(range.Cell(row, 1))
                : (row - firstDataRow + 1).ToString(CultureInfo.CurrentCulture))
            .ToList();
        var series = new List<ChartSeries>();
        for (var column = firstColumn; column <= columnCount; column++)
        {
            // Header text names each series when headers exist; otherwise the names are "Series
            // 1", "Series 2", and so on.
            var name = hasHeaders
                ? WorkbookDocument.SafeText(range.Cell(1, column))
                : $"Series {series.Count + 1}";
            var values = Enumerable.Range(firstDataRow, rowCount - firstDataRow + 1)
                .Select(row =>
                {
                    var value = WorkbookDocument.SafeValue(range.Cell(row, column));
                    // Text, blank and error cells plot as 0.
                    return value.IsNumber ? value.GetNumber() : 0d;
                })
                .ToList();
            series.Add(new ChartSeries(name, values));
        }

        return new ChartModel(kind, title, categories, series);
    }

    /// <summary>
    /// Returns null when no sheet is active.
    /// </summary>
    private FindScope? CreateWorkbookFindScope() =>
        _activeSheet is null ? null : new SheetFindScope(this, _activeSheet);

    Task IWorkbookEditorBridge.ExportPdfAsync(string path) => ExportWorkbookPdfAsync(path);

    private async Task ExportWorkbookPdfAsync(string path)
    {
        if (Book is not { } book)
        {
            return;
        }

        // Any pending cell edit is committed first so the PDF includes it.
        CommitCellEdit();

        // A4 page, half-inch margins plus a footer line; cells print at 96dpi drawing scale.
        const float pageWidth = 595.3f;   // A4 width in points
        const float pageHeight = 841.9f;  // A4 height in points
        const float margin = 36f;
        const float scale = 0.75f;        // points per drawing unit
        // With these constants the printable area is (595.3 − 72) / 0.75 ≈ 697.7 drawing units
        // wide and (841.9 − 90) / 0.75 ≈ 1002.5 tall. The extra 18 points in the height are kept
        // for the footer line.
        var printableWidth = (pageWidth - margin - 36) / scale;
        var printableHeight = (pageHeight - margin - 36 - 18) / scale;
        var printer = new SheetView();
        using var stream = new MemoryStream();
        var metadata = new SKDocumentPdfMetadata
        {
            Title = Path.GetFileNameWithoutExtension(path),
            Creator = "TriEdit",
            Producer = "TriEdit",
            Creation = DateTime.Now,
            Modified = DateTime.Now
        };
        var pageNumber = 0;
        using (var document = SKDocument.CreatePdf(stream, metadata))
        {
            foreach (var sheet in book.Workbook.Worksheets
                         .Where(sheet => sheet.Visibility == XLWorksheetVisibility.Visible))
            {
                // The print extent covers the last used cell and is widened to every chart's
                // ToRow/ToColumn, so charts lying beyond the data still print. A sheet with
                // neither data nor charts gives no pages.
                var lastUsed = sheet.LastCellUsed(XLCellsUsedOptions.All)?.Address;
                var lastRow = lastUsed?.RowNumber ?? 0;
                var lastColumn = lastUsed?.ColumnNumber ?? 0;
                var charts = book.Charts.Where(chart => chart.SheetName == sheet.Name).ToList();
                foreach (var chart in charts)
                {
                    lastRow = Math.Max(lastRow, chart.ToRow);
                    lastColumn = Math.Max(lastColumn, chart.ToColumn);
                }

                if (lastRow == 0)
                {
                    continue;
                }

                printer.Sheet = sheet;
                // Column bands form the outer loop, so pages run down each column band before
                // moving right. pageNumber counts across the whole workbook, not per sheet.
                var columnBreaks = Breaks(1, lastColumn, printer.ColumnWidth, printableWidth);
                var rowBreaks = Breaks(1, lastRow, printer.RowHeight, printableHeight);
                foreach ((var firstColumn, var finalColumn) in columnBreaks)
                foreach ((var firstRow, var finalRow) in rowBreaks)
                {
                    pageNumber++;
                    var canvas = document.BeginPage(pageWidth, pageHeight);
                    canvas.Translate(margin, margin);
                    canvas.Scale(scale);
                    var page = new SheetPrintPage(printer, firstRow, finalRow, firstColumn, finalColumn,
                        sheet.ShowGridLines, charts, $"{sheet.Name} — page {pageNumber}", printableHeight);
                    // The page's layout height adds 18 / 0.75 = 24 units below the printable rows
                    // for the footer.
                    var size = new Size(printableWidth, printableHeight + 18 / scale);
                    page.Measure(size);
                    page.Arrange(new Rect(size));
                    await DrawVisualOnPageAsync(canvas, page, new Rect(size));
                    document.EndPage();
                }
            }

            // When no sheet produced a page, one blank page is still written.
            if (pageNumber == 0)
            {
                document.BeginPage(pageWidth, pageHeight);
                document.EndPage();
            }

            document.Close();
        }

        // The PDF is built in memory and written to disk only after the document is closed.
        await File.WriteAllBytesAsync(path, stream.ToArray());
    }

    /// <summary>
    /// Greedy split: a band closes when the next item would overflow the space. Because of the used
    /// &gt; 0 check, an item wider than the space still gets a band of its own. Sizes 300, 300, 300
    /// with 700 available give (1,2) and (3,3).
    /// </summary>
    private static List<(int First, int Last)> Breaks(int first, int last, Func<int, double> size, double available)
    {
        var breaks = new List<(int, int)>();
        var start = first;
        var used = 0d;
        for (var index = first; index <= last; index++)
        {
            var width = size(index);
            if (used > 0 && used + width > available)
            {
                breaks.Add((start, index - 1));
                start = index;
                used = 0;
            }

            used += width;
        }

        breaks.Add((start, last));
        return breaks;
    }

    /// <summary>
    /// When the workbook itself changes, the active sheet is cleared so ShowWorkbook picks a new
    /// one.
    /// </summary>
    private void SheetWorkbookPropertyChanged(MainWindowViewModel viewModel, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(viewModel.Workbook))
        {
            _activeSheet = null;
            ShowWorkbook();
            return;
        }

        // When the spreadsheet becomes visible, the workbook is shown again only if a different
        // one is loaded. Focus and the selection refresh are posted at Background priority, so
        // they run after work already queued at higher priority.
        if (e.PropertyName is nameof(viewModel.IsSpreadsheetVisible)
            or nameof(viewModel.ActiveDocumentKind)
            && viewModel.IsSpreadsheetVisible)
        {
            if (!ReferenceEquals(_shownWorkbook, viewModel.Workbook))
            {
                ShowWorkbook();
            }

            Dispatcher.UIThread.Post(() =>
            {
                SheetGrid.Focus();
                SheetSelectionChanged();
            }, DispatcherPriority.Background);
        }
    }

    // Formula-engine failures answer with a plain sentence instead of letting
    // one strange formula throw through the command.
    private async Task<bool> RunWorkbookCommandAsync(string name, Control anchor, MainWindowViewModel viewModel)
    {
        try
        {
            return await RunWorkbookCommandCoreAsync(name, anchor, viewModel);
        }
        catch (Exception exception) when (IsFormulaEngineError(exception))
        {
            // The exception is caught here and does not reach the caller; the message goes to
            // Status with false as the second argument and the method returns true.
            Status($"{name} could not be completed because a formula in this workbook cannot be calculated ({exception.Message}). Fix or clear that formula and try again.", false);
            return true;
        }
    }

    /// <summary>
    /// An exception counts as a formula-engine error if its type lies in ClosedXML's CalcEngine
    /// namespace, or if it is a NotImplementedException or NotSupportedException whose stack trace
    /// passes through that namespace. Any other exception fails the catch filter and propagates.
    /// </summary>
    internal static bool IsFormulaEngineError(Exception exception) =>
        exception.GetType().Namespace?.StartsWith("ClosedXML.Excel.CalcEngine", StringComparison.Ordinal) == true
        || (exception is NotImplementedException or NotSupportedException
            && exception.StackTrace?.Contains("ClosedXML.Excel.CalcEngine", StringComparison.Ordinal) == true);
}
