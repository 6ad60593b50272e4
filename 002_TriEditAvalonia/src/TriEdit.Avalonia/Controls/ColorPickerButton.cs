/*
 * A button whose content is a small swatch of the current colour, with a flyout that holds a wrap
 * panel of palette buttons. Clicking a palette button hides the flyout and calls Choose, which is
 * also how the constructor sets the starting colour. Choose stores the hex text, repaints the
 * swatch and raises ColorChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TriEdit.Avalonia.Controls;

/// <summary>A button showing a colour; its drop-down offers a palette to choose another.</summary>
internal sealed class ColorPickerButton : Button
{
    /// <summary>
    /// Thirty colours in three groups of ten; each choice takes 24 pixels (20 wide plus a 4
    /// margin), so ten of them fill the 240-wide panel exactly.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#FFFFFF", "#000000", "#E7E6E6", "#44546A", "#4472C4", "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47",
        "#F2F2F2", "#7F7F7F", "#D0CECE", "#D6DCE4", "#D9E2F3", "#FBE5D5", "#EDEDED", "#FFF2CC", "#DEEBF6", "#E2EFD9",
        "#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050", "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0",
    ];

    private readonly Border _swatch = new() { Width = 44, Height = 16, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

    public ColorPickerButton(string? color)
    {
        Content = _swatch;
        var choices = new WrapPanel { Width = 240 };
        var flyout = new Flyout { Content = choices };
        foreach (var hex in Palette)
        {
            var choice = new Button { Width = 20, Height = 20, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(0), Background = new SolidColorBrush(global::Avalonia.Media.Color.Parse(hex)) };
            ToolTip.SetTip(choice, hex);
            choice.Click += (_, _) =>
            {
                flyout.Hide();
                Choose(hex);
            };
            choices.Children.Add(choice);
        }
        Flyout = flyout;
        // The constructor runs before anyone can subscribe, so this call only sets the initial
        // colour.
        Choose(color);
    }

    /// <summary>The colour shown, as #RRGGBB; null when none is set.</summary>
    public string? Color { get; private set; }

    /// <summary>Raised when a colour is chosen.</summary>
    public event EventHandler? ColorChanged;

    /// <summary>
    /// This raises ColorChanged even when the colour is unchanged; null shows a transparent swatch.
    /// </summary>
    public void Choose(string? color)
    {
        Color = color;
        _swatch.Background = color is null ? Brushes.Transparent : new SolidColorBrush(global::Avalonia.Media.Color.Parse(color));
        ColorChanged?.Invoke(this, EventArgs.Empty);
    }
}
