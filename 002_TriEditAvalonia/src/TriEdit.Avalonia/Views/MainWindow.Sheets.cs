using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Spreadsheets;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    // ---- The worksheet grid ---------------------------------------------

    private void CheckFormulaError(CellRef active)
    {
        if (_activeSheet is null)
        {
            return;
        }
        IXLCell cell = _activeSheet.Cell(active.Row, active.Column);
        if (!cell.HasFormula)
        {
            return;
        }
        try
        {
            XLCellValue value = WorkbookDocument.SafeValue(cell);
            if (value.IsError)
            {
                Status(active.Address + " = " + WorkbookDocument.SafeText(cell) +
                       ". Check the formula's references and arguments.", false);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status("The formula in " + active.Address + " could not be calculated: " + ex.Message, false);
        }
    }

    /// <summary>Escape: close the editor without committing what was typed.</summary>
    private void CancelCellEdit()
    {
        if (!_sheetEditing)
        {
            return;
        }
        _sheetEditing = false;
        SheetCellEditor.IsVisible = false;
        SheetSelectionChanged();
    }

    public void CommitPendingEdit()
    {
        CommitCellEdit(0, 0);
    }

    private bool IsProtected(IXLCell cell)
    {
        // A locked cell is protected only while its sheet is protected.
        return cell.Worksheet.IsProtected && cell.Style.Protection.Locked;
    }

    /// <summary>
    /// True when a protected sheet locks any cell in the block. A large block on a protected
    /// sheet is treated as protected without checking each cell.
    /// </summary>
    private bool BlockIsProtected(CellBlock block)
    {
        IXLWorksheet? sheet = _activeSheet;
        if (sheet is null || !sheet.IsProtected)
        {
            return false;
        }
        CellBlock clamped = ClampToUsed(block);
        // Asking every cell of a huge selection is far too slow, so only small selections
        // are checked cell by cell.
        if (clamped.CellCount <= 5_000)
        {
            // Only cells inside the used area are asked, so blank cells beyond it are never
            // checked.
            return CellsIn(sheet, clamped).Any(cell => cell.Style.Protection.Locked);
        }
        // More than 5,000 cells on a protected sheet counts as protected, even if none is locked.
        return true;
    }

    private async void SheetGrid_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not MainWindowViewModel workbook)
        {
            return;
        }
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Sheet-specific shortcuts take precedence over the command table below.
        if (TrySheetShortcut(e, ctrl, shift)) return;
        string? command = (e.Key, ctrl, shift) switch
        {
            (Key.C, true, _) => "Copy",
            (Key.X, true, _) => "Cut",
            (Key.V, true, _) => "Paste",
            (Key.Z, true, false) => "Undo",
            (Key.Z, true, true) => "Redo",
            (Key.Y, true, _) => "Redo",
            (Key.B, true, _) => "Bold",
            (Key.I, true, _) => "Italic",
            (Key.U, true, _) => "Underline",
            (Key.D5, true, _) => "Strikethrough",
            (Key.L, true, true) => "Filter",
            (Key.Delete, false, false) => "Clear Contents",
            (Key.OemPlus, true, _) => "Insert Cells…",
            (Key.OemMinus, true, false) => "Delete Cells…",
            (Key.F3, false, true) => "Insert Function",
            _ => null
        };
        if (command is null)
        {
            // Backspace starts editing the cell afresh.
            if (e.Key == Key.Back && !ctrl)
            {
                // On a locked cell of a protected sheet, Backspace does nothing but is still
                // consumed.
                if (_activeSheet is not null && !IsProtected(_activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column)))
                {
                    BeginCellEdit(string.Empty, false);
                }
                e.Handled = true;
            }
            return;
        }
        // Handled must be set before the await: once the method yields, the event has already
        // finished routing.
        e.Handled = true;
        await RunWorkbookCommandAsync(command, SheetGrid, workbook);
    }

    /// <summary>
    /// Yields every cell row by row, blank ones included, so callers must bound the block first.
    /// </summary>
    private static IEnumerable<IXLCell> CellsIn(IXLWorksheet sheet, CellBlock block)
    {
        for (int row = block.FirstRow; row <= block.LastRow; row++)
        {
            for (int column = block.FirstColumn; column <= block.LastColumn; column++)
            {
                yield return sheet.Cell(row, column);
            }
        }
    }

    /// <summary>
    /// Limits a block to the area that can hold any content, so selecting an entire column
    /// never walks a million blank cells. The block is never smaller than one cell.
    /// </summary>
    private CellBlock ClampToUsed(CellBlock block)
    {
        if (_activeSheet is null)
        {
            return block;
        }
        var used = _activeSheet.LastCellUsed(XLCellsUsedOptions.All)?.Address;
        // For example, with the last used cell in row 40 and a selection of rows 1 to 1048576,
        // this gives 40. A block starting at row 100 keeps only row 100. An empty sheet counts as
        // used up to row and column 1.
        int lastRow = Math.Max(block.FirstRow, Math.Min(block.LastRow, Math.Max(used?.RowNumber ?? 1, block.FirstRow)));
        int lastColumn = Math.Max(block.FirstColumn, Math.Min(block.LastColumn, Math.Max(used?.ColumnNumber ?? 1, block.FirstColumn)));
        return block with { LastRow = lastRow, LastColumn = lastColumn };
    }

    private sealed record CellState(
        int Row, int Column, string? Formula, XLCellValue Value, StyleState? Style);

    /// <summary>Everything the editors change, kept separately so it can be restored cheaply.</summary>
    private sealed record StyleState(
        string FontName, double FontSize, bool Bold, bool Italic, XLFontUnderlineValues Underline,
        bool Strikethrough, XLColor FontColor, XLFillPatternValues Pattern, XLColor FillColor,
        XLColor PatternColor, XLAlignmentHorizontalValues Horizontal, XLAlignmentVerticalValues Vertical,
        bool Wrap, int Indent, string NumberFormat, int NumberFormatId, XLBorderStyleValues Left, XLColor LeftColor,
        XLBorderStyleValues Right, XLColor RightColor, XLBorderStyleValues Top, XLColor TopColor,
        XLBorderStyleValues Bottom, XLColor BottomColor, bool Locked);

    private static CellState Capture(IXLCell cell)
    {
        // A blank, unformatted cell is stored without a style, so it costs next to nothing.
        if (cell.IsEmpty(XLCellsUsedOptions.All))
        {
            // A state with no style means the cell is wiped entirely when it is applied.
            return new CellState(cell.Address.RowNumber, cell.Address.ColumnNumber, null, Blank.Value, null);
        }
        IXLStyle style = cell.Style;
        IXLBorder border = style.Border;
        return new CellState(
            cell.Address.RowNumber, cell.Address.ColumnNumber,
            cell.HasFormula ? cell.FormulaA1 : null,
            cell.HasFormula ? (XLCellValue)Blank.Value : cell.Value,
            new StyleState(
                style.Font.FontName, style.Font.FontSize, style.Font.Bold, style.Font.Italic,
                style.Font.Underline, style.Font.Strikethrough, style.Font.FontColor,
                style.Fill.PatternType, style.Fill.BackgroundColor, style.Fill.PatternColor,
                style.Alignment.Horizontal, style.Alignment.Vertical, style.Alignment.WrapText,
                style.Alignment.Indent, style.NumberFormat.Format ?? string.Empty, style.NumberFormat.NumberFormatId,
                border.LeftBorder, border.LeftBorderColor, border.RightBorder, border.RightBorderColor,
                border.TopBorder, border.TopBorderColor, border.BottomBorder, border.BottomBorderColor,
                style.Protection.Locked));
    }

    private static void Apply(IXLWorksheet sheet, CellState state)
    {
        IXLCell cell = sheet.Cell(state.Row, state.Column);
        if (state.Style is null)
        {
            cell.Clear(XLClearOptions.All);
            return;
        }
        if (state.Formula is not null)
        {
            cell.FormulaA1 = state.Formula;
        }
        else
        {
            cell.Value = state.Value;
        }
        IXLStyle style = cell.Style;
        StyleState s = state.Style;
        style.Font.FontName = s.FontName;
        style.Font.FontSize = s.FontSize;
        style.Font.Bold = s.Bold;
        style.Font.Italic = s.Italic;
        style.Font.Underline = s.Underline;
        style.Font.Strikethrough = s.Strikethrough;
        style.Font.FontColor = s.FontColor;
        style.Fill.PatternType = s.Pattern;
        // The colours are written only for a patterned fill.
        if (s.Pattern != XLFillPatternValues.None)
        {
            style.Fill.BackgroundColor = s.FillColor;
            style.Fill.PatternColor = s.PatternColor;
        }
        style.Alignment.Horizontal = s.Horizontal;
        style.Alignment.Vertical = s.Vertical;
        style.Alignment.WrapText = s.Wrap;
        style.Alignment.Indent = s.Indent;
        // An empty format string means the cell uses a built-in format, which is restored by its
        // id.
        if (s.NumberFormat.Length > 0)
        {
            style.NumberFormat.Format = s.NumberFormat;
        }
        else
        {
            style.NumberFormat.NumberFormatId = s.NumberFormatId;
        }
        style.Border.LeftBorder = s.Left;
        style.Border.LeftBorderColor = s.LeftColor;
        style.Border.RightBorder = s.Right;
        style.Border.RightBorderColor = s.RightColor;
        style.Border.TopBorder = s.Top;
        style.Border.TopBorderColor = s.TopColor;
        style.Border.BottomBorder = s.Bottom;
        style.Border.BottomBorderColor = s.BottomColor;
        style.Protection.Locked = s.Locked;
    }

    /// <summary>
    /// Runs a change to the selected cells and records how to undo it. The snapshot is taken
    /// after the change too, for the Redo half.
    /// </summary>
    private void ChangeCells(string label, CellBlock block, Action<IXLWorksheet> change, string? status = null, bool structural = false)
    {
        if (_activeSheet is null || Book is null)
        {
            return;
        }
        // Structural changes skip this check, so their callers must check protection themselves.
        if (BlockIsProtected(block) && !structural)
        {
            Status("Some of these cells are on a protected sheet. Use Review > Protect Sheet to unprotect it.", false);
            return;
        }
        IXLWorksheet sheet = _activeSheet;
        CellBlock touched = ClampToUsed(block);
        // A small selection is snapshotted cell by cell and undoes exactly; a large one is
        // snapshotted as the whole workbook instead.
        if (structural || touched.CellCount > CellSnapshotLimit)
        {
            // The workbook snapshot is taken around the change, so nothing is captured cell by
            // cell here.
            RunStructureChange(label, () => change(sheet), status);
            return;
        }

        List<CellState> before = CellsIn(sheet, touched).Select(Capture).ToList();
        change(sheet);
        // Clamping again: a formula change or a paste may have grown the used area.
        CellBlock grown = ClampToUsed(block);
        // Grown never ends before touched, so every cell captured in before is captured again in
        // after. Cells outside touched get a style-less state, which makes undo clear whatever the
        // change wrote there.
        grown = grown with { LastRow = Math.Max(grown.LastRow, touched.LastRow), LastColumn = Math.Max(grown.LastColumn, touched.LastColumn) };
        before.AddRange(CellsIn(sheet, grown)
            .Where(cell => !touched.Contains(cell.Address.RowNumber, cell.Address.ColumnNumber))
            .Select(cell => new CellState(cell.Address.RowNumber, cell.Address.ColumnNumber, null, Blank.Value, null)));
        List<CellState> after = CellsIn(sheet, grown).Select(Capture).ToList();

        string sheetName = sheet.Name;
        PushSheetUndo(new SheetUndoStep(label,
            () => RestoreCells(sheetName, before),
            () => RestoreCells(sheetName, after)));
        AfterSheetChange(status ?? label + ".");
    }

    private void RestoreCells(string sheetName, IReadOnlyList<CellState> states)
    {
        WorkbookDocument? book = Book;
        if (book is null || !book.Workbook.Worksheets.TryGetWorksheet(sheetName, out IXLWorksheet? sheet))
        {
            return;
        }
        foreach (CellState state in states)
        {
            Apply(sheet, state);
        }
        // The sheet the restored cells belong to may not be the one showing — a paste was
        // undone while another sheet is open — so bring it up before anything refers to it.
        if (sheet != _activeSheet)
        {
            ShowSheet(sheet, false);
        }
        // The selection covers the bounding box of the restored cells.
        if (states.Count > 0)
        {
            SheetGrid.SelectBlock(new CellBlock(
                states.Min(state => state.Row), states.Min(state => state.Column),
                states.Max(state => state.Row), states.Max(state => state.Column)));
        }
        // Row and column sizes are not recomputed here.
        AfterSheetChange(null, false);
    }

    private (byte[] Bytes, List<SpreadsheetChart> Charts, string? ActiveSheet, CellBlock Selection) WorkbookSnapshot()
    {
        WorkbookDocument book = Book!;
        // The chart list is copied, so later additions or removals in the book do not change the
        // snapshot.
        return (book.Snapshot(), [.. book.Charts], _activeSheet?.Name, SheetGrid.Selection);
    }

    private void RestoreWorkbookSnapshot((byte[] Bytes, List<SpreadsheetChart> Charts, string? ActiveSheet, CellBlock Selection) snapshot)
    {
        WorkbookDocument? book = Book;
        if (book is null)
        {
            return;
        }
        // The open editor is dropped first, so its text is not written into the restored workbook.
        CancelCellEdit();
        book.Replace(WorkbookDocument.Restore(snapshot.Bytes), snapshot.Charts);
        // If the sheet that was active is not in the restored workbook, the first sheet is shown.
        _activeSheet = snapshot.ActiveSheet is not null && book.Workbook.Worksheets.TryGetWorksheet(snapshot.ActiveSheet, out IXLWorksheet? sheet)
            ? sheet
            : book.Workbook.Worksheets.First();
        ShowSheet(_activeSheet, false);
        RebuildSheetTabs();
        SheetGrid.SelectBlock(snapshot.Selection);
        AfterSheetChange(null);
    }

    /// <summary>Runs a structural change and snapshots the whole workbook around it.</summary>
    private void RunStructureChange(string label, Action change, string? status = null)
    {
        if (Book is null)
        {
            return;
        }
        CommitCellEdit(0, 0);
        var before = WorkbookSnapshot();
        try
        {
            change();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException or FormatException)
        {
            RestoreWorkbookSnapshot(before);
            Status(label + " could not be done: " + ex.Message, false);
            return;
        }
        var after = WorkbookSnapshot();
        PushSheetUndo(new SheetUndoStep(label, () => RestoreWorkbookSnapshot(before), () => RestoreWorkbookSnapshot(after)));
        // The active sheet is looked up again by name, since the change may have replaced or
        // removed it.
        if (_activeSheet is not null && Book.Workbook.Worksheets.TryGetWorksheet(_activeSheet.Name, out IXLWorksheet? sheet))
        {
            ShowSheet(sheet, true);
        }
        RebuildSheetTabs();
        AfterSheetChange(status ?? label + ".");
    }

    /// <summary>
    /// Snapshots the workbook before a change whose undo step is pushed later, by
    /// EndStructureChange.
    /// </summary>
    private void BeginStructureChange(string label)
    {
        if (Book is null)
        {
            return;
        }
        var before = WorkbookSnapshot();
        _pendingStructureUndo = () =>
        {
            // The after snapshot is taken only when EndStructureChange runs, so it includes
            // everything done in between.
            var after = WorkbookSnapshot();
            return new SheetUndoStep(label, () => RestoreWorkbookSnapshot(before), () => RestoreWorkbookSnapshot(after));
        };
    }

    private void EndStructureChange(string? status)
    {
        if (_pendingStructureUndo is null)
        {
            return;
        }
        PushSheetUndo(_pendingStructureUndo());
        _pendingStructureUndo = null;
        AfterSheetChange(status);
    }

    private void PushSheetUndo(SheetUndoStep step)
    {
        _sheetUndo.Add(step);
        // Once the limit is passed, the oldest step is dropped.
        if (_sheetUndo.Count > UndoLimit)
        {
            _sheetUndo.RemoveAt(0);
        }
        // Changes made after an undo make the redone steps unreachable — drop them, as any
        // spreadsheet does.
        _sheetRedo.Clear();
    }

    private void UndoSheet()
    {
        // An open edit is committed before the last step is chosen.
        CommitCellEdit(0, 0);
        if (_sheetUndo.Count == 0)
        {
            Status("Nothing to undo.", false);
            return;
        }
        SheetUndoStep step = _sheetUndo[^1];
        _sheetUndo.RemoveAt(_sheetUndo.Count - 1);
        step.Undo();
        _sheetRedo.Add(step);
        Status("Undid " + step.Label + ".");
    }

    private void RedoSheet()
    {
        if (_sheetRedo.Count == 0)
        {
            Status("Nothing to redo.", false);
            return;
        }
        SheetUndoStep step = _sheetRedo[^1];
        _sheetRedo.RemoveAt(_sheetRedo.Count - 1);
        step.Redo();
        // Added directly rather than through PushSheetUndo, which would clear the redo list.
        _sheetUndo.Add(step);
        Status("Redid " + step.Label + ".");
    }

    /// <summary>
    /// refreshMetrics is false when the row and column sizes need not be recomputed.
    /// </summary>
    private void AfterSheetChange(string? status, bool refreshMetrics = true)
    {
        if (refreshMetrics)
        {
            SheetGrid.RefreshMetrics();
        }
        SheetGrid.InvalidateVisual();
        RefreshChartsFromData();
        SheetSelectionChanged();
        SheetViewChanged();
        if (status is not null && DataContext is MainWindowViewModel workbook)
        {
            workbook.MarkWorkbookChanged(status);
        }
    }

    // ---- Clipboard -------------------------------------------------------

    /// <summary>
    /// Copies the selection to the clipboard as tab-separated text, which is what other
    /// applications (and a second copy here) paste. Formulas are copied as their results, the
    /// way a spreadsheet's plain copy gives values.
    /// </summary>
    private async Task CopySheetSelectionAsync(bool cut)
    {
        if (_activeSheet is null)
        {
            return;
        }
        CommitCellEdit(0, 0);
        // Copying a whole column copies only up to the last used row.
        CellBlock block = ClampToUsed(SheetGrid.Selection);
        // A deliberate cap: a string this large could not usefully be pasted anywhere.
        if (block.CellCount > 2_000_000)
        {
            Status("That selection is too large to copy.", false);
            return;
        }

        var tsv = new List<string>(block.RowCount);
        for (int row = block.FirstRow; row <= block.LastRow; row++)
        {
            var line = new List<string>(block.ColumnCount);
            for (int column = block.FirstColumn; column <= block.LastColumn; column++)
            {
                string text = WorkbookDocument.SafeText(_activeSheet.Cell(row, column));
                // Text holding a tab, newline or quote is quoted CSV-style, with its quotes
                // doubled: a"b becomes "a""b".
                line.Add(text.Contains('\t') || text.Contains('\n') || text.Contains('"')
                    ? "\"" + text.Replace("\"", "\"\"") + "\""
                    : text);
            }
            tsv.Add(string.Join('\t', line));
        }
        // Rows are joined with CRLF, and there is no trailing line break.
        string tsvText = string.Join("\r\n", tsv);
        _sheetClipboard = new SheetClipboard(_activeSheet.Name, block, tsvText, cut);
        SheetGrid.CopyMarquee = block;
        SheetGrid.InvalidateVisual();

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(tsvText);
        }
        Status(cut ? "Cut. Select where to paste and press Ctrl+V." : "Copied " + block.Address + ".", false);
    }

    /// <summary>
    /// Pastes the internal clipboard where it came from when the system clipboard still
    /// matches it — otherwise the clipboard's text as a block of cells.
    /// </summary>
    private async Task PasteIntoSheetAsync()
    {
        if (_activeSheet is null || Book is null)
        {
            return;
        }
        CommitCellEdit(0, 0);
        string? text = TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard
            ? await clipboard.TryGetTextAsync()
            : null;
        CellBlock selection = SheetGrid.Selection;
        var start = new CellRef(selection.FirstRow, selection.FirstColumn);

        SheetClipboard? source = _sheetClipboard;
        // The internal clipboard wins when the system clipboard has no text, or when its text
        // matches the copy once line endings and trailing newlines are ignored.
        if (source is not null && (text is null || NormalizeNewLines(text).TrimEnd('\n') ==
            NormalizeNewLines(source.Text).TrimEnd('\n')))
        {
            if (Book.Workbook.Worksheets.TryGetWorksheet(source.SheetName, out IXLWorksheet? sourceSheet))
            {
                // Label the step by what the copy did.
                var destination = new CellBlock(start.Row, start.Column,
                    start.Row + source.Block.RowCount - 1, start.Column + source.Block.ColumnCount - 1);
                // Checked here as well, because the structural path in ChangeCells skips its own
                // protection check.
                if (BlockIsProtected(destination))
                {
                    Status("Some of these cells are on a protected sheet. Use Review > Protect Sheet to unprotect it.", false);
                    return;
                }
                var sourceRange = sourceSheet.Range(source.Block.FirstRow, source.Block.FirstColumn,
                    source.Block.LastRow, source.Block.LastColumn);
                ChangeCells(source.Cut ? "Cut and Paste" : "Paste",
                    destination,
                    sheet =>
                {
                    sourceRange.CopyTo(sheet.Cell(start.Row, start.Column));
                    if (source.Cut)
                    {
                        // A cut clears its source, except where the pasted cells landed.
                        if (sourceSheet != sheet || source.Block != destination)
                        {
                            foreach (IXLCell cell in CellsIn(sourceSheet, source.Block))
                            {
                                if (sourceSheet != sheet || !destination.Contains(cell.Address.RowNumber, cell.Address.ColumnNumber))
                                {
                                    cell.Clear(XLClearOptions.All);
                                }
                            }
                        }
                    }
                }, "Pasted.",
                structural: source.Cut || sourceSheet != _activeSheet);
                SheetGrid.SelectBlock(destination);
                // A cut is consumed by the paste it precedes, the way a spreadsheet's is.
                if (source.Cut)
                {
                    _sheetClipboard = null;
                    SheetGrid.CopyMarquee = null;
                }
                return;
            }
        }
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // A single value with several cells selected fills them, the way a spreadsheet's paste does.
        var rows = Csv.Parse(NormalizeNewLines(text).TrimEnd('\n'), '\t');
        if (rows.Count == 1 && rows[0].Count == 1 && selection.CellCount > 1)
        {
            // Not the whole sheet: a one-value paste over a full-column selection is a million
            // writes, and every one of them would also be snapshotted for undo.
            CellBlock fill = ClampToUsedOrSelf(selection);
            ChangeCells("Paste", fill, sheet =>
            {
                foreach (IXLCell cell in CellsIn(sheet, fill))
                {
                    WorkbookDocument.SetCellInput(cell, rows[0][0]);
                }
            }, "Pasted.");
            return;
        }
        // Ragged rows make the block as wide as the longest row; cells past the end of a shorter
        // row are left untouched.
        int columns = rows.Max(row => row.Count);
        var block = new CellBlock(start.Row, start.Column, start.Row + rows.Count - 1, start.Column + columns - 1);
        ChangeCells("Paste", block, sheet =>
        {
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Count; c++)
                {
                    WorkbookDocument.SetCellInput(sheet.Cell(start.Row + r, start.Column + c), rows[r][c]);
                }
            }
        }, $"Pasted {rows.Count} × {columns} cells.");
        SheetGrid.SelectBlock(block);
    }

    /// <summary>
    /// Like ClampToUsed, but only for a block that runs to the sheet's last row or column;
    /// any other block is returned as it is.
    /// </summary>
    private CellBlock ClampToUsedOrSelf(CellBlock block)
    {
        // Only a block reaching the sheet's last row or column is clamped.
        if (block.LastRow < XLHelper.MaxRowNumber && block.LastColumn < XLHelper.MaxColumnNumber)
        {
            return block;
        }
        return ClampToUsed(block);
    }
}
