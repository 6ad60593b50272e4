/*
 * Connects the main window to a ClosedXML workbook shown in SheetGrid. It picks and shows a
 * worksheet, builds one toggle tab per visible sheet with a context menu, and routes sheet insert,
 * rename, duplicate, move and delete through RunStructureChange. Each of those actions leaves
 * _activeSheet on the sheet that should be current afterwards. Selection changes refresh the name
 * box, formula bar, summary, font pickers and ribbon. A floating in-cell editor is opened by
 * BeginCellEdit and closed by CommitCellEdit or CancelCellEdit, with _sheetEditing as the shared
 * flag. Any pending edit is committed or cancelled before the grid's sheet is replaced.
 */
namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    // ===== Workbook / sheets =====

    private void ShowWorkbook(bool resetUndo = true)
    {
        if (Book is not { } book)
            return;
        // The open edit is discarded, not committed, so text typed for the previous workbook is
        // never written into the new one.
        CancelCellEdit();
        // With the default resetUndo, undo, redo and the sheet clipboard are cleared; passing
        // false keeps them and lets the selection survive when the same sheet is shown again.
        if (resetUndo)
        {
            _sheetUndo.Clear();
            _sheetRedo.Clear();
            _sheetClipboard = null;
        }
        _shownWorkbook = book;
        string selected = _activeSheet?.Name;
        // Fallback order is the previously active sheet by name, then the first visible sheet,
        // then the first sheet of any visibility.
        var sheet = (selected != null && book.Workbook.Worksheets.TryGetWorksheet(selected, out var found) ? found : null)
                    ?? book.Workbook.Worksheets.FirstOrDefault(item => item.Visibility == ClosedXML.Excel.XLWorksheetVisibility.Visible)
                    ?? book.Workbook.Worksheets.First();
        // The selection is kept only when history is kept and the previously active name was found
        // again; a reset always starts from the default selection.
        ShowSheet(sheet, !resetUndo && selected == sheet.Name);
        RebuildSheetTabs();
    }

    private void ShowSheet(ClosedXML.Excel.IXLWorksheet sheet, bool keepSelection = false)
    {
        // Commits with zero offsets so a pending edit lands on the current sheet before
        // _activeSheet changes, without moving the cursor.
        CommitCellEdit(0, 0);
        // Selection, active cell and scroll offsets are captured before Sheet is replaced so they
        // can be restored when keepSelection is true.
        var selection = SheetGrid.Selection;
        var active = SheetGrid.Active;
        var scroll = new global::Avalonia.Point(SheetGrid.OffsetX, SheetGrid.OffsetY);
        _activeSheet = sheet;
        // The copy marquee is shown only when the clipboard block was taken from a sheet with this
        // name.
        SheetGrid.CopyMarquee = _sheetClipboard?.SheetName == sheet.Name ? _sheetClipboard.Block : null;
        SheetGrid.Sheet = sheet;
        SheetGrid.ShowGridlines = sheet.ShowGridLines;
        SheetGrid.ShowHeadings = sheet.ShowRowColHeaders;
        if (keepSelection)
        {
            SheetGrid.SelectBlock(selection, active);
            SheetGrid.ScrollTo(scroll.X, scroll.Y);
        }
        // Tabs are matched through their Tag, which holds the sheet name.
        foreach (var tab in SheetTabsPanel.Children.OfType<global::Avalonia.Controls.Primitives.ToggleButton>())
            tab.IsChecked = Equals(tab.Tag, sheet.Name);
        RebuildSheetObjects();
        SheetSelectionChanged();
    }

    private void RebuildSheetTabs()
    {
        SheetTabsPanel.Children.Clear();
        if (Book is not { } book)
            return;
        // Tabs follow sheet Position order, and hidden or very hidden sheets get no tab.
        foreach (var sheet in book.Workbook.Worksheets.OrderBy(sheet => sheet.Position))
        {
            if (sheet.Visibility != ClosedXML.Excel.XLWorksheetVisibility.Visible)
                continue;
            var tab = new global::Avalonia.Controls.Primitives.ToggleButton
            {
                Content = sheet.Name,
                Tag = sheet.Name,
                IsChecked = sheet == _activeSheet || sheet.Name == _activeSheet?.Name,
                Padding = new global::Avalonia.Thickness(FootnoteSeparatorHeight, 2),
                MinHeight = 26,
                FontSize = FootnoteSeparatorHeight,
            };
            var color = sheet.TabColor;
            // A missing tab colour, or a colour ColorHex turns into null, leaves the default
            // border.
            string hex = color is null ? null : TriEdit.Avalonia.Spreadsheets.SheetView.ColorHex(color, book.Workbook);
            if (hex != null)
                tab.BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse(hex));
            tab.Click += (_, _) =>
            {
                // The sheet is looked up by name at click time, since renames and moves rebuild
                // the tabs.
                if (book.Workbook.Worksheets.TryGetWorksheet((string)tab.Tag, out var found))
                    ShowSheet(found);
                // ToggleButton flips its own state on click, so this forces it back to checked
                // when the already active tab is clicked again.
                tab.IsChecked = true;
            };
            tab.DoubleTapped += async (_, _) => await RenameSheetAsync((string)tab.Tag);
            tab.ContextMenu = CreateSheetTabMenu((string)tab.Tag);
            SheetTabsPanel.Children.Add(tab);
        }
    }

    private global::Avalonia.Controls.ContextMenu CreateSheetTabMenu(string name)
    {
        var menu = new global::Avalonia.Controls.ContextMenu();
        // Every item except Insert Sheet acts on the name captured when the tab was built; Insert
        // Sheet places the new sheet relative to the active sheet.
        menu.Items.Add(CreateContextMenuItem("Insert Sheet", string.Empty, AddSheet));
        menu.Items.Add(CreateContextMenuItem("Rename…", string.Empty, () => RenameSheetAsync(name)));
        menu.Items.Add(CreateContextMenuItem("Duplicate", string.Empty, () => DuplicateSheet(name)));
        menu.Items.Add(CreateContextMenuItem("Move Left", string.Empty, () => MoveSheet(name, -1)));
        menu.Items.Add(CreateContextMenuItem("Move Right", string.Empty, () => MoveSheet(name, 1)));
        menu.Items.Add(new global::Avalonia.Controls.Separator());
        menu.Items.Add(CreateContextMenuItem("Delete", string.Empty, () => DeleteSheet(name)));
        return menu;
    }

    private void AddSheet()
    {
        if (Book is not { } book)
            return;
        RunStructureChange("Insert Sheet", () =>
        {
            // Positions are 1-based: with the active sheet at position 2 the new sheet goes to 3;
            // with no active sheet and 4 sheets it goes to 5, the end.
            int position = _activeSheet == null ? book.Workbook.Worksheets.Count + 1 : _activeSheet.Position + 1;
            _activeSheet = book.Workbook.Worksheets.Add(book.NewSheetName("Sheet"), position);
        }, "New sheet added.");
    }

    private async System.Threading.Tasks.Task RenameSheetAsync(string name)
    {
        if (Book is not { } book || !book.Workbook.Worksheets.TryGetWorksheet(name, out var sheet))
            return;
        // Cancelling the prompt, entering only spaces or keeping the same name makes no change.
        string value = (await PromptWindow.AskAsync(this, "Rename Sheet", "Sheet name", name))?.Trim();
        if (string.IsNullOrEmpty(value) || value == name)
            return;
        // Enforces the Excel limits of 31 characters and no : \ / ? * [ ].
        if (value.Length > 31 || value.IndexOfAny([':', '\\', '/', '?', '*', '[', ']']) >= 0)
        {
            Status("Sheet names can have up to 31 characters and cannot contain : \\ / ? * [ ].");
            return;
        }
        if (book.Workbook.Worksheets.Contains(value))
        {
            Status($"There is already a sheet called {value}.");
            return;
        }
        RunStructureChange("Rename Sheet", () =>
        {
            sheet.Name = value;
            // Charts refer to their sheet by name, so each chart on the renamed sheet is replaced
            // by a copy carrying the new name.
            for (int i = 0; i < book.Charts.Count; i++)
                if (book.Charts[i].SheetName == name)
                    book.Charts[i] = book.Charts[i] with { SheetName = value };
            _activeSheet = sheet;
        }, $"Sheet renamed to {value}.");
    }

    private void DuplicateSheet(string name)
    {
        if (Book is not { } book || !book.Workbook.Worksheets.TryGetWorksheet(name, out var sheet))
            return;
        RunStructureChange("Duplicate Sheet", () =>
        {
            // The base is cut to 26 characters so the suffix still fits the 31-character limit: 26
            // + " (2)" is 30, and 26 + " (10)" is 31.
            string baseName = name.Length > 26 ? name.Substring(0, 26) : name;
            string candidate = baseName + " (2)";
            int suffix = 3;
            // Tries " (2)", then " (3)" and so on until no sheet has the name; suffix is
            // post-incremented after each use.
            while (book.Workbook.Worksheets.Contains(candidate))
                candidate = $"{baseName} ({suffix++})";
            // The copy is inserted directly after the source sheet.
            var copy = sheet.CopyTo(candidate, sheet.Position + 1);
            // ToList snapshots the matching charts first, so the chart list is not being
            // enumerated while AddRange grows it.
            book.Charts.AddRange(book.Charts.Where(chart => chart.SheetName == name).ToList()
                .Select(chart => chart with { SheetName = candidate }));
            _activeSheet = copy;
        }, "Sheet duplicated.");
    }

    private void MoveSheet(string name, int direction)
    {
        if (Book is not { } book || !book.Workbook.Worksheets.TryGetWorksheet(name, out var sheet))
            return;
        // Clamped to 1..Count: moving the first sheet left or the last sheet right gives the same
        // position and returns without a change.
        int target = Math.Clamp(sheet.Position + direction, 1, book.Workbook.Worksheets.Count);
        if (target == sheet.Position)
            return;
        RunStructureChange("Move Sheet", () =>
        {
            sheet.Position = target;
            _activeSheet = sheet;
        }, "Sheet moved.");
    }

    private void DeleteSheet(string name)
    {
        if (Book is not { } book || !book.Workbook.Worksheets.TryGetWorksheet(name, out var sheet))
            return;
        // Refuses when only one visible sheet remains, so the tab strip always has at least one
        // sheet.
        if (book.Workbook.Worksheets.Count(item => item.Visibility == ClosedXML.Excel.XLWorksheetVisibility.Visible) <= 1)
        {
            Status("A workbook must keep at least one sheet.");
            return;
        }
        RunStructureChange("Delete Sheet", () =>
        {
            // The old position is captured before Delete; the sheet now at that position becomes
            // active, or the new last sheet if the deleted one was last. Deleting position 3 of 3
            // gives Min(3, 2) = 2.
            int position = sheet.Position;
            sheet.Delete();
            // Charts placed on the deleted sheet go with it.
            book.Charts.RemoveAll(chart => chart.SheetName == name);
            _activeSheet = book.Workbook.Worksheets.FirstOrDefault(item => item.Position == Math.Min(position, book.Workbook.Worksheets.Count))
                           ?? book.Workbook.Worksheets.First();
        }, $"Sheet {name} deleted.");
    }

    private void SheetSelectionChanged()
    {
        if (_activeSheet is null)
            return;
        // An open edit is committed only when focus is in neither the formula bar nor the cell
        // editor; while either has focus the edit stays open.
        if (_sheetEditing && !FormulaTextBox.IsKeyboardFocusWithin && !SheetCellEditor.IsKeyboardFocusWithin)
            CommitCellEdit(0, 0);
        var selection = SheetGrid.Selection;
        // A multi-cell block such as A1:B3 shows "3R × 2C"; a single cell, or a block reaching the
        // last row or column of the sheet, shows the active cell's address instead.
        SheetNameBox.Text = selection.CellCount > 1 && selection.LastRow < ClosedXML.Excel.XLHelper.MaxRowNumber && selection.LastColumn < ClosedXML.Excel.XLHelper.MaxColumnNumber
            ? $"{selection.RowCount}R × {selection.ColumnCount}C"
            : SheetGrid.Active.Address;
        if (!_sheetEditing)
        {
            // The flag marks this as a programmatic update of the formula bar text, not user
            // typing; the bar is left alone while an edit is open.
            _syncingSheetText = true;
            FormulaTextBox.Text = TriEdit.Core.Spreadsheets.WorkbookDocument.GetCellInput(_activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column));
            _syncingSheetText = false;
        }
        UpdateSheetSummary();
        UpdateSheetFontPickers();
        UpdateSheetRibbonState();
    }

    private void UpdateSheetSummary()
    {
        if (DataContext is not ViewModels.MainWindowViewModel viewModel || _activeSheet is null)
            return;
        // Only non-empty cells are counted, and at most 200,000 cells are read so large selections
        // stay bounded.
        var selection = ClampToUsed(SheetGrid.Selection);
        if (selection.CellCount <= 1)
        {
            viewModel.SpreadsheetSelectionSummary = $"{_activeSheet.Name}  |  {SheetGrid.Active.Address}";
            return;
        }
        double sum = 0;
        int numericCount = 0;
        int count = 0;
        foreach (var cell in CellsIn(_activeSheet, selection).Take(200_000))
        {
            if (cell.IsEmpty())
                continue;
            count++;
            // Count covers every non-empty cell, while Sum and Average use only numeric values.
            var value = TriEdit.Core.Spreadsheets.WorkbookDocument.SafeValue(cell);
            if (value.IsNumber)
            {
                sum += value.GetNumber();
                numericCount++;
            }
        }
        // Format "#,##0.####" gives group separators and up to four decimals in the current
        // culture; in en-US a sum of 1234.5 shows as "1,234.5". Without numbers only the count
        // appears.
        viewModel.SpreadsheetSelectionSummary = numericCount > 0
            ? $"Average: {(sum / numericCount).ToString("#,##0.####", System.Globalization.CultureInfo.CurrentCulture)}   Count: {count}   Sum: {sum.ToString("#,##0.####", System.Globalization.CultureInfo.CurrentCulture)}"
            : $"Count: {count}";
    }

    private void UpdateSheetFontPickers()
    {
        if (DataContext is not ViewModels.MainWindowViewModel viewModel || _activeSheet is null)
            return;
        var font = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Font;
        // The flag is set while the pickers are filled from the cell and reset in finally, even if
        // a setter throws.
        _updatingFontPickers = true;
        try
        {
            // An empty font name leaves the family picker on its previous value.
            if (!string.IsNullOrEmpty(font.FontName))
                viewModel.SelectedDocumentFontFamily = font.FontName;
            viewModel.SelectedDocumentFontSize = font.FontSize;
        }
        finally
        {
            _updatingFontPickers = false;
        }
    }

    private void SheetViewChanged()
    {
        // Marks scroll bar updates coming from the grid; the finally block clears the flag even on
        // an exception.
        _syncingSheetScrollBars = true;
        try
        {
            var viewport = SheetGrid.ViewportSize;
            // Maximum is extent minus viewport, never below 0: a 5000-high extent in an 800-high
            // viewport gives 4200.
            SheetVerticalScrollBar.Maximum = Math.Max(0, SheetGrid.ExtentHeight - viewport.Height);
            SheetVerticalScrollBar.ViewportSize = viewport.Height;
            SheetVerticalScrollBar.LargeChange = viewport.Height;
            SheetVerticalScrollBar.SmallChange = DocumentPageGap;
            SheetVerticalScrollBar.Value = SheetGrid.OffsetY;
            SheetHorizontalScrollBar.Maximum = Math.Max(0, SheetGrid.ExtentWidth - viewport.Width);
            SheetHorizontalScrollBar.ViewportSize = viewport.Width;
            SheetHorizontalScrollBar.LargeChange = viewport.Width;
            SheetHorizontalScrollBar.SmallChange = DocumentHeaderHeight;
            SheetHorizontalScrollBar.Value = SheetGrid.OffsetX;
        }
        finally
        {
            _syncingSheetScrollBars = false;
        }
        // A zoom of 1.25 shows as "125%".
        SheetZoomText.Text = $"{Math.Round(SheetGrid.Zoom * 100)}%";
        PositionSheetEditor();
        PositionSheetObjects();
    }

    private void GoToAddress(string text)
    {
        if (_activeSheet is null)
            return;
        // Dollar signs are removed so absolute references work: "$A$1:$C$20" becomes "A1:C20".
        text = text.Trim().Replace("$", string.Empty, StringComparison.Ordinal);
        try
        {
            var range = _activeSheet.Range(text).RangeAddress;
            SheetGrid.SelectBlock(new TriEdit.Avalonia.Spreadsheets.CellBlock(
                range.FirstAddress.RowNumber, range.FirstAddress.ColumnNumber, range.LastAddress.RowNumber, range.LastAddress.ColumnNumber));
            SheetGrid.ScrollIntoView(SheetGrid.Active);
            SheetGrid.Focus();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            Status($"\"{text}\" is not a cell address. Type something like B12 or A1:C20.");
        }
    }

    private void Status(string message, bool dirty = false)
    {
        if (DataContext is not ViewModels.MainWindowViewModel viewModel)
            return;
        // Dirty messages also mark the workbook as changed; others only update the ribbon status.
        if (dirty)
            viewModel.MarkWorkbookChanged(message);
        else
            viewModel.SetRibbonStatus(message, false);
    }

    // ===== Cell editing =====

    private void BeginCellEdit(string typed, bool fromFormulaBar = false)
    {
        if (_activeSheet is null)
            return;
        var active = SheetGrid.Active;
        var cell = _activeSheet.Cell(active.Row, active.Column);
        if (IsProtected(cell))
        {
            Status("The cell is on a protected sheet. Use Review > Protect Sheet to unprotect it.");
            return;
        }
        _sheetEditing = true;
        // Records whether the edit began with a keystroke, which decides what arrow keys do.
        _sheetEditTyped = typed != null;
        // A typed character replaces the cell's content; otherwise the editor starts with the
        // cell's current input.
        string text = typed ?? TriEdit.Core.Spreadsheets.WorkbookDocument.GetCellInput(cell);
        _syncingSheetText = true;
        SheetCellEditor.Text = text;
        FormulaTextBox.Text = text;
        _syncingSheetText = false;
        var font = cell.Style.Font;
        // Points become pixels at 96/72 and then scale with zoom: 11 pt at zoom 1 is about 14.7
        // px, at zoom 0.5 about 7.3 px, raised to 8.
        SheetCellEditor.FontSize = Math.Max(8, font.FontSize * 96d / 72d * SheetGrid.Zoom);
        SheetCellEditor.FontWeight = font.Bold ? global::Avalonia.Media.FontWeight.Bold : global::Avalonia.Media.FontWeight.Normal;
        SheetCellEditor.FontStyle = font.Italic ? global::Avalonia.Media.FontStyle.Italic : global::Avalonia.Media.FontStyle.Normal;
        SheetCellEditor.IsVisible = true;
        PositionSheetEditor();
        // When editing starts from the formula bar, focus stays there and the caret is left alone.
        if (fromFormulaBar)
            return;
        SheetCellEditor.Focus();
        SheetCellEditor.CaretIndex = text.Length;
        SheetCellEditor.SelectionStart = SheetCellEditor.SelectionEnd = text.Length;
    }

    private void PositionSheetEditor()
    {
        if (!_sheetEditing)
            return;
        var active = SheetGrid.Active;
        // Uses the merged block containing the active cell so the editor covers the whole merged
        // area.
        var rect = SheetGrid.BlockRect(SheetGrid.MergedBlockAt(active.Row, active.Column));
        // At least the cell width plus 2, growing with the text up to 400: a 64-wide cell holding
        // 200 px of text gets 216.
        double width = Math.Max(rect.Width + 2, Math.Min(400, MeasureEditorText() + 16));
        // The -1 offsets and +2 sizes let the editor overlap the cell border on each side.
        global::Avalonia.Controls.Canvas.SetLeft(SheetCellEditor, rect.Left - 1);
        global::Avalonia.Controls.Canvas.SetTop(SheetCellEditor, rect.Top - 1);
        SheetCellEditor.Width = width;
        SheetCellEditor.Height = Math.Max(rect.Height + 2, 22);
    }

    private double MeasureEditorText()
    {
        string text = SheetCellEditor.Text ?? string.Empty;
        if (text.Length == 0)
            return 0;
        // Measured with normal weight and style, so bold or italic text can be a little wider than
        // this estimate.
        return new global::Avalonia.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            global::Avalonia.Media.FlowDirection.LeftToRight,
            new global::Avalonia.Media.Typeface(SheetCellEditor.FontFamily, global::Avalonia.Media.FontStyle.Normal, global::Avalonia.Media.FontWeight.Normal, global::Avalonia.Media.FontStretch.Normal),
            SheetCellEditor.FontSize, global::Avalonia.Media.Brushes.Black).Width;
    }

    private void SheetCellEditor_KeyDown(object sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Shift reverses the direction of Enter and Tab.
        bool back = e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Shift);
        switch (e.Key)
        {
            case global::Avalonia.Input.Key.Return:
                if (e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Alt))
                {
                    // Cell editors accept wrapped lines with Alt+Enter.
                    int caret = SheetCellEditor.CaretIndex;
                    SheetCellEditor.Text = (SheetCellEditor.Text ?? string.Empty).Insert(caret, "\n");
                    SheetCellEditor.CaretIndex = caret + 1;
                    e.Handled = true;
                    break;
                }
                // Enter commits and moves down, Shift+Enter up; if a formula error keeps the edit
                // open, focus stays in the editor.
                CommitCellEdit(back ? -1 : 1, 0);
                if (!_sheetEditing)
                    SheetGrid.Focus();
                e.Handled = true;
                break;
            case global::Avalonia.Input.Key.Tab:
                CommitCellEdit(0, back ? -1 : 1);
                if (!_sheetEditing)
                    SheetGrid.Focus();
                e.Handled = true;
                break;
            case global::Avalonia.Input.Key.Escape:
                CancelCellEdit();
                SheetGrid.Focus();
                e.Handled = true;
                break;
            case global::Avalonia.Input.Key.Up:
            case global::Avalonia.Input.Key.Down:
            case global::Avalonia.Input.Key.Left:
            case global::Avalonia.Input.Key.Right:
                // In an edit that was started by typing, an arrow key commits and
                // moves the selection in the sheet; otherwise, or while building a
                // formula, it still belongs to the text editor.
                if (_sheetEditTyped && !IsBuildingFormula())
                {
                    CommitCellEdit(
                        e.Key == global::Avalonia.Input.Key.Down ? 1 : e.Key == global::Avalonia.Input.Key.Up ? -1 : 0,
                        e.Key == global::Avalonia.Input.Key.Right ? 1 : e.Key == global::Avalonia.Input.Key.Left ? -1 : 0);
                    if (!_sheetEditing)
                        SheetGrid.Focus();
                    e.Handled = true;
                }
                break;
        }
        // Runs after every key so the editor width follows the text.
        PositionSheetEditor();
    }

    private bool IsBuildingFormula()
    {
        // Any text starting with "=" counts as a formula being built, so arrow keys move the
        // caret.
        return (SheetCellEditor.Text ?? string.Empty).StartsWith('=');
    }

    private void CommitCellEdit(int rows = 0, int columns = 0)
    {
        if (!_sheetEditing || _activeSheet is null)
            return;
        string input = SheetCellEditor.Text ?? string.Empty;
        var active = SheetGrid.Active;
        // CheckFormulaInput returns either corrected input or an error message.
        var (fixedInput, error) = TriEdit.Core.Spreadsheets.WorkbookDocument.CheckFormulaInput(_activeSheet, input, active.Address);
        if (error != null)
        {
            // A commit that moves keeps the editor open so the formula can be finished; a commit
            // with no move, as on a sheet switch, discards the edit and reports the error.
            if (rows != 0 || columns != 0)
            {
                Status($"There's a problem with this formula: {error}. Finish it, or press Esc to cancel.");
                if (!FormulaTextBox.IsKeyboardFocusWithin)
                    SheetCellEditor.Focus();
                return;
            }
            _sheetEditing = false;
            SheetCellEditor.IsVisible = false;
            SheetSelectionChanged();
            Status($"{input} was not entered in {active.Address}: {error}.");
            return;
        }
        input = fixedInput;
        _sheetEditing = false;
        SheetCellEditor.IsVisible = false;
        var cell = _activeSheet.Cell(active.Row, active.Column);
        // Writes only when the input differs, so confirming an unchanged cell creates no undo
        // step.
        if (input != TriEdit.Core.Spreadsheets.WorkbookDocument.GetCellInput(cell))
        {
            // The single-cell block and the "Typing" label are handed to ChangeCells along with
            // the write.
            ChangeCells("Typing", new TriEdit.Avalonia.Spreadsheets.CellBlock(active.Row, active.Column, active.Row, active.Column), sheet =>
            {
                TriEdit.Core.Spreadsheets.WorkbookDocument.SetCellInput(sheet.Cell(active.Row, active.Column), input);
                // Input containing a line break, as inserted by Alt+Enter, turns on wrapping so
                // the lines show.
                if (input.Contains('\n'))
                    sheet.Cell(active.Row, active.Column).Style.Alignment.WrapText = true;
            });
            CheckFormulaError(active);
        }
        // A moving commit advances within the selection; otherwise the selection displays are
        // refreshed for the new value.
        if (rows != 0 || columns != 0)
            SheetGrid.AdvanceWithinSelection(rows, columns);
        else
            SheetSelectionChanged();
    }
}
