/*
 * Spreadsheet commands for the main window work on the ClosedXML worksheet held in _activeSheet.
 * The header filter dropdown lists a column's distinct values and works out which of them are
 * hidden by this column alone: it restores a snapshot of the workbook, clears the other columns'
 * criteria in that copy and reapplies the filter there. On OK, the edit to the live filter runs
 * between BeginStructureChange and EndStructureChange. The data tools act on the current region or
 * selection and make their edits inside RunStructureChange; a chart insert instead pushes its own
 * undo step. Ribbon commands are dispatched by name, and the ribbon's checked state mirrors the
 * active cell's style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;
using TriEdit.Core.Documents;
using TriEdit.Core.Spreadsheets;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Controls;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    // The filter belongs to the header row the request names: a defined
    // autofilter on that row, or failing that a table whose header row it is.
    private void ShowFilterMenu(SheetFilterRequest request)
    {
        if (_activeSheet is null)
            return;
        var sheet = _activeSheet;
        IXLAutoFilter? filter = null;
        IXLRange? range = null;
        var autoFilter = sheet.AutoFilter;
        if (autoFilter is { IsEnabled: true } && autoFilter.Range is { } defined && request.Row == defined.RangeAddress.FirstAddress.RowNumber)
        {
            filter = autoFilter;
            range = defined;
        }
        else if (sheet.Tables.FirstOrDefault(t => t.ShowAutoFilter && request.Row == t.AutoFilter.Range.RangeAddress.FirstAddress.RowNumber)
            is { } table)
        {
            filter = table.AutoFilter;
            range = table.AsRange();
        }

        // A row that is neither kind of filter header opens no menu.
        if (filter is null || range is null)
            return;

        // This turns the sheet column into a 1-based index within the filter range. For a range
        // starting at column C (3), a click on column E (5) gives 5 - 3 + 1 = 3.
        var columnIndex = request.Column - range.RangeAddress.FirstAddress.ColumnNumber + 1;
        // Values are keyed by display text with a culture-aware, case-insensitive comparer, so
        // "Apple" and "apple" make one entry. TryAdd keeps the value of the first such row, and
        // the sorted keys give the checklist its A-to-Z order.
        var values = new SortedDictionary<string, XLCellValue>(StringComparer.CurrentCultureIgnoreCase);
        var hasBlanks = false;
        // Scanning starts below the header row and stops once 1000 distinct values are collected,
        // so later rows add neither values nor the blanks flag.
        for (var row = range.RangeAddress.FirstAddress.RowNumber + 1;
            row <= range.RangeAddress.LastAddress.RowNumber && values.Count < 1000; row++)
        {
            var cell = sheet.Cell(row, request.Column);
            if (cell.IsEmpty())
                hasBlanks = true;
            else
                values.TryAdd(WorkbookDocument.SafeText(cell), WorkbookDocument.SafeValue(cell));
        }

        // Only this column's own criteria untick a value: on a copy of the workbook the other columns show every row.
        using var copy = WorkbookDocument.Restore(Book!.Snapshot());
        var copySheet = copy.Worksheet(sheet.Name);
        // The filter is located again inside the copy: the same-named table's autofilter if the
        // live filter belongs to a table, otherwise the sheet autofilter.
        var own = sheet.Tables.FirstOrDefault(t => t.AutoFilter == filter) is { } owner ? copySheet.Table(owner.Name).AutoFilter : copySheet.AutoFilter;
        // Every filter column except this one is passed to ShowAllInFilterColumn, so the reapply
        // below hides rows only by this column's criteria.
        for (var other = 1; other <= range.ColumnCount(); other++)
            if (other != columnIndex)
                ShowAllInFilterColumn(own, other);
        own.Reapply();
        // Hidden values are read from row visibility in the copy; the copy is disposed when the
        // method returns.
        var hidden = HiddenValues(copySheet, range, request.Column);
        var flyout = new Flyout();
        var panel = new StackPanel { Width = 240, Spacing = 4, Margin = new Thickness(8) };
        var sortUp = new Button { Content = "Sort A to Z", HorizontalAlignment = HorizontalAlignment.Stretch };
        var sortDown = new Button { Content = "Sort Z to A", HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(sortUp);
        panel.Children.Add(sortDown);
        panel.Children.Add(new Separator());
        // Select All starts ticked only when no value is hidden by this column.
        var all = new CheckBox { Content = "(Select All)", IsChecked = hidden.Count == 0 };
        panel.Children.Add(all);
        var boxes = new List<(CheckBox Box, string Text, XLCellValue Value)>();
        var region = new StackPanel { Spacing = 0 };
        foreach (var (text, value) in values)
        {
            var box = new CheckBox
            {
                Content = text.Length > 40 ? text[..40] + "…" : text,
                IsChecked = !hidden.Contains(text)
            };
            boxes.Add((box, text, value));
            region.Children.Add(box);
        }

        CheckBox? blanks = null;
        if (hasBlanks)
        {
            // Blank cells are matched against the empty string in the hidden set.
            blanks = new CheckBox { Content = "(Blanks)", IsChecked = !hidden.Contains(string.Empty) };
            region.Children.Add(blanks);
        }

        // Toggling Select All sets every value box and the Blanks box to its own state. Ticking
        // individual boxes does not change Select All.
        all.IsCheckedChanged += (_, _) => { foreach (var (box, _, _) in boxes) box.IsChecked = all.IsChecked == true; if (blanks is not null) blanks.IsChecked = all.IsChecked == true; };
        panel.Children.Add(new ScrollViewer { MaxHeight = 240, Content = region });
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6, Children = { ok, cancel } });
        sortUp.Click += (_, _) => SortFilterColumn(flyout, filter, columnIndex, XLSortOrder.Ascending);
        sortDown.Click += (_, _) => SortFilterColumn(flyout, filter, columnIndex, XLSortOrder.Descending);
        cancel.Click += (_, _) => flyout.Hide();
        ok.Click += (_, _) =>
        {
            // The filter change is bracketed so it is recorded as one "Filter" step.
            BeginStructureChange("Filter");
            var shown = boxes.Where(item => item.Box.IsChecked == true).Select(item => item.Value).ToArray();
            var showBlanks = blanks?.IsChecked == true;
            // With nothing ticked, the whole filter is cleared rather than hiding every row, and
            // then reapplied.
            if (shown.Length == 0 && !showBlanks)
            {
                filter.Clear();
                ReapplyFilter();
            }
            else
            {
                // Otherwise only this column's criteria are replaced by the ticked values, plus
                // Blank.Value when Blanks is ticked; the other columns keep their criteria.
                var column = filter.Column(columnIndex);
                column.Clear();
                foreach (var value in shown)
                    column.AddFilter(value);
                if (showBlanks)
                    column.AddFilter(Blank.Value);
            }

            EndStructureChange("Filtered.");
            flyout.Hide();
        };
        flyout.Content = CreateMenuContainer(panel);
        flyout.Placement = PlacementMode.Pointer;
        // The flyout opens at the pointer over SheetGrid.
        flyout.ShowAt(SheetGrid, true);
    }

    /// <summary>
    /// Returns the display texts of data rows (below the header) that are hidden in the given
    /// sheet, matched case-insensitively. For example, "East" in hidden row 3 and visible row 5 is
    /// not returned.
    /// </summary>
    private static HashSet<string> HiddenValues(IXLWorksheet sheet, IXLRange range, int column)
    {
        var visible = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var hidden = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        for (var row = range.RangeAddress.FirstAddress.RowNumber + 1;
            row <= range.RangeAddress.LastAddress.RowNumber; row++)
        {
            var text = WorkbookDocument.SafeText(sheet.Cell(row, column));
            if (sheet.Row(row).IsHidden)
                hidden.Add(text);
            else
                visible.Add(text);
        }

        // A value stays checked once any row holding it is shown.
        hidden.ExceptWith(visible);
        return hidden;
    }

    // ----- Data tools and specialist objects ---------------------------------

    private void RemoveDuplicates()
    {
        if (_activeSheet is null)
            return;
        var region = CurrentRegion();
        var hasHeader = HasHeaderRow(region);
        // With a header, the data block starts one row lower, so the header is never compared or
        // deleted.
        var data = hasHeader ? region with { FirstRow = region.FirstRow + 1 } : region;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var duplicates = new List<int>();
        for (var row = data.FirstRow; row <= data.LastRow; row++)
        {
            // Cell texts are joined with the \x1F separator so that "ab"|"c" and "a"|"bc" give
            // different signatures. The ordinal set makes rows that differ only in letter case
            // distinct.
            var signature = string.Join('\x1F', Enumerable.Range(data.FirstColumn, data.ColumnCount)
                .Select(column => WorkbookDocument.SafeText(_activeSheet.Cell(row, column))));
            // The first occurrence of a signature is kept; only later repeats are recorded for
            // deletion.
            if (!seen.Add(signature))
                duplicates.Add(row);
        }

        if (duplicates.Count == 0)
        {
            Status("No duplicate rows found.");
            return;
        }

        // With 10 data rows and 3 repeats, the status reads "3 duplicate rows removed; 7 unique
        // rows remain."
        RunStructureChange("Remove Duplicates", () =>
        {
            // Rows are deleted bottom-up so the row numbers still to be deleted do not move. Only
            // the region's columns shift up, leaving cells beside the region in place.
            foreach (var row in duplicates.Reverse<int>())
                _activeSheet.Range(row, data.FirstColumn, row, data.LastColumn).Delete(XLShiftDeletedCells.ShiftCellsUp);
        }, $"{duplicates.Count} duplicate row{(duplicates.Count == 1 ? string.Empty : "s")} removed; {data.RowCount - duplicates.Count} unique rows remain.");
    }

    private void InsertSheetTable(string theme = "TableStyleMedium2")
    {
        if (_activeSheet is null)
            return;
        var region = CurrentRegion();
        // A single cell is rejected because a table needs a header plus data.
        if (region.CellCount <= 1)
        {
            Status("Select the cells for the table, including a header row.");
            return;
        }

        // Any overlap with an existing table blocks creation, not just an exact match.
        if (_activeSheet.Tables.Any(table => RangesOverlap(table.RangeAddress, region)))
        {
            Status("These cells are already a table.");
            return;
        }

        RunStructureChange("Insert Table", () =>
        {
            // The theme is looked up by name; the default is TableStyleMedium2.
            _activeSheet.Range(region.Address).CreateTable().Theme = XLTableTheme.FromName(theme);
        }, "Table created. Use the header arrows to sort and filter.");
    }

    private async Task InsertSheetChartAsync()
    {
        if (_activeSheet is null || Book is null)
            return;
        var region = CurrentRegion();
        // At least one numeric cell is required, so a text-only block is refused.
        if (region.CellCount <= 1 || !CellsIn(_activeSheet, region).Any(cell => WorkbookDocument.SafeValue(cell).IsNumber))
        {
            Status("Select a block of data with numbers (and a header row) to chart.");
            return;
        }

        var values = await PromptWindow.ShowAsync(this, "Insert Chart",
            "Chart of " + region.Address + ". The first row names the series and the first column names the categories.",
            [
                new PromptField("Chart type", "Column", false, ["Column", "Bar", "Line", "Pie"]),
                new PromptField("Title", "Chart Title", false)
            ], "Insert");
        // A null result means the prompt was cancelled.
        if (values is null)
            return;
        // The chart type options match ChartKind member names, so Enum.Parse takes the chosen
        // label directly. A null model inserts nothing.
        var model = ChartFromRange(_activeSheet, region.Address, Enum.Parse<ChartKind>(values[0]), values[1]);
        if (model is null)
            return;
        // Anchored two columns to the right of the data, level with its first row.
        var chart = new SpreadsheetChart(_activeSheet.Name,
            region.LastColumn + 2, region.FirstRow, region.LastColumn + 9, region.FirstRow + 15, model)
        { SourceRange = region.Address };
        // Copies of the chart list from before and after the add let undo and redo each restore a
        // complete list through ReplaceCharts.
        var before = Book.Charts.ToList();
        Book.Charts.Add(chart);
        var after = Book.Charts.ToList();
        PushSheetUndo(new SheetUndoStep("Insert Chart", () => ReplaceCharts(before), () => ReplaceCharts(after)));
        RebuildSheetObjects();
        // Scrolls to the chart's top-right corner so the new chart comes into view.
        SheetGrid.ScrollIntoView(new CellRef(chart.FromRow, chart.ToColumn));
        Status("Chart inserted. Drag it to move it; right-click for options. It updates when the data changes.", true);
    }

    private async Task ToggleProtectionAsync()
    {
        if (_activeSheet is null)
            return;
        var sheet = _activeSheet;
        if (sheet.IsProtected)
        {
            var password = await PromptWindow.AskAsync(this, "Unprotect Sheet", "Password (leave empty if there is none)", string.Empty, false);
            // Null means the prompt was cancelled; an empty string means unprotect without a
            // password.
            if (password is null)
                return;
            try
            {
                RunStructureChange("Unprotect Sheet", () =>
                {
                    if (string.IsNullOrEmpty(password)) sheet.Unprotect(); else sheet.Unprotect(password);
                }, "Sheet unprotected.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                Status("The password is not correct.");
            }

            return;
        }

        var values = await PromptWindow.ShowAsync(this, "Protect Sheet",
            "Locked cells cannot be changed while the sheet is protected. Cells formatted as unlocked stay editable.",
            new List<PromptField> { new("Password (optional)", string.Empty, false), new PromptField("Unlock the selected cells first", "No", false, ["No", "Yes"]) },
            "Protect");
        if (values is null)
            return;
        // The second field is the Yes/No choice about unlocking the selection.
        var unlock = values[1] == "Yes";
        // The block is computed before the change runs, so unlocking covers the selection as it
        // was when the dialog closed.
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        RunStructureChange("Protect Sheet", () =>
        {
            // Cells are unlocked before protection is applied, so they stay editable once the
            // sheet is protected.
            if (unlock)
                SheetRange(sheet, block).Style.Protection.Locked = false;
            // An empty password protects the sheet without one.
            if (string.IsNullOrEmpty(values[0]))
                sheet.Protect();
            else
                sheet.Protect(values[0]);
        }, "Sheet protected.");
    }

    /// <summary>
    /// Returns true when the name is a Home-tab sheet command it handled, and false so the caller
    /// can try other handlers. Several names are aliases for the same action, such as "Grow Font"
    /// and "Increase Font Size".
    /// </summary>
    private async Task<bool> TryRunSheetHomeCommandAsync(string name, Control anchor, MainWindowViewModel viewModel)
    {
        switch (name)
        {
            case "Format Painter":
                StartSheetPainter(viewModel);
                return true;
            case "Increase Font Size":
            case "Grow Font":
                StepSheetFontSize(1);
                return true;
            case "Decrease Font Size":
            case "Shrink Font":
                StepSheetFontSize(-1);
                return true;
            case "Double Underline":
                // DoubleAccounting counts as already on. Turning the toggle on writes plain
                // Double, and turning it off writes None.
                ToggleFont("Double Underline", font => font.Underline is XLFontUnderlineValues.Double or XLFontUnderlineValues.DoubleAccounting,
                    (font, on) => font.Underline = on ? XLFontUnderlineValues.Double : XLFontUnderlineValues.None);
                return true;
            case "Text Orientation":
                ShowOrientationMenu(anchor);
                return true;
            case "Merge Across":
                MergeAcross();
                return true;
            case "Merge Cells":
                MergeCells();
                return true;
            case "Unmerge Cells":
                UnmergeCells();
                return true;
            case "Accounting Number Format":
                ApplyAccounting();
                return true;
            case "Conditional Formatting":
                ShowConditionalFormattingMenu(anchor);
                return true;
            case "Format as Table":
                ShowTableStyleGallery(anchor);
                return true;
            case "Cell Styles":
                ShowCellStylesGallery(anchor);
                return true;
            case "Fill":
                ShowFillMenu(anchor);
                return true;
            case "Sort & Filter":
                ShowSortFilterMenu(anchor);
                return true;
            case "Find & Select":
                ShowFindSelectMenu(anchor);
                return true;
            case "Go To":
                await GoToCellAsync();
                return true;
            case "Reapply":
                ReapplyFilter();
                return true;
            case "Custom Sort":
                await SortRegionAsync();
                return true;
            case "Paste Values":
                PasteSpecial(SheetPasteMode.Values);
                return true;
            case "Paste Formulas":
                PasteSpecial(SheetPasteMode.Formulas);
                return true;
            case "Paste Formatting":
                PasteSpecial(SheetPasteMode.Formatting);
                return true;
            case "Transpose":
                PasteSpecial(SheetPasteMode.Transpose);
                return true;
            case "Format Cells":
            case "Format Cells: Number":
                await ShowFormatCellsAsync(FormatCellsWindow.Page.Number);
                return true;
            case "Format Cells: Alignment":
                await ShowFormatCellsAsync(FormatCellsWindow.Page.Alignment);
                return true;
            case "Format Cells: Font":
                await ShowFormatCellsAsync(FormatCellsWindow.Page.Font);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Opens the options menu at the anchor for four split-button commands; any other name returns
    /// false and opens nothing.
    /// </summary>
    private bool ShowSheetRibbonOptions(string name, Control anchor)
    {
        switch (name)
        {
            case "Paste":
                ShowSheetPasteMenu(anchor);
                return true;
            case "Merge & Center":
                ShowMergeMenu(anchor);
                return true;
            case "Accounting Number Format":
                ShowAccountingMenu(anchor);
                return true;
            case "AutoSum":
                ShowAutoSumMenu(anchor);
                return true;
            default:
                return false;
        }
    }

    private void UpdateSheetRibbonState()
    {
        // Runs only when the spreadsheet view is showing with an active sheet and the main view
        // model.
        if (DataContext is not MainWindowViewModel viewModel || _activeSheet is null || !viewModel.IsSpreadsheetVisible)
            return;
        // The ribbon reflects the active cell only, not the rest of the selection.
        var style = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style;
        var font = style.Font;
        viewModel.SetRibbonChecked("Bold", font.Bold);
        viewModel.SetRibbonChecked("Italic", font.Italic);
        // Single and SingleAccounting count as Underline, kept apart from Double Underline below.
        viewModel.SetRibbonChecked("Underline", font.Underline is XLFontUnderlineValues.Single or XLFontUnderlineValues.SingleAccounting);
        viewModel.SetRibbonChecked("Double Underline", font.Underline is XLFontUnderlineValues.Double or XLFontUnderlineValues.DoubleAccounting);
        viewModel.SetRibbonChecked("Strikethrough", font.Strikethrough);
        viewModel.SetRibbonChecked("Wrap Text", style.Alignment.WrapText);
        var alignment = style.Alignment.Horizontal;
        viewModel.SetRibbonChecked("Align Left", alignment == XLAlignmentHorizontalValues.Left);
        // CenterContinuous (center across selection) also checks Center.
        viewModel.SetRibbonChecked("Center", alignment is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous);
        viewModel.SetRibbonChecked("Align Right", alignment == XLAlignmentHorizontalValues.Right);
        var vertical = style.Alignment.Vertical;
        viewModel.SetRibbonChecked("Top Align", vertical == XLAlignmentVerticalValues.Top);
        viewModel.SetRibbonChecked("Middle Align", vertical == XLAlignmentVerticalValues.Center);
        viewModel.SetRibbonChecked("Bottom Align", vertical == XLAlignmentVerticalValues.Bottom);
        // Merge & Center is checked when the merged block at the active cell covers more than one
        // cell.
        viewModel.SetRibbonChecked("Merge & Center", SheetGrid.MergedBlockAt(SheetGrid.Active.Row, SheetGrid.Active.Column).CellCount > 1);
        viewModel.SetRibbonChecked("Format Painter", _sheetPainter is not null);
        viewModel.SetRibbonLabel("Number Format", NumberFormatName(style.NumberFormat));
    }

    /// <summary>
    /// Passes the format's id and format string on to the overload that builds the name.
    /// </summary>
    internal static string NumberFormatName(IXLNumberFormat numberFormat)
        => NumberFormatName(numberFormat.NumberFormatId, numberFormat.Format);
}
