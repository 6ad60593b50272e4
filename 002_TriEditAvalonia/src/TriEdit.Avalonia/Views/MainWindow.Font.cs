/*
 * Builds a grouped gallery of cell-style tiles in a flyout and applies the chosen style to the
 * active sheet. Clicking a tile hides the flyout and passes only the style name to ApplyCellStyle,
 * which looks the style up again in CellStyles. "Normal" clears every format in the block from
 * ClampToUsedOrSelf through ChangeCells, and every other style is written through Style. Only that
 * second path then sets the status text and refreshes the sheet font pickers.
 */
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    void ShowCellStylesGallery(Control anchor)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 412);
        var inner = new StackPanel { Spacing = 6 };
        // GroupBy keeps groups in the order their first member appears in CellStyles, so the
        // headings follow the list's order.
        foreach (var group in CellStyles.GroupBy(style => style.Group))
        {
            inner.Children.Add(CreateMenuTitle(group.Key));
            // The 400 width sets where tiles wrap, so each row fits inside the 412-wide panel.
            var tiles = new WrapPanel { Width = 400 };
            foreach (var style in group)
                tiles.Children.Add(CellStyleTile(style, () =>
                {
                    flyout.Hide();
                    ApplyCellStyle(style.Name);
                }));

            inner.Children.Add(tiles);
        }

        // Vertical scrolling only, capped at 480 high, so a long gallery scrolls instead of
        // growing while tiles keep wrapping rather than widening.
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 480,
            Content = inner,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        
        ShowMenuFlyout(anchor, panel, flyout);
    }
    
    internal void ApplyCellStyle(string name)
    {
        // With no active sheet, or a name not found in CellStyles, the call does nothing and
        // reports nothing.
        if (_activeSheet is null)
            return;

        var cellStyle = CellStyles.FirstOrDefault(style => style.Name == name);
        if (cellStyle is null)
            return;

        // Normal removes formats instead of setting them, and ChangeCells reports its own status,
        // so the early return skips the status and picker refresh below.
        if (cellStyle.Name == "Normal")
        {
            var block = ClampToUsedOrSelf(SheetGrid.Selection);
            ChangeCells("Normal", block, sheet =>
                    SheetRange(sheet, block).Clear(ClosedXML.Excel.XLClearOptions.AllFormats),
                "Cell style Normal applied.");
            return;
        }

        Style("Cell Style", style =>
        {
            // A number-format style sets only the format and returns, leaving fill, font and
            // borders unchanged; for example Percent sets "0%" and nothing else.
            if (cellStyle.NumberFormat is not null)
            {
                style.NumberFormat.Format = cellStyle.NumberFormat;
                return;
            }

            if (cellStyle.Fill is null)
                style.Fill.PatternType = ClosedXML.Excel.XLFillPatternValues.None;
            else
                style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(cellStyle.Fill);

            // Without a text colour the font falls back to theme Text1, and a missing size falls
            // back to 11.
            style.Font.FontColor = cellStyle.Text is null
                ? ClosedXML.Excel.XLColor.FromTheme(ClosedXML.Excel.XLThemeColor.Text1)
                : ClosedXML.Excel.XLColor.FromHtml(cellStyle.Text);
            style.Font.Bold = cellStyle.Bold;
            style.Font.Italic = cellStyle.Italic;
            style.Font.FontSize = cellStyle.Size ?? 11;

            // Border edges use black when the style gives no border colour.
            var color = cellStyle.BorderColor is null
                ? ClosedXML.Excel.XLColor.Black
                : ClosedXML.Excel.XLColor.FromHtml(cellStyle.BorderColor);
            if (cellStyle.Box is { } box)
            {
                style.Border.LeftBorder = style.Border.RightBorder =
                    style.Border.BottomBorder = style.Border.TopBorder = box;
                style.Border.LeftBorderColor = style.Border.RightBorderColor =
                    style.Border.BottomBorderColor = style.Border.TopBorderColor = color;
            }

            // Top and bottom are applied after the box, so they override its edges; for example
            // Total gets a thin top and a double bottom, both in #4472C4.
            if (cellStyle.Top is { } top)
            {
                style.Border.TopBorder = top;
                style.Border.TopBorderColor = color;
            }

            if (cellStyle.Bottom is { } bottom)
            {
                style.Border.BottomBorder = bottom;
                style.Border.BottomBorderColor = color;
            }
        });
        Status($"Cell style {cellStyle.Name} applied.");
        UpdateSheetFontPickers();
    }
}
