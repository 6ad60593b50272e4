using Avalonia.Controls;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    private static readonly (string Value, string Label)[] BorderStyleOptions =
        [("Single", "Single"), ("Double", "Double"), ("Dotted", "Dotted"), ("Dashed", "Dashed")];

    private static HttpClient CreateInstallReportClient() => new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The appearance menu: light, dark or system mode, the accent colour and the background pattern.</summary>
    private void ShowAppearanceMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(260);
        panel.Children.Add(CreateMenuTitle("Mode"));
        foreach (var mode in Enum.GetValues<AppearanceMode>())
            panel.Children.Add(CreateCheckMenuButton("Appearance", MainWindowViewModel.AppearanceModeLabel(mode), viewModel.AppearanceMode == mode,
                () => { flyout.Hide(); viewModel.SetAppearanceMode(mode); }));
        panel.Children.Add(CreateMenuTitle("Colour"));
        foreach (var color in InterfaceColors.All)
            panel.Children.Add(CreateCheckMenuButton("Color", color.Name, viewModel.InterfaceAccent == color.Accent,
                () => { flyout.Hide(); viewModel.SetInterfaceColor(color.Accent); }));
        panel.Children.Add(CreateMenuTitle("Pattern"));
        foreach (var pattern in InterfacePatterns.All)
            panel.Children.Add(CreateCheckMenuButton("Pattern", pattern.Name, viewModel.InterfacePattern == pattern.Pattern,
                () => { flyout.Hide(); viewModel.SetInterfacePattern(pattern.Pattern); }));
        ShowMenuFlyout(anchor, panel, flyout);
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
        return (new Flyout { Content = CreateMenuContainer(panel) }, panel);
    }
}
