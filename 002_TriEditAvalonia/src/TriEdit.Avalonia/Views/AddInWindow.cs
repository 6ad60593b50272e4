/*
 * Base for the fixed-size modal dialogs that make a picture to insert. The constructor sets up the
 * window and creates the shared error text and Insert button. A subclass then builds its fields
 * and passes them to SetBody, which puts them above a bottom row holding the error and the
 * buttons. Insert runs the subclass's Accept, and Cancel or Escape closes the window. Each SetBody
 * call adds another Click handler to InsertButton, so call it once per window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// A dialog for a picture a piece carries: the fields on top, and the buttons at the bottom —
/// Insert and Cancel.
/// </summary>
internal abstract class AddInWindow : Window
{
    /// <summary>
    /// Sits at the left of the bottom row; subclasses write their validation message here.
    /// </summary>
    protected readonly TextBlock Error;
    protected readonly Button InsertButton;
    /// <summary>
    /// Runs on every Insert click; the subclass decides whether to close.
    /// </summary>
    protected abstract void Accept();

    protected AddInWindow(string title, double width, double height)
    {
        Title = title;
        Width = width;
        Height = height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // IsDefault lets Enter press Insert; subclasses toggle IsEnabled to block it.
        InsertButton = new Button { IsDefault = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        KeyDown += CloseOnEscape;
    }

    protected void SetBody(Control body, string insertLabel = "Insert")
    {
        InsertButton.Content = insertLabel;
        InsertButton.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { InsertButton, cancel },
        };
        // The buttons take the Auto column, so a long error wraps in the star column instead of
        // pushing them aside.
        Grid.SetColumn(buttons, 1);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(18, 6, 18, 16),
            ColumnSpacing = 12,
            Children = { Error, buttons },
        };
        // The row is added before the body because DockPanel gives its last child the remaining
        // space.
        DockPanel.SetDock(row, Dock.Bottom);
        Content = new DockPanel
        {
            Children =
            {
                row,
                new Border { Padding = new Thickness(18, 16, 18, 4), Child = body },
            },
        };
    }

    protected static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    /// <summary>A picture on the white it prints on.</summary>
    protected static Border Paper(Control child) => new()
    {
        Background = Brushes.White, CornerRadius = new CornerRadius(6), Padding = new Thickness(10),
        BorderBrush = new SolidColorBrush(Color.Parse("#808080"), .35), BorderThickness = new Thickness(1),
        Child = child,
    };

    // Escape closes the dialog.
    private void CloseOnEscape(object? sender, KeyEventArgs e)
    {
        // Other keys pass through untouched.
        if (e.Key == Key.Escape)
            Close();
    }
}
