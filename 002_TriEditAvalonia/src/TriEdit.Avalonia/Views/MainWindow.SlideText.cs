/*
 * Drives on-slide editing for a presentation: reordering elements, opening the right editor for
 * each element kind, and editing a text box in place through one shared TextEditor backed by the
 * rich-text model _slideRich. BeginSlideEditAsync commits any open edit and then, for text, calls
 * BeginTextEdit, which snapshots the deck, loads the box's paragraphs into _slideRich and shows
 * the editor over the box. The _slideEditing field marks an open edit and switches the formatting
 * helpers between formatting the editor selection and formatting the whole selected box.
 * CommitSlideEdit writes the edited paragraphs back, hides the editor and, only if something
 * changed, pushes the snapshot onto the slide undo stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Slide-on-canvas editing: clicking into a selected text box opens a
/// TextEditor over it that reuses the rich-text engine of the document
/// editor, with its paragraph and character formatting commands. The editor
/// is placed in the box's letter box: at the top, centered, or pinned to the
/// bottom, following the box's anchor.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Moves the selected element within the slide's element list: int.MinValue sends it to index
    /// 0, int.MaxValue to the last index, and any other value shifts it by that many places,
    /// clamped to the list. With 5 elements and the element at index 1, +3 gives index 4 and -3
    /// clamps to 0.
    /// </summary>
    private void ArrangeElement(int direction)
    {
        if (CurrentSlide is not { } slide || SlideEditorSurface.Selected is not { } element)
        {
            return;
        }
        int from = slide.Elements.IndexOf(element);
        int to = direction == int.MinValue ? 0
            : direction == int.MaxValue ? slide.Elements.Count - 1
            : Math.Clamp(from + direction, 0, slide.Elements.Count - 1);
        // A clamped move that lands on the same index records nothing, so no empty undo step is
        // created.
        if (to != from)
        {
            ChangeDeck("Arrange", () =>
            {
                slide.Elements.RemoveAt(from);
                slide.Elements.Insert(to, element);
            }, "Order changed.");
            // Reselects the element after the change so the selection follows it to its new
            // position.
            SlideEditorSurface.Select(element);
        }
    }

    /// <summary>One reusable rich-text editor for whichever box is open.</summary>
    private TextEditor SlideEditor()
    {
        // The editor is built once and reused; the handlers below are attached only on this first
        // call, so they are never duplicated.
        if (_slideEditor is { } existing)
        {
            return existing;
        }
        var editor = new TextEditor
        {
            WordWrap = true,
            ShowLineNumbers = false,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            FontFamily = new FontFamily("Calibri")
        };
        editor.Options.ConvertTabsToSpaces = false;
        editor.Options.EnableHyperlinks = false;
        editor.Options.EnableEmailHyperlinks = false;
        editor.Options.AllowScrollBelowDocument = false;
        editor.Options.ShowBoxForControlCharacters = false;
        editor.Options.InheritWordWrapIndentation = false;
        editor.TextArea.SelectionBrush = new SolidColorBrush(Color.Parse("#661D78D8"));
        editor.TextArea.SelectionForeground = null;
        editor.TextArea.SelectionCornerRadius = 0;
        // Binds the rich-text model to the editor's document, then adds the colorizer for
        // character formatting and the formatter for paragraph formatting, both reading the same
        // model.
        _slideRich.Attach(editor.Document);
        editor.TextArea.TextView.LineTransformers.Add(new RichTextColorizer(_slideRich));
        RichParagraphFormatter.Install(editor.TextArea.TextView, _slideRich);
        // Formatting can change line heights, so the view is redrawn and the editor repositioned;
        // the reposition is posted at background priority so it runs after the pending layout pass
        // has updated the text height.
        _slideRich.FormattingChanged += (_, _) =>
        {
            editor.TextArea.TextView.Redraw();
            Dispatcher.UIThread.Post(PositionSlideEditor, DispatcherPriority.Background);
        };
        editor.TextChanged += (_, _) => Dispatcher.UIThread.Post(PositionSlideEditor, DispatcherPriority.Background);
        // When visual lines change the heights are already current, so the editor is repositioned
        // right away.
        editor.TextArea.TextView.VisualLinesChanged += (_, _) => PositionSlideEditor();
        // Registered as a tunnel handler so Escape, Tab and Ctrl shortcuts reach
        // SlideEditor_KeyDown before the text area handles them itself, for example before Tab
        // inserts a tab character.
        editor.TextArea.AddHandler(InputElement.KeyDownEvent, SlideEditor_KeyDown, RoutingStrategies.Tunnel);
        _slideEditor = editor;
        return editor;
    }

    /// <summary>
    /// Edit what's under a selected element: text steps into its box, a
    /// table/chart opens its dialog, a shape opens shape options, a picture
    /// opens alt text - so a slide element behaves like the object it is.
    /// </summary>
    private async Task BeginSlideEditAsync(TriEdit.Avalonia.Presentations.SlideEditRequest request)
    {
        if (Deck is not { } deck || CurrentSlide is null)
        {
            return;
        }
        // Commits any open text edit first, so its text and undo entry are saved before another
        // element's editor or dialog takes over.
        CommitSlideEdit();
        switch (request.Element)
        {
            case SlideTextElement text:
                BeginTextEdit(deck, text, request);
                break;
            case SlideTableElement table:
            {
                // The table is shown as text, one row per line with cells joined by " | "; the
                // parser below accepts the same form back.
                string cells = string.Join("\n", table.Table.Rows
                    .Select(row => string.Join(" | ", row.Cells)));
                string[]? tableFields = await PromptWindow.ShowAsync(this, "Table",
                    "One row per line; separate cells with |.", new[]
                    {
                        new PromptField("Cells", cells, true),
                        new PromptField("Header row", table.Table.HeaderRow ? "Yes" : "No", false, new[] { "Yes", "No" })
                    });
                // A cancelled dialog returns null and leaves the table untouched.
                if (tableFields is null)
                {
                    return;
                }
                var model = new TableModel { HeaderRow = tableFields[1] == "Yes" };
                // Blank lines are skipped. A line containing a tab is split on tabs, otherwise on
                // '|', so a pasted tab-separated row works too; "a | b" becomes the cells "a" and
                // "b" after trimming.
                foreach (string line in DocumentText.SplitLines(tableFields[0]).Where(line => line.Length > 0))
                {
                    var row = new TableRowModel();
                    row.Cells.AddRange(line.Split(line.Contains('\t') ? '\t' : '|')
                        .Select(cell => cell.Trim()));
                    model.Rows.Add(row);
                }
                // If every line was blank, the existing table is kept rather than replaced with an
                // empty one.
                if (model.Rows.Count == 0)
                {
                    break;
                }
                model.Normalize();
                ChangeDeck("Table", () => table.Table = model, "Table updated.");
                break;
            }
            case SlideChartElement chartElement:
            {
                string[]? fields = await PromptWindow.ShowAsync(this, "Chart Data",
                    "One category per line: name, then a value for each series.", new[]
                    {
                        new PromptField("Chart type", chartElement.Chart.Kind.ToString(), false, new[] { "Column", "Bar", "Line", "Pie" }),
                        new PromptField("Title", chartElement.Chart.Title),
                        new PromptField("Data", ChartToText(chartElement.Chart), true)
                    });
                if (fields is null)
                {
                    return;
                }
                // The chart type comes from the fixed choice list, so Enum.Parse receives one of
                // the listed names; when ParseChart returns null the chart stays as it was.
                ChartModel? model = ParseChart(Enum.Parse<ChartKind>(fields[0]), fields[1], fields[2]);
                if (model is null)
                {
                    break;
                }
                ChangeDeck("Chart", () => chartElement.Chart = model, "Chart updated.");
                break;
            }
            case SlideShapeElement shape:
            {
                var fonts = (DataContext as ViewModels.MainWindowViewModel)?.DocumentFontFamilies ?? new System.Collections.ObjectModel.ObservableCollection<string>();
                ShapeModel? edited = await ShapeDialog.ShowAsync(this, shape.Shape, fonts);
                // Null means the dialog was cancelled; an unchanged shape is skipped so no empty
                // undo step is recorded.
                if (edited is not null && edited != shape.Shape)
                {
                    ChangeDeck("Shape", () => shape.Shape = edited, "Shape updated.");
                }
                break;
            }
            case SlidePictureElement picture:
            {
                string? alt = await PromptWindow.AskAsync(this, "Alt Text",
                    "Describe the picture for people who cannot see it", picture.Description);
                // Only cancellation returns null; an empty answer is still stored as the new
                // description.
                if (alt is not null)
                {
                    ChangeDeck("Alt Text", () => picture.Description = alt, "Alt text set.");
                }
                break;
            }
        }
    }

    /// <summary>Open a text box's editor with its runs, placing the caret.</summary>
    private void BeginTextEdit(PresentationDocument deck, SlideTextElement element,
        TriEdit.Avalonia.Presentations.SlideEditRequest request)
    {
        TextEditor editor = SlideEditor();
        // The whole deck is cloned before typing starts; CommitSlideEdit uses this snapshot as the
        // single undo entry for the entire edit.
        _slideEditSnapshot = deck.Clone();
        var theme = deck.Theme;
        var document = new RichDocument
        {
            ThemeName = DocumentThemes.Default.Name
        };
        // Line spacing is fixed at 1 so the editor's lines match the slide rendering.
        document.Page = document.Page with { LineSpacing = 1 };
        // An empty box gets one empty paragraph so the editor always has a line for the caret.
        foreach (RichParagraph paragraph in element.Paragraphs.Count > 0 ? element.Paragraphs : new List<RichParagraph> { new() })
        {
            document.Paragraphs.Add(paragraph);
        }
        _slideRich.Load(document);
        // Title boxes use the deck's heading font for the second font, other boxes its body font,
        // so typed text takes the look it has on the slide.
        _slideRich.Theme = new DocumentTheme(theme.Name, theme.BodyFont,
            element.IsTitle ? theme.HeadingFont : theme.BodyFont,
            theme.TitleColor, theme.TitleColor, theme.Accent);
        _slideRich.BaseOverride = TriEdit.Avalonia.Presentations.SlideRenderer.DefaultFormat(theme, element);
        _slideRich.DefaultLineSpacing = 1;
        // The element's default size is converted with SlideRenderer.Px, the same conversion the
        // slide rendering uses.
        editor.FontSize = TriEdit.Avalonia.Presentations.SlideRenderer.Px(element.DefaultFontSize);
        editor.TextArea.TextView.Redraw();
        // Setting _slideEditing marks the edit as open; PositionSlideEditor, the formatting
        // helpers and CommitSlideEdit all check it.
        _slideEditing = element;
        SlideEditorSurface.Editing = element;
        SlideEditorSurface.InvalidateVisual();
        // The editor is added to the canvas only once and afterwards just shown or hidden.
        if (!SlideEditCanvas.Children.Contains(editor))
        {
            SlideEditCanvas.Children.Add(editor);
        }
        editor.IsVisible = true;
        PositionSlideEditor();
        editor.TextArea.Focus();
        // Caret placement is deferred until layout has sized and placed the editor, so hit-testing
        // the click point uses its real bounds.
        Dispatcher.UIThread.Post(() =>
        {
            // If the edit was committed or another box opened before this ran, the stale request
            // is dropped.
            if (!ReferenceEquals(_slideEditing, element))
            {
                return;
            }
            PositionSlideEditor();
            // The default caret position is the end of the text, used when there is no click point
            // or the point hits no text.
            int firstDocumentOffset = editor.Document.TextLength;
            if (request.Point is { } editorPoint)
            {
                // The click point is in canvas coordinates; subtracting the editor's canvas left
                // and top makes it local to the editor.
                Point point = new(editorPoint.X - Canvas.GetLeft(editor), editorPoint.Y - Canvas.GetTop(editor));
                editor.CaretOffset = editor.GetPositionFromPoint(point) is { } position
                    ? editor.Document.GetOffset(position.Location)
                    : firstDocumentOffset;
            }
            else
            {
                editor.CaretOffset = firstDocumentOffset;
            }
            // Text carried by the request, such as a key typed while the box was only selected, is
            // inserted at the new caret.
            if (request.Text is { } inserted)
            {
                editor.Document.Insert(editor.CaretOffset, inserted);
            }
            editor.TextArea.Focus();
        }, DispatcherPriority.Background);
    }

    /// <summary>Letter box = the element, inset the same as the render.</summary>
    private void PositionSlideEditor()
    {
        if (_slideEditor is null || _slideEditing is not { } element)
        {
            return;
        }
        var bounds = TriEdit.Avalonia.Presentations.SlideRenderer.Bounds(element);
        double inset = TriEdit.Avalonia.Presentations.SlideRenderer.Px(TriEdit.Avalonia.Presentations.SlideRenderer.Inset);
        // The editor is inset on both sides like the rendered text, and its width never drops
        // below DocumentPageGap.
        double width = Math.Max(DocumentPageGap, bounds.Width - 2 * inset);
        // Only one inset is taken from the height, half at the top and half at the bottom. With a
        // box at Y=100, height 200 and an inset of 10, maxHeight is 190.
        double maxHeight = Math.Max(DocumentBodyBottomPadding, bounds.Height - inset);
        _slideEditor.Width = width;
        // An empty editor still counts as one line, 1.2 times the font size.
        double textHeight = Math.Max(_slideEditor.TextArea.TextView.DocumentHeight, _slideEditor.FontSize * 1.2);
        // Continuing the example with a text height of 50, Top places the editor at 105, Middle at
        // 105 + 70 = 175 and Bottom at 105 + 140 = 245.
        double top = element.Anchor switch
        {
            SlideTextAnchor.Middle => bounds.Y + inset / 2 + Math.Max(0, (maxHeight - textHeight) / 2),
            SlideTextAnchor.Bottom => bounds.Y + inset / 2 + Math.Max(0, maxHeight - textHeight),
            _ => bounds.Y + inset / 2
        };
        // The height follows the text height plus 4 pixels, so the editor grows with its content.
        _slideEditor.Height = Math.Max(textHeight + 4, Math.Min(maxHeight, textHeight + 4));
        Canvas.SetLeft(_slideEditor, bounds.X + inset);
        Canvas.SetTop(_slideEditor, top);
    }

    private void SlideEditor_KeyDown(object? sender, KeyEventArgs e)
    {
        // The shortcuts need the view model, so without it every key goes to the editor unchanged.
        if (DataContext is not ViewModels.MainWindowViewModel viewModel)
        {
            return;
        }
        bool control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (e.Key == Key.Escape)
        {
            // Escape commits the edit and leaves the box selected.
            SlideTextElement? committed = _slideEditing;
            CommitSlideEdit();
            SlideEditorSurface.Select(committed);
            SlideEditorSurface.Focus();
            e.Handled = true;
            return;
        }
        // Tab steps the paragraph in (Shift+Tab back out) - slide text
        // indents from the box, like every other editor in the app.
        if (e.Key == Key.Tab && !control && _slideEditor is { } tabEditor && _slideEditing is not null)
        {
            // Only the caret's line changes. Tab raises the list level by one and Shift+Tab lowers
            // it, clamped to 0..8. Tab on a plain paragraph also makes it bulleted, while
            // Shift+Tab keeps the list kind, so Shift+Tab at level 0 changes nothing.
            var line = tabEditor.Document.GetLineByOffset(tabEditor.CaretOffset);
            _slideRich.ApplyParagraphFormat(line.LineNumber, line.LineNumber, format => format with
            {
                ListLevel = Math.Clamp(format.ListLevel + (shift ? -1 : 1), 0, 8),
                List = format.List == ListKind.None && !shift ? ListKind.Bulleted : format.List
            });
            e.Handled = true;
            return;
        }
        if (!control)
        {
            return;
        }
        // Ctrl+Shift+Z maps to no command here and is left for the editor to handle.
        string? command = e.Key switch
        {
            Key.B => "Bold",
            Key.I => "Italic",
            Key.U => "Underline",
            Key.E => "Center",
            Key.L => "Align Left",
            Key.R => "Align Right",
            Key.J => "Justify",
            Key.OemCloseBrackets => "Increase Font Size",
            Key.OemOpenBrackets => "Decrease Font Size",
            Key.Z when !shift => "Undo Text",
            _ => null
        };
        if (command is null)
        {
            return;
        }
        e.Handled = true;
        // Ctrl+Z first undoes inside the editor; once that history is empty it commits the edit
        // and falls back to slide-level undo.
        if (command == "Undo Text")
        {
            if (_slideEditor?.CanUndo == true)
            {
                _slideEditor.Undo();
                return;
            }
            CommitSlideEdit();
            UndoSlide();
            return;
        }
        RunPresentationCommandAsync(command, SlideEditorSurface, viewModel);
    }

    private void CommitSlideEdit()
    {
        if (_slideEditing is not { } element || _slideEditor is null)
        {
            return;
        }
        // Page breaks cannot exist on a slide and are dropped from the export.
        List<RichParagraph> paragraphs = _slideRich.Export().Paragraphs
            .Where(paragraph => !paragraph.IsPageBreak).ToList();
        // Old and new paragraphs are compared before the element is overwritten, so an edit that
        // changed nothing adds no undo entry.
        bool changed = !SameParagraphs(element.Paragraphs.ToList(), paragraphs);
        element.Paragraphs.Clear();
        // A box is always left with at least one paragraph, even when all text was deleted.
        element.Paragraphs.AddRange(paragraphs.Count > 0 ? paragraphs : new List<RichParagraph> { new() });
        _slideEditing = null;
        SlideEditorSurface.Editing = null;
        _slideEditor.IsVisible = false;
        // The undo entry pairs the pre-edit deck snapshot with the slide index. When the list
        // grows past SlideUndoLimit the oldest entry is removed, and any new change clears redo.
        if (changed && _slideEditSnapshot is { } before)
        {
            _slideUndo.Add(("Typing", before, _slideIndex));
            if (_slideUndo.Count > SlideUndoLimit)
            {
                _slideUndo.RemoveAt(0);
            }
            _slideRedo.Clear();
            AfterSlideChange("Text changed.");
        }
        // The snapshot is dropped in every case, so the next edit starts with a fresh one.
        _slideEditSnapshot = null;
        SlideEditorSurface.InvalidateVisual();
    }

    /// <summary>
    /// Two paragraph lists match only when they have the same length and each pair has an equal
    /// Format and equal inline sequences, compared in order with default equality.
    /// </summary>
    private static bool SameParagraphs(List<RichParagraph> a, List<RichParagraph> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Format != b[i].Format || !a[i].Inlines.SequenceEqual(b[i].Inlines))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Lets the view model commit an open text edit before it acts on the deck.
    /// </summary>
    void ViewModels.IPresentationEditorBridge.CommitPendingEdit() => CommitSlideEdit();

    private void FormatSlideText(string label, Func<CharacterFormat, CharacterFormat> change,
        Func<ShapeModel, ShapeModel>? shapeChange = null)
    {
        // While a box is open, formatting targets the editor selection; with no selection the
        // change becomes a pending format at the caret that applies to the next typed text.
        if (_slideEditing is not null && _slideEditor is { } editor)
        {
            int start = editor.SelectionStart;
            int length = editor.SelectionLength;
            if (length == 0)
            {
                int offset = editor.CaretOffset;
                _slideRich.SetPendingFormat(offset, change(_slideRich.TypingFormat(offset)));
                SlideStatusMessage($"{label}: type to use it.", false);
            }
            else
            {
                _slideRich.ApplyCharacterFormat(start, length, change);
                SlideStatusMessage($"{label} applied.", true);
            }
            editor.TextArea.Focus();
            return;
        }
        // With no open edit, the change applies to the selected element as one undoable deck
        // change.
        switch (SlideEditorSurface.Selected)
        {
            case SlideTextElement text:
                ChangeDeck(label, () =>
                {
                    // Every text run in every paragraph is reformatted; other inline kinds are
                    // left as they are.
                    foreach (RichParagraph paragraph in text.Paragraphs)
                    {
                        for (int i = 0; i < paragraph.Inlines.Count; i++)
                        {
                            if (paragraph.Inlines[i] is TextRun run) paragraph.Inlines[i] = run with { Format = change(run.Format) };
                        }
                    }
                }, $"{label} applied.");
                break;
            // Shapes are changed only when the caller supplied a shape transform.
            case SlideShapeElement shape when shapeChange is not null:
                ChangeDeck(label, () => shape.Shape = shapeChange(shape.Shape), $"{label} applied.");
                break;
            default:
                Status("Select a text box or click into its text first.");
                break;
        }
    }

    private void FormatSlideParagraphs(string label, Func<ParagraphFormat, ParagraphFormat> change)
    {
        if (_slideEditing is not null && _slideEditor is { } editor)
        {
            var lines = editor.Document;
            // The range runs from the line holding the selection start to the line holding the
            // selection end, so a caret with no selection formats just its own line.
            int first = lines.GetLineByOffset(editor.SelectionStart).LineNumber;
            int last = lines.GetLineByOffset(editor.SelectionStart + editor.SelectionLength).LineNumber;
            _slideRich.ApplyParagraphFormat(first, last, change);
            editor.TextArea.Focus();
            SlideStatusMessage($"{label} applied.", true);
            return;
        }
        // Without an open edit, every paragraph of the selected text box gets the change.
        if (SlideEditorSurface.Selected is not SlideTextElement text)
        {
            Status("Select a text box first.");
            return;
        }
        ChangeDeck(label, () =>
        {
            foreach (RichParagraph paragraph in text.Paragraphs)
            {
                paragraph.Format = change(paragraph.Format);
            }
        }, $"{label} applied.");
    }

    private bool SlideTextHas(Func<CharacterFormat, bool> property)
    {
        if (Deck is null)
        {
            return false;
        }
        // Each format is merged over the element's default format, so a property inherited from
        // the default counts as set.
        if (_slideEditing is not null && _slideEditor is { } editor)
        {
            CharacterFormat defaults = TriEdit.Avalonia.Presentations.SlideRenderer.DefaultFormat(Deck.Theme, _slideEditing);
            // With no selection the answer comes from the typing format at the caret; with a
            // selection every span in it must have the property.
            if (editor.SelectionLength == 0)
            {
                return property(defaults.Merge(_slideRich.TypingFormat(editor.CaretOffset)));
            }
            return _slideRich.SpansIn(editor.SelectionStart, editor.SelectionStart + editor.SelectionLength)
                .All(span => property(defaults.Merge(span.Format)));
        }
        if (SlideEditorSurface.Selected is SlideTextElement text)
        {
            CharacterFormat defaults = TriEdit.Avalonia.Presentations.SlideRenderer.DefaultFormat(Deck.Theme, text);
            var runs = text.Paragraphs.SelectMany(paragraph => paragraph.Inlines).OfType<TextRun>().ToList();
            // A box with no text runs reports false, as does any selection that is not a text box.
            return runs.Count > 0 && runs.All(run => property(defaults.Merge(run.Format)));
        }
        return false;
    }

    private void ToggleSlideFormat(string label, Func<CharacterFormat, bool> property,
        Func<CharacterFormat, bool, CharacterFormat> set)
    {
        // The new state is the opposite of "all text has it", so a selection that is partly bold
        // becomes bold everywhere.
        bool on = !SlideTextHas(property);
        FormatSlideText(label, format => set(format, on));
    }

    private void ResizeSlideText(double factor)
    {
        if (Deck is null)
        {
            return;
        }
        // Runs without their own size fall back to the element's default size, or to 18 when
        // neither an open edit nor a text box gives one.
        CharacterFormat defaults = _slideEditing is not null
            ? TriEdit.Avalonia.Presentations.SlideRenderer.DefaultFormat(Deck.Theme, _slideEditing)
            : SlideEditorSurface.Selected is SlideTextElement text
                ? TriEdit.Avalonia.Presentations.SlideRenderer.DefaultFormat(Deck.Theme, text)
                : new CharacterFormat { FontSize = 18 };
        // Only whether factor is above 1 matters: the size steps up or down through NextSize from
        // the run's current effective size.
        FormatSlideText(factor > 1 ? "Larger Text" : "Smaller Text",
            format =>
            {
                double current = format.FontSize ?? defaults.FontSize ?? 18;
                return format with { FontSize = factor > 1 ? NextSize(current, true) : NextSize(current, false) };
            });
    }
}
