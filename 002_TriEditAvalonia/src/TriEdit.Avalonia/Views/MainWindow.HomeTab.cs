/*
 * Builds the Home ribbon's font family box, font size box and style button in code for the main
 * window. Each control binds to the DataContext of its enclosing Window through WindowDataBinding,
 * so view-model values appear only once the control sits inside that window's tree. Colours come
 * from resource observables, and user actions go to the window's existing handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.Controls;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    // ------------------------------------------------------------------ Ribbon

    private static ReflectionBinding WindowDataBinding(string path, BindingMode mode = BindingMode.Default) =>
        new ReflectionBinding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            Mode = mode
        };

    /// <summary>
    /// Binding to the resource observable, rather than reading the value once, keeps the property
    /// updating whenever the key resolves to a new value.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    private ComboBox BuildRibbonFontFamilyBox()
    {
        var box = new ComboBox
        {
            Name = "RibbonFontFamilyBox",
            Classes = { "rb-box" },
            Width = 124,
            Margin = new Thickness(0, 0, 4, 0),
        };

        box.Bind(ComboBox.ItemsSourceProperty, WindowDataBinding("DocumentFontFamilies"));
        // TwoWay writes a user's pick back to SelectedDocumentFontFamily, while a value the view
        // model sets still shows in the box.
        box.Bind(ComboBox.SelectedItemProperty, WindowDataBinding("SelectedDocumentFontFamily", BindingMode.TwoWay));
        // Avalonia raises SelectionChanged for selections pushed in by the binding as well as for
        // user picks, so this handler runs in both cases.
        box.SelectionChanged += FontFamilyComboBox_SelectionChanged;
        ToolTip.SetTip(box, "Font (Ctrl+Shift+F)");

        return box;
    }

    private ComboBox BuildRibbonFontSizeBox()
    {
        var box = new ComboBox
        {
            Classes = { "rb-box" },
            Width = 54,
            Margin = new Thickness(0, 0, 4, 0),
        };

        box.Bind(ComboBox.ItemsSourceProperty, WindowDataBinding("DocumentFontSizes"));
        // This box follows the same pattern as the font family box, using the font size lists and
        // SelectedDocumentFontSize.
        box.Bind(ComboBox.SelectedItemProperty, WindowDataBinding("SelectedDocumentFontSize", BindingMode.TwoWay));
        box.SelectionChanged += FontSizeComboBox_SelectionChanged;
        ToolTip.SetTip(box, "Font Size (Ctrl+Shift+P)");

        return box;
    }

    private Button BuildRibbonStyleBox()
    {
        // The MaxWidth of 94 plus the character ellipsis trims long style names, so the fixed
        // 124-wide grid does not grow.
        var styleName = new TextBlock
        {
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 94,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        styleName.Bind(TextBlock.TextProperty, WindowDataBinding("CurrentStyleName"));
        BindResource(styleName, TextBlock.ForegroundProperty, "TriEditRibbonForeground");

        var styleDetail = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 94,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        styleDetail.Bind(TextBlock.TextProperty, WindowDataBinding("CurrentStyleDetail"));
        BindResource(styleDetail, TextBlock.ForegroundProperty, "TriEditRibbonLabel");

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 1,
            Children = { styleName, styleDetail }
        };

        var separator = new Border
        {
            Width = 1,
            Margin = new Thickness(0, 6, 0, 6)
        };
        Grid.SetColumn(separator, 1);
        BindResource(separator, Border.BackgroundProperty, "TriEditRibbonSeparator");

        // The chevron reuses DocumentBodyBottomPadding for both sides, so it stays square at that
        // size.
        var chevron = new RibbonIcon
        {
            Key = "Chevron",
            Width = DocumentBodyBottomPadding,
            Height = DocumentBodyBottomPadding,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(chevron, 2);

        // The labels take the star column, which is whatever is left of the 124 width after the
        // separator and chevron take their Auto widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Width = 124,
            Height = 62,
            Children = { labels, separator, chevron }
        };

        var button = new Button
        {
            Name = "RibbonStyleBox",
            Classes = { "rb", "rb-style" },
            Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = grid
        };

        // No RelativeSource is set here, so the path resolves against the button's own inherited
        // DataContext, not the window's.
        button.Bind(Button.TagProperty, new ReflectionBinding("Button"));
        button.Click += RibbonButton_Click;
        ToolTip.SetTip(button, "Styles");

        return button;
    }
}
