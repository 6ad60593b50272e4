/*
 * Builds the appearance menu and two small helpers for the window's menus. ShowAppearanceMenu
 * creates one AppearanceMenuScope that holds the flyout, the hue slider, the slider's timer, the
 * two section titles and a list of refresh callbacks. Each mode chip, colour swatch, title and the
 * slider adds a callback to that list. Refresh is then called once before the flyout opens.
 * RunAddIn chooses by file extension between typing a snippet in and starting a new document from
 * a template. BuildRibbonFlyout returns the flyout together with its panel so that callers can
 * fill the panel afterwards.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Pairs of a stored border style value and its shown label; here each label is the same as its
    /// value.
    /// </summary>
    private static readonly (string Value, string Label)[] BorderStyleOptions =
        [("Single", "Single"), ("Double", "Double"), ("Dotted", "Dotted"), ("Dashed", "Dashed")];

    /// <summary>
    /// Builds a new client on each call, with a 15-second timeout so that a request which gets no
    /// answer ends with an error instead of waiting.
    /// </summary>
    private static HttpClient CreateInstallReportClient() => new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The appearance menu: light, dark or system mode, the accent colour and the background pattern.
    /// It stays open, and each choice refreshes it in place.</summary>
    private void ShowAppearanceMenu(Control anchor, MainWindowViewModel viewModel)
    {
        // Every handler in the menu reaches its shared state through this one scope. The slider
        // covers the full hue circle, from 0 to 360 degrees. The colour and pattern titles start
        // empty, and their refreshers fill them in.
        var menu = new AppearanceMenuScope
        {
            refreshers = [], viewModel = viewModel, owner = this, flyout = new Flyout(),
            hueTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) },
            hue = new Slider { Minimum = 0, Maximum = 360 },
            colorTitle = (TextBlock)CreateMenuTitle(string.Empty), patternTitle = (TextBlock)CreateMenuTitle(string.Empty)
        };
        var panel = CreateMenuPanel(260);
        panel.Children.Add(CreateMenuTitle("Mode"));
        var modes = new WrapPanel();
        foreach (var mode in Enum.GetValues<AppearanceMode>())
        {
            // Each chip gets its own scope holding that loop's mode, so its Apply acts on that
            // mode and not on the last one in the loop.
            var chip = new AppearanceModeChipScope { modeChoice = new AppearanceModeScope { mode = mode, label = MainWindowViewModel.AppearanceModeLabel(mode), menu = menu } };
            // The assignment inside the argument keeps the created button on the scope, where
            // RefreshChip can reach it.
            modes.Children.Add(chip.chip = CreateChipButton(chip.modeChoice.label, chip.modeChoice.Apply));
            menu.refreshers.Add(chip.RefreshChip);
        }
        panel.Children.Add(modes);
        panel.Children.Add(menu.colorTitle);
        var colors = new WrapPanel();
        foreach (var color in InterfaceColors.All)
        {
            var check = new ColorPresetCheckScope
            {
                presetChoice = new ColorPresetScope { preset = color, menu = menu },
                check = new TextBlock { Text = "✓", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // The swatch's content is replaced with the tick, which the preset's scope holds for
            // RefreshCheck.
            var swatch = CreateColorButton(color.Accent, color.Name, check.presetChoice.Apply);
            swatch.Content = check.check;
            colors.Children.Add(swatch);
            menu.refreshers.Add(check.RefreshCheck);
        }
        panel.Children.Add(colors);
        // Slider moves go to OnHueChanged, the 150 ms timer's ticks go to OnHueTimerTick, and
        // closing the flyout calls StopHueTimer.
        menu.hue.ValueChanged += menu.OnHueChanged;
        menu.hueTimer.Tick += menu.OnHueTimerTick;
        menu.flyout.Closed += menu.StopHueTimer;
        panel.Children.Add(menu.hue);
        panel.Children.Add(CreateMenuButton("#", "Custom colour…", menu.PromptCustomColor));
        panel.Children.Add(menu.patternTitle);
        var patterns = new WrapPanel();
        foreach (var pattern in InterfacePatterns.All)
            patterns.Children.Add(CreateChipButton(pattern.Item, new PatternScope { pattern = pattern.Pattern, menu = menu }.Apply));
        panel.Children.Add(patterns);
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("↺", "Reset appearance", menu.ResetAppearance));
        // The title and slider refreshers are added after the loops, so they run after the chip
        // and swatch refreshers.
        menu.refreshers.AddRange([menu.RefreshColorTitle, menu.RefreshHueSlider, menu.RefreshPatternTitle]);
        // Runs every refresher once, so the menu reflects the current settings before it is shown.
        menu.Refresh();
        ShowMenuFlyout(anchor, panel, menu.flyout);
    }

    /// <summary>Runs an add-in file: a text snippet is typed in, a template starts a new document.</summary>
    private void RunAddIn(string path, object? editor, MainWindowViewModel viewModel) =>
        _ = SnippetExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())
            ? InsertTextFileAsync(path, viewModel, editor)
            : StartFromTemplateAsync(path, viewModel);

    /// <summary>The font size at the document caret.</summary>
    private double EffectiveFontSize() =>
        _richText.FormatAt(DocumentBodyEditor.CaretOffset).FontSize ?? ((MainWindowViewModel)DataContext!).SelectedDocumentFontSize;

    /// <summary>A flyout holding a menu panel with the given spacing between its items.</summary>
    private (Flyout Flyout, StackPanel Panel) BuildRibbonFlyout(int spacing)
    {
        var panel = CreateMenuPanel(240);
        panel.Spacing = spacing;
        // The panel is returned next to the flyout so the caller can add items to it; the flyout
        // shows it through the menu container.
        return (new Flyout { Content = CreateMenuContainer(panel) }, panel);
    }
}
