/*
 * Builds a modal Format Cells dialog from one cell's style and turns the user's edits into a
 * single style action, plus an optional merge flag and rotation. The page builders fill their
 * controls from the starting state held in _initial, _initialFormat and _initialMerged, and they
 * wire change handlers. The _filling flag stops that programmatic filling from counting as a user
 * edit of the number format. Accept compares every control with the starting values and queues a
 * ClosedXML style write only for those that differ, then stores the bundle in _result. ShowAsync
 * returns that result after the window closes; it stays null when the dialog is cancelled or
 * nothing differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Format Cells as a tabbed dialog: number format, alignment, rotation, wrap
/// text, shrink to fit, merge, font, fill, and cell protection. Every page
/// yields style changes that are applied to the selected cells.
/// </summary>
internal sealed partial class FormatCellsWindow : Window
{
    /// <summary>
    /// The tabs a caller can ask for; ShowAsync and Create only pass the value on.
    /// </summary>
    public enum Page { Number, Alignment, Font, Fill, Protection }

    /// <summary>What the window gives back: one change to apply to every
    /// selected cell, whether the merge state changed, and the new rotation.</summary>
    internal sealed record Change(Action<IXLStyle> Apply, bool? Merge, int? Rotation);

    /// <summary>
    /// The labels double as keys: FormatCode and ShowNumberOptions switch on these exact strings,
    /// and NumberPage falls back to "Custom" for any starting format whose name is not in this
    /// list.
    /// </summary>
    private static readonly string[] Categories =
    [
        "General", "Number", "Currency", "Accounting", "Date", "Time",
        "Percentage", "Fraction", "Scientific", "Text", "Custom",
    ];

    /// <summary>
    /// Currency and Accounting prefixes, where "None" means no symbol. NumberPage searches the
    /// starting format for every other entry in this order, so the first one found inside it wins.
    /// </summary>
    private static readonly string[] Symbols = ["$", "£", "€", "¥", "₹", "CHF", "None"];

    /// <summary>
    /// Date codes offered under Type. The starting format is selected when it equals one of them
    /// exactly; otherwise the first entry is selected.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "yyyy-mm-dd", "m/d/yyyy", "d-mmm-yy", "d mmmm yyyy", "mmmm d, yyyy",
        "dddd, mmmm d, yyyy", "mmm-yy",
    ];

    /// <summary>
    /// Time codes, offered and selected the same way as the date codes.
    /// </summary>
    private static readonly string[] TimeFormats =
    [
        "h:mm AM/PM", "h:mm:ss AM/PM", "h:mm", "h:mm:ss", "[h]:mm:ss",
        "m/d/yyyy h:mm",
    ];

    /// <summary>
    /// Fraction codes; their ? and # placeholders are number-format syntax and pass into the cell
    /// unchanged.
    /// </summary>
    private static readonly string[] FractionFormats =
    [
        "# ?/?", "# ??/??", "# ???/???", "# ?/2", "# ?/4", "# ?/8", "# ??/16",
        "# ?/10", "# ??/100",
    ];

    /// <summary>
    /// Display labels whose positions match HorizontalValues one for one. The combo's SelectedIndex
    /// is the only link, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] Horizontals =
    [
        "General", "Left (Indent)", "Center", "Right (Indent)", "Fill",
        "Justify", "Center Across Selection", "Distributed (Indent)",
    ];

    /// <summary>
    /// Index 0, General, is the fallback for an unknown stored value or an empty selection.
    /// </summary>
    private static readonly XLAlignmentHorizontalValues[] HorizontalValues =
    [
        XLAlignmentHorizontalValues.General, XLAlignmentHorizontalValues.Left,
        XLAlignmentHorizontalValues.Center, XLAlignmentHorizontalValues.Right,
        XLAlignmentHorizontalValues.Fill, XLAlignmentHorizontalValues.Justify,
        XLAlignmentHorizontalValues.CenterContinuous,
        XLAlignmentHorizontalValues.Distributed,
    ];

    /// <summary>
    /// Parallel to VerticalValues by index; Top at index 0 is the fallback.
    /// </summary>
    private static readonly string[] Verticals =
    [
        "Top", "Center", "Bottom", "Justify", "Distributed",
    ];

    private static readonly XLAlignmentVerticalValues[] VerticalValues =
    [
        XLAlignmentVerticalValues.Top, XLAlignmentVerticalValues.Center,
        XLAlignmentVerticalValues.Bottom, XLAlignmentVerticalValues.Justify,
        XLAlignmentVerticalValues.Distributed,
    ];

    /// <summary>
    /// The index encodes bold times two plus italic: Regular 0, Italic 1, Bold 2, Bold Italic 3.
    /// FontPage, Accept and FontChanged all rely on that encoding.
    /// </summary>
    private static readonly string[] FontStyles = ["Regular", "Italic", "Bold", "Bold Italic"];

    /// <summary>
    /// Parallel to UnderlineValues by index. None at index 0 is the fallback, and it is the only
    /// entry that draws no underline in the preview.
    /// </summary>
    private static readonly string[] Underlines =
        ["None", "Single", "Double", "Single Accounting", "Double Accounting"];

    private static readonly XLFontUnderlineValues[] UnderlineValues =
    [
        XLFontUnderlineValues.None, XLFontUnderlineValues.Single,
        XLFontUnderlineValues.Double, XLFontUnderlineValues.SingleAccounting,
        XLFontUnderlineValues.DoubleAccounting,
    ];

    // The standard colors offered on the font and fill pages.
    private static readonly string[] Palette =
    [
        "#FFFFFF", "#000000", "#E7E6E6", "#44546A", "#4472C4",
        "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47",
        "#F2F2F2", "#7F7F7F", "#D0CECE", "#D6DCE4", "#D9E2F3",
        "#FBE5D5", "#EDEDED", "#FFF2CC", "#DEEBF6", "#E2EFD9",
        "#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050",
        "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0",
    ];

    private readonly XLCellValue _value;
    /// <summary>
    /// The number format code the cell started with. NumberPage derives the category, decimals,
    /// thousands flag and symbol from it, and Types selects it when it appears in a Type list.
    /// </summary>
    private readonly string _initialFormat;
    /// <summary>
    /// Merge state at opening; Accept reports a merge only when MergeBox ends different from it.
    /// </summary>
    private readonly bool _initialMerged;
    /// <summary>
    /// Set only by Accept. It stays null after Cancel, after Escape, or after an Accept with
    /// nothing changed.
    /// </summary>
    private Change? _result;

    // Number.
    private readonly TextBlock _sample;
    /// <summary>
    /// Holds the option rows for the selected category; ShowNumberOptions clears and rebuilds it on
    /// every category change.
    /// </summary>
    private readonly StackPanel _numberOptions;
    /// <summary>
    /// True once the user edits any number control. Accept writes a number format only then, so
    /// merely opening the dialog never replaces the cell's code with the one FormatCode rebuilds.
    /// </summary>
    private bool _numberChanged;
    /// <summary>
    /// True while the code itself is setting controls, so the change handlers those assignments
    /// raise do not set _numberChanged.
    /// </summary>
    private bool _filling;

    // Font.
    private readonly Border _fontColorShown;
    /// <summary>
    /// Sample text that FontChanged and ShowFontColor restyle to preview the font choices.
    /// </summary>
    private readonly TextBlock _fontPreview;

    // Fill.
    private readonly Border _fillShown;

    // The cell's style when the window opened; only properties that differ
    // from it are written, so opening and cancelling the dialog is free.
    private readonly (string, double, bool, bool, XLFontUnderlineValues, bool,
        XLFontVerticalTextAlignmentValues,
        string?, string?, XLAlignmentHorizontalValues, XLAlignmentVerticalValues,
            int, bool, bool, int, bool, bool) _initial;

    internal ListBox CategoryList { get; }
    internal NumericUpDown DecimalsBox { get; }
    internal CheckBox ThousandsBox { get; }
    internal ComboBox SymbolBox { get; }
    internal ComboBox TypeBox { get; }
    internal TextBox CustomBox { get; }

    internal ComboBox HorizontalBox { get; }
    internal ComboBox VerticalBox { get; }
    internal NumericUpDown IndentBox { get; }
    internal CheckBox WrapBox { get; }
    internal CheckBox ShrinkBox { get; }
    internal CheckBox MergeBox { get; }
    internal NumericUpDown DegreesBox { get; }
    internal CheckBox StackedBox { get; }

    internal ComboBox FontBox { get; }
    internal ComboBox FontStyleBox { get; }
    internal NumericUpDown SizeBox { get; }
    internal ComboBox UnderlineBox { get; }
    internal CheckBox StrikeBox { get; }
    internal CheckBox SuperscriptBox { get; }
    internal CheckBox SubscriptBox { get; }
    /// <summary>
    /// Null stands for Automatic; Accept then writes the theme text color.
    /// </summary>
    internal string? FontColor { get; set; }
    /// <summary>
    /// Null stands for No Color; Accept then clears the fill pattern.
    /// </summary>
    internal string? FillColor { get; set; }
    internal CheckBox LockedBox { get; }
    internal CheckBox HiddenBox { get; }

    internal TabControl Pages { get; }

    /// <summary>Shows the dialog over its owner and returns the chosen change.</summary>
    public static async Task<Change?> ShowAsync(
        Window owner, Page page, IXLCell cell, bool merged, IEnumerable<string> fonts)
    {
        FormatCellsWindow window = Create(page, cell, merged, fonts);
        // Copying the owner's actual theme variant keeps the dialog in the same light or dark look
        // as its owner.
        window.RequestedThemeVariant = owner.ActualThemeVariant;
        // ShowDialog completes when the window closes, whether by OK, Cancel or Escape.
        await window.ShowDialog(owner);
        // Null here means the dialog was cancelled or there was nothing to change.
        return window._result;
    }

    /// <summary>
    /// Builds the window without showing it. Accept then skips Close because the window is not
    /// visible, and the outcome can be read from Result.
    /// </summary>
    internal static FormatCellsWindow Create(Page page, IXLCell cell, bool merged, IEnumerable<string> fonts) =>
        new(page, cell, merged, fonts);

    internal Change? Result => _result;

    /// <summary>
    /// The handlers are attached before the controls are filled, so every assignment below raises
    /// them. _filling is held true across the filling so those calls do not mark the number format
    /// as changed.
    /// </summary>
    Control NumberPage()
    {
        // A category pick always rebuilds the option rows, but it counts as an edit only when the
        // user made it.
        CategoryList.SelectionChanged += (_, _) =>
        {
            if (!_filling)
            {
                _numberChanged = true;
            }

            ShowNumberOptions();
        };

        DecimalsBox.ValueChanged += (_, _) => NumberOptionChanged();
        ThousandsBox.IsCheckedChanged += (_, _) => NumberOptionChanged();
        SymbolBox.SelectionChanged += (_, _) => NumberOptionChanged();
        TypeBox.SelectionChanged += (_, _) => NumberOptionChanged();
        CustomBox.TextChanged += (_, _) => NumberOptionChanged();

        // Where the format is one of the built-ins, show it under its name.
        _filling = true;
        // Any other code is named through MainWindow.NumberFormatName. A returned name that is not
        // one of Categories, such as a custom code, selects Custom.
        string name = _initialFormat == "General"
            ? "General"
            : MainWindow.NumberFormatName(-1, _initialFormat);
        // Both date names share the single Date category.
        string category = name is "Short Date" or "Long Date" ? "Date" : name;
        CategoryList.SelectedItem = Categories.Contains(category) ? category : "Custom";
        CustomBox.Text = _initialFormat;
        // Example: "#,##0.00" gives 2 decimals and a checked thousands box.
        DecimalsBox.Value = DecimalsIn(_initialFormat);
        ThousandsBox.IsChecked = _initialFormat.Contains(',', StringComparison.Ordinal);
        // Example: a code containing "€" selects €. When no symbol is found, a Currency or
        // Accounting code gets None, and any other category gets the $ default.
        SymbolBox.SelectedItem = Symbols.FirstOrDefault(item =>
            item != "None" && _initialFormat.Contains(item, StringComparison.Ordinal))
            ?? (category is "Currency" or "Accounting" ? "None" : "$");
        // Runs once more so the option rows and the sample reflect the fully filled controls,
        // whether or not the category assignment raised SelectionChanged.
        ShowNumberOptions();
        _filling = false;

        // Right column: the sample label, the sample itself and the category's option rows.
        var sampleRow = new StackPanel { Spacing = 10 };
        sampleRow.Children.Add(new TextBlock { Text = "Sample", Opacity = 0.75 });
        sampleRow.Children.Add(_sample);
        sampleRow.Children.Add(_numberOptions);

        Grid.SetColumn(sampleRow, 1);
        var page = new Grid { Margin = new Thickness(4, 12) };
        page.ColumnDefinitions = new ColumnDefinitions("140,*");
        page.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Category", FontWeight = FontWeight.SemiBold },
                CategoryList,
            },
        });
        page.Children.Add(sampleRow);
        return page;
    }

    /// <summary>
    /// Shared handler for every number option control. It ignores programmatic changes and
    /// otherwise flags the edit and refreshes the sample.
    /// </summary>
    void NumberOptionChanged()
    {
        if (_filling)
        {
            return;
        }

        _numberChanged = true;
        UpdateSample();
    }

    void ShowNumberOptions()
    {
        // An empty selection is treated as General.
        string category = CategoryList.SelectedItem as string ?? "General";
        // Restores the caller's flag afterwards, so a call made during NumberPage's filling does
        // not end that filling early.
        bool wasFilling = _filling;
        _filling = true;
        _numberOptions.Children.Clear();
        // An option control may still sit in a row left from the last category. It is detached
        // first because an Avalonia control can have only one parent panel.
        void Row(string label, Control control)
        {
            (control.Parent as Panel)?.Children.Remove(control);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(control);
            _numberOptions.Children.Add(row);
        }

        // Setting ItemsSource and SelectedItem raises TypeBox.SelectionChanged, and _filling keeps
        // that from counting as an edit. The starting format is chosen when it is in the list;
        // otherwise the first item is chosen.
        void Types(string[] items)
        {
            TypeBox.ItemsSource = items;
            TypeBox.SelectedItem = items.FirstOrDefault(item => item == _initialFormat) ?? items[0];
            Row("Type", TypeBox);
        }

        // Each category shows only the controls that FormatCode reads for it.
        switch (category)
        {
            case "Number":
                Row("Decimal places", DecimalsBox);
                _numberOptions.Children.Add(ThousandsBox);
                break;
            case "Currency":
            case "Accounting":
                Row("Decimal places", DecimalsBox);
                Row("Symbol", SymbolBox);
                break;
            case "Percentage":
            case "Scientific":
                Row("Decimal places", DecimalsBox);
                break;
            case "Date":
                Types(DateFormats);
                break;
            case "Time":
                Types(TimeFormats);
                break;
            case "Fraction":
                Types(FractionFormats);
                break;
            case "Custom":
                Row("Type", CustomBox);
                break;
            case "Text":
                _numberOptions.Children.Add(new TextBlock
                {
                    Text = "Text cells show exactly what is typed, even numbers.",
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                    Opacity = 0.75,
                });
                break;
            default:
                _numberOptions.Children.Add(new TextBlock
                {
                    Text = "General cells have no particular number format.",
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                    Opacity = 0.75,
                });
                break;
        }

        _filling = wasFilling;
        UpdateSample();
    }

    /// <summary>The number format this screen settings describe.</summary>
    internal string FormatCode()
    {
        string category = CategoryList.SelectedItem as string ?? "General";
        // A cleared decimals box counts as 2.
        int decimals = (int)(DecimalsBox.Value ?? 2);
        // Example: 3 decimals gives ".000", and 0 decimals gives nothing.
        string digits = decimals > 0 ? "." + new string('0', decimals) : string.Empty;
        string symbol = SymbolBox.SelectedItem as string ?? "$";
        // The symbol is quoted as a literal, so € becomes "€" inside the code.
        string prefix = symbol == "None" ? string.Empty : $"\"{symbol}\"";
        // Example: Accounting with $ and 2 decimals yields the same four-section code as built-in
        // 44, with sections for positive, negative, zero and text. Custom text that is blank falls
        // back to General.
        return category switch
        {
            "Number" => (ThousandsBox.IsChecked == true ? "#,##0" : "0") + digits,
            "Currency" => prefix + "#,##0" + digits,
            "Accounting" =>
                $"_({prefix}* #,##0{digits}_);" +
                $"_({prefix}* (#,##0{digits});" +
                $"_({prefix}* \"-\"??_);_(@_)",
            "Fraction" or "Date" or "Time" =>
                TypeBox.SelectedItem as string ?? "General",
            "Percentage" => "0" + digits + "%",
            "Scientific" => "0" + digits + "E+00",
            "Text" => "@",
            "Custom" => string.IsNullOrWhiteSpace(CustomBox.Text) ? "General" : CustomBox.Text.Trim(),
            _ => "General",
        };
    }

    /// <summary>Decimal places a built-in number format shows.</summary>
    private static int DecimalsIn(string format)
    {
        // Only the first section, the positive one, is read.
        string code = format.Split(';')[0];
        // A code with no decimal point shows 0 decimals.
        int point = code.IndexOf('.');
        if (point < 0)
        {
            return 0;
        }

        int decimals = 0;
        // Counts the run of 0 or # characters right after the first point. Example: "#,##0.00_)"
        // gives 2, "0.00E+00" gives 2, and "m/d/yyyy" gives 0.
        while (point + 1 + decimals < code.Length
            && (code[point + 1 + decimals] == '#' || code[point + 1 + decimals] == '0'))
        {
            decimals++;
        }

        return decimals;
    }

    /// <summary>The format code a built-in number format stands for.</summary>
    private static string BuiltInFormat(int id) => id switch
    {
        1 => "0",
        2 => "0.00",
        3 => "#,##0",
        4 => "#,##0.00",
        9 => "0%",
        10 => "0.00%",
        11 => "0.00E+00",
        12 => "# ?/?",
        13 => "# ??/??",
        14 => "m/d/yyyy",
        15 => "d-mmm-yy",
        16 => "d-mmm",
        17 => "mmm-yy",
        18 => "h:mm AM/PM",
        19 => "h:mm:ss AM/PM",
        20 => "h:mm",
        21 => "h:mm:ss",
        22 => "m/d/yyyy h:mm",
        44 => "_(\"$\"* #,##0.00_);_(\"$\"* (#,##0.00);_(\"$\"* \"-\"??_);_(@_)",
        49 => "@",
        _ => "General",
    };

    Control AlignmentPage()
    {
        // The _initial tuple packs the starting style. Item1 to Item7 are font name, size, bold,
        // italic, underline, strikethrough and script. Rest holds font color, fill, horizontal,
        // vertical, indent, wrap and shrink. Rest.Rest holds rotation, locked and hidden. An
        // unknown alignment value falls back to index 0.
        HorizontalBox.SelectedIndex = Math.Max(0, Array.IndexOf(HorizontalValues, _initial.Rest.Item3));
        VerticalBox.SelectedIndex = Math.Max(0, Array.IndexOf(VerticalValues, _initial.Rest.Item4));
        IndentBox.Value = _initial.Rest.Item5;
        WrapBox.IsChecked = _initial.Rest.Item6;
        ShrinkBox.IsChecked = _initial.Rest.Item7;
        MergeBox.IsChecked = _initialMerged;
        // 255 is the stacked-text rotation, and RotationValue writes it back when the box is
        // checked.
        StackedBox.IsChecked = _initial.Rest.Rest.Item1 == 255;
        // Stored rotation runs from 1 to 90 for upward text and from 91 to 180 for downward text.
        // A downward value maps to a negative angle: 135 becomes 90 - 135 = -45. Any other value,
        // including 255, shows 0.
        DegreesBox.Value = _initial.Rest.Rest.Item1 is > 0 and <= 90
            ? _initial.Rest.Rest.Item1
            : _initial.Rest.Rest.Item1 is > 90 and <= 180 ? 90 - _initial.Rest.Rest.Item1 : 0;
        // Stacked text has no angle, so the degrees box is disabled while stacked is checked. The
        // assignment after the local function sets the starting state.
        StackedBox.IsCheckedChanged += (_, _) =>
            DegreesBox.IsEnabled = StackedBox.IsChecked != true;

        static StackPanel Labelled(string label, Control control)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(control);
            return panel;
        }

        DegreesBox.IsEnabled = StackedBox.IsChecked != true;

        // Left column: alignment and text control. Right column: orientation.
        var textSide = new StackPanel { Spacing = 10 };
        textSide.Children.Add(new TextBlock { Text = "Text alignment", FontWeight = FontWeight.SemiBold });
        textSide.Children.Add(Labelled("Horizontal", HorizontalBox));
        textSide.Children.Add(Labelled("Vertical", VerticalBox));
        textSide.Children.Add(Labelled("Indent", IndentBox));
        textSide.Children.Add(new TextBlock { Text = "Text control", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        textSide.Children.Add(WrapBox);
        textSide.Children.Add(ShrinkBox);
        textSide.Children.Add(MergeBox);

        var orientationSide = new StackPanel { Spacing = 10 };
        orientationSide.Children.Add(new TextBlock
        {
            Text = "Orientation", FontWeight = FontWeight.SemiBold,
        });
        orientationSide.Children.Add(Labelled("Degrees (up is positive)", DegreesBox));
        orientationSide.Children.Add(StackedBox);

        Grid.SetColumn(orientationSide, 1);
        var page = new Grid { Margin = new Thickness(4, 12) };
        page.ColumnDefinitions = new ColumnDefinitions("*,*");
        page.Children.Add(textSide);
        page.Children.Add(orientationSide);
        return page;
    }

    /// <summary>The rotation control's value, as the file stores it.</summary>
    private int RotationValue()
    {
        // Inverse of the mapping in AlignmentPage. Stacked is 255, upward angles are stored as
        // they are, and a downward angle d is stored as 90 - d, so -30 becomes 120.
        if (StackedBox.IsChecked == true)
        {
            return 255;
        }

        // Fractional degrees are rounded to the nearest whole degree.
        int degrees = (int)Math.Round(DegreesBox.Value ?? 0);
        return degrees < 0 ? 90 - degrees : degrees;
    }

    Control FontPage(IEnumerable<string> fonts)
    {
        // A null font list becomes an empty one. The cell's own family is put first when the list
        // lacks it (ignoring case), so the box can always select the starting font.
        List<string> families = (fonts ?? []).ToList();
        if (!families.Contains(_initial.Item1, StringComparer.OrdinalIgnoreCase))
        {
            families.Insert(0, _initial.Item1);
        }

        FontBox.ItemsSource = families;
        FontBox.SelectedItem = families.FirstOrDefault(
            family => string.Equals(family, _initial.Item1, StringComparison.OrdinalIgnoreCase));
        // Encodes bold and italic into the FontStyles index; bold italic gives 2 + 1 = 3.
        FontStyleBox.SelectedIndex = (_initial.Item3 ? 2 : 0) + (_initial.Item4 ? 1 : 0);
        SizeBox.Value = (decimal)_initial.Item2;
        // An unknown underline value falls back to None.
        UnderlineBox.SelectedIndex = Math.Max(0, Array.IndexOf(UnderlineValues, _initial.Item5));
        StrikeBox.IsChecked = _initial.Item6;
        SuperscriptBox.IsChecked = _initial.Item7 == XLFontVerticalTextAlignmentValues.Superscript;
        SubscriptBox.IsChecked = _initial.Item7 == XLFontVerticalTextAlignmentValues.Subscript;
        // Superscript and subscript exclude each other: checking one clears the other, so Accept
        // never sees both set.
        SuperscriptBox.IsCheckedChanged += (_, _) =>
        {
            if (SuperscriptBox.IsChecked == true)
            {
                SubscriptBox.IsChecked = false;
            }
        };
        SubscriptBox.IsCheckedChanged += (_, _) =>
        {
            if (SubscriptBox.IsChecked == true)
            {
                SuperscriptBox.IsChecked = false;
            }
        };
        // A null font color means Automatic and is previewed as black.
        FontColor = _initial.Rest.Item1;
        ShowFontColor();

        // The preview follows family, style, underline and strikethrough; size and script are not
        // previewed.
        FontBox.SelectionChanged += (_, _) => FontChanged();
        FontStyleBox.SelectionChanged += (_, _) => FontChanged();
        UnderlineBox.SelectionChanged += (_, _) => FontChanged();
        StrikeBox.IsCheckedChanged += (_, _) => FontChanged();
        // Runs once so the preview matches the starting controls before any change.
        FontChanged();

        var colorPanel = new WrapPanel { Width = 230 };
        // The Automatic button sets FontColor to null.
        colorPanel.Children.Add(ColorChoice("Automatic", null, color =>
        {
            FontColor = color;
            ShowFontColor();
        }));

        static StackPanel Labelled(string label, Control control)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(control);
            return panel;
        }

        // The font page offers only the first 20 palette colors, while the fill page offers all of
        // them.
        foreach (string color in Palette.Take(20))
        {
            colorPanel.Children.Add(ColorChoice(color, color, picked =>
            {
                FontColor = picked;
                ShowFontColor();
            }));
        }

        var leftSide = new StackPanel { Spacing = 10 };
        leftSide.Children.Add(Labelled("Font", FontBox));
        leftSide.Children.Add(Labelled("Underline", UnderlineBox));
        leftSide.Children.Add(new TextBlock { Text = "Effects", FontWeight = FontWeight.SemiBold });
        leftSide.Children.Add(StrikeBox);
        leftSide.Children.Add(SuperscriptBox);
        leftSide.Children.Add(SubscriptBox);

        var rightSide = new StackPanel { Spacing = 10 };
        rightSide.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { Labelled("Font style", FontStyleBox), Labelled("Size", SizeBox) },
        });
        rightSide.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Color", VerticalAlignment = VerticalAlignment.Center },
                _fontColorShown,
            },
        });
        rightSide.Children.Add(colorPanel);
        // Fixed-height frame around the live font sample.
        rightSide.Children.Add(new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Height = 56,
            Child = _fontPreview,
        });

        Grid.SetColumn(rightSide, 1);
        var page = new Grid { Margin = new Thickness(4, 12) };
        page.ColumnDefinitions = new ColumnDefinitions("240,*");
        page.Children.Add(leftSide);
        page.Children.Add(rightSide);
        return page;
    }

    /// <summary>The swatch shows the chosen color; the sample shows the choice.</summary>
    private void ShowFontColor()
    {
        // Color.Parse gets the chosen color string, and null falls back to black for both the
        // swatch and the sample.
        _fontColorShown.Background = new SolidColorBrush(
            Color.Parse(FontColor ?? "#000000"));
        _fontPreview.Foreground = new SolidColorBrush(
            Color.Parse(FontColor ?? "#000000"));
    }

    /// <summary>One square of the color palette; null color is Automatic.</summary>
    private static Button ColorChoice(string tip, string? color, Action<string?> choose)
    {
        // A null color makes a wider transparent button labelled with the tip text. A real color
        // makes a 20 by 20 swatch filled with that color.
        var button = new Button
        {
            Width = color is null ? 76 : 20,
            Height = 20,
            Margin = new Thickness(0, 0, 3, 3),
            Padding = new Thickness(0),
            Background = color is null ? Brushes.Transparent : new SolidColorBrush(Color.Parse(color)),
            BorderBrush = new SolidColorBrush(Color.Parse("#B0B0B0")),
            BorderThickness = new Thickness(1),
            Content = color is null
                ? new TextBlock
                {
                    Text = tip,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                }
                : null,
        };
        ToolTip.SetTip(button, tip);
        // The closure hands this button's color, null included, back to the page's setter.
        button.Click += (_, _) => choose(color);
        return button;
    }

    Control FillPage()
    {
        // Starting fill; null means no fill and is shown as white.
        FillColor = _initial.Rest.Item2;
        ShowFillColor();
        var fillPanel = new WrapPanel { Width = 240 };
        fillPanel.Children.Add(ColorChoice("No Color", null, color =>
        {
            FillColor = color;
            ShowFillColor();
        }));
        // Every palette color is offered here, after the No Color button.
        foreach (string color in Palette)
        {
            fillPanel.Children.Add(ColorChoice(color, color, picked =>
            {
                FillColor = picked;
                ShowFillColor();
            }));
        }

        var page = new StackPanel { Margin = new Thickness(4, 12), Spacing = 10 };
        page.Children.Add(new TextBlock { Text = "Background Color", FontWeight = FontWeight.SemiBold });
        page.Children.Add(fillPanel);
        page.Children.Add(new TextBlock { Text = "Sample" });
        page.Children.Add(_fillShown);
        return page;
    }

    Control ProtectionPage()
    {
        // Locked and hidden come from the last two tuple slots.
        LockedBox.IsChecked = _initial.Rest.Rest.Item2;
        HiddenBox.IsChecked = _initial.Rest.Rest.Item3;
        var page = new StackPanel { Margin = new Thickness(4, 12), Spacing = 10 };
        page.Children.Add(LockedBox);
        page.Children.Add(HiddenBox);
        page.Children.Add(new TextBlock
        {
            Text = "Locking cells or hiding formulas has no effect until you "
                + "protect the sheet (Review > Protect Sheet).",
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.75,
        });
        return page;
    }

    /// <summary>
    /// Queues one write for each property that differs from _initial, then bundles the writes. The
    /// controls are read now, and each captured local keeps its value for when Apply later runs on
    /// each cell.
    /// </summary>
    internal void Accept()
    {
        var changes = new List<Action<IXLStyle>>();

        // Number format: only when it was touched.
        if (_numberChanged)
        {
            string code = FormatCode();
            changes.Add(style =>
            {
                // General is set by id 0 rather than as a code string.
                if (code == "General")
                {
                    style.NumberFormat.NumberFormatId = 0;
                }
                else
                {
                    style.NumberFormat.Format = code;
                }
            });
        }

        // Alignment: only the values that changed are written, so the
        // untouched ones keep their current values.
        XLAlignmentHorizontalValues horizontal = HorizontalValues[Math.Max(0, HorizontalBox.SelectedIndex)];
        // An empty selection reads as index 0, General.
        if (horizontal != _initial.Rest.Item3)
        {
            changes.Add(style => style.Alignment.Horizontal = horizontal);
        }

        XLAlignmentVerticalValues vertical = VerticalValues[Math.Max(0, VerticalBox.SelectedIndex)];
        if (vertical != _initial.Rest.Item4)
        {
            changes.Add(style => style.Alignment.Vertical = vertical);
        }

        int indent = (int)(IndentBox.Value ?? 0);
        if (indent != _initial.Rest.Item5)
        {
            changes.Add(style => style.Alignment.Indent = indent);
        }

        bool wrap = WrapBox.IsChecked == true;
        if (wrap != _initial.Rest.Item6)
        {
            changes.Add(style => style.Alignment.WrapText = wrap);
        }

        bool shrink = ShrinkBox.IsChecked == true;
        if (shrink != _initial.Rest.Item7)
        {
            changes.Add(style => style.Alignment.ShrinkToFit = shrink);
        }

        int rotation = RotationValue();
        // The rotation is also reported in the Change, and is null when unchanged.
        int? rotationToApply = rotation != _initial.Rest.Rest.Item1 ? rotation : null;
        if (rotationToApply is int turn)
        {
            changes.Add(style => style.Alignment.TextRotation = turn);
        }

        // Font: only the properties that changed are written. A property the
        // user never moved keeps the value the workbook has.
        if (FontBox.SelectedItem is string family &&
            !string.Equals(family, _initial.Item1, StringComparison.Ordinal))
        {
            // The comparison is case-sensitive, so a list entry that matches the stored name only
            // when case is ignored is written back in the list's spelling.
            changes.Add(style => style.Font.FontName = family);
        }

        // Decodes the FontStyles index. With no selection, -1 % 2 is -1 in C#, so both bold and
        // italic read false.
        bool bold = FontStyleBox.SelectedIndex >= 2;
        if (bold != _initial.Item3)
        {
            changes.Add(style => style.Font.Bold = bold);
        }

        bool italic = FontStyleBox.SelectedIndex % 2 == 1;
        if (italic != _initial.Item4)
        {
            changes.Add(style => style.Font.Italic = italic);
        }

        // A cleared size box keeps the starting size. The 0.001 tolerance ignores rounding between
        // decimal and double.
        double size = (double)(SizeBox.Value ?? (decimal)_initial.Item2);
        if (Math.Abs(size - _initial.Item2) > 0.001)
        {
            changes.Add(style => style.Font.FontSize = size);
        }

        XLFontUnderlineValues underline = UnderlineValues[Math.Max(0, UnderlineBox.SelectedIndex)];
        if (underline != _initial.Item5)
        {
            changes.Add(style => style.Font.Underline = underline);
        }

        bool strike = StrikeBox.IsChecked == true;
        if (strike != _initial.Item6)
        {
            changes.Add(style => style.Font.Strikethrough = strike);
        }

        XLFontVerticalTextAlignmentValues script = SuperscriptBox.IsChecked == true
            ? XLFontVerticalTextAlignmentValues.Superscript
            : SubscriptBox.IsChecked == true
                ? XLFontVerticalTextAlignmentValues.Subscript
                : XLFontVerticalTextAlignmentValues.Baseline;
        // Any starting value other than superscript or subscript counts as baseline, so it is left
        // alone unless the user picks one of the two.
        XLFontVerticalTextAlignmentValues initialScript = _initial.Item7 is
            XLFontVerticalTextAlignmentValues.Superscript or XLFontVerticalTextAlignmentValues.Subscript
                ? _initial.Item7
                : XLFontVerticalTextAlignmentValues.Baseline;
        if (script != initialScript)
        {
            changes.Add(style => style.Font.VerticalAlignment = script);
        }

        string? fontColor = FontColor;
        // Compared ignoring case, so a hex string that differs only in letter case is not
        // rewritten.
        if (!string.Equals(fontColor, _initial.Rest.Item1, StringComparison.OrdinalIgnoreCase))
        {
            // Automatic is written as the theme's Text1 color.
            changes.Add(style => style.Font.FontColor = fontColor is null
                ? XLColor.FromTheme(XLThemeColor.Text1)
                : XLColor.FromHtml(fontColor));
        }

        string? fill = FillColor;
        if (!string.Equals(fill, _initial.Rest.Item2, StringComparison.OrdinalIgnoreCase))
        {
            changes.Add(style =>
            {
                // No Color clears the pattern; a chosen color sets only the background color.
                if (fill is null)
                {
                    style.Fill.PatternType = XLFillPatternValues.None;
                }
                else
                {
                    style.Fill.BackgroundColor = XLColor.FromHtml(fill);
                }
            });
        }

        bool locked = LockedBox.IsChecked == true;
        if (locked != _initial.Rest.Rest.Item2)
        {
            changes.Add(style => style.Protection.Locked = locked);
        }

        bool hidden = HiddenBox.IsChecked == true;
        if (hidden != _initial.Rest.Rest.Item3)
        {
            changes.Add(style => style.Protection.Hidden = hidden);
        }

        // Null when the merge box is unchanged; otherwise the box's final state.
        bool? merge = (MergeBox.IsChecked == true) != _initialMerged ? MergeBox.IsChecked == true : null;
        // Nothing to write and no merge change gives a null result, the same as Cancel. Rotation
        // needs no separate check because its write is already in the list.
        _result = changes.Count == 0 && merge is null
            ? null
            : new Change(
                style =>
                {
                    // Writes run in queue order: number format, alignment, rotation, font, fill,
                    // then protection.
                    foreach (Action<IXLStyle> change in changes)
                    {
                        change(style);
                    }
                },
                merge,
                rotationToApply);
        // Closes only a window that is shown, so Accept also works on a window built with Create
        // and never shown.
        if (IsVisible)
        {
            Close();
        }
    }

    /// <summary>
    /// OK handler; Accept sets the result before it closes the window.
    /// </summary>
    private void Ok(object? _, global::Avalonia.Interactivity.RoutedEventArgs e) => Accept();

    /// <summary>
    /// Closes without calling Accept, so the result stays null.
    /// </summary>
    private void Cancel(object? _, global::Avalonia.Interactivity.RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape behaves like Cancel.
    /// </summary>
    private void KeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Close();
        }
    }

    /// <summary>
    /// The same rule as the handler in AlignmentPage: the degrees box is disabled while stacked is
    /// checked.
    /// </summary>
    private void StackedChanged(object? _, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        DegreesBox.IsEnabled = StackedBox.IsChecked != true;

    /// <summary>
    /// Puts a label above its control with 4 units of spacing.
    /// </summary>
    internal static StackPanel Labelled(string label, Control control)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>The preview shows the chosen family, style, and effects.</summary>
    private void FontChanged()
    {
        // Only a string selection changes the family; with no selection, the previous family
        // stays.
        if (FontBox.SelectedItem is string family)
        {
            _fontPreview.FontFamily = new FontFamily(family);
        }

        _fontPreview.FontWeight = FontStyleBox.SelectedIndex >= 2 ? FontWeight.Bold : FontWeight.Normal;
        _fontPreview.FontStyle = FontStyleBox.SelectedIndex % 2 == 1 ? FontStyle.Italic : FontStyle.Normal;
        var decorations = new TextDecorationCollection();
        // Every underline kind other than None previews as one plain underline.
        if (UnderlineBox.SelectedIndex > 0)
        {
            decorations.AddRange(TextDecorations.Underline);
        }

        if (StrikeBox.IsChecked == true)
        {
            decorations.AddRange(TextDecorations.Strikethrough);
        }

        _fontPreview.TextDecorations = decorations;
    }

    private void ShowFillColor()
    {
        // No Color previews as white.
        _fillShown.Background = FillColor is null
            ? Brushes.White
            : new SolidColorBrush(Color.Parse(FillColor));
    }
}
