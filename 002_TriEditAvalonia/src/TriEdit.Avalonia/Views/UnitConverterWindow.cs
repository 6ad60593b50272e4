/*
 * Shows a modal dialog that converts a typed amount between two units of one measure, using the
 * categories, units and Convert of the core UnitConverter. Choosing a measure refills both unit
 * lists, and any edit of the value or either unit recomputes the result through Convert. Convert
 * keeps the formatted line in _answer and enables the insert button only when the amount parses.
 * Accept copies _answer into _text and closes, and AskAsync returns _text once the dialog ends.
 * Set drives the same path from code.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using static TriEdit.Core.Services.UnitConverter;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The unit converter. Type a measure and pick a pair of units; Insert Result inserts the answer
/// into the document.
/// </summary>
internal sealed class UnitConverterWindow : AddInWindow
{
    private readonly ComboBox _category;
    private readonly TextBox _value;
    private readonly ComboBox _from;
    private readonly ComboBox _to;
    private readonly TextBlock _result;
    /// <summary>
    /// Only Accept writes this, so it stays null unless the user confirmed. _answer follows the
    /// current conversion and is cleared on every recompute.
    /// </summary>
    private string? _text;
    private string? _answer;

    private UnitConverterWindow()
        : base("Unit Converter", 470, 400)
    {
        _category = new ComboBox
        {
            ItemsSource = Categories.Select(category => category.Name).ToList(),
            SelectedIndex = 0,
            MinWidth = 150,
        };

        _value = new TextBox { Text = "1", MinWidth = 120 };
        _from = new ComboBox { MinWidth = 190 };
        _to = new ComboBox { MinWidth = 190 };
        _result = new TextBlock { FontSize = 22, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };

        // Refilling the lists resets both selections and then recomputes, so a change of measure
        // never leaves indexes from the old measure.
        _category.SelectionChanged += (_, _) => FillUnits();
        _value.TextChanged += (_, _) => Convert();
        _from.SelectionChanged += (_, _) => Convert();
        _to.SelectionChanged += (_, _) => Convert();

        Button swap = new() { Content = "⇄", Width = 40, HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom };
        ToolTip.SetTip(swap, "Swap the units");
        // Only the selected indexes are exchanged. Each assignment fires SelectionChanged, so
        // Convert runs twice, the first time with both lists on the same unit.
        swap.Click += (_, _) =>
        {
            int from = _from.SelectedIndex;
            _from.SelectedIndex = _to.SelectedIndex;
            _to.SelectedIndex = from;
        };

        Grid pair = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), ColumnSpacing = 8 };
        StackPanel fromPanel = new() { Spacing = 4, Children = { Label("From"), _from } };
        StackPanel to = new() { Spacing = 4, Children = { Label("To"), _to } };
        Grid.SetColumn(swap, 1);
        Grid.SetColumn(to, 2);
        pair.Children.Add(fromPanel);
        pair.Children.Add(swap);
        pair.Children.Add(to);

        SetBody(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        new StackPanel { Spacing = 4, Children = { Label("Measure"), _category } },
                        new StackPanel { Spacing = 4, Children = { Label("Value"), _value } },
                    },
                },
                pair,
                _result,
            },
        }, "Insert Result");

        Opened += (_, _) => _value.Focus();
        FillUnits();
    }

    internal string? Answer => _answer;

    internal void Set(string category, string value, int from, int to)
    {
        // The category is set first so that its SelectionChanged refills the unit lists before the
        // indexes below are applied to them.
        _category.SelectedItem = category;
        _value.Text = value;
        _from.SelectedIndex = from;
        _to.SelectedIndex = to;
        // This call still produces a result when none of the assignments above changed anything
        // and so no event fired.
        Convert();
    }

    /// <summary>
    /// If nothing is selected the index is -1; Math.Max falls back to the first category instead of
    /// indexing out of range.
    /// </summary>
    private Category Category => Categories[Math.Max(0, _category.SelectedIndex)];

    private void FillUnits()
    {
        // Both lists share one list, so index i in either list is Category.Units[i], which Convert
        // relies on.
        List<string> names = Category.Units.Select(unit => unit.Name + " (" + unit.Symbol + ")").ToList();
        _from.ItemsSource = names;
        _to.ItemsSource = names;
        _from.SelectedIndex = 0;
        // The default target is the second unit for Temperature and the fourth otherwise, clamped
        // to the last unit. For example, a two-unit measure gets min(1, 3) = 1.
        _to.SelectedIndex = Math.Min(names.Count - 1, Category.Name == "Temperature" ? 1 : 3);
        Convert();
    }

    private void Convert()
    {
        _answer = null;
        // A list with no selection gives -1, so nothing is converted and _answer stays null.
        if (_from.SelectedIndex < 0 || _to.SelectedIndex < 0)
            return;

        string text = (_value.Text ?? string.Empty).Trim();
        // The current culture is tried first and allows group separators. The invariant culture is
        // tried only if that parse fails.
        if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double amount)
            && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
        {
            _result.Text = string.Empty;
            // An empty box clears the message without complaint. Any other unparseable text shows
            // a prompt. In both cases insert is disabled.
            Error.Text = text.Length == 0 ? string.Empty : "Type a number.";
            InsertButton.IsEnabled = false;
            return;
        }

        Unit from = Category.Units[_from.SelectedIndex];
        Unit to = Category.Units[_to.SelectedIndex];
        // The core converter is addressed by category name and unit symbols, not by list indexes.
        double converted = TriEdit.Core.Services.UnitConverter.Convert(Category.Name, from.Symbol, to.Symbol, amount);
        // The line reads "<amount> <from symbol> = <converted> <to symbol>", with both numbers
        // passed through Format.
        _answer = $"{Format(amount)} {from.Symbol} = {Format(converted)} {to.Symbol}";
        _result.Text = _answer;
        Error.Text = string.Empty;
        InsertButton.IsEnabled = true;
    }

    protected override void Accept()
    {
        // This guard matters because insert can be pressed only while a conversion has succeeded.
        if (_answer is null)
            return;
        _text = _answer;
        Close();
    }

    /// <summary>Open the converter and return what to insert. Null when the user cancels.</summary>
    public static async Task<string?> AskAsync(global::Avalonia.Controls.Window owner)
    {
        UnitConverterWindow window = new()
        {
            RequestedThemeVariant = owner.ActualThemeVariant,
        };
        await window.ShowDialog(owner);
        // ShowDialog completes when the window closes. If the window was closed without Accept,
        // _text is still null.
        return window._text;
    }

    internal static UnitConverterWindow ForTests() => new();
}
