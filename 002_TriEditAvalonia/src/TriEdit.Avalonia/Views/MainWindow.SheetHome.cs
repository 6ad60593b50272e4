/*
 * Implements the spreadsheet commands of the Home tab for the main window: a name for each number
 * format, keyboard shortcuts, the Format Painter, font size steps, text orientation, merging,
 * accounting formats, paste special, and the AutoSum and Fill menus. The Format Painter's state
 * sits in _sheetPainter and _sheetPainterStartedAt. StartSheetPainter records a source block,
 * ApplySheetPainter copies its styles onto the next selection, and StopSheetPainter clears the
 * state. Edits go through ChangeCells, RunStructureChange or Style, each with an undo label and a
 * status message. When styles are copied, they are first staged in a scratch ClosedXML workbook,
 * so every source style is read before any target cell is written.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Core.Spreadsheets;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Returns the category name shown for a cell's number format. An empty format falls back to
    /// the built-in format id, and any other string is classified by checks on the string itself,
    /// where the first match wins. For example, "0.00%" gives Percentage, "yyyy-mm-dd" gives Short
    /// Date and "dddd, mmmm d" gives Long Date.
    /// </summary>
    internal static string NumberFormatName(int id, string format)
    {
        format ??= string.Empty;
        if (format.Length == 0)
        {
            return id switch
            {
                0 => "General",
                1 or 2 or 3 or 4 or 37 or 38 or 39 or 40 => "Number",
                5 or 6 or 7 or 8 => "Currency",
                9 or 10 => "Percentage",
                11 or 48 => "Scientific",
                12 or 13 => "Fraction",
                14 or 15 or 16 or 17 or 22 => "Short Date",
                18 or 19 or 20 or 21 or 45 or 46 or 47 => "Time",
                41 or 42 or 43 or 44 => "Accounting",
                49 => "Text",
                _ => "Custom"
            };
        }
        if (format.Equals("General", StringComparison.OrdinalIgnoreCase))
        {
            return "General";
        }
        if (format == "@")
        {
            return "Text";
        }

        // Removes quoted literals and bracketed sections such as colour or locale tags, so their
        // letters and symbols cannot trigger the checks below. Later checks that need those parts,
        // such as the currency test, look at the original format instead.
        var lowered = System.Text.RegularExpressions.Regex.Replace(format, "\"[^\"]*\"|\\[[^\\]]*\\]", string.Empty);
        // Accounting formats are recognised by their leading padding "_(" or "_-", or by a "* "
        // fill repeat outside quotes and brackets.
        if (format.StartsWith("_(", StringComparison.Ordinal) || format.StartsWith("_-", StringComparison.Ordinal) || lowered.Contains("* ", StringComparison.Ordinal))
        {
            return "Accounting";
        }
        if (lowered.Contains('%'))
        {
            return "Percentage";
        }
        if (lowered.Contains("E+", StringComparison.OrdinalIgnoreCase))
        {
            return "Scientific";
        }
        if (lowered.Contains("?/", StringComparison.Ordinal))
        {
            return "Fraction";
        }

        var lower = lowered.ToLowerInvariant();
        // A lone 'm' counts as a date part only when it does not follow "h:" or ":", because in
        // that position it means minutes. For example, "h:mm" is not a date and falls through to
        // Time.
        var isDate = lower.Contains('d') || lower.Contains('y') || (lower.Contains('m') && !lower.Contains("h:m") && !lower.Contains(":m"));
        if (isDate)
        {
            return lower.Contains("dddd") || lower.Contains("mmmm") ? "Long Date" : "Short Date";
        }

        if (lower.Contains('h') || lower.Contains('s'))
        {
            return "Time";
        }
        // The original format is checked here because quoted text and "[$" currency tags were
        // stripped from lowered.
        if (format.Contains('$') || format.Contains('"') || format.Contains("[$", StringComparison.Ordinal))
        {
            return "Currency";
        }
        var bare = lowered.Trim().Trim(';');
        // Number is returned only when every remaining character is a digit placeholder, a
        // separator, a sign, parentheses, padding or a space. The bare check rejects strings made
        // only of spaces and semicolons. For example, "#,##0.00" and "0.0_);(0.0)" both give
        // Number.
        if (bare.Length > 0 && lowered.All(character => "0#,.;-()_ ".Contains(character)))
        {
            return "Number";
        }

        return "Custom";
    }

    /// <summary>
    /// Handles spreadsheet-only shortcuts and returns true when the key was consumed, so the caller
    /// can stop handling it.
    /// </summary>
    private bool TrySheetShortcut(KeyEventArgs e, bool control, bool shift)
    {
        // Esc is checked before the editing guard, so it stops the Format Painter even while a
        // cell editor or text box has focus.
        if (e.Key == Key.Escape && _sheetPainter is not null)
        {
            StopSheetPainter("Format Painter stopped.");
            e.Handled = true;
            return true;
        }
        // The other shortcuts are ignored during in-cell editing or inside a text box, so those
        // keys reach the text.
        if (_sheetEditing || e.Source is TextBox || _activeSheet is null)
        {
            return false;
        }

        // Ctrl+G and plain F5 both open Go To.
        if ((control && !shift && e.Key == Key.G) || (!control && !shift && e.Key == Key.F5))
        {
            GoToCellAsync();
        }
        else if (control && !shift && e.Key is Key.D1 or Key.NumPad1)
        {
            ShowFormatCellsAsync(FormatCellsWindow.Page.Number);
        }
        else if (control && shift && e.Key == Key.OemPeriod)
        {
            StepSheetFontSize(1);
        }
        else if (control && shift && e.Key == Key.OemComma)
        {
            StepSheetFontSize(-1);
        }
        else
        {
            return false;
        }
        // This is reached only when one of the branches above matched.
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The button toggles the painter. A second click within 600 ms on a one-shot painter makes it
    /// sticky, and any other click while it is active stops it.
    /// </summary>
    private void StartSheetPainter(MainWindowViewModel viewModel)
    {
        if (_sheetPainter is not null)
        {
            // A quick second click makes it sticky.
            if (!_sheetPainter.Sticky && DateTime.UtcNow - _sheetPainterStartedAt < TimeSpan.FromMilliseconds(600))
            {
                _sheetPainter = _sheetPainter with { Sticky = true };
                Status("Format Painter stays on: select cells to give them this formatting. Press Esc to stop.");
                return;
            }
            StopSheetPainter("Format Painter stopped.");
            return;
        }
        if (_activeSheet is null)
        {
            return;
        }
        CommitCellEdit();
        // The painter never starts on more than 100,000 cells, which bounds the per-cell style
        // copy in ApplySheetPainter.
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        if (block.CellCount > 100_000)
        {
            Status("Select fewer cells to copy their formatting.");
            return;
        }
        // The source sheet is stored by name, and ApplySheetPainter looks it up again. If the
        // sheet has been removed by then, the painter stops.
        _sheetPainter = new SheetPainter(_activeSheet!.Name, block, false);
        _sheetPainterStartedAt = DateTime.UtcNow;
        SheetGrid.Cursor = new Cursor(StandardCursorType.Cross);
        viewModel.SetRibbonChecked("Format Painter", true);
        Status("Format Painter: select the cells to give this formatting. Double-click the button to keep it on.");
        SheetGrid.Focus();
    }

    private void ApplySheetPainter()
    {
        var painter = _sheetPainter;
        if (painter is null || Book is null || _activeSheet is null)
        {
            return;
        }
        if (!Book.Workbook.Worksheets.TryGetWorksheet(painter.SheetName, out var sourceSheet))
        {
            StopSheetPainter("The cells the formatting came from are gone.");
            return;
        }

        // Clicking (or dragging) once gives the copied formatting that whole size; dragging a bigger area
        // repeats the copied formatting across it. Only styles are copied, never content.
        var target = SheetGrid.Selection;
        // A single clicked cell grows to the size of the source block, anchored at that cell and
        // clipped to the sheet limits. For example, a 3×2 source clicked at row 10, column 5 gives
        // rows 10–12 and columns 5–6.
        if (target.CellCount == 1)
        {
            target = new CellBlock(target.FirstRow, target.FirstColumn,
                Math.Min(ClosedXML.Excel.XLHelper.MaxRowNumber, target.FirstRow + painter.Block.RowCount - 1),
                Math.Min(ClosedXML.Excel.XLHelper.MaxColumnNumber, target.FirstColumn + painter.Block.ColumnCount - 1));
        }
        target = ClampToUsedOrSelf(target);
        var from = painter.Block;
        // The scratch workbook is disposed when the method returns. Staging the styles here means
        // a target that overlaps the source still receives the original styles.
        using var copy = new ClosedXML.Excel.XLWorkbook();
        var formats = copy.AddWorksheet("Formats");
        for (var row = 0; row < from.RowCount; row++)
        {
            for (var column = 0; column < from.ColumnCount; column++)
            {
                formats.Cell(row + 1, column + 1).Style = sourceSheet.Cell(from.FirstRow + row, from.FirstColumn + column).Style;
            }
        }
        ChangeCells("Format Painter", target, sheet =>
        {
            for (var row = target.FirstRow; row <= target.LastRow; row++)
            {
                for (var column = target.FirstColumn; column <= target.LastColumn; column++)
                {
                    // The modulo tiles the source pattern across the target. For example, with 2
                    // source rows and a target starting at row 5, row 7 takes source row (7-5)%2+1
                    // = 1 and row 8 takes row 2.
                    sheet.Cell(row, column).Style = formats.Cell((row - target.FirstRow) % from.RowCount + 1, (column - target.FirstColumn) % from.ColumnCount + 1).Style;
                }
            }
        }, painter.Sticky ? "Formatting applied. Select more cells, or press Esc to stop." : "Formatting applied.");
        // A one-shot painter ends after a single application. A sticky one stays on until Esc or
        // another click on the button.
        if (!painter.Sticky)
        {
            StopSheetPainter();
        }
    }

    /// <summary>
    /// Resets the cursor and the ribbon toggle. A null status leaves the status bar unchanged.
    /// </summary>
    private void StopSheetPainter(string? status = null)
    {
        _sheetPainter = null;
        SheetGrid.Cursor = Cursor.Default;
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetRibbonChecked("Format Painter", false);
        }
        if (status is not null)
        {
            Status(status);
        }
    }

    /// <summary>
    /// The next size is based on the active cell's font size alone, and that one size is then
    /// applied to the whole selection.
    /// </summary>
    private void StepSheetFontSize(int direction)
    {
        if (_activeSheet is null)
        {
            return;
        }
        var current = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Font.FontSize;
        var target = NextFontSize(current, direction);
        Style(direction > 0 ? "Increase Font Size" : "Decrease Font Size", style => style.Font.FontSize = target);
        UpdateSheetFontPickers();
    }

    private void ShowOrientationMenu(Control anchor)
    {
        // When no sheet is active, the rotation is taken as 0, so no menu entry gets a check mark.
        var current = _activeSheet?.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Alignment.TextRotation ?? 0;
        // Each entry is marked with a check when its rotation value equals the active cell's
        // TextRotation. The "-" entry is a separator with no action.
        ShowSheetMenu(anchor, "Orientation",
            ("↗", "Angle Counterclockwise" + (current == 45 ? "  ✓" : string.Empty), () => SetOrientation(45, "Angle Counterclockwise")),
            ("↘", "Angle Clockwise" + (current == 135 ? "  ✓" : string.Empty), () => SetOrientation(135, "Angle Clockwise")),
            ("⇣", "Vertical Text" + (current == 255 ? "  ✓" : string.Empty), () => SetOrientation(255, "Vertical Text")),
            ("↑", "Rotate Text Up" + (current == 90 ? "  ✓" : string.Empty), () => SetOrientation(90, "Rotate Text Up")),
            ("↓", "Rotate Text Down" + (current == 180 ? "  ✓" : string.Empty), () => SetOrientation(180, "Rotate Text Down")),
            ("", "-", () => { }),
            ("ab", "No Rotation", () => SetOrientation(0, "No Rotation")),
            ("Alignment", "Format Cell Alignment…", () => ShowFormatCellsAsync(FormatCellsWindow.Page.Alignment)));
    }

    /// <summary>
    /// Applies a text rotation to the selection. Choosing the rotation the active cell already has
    /// sets the rotation to 0 instead, so every menu item works as a toggle.
    /// </summary>
    internal void SetOrientation(int rotation, string label)
    {
        if (_activeSheet is null)
        {
            return;
        }
        CommitCellEdit();
        var current = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Alignment.TextRotation;
        if (rotation != 0 && current == rotation)
        {
            rotation = 0;
        }
        var block = SheetGrid.Selection;
        var sheet = _activeSheet;
        // The block and sheet are captured before the change runs. Rows are then refitted, and
        // because fitting only grows rows, turning text back to 0 leaves the row heights as they
        // are.
        RunStructureChange(label, () =>
        {
            ApplyToSelection(sheet, block, style => style.Alignment.TextRotation = rotation);
            FitRowsToTurnedText(sheet, ClampToUsedOrSelf(block));
        }, rotation == 0 ? "Text turned back to normal." : label + " applied.");
        SheetGrid.Focus();
    }

    /// <summary>Sizes the rows to the height a turned column of text needs; rows only ever grow.</summary>
    private void FitRowsToTurnedText(ClosedXML.Excel.IXLWorksheet sheet, CellBlock block)
    {
        // Caps the work at 2,001 rows by 301 columns, so huge selections stay quick. Cells beyond
        // these caps are not measured.
        var lastRow = Math.Min(block.LastRow, block.FirstRow + 2000);
        var lastColumn = Math.Min(block.LastColumn, block.FirstColumn + 300);
        for (var row = block.FirstRow; row <= lastRow; row++)
        {
            double needed = 0;
            for (var column = block.FirstColumn; column <= lastColumn; column++)
            {
                needed = Math.Max(needed, SheetGrid.TurnedTextHeight(sheet.Cell(row, column)));
            }
            // The needed height is scaled by 0.75 and capped at 409 points. For example, a need of
            // 120 gives 90 points, so a 15-point row becomes 90.
            var points = Math.Min(409, needed * 0.75);
            // The 0.5 tolerance avoids rewriting heights that are already close enough, and a row
            // is never made shorter.
            if (points > sheet.Row(row).Height + 0.5)
            {
                sheet.Row(row).Height = points;
            }
        }
    }

    /// <summary>
    /// Applies the style change to the widest matching object. A full-sheet selection styles the
    /// sheet, a selection spanning every row styles the columns, one spanning every column styles
    /// the rows, and anything else styles the range.
    /// </summary>
    private static void ApplyToSelection(ClosedXML.Excel.IXLWorksheet sheet, CellBlock block, Action<ClosedXML.Excel.IXLStyle> change)
    {
        var entireRows = block.FirstRow == 1 && block.LastRow == ClosedXML.Excel.XLHelper.MaxRowNumber;
        var entireColumns = block.FirstColumn == 1 && block.LastColumn == ClosedXML.Excel.XLHelper.MaxColumnNumber;
        if (entireRows && entireColumns)
        {
            change(sheet.Style);
        }
        else if (entireRows)
        {
            change(sheet.Columns(block.FirstColumn, block.LastColumn).Style);
        }
        else if (entireColumns)
        {
            change(sheet.Rows(block.FirstRow, block.LastRow).Style);
        }
        else
        {
            change(SheetRange(sheet, block).Style);
        }
    }

    private void ShowMergeMenu(Control anchor) =>
        ShowSheetMenu(anchor, "Merge",
            ("Merge & Center", "Merge & Center", MergeAndCenter),
            ("⇔", "Merge Across", MergeAcross),
            ("Merge Cells", "Merge Cells", MergeCells),
            ("Unmerge Cells", "Unmerge Cells", UnmergeCells));

    /// <summary>
    /// A merge needs at least two cells. Selections that reach the last row or last column, such as
    /// whole rows or columns, are rejected with the same message.
    /// </summary>
    private bool CanMerge(CellBlock block)
    {
        if (block.CellCount > 1 && block.LastRow < ClosedXML.Excel.XLHelper.MaxRowNumber && block.LastColumn < ClosedXML.Excel.XLHelper.MaxColumnNumber)
        {
            return true;
        }
        Status("Select two or more cells to merge.");
        return false;
    }

    private void MergeAcross()
    {
        if (_activeSheet is null)
        {
            return;
        }
        var block = SheetGrid.Selection;
        if (!CanMerge(block))
        {
            return;
        }
        if (block.ColumnCount < 2)
        {
            Status("Select cells in two or more columns to merge across.");
            return;
        }
        var sheet = _activeSheet;
        RunStructureChange("Merge Across", () =>
        {
            for (var row = block.FirstRow; row <= block.LastRow; row++)
            {
                // Makes one merge per row. For example, a 3×4 selection becomes three separate 1×4
                // merged ranges.
                sheet.Range(row, block.FirstColumn, row, block.LastColumn).Merge();
            }
        }, block.RowCount == 1 ? "Cells merged." : $"Each of the {block.RowCount} rows merged.");
    }

    private void MergeCells()
    {
        if (_activeSheet is null)
        {
            return;
        }
        var block = SheetGrid.Selection;
        if (!CanMerge(block))
        {
            return;
        }
        // Counts the non-empty cells before merging, so the status message warns only when values
        // other than the upper-left one will be lost.
        var occupied = CellsIn(_activeSheet, block).Count(cell => !cell.IsEmpty());
        var sheet = _activeSheet;
        RunStructureChange("Merge Cells", () => SheetRange(sheet, block).Merge(),
            occupied > 1 ? "Cells merged. Only the upper-left value is kept." : "Cells merged.");
    }

    private void UnmergeCells()
    {
        if (_activeSheet is null)
        {
            return;
        }
        var block = SheetGrid.Selection;
        var sheet = _activeSheet;
        // Finds every merged range that overlaps the selection, even in part, and each one found
        // is unmerged whole. ToList takes a snapshot, so the loop does not walk MergedRanges while
        // Unmerge changes it.
        var merged = sheet.MergedRanges.Where(range =>
        {
            var address = range.RangeAddress;
            return address.FirstAddress.RowNumber <= block.LastRow && address.LastAddress.RowNumber >= block.FirstRow &&
                   address.FirstAddress.ColumnNumber <= block.LastColumn && address.LastAddress.ColumnNumber >= block.FirstColumn;
        }).ToList();
        if (merged.Count == 0)
        {
            Status("There are no merged cells in the selection.");
            return;
        }
        RunStructureChange("Unmerge Cells", () =>
        {
            foreach (var range in merged)
            {
                range.Unmerge();
            }
        }, "Cells unmerged.");
    }

    internal static string AccountingFormat(string symbol)
    {
        // Doubles any quote in the symbol so it stays a valid quoted literal.
        var quoted = "\"" + symbol.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        // The four sections cover positive numbers, negative numbers in parentheses, zero shown as
        // a dash, and text. For example, "€" gives _("€"* #,##0.00_);… and so on.
        return $"_({quoted}* #,##0.00_);_({quoted}* (#,##0.00);_({quoted}* \"-\"??_);_(@_)";
    }

    private void ApplyAccounting(string? symbol = null)
    {
        symbol ??= System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
        // Falls back to "$" when the culture has no usable symbol, including the generic currency
        // sign ¤ used by the invariant culture.
        if (string.IsNullOrWhiteSpace(symbol) || symbol == "¤")
        {
            symbol = "$";
        }
        var format = AccountingFormat(symbol);
        Style("Accounting Number Format", style => style.NumberFormat.Format = format);
    }

    private void ShowAccountingMenu(Control anchor)
    {
        // Adds one entry per listed currency, followed by a separator and a link to the full
        // Number page.
        var items = AccountingCurrencies.Select(currency => (string.Empty, currency.Display, (Action)(() => ApplyAccounting(currency.Symbol)))).ToList();
        items.Add((string.Empty, "-", () => { }));
        items.Add(("Number Format", "More Accounting Formats…", () => ShowFormatCellsAsync(FormatCellsWindow.Page.Number)));
        ShowSheetMenu(anchor, "Accounting Number Format", items.ToArray());
    }

    private void ShowSheetPasteMenu(Control anchor) =>
        ShowSheetMenu(anchor, "Paste",
            ("Paste", "Paste", () => PasteIntoSheetAsync()),
            ("fx", "Formulas", () => PasteSpecial(SheetPasteMode.Formulas)),
            ("123", "Values", () => PasteSpecial(SheetPasteMode.Values)),
            ("Format Painter", "Formatting", () => PasteSpecial(SheetPasteMode.Formatting)),
            ("⤡", "Transpose", () => PasteSpecial(SheetPasteMode.Transpose)));

    /// <summary>
    /// Pastes from TriEdit's own sheet clipboard only. The source sheet is looked up by name, so if
    /// that sheet has been removed, the same hint is shown as when nothing was copied.
    /// </summary>
    private void PasteSpecial(SheetPasteMode mode)
    {
        if (_activeSheet is null || Book is null)
        {
            return;
        }
        CommitCellEdit();
        if (_sheetClipboard is null || !Book.Workbook.Worksheets.TryGetWorksheet(_sheetClipboard.SheetName, out var source))
        {
            Status("Copy cells in TriEdit first (Ctrl+C), then choose how to paste them.");
            return;
        }
        // Cut cells are refused here, and the status message points the user to Copy instead.
        if (_sheetClipboard.Cut)
        {
            Status("Cut cells are pasted whole. Copy them (Ctrl+C) to paste only their values, formulas or formatting.");
            return;
        }
        var block = _sheetClipboard.Block;
        var swap = mode == SheetPasteMode.Transpose;
        // Transpose swaps the dimensions of the paste. For example, copying 2×3 cells and pasting
        // transposed at B2 fills rows 2–4 and columns 2–3.
        var rows = swap ? block.ColumnCount : block.RowCount;
        var columns = swap ? block.RowCount : block.ColumnCount;
        var start = new CellRef(SheetGrid.Selection.FirstRow, SheetGrid.Selection.FirstColumn);
        // The bounds check runs before anything is read, so a paste that would run past the
        // sheet's edge changes nothing.
        if (start.Row + rows - 1 > ClosedXML.Excel.XLHelper.MaxRowNumber || start.Column + columns - 1 > ClosedXML.Excel.XLHelper.MaxColumnNumber)
        {
            Status("There is not enough room on the sheet to paste here.");
            return;
        }
        var target = new CellBlock(start.Row, start.Column, start.Row + rows - 1, start.Column + columns - 1);
        using var clipboard = new ClosedXML.Excel.XLWorkbook();
        var formats = clipboard.AddWorksheet("Formats");
        // The initial capacity is capped at 1,000,000 so a huge copy does not preallocate
        // everything up front; the list still grows past that if needed.
        var cells = new List<(int Row, int Column, ClosedXML.Excel.XLCellValue Value, string? Formula)>((int)Math.Min(block.CellCount, 1_000_000));
        for (var row = 0; row < block.RowCount; row++)
        {
            for (var column = 0; column < block.ColumnCount; column++)
            {
                var cell = source.Cell(block.FirstRow + row, block.FirstColumn + column);
                // Formulas are kept in R1C1 form, which writes references as offsets from the
                // cell. Values are read through WorkbookDocument.SafeValue.
                cells.Add((row, column, WorkbookDocument.SafeValue(cell), cell.HasFormula ? cell.FormulaR1C1 : null));
                // Styles are staged only for the two modes that write them, Transpose and
                // Formatting.
                if (mode is SheetPasteMode.Transpose or SheetPasteMode.Formatting)
                {
                    formats.Cell(row + 1, column + 1).Style = cell.Style;
                }
            }
        }
        var description = mode switch
        {
            SheetPasteMode.Values => "Paste Values",
            SheetPasteMode.Formulas => "Paste Formulas",
            SheetPasteMode.Formatting => "Paste Formatting",
            _ => "Paste Transposed"
        };
        ChangeCells(description, target, sheet =>
        {
            foreach (var (row, column, value, formula) in cells)
            {
                // In transposed mode the source row offset becomes the destination column offset,
                // and the column offset becomes the row offset.
                var destination = swap ? sheet.Cell(start.Row + column, start.Column + row) : sheet.Cell(start.Row + row, start.Column + column);
                switch (mode)
                {
                    case SheetPasteMode.Values:
                        // Values mode writes only the value, so formulas and styles at the
                        // destination are not copied from the source.
                        destination.Value = value;
                        break;
                    case SheetPasteMode.Formulas:
                        SetCellContent(destination, value, formula);
                        break;
                    case SheetPasteMode.Formatting:
                        destination.Style = formats.Cell(row + 1, column + 1).Style;
                        break;
                    default:
                        // Transpose is the default case and copies the content and style of each
                        // cell.
                        SetCellContent(destination, value, formula);
                        destination.Style = formats.Cell(row + 1, column + 1).Style;
                        break;
                }
            }
        }, mode switch
        {
            SheetPasteMode.Values => "Pasted the values.",
            SheetPasteMode.Formulas => "Pasted the formulas.",
            SheetPasteMode.Formatting => "Pasted the formatting.",
            _ => "Pasted with rows and columns swapped."
        }, false);
        // Selects the pasted area, so its size is visible after the paste.
        SheetGrid.SelectBlock(target);
    }

    /// <summary>
    /// Each entry passes the function name to AutoSum. The last entry opens the function dialog
    /// without awaiting it, and the "-" entry is a separator.
    /// </summary>
    private void ShowAutoSumMenu(Control anchor) =>
        ShowSheetMenu(anchor, "AutoSum",
            ("AutoSum", "Sum", () => AutoSum("SUM")),
            ("x̄", "Average", () => AutoSum("AVERAGE")),
            ("#", "Count Numbers", () => AutoSum("COUNT")),
            ("↑", "Max", () => AutoSum("MAX")),
            ("↓", "Min", () => AutoSum("MIN")),
            ("", "-", () => { }),
            ("Insert Function", "More Functions…", () => _ = InsertFunctionAsync()));

    /// <summary>
    /// Each entry passes a direction word to FillSelection.
    /// </summary>
    private void ShowFillMenu(Control anchor) =>
        ShowSheetMenu(anchor, "Fill",
            ("↓", "Down", () => FillSelection("Down")),
            ("→", "Right", () => FillSelection("Right")),
            ("↑", "Up", () => FillSelection("Up")),
            ("←", "Left", () => FillSelection("Left")));
}
