/*
 * Shows a modal font dialog whose controls start from a given CharacterFormat and whose sample
 * text is redrawn whenever any control changes. When the dialog is accepted, ShowAsync reads the
 * controls and returns three things: a function that overwrites only the properties the user
 * changed from the initial values, a plain font description, and whether Set As Default was used.
 * The strike, script and caps checkbox pairs are kept mutually exclusive. Cancelling returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>Modal Font dialog.</summary>
internal sealed class FontDialog : FormatDialog
{
    /// <summary>
    /// The starting format. It is the baseline for every change test in BuildChange and the
    /// fallback family for the preview and ChosenFont.
    /// </summary>
    private readonly CharacterFormat _initial;
    /// <summary>
    /// A starting colour that is not in the palette. It is shown as an extra entry after the
    /// palette and is what ChosenColor returns when that entry is selected.
    /// </summary>
    private string? _customColor;

    /// <summary>
    /// The index encodes the style: add 2 for bold and 1 for italic, so Bold Italic is 3. The
    /// constructor, UpdatePreview, BuildChange and ChosenFont all rely on this order.
    /// </summary>
    private static readonly string[] StyleNames = { "Regular", "Italic", "Bold", "Bold Italic" };

    /// <summary>
    /// The labels are listed in this order, so the combo's SelectedIndex maps straight back to a
    /// style. Index 0 (null) means no underline.
    /// </summary>
    private static readonly (string Label, UnderlineStyle? Style)[] Underlines =
    {
        ("(none)", null),
        ("Single", UnderlineStyle.Single),
        ("Double", UnderlineStyle.Double),
        ("Thick", UnderlineStyle.Thick),
        ("Dotted", UnderlineStyle.Dotted),
        ("Dashed", UnderlineStyle.Dashed),
    };

    /// <summary>
    /// Index 0 has a null hex, meaning automatic colour. A custom colour, when present, sits at
    /// index Colors.Length.
    /// </summary>
    private static readonly (string Label, string? Hex)[] Colors =
    {
        ("Automatic", null), ("Black", "#000000"), ("Dark Grey", "#595959"), ("Dark Red", "#C00000"),
        ("Red", "#FF0000"), ("Orange", "#ED7D31"), ("Gold", "#BF9000"), ("Green", "#538135"),
        ("Teal", "#1F8FA8"), ("Blue", "#2F5496"), ("Light Blue", "#0070C0"), ("Purple", "#7030A0"),
    };

    private readonly ComboBox _family;
    private readonly ComboBox _style;
    private readonly NumericUpDown _size;
    private readonly ComboBox _color;
    private readonly ComboBox _underline;
    private readonly CheckBox _strike;
    private readonly CheckBox _doubleStrike;
    private readonly CheckBox _superscript;
    private readonly CheckBox _subscript;
    private readonly CheckBox _smallCaps;
    private readonly CheckBox _allCaps;
    private readonly CheckBox _outline;
    private readonly CheckBox _shadow;
    private readonly TextBlock _preview;
    /// <summary>
    /// Set only by the Set As Default button, just before the dialog is accepted.
    /// </summary>
    private bool _setAsDefault;

    private FontDialog(CharacterFormat initial, IReadOnlyList<string> families)
        : base("Font", 520)
    {
        _initial = initial;
        // Selects the matching list entry case-insensitively. If nothing matches, the raw initial
        // family is used, which may be null or missing from the list.
        _family = new ComboBox { ItemsSource = families, SelectedItem = families.FirstOrDefault(name => string.Equals(name, initial.FontFamily, StringComparison.OrdinalIgnoreCase)) ?? initial.FontFamily, HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 320 };
        // Example: Bold true and Italic null give 2 + 0 = 2, which is "Bold".
        _style = new ComboBox { ItemsSource = StyleNames, SelectedIndex = (initial.Bold == true ? 2 : 0) + (initial.Italic == true ? 1 : 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        _size = Number(initial.FontSize ?? DocumentUnits.DefaultFontSize, 1, 1638, 0.5, "0.#");
        // A null initial colour matches Automatic at index 0, because string.Equals(null, null) is
        // true.
        var colorIndex = Array.FindIndex(Colors, color => string.Equals(color.Hex, initial.Color, StringComparison.OrdinalIgnoreCase));
        // Only a non-null colour that is not in the palette becomes custom.
        if (colorIndex < 0 && initial.Color != null) _customColor = initial.Color;
        // Example: "#123456" adds a thirteenth entry "Custom (#123456)" and selects index 12.
        _color = new ComboBox { ItemsSource = Colors.Select(color => color.Label).Concat(_customColor != null ? new[] { $"Custom ({_customColor})" } : Array.Empty<string>()).ToArray(), SelectedIndex = colorIndex >= 0 ? colorIndex : (_customColor != null ? Colors.Length : 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        // If no entry matches the style, FindIndex returns -1. Math.Max on the next statement then
        // falls back to "(none)".
        var underlineIndex = initial.Underline == true
            ? Array.FindIndex(Underlines, entry => entry.Style == initial.UnderlineStyle.GetValueOrDefault())
            : 0;
        _underline = new ComboBox { ItemsSource = Underlines.Select(entry => entry.Label).ToArray(), SelectedIndex = Math.Max(0, underlineIndex), HorizontalAlignment = HorizontalAlignment.Stretch };

        _strike = new CheckBox { Content = "Strikethrough", IsChecked = initial.Strikethrough == true };
        _doubleStrike = new CheckBox { Content = "Double strikethrough", IsChecked = initial.DoubleStrikethrough == true };
        _superscript = new CheckBox { Content = "Superscript", IsChecked = initial.Baseline == BaselinePosition.Superscript };
        _subscript = new CheckBox { Content = "Subscript", IsChecked = initial.Baseline == BaselinePosition.Subscript };
        _smallCaps = new CheckBox { Content = "Small caps", IsChecked = initial.SmallCaps == true };
        _allCaps = new CheckBox { Content = "All caps", IsChecked = initial.AllCaps == true };
        _outline = new CheckBox { Content = "Outline", IsChecked = initial.Outline == true };
        _shadow = new CheckBox { Content = "Shadow", IsChecked = initial.Shadow == true };
        // Each pair is wired after its initial IsChecked values are set, so construction does not
        // trigger the clearing.
        Exclusive(_strike, _doubleStrike);
        Exclusive(_superscript, _subscript);
        Exclusive(_smallCaps, _allCaps);

        _preview = new TextBlock { Text = "AaBbYyZz  The quick brown fox", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1.3*,90"), ColumnSpacing = 10, RowDefinitions = new RowDefinitions("Auto,Auto") };
        Place(Label("Font:"), 0, 0, top); Place(Label("Font style:"), 0, 1, top); Place(Label("Size:"), 0, 2, top);
        Place(_family, 1, 0, top); Place(_style, 1, 1, top); Place(_size, 1, 2, top);
        var middle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10, RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        Place(Label("Font colour:"), 0, 0, middle); Place(Label("Underline style:"), 0, 1, middle);
        Place(_color, 1, 0, middle); Place(_underline, 1, 1, middle);
        var effects = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        // This order fills two columns row by row (row = index / 2, column = index % 2).
        // Strikethrough and Superscript share row 0, Double strikethrough and Subscript share row
        // 1, and so on.
        var boxes = new[] { _strike, _superscript, _doubleStrike, _subscript, _smallCaps, _outline, _allCaps, _shadow };
        for (var index = 0; index < boxes.Length; index++)
        {
            Grid.SetRow(boxes[index], index / 2);
            Grid.SetColumn(boxes[index], index % 2);
            effects.Children.Add(boxes[index]);
        }

        var previewBox = new Border { Height = 70, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#B9C3C7")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = _preview, Margin = new Thickness(0, 6, 0, 0) };
        var setDefault = new Button { Content = "Set As Default" };
        // The flag is set before accepting so ShowAsync can read it after the dialog closes.
        setDefault.Click += (_, _) => { _setAsDefault = true; Accept(); };

        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 4,
            Children =
            {
                top,
                middle,
                Heading("Effects"), effects,
                Heading("Preview"), previewBox,
                Buttons(setDefault),
            },
        };

        // Handlers are attached only after every control exists, because UpdatePreview reads all
        // of them. The explicit call after the wiring shows the initial values.
        foreach (var control in new[] { _family, _style, _color, _underline })
            control.SelectionChanged += (_, _) => UpdatePreview();
        _size.ValueChanged += (_, _) => UpdatePreview();
        foreach (var box in boxes)
            box.IsCheckedChanged += (_, _) => UpdatePreview();
        UpdatePreview();
    }

    private void Accept() => AcceptAndClose();

    /// <summary>
    /// Checking one box clears the other. Clearing raises the other box's event, but its handler
    /// acts only when that box is checked, so the two handlers do not loop.
    /// </summary>
    private static void Exclusive(CheckBox first, CheckBox second)
    {
        first.IsCheckedChanged += (_, _) => { if (first.IsChecked == true) second.IsChecked = false; };
        second.IsCheckedChanged += (_, _) => { if (second.IsChecked == true) first.IsChecked = false; };
    }

    /// <summary>
    /// A palette index returns its hex, which is null for Automatic. The custom entry, or no
    /// selection (-1), returns _customColor.
    /// </summary>
    private string? ChosenColor => _color.SelectedIndex >= 0 && _color.SelectedIndex < Colors.Length ? Colors[_color.SelectedIndex].Hex : _customColor;

    private void UpdatePreview()
    {
        // Falls back from the selected item to the initial family, then to "Calibri".
        var family = (_family.SelectedItem as string) ?? _initial.FontFamily ?? "Calibri";
        _preview.FontFamily = new global::Avalonia.Media.FontFamily(family);
        // The size is clamped to 8–44 pixels so very large or very small sizes still fit the
        // 70-high preview box.
        _preview.FontSize = Math.Clamp(DocumentUnits.PointsToPixels(Value(_size, 11)), 8, 44);
        _preview.FontWeight = _style.SelectedIndex >= 2 ? FontWeight.Bold : FontWeight.Normal;
        _preview.FontStyle = _style.SelectedIndex % 2 == 1 ? FontStyle.Italic : FontStyle.Normal;
        _preview.Foreground = RichTextResources.Brush(ChosenColor);
        var decorations = new TextDecorationCollection();
        // Every underline style previews as a single underline, and both strikethrough kinds
        // preview the same. Small caps previews as plain uppercase on the next statements.
        if (_underline.SelectedIndex > 0) decorations.AddRange(TextDecorations.Underline);
        if (_strike.IsChecked == true || _doubleStrike.IsChecked == true) decorations.AddRange(TextDecorations.Strikethrough);
        _preview.TextDecorations = decorations;
        const string sample = "AaBbYyZz  The quick brown fox";
        _preview.Text = _allCaps.IsChecked == true || _smallCaps.IsChecked == true ? sample.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : sample;
    }

    /// <summary>
    /// Captures every control value now and returns a closure that applies only the settings that
    /// differ from _initial. Any format passed to the closure keeps its own values for settings the
    /// user left alone.
    /// </summary>
    private Func<CharacterFormat, CharacterFormat> BuildChange()
    {
        var family = _family.SelectedItem as string;
        // A null selection never counts as a family change.
        var familyChanged = family != null && !string.Equals(family, _initial.FontFamily, StringComparison.OrdinalIgnoreCase);
        var size = Value(_size, _initial.FontSize ?? DocumentUnits.DefaultFontSize);
        // The 0.01 tolerance ignores tiny floating differences; for example, 11 against 11.004 is
        // not a change.
        var sizeChanged = Math.Abs(size - (_initial.FontSize ?? DocumentUnits.DefaultFontSize)) > 0.01;
        var initialStyle = (_initial.Bold == true ? 2 : 0) + (_initial.Italic == true ? 1 : 0);
        var styleChanged = _style.SelectedIndex != initialStyle;
        var bold = _style.SelectedIndex >= 2;
        var italic = _style.SelectedIndex % 2 == 1;
        var color = ChosenColor;
        var colorChanged = !string.Equals(color, _initial.Color, StringComparison.OrdinalIgnoreCase);
        var underline = Underlines[Math.Max(0, _underline.SelectedIndex)].Style;
        // Both sides are nullable styles, with null meaning no underline, so removing, adding or
        // switching a style all register as a change.
        var initialUnderline = _initial.Underline == true ? _initial.UnderlineStyle.GetValueOrDefault() : (UnderlineStyle?)null;
        var underlineChanged = underline != initialUnderline;
        // Each pair is tested as one unit because the closure writes both of its properties
        // together.
        var strikeChanged = Changed(_strike, _initial.Strikethrough == true) || Changed(_doubleStrike, _initial.DoubleStrikethrough == true);
        var scriptChanged = Changed(_superscript, _initial.Baseline == BaselinePosition.Superscript) || Changed(_subscript, _initial.Baseline == BaselinePosition.Subscript);
        var capsChanged = Changed(_smallCaps, _initial.SmallCaps == true) || Changed(_allCaps, _initial.AllCaps == true);
        var outlineChanged = Changed(_outline, _initial.Outline == true);
        var shadowChanged = Changed(_shadow, _initial.Shadow == true);
        // Tri yields null rather than false for an unchecked box, so applying the change clears
        // the property instead of storing false.
        var strike = Tri(_strike);
        var doubleStrike = Tri(_doubleStrike);
        // Superscript wins when checked. Neither box checked gives null, which clears the
        // baseline.
        var baseline = _superscript.IsChecked == true ? BaselinePosition.Superscript : _subscript.IsChecked == true ? BaselinePosition.Subscript : (BaselinePosition?)null;
        var smallCaps = Tri(_smallCaps);
        var allCaps = Tri(_allCaps);
        var outline = Tri(_outline);
        var shadow = Tri(_shadow);

        return format =>
        {
            if (familyChanged) format = format with { FontFamily = family };
            if (sizeChanged) format = format with { FontSize = size };
            if (styleChanged) format = format with { Bold = bold, Italic = italic };
            if (colorChanged) format = format with { Color = color };
            // Underline becomes true or null. Single is stored with a null UnderlineStyle, and
            // every other style is stored explicitly.
            if (underlineChanged) format = format with { Underline = underline != null ? true : null, UnderlineStyle = underline == UnderlineStyle.Single ? null : underline };
            if (strikeChanged) format = format with { Strikethrough = strike, DoubleStrikethrough = doubleStrike };
            if (scriptChanged) format = format with { Baseline = baseline };
            if (capsChanged) format = format with { SmallCaps = smallCaps, AllCaps = allCaps };
            if (outlineChanged) format = format with { Outline = outline };
            if (shadowChanged) format = format with { Shadow = shadow };
            return format;
        };
    }

    /// <summary>
    /// Describes only family, size, bold, italic and colour, taken from the current controls
    /// whether or not they changed. No effects are included.
    /// </summary>
    private CharacterFormat ChosenFont() => new()
    {
        FontFamily = (_family.SelectedItem as string) ?? _initial.FontFamily,
        FontSize = Value(_size, _initial.FontSize ?? DocumentUnits.DefaultFontSize),
        Bold = _style.SelectedIndex >= 2,
        Italic = _style.SelectedIndex % 2 == 1,
        Color = ChosenColor,
    };

    private static void Place(Control control, int row, int column, Grid grid)
    {
        Grid.SetRow(control, row); Grid.SetColumn(control, column); grid.Children.Add(control);
    }

    /// <summary>
    /// True when the box's checked state differs from the initial flag; an indeterminate box counts
    /// as unchecked.
    /// </summary>
    internal static bool Changed(CheckBox box, bool initial) => (box.IsChecked == true) != initial;

    internal static bool? Tri(CheckBox box) => box.IsChecked == true ? true : null;

    /// <summary>Runs the dialog and returns the formatting change to apply (or null).</summary>
    public static async Task<(Func<CharacterFormat, CharacterFormat> Change, CharacterFormat Font, bool SetAsDefault)?> ShowAsync(Window owner, CharacterFormat initial, IReadOnlyList<string> families)
    {
        // Matches the owner's theme variant so the dialog looks the same as its owner.
        var dialog = new FontDialog(initial, families) { RequestedThemeVariant = owner.ActualThemeVariant };
        await dialog.ShowDialog(owner);
        // BuildChange and ChosenFont run after the dialog has closed, reading the values its
        // controls still hold. A dialog that was not accepted returns null.
        return dialog.Accepted ? (dialog.BuildChange(), dialog.ChosenFont(), dialog._setAsDefault) : (((Func<CharacterFormat, CharacterFormat>, CharacterFormat, bool)?)null);
    }
}
