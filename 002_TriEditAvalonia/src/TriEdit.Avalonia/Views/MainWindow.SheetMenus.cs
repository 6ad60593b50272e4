/*
 * Spreadsheet commands for the main window: filling a selection, the Sort & Filter, Find & Select
 * and Conditional Formatting drop-downs, Go To, putting lines of text into cells, and the Format
 * Cells dialog. Each drop-down is built by ShowSheetMenu from tuples of icon text, label and
 * action, and the submenus are opened through Dispatcher.UIThread.Post, so they open after the
 * current click has been handled. Commands that edit cell content pass a target block, a label, an
 * edit lambda and a status message to ChangeCells. Filter and conditional-format edits go through
 * RunStructureChange instead. Most commands return early when there is no active sheet, and they
 * act on the selection after ClampToUsedOrSelf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>The "Fill" commands: copy the top row, bottom row, left column or right column
    /// of the selection over the rest of it.</summary>
    internal void FillSelection(string direction)
    {
        if (_activeSheet is null) return;
        // Any cell edit in progress is committed before the selection is read and the copy runs.
        CommitCellEdit();
        var target = ClampToUsedOrSelf(SheetGrid.Selection);
        // For Down and Up the selection needs at least two rows, and for Left and Right at least
        // two columns; for example, a single-row selection B2:D2 with Down only shows the hint
        // below.
        bool across = direction is "Down" or "Up";
        if (across ? target.RowCount < 2 : target.ColumnCount < 2)
        {
            // The hint names the edge that holds the cells to copy: the top for Down, the bottom
            // for Up, the left for Right and the right for Left.
            Status(across
                ? "Select the cells to fill, with the cells to copy at the " + (direction == "Down" ? "top." : "bottom.")
                : "Select the cells to fill, with the cells to copy at the " + (direction == "Right" ? "left." : "right."), false);
            return;
        }
        // The label and the status message are built from the direction, so Down gives the step
        // "Fill Down" and the status "Filled down.".
        ChangeCells("Fill " + direction, target, sheet =>
        {
            switch (direction)
            {
                case "Down":
                {
                    // The first row is copied into each row below it, anchored at the first
                    // column; for example, with B2:D5, B2:D2 is copied to B3, B4 and B5.
                    var source = sheet.Range(target.FirstRow, target.FirstColumn, target.FirstRow, target.LastColumn);
                    for (int row = target.FirstRow + 1; row <= target.LastRow; row++) source.CopyTo(sheet.Cell(row, target.FirstColumn));
                    break;
                }
                case "Up":
                {
                    // The mirror of Down: the last row is copied into every row above it, from the
                    // first row of the block down to the row before the last.
                    var source = sheet.Range(target.LastRow, target.FirstColumn, target.LastRow, target.LastColumn);
                    for (int row = target.FirstRow; row < target.LastRow; row++) source.CopyTo(sheet.Cell(row, target.FirstColumn));
                    break;
                }
                case "Right":
                {
                    // The first column is copied into each later column, anchored at the first
                    // row; for example, with B2:D4, B2:B4 is copied to C2 and D2.
                    var source = sheet.Range(target.FirstRow, target.FirstColumn, target.LastRow, target.FirstColumn);
                    for (int column = target.FirstColumn + 1; column <= target.LastColumn; column++) source.CopyTo(sheet.Cell(target.FirstRow, column));
                    break;
                }
                // Left is handled here, along with any direction string that matches none of the
                // cases above: the last column is copied into every column before it.
                default:
                {
                    var source = sheet.Range(target.FirstRow, target.LastColumn, target.LastRow, target.LastColumn);
                    for (int column = target.FirstColumn; column < target.LastColumn; column++) source.CopyTo(sheet.Cell(target.FirstRow, column));
                    break;
                }
            }
        }, "Filled " + direction.ToLowerInvariant() + ".");
    }

    /// <summary>The "Sort &amp; Filter" drop-down.</summary>
    private void ShowSortFilterMenu(Control anchor)
    {
        // This is read when the menu is built, so the check mark shows the filter state at the
        // moment the menu opens.
        bool filtered = _activeSheet?.AutoFilter is { IsEnabled: true };
        ShowSheetMenu(anchor, "Sort & Filter", new[]
        {
            ("Sort A to Z", "Sort A to Z", (Action)(() => SortCurrentRegion(XLSortOrder.Ascending))),
            ("Sort Z to A", "Sort Z to A", (Action)(() => SortCurrentRegion(XLSortOrder.Descending))),
            ("Sort & Filter", "Custom Sort…", (Action)(() => _ = SortRegionAsync())),
            ("", "-", (Action)(() => { })),
            ("Filter", filtered ? "Filter  ✓" : "Filter", (Action)ToggleFilter),
            ("Clear Filter", "Clear", (Action)ClearFilter),
            ("↻", "Reapply", (Action)ReapplyFilter),
        });
    }

    /// <summary>Reapplies the sheet's filter and the filters of its tables.</summary>
    private void ReapplyFilter()
    {
        if (_activeSheet is null) return;
        var sheet = _activeSheet;
        // There is something to reapply when the sheet's own auto-filter is on, or when any table
        // on the sheet shows its filter buttons.
        if (sheet.AutoFilter is not { IsEnabled: true } && !sheet.Tables.Any(table => table.ShowAutoFilter))
        {
            Status("There is no filter to reapply. Use Filter to add one.", false);
            return;
        }
        RunStructureChange("Reapply", () =>
        {
            // Only filters that are switched on are reapplied, all inside one structure change.
            if (sheet.AutoFilter is { IsEnabled: true } filter) filter.Reapply();
            foreach (var table in sheet.Tables.Where(table => table.ShowAutoFilter))
                table.AutoFilter.Reapply();
        }, "Filter reapplied.");
    }

    /// <summary>The Find &amp; Select drop-down.</summary>
    private void ShowFindSelectMenu(Control anchor)
    {
        ShowSheetMenu(anchor, "Find & Select", new[]
        {
            ("Find", "Find…", (Action)(() => ShowFindReplace(false))),
            ("Replace", "Replace…", (Action)(() => ShowFindReplace(true))),
            ("Go To", "Go To…", (Action)(() => _ = GoToCellAsync())),
            ("", "-", (Action)(() => { })),
            ("fx", "Formulas", (Action)(() => SelectCellsWhere("formula", cell => cell.HasFormula))),
            ("✎", "Notes", (Action)(() => SelectCellsWhere("note", cell => cell.HasComment))),
            ("Conditional Formatting", "Conditional Formatting", (Action)SelectConditionalFormatting),
            ("1", "Constants", (Action)(() => SelectCellsWhere("constant", cell => !cell.HasFormula && !cell.IsEmpty()))),
            ("Select All", "Select All", (Action)(() => SheetGrid.SelectBlock(new CellBlock(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber)))),
        });
    }

    /// <summary>Selects every used cell that matches the rule.</summary>
    internal void SelectCellsWhere(string what, Func<IXLCell, bool> matches)
    {
        if (_activeSheet is null) return;
        // XLCellsUsedOptions.All counts every kind of used cell, not only cells with values. The
        // matches are put in row-then-column order and capped at 100,000, so SelectFound can step
        // through them in reading order.
        var found = _activeSheet.CellsUsed(XLCellsUsedOptions.All).Where(matches)
            .Select(cell => new CellRef(cell.Address.RowNumber, cell.Address.ColumnNumber))
            .OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).Take(100000).ToList();
        // The string in what is the singular noun used in the status text, such as "formula".
        SelectFound(what, found);
    }

    /// <summary>Selects the cells on the sheet that have conditional formatting.</summary>
    private void SelectConditionalFormatting()
    {
        if (_activeSheet is null) return;
        // A HashSet keeps each cell once when conditional-format ranges overlap, so SelectFound's
        // count-versus-area test stays valid.
        var found = new HashSet<CellRef>();
        foreach (var format in _activeSheet.ConditionalFormats)
            foreach (var range in format.Ranges)
            {
                var address = range.RangeAddress;
                // Each range is cut to at most 10,001 rows and 501 columns from its top-left cell;
                // for example, a whole-sheet range is walked only over rows 1–10001 and columns
                // 1–501.
                int lastRow = Math.Min(address.LastAddress.RowNumber, address.FirstAddress.RowNumber + 10000);
                int lastColumn = Math.Min(address.LastAddress.ColumnNumber, address.FirstAddress.ColumnNumber + 500);
                for (int row = address.FirstAddress.RowNumber; row <= lastRow; row++)
                    for (int column = address.FirstAddress.ColumnNumber; column <= lastColumn; column++)
                        found.Add(new CellRef(row, column));
            }
        // SelectFound adds an "s" to the noun, so this phrase becomes "cells with conditional
        // formatting".
        SelectFound("cell with conditional formatting",
            found.OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).ToList());
    }

    /// <summary>Selects what a Go To Special search found, and says how many there were.</summary>
    private void SelectFound(string what, List<CellRef> found)
    {
        // The message is plural, for example "No formulas were found.".
        if (found.Count == 0)
        {
            Status("No " + what + "s were found.", false);
            return;
        }
        // This is the bounding rectangle of all the found cells.
        var block = new CellBlock(found.Min(cell => cell.Row), found.Min(cell => cell.Column),
            found.Max(cell => cell.Row), found.Max(cell => cell.Column));
        // The found cells are distinct, so they fill their bounding box exactly when the counts
        // match; for example, formulas in B2, B3 and B4 give B2:B4 with 3 cells, and the whole
        // block is selected.
        if (block.CellCount == found.Count)
        {
            SheetGrid.SelectBlock(block);
            SheetGrid.ScrollIntoView(new CellRef(block.FirstRow, block.FirstColumn));
            Status(found.Count == 1 ? "1 " + what + " selected." : $"{found.Count} {what}s selected ({block.Address}).", false);
            return;
        }
        // The cells were scattered, so step through them: each next search goes on to the one after the last
        var active = SheetGrid.Active;
        // This finds the first found cell after the active cell in reading order and wraps to the
        // first one when there is none. For example, with found A1, D2 and C5 and the active cell
        // D2, C5 is picked ("3 of 3"); from C5 the search goes back to A1.
        int at = found.FindIndex(cell => cell.Row > active.Row || (cell.Row == active.Row && cell.Column > active.Column));
        if (at < 0) at = 0;
        var cellRef = found[at];
        SheetGrid.Select(cellRef);
        SheetGrid.ScrollIntoView(cellRef);
        // The first letter of what is capitalised; each caller passes a non-empty noun, so what[0]
        // exists.
        Status($"{char.ToUpperInvariant(what[0])}{what[1..]} {at + 1} of {found.Count} ({cellRef.Address}). Choose it again to go to the next one.", false);
    }

    /// <summary>The Find &amp; Select &gt; Go To dialog: go to a cell, range or name.</summary>
    internal async Task GoToCellAsync(string? reference = null)
    {
        var sheet = _activeSheet;
        if (sheet is null) return;
        // The user is asked only when no reference was passed in.
        reference ??= await PromptWindow.AskAsync(this, "Go To", "Go to cell, range or name (leave blank for a Go To Special search):", "");
        // A null or empty answer ends the command without a message.
        if (reference is not { Length: > 0 }) return;
        try
        {
            // ClosedXML resolves A1-style addresses, ranges or names here; input it cannot parse
            // throws one of the exceptions caught below, which becomes a status message.
            var picked = sheet.Range(reference);
            SheetGrid.SelectBlock(new CellBlock(picked.RangeAddress.FirstAddress.RowNumber,
                picked.RangeAddress.FirstAddress.ColumnNumber, picked.RangeAddress.LastAddress.RowNumber,
                picked.RangeAddress.LastAddress.ColumnNumber));
            SheetGrid.ScrollIntoView(new CellRef(picked.RangeAddress.FirstAddress.RowNumber, picked.RangeAddress.FirstAddress.ColumnNumber));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Status("Cannot find a cell, range or name called \"" + reference + "\".", false);
        }
    }

    /// <summary>Puts several lines of text into one column, a line to a cell, starting at the active cell.</summary>
    private void PutTextInCells(string text, string status)
    {
        if (_activeSheet is null) return;
        // Line endings are normalised before the split on '\n'. If the text ends with a newline,
        // the split gives an empty last entry, which is written too.
        var lines = NormalizeNewLines(text).Split('\n');
        var start = SheetGrid.Active;
        // The undo block is cut at the sheet's last row; for example, 5 lines starting at row
        // 1,048,575 cover only rows 1,048,575–1,048,576.
        var target = new CellBlock(start.Row, start.Column, Math.Min(XLHelper.MaxRowNumber, start.Row + lines.Length - 1), start.Column);
        ChangeCells("Insert", target, sheet =>
        {
            // The loop stops at the same last row, so lines that would land past it are dropped.
            for (int offset = 0; offset < lines.Length && start.Row + offset <= XLHelper.MaxRowNumber; offset++)
                WorkbookDocument.SetCellInput(sheet.Cell(start.Row + offset, start.Column), lines[offset]);
        }, status);
    }

    /// <summary>Shows the Format Cells dialog and applies its change to the selection in one undoable step.</summary>
    private async Task ShowFormatCellsAsync(FormatCellsWindow.Page page)
    {
        var sheet = _activeSheet;
        if (sheet is null) return;
        CommitCellEdit();
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        // The dialog is filled from the top-left cell of the block, but the change is applied to
        // the whole block.
        var cell = sheet.Cell(block.FirstRow, block.FirstColumn);
        // When DataContext is not the main view model, the font list is empty.
        var fonts = DataContext is MainWindowViewModel viewModel ? viewModel.DocumentFontFamilies : [];
        // A null result means the dialog was closed without a change.
        if (await FormatCellsWindow.ShowAsync(this, page, cell, cell.IsMerged(), fonts) is not { } change) return;
        // The last argument is true only when the change carries a Merge setting.
        ChangeCells("Format Cells", block, target => ApplyFormatChange(target, block, change), "Cell formatting applied.", change.Merge is not null);
    }

    /// <summary>Shows the Conditional Formatting drop-down.</summary>
    private void ShowConditionalFormattingMenu(Control anchor)
    {
        // Each submenu is posted to the UI thread and shown at the same anchor, so it opens once
        // this menu's click has been handled.
        ShowSheetMenu(anchor, "Conditional Formatting", new[]
        {
            ("Conditional Formatting", "Highlight Cells Rules  ›", (Action)(() => Dispatcher.UIThread.Post(() => ShowHighlightRulesMenu(anchor)))),
            ("Sort Z to A", "Top/Bottom Rules  ›", (Action)(() => Dispatcher.UIThread.Post(() => ShowTopBottomMenu(anchor)))),
            ("Chart", "Data Bars  ›", (Action)(() => Dispatcher.UIThread.Post(() => ShowDataBarMenu(anchor)))),
            ("Fill Color", "Color Scales  ›", (Action)(() => Dispatcher.UIThread.Post(() => ShowColorScaleMenu(anchor)))),
            ("", "-", (Action)(() => { })),
            ("Clear Formatting", "Clear Rules from Selected Cells", (Action)(() => ClearConditionalFormats(true))),
            ("Clear Formatting", "Clear Rules from Entire Sheet", (Action)(() => ClearConditionalFormats(false))),
            ("Settings", "Manage Rules…", (Action)(() => Dispatcher.UIThread.Post(() => ShowManageRulesMenu(anchor)))),
        });
    }

    /// <summary>Conditional Formatting › Highlight Cells Rules.</summary>
    private void ShowHighlightRulesMenu(Control anchor)
    {
        ShowSheetMenu(anchor, "Highlight Cells Rules", new[]
        {
            (">", "Greater Than…", (Action)(() => _ = PromptHighlightRuleAsync("Greater Than"))),
            ("<", "Less Than…", (Action)(() => _ = PromptHighlightRuleAsync("Less Than"))),
            ("↔", "Between…", (Action)(() => _ = PromptHighlightRuleAsync("Between"))),
            ("=", "Equal To…", (Action)(() => _ = PromptHighlightRuleAsync("Equal To"))),
            ("ab", "Text that Contains…", (Action)(() => _ = PromptHighlightRuleAsync("Text that Contains"))),
            ("▦", "A Date Occurring…", (Action)(() => _ = PromptHighlightRuleAsync("A Date Occurring"))),
            ("Copy", "Duplicate Values…", (Action)(() => _ = PromptHighlightRuleAsync("Duplicate Values"))),
        });
    }

    /// <summary>Conditional Formatting › Top/Bottom Rules.</summary>
    private void ShowTopBottomMenu(Control anchor)
    {
        ShowSheetMenu(anchor, "Top/Bottom Rules", new[]
        {
            ("↑", "Top 10 Items…", (Action)(() => _ = PromptHighlightRuleAsync("Top Items"))),
            ("%", "Top 10%…", (Action)(() => _ = PromptHighlightRuleAsync("Top Percent"))),
            ("↓", "Bottom 10 Items…", (Action)(() => _ = PromptHighlightRuleAsync("Bottom Items"))),
            ("%", "Bottom 10%…", (Action)(() => _ = PromptHighlightRuleAsync("Bottom Percent"))),
            ("x̄", "Above Average…", (Action)(() => _ = PromptHighlightRuleAsync("Above Average"))),
            ("x̄", "Below Average…", (Action)(() => _ = PromptHighlightRuleAsync("Below Average"))),
        });
    }

    /// <summary>Conditional Formatting › Data Bars, one button per coloured bar.</summary>
    private void ShowDataBarMenu(Control anchor)
    {
        // Each swatch is a horizontal gradient from the bar colour to white.
        ShowSwatchMenu(anchor, "Data Bars", "Gradient Fill", DataBarColors.Select(bar =>
        {
            var colour = Color.Parse(bar.Colour);
            // RelativePoint (0,0)→(1,0) runs the gradient left to right across the swatch.
            var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
            brush.GradientStops.Add(new GradientStop(colour, 0));
            brush.GradientStops.Add(new GradientStop(Colors.White, 1));
            return (bar.Name, (IBrush)brush, (Action)(() => AddDataBar(bar.Colour)));
        }));
    }

    /// <summary>Conditional Formatting › Color Scales, one button per colour ramp.</summary>
    private void ShowColorScaleMenu(Control anchor)
    {
        ShowSwatchMenu(anchor, "Color Scales", null,
            ColorScales.Select(scale =>
            {
                var stops = new GradientStops();
                // The stops are spread evenly from 0 to 1; for example, three colours sit at 0,
                // 0.5 and 1.
                for (int at = 0; at < scale.Colours.Length; at++)
                    stops.Add(new GradientStop(Color.Parse(scale.Colours[at]), (double)at / (scale.Colours.Length - 1)));
                // EndPoint (0,1) makes the ramp run from top to bottom.
                var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = stops };
                return (scale.Name, (IBrush)brush, (Action)(() => AddColorScale(scale.Colours)));
            }));
    }

    /// <summary>Shows a flyout of small filled squares, one per option, in a few columns.</summary>
    private void ShowSwatchMenu(Control anchor, string title, string? subtitle,
        IEnumerable<(string Name, IBrush Brush, Action Pick)> items)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(220);
        panel.Children.Add(CreateMenuTitle(title));
        if (subtitle != null) panel.Children.Add(CreateMenuNote(subtitle));
        // Each button takes 50 px (44 px plus a 6 px right margin), so four fit in each 208 px
        // row.
        var swatches = new WrapPanel { Width = 208 };
        foreach (var (name, brush, pick) in items)
        {
            var button = new Button
            {
                Width = 44,
                Height = 44,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(5),
                Background = Brushes.Transparent,
                Tag = name,
                Content = new Border { Background = brush, BorderBrush = new SolidColorBrush(Color.Parse("#BFBFBF"), 1), BorderThickness = new Thickness(1) },
            };
            ToolTip.SetTip(button, name);
            // The flyout is hidden before the chosen action runs.
            button.Click += (_, _) => { flyout.Hide(); pick(); };
            swatches.Children.Add(button);
        }
        panel.Children.Add(swatches);
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Adds a conditional-format rule to the clamped selection. The look is found by name in
    /// HighlightLooks, and the values are whatever the rule prompt collected.
    /// </summary>
    internal void AddHighlightRule(string kind, string[] values, string lookName)
    {
        if (_activeSheet is null) return;
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        var sheet = _activeSheet;
        var look = HighlightLooks.FirstOrDefault(look => look.Name == lookName);
        // Tuples are value types, so a name that is not found gives a default look with a null
        // Name; the first look is then used instead.
        if (look.Name == null) look = HighlightLooks[0];
        // Returns the first value when it is non-empty, and null when there are no values or the
        // first one is empty.
        string? Entered() => values.ElementAtOrDefault(0) is { Length: > 0 } text ? text : null;
        // Only these kinds need a typed value; kinds such as A Date Occurring, Duplicate Values,
        // Top/Bottom and Average are added without one.
        if (new[] { "Greater Than", "Less Than", "Between", "Equal To", "Text that Contains" }.Contains(kind) && Entered() is not { Length: > 0 })
        {
            Status("Type a value for the rule.", false);
            return;
        }
        // The block is captured before the change runs, and its address is used in the status
        // text.
        RunStructureChange("Conditional Formatting", () => AddConditionalFormat(sheet, block, kind, values, look), "Conditional formatting added to " + block.Address + ".");
    }

    /// <summary>
    /// Parses with the current culture and NumberStyles.Float, which allows no thousands separator.
    /// It returns null on failure; for example, "1,5" gives 1.5 under a comma-decimal culture,
    /// where "1.5" gives null.
    /// </summary>
    private static double? Number(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ? value : null;
}
