/*
 * Builds one ribbon group as a bordered two-row grid: the group's items side by side on top, and a
 * caption row with the name and an optional launcher button below, all bound by property path to
 * the border's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    private Border BuildRibbonGroup(RibbonGroupViewModel group)
    {
        // Row 0 takes all spare height for the item buttons, and row 1 sizes itself to the
        // caption.
        Grid content = new() { RowDefinitions = [new RowDefinition(1, GridUnitType.Star), new RowDefinition(0, GridUnitType.Auto)] };
        content.Children.Add(new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 })
        });
        // Equal 18-pixel outer columns keep the label centred in the middle column while leaving
        // the right one for the launcher.
        Grid caption = new()
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = [new ColumnDefinition(18, GridUnitType.Pixel), new ColumnDefinition(1, GridUnitType.Star), new ColumnDefinition(18, GridUnitType.Pixel)],
            Margin = new Thickness(0, 3, 0, 0)
        };
        caption.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Name"), [Grid.ColumnProperty] = 1, Classes = { "ribbon-group-label" } });
        // Visibility follows HasLauncher, and Tag carries the bound Launcher value to the same
        // RibbonButton_Click handler.
        Button launcher = new()
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "rb", "rb-launcher" },
            [!Visual.IsVisibleProperty] = new Binding("HasLauncher"),
            [!Control.TagProperty] = new Binding("Launcher"),
            [!ToolTip.TipProperty] = new Binding("LauncherToolTip"),
            Content = new RibbonIcon { Key = "Launcher", Width = DocumentBodyBottomPadding, Height = DocumentBodyBottomPadding }
        };
        launcher.Click += RibbonButton_Click;
        caption.Children.Add(launcher);
        content.Children.Add(caption);
        return new Border { Classes = { "ribbon-group" }, Child = content };
    }
}
