/*
 * Handles window-level input and the window's lifecycle for the main editor. Ctrl chords, font
 * pickers and clipboard commands act on the control returned by GetEditingControl. Small switch
 * helpers hide the differences between a TextBox and the AvaloniaEdit TextEditor. Double clicks on
 * the page chrome open the header/footer designers, and picked images mark the page chrome dirty
 * before pagination is re-measured. The Quit button, window closing and the view model's
 * ConfirmDiscardChanges callback all go through ConfirmDiscardChangesAsync, which commits pending
 * workbook and presentation edits before it reads IsDirty. AttachViewModelNotifications registers
 * the window as the view model's editor bridges and routes PropertyChanged into re-sync and
 * repagination.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using System.ComponentModel;
using System.Linq;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Main editor surface.
/// </summary>
public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    #region observed context
    // Keyboard shortcuts for the formatting intents.
    private async void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl chords are handled. Plain keys return early with e.Handled untouched, so they
        // reach the focused control normally.
        if (DataContext is not MainWindowViewModel viewModel || (e.KeyModifiers & KeyModifiers.Control) == 0)
        {
            return;
        }

        try
        {
            var editor = GetEditingControl(viewModel);

            // This runs once, before the switch, so every shortcut below acts on the editor after
            // RestoreTrackedSelection has been applied to it.
            RestoreTrackedSelection(editor);

            var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;

            // For a key that has both a shift-guarded case and a plain case, the guarded case must
            // come first. Otherwise the plain case would match first: Ctrl+Shift+L would align
            // left instead of toggling a bulleted list, and Ctrl+Shift+OemPlus would give
            // subscript instead of superscript.
            switch (e.Key)
            {
                case Key.B:
                    ToggleBold(editor, viewModel);
                    e.Handled = true;
                    break;
                case Key.I:
                    ToggleItalic(editor, viewModel);
                    e.Handled = true;
                    break;
                case Key.U:
                    ToggleUnderline(editor, viewModel);
                    e.Handled = true;
                    break;
                // Ctrl+V is intercepted only when the editor is a TextBox. For any other editor
                // the case does not match and Handled stays false, so the control handles the key
                // itself.
                case Key.V when editor is TextBox:
                    await PasteIntoEditorAsync(editor, viewModel);
                    e.Handled = true;
                    break;
                case Key.E:
                    ApplyAlignment(editor, ParagraphAlignment.Center, viewModel);
                    e.Handled = true;
                    break;
                case Key.OemPlus when shift:
                    ToggleBaseline(editor, BaselinePosition.Superscript, viewModel);
                    e.Handled = true;
                    break;
                case Key.OemPlus:
                    ToggleBaseline(editor, BaselinePosition.Subscript, viewModel);
                    e.Handled = true;
                    break;
                case Key.R:
                    ApplyAlignment(editor, ParagraphAlignment.Right, viewModel);
                    e.Handled = true;
                    break;
                case Key.L when shift:
                    ToggleList(editor, ListKind.Bulleted, viewModel);
                    e.Handled = true;
                    break;
                case Key.L:
                    ApplyAlignment(editor, ParagraphAlignment.Left, viewModel);
                    e.Handled = true;
                    break;
                case Key.J:
                    ApplyAlignment(editor, ParagraphAlignment.Justify, viewModel);
                    e.Handled = true;
                    break;
                case Key.Space:
                    ClearFormatting(editor, viewModel);
                    e.Handled = true;
                    break;
                // Ctrl+Enter is taken only while the document view is visible. It always targets
                // DocumentBodyEditor, not the editor resolved above.
                case Key.Return when viewModel.IsDocumentVisible:
                    InsertPageBreakAtCaret(DocumentBodyEditor, viewModel);
                    e.Handled = true;
                    break;
                case Key.N:
                    // A new document of the strip's current kind.
                    viewModel.CreateNewForActiveKind();
                    e.Handled = true;
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Swallow rather than crash the handler.
            viewModel.SetRibbonStatus("Shortcut could not be completed.", false);
            // Only InvalidOperationException and ArgumentException are caught here. The failed
            // chord is still marked handled so the control does not also act on it. Any other
            // exception escapes this async void handler.
            e.Handled = true;
        }
    }

    private void FontFamilyComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // _updatingFontPickers suppresses selection changes that arrive while the pickers are
        // being set, so those changes are not applied back to the text.
        if (_updatingFontPickers || sender is not ComboBox comboBox)
        {
            return;
        }

        // A selection that is not a string, or that changed while the picker was neither open nor
        // focused, is ignored.
        if (comboBox.SelectedItem is not string family || !IsUserFontPickerChange(comboBox))
        {
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The view model's value is updated before the family is applied to the restored
        // selection.
        viewModel.SelectedDocumentFontFamily = family;
        object editor = GetEditingControl(viewModel);
        RestoreTrackedSelection(editor);
        ApplyFontFamily(editor, family, viewModel);
    }

    private void FontSizeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updatingFontPickers || sender is not ComboBox comboBox)
        {
            return;
        }

        if (!IsUserFontPickerChange(comboBox))
        {
            return;
        }

        // An item that cannot be read as a number leaves both the view model and the text
        // unchanged.
        if (DataContext is not MainWindowViewModel viewModel ||
            !TryGetSelectedFontSize(comboBox.SelectedItem, out var fontSize))
        {
            return;
        }

        viewModel.SelectedDocumentFontSize = fontSize;
        object editor = GetEditingControl(viewModel);
        RestoreTrackedSelection(editor);
        ApplyFontSize(editor, fontSize, viewModel);
    }

    /// <summary>
    /// A change counts as user-made only while the dropdown is open or the combo box has focus.
    /// Changes made with neither, such as programmatic ones, are filtered out.
    /// </summary>
    private static bool IsUserFontPickerChange(ComboBox comboBox) =>
        comboBox.IsDropDownOpen || comboBox.IsFocused;

    /// <summary>
    /// Accepts a double, an int or a numeric string, and parses strings with double.TryParse in the
    /// current culture. For example, 12 becomes 12.0 and "14" becomes 14.0. Anything else, such as
    /// "abc" or null, gives false with fontSize set to 0.
    /// </summary>
    private static bool TryGetSelectedFontSize(object? value, out double fontSize)
    {
        switch (value)
        {
            case double size:
                fontSize = size;
                return true;
            case int size:
                fontSize = size;
                return true;
            case string text when double.TryParse(text, out var parsed):
                fontSize = parsed;
                return true;
            default:
                fontSize = 0;
                return false;
        }
    }

    // Double-clicking the page chrome opens the header/footer designer.
    private void DocumentPageBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Both the pointer press and the double tap on the page hand their event args to the same
        // helper, which decides whether to open the designer.
        TryOpenHeaderFooterDesignerFromPage(e);
    }

    private void DocumentPage_DoubleTapped(object? sender, TappedEventArgs e)
    {
        TryOpenHeaderFooterDesignerFromPage(e);
    }

    private void DocumentHeaderTextBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // ClickCount == 2 detects a double click on the press itself. Unlike the DoubleTapped
        // handler below, this one does not mark the event handled.
        if (e.ClickCount == 2 && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.OpenHeaderDesigner();
        }
    }

    private void DocumentHeaderTextBox_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        viewModel.OpenHeaderDesigner();
        e.Handled = true;
    }

    private void DocumentFooterTextBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount == 2 && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.OpenFooterDesigner();
        }
    }

    private void DocumentFooterTextBox_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        viewModel.OpenFooterDesigner();
        e.Handled = true;
    }

    private async void AddHeaderImageButton_Click(object? sender, RoutedEventArgs e)
    {
        // isHeader selects the dialog title and which view-model image setter receives the picked
        // path.
        await PickHeaderFooterImageAsync(isHeader: true);
    }

    private async void AddFooterImageButton_Click(object? sender, RoutedEventArgs e)
    {
        await PickHeaderFooterImageAsync(isHeader: false);
    }

    private void RemoveHeaderImageButton_Click(object? sender, RoutedEventArgs e)
    {
        WithViewModel(viewModel => viewModel.ClearHeaderImage());
    }

    private void RemoveFooterImageButton_Click(object? sender, RoutedEventArgs e)
    {
        WithViewModel(viewModel => viewModel.ClearFooterImage());
    }

    private void InsertPageNumberButton_Click(object? sender, RoutedEventArgs e)
    {
        WithViewModel(viewModel =>
        {
            // The header designer gets "Page {PAGE}". In every other case the footer gets "Page
            // {PAGE} of {NUMPAGES}".
            if (viewModel.IsHeaderDesignerActive)
            {
                viewModel.DocumentHeader = AppendField(viewModel.DocumentHeader, "Page {PAGE}");
            }
            else
            {
                viewModel.DocumentFooter = AppendField(viewModel.DocumentFooter, "Page {PAGE} of {NUMPAGES}");
            }

            viewModel.SetRibbonStatus("Page number added.");
        });
    }

    /// <summary>
    /// Blank text is replaced by the field alone. Otherwise trailing whitespace is trimmed and two
    /// spaces separate the text from the field. For example, "Draft  " with "Page {PAGE}" becomes
    /// "Draft  Page {PAGE}".
    /// </summary>
    private static string AppendField(string text, string field) =>
        string.IsNullOrWhiteSpace(text) ? field : text.TrimEnd() + "  " + field;

    private async Task<string?> PickImageFileAsync(string title)
    {
        // Single-file picker with two filters. "Pictures" is built from ImageFiles.Extensions by
        // prefixing "*" (".png" becomes "*.png"), followed by the platform's all-files entry.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = title,
            FileTypeFilter =
            [
                new FilePickerFileType("Pictures")
                {
                    Patterns = ImageFiles.Extensions.Select(extension => "*" + extension).ToArray()
                },
                FilePickerFileTypes.All
            ]
        });

        // Returns null when the dialog is cancelled (empty result) or when the chosen item has no
        // local file path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task PickHeaderFooterImageAsync(bool isHeader)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var path = await PickImageFileAsync(isHeader ? "Add header image" : "Add footer image");
        // A cancelled pick leaves the view model and page chrome unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (isHeader)
            {
                viewModel.SetHeaderImage(path);
            }
            else
            {
                viewModel.SetFooterImage(path);
            }

            // The chrome flag is set before pagination runs so the page overlay is rebuilt along
            // with the new image.
            _pageChromeDirty = true;
            UpdateDocumentPagination();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            viewModel.SetRibbonStatus("That image could not be loaded.", false);
        }
    }

    /// <summary>
    /// A TextBox cuts through its own control. The document body editor goes through
    /// CopyDocumentSelectionAsync with cut: true, which is not awaited, so the status is set before
    /// that work finishes. Any other TextEditor, or a null editor, gets the "click inside" status.
    /// </summary>
    private void CutFromEditor(object? editor, MainWindowViewModel viewModel)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.Cut();
                RememberEditor(textBox);
                viewModel.SetRibbonStatus("Cut.");
                break;
            case TextEditor textEditor when ReferenceEquals(textEditor, DocumentBodyEditor):
                _ = CopyDocumentSelectionAsync(cut: true);
                viewModel.SetRibbonStatus("Cut.");
                break;
            default:
                viewModel.SetRibbonStatus("Click inside an editable area first.", false);
                break;
        }
    }

    /// <summary>
    /// Mirrors CutFromEditor with cut: false. The copy statuses pass false as the second
    /// SetRibbonStatus argument, while the cut statuses pass none.
    /// </summary>
    private void CopyFromEditor(object? editor, MainWindowViewModel viewModel)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.Copy();
                RememberEditor(textBox);
                viewModel.SetRibbonStatus("Copied.", false);
                break;
            case TextEditor textEditor when ReferenceEquals(textEditor, DocumentBodyEditor):
                _ = CopyDocumentSelectionAsync(cut: false);
                viewModel.SetRibbonStatus("Copied.", false);
                break;
            default:
                viewModel.SetRibbonStatus("Click inside an editable area first.", false);
                break;
        }
    }

    /// <summary>
    /// Unlike cut and copy, the document body paste is awaited, so "Pasted." appears only after
    /// PasteIntoDocumentAsync completes.
    /// </summary>
    private async Task PasteIntoEditorAsync(object? editor, MainWindowViewModel viewModel)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.Paste();
                RememberEditor(textBox);
                viewModel.SetRibbonStatus("Pasted.");
                break;
            case TextEditor textEditor when ReferenceEquals(textEditor, DocumentBodyEditor):
                await PasteIntoDocumentAsync();
                viewModel.SetRibbonStatus("Pasted.");
                break;
            default:
                viewModel.SetRibbonStatus("Click inside an editable area first.", false);
                break;
        }
    }

    /// <summary>
    /// The whole text is selected and the control is focused. The editor is also remembered so
    /// later selection restoration targets it. Any object that is not a TextBox or TextEditor is
    /// ignored.
    /// </summary>
    private void SelectAllText(object? editor)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.SelectionStart = 0;
                textBox.SelectionEnd = textBox.Text?.Length ?? 0;
                textBox.Focus();
                RememberEditor(textBox);
                break;
            case TextEditor textEditor:
                // Selects from offset 0 across the full document length.
                textEditor.Select(0, textEditor.Document.TextLength);
                textEditor.Focus();
                RememberEditor(textEditor);
                break;
        }
    }

    /// <summary>
    /// Never returns null. Unknown editors and empty selections both give the empty string.
    /// </summary>
    private string GetSelectedText(object? editor) =>
        editor switch
        {
            TextBox textBox => textBox.SelectedText ?? string.Empty,
            TextEditor textEditor => textEditor.SelectedText ?? string.Empty,
            _ => string.Empty
        };

    /// <summary>
    /// A TextBox selection can run backwards (SelectionEnd before SelectionStart), so Min returns
    /// the leftmost offset. For example, start 8 and end 3 give 3. TextEditor's SelectionStart is
    /// used as is.
    /// </summary>
    private int GetSelectionStart(object? editor) =>
        editor switch
        {
            TextBox textBox => Math.Min(textBox.SelectionStart, textBox.SelectionEnd),
            TextEditor textEditor => textEditor.SelectionStart,
            _ => 0
        };

    private string GetEditorText(object? editor) =>
        editor switch
        {
            TextBox textBox => textBox.Text ?? string.Empty,
            TextEditor textEditor => textEditor.Text ?? string.Empty,
            _ => string.Empty
        };

    /// <summary>
    /// The current selection is replaced, then the range selectionStart to selectionStart +
    /// selectionLength is selected. The caller supplies those offsets in terms of the text after
    /// replacement.
    /// </summary>
    private void ReplaceSelection(object? editor, string replacement, int selectionStart, int selectionLength)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.SelectedText = replacement;
                textBox.SelectionStart = selectionStart;
                textBox.SelectionEnd = selectionStart + selectionLength;
                textBox.Focus();
                RememberEditor(textBox);
                break;
            case TextEditor textEditor:
                // The replaced range is the editor's live selection at the time of the call, not
                // the passed-in offsets.
                textEditor.Document.Replace(textEditor.SelectionStart, textEditor.SelectionLength, replacement);
                textEditor.Select(selectionStart, selectionLength);
                textEditor.Focus();
                RememberEditor(textEditor);
                break;
        }
    }

    /// <summary>
    /// Only the TextEditor path clamps. The TextBox path uses start and length unchanged.
    /// </summary>
    private void SelectText(object? editor, int start, int length)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.SelectionStart = start;
                textBox.SelectionEnd = start + length;
                RememberEditor(textBox);
                break;
            case TextEditor textEditor:
                // Clamps start into the document, then limits length to what remains. For example,
                // in a 10-character document, start 4 with length 100 selects 4..10 (length 6),
                // and start 15 becomes 10 with length 0.
                start = Math.Clamp(start, 0, textEditor.Document.TextLength);
                textEditor.Select(start, Math.Clamp(length, 0, textEditor.Document.TextLength - start));
                RememberEditor(textEditor);
                break;
        }
    }

    /// <summary>
    /// Each branch pairs Focus with RememberEditor, as the other helpers here do, so the remembered
    /// editor matches the focused one.
    /// </summary>
    private void FocusEditor(object? editor)
    {
        switch (editor)
        {
            case TextBox textBox:
                textBox.Focus();
                RememberEditor(textBox);
                break;
            case TextEditor textEditor:
                textEditor.Focus();
                RememberEditor(textEditor);
                break;
        }
    }

    private async void QuitButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // On the dashboard, Quit closes the window outright, and OnClosing then applies its own
        // dirty check.
        if (viewModel.IsDashboardVisible)
        {
            Close();
            return;
        }

        // In the editor, Quit first asks about unsaved work, then returns to the dashboard instead
        // of closing.
        if (!await ConfirmDiscardChangesAsync())
        {
            return;
        }

        viewModel.CloseCurrentDocumentToDashboard();
    }

    // Standard desktop prompt: Save / Don't Save / Cancel. Returns true when the caller may
    // proceed (saved or explicitly discarded).
    private async Task<bool> ConfirmDiscardChangesAsync()
    {
        // From the dashboard, go back to the open document so the prompt applies to it.
        if (DataContext is not MainWindowViewModel viewModel || viewModel.IsDashboardVisible && !viewModel.ReturnToOpenDocument())
        {
            // With no view model, or on the dashboard with no open document to return to, there is
            // nothing to prompt about, so the caller may proceed.
            return true;
        }

        // Pending edits mutate their model only on commit, so flush them first,
        // then re-read the (committed) dirty state.
        ((IWorkbookEditorBridge)this).CommitPendingEdit();
        ((IPresentationEditorBridge)this).CommitPendingEdit();

        // Checked only after both commits, so an uncommitted cell or slide edit still counts as
        // unsaved work.
        if (!viewModel.IsDirty)
        {
            return true;
        }

        // Re-entrancy guard: a second request while the prompt is already showing counts as a
        // cancel instead of opening a second dialog.
        if (_confirmingDiscard)
        {
            return false;
        }

        _confirmingDiscard = true;
        try
        {
            // The prompt names the save file name if one is set, otherwise the document title.
            var name = string.IsNullOrWhiteSpace(viewModel.SaveFileName) ? viewModel.DocumentTitle : viewModel.SaveFileName;
            var choice = await PromptWindow.ChooseAsync(
                this,
                "Save changes?",
                $"Do you want to save your changes to \"{name}\"?",
                ["Save", "Don't Save", "Cancel"]);

            switch (choice)
            {
                case "Save":
                    await SaveDocumentAsync(viewModel);
                    // A cancelled Save As dialog leaves the work dirty; treat that as a
                    // cancellation of the original action too.
                    return !viewModel.IsDirty;
                case "Don't Save":
                    return true;
                default:
                    // Covers "Cancel" and any other result returned by the prompt.
                    return false;
            }
        }
        finally
        {
            // The flag is cleared even if the prompt or the save throws, so later requests can
            // prompt again.
            _confirmingDiscard = false;
        }
    }

    // Closing the whole window routes through the same guard instead of silently
    // discarding — confirm-or-cancel, then let it happen.
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // The base call runs first, so a cancellation already requested elsewhere is honoured
        // below.
        base.OnClosing(e);

        // _closeConfirmed lets the Close() issued after a successful confirmation pass straight
        // through.
        if (e.Cancel || _closeConfirmed)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel || !viewModel.IsDirty)
        {
            return;
        }

        // Close is cancelled before the first await because the handler is async void. After that
        // await it is too late to cancel, so the window closes later through the explicit Close()
        // below.
        e.Cancel = true;
        // From the dashboard, go back to the open document so the prompt applies to it.
        if (viewModel.IsDashboardVisible && !viewModel.ReturnToOpenDocument())
        {
            // On the dashboard with no document to return to, the dirty state is dropped.
            // ConfirmDiscardChangesAsync then returns true without prompting, and the window
            // closes.
            viewModel.IsDirty = false;
        }

        if (!await ConfirmDiscardChangesAsync())
        {
            return;
        }

        _closeConfirmed = true;
        // Close() re-enters OnClosing, which now returns early because _closeConfirmed is set.
        Close();
    }

    private void AttachViewModelNotifications()
    {
        // Detaching first means re-attaching, for example after a DataContext change, never leaves
        // a duplicate PropertyChanged subscription or stale bridges on the previous model.
        DetachViewModelNotifications();

        if (DataContext is INotifyPropertyChanged notifyPropertyChanged)
        {
            _observedContext = notifyPropertyChanged;
            _observedContext.PropertyChanged += ViewModel_PropertyChanged;
            // Bridge wiring and callbacks apply only to MainWindowViewModel. Any other
            // INotifyPropertyChanged context gets only the property handler and the editor sync.
            if (DataContext is MainWindowViewModel wiredViewModel)
            {
                _bridgedViewModel = wiredViewModel;
                wiredViewModel.DocumentEditor = this;
                wiredViewModel.WorkbookEditor = this;
                wiredViewModel.PresentationEditor = this;
                wiredViewModel.ConfirmDiscardChanges = ConfirmDiscardChangesAsync;
                wiredViewModel.OpenFileFromRecent = OpenPathWithFormattingAsync;
                wiredViewModel.RibbonRebuilt += OnRibbonRebuilt;
                ShowWorkbook(true);
                ShowPresentation(true);
                SyncRichTextSettings(wiredViewModel);
            }

            SyncDocumentEditorFromViewModel();
        }
    }

    private void DetachViewModelNotifications()
    {
        if (_observedContext is not null)
        {
            _observedContext.PropertyChanged -= ViewModel_PropertyChanged;
            _observedContext = null;
        }

        if (_bridgedViewModel is { } wired)
        {
            // A bridge slot is cleared only while it still points at this window, so a different
            // editor assigned since then is kept. The two callbacks are cleared unconditionally.
            if (ReferenceEquals(wired.DocumentEditor, this))
            {
                wired.DocumentEditor = null;
            }

            if (ReferenceEquals(wired.WorkbookEditor, this))
            {
                wired.WorkbookEditor = null;
            }

            if (ReferenceEquals(wired.PresentationEditor, this))
            {
                wired.PresentationEditor = null;
            }

            wired.ConfirmDiscardChanges = null;
            wired.OpenFileFromRecent = null;
            wired.RibbonRebuilt -= OnRibbonRebuilt;
        }

        _bridgedViewModel = null;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The sheet and presentation handlers see every property change before the
        // document-specific checks below.
        SheetWorkbookPropertyChanged(viewModel, e);
        PresentationPropertyChanged(viewModel, e);

        // The dashboard <-> editor transition reads as one piece of motion rather than a
        // bare visibility swap.
        if (e.PropertyName == nameof(MainWindowViewModel.IsDashboardVisible) && viewModel.IsDashboardVisible)
        {
            // The animation is posted to the UI dispatcher rather than run inline. It starts only
            // when the dashboard becomes visible, not when it is hidden.
            Dispatcher.UIThread.Post(async () => await AnimateDashboardEntranceAsync());
        }

        // _syncingDocumentEditor blocks the loop where the editor pushes text into EditorText and
        // this handler would copy it straight back.
        if (e.PropertyName == nameof(MainWindowViewModel.EditorText) && !_syncingDocumentEditor)
        {
            SyncDocumentEditorFromViewModel();
        }

        // Rich-text settings re-theme the document layer the moment they change.
        if (e.PropertyName is nameof(MainWindowViewModel.ThemeName) or
            nameof(MainWindowViewModel.DocumentLineSpacing))
        {
            SyncRichTextSettings(viewModel);
        }

        // Header/footer/border/color/watermark edits need the page overlay to re-project, and any
        // page-chrome change can change how many lines fit on a page — re-measure pagination.
        if (e.PropertyName is nameof(MainWindowViewModel.IsDarkTheme) or
            nameof(MainWindowViewModel.HeaderImage) or
            nameof(MainWindowViewModel.FooterImage) or
            nameof(MainWindowViewModel.PageBorderColor) or
            nameof(MainWindowViewModel.PageBorderStyle) or
            nameof(MainWindowViewModel.HeaderHasBorder) or
            nameof(MainWindowViewModel.FooterHasBorder) or
            nameof(MainWindowViewModel.PageBorderWeight) or
            nameof(MainWindowViewModel.IsPageBorderVisible) or
            nameof(MainWindowViewModel.PageColor) or
            nameof(MainWindowViewModel.Watermark) or
            nameof(MainWindowViewModel.DocumentHeader) or
            nameof(MainWindowViewModel.DocumentFooter) or
            nameof(MainWindowViewModel.HeaderFontSize) or
            nameof(MainWindowViewModel.FooterFontSize) or
            nameof(MainWindowViewModel.HeaderIsItalic) or
            nameof(MainWindowViewModel.FooterIsItalic) or
            nameof(MainWindowViewModel.HeaderIsBold) or
            nameof(MainWindowViewModel.FooterIsBold))
        {
            // These properties mark the chrome dirty before repaginating. The margin and paper
            // changes below repaginate without setting the flag.
            _pageChromeDirty = true;
            UpdateDocumentPagination();
        }

        // Margin/paper/orientation reflow every page, even when the text is unchanged.
        if (e.PropertyName is nameof(MainWindowViewModel.EditorPagePadding) or
            nameof(MainWindowViewModel.PaperSize) or
            nameof(MainWindowViewModel.IsLandscape))
        {
            UpdateDocumentPagination();
        }

        // A kind switch reloads the document editor first, so pagination measures the newly active
        // content.
        if (e.PropertyName == nameof(MainWindowViewModel.ActiveDocumentKind))
        {
            SyncDocumentEditorFromViewModel();
            UpdateDocumentPagination();
        }
    }
    #endregion
}
