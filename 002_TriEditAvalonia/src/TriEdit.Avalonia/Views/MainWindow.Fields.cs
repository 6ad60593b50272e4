using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using ClosedXML.Excel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Dictation;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Documents;
using TriEdit.Core;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;
using TriEdit.Core.Presentations;
using TriEdit.Core.Spreadsheets;
using Polyline = Avalonia.Controls.Shapes.Polyline;
using TextBox = Avalonia.Controls.TextBox;
#pragma warning disable CS0618

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Items are separated by spaces.
    /// </summary>
    private const string Symbols = "© ® ™ ° ± × ÷ ≈ ≠ ≤ ≥ ∞ € £ ¥ ¢ § ¶ † • … – — « » ← → ↑ ↓ ↔ ✓ ✗ ★ ☆ ♥ ♦ ½ ¼ ¾ ² ³ µ Ω π Σ Δ √";
    /// <summary>
    /// The U+FE0F after some entries is a variation selector; it stays with its character when the
    /// list is split on spaces.
    /// </summary>
    private const string Emoji = "😀 😊 😂 😍 🤔 👍 👏 🙏 🎉 ✅ ❌ ⭐ 🔥 💡 📌 📅 📎 ✉\uFE0F 📞 💼 🚀 ⚠\uFE0F ❤\uFE0F 👉";
    private const int SwatchesPerRow = 5;

    private readonly Dictionary<Control, DispatcherTimer> _scaleTimers;
    private readonly Dictionary<Control, DispatcherTimer> _entranceTimers;
    private INotifyPropertyChanged? _observedContext;
    private MainWindowViewModel? _bridgedViewModel;
    private TextBox? _lastEditingTextBox;
    private TextEditor? _lastTextEditor;
    private bool _syncingDocumentEditor;
    private bool _tileAnimationsAttached;
    private bool _restoringDocumentScroll;
    private bool _hasPendingDocumentScrollRestore;
    private Vector _lastDocumentScrollOffset;
    private Vector _pendingDocumentScrollRestoreOffset;
    private DateTime _pendingDocumentScrollRestoreCreatedAt;
    private int _lastSelectionStart;
    private int _lastSelectionEnd;
    private int _lastDocumentSelectionStart;
    private int _lastDocumentSelectionLength;
    private bool _updatingFontPickers;
    private bool _closeConfirmed;
    private bool _confirmingDiscard;

    private DictationEngine? _dictation;
    private bool _dictationStarting;
    private CancellationTokenSource? _modelDownload;
    private object? _dictationTarget;

    private DocumentObject? _selectedObject;

    private readonly FindHighlightRenderer _findHighlightRenderer;
    private bool _findRefreshScheduled;
    private bool _findReplacing;

    private InkMode _inkMode;
    private string? _penColor = "#1F1F1F";
    private double _penThickness = 1.5;
    private string? _highlighterColor = "#FFE600";
    private List<InkPoint>? _currentStroke;
    private int _currentStrokePage;
    private Polyline? _currentStrokeLine;
    private bool _inkConfigured;

    private const double FootnoteFontSize = 9d;
    private const double FootnoteSeparatorHeight = 12d;
    private const double FootnoteSpacing = 2d;
    private readonly Dictionary<FootnoteObject, (double Width, double Height)> _footnoteHeights;

    private string? _chromeKey;

    private const double DocumentPageGap = 20d;
    private const double DocumentHeaderHeight = 64d;
    private const double DocumentFooterHeight = 48d;
    private const double DocumentBodyTopPadding = 8d;
    private const double DocumentBodyBottomPadding = 10d;
    /// <summary>
    /// Caps pagination passes after one edit; BodyTextChanged resets the count.
    /// </summary>
    private const int MaxPaginationPassesPerEdit = 8;
    private const double SpacerHeightTolerance = 0.02;
    private readonly DocumentPageSpacingGenerator _pageSpacingGenerator;
    private readonly DocumentPageBreakMarkerGenerator _pageBreakMarkerGenerator;
    private readonly DocumentPageSpaceMaskRenderer _pageSpaceMask;
    private DocumentPageLayout _documentPageLayout = DocumentPageLayout.SinglePage(0);
    private DocumentPageGeometry _appliedPageGeometry;
    private int _renderedPageCount;
    private bool _pageChromeDirty;
    private bool _paginationScheduled;
    private int _paginationPasses;
    private double _pageSpacerBias;
    private double _lastPaginationMilliseconds;

    private const int SlideUndoLimit = 100;
    private readonly List<(string, PresentationDocument, int)> _slideUndo;
    private readonly List<(string, PresentationDocument, int)> _slideRedo;
    private readonly RichTextState _slideRich;
    private TextEditor? _slideEditor;
    private SlideTextElement? _slideEditing;
    private PresentationDocument? _slideEditSnapshot;
    private PresentationDocument? _shownPresentation;
    private SlideElement? _slideClipboard;
    private int _slideIndex;
    private double _slideZoom;
    private bool _syncingNotes;
    private bool _notesUndoRecorded;
    private FindMatch? _lastSlideFindMatch;

    private bool _privacyPromptOpen;

    private readonly HashSet<string> _ignoredProofingWords;
    private readonly ProofingRenderer _proofingRenderer;
    private CancellationTokenSource? _proofingCancellation;
    private bool _proofingDialogOpen;
    private bool _proofingClosed;
    private int? _proofingContextOffset;

    private string? _lastHighlightColor;
    private string? _lastFontColor;
    private string? _lastShadingColor;
    private ParagraphBorders? _lastBorders = ParagraphBorders.BottomOnly;
    private UnderlineStyle _lastUnderline;
    private bool _showFormattingMarks;
    private FormatPainter? _formatPainter;
    private DateTime _formatPainterStartedAt;
    private UndoStack? _watchedUndoStack;

    private const string StylePreviewText = "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do nonummy nibh euismod tincidunt ut labore et dolore magna aliqua.";
    private const string NoSpacingStyle = "NoSpacing";

    private readonly RichTextState _richText;
    private DocumentObjectViews? _objectViews;
    private RichTextColorizer? _richColorizer;
    private RichObjectElementGenerator? _objectGenerator;
    private RichFragment? _clipboardFragment;
    private string? _clipboardFragmentText;
    private (Slide Slide, double Width, double Height)? _slideListClipboard;

    private const int UndoLimit = 100;
    private const long CellSnapshotLimit = 20000L;
    private readonly List<SheetUndoStep> _sheetUndo;
    private readonly List<SheetUndoStep> _sheetRedo;
    private readonly List<(SpreadsheetChart, Control)> _sheetObjectViews;
    private WorkbookDocument? _shownWorkbook;
    private IXLWorksheet? _activeSheet;
    private bool _sheetEditing;
    private bool _sheetEditTyped;
    private bool _syncingSheetText;
    private bool _syncingSheetScrollBars;
    private SheetClipboard? _sheetClipboard;
    private Func<SheetUndoStep>? _pendingStructureUndo;
    private FindMatch? _lastFindSheetMatch;
    private SheetPainter? _sheetPainter;
    private DateTime _sheetPainterStartedAt;

    /// <summary>The optional add-ins folder, for display in About.</summary>
    internal static string? AddInsFolder => string.IsNullOrWhiteSpace(AppearanceSettings.Folder)
        ? null
        : Path.Combine(AppearanceSettings.Folder, "Add-ins");

    /// <summary>User add-ins: .txt/.md snippets AND .docx/.dotx/.rtf templates in Add-ins\.</summary>
    internal static IReadOnlyList<string> FindAddIns()
    {
        try
        {
            var folder = AddInsFolder;
            // A missing settings folder, a folder not yet created, or a read failure all give an
            // empty list rather than an error.
            if (folder == null || !Directory.Exists(folder)) return [];
            // EnumerateFiles is lazy, so I/O errors can surface while ToList runs; that is why the
            // whole query sits inside the try. Extensions are lowercased before the lookup, so
            // ".DOCX" matches. Sorting happens before Take, so only the first 40 names in
            // alphabetical order are listed.
            return Directory.EnumerateFiles(folder)
                .Where(path => SnippetExtensions.Concat(TemplateExtensions)
                    .Contains(Path.GetExtension(path).ToLowerInvariant()))
                .Where(path => !Path.GetFileName(path).StartsWith('~')) // Office lock files
                .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase)
                .Take(40)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Creates the Add-ins folder (with a note) when missing, reveals it, and tells the
    /// person how to add their own items either way.</summary>
    private static void OpenAddInsFolder(MainWindowViewModel viewModel)
    {
        var folder = AddInsFolder;
        if (folder == null)
        {
            viewModel.SetRibbonStatus("There is no settings folder on this computer.");
            return;
        }
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            var note = Path.Combine(folder, "README.txt");
            // The note is written only when absent, so edits a person makes to it survive.
            if (!File.Exists(note))
            {
                // Line breaks are "\n" on every platform.
                File.WriteAllText(note,
                    "TriEdit add-ins\n\n" +
                    "Files in this folder appear under Home > Add-ins > My Add-ins.\n" +
                    "- Text files (.txt, .md) are inserted where the cursor is: signatures, standard paragraphs, addresses.\n" +
                    "- Documents (.docx, .dotx, .rtf) start a new untitled document with their content: letterheads, forms, templates.\n\n" +
                    "Nothing in this folder is run as a program.\n");
            }
            // The platform opens folders; a process with no usable association reports failure,
            // which is not an error worth surfacing — the status line already names the path.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            viewModel.SetRibbonStatus("Add-ins folder: " + folder);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or
            InvalidOperationException)
        {
            // A failure while creating the folder or the note also lands here, and the status
            // still names the path.
            viewModel.SetRibbonStatus("Add-ins folder: " + folder);
        }
    }

    /// <summary>Starts a new untitled document from a .docx/.dotx/.rtf add-in, after confirming any unsaved
    /// work in the document being left.</summary>
    private async Task StartFromTemplateAsync(string path, MainWindowViewModel viewModel)
    {
        // Confirming first means a declined prompt leaves the current document untouched and the
        // template unread.
        if (!await ConfirmDiscardChangesAsync())
        {
            return;
        }
        RichDocument document;
        try
        {
            // Parsing runs on the thread pool. Its exceptions come back through the await and are
            // filtered below.
            document = await Task.Run(() => WordDocumentFiles.Open(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or InvalidOperationException or FormatException)
        {
            viewModel.SetRibbonStatus($"Could not open {Path.GetFileName(path)}: {exception.Message}");
            return;
        }
        viewModel.StartDocumentFrom(document, $"New document from {Path.GetFileNameWithoutExtension(path)}.");
        // The new document is shown without page layout, so pagination runs once here.
        UpdateDocumentPagination();
    }
}
