/*
 * Builds parts of the ribbon in code: a horizontal items panel, a large button with an optional
 * split arrow, and a list of small buttons. Each builder returns a new control tree whose bindings
 * resolve against its data context's "Button" or "Buttons" member, so one tree serves whichever
 * item it is templated for. Clicks go to RibbonButton_Click or RibbonMenuButton_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private Control BuildHorizontalItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Stacks a main button (icon, label, optional chevron) above a separate arrow button that is
    /// shown only when the bound item is split.
    /// </summary>
    private Control BuildRibbonLargeButton()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(1, 0, 1, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        var button = new Button();
        panel.Children.Add(button);
        button.Classes.Add("rb");
        button.Classes.Add("rb-large");
        // The "checked" and "split" classes follow the item's flags, so styles can change the look
        // without code.
        button.BindClass("checked", new ReflectionBinding("Button.IsChecked"), null);
        button.BindClass("split", new ReflectionBinding("Button.IsSplit"), null);
        // Tag holds the whole bound button object, so a shared click handler can tell which item
        // was pressed.
        button.Bind(Control.TagProperty, new ReflectionBinding("Button"));
        button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("Button.IsEnabled"));
        button.Click += RibbonButton_Click;
        button.Bind(ToolTip.TipProperty, new ReflectionBinding("Button.ToolTip"));

        var content = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Content = content;

        var icon = new RibbonIcon();
        content.Children.Add(icon);
        icon.Bind(RibbonIcon.KeyProperty, new ReflectionBinding("Button.IconKey"));
        icon.Bind(RibbonIcon.GlyphProperty, new ReflectionBinding("Button.Glyph"));
        icon.Large = true;
        icon.Width = 28;
        icon.Height = 28;
        icon.HorizontalAlignment = HorizontalAlignment.Center;

        var label = new TextBlock();
        content.Children.Add(label);
        label.Classes.Add("rb-text");
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Button.Label"));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.TextAlignment = TextAlignment.Center;
        // Capping the width at 104 makes long labels end in an ellipsis instead of widening the
        // ribbon group.
        label.MaxWidth = 104;
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        var chevron = new RibbonIcon();
        content.Children.Add(chevron);
        chevron.Key = "Chevron";
        chevron.Width = 9;
        chevron.Height = 9;
        chevron.HorizontalAlignment = HorizontalAlignment.Center;
        // The chevron is visible only while the bound item reports IsDropDown.
        chevron.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Button.IsDropDown"));

        var arrowButton = new Button();
        panel.Children.Add(arrowButton);
        arrowButton.Classes.Add("rb");
        arrowButton.Classes.Add("rb-large-arrow");
        arrowButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Button.IsSplit"));
        arrowButton.Bind(Control.TagProperty, new ReflectionBinding("Button"));
        arrowButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("Button.IsEnabled"));
        arrowButton.Click += RibbonMenuButton_Click;
        // The tooltip is built from the label: "Paste" becomes "Paste options".
        arrowButton.Bind(ToolTip.TipProperty, new ReflectionBinding("Button.Label") { StringFormat = "{0} options" });
        arrowButton.Content = new RibbonIcon
        {
            Key = "Chevron",
            Width = 9,
            Height = 9
        };

        return panel;
    }

    private Control BuildRibbonButtonList()
    {
        var list = new ItemsControl();
        list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Buttons"));
        list.Margin = new Thickness(1, 0, 1, 0);
        list.VerticalAlignment = VerticalAlignment.Top;
        // The template ignores its item argument; the built small button binds to the item through
        // its inherited data context.
        list.ItemTemplate = new FuncDataTemplate<RibbonButtonViewModel>((item, scope) => BuildRibbonSmallButtonTemplate());
        return list;
    }
}
