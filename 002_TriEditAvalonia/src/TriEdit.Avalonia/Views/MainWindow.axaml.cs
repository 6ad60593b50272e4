/*
 * Builds the main window that hosts the presentation, document and workbook editors, and serves as
 * the bridge object for all three. The constructor first creates the undo stacks, renderers and
 * other per-editor state, then loads the markup and runs each Configure step. After that it hooks
 * window-wide keyboard handling, document pointer handling and view-model lifetime events. A
 * ribbon template method assembles, in code, the control tree for one small ribbon item. Each part
 * binds by reflection to properties of whichever item becomes its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Win32;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    #region Constructor

    public MainWindow()
    {
        // State is created before InitializeComponent and the Configure calls, so it already
        // exists when those steps and the handlers they wire run.
        _scaleTimers = [];
        _entranceTimers = [];
        _findHighlightRenderer = new FindHighlightRenderer();
        _footnoteHeights = [];
        _pageSpacingGenerator = new DocumentPageSpacingGenerator();
        _pageBreakMarkerGenerator = new DocumentPageBreakMarkerGenerator();
        _pageSpaceMask = new DocumentPageSpaceMaskRenderer();
        _slideUndo = [];
        _slideRedo = [];
        _slideRich = new RichTextState();
        _ignoredProofingWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _proofingRenderer = new ProofingRenderer();
        _richText = new RichTextState();
        _sheetUndo = [];
        _sheetRedo = [];
        _sheetObjectViews = [];
        _slideZoom = 1;
        InitializeComponent();
        ConfigureRibbon();
        ConfigureDocumentEditor();
        ConfigureRichText();
        ConfigureDocumentPagination();
        ConfigureFindReplace();
        ConfigureTextContextMenus();
        ConfigureWorkbook();
        ConfigurePresentation();
        AttachDashboardTileAnimations();
        // Tunnel routing lets the window see key presses before the focused control, so
        // window-wide shortcuts run even inside editors.
        AddHandler(KeyDownEvent, MainWindow_PreviewKeyDown, RoutingStrategies.Tunnel);
        // The editor's text area handles presses itself, so these listen to handled events too.
        DocumentBodyEditor.AddHandler(PointerPressedEvent, DocumentBodyEditor_PointerPressed, RoutingStrategies.Bubble, true);
        DocumentBodyEditor.AddHandler(PointerReleasedEvent, DocumentBodyEditor_PointerReleased, RoutingStrategies.Bubble, true);
        DocumentBodyEditor.Unloaded += DocumentBodyEditor_Unloaded;
        // Notifications are re-attached whenever the DataContext changes and dropped once the
        // window leaves the visual tree, so an old view model is not left subscribed.
        DataContextChanged += (_, _) => AttachViewModelNotifications();
        DetachedFromVisualTree += (_, _) => DetachViewModelNotifications();
    }

    #endregion

    #region Ribbon Templates

    /// <summary>
    /// Returns a horizontal panel holding the main button and a chevron-only arrow button. The
    /// arrow button shows only for items whose IsSplit is true.
    /// </summary>
    private Control BuildRibbonSmallButtonTemplate()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button();
        button.Classes.Add("rb");
        button.Classes.Add("rb-small");
        // BindClass turns each style class on or off as the item's boolean property changes, so
        // styles can key on checked, split and valuebox.
        button.BindClass("checked", new ReflectionBinding("IsChecked"), null);
        button.BindClass("split", new ReflectionBinding("IsSplit"), null);
        button.BindClass("valuebox", new ReflectionBinding("IsValueBox"), null);
        // A ReflectionBinding with no path binds Tag to the data context itself, so the click
        // handler receives the ribbon item through Tag.
        button.Bind(Control.TagProperty, new ReflectionBinding());
        button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsEnabled"));
        button.Click += RibbonButton_Click;
        button.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTip"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };

        // The Auto row takes the colour bar's 4-pixel height plus its 1-pixel top margin. That
        // leaves 22 - 5 = 17 pixels for the icon row while the bar shows.
        var iconGrid = new Grid
        {
            Width = 18,
            Height = 22,
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        iconGrid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowRowIcon"));

        var icon = new RibbonIcon
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(RibbonIcon.KeyProperty, new ReflectionBinding("IconKey"));
        icon.Bind(RibbonIcon.GlyphProperty, new ReflectionBinding("Glyph"));
        iconGrid.Children.Add(icon);

        var colorBar = new Border
        {
            Height = 4,
            Margin = new Thickness(1, 1, 1, 0),
            CornerRadius = new CornerRadius(1)
        };
        Grid.SetRow(colorBar, 1);
        colorBar.Bind(Border.BackgroundProperty, new ReflectionBinding("ColorBar"));
        colorBar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasColorBar"));
        iconGrid.Children.Add(colorBar);
        content.Children.Add(iconGrid);

        var label = new TextBlock
        {
            Margin = new Thickness(1, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("rb-text");
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        label.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowRowLabel"));
        content.Children.Add(label);

        // The fixed 96-pixel width with ellipsis trimming gives value-box items a steady width;
        // long text is cut with an ellipsis instead of widening the button.
        var valueBox = new TextBlock
        {
            Width = 96,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        valueBox.Classes.Add("rb-text");
        valueBox.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        valueBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsValueBox"));
        content.Children.Add(valueBox);

        var chevron = new RibbonIcon
        {
            Key = "Chevron",
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDropDown"));
        content.Children.Add(chevron);

        button.Content = content;
        panel.Children.Add(button);

        // The arrow button carries the same item as Tag but routes to RibbonMenuButton_Click, so a
        // split item keeps its default action apart from its menu.
        var arrowButton = new Button();
        arrowButton.Classes.Add("rb");
        arrowButton.Classes.Add("rb-small-arrow");
        arrowButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSplit"));
        arrowButton.Bind(Control.TagProperty, new ReflectionBinding());
        arrowButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsEnabled"));
        arrowButton.Click += RibbonMenuButton_Click;
        // StringFormat turns a label such as Paste into the tooltip "Paste options".
        arrowButton.Bind(ToolTip.TipProperty, new ReflectionBinding("Label") { StringFormat = "{0} options" });
        arrowButton.Content = new RibbonIcon
        {
            Key = "Chevron",
            Width = 9,
            Height = 9
        };
        panel.Children.Add(arrowButton);

        return panel;
    }

    #endregion

}
