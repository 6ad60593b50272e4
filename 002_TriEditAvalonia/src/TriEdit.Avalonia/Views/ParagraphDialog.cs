/*
 * Shows a modal paragraph form filled from an initial ParagraphFormat plus separately passed
 * space-before, space-after and line-spacing values. Once the form is accepted, it compares each
 * control against those starting values and returns a function that overwrites only the fields
 * that moved. Indents are shown in centimetres or inches, depending on whether the current region
 * is metric, and are converted to and from points through one factor. ShowAsync builds and awaits
 * the dialog, then calls BuildChange only if it was accepted.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>A dialog for the Paragraph dialog: Indents and Spacing. It covers the alignment, the
/// direction, the indents, the space before/after and the line spacing; only the settings that were
/// changed are applied to the paragraph format.</summary>
internal sealed class ParagraphDialog : FormatDialog
{
    private readonly ParagraphFormat _initial;
    /// <summary>
    /// Points per displayed indent unit: 72 per inch, or 72 / 2.54 (about 28.35) per centimetre.
    /// </summary>
    private readonly double _pointsPerUnit;
    private readonly ComboBox _alignment, _lineSpacing, _special;
    private readonly RadioButton _leftToRight, _rightToLeft;
    private readonly NumericUpDown _left, _right, _by, _before, _after, _multiple;
    /// <summary>
    /// These starting values are the baseline that BuildChange compares against, because spacing
    /// arrives outside the ParagraphFormat.
    /// </summary>
    private readonly double _initialBefore, _initialAfter, _initialLine;

    private static readonly string[] Alignments = ["Left", "Centered", "Right", "Justified"];
    private static readonly string[] Specials = ["(none)", "First line", "Hanging"];
    /// <summary>Line spacing options, the value in lines (null = a multiple given in the "Multiple" box).</summary>
    private static readonly (string Label, double? Lines)[] LineSpacings =
        [("Single", 1), ("1.15", 1.15), ("1.5 lines", 1.5), ("Double", 2), ("Multiple", null)];

    /// <summary>The dialog for the given paragraph format and the spaces in points.</summary>
    private ParagraphDialog(ParagraphFormat initial, double spaceBefore, double spaceAfter, double lineSpacing) : base("Paragraph", 480)
    {
        _initial = initial;
        _initialBefore = spaceBefore;
        _initialAfter = spaceAfter;
        _initialLine = lineSpacing;
        var metric = System.Globalization.RegionInfo.CurrentRegion.IsMetric;
        // For example, an IndentLeft of 36 pt shows as 0.50" in imperial regions and as 1.27 cm in
        // metric ones.
        _pointsPerUnit = metric ? 28.346456692913385 : 72;
        var unit = metric ? "centimetres" : "inches";
        var format = metric ? "0.00 cm" : "0.00\\\"";
        var step = metric ? 0.25 : 0.1;
        // Casting the enum to an index relies on ParagraphAlignment's values lining up with the
        // order of Alignments; BuildChange casts back the same way.
        _alignment = new ComboBox { ItemsSource = Alignments, SelectedIndex = (int)initial.Alignment, HorizontalAlignment = HorizontalAlignment.Left };
        _leftToRight = new RadioButton { Content = "Left-to-right", GroupName = "direction" };
        _rightToLeft = new RadioButton { Content = "Right-to-left", GroupName = "direction" };
        _leftToRight.IsChecked = !initial.RightToLeft;
        _rightToLeft.IsChecked = initial.RightToLeft;
        _left = Number(initial.IndentLeft / _pointsPerUnit, 0, 22, step, format);
        _right = Number(initial.IndentRight / _pointsPerUnit, 0, 22, step, format);
        // Values within ±0.01 pt of zero count as none, so 18 selects "First line" and -18 selects
        // "Hanging", while _by shows the magnitude.
        _special = new ComboBox { ItemsSource = Specials, SelectedIndex = initial.FirstLineIndent > 0.01 ? 1 : initial.FirstLineIndent < -0.01 ? 2 : 0, HorizontalAlignment = HorizontalAlignment.Left };
        _by = Number(Math.Abs(initial.FirstLineIndent) / _pointsPerUnit, 0, 22, step, format);
        // These values are in points with a step of 6; 1584 pt is 22 inches, matching the indent
        // cap in imperial units.
        _before = Number(spaceBefore, 0, 1584, 6, "0 pt");
        _after = Number(spaceAfter, 0, 1584, 6, "0 pt");
        // The line spacing — the initial value sits in the list, in "Multiple" otherwise.
        var found = Array.FindIndex(LineSpacings, entry => entry.Lines is { } lines && Math.Abs(lines - lineSpacing) < 0.01);
        // For example, a lineSpacing of 1.5 matches index 2, while 1.3 matches nothing and selects
        // "Multiple", the last entry.
        _lineSpacing = new ComboBox { ItemsSource = LineSpacings.Select(entry => entry.Label).ToArray(), SelectedIndex = found >= 0 ? found : LineSpacings.Length - 1, HorizontalAlignment = HorizontalAlignment.Left };
        // _multiple always holds the effective multiple, and BuildChange reads only this box,
        // never the combo's label.
        _multiple = Number(lineSpacing, 0.5, 5, 0.05, "0.00");
        _multiple.IsEnabled = _lineSpacing.SelectedIndex == LineSpacings.Length - 1;
        _lineSpacing.SelectionChanged += (_, _) =>
        {
            _multiple.IsEnabled = _lineSpacing.SelectedIndex == LineSpacings.Length - 1;
            // This guards against an empty selection. Picking a preset copies its value into
            // _multiple, while picking "Multiple" (null Lines) leaves the current value to edit.
            if (_lineSpacing.SelectedIndex >= 0 && LineSpacings[_lineSpacing.SelectedIndex].Lines is { } lines)
                _multiple.Value = (decimal)lines;
        };
        // With "(none)" selected the box is disabled, and BuildChange ignores its value, giving a
        // first-line indent of 0.
        _by.IsEnabled = _special.SelectedIndex > 0;
        _special.SelectionChanged += (_, _) => _by.IsEnabled = _special.SelectedIndex > 0;
        var direction = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { _leftToRight, _rightToLeft } };
        var multiple = new Grid { ColumnDefinitions = new ColumnDefinitions("*,130"), ColumnSpacing = 8, Children = { _lineSpacing, _multiple } };
        // The second control goes into the fixed 130-wide column, and the combo stays in the star
        // column 0.
        Grid.SetColumn(_multiple, 1);
        var special = new Grid { ColumnDefinitions = new ColumnDefinitions("*,130"), ColumnSpacing = 8, Children = { _special, _by } };
        Grid.SetColumn(_by, 1);
        var panel = new StackPanel { Margin = new(18), Spacing = 4 };
        panel.Children.Add(Heading("General"));
        panel.Children.Add(Form(("Alignment:", _alignment), ("Direction:", direction)));
        panel.Children.Add(Heading($"Indentation ({unit})"));
        panel.Children.Add(Form(("Left:", _left), ("Right:", _right), ("Special:", special)));
        panel.Children.Add(Heading("Spacing"));
        panel.Children.Add(Form(("Before:", _before), ("After:", _after), ("Line spacing:", multiple)));
        panel.Children.Add(Buttons());
        Content = panel;
    }

    /// <summary>The change for the chosen paragraph format — alignment, direction, indents — and
    /// the space before/after in points and the line spacing.</summary>
    private Func<ParagraphFormat, ParagraphFormat> BuildChange()
    {
        // Math.Max maps a missing selection (-1) to the first alignment instead of an undefined
        // enum value.
        var alignment = (ParagraphAlignment)Math.Max(0, _alignment.SelectedIndex);
        var alignmentChanged = alignment != _initial.Alignment;
        var rightToLeft = _rightToLeft.IsChecked == true;
        var directionChanged = rightToLeft != _initial.RightToLeft;
        // Display units are converted to points and rounded to 0.1: 1.27 cm × 28.3465 ≈ 35.99999
        // rounds to 36.0. The 0.05 tolerance keeps conversion noise from counting as a change.
        var left = Math.Round(Value(_left) * _pointsPerUnit, 1);
        var leftChanged = Math.Abs(left - _initial.IndentLeft) > 0.05;
        var right = Math.Round(Value(_right) * _pointsPerUnit, 1);
        var rightChanged = Math.Abs(right - _initial.IndentRight) > 0.05;
        // First-line indent is stored as a signed number — negative for a hanging indent.
        var by = Math.Round(Value(_by) * _pointsPerUnit, 1);
        // For example, "Hanging" with 0.25" gives by = 18 and firstLine = -18.
        var firstLine = _special.SelectedIndex switch { 1 => by, 2 => -by, _ => 0.0 };
        var firstChanged = Math.Abs(firstLine - _initial.FirstLineIndent) > 0.05;
        var before = Value(_before, _initialBefore);
        var beforeChanged = Math.Abs(before - _initialBefore) > 0.05;
        var after = Value(_after, _initialAfter);
        var afterChanged = Math.Abs(after - _initialAfter) > 0.05;
        // The multiple is rounded to two decimals with a tighter 0.005 tolerance, so re-picking
        // 1.15 against an initial 1.15 is no change.
        var line = Math.Round(Value(_multiple, _initialLine), 2);
        var lineChanged = Math.Abs(line - _initialLine) > 0.005;
        // The closure captures computed values, not controls, and applies only the changed fields,
        // so untouched properties keep each target paragraph's own value.
        return format =>
        {
            if (alignmentChanged) format = format with { Alignment = alignment };
            if (directionChanged) format = format with { RightToLeft = rightToLeft };
            if (leftChanged) format = format with { IndentLeft = left };
            if (rightChanged) format = format with { IndentRight = right };
            if (firstChanged) format = format with { FirstLineIndent = firstLine };
            if (beforeChanged) format = format with { SpaceBefore = before };
            if (afterChanged) format = format with { SpaceAfter = after };
            if (lineChanged) format = format with { LineSpacing = line };
            return format;
        };
    }

    /// <summary>The dialog, returning the change to apply, or null if it was cancelled.</summary>
    public static async Task<Func<ParagraphFormat, ParagraphFormat>?> ShowAsync(Window owner, ParagraphFormat initial, double spaceBefore, double spaceAfter, double lineSpacing)
    {
        // The owner's actual theme variant is copied so that the dialog matches the window it is
        // shown over.
        var dialog = new ParagraphDialog(initial, spaceBefore, spaceAfter, lineSpacing) { RequestedThemeVariant = owner.ActualThemeVariant };
        await dialog.ShowDialog(owner);
        // Cancelling yields null; BuildChange runs only after the dialog has closed.
        return dialog.Accepted ? dialog.BuildChange() : null;
    }
}
