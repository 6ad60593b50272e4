/*
 * Tests of the SheetView control on its own, with no main window: it is drawn in a 640 by 400
 * headless window over a fresh ClosedXML sheet. The Show helper fills the sheet, shows the view
 * and hands back window, view and sheet. The tests check cell geometry against header sizes,
 * rendered pixels, hit-testing, mouse and keyboard selection, filter-button and column-resize
 * events, and theme and indexed colour resolution.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using static TriEdit.Tests.App.WindowDriver;

namespace TriEdit.Tests.App;

public class SheetViewTests
{
    [AvaloniaFact]
    public void Draws_values_fills_and_merged_blocks_where_the_headings_put_them()
    {
        var (window, view, _) = Show(sheet =>
        {
            sheet.Column(1).Width = 20;
            sheet.Cell("A1").Value = "Total";
            sheet.Cell("B2").Value = 42;
            sheet.Cell("B2").Style.Font.Bold = true;
            sheet.Cell("B2").Style.Fill.BackgroundColor = XLColor.FromHtml("#FF0000");
            sheet.Range("C3:D4").Merge().Value = "Merged";
        });
        var frame = window.CaptureRenderedFrame()!;

        // Column A is 20 characters (145 px) wide, the others 8.43 (64 px); rows are 15 pt (20 px).
        var b2 = view.CellRect(2, 2);
        // The row header is 46 px wide and the column header 20 px high, so B2 starts at x = 46 +
        // 145 = 191 and y = 20 + 20 = 40 and is 64 by 20 px.
        Assert.Equal(new Rect(46 + 145, 20 + 20, 64, 20), b2);
        // A point over the column header reports row 0 and column 2, and one over the row header
        // reports row 2 and column 0; 0 means the hit falls on no row or no column.
        Assert.Equal((SheetHeaderHit.ColumnHeader, 0, 2), view.HitTest(new Point(b2.Center.X, 10)));
        Assert.Equal((SheetHeaderHit.RowHeader, 2, 0), view.HitTest(new Point(10, b2.Center.Y)));
        // Any cell inside C3:D4 maps to the whole merged block.
        Assert.Equal(new CellBlock(3, 3, 4, 4), view.MergedBlockAt(4, 4));
        var merged = view.BlockRect(view.MergedBlockAt(3, 3));
        // The block begins at B2's bottom-right corner and covers two 64 px columns and two 20 px
        // rows, which gives 128 by 40.
        Assert.Equal(new Rect(b2.Right, b2.Bottom, 128, 40), merged);

        Assert.Equal(Colors.Red, Pixel(frame, b2.X + 3, b2.Y + 3));
        // At 63 px from the block's left edge a gridline would sit between C and D; inside the
        // merge the pixel stays white, while the same offset past the block lands on column E's
        // gridline.
        Assert.Equal(Colors.White, Pixel(frame, merged.X + 63, merged.Y + 5)); // no gridline inside the block
        Assert.NotEqual(Colors.White, Pixel(frame, merged.Right + 63, merged.Y + 5));
        var a1 = view.CellRect(1, 1);
        // Some pixel of A1 above its bottom gridline row must be dark, which shows that the
        // "Total" text was drawn.
        Assert.Contains(Enumerable.Range(0, (int)a1.Width).SelectMany(x => Enumerable.Range(0, (int)a1.Height - 1)
            .Select(y => Pixel(frame, a1.X + x, a1.Y + y))), colour => colour.R < 128 && colour.G < 128);
    }

    [AvaloniaFact]
    public void Conditional_formats_colour_the_cells_whose_rule_holds()
    {
        var (window, view, _) = Show(sheet =>
        {
            sheet.Cell("A1").InsertData(new[] { 1, 5 });
            // A1 holds 1 and A2 holds 5, so only A2 passes the greater-than-2 rule and turns
            // yellow.
            sheet.Range("A1:A2").AddConditionalFormat().WhenGreaterThan(2).Fill.SetBackgroundColor(XLColor.Yellow);
        });
        var frame = window.CaptureRenderedFrame()!;

        Assert.Equal(Colors.White, Pixel(frame, view.CellRect(1, 1).X + 3, view.CellRect(1, 1).Y + 3));
        Assert.Equal(Colors.Yellow, Pixel(frame, view.CellRect(2, 1).X + 3, view.CellRect(2, 1).Y + 3));
    }

    [AvaloniaFact]
    public void Click_selects_shift_arrows_extend_and_typing_asks_for_an_edit()
    {
        var (window, view, _) = Show(_ => { });
        string? typed = null;
        view.EditRequested += (_, request) => typed = request.Text;

        var c3 = view.CellRect(3, 3).Center;
        window.MouseDown(c3, MouseButton.Left);
        window.MouseUp(c3, MouseButton.Left);
        Assert.Equal(new CellRef(3, 3), view.Active);

        window.KeyPress(Key.Down, RawInputModifiers.Shift, PhysicalKey.ArrowDown, null);
        window.KeyPress(Key.Right, RawInputModifiers.Shift, PhysicalKey.ArrowRight, null);
        // Shift+arrows grow the block from C3 to C3:D4 while the active cell stays where the click
        // put it.
        Assert.Equal(new CellBlock(3, 3, 4, 4), view.Selection);
        Assert.Equal(new CellRef(3, 3), view.Active);

        window.KeyTextInput("7");
        // Typing on a selected cell does not write it; it raises EditRequested carrying the typed
        // text.
        Assert.Equal("7", typed);
    }

    [AvaloniaFact]
    public void Dragging_over_cells_and_pressing_headings_select_blocks_columns_and_rows()
    {
        var (window, view, _) = Show(_ => { });

        window.MouseDown(view.CellRect(1, 1).Center, MouseButton.Left);
        window.MouseMove(view.CellRect(2, 3).Center, RawInputModifiers.LeftMouseButton);
        window.MouseUp(view.CellRect(2, 3).Center, MouseButton.Left);
        Assert.Equal(new CellBlock(1, 1, 2, 3), view.Selection);

        var column = new Point(view.CellRect(1, 2).Center.X, 10);
        window.MouseDown(column, MouseButton.Left);
        window.MouseUp(column, MouseButton.Left);
        // A column-header click selects rows 1 to the sheet's last row in that column.
        Assert.Equal(new CellBlock(1, 2, XLHelper.MaxRowNumber, 2), view.Selection);

        var (row2, row4) = (new Point(10, view.CellRect(2, 1).Center.Y), new Point(10, view.CellRect(4, 1).Center.Y));
        window.MouseDown(row2, MouseButton.Left);
        window.MouseUp(row2, MouseButton.Left);
        // A Shift-click on row 4 extends from row 2 to rows 2 to 4 across every column, and the
        // active cell stays in row 2, column 1.
        window.MouseDown(row4, MouseButton.Left, RawInputModifiers.Shift);
        window.MouseUp(row4, MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(new CellBlock(2, 1, 4, XLHelper.MaxColumnNumber), view.Selection);
        Assert.Equal(new CellRef(2, 1), view.Active);
    }

    [AvaloniaFact]
    public void A_click_inside_a_merged_block_selects_the_block_from_its_top_left_cell()
    {
        var (window, view, _) = Show(sheet => sheet.Range("B2:C3").Merge());

        var c3 = view.CellRect(3, 3).Center;
        window.MouseDown(c3, MouseButton.Left);
        window.MouseUp(c3, MouseButton.Left);

        // A click on C3 inside the B2:C3 merge makes B2, the block's top-left cell, the active
        // cell.
        Assert.Equal(new CellRef(2, 2), view.Active);
        Assert.Equal(new CellBlock(2, 2, 3, 3), view.Selection);
    }

    [AvaloniaFact]
    public void Enter_steps_through_the_selection_and_wraps_to_the_next_column()
    {
        var (_, view, _) = Show(_ => { });
        view.SelectBlock(new CellBlock(2, 2, 3, 3));

        // Moving down from B2 reaches B3; the next step leaves the block's bottom, so it wraps to
        // the top of the next column, C2, and the selection stays unchanged.
        view.AdvanceWithinSelection(1, 0);
        Assert.Equal(new CellRef(3, 2), view.Active);
        view.AdvanceWithinSelection(1, 0);
        Assert.Equal(new CellRef(2, 3), view.Active);
        Assert.Equal(new CellBlock(2, 2, 3, 3), view.Selection);
    }

    [AvaloniaFact]
    public void Filter_buttons_of_an_autofilter_and_a_table_ask_for_the_filter_menu()
    {
        var (window, view, _) = Show(sheet =>
        {
            sheet.Cell("A1").InsertData(new[] { ("Name", "Qty"), ("Pens", "4") });
            sheet.Range("A1:B2").SetAutoFilter();
            sheet.Cell("D3").InsertData(new[] { ("Item", "Cost"), ("Ink", "2") });
            sheet.Range("D3:E4").CreateTable();
        });
        var requests = new List<SheetFilterRequest>();
        view.FilterRequested += (_, request) => requests.Add(request);

        // B1 heads the autofilter range and D3 heads the table, and each filter button is clicked
        // 6 px in from its cell's bottom-right corner.
        foreach (var (row, column) in new[] { (1, 2), (3, 4) })
        {
            var cell = view.CellRect(row, column);
            var button = new Point(cell.Right - 6, cell.Bottom - 6);
            window.MouseDown(button, MouseButton.Left);
            window.MouseUp(button, MouseButton.Left);
            Assert.True(requests[^1].ButtonRect.Contains(button));
            Assert.Equal((row, column), (requests[^1].Row, requests[^1].Column));
        }

        var plain = view.CellRect(2, 2);
        window.MouseDown(new Point(plain.Right - 6, plain.Bottom - 6), MouseButton.Left);
        // The same corner click on B2, which heads no filter, raises no request, so the count
        // stays at 2.
        Assert.Equal(2, requests.Count);
    }

    [AvaloniaFact]
    public void Dragging_a_column_border_sets_the_column_width()
    {
        var (window, view, sheet) = Show(_ => { });
        var events = new List<string>();
        view.StructureEditing += (_, _) => events.Add("editing");
        view.StructureEdited += (_, _) => events.Add("edited");

        var a = view.CellRect(1, 1);
        var border = new Point(a.Right, 10);
        Assert.Equal((SheetHeaderHit.ColumnBorder, 0, 1), view.HitTest(border));
        window.MouseDown(border, MouseButton.Left);
        window.MouseMove(new Point(a.Right + 70, 10), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(a.Right + 70, 10), MouseButton.Left);

        // Width in characters is (pixels - 5) / 7, which fits 64 px for 8.43 and 145 px for 20, so
        // 64 + 70 px gives 129 / 7, about 18.43.
        Assert.Equal((64 + 70 - 5) / 7.0, sheet.Column(1).Width, 2);
        Assert.Equal(a.Width + 70, view.CellRect(1, 1).Width);
        // A single drag raises StructureEditing once before the change and StructureEdited once
        // after it.
        Assert.Equal(["editing", "edited"], events);
    }

    /// <summary>
    /// This is a plain Fact, as ColorHex only needs a workbook for its theme and no UI thread.
    /// </summary>
    [Fact]
    public void Colour_hex_resolves_theme_tints_and_indexed_colours()
    {
        using var book = new XLWorkbook();
        Assert.Equal("#4F81BD", SheetView.ColorHex(XLColor.FromTheme(XLThemeColor.Accent1), book));
        Assert.Equal("#FFFFFF", SheetView.ColorHex(XLColor.FromTheme(XLThemeColor.Text1, 1), book));
        // A tint of 1 lightens all the way to white, and -0.5 halves each channel of the white
        // Background1, 255 to 0x80.
        Assert.Equal("#808080", SheetView.ColorHex(XLColor.FromTheme(XLThemeColor.Background1, -0.5), book));
        Assert.Equal("#FF0000", SheetView.ColorHex(XLColor.FromIndex(10), book));
        // NoColor has no hex value, so null comes back.
        Assert.Null(SheetView.ColorHex(XLColor.NoColor, book));
    }

    private static (Window Window, SheetView View, IXLWorksheet Sheet) Show(Action<IXLWorksheet> fill)
    {
        var sheet = new XLWorkbook().AddWorksheet("Data");
        fill(sheet);
        var view = new SheetView { Sheet = sheet };
        // The window has to be shown before the view is laid out and drawn, and the tests read
        // geometry and pixels from it.
        var window = new Window { Width = 640, Height = 400, Content = view };
        window.Show();
        return (window, view, sheet);
    }
}
