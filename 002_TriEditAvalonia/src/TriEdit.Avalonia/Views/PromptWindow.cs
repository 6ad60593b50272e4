/*
 * Collects text or fixed-choice answers in modal dialogs themed like their owner window. ShowAsync
 * builds a PromptWindow from a list of PromptField rows, awaits ShowDialog, and returns _result.
 * Accept fills _result with one string per input in field order, while Cancel, Escape or closing
 * the window leave it null. AskAsync wraps ShowAsync for a single field. ChooseAsync instead
 * assembles a plain window in code with one button per label and returns the label that was
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TriEdit.Avalonia.Views;

/// <summary>One row of a prompt; Options makes it a fixed-choice combo, Multiline a text area.</summary>
internal sealed record PromptField(
    string Label,
    string Value = "",
    bool Multiline = false,
    IReadOnlyList<string>? Options = null,
    string Hint = "");

/// <summary>A themed entry prompt.</summary>
internal sealed partial class PromptWindow : Window
{
    readonly List<Control> _inputs;
    string[]? _result;

    void Accept()
    {
        // Each input maps to one string in order, so result[i] matches fields[i]. Text boxes give
        // their text and combos give the selected item's text. A missing value, or any other kind
        // of control, gives an empty string.
        _result = _inputs.Select(input => input switch
        {
            TextBox box => box.Text ?? string.Empty,
            ComboBox combo => combo.SelectedItem?.ToString() ?? string.Empty,
            _ => string.Empty,
        }).ToArray();
        Close();
    }

    void Ok_Click(object? sender, RoutedEventArgs e) => Accept();

    void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    void On_Key_Down(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    void On_Opened(object? sender, System.EventArgs e)
    {
        // Focuses the first field and selects its prefilled text so typing replaces it; if the
        // first input is a combo box, nothing is focused.
        if (_inputs.FirstOrDefault() is TextBox first)
        {
            first.Focus();
            first.SelectAll();
        }
    }

    /// <summary>Shows the form; returns the entered values, one per field (fixed rows return the selected option), or null when cancelled.</summary>
    public static async Task<string[]?> ShowAsync(Window owner, string title, string? message, IReadOnlyList<PromptField> fields, string okText = "OK")
    {
        var window = new PromptWindow(title, message, fields, okText) { RequestedThemeVariant = owner.ActualThemeVariant };
        await window.ShowDialog(owner);
        return window._result;
    }

    /// <summary>Asks for a single line of text; returns null when cancelled.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string label, string value = "", bool multiline = false)
    {
        var result = await ShowAsync(owner, title, null, [new PromptField(label, value, multiline)]);
        // Null when cancelled; otherwise the single field's value at index 0.
        return result?[0];
    }

    /// <summary>
    /// A dialog offering several actions and returning the chosen label, or null on dismissal.
    /// </summary>
    public static async Task<string?> ChooseAsync(
        Window owner, string title, string message, params string[] buttons)
    {
        // Captured by each button's click handler; it stays null if the window is closed without a
        // button or if buttons is empty.
        string? choice = null;
        var window = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            RequestedThemeVariant = owner.ActualThemeVariant,
        };

        var row = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        foreach (var text in buttons)
        {
            // Every button whose label equals the first label becomes a default button; for
            // buttons "Save" and "Discard", Enter triggers Save.
            var button = new Button
            {
                Content = text,
                MinWidth = 84,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                IsDefault = text == buttons[0],
            };
            button.Click += (_, _) =>
            {
                choice = text;
                window.Close();
            };
            row.Children.Add(button);
        }

        window.Content = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(18),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                row,
            },
        };

        await window.ShowDialog(owner);
        return choice;
    }
}
