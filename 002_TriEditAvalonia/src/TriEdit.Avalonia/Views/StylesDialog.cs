/*
 * Builds a modal editor for a fixed list of paragraph styles and returns a copy of the caller's
 * style overrides with the user's edits folded in. Selecting a style calls Load, which fills the
 * controls from the resolved format. Any control edit calls Changed, which runs Store to turn the
 * controls back into an override and then refreshes the preview. Store keeps only values that
 * differ from the theme or the style's default spacing, so a style left at its defaults has no
 * override entry. ShowAsync runs the dialog and returns the edited dictionary, or null when the
 * dialog is not accepted.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Manage Styles dialog: colour, font, size, spacing and weight of each editable paragraph style,
/// kept as per-style overrides of the theme format.
/// </summary>
internal sealed class StylesDialog : FormatDialog
{
    /// <summary>Editable styles, in list order.</summary>
    private static readonly string[] Editable =
        ["Normal", "Title", "Subtitle", "Heading1", "Heading2", "Heading3", "Heading4", "Quote"];

    /// <summary>
    /// Resolves the full format of a style from the given overrides; Load and UpdatePreview both
    /// read through it, so the screen shows what the overrides produce.
    /// </summary>
    private readonly Func<string, IReadOnlyDictionary<string, StyleDefinition>, CharacterFormat> _baseFormat;
    /// <summary>
    /// Gives the theme format for a style without overrides; Store compares the controls against it
    /// to decide which values need an override.
    /// </summary>
    private readonly Func<string, CharacterFormat> _themeFormat;
    /// <summary>
    /// Built as a new ordinal-keyed dictionary from the caller's overrides, so edits made in the
    /// dialog change only this copy until ShowAsync returns it.
    /// </summary>
    private readonly Dictionary<string, StyleDefinition> _overrides;
    private readonly ListBox _list;
    private readonly ComboBox _family;
    private readonly NumericUpDown _size;
    private readonly CheckBox _bold;
    private readonly CheckBox _italic;
    private readonly CheckBox _underline;
    private readonly TextBox _color;
    private readonly NumericUpDown _before;
    private readonly NumericUpDown _after;
    private readonly TextBlock _preview;
    private readonly TextBlock _description;
    private readonly CheckBox _forNewDocuments;
    /// <summary>
    /// Key of the style on screen; it is only ever set to an entry of Editable, either from the
    /// fallback below or from the list index.
    /// </summary>
    private string _current;
    /// <summary>
    /// True while Load writes to the controls, so the change events those writes raise do not call
    /// Store with a half-loaded form.
    /// </summary>
    private bool _loading;

    private StylesDialog(
        IReadOnlyDictionary<string, StyleDefinition> overrides,
        IReadOnlyList<string> families,
        Func<string, IReadOnlyDictionary<string, StyleDefinition>, CharacterFormat> baseFormat,
        Func<string, CharacterFormat> themeFormat,
        string initialStyle) : base("Manage Styles", width: 600)
    {
        _overrides = new Dictionary<string, StyleDefinition>(overrides, StringComparer.Ordinal);
        _baseFormat = baseFormat;
        _themeFormat = themeFormat;
        // An unknown initial style falls back to Normal, so the list index below is never -1 at
        // start.
        _current = Editable.Contains(initialStyle) ? initialStyle : "Normal";

        // The list shows display names in the same order as Editable, so a selected index maps
        // straight back to a style key.
        _list = new ListBox
        {
            ItemsSource = Editable.Select(ParagraphStyles.DisplayName).ToArray(),
            Width = 160,
            Height = 300,
            SelectedIndex = Array.IndexOf(Editable, _current),
        };
        _family = new ComboBox { ItemsSource = families, HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 320 };
        _size = Number(11, 1, 1638, 0.5, "0.# pt");
        _bold = new CheckBox { Content = "Bold" };
        _italic = new CheckBox { Content = "Italic" };
        _underline = new CheckBox { Content = "Underline" };
        _color = new TextBox { PlaceholderText = "Automatic (theme), or #RRGGBB" };
        _before = Number(0, 0, 1584, 6, "0 pt");
        _after = Number(0, 0, 1584, 6, "0 pt");
        _preview = new TextBlock
        {
            Text = "The quick brown fox jumps over the lazy dog.",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _description = new TextBlock { Opacity = 0.75, FontSize = 12 };
        _forNewDocuments = new CheckBox { Content = "Use these styles for new documents" };

        var reset = new Button { Content = "Reset Style", Margin = new global::Avalonia.Thickness(0, 4, 0, 0) };
        reset.Click += (_, _) =>
        {
            // Dropping the override and reloading shows the style's theme format and default
            // spacing again.
            _overrides.Remove(_current);
            Load(_current);
        };

        var styleButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children = { _bold, _italic, _underline },
        };
        var styleForm = Form(
            ("Font:", _family),
            ("Size:", _size),
            ("", styleButtons),
            ("Colour:", _color),
            ("Space before:", _before),
            ("Space after:", _after));
        var left = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                _description,
                styleForm,
                new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.Parse("#B9C3C7")),
                    BorderThickness = new global::Avalonia.Thickness(1),
                    CornerRadius = new global::Avalonia.CornerRadius(6),
                    Padding = new global::Avalonia.Thickness(12, 8),
                    Height = 76,
                    ClipToBounds = true,
                    Child = _preview,
                },
                reset,
            },
        };
        Grid.SetColumn(left, 1);
        var split = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Children = { _list, left },
        };

        var body = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(18),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Changes apply to every paragraph that uses the style.",
                    Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap,
                },
                split,
                _forNewDocuments,
                Buttons(),
            },
        };
        Content = body;

        _list.SelectionChanged += (_, _) =>
        {
            // An index below zero has no matching style, so the event is ignored.
            if (_list.SelectedIndex < 0)
            {
                return;
            }
            // Store runs before _current moves on, so the outgoing style keeps its edits rather
            // than having them written under the newly selected style.
            Store();
            _current = Editable[_list.SelectedIndex];
            Load(_current);
        };
        _family.SelectionChanged += (_, _) => Changed();
        _size.ValueChanged += (_, _) => Changed();
        _before.ValueChanged += (_, _) => Changed();
        _after.ValueChanged += (_, _) => Changed();
        _color.TextChanged += (_, _) => Changed();
        foreach (var toggle in new[] { _bold, _italic, _underline })
        {
            toggle.IsCheckedChanged += (_, _) => Changed();
        }
        Load(_current);
    }

    private void Changed()
    {
        if (_loading)
        {
            return;
        }
        Store();
        UpdatePreview();
    }

    private void Load(string style)
    {
        _loading = true;
        try
        {
            var format = _baseFormat(style, _overrides);
            _family.SelectedItem = format.FontFamily;
            _size.Value = (decimal)(format.FontSize ?? DocumentUnits.DefaultFontSize);
            _bold.IsChecked = format.Bold ?? false;
            _italic.IsChecked = format.Italic ?? false;
            _underline.IsChecked = format.Underline ?? false;
            // The colour box is filled only from an explicit override, so an empty box means the
            // theme colour rather than a copy of the resolved one.
            _color.Text = _overrides.TryGetValue(style, out var definition) ? definition.Font.Color ?? string.Empty : string.Empty;
            var paragraph = new ParagraphFormat { Style = style };
            _before.Value = (decimal)ParagraphStyles.SpaceBefore(paragraph, _overrides);
            _after.Value = (decimal)ParagraphStyles.SpaceAfter(paragraph, _overrides);
        }
        finally
        {
            // Resetting in finally keeps later edits working even if a format callback throws
            // during the load.
            _loading = false;
        }
        // Runs after _loading is cleared, once all controls hold the new style's values.
        UpdatePreview();
    }

    /// <summary>Folds the dialog contents back into the per-style override for the style on screen.</summary>
    private void Store()
    {
        // Each font property below is kept only when it differs from this theme format; otherwise
        // it stays null and the theme value shows through.
        var theme = _themeFormat(_current);
        var family = _family.SelectedItem as string;
        var size = Value(_size, theme.FontSize ?? DocumentUnits.DefaultFontSize);
        var color = DocumentUnits.NormalizeColor(_color.Text);
        var font = new CharacterFormat
        {
            FontFamily = family is not null && !string.Equals(family, theme.FontFamily, StringComparison.OrdinalIgnoreCase) ? family : null,
            FontSize = Math.Abs(size - (theme.FontSize ?? DocumentUnits.DefaultFontSize)) > 0.01 ? size : null,
            Bold = (_bold.IsChecked ?? false) == (theme.Bold ?? false) ? null : _bold.IsChecked ?? false,
            Italic = (_italic.IsChecked ?? false) == (theme.Italic ?? false) ? null : _italic.IsChecked ?? false,
            Underline = _underline.IsChecked == true ? true : null,
            Color = color,
        };
        var before = Value(_before, 0);
        var after = Value(_after, 0);
        // Spacing is compared with the style's default spacing, not with the theme, and values
        // within 0.05 pt count as unchanged.
        var spaceBefore = Math.Abs(before - ParagraphStyles.DefaultSpaceBefore(_current)) > 0.05 ? before : (double?)null;
        var spaceAfter = Math.Abs(after - ParagraphStyles.DefaultSpaceAfter(_current)) > 0.05 ? after : (double?)null;
        // When nothing differs, the entry is removed rather than left as an empty definition.
        if (font.IsEmpty && spaceBefore is null && spaceAfter is null)
        {
            _overrides.Remove(_current);
            return;
        }
        _overrides[_current] = new StyleDefinition(font, spaceBefore, spaceAfter);
    }

    private void UpdatePreview()
    {
        var format = _baseFormat(_current, _overrides);
        // Calibri is the fallback when the resolved format names no family.
        _preview.FontFamily = new FontFamily(format.FontFamily ?? "Calibri");
        // The point size is converted to pixels and clamped to 9..34 so that very small or very
        // large styles stay readable in the fixed-height, clipped preview box; a converted size of
        // 48 shows as 34.
        _preview.FontSize = Math.Clamp(DocumentUnits.PointsToPixels(format.FontSize ?? DocumentUnits.DefaultFontSize), 9, 34);
        _preview.FontWeight = format.Bold == true ? FontWeight.Bold : FontWeight.Normal;
        _preview.FontStyle = format.Italic == true ? FontStyle.Italic : FontStyle.Normal;
        _preview.Foreground = RichTextResources.Brush(format.Color);
        _preview.TextDecorations = format.Underline == true ? TextDecorations.Underline : null;
        var paragraph = new ParagraphFormat { Style = _current };
        // The summary line is built from the resolved format and the resolved spacing, so it
        // reflects the overrides as they stand after the last Store.
        _description.Text = $"{ParagraphStyles.DisplayName(_current)}: {StyleOverridesFormat.Describe(format)}; " +
            $"before {ParagraphStyles.SpaceBefore(paragraph, _overrides):0} pt, after {ParagraphStyles.SpaceAfter(paragraph, _overrides):0} pt";
    }

    /// <summary>Shows the dialog; null when cancelled, otherwise the changed overrides and the new-document flag.</summary>
    public static async Task<(Dictionary<string, StyleDefinition> Overrides, bool ForNewDocuments)?> ShowAsync(
        Window owner,
        IReadOnlyDictionary<string, StyleDefinition> overrides,
        IReadOnlyList<string> families,
        Func<string, IReadOnlyDictionary<string, StyleDefinition>, CharacterFormat> baseFormat,
        Func<string, CharacterFormat> themeFormat,
        string initialStyle)
    {
        // The dialog takes the owner's current theme variant so it matches the main window.
        var dialog = new StylesDialog(overrides, families, baseFormat, themeFormat, initialStyle)
        {
            RequestedThemeVariant = owner.ActualThemeVariant,
        };
        await dialog.ShowDialog(owner);
        // A dialog that is not accepted returns null, leaving the caller's overrides as they were.
        if (!dialog.Accepted)
        {
            return null;
        }
        // A final Store folds the style still on screen into the overrides before the dictionary
        // is returned.
        dialog.Store();
        // Returns the dialog's own dictionary, not the one the caller passed in.
        return (dialog._overrides, dialog._forNewDocuments.IsChecked ?? false);
    }
}
