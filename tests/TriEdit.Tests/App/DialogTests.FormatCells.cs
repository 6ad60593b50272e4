/*
 * Checks that the Format Cells dialog, opened on the Number page for an italic cell, hands back a
 * change object. Applying that change to the cell's style sets the chosen currency format, bold
 * and fill. Settings nobody edited stay null in that change.
 */
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using TriEdit.Avalonia.Views;

namespace TriEdit.Tests.App;

public partial class DialogTests
{
    [AvaloniaFact]
    public void Format_cells_change_applies_to_the_cell()
    {
        using var book = new XLWorkbook();
        var cell = book.AddWorksheet().Cell(2, 3);
        cell.Value = 1234.5;
        cell.Style.Font.Italic = true;

        var dialog = FormatCellsWindow.Create(FormatCellsWindow.Page.Number, cell, merged: false, ["Calibri", "Arial"]);
        dialog.CategoryList.SelectedItem = "Currency";
        dialog.DecimalsBox.Value = 2;
        // By the assertions below, index 2 sets bold and clears the italic the cell started with.
        dialog.FontStyleBox.SelectedIndex = 2;
        dialog.FillColor = "#FFC000";
        dialog.Accept();

        var change = dialog.Result!;
        // The dialog only records the edits in Result after Accept; nothing reaches the cell until
        // Apply is called on its style.
        change.Apply(cell.Style);
        // Currency with two decimals yields a quoted dollar sign, a thousands separator and two
        // zero places.
        Assert.Equal("\"$\"#,##0.00", cell.Style.NumberFormat.Format);
        Assert.True(cell.Style.Font.Bold);
        Assert.False(cell.Style.Font.Italic);
        Assert.Equal(XLColor.FromHtml("#FFC000"), cell.Style.Fill.BackgroundColor);
        Assert.Null(change.Merge);
        Assert.Null(change.Rotation);
    }
}
