using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Enter in the formula bar commits the edit and moves down; Escape cancels it.</summary>
    private void FormulaTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!_sheetEditing || e.Key is not (Key.Enter or Key.Escape)) return;
        if (e.Key == Key.Enter) CommitCellEdit(1, 0);
        else CancelCellEdit();
        SheetGrid.Focus();
        e.Handled = true;
    }

    private static bool RangesOverlap(IXLRangeAddress address, CellBlock block) =>
        address.FirstAddress.RowNumber <= block.LastRow && address.LastAddress.RowNumber >= block.FirstRow
        && address.FirstAddress.ColumnNumber <= block.LastColumn && address.LastAddress.ColumnNumber >= block.FirstColumn;

    /// <summary>Draws borders on the selected cells in one undoable step.</summary>
    private void SetBorders(string label, Action<IXLRange> change)
    {
        if (_activeSheet is null) return;
        CommitCellEdit();
        var block = ClampToUsedOrSelf(SheetGrid.Selection);
        ChangeCells(label, block, sheet => change(SheetRange(sheet, block)), label + " applied.");
    }

    /// <summary>The value at the given fraction of the way through the sorted numbers, as a rule's suggested threshold.</summary>
    private static string SuggestedThreshold(List<double> numbers, double fraction)
    {
        if (numbers.Count == 0) return string.Empty;
        var sorted = numbers.Order().ToList();
        return sorted[(int)Math.Round((sorted.Count - 1) * fraction)].ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>A gallery tile showing a cell style's name in its own fill, font and border.</summary>
    private static Button CellStyleTile(SheetCellStyle style, Action action)
    {
        var tile = new Button
        {
            Width = 96,
            Height = 30,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(4, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = style.Fill is null ? Brushes.White : new SolidColorBrush(Color.Parse(style.Fill)),
            BorderBrush = new SolidColorBrush(Color.Parse(style.BorderColor ?? "#BFBFBF")),
            BorderThickness = new Thickness(style.Box is null ? 1 : 2),
            Content = new TextBlock
            {
                Text = style.Name,
                Foreground = new SolidColorBrush(Color.Parse(style.Text ?? "#000000")),
                FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        ToolTip.SetTip(tile, style.Name);
        tile.Click += (_, _) => action();
        return tile;
    }
}
