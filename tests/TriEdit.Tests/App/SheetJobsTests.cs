/*
 * Tests that run spreadsheet jobs on the real main window the way the ribbon does, by command
 * name, and then read the results back from the ClosedXML workbook behind the view model. Run
 * starts a command, settles any dialog it opened, and pumps the dispatcher. Type, Fill,
 * OpenFilterMenu, FilterOut and TabMenu act as the user's hands on the grid, the filter menus and
 * the sheet tabs. Several tests save the workbook to a temporary file and reopen it with
 * ClosedXML, which shows that filters, tables and charts are written out and not only drawn. Every
 * test builds a fresh window and closes it at the end.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Views;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using TriEdit.Core.Spreadsheets;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

/// <summary>The spreadsheet's jobs, run on the real window by their ribbon names.</summary>
public class SheetJobsTests
{
    /// <summary>
    /// The split-button dropdown is a private method of MainWindow, so it is reached by reflection;
    /// callers pass the command name, a button to anchor to, the grid and the view model, in that
    /// order.
    /// </summary>
    private static readonly MethodInfo Options = typeof(MainWindow).GetMethod("ShowRibbonOptions", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Runs a command as the ribbon does; a dialog it opens is accepted as filled in, or closed.</summary>
    private static Task Run(MainWindow window, string name, bool accept = false)
    {
        // The command's task is kept and not awaited yet, because a modal dialog it opens has to
        // be accepted or closed first or the task would never finish.
        var task = RunCommand(window, name, window.SheetGrid);
        // The owned windows are copied to a list first, so the loop works on a fixed set while
        // dialogs close.
        foreach (var dialog in window.OwnedWindows.ToList())
        {
            // Accepting presses the dialog's default button, which stands for a user confirming
            // the dialog's preset values.
            if (accept) dialog.GetLogicalDescendants().OfType<Button>().First(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            else dialog.Close();
        }
        // Running the queued jobs lets the command continue after its dialog is gone, before the
        // task goes back to the caller.
        Dispatcher.UIThread.RunJobs();
        return task;
    }

    [AvaloniaFact]
    public async Task Every_spreadsheet_command_and_launcher_reaches_its_handler()
    {
        // Every command name in the spreadsheet catalog, apart from the listed ones, is run,
        // together with every dialog launcher; Distinct runs a name only once when both lists hold
        // it.
        var (window, viewModel) = await OpenWorkbookAsync();
        var names = CommandCatalogs.SpreadsheetCommands.Select(command => command.Name)
            .Where(name => name is not ("Open" or "Save" or "Save As" or "Print" or "Export PDF" or "Font" or "Font Size"))
            .Concat(CommandCatalogs.SpreadsheetDialogLaunchers.Values).Distinct();
        foreach (var name in names)
        {
            // The status text is cleared before each command, so the check below only sees the
            // message from this command.
            viewModel.StatusText = string.Empty;
            var task = Run(window, name);
            // The task is checked without being awaited: a command that is still pending after its
            // dialogs were closed passes as long as it has not faulted.
            Assert.False(task.IsFaulted, $"{name}: {task.Exception}");
            Assert.DoesNotContain("is not available here", viewModel.StatusText);
        }
        // Commands shown as split buttons also have an options dropdown, which is opened here
        // through the reflected method with a throwaway anchor button.
        foreach (var split in CommandCatalogs.SpreadsheetCommands.Where(command => command.Menu == RibbonMenuKind.Split))
        {
            viewModel.StatusText = string.Empty;
            Options.Invoke(window, [split.Name, new Button(), window.SheetGrid, viewModel]);
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain("is not available here", viewModel.StatusText);
        }
        window.Close();
    }

    /// <summary>
    /// Text input followed by a key press commits the entry; Enter is the default and moves down,
    /// and callers pass Tab to move right.
    /// </summary>
    private static void Type(MainWindow window, string text, Key key = Key.Enter)
    {
        window.KeyTextInput(text);
        window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Tests only use the first worksheet of the ClosedXML workbook that the view model holds.
    /// </summary>
    private static IXLWorksheet Sheet(MainWindowViewModel viewModel) => viewModel.Workbook.Workbook.Worksheet(1);

    [AvaloniaFact]
    public async Task Values_and_formulas_typed_in_the_grid_and_the_formula_bar_give_their_results()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        // 2 goes into A1 and Enter moves to A2, 3 goes there and Enter moves to A3, and the
        // formula commits with Tab, which leaves B3 active; CellRef(3, 2) is row 3, column 2.
        Type(window, "2");
        Type(window, "3");
        Type(window, "=A1+A2", Key.Tab);
        Assert.Equal(5, Sheet(viewModel).Cell("A3").Value.GetNumber());
        Assert.Equal(new CellRef(3, 2), window.SheetGrid.Active);

        // The box is given a cell address and Enter, and the formula typed after it lands in A4,
        // so the box serves as a jump-to-cell field.
        window.SheetNameBox.Focus();
        window.SheetNameBox.Text = "A4";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.None, null);
        window.FormulaTextBox.Focus();
        Type(window, "=A3*2");
        Assert.Equal(10, Sheet(viewModel).Cell("A4").Value.GetNumber());

        // CellBlock(1, 1, 4, 1) is A1:A4 given as top row, left column, bottom row, right column,
        // and AutoSum writes its total just below the block, in A5.
        window.SheetGrid.SelectBlock(new CellBlock(1, 1, 4, 1));
        await Run(window, "AutoSum");
        Assert.Equal("SUM(A1:A4)", Sheet(viewModel).Cell("A5").FormulaA1);

        window.SheetGrid.Select(new CellRef(1, 3));
        // Insert Function waits on its picker, so its task is dropped and the picker's default
        // button is pressed directly; the typed "2,4)" then finishes the SUM( the picker put in,
        // giving SUM(2,4) = 6.
        _ = RunCommand(window, "Insert Function", window.SheetGrid);
        var picker = window.OwnedWindows.Single();
        picker.GetLogicalDescendants().OfType<Button>().First(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Type(window, "2,4)");
        Assert.Equal("SUM(2,4)", Sheet(viewModel).Cell("C1").FormulaA1);
        Assert.Equal(6, Sheet(viewModel).Cell("C1").Value.GetNumber());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bold_fill_and_number_formats_land_on_the_selected_cells()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Type(window, "1234.5");
        // A1:B2 is selected so the checks on B2 below show that formats reach every cell of the
        // block and not only the active one.
        window.SheetGrid.SelectBlock(new CellBlock(1, 1, 2, 2));
        await Run(window, "Bold");
        await Run(window, "Fill Color");
        Choose(window, "#FFC000");
        await Run(window, "Comma Style");
        // Accounting formats are picked from the split button's dropdown, which is opened through
        // the reflected method.
        Options.Invoke(window, ["Accounting Number Format", new Button(), window.SheetGrid, viewModel]);
        Choose(window, "€ Euro (€ 123)");

        // The launcher opens the Format Cells dialog; a missing Exception shows that it started
        // cleanly, and the dialog is then found among the owned windows by its type.
        var launcher = RunCommand(window, "Format Cells: Alignment", window.SheetGrid);
        Assert.Null(launcher.Exception);
        var dialog = window.OwnedWindows.OfType<FormatCellsWindow>().Single();
        dialog.WrapBox.IsChecked = true;
        dialog.GetLogicalDescendants().OfType<Button>().First(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(Sheet(viewModel).Cell("A1").Style.Alignment.WrapText);

        var style = Sheet(viewModel).Cell("B2").Style;
        Assert.True(style.Font.Bold);
        Assert.Equal(XLColor.FromHtml("#FFC000"), style.Fill.BackgroundColor);
        Assert.Contains("€", Sheet(viewModel).Cell("A1").Style.NumberFormat.Format);
        window.SheetGrid.Select(new CellRef(3, 1));
        await Run(window, "Number Format");
        Choose(window, "Long Date");
        // NumberFormatName maps the stored format back to its gallery name, so "Long Date" in and
        // "Long Date" out shows that the two agree.
        Assert.Equal("Long Date", MainWindow.NumberFormatName(Sheet(viewModel).Cell("A3").Style.NumberFormat));
        // The exponent's digits are not decimals.
        await Run(window, "Number Format");
        Choose(window, "Scientific");
        await Run(window, "Increase Decimal");
        // One Increase Decimal gives the expected three decimals after the point while the
        // exponent stays "00".
        Assert.Equal("0.000E+00", Sheet(viewModel).Cell("A3").Style.NumberFormat.Format);
        window.Close();
    }

    /// <summary>Clicks the filter arrow of a header cell in row 1 and returns the header menu's panel.</summary>
    private static Panel OpenFilterMenu(MainWindow window, int column = 1)
    {
        // A class handler on CheckBox loading remembers the box whose content is "(Select All)"
        // while the menu opens; other boxes keep the earlier match, and disposing the handler at
        // the end of the method removes it.
        CheckBox? selectAll = null;
        using var watch = Control.LoadedEvent.AddClassHandler<CheckBox>((box, _) => selectAll = box.Content as string == "(Select All)" ? box : selectAll);
        var cell = window.SheetGrid.CellRect(1, column);
        // The arrow sits in the cell's bottom-right corner, so the click goes 5 px in from that
        // corner and is translated from grid to window coordinates, which is what the mouse calls
        // take.
        var arrow = window.SheetGrid.TranslatePoint(new Point(cell.Right - 5, cell.Bottom - 5), window)!.Value;
        window.MouseDown(arrow, MouseButton.Left);
        window.MouseUp(arrow, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // The header menu is taken as the panel that holds "(Select All)"; if no such box loaded,
        // the test fails here.
        return (Panel)selectAll!.Parent!;
    }

    /// <summary>Unticks (or ticks) one value in a header cell's filter menu and presses OK.</summary>
    private static void FilterOut(MainWindow window, int column, string value, bool show = false)
    {
        var menu = OpenFilterMenu(window, column);
        // Setting IsChecked to show unticks the value by default, or ticks it when show is true,
        // and the default button then applies the filter.
        menu.GetLogicalDescendants().OfType<CheckBox>().First(box => box.Content as string == value).IsChecked = show;
        menu.GetLogicalDescendants().OfType<Button>().First(ok => ok.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks an entry of a sheet tab's context menu.</summary>
    private static void TabMenu(MainWindow window, string sheet, string entry)
    {
        // Sheet tabs carry the sheet name in their Tag and menu entries are matched by header
        // text, so the helper works by name and not by position.
        var tab = window.SheetTabsPanel.Children.OfType<Control>().First(tab => tab.Tag as string == sheet);
        tab.ContextMenu!.Items.OfType<MenuItem>().First(item => item.Header as string == entry).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Each string is one row and its comma-separated values are typed left to right with Tab;
    /// "Name,Score" fills A1 and B1. The helper ends on A1, so the next region command starts from
    /// the data's corner.
    /// </summary>
    private static void Fill(MainWindow window, params string[] rows)
    {
        for (var row = 0; row < rows.Length; row++)
        {
            window.SheetGrid.Select(new CellRef(row + 1, 1));
            foreach (var value in rows[row].Split(',')) Type(window, value, Key.Tab);
        }
        window.SheetGrid.Select(new CellRef(1, 1));
    }

    [AvaloniaFact]
    public async Task Sort_orders_the_region_and_a_header_filter_hides_the_rows_it_should()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Fill(window, "Name,Score", "b,2", "c,3", "a,2");
        // After the sort, rows 2 to 4 read a,2 / b,2 / c,3 with the header left in row 1, which
        // fixes which rows the filters below hide.
        await Run(window, "Sort A to Z");
        Assert.Equal(["a", "b", "c"], Enumerable.Range(2, 3).Select(row => Sheet(viewModel).Cell(row, 1).GetText()));

        await Run(window, "Filter");
        // Unticking b under Name hides row 3 only.
        FilterOut(window, 1, "b");
        Assert.True(Sheet(viewModel).Row(3).IsHidden);
        Assert.False(Sheet(viewModel).Row(2).IsHidden);
        // Unticking 3 under Score also hides row 4 (c,3), and row 3 stays hidden under the earlier
        // Name filter.
        FilterOut(window, 2, "3");
        Assert.True(Sheet(viewModel).Row(4).IsHidden);
        Assert.True(Sheet(viewModel).Row(3).IsHidden);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        WorkbookFiles.Save(viewModel.Workbook, path);
        using (var saved = new XLWorkbook(path))
            Assert.Equal([3, 4], saved.Worksheet(1).AutoFilter.Reapply().HiddenRows.Select(row => row.RowNumber()));

        // Clear Filter shows every row but leaves the autofilter switched on.
        await Run(window, "Clear Filter");
        Assert.DoesNotContain(Sheet(viewModel).Rows(), row => row.IsHidden);
        Assert.True(Sheet(viewModel).AutoFilter.IsEnabled);
        WorkbookFiles.Save(viewModel.Workbook, path);
        File.Delete(path);

        // The first Undo brings back both filters and so hides row 4; two more undo the Score and
        // Name choices, after which row 3 shows again.
        await Run(window, "Undo");
        Assert.True(Sheet(viewModel).Row(4).IsHidden);
        await Run(window, "Undo");
        await Run(window, "Undo");
        Assert.False(Sheet(viewModel).Row(3).IsHidden);

        // c's row, hidden by Score alone, stays ticked under Name and shows again once Score shows all.
        FilterOut(window, 2, "3");
        FilterOut(window, 1, "b");
        // Passing show as true ticks "(Select All)" under Score, which lifts that column's filter.
        FilterOut(window, 2, "(Select All)", true);
        Assert.False(Sheet(viewModel).Row(4).IsHidden);
        // Filter off and on again, then once more on the filtered workbook read back (by Undo) as from a file.
        await Run(window, "Filter");
        await Run(window, "Filter");
        await Run(window, "Undo");
        await Run(window, "Undo");
        await Run(window, "Filter");
        await Run(window, "Filter");
        // Once the filter is switched off and on, no criteria remain, so nothing is hidden and the
        // saved file hides nothing when it is reapplied.
        Assert.DoesNotContain(Sheet(viewModel).Rows(), row => row.IsHidden);
        WorkbookFiles.Save(viewModel.Workbook, path);
        using (var saved = new XLWorkbook(path))
            Assert.Empty(saved.Worksheet(1).AutoFilter.Reapply().HiddenRows);
        File.Delete(path);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Conditional_formats_tables_and_rows_and_columns_change_the_sheet()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Fill(window, "Name,Score", "a,1", "b,2");
        // B2:B3 holds the two scores, so the data bars, the colour scale and the cell style below
        // all apply to those cells.
        window.SheetGrid.SelectBlock(new CellBlock(2, 2, 3, 2));
        await Run(window, "Conditional Formatting");
        Choose(window, "Data Bars  ›");
        // The first gallery entry in the flyout is picked by its tooltip text, so the test does
        // not depend on the style names.
        Choose(window, ((Control)window.LastMenuFlyout!.Content!).GetLogicalDescendants().OfType<Button>().Select(ToolTip.GetTip).OfType<string>().First());
        Assert.Equal(XLConditionalFormatType.DataBar, Sheet(viewModel).ConditionalFormats.Single().ConditionalFormatType);
        await Run(window, "Conditional Formatting");
        Choose(window, "Color Scales  ›");
        Choose(window, "Green - Yellow - Red Color Scale");
        // The Green - Yellow - Red scale stores a percentile content type at index 2.
        Assert.Equal(XLCFContentType.Percentile, Sheet(viewModel).ConditionalFormats.Last().ContentTypes[2]);
        await Run(window, "Cell Styles");
        Choose(window, "Bad");
        // B3 lies inside the selected block, so the Bad style's pink fill lands there.
        Assert.Equal(XLColor.FromHtml("#FFC7CE"), Sheet(viewModel).Cell("B3").Style.Fill.BackgroundColor);
        window.SheetGrid.Select(new CellRef(1, 1));
        await Run(window, "Format as Table");
        Choose(window, ((Control)window.LastMenuFlyout!.Content!).GetLogicalDescendants().OfType<Button>().Select(ToolTip.GetTip).OfType<string>().First());
        Assert.Single(Sheet(viewModel).Tables);
        // The table-style flyout is hidden first so that the next click reaches the grid's filter
        // arrow.
        window.LastMenuFlyout!.Hide();
        FilterOut(window, 1, "a");
        Assert.True(Sheet(viewModel).Row(2).IsHidden);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        WorkbookFiles.Save(viewModel.Workbook, path);
        using (var saved = new XLWorkbook(path))
            Assert.Equal([2], saved.Worksheet(1).Tables.Single().AutoFilter.Reapply().HiddenRows.Select(row => row.RowNumber()));
        File.Delete(path);
        await Run(window, "Undo");
        Assert.False(Sheet(viewModel).Row(2).IsHidden);

        window.SheetGrid.Select(new CellRef(2, 1));
        // With A2 active, inserting sheet rows pushes row 2 down, so "a" moves from A2 to A3.
        await Run(window, "Insert Cells");
        Choose(window, "Insert Sheet Rows");
        Assert.Equal("a", Sheet(viewModel).Cell("A3").GetText());
        await Run(window, "Format");
        // Hide Columns acts on the active cell's column, A, and Undo shows it again.
        Choose(window, "Hide Columns");
        Assert.True(Sheet(viewModel).Column(1).IsHidden);
        await Run(window, "Undo");
        Assert.False(Sheet(viewModel).Column(1).IsHidden);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_inserted_chart_is_kept_after_save_and_reopen()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Fill(window, "Month,Sales", "Jan,4", "Feb,6");
        // Accepting the chart dialog as preset adds exactly one chart over the selected data.
        await Run(window, "Chart", accept: true);
        Assert.Single(viewModel.Workbook.Charts);

        // A fresh temporary folder keeps the named file apart from other runs.
        var path = Path.Combine(Directory.CreateTempSubdirectory("triedit-sheet").FullName, "Sales.xlsx");
        await viewModel.SavePathAsync(path);
        await viewModel.OpenPathAsync(path);
        Dispatcher.UIThread.RunJobs();
        // After reopening, the chart is back as a column chart and B3 still holds Feb's 6, so both
        // the chart and the cells went through the file.
        Assert.Equal(ChartKind.Column, Assert.Single(viewModel.Workbook.Charts).Chart.Kind);
        Assert.Equal(6, Sheet(viewModel).Cell("B3").GetDouble());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_deleted_sheet_comes_back_with_undo_and_a_protected_cell_refuses_an_edit()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        await Run(window, "New Sheet");
        Assert.Equal(2, viewModel.Workbook.Workbook.Worksheets.Count);
        await Run(window, "Delete Cells");
        Choose(window, "Delete Sheet");
        Assert.Single(viewModel.Workbook.Workbook.Worksheets);
        await Run(window, "Undo");
        Assert.Equal(2, viewModel.Workbook.Workbook.Worksheets.Count);

        // The duplicate lands just right of Sheet1; Move Right then swaps Sheet1 with it, which
        // gives the order "Sheet1 (2)", "Sheet1", "Sheet2" and puts Sheet1 at position 2.
        TabMenu(window, "Sheet1", "Duplicate");
        TabMenu(window, "Sheet1", "Move Right");
        Assert.Equal(2, viewModel.Workbook.Workbook.Worksheet("Sheet1").Position);
        Assert.Equal(["Sheet1 (2)", "Sheet1", "Sheet2"], window.SheetTabsPanel.Children.Select(tab => tab.Tag as string));
        Assert.Equal(3, viewModel.Workbook.Workbook.Worksheets.Count);

        window.SheetGrid.Select(new CellRef(2, 2));
        Type(window, "5");
        // B2 is selected again because Enter moved the active cell down after the 5 was typed.
        window.SheetGrid.Select(new CellRef(2, 2));
        await Run(window, "Cut");
        window.SheetGrid.Select(new CellRef(1, 1));
        await Run(window, "Protect Sheet", accept: true);
        // The protected sheet is looked up by the window's active sheet name, since three sheets
        // now exist.
        var sheet = viewModel.Workbook.Workbook.Worksheet(window.ActiveSheetName);
        Assert.True(sheet.IsProtected);
        // Typing into A1 of a protected sheet is refused, so A1 stays empty.
        Type(window, "7");
        Assert.True(sheet.Cell("A1").IsEmpty());
        // A cut is no way round the protection either.
        window.SheetGrid.Select(new CellRef(1, 1));
        await Run(window, "Paste");
        Assert.True(sheet.Cell("A1").IsEmpty());
        // B2 still holds 5, so the refused paste did not empty the source of the cut either.
        Assert.Equal(5, sheet.Cell("B2").GetDouble());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Keys_copy_and_paste_undo_and_redo_shortcuts_format_painter_and_view_options_work_on_the_grid()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Type(window, "x");
        window.SheetGrid.Select(new CellRef(1, 1));
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        window.SheetGrid.Select(new CellRef(1, 2));
        window.KeyPress(Key.V, RawInputModifiers.Control, PhysicalKey.V, "v");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("x", Sheet(viewModel).Cell("B1").GetText());
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.True(Sheet(viewModel).Cell("B1").IsEmpty());
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.Equal("x", Sheet(viewModel).Cell("B1").GetText());
        // Redo clears again the cells a clear took off the edge of the used area.
        window.SheetGrid.SelectBlock(new CellBlock(1, 1, 2, 2));
        // Delete clears A1:B2, which also removes the cells at the edge of the used area; Undo and
        // Redo then have to restore and clear B1 again.
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal("x", Sheet(viewModel).Cell("B1").GetText());
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        Assert.True(Sheet(viewModel).Cell("B1").IsEmpty());
        // A last Undo puts "x" back into A1 and B1 for the checks that follow.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");

        var size = Sheet(viewModel).Cell("B1").Style.Font.FontSize;
        // Ctrl+Shift with the period key sends ">", the grow-font shortcut, and B1's font size
        // should now be larger than the size read before.
        window.KeyPress(Key.OemPeriod, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Period, ">");
        Assert.True(Sheet(viewModel).Cell("B1").Style.Font.FontSize > size);

        window.SheetGrid.Select(new CellRef(1, 1));
        await Run(window, "Bold");
        await Run(window, "Format Painter");
        // Format Painter takes A1's bold and paints it onto the next cell clicked; C3's centre is
        // translated into window coordinates for the mouse.
        var target = window.SheetGrid.TranslatePoint(window.SheetGrid.CellRect(3, 3).Center, window)!.Value;
        window.MouseDown(target, MouseButton.Left);
        window.MouseUp(target, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.True(Sheet(viewModel).Cell("C3").Style.Font.Bold);

        await Run(window, "Gridlines");
        await Run(window, "Zoom In");
        Assert.False(Sheet(viewModel).ShowGridLines);
        // One Zoom In gives a zoom of 1.1, compared to three decimal places.
        Assert.Equal(1.1, window.SheetGrid.Zoom, 3);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Replace_all_changes_the_matching_cells()
    {
        var (window, viewModel) = await OpenWorkbookAsync();
        Fill(window, "red,blue", "red");
        await Run(window, "Replace");
        window.FindTextBox.Text = "red";
        window.ReplaceTextBox.Text = "green";
        window.ReplaceAllButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // A1 and A2 held "red" and B1 "blue", so Replace All changes exactly the two matching
        // cells.
        Assert.Equal(["green", "blue", "green"], new[] { "A1", "B1", "A2" }.Select(address => Sheet(viewModel).Cell(address).GetText()));
        window.Close();
    }
}
