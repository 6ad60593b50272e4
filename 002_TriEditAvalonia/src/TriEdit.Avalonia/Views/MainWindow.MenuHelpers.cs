/*
 * Builds the main window's ribbon flyouts: a text-colour picker, a highlight picker, and themed
 * pieces for general menus (panels, titles, notes, separators, icon buttons, alignment buttons,
 * chips, colour buttons). Both pickers stop with a status message when there is no editor.
 * Otherwise they stack rows and swatches in a StackPanel, and each click handler calls
 * ApplyTextColor or ApplyHighlight and then hides the flyout it belongs to. The menu helpers get
 * their brushes through Themed, bound to resource keys. ShowMenuFlyout wraps a finished panel in
 * the themed container, records the flyout in LastMenuFlyout and opens it at the anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    private void ShowTextColorPicker(global::Avalonia.Controls.Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        // Without an editor there is nothing to colour, so no flyout is built.
        if (editor is null) { viewModel.SetRibbonStatus("Click inside an editable area first."); return; }
        var flyout = new Flyout();
        var panel = new StackPanel { Width = 222, Spacing = 7, Margin = new Thickness(8) };
        // The Automatic row shows a dark preview square, but it passes a null colour to
        // ApplyTextColor rather than a hex value.
        panel.Children.Add(CreateColorMenuRow("Automatic", Color.Parse("#111111"), () => { ApplyTextColor(editor, null, viewModel); flyout.Hide(); }));
        panel.Children.Add(CreateColorSectionLabel("Theme Colors"));
        var theme = new WrapPanel { Width = 212 };
        // Each inner array becomes one vertical column of five swatches, read top to bottom. The
        // 212-wide WrapPanel sets the ten columns side by side.
        string[][] colors = [["#FFFFFF", "#F2F2F2", "#D9D9D9", "#BFBFBF", "#A6A6A6"], ["#000000", "#7F7F7F", "#595959", "#404040", "#262626"],
            ["#E7E6E6", "#D0CECE", "#AEABAB", "#757171", "#3A3838"], ["#44546A", "#D6DCE4", "#ADB9CA", "#8497B0", "#222A35"],
            ["#4472C4", "#D9E2F3", "#B4C6E7", "#8EAADB", "#2F5496"], ["#ED7D31", "#FBE5D5", "#F7CBAC", "#F4B183", "#C55A11"],
            ["#A5A5A5", "#EDEDED", "#DBDBDB", "#C9C9C9", "#7B7B7B"], ["#FFC000", "#FFF2CC", "#FFE599", "#FFD966", "#BF9000"],
            ["#5B9BD5", "#DEEBF6", "#BDD7EE", "#9DC3E6", "#2E75B5"], ["#70AD47", "#E2EFD9", "#C5E0B3", "#A8D08D", "#538135"]];
        foreach (var column in colors)
        {
            var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 4, 0) };
            foreach (var value in column)
                stack.Children.Add(CreateSwatch(value, 16, () => { ApplyTextColor(editor, value, viewModel); flyout.Hide(); }));
            theme.Children.Add(stack);
        }
        panel.Children.Add(theme);
        panel.Children.Add(CreateColorSectionLabel("Standard Colors"));
        var standard = new WrapPanel { Width = 212 };
        string[] standardColors = ["#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050", "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0"];
        for (var i = 0; i < standardColors.Length; i++)
        {
            // The value is copied into a local so that each lambda captures that pass's colour.
            // Capturing i would leave every swatch reading index 10 after the loop, past the end
            // of the array.
            var value = standardColors[i];
            standard.Children.Add(CreateSwatch(value, 18, () => { ApplyTextColor(editor, value, viewModel); flyout.Hide(); }));
        }
        panel.Children.Add(standard);
        panel.Children.Add(CreateColorMenuRow("More Colors...", Color.Parse("#5DADE2"), async () =>
        {
            // The picker is hidden before the prompt opens. Only the final colour comes from the
            // user's answer.
            flyout.Hide(); var html = await PromptWindow.AskAsync(this, "More Colors", "Colour as #RRGGBB", "#2F5496");
            var normalized = TriEdit.Core.Documents.DocumentUnits.NormalizeColor(html);
            // A null answer gives no message. Only non-null text that NormalizeColor turns into
            // null reports the format error.
            if (normalized is not null) ApplyTextColor(editor, normalized, viewModel);
            else if (html is not null) viewModel.SetRibbonStatus("That is not a colour like #2F5496.");
        }));
        // The picker frame uses fixed colours, unlike the menu helpers below, so it does not
        // follow theme resources.
        flyout.Content = new global::Avalonia.Controls.Border { Background = new SolidColorBrush(Color.Parse("#F4F4F4")), BorderBrush = new SolidColorBrush(Color.Parse("#C8C8C8"), 1), BorderThickness = new Thickness(1), Child = panel };
        // When anchor is null the flyout is built but never shown.
        if (anchor is not null) flyout.ShowAt(anchor);
    }
    /// <summary>
    /// Works like the text-colour picker. "No Highlight" passes null, and each entry in
    /// HighlightColors becomes a 22-pixel swatch.
    /// </summary>
    private void ShowTextHighlightPicker(global::Avalonia.Controls.Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        if (editor is null) { viewModel.SetRibbonStatus("Click inside an editable area first."); return; }
        var flyout = new Flyout();
        var panel = new StackPanel { Width = 208, Spacing = 8, Margin = new Thickness(8) };
        panel.Children.Add(CreateColorMenuRow("No Highlight", Colors.White, () => { ApplyHighlight(editor, null, viewModel); flyout.Hide(); }));
        panel.Children.Add(CreateColorSectionLabel("Highlight Colors"));
        var standard = new WrapPanel { Width = 196 };
        foreach (var value in HighlightColors)
        {
            standard.Children.Add(CreateSwatch(value, 22, () => { ApplyHighlight(editor, value, viewModel); flyout.Hide(); }));
        }
        panel.Children.Add(standard);
        flyout.Content = new global::Avalonia.Controls.Border { Background = new SolidColorBrush(Color.Parse("#F4F4F4")), BorderBrush = new SolidColorBrush(Color.Parse("#C8C8C8"), 1), BorderThickness = new Thickness(1), Child = panel };
        if (anchor is not null) flyout.ShowAt(anchor);
    }

    private static global::Avalonia.Controls.Control CreateColorSectionLabel(string text) => new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#666666")) };

    /// <summary>
    /// Returns a flat, borderless, left-aligned button: a 20×20 square filled with the given
    /// colour, followed by the label. A click runs the action.
    /// </summary>
    private static global::Avalonia.Controls.Control CreateColorMenuRow(string label, Color color, Action action)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new global::Avalonia.Controls.Border
        {
            Width = 20,
            Height = 20,
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(Color.Parse("#B7B7B7")),
            BorderThickness = new Thickness(1)
        });
        row.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.Parse("#555555")), VerticalAlignment = VerticalAlignment.Center });
        button.Content = row;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The swatch is filled with Color.Parse(color), which throws on a string it cannot read. The
    /// tooltip shows the raw colour string.
    /// </summary>
    private static Button CreateSwatch(string color, double size, Action action)
    {
        var button = new Button { Width = size, Height = size, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(0), Background = new SolidColorBrush(Color.Parse(color)), BorderBrush = new SolidColorBrush(Color.Parse("#C6C6C6"), 1) };
        ToolTip.SetTip(button, color);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// The property is bound to the resource observable, so the control picks up a new value
    /// whenever that resource changes. The same control is returned so the call can wrap a
    /// constructor inline.
    /// </summary>
    private static T Themed<T>(T control, AvaloniaProperty property, string resourceKey)
        where T : global::Avalonia.Controls.Control
    {
        control.Bind(property, control.GetResourceObservable(resourceKey));
        return control;
    }
    private StackPanel CreateMenuPanel(double width) => new() { Width = width, Spacing = 6, Margin = new Thickness(12) };
    /// <summary>
    /// Border thickness is fixed at 1. The background and border brush come from
    /// TriEditMenuBackground and TriEditMenuBorder.
    /// </summary>
    private global::Avalonia.Controls.Border CreateMenuContainer(global::Avalonia.Controls.Control child)
    {
        var container = new global::Avalonia.Controls.Border { Child = child, BorderThickness = new Thickness(1) };
        Themed(container, global::Avalonia.Controls.Border.BackgroundProperty, "TriEditMenuBackground");
        return Themed(container, global::Avalonia.Controls.Border.BorderBrushProperty, "TriEditMenuBorder");
    }
    private global::Avalonia.Controls.Control CreateMenuTitle(string text) => Themed(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "TriEditMenuText");
    private static TextBlock CreateMenuNote(string text) => Themed(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11 }, TextBlock.ForegroundProperty, "TriEditMenuMutedText");
    private global::Avalonia.Controls.Control CreateMenuSeparator() => Themed(new global::Avalonia.Controls.Border { Height = 1, Margin = new Thickness(0, 4) }, global::Avalonia.Controls.Border.BackgroundProperty, "TriEditMenuSeparator");

    /// <summary>
    /// Passes null for isChecked, so a plain menu button never gets a check mark.
    /// </summary>
    private Button CreateMenuButton(string icon, string label, Action action) => CreateMenuButton(icon, label, null, action);
    private Button CreateCheckMenuButton(string icon, string label, bool isChecked, Action action) => CreateMenuButton(icon, label, isChecked, action);
    /// <summary>
    /// The grid has a 32-wide icon column, a star label column and an Auto check column. For
    /// example, "fx" is two characters, so when RibbonIcons.Has fails it is shown as text. A
    /// five-letter key is always drawn as a RibbonIcon.
    /// </summary>
    private Button CreateMenuButton(string icon, string label, bool? isChecked, Action action)
    {
        // A key longer than a glyph ("#", "↕", "fx", "123") names drawn art, and stays blank where there is none.
        global::Avalonia.Controls.Control iconControl = RibbonIcons.Has(icon) || icon.Length > 3
            ? Themed(new RibbonIcon { Key = icon, Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, RibbonIcon.ForegroundProperty, "TriEditMenuIcon")
            : Themed(new TextBlock { Text = icon, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "TriEditMenuIcon");
        var labelBlock = Themed(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "TriEditMenuText");
        Grid.SetColumn(labelBlock, 1);
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*,Auto") };
        content.Children.Add(iconControl);
        content.Children.Add(labelBlock);
        // Only true adds the check. False and null both leave column 2 empty, and its Auto width
        // then collapses.
        if (isChecked == true)
        {
            var check = Themed(new RibbonIcon { Key = "Check", Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0) }, RibbonIcon.ForegroundProperty, "TriEditMenuIcon");
            Grid.SetColumn(check, 2);
            content.Children.Add(check);
        }
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A small drawing of four bars stands for each alignment. Justify uses four equal 24-wide
    /// bars. The other alignments use ragged widths 24, 15, 20 and 18, placed left, centre or
    /// right.
    /// </summary>
    private Button CreateAlignmentOptionButton(ParagraphAlignment alignment, Action action)
    {
        var button = new Button { Width = 40, Height = 42, Padding = new Thickness(6), Background = Brushes.Transparent };
        Themed(button, Button.BorderBrushProperty, "TriEditMenuOptionBorder");
        // Any value other than Center, Right or Justify falls back to the left-align tooltip. The
        // bars below fall back to left placement in the same way.
        ToolTip.SetTip(button, alignment switch { ParagraphAlignment.Center => "Center (Ctrl+E)", ParagraphAlignment.Right => "Align right (Ctrl+R)", ParagraphAlignment.Justify => "Justify (Ctrl+J)", _ => "Align left (Ctrl+L)" });
        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        foreach (var width in alignment == ParagraphAlignment.Justify ? new[] { 24.0, 24, 24, 24 } : new[] { 24.0, 15, 20, 18 })
        {
            stack.Children.Add(Themed(new global::Avalonia.Controls.Border
            {
                Width = width,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                HorizontalAlignment = alignment switch { ParagraphAlignment.Center => HorizontalAlignment.Center, ParagraphAlignment.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Left }
            }, global::Avalonia.Controls.Border.BackgroundProperty, "TriEditMenuText"));
        }

        button.Content = stack;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Background, border and text are all bound to theme resources, and the margin leaves room for
    /// chips to wrap in a WrapPanel.
    /// </summary>
    private Button CreateChipButton(string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5) };
        Themed(button, Button.BackgroundProperty, "TriEditMenuChipBackground");
        Themed(button, Button.BorderBrushProperty, "TriEditMenuChipBorder");
        Themed(button, Button.ForegroundProperty, "TriEditMenuText");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The fill is the fixed colour passed in, while the border follows the TriEditMenuSwatchBorder
    /// resource. The label is shown only as a tooltip.
    /// </summary>
    private Button CreateColorButton(Color color, string label, Action action)
    {
        var button = new Button
        {
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 7, 7),
            Padding = new Thickness(0),
            Background = new SolidColorBrush(color)
        };
        Themed(button, Button.BorderBrushProperty, "TriEditMenuSwatchBorder");
        ToolTip.SetTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A caller's flyout is reused when given; otherwise a new one is made. Its Content is replaced
    /// by the themed container around the panel.
    /// </summary>
    private void ShowMenuFlyout(global::Avalonia.Controls.Control anchor, StackPanel panel, Flyout? flyout = null)
    {
        flyout ??= new Flyout();
        flyout.Content = CreateMenuContainer(panel);
        // The flyout is recorded before the anchor check, so LastMenuFlyout changes even when
        // nothing is shown.
        LastMenuFlyout = flyout;
        if (anchor is not null) flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Holds the last flyout passed through ShowMenuFlyout. The colour and highlight pickers do not
    /// set it.
    /// </summary>
    internal Flyout? LastMenuFlyout { get; private set; }
    /// <summary>
    /// Keeps only the footnote objects from _richText.Objects(), pairing each with its offset in
    /// the order Objects yields them. ToList makes a separate list, which is empty when there are
    /// no footnotes.
    /// </summary>
    private List<(int Offset, FootnoteObject Footnote)> CurrentFootnotes() => _richText.Objects().Where(item => item.Object is FootnoteObject).Select(item => (item.Offset, (FootnoteObject)item.Object)).ToList();
}
