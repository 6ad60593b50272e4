/*
 * Builds ribbon controls in code rather than markup: a medium-sized button with an optional split
 * arrow, and a layout that stacks two rows of items. Every binding is a ReflectionBinding resolved
 * by property name against the data context item, so items only need matching properties such as
 * IsChecked, IsSplit, HasLabel, Label and IconKey. Clicks are wired to handlers on the root object
 * taken from the service provider. The row layout supplies panel factories that create a fresh
 * horizontal StackPanel whenever an ItemsControl needs one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Controls;

namespace TriEdit.Avalonia.Views
{
    public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
    {
        private partial class RibbonTemplateBuilders
        {
            public static object BuildMediumButton(IServiceProvider services)
            {
                // The root object from the service provider supplies the click handlers below, so
                // this builder needs services that expose a root object provider.
                var window = GetRootObjectProvider(services).RootObject;
                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };

                var button = new Button();
                stackPanel.Children.Add(button);
                button.Classes.Add("rb");
                button.Classes.Add("rb-medium");
                // Each class is switched on or off by a bound boolean; "!HasLabel" negates the
                // value, so iconOnly applies exactly when there is no label.
                button.BindClass("checked", new ReflectionBinding("IsChecked"), null);
                button.BindClass("split", new ReflectionBinding("IsSplit"), null);
                button.BindClass("iconOnly", new ReflectionBinding("!HasLabel"), null);
                // A binding with no path binds Tag to the data context item itself, so the
                // sender's Tag carries the item into the click handler.
                button.Bind(Control.TagProperty, new ReflectionBinding());
                button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsEnabled"));
                button.Click += window.RibbonButton_Click;
                button.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTip"));

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6.0
                };
                button.Content = content;

                var icon = new RibbonIcon();
                content.Children.Add(icon);
                // Key and Glyph are both bound, so the icon can come from either property of the
                // item.
                icon.Bind(RibbonIcon.KeyProperty, new ReflectionBinding("IconKey"));
                icon.Bind(RibbonIcon.GlyphProperty, new ReflectionBinding("Glyph"));
                icon.Width = 18.0;
                icon.Height = 18.0;

                var textBlock = new TextBlock();
                content.Children.Add(textBlock);
                textBlock.Classes.Add("rb-text");
                textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                // Hides the text under the same condition that adds the iconOnly class, keeping
                // layout and styling consistent.
                textBlock.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasLabel"));
                textBlock.VerticalAlignment = VerticalAlignment.Center;

                var chevron = new RibbonIcon();
                content.Children.Add(chevron);
                chevron.Key = "Chevron";
                chevron.Width = 9.0;
                chevron.Height = 9.0;
                chevron.VerticalAlignment = VerticalAlignment.Center;
                // This chevron sits inside the main button and shows only for drop-down items; the
                // split arrow is a separate button.
                chevron.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDropDown"));

                var menuButton = new Button();
                stackPanel.Children.Add(menuButton);
                menuButton.Classes.Add("rb");
                menuButton.Classes.Add("rb-medium-arrow");
                // The arrow button appears only for split items and routes its clicks to a
                // separate menu handler.
                menuButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSplit"));
                menuButton.Bind(Control.TagProperty, new ReflectionBinding());
                menuButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsEnabled"));
                menuButton.Click += window.RibbonMenuButton_Click;
                var menuToolTip = new ReflectionBinding("Label");
                // StringFormat wraps the label, so a Label of "Paste" gives the tooltip "Paste
                // options".
                menuToolTip.StringFormat = "{0} options";
                menuButton.Bind(ToolTip.TipProperty, menuToolTip);

                var menuChevron = new RibbonIcon();
                menuButton.Content = menuChevron;
                menuChevron.Key = "Chevron";
                menuChevron.Width = 9.0;
                menuChevron.Height = 9.0;

                // The outer horizontal panel holds the main button and the arrow button side by
                // side.
                return stackPanel;
            }
            /// <summary>
            /// Each row is its own ItemsControl, bound to the item's FirstRow and SecondRow
            /// collections respectively.
            /// </summary>
            public static object BuildRowsItem(IServiceProvider services)
            {
                var stackPanel = new StackPanel
                {
                    Spacing = DocumentBodyBottomPadding,
                    Margin = new Thickness(1.0, 0.0, 1.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                var firstRow = new ItemsControl();
                stackPanel.Children.Add(firstRow);
                firstRow.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("FirstRow"));
                // FuncTemplate calls the lambda each time a panel is needed, so each ItemsControl
                // gets its own panel instance.
                firstRow.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildFirstRowPanel(services));

                var secondRow = new ItemsControl();
                stackPanel.Children.Add(secondRow);
                secondRow.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SecondRow"));
                secondRow.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildSecondRowPanel(services));

                return stackPanel;
            }
            public static object BuildFirstRowPanel(IServiceProvider _)
            {
                var panel = new StackPanel();
                // Template priority ranks below a local value, so a local value set on the panel
                // still overrides these defaults.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 1.0, BindingPriority.Template);
                return panel;
            }
            public static object BuildSecondRowPanel(IServiceProvider _)
            {
                // Builds the same panel as the first row, with horizontal orientation and spacing
                // of 1.
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 1.0, BindingPriority.Template);
                return panel;
            }
        }
    }
}
