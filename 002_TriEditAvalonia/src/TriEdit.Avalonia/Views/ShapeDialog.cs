/*
 * Lets the user set a shape's kind, text, text style, size and colors, and turns those controls
 * back into a ShapeModel. Current lays the control values over the shape the dialog was opened
 * with, keeping the original values where a control is blank, the size is hidden, or a color
 * normalizes to null. Refresh uses Current to size the preview within a 200 by 150 box and to
 * style the text box like the shape's text. ShowAsync returns Current only when the dialog was
 * accepted, and the test members drive the same controls without showing it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Avalonia.Controls;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Inserts or edits a shape: its kind, text, size and colors, with a live preview of the shape at that size.
/// </summary>
internal sealed partial class ShapeDialog : FormatDialog
{
    private const string AutoSize = "Auto";
    /// <summary>
    /// The shape the dialog was opened with; Current copies it and overrides only what the controls
    /// set.
    /// </summary>
    private readonly global::TriEdit.Core.Documents.ShapeModel _initial;
    /// <summary>
    /// When false, Current keeps the original width and height whatever the size boxes hold.
    /// </summary>
    private readonly bool _showSize;
    private readonly global::Avalonia.Controls.TextBox _text;
    private readonly global::Avalonia.Controls.ComboBox _font;
    private readonly global::Avalonia.Controls.ComboBox _fontSize;
    private readonly global::Avalonia.Controls.Primitives.ToggleButton _bold;
    private readonly global::Avalonia.Controls.Primitives.ToggleButton _italic;
    private readonly global::Avalonia.Controls.Primitives.ToggleButton _underline;
    private readonly global::TriEdit.Avalonia.Controls.ColorPickerButton _textColor;
    private readonly global::Avalonia.Controls.ComboBox _kind;
    private readonly global::Avalonia.Controls.NumericUpDown _width;
    private readonly global::Avalonia.Controls.NumericUpDown _height;
    private readonly global::TriEdit.Avalonia.Controls.ColorPickerButton _fill;
    private readonly global::TriEdit.Avalonia.Controls.ColorPickerButton _outline;
    private readonly global::TriEdit.Avalonia.Controls.ShapeView _preview;
    /// <summary>
    /// Gives the combo's item order; Current maps the selected index back to a kind through this
    /// array.
    /// </summary>
    private static readonly (ShapeKind Kind, string Name)[] Kinds =
    [
        (ShapeKind.Rectangle, "Rectangle"),
        (ShapeKind.RoundedRectangle, "Rounded rectangle"),
        (ShapeKind.Ellipse, "Oval"),
        (ShapeKind.Triangle, "Triangle"),
        (ShapeKind.Arrow, "Arrow"),
        (ShapeKind.Star, "Star"),
        (ShapeKind.Line, "Line"),
    ];

    // Common font sizes in points; Auto leaves the size to the shape.
    private static readonly string[] Sizes =
        ["Auto", "8", "9", "10", "10.5", "11", "12", "14", "16", "18", "20", "22", "24", "26", "28", "32", "36", "48", "60", "72"];

    /// <summary>
    /// Builds one style toggle whose letter is drawn in the weight, slant and underline that the
    /// toggle switches on.
    /// </summary>
    private static ToggleButton StyleButton(string letter, string tip, FontWeight weight, FontStyle style, bool underline)
    {
        TextBlock text = new()
        {
            Text = letter,
            FontWeight = weight,
            FontStyle = style,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (underline)
        {
            text.TextDecorations = TextDecorations.Underline;
        }

        ToggleButton button = new()
        {
            Content = text,
            Width = 34,
            Height = 32,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>For tests: the shape built from the current controls, without showing the dialog.</summary>
    internal ShapeModel Current()
    {
        // An index of -1, meaning no selection, falls back to the first entry, Rectangle.
        ShapeKind kind = Kinds[Math.Max(0, _kind.SelectedIndex)].Kind;

        // Invariant culture reads "10.5" the same in every locale; Auto or unparsable text gives
        // null.
        double? textSize = _fontSize.SelectedItem is string size && size != AutoSize && double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value : null;
        string? family = _font.SelectedItem as string;
        return _initial with
        {
            Text = _text.Text ?? string.Empty,
            Kind = kind,
            Width = _showSize ? Math.Clamp(Value(_width, _initial.Width), 4, 2000) : _initial.Width,
            Height = _showSize
                ? kind == ShapeKind.Line && _initial.Kind == ShapeKind.Line
                    ? _initial.Height
                    : Math.Clamp(Value(_height, _initial.Height), 1, 2000)
                : _initial.Height,
            Fill = DocumentUnits.NormalizeColor(_fill.Color) ?? _initial.Fill,
            Stroke = DocumentUnits.NormalizeColor(_outline.Color) ?? _initial.Stroke,
            TextColor = DocumentUnits.NormalizeColor(_textColor.Color) ?? _initial.TextColor,
            FontFamily = string.IsNullOrWhiteSpace(family) || (family == "Calibri" && _initial.FontFamily is null)
                ? _initial.FontFamily : family,
            FontSize = textSize,
            Bold = _bold.IsChecked == true,
            Italic = _italic.IsChecked == true,
            Underline = _underline.IsChecked == true,
        };
    }

    private void Refresh()
    {
        ShapeModel shape = Current();
        double width = DocumentUnits.PointsToPixels(shape.Width);
        // Lines get at least 2 points of height so they stay visible in the preview.
        double height = DocumentUnits.PointsToPixels(Math.Max(shape.Height, shape.Kind == ShapeKind.Line ? 2 : 1));
        // The preview shrinks to fit 200 by 150 but is never enlarged: a 400 by 100 pixel shape
        // gives min(1, 0.5, 1.5) = 0.5 and a 200 by 50 preview; Max(1, …) guards against dividing
        // by zero.
        double scale = Math.Min(1, Math.Min(200 / Math.Max(1, width), 150 / Math.Max(1, height)));
        _preview.Width = Math.Max(8, width * scale);
        _preview.Height = Math.Max(2, height * scale);
        _preview.Shape = shape;
        _text.FontFamily = new FontFamily(shape.FontFamily ?? "Calibri");
        _text.FontWeight = shape.Bold ? FontWeight.Bold : FontWeight.Normal;
        _text.FontStyle = shape.Italic ? FontStyle.Italic : FontStyle.Normal;
        // A shape without a font size is shown as 11 points, and the text box size stays between
        // 11 and 22 pixels.
        _text.FontSize = Math.Clamp(DocumentUnits.PointsToPixels(shape.FontSize ?? 11), 11, 22);
    }

    /// <summary>
    /// Shows the dialog over the owner window. Returns null when cancelled.
    /// </summary>
    public static async Task<ShapeModel?> ShowAsync(Window owner, ShapeModel shape, IReadOnlyList<string> families, bool showSize = true)
    {
        ShapeDialog dialog = new(shape, families, showSize) { RequestedThemeVariant = owner.ActualThemeVariant };
        await dialog.ShowDialog(owner);
        // Accepted comes from FormatDialog; the controls are still read after the dialog closes.
        return dialog.Accepted ? dialog.Current() : null;
    }

    internal static ShapeDialog ForTests(ShapeModel shape, IReadOnlyList<string> families, bool showSize = true) =>
        new(shape, families, showSize);

    internal void SetForTests(string? text = null, string? font = null, string? size = null, bool? bold = null, bool? italic = null,
        bool? underline = null, string? textColor = null, string? fill = null, string? outline = null, ShapeKind? kind = null,
        double? width = null, double? height = null)
    {
        if (text is not null) _text.Text = text;
        // The family is matched ignoring case; First throws when none matches.
        if (font is not null) _font.SelectedItem = ((IEnumerable<string>)_font.ItemsSource!).First(name => string.Equals(name, font, StringComparison.OrdinalIgnoreCase));
        if (size is not null) _fontSize.SelectedItem = size;
        if (bold.HasValue) _bold.IsChecked = bold;
        if (italic.HasValue) _italic.IsChecked = italic;
        if (underline.HasValue) _underline.IsChecked = underline;
        if (textColor is not null) _textColor.Choose(textColor);
        if (fill is not null) _fill.Choose(fill);
        if (outline is not null) _outline.Choose(outline);
        // A kind missing from Kinds gives -1, which Current reads as Rectangle.
        if (kind.HasValue) _kind.SelectedIndex = Array.FindIndex(Kinds, item => item.Kind == kind);
        // NumericUpDown holds decimal values, hence the cast.
        if (width.HasValue) _width.Value = (decimal)width.Value;
        if (height.HasValue) _height.Value = (decimal)height.Value;
    }

    /// <summary>For tests: the fill color picker, to confirm it targets the shape color rather than the document theme.</summary>
    internal ColorPickerButton FillPicker => _fill;

    /// <summary>For tests: the live preview, to confirm it reflects the current controls.</summary>
    internal ShapeView Preview => _preview;
}
