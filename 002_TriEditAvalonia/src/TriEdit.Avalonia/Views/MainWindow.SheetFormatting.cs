/*
 * Maps named ribbon commands for the active worksheet to clipboard, styling, structure and view
 * actions, and builds the flyout menus that some of those commands open. Most formatting goes
 * through Style, which commits any cell edit in progress and then picks sheet, column, row or
 * range scope from the grid selection. It passes the change, with an undo label and a status
 * message, to ChangeCells. Toggles read the state of the active cell and apply the opposite to the
 * whole selection. Decimal buttons rewrite the number-format code as text through AdjustDecimals,
 * and every menu button hides its flyout before running its action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Executes a named workbook command on the active sheet.</summary>
    private async Task<bool> RunWorkbookCommandCoreAsync(string name, Control anchor, MainWindowViewModel viewModel)
    {
        // With no active sheet, the workbook view is shown first. The second check returns false
        // only if a sheet is still not active after that.
        if (_activeSheet is null)
        {
            ShowWorkbook(true);
        }

        if (_activeSheet is null)
        {
            return false;
        }

        // The selection is read once here, so the two clear commands below act on the block that
        // was selected when the command ran.
        var block = SheetGrid.Selection;
        switch (name)
        {
            case "Undo": UndoSheet(); return true;
            case "Redo": RedoSheet(); return true;
            case "Copy": await CopySheetSelectionAsync(false); return true;
            case "Cut": await CopySheetSelectionAsync(true); return true;
            case "Paste": await PasteIntoSheetAsync(); return true;
            // Selects A1 through the maximum row and column with no active cell. Style then sees
            // both whole-columns and whole-rows and styles the worksheet itself rather than a huge
            // range.
            case "Select All": SheetGrid.SelectBlock(new CellBlock(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber), default(CellRef?)); return true;
            // Each font toggle reads the active cell's font and applies the opposite value to the
            // selection. For example, if the active cell is bold, the whole selection becomes not
            // bold, even if other cells were not bold.
            case "Bold": ToggleFont("Bold", f => f.Bold, (f, value) => f.Bold = value); return true;
            case "Italic": ToggleFont("Italic", f => f.Italic, (f, value) => f.Italic = value); return true;
            case "Underline": ToggleFont("Underline", f => f.Underline != XLFontUnderlineValues.None, (f, value) => f.Underline = value ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None); return true;
            case "Strikethrough": ToggleFont("Strikethrough", f => f.Strikethrough, (f, value) => f.Strikethrough = value); return true;
            case "Font Color":
                // The Automatic entry passes null, which resets the font to the theme Text1
                // colour. A swatch passes a hex string that is parsed as an HTML colour.
                ShowSheetPalette(anchor, "Automatic", color => Style("Font Color", style => style.Font.FontColor = color is null ? XLColor.FromTheme(XLThemeColor.Text1) : XLColor.FromHtml(color)));
                return true;
            case "Fill Color":
            // Text Highlight shares the fill path and is recorded under the same "Fill Color"
            // label.
            case "Text Highlight":
                ShowSheetPalette(anchor, "No Fill", color => Style("Fill Color", style =>
                {
                    // No Fill removes the fill pattern instead of setting a white background.
                    if (color is null)
                    {
                        style.Fill.PatternType = XLFillPatternValues.None;
                    }
                    else
                    {
                        style.Fill.BackgroundColor = XLColor.FromHtml(color);
                    }
                }));
                return true;
            case "Borders": ShowBordersMenu(anchor); return true;
            // Uses ChangeCells directly on the exact selected range instead of Style, so whole
            // columns or rows are cleared as a plain range.
            case "Clear Formatting": ChangeCells("Clear Formats", block, sheet => SheetRange(sheet, block).Clear(XLClearOptions.AllFormats), "Formats cleared.", false); return true;
            case "Align Left": Style("Align Left", s => s.Alignment.Horizontal = XLAlignmentHorizontalValues.Left); return true;
            case "Center":
            case "Align Center": Style("Center", s => s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center); return true;
            case "Align Right": Style("Align Right", s => s.Alignment.Horizontal = XLAlignmentHorizontalValues.Right); return true;
            case "Top Align": Style("Top Align", s => s.Alignment.Vertical = XLAlignmentVerticalValues.Top); return true;
            case "Middle Align": Style("Middle Align", s => s.Alignment.Vertical = XLAlignmentVerticalValues.Center); return true;
            case "Bottom Align": Style("Bottom Align", s => s.Alignment.Vertical = XLAlignmentVerticalValues.Bottom); return true;
            case "Wrap Text":
                // The new wrap value comes from the active cell only. For example, if the active
                // cell does not wrap, every selected cell is set to wrap.
                bool on = !_activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Alignment.WrapText;
                Style("Wrap Text", s => s.Alignment.WrapText = on);
                return true;
            // Indent is clamped to the range 0 to 15, so pressing increase at 15, or decrease at
            // 0, leaves the value unchanged.
            case "Increase Indent": Style("Indent", s => s.Alignment.Indent = Math.Min(15, s.Alignment.Indent + 1)); return true;
            case "Decrease Indent": Style("Indent", s => s.Alignment.Indent = Math.Max(0, s.Alignment.Indent - 1)); return true;
            case "Merge & Center": MergeAndCenter(); return true;
            case "Number Format":
                ShowNumberFormatMenu(anchor);
                return true;
            case "Percent Style": Style("Percent Style", s => s.NumberFormat.Format = "0%"); return true;
            case "Comma Style": Style("Comma Style", s => s.NumberFormat.Format = "#,##0.00"); return true;
            case "Currency": Style("Currency", s => s.NumberFormat.Format = CurrencyFormat()); return true;
            case "Increase Decimal": ChangeDecimals(1); return true;
            case "Decrease Decimal": ChangeDecimals(-1); return true;
            case "Insert Cells…":
            case "Insert Cells":
                ShowInsertCellsMenu(anchor);
                return true;
            case "Delete Cells…":
            case "Delete Cells":
                ShowDeleteCellsMenu(anchor);
                return true;
            case "Format":
                ShowCellFormatMenu(anchor);
                return true;
            case "Clear Contents": ChangeCells("Clear Contents", block, sheet => SheetRange(sheet, block).Clear(XLClearOptions.Contents), "Contents cleared.", false); return true;
            case "Clear":
                ShowClearMenu(anchor);
                return true;
            case "AutoSum": AutoSum("SUM"); return true;
            case "Insert Function": await InsertFunctionAsync(); return true;
            // Recalculates formulas across the whole workbook, not just the active sheet, as one
            // structure change.
            case "Calculate Now": RunStructureChange("Calculate", () => Book.Workbook.RecalculateAllFormulas(), "Formulas recalculated."); return true;
            case "Find": ShowFindReplace(false); return true;
            case "Replace": ShowFindReplace(true); return true;
            case "Sort A to Z": SortCurrentRegion(XLSortOrder.Ascending); return true;
            case "Sort Z to A": SortCurrentRegion(XLSortOrder.Descending); return true;
            case "Filter": ToggleFilter(); return true;
            case "Clear Filter": ClearFilter(); return true;
            case "Remove Duplicates": RemoveDuplicates(); return true;
            case "Table": InsertSheetTable("TableStyleMedium2"); return true;
            case "Chart": await InsertSheetChartAsync(); return true;
            // Pictures are not inserted on sheets; the command only posts a status message.
            case "Pictures": viewModel.SetRibbonStatus("Pictures can be added to documents and slides. Charts can be inserted on sheets.", false); return true;
            case "Protect Sheet": await ToggleProtectionAsync(); return true;
            case "Spelling": viewModel.SetRibbonStatus("Spelling checks are available in documents.", false); return true;
            case "Gridlines":
                // The toggle runs with no status message. The grid's gridline flag is then synced
                // from the sheet, and the status text is built from the new value.
                RunStructureChange("Gridlines", () => _activeSheet.ShowGridLines = !_activeSheet.ShowGridLines, null);
                SheetGrid.ShowGridlines = _activeSheet.ShowGridLines;
                SheetGrid.InvalidateVisual();
                viewModel.SetRibbonStatus(_activeSheet.ShowGridLines ? "Gridlines shown." : "Gridlines hidden.", false);
                return true;
            case "Headings":
                // Headings follow the same pattern as gridlines, and SheetViewChanged is also
                // called after the grid is redrawn.
                RunStructureChange("Headings", () => _activeSheet.ShowRowColHeaders = !_activeSheet.ShowRowColHeaders, null);
                SheetGrid.ShowHeadings = _activeSheet.ShowRowColHeaders;
                SheetGrid.InvalidateVisual();
                SheetViewChanged();
                return true;
            // Zoom moves in steps of 0.10. "100%" sets it back to exactly 1.
            case "Zoom In": SheetGrid.Zoom += .10; return true;
            case "Zoom Out": SheetGrid.Zoom -= .10; return true;
            case "100%": SheetGrid.Zoom = 1; return true;
            case "New Sheet": AddSheet(); return true;
            default:
                // Any name not matched here goes to TryRunSheetHomeCommandAsync, and its result is
                // returned as this method's result.
                return await TryRunSheetHomeCommandAsync(name, anchor, viewModel);
        }
    }
    /// <summary>
    /// Converts the grid's CellBlock, whose first and last rows and columns are inclusive, into a
    /// ClosedXML range on the given sheet.
    /// </summary>
    private static IXLRange SheetRange(IXLWorksheet sheet, CellBlock block) => sheet.Range(block.FirstRow, block.FirstColumn, block.LastRow, block.LastColumn);
    private void Style(string label, Action<IXLStyle> change)
    {
        if (_activeSheet is null) return;
        // Commits any in-progress cell edit before the style change is recorded.
        CommitCellEdit();
        var block = SheetGrid.Selection;
        // A selection from row 1 to the last row counts as whole columns. For example, clicking
        // column header C gives rows 1 to MaxRowNumber, so column C's style is changed rather than
        // a million-row range.
        var wholeColumns = block.FirstRow == 1 && block.LastRow == XLHelper.MaxRowNumber;
        var wholeRows = block.FirstColumn == 1 && block.LastColumn == XLHelper.MaxColumnNumber;
        ChangeCells(label, block, sheet =>
        {
            // When both flags hold (Select All), the worksheet's own style is changed. The flag
            // passed to ChangeCells is true whenever whole columns or rows are styled.
            if (wholeColumns && wholeRows) change(sheet.Style);
            else if (wholeColumns) change(sheet.Columns(block.FirstColumn, block.LastColumn).Style);
            else if (wholeRows) change(sheet.Rows(block.FirstRow, block.LastRow).Style);
            else change(SheetRange(sheet, block).Style);
        }, label + " applied.", wholeColumns || wholeRows);
        // Focus goes back to the grid after the ribbon command.
        SheetGrid.Focus();
    }
    private void ToggleFont(string label, Func<IXLFont, bool> isOn, Action<IXLFont, bool> set)
    {
        if (_activeSheet is null) return;
        // For Underline, any value other than None counts as on, so a double-underlined active
        // cell toggles the selection to no underline.
        bool on = !isOn(_activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.Font);
        Style(label, s => set(s.Font, on));
    }
    private void ApplySheetFontFamily(string family) => Style("Font", s => s.Font.FontName = family);
    private void ApplySheetFontSize(double size) => Style("Font Size", s => s.Font.FontSize = size);

    private static string CurrencyFormat()
    {
        var symbol = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
        // The culture's symbol is wrapped in quotes so that it is a literal in the format code.
        // For example, "€" produces "€"#,##0.00.
        return "\"" + symbol + "\"#,##0.00";
    }

    private void ChangeDecimals(int delta)
    {
        if (_activeSheet is null) return;
        // A format of General or empty has no decimal digits to adjust, so a starting code is
        // built from the active cell's value.
        var current = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.NumberFormat.Format;
        if (string.IsNullOrEmpty(current) || current == "General")
        {
            var sample = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Value;
            // For example, 3.25 gives two places and the code "0.00". A non-number gives "0".
            // Inferred places are capped at 9.
            var places = sample.IsNumber ? Math.Min(9, DecimalPlaces(sample.GetNumber())) : 0;
            current = places == 0 ? "0" : "0." + new string('0', places);
        }
        // The code is derived from the active cell but applied to every selected cell.
        var updated = AdjustDecimals(current, delta);
        Style(delta > 0 ? "Increase Decimal" : "Decrease Decimal", s => s.NumberFormat.Format = updated);
    }

    private static int DecimalPlaces(double value)
    {
        // Formats with invariant culture and up to ten optional decimals, so trailing zeros drop
        // out. For example, 3.25 gives "3.25", the point is at index 1, and the length is 4, which
        // yields 2. A whole number has no point and yields 0.
        var text = value.ToString("0.##########", CultureInfo.InvariantCulture);
        var point = text.IndexOf('.');
        return point < 0 ? 0 : text.Length - point - 1;
    }

    /// <summary>Adds or removes decimal digits in each section of a number format, leaving other characters untouched.</summary>
    internal static string AdjustDecimals(string format, int delta)
    {
        // Each semicolon-separated section (positive, negative, zero, text) is adjusted on its
        // own.
        var sections = format.Split(';');
        for (var s = 0; s < sections.Length; s++)
        {
            var section = sections[s];
            // The first alternative matches quoted literals so that digits inside quotes are
            // skipped; those matches fail group 1 and are filtered out. The lookbehind rejects
            // digits after E+ or E-. In "0.00E+00" only "0.00" qualifies. The last qualifying
            // digit run in the section is the one changed.
            var match = Regex.Matches(section, "\"[^\"]*\"|(?<![Ee][+-][0#,]*)([0#,]*[0#])(\\.[0#]*)?")
                .LastOrDefault(m => m.Groups[1].Success);
            if (match is not null)
            {
                // Group 2 includes the point, so ".00" gives 2 existing places, and a bare "."
                // gives 0.
                int existing = match.Groups[2].Success ? match.Groups[2].Value.Length - 1 : 0;
                int updated = Math.Max(0, existing + delta);
                // Places never go below 0, and at 0 the point is dropped. For example, "#,##0.0"
                // with -1 becomes "#,##0", and "0%" with +1 becomes "0.0%".
                var replacement = match.Groups[1].Value + (updated > 0 ? "." + new string('0', updated) : string.Empty);
                // Text before and after the match is kept, so suffixes such as "%" or "E+00" stay
                // in place.
                sections[s] = section.Substring(0, match.Index) + replacement + section.Substring(match.Index + match.Length);
            }
        }
        return string.Join(';', sections);
    }
    private void MergeAndCenter()
    {
        if (_activeSheet is null) return;
        var block = SheetGrid.Selection;
        var mergedBlock = SheetGrid.MergedBlockAt(SheetGrid.Active.Row, SheetGrid.Active.Column);
        // If the active cell sits in a merged block and the selection is no larger than that
        // block, the command acts as a toggle and unmerges it.
        if (mergedBlock.CellCount > 1 && block.CellCount <= mergedBlock.CellCount)
        {
            RunStructureChange("Unmerge", () => SheetRange(_activeSheet, mergedBlock).Unmerge(), "Cells unmerged.");
            return;
        }
        // Single cells and selections reaching the last row or column (whole rows or columns) are
        // rejected.
        if (block.CellCount <= 1 || block.LastRow == XLHelper.MaxRowNumber || block.LastColumn == XLHelper.MaxColumnNumber)
        {
            Status("Select two or more cells to merge.", false);
            return;
        }
        // Non-empty cells are counted before merging so the status can warn when more than one
        // value was present and only the upper-left one survives.
        var filled = CellsIn(_activeSheet, block).Count(cell => !cell.IsEmpty());
        RunStructureChange("Merge & Center", () =>
        {
            var range = SheetRange(_activeSheet, block);
            range.Merge();
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }, filled > 1 ? "Cells merged. Only the upper-left value is kept." : "Cells merged and centred.");
    }
    /// <summary>Shows a titled flyout menu of sheet commands, 250 pixels wide.</summary>
    private void ShowSheetMenu(Control anchor, string title, params IEnumerable<(string Icon, string Label, Action Run)> items)
    {
        var flyout = new Flyout();
        var content = CreateMenuPanel(250);
        content.Children.Add(CreateMenuTitle(title));
        foreach (var (icon, label, run) in items)
        {
            // A "-" label becomes a separator; that entry's icon and action are ignored.
            if (label == "-")
            {
                content.Children.Add(CreateMenuSeparator());
                continue;
            }
            content.Children.Add(CreateMenuButton(icon, label, () =>
            {
                // The flyout is hidden before the action runs, so prompts or menus opened by the
                // action are not covered by it.
                flyout.Hide();
                run();
            }));
        }
        ShowMenuFlyout(anchor, content, flyout);
    }

    /// <summary>Shows an automatic entry followed by a colour grid and a custom colour prompt.</summary>
    private void ShowSheetPalette(Control anchor, string automaticLabel, Action<string?> apply)
    {
        var flyout = new Flyout();
        var content = new StackPanel { Width = 222, Spacing = 7, Margin = new Thickness(8) };
        // The automatic entry calls apply with null. Each caller treats null as its own reset,
        // such as theme text colour or no fill.
        content.Children.Add(CreateColorMenuRow(automaticLabel, Colors.White, () =>
        {
            flyout.Hide();
            apply(null);
        }));
        var palette = new WrapPanel { Width = 212 };
        // Thirty fixed hex colours, ten per line in the source. Each swatch passes its string
        // unchanged to apply.
        string[] colours = {
            "#FFFFFF","#000000","#E7E6E6","#44546A","#4472C4","#ED7D31","#A5A5A5","#FFC000","#5B9BD5","#70AD47",
            "#F2F2F2","#7F7F7F","#D0CECE","#D6DCE4","#D9E2F3","#FBE5D5","#EDEDED","#FFF2CC","#DEEBF6","#E2EFD9",
            "#C00000","#FF0000","#FFC000","#FFFF00","#92D050","#00B050","#00B0F0","#0070C0","#002060","#7030A0"
        };
        foreach (var value in colours)
        {
            palette.Children.Add(CreateSwatch(value, 18, () =>
            {
                flyout.Hide();
                apply(value);
            }));
        }
        content.Children.Add(palette);
        content.Children.Add(CreateColorMenuRow("More Colors...", Color.Parse("#5DADE2"), async () =>
        {
            flyout.Hide();
            // The prompt's answer goes through DocumentUnits.NormalizeColor. When that yields
            // null, nothing is applied.
            var chosen = DocumentUnits.NormalizeColor(await PromptWindow.AskAsync(this, "More Colors", "Colour as #RRGGBB", "#2F5496"));
            if (chosen is not null)
            {
                apply(chosen);
            }
        }));
        flyout.Content = new Border { Background = new SolidColorBrush(Color.Parse("#F4F4F4")), BorderBrush = new SolidColorBrush(Color.Parse("#C8C8C8")), BorderThickness = new Thickness(1), Child = content };
        // The palette flyout is stored in LastMenuFlyout before it is shown.
        LastMenuFlyout = flyout;
        flyout.ShowAt(anchor);
    }

    /// <summary>Shows the Borders gallery.</summary>
    private void ShowBordersMenu(Control anchor) => ShowSheetMenu(anchor, "Borders", new (string, string, Action)[]
    {
        ("▦", "All Borders", () => SetBorders("All Borders", range =>
        {
            // Setting both the outside and inside borders to thin draws every cell edge in the
            // range.
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        })),
        ("□", "Outside Borders", () => SetBorders("Outside Borders", range => range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin)),
        ("■", "Thick Box Border", () => SetBorders("Thick Box Border", range => range.Style.Border.OutsideBorder = XLBorderStyleValues.Thick)),
        ("▁", "Bottom Border", () => SetBorders("Bottom Border", range => range.LastRow().Style.Border.BottomBorder = XLBorderStyleValues.Thin)),
        ("▔", "Top Border", () => SetBorders("Top Border", range => range.FirstRow().Style.Border.TopBorder = XLBorderStyleValues.Thin)),
        ("▏", "Left Border", () => SetBorders("Left Border", range => range.FirstColumn().Style.Border.LeftBorder = XLBorderStyleValues.Thin)),
        ("▕", "Right Border", () => SetBorders("Right Border", range => range.LastColumn().Style.Border.RightBorder = XLBorderStyleValues.Thin)),
        ("═", "Bottom Double Border", () => SetBorders("Double Border", range => range.LastRow().Style.Border.BottomBorder = XLBorderStyleValues.Double)),
        ("", "-", () => { }),
        ("✕", "No Border", () => SetBorders("No Border", range =>
        {
            // No Border clears both the outside and inside borders of the selection, but leaves
            // borders on cells outside it.
            range.Style.Border.OutsideBorder = XLBorderStyleValues.None;
            range.Style.Border.InsideBorder = XLBorderStyleValues.None;
        }))
    });

    /// <summary>Shows common number formats plus a prompt for a custom format code.</summary>
    private void ShowNumberFormatMenu(Control anchor)
    {
        // The short date uses the year-month-day order regardless of culture.
        var shortDate = "yyyy-mm-dd";
        ShowSheetMenu(anchor, "Number Format", new (string, string, Action)[]
        {
            ("Abc", "General", () => Style("General Number", style => style.NumberFormat.Format = "General")),
            ("12", "Number (0.00)", () => Style("Number", style => style.NumberFormat.Format = "0.00")),
            ("$", "Currency", () => Style("Currency", style => style.NumberFormat.Format = CurrencyFormat())),
            ("$", "Accounting", () => Style("Accounting", style => style.NumberFormat.Format = "$#,##0.00")),
            ("▦", "Short Date", () => Style("Short Date", style => style.NumberFormat.Format = shortDate)),
            ("▦", "Long Date", () => Style("Long Date", style => style.NumberFormat.Format = "dddd, mmmm d, yyyy")),
            ("◷", "Time", () => Style("Time", style => style.NumberFormat.Format = "hh:mm AM/PM")),
            ("%", "Percentage", () => Style("Percentage", style => style.NumberFormat.Format = "0%")),
            ("½", "Fraction", () => Style("Fraction", style => style.NumberFormat.Format = "# ?/?")),
            ("E", "Scientific", () => Style("Scientific", style => style.NumberFormat.Format = "0.00E+00")),
            ("@", "Text", () => Style("Text Format", style => style.NumberFormat.Format = "@")),
            ("", "-", () => { }),
            ("✎", "Custom Format…", async () =>
            {
                if (_activeSheet is null) return;
                var current = _activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column).Style.NumberFormat.Format;
                // The prompt is pre-filled with the active cell's format code, or "General" when
                // it has none.
                var format = await PromptWindow.AskAsync(this, "Number Format", "Excel number-format code", string.IsNullOrEmpty(current) ? "General" : current);
                // Blank or whitespace answers are ignored. Any other text is applied as given,
                // without validation here.
                if (!string.IsNullOrWhiteSpace(format)) Style("Custom Number Format", style => style.NumberFormat.Format = format);
            })
        });
    }
}
