/*
 * Holds the window's static lookup tables (file types, colours, font sizes, cell-formatting
 * presets, date periods) and the small event handlers that pass find/replace, header/footer,
 * pagination, ink and slide events on to other MainWindow methods. Most handlers only forward to
 * one method, so the logic lives there. Shared state touched here includes _pageSpacingGenerator,
 * _paginationPasses, _slideEditing and _notesUndoRecorded. Find results refresh on text, option
 * and navigation changes. A slide edit commits when a press lands outside the element being
 * edited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private static readonly string[] SnippetExtensions = { ".txt", ".md" };
    private static readonly string[] TemplateExtensions = { ".docx", ".dotx", ".docm", ".rtf", ".doc" };
    private static readonly string[] SpreadsheetPatterns = { "*.xlsx", "*.xlsm", "*.xls", "*.csv" };
    private static readonly string[] PresentationPatterns = { "*.pptx", "*.pptm", "*.ppt" };
    /// <summary>
    /// An eight-digit hex string is parsed with the first two digits as alpha, so the selection
    /// brush is translucent over the text.
    /// </summary>
    private static readonly IBrush DocumentSelectionBrush = new SolidColorBrush(Color.Parse("#661D78D8"), 1);
    private static readonly string[] HighlightColors =
        { "#FFFF00", "#00FF00", "#00FFFF", "#FF00FF", "#FFF2CC", "#C6E0B4", "#BDD7EE", "#F8CBAD", "#D9D2E9", "#C0C0C0" };
    private static readonly IBrush FootnoteTextBrush = new SolidColorBrush(Color.Parse("#1F1F1F"), 1);
    private static readonly IBrush FootnoteRuleBrush = new SolidColorBrush(Color.Parse("#7F7F7F"), 1);
    private static readonly HttpClient InstallReportClient = CreateInstallReportClient();
    internal static IReadOnlyList<SheetCellStyle> CellStyles { get; } = BuildCellStyles();

    /// <summary>
    /// Lazy ensures the bundled dictionary loads only once, on a thread-pool thread, the first time
    /// Value is read. Later callers await the same task, and the personal dictionary path sits
    /// under the user's local application data folder.
    /// </summary>
    private static readonly Lazy<Task<Core.Services.EnglishProofingService>> EnglishDictionary = new(() =>
        System.Threading.Tasks.Task.Run(() => Core.Services.EnglishProofingService.LoadBundled(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyreRix", "TriEdit", "personal-dictionary.json"))));

    /// <summary>
    /// Kept in ascending order, from 8 to 72 points.
    /// </summary>
    private static readonly double[] FontSizeSteps =
        { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
    private static readonly string[] GalleryStyles =
    {
        "Normal", "NoSpacing", "Heading1", "Heading2", "Title",
        "Subtitle", "Heading3", "Heading4", "Quote"
    };
    private static readonly string[] DocumentToggles =
    {
        "Bold", "Italic", "Underline", "Strikethrough", "Subscript", "Superscript", "Bullets", "Numbering",
        "Align Left", "Center", "Align Right", "Justify", "Left-to-Right", "Right-to-Left"
    };
    /// <summary>
    /// The rich-text clipboard format has a different name on each platform: the Windows format
    /// name, the macOS type identifier, and otherwise the MIME type.
    /// </summary>
    private static readonly string RtfClipboardName = OperatingSystem.IsWindows() ? "Rich Text Format"
        : OperatingSystem.IsMacOS() ? "public.rtf" : "text/rtf";
    private static readonly (string Display, string Symbol)[] AccountingCurrencies =
    {
        ("$ English (United States)", "$"), ("£ English (United Kingdom)", "£"), ("€ Euro (€ 123)", "€"),
        ("¥ Chinese (PRC)", "¥"), ("₹ English (India)", "₹"), ("CHF French (Switzerland)", "CHF")
    };
    /// <summary>
    /// A null Background or Foreground leaves that part uncoloured. The last entry sets only Bold.
    /// </summary>
    internal static readonly (string Name, string? Background, string? Foreground, bool Bold)[] HighlightLooks =
    {
        ("Light Red Fill with Dark Red Text", "#FFC7CE", "#9C0006", false),
        ("Yellow Fill with Dark Yellow Text", "#FFEB9C", "#9C5700", false),
        ("Green Fill with Dark Green Text", "#C6EFCE", "#006100", false),
        ("Light Red Fill", "#FFC7CE", null, false),
        ("Red Text", null, "#9C0006", false),
        ("Bold Text", null, null, true)
    };
    private static readonly (string Name, string Colour)[] DataBarColors =
    {
        ("Blue Data Bar", "#638EC6"), ("Green Data Bar", "#63C384"), ("Red Data Bar", "#FF555A"),
        ("Orange Data Bar", "#FFB628"), ("Light Blue Data Bar", "#008AEF"), ("Purple Data Bar", "#D6007B")
    };
    /// <summary>
    /// Entries hold either three colour stops or two, so code reading Colours must not assume a
    /// fixed length.
    /// </summary>
    private static readonly (string Name, string[] Colours)[] ColorScales =
    {
        ("Green - Yellow - Red Color Scale", new[] { "#63BE7B", "#FFEB84", "#F8696B" }),
        ("Red - Yellow - Green Color Scale", new[] { "#F8696B", "#FFEB84", "#63BE7B" }),
        ("Green - White - Red Color Scale", new[] { "#63BE7B", "#FCFCFF", "#F8696B" }),
        ("Red - White - Green Color Scale", new[] { "#F8696B", "#FCFCFF", "#63BE7B" }),
        ("Blue - White - Red Color Scale", new[] { "#5A8AC6", "#FCFCFF", "#F8696B" }),
        ("Red - White - Blue Color Scale", new[] { "#F8696B", "#FCFCFF", "#5A8AC6" }),
        ("White - Red Color Scale", new[] { "#FCFCFF", "#F8696B" }),
        ("Red - White Color Scale", new[] { "#F8696B", "#FCFCFF" }),
        ("Green - White Color Scale", new[] { "#63BE7B", "#FCFCFF" }),
        ("White - Green Color Scale", new[] { "#FCFCFF", "#63BE7B" }),
        ("Green - Yellow Color Scale", new[] { "#63BE7B", "#FFEF9C" }),
        ("Yellow - Green Color Scale", new[] { "#FFEF9C", "#63BE7B" })
    };
    /// <summary>
    /// Parallel to DatePeriodValues. Index i in one names index i in the other, so both hold ten
    /// entries in the same order and must change together.
    /// </summary>
    private static readonly string[] DatePeriods =
    {
        "Yesterday", "Today", "Tomorrow", "In the last 7 days", "Last week", "This week", "Next week",
        "Last month", "This month", "Next month"
    };
    private static readonly ClosedXML.Excel.XLTimePeriod[] DatePeriodValues =
    {
        ClosedXML.Excel.XLTimePeriod.Yesterday, ClosedXML.Excel.XLTimePeriod.Today, ClosedXML.Excel.XLTimePeriod.Tomorrow,
        ClosedXML.Excel.XLTimePeriod.InTheLast7Days, ClosedXML.Excel.XLTimePeriod.LastWeek, ClosedXML.Excel.XLTimePeriod.ThisWeek,
        ClosedXML.Excel.XLTimePeriod.NextWeek, ClosedXML.Excel.XLTimePeriod.LastMonth, ClosedXML.Excel.XLTimePeriod.ThisMonth,
        ClosedXML.Excel.XLTimePeriod.NextMonth
    };

    /// <summary>
    /// Queues the action and returns an already completed task at once. Awaiting the result does
    /// not wait for the action to run.
    /// </summary>
    internal static Task PostToUIThread(Action action)
    {
        Dispatcher.UIThread.Post(action, default);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void AttachNotificationsHandler(object? sender, EventArgs args)
    { AttachViewModelNotifications(); }

    private void DetachedFromTree(object? sender, VisualTreeAttachmentEventArgs args)
    { DetachViewModelNotifications(); }

    private void ShellSelectionChanged(object? sender, EventArgs args)
    { UpdateObjectSelection(); }

    private void FindDocumentChanged(object? sender, AvaloniaEdit.Document.DocumentChangeEventArgs args)
    { ScheduleFindRefresh(); }

    /// <summary>
    /// The editor now holds a new document, so the change handler is attached to it and edits keep
    /// refreshing the find results.
    /// </summary>
    private void FindDocumentReplaced(object? sender, AvaloniaEdit.Document.DocumentChangedEventArgs args)
    {
        DocumentBodyEditor.Document.Changed += FindDocumentChanged;
        ScheduleFindRefresh();
    }

    private void FindTextChanged(object? sender, TextChangedEventArgs args)
    { RefreshFindResults(selectFirst: true); }

    private void FindOptionChanged(object? sender, RoutedEventArgs args)
    { RefreshFindResults(selectFirst: true); }

    private void FindNavigationChanged(object? sender, RoutedEventArgs args)
    { RefreshFindResults(selectFirst: true); }

    /// <summary>
    /// Enter searches forward and Shift+Enter searches backward. Any other key returns unhandled,
    /// so normal typing reaches the box.
    /// </summary>
    private void FindKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        FindNext(!e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    private void ReplaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Ctrl+Enter replaces every match, while plain Enter replaces only the current one.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            ReplaceAllMatches();
        }
        else
        {
            ReplaceCurrentMatch();
        }

        e.Handled = true;
    }

    private void FindPreviousClicked(object? sender, RoutedEventArgs args)
    { FindNext(forward: false); }

    private void FindNextClicked(object? sender, RoutedEventArgs args)
    { FindNext(forward: true); }

    private void FindCloseClicked(object? sender, RoutedEventArgs args)
    { CloseFindReplace(); }

    /// <summary>
    /// The new state is the opposite of the row's current visibility, so one button both opens and
    /// closes it.
    /// </summary>
    private void ReplaceToggleClicked(object? sender, RoutedEventArgs args)
    { SetReplaceVisible(!ReplaceRow.IsVisible); }

    private void ReplaceClicked(object? sender, RoutedEventArgs args)
    { ReplaceCurrentMatch(); }

    private void ReplaceAllClicked(object? sender, RoutedEventArgs args)
    { ReplaceAllMatches(); }

    /// <summary>
    /// Losing pointer capture ends the stroke, so a stroke does not stay open after capture moves
    /// elsewhere.
    /// </summary>
    private void InkCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    { FinishStroke(); }

    /// <summary>
    /// Shows a read-only overlay with resolved page fields over a header or footer box, but only
    /// while the box lacks keyboard focus. The cheap check for '{' skips the case-insensitive
    /// searches for plain text. For example, "Page {PAGE}" in an unfocused box shows the overlay,
    /// while the same text while editing, or text with no field, hides it.
    /// </summary>
    private static void RenderHeaderFooterZone(TextBox box, TextBlock overlay, string? text, int pageCount)
    {
        // A placeholder shows only for a real field spelt in braces; the rest of the
        // zone stays editable text.
        var shows = !string.IsNullOrEmpty(text)
            && text.Contains('{')
            && (text.Contains("{PAGE}", StringComparison.OrdinalIgnoreCase)
                || text.Contains("{NUMPAGES}", StringComparison.OrdinalIgnoreCase))
            && !box.IsKeyboardFocusWithin;

        // Fields resolve as page 1 of pageCount, so the overlay shows the first page's numbers.
        overlay.Text = shows ? Core.Documents.HeaderFooterContent.ResolveFields(text!, 1, pageCount) : string.Empty;
        overlay.IsVisible = shows;
        // The editable text sits where the placeholder is; hide it so the placeholder
        // reads. Editing restores it because KeyboardFocusWithin clears `shows`.
        box.Foreground = shows ? Brushes.Transparent
            : new SolidColorBrush(Color.Parse("#333333"));
        // Copying the box's alignment keeps the placeholder over the text it replaces.
        overlay.TextAlignment = box.TextAlignment;
    }

    private void DocumentPageChanged(object? sender, EventArgs args) => ScheduleDocumentPagination();

    /// <summary>
    /// The spacing generator shifts its page breaks by the edit's offset, removal and insertion
    /// lengths. _paginationPasses then drops to 0, so the pass count restarts after any edit.
    /// </summary>
    private void BodyTextChanged(object? sender, AvaloniaEdit.Document.DocumentChangeEventArgs e)
    {
        _pageSpacingGenerator.AdjustForChange(e.Offset, e.RemovalLength, e.InsertionLength);
        _paginationPasses = 0;
    }

    private void DocumentScrolled(object? sender, EventArgs args)
    { UpdateCurrentDocumentPage(); }

    private void HeaderFooterFocusLost(object? sender, FocusChangedEventArgs args)
    {
        // Leaving a zone is when a placeholder should reappear.
        UpdateHeaderFooterFieldDisplay();
    }

    /// <summary>
    /// Focus is now inside the zone, so the overlay hides and the editable text shows again.
    /// </summary>
    private void HeaderFooterFocusGained(object? sender, FocusChangedEventArgs args)
    {
        UpdateHeaderFooterFieldDisplay();
    }

    private void NewSlideClicked(object? sender, RoutedEventArgs args)
    {
        ShowNewSlideMenu(NewSlideButton);
    }

    private void ThumbnailSelectionChanged(object? sender, EventArgs args) => SlideSelectionChanged();

    /// <summary>
    /// Records an undo entry before the move, and SlideMoved reports the change after it.
    /// </summary>
    private void SlideMoving(object? sender, EventArgs args)
    {
        PushSlideUndo("Move");
    }

    private void SlideMoved(object? sender, EventArgs args)
    {
        AfterSlideChange("Moved.");
    }

    /// <summary>
    /// The returned task is discarded, so the handler returns before the edit finishes starting.
    /// </summary>
    private void InlineTextRequested(object? sender, TriEdit.Avalonia.Presentations.SlideEditRequest request)
    {
        _ = BeginSlideEditAsync(request);
    }

    /// <summary>
    /// A press commits only while an element is being edited and only if the press falls outside
    /// that element's slide bounds. A press inside leaves the edit open.
    /// </summary>
    private void SlideHostPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_slideEditing is { } element)
        {
            var slide = TriEdit.Avalonia.Presentations.SlideRenderer.Bounds(element);
            if (!slide.Contains(e.GetPosition(SlideEditorSurface)))
            {
                CommitSlideEdit();
            }
        }
    }

    private void SlideViewportSizeChanged(object? sender, SizeChangedEventArgs args)
    { FitSlide(); }

    /// <summary>
    /// Only presses that hit the viewport itself commit. Presses from child elements have a
    /// different Source and are ignored here.
    /// </summary>
    private void SlideViewportPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ReferenceEquals(e.Source, SlideViewport))
        {
            CommitSlideEdit();
        }
    }

    /// <summary>
    /// Posting at Background priority runs StopSlidePreview after pending higher-priority
    /// dispatcher work, not during the open event.
    /// </summary>
    private void SlideShowOpened(object? sender, EventArgs args) =>
        Dispatcher.UIThread.Post(StopSlidePreview, DispatcherPriority.Background);

    private void SlidePreviewPressed(object? sender, PointerPressedEventArgs e) => StopSlidePreview();

    /// <summary>
    /// Commits any pending edit, then clears _notesUndoRecorded so the flag starts false the next
    /// time the notes get focus.
    /// </summary>
    private void NotesLostFocus(object? sender, FocusChangedEventArgs args)
    {
        CommitSlideEdit();
        _notesUndoRecorded = false;
    }

    private void SlideThumbnailsPressed(object? sender, PointerPressedEventArgs e)
    {
        // Focusing the scroller sends later keyboard input to the thumbnail list.
        SlideThumbnailsScroller.Focus();
    }

    /// <summary>
    /// Fits once at once, then again at Loaded priority after pending layout has run, so the fit
    /// uses the final viewport size. Only then does the editor surface take focus.
    /// </summary>
    private async System.Threading.Tasks.Task FitSlideWhenReadyAsync()
    {
        FitSlide();
        await Dispatcher.UIThread.InvokeAsync(FitSlide, DispatcherPriority.Loaded);
        SlideEditorSurface.Focus();
    }
}
