/*
 * A Sort dialog built in code. AddLevel stacks one Grid per sort level into _levels, each holding
 * a caption, a column combo box and an order combo box, in that order. On OK the dialog reads
 * those grids back by child position into Keys and closes with true. On Cancel it closes with
 * false and Keys stays empty. SortHeaders supplies both the captions shown and the column letters
 * returned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

/// <summary>The header row a custom sort works under: its row, its range, and each column's letter and caption.</summary>
internal sealed record SortHeaders(int Row, string Range, IReadOnlyList<(string Column, string Caption)> Columns)
{
    /// <summary>
    /// Both properties throw when Columns is empty.
    /// </summary>
    public string FirstColumnName => Columns[0].Column;
    public string LastColumnName => Columns[^1].Column;
}

/// <summary>Custom Sort: levels of a column and an order, the first level sorting first. Closes with true on OK.</summary>
internal sealed class CustomSortDialog : Window
{
    /// <summary>
    /// The order combo box's index 1 maps to descending, and any other index maps to ascending.
    /// </summary>
    private static readonly string[] Orders = ["A to Z", "Z to A"];
    private readonly SortHeaders _headers;
    private readonly StackPanel _levels = new() { Spacing = 8 };

    public CustomSortDialog(SortHeaders headers)
    {
        _headers = headers;
        Title = "Sort";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var add = new Button { Content = "Add Level" };
        add.Click += (_, _) => AddLevel();
        var delete = new Button { Content = "Delete Level" };
        delete.Click += (_, _) =>
        {
            // The first level is never removed, so the dialog always keeps at least one row.
            if (_levels.Children.Count > 1) _levels.Children.RemoveAt(_levels.Children.Count - 1);
        };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) =>
        {
            // Children[1] and Children[2] rely on AddLevel adding the caption, the column box and
            // the order box in that order. A column box's index maps straight into
            // _headers.Columns, because its items came from that same list in the same order.
            // Levels without a chosen column are skipped, and a repeated column keeps only its
            // first level: levels B ascending, C descending and B descending give (B, Ascending)
            // then (C, Descending).
            Keys = _levels.Children.OfType<Grid>()
                .Select(level => (Column: level.Children[1] as ComboBox, Order: level.Children[2] as ComboBox))
                .Where(level => level.Column!.SelectedIndex >= 0)
                .Select(level => (_headers.Columns[level.Column!.SelectedIndex].Column, level.Order!.SelectedIndex == 1 ? XLSortOrder.Descending : XLSortOrder.Ascending))
                .DistinctBy(key => key.Column)
                .ToList();
            Close(true);
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close(false);
        // The dialog opens with one level, captioned "Sort by".
        AddLevel();
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, delete } },
                _levels,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { ok, cancel } },
            },
        };
    }

    /// <summary>The chosen columns (by letter) and orders, first key first; set when OK closes the dialog.</summary>
    public IReadOnlyList<(string Column, XLSortOrder Order)> Keys { get; private set; } = [];

    private void AddLevel()
    {
        // Only the first level reads "Sort by", because the count is taken before this grid is
        // added.
        var caption = new TextBlock { Text = _levels.Children.Count == 0 ? "Sort by" : "Then by", VerticalAlignment = VerticalAlignment.Center };
        var column = new ComboBox { ItemsSource = _headers.Columns.Select(item => item.Caption).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        var order = new ComboBox { ItemsSource = Orders, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(column, 1);
        Grid.SetColumn(order, 2);
        _levels.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("70,*,120"), ColumnSpacing = 8, Children = { caption, column, order } });
    }
}
