/*
 * Runs the spreadsheet commands behind the window's Insert, Delete, Format and Clear menus and the
 * grid's context menu, all acting on the active ClosedXML worksheet. Each command reads the grid
 * selection, often trimmed by ClampToUsed or ClampToUsedOrSelf. It then passes the actual edit as
 * a lambda to RunStructureChange or ChangeCells, together with a label and a status message. Every
 * command returns early when no sheet is active, except CurrentRegion and HasHeaderRow, which rely
 * on their callers for that check. Sorting and filtering find their data with CurrentRegion, and
 * HasHeaderRow decides whether sorting leaves the first row of that block in place.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ClosedXML.Excel;
using TriEdit.Core.Spreadsheets;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Each entry is an (icon, label, action) tuple for ShowSheetMenu; the entry labelled "-" with
    /// an empty icon and a no-op action sits between the cell commands and the sheet command.
    /// </summary>
    private void ShowInsertCellsMenu(Control anchor) => ShowSheetMenu(anchor, "Insert",
        ("⇣", "Insert Cells (shift down)", () => InsertCells(true)),
        ("⇢", "Insert Cells (shift right)", () => InsertCells(false)),
        ("☰", "Insert Sheet Rows", InsertRows),
        ("▥", "Insert Sheet Columns", InsertColumns),
        ("", "-", () => { }),
        ("⊕", "Insert Sheet", AddSheet));

    /// <summary>
    /// Delete Sheet works on whichever sheet is active when the item is clicked, by its name, and
    /// does nothing when there is none.
    /// </summary>
    private void ShowDeleteCellsMenu(Control anchor) => ShowSheetMenu(anchor, "Delete",
        ("⇡", "Delete Cells (shift up)", () => DeleteCells(true)),
        ("⇠", "Delete Cells (shift left)", () => DeleteCells(false)),
        ("☰", "Delete Sheet Rows", DeleteRows),
        ("▥", "Delete Sheet Columns", DeleteColumns),
        ("", "-", () => { }),
        ("✕", "Delete Sheet", () => { if (_activeSheet is not null) DeleteSheet(_activeSheet.Name); }));

    /// <summary>
    /// The prompt-based items run in async lambdas; Rename and Protect are started without being
    /// awaited, so the menu action returns at once.
    /// </summary>
    private void ShowCellFormatMenu(Control anchor) => ShowSheetMenu(anchor, "Format",
        ("↕", "Row Height…", async () => await SetRowHeightAsync()),
        ("↔", "Column Width…", async () => await SetColumnWidthAsync()),
        ("⇔", "AutoFit Column Width", () => AutoFit(true)),
        ("⇕", "AutoFit Row Height", () => AutoFit(false)),
        ("", "-", () => { }),
        ("◌", "Hide Rows", () => SetHidden(true, true)),
        ("●", "Unhide Rows", () => SetHidden(true, false)),
        ("◌", "Hide Columns", () => SetHidden(false, true)),
        ("●", "Unhide Columns", () => SetHidden(false, false)),
        ("", "-", () => { }),
        ("✎", "Rename Sheet…", () => { if (_activeSheet is not null) RenameSheetAsync(_activeSheet.Name); }),
        ("🔒", "Protect Sheet…", () => ToggleProtectionAsync()));

    private void ShowClearMenu(Control anchor)
    {
        // The selection is captured once, when the menu opens, so every Clear item acts on that
        // block even if the selection changes before the click.
        var block = SheetGrid.Selection;
        ShowSheetMenu(anchor, "Clear",
            ("✕", "Clear All", () => ChangeCells("Clear All", block, sheet => SheetRange(sheet, block).Clear(XLClearOptions.All), "Cleared.")),
            ("A", "Clear Formats", () => ChangeCells("Clear Formats", block, sheet => SheetRange(sheet, block).Clear(XLClearOptions.AllFormats), "Formats cleared.")),
            ("1", "Clear Contents", () => ChangeCells("Clear Contents", block, sheet => SheetRange(sheet, block).Clear(XLClearOptions.Contents), "Contents cleared.")));
    }

    private ContextMenu CreateSheetContextMenu()
    {
        var menu = new ContextMenu();
        // Cut and Copy share one method, and the flag passed to it marks a cut.
        menu.Items.Add(CreateContextMenuItem("Cut", "Ctrl+X", () => CopySheetSelectionAsync(true)));
        menu.Items.Add(CreateContextMenuItem("Copy", "Ctrl+C", () => CopySheetSelectionAsync(false)));
        menu.Items.Add(CreateContextMenuItem("Paste", "Ctrl+V", () => PasteIntoSheetAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Insert Rows", string.Empty, InsertRows));
        menu.Items.Add(CreateContextMenuItem("Insert Columns", string.Empty, InsertColumns));
        menu.Items.Add(CreateContextMenuItem("Delete Rows", string.Empty, DeleteRows));
        menu.Items.Add(CreateContextMenuItem("Delete Columns", string.Empty, DeleteColumns));
        menu.Items.Add(CreateContextMenuItem("Clear Contents", "Del", () =>
        {
            // Unlike ShowClearMenu, this reads the selection at click time.
            var block = SheetGrid.Selection;
            ChangeCells("Clear Contents", block, sheet =>
                SheetRange(sheet, block).Clear(XLClearOptions.Contents), "Contents cleared.");
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Sort A to Z", string.Empty, () => SortCurrentRegion(XLSortOrder.Ascending)));
        menu.Items.Add(CreateContextMenuItem("Sort Z to A", string.Empty, () => SortCurrentRegion(XLSortOrder.Descending)));
        menu.Items.Add(CreateContextMenuItem("Filter", "Ctrl+Shift+L", ToggleFilter));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Insert Function…", "Shift+F3", () => InsertFunctionAsync()));
        menu.Items.Add(CreateContextMenuItem("Insert Chart", string.Empty, () => InsertSheetChartAsync()));
        return menu;
    }

    private void InsertRows()
    {
        if (_activeSheet is null) return;
        var block = SheetGrid.Selection;
        // Whole-row selections, or selections of up to 1000 rows, insert min(RowCount, 1000) rows
        // above FirstRow, so selecting rows 5–7 inserts 3. A taller selection that does not reach
        // the last column, such as a whole column, inserts just 1.
        var count = block.LastColumn == XLHelper.MaxColumnNumber || block.RowCount <= 1000 ? Math.Min(block.RowCount, 1000) : 1;
        RunStructureChange("Insert Rows", () => _activeSheet.Row(block.FirstRow).InsertRowsAbove(count),
            count == 1 ? "Row inserted." : $"{count} rows inserted.");
    }

    private void InsertColumns()
    {
        if (_activeSheet is null) return;
        var block = SheetGrid.Selection;
        // The count is capped at 200, so selecting whole rows, which spans every column, inserts
        // 200 columns before FirstColumn.
        var count = Math.Min(block.ColumnCount, 200);
        RunStructureChange("Insert Columns", () => _activeSheet.Column(block.FirstColumn).InsertColumnsBefore(count),
            count == 1 ? "Column inserted." : $"{count} columns inserted.");
    }

    private void DeleteRows()
    {
        if (_activeSheet is null) return;
        // The status message takes its count from the clamped block, so it reports the rows
        // actually passed to Delete.
        var block = ClampToUsed(SheetGrid.Selection);
        RunStructureChange("Delete Rows", () => _activeSheet.Rows(block.FirstRow, block.LastRow).Delete(),
            block.RowCount == 1 ? "Row deleted." : $"{block.RowCount} rows deleted.");
    }

    private void DeleteColumns()
    {
        if (_activeSheet is null) return;
        var block = ClampToUsed(SheetGrid.Selection);
        RunStructureChange("Delete Columns", () => _activeSheet.Columns(block.FirstColumn, block.LastColumn).Delete(),
            block.ColumnCount == 1 ? "Column deleted." : $"{block.ColumnCount} columns deleted.");
    }

    private void InsertCells(bool shiftDown)
    {
        if (_activeSheet is null) return;
        // The shifts act on the range and not on whole rows or columns. For a 2-row by 3-column
        // block, shifting down inserts 2 rows' worth of cells in just those 3 columns.
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        RunStructureChange("Insert Cells", () =>
        {
            var range = SheetRange(_activeSheet, block);
            if (shiftDown)
                range.InsertRowsAbove(block.RowCount);
            else
                range.InsertColumnsBefore(block.ColumnCount);
        }, "Cells inserted.");
    }

    private void DeleteCells(bool shiftUp)
    {
        if (_activeSheet is null) return;
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        // ShiftCellsUp pulls the cells below the range into the gap, and ShiftCellsLeft pulls in
        // the cells to its right.
        RunStructureChange("Delete Cells", () =>
            SheetRange(_activeSheet, block).Delete(shiftUp ? XLShiftDeletedCells.ShiftCellsUp : XLShiftDeletedCells.ShiftCellsLeft), "Cells deleted.");
    }

    private async Task SetRowHeightAsync()
    {
        if (_activeSheet is null) return;
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        // The default shown in the prompt comes from the active cell's row, while the new height
        // goes to every row of the clamped block.
        var current = _activeSheet.Row(SheetGrid.Active.Row).Height;
        var answer = await PromptWindow.AskAsync(this, "Row Height", "Height in points", current.ToString("0.##", CultureInfo.CurrentCulture), false);
        // A cancel, unparsable text, or a value outside 0–409 points ends the command without a
        // message. Parsing uses the current culture, so "12,5" is read as 12.5 where the comma is
        // the decimal separator.
        if (answer is null || !double.TryParse(answer, NumberStyles.Float, CultureInfo.CurrentCulture, out var height) || height is < 0 or > 409) return;
        RunStructureChange("Row Height", () => _activeSheet.Rows(block.FirstRow, block.LastRow).Height = height, "Row height set.");
    }

    private async Task SetColumnWidthAsync()
    {
        if (_activeSheet is null) return;
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        var current = _activeSheet.Column(SheetGrid.Active.Column).Width;
        var answer = await PromptWindow.AskAsync(this, "Column Width", "Width in characters", current.ToString("0.##", CultureInfo.CurrentCulture), false);
        // Same checks as for row height, with widths limited to 0–255 characters.
        if (answer is null || !double.TryParse(answer, NumberStyles.Float, CultureInfo.CurrentCulture, out var width) || width is < 0 or > 255) return;
        RunStructureChange("Column Width", () => _activeSheet.Columns(block.FirstColumn, block.LastColumn).Width = width, "Column width set.");
    }

    private void AutoFit(bool columns)
    {
        if (_activeSheet is null) return;
        // AutoFit always sizes whole rows or columns across the clamped block's span.
        var block = ClampToUsed(SheetGrid.Selection);
        RunStructureChange(columns ? "AutoFit Columns" : "AutoFit Rows", () =>
        {
            if (columns)
                _activeSheet.Columns(block.FirstColumn, block.LastColumn).AdjustToContents();
            else
                _activeSheet.Rows(block.FirstRow, block.LastRow).AdjustToContents();
        }, columns ? "Columns fitted to their contents." : "Rows fitted to their contents.");
    }

    private void SetHidden(bool rows, bool hidden)
    {
        if (_activeSheet is null) return;
        var block = ClampToUsed(SheetGrid.Selection);
        RunStructureChange(hidden ? "Hide" : "Unhide", () =>
        {
            if (rows)
            {
                // Hiding uses the block exactly, but unhiding widens it by one row on each side,
                // floored at row 1, so hidden rows just outside the selection reappear. For
                // example, selecting rows 3–5 unhides rows 2–6.
                var target = _activeSheet.Rows(Math.Max(1, block.FirstRow - (hidden ? 0 : 1)), block.LastRow + (hidden ? 0 : 1));
                if (hidden) target.Hide(); else target.Unhide();
            }
            else
            {
                var target = _activeSheet.Columns(Math.Max(1, block.FirstColumn - (hidden ? 0 : 1)), block.LastColumn + (hidden ? 0 : 1));
                if (hidden) target.Hide(); else target.Unhide();
            }
        }, hidden ? "Hidden." : "Shown.");
    }

    private void AutoSum(string function = "SUM")
    {
        if (_activeSheet is null) return;
        // Any cell edit still in progress is committed first, so a value just typed is in the
        // sheet before formulas are added or neighbours are inspected.
        CommitCellEdit();
        var block = SheetGrid.Selection;
        var sheet = _activeSheet;
        // A multi-cell block needs a free row below it, and a selection that reaches the last
        // column falls through to the single-cell path.
        if (block.CellCount > 1 && block.LastRow < XLHelper.MaxRowNumber && block.LastColumn < XLHelper.MaxColumnNumber)
        {
            // With a block selected, sum it at the bottom, like Excel.
            var target = block.LastRow + 1;
            // Each selected column gets its own formula in the row just below, so for B2:C4 the
            // result is B5 =SUM(B2:B4) and C5 =SUM(C2:C4).
            ChangeCells("AutoSum", new CellBlock(target, block.FirstColumn, target, block.LastColumn), _ =>
            {
                for (var column = block.FirstColumn; column <= block.LastColumn; column++)
                {
                    var letter = WorkbookDocument.ColumnName(column);
                    sheet.Cell(target, column).FormulaA1 = $"{function}({letter}{block.FirstRow}:{letter}{block.LastRow})";
                }
            }, function == "SUM" ? "Totals added below the selection." : function + " added below the selection.");
            return;
        }
        // With one cell, suggest the range above (or to the left) to type into.
        var cell = SheetGrid.Active;
        string? range = null;
        // The row and column bounds checks stop the upward and leftward walks at the sheet edge.
        bool HasNumbers(int row, int column) => row >= 1 && column >= 1 && sheet.Cell(row, column).Value.IsNumber;
        // Numbers above take priority over numbers to the left. The walk climbs while cells stay
        // numeric, so with the active cell at C6, numbers in C3:C5 and text in C2, the range is
        // C3:C5.
        if (HasNumbers(cell.Row - 1, cell.Column))
        {
            var rows = cell.Row - 1;
            while (HasNumbers(rows - 1, cell.Column)) rows--;
            var letter = WorkbookDocument.ColumnName(cell.Column);
            range = $"{letter}{rows}:{letter}{cell.Row - 1}";
        }
        else if (HasNumbers(cell.Row, cell.Column - 1))
        {
            var columns = cell.Column - 1;
            while (HasNumbers(cell.Row, columns - 1)) columns--;
            range = $"{WorkbookDocument.ColumnName(columns)}{cell.Row}:{WorkbookDocument.ColumnName(cell.Column - 1)}{cell.Row}";
        }
        // The formula opens in the cell editor for the user to confirm, rather than being written
        // straight to the sheet.
        BeginCellEdit(range is null ? $"={function}()" : $"={function}({range})");
        // With no range found, the caret goes between the parentheses; "=SUM(" is 5 characters,
        // and SUM's length 3 plus 2 gives that index.
        if (range is null) { SheetCellEditor.CaretIndex = function.Length + 2; Status("Type the cells to add up, e.g. A1:A10, then press Enter."); }
    }

    private CellBlock CurrentRegion()
    {
        // There is no null check here, so callers must make sure a sheet is active.
        var sheet = _activeSheet;
        var selection = SheetGrid.Selection;
        // A real multi-cell selection is used as it is, but whole-row or whole-column selections
        // are not, so they fall back to detection around the active cell.
        if (selection.CellCount > 1 && selection.LastRow < XLHelper.MaxRowNumber && selection.LastColumn < XLHelper.MaxColumnNumber)
            return selection;
        var cell = SheetGrid.Active;
        // A table is a region in its own right.
        foreach (var table in sheet.Tables)
        {
            var address = table.RangeAddress;
            if (cell.Row >= address.FirstAddress.RowNumber && cell.Row <= address.LastAddress.RowNumber
                && cell.Column >= address.FirstAddress.ColumnNumber && cell.Column <= address.LastAddress.ColumnNumber)
                return new CellBlock(address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber,
                    address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);
        }
        // Growth starts from the active cell alone, so a blank cell with no data around it stays a
        // 1×1 block, which callers treat as "no region".
        var block = new CellBlock(cell.Row, cell.Column, cell.Row, cell.Column);
        // HasData scans one row across a column span, and HasRow scans one column across a row
        // span; each reports whether any cell in it is non-blank, and any out-of-sheet row or
        // column counts as empty.
        bool HasData(int row, int fromColumn, int toColumn)
        {
            if (row < 1 || row > XLHelper.MaxRowNumber || fromColumn < 1) return false;
            for (var column = Math.Max(1, fromColumn); column <= Math.Min(XLHelper.MaxColumnNumber, toColumn); column++)
                if (!sheet.Cell(row, column).Value.IsBlank) return true;
            return false;
        }
        bool HasRow(int column, int fromRow, int toRow)
        {
            if (column < 1 || column > XLHelper.MaxColumnNumber || fromRow < 1) return false;
            for (var row = Math.Max(1, fromRow); row <= Math.Min(XLHelper.MaxRowNumber, toRow); row++)
                if (!sheet.Cell(row, column).Value.IsBlank) return true;
            return false;
        }
        // Each pass looks at the row above, the row below, the column to the left and the column
        // to the right, each extended by one cell at both ends so diagonal neighbours count.
        // Passes repeat until none grows, with the pass count as a fixed bound. For example, from
        // B2 inside data filling A1:C3, the first pass grows the block to A1:C3, and the second
        // finds blank row 4 and column D and stops.
        var grew = true;
        for (var pass = 0; grew && pass < XLHelper.MaxRowNumber + XLHelper.MaxColumnNumber; pass++)
        {
            grew = false;
            if (HasData(block.FirstRow - 1, Math.Max(1, block.FirstColumn - 1), block.LastColumn + 1)) { block = block with { FirstRow = block.FirstRow - 1 }; grew = true; }
            if (HasData(block.LastRow + 1, Math.Max(1, block.FirstColumn - 1), block.LastColumn + 1)) { block = block with { LastRow = block.LastRow + 1 }; grew = true; }
            if (HasRow(block.FirstColumn - 1, Math.Max(1, block.FirstRow - 1), block.LastRow + 1)) { block = block with { FirstColumn = block.FirstColumn - 1 }; grew = true; }
            if (HasRow(block.LastColumn + 1, Math.Max(1, block.FirstRow - 1), block.LastRow + 1)) { block = block with { LastColumn = block.LastColumn + 1 }; grew = true; }
        }
        return block;
    }

    private bool HasHeaderRow(CellBlock region)
    {
        var sheet = _activeSheet;
        // A one-row region cannot hold both a header and data.
        if (region.RowCount < 2) return false;
        // A filter or table that already starts here is definite.
        var filter = sheet.AutoFilter;
        // An enabled auto-filter or a table with a header row that starts on the region's first
        // row settles the question without looking at the values.
        if (filter?.IsEnabled == true && filter.Range?.RangeAddress.FirstAddress.RowNumber == region.FirstRow) return true;
        if (sheet.Tables.Any(table => table.ShowHeaderRow && table.RangeAddress.FirstAddress.RowNumber == region.FirstRow)) return true;
        // Otherwise: a header is word-like text, and differs from the data below it.
        var top = Enumerable.Range(region.FirstColumn, region.ColumnCount).Select(column => sheet.Cell(region.FirstRow, column)).ToList();
        var below = Enumerable.Range(region.FirstColumn, region.ColumnCount).Select(column => sheet.Cell(region.FirstRow + 1, column)).ToList();
        // A number, date or other non-text value in the top row rules out a header.
        if (!top.All(cell => cell.IsEmpty() || WorkbookDocument.SafeValue(cell).IsText)) return false;
        // If the top row is all text or empty and the row below holds any non-text value, the top
        // row is a header: "Name","Age" over "Ann",30 returns true. When both rows are all text,
        // bold type in the top row decides.
        if (below.Any(cell => !WorkbookDocument.SafeValue(cell).IsText && !cell.IsEmpty())) return true;
        return top.Any(cell => cell.Style.Font.Bold);
    }

    private void SortCurrentRegion(XLSortOrder order)
    {
        if (_activeSheet is null) return;
        var region = CurrentRegion();
        // A one-cell region means the active cell has no data around it.
        if (region.CellCount <= 1) { Status("Click inside a block of data to sort it."); return; }
        var headers = HasHeaderRow(region);
        // The header row is left out of the range handed to Sort, so it stays on top.
        var data = headers ? region with { FirstRow = region.FirstRow + 1 } : region;
        var active = SheetGrid.Active;
        // Sorting is by a column, which must lie within the data once the headers are skipped.
        var column = Math.Clamp(active.Column, region.FirstColumn, region.LastColumn) - region.FirstColumn + 1;
        RunStructureChange("Sort",
            () => SheetRange(_activeSheet, data).Sort(column, order),
            $"Sorted {(order == XLSortOrder.Ascending ? "A to Z" : "Z to A")} by column {WorkbookDocument.ColumnName(region.FirstColumn + column - 1)}.");
    }

    private void ToggleFilter()
    {
        if (_activeSheet is null) return;
        var filter = _activeSheet.AutoFilter;
        // When a filter is on, the command turns it off; otherwise it adds one.
        if (filter?.IsEnabled == true)
        {
            // Filtering hides rows; clear it everywhere and show them again.
            RunStructureChange("Filter", () =>
            {
                _activeSheet.AutoFilter.Clear();
                _activeSheet.AutoFilter.IsEnabled = false;
                // Every row of the sheet is unhidden, not just those in the old filter range.
                foreach (var row in _activeSheet.Rows())
                    row.Unhide();
            }, "Filter removed.");
            return;
        }
        var region = CurrentRegion();
        // A filter needs at least a header row and one data row.
        if (region.RowCount < 2) { Status("Click inside a block of data with a header row to filter it."); return; }
        // ClosedXML 0.105.1 keeps the columns a filter once used, with no criteria once cleared, and cannot
        // save them: the workbook is read back, which leaves them out, before the filter goes on again.
        RunStructureChange("Filter", () =>
        {
            RestoreWorkbookSnapshot(WorkbookSnapshot());
            SheetRange(_activeSheet, region).SetAutoFilter();
        }, "Filter added. Click the arrows in the header row to choose what to show.");
    }

    private void ClearFilter()
    {
        // The pattern both checks that a sheet is active and picks up its enabled filter in one
        // step; otherwise nothing happens.
        if (_activeSheet?.AutoFilter is not { IsEnabled: true } filter) return;
        RunStructureChange("Clear Filter", () =>
        {
            // Filter columns are numbered from 1 within the filter range, so every column of the
            // range is reset to show all values before Reapply.
            for (int column = 1; column <= filter.Range.ColumnCount(); column++)
                ShowAllInFilterColumn(filter, column);
            filter.Reapply();
            // After Reapply, every row of the sheet is unhidden as well, so no row stays hidden
            // after the filter is cleared.
            foreach (var row in _activeSheet.Rows())
                row.Unhide();
        }, "All rows shown.");
    }
}
