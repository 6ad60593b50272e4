/*
 * Builds a prompt form from a list of fields. Each field gets a caption, an input control and an
 * optional hint, and OK and Cancel sit at the bottom. Inputs go into _inputs in the same order as
 * the fields, so the code in the other part of this partial class can pair them by position. Focus
 * handling on open is posted to the dispatcher rather than run directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TriEdit.Avalonia.Views;

internal sealed partial class PromptWindow
{
    /// <summary>The form: the message, a caption and input for each field, its hint below it, then OK and Cancel.</summary>
    private PromptWindow(string title, string? message, IReadOnlyList<PromptField> fields, string okText)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new StackPanel { Margin = new Thickness(18), Spacing = 6 };
        if (!string.IsNullOrEmpty(message))
            form.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        // Filled in field order, so input i always belongs to fields[i].
        _inputs = [];
        foreach (var field in fields)
        {
            // A field with Options becomes a ComboBox, and any other field a TextBox. If Value is
            // not among the options, the first option is selected: options A and B with value C
            // select A. Empty options leave nothing selected.
            Control input = field.Options is { } options
                ? new ComboBox { ItemsSource = options, SelectedItem = options.Contains(field.Value) ? field.Value : options.FirstOrDefault(), HorizontalAlignment = HorizontalAlignment.Stretch }
                : new TextBox { Text = field.Value, AcceptsReturn = field.Multiline, TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = field.Multiline ? 90 : 0 };
            _inputs.Add(input);
            form.Children.Add(new TextBlock { Text = field.Label });
            form.Children.Add(input);
            // An empty hint adds nothing, so the field's input is followed directly by the next
            // caption.
            if (field.Hint.Length > 0)
                form.Children.Add(new TextBlock { Text = field.Hint, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        }

        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += Ok_Click;
        var cancel = new Button { Content = "Cancel", MinWidth = 84, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += Cancel_Click;
        form.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { ok, cancel },
        });
        Content = form;
        KeyDown += On_Key_Down;
        // After the window's own activation, which would clear the first box's selection.
        Opened += (sender, e) => Dispatcher.UIThread.Post(() => On_Opened(sender, e), DispatcherPriority.Background);
    }
}
