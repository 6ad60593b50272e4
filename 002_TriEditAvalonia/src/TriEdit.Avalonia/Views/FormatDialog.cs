/*
 * Base class for format dialogs built in code. Its constructor fixes the width and lets the height
 * follow the content. Its helpers build headings, labels, two-column forms, clamped number boxes
 * and the OK and Cancel row, which subclasses put together. OK goes through AcceptAndClose, which
 * sets Accepted before closing; Cancel closes with Accepted still false. Callers therefore read
 * Accepted after the window has shut.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TriEdit.Avalonia.Views;

/// <summary>The frame the format dialogs share: a fixed-width window of labelled rows over OK and Cancel.</summary>
internal abstract class FormatDialog : Window
{
    protected FormatDialog(string title, double width)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>True once OK closed the dialog.</summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// Accepted is set before Close, so it is already true when the caller sees the window shut.
    /// </summary>
    protected void AcceptAndClose()
    {
        Accepted = true;
        Close();
    }

    protected static Control Heading(string text) =>
        new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    protected static Control Label(string text) =>
        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };

    /// <summary>Rows of a caption beside its control.</summary>
    protected static Control Form(params (string Label, Control Control)[] rows)
    {
        // The caption column is 130 wide, the control column takes the rest, and each entry gets
        // its own Auto-height row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*"), RowSpacing = 6, Margin = new Thickness(8, 0, 0, 0) };
        for (var row = 0; row < rows.Length; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var caption = new TextBlock { Text = rows[row].Label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(caption, row);
            Grid.SetRow(rows[row].Control, row);
            Grid.SetColumn(rows[row].Control, 1);
            grid.Children.Add(caption);
            grid.Children.Add(rows[row].Control);
        }
        return grid;
    }

    /// <summary>
    /// The starting value is clamped before it is shown: a value of 150 with a maximum of 100
    /// starts at 100.
    /// </summary>
    protected static NumericUpDown Number(double value, double min, double max, double step, string format) => new()
    {
        Minimum = (decimal)min,
        Maximum = (decimal)max,
        Value = (decimal)Math.Clamp(value, min, max),
        Increment = (decimal)step,
        FormatString = format,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>The box's number, or the fallback when it is empty.</summary>
    protected static double Value(NumericUpDown box, double fallback = 0) => box.Value is { } value ? (double)value : fallback;

    /// <summary>OK and Cancel at the right, after any extra buttons.</summary>
    protected Control Buttons(params Control[] extra)
    {
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => AcceptAndClose();
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        // Extra buttons come first, so OK and Cancel stay at the right end of the row.
        foreach (var control in extra)
            row.Children.Add(control);
        row.Children.Add(ok);
        row.Children.Add(cancel);
        return row;
    }
}
