/*
 * Holds all the state behind the main window and turns dashboard, ribbon and file actions into
 * changes to that state. Opening runs a reader off the UI thread, attaches the path in the
 * workspace service, sets the active kind (which rebuilds the ribbon) and pushes the loaded model
 * into properties and the editor bridges. Saving goes the other way: pending edits are committed
 * and one model is built back from the properties and the document bridge. Generated property
 * hooks chain the derived values, mark the document dirty and re-apply the appearance. Loaders
 * clear IsDirty last, because applying a document through those hooks marks it dirty along the
 * way.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using TriEdit.Avalonia.Appearance;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Presentations;
using TriEdit.Core.Services;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.ViewModels;

/// <summary>
/// Backs MainWindow: the dashboard, the ribbon of commands for the active kind of
/// document, and the recent-file list. The workspace service keeps track of the
/// open document's path and the recent files.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Asks whether to discard unsaved changes; false keeps the document open.</summary>
    public Func<Task<bool>>? ConfirmDiscardChanges { get; set; }

    /// <summary>
    /// Every create, open and save goes through this service, so the dashboard's recent list, the
    /// title and SaveFileName stay in step.
    /// </summary>
    private readonly DocumentWorkspaceService _workspace = new();
    /// <summary>
    /// Null at startup and after CloseCurrentDocumentToDashboard. While it is null, SaveFileName
    /// falls back to a default name, CurrentSavePath is null and ReturnToOpenDocument refuses.
    /// </summary>
    private WorkspaceDocument? _currentDocument;
    /// <summary>
    /// Changing the kind rebuilds the ribbon through OnActiveDocumentKindChanged. It also decides
    /// which editor surface is visible and which extension saves suggest.
    /// </summary>
    [ObservableProperty] private DocumentKind _activeDocumentKind;
    /// <summary>
    /// Icons come from bundled artwork rather than emoji glyphs, so every document
    /// keeps its own image even when no emoji font is installed. Loaded lazily,
    /// then cheap to reuse.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _iconCache = [];

    /// <summary>
    /// Filled by RefreshRibbon with the tab names of the active kind's catalogue.
    /// </summary>
    public ObservableCollection<string> RibbonTabs { get; } = [];
    /// <summary>
    /// Only the commands of the active tab. RefreshRibbonCommands refills it on every tab or kind
    /// change.
    /// </summary>
    public ObservableCollection<WordCommand> RibbonCommands { get; } = [];
    /// <summary>
    /// The groups RibbonLayout.Build lays out from RibbonCommands. The list is rewritten as a
    /// whole, never patched.
    /// </summary>
    public ObservableCollection<RibbonGroupViewModel> RibbonGroups { get; } = [];
    /// <summary>
    /// Built in the constructor before the appearance is applied, because a change of darkness
    /// there calls RefreshRecentDocuments, which clears and refills this list.
    /// </summary>
    public ObservableCollection<AvaloniaRecentDocumentViewModel> RecentDocuments { get; }

    /// <summary>
    /// Maps a command name to the buttons built for it on the current tab. It is cleared and
    /// refilled on each ribbon rebuild, so looking up a command on another tab finds nothing.
    /// </summary>
    private readonly Dictionary<string, List<RibbonButtonViewModel>> _ribbonButtons
        = new(StringComparer.Ordinal);

    /// <summary>The buttons currently materialised for a command, so a document can flip one.</summary>
    public IReadOnlyList<RibbonButtonViewModel> RibbonButtons(string name)
        => _ribbonButtons.TryGetValue(name, out var buttons) ? buttons : [];

    /// <summary>Turn a toggle in the ribbon on or off without touching the command it stands for.</summary>
    public void SetRibbonChecked(string name, bool isChecked)
    {
        // A name with no buttons on the current tab yields an empty list, so nothing happens and
        // nothing here remembers the state for a later rebuild.
        foreach (var button in RibbonButtons(name)) button.IsChecked = isChecked;
    }

    /// <summary>Enable or dim every ribbon button that stands for one command.</summary>
    public void SetRibbonEnabled(string name, bool isEnabled)
    {
        // Uses the same lookup as SetRibbonChecked, so unknown names change nothing.
        foreach (var button in RibbonButtons(name)) button.IsEnabled = isEnabled;
    }

    /// <summary>Repoint a ribbon button's label when its action follows the document.</summary>
    public void SetRibbonLabel(string name, string label)
    {
        // The label is set on each current button. Buttons for commands on other tabs are not in
        // the map and are not touched.
        foreach (var button in RibbonButtons(name)) button.LabelOverride = label;
    }

    [ObservableProperty] private string _currentStyleName = "Normal";
    [ObservableProperty] private string _currentStyleDetail = "Calibri, 11";

    /// <summary>
    /// Every family installed on this machine plus the common Office families,
    /// in alphabetical order.
    /// </summary>
    public ObservableCollection<string> DocumentFontFamilies { get; }
        = new(LoadSystemFontFamilies());

    /// <summary>The point sizes offered in the font size list.</summary>
    public IReadOnlyList<double> DocumentFontSizes { get; } =
        [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 48, 72];

    /// <summary>
    /// Starts true, so the window opens on the dashboard and MarkDirty ignores changes until a
    /// document is started or opened.
    /// </summary>
    [ObservableProperty] private bool _isDashboardVisible = true;
    [ObservableProperty] private string _activeRibbonTab = "Home";
    [ObservableProperty] private string _documentTitle = "Dashboard";
    [ObservableProperty] private string _editorText = string.Empty;
    [ObservableProperty] private string _documentHeader = string.Empty;
    [ObservableProperty] private string _documentFooter = string.Empty;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private bool _isDirty;
    /// <summary>
    /// Set from the saved settings in the constructor. Every later change runs ApplyAppearance
    /// through OnAppearanceModeChanged and saves the settings.
    /// </summary>
    [ObservableProperty] private AppearanceMode _appearanceMode;
    [ObservableProperty] private Color _interfaceAccent = InterfaceColors.Teal.Accent;
    /// <summary>
    /// Unlike mode and accent, a pattern change only saves the setting and does not rebuild the
    /// palette.
    /// </summary>
    [ObservableProperty] private InterfacePattern _interfacePattern;
    /// <summary>
    /// Set while the appearance is being loaded or applied, so the property
    /// changes it makes neither apply it again nor save it.
    /// </summary>
    private bool _applyingAppearance;
    [ObservableProperty] private string _selectedDocumentFontFamily = "Calibri";
    [ObservableProperty] private double _selectedDocumentFontSize = 16;
    /// <summary>
    /// DocumentLineHeight and DocumentLineSpacingLabel are display values that
    /// SetDocumentLineSpacing sets together. DocumentLineSpacing further down is the ratio that is
    /// saved.
    /// </summary>
    [ObservableProperty] private double _documentLineHeight = 22;
    [ObservableProperty] private string _documentLineSpacingLabel = "1.15";
    [ObservableProperty] private bool _isRulerVisible;
    [ObservableProperty] private bool _isPageBorderVisible = true;
    /// <summary>
    /// Weight 1, Solid and this grey make up the on-screen default border. IsPageBorderPrinted
    /// treats exactly this combination as not worth saving.
    /// </summary>
    [ObservableProperty] private double _pageBorderWeight = 1;
    [ObservableProperty] private string _pageBorderStyle = "Solid";
    [ObservableProperty] private Color _pageBorderColor = Color.Parse("#D5D5D5");
    /// <summary>
    /// Derived from DocumentMargins by PaddingFor and recomputed whenever the margins change. That
    /// recomputation replaces any padding set by SetPageBorderPadding.
    /// </summary>
    [ObservableProperty] private Thickness _editorPagePadding = PaddingFor(PageMargins.Normal);
    [ObservableProperty] private bool _showSpreadsheetGridlines = true;
    [ObservableProperty] private bool _isHeaderFooterDesignerVisible;
    [ObservableProperty] private bool _isHeaderDesignerActive = true;
    /// <summary>
    /// Header and footer font sizes are screen pixels. BuildHeaderFooter turns them into points for
    /// the file, and ApplyHeaderFooter turns them back.
    /// </summary>
    [ObservableProperty] private double _headerFontSize = 14;
    [ObservableProperty] private double _footerFontSize = 14;
    [ObservableProperty] private bool _headerIsBold;
    [ObservableProperty] private bool _footerIsBold;
    [ObservableProperty] private bool _headerIsItalic;
    [ObservableProperty] private bool _footerIsItalic;
    [ObservableProperty] private bool _headerHasBorder;
    [ObservableProperty] private bool _footerHasBorder;
    /// <summary>
    /// Decoded bitmaps used only for display. The bytes that are saved live in _headerImageBytes
    /// and _footerImageBytes.
    /// </summary>
    [ObservableProperty] private Bitmap? _headerImage;
    [ObservableProperty] private Bitmap? _footerImage;
    /// <summary>
    /// Page figures the view reports for the status line. WordCountText clamps the shown page
    /// number to DocumentPageCount.
    /// </summary>
    [ObservableProperty] private int _currentPageWordCount;
    [ObservableProperty] private int _documentPageCount = 1;
    [ObservableProperty] private int _currentPageNumber = 1;
    /// <summary>The presentation editor's view: "Normal", or "Present" during a slide show.</summary>
    [ObservableProperty] private string _presentationView = "Normal";
    /// <summary>
    /// Together with IsLandscape, drives DocumentPageWidth and DocumentPageHeight through their
    /// change hooks.
    /// </summary>
    [ObservableProperty] private DocumentPaperSize _paperSize;
    [ObservableProperty] private bool _isLandscape;
    /// <summary>
    /// The palette resources last merged into the application. Keeping them lets the next
    /// ApplyAppearance remove exactly that dictionary before adding the new one.
    /// </summary>
    private ResourceDictionary? _appliedResources;
    /// <summary>
    /// A colour string, or null for none. SetPageColor stores white as null, and
    /// DocumentPageColorBrush paints white for null or unparsable text.
    /// </summary>
    [ObservableProperty] private string? _pageColor;
    [ObservableProperty] private Watermark? _watermark;
    /// <summary>
    /// Raw image bytes, as read from disk or taken from the loaded document, written back unchanged
    /// on save. Null means there is no image.
    /// </summary>
    private byte[]? _headerImageBytes;
    private byte[]? _footerImageBytes;
    /// <summary>
    /// The recent paths last written by RecentFiles.Save. RefreshRecentDocuments compares against
    /// them so the file is rewritten only when the list really changed.
    /// </summary>
    private IReadOnlyList<string> _savedRecentPaths = [];
    /// <summary>
    /// Defaults until an image is read. ReadImageFile sets them from the image's bytes, not from
    /// its extension.
    /// </summary>
    private string _headerImageContentType = "image/png";
    private string _footerImageContentType = "image/png";
    /// <summary>
    /// Citation sources and ink strokes belong to the word document: ApplyRichDocument refills both
    /// lists and BuildRichDocument copies them out.
    /// </summary>
    public ObservableCollection<CitationSource> Sources { get; } = [];
    public ObservableCollection<InkStroke> Ink { get; } = [];

    /// <summary>
    /// Kept in points, as the model stores them. Setting the margins recomputes EditorPagePadding.
    /// </summary>
    [ObservableProperty]
    private PageMargins _documentMargins = PageMargins.Normal;
    /// <summary>
    /// Apart from its default, this is only ever assigned a name returned by DocumentThemes.Find,
    /// in SetTheme and in ApplyRichDocument.
    /// </summary>
    [ObservableProperty]
    private string _themeName = DocumentThemes.Default.Name;
    [ObservableProperty]
    private double _documentLineSpacing = 1.15;
    /// <summary>
    /// Copied from the loaded document's ImportNotice by ApplyRichDocument, so a document without a
    /// notice clears it.
    /// </summary>
    [ObservableProperty]
    private string? _importNotice;
    /// <summary>
    /// Replaced as a whole by StartPresentation and OpenPresentationAsync. SavePresentationAsync
    /// asks the bridge to commit a pending edit before writing it.
    /// </summary>
    [ObservableProperty]
    private PresentationDocument _presentation = PresentationDocument.CreateBlank();
    [ObservableProperty]
    private string _slideStatus = string.Empty;
    /// <summary>
    /// Owned here: replacing it disposes the previous workbook in OnWorkbookChanging. No other code
    /// should keep a reference to a workbook past its replacement.
    /// </summary>
    [ObservableProperty]
    private WorkbookDocument _workbook = WorkbookDocument.CreateBlank();

    /// <summary>What the status bar shows for the spreadsheet's current selection.</summary>
    [ObservableProperty]
    private string _spreadsheetSelectionSummary = string.Empty;

    public MainWindowViewModel()
    {
        // The palette has to exist first, because ApplyAppearance compares the previous palette's
        // darkness with the new one.
        Palette = InterfacePalette.Default;
        if (AppearanceSettings.Load() is { } appearance)
        {
            // With the guard set, the three assignments below fire their change hooks without
            // applying or saving, so the saved settings are read back without being written again.
            _applyingAppearance = true;
            AppearanceMode = appearance.Mode;
            InterfaceAccent = appearance.Accent;
            InterfacePattern = appearance.Pattern;
            _applyingAppearance = false;
        }
        // Paths whose files no longer exist are dropped before the workspace sees them.
        _workspace.LoadRecent(RecentFiles.Load().Where(File.Exists));
        // The list must exist before ApplyAppearance runs, because that method can call
        // RefreshRecentDocuments.
        RecentDocuments = new ObservableCollection<AvaloniaRecentDocumentViewModel>(
            _workspace.RecentDocuments.Select(CreateRecentViewModel));

        // Applied once here, with saving off, for either the loaded settings or the defaults,
        // since the hooks above were muted.
        ApplyAppearance(save: false);

        if (Application.Current is { } application)
        {
            // Only a System appearance follows the OS. The guard keeps this handler from
            // re-entering while an apply is already under way.
            application.ActualThemeVariantChanged += (_, _) =>
            {
                if (AppearanceMode == AppearanceMode.System && !_applyingAppearance)
                    ApplyAppearance(save: false);
            };
        }

        // The ribbon is filled last, for the starting document kind, because no kind change has
        // happened yet to fill it.
        RefreshRibbon();
    }

    /// <summary>
    /// Width and height are computed on each read from the paper size and orientation. The hooks
    /// for those two raise change notifications for both.
    /// </summary>
    public double DocumentPageWidth => DocumentPageSetup.GetPageSize(PaperSize, IsLandscape).Width;
    public double DocumentPageHeight => DocumentPageSetup.GetPageSize(PaperSize, IsLandscape).Height;

    /// <summary>True once the workspace (ribbon + document) is on screen.</summary>
    public bool IsWorkspaceVisible => !IsDashboardVisible;
    /// <summary>
    /// PDFs open in the same rich-text editor surface as word documents.
    /// </summary>
    public bool IsDocumentVisible =>
        IsWorkspaceVisible &&
        ActiveDocumentKind is DocumentKind.Document or DocumentKind.Pdf;
    public bool IsSpreadsheetVisible =>
        IsWorkspaceVisible && ActiveDocumentKind == DocumentKind.Spreadsheet;
    public bool IsPresentationVisible =>
        IsWorkspaceVisible && ActiveDocumentKind == DocumentKind.Presentation;

    /// <summary>
    /// The name this document has on disk, or failing that a name the file save
    /// dialog can default to.
    /// </summary>
    public string SaveFileName =>
        _currentDocument?.Title ?? "Untitled document.docx";

    /// <summary>
    /// The path the document already has on disk, or null while it has never been
    /// saved. Save writes back here without asking again.
    /// </summary>
    public string? CurrentSavePath => _currentDocument?.Path;

    /// <summary>
    /// Keeps the current name and swaps in the active kind's extension. For example, "Budget.csv"
    /// with a spreadsheet active becomes "Budget.xlsx".
    /// </summary>
    public string SuggestedSaveFileName =>
        Path.ChangeExtension(SaveFileName, SuggestedSaveExtension);

    /// <summary>
    /// Any kind other than the three named ones falls back to docx.
    /// </summary>
    public string SuggestedSaveExtension => ActiveDocumentKind switch
    {
        DocumentKind.Pdf => "pdf",
        DocumentKind.Spreadsheet => "xlsx",
        DocumentKind.Presentation => "pptx",
        _ => "docx"
    };

    /// <summary>
    /// The colours actually drawn. <see cref="IsDarkTheme"/> reads from it rather
    /// than being kept beside it, so the two can never disagree.
    /// </summary>
    public InterfacePalette Palette { get; private set; }

    /// <summary>
    /// Which surface the whole interface is drawn on.
    /// Writing it switches to dark or light mode.
    /// </summary>
    public bool IsDarkTheme
    {
        // Read from the palette, so it reports what is actually drawn. In System mode that is the
        // OS's current choice.
        get => Palette.IsDark;
        // Setting this always replaces System with an explicit Light or Dark. The change hook
        // rebuilds the palette synchronously, so reading the property right after returns the new
        // value.
        set => AppearanceMode = value ? AppearanceMode.Dark : AppearanceMode.Light;
    }

    /// <summary>The accent, by name when it is one of the special colours.</summary>
    public string InterfaceColorName => InterfaceColors.NameOf(InterfaceAccent);

    /// <summary>The tool tip of the appearance button: mode and colour.</summary>
    public string ThemeButtonToolTip =>
        $"Appearance: {AppearanceModeLabel(AppearanceMode)}, {InterfaceColorName.ToLowerInvariant()}";

    /// <summary>
    /// Any mode other than Light and System reads as dark, which matches how ApplyAppearance treats
    /// it.
    /// </summary>
    public static string AppearanceModeLabel(AppearanceMode mode) => mode switch
    {
        AppearanceMode.Light => "light",
        AppearanceMode.System => "same as the system",
        _ => "dark"
    };

    /// <summary>
    /// Each read goes through GetKindIcon, so after a theme change the same property returns the
    /// other artwork. NotifyThemeChanged raises all four names.
    /// </summary>
    public Bitmap DocumentIcon => GetKindIcon(DocumentKind.Document);
    public Bitmap PdfIcon => GetKindIcon(DocumentKind.Pdf);
    public Bitmap SpreadsheetIcon => GetKindIcon(DocumentKind.Spreadsheet);
    public Bitmap PresentationIcon => GetKindIcon(DocumentKind.Presentation);
    public IBrush ChromeBackgroundBrush => Palette.ChromeBackground;
    public IBrush TopBarBackgroundBrush => Palette.TopBarBackground;
    public IBrush PageBackgroundBrush => Palette.ChromeBackground;
    public IBrush WorkspaceBackgroundBrush => Palette.WorkspaceBackground;
    public IBrush PanelBackgroundBrush => Palette.PanelBackground;
    public IBrush PanelAltBackgroundBrush => Palette.PanelAltBackground;
    public IBrush StrokeBrush => Palette.Stroke;
    public IBrush PanelStrokeBrush => Palette.PanelStroke;
    public IBrush RibbonBackgroundBrush => Palette.RibbonBackground;
    public IBrush RibbonStrokeBrush => Palette.RibbonStroke;
    public IBrush CanvasBackgroundBrush => Palette.CanvasBackground;
    public IBrush PrimaryTextBrush => Palette.PrimaryText;
    public IBrush SecondaryTextBrush => Palette.SecondaryText;
    public IBrush MutedTextBrush => Palette.MutedText;
    public IBrush SidebarTextBrush => Palette.SidebarText;
    public IBrush SpreadsheetBackgroundBrush => Palette.SpreadsheetBackground;
    public IBrush SpreadsheetHeaderBrush => Palette.SpreadsheetHeader;
    public IBrush SpreadsheetStrokeBrush => Palette.SpreadsheetStroke;

    private static readonly IBrush CellBrushDark = new SolidColorBrush(Color.Parse("#FDFEFE"));
    private static readonly IBrush CellBrushLight = new SolidColorBrush(Color.Parse("#FFFFFF"));
    /// <summary>
    /// The cell fill switches on IsDarkTheme, which is why NotifyThemeChanged raises
    /// SpreadsheetCellBrush along with the palette brushes.
    /// </summary>
    public IBrush SpreadsheetCellBrush => IsDarkTheme ? CellBrushDark : CellBrushLight;
    /// <summary>
    /// The page, its text and the header/footer border keep fixed colours in every theme. Only the
    /// page border follows a setting, PageBorderColor.
    /// </summary>
    public IBrush EditorPageBrush => new SolidColorBrush(Color.Parse("#FFFFFF"));
    public IBrush EditorPageStrokeBrush => new SolidColorBrush(PageBorderColor);
    public IBrush EditorTextBrush => new SolidColorBrush(Color.Parse("#222222"));
    public IBrush EditorSubtleTextBrush => new SolidColorBrush(Color.Parse("#333333"));
    /// <summary>
    /// A hidden border draws nothing, whatever its weight.
    /// </summary>
    public Thickness EditorPageBorderThickness =>
        IsPageBorderVisible ? new Thickness(PageBorderWeight) : new Thickness(0);
    /// <summary>Whether the page border is saved and printed; the default thin grey one only marks the page edge on screen.</summary>
    public bool IsPageBorderPrinted => IsPageBorderVisible && PageBorderWeight > 0
        && (PageBorderWeight, PageBorderStyle, PageBorderColor) != (1, "Solid", Color.Parse("#D5D5D5"));
    public Thickness SpreadsheetGridlineThickness =>
        ShowSpreadsheetGridlines ? new Thickness(1) : new Thickness(0);
    public bool IsFooterDesignerActive => !IsHeaderDesignerActive;
    public string HeaderFooterDesignerTitle => IsHeaderDesignerActive ? "Header" : "Footer";
    /// <summary>
    /// On a spreadsheet or presentation workspace the status line is that editor's own summary;
    /// otherwise it shows page and word counts. With the dashboard up, words are counted in
    /// whatever GetCurrentText returns for the active kind.
    /// </summary>
    public string WordCountText =>
        ActiveDocumentKind == DocumentKind.Spreadsheet && !IsDashboardVisible
            ? SpreadsheetSelectionSummary
            : ActiveDocumentKind == DocumentKind.Presentation && !IsDashboardVisible
                ? SlideStatus
                : $"Page {Math.Min(CurrentPageNumber, DocumentPageCount)} of {DocumentPageCount} | Words: {CountWords(GetCurrentText())} total | Current page: {CurrentPageWordCount}";

    /// <summary>
    /// Bold is drawn SemiBold on screen, while the saved flag stays a plain bool.
    /// </summary>
    public FontWeight HeaderFontWeight => HeaderIsBold ? FontWeight.SemiBold : FontWeight.Normal;
    public FontWeight FooterFontWeight => FooterIsBold ? FontWeight.SemiBold : FontWeight.Normal;
    public FontStyle HeaderFontStyle => HeaderIsItalic ? FontStyle.Italic : FontStyle.Normal;
    public FontStyle FooterFontStyle => FooterIsItalic ? FontStyle.Italic : FontStyle.Normal;
    public Thickness HeaderBorderThickness =>
        HeaderHasBorder ? new Thickness(1) : new Thickness(0);
    public Thickness FooterBorderThickness =>
        FooterHasBorder ? new Thickness(1) : new Thickness(0);
    public IBrush HeaderFooterBorderBrush => new SolidColorBrush(Color.Parse("#6EA7B8"));
    public bool HasHeaderImage => HeaderImage is not null;
    public bool HasFooterImage => FooterImage is not null;

    /// <summary>True when nothing unsaved would be lost, or the user agreed to lose it.</summary>
    public async Task<bool> CanDiscardChangesAsync()
    {
        // A slide or cell edit still being typed makes the work dirty only once committed.
        WorkbookEditor?.CommitPendingEdit();
        PresentationEditor?.CommitPendingEdit();
        // With no confirmation callback attached, unsaved work is discarded without asking.
        if (!IsDirty || ConfirmDiscardChanges is null) return true;
        return await ConfirmDiscardChanges();
    }

    [RelayCommand]
    private async Task NewDocument()
    {
        // Each New command first asks whether to discard unsaved work and does nothing if the
        // answer is no.
        if (!await CanDiscardChangesAsync()) return;
        StartDocument(DocumentKind.Document, string.Empty);
    }

    [RelayCommand]
    private async Task NewPdf()
    {
        if (!await CanDiscardChangesAsync()) return;
        StartDocument(DocumentKind.Pdf, string.Empty);
    }

    [RelayCommand]
    private async Task NewSpreadsheet()
    {
        if (!await CanDiscardChangesAsync()) return;
        StartDocument(DocumentKind.Spreadsheet, string.Empty);
        // StartDocument switches the kind first. The fresh workbook comes after it, and assigning
        // it disposes the old one through OnWorkbookChanging.
        StartWorkbook();
    }

    [RelayCommand]
    private async Task NewPresentation()
    {
        if (!await CanDiscardChangesAsync()) return;
        StartDocument(DocumentKind.Presentation, string.Empty);
        StartPresentation();
    }

    [RelayCommand]
    private void ShowDashboard()
    {
        // The open document stays attached, so ReturnToOpenDocument can bring it back without
        // reloading.
        IsDashboardVisible = true;
        DocumentTitle = "Dashboard";
        StatusText = "Dashboard";
        NotifyViewStateChanged();
        // WordCountText depends on dashboard visibility, and OnIsDashboardVisibleChanged raises
        // only the four view flags.
        OnPropertyChanged(nameof(WordCountText));
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Toggling always lands on an explicit Light or Dark, even from System. The status reads
        // IsDarkTheme after the palette has been rebuilt.
        IsDarkTheme = !IsDarkTheme;
        StatusText = IsDarkTheme ? "Dark mode on." : "Light mode on.";
    }

    /// <summary>Set the appearance directly, from the ribbon's menu.</summary>
    public void SetAppearanceMode(AppearanceMode mode)
    {
        AppearanceMode = mode;
        // Read after the assignment has applied the appearance, so in System mode this reports the
        // dark or light the OS is using right now.
        StatusText = mode == AppearanceMode.System
            ? $"The interface now follows the system ({(IsDarkTheme ? "dark" : "light")} at the moment)."
            : $"{(mode == AppearanceMode.Dark ? "Dark" : "Light")} mode on.";
    }

    /// <summary>Set the interface colour directly, from the ribbon's Display menu.</summary>
    public void SetInterfaceColor(Color accent)
    {
        // Rebuilt from its RGB channels, so any alpha is dropped and the accent is always opaque.
        // The generated setter ignores an unchanged colour, so re-picking the current one does not
        // re-apply the appearance.
        InterfaceAccent = Color.FromRgb(accent.R, accent.G, accent.B);
        // Find matches the accent against the named colours. When nothing matches, the colour is
        // reported as hex instead.
        var named = InterfaceColors.Find(InterfaceAccent);
        StatusText = named is not null
            ? $"{named.Name} interface colour."
            : $"Custom interface colour {InterfaceColors.ToHex(InterfaceAccent)}.";
    }

    /// <summary>Set the interface pattern directly, from the ribbon's Display menu.</summary>
    public void SetInterfacePattern(InterfacePattern pattern)
    {
        InterfacePattern = pattern;
        StatusText = pattern == InterfacePattern.None
            ? "No pattern behind the ribbon."
            : $"{InterfacePatterns.NameOf(pattern)} pattern.";
    }

    /// <summary>Report an action's result in the status bar, marking the document changed when it altered one.</summary>
    public void SetRibbonStatus(string status, bool markDirty = false)
    {
        // MarkDirty returns early on the dashboard, so a status passed with markDirty is not shown
        // there at all.
        if (markDirty) MarkDirty(status);
        else StatusText = status;
    }

    /// <summary>Report a failed action in the status bar.</summary>
    public void SetRibbonError(string message) => StatusText = message;

    /// <summary>Puts a page number in the header ("top") or the footer, taking any other page number out.</summary>
    public void SetPageNumberPlacement(string placement, string format)
    {
        // Both bands are stripped first, so the new field replaces any earlier page number
        // wherever it was.
        var header = WithoutPageNumber(DocumentHeader);
        var footer = WithoutPageNumber(DocumentFooter);
        // Any placement other than "top" goes to the footer. Existing text keeps its place and the
        // field follows two spaces: for example, header "Report" with "Page {PAGE}" becomes
        // "Report  Page {PAGE}".
        if (placement == "top") header = string.IsNullOrWhiteSpace(header) ? format : header + "  " + format;
        else footer = string.IsNullOrWhiteSpace(footer) ? format : footer + "  " + format;
        DocumentHeader = header;
        DocumentFooter = footer;
        MarkDirty("Page numbers updated.");
    }

    public void RemovePageNumber()
    {
        DocumentHeader = WithoutPageNumber(DocumentHeader);
        DocumentFooter = WithoutPageNumber(DocumentFooter);
        MarkDirty("Page numbers removed.");
    }

    /// <summary>
    /// Each field is removed, ignoring case, from whatever the previous removal left, in array
    /// order, and the ends are then trimmed. For example, "Report  page {page}" becomes "Report".
    /// Null text counts as empty.
    /// </summary>
    private static string WithoutPageNumber(string? text) =>
        new[] { PageNumberFormats.PageOfTotal, "Page {PAGE}", PageNumberFormats.Simple, "{NUMPAGES}" }
            .Aggregate(text ?? string.Empty, (rest, field) => rest.Replace(field, string.Empty, StringComparison.OrdinalIgnoreCase))
            .Trim();

    /// <summary>
    /// Counts only the words on the page around the caret, as sliced by GetCurrentPageText. Null
    /// text counts as empty.
    /// </summary>
    public void UpdateCurrentPageWordCount(string text, int caretIndex)
        => CurrentPageWordCount = CountWords(GetCurrentPageText(text ?? string.Empty, caretIndex));

    public void UpdateCurrentPage(int pageNumber, string pageText)
    {
        // Page numbers below 1 are raised to 1. The status line further clamps the number to the
        // page count.
        CurrentPageNumber = Math.Max(1, pageNumber);
        CurrentPageWordCount = CountWords(pageText ?? string.Empty);
    }

    public void SetPaperSize(DocumentPaperSize size)
    {
        PaperSize = size;
        // The page width and height hooks fire from the assignment before the document is marked
        // changed.
        MarkDirty($"Page size set to {DocumentPageSetup.GetLabel(size)}.");
    }

    public void SetOrientation(bool landscape)
    {
        IsLandscape = landscape;
        MarkDirty(landscape ? "Orientation set to landscape." : "Orientation set to portrait.");
    }

    /// <summary>Return from the dashboard to the document already open.</summary>
    public bool ReturnToOpenDocument()
    {
        // Moves only from the dashboard back to a document that is still attached. After a close
        // it returns false, so the caller can start or open another document.
        if (!IsDashboardVisible || _currentDocument is null) return false;
        IsDashboardVisible = false;
        DocumentTitle = _currentDocument.Title;
        StatusText = _currentDocument.Title;
        return true;
    }

    /// <summary>
    /// Discards the current document and returns to the dashboard, with a blank
    /// workbook and presentation in place of the ones that were open.
    /// </summary>
    public void CloseCurrentDocumentToDashboard()
    {
        // Already on the dashboard, so there is nothing to close. A document that ShowDashboard
        // left attached stays attached.
        if (IsDashboardVisible)
        {
            StatusText = "Dashboard";
            return;
        }

        // The dashboard is raised before the resets below, so MarkDirty ignores the changes they
        // make. IsDirty is still cleared explicitly afterwards.
        IsDashboardVisible = true;
        IsHeaderFooterDesignerVisible = false;
        _currentDocument = null;
        DocumentTitle = "Dashboard";
        // Goes through ApplyRichDocument, so an attached document bridge is handed the blank
        // defaults too. ActiveDocumentKind is left unchanged, so the ribbon and
        // CreateNewForActiveKind keep the last kind.
        ResetDocumentSettings();
        EditorText = string.Empty;
        // A blank workbook and presentation replace the open ones, and the old workbook is
        // disposed by OnWorkbookChanging.
        StartWorkbook();
        StartPresentation();
        IsDirty = false;
        StatusText = "Closed current document.";
        OnPropertyChanged(nameof(SaveFileName));
        OnPropertyChanged(nameof(CurrentSavePath));
        OnPropertyChanged(nameof(SuggestedSaveFileName));
        OnPropertyChanged(nameof(SuggestedSaveExtension));
        OnPropertyChanged(nameof(WordCountText));
        // Refreshes the recent list, and writes it to disk only if its paths changed.
        RefreshRecentDocuments();
        NotifyViewStateChanged();
    }

    /// <summary>
    /// Every branch runs the full New command, discard prompt included.
    /// </summary>
    public Task CreateNewForActiveKind() => ActiveDocumentKind switch
    {
        DocumentKind.Pdf => NewPdf(),
        DocumentKind.Spreadsheet => NewSpreadsheet(),
        DocumentKind.Presentation => NewPresentation(),
        _ => NewDocument()
    };

    /// <summary>
    /// The label and height always change. The saved ratio changes only when the label parses as an
    /// invariant number: "1.5" gives 1.5, while a label such as "Single" leaves the previous ratio.
    /// </summary>
    public void SetDocumentLineSpacing(string ratio, double height)
    {
        DocumentLineSpacingLabel = ratio;
        DocumentLineHeight = height;
        if (double.TryParse(ratio, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            DocumentLineSpacing = value;
        MarkDirty($"Line spacing set to {ratio}.");
    }

    public void TogglePageBorder()
    {
        // Toggling the page's own border counts as a document change, because a visible
        // non-default border is saved.
        IsPageBorderVisible = !IsPageBorderVisible;
        MarkDirty(IsPageBorderVisible ? "Page border shown." : "Page border hidden.");
    }

    public void SetPageBorderWeight(double weight)
    {
        // Negative weights become 0, and a weight of 0 also hides the border. For example, 1.5
        // reports "Border weight set to 1.5." and 2 reports "2.".
        PageBorderWeight = Math.Max(0, weight);
        IsPageBorderVisible = PageBorderWeight > 0;
        MarkDirty(PageBorderWeight > 0
            ? $"Border weight set to {PageBorderWeight:0.#}."
            : "Page border removed.");
    }

    public void SetPageBorderStyle(string style)
    {
        PageBorderStyle = style;
        // Only the style name "None", in any case, hides the border; every other style shows it.
        IsPageBorderVisible = !string.Equals(style, "None", StringComparison.OrdinalIgnoreCase);
        MarkDirty($"Border style set to {style}.");
    }

    public void SetPageBorderColor(string label, Color color)
    {
        PageBorderColor = color;
        // Picking a colour always shows the border, even if it was hidden.
        IsPageBorderVisible = true;
        MarkDirty($"Border color set to {label}.");
    }

    public void SetPageBorderPadding(string label, Thickness padding)
    {
        // This padding holds only until the margins next change, because OnDocumentMarginsChanged
        // recomputes it.
        EditorPagePadding = padding;
        MarkDirty($"Page padding set to {label}.");
    }

    public void ToggleRuler()
    {
        // The ruler and gridlines are view settings. They report in the status bar but do not mark
        // the document changed.
        IsRulerVisible = !IsRulerVisible;
        StatusText = IsRulerVisible ? "Ruler shown." : "Ruler hidden.";
    }

    public void ToggleSpreadsheetGridlines()
    {
        ShowSpreadsheetGridlines = !ShowSpreadsheetGridlines;
        StatusText = ShowSpreadsheetGridlines ? "Gridlines shown." : "Gridlines hidden.";
    }

    public async Task ExportPdfAsync(string path)
    {
        // Each branch needs the matching bridge attached and the matching active kind. PDFs export
        // through the word document editor.
        if (DocumentEditor is { } editor &&
            ActiveDocumentKind is DocumentKind.Document or DocumentKind.Pdf)
        {
            await editor.ExportPdfAsync(path);
        }
        else if (WorkbookEditor is { } sheets && ActiveDocumentKind == DocumentKind.Spreadsheet)
            await sheets.ExportPdfAsync(path);
        else if (PresentationEditor is { } slides && ActiveDocumentKind == DocumentKind.Presentation)
            await slides.ExportPdfAsync(path);
        StatusText = $"Exported {Path.GetFileName(path)}";
    }
    public async Task<string> CreatePrintablePdfAsync()
    {
        // Characters not allowed in file names are cut out and the pieces joined with underscores.
        // For example, "Q1" and "Q2" with one invalid character between them become "Q1_Q2".
        var safe = string.Join("_", (DocumentTitle ?? "TriEdit Document").Split(Path.GetInvalidFileNameChars()));
        // A title reduced to blanks or nothing falls back to the default name.
        if (string.IsNullOrWhiteSpace(safe)) safe = "TriEdit Document";
        // The 32-hex-digit GUID suffix gives each call its own temporary file, so printing twice
        // does not overwrite the first PDF.
        var path = Path.Combine(Path.GetTempPath(), safe + "-" + Guid.NewGuid().ToString("N") + ".pdf");
        await ExportPdfAsync(path);
        return path;
    }

    public void OpenHeaderDesigner()
    {
        // The active band is chosen before the designer is shown, so it opens on the header.
        IsHeaderDesignerActive = true;
        IsHeaderFooterDesignerVisible = true;
        StatusText = "Header designer opened.";
    }

    public void OpenFooterDesigner()
    {
        IsHeaderDesignerActive = false;
        IsHeaderFooterDesignerVisible = true;
        StatusText = "Footer designer opened.";
    }

    [RelayCommand]
    public void CloseHeaderFooterDesigner()
    {
        IsHeaderFooterDesignerVisible = false;
        StatusText = "Header and footer designer closed.";
    }

    public void SetHeaderImage(string path)
    {
        // The bitmap is decoded before the bytes are read, so a file that fails to decode throws
        // here and leaves both the image and the stored bytes as they were.
        HeaderImage = LoadImage(path);
        (_headerImageBytes, _headerImageContentType) = ReadImageFile(path);
        MarkDirty("Header image added.");
    }

    public void SetFooterImage(string path)
    {
        FooterImage = LoadImage(path);
        (_footerImageBytes, _footerImageContentType) = ReadImageFile(path);
        MarkDirty("Footer image added.");
    }

    public void ClearHeaderImage()
    {
        // The bitmap and the bytes are cleared together, so the screen and the saved file agree.
        HeaderImage = null;
        _headerImageBytes = null;
        MarkDirty("Header image removed.");
    }

    public void ClearFooterImage()
    {
        FooterImage = null;
        _footerImageBytes = null;
        MarkDirty("Footer image removed.");
    }
    public async Task OpenPathAsync(string path)
    {
        // The kind comes from the path. Anything that is not a word document, PDF or spreadsheet
        // is opened as a presentation.
        var kind = DocumentWorkspaceService.GetKindFromPath(path);
        if (kind is DocumentKind.Document or DocumentKind.Pdf)
        {
            // A failed open has already put its error in the status bar. It returns here, leaving
            // the recent list and the save names as they were.
            if (!await OpenWordDocumentAsync(path, kind)) return;
        }
        else if (kind == DocumentKind.Spreadsheet)
        {
            if (!await OpenWorkbookAsync(path)) return;
        }
        else if (!await OpenPresentationAsync(path)) return;

        RefreshRecentDocuments();
        OnPropertyChanged(nameof(SaveFileName));
        OnPropertyChanged(nameof(CurrentSavePath));
        OnPropertyChanged(nameof(SuggestedSaveFileName));
        OnPropertyChanged(nameof(SuggestedSaveExtension));
        OnPropertyChanged(nameof(WordCountText));
    }

    public async Task SavePathAsync(string path)
    {
        // The writer follows the active kind, and each writer handles a .pdf path by exporting
        // instead.
        if (ActiveDocumentKind is DocumentKind.Document or DocumentKind.Pdf)
            await SaveWordDocumentAsync(path);
        else if (ActiveDocumentKind == DocumentKind.Spreadsheet)
            await SaveWorkbookAsync(path);
        else if (ActiveDocumentKind == DocumentKind.Presentation)
            await SavePresentationAsync(path);

        // A kind with no workspace document yet gets one now, so the path has something to attach
        // to. If a writer above throws, none of this runs: the path is not attached and the
        // document stays dirty.
        _currentDocument ??= _workspace.Create(ActiveDocumentKind);
        _workspace.AttachPath(_currentDocument, path);
        DocumentTitle = _currentDocument.Title;
        OnPropertyChanged(nameof(SaveFileName));
        OnPropertyChanged(nameof(CurrentSavePath));
        OnPropertyChanged(nameof(SuggestedSaveFileName));
        OnPropertyChanged(nameof(SuggestedSaveExtension));
        RefreshRecentDocuments();
        IsDirty = false;
        StatusText = $"Saved {Path.GetFileName(path)}";
    }

    private void StartDocument(DocumentKind kind, string seedText)
    {
        _currentDocument = _workspace.Create(kind);
        // Setting the kind rebuilds the ribbon and swaps the visible editor through the change
        // hooks.
        ActiveDocumentKind = kind;
        IsDashboardVisible = false;
        DocumentTitle = _currentDocument.Title;
        // Word documents and PDFs get default page settings. A seed text, when one is given,
        // becomes the body.
        if (kind is DocumentKind.Document or DocumentKind.Pdf)
        {
            ResetDocumentSettings();
            if (seedText.Length > 0) ApplyRichDocument(RichDocument.FromPlainText(seedText));
        }
        else EditorText = string.Empty;

        RefreshRecentDocuments();
        // Cleared after the steps above, which mark the document dirty through the change hooks
        // once the dashboard is hidden.
        IsDirty = false;
        StatusText = $"Created {_currentDocument.Title}";
        OnPropertyChanged(nameof(SaveFileName));
        OnPropertyChanged(nameof(CurrentSavePath));
        OnPropertyChanged(nameof(SuggestedSaveFileName));
        OnPropertyChanged(nameof(SuggestedSaveExtension));
        OnPropertyChanged(nameof(WordCountText));
    }

    /// <summary>
    /// Rebuilds every tab and group for the active document kind from `CommandCatalogs`,
    /// keeping the active tab when the new kind has it.
    /// </summary>
    private void RefreshRibbon()
    {
        var tabs = ActiveDocumentKind switch
        {
            DocumentKind.Spreadsheet => CommandCatalogs.SpreadsheetTabs,
            DocumentKind.Presentation => CommandCatalogs.PresentationTabs,
            _ => CommandCatalogs.WordTabs
        };

        RibbonTabs.Clear();
        foreach (var tab in tabs)
            RibbonTabs.Add(tab);
        // If the current tab does not exist for the new kind, Home is chosen, then the first tab,
        // then "File" when the catalogue has none. That assignment rebuilds the commands through
        // its hook.
        if (!RibbonTabs.Contains(ActiveRibbonTab)) ActiveRibbonTab = RibbonTabs.Contains("Home") ? "Home" : RibbonTabs.FirstOrDefault() ?? "File";
        // Still needed when the tab name is kept, because the same name then holds another kind's
        // commands.
        RefreshRibbonCommands();
    }

    private void RefreshRibbonCommands()
    {
        // Commands and dialog launchers come from the active kind's catalogue. Word documents and
        // PDFs share one catalogue.
        var commands = ActiveDocumentKind switch
        {
            DocumentKind.Spreadsheet => CommandCatalogs.SpreadsheetCommands,
            DocumentKind.Presentation => CommandCatalogs.PresentationCommands,
            _ => CommandCatalogs.WordCommands
        };
        var launchers = ActiveDocumentKind switch
        {
            DocumentKind.Spreadsheet => CommandCatalogs.SpreadsheetDialogLaunchers,
            DocumentKind.Presentation => CommandCatalogs.PresentationDialogLaunchers,
            _ => CommandCatalogs.WordDialogLaunchers
        };

        RibbonCommands.Clear();
        // Only the active tab's commands are kept, matched by exact tab name.
        foreach (var command in commands.Where(command => command.Tab == ActiveRibbonTab))
            RibbonCommands.Add(command);

        RibbonGroups.Clear();
        // The button map is emptied before Build refills it, so afterwards it holds only buttons
        // from the new layout.
        _ribbonButtons.Clear();
        foreach (var group in RibbonLayout.Build(RibbonCommands, launchers, _ribbonButtons))
            RibbonGroups.Add(group);
        // Raised after both collections are complete, so handlers already see the new buttons
        // through RibbonButtons.
        RibbonRebuilt?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires after RibbonGroups has been rewritten, so the view can re-apply off-screen state.</summary>
    public event EventHandler? RibbonRebuilt;

    /// <summary>
    /// Any style change counts as a document change and shows this status.
    /// </summary>
    public void MarkStylesChanged() => MarkDirty("Styles changed.");

    public void StartDocumentFrom(RichDocument document, string status)
    {
        // Starts a blank document, applies the given one, then marks it dirty: it has no file yet,
        // so closing it would lose it.
        StartDocument(DocumentKind.Document, string.Empty);
        ApplyRichDocument(document);
        IsDirty = true;
        StatusText = status;
    }

    private void RefreshRecentDocuments()
    {
        // Rebuilt from the workspace each time, so the icons are recreated for the current theme.
        RecentDocuments.Clear();
        foreach (var document in _workspace.RecentDocuments)
            RecentDocuments.Add(CreateRecentViewModel(document));
        OnPropertyChanged(nameof(HasNoRecentDocuments));
        var paths = _workspace.RecentPaths;
        // Written only when the path sequence differs, order included, from the last one saved.
        // Refreshes caused only by a theme change leave the file alone.
        if (!paths.SequenceEqual(_savedRecentPaths))
        {
            RecentFiles.Save(paths);
            _savedRecentPaths = paths;
        }
    }

    public bool HasNoRecentDocuments => RecentDocuments.Count == 0;

    /// <summary>The window opens the path; the workspace service stays window-free.</summary>
    public Func<string, Task>? OpenFileFromRecent { get; set; }

    [RelayCommand]
    private async Task OpenRecent(AvaloniaRecentDocumentViewModel? item)
    {
        // No item, or an item without a path, does nothing.
        var path = item?.Document.Path;
        if (path is null) return;
        if (!File.Exists(path))
        {
            // A file that has vanished is taken off the list and the list is saved, instead of
            // trying to open it.
            _workspace.RemoveRecent(item!.Document);
            RefreshRecentDocuments();
            StatusText = $"{item.Title} is no longer at {path}, so it was taken off the Recent list.";
            return;
        }
        // When the window supplies its own opener, it receives the path, and the discard prompt
        // below is not run here.
        if (OpenFileFromRecent is not null)
        {
            await OpenFileFromRecent(path);
            return;
        }
        // Without a window opener, unsaved work is confirmed here before opening.
        if (!await CanDiscardChangesAsync()) return;
        await OpenPathAsync(path);
    }

    private AvaloniaRecentDocumentViewModel CreateRecentViewModel(WorkspaceDocument document) =>
        new(document, GetKindIcon(document.Kind));

    /// <summary>
    /// The text that words are counted from: the first worksheet written as comma-delimited text,
    /// the presentation's plain text, or the editor text. First expects the workbook to hold at
    /// least one sheet.
    /// </summary>
    private string GetCurrentText() => ActiveDocumentKind switch
    {
        DocumentKind.Spreadsheet => WorkbookFiles.WriteDelimited(
            Workbook.Workbook.Worksheets.First(), ','),
        DocumentKind.Presentation => Presentation.PlainText,
        _ => EditorText
    };

    /// <summary>Nothing is marked changed while the dashboard is showing.</summary>
    private void MarkDirty(string? status = null)
    {
        // On the dashboard neither the dirty flag nor the status changes, even when a status was
        // passed.
        if (IsDashboardVisible) return;

        IsDirty = true;
        // A null or blank status leaves the status bar as it is; the text and header hooks call it
        // this way.
        if (!string.IsNullOrWhiteSpace(status)) StatusText = status;
    }

    private void NotifyViewStateChanged()
    {
        // These four derived flags depend on IsDashboardVisible and ActiveDocumentKind, and the
        // hooks for both call this method.
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        OnPropertyChanged(nameof(IsDocumentVisible));
        OnPropertyChanged(nameof(IsSpreadsheetVisible));
        OnPropertyChanged(nameof(IsPresentationVisible));
    }

    /// <summary>
    /// Resolves the appearance mode for the current system setting and pushes the
    /// result to Application.RequestedThemeVariant. Re-run on startup and when the
    /// OS theme changes while the app is still on 'System'.
    /// </summary>
    private void ApplyAppearance(bool save = true)
    {
        // Re-entrant calls, including those from change hooks during loading, return at once. The
        // finally clause always lowers the guard again.
        if (_applyingAppearance) return;
        _applyingAppearance = true;
        try
        {
            if (Application.Current is { } application)
            {
                // System maps to ThemeVariant.Default, which lets Avalonia follow the OS. The
                // variant actually in use is read back just below.
                application.RequestedThemeVariant = AppearanceMode switch
                {
                    AppearanceMode.Light => ThemeVariant.Light,
                    AppearanceMode.System => ThemeVariant.Default,
                    _ => ThemeVariant.Dark
                };
            }

            // Darkness for the palette. In System mode it is whatever the application resolved,
            // and it is false when there is no application.
            var dark = AppearanceMode switch
            {
                AppearanceMode.Light => false,
                AppearanceMode.System => Application.Current?.ActualThemeVariant == ThemeVariant.Dark,
                _ => true
            };

            // Kept to tell whether the darkness changed, which decides the extra notifications
            // below.
            var previous = Palette;
            Palette = InterfacePalette.Create(dark, InterfaceAccent);

            // Swap the palette's resources into the application. Removing the set
            // applied last keeps repeated appearance changes from stacking up.
            if (Application.Current is { } resourceOwner)
            {
                // Removing the previous dictionary before adding the new one leaves a single
                // palette dictionary from this class merged in, however many times this runs.
                var merged = resourceOwner.Resources.MergedDictionaries;
                if (_appliedResources is not null) merged.Remove(_appliedResources);
                _appliedResources = Palette.Resources;
                merged.Add(_appliedResources);
            }

            OnPropertyChanged(nameof(Palette));
            OnPropertyChanged(nameof(InterfaceColorName));
            // IsDarkTheme is announced only when the palette actually flips between light and
            // dark. An accent change alone does not raise it.
            if (previous.IsDark != dark)
            {
                OnPropertyChanged(nameof(IsDarkTheme));
                // The recent list's icons follow the theme too.
                RefreshRecentDocuments();
            }

            NotifyThemeChanged();
            // Saving is skipped at startup and on OS theme changes, so following the system does
            // not rewrite the settings file.
            if (save) AppearanceSettings.Save(AppearanceMode, InterfaceAccent, InterfacePattern);
        }
        finally { _applyingAppearance = false; }
    }

    /// <summary>
    /// Icons and the workbook brushes derive from the palette, so every consumer
    /// has to be told the palette changed, not only the views that read it directly.
    /// </summary>
    private void NotifyThemeChanged()
    {
        // Raised on every apply, dark or not, because an accent change alone already alters the
        // palette brushes and the colour name in the tool tip.
        OnPropertyChanged(nameof(ThemeButtonToolTip));
        OnPropertyChanged(nameof(DocumentIcon));
        OnPropertyChanged(nameof(PdfIcon));
        OnPropertyChanged(nameof(SpreadsheetIcon));
        OnPropertyChanged(nameof(PresentationIcon));
        OnPropertyChanged(nameof(ChromeBackgroundBrush));
        OnPropertyChanged(nameof(TopBarBackgroundBrush));
        OnPropertyChanged(nameof(PageBackgroundBrush));
        OnPropertyChanged(nameof(WorkspaceBackgroundBrush));
        OnPropertyChanged(nameof(PanelBackgroundBrush));
        OnPropertyChanged(nameof(PanelAltBackgroundBrush));
        OnPropertyChanged(nameof(StrokeBrush));
        OnPropertyChanged(nameof(PanelStrokeBrush));
        OnPropertyChanged(nameof(RibbonBackgroundBrush));
        OnPropertyChanged(nameof(RibbonStrokeBrush));
        OnPropertyChanged(nameof(CanvasBackgroundBrush));
        OnPropertyChanged(nameof(PrimaryTextBrush));
        OnPropertyChanged(nameof(SecondaryTextBrush));
        OnPropertyChanged(nameof(MutedTextBrush));
        OnPropertyChanged(nameof(SidebarTextBrush));
        OnPropertyChanged(nameof(SpreadsheetBackgroundBrush));
        OnPropertyChanged(nameof(SpreadsheetHeaderBrush));
        OnPropertyChanged(nameof(SpreadsheetStrokeBrush));
        OnPropertyChanged(nameof(SpreadsheetCellBrush));
    }

    /// <summary>
    /// Light artwork on dark themes, dark artwork on light themes. An unknown kind
    /// falls back to the document artwork, never nothing.
    /// </summary>
    private Bitmap GetKindIcon(DocumentKind kind)
    {
        // Artwork is picked for contrast, so a dark theme loads the light variant. For example, a
        // spreadsheet on a dark theme uses Assets/spreadsheet-light.png.
        var theme = IsDarkTheme ? "light" : "dark";
        var path = kind switch
        {
            DocumentKind.Pdf => $"Assets/pdf-{theme}.png",
            DocumentKind.Spreadsheet => $"Assets/spreadsheet-{theme}.png",
            DocumentKind.Presentation => $"Assets/presentation-{theme}.png",
            _ => $"Assets/document-{theme}.png"
        };

        // The cache key is the full asset path, so each kind and theme variant is loaded at most
        // once. After a theme flip the other variant is loaded only the first time.
        if (_iconCache.TryGetValue(path, out var cached)) return cached;

        var assembly = typeof(MainWindowViewModel).Assembly.GetName().Name;
        // The escaped assembly name is the host of the avares URI, which points at the asset
        // bundled in this assembly.
        using var stream = AssetLoader.Open(new Uri($"avares://{Uri.EscapeDataString(assembly!)}/{path}"));
        var icon = new Bitmap(stream);
        // Cached bitmaps are shared by every caller and kept for the life of this view model.
        _iconCache[path] = icon;
        return icon;
    }

    /// <summary>
    /// Decodes straight from the file path, so decoding errors reach the caller.
    /// </summary>
    private static Bitmap LoadImage(string path) => new(path);

    /// <summary>Every font installed here, plus the families Office users ask for even when absent.</summary>
    private static IReadOnlyList<string> LoadSystemFontFamilies()
    {
        var system = Array.Empty<string>();
        // Any failure to read the system fonts leaves only the fallback families.
        try { system = FontManager.Current.SystemFonts.Select(font => font.Name).ToArray(); }
        catch { /* no font manager to ask yet; the fallbacks still list */ }
        // Distinct keeps the first spelling it sees, so an installed font's own capitalisation
        // wins over the fallback entry. Blank names are dropped, and the result is sorted
        // case-insensitively in the current culture.
        return system
            .Concat(OfficeFonts)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// These are offered even when not installed, so documents that use them still find their
    /// family in the list.
    /// </summary>
    private static readonly string[] OfficeFonts =
    [
        "Calibri", "Calibri Light", "Aptos", "Aptos Display", "Arial", "Segoe UI",
        "Times New Roman", "Georgia", "Verdana", "Tahoma", "Courier New",
        "Cambria", "Century Gothic"
    ];

    /// <summary>
    /// After page-break marker lines are removed, a run of letters or digits counts as one word,
    /// optionally joined once by a straight or curly apostrophe or a hyphen. For example, "don't
    /// stop" is 2 words, "well-known" is 1, and "a-b-c" is 2 ("a-b" and "c").
    /// </summary>
    private static int CountWords(string text) =>
        Regex.Matches(RemovePageBreakMarkers(text), @"[\p{L}\p{N}]+(?:['’-][\p{L}\p{N}]+)?").Count;

    /// <summary>
    /// The text of the page the caret is on: the slice between page-break markers
    /// when the text has any, otherwise a fixed run of lines.
    /// </summary>
    private static string GetCurrentPageText(string text, int caretIndex)
    {
        // Empty text has no page. A caret outside the text is clamped to its ends.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        caretIndex = Math.Clamp(caretIndex, 0, text.Length);
        // Uses the same marker pattern that CountWords strips, so slicing and counting agree.
        var markers = PageBreakRegex().Matches(text);
        if (markers.Count > 0)
        {
            // A caret before a marker is on the page that marker ends; from the
            // marker on, it belongs to a later page.
            var start = 0;
            foreach (Match marker in markers)
            {
                // For example, with one marker, a caret in the first part returns that part
                // without the marker, and a caret after it returns everything that follows.
                if (caretIndex < marker.Index) return text[start..marker.Index];
                start = marker.Index + marker.Length;
            }
            return text[start..];
        }
        // The caret index counts \r\n as two characters while the lines are walked
        // with \n alone, so the carriage returns before the caret are taken off first.
        var normalised = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        // For example, caret 8, just before "e" in "ab\r\ncd\r\nef", has two \r before it and maps
        // to 6, the same spot in "ab\ncd\nef".
        var caretInNormalised = Math.Clamp(
            caretIndex - text[..caretIndex].Count(character => character == '\r'),
            0, normalised.Length);
        var newlinesBeforeCaret = normalised[..caretInNormalised].Count(character => character == '\n');
        const int linesPerPage = 48;
        var pageStart = (newlinesBeforeCaret / linesPerPage) * linesPerPage;
        var pageEnd = pageStart + linesPerPage;
        return string.Join('\n', normalised.Split('\n').Skip(pageStart).Take(pageEnd - pageStart));
    }

    /// <summary>
    /// Null text counts as empty.
    /// </summary>
    private static string RemovePageBreakMarkers(string text) =>
        PageBreakRegex().Replace(text ?? string.Empty, string.Empty);

    private static Regex PageBreakRegex() => DocumentPageBreaks.MarkerLines;
    /// <summary>
    /// The view hands the document body to ExportBody/ImportBody through this, because
    /// only it knows how the rich text is being drawn. Null until the window attaches,
    /// and never the only source: the body can always be handed over as plain text.
    /// </summary>
    public IDocumentEditorBridge? DocumentEditor { get; set; }

    /// <summary>The brush the view paints the page with, from `PageColor`; white when it has none.</summary>
    public IBrush DocumentPageColorBrush =>
        PageColor is not null && Color.TryParse(PageColor, out var color)
            ? new SolidColorBrush(color)
            : Brushes.White;

    /// <summary>
    /// The page margins are kept in points on the model so they survive a save,
    /// and turned to pixels only here, where the editor is.
    /// </summary>
    public static Thickness PaddingFor(PageMargins margins) => new(
        DocumentUnits.PointsToPixels(margins.Left),
        Math.Max(6, DocumentUnits.PointsToPixels(margins.Top) - 72),
        DocumentUnits.PointsToPixels(margins.Right),
        Math.Max(6, DocumentUnits.PointsToPixels(margins.Bottom) - 58));

    public void SetPageMargins(string label, PageMargins margins)
    {
        DocumentMargins = margins;
        MarkDirty($"Margins set to {label}.");
    }

    public void SetPageColor(string? color)
    {
        // White is the same as no page colour at all.
        PageColor = color is null or "#FFFFFF" ? null : color;
        // Only the exact string "#FFFFFF" counts as white. Any other spelling, such as "#ffffff",
        // is kept as a colour.
        MarkDirty(PageColor is null ? "Page colour removed." : "Page colour applied.");
    }

    public void SetWatermark(Watermark? watermark)
    {
        // Null removes the watermark. BuildRichDocument copies whatever is set into the page
        // settings.
        Watermark = watermark;
        MarkDirty(watermark is null ? "Watermark removed." : "Watermark added.");
    }

    public void SetTheme(string name)
    {
        // The stored name is the one DocumentThemes.Find returns, and the status reports that name
        // rather than the one passed in.
        ThemeName = DocumentThemes.Find(name).Name;
        MarkDirty($"{ThemeName} theme applied.");
    }

    /// <summary>
    /// True when the document's file cannot be saved in place — it is an old
    /// binary Office file — so the ribbon's Save must ask where to save rather
    /// than silently converting the user's file. No file at all also counts:
    /// Save has never had anywhere to write a new document to.
    /// </summary>
    public bool RequiresSaveAs
    {
        get
        {
            var path = CurrentSavePath;
            if (string.IsNullOrWhiteSpace(path)) return true;
            // A path for which ModernExtensionFor names a modern format always goes through Save
            // As, so the old file is not overwritten in place.
            if (DocumentWorkspaceService.ModernExtensionFor(path) is not null) return true;
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Otherwise the extension, compared in lower case, must be one this kind can write.
            // Word documents and PDFs accept whatever WordDocumentFiles.CanSave accepts, or .pdf;
            // spreadsheets accept .xlsx and .csv; presentations accept only .pptx. For example, a
            // spreadsheet at "data.CSV" saves in place.
            return ActiveDocumentKind switch
            {
                DocumentKind.Document => !WordDocumentFiles.CanSave(path) && extension != ".pdf",
                DocumentKind.Pdf => extension != ".pdf" && !WordDocumentFiles.CanSave(path),
                DocumentKind.Spreadsheet => extension is not (".xlsx" or ".csv"),
                DocumentKind.Presentation => extension != ".pptx",
                _ => false
            };
        }
    }

    /// <summary>
    /// Why the Save As dialog is opening on an existing file, or null when Save
    /// would have saved quietly where the file already is.
    /// </summary>
    public string? SaveAsReason
    {
        get
        {
            var path = CurrentSavePath;
            // New documents give no reason, even though RequiresSaveAs is true for them.
            if (string.IsNullOrWhiteSpace(path)) return null;
            var modern = DocumentWorkspaceService.ModernExtensionFor(path);
            return modern is null ? null
                : $"{Path.GetFileName(path)} uses an old format. Save it as a modern {modern} file to keep all your changes.";
        }
    }

    /// <summary>Everything the editor holds, as the one document model that is saved.</summary>
    public RichDocument BuildRichDocument()
    {
        // Without a bridge, the plain editor text stands in for the body.
        var document = DocumentEditor?.ExportBody() ?? RichDocument.FromPlainText(EditorText);
        document.ThemeName = ThemeName;
        // The title is the file name without its extension, or the window title when no workspace
        // document is attached.
        document.Title = Path.GetFileNameWithoutExtension(_currentDocument?.Title ?? DocumentTitle);
        document.Header = BuildHeaderFooter(isHeader: true);
        document.Footer = BuildHeaderFooter(isHeader: false);
        // The page settings are rebuilt from the view model each time. The border is included only
        // when IsPageBorderPrinted, with its colour written as #RRGGBB and alpha dropped.
        document.Page = new PageSettings
        {
            PaperSize = PaperSize,
            Landscape = IsLandscape,
            Margins = DocumentMargins,
            PageColor = PageColor,
            Watermark = Watermark,
            LineSpacing = DocumentLineSpacing,
            Border = IsPageBorderPrinted
                ? new PageBorder(PageBorderWeight, PageBorderStyle, ColorToHex(PageBorderColor))
                : null
        };
        // Cleared first, so sources and ink come only from this view model's lists, whatever the
        // exported body carried.
        document.Sources.Clear();
        document.Sources.AddRange(Sources);
        document.Ink.Clear();
        document.Ink.AddRange(Ink);
        return document;
    }

    public void ApplyRichDocument(RichDocument document)
    {
        PaperSize = document.Page.PaperSize;
        IsLandscape = document.Page.Landscape;
        DocumentMargins = document.Page.Margins;
        PageColor = document.Page.PageColor;
        Watermark = document.Page.Watermark;
        DocumentLineSpacing = document.Page.LineSpacing;
        ThemeName = DocumentThemes.Find(document.ThemeName).Name;

        var border = document.Page.Border;
        // A missing border, or one with zero weight, hides it. With no border, the weight, style
        // and colour keep their current values.
        IsPageBorderVisible = border is not null && border.Weight > 0;
        if (border is not null)
        {
            PageBorderWeight = border.Weight;
            PageBorderStyle = border.Style;
            // A colour that does not parse falls back to the default grey.
            PageBorderColor = Color.TryParse(border.Color, out var color)
                ? color : Color.Parse("#D5D5D5");
        }

        // Header and footer go through ApplyHeaderFooter, whose property hooks mark the document
        // dirty. The callers that load a file or start fresh clear IsDirty afterwards.
        ApplyHeaderFooter(document.Header, isHeader: true);
        ApplyHeaderFooter(document.Footer, isHeader: false);
        Sources.Clear();
        foreach (var source in document.Sources)
            Sources.Add(source);
        Ink.Clear();
        foreach (var stroke in document.Ink)
            Ink.Add(stroke);
        ImportNotice = document.ImportNotice;

        if (DocumentEditor is { } editor)
        {
            // The bridge receives the whole document. Returning here skips the plain-text
            // fallback, so EditorText is not overwritten.
            editor.ImportBody(document);
            return;
        }
        // Only reachable when no editor ever attached, which cannot happen once the
        // window is up; it keeps a document usable rather than blank.
        EditorText = document.ToPlainText("\n");
    }

    private HeaderFooterContent BuildHeaderFooter(bool isHeader)
    {
        // The font size goes from screen pixels to points, rounded to one decimal, so a load
        // followed by a save can shift it by up to 0.05 pt.
        var content = new HeaderFooterContent
        {
            Text = (isHeader ? DocumentHeader : DocumentFooter) ?? string.Empty,
            FontSize = Math.Round(DocumentUnits.PixelsToPoints(isHeader ? HeaderFontSize : FooterFontSize), 1),
            Bold = isHeader ? HeaderIsBold : FooterIsBold,
            Italic = isHeader ? HeaderIsItalic : FooterIsItalic,
            HasBorder = isHeader ? HeaderHasBorder : FooterHasBorder,
            Image = isHeader ? _headerImageBytes : _footerImageBytes,
            ImageContentType = isHeader ? _headerImageContentType : _footerImageContentType
        };
        return content;
    }

    private void ApplyHeaderFooter(HeaderFooterContent content, bool isHeader)
    {
        // The stored size is in points and is shown in pixels.
        var fontSize = DocumentUnits.PointsToPixels(content.FontSize);
        Bitmap? image = null;
        // Missing or empty image bytes mean there is no image.
        if (content.Image is { Length: > 0 } bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                image = new Bitmap(stream);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Bytes that fail to decode leave no image, and are then dropped below so that an
                // undecodable image is not carried into the next save.
                image = null;
            }
        }

        if (isHeader)
        {
            // Setting these fires the header hooks, which mark the document dirty and raise the
            // derived font weight, style and border values.
            DocumentHeader = content.Text;
            HeaderFontSize = fontSize;
            HeaderIsBold = content.Bold;
            HeaderIsItalic = content.Italic;
            HeaderHasBorder = content.HasBorder;
            _headerImageBytes = image is null ? null : content.Image;
            _headerImageContentType = content.ImageContentType;
            HeaderImage = image;
        }
        else
        {
            DocumentFooter = content.Text;
            FooterFontSize = fontSize;
            FooterIsBold = content.Bold;
            FooterIsItalic = content.Italic;
            FooterHasBorder = content.HasBorder;
            _footerImageBytes = image is null ? null : content.Image;
            _footerImageContentType = content.ImageContentType;
            FooterImage = image;
        }
    }

    /// <summary>
    /// A new or closed document starts from the default styles and page settings,
    /// not from whatever the last document used.
    /// </summary>
    private void ResetDocumentSettings()
    {
        // A blank document carrying the saved default styles as overrides is applied, so the
        // bridge and every page setting return to the defaults.
        var defaults = new RichDocument();
        foreach (var (id, style) in DefaultStyles.Load())
            defaults.StyleOverrides[id] = style;
        ApplyRichDocument(defaults);
        // The on-screen default border is restored after applying, because applying a blank
        // document may hide the border or keep the previous document's weight, style and colour.
        IsPageBorderVisible = true;
        PageBorderWeight = 1;
        PageBorderStyle = "Solid";
        PageBorderColor = Color.Parse("#D5D5D5");
    }

    private async Task<bool> OpenWordDocumentAsync(string path, DocumentKind kind)
    {
        // Reading runs off the UI thread.
        RichDocument document;
        try
        {
            // Both readers run on a pool thread. Their exceptions surface at the await and are
            // caught below.
            document = await Task.Run(() => kind == DocumentKind.Pdf
                ? PdfImporter.Read(path)
                : WordDocumentFiles.Open(path));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except running out of memory is reported in the status bar with its
            // message, and the current document is left untouched.
            StatusText = $"Could not open {Path.GetFileName(path)}: {exception.Message}";
            return false;
        }

        // State changes only after a successful read. A new workspace document gets the path, then
        // the kind switch rebuilds the ribbon before the content is applied.
        var workspaceDocument = _workspace.AttachPath(_workspace.Create(kind), path);
        _currentDocument = workspaceDocument;
        ActiveDocumentKind = kind;
        IsDashboardVisible = false;
        DocumentTitle = workspaceDocument.Title;
        ApplyRichDocument(document);
        // Cleared after applying, because applying marks the document dirty through the property
        // hooks.
        IsDirty = false;
        var importSaveFormat = DocumentWorkspaceService.ModernExtensionFor(path);
        // An import notice, when present, takes precedence. Otherwise a file with a modern
        // replacement format warns what saving will create, and a PDF says it is open for editing.
        StatusText = document.ImportNotice
            ?? (importSaveFormat is not null
                ? $"Opened {workspaceDocument.Title}. Saving will create a {importSaveFormat} file."
                : kind == DocumentKind.Pdf
                    ? $"Opened {workspaceDocument.Title} for editing."
                    : $"Opened {workspaceDocument.Title}");
        return true;
    }

    private async Task SaveWordDocumentAsync(string path)
    {
        // A .pdf target, in any case, goes through ExportPdfAsync instead of being saved as a
        // document.
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            await ExportPdfAsync(path);
            return;
        }

        // Built before Task.Run, so only the file write leaves the calling thread.
        var document = BuildRichDocument();
        await Task.Run(() => WordDocumentFiles.Save(document, path));
    }

    private static string ColorToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static (byte[] Bytes, string ContentType) ReadImageFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return (bytes, ImageFiles.ContentType(bytes));
    }


    /// <summary>
    /// Set by the window. CanDiscardChangesAsync and SavePresentationAsync ask it to commit a
    /// pending edit, and ExportPdfAsync uses it for slides.
    /// </summary>
    public IPresentationEditorBridge? PresentationEditor { get; set; }

    /// <summary>Every action in the presentation ribbon enters here, so the document is marked changed once.</summary>
    public void MarkPresentationChanged(string status) => MarkDirty(status);

    /// <summary>
    /// The old presentation is simply dropped; unlike the workbook, it has no dispose hook.
    /// </summary>
    private void StartPresentation() => Presentation = PresentationDocument.CreateBlank();

    private async Task<bool> OpenPresentationAsync(string path)
    {
        PresentationDocument document;
        try
        {
            // Read on a pool thread, with the same error handling as the other openers.
            document = await Task.Run(() => PresentationFiles.Open(path));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusText = $"Could not open {Path.GetFileName(path)}: {exception.Message}";
            return false;
        }

        var opened = _workspace.AttachPath(_workspace.Create(DocumentKind.Presentation), path);
        _currentDocument = opened;
        ActiveDocumentKind = DocumentKind.Presentation;
        IsDashboardVisible = false;
        DocumentTitle = opened.Title;
        Presentation = document;
        IsDirty = false;
        var saveFormat = DocumentWorkspaceService.ModernExtensionFor(path);
        // Without a notice or a format warning, the status counts the slides, for example "(12
        // slides)".
        StatusText = document.ImportNotice
            ?? (saveFormat is not null
                ? $"Opened {opened.Title}. Saving will create a {saveFormat} file."
                : $"Opened {opened.Title} ({document.Slides.Count} slides)");
        return true;
    }

    private async Task SavePresentationAsync(string path)
    {
        // Commits a slide edit that is still being typed, so it is part of what gets written or
        // exported.
        PresentationEditor?.CommitPendingEdit();
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            await ExportPdfAsync(path);
            return;
        }

        // Captured so the write uses this object even if Presentation is replaced meanwhile. Its
        // title becomes the file name without its extension, for example "Q3 Review" for "Q3
        // Review.pptx".
        var presentation = Presentation;
        presentation.Title = Path.GetFileNameWithoutExtension(path);
        await Task.Run(() => PresentationFiles.Save(presentation, path));
    }
    /// <summary>The sheet writes changes back through this, as the document bridges do.</summary>
    public IWorkbookEditorBridge? WorkbookEditor { get; set; }

    /// <summary>
    /// Spreadsheet actions report through here, so they are marked changed the same way as the
    /// other kinds.
    /// </summary>
    public void MarkWorkbookChanged(string status) => MarkDirty(status);

    /// <summary>
    /// Replacing Workbook disposes the previous workbook through OnWorkbookChanging.
    /// </summary>
    private void StartWorkbook() => Workbook = WorkbookDocument.CreateBlank();

    private async Task<bool> OpenWorkbookAsync(string path)
    {
        // Reading runs off the UI thread: a large .xlsx would otherwise
        // visibly freeze the window.
        WorkbookDocument document;
        try
        {
            document = await Task.Run(() => WorkbookFiles.Open(path));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusText = $"Could not open {Path.GetFileName(path)}: {exception.Message}";
            return false;
        }

        var opened = _workspace.AttachPath(_workspace.Create(DocumentKind.Spreadsheet), path);
        _currentDocument = opened;
        ActiveDocumentKind = DocumentKind.Spreadsheet;
        IsDashboardVisible = false;
        DocumentTitle = opened.Title;
        // Assigning the loaded workbook disposes the one that was open.
        Workbook = document;
        IsDirty = false;
        var saveFormat = DocumentWorkspaceService.ModernExtensionFor(path);
        StatusText = document.ImportNotice
            ?? (saveFormat is not null
                ? $"Opened {opened.Title}. Saving will create a {saveFormat} file."
                : $"Opened {opened.Title}");
        return true;
    }

    private async Task SaveWorkbookAsync(string path)
    {
        // A cell edit still in its textbox has not reached Workbook yet; saving
        // without taking it in would write back the value it already replaced.
        WorkbookEditor?.CommitPendingEdit();
        // A .pdf path exports the sheet instead of writing a workbook.
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            await ExportPdfAsync(path);
            return;
        }

        var workbook = Workbook;
        // The active sheet name, or null without a bridge, is passed to WorkbookFiles.Save
        // together with the workbook.
        var sheet = WorkbookEditor?.ActiveSheetName;
        await Task.Run(() => WorkbookFiles.Save(workbook, path, sheet));
    }

    /// <summary>
    /// Raises only the four visibility flags. Callers that also need WordCountText raise it
    /// themselves.
    /// </summary>
    partial void OnIsDashboardVisibleChanged(bool value) => NotifyViewStateChanged();

    partial void OnActiveDocumentKindChanged(DocumentKind value)
    {
        // A new kind means new tabs, a new visible surface and a new save extension.
        RefreshRibbon();
        NotifyViewStateChanged();
        OnPropertyChanged(nameof(SuggestedSaveFileName));
        OnPropertyChanged(nameof(SuggestedSaveExtension));
    }

    /// <summary>
    /// Any tab switch rebuilds the command list and the button map.
    /// </summary>
    partial void OnActiveRibbonTabChanged(string value) => RefreshRibbonCommands();

    partial void OnEditorTextChanged(string value)
    {
        // Every text change marks the document dirty, except on the dashboard, and refreshes the
        // word count.
        MarkDirty();
        OnPropertyChanged(nameof(WordCountText));
    }

    /// <summary>
    /// Mode and accent changes both re-apply and save the appearance, unless the change came from
    /// inside an apply or the startup load.
    /// </summary>
    partial void OnAppearanceModeChanged(AppearanceMode value) => ApplyAppearance();

    partial void OnInterfaceAccentChanged(Color value) => ApplyAppearance();

    partial void OnInterfacePatternChanged(InterfacePattern value)
    {
        // A pattern change only needs saving; nothing else here derives from the pattern.
        if (!_applyingAppearance) AppearanceSettings.Save(AppearanceMode, InterfaceAccent, value);
    }

    /// <summary>A family the list does not know yet is slotted in at its alphabetical place.</summary>
    partial void OnSelectedDocumentFontFamilyChanged(string value)
    {
        // Blank names, and names already listed in any case, are left alone.
        if (string.IsNullOrWhiteSpace(value) ||
            DocumentFontFamilies.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
        var index = 0;
        // Walks to the first entry that sorts at or after the value, using the same comparer the
        // list was sorted with, so the list stays in order. For example, "Bahnschrift" goes
        // between "Arial" and "Calibri".
        while (index < DocumentFontFamilies.Count &&
               StringComparer.CurrentCultureIgnoreCase.Compare(DocumentFontFamilies[index], value) < 0)
            index++;
        DocumentFontFamilies.Insert(index, value);
    }

    partial void OnIsPageBorderVisibleChanged(bool value) => OnPropertyChanged(nameof(EditorPageBorderThickness));

    partial void OnPageBorderWeightChanged(double value) => OnPropertyChanged(nameof(EditorPageBorderThickness));

    partial void OnPageBorderStyleChanged(string value) => OnPropertyChanged(nameof(PageBorderStyle));

    partial void OnPageBorderColorChanged(Color value) => OnPropertyChanged(nameof(EditorPageStrokeBrush));

    partial void OnEditorPagePaddingChanged(Thickness value) => OnPropertyChanged(nameof(EditorPagePadding));

    partial void OnShowSpreadsheetGridlinesChanged(bool value) => OnPropertyChanged(nameof(SpreadsheetGridlineThickness));

    partial void OnIsHeaderDesignerActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFooterDesignerActive));
        OnPropertyChanged(nameof(HeaderFooterDesignerTitle));
    }

    /// <summary>
    /// Header and footer text changes mark the document dirty without a status, so the status bar
    /// keeps its text.
    /// </summary>
    partial void OnDocumentHeaderChanged(string value) => MarkDirty();

    partial void OnDocumentFooterChanged(string value) => MarkDirty();

    /// <summary>
    /// These hooks also fire while a document is being applied. The loaders clear IsDirty once they
    /// are done.
    /// </summary>
    partial void OnHeaderFontSizeChanged(double value) => MarkDirty("Header font size updated.");

    partial void OnFooterFontSizeChanged(double value) => MarkDirty("Footer font size updated.");

    partial void OnHeaderIsBoldChanged(bool value)
    {
        OnPropertyChanged(nameof(HeaderFontWeight));
        MarkDirty("Header font style updated.");
    }

    partial void OnFooterIsBoldChanged(bool value)
    {
        OnPropertyChanged(nameof(FooterFontWeight));
        MarkDirty("Footer font style updated.");
    }

    partial void OnHeaderIsItalicChanged(bool value)
    {
        OnPropertyChanged(nameof(HeaderFontStyle));
        MarkDirty("Header font style updated.");
    }

    partial void OnFooterIsItalicChanged(bool value)
    {
        OnPropertyChanged(nameof(FooterFontStyle));
        MarkDirty("Footer font style updated.");
    }

    partial void OnHeaderHasBorderChanged(bool value)
    {
        OnPropertyChanged(nameof(HeaderBorderThickness));
        MarkDirty(value ? "Header border enabled." : "Header border removed.");
    }

    partial void OnFooterHasBorderChanged(bool value)
    {
        OnPropertyChanged(nameof(FooterBorderThickness));
        MarkDirty(value ? "Footer border enabled." : "Footer border removed.");
    }

    /// <summary>
    /// HasHeaderImage and HasFooterImage follow the bitmap, not the stored bytes.
    /// </summary>
    partial void OnHeaderImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasHeaderImage));

    partial void OnFooterImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasFooterImage));

    /// <summary>
    /// Each page figure raises WordCountText, so the status line stays current.
    /// </summary>
    partial void OnCurrentPageWordCountChanged(int value) => OnPropertyChanged(nameof(WordCountText));

    partial void OnDocumentPageCountChanged(int value) => OnPropertyChanged(nameof(WordCountText));

    partial void OnCurrentPageNumberChanged(int value) => OnPropertyChanged(nameof(WordCountText));

    partial void OnPaperSizeChanged(DocumentPaperSize value)
    {
        OnPropertyChanged(nameof(DocumentPageWidth));
        OnPropertyChanged(nameof(DocumentPageHeight));
    }

    partial void OnIsLandscapeChanged(bool value)
    {
        OnPropertyChanged(nameof(DocumentPageWidth));
        OnPropertyChanged(nameof(DocumentPageHeight));
    }

    /// <summary>
    /// Top and bottom padding subtract 72 and 58 pixels from the converted margins and do not drop
    /// below 6. For example, a top margin that converts to 100 pixels gives 28, and one of 70 gives
    /// 6.
    /// </summary>
    partial void OnDocumentMarginsChanged(PageMargins value) => EditorPagePadding = PaddingFor(value);

    partial void OnPageColorChanged(string? value) => OnPropertyChanged(nameof(DocumentPageColorBrush));

    partial void OnSlideStatusChanged(string value) => OnPropertyChanged(nameof(WordCountText));

    /// <summary>The workbook being replaced is disposed before the new one takes its place.</summary>
    partial void OnWorkbookChanging(WorkbookDocument value)
    {
        // Runs with the new value before the field changes. The old workbook is disposed unless
        // the same one is being assigned again, so StartWorkbook disposes whatever workbook was
        // open.
        if (!ReferenceEquals(value, _workbook)) _workbook.Dispose();
    }

    /// <summary>
    /// While a spreadsheet is open the selection summary is the status line, so it raises
    /// WordCountText.
    /// </summary>
    partial void OnSpreadsheetSelectionSummaryChanged(string value) => OnPropertyChanged(nameof(WordCountText));
}
