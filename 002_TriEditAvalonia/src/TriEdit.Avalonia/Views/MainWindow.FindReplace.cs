/*
 * Drives a find-and-replace bar over whichever view is active, alongside a few separate helpers
 * for PDF page rendering, the paragraph and style dialogs, and ink tools. A FindScope picked from
 * the view model (document body, workbook or presentation) exposes numbered text items. A regex
 * built from the query and the match-case and whole-word toggles is run over every item by
 * FindAll. The resulting FindMatch list feeds highlighting, the result counter, navigation and
 * replacement. Document edits schedule one deferred refresh, and the _findReplacing flag
 * suppresses those refreshes while the replacements made here are running.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Skia.Helpers;
using Avalonia.Threading;
using AvaloniaEdit.Rendering;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using SkiaSharp;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window,
    IPresentationEditorBridge,
    IDocumentEditorBridge,
    IWorkbookEditorBridge
{
    /// <summary>
    /// Runs the named command through the presentation handler only when a presentation is the
    /// active document kind; otherwise it completes at once with false and does nothing.
    /// </summary>
    private Task<bool> TryRunPresentationCommandAsync(
        string name,
        Control anchor,
        MainWindowViewModel viewModel)
    {
        return viewModel.ActiveDocumentKind == DocumentKind.Presentation
            ? RunPresentationCommandAsync(name, anchor, viewModel)
            : Task.FromResult(false);
    }

    /// <summary>
    /// Records the visual into an SKPicture sized to the clip rectangle at 96 DPI, then replays
    /// that picture onto the target canvas, so the canvas's current transform decides where the
    /// page lands. ConfigureAwait(true) resumes on the captured context after rendering.
    /// </summary>
    internal static async Task DrawVisualOnPageAsync(SKCanvas canvas, Visual visual, Rect clip)
    {
        using var recorder = new SKPictureRecorder();
        await DrawingContextHelper.RenderAsync(
            recorder.BeginRecording(new SKRect(
                0,
                0,
                (float)clip.Width,
                (float)clip.Height)),
            visual,
            clip,
            new Vector(96, 96)).ConfigureAwait(true);
        using SKPicture picture = recorder.EndRecording();
        canvas.DrawPicture(picture);
    }

    private async Task ExportPagesToPdfAsync(string path)
    {
        // Strip the formatting marks so the PDF contains document content only.
        bool showedMarks = _showFormattingMarks;
        if (showedMarks)
        {
            SetFormattingMarks(false);
        }

        // The finally block turns the marks back on even if rendering throws, and only when they
        // were on before, so a user who had them off keeps them off.
        try
        {
            await ConfigureAndRenderDocumentPagesAsync(path).ConfigureAwait(true);
        }
        finally
        {
            if (showedMarks)
            {
                SetFormattingMarks(true);
            }
        }
    }

    private void ConfigureFindReplace()
    {
        // The renderer paints the document matches held in its Matches property; refresh code
        // replaces that list and then invalidates the background layer so the change shows.
        DocumentBodyEditor.TextArea.TextView.BackgroundRenderers.Add(_findHighlightRenderer);

        DocumentBodyEditor.Document.Changed += (_, _) => ScheduleFindRefresh();
        // When the TextView receives a new document, the earlier Changed handler covers only the
        // old one, so a handler is attached to the new document and a refresh is scheduled at
        // once.
        DocumentBodyEditor.TextArea.TextView.DocumentChanged += (_, _) =>
        {
            DocumentBodyEditor.Document.Changed += (_, _) => ScheduleFindRefresh();
            ScheduleFindRefresh();
        };

        // Changing the query or either toggle re-runs the search and jumps to the nearest match,
        // whereas edit-driven refreshes pass selectFirst false and leave the selection alone.
        FindTextBox.TextChanged += (_, _) => RefreshFindResults(selectFirst: true);
        FindMatchCaseToggle.IsCheckedChanged += (_, _) => RefreshFindResults(selectFirst: true);
        FindWholeWordToggle.IsCheckedChanged += (_, _) => RefreshFindResults(selectFirst: true);

        FindTextBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter searches forward and Shift+Enter backward; marking the event handled stops
            // further routing of the key.
            FindNext(forward: !e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        };
        ReplaceTextBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Ctrl+Enter in the replace box replaces every match; plain Enter replaces only the
            // selected match and moves on.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                ReplaceAllMatches();
            }
            else
            {
                ReplaceCurrentMatch();
            }

            e.Handled = true;
        };

        FindPreviousButton.Click += (_, _) => FindNext(forward: false);
        FindNextButton.Click += (_, _) => FindNext(forward: true);
        FindCloseButton.Click += (_, _) => CloseFindReplace();
        FindToggleReplaceButton.Click += (_, _) => SetReplaceVisible(!ReplaceRow.IsVisible);
        ReplaceButton.Click += (_, _) => ReplaceCurrentMatch();
        ReplaceAllButton.Click += (_, _) => ReplaceAllMatches();
    }

    private bool IsFindReplaceOpen => FindReplacePanel.IsVisible;

    private bool IsFindReplaceInput(TextBox textBox) =>
        textBox == FindTextBox || textBox == ReplaceTextBox;

    private void ShowFindReplace(bool replace)
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.IsWorkspaceVisible)
        {
            return;
        }

        string selection = viewModel.IsDocumentVisible ? DocumentBodyEditor.SelectedText : string.Empty;
        // Prefills the query from the document selection only when it is non-empty, at most 120
        // characters and on one line; otherwise the previous query stays. Spreadsheet and
        // presentation views supply an empty selection, so they never prefill.
        if (!string.IsNullOrEmpty(selection) && selection.Length <= 120 && !selection.Contains('\n'))
        {
            FindTextBox.Text = selection;
        }

        FindReplacePanel.IsVisible = true;
        SetReplaceVisible(replace);
        FindTextBox.Focus();
        FindTextBox.SelectAll();
        // Passing selectFirst false counts and highlights matches without moving the selection
        // away from where the user was.
        RefreshFindResults(selectFirst: false);
    }

    private void SetReplaceVisible(bool visible)
    {
        ReplaceRow.IsVisible = visible;
        FindToggleReplaceButton.Content = visible ? "▾" : "▸";
        if (visible)
        {
            ReplaceTextBox.Focus();
        }
    }

    private void CloseFindReplace()
    {
        FindReplacePanel.IsVisible = false;
        // Clears highlights in both the document renderer and the active scope, then invalidates
        // the background layer so the cleared highlights vanish at once. The null-conditional
        // covers the case where no scope can be created.
        _findHighlightRenderer.Matches = Array.Empty<FindMatch>();
        CreateFindScope()?.ShowHighlights(Array.Empty<FindMatch>());
        DocumentBodyEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        if (DataContext is MainWindowViewModel viewModel && viewModel.IsDocumentVisible)
        {
            DocumentBodyEditor.Focus();
        }
    }

    /// <summary>
    /// Checks the document view first, then the spreadsheet, then the presentation. It returns null
    /// when there is no view model or none of these views is visible, and every caller here treats
    /// null as nothing to search.
    /// </summary>
    private FindScope CreateFindScope()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return null;
        }

        if (viewModel.IsDocumentVisible)
        {
            return new DocumentFindScope(this);
        }

        if (viewModel.IsSpreadsheetVisible)
        {
            return CreateWorkbookFindScope();
        }

        return viewModel.IsPresentationVisible ? CreatePresentationFindScope() : null;
    }

    /// <summary>
    /// Escapes the query so it is matched literally, never as regex syntax. Whole word wraps it in
    /// lookarounds that reject a letter, digit or underscore on either side: "cat" matches in "a
    /// cat." but not in "cats" or "cat_1". Matching ignores case unless Match case is checked, uses
    /// invariant culture and times out after two seconds. An empty query yields null.
    /// </summary>
    private Regex BuildFindPattern()
    {
        string query = FindTextBox.Text;
        if (string.IsNullOrEmpty(query))
        {
            return null;
        }

        string pattern = Regex.Escape(query);
        if (FindWholeWordToggle.IsChecked == true)
        {
            pattern = $@"(?<![\p{{L}}\p{{N}}_]){pattern}(?![\p{{L}}\p{{N}}_])";
        }

        var options = RegexOptions.CultureInvariant;
        if (FindMatchCaseToggle.IsChecked != true)
        {
            options |= RegexOptions.IgnoreCase;
        }

        return new Regex(pattern, options, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Scans items in order and each item's matches by offset, so the list comes out sorted the way
    /// NextMatchIndex expects. Empty items are skipped and zero-length matches are dropped. The
    /// scan stops once 10,000 matches are gathered, so a very large document yields only its first
    /// ten thousand.
    /// </summary>
    private static List<FindMatch> FindAll(FindScope scope, Regex pattern)
    {
        var matches = new List<FindMatch>();
        for (int item = 0; item < scope.ItemCount; item++)
        {
            string text = scope.GetText(item);
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            foreach (Match match in pattern.Matches(text))
            {
                if (match.Length > 0)
                {
                    matches.Add(new FindMatch(item, match.Index, match.Length));
                }

                if (matches.Count >= 10000)
                {
                    return matches;
                }
            }
        }

        return matches;
    }

    private void ScheduleFindRefresh()
    {
        // Coalesces bursts of edits into one refresh: the flag allows only one pending posted
        // callback, which waits at Background priority behind higher-priority dispatcher work.
        // Nothing is scheduled while the panel is closed or a replacement here is running, because
        // those paths refresh afterwards themselves.
        if (!IsFindReplaceOpen || _findRefreshScheduled || _findReplacing)
        {
            return;
        }

        _findRefreshScheduled = true;
        Dispatcher.UIThread.Post(
            () =>
            {
                // The flag is cleared before the open check, so a later edit can schedule again
                // even if the panel was closed in the meantime.
                _findRefreshScheduled = false;
                if (IsFindReplaceOpen)
                {
                    RefreshFindResults(selectFirst: false);
                }
            },
            DispatcherPriority.Background);
    }

    private void RefreshFindResults(bool selectFirst)
    {
        // Recomputes matches, pushes them to the scope's highlights and, for the document scope
        // only, to the editor's background renderer, then updates the counter. A missing scope or
        // unusable pattern clears all highlights and blanks the counter; a regex timeout shows as
        // no results.
        FindScope scope = CreateFindScope();
        Regex pattern;
        try
        {
            pattern = BuildFindPattern();
        }
        catch (ArgumentException)
        {
            pattern = null;
        }

        if (scope == null || pattern == null)
        {
            FindResultText.Text = string.Empty;
            _findHighlightRenderer.Matches = Array.Empty<FindMatch>();
            scope?.ShowHighlights(Array.Empty<FindMatch>());
            DocumentBodyEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            return;
        }

        List<FindMatch> matches;
        try
        {
            matches = FindAll(scope, pattern);
        }
        catch (RegexMatchTimeoutException)
        {
            matches = new List<FindMatch>();
        }

        scope.ShowHighlights(matches);
        if (scope is DocumentFindScope)
        {
            _findHighlightRenderer.Matches = matches;
            DocumentBodyEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        }

        if (matches.Count == 0)
        {
            FindResultText.Text = "No results";
            return;
        }

        (int item, int start, int end) position = scope.CurrentPosition;
        // The counter reads "n of m" only when the current selection is exactly a match; otherwise
        // it shows the total, such as "3 results" or "1 result". With selectFirst, a non-matching
        // position moves to the first match starting at or after its start, wrapping to the first
        // match.
        int index = matches.FindIndex(match =>
            match.Item == position.item && match.Start == position.start && match.End == position.end);
        if (index < 0 && selectFirst)
        {
            index = NextMatchIndex(matches, position, forward: true, includeCurrentStart: true);
            scope.Select(matches[index]);
        }

        FindResultText.Text = index < 0
            ? $"{matches.Count} result{(matches.Count == 1 ? string.Empty : "s")}"
            : $"{index + 1} of {matches.Count}";
    }

    /// <summary>
    /// Walks the sorted list for the first match after the position (forward) or the last one
    /// starting before it (backward), wrapping to the first or last entry when none qualifies.
    /// Callers check the list is non-empty first. Without includeCurrentStart a forward match must
    /// start at or after the selection end and not be the selection itself. Example: matches
    /// (0,5-8) and (0,12-15), selection (0,5,8): forward picks index 1; backward finds nothing
    /// starting before 5 and wraps to index 1.
    /// </summary>
    private static int NextMatchIndex(
        List<FindMatch> matches,
        (int item, int start, int end) position,
        bool forward,
        bool includeCurrentStart = false)
    {
        if (forward)
        {
            for (int index = 0; index < matches.Count; index++)
            {
                FindMatch match = matches[index];
                bool later = match.Item > position.item
                    || (match.Item == position.item
                        && (includeCurrentStart
                            ? match.Start >= position.start
                            : match.Start >= position.end
                              && (match.Start != position.start || match.End != position.end)));
                if (later)
                {
                    return index;
                }
            }

            return 0;
        }

        for (int index = matches.Count - 1; index >= 0; index--)
        {
            FindMatch match = matches[index];
            if (match.Item < position.item
                || (match.Item == position.item && match.Start < position.start))
            {
                return index;
            }
        }

        return matches.Count - 1;
    }

    /// <summary>
    /// Rebuilds the match list on every step instead of caching it, so edits since the last search
    /// are taken into account. With no scope or usable query it only opens the panel when it is
    /// closed; zero matches just report no results.
    /// </summary>
    private void FindNext(bool forward)
    {
        FindScope scope = CreateFindScope();
        Regex pattern = TryBuildFindPattern();
        if (scope == null || pattern == null)
        {
            if (!IsFindReplaceOpen)
            {
                ShowFindReplace(replace: false);
            }

            return;
        }

        List<FindMatch> matches = FindAll(scope, pattern);
        if (matches.Count == 0)
        {
            FindResultText.Text = "No results";
            return;
        }

        int index = NextMatchIndex(matches, scope.CurrentPosition, forward);
        scope.Select(matches[index]);
        FindResultText.Text = $"{index + 1} of {matches.Count}";
    }

    /// <summary>
    /// Same as BuildFindPattern, except an ArgumentException from building the regex yields null.
    /// </summary>
    private Regex TryBuildFindPattern()
    {
        try
        {
            return BuildFindPattern();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces only when the current selection is exactly a match. Otherwise nothing is replaced
    /// and the next match at or after the selection end is selected instead, so one press on an
    /// unselected hit just selects a match. After a replacement, the list and position are read
    /// again before choosing the next match.
    /// </summary>
    private void ReplaceCurrentMatch()
    {
        FindScope scope = CreateFindScope();
        Regex pattern = TryBuildFindPattern();
        if (scope == null || pattern == null)
        {
            return;
        }

        List<FindMatch> matches = FindAll(scope, pattern);
        (int item, int start, int end) position = scope.CurrentPosition;
        int index = matches.FindIndex(match =>
            match.Item == position.item && match.Start == position.start && match.End == position.end);
        if (index >= 0)
        {
            // _findReplacing suppresses the deferred refresh the edit would schedule; finally
            // clears it even when the replacement throws.
            _findReplacing = true;
            try
            {
                scope.Replace(matches[index], ReplaceTextBox.Text ?? string.Empty);
            }
            finally
            {
                _findReplacing = false;
            }

            matches = FindAll(scope, pattern);
            position = scope.CurrentPosition;
        }

        if (matches.Count == 0)
        {
            // With no matches left, the refresh shows the empty result and clears the highlights.
            RefreshFindResults(selectFirst: false);
            return;
        }

        // the next match at or after the caret; at the end of the document,
        // wrap to the first
        int nextIndex = NextMatchIndex(
            matches,
            (position.item, position.end, position.end),
            forward: true,
            includeCurrentStart: true);
        scope.Select(matches[nextIndex]);
        RefreshFindResults(selectFirst: false);
        // The status reports a replacement only when one was actually made, meaning the selection
        // matched.
        if (DataContext is MainWindowViewModel statusModel && index >= 0)
        {
            statusModel.SetRibbonStatus("Replaced 1 match.", true);
        }
    }

    /// <summary>
    /// Replaces every match from a single scan inside the scope's RunBulk wrapper, then refreshes
    /// and reports. Because FindAll stops at 10,000, at most that many matches are replaced per
    /// call.
    /// </summary>
    private void ReplaceAllMatches()
    {
        FindScope scope = CreateFindScope();
        Regex pattern = TryBuildFindPattern();
        if (scope == null || pattern == null)
        {
            return;
        }

        List<FindMatch> matches = FindAll(scope, pattern);
        if (matches.Count == 0)
        {
            FindResultText.Text = "No results";
            return;
        }

        string replacement = ReplaceTextBox.Text ?? string.Empty;
        _findReplacing = true;
        try
        {
            scope.RunBulk(() =>
            {
                // back to front, so edits never shift earlier offsets
                for (int index = matches.Count - 1; index >= 0; index--)
                {
                    scope.Replace(matches[index], replacement);
                }
            });
        }
        finally
        {
            _findReplacing = false;
        }

        // Counted from the pre-replacement list: matches in items 0, 0 and 2 give 2.
        int itemsChanged = matches.Select(match => match.Item).Distinct().Count();
        RefreshFindResults(selectFirst: false);
        // Set after the refresh so the counter shows the replacement count instead of the fresh
        // result count.
        FindResultText.Text = $"Replaced {matches.Count}";
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetRibbonStatus(
                scope.ItemCount > 1
                    ? $"Replaced {matches.Count} match{(matches.Count == 1 ? string.Empty : "es")} in {itemsChanged} {scope.ItemName}."
                    : $"Replaced {matches.Count} match{(matches.Count == 1 ? string.Empty : "es")}.",
                true);
        }
    }

    /// <summary>
    /// Scrolls the outer page scroller so the caret sits a third of the way down the viewport
    /// whenever it is within 40 pixels of the top or 80 of the bottom. The caret rectangle is
    /// translated from TextView coordinates into the scroller's content. Nothing happens while
    /// visual lines are invalid or the translation fails. Example: viewport 600, offset 1000, caret
    /// at 1550 lies past 1520, so the offset becomes 1350.
    /// </summary>
    private void EnsureMatchVisible()
    {
        TextView textView = DocumentBodyEditor.TextArea.TextView;
        if (!textView.VisualLinesValid || DocumentScrollViewer.Content is not Visual content)
        {
            return;
        }

        Rect caret = DocumentBodyEditor.TextArea.Caret.CalculateCaretRectangle();
        Point? point = textView.TranslatePoint(caret.TopLeft, content);
        if (point is null)
        {
            return;
        }

        double viewport = DocumentScrollViewer.Viewport.Height;
        double offset = DocumentScrollViewer.Offset.Y;
        if (point.Value.Y < offset + 40 || point.Value.Y > offset + viewport - 80)
        {
            DocumentScrollViewer.Offset = new Vector(
                DocumentScrollViewer.Offset.X,
                Math.Max(0, point.Value.Y - viewport / 3));
            _lastDocumentScrollOffset = DocumentScrollViewer.Offset;
        }
    }

    /// <summary>
    /// Reads the paragraph format at the selection start, or at the caret when nothing is selected.
    /// It opens the dialog with the computed spacing and a line spacing that falls back to the
    /// document default. A null result means the dialog was cancelled; otherwise the tracked
    /// selection is restored before the returned transform is applied to the paragraphs.
    /// </summary>
    private async Task ShowParagraphDialogAsync(object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        TriEdit.Core.Documents.ParagraphFormat format = _richText.GetParagraphFormatAt(
            DocumentBodyEditor.SelectionLength > 0
                ? DocumentBodyEditor.SelectionStart
                : DocumentBodyEditor.CaretOffset);
        Func<TriEdit.Core.Documents.ParagraphFormat, TriEdit.Core.Documents.ParagraphFormat>? changed =
            await ParagraphDialog.ShowAsync(
                this,
                format,
                _richText.SpaceBefore(format),
                _richText.SpaceAfter(format),
                format.LineSpacing ?? viewModel.DocumentLineSpacing);
        if (changed is null)
        {
            return;
        }

        RestoreTrackedSelection(DocumentBodyEditor);
        ChangeParagraphs(changed, "Paragraph settings applied.", viewModel);
    }

    /// <summary>
    /// Works only while the document page is visible. It opens the styles dialog on the given style
    /// or the caret paragraph's style and passes two preview callbacks: one builds a style's format
    /// with candidate overrides, the other from the theme alone. On confirm, the overrides apply to
    /// this document and, if requested, are also saved as defaults.
    /// </summary>
    private async Task ManageDefaultStylesAsync(
        MainWindowViewModel viewModel,
        string? style = null)
    {
        if (!viewModel.IsDocumentVisible)
        {
            viewModel.SetRibbonStatus("Styles work in the document page.", false);
            return;
        }

        string current = style ?? _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset).Style;
        DocumentTheme theme = _richText.Theme;
        (Dictionary<string, StyleDefinition> Overrides, bool SaveAsDefault)? result =
            await StylesDialog.ShowAsync(
                this,
                _richText.StyleOverrides,
                viewModel.DocumentFontFamilies,
                (name, overrides) => FillStyleFormat(
                    ParagraphStyles.BaseFormat(name, theme, overrides)),
                name => FillStyleFormat(ParagraphStyles.BaseFormat(name, theme)),
                current);
        if (result is null)
        {
            return;
        }

        _richText.SetStyleOverrides(result.Value.Overrides);
        if (result.Value.SaveAsDefault)
        {
            DefaultStyles.Save(result.Value.Overrides);
        }

        viewModel.MarkStylesChanged();
        UpdateRibbonState();
        viewModel.SetRibbonStatus(result.Value.SaveAsDefault
            ? "Styles changed for this and new documents."
            : "Styles changed.", true);
    }

    /// <summary>
    /// Returns a copy with any unset font family, size, bold or italic filled in as Calibri, 11,
    /// not bold and not italic; values already set and all other properties stay as they are.
    /// </summary>
    private static TriEdit.Core.Documents.CharacterFormat FillStyleFormat(
        TriEdit.Core.Documents.CharacterFormat format) => format with
    {
        FontFamily = format.FontFamily ?? "Calibri",
        FontSize = format.FontSize ?? 11,
        Bold = format.Bold ?? false,
        Italic = format.Italic ?? false
    };

    private void ConfigureInk()
    {
        // The flag keeps repeat calls from attaching the pointer handlers again, which would make
        // each pointer event run more than once.
        if (_inkConfigured)
        {
            return;
        }
        _inkConfigured = true;

        DocumentInkCanvas.PointerPressed += InkCanvas_PointerPressed;
        DocumentInkCanvas.PointerMoved += InkCanvas_PointerMoved;
        DocumentInkCanvas.PointerReleased += InkCanvas_PointerReleased;
        // Losing pointer capture ends the stroke in progress.
        DocumentInkCanvas.PointerCaptureLost += (_, _) => FinishStroke();
    }

    /// <summary>
    /// Builds a flyout of color presets, one set for the highlighter and one for the pen, plus
    /// three thicknesses for the pen only. Picking a color or thickness stores it and switches ink
    /// mode, while "Start drawing" keeps the current settings.
    /// </summary>
    private void StartInk(bool isHighlighter, Control anchor, MainWindowViewModel viewModel)
    {
        ConfigureInk();

        var flyout = new Flyout();
        StackPanel panel = CreateMenuPanel(230);
        panel.Children.Add(CreateMenuTitle(isHighlighter ? "Highlighter" : "Pen"));

        var colors = new WrapPanel();
        (string Name, string Color)[] presets = isHighlighter
            ? new[]
            {
                ("Yellow", "#FFE600"), ("Green", "#7CFC00"),
                ("Turquoise", "#40E0D0"), ("Pink", "#FF69B4"),
                ("Orange", "#FFA500")
            }
            : new[]
            {
                ("Black", "#1F1F1F"), ("Red", "#E81123"),
                ("Blue", "#0063B1"), ("Green", "#107C10"),
                ("Purple", "#881798"), ("Orange", "#F7630C")
            };
        foreach ((string name, string color) in presets)
        {
            colors.Children.Add(CreateColorButton(
                Color.Parse(color),
                name,
                () =>
                {
                    flyout.Hide();
                    if (isHighlighter)
                    {
                        // The color is kept as the hex string from the preset table.
                        _highlighterColor = color;
                    }
                    else
                    {
                        _penColor = color;
                    }
                    SetInkMode(isHighlighter ? InkMode.Highlighter : InkMode.Pen, viewModel);
                }));
        }
        panel.Children.Add(colors);

        if (!isHighlighter)
        {
            var thicknesses = new (string Name, double Thickness)[]
            {
                ("Fine (0.5 pt)", 0.5), ("Medium (1.5 pt)", 1.5), ("Thick (3 pt)", 3)
            };
            foreach ((string name, double thickness) in thicknesses)
            {
                // The check mark goes on the thickness within 0.01 of the current pen thickness.
                panel.Children.Add(CreateMenuButton(
                    Math.Abs(_penThickness - thickness) < 0.01 ? "✓" : string.Empty,
                    name,
                    () =>
                    {
                        flyout.Hide();
                        _penThickness = thickness;
                        SetInkMode(InkMode.Pen, viewModel);
                    }));
            }
        }

        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton(
            "✓",
            "Start drawing",
            () =>
            {
                flyout.Hide();
                SetInkMode(isHighlighter ? InkMode.Highlighter : InkMode.Pen, viewModel);
            }));

        ShowMenuFlyout(anchor, panel, flyout);
    }

    private void StartEraser(MainWindowViewModel viewModel)
    {
        ConfigureInk();
        // Acts as a toggle: pressing it while already erasing turns ink mode off.
        SetInkMode(_inkMode == InkMode.Eraser ? InkMode.None : InkMode.Eraser, viewModel);
    }

    private void StopInk(MainWindowViewModel viewModel)
    {
        SetInkMode(InkMode.None, viewModel);
    }

    private void ClearInk(MainWindowViewModel viewModel)
    {
        if (viewModel.Ink.Count == 0)
        {
            viewModel.SetRibbonStatus("There is no ink to clear.", false);
            return;
        }

        viewModel.Ink.Clear();
        // At least one page is passed, so an empty page layout still gets a usable page count.
        RenderInk(_appliedPageGeometry, Math.Max(1, _documentPageLayout.Pages.Count));
        viewModel.SetRibbonStatus("All ink cleared.", true);
    }
}
