/*
 * Builds the shape dialog from a ShapeModel. Each editable property gets its own control seeded
 * from the shape. The controls are laid out as labelled form rows above a preview ShapeView, with
 * Width and Height added only when showSize is set. Every control's change event calls Refresh,
 * and one Refresh at the end of the constructor makes the preview show the shape before any edit.
 * _initial and _showSize keep the constructor's arguments for the other part of this partial
 * class.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Controls;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

internal sealed partial class ShapeDialog
{
    /// <summary>The kind, the text and its font, the colours, the size when asked for, and the preview.</summary>
    private ShapeDialog(ShapeModel shape, IReadOnlyList<string> families, bool showSize) : base("Shape", 580)
    {
        _initial = shape;
        _showSize = showSize;
        // FindIndex gives -1 when the shape's kind is not in Kinds, and Math.Max turns that into
        // 0, selecting the first kind.
        _kind = new ComboBox { ItemsSource = Kinds.Select(item => item.Name).ToArray(), SelectedIndex = Math.Max(0, Array.FindIndex(Kinds, item => item.Kind == shape.Kind)) };
        _text = new TextBox { Text = shape.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
        // A shape with no family falls back to "Calibri". The match is case-insensitive, and a
        // family missing from the list leaves no font selected.
        var family = shape.FontFamily ?? "Calibri";
        _font = new ComboBox { ItemsSource = families, SelectedItem = families.FirstOrDefault(name => string.Equals(name, family, StringComparison.OrdinalIgnoreCase)), MaxDropDownHeight = 320, MinWidth = 180 };
        // Invariant culture always writes a point, so 10.5 becomes "10.5" whatever the user's
        // locale. A null size shows the AutoSize entry.
        var size = shape.FontSize?.ToString(CultureInfo.InvariantCulture) ?? AutoSize;
        // A size not already in Sizes is appended so it can still be selected, for example 13 when
        // the list lacks it.
        _fontSize = new ComboBox { ItemsSource = Sizes.Contains(size) ? Sizes : [.. Sizes, size], SelectedItem = size, MinWidth = 80 };
        _bold = StyleButton("B", "Bold", FontWeight.Bold, FontStyle.Normal, false);
        _italic = StyleButton("I", "Italic", FontWeight.Normal, FontStyle.Italic, false);
        _underline = StyleButton("U", "Underline", FontWeight.Normal, FontStyle.Normal, true);
        _bold.IsChecked = shape.Bold;
        _italic.IsChecked = shape.Italic;
        _underline.IsChecked = shape.Underline;
        _textColor = new ColorPickerButton(shape.TextColor);
        _fill = new ColorPickerButton(shape.Fill);
        _outline = new ColorPickerButton(shape.Stroke);
        // Both size controls are built even when showSize is false, so the ValueChanged handlers
        // below always have a control to attach to.
        _width = Number(shape.Width, 4, 2000, 1, "0.# pt");
        _height = Number(shape.Height, 1, 2000, 1, "0.# pt");
        _preview = new ShapeView { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var font = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _font, _fontSize, _bold, _italic, _underline } };
        var rows = new List<(string, Control)> { ("Shape:", _kind), ("Text:", _text), ("Font:", font), ("Text colour:", _textColor), ("Fill:", _fill), ("Outline:", _outline) };
        // Width and Height come last, after the colour rows.
        if (showSize)
            rows.AddRange([("Width:", _width), ("Height:", _height)]);
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 4,
            Children =
            {
                Form([.. rows]),
                Heading("Preview"),
                new Border { Height = 170, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = _preview },
                Buttons(),
            },
        };

        foreach (var box in new[] { _kind, _font, _fontSize })
            box.SelectionChanged += (_, _) => Refresh();
        foreach (var toggle in new[] { _bold, _italic, _underline })
            toggle.IsCheckedChanged += (_, _) => Refresh();
        foreach (var picker in new[] { _textColor, _fill, _outline })
            picker.ColorChanged += (_, _) => Refresh();
        _text.TextChanged += (_, _) => Refresh();
        _width.ValueChanged += (_, _) => Refresh();
        _height.ValueChanged += (_, _) => Refresh();
        // Runs once up front so the preview matches the shape before the user changes anything.
        Refresh();
    }
}
