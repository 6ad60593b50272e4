/*
 * Worksheet editing helpers for the main window, working through ClosedXML on the active sheet or
 * a passed-in sheet: sorting, auto-filter criteria, duplicate-row deletion, table creation, chart
 * replacement, text rotation, cell formatting and conditional formats. Regions arrive as CellBlock
 * values with inclusive row and column bounds, and SheetRange turns them into ClosedXML ranges.
 * The sort and filter actions that close a flyout hand their edit to RunStructureChange with an
 * action label and a status message. The filter helpers turn the checked state of checkbox lists
 * built elsewhere into filter values.
 */
using System;
using Avalonia.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Spreadsheets;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Scans columns first through last inclusive, so first=2, last=4 checks columns 2, 3 and 4; a
    /// row below 1, such as the row above a block starting at row 1, returns false without touching
    /// the sheet.
    /// </summary>
    private static bool RowHasData(IXLWorksheet sheet, int row, int first, int last) =>
        row >= 1 && Enumerable.Range(first, last - first + 1).Any(column => !sheet.Cell(row, column).IsEmpty());

    private static bool ColumnHasData(IXLWorksheet sheet, int column, int first, int last) =>
        column >= 1 && Enumerable.Range(first, last - first + 1).Any(row => !sheet.Cell(row, column).IsEmpty());

    /// <summary>
    /// The sort is case-insensitive (matchCase false) and passes ignoreBlanks as true.
    /// </summary>
    private void SortBlockByColumn(CellBlock data, int column, XLSortOrder order) =>
        SheetRange(_activeSheet, data).Sort(column, order, false, true);

    /// <summary>
    /// A table matches only when the request row is the table's header row exactly and the request
    /// column falls within the table's column span.
    /// </summary>
    private static bool IsFilterTable(IXLTable table, SheetFilterRequest request)
    {
        IXLRangeAddress address = table.RangeAddress;
        return address.FirstAddress.RowNumber == request.Row
            && request.Column >= address.FirstAddress.ColumnNumber
            && request.Column <= address.LastAddress.ColumnNumber;
    }

    private static void CheckAllFilterValues(CheckBox all, List<(CheckBox Box, string Text, XLCellValue Value)> boxes, CheckBox? blanks)
    {
        // An indeterminate (null) "all" box leaves every item box unchanged.
        if (all.IsChecked is not bool isChecked)
        {
            return;
        }
        foreach ((CheckBox Box, string Text, XLCellValue Value) item in boxes)
        {
            item.Box.IsChecked = isChecked;
        }
        if (blanks is not null)
        {
            blanks.IsChecked = isChecked;
        }
    }

    private void SortFilterColumn(Flyout flyout, IXLAutoFilter filter, int columnIndex, XLSortOrder order)
    {
        // The flyout is hidden before the edit runs, so the menu is gone while the sheet changes.
        flyout.Hide();
        RunStructureChange(
            "Sort",
            () => filter.Sort(columnIndex, order, false, true),
            order == XLSortOrder.Ascending ? "Sorted A to Z." : "Sorted Z to A.");
    }

    private void ApplyColumnFilter(
        Flyout flyout,
        IXLAutoFilter filter,
        int columnIndex,
        List<(CheckBox Box, string Text, XLCellValue Value)> boxes,
        CheckBox? blanks,
        bool hasBlanks)
    {
        flyout.Hide();
        // Checked items are captured before the edit runs, and a missing or indeterminate blanks
        // box counts as showing blanks.
        List<(CheckBox Box, string Text, XLCellValue Value)> chosen = boxes.Where(item => item.Box.IsChecked.GetValueOrDefault()).ToList();
        bool showBlanks = blanks?.IsChecked != false;
        RunStructureChange("Filter", () =>
        {
            IXLFilterColumn column = filter.Column(columnIndex);
            column.Clear(true);
            // If every value is checked and blanks are shown, no criteria are added and all rows
            // show; with 3 of 5 boxes checked, three filters are added and the message reads
            // "Showing 3 of 5 values.", a count that ignores the blanks box.
            if (chosen.Count < boxes.Count || !showBlanks)
            {
                foreach ((CheckBox Box, string Text, XLCellValue Value) item in chosen)
                {
                    column.AddFilter(item.Text, true);
                }
                if (showBlanks && hasBlanks)
                {
                    // The empty-string filter stands for blank cells and is added only when the
                    // column actually contains blanks.
                    column.AddFilter(string.Empty, true);
                }
            }
            // Reapply re-evaluates the criteria so rows are hidden or shown at once.
            filter.Reapply();
        }, chosen.Count < boxes.Count ? $"Showing {chosen.Count} of {boxes.Count} values." : "Showing all rows.");
    }

    /// <summary>
    /// Lets a filter column show every row. ClosedXML 0.105.1 keeps a column once used and cannot save
    /// one left without criteria, so every value in the column is listed instead.
    /// </summary>
    private static void ShowAllInFilterColumn(IXLAutoFilter filter, int columnIndex)
    {
        IXLFilterColumn column = filter.Column(columnIndex);
        column.Clear(false);
        // Cells start at row 2, skipping the filter range's header, and Distinct keeps each
        // formatted value from being added twice.
        foreach (string text in filter.Range.Column(columnIndex).Cells(2, filter.Range.RowCount()).Select(cell => cell.GetFormattedString()).Distinct())
        {
            column.AddFilter(text, false);
        }
    }

    private void DeleteDuplicateRows(List<int> duplicates, CellBlock data)
    {
        // Rows are deleted from the end backwards, so removing row 7 before row 3 keeps row 3's
        // number valid; this assumes the list is in ascending order, and only the block's columns
        // shift up.
        foreach (int row in Enumerable.Reverse(duplicates))
        {
            _activeSheet.Range(row, data.FirstColumn, row, data.LastColumn).Delete(XLShiftDeletedCells.ShiftCellsUp);
        }
    }

    private string ActiveCellText(int row, int column) =>
        WorkbookDocument.SafeText(_activeSheet.Cell(row, column));

    private static bool TableStartsInRegion(CellBlock region, IXLTable table) =>
        region.Contains(table.RangeAddress.FirstAddress.RowNumber, table.RangeAddress.FirstAddress.ColumnNumber);

    private void CreateTable(CellBlock region, string theme)
    {
        IXLRange range = SheetRange(_activeSheet, region);
        // Without a header row, a row is inserted above and named Column1, Column2 and so on; a
        // block spanning C to E gets Column1 to Column3.
        if (!HasHeaderRow(region))
        {
            range.InsertRowsAbove(1);
            // The data moved down one row, so the region grows by one, and the range is rebuilt to
            // cover it.
            region = region with { LastRow = region.LastRow + 1 };
            for (int column = region.FirstColumn; column <= region.LastColumn; column++)
            {
                _activeSheet.Cell(region.FirstRow, column).Value = $"Column{column - region.FirstColumn + 1}";
            }
            range = SheetRange(_activeSheet, region);
        }
        string name = "Table1";
        // Names are compared case-insensitively across every sheet; with Table1 and table2 taken,
        // the loop settles on Table3.
        HashSet<string> taken = Book.Workbook.Worksheets
            .SelectMany(sheet => sheet.Tables)
            .Select(table => table.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int next = 2; taken.Contains(name); next++)
        {
            name = "Table" + next.ToString();
        }
        IXLTable created = range.CreateTable(name);
        // A theme name that FromName does not resolve falls back to TableStyleMedium2.
        created.Theme = XLTableTheme.FromName(theme) ?? XLTableTheme.TableStyleMedium2;
        created.ShowAutoFilter = true;
    }

    private void ReplaceCharts(List<SpreadsheetChart> charts)
    {
        // The chart list is replaced wholesale, so the caller must pass the complete set before
        // the sheet objects are rebuilt.
        Book.Charts.Clear();
        Book.Charts.AddRange(charts);
        RebuildSheetObjects();
    }

    private void RotateText(IXLWorksheet sheet, CellBlock block, int rotation)
    {
        ApplyToSelection(sheet, block, style => style.Alignment.TextRotation = rotation);
        // Row heights are refitted over the block as returned by ClampToUsedOrSelf, since rotated
        // text changes the height it needs.
        FitRowsToTurnedText(sheet, ClampToUsedOrSelf(block));
    }

    private static string SortColumnLabel(IXLWorksheet sheet, CellBlock region, int column, bool useHeader)
    {
        string header = useHeader ? WorkbookDocument.SafeText(sheet.Cell(region.FirstRow, column)).Trim() : string.Empty;
        string label = "Column " + WorkbookDocument.ColumnName(column);
        // A header "Price" in column 3 gives "Price (Column C)", while a blank header or useHeader
        // false gives "Column C".
        return header.Length != 0 ? header + " (" + label + ")" : label;
    }

    private static void SortByKeys(IXLWorksheet sheet, CellBlock data, List<string> keys) =>
        SheetRange(sheet, data).Sort(string.Join(", ", keys), XLSortOrder.Ascending, false, true);

    private void ApplyFormatChange(IXLWorksheet sheet, CellBlock block, FormatCellsWindow.Change change)
    {
        ApplyToSelection(sheet, block, change.Apply);
        // Merging runs only when Merge is set, the block has more than one cell and stops short of
        // the sheet's last row and column; a null Merge leaves merges as they are.
        if (change.Merge is bool merge && block.CellCount > 1L && block.LastRow < XLHelper.MaxRowNumber && block.LastColumn < XLHelper.MaxColumnNumber)
        {
            IXLRange range = SheetRange(sheet, block);
            if (merge)
            {
                range.Merge();
            }
            else
            {
                range.Unmerge();
            }
        }
        if (change.Rotation.HasValue)
        {
            FitRowsToTurnedText(sheet, ClampToUsedOrSelf(block));
        }
    }

    private static void AddConditionalFormat(
        IXLWorksheet sheet,
        CellBlock block,
        string kind,
        string[] values,
        (string Name, string? Fill, string? Font, bool Bold) look)
    {
        // Missing values read as empty; Count falls back to 10 for non-numeric or non-positive
        // input and caps at 1000, so "0" gives 10 and "5000" gives 1000.
        string First() => values.Length == 0 ? string.Empty : values[0].Trim();
        string Second() => values.Length <= 1 ? string.Empty : values[1].Trim();
        int Count() =>
            !int.TryParse(First(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int count) || count <= 0
                ? 10
                : Math.Min(count, 1000);

        IXLConditionalFormat format = SheetRange(sheet, block).AddConditionalFormat();
        // firstCell is relative, so it shifts to each cell the rule tests, while the absolute
        // range (e.g. $B$2:$D$9) keeps the average over the whole block.
        string firstCell = WorkbookDocument.ColumnName(block.FirstColumn) + block.FirstRow.ToString(CultureInfo.InvariantCulture);
        string range = "$" + WorkbookDocument.ColumnName(block.FirstColumn) + "$" + block.FirstRow.ToString(CultureInfo.InvariantCulture)
            + ":$" + WorkbookDocument.ColumnName(block.LastColumn) + "$" + block.LastRow.ToString(CultureInfo.InvariantCulture);

        // Numeric inputs go through the number overloads and anything else through Operand;
        // Between orders its bounds, and an unlisted kind falls to the below-average rule.
        IXLStyle style = kind switch
        {
            "Greater Than" => Number(First()) is double greater
                ? format.WhenGreaterThan(greater)
                : format.WhenGreaterThan(Operand(First())),
            "Less Than" => Number(First()) is double less
                ? format.WhenLessThan(less)
                : format.WhenLessThan(Operand(First())),
            "Between" => Number(First()) is double low && Number(Second()) is double high
                ? format.WhenBetween(Math.Min(low, high), Math.Max(low, high))
                : format.WhenBetween(Operand(First()), Operand(Second())),
            "Equal To" => Number(First()) is double equal
                ? format.WhenEquals(equal)
                : format.WhenEquals(Operand(First())),
            "Text that Contains" => format.WhenContains(First()),
            "Duplicate Values" => First() == "Unique" ? format.WhenIsUnique() : format.WhenIsDuplicate(),
            "Top Items" => format.WhenIsTop(Count(), XLTopBottomType.Items),
            "Bottom Items" => format.WhenIsBottom(Count(), XLTopBottomType.Items),
            "Top Percent" => format.WhenIsTop(Count(), XLTopBottomType.Percent),
            "Bottom Percent" => format.WhenIsBottom(Count(), XLTopBottomType.Percent),
            "A Date Occurring" => format.WhenDateIs(DatePeriodValues[Math.Max(0, Array.IndexOf(DatePeriods, First()))]),
            "Above Average" => format.WhenIsTrue($"AND(ISNUMBER({firstCell}),{firstCell}>AVERAGE({range}))"),
            _ => format.WhenIsTrue($"AND(ISNUMBER({firstCell}),{firstCell}<AVERAGE({range}))"),
        };

        // Colours are parsed as HTML colour strings, and a null fill or font leaves that part of
        // the style alone.
        if (look.Fill != null)
        {
            style.Fill.SetBackgroundColor(XLColor.FromHtml(look.Fill));
        }
        if (look.Font != null)
        {
            style.Font.SetFontColor(XLColor.FromHtml(look.Font));
        }
        if (look.Bold)
        {
            style.Font.SetBold();
        }
    }

    private static void ClearConditionalFormats(IXLWorksheet sheet, CellBlock block, bool selectionOnly)
    {
        // With selectionOnly false, every format is removed; otherwise a format goes if any of its
        // ranges overlaps the block, so A1:A10 against A5:C5 passes all four bound checks and is
        // removed.
        sheet.ConditionalFormats.Remove(format => !selectionOnly || format.Ranges.Any(range =>
        {
            IXLRangeAddress address = range.RangeAddress;
            return address.FirstAddress.RowNumber <= block.LastRow
                && address.LastAddress.RowNumber >= block.FirstRow
                && address.FirstAddress.ColumnNumber <= block.LastColumn
                && address.LastAddress.ColumnNumber >= block.FirstColumn;
        }));
    }

    private void AddTableStyleSection(StackPanel inner, Flyout flyout, string title, IReadOnlyList<string> names)
    {
        inner.Children.Add(CreateMenuTitle(title));
        // The fixed width makes the tiles wrap into rows inside the flyout.
        WrapPanel tiles = new() { Width = 406d };
        foreach (string name in names)
        {
            tiles.Children.Add(TableStyleTile(name, () =>
            {
                // Each tile closes the flyout before applying its own style name through
                // FormatAsTable.
                flyout.Hide();
                FormatAsTable(name);
            }));
        }
        inner.Children.Add(tiles);
    }
}
