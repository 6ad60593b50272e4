/*
 * Drives two features of the main window: dashboard motion effects and speech dictation. It also
 * handles commands that place, find, select, replace or delete objects embedded in the document
 * body. Tile hover and press effects and the staggered dashboard entrance all run through
 * RunTimerAnimation, which keeps at most one running timer per control in each of two
 * dictionaries, so a new animation on a control replaces the old one. Dictation shares state
 * across calls: _dictation, _dictationTarget, _dictationStarting and _modelDownload. Toggle, stop,
 * download and the ribbon menu all read these fields. Recognized text is posted to the UI thread
 * and inserted into the control that had focus when dictation started. Document objects are
 * located by scanning the rich-text object list for a reference match, which gives each object's
 * one-character offset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using Avalonia.Threading;
using Avalonia.Layout;
using SkiaSharp;
using System.Buffers;
using System.Diagnostics;
using TriEdit.Avalonia.Dictation;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Presentations;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private void AttachDashboardTileAnimations()
    {
        // The flag keeps later calls from adding a second set of handlers to the same tiles.
        if (_tileAnimationsAttached)
        {
            return;
        }

        var tiles = new[] { CreateDocumentTile, CreatePdfTile, CreateSpreadsheetTile, CreatePresentationTile };
        foreach (var tile in tiles)
        {
            tile.RenderTransformOrigin = RelativePoint.Center;
            tile.RenderTransform = new ScaleTransform(1, 1);
            // Hover grows the tile to 1.045 and press shrinks it to 0.975. Release returns to the
            // hover size if the pointer is still over the tile, otherwise to 1.
            tile.PointerEntered += (_, _) => AnimateScale(tile, 1.045, TimeSpan.FromMilliseconds(150));
            tile.PointerExited += (_, _) => AnimateScale(tile, 1, TimeSpan.FromMilliseconds(170));
            tile.PointerPressed += (_, _) => AnimateScale(tile, 0.975, TimeSpan.FromMilliseconds(90));
            tile.PointerReleased += (_, _) =>
                AnimateScale(tile, tile.IsPointerOver ? 1.045 : 1, TimeSpan.FromMilliseconds(120));
        }

        _tileAnimationsAttached = true;
    }

    private async Task AnimateDashboardEntranceAsync()
    {
        // A hidden dashboard is left untouched. A DataContext that is not a MainWindowViewModel
        // does not block the animation.
        if (DataContext is MainWindowViewModel viewModel && !viewModel.IsDashboardVisible)
        {
            return;
        }

        var sections = new Control[]
        {
            DashboardHeaderPanel, DashboardTileGrid, DashboardOpenPanel, DashboardRecentPanel
        };

        // Every section is hidden and shifted 16 px down before any animation starts, so sections
        // that start later do not flash in at their final place.
        foreach (var section in sections)
        {
            section.Opacity = 0;
            section.RenderTransform = new TranslateTransform(0, 16);
        }

        for (var index = 0; index < sections.Length; index++)
        {
            if (index > 0)
            {
                // Sections start roughly 65 ms apart: at about 0, 65, 130 and 195 ms. Each one
                // lasts 280 ms.
                await Task.Delay(65);
            }

            // The view can change while the delay is awaited. If the dashboard is hidden by then,
            // the remaining sections are not started and stay at opacity 0.
            if (DataContext is MainWindowViewModel active && !active.IsDashboardVisible)
            {
                return;
            }

            AnimateEntrance(sections[index], TimeSpan.FromMilliseconds(280));
        }
    }

    private void AnimateScale(Control control, double targetScale, TimeSpan duration)
    {
        // Any existing ScaleTransform is reused and the animation starts from its current ScaleX.
        // An animation that interrupts another one therefore continues from the current size
        // instead of jumping.
        var transform = control.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        control.RenderTransform = transform;
        var startScale = transform.ScaleX;
        RunTimerAnimation(_scaleTimers, control, duration, progress =>
        {
            var scale = Lerp(startScale, targetScale, EaseOutCubic(progress));
            transform.ScaleX = scale;
            transform.ScaleY = scale;
        });
    }

    private void AnimateEntrance(Control control, TimeSpan duration)
    {
        // A control without a TranslateTransform starts 16 px down, matching the offset set in
        // AnimateDashboardEntranceAsync.
        var transform = control.RenderTransform as TranslateTransform ?? new TranslateTransform(0, 16);
        control.RenderTransform = transform;
        var startY = transform.Y;
        var startOpacity = control.Opacity;
        RunTimerAnimation(_entranceTimers, control, duration, progress =>
        {
            var eased = EaseOutCubic(progress);
            control.Opacity = Lerp(startOpacity, 1, eased);
            transform.Y = Lerp(startY, 0, eased);
        });
    }

    private static void RunTimerAnimation(IDictionary<Control, DispatcherTimer> timers,
        Control control, TimeSpan duration, Action<double> frame)
    {
        // The earlier timer for this control is stopped before the dictionary entry is
        // overwritten, so two animations never write to the same transform.
        if (timers.TryGetValue(control, out var existing))
        {
            existing.Stop();
        }

        var stopwatch = Stopwatch.StartNew();
        // Ticks come about every 16 ms, roughly 60 frames a second. The actual position comes from
        // the stopwatch, not from counting ticks.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Progress is elapsed time over duration, clamped to 0..1. For example, 75 ms into a
            // 150 ms hover gives 0.5, which eases to 0.875, so the scale is 1 + 0.045 × 0.875 ≈
            // 1.039.
            var progress = Math.Clamp(
                stopwatch.Elapsed.TotalMilliseconds / duration.TotalMilliseconds,
                0, 1);
            frame(progress);
            // The last frame always runs with progress exactly 1, so the target value is reached
            // before the timer is removed.
            if (progress >= 1)
            {
                timer.Stop();
                timers.Remove(control);
            }
        };
        timers[control] = timer;
        timer.Start();
    }

    private static double EaseOutCubic(double progress)
    {
        // The curve is 1 − (1 − p)³: fast at first and slow near the end. It gives 0 at 0, 0.875
        // at 0.5 and 1 at 1.
        var inverse = 1 - progress;
        return 1 - inverse * inverse * inverse;
    }

    /// <summary>
    /// Example: Lerp(16, 0, 0.875) = 2, the entrance offset after seven-eighths of the eased
    /// motion.
    /// </summary>
    private static double Lerp(double start, double end, double progress) =>
        start + (end - start) * progress;
    // --- Dictate ------------------------------------------------------------

    private async Task ToggleDictationAsync(MainWindowViewModel viewModel)
    {
        // Pressing Dictate while an engine runs stops it. A download that is still running, or a
        // start already under way, blocks a second start.
        if (_dictation is not null)
        {
            await StopDictationAsync(viewModel, "Dictation stopped.");
            return;
        }

        if (_modelDownload is not null)
        {
            viewModel.SetRibbonStatus("The speech model is still downloading. Use the Dictate arrow to cancel it.");
            return;
        }

        // Set while the engine is being started. This ignores repeated presses during the await so
        // that only one engine is created.
        if (_dictationStarting)
        {
            return;
        }

        var target = GetEditingControl(viewModel);
        // Only TextBox and TextEditor targets are accepted because InsertDictatedText inserts into
        // those two kinds of control only.
        if (target is not (TextBox or TextEditor))
        {
            viewModel.SetRibbonStatus("Click where the text should go, then press Dictate.");
            return;
        }

        // Language and model name are read fresh on each start, so changes saved from the menu
        // apply at the next start.
        var (language, modelName) = DictationSettings.Load();
        var model = SpeechModels.Find(modelName);

        if (!SpeechModels.IsDownloaded(model))
        {
            var choice = await PromptWindow.ChooseAsync(this, "Dictate",
                $"Dictate turns your speech into text on this computer. It needs a one-time download of the {model.Name.ToLowerInvariant()} speech model " +
                $"(about {model.SizeMegabytes} MB) from huggingface.co. After that, nothing you say leaves your computer.\n\nDownload it now?",
                ["Download", "Cancel"]);
            // Any answer other than Download, including a dismissed prompt, ends the start without
            // downloading.
            if (choice != "Download")
            {
                return;
            }

            // A cancelled or failed download has already reported its status, so the start simply
            // ends.
            if (!await DownloadSpeechModelAsync(model, viewModel))
            {
                return;
            }
        }

        // Reset in the finally block, so a failed start does not leave Dictate permanently
        // ignored.
        _dictationStarting = true;
        viewModel.SetRibbonStatus("Starting Dictate…");
        try
        {
            var engine = await DictationEngine.StartAsync(SpeechModels.PathOf(model), language);
            // Engine callbacks are posted to the UI thread, whatever thread raises them, because
            // they change text controls and the ribbon.
            engine.TextRecognized += text =>
                Dispatcher.UIThread.Post(() => InsertDictatedText(text));
            // An engine failure goes through the normal stop path, which disposes the engine and
            // clears the target.
            engine.Failed += exception =>
                Dispatcher.UIThread.Post(() => _ = StopDictationAsync(viewModel, "Dictate stopped: " + exception.Message));
            // The engine and target are stored only after StartAsync succeeds. If it throws, the
            // window stays in the not-dictating state.
            _dictation = engine;
            _dictationTarget = target;
            UpdateDictationButton(viewModel);
            // Falls back to the raw language code when the code is not in the language list.
            var languageName = SpeechModels.Languages.FirstOrDefault(item => item.Code == language)?.Name ?? language;
            viewModel.SetRibbonStatus("Listening (" + languageName + ")… speak, and the words appear when you pause. Press Dictate again to stop.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            viewModel.SetRibbonStatus("Dictate could not start: " + DescribeDictationError(exception));
        }
        finally
        {
            _dictationStarting = false;
        }
    }

    /// <summary>
    /// Only a missing native library gets its own wording. Every other exception shows its own
    /// message.
    /// </summary>
    private static string DescribeDictationError(Exception exception) => exception switch
    {
        DllNotFoundException => "the speech or microphone library is missing for this kind of computer.",
        InvalidOperationException => exception.Message,
        _ => exception.Message
    };

    private async Task StopDictationAsync(MainWindowViewModel viewModel, string status)
    {
        // The field is cleared before disposal is awaited, so the ribbon button shows dictation as
        // off at once.
        var engine = _dictation;
        _dictation = null;
        UpdateDictationButton(viewModel);
        if (engine is not null)
        {
            viewModel.SetRibbonStatus("Finishing the last words…");
            try
            {
                // _dictationTarget is still set during this await. Words recognized while the
                // engine finishes can therefore still be inserted.
                await engine.DisposeAsync();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
        }

        _dictationTarget = null;
        viewModel.SetRibbonStatus(status);
    }

    private async Task<bool> DownloadSpeechModelAsync(SpeechModel model, MainWindowViewModel viewModel)
    {
        // Kept in a field so ToggleDictationAsync can refuse to start during the download and the
        // menu can offer to cancel it.
        _modelDownload = new CancellationTokenSource();
        var lastPercent = -1;
        var progress = new Progress<double>(fraction =>
        {
            // Status changes only when the whole percent changes. For example, fractions 0.421 and
            // 0.428 both truncate to 42, so only the first one updates the ribbon.
            var percent = (int)(fraction * 100);
            if (percent == lastPercent)
            {
                return;
            }

            lastPercent = percent;
            viewModel.SetRibbonStatus($"Downloading the {model.Name.ToLowerInvariant()} speech model… {percent}% of {model.SizeMegabytes} MB");
        });
        try
        {
            await SpeechModels.DownloadAsync(model, progress, _modelDownload.Token);
            viewModel.SetRibbonStatus("Speech model downloaded.");
            return true;
        }
        catch (OperationCanceledException)
        {
            viewModel.SetRibbonStatus("Speech model download cancelled.");
            return false;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            viewModel.SetRibbonStatus("The speech model could not be downloaded: " + exception.Message);
            return false;
        }
        finally
        {
            // Always disposed and cleared, so a later Dictate press is not blocked by a finished
            // download.
            _modelDownload.Dispose();
            _modelDownload = null;
        }
    }

    private static bool NeedsSpace(char before)
    {
        // Adds a separating space unless the previous character is whitespace or an opening quote
        // or bracket. After "Hello" the text becomes " world"; after "(" no space is added.
        return !char.IsWhiteSpace(before) && before is not ('"' or '\'' or '(' or '[' or '“');
    }

    private void InsertDictatedText(string text)
    {
        // Text goes to the control remembered when dictation started, not to whatever has focus
        // now.
        if (_dictationTarget is null || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Object replacement characters (U+FFFC) are turned into spaces, so dictation cannot add
        // object placeholders to the text.
        text = text.Trim().Replace('\uFFFC', ' ');
        if (text.Length == 0)
        {
            return;
        }

        if (_dictationTarget is TextBox box)
        {
            // The smaller end is used because a selection can run backward. Setting SelectedText
            // replaces the selection.
            var at = Math.Min(box.SelectionStart, box.SelectionEnd);
            var current = box.Text ?? string.Empty;
            box.SelectedText = (at > 0 && NeedsSpace(current[at - 1]) ? " " : string.Empty) + text;
        }
        else if (_dictationTarget is TextEditor editor && editor == DocumentBodyEditor
                 && viewModel.IsDocumentVisible)
        {
            var document = DocumentBodyEditor.Document;
            var (start, length) = DocumentSelection();
            var addition = (start > 0 && NeedsSpace(document.GetCharAt(start - 1)) ? " " : string.Empty) + text;
            using (document.RunUpdate())
            {
                if (length > 0)
                {
                    document.Remove(start, length);
                }
                // The pending format is set before the insert so the dictated words take the
                // typing format at the insertion point.
                _richText.SetPendingFormat(start, _richText.TypingFormat(start));
                document.Insert(start, addition);
            }
            DocumentBodyEditor.CaretOffset = start + addition.Length;
        }
        else if (_dictationTarget is TextEditor plain)
        {
            plain.Document.Insert(plain.CaretOffset,
                (plain.CaretOffset > 0 && NeedsSpace(plain.Document.GetCharAt(plain.CaretOffset - 1)) ? " " : string.Empty) + text);
        }
        else
        {
            return;
        }

        // Long text is previewed as its first 57 characters plus an ellipsis once it exceeds 60
        // characters.
        viewModel.SetRibbonStatus("Dictated: “" + (text.Length > 60 ? text[..57] + "…" : text) + "”", true);
    }

    private void ShowDictationMenu(Control anchor, MainWindowViewModel viewModel)
    {
        // Settings and download state are read when the menu opens, so the menu shows the state at
        // that moment.
        var (language, modelName) = DictationSettings.Load();
        var flyout = new Flyout();

        var panel = CreateMenuPanel(400);
        panel.Children.Add(CreateMenuButton(_dictation is null ? "Dictate" : "Stop",
            _dictation is null ? "Start Dictating" : "Stop Dictating", () =>
            {
                flyout.Hide();
                _ = ToggleDictationAsync(viewModel);
            }));
        if (_modelDownload is not null)
        {
            panel.Children.Add(CreateMenuButton("Stop", "Cancel Model Download", () =>
            {
                flyout.Hide();
                // The download may have finished before the item is clicked, which nulls the
                // field, hence the conditional call.
                _modelDownload?.Cancel();
            }));
        }

        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuTitle("Spoken Language"));
        var languages = new WrapPanel();
        foreach (var item in SpeechModels.Languages)
        {
            var button = CreateChipButton(item.Name, () =>
            {
                flyout.Hide();
                // Keeps the current model name. A running engine keeps the language it was started
                // with.
                DictationSettings.Save(item.Code, modelName);
                viewModel.SetRibbonStatus(_dictation is null
                    ? "Dictate will listen for " + item.Name + "."
                    : "Dictate will listen for " + item.Name + " the next time it starts.");
            });
            if (item.Code == language)
            {
                button.FontWeight = FontWeight.Bold;
            }

            languages.Children.Add(button);
        }

        panel.Children.Add(languages);

        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuTitle("Speech Model"));
        foreach (var model in SpeechModels.All)
        {
            var downloaded = SpeechModels.IsDownloaded(model);
            panel.Children.Add(CreateCheckMenuButton(downloaded ? "Check" : "Download",
                $"{model.Name}: {model.Description} ({model.SizeMegabytes} MB{(downloaded ? ", downloaded" : string.Empty)})",
                string.Equals(model.Name, modelName, StringComparison.OrdinalIgnoreCase), () =>
                {
                    flyout.Hide();
                    // Keeps the current language. A model that is not downloaded is only recorded
                    // here and is downloaded by ToggleDictationAsync on the next start.
                    DictationSettings.Save(language, model.Name);
                    viewModel.SetRibbonStatus(downloaded
                        ? "Dictate will use the " + model.Name.ToLowerInvariant() + " model."
                        : "The " + model.Name.ToLowerInvariant() + " model is downloaded the next time you press Dictate.");
                }));
        }

        panel.Children.Add(CreateMenuNote($"Speech is turned into text on this computer. Only the model itself is downloaded, once."));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    private void UpdateDictationButton(MainWindowViewModel viewModel)
    {
        var active = _dictation is not null;
        // Every ribbon button keyed "Dictate" gets the same checked state and icon.
        foreach (var button in viewModel.RibbonButtons("Dictate"))
        {
            button.IsChecked = active;
            button.IconKey = active ? "Dictate Active" : "Dictate";
        }

    }

    private async Task<bool> TryRunDocumentObjectCommandAsync(string name, Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        // A false result means the command was not handled here: either the document view is
        // hidden or the name is not recognized.
        if (!viewModel.IsDocumentVisible)
        {
            return false;
        }

        switch (name)
        {
            case "Pictures":
                await InsertPictureAsync(viewModel);
                return true;
            case "Table":
                await InsertTableAsync(viewModel);
                return true;
            case "Chart":
                await InsertChartAsync(viewModel);
                return true;
            case "Shapes":
                ShowShapesMenu(anchor, viewModel);
                return true;
            case "Text Box":
                InsertObjectAtSelection(new ShapeObject(new ShapeModel(ShapeKind.Text, 160, 54)
                {
                    Fill = "#FFFFFF",
                    Stroke = "#7F7F7F",
                    StrokeThickness = 0.75,
                    Text = "Text box",
                    TextColor = "#1F1F1F"
                }));
                viewModel.SetRibbonStatus("Text box inserted. Double-click it to change the text.", true);
                return true;
            case "Columns":
                await InsertColumnsAsync(viewModel);
                return true;
            case "Breaks":
                InsertPageBreakAtCaret(DocumentBodyEditor, viewModel);
                return true;
            case "Themes":
                ShowThemesMenu(anchor, viewModel);
                return true;
            case "Page Color":
                ShowPageColorMenu(anchor, viewModel);
                return true;
            case "Watermark":
                ShowWatermarkMenu(anchor, viewModel);
                return true;
            case "Table of Contents":
                InsertTableOfContents(viewModel);
                return true;
            case "Update Table":
                // Dynamic objects are refreshed before pagination is recomputed.
                RefreshDynamicObjects();
                UpdateDocumentPagination();
                viewModel.SetRibbonStatus("Table of contents updated.");
                return true;
            case "Footnote":
                await InsertFootnoteAsync(viewModel);
                return true;
            case "Citation":
                await InsertCitationAsync(viewModel);
                return true;
            case "Manage Sources":
                await ManageSourcesAsync(viewModel);
                return true;
            case "Bibliography":
                InsertParagraphObject(new BibliographyObject("References"));
                viewModel.SetRibbonStatus(viewModel.Sources.Count == 0
                    ? "Bibliography inserted. Add sources with Citation."
                    : "Bibliography inserted.", true);
                return true;
            case "Pen":
                StartInk(false, anchor, viewModel);
                return true;
            case "Highlighter":
                StartInk(true, anchor, viewModel);
                return true;
            case "Eraser":
                StartEraser(viewModel);
                return true;
            case "Stop Drawing":
                StopInk(viewModel);
                return true;
            case "Clear Ink":
                ClearInk(viewModel);
                return true;
            default:
                return false;
        }
    }

    private int FindObjectOffset(DocumentObject documentObject)
    {
        // Linear scan by reference identity, so only this exact object instance matches. Returns
        // -1 when the object is no longer in the document, and every caller then does nothing.
        foreach (var (offset, item) in _richText.Objects())
        {
            if (ReferenceEquals(item, documentObject))
            {
                return offset;
            }
        }

        return -1;
    }

    private void SelectDocumentObject(DocumentObject documentObject)
    {
        var offset = FindObjectOffset(documentObject);
        if (offset < 0)
        {
            return;
        }

        DocumentBodyEditor.Focus();
        // An embedded object occupies one character, so selecting length 1 at its offset selects
        // the object.
        DocumentBodyEditor.Select(offset, 1);
        RememberEditor(DocumentBodyEditor);
    }

    private void UpdateObjectSelection()
    {
        var (start, length) = DocumentSelection();
        DocumentObject? newlySelected = null;
        // An object counts as selected only when exactly one character is selected, that character
        // is an object's offset, and the object is an image, chart or shape.
        if (length == 1)
        {
            foreach (var (offset, item) in _richText.Objects())
            {
                if (offset != start)
                {
                    continue;
                }

                if (item is ImageObject or ChartObject or ShapeObject)
                {
                    newlySelected = item;
                }
                // Stops at the first object at the selection start, whether or not its kind is
                // selectable.
                break;
            }
        }

        // An unchanged selection returns early, leaving adorners, brush and caret as they are.
        if (ReferenceEquals(newlySelected, _selectedObject))
        {
            return;
        }

        _selectedObject = newlySelected;
        _objectViews?.ShowSelection(newlySelected);
        var textArea = DocumentBodyEditor.TextArea;
        // A selected image is drawn as an adorner, so the invisible selected
        // character must not also be painted as an oversized highlighted cell.
        textArea.SelectionBrush = newlySelected is not null ? Brushes.Transparent : DocumentSelectionBrush;
        if (newlySelected is not null)
        {
            // The caret stays hidden while an object is selected. It is shown again only if the
            // text area has keyboard focus.
            textArea.Caret.Hide();
        }
        else if (textArea.IsKeyboardFocusWithin)
        {
            textArea.Caret.Show();
        }
    }

    private void ReplaceDocumentObject(DocumentObject current, DocumentObject replacement)
    {
        var offset = FindObjectOffset(current);
        if (offset < 0)
        {
            return;
        }

        // The object's offset is looked up again at replacement time, because edits may have moved
        // it.
        _richText.ReplaceObject(offset, replacement);
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetRibbonStatus("Updated.", true);
        }
    }

    private void DeleteDocumentObject(DocumentObject documentObject)
    {
        var offset = FindObjectOffset(documentObject);
        if (offset < 0)
        {
            return;
        }

        // Removing the single character at the object's offset removes the object from the body
        // text.
        DocumentBodyEditor.Document.Remove(offset, 1);
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetRibbonStatus("Deleted.", true);
        }
    }

    private void NavigateToOffset(int offset)
    {
        // The offset is clamped to the text. For example, 500 in a 300-character document becomes
        // 300, and negative values become 0.
        offset = Math.Clamp(offset, 0, DocumentBodyEditor.Document.TextLength);
        DocumentBodyEditor.Focus();
        DocumentBodyEditor.CaretOffset = offset;
        DocumentBodyEditor.TextArea.ClearSelection();
        RememberEditor(DocumentBodyEditor);
        // Scrolling is deferred to Background priority, after pending higher-priority dispatcher
        // work.
        Dispatcher.UIThread.Post(EnsureDocumentCaretVisible, DispatcherPriority.Background);
    }

    private IReadOnlyList<ContentsEntry> BuildContentsEntries()
    {
        var entries = new List<ContentsEntry>();
        var document = DocumentBodyEditor.Document;
        foreach (var line in document.Lines)
        {
            // Level 0 means the paragraph style is not a heading.
            var level = ParagraphStyles.HeadingLevel(_richText.GetParagraphFormat(line).Style);
            if (level == 0 || line.Length == 0)
            {
                continue;
            }

            // Object placeholder characters are stripped, so a heading holding only objects yields
            // an empty title and is skipped.
            var title = document.GetText(line.Offset, line.Length)
                .Replace('\uFFFC'.ToString(), string.Empty, StringComparison.Ordinal)
                .Trim();
            if (title.Length > 0)
            {
                // Page numbers are one-based. A heading on page index 2 is listed as page 3. The
                // line offset is kept for navigation.
                entries.Add(new ContentsEntry(level, title, _documentPageLayout.PageIndexAt(line.Offset) + 1, line.Offset));
            }
        }

        return entries;
    }

    private void InsertParagraphObject(DocumentObject documentObject)
    {
        var document = DocumentBodyEditor.Document;
        var caret = DocumentBodyEditor.CaretOffset;
        var line = document.GetLineByOffset(caret);
        using (document.RunUpdate())
        {
            int objectOffset;
            // An empty caret line takes the object directly. Otherwise the object gets a new
            // paragraph of its own after the caret line.
            if (line.Length == 0)
            {
                objectOffset = line.Offset;
            }
            else
            {
                // With the caret line spanning offsets 10 to 15, the newline goes in at 15 and the
                // object at 16.
                document.Insert(line.EndOffset, "\n");
                objectOffset = line.EndOffset + 1;
                var newLine = document.GetLineByOffset(objectOffset);
                // The new line is reset to the default format so it does not inherit the previous
                // paragraph's style, such as a heading.
                _richText.ApplyParagraphFormat(newLine.LineNumber, newLine.LineNumber, _ => ParagraphFormat.Default);
            }

            _richText.InsertObject(objectOffset, documentObject);
            // The caret moves just past the object, limited to the document length.
            DocumentBodyEditor.CaretOffset = Math.Min(document.TextLength, objectOffset + 1);
        }

        DocumentBodyEditor.Focus();
        UpdateDocumentPagination();
    }

    private double BodyWidthPoints =>
        DocumentUnits.PixelsToPoints(double.IsNaN(DocumentBodyEditor.Width) ? 520 : DocumentBodyEditor.Width) - 2;
}
