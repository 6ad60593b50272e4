/*
 * Tracks which text control the user last edited and where its selection was, so that ribbon
 * buttons, context menus and shortcuts act on that control. It also keeps the document body editor
 * and the view model's text in step, and holds the document's scroll position steady while edits
 * and page updates happen. Shared state links the methods: the last text box and the last text
 * editor (setting one clears the other), the remembered selection offsets, the syncing flag, and
 * the pending and restoring scroll fields. Ribbon clicks first resolve the editing control, then
 * restore its tracked selection, and only then run the command.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using TriEdit.Avalonia.Documents;
using SkiaSharp;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Models;
using TriEdit.Core.Services;
using System.Threading.Tasks;

namespace TriEdit.Avalonia.Views
{
    public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
    {
        /// <summary>
        /// The suggested name swaps the save name's extension, so "Report.docx" becomes
        /// "Report.pdf".
        /// </summary>
        private async Task ExportPdfFromRibbonAsync(MainWindowViewModel viewModel)
        {
            var destination = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export PDF",
                SuggestedFileName = System.IO.Path.ChangeExtension(viewModel.SaveFileName, ".pdf"),
                DefaultExtension = "pdf",
                FileTypeChoices =
                [
                    new FilePickerFileType("PDF file") { Patterns = ["*.pdf"] }
                ]
            });
            // The picker gives null when it is cancelled, and TryGetLocalPath gives null when the
            // item has no local file path; either way nothing is exported.
            var path = destination?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Only I/O and access errors are turned into a ribbon status message; other exceptions
            // are not caught here.
            try
            {
                await viewModel.ExportPdfAsync(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                viewModel.SetRibbonStatus($"Could not export the PDF: {ex.Message}", false);
            }
        }

        /// <summary>
        /// The view model writes a printable PDF, and the shell opens it with the system's default
        /// handler. Printing then happens in that viewer, not in this window. A missing file
        /// association or launch failure falls into the caught exception types and is reported as a
        /// status message.
        /// </summary>
        private async Task PrintActiveDocumentAsync(MainWindowViewModel viewModel)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(await viewModel.CreatePrintablePdfAsync()) { UseShellExecute = true });
                viewModel.SetRibbonStatus("The document opened in your PDF viewer. Print it from there.", false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                viewModel.SetRibbonStatus("Print is not available from the system right now.", false);
            }
        }

        /// <summary>
        /// Focus, pointer release and key release all record the box and its selection, so a caret
        /// moved by either mouse or keyboard becomes the remembered target.
        /// </summary>
        private void TrackEditingTextBox(TextBox textBox)
        {
            textBox.GotFocus += (_, _) =>
            {
                RememberEditor(textBox);
                UpdateCurrentPageWordCount(textBox);
            };
            textBox.PointerReleased += (_, _) =>
            {
                RememberEditor(textBox);
                UpdateCurrentPageWordCount(textBox);
            };
            textBox.KeyUp += (_, _) =>
            {
                RememberEditor(textBox);
                UpdateCurrentPageWordCount(textBox);
            };
        }

        /// <summary>
        /// Besides the focus, click and key events, selection changes also refresh the formatting
        /// indicators.
        /// </summary>
        private void TrackEditingTextEditor(TextEditor editor)
        {
            editor.GotFocus += (_, _) =>
            {
                RememberEditor(editor);
                UpdateCurrentPageWordCount(editor);
            };
            // The editor marks its pointer events handled; a click that only moves the caret still counts.
            editor.AddHandler(PointerReleasedEvent, (_, _) =>
            {
                RememberEditor(editor);
                UpdateCurrentPageWordCount(editor);
            }, RoutingStrategies.Bubble, true);
            editor.KeyUp += (_, _) =>
            {
                RememberEditor(editor);
                UpdateCurrentPageWordCount(editor);
            };
            editor.TextArea.SelectionChanged += (_, _) =>
            {
                RememberEditor(editor);
                UpdateCurrentPageWordCount(editor);
                UpdateFormattingIndicators();
            };
            // A caret move with no selection change only refreshes the indicators; the remembered
            // selection is not updated here.
            editor.TextArea.Caret.PositionChanged += (_, _) => UpdateFormattingIndicators();
        }

        /// <summary>
        /// Clearing the text editor makes this box the only tracked control. The document selection
        /// fields are left alone, so they still hold the last text editor's selection.
        /// </summary>
        private void RememberEditor(TextBox textBox)
        {
            _lastEditingTextBox = textBox;
            _lastTextEditor = null;
            _lastSelectionStart = textBox.SelectionStart;
            _lastSelectionEnd = textBox.SelectionEnd;
        }

        /// <summary>
        /// The end is derived from start plus length, so start 10 and length 5 give an end of 15.
        /// The start and length are also kept separately for RestoreTrackedSelection.
        /// </summary>
        private void RememberEditor(TextEditor editor)
        {
            _lastTextEditor = editor;
            _lastEditingTextBox = null;
            _lastSelectionStart = editor.SelectionStart;
            _lastSelectionEnd = editor.SelectionStart + editor.SelectionLength;
            _lastDocumentSelectionStart = editor.SelectionStart;
            _lastDocumentSelectionLength = editor.SelectionLength;
        }

        /// <summary>
        /// A control other than the remembered one adopts its own current selection instead of
        /// getting an old one from another control. For the remembered control, the stored offsets
        /// are clamped because the text may have shrunk. For example, with a stored start of 40 and
        /// length 20 in a 50-character document, the result is start 40 and end 50, so Select(40,
        /// 10) runs. Other object types are left untouched.
        /// </summary>
        private void RestoreTrackedSelection(object? editor)
        {
            if (editor is TextBox textBox)
            {
                if (!ReferenceEquals(textBox, _lastEditingTextBox))
                {
                    RememberEditor(textBox);
                    return;
                }

                // Null text counts as length 0, so both ends clamp to 0.
                var length = textBox.Text?.Length ?? 0;
                textBox.SelectionStart = Math.Clamp(_lastSelectionStart, 0, length);
                textBox.SelectionEnd = Math.Clamp(_lastSelectionEnd, 0, length);
            }
            else if (editor is TextEditor textEditor)
            {
                if (!ReferenceEquals(textEditor, _lastTextEditor))
                {
                    RememberEditor(textEditor);
                    return;
                }

                var length = textEditor.Document.TextLength;
                var start = Math.Clamp(_lastDocumentSelectionStart, 0, length);
                var end = Math.Clamp(_lastDocumentSelectionStart + _lastDocumentSelectionLength, 0, length);
                // Select is called only when the selection differs, so an unchanged selection is
                // not reset.
                if (textEditor.SelectionStart != start || textEditor.SelectionLength != end - start)
                {
                    textEditor.Select(start, end - start);
                }
            }
        }

        /// <summary>
        /// Picks the command target in priority order. The first choice is a focused text box that
        /// is neither inside a document object nor a find/replace field. Next comes the body editor
        /// when the document is visible and no text box is remembered. Then comes the last text
        /// editor, then a remembered text box that is still visible. The last fallback depends on
        /// the document kind.
        /// </summary>
        private object GetEditingControl(MainWindowViewModel viewModel)
        {
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox currentTextBox && !IsInsideDocumentObject(currentTextBox) && !IsFindReplaceInput(currentTextBox))
            {
                RememberEditor(currentTextBox);
                return currentTextBox;
            }

            // This check comes before the last text editor, so while the document is visible the
            // body editor wins even if another text editor was used last.
            if (viewModel.IsDocumentVisible && _lastEditingTextBox is null)
            {
                return DocumentBodyEditor;
            }
            if (_lastTextEditor is not null)
            {
                return _lastTextEditor;
            }

            // A remembered box that is no longer effectively visible is skipped.
            if (_lastEditingTextBox is not null && _lastEditingTextBox.IsEffectivelyVisible)
            {
                return _lastEditingTextBox;
            }

            return viewModel.ActiveDocumentKind switch
            {
                DocumentKind.Spreadsheet => FormulaTextBox,
                DocumentKind.Presentation => SlideNotesTextBox,
                _ => DocumentBodyEditor
            };
        }

        /// <summary>
        /// Sets the selection and caret appearance, then hooks editing, scrolling and tracking
        /// events. Bring-into-view handlers are registered on both the editor and its text area
        /// with handledEventsToo, so requests still arrive after they are marked handled. Key-down
        /// is hooked on both as well, so the scroll offset is captured before a keystroke is
        /// processed.
        /// </summary>
        private void ConfigureDocumentEditor()
        {
            DocumentBodyEditor.TextArea.SelectionBrush = DocumentSelectionBrush;
            DocumentBodyEditor.TextArea.SelectionForeground = null;
            DocumentBodyEditor.TextArea.SelectionCornerRadius = 0;
            DocumentBodyEditor.TextArea.SelectionChanged += (_, _) =>
            {
                UpdateObjectSelection();
            };
            DocumentBodyEditor.TextArea.CaretBrush = Brushes.Black;
            DocumentBodyEditor.AddHandler(Control.RequestBringIntoViewEvent, DocumentEditor_RequestBringIntoView, RoutingStrategies.Bubble, handledEventsToo: true);
            DocumentBodyEditor.TextArea.AddHandler(Control.RequestBringIntoViewEvent, DocumentEditor_RequestBringIntoView, RoutingStrategies.Bubble, handledEventsToo: true);
            DocumentBodyEditor.KeyDown += DocumentEditor_KeyDown;
            DocumentBodyEditor.TextArea.KeyDown += DocumentEditor_KeyDown;
            DocumentBodyEditor.TextChanged += DocumentBodyEditor_TextChanged;
            TrackEditingTextEditor(DocumentBodyEditor);
            // The editor itself is not focusable in AvaloniaEdit 12; its Focus() calls hand focus to the text area.
            DocumentBodyEditor.Focusable = true;
            // Only focus that lands on the editor itself is redirected; focus events bubbling up
            // from the text area are ignored, so focusing it does not loop.
            DocumentBodyEditor.GotFocus += (_, e) => { if (e.Source == DocumentBodyEditor) DocumentBodyEditor.TextArea.Focus(); };
        }

        /// <summary>
        /// Offsets reported while a restore is running are ignored, so the intermediate positions
        /// it passes through cannot overwrite the saved offset.
        /// </summary>
        private void DocumentScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (_restoringDocumentScroll)
            {
                return;
            }

            _lastDocumentScrollOffset = DocumentScrollViewer.Offset;
        }

        private void DocumentEditor_KeyDown(object? sender, KeyEventArgs e)
        {
            CaptureDocumentScrollForEdit();
        }

        /// <summary>
        /// Requests from other controls scroll normally. Requests from the body editor or its text
        /// area are marked handled so they do not scroll the outer viewer; the saved offset is
        /// applied instead, and the restore timer brings the caret back into view.
        /// </summary>
        private void DocumentEditor_RequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            if (sender is not TextEditor and not TextArea)
            {
                return;
            }

            e.Handled = true;
            RestoreDocumentScrollOffset(GetDocumentScrollOffsetForRestore());
        }

        /// <summary>
        /// Proofing is scheduled on every change, including changes made while syncing from the
        /// view model. The syncing flag stops text loaded from the view model from being pushed
        /// straight back to it.
        /// </summary>
        private void DocumentBodyEditor_TextChanged(object? sender, EventArgs e)
        {
            ScheduleProofing();
            if (_syncingDocumentEditor || DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            PreserveDocumentScrollDuring(() =>
            {
                var completeText = DocumentBodyEditor.Text ?? string.Empty;
                // An ordinal comparison skips the assignment when the text is already equal. The
                // flag is raised around the assignment, so editor changes caused by setting the
                // view model's text are not echoed back.
                if (!string.Equals(viewModel.EditorText, completeText, StringComparison.Ordinal))
                {
                    _syncingDocumentEditor = true;
                    viewModel.EditorText = completeText;
                    _syncingDocumentEditor = false;
                }

                RememberEditor(DocumentBodyEditor);
                UpdateCurrentPageWordCount(DocumentBodyEditor);
                UpdateDocumentPagination();
            });
        }

        /// <summary>
        /// Reloads the editor only when the view model's text really differs. The reload goes
        /// through the rich-text loader as a plain-text document, so existing formatting in the
        /// editor is replaced.
        /// </summary>
        private void SyncDocumentEditorFromViewModel()
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var completeText = viewModel.EditorText ?? string.Empty;
            if (string.Equals(DocumentBodyEditor.Text, completeText, StringComparison.Ordinal))
            {
                return;
            }

            PreserveDocumentScrollDuring(() =>
            {
                _syncingDocumentEditor = true;
                // The finally block clears the flag even if Load throws; otherwise later
                // TextChanged events would stop reaching the view model.
                try
                {
                    _richText.Load(Core.Documents.RichDocument.FromPlainText(completeText));
                }
                finally
                {
                    _syncingDocumentEditor = false;
                }

                UpdateCurrentPageWordCount(DocumentBodyEditor);
                UpdateDocumentPagination();
            });
        }

        /// <summary>
        /// For the body editor, the scroll offset is read before the page update and put back
        /// afterwards. Other text editors pass their caret offset. Text boxes pass the lower of
        /// their two selection ends. Any other object type updates nothing.
        /// </summary>
        private void UpdateCurrentPageWordCount(object editor)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var restoreDocumentScroll = editor == DocumentBodyEditor;
            var documentScrollOffset = restoreDocumentScroll
                ? GetDocumentScrollOffsetForRestore()
                : default;

            switch (editor)
            {
                case TextEditor documentEditor when documentEditor == DocumentBodyEditor:
                    UpdateCurrentDocumentPage();
                    break;
                case TextEditor editableTextEditor:
                    viewModel.UpdateCurrentPageWordCount(
                        editableTextEditor.Text ?? string.Empty,
                        editableTextEditor.SelectionStart);
                    break;
                case TextBox textBox:
                    viewModel.UpdateCurrentPageWordCount(
                        textBox.Text ?? string.Empty,
                        Math.Min(textBox.SelectionStart, textBox.SelectionEnd));
                    break;
            }

            if (restoreDocumentScroll)
            {
                RestoreDocumentScrollOffset(documentScrollOffset);
            }
        }

        /// <summary>
        /// A keystroke can make the viewer report the top while the last known position was lower
        /// down. In that case the last known offset is kept. For example, last 820 and current 0
        /// give a pending restore of 820. The time is stored so the pending value can expire.
        /// </summary>
        private void CaptureDocumentScrollForEdit()
        {
            var offset = DocumentScrollViewer.Offset;
            if (offset.Y <= 0.5 && _lastDocumentScrollOffset.Y > 0.5)
            {
                offset = _lastDocumentScrollOffset;
            }

            _pendingDocumentScrollRestoreOffset = offset;
            _pendingDocumentScrollRestoreCreatedAt = DateTime.UtcNow;
            _lastDocumentScrollOffset = offset;
            _hasPendingDocumentScrollRestore = true;
        }

        /// <summary>
        /// A pending offset is used only within one second of its capture. A key press followed by
        /// a bring-into-view request 0.2 s later gets the captured offset; at 1.5 s, the pending
        /// value is dropped.
        /// </summary>
        private Vector GetDocumentScrollOffsetForRestore()
        {
            if (_hasPendingDocumentScrollRestore &&
                DateTime.UtcNow - _pendingDocumentScrollRestoreCreatedAt < TimeSpan.FromSeconds(1))
            {
                return _pendingDocumentScrollRestoreOffset;
            }

            _hasPendingDocumentScrollRestore = false;
            var current = DocumentScrollViewer.Offset;
            // The same near-top fallback applies, but only when the body editor was the last text
            // editor used.
            if (current.Y <= 0.5 && _lastDocumentScrollOffset.Y > 0.5 && ReferenceEquals(_lastTextEditor, DocumentBodyEditor))
            {
                return _lastDocumentScrollOffset;
            }
            return current;
        }

        /// <summary>
        /// The offset is applied immediately, again at Input and Background dispatcher priority,
        /// and a final time from a 40 ms timer, so positions set during the layout work that
        /// follows an edit are overridden. While restoring, ScrollChanged ignores new offsets.
        /// </summary>
        private void RestoreDocumentScrollOffset(Vector offset)
        {
            _restoringDocumentScroll = true;
            DocumentScrollViewer.Offset = offset;
            Dispatcher.UIThread.Post(
                () => DocumentScrollViewer.Offset = offset,
                DispatcherPriority.Input);
            Dispatcher.UIThread.Post(
                () => DocumentScrollViewer.Offset = offset,
                DispatcherPriority.Background);

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            // The tick stops the timer so it fires once. It then records the offset, drops any
            // pending capture, ends the restoring state and makes sure the caret is visible.
            // Overlapping restores each start their own timer, and the first tick clears the
            // restoring flag.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                DocumentScrollViewer.Offset = offset;
                _lastDocumentScrollOffset = offset;
                _hasPendingDocumentScrollRestore = false;
                _restoringDocumentScroll = false;
                EnsureDocumentCaretVisible();
            };
            timer.Start();
        }

        /// <summary>
        /// The offset is read before the action runs, so the restore uses the position from before
        /// the text or pages changed.
        /// </summary>
        private void PreserveDocumentScrollDuring(Action action)
        {
            var offset = GetDocumentScrollOffsetForRestore();
            action();
            RestoreDocumentScrollOffset(offset);
        }

        /// <summary>
        /// Each of the four text boxes and the body editor gets its own menu and proofing menu.
        /// </summary>
        private void ConfigureTextContextMenus()
        {
            foreach (var textBox in new[] { DocumentHeaderTextBox, DocumentFooterTextBox, FormulaTextBox, SlideNotesTextBox })
            {
                textBox.ContextMenu = CreateEditorContextMenu(textBox);
                AttachProofingMenu(textBox);
            }

            DocumentBodyEditor.ContextMenu = CreateEditorContextMenu(DocumentBodyEditor);
            AttachProofingMenu(DocumentBodyEditor);
        }

        /// <summary>
        /// The closures capture this control, so menu items act on it instead of on whatever
        /// GetEditingControl would pick. The view model is looked up at click time. Only the body
        /// editor gets Clear Formatting and Find. The paste and proofing tasks are started and not
        /// awaited.
        /// </summary>
        private ContextMenu CreateEditorContextMenu(object editor)
        {
            var menu = new ContextMenu();
            menu.Items.Add(CreateContextMenuItem("Cut", "Ctrl+X", () => WithViewModel(viewModel => CutFromEditor(editor, viewModel))));
            menu.Items.Add(CreateContextMenuItem("Copy", "Ctrl+C", () => WithViewModel(viewModel => CopyFromEditor(editor, viewModel))));
            menu.Items.Add(CreateContextMenuItem("Paste", "Ctrl+V", () => WithViewModel(viewModel => _ = PasteIntoEditorAsync(editor, viewModel))));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateContextMenuItem("Select All", "Ctrl+A", () => SelectAllText(editor)));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateContextMenuItem("Bold", "Ctrl+B", () => WithViewModel(viewModel => ToggleBold(editor, viewModel))));
            menu.Items.Add(CreateContextMenuItem("Italic", "Ctrl+I", () => WithViewModel(viewModel => ToggleItalic(editor, viewModel))));
            menu.Items.Add(CreateContextMenuItem("Underline", "Ctrl+U", () => WithViewModel(viewModel => ToggleUnderline(editor, viewModel))));
            if (editor == DocumentBodyEditor)
            {
                menu.Items.Add(CreateContextMenuItem("Clear Formatting", "Ctrl+Space", () => WithViewModel(viewModel => ClearFormatting(editor, viewModel))));
                menu.Items.Add(new Separator());
                menu.Items.Add(CreateContextMenuItem("Find…", "Ctrl+F", () => ShowFindReplace(false)));
            }
            menu.Items.Add(CreateContextMenuItem("Proofing", string.Empty, () => WithViewModel(viewModel => _ = OpenProofingAsync(editor, viewModel))));
            return menu;
        }

        private void WithViewModel(Action<MainWindowViewModel> action)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                action(viewModel);
            }
        }

        /// <summary>
        /// An empty gesture, as used for Proofing, adds no gesture. "Del" is rewritten to "Delete"
        /// before parsing. If parsing fails, the gesture text is shown in the header after a tab
        /// instead.
        /// </summary>
        private static MenuItem CreateContextMenuItem(string label, string gesture, Action action)
        {
            var item = new MenuItem { Header = label };
            if (!string.IsNullOrWhiteSpace(gesture))
            {
                try
                {
                    item.InputGesture = KeyGesture.Parse(gesture == "Del" ? "Delete" : gesture);
                }
                catch (Exception ex) when (ex is ArgumentException or FormatException)
                {
                    item.Header = $"{label}\t{gesture}";
                }
            }
            item.Click += (_, _) => action();
            return item;
        }

        /// <summary>
        /// The button's Tag supplies the command, either directly as a WordCommand or through a
        /// ribbon button view model; any other tag does nothing. The target control and its
        /// selection are restored before the command runs. The listed exception types become a
        /// status message naming the command, and other types are not caught here.
        /// </summary>
        private async void RibbonButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button || DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var command = button.Tag switch
            {
                WordCommand wordCommand => wordCommand,
                RibbonButtonViewModel ribbonButton => ribbonButton.Command,
                _ => null
            };
            if (command is null)
            {
                return;
            }

            var editor = GetEditingControl(viewModel);
            RestoreTrackedSelection(editor);
            try
            {
                await RunRibbonCommandAsync(command.Name, button, editor, viewModel);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or FormatException)
            {
                viewModel.SetRibbonStatus($"{command.Name} could not be completed: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Only ribbon button view model tags are accepted. The options are shown synchronously
        /// after the same target resolution and selection restore as a normal ribbon click.
        /// </summary>
        private void RibbonMenuButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button ||
                button.Tag is not RibbonButtonViewModel command ||
                DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var editor = GetEditingControl(viewModel);
            RestoreTrackedSelection(editor);
            try
            {
                ShowRibbonOptions(command.Name, button, editor, viewModel);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or FormatException)
            {
                viewModel.SetRibbonStatus($"{command.Name} options could not be shown: {ex.Message}", false);
            }
        }

        private void ShowWordCount(MainWindowViewModel viewModel)
        {
            // Page-break marker lines are removed before counting.
            var completeText = DocumentPageBreaks.MarkerLines.Replace(DocumentBodyEditor.Text ?? string.Empty, string.Empty);
            // A word is a run of letters or digits, optionally joined to one more run by a single
            // apostrophe or hyphen. So "don't" and "well-known" each count once, while "a-b-c"
            // counts as two words ("a-b" and "c").
            var words = Regex.Matches(completeText, @"[\p{L}\p{N}]+(?:['’-][\p{L}\p{N}]+)?").Count;
            // Control characters, such as line breaks, and the object replacement character are
            // not counted as characters.
            var characters = completeText.Count(character => !char.IsControl(character) && character != '\uFFFC');
            var charactersWithoutSpaces = completeText.Count(character => !char.IsWhiteSpace(character) && !char.IsControl(character) && character != '\uFFFC');
            // Paragraphs are non-empty editor lines that are not page-break lines.
            var paragraphs = DocumentBodyEditor.Document.Lines.Count(line => line.Length > 0 && !_richText.IsPageBreakLine(line));

            _ = PromptWindow.ChooseAsync(
                this,
                "Word Count",
                $"Pages: {viewModel.DocumentPageCount}\n" +
                $"Words: {words:N0}\n" +
                $"Characters (no spaces): {charactersWithoutSpaces:N0}\n" +
                $"Characters (with spaces): {characters:N0}\n" +
                $"Paragraphs: {paragraphs:N0}",
                "Close");
        }

        /// <summary>
        /// Ctrl+F returns early, and the remaining shortcuts form one else-if chain, so at most one
        /// runs per key press. Escape closes find/replace first, otherwise stops inking, otherwise
        /// stops the format painter. Find, replace, save and print are ignored while the dashboard
        /// shows, but Ctrl+O still opens a file.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var control = (e.KeyModifiers & KeyModifiers.Control) != 0;
            var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;

            if (control && e.Key == Key.F && !viewModel.IsDashboardVisible)
            {
                ShowFindReplace(false);
                e.Handled = true;
                return;
            }

            if (control && e.Key == Key.H && !viewModel.IsDashboardVisible)
            {
                ShowFindReplace(true);
                e.Handled = true;
            }
            else if (e.Key == Key.F3 && IsFindReplaceOpen)
            {
                // F3 passes true and Shift+F3 passes false.
                FindNext(!shift);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && IsFindReplaceOpen)
            {
                CloseFindReplace();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && IsInking)
            {
                StopInk(viewModel);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _formatPainter is not null)
            {
                StopFormatPainter(viewModel, "Format Painter stopped.");
                e.Handled = true;
            }
            else if (control && e.Key == Key.S && !viewModel.IsDashboardVisible)
            {
                // Ctrl+S saves and Ctrl+Shift+S runs Save As; neither task is awaited.
                if (!shift)
                {
                    _ = SaveDocumentAsync(viewModel);
                }
                else
                {
                    _ = SaveDocumentAsAsync(viewModel);
                }
                e.Handled = true;
            }
            else if (control && e.Key == Key.O)
            {
                _ = OpenFileAsync();
                e.Handled = true;
            }
            else if (control && e.Key == Key.P && !viewModel.IsDashboardVisible)
            {
                _ = PrintActiveDocumentAsync(viewModel);
                e.Handled = true;
            }
        }
    }
}
