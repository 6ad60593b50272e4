/*
 * Connects the rich-text model to the document body editor and turns ribbon commands into
 * character and paragraph formatting. ConfigureRichText attaches _richText to the editor document
 * and installs the colorizer, the object element generator and the paragraph formatter. It also
 * subscribes to document, formatting, structure and caret events so the view redraws, repaginates
 * and refreshes the ribbon indicators. Character commands first ask SelectionHas whether the
 * format is already present, then call ChangeCharacters, which formats the selection, the word
 * around the caret, or a pending format at the caret. Paragraph commands use SelectedParagraphs
 * through ChangeParagraphs, plain TextBox editors get direct property changes, and ExportBody and
 * ImportBody move a RichDocument in and out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TriEdit.Avalonia.Dictation;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// The model is attached before the colorizer, generator and paragraph formatter are built, so
    /// all of them read the same _richText that tracks the current editor document.
    /// </summary>
    private void ConfigureRichText()
    {
        var textView = DocumentBodyEditor.TextArea.TextView;
        _richText.Attach(DocumentBodyEditor.Document);
        _objectViews = new DocumentObjectViews(new ObjectHost(this));
        _richColorizer = new RichTextColorizer(_richText);
        _objectGenerator = new RichObjectElementGenerator(_richText,
            (document, offset) => _objectViews.Create(document, offset));
        textView.LineTransformers.Add(_richColorizer);
        // The object generator is inserted at the front of the list instead of appended, which
        // places it ahead of the editor's own element generators.
        textView.ElementGenerators.Insert(0, _objectGenerator);
        DocumentBodyEditor.FontFamily = new FontFamily("Calibri");
        // The body text defaults to 11 pt. DocumentUnits converts that to the pixel size the
        // editor expects.
        DocumentBodyEditor.FontSize = DocumentUnits.PointsToPixels(11.0);
        DocumentBodyEditor.Options.LineHeightFactor = 1.0;
        DocumentBodyEditor.Options.IndentationSize = 6;
        DocumentBodyEditor.Options.ConvertTabsToSpaces = false;
        DocumentBodyEditor.Options.EnableHyperlinks = false;
        DocumentBodyEditor.Options.EnableEmailHyperlinks = false;
        DocumentBodyEditor.Options.EnableRectangularSelection = false;
        DocumentBodyEditor.Options.ShowBoxForControlCharacters = false;
        DocumentBodyEditor.Options.AllowScrollBelowDocument = false;
        DocumentBodyEditor.Options.CutCopyWholeLine = false;
        DocumentBodyEditor.Options.InheritWordWrapIndentation = false;
        RichParagraphFormatter.Install(textView, _richText);

        // A new TextDocument replaces the old one, so the model re-attaches and the paragraph
        // formatter is reinstalled. Otherwise formatting would keep following the replaced
        // document.
        textView.DocumentChanged += (_, _) =>
        {
            _richText.Attach(DocumentBodyEditor.Document);
            RichParagraphFormatter.Install(textView, _richText);
        };
        _richText.FormattingChanged += (_, e) =>
        {
            // A negative Start asks for a full redraw. Otherwise the range is clamped to the text;
            // for example, with length 100, Start 90 and End 120 become a redraw of offsets 90 to
            // 100, and an End below Start gives a zero-length redraw.
            if (e.Start < 0)
            {
                textView.Redraw();
            }
            else
            {
                int length = DocumentBodyEditor.Document.TextLength;
                int start = Math.Clamp(e.Start, 0, length);
                int end = Math.Clamp(e.End, start, length);
                textView.Redraw(start, end - start);
            }
            UpdateDocumentPagination();
            UpdateFormattingIndicators();
        };
        // Structural changes in the model, such as objects being added or removed, rebuild the
        // embedded object views.
        _richText.StructureChanged += (_, _) => RefreshDynamicObjects();
        // The handler is added with tunnel routing, so it sees key presses before the TextArea's
        // own handlers do.
        DocumentBodyEditor.TextArea.AddHandler(InputElement.KeyDownEvent,
            DocumentEditor_RichKeyDown, RoutingStrategies.Tunnel);
        // Ctrl+I is Italic (MainWindow_KeyDown), so the editor component's own Ctrl+I (indent) gives way.
        var editing = DocumentBodyEditor.TextArea.DefaultInputHandler.Editing.CommandBindings;
        // First throws if no IndentSelection binding is present. The binding is removed from the
        // editing command bindings only, which leaves the rest of the default input handling in
        // place.
        editing.Remove(editing.First(binding => binding.Command == AvaloniaEditCommands.IndentSelection));
        DocumentBodyEditor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            // Moving the caret away from the pending position abandons the pending style.
            if (_richText.PendingFormat is not null
                && DocumentBodyEditor.CaretOffset != _richText.PendingOffset)
                _richText.ClearPendingFormat();
        };
    }

    /// <summary>
    /// The old values are compared before the new ones are assigned, so only a real change triggers
    /// a redraw and repagination. Line spacing counts as changed only beyond a 0.001 tolerance.
    /// </summary>
    private void SyncRichTextSettings(MainWindowViewModel viewModel)
    {
        var theme = DocumentThemes.Find(viewModel.ThemeName);
        bool changed = !ReferenceEquals(_richText.Theme, theme)
            || Math.Abs(_richText.DefaultLineSpacing - viewModel.DocumentLineSpacing) > 0.001;
        _richText.Theme = theme;
        _richText.DefaultLineSpacing = viewModel.DocumentLineSpacing;
        if (changed)
        {
            DocumentBodyEditor.TextArea.TextView.Redraw();
            UpdateDocumentPagination();
        }
    }

    public RichDocument ExportBody()
    {
        // Pending edits inside embedded object views are committed first so the export includes
        // them.
        _objectViews?.CommitPendingEdits();
        var document = _richText.Export();
        // Headings remember the page they sit on, for the table of contents.
        var editorDocument = DocumentBodyEditor.Document;
        // The index walks the editor lines in step with the exported paragraphs, one paragraph per
        // line. Lines past the paragraph count are skipped. A heading on a line whose offset falls
        // on page index 2 records page number 3.
        int index = 0;
        foreach (var line in editorDocument.Lines)
        {
            if (index < document.Paragraphs.Count && document.Paragraphs[index].Format.IsHeading)
                document.PageNumbers[index] = _documentPageLayout.PageIndexAt(line.Offset) + 1;
            index++;
        }
        return document;
    }

    public void ImportBody(RichDocument document)
    {
        // The flag stays raised across Load and the EditorText write, and the finally block lowers
        // it even if Load throws.
        _syncingDocumentEditor = true;
        try
        {
            _richText.Load(document);
            // Keep the view model's EditorText aligned with the loaded document.
            if (DataContext is MainWindowViewModel loadedViewModel
                && !string.Equals(loadedViewModel.EditorText, DocumentBodyEditor.Text, StringComparison.Ordinal))
            {
                // EditorText is only written when it differs ordinally from the loaded text. A
                // null editor text is stored as an empty string.
                loadedViewModel.EditorText = DocumentBodyEditor.Text ?? string.Empty;
            }
        }
        finally
        {
            _syncingDocumentEditor = false;
        }
        // After a load, the caret, the scroll offset and the remembered last scroll offset all
        // return to the top. Page chrome is marked dirty before pagination runs, and then proofing
        // is scheduled for the new text.
        DocumentBodyEditor.CaretOffset = 0;
        DocumentScrollViewer.Offset = default;
        _lastDocumentScrollOffset = default;
        _pageChromeDirty = true;
        UpdateDocumentPagination();
        ScheduleProofing();
    }

    public Task ExportPdfAsync(string path) => ExportPagesToPdfAsync(path);

    private bool IsDocumentEditor(object editor) =>
        ReferenceEquals(editor, DocumentBodyEditor);

    /// <summary>
    /// This returns true for visuals nested inside the TextView, such as embedded object controls,
    /// and false for the TextArea itself.
    /// </summary>
    private bool IsInsideDocumentObject(Visual visual)
    {
        var textView = DocumentBodyEditor.TextArea.TextView;
        return visual is not TextArea && visual.GetVisualAncestors().Contains(textView);
    }

    /// <summary>
    /// Both values are clamped to the current text. With a text length of 50, a selection at 48 of
    /// length 10 becomes (48, 2), and a negative start becomes 0.
    /// </summary>
    private (int Start, int Length) DocumentSelection()
    {
        int start = DocumentBodyEditor.SelectionStart;
        int length = DocumentBodyEditor.SelectionLength;
        int textLength = DocumentBodyEditor.Document.TextLength;
        start = Math.Clamp(start, 0, textLength);
        return (start, Math.Clamp(length, 0, textLength - start));
    }

    private (int FirstLine, int LastLine) SelectedParagraphs()
    {
        var document = DocumentBodyEditor.Document;
        var (start, length) = DocumentSelection();
        var first = document.GetLineByOffset(start);
        var last = document.GetLineByOffset(start + length);
        if (length > 0 && last.Offset == start + length && last.LineNumber > first.LineNumber)
            last = last.PreviousLine!;
        return (first.LineNumber, last.LineNumber);
    }

    private CharacterFormat EffectiveFormatAt(int offset)
    {
        var paragraph = _richText.GetParagraphFormatAt(offset);
        // The paragraph style's base format is merged with the character format stored at the
        // offset, giving what the text actually shows.
        return _richText.BaseFormat(paragraph.Style).Merge(_richText.FormatAt(offset));
    }

    private (int Start, int Length)? WordAroundCaret()
    {
        // Apostrophes, hyphens, underscores and the typographic apostrophe count as part of a
        // word, so "don't" and "well-known" are each treated as one word.
        static bool IsWordCharacter(char character) =>
            char.IsLetterOrDigit(character) || character is '\'' or '-' or '_' or '’';
        var document = DocumentBodyEditor.Document;
        int caret = DocumentBodyEditor.CaretOffset;
        // The caret must sit strictly inside a word, with word characters on both sides. In "cat
        // dog", caret 1 gives (0, 3), while caret 3, between 't' and the space, gives null.
        if (caret <= 0 || caret >= document.TextLength)
            return null;
        if (!IsWordCharacter(document.GetCharAt(caret - 1)) || !IsWordCharacter(document.GetCharAt(caret)))
            return null;
        int start = caret;
        while (start > 0 && IsWordCharacter(document.GetCharAt(start - 1)))
            start--;
        int end = caret;
        while (end < document.TextLength && IsWordCharacter(document.GetCharAt(end)))
            end++;
        return (start, end - start);
    }

    private void ChangeCharacters(Func<CharacterFormat, CharacterFormat> change, bool wholeWord,
        string status, MainWindowViewModel viewModel)
    {
        var (start, length) = DocumentSelection();
        // With nothing selected, toggles expand the change to the word around the caret. Font
        // family and size pass wholeWord false and go straight to a pending format.
        if (length == 0 && wholeWord)
        {
            var word = WordAroundCaret();
            if (word is not null)
                (start, length) = word.Value;
        }
        if (length == 0)
        {
            int caret = DocumentBodyEditor.CaretOffset;
            // If there is still nothing to format, the change is applied to the typing format at
            // the caret and stored as pending. The caret handler in ConfigureRichText drops it
            // once the caret moves away.
            _richText.SetPendingFormat(caret, change(_richText.TypingFormat(caret)));
            UpdateFormattingIndicators();
            DocumentBodyEditor.Focus();
            viewModel.SetRibbonStatus(status + " Type to use it.", false);
            return;
        }
        _richText.ApplyCharacterFormat(start, length, change);
        DocumentBodyEditor.Focus();
        viewModel.SetRibbonStatus(status);
    }

    private bool SelectionHas(Func<CharacterFormat, bool> property)
    {
        var (start, length) = DocumentSelection();
        // This uses the same word fallback as ChangeCharacters, so the on/off decision covers
        // exactly the text that will be changed.
        if (length == 0)
        {
            var word = WordAroundCaret();
            if (word is not null)
                (start, length) = word.Value;
        }
        // With no selection and no word, the answer comes from the paragraph base merged with the
        // typing format, which includes any pending format.
        if (length == 0)
        {
            int caret = DocumentBodyEditor.CaretOffset;
            var paragraph = _richText.GetParagraphFormatAt(caret);
            return property(_richText.BaseFormat(paragraph.Style).Merge(_richText.TypingFormat(caret)));
        }
        // The indicator shows on only when every text span carries the format.
        var document = DocumentBodyEditor.Document;
        // A selection containing only whitespace returns false, so a toggle then turns the format
        // on.
        bool sawText = false;
        foreach (var span in _richText.SpansIn(start, start + length))
        {
            // Object spans count even without visible text.
            if (span.Object is null
                && string.IsNullOrWhiteSpace(document.GetText(span.Start, span.Length)))
                continue;
            sawText = true;
            var paragraph = _richText.GetParagraphFormatAt(span.Start);
            var effective = _richText.BaseFormat(paragraph.Style).Merge(span.Format);
            if (!property(effective))
                return false;
        }
        return sawText;
    }

    private void ChangeParagraphs(Func<ParagraphFormat, ParagraphFormat> change,
        string status, MainWindowViewModel viewModel)
    {
        var (first, last) = SelectedParagraphs();
        _richText.ApplyParagraphFormat(first, last, change);
        DocumentBodyEditor.Focus();
        viewModel.SetRibbonStatus(status);
    }

    private void ToggleBold(object editor, MainWindowViewModel viewModel)
    {
        if (editor is TextBox textBox)
        {
            // Any weight below SemiBold counts as not bold. Header and footer boxes are changed
            // through view model properties rather than directly on the TextBox.
            bool on = textBox.FontWeight < FontWeight.SemiBold;
            if (ReferenceEquals(textBox, DocumentHeaderTextBox))
                viewModel.HeaderIsBold = on;
            else if (ReferenceEquals(textBox, DocumentFooterTextBox))
                viewModel.FooterIsBold = on;
            else
                textBox.FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
            viewModel.SetRibbonStatus(on ? "Bold applied." : "Bold removed.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // Bold is removed only when every text span is already bold. A mixed selection becomes
        // bold throughout.
        bool bold = !SelectionHas(f => f.Bold == true);
        ChangeCharacters(f => f with { Bold = bold }, wholeWord: true,
            bold ? "Bold applied." : "Bold removed.", viewModel);
    }

    private void ToggleItalic(object editor, MainWindowViewModel viewModel)
    {
        if (editor is TextBox textBox)
        {
            bool on = textBox.FontStyle != FontStyle.Italic;
            if (ReferenceEquals(textBox, DocumentHeaderTextBox))
                viewModel.HeaderIsItalic = on;
            else if (ReferenceEquals(textBox, DocumentFooterTextBox))
                viewModel.FooterIsItalic = on;
            else
                textBox.FontStyle = on ? FontStyle.Italic : FontStyle.Normal;
            viewModel.SetRibbonStatus(on ? "Italic applied." : "Italic removed.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        bool italic = !SelectionHas(f => f.Italic == true);
        ChangeCharacters(f => f with { Italic = italic }, wholeWord: true,
            italic ? "Italic applied." : "Italic removed.", viewModel);
    }

    private void ToggleUnderline(object editor, MainWindowViewModel viewModel)
    {
        // Document formatting only.
        if (editor is TextBox)
        {
            viewModel.SetRibbonStatus("Underline is available in the document body and on slides.", false);
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        bool on = !SelectionHas(f => f.Underline == true);
        ChangeCharacters(f => f with { Underline = on }, wholeWord: true,
            on ? "Underline applied." : "Underline removed.", viewModel);
    }

    private void ToggleStrikethrough(object editor, MainWindowViewModel viewModel)
    {
        // Document formatting only.
        if (editor is TextBox)
        {
            viewModel.SetRibbonStatus("Strikethrough is available in the document body and on slides.", false);
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        bool on = !SelectionHas(f => f.Strikethrough == true);
        ChangeCharacters(f => f with { Strikethrough = on }, wholeWord: true,
            on ? "Strikethrough applied." : "Strikethrough removed.", viewModel);
    }

    private void ToggleBaseline(object editor, BaselinePosition position, MainWindowViewModel viewModel)
    {
        // Document formatting only.
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // The check looks for the requested position only. Toggling Superscript on subscript text
        // therefore switches it to superscript instead of clearing it.
        bool on = !SelectionHas(f => f.Baseline == position);
        string name = position == BaselinePosition.Superscript ? "Superscript" : "Subscript";
        ChangeCharacters(f => f with { Baseline = on ? position : BaselinePosition.Normal },
            wholeWord: true, on ? $"{name} applied." : $"{name} removed.", viewModel);
    }

    private void ApplyFontFamily(object editor, string family, MainWindowViewModel viewModel)
    {
        // The spreadsheet takes the change when it is visible and no cell is being edited. The
        // presentation comes next, then any TextBox, and finally the document body.
        if (viewModel.IsSpreadsheetVisible && !_sheetEditing)
        {
            ApplySheetFontFamily(family);
            return;
        }
        if (viewModel.IsPresentationVisible)
        {
            ApplySlideFontFamily(family);
            return;
        }
        if (editor is TextBox textBox)
        {
            textBox.FontFamily = new FontFamily(family);
            viewModel.SetRibbonStatus(family + " font applied.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeCharacters(f => f with { FontFamily = family }, wholeWord: false,
            family + " font applied.", viewModel);
    }

    private void ApplyFontSize(object editor, double points, MainWindowViewModel viewModel)
    {
        if (viewModel.IsSpreadsheetVisible && !_sheetEditing)
        {
            ApplySheetFontSize(points);
            return;
        }
        if (viewModel.IsPresentationVisible)
        {
            ApplySlideFontSize(points);
            return;
        }
        if (editor is TextBox textBox)
        {
            // TextBox sizes are stored in pixels, while the rich model receives the value in
            // points.
            double size = DocumentUnits.PointsToPixels(points);
            if (ReferenceEquals(textBox, DocumentHeaderTextBox))
                viewModel.HeaderFontSize = size;
            else if (ReferenceEquals(textBox, DocumentFooterTextBox))
                viewModel.FooterFontSize = size;
            else
                textBox.FontSize = size;
            // The "0.#" format shows at most one decimal place, so 10.5 reads "10.5 pt" and 12
            // reads "12 pt".
            viewModel.SetRibbonStatus($"{points:0.#} pt applied.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeCharacters(f => f with { FontSize = points }, wholeWord: false,
            $"{points:0.#} pt applied.", viewModel);
    }

    private void ApplyTextColor(object editor, string color, MainWindowViewModel viewModel)
    {
        // A null colour means automatic. Only a real colour updates the remembered colour and the
        // ribbon colour bars.
        if (color is not null)
        {
            _lastFontColor = color;
            UpdateRibbonColorBars(viewModel);
        }
        if (editor is TextBox textBox)
        {
            // For a TextBox, automatic colour is a fixed #333333 brush.
            textBox.Foreground = color is null
                ? new SolidColorBrush(Color.Parse("#333333"))
                : RichTextResources.Brush(color);
            viewModel.SetRibbonStatus("Text colour applied.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeCharacters(f => f with { Color = color }, wholeWord: true,
            color is null ? "Automatic text colour restored." : "Text colour applied.", viewModel);
    }

    private void ApplyHighlight(object editor, string color, MainWindowViewModel viewModel)
    {
        if (color is not null)
        {
            _lastHighlightColor = color;
            UpdateRibbonColorBars(viewModel);
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeCharacters(f => f with { Highlight = color }, wholeWord: true,
            color is null ? "Highlight removed." : "Highlight applied.", viewModel);
    }

    private void ClearFormatting(object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        var (start, length) = DocumentSelection();
        // RunUpdate groups the character and paragraph resets into one document update.
        using (DocumentBodyEditor.Document.RunUpdate())
        {
            if (length > 0)
                _richText.ApplyCharacterFormat(start, length, _ => CharacterFormat.Empty);
            else
                _richText.SetPendingFormat(DocumentBodyEditor.CaretOffset, CharacterFormat.Empty);
            var (first, last) = SelectedParagraphs();
            _richText.ApplyParagraphFormat(first, last, _ => ParagraphFormat.Default);
        }
        viewModel.SetRibbonStatus("Formatting cleared.");
    }

    private void ApplyAlignment(object editor, ParagraphAlignment alignment, MainWindowViewModel viewModel)
    {
        string status = alignment switch
        {
            ParagraphAlignment.Center => "Centered.",
            ParagraphAlignment.Right => "Aligned right.",
            ParagraphAlignment.Justify => "Justified.",
            _ => "Aligned left."
        };
        if (editor is TextBox textBox)
        {
            textBox.TextAlignment = alignment switch
            {
                ParagraphAlignment.Center => TextAlignment.Center,
                ParagraphAlignment.Right => TextAlignment.Right,
                ParagraphAlignment.Justify => TextAlignment.Justify,
                _ => TextAlignment.Left
            };
            viewModel.SetRibbonStatus(status);
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeParagraphs(f => f with { Alignment = alignment }, status, viewModel);
    }

    private void ToggleList(object editor, ListKind kind, MainWindowViewModel viewModel)
    {
        if (editor is TextBox textBox)
        {
            // Line endings are normalised before splitting, and only non-empty lines get a prefix.
            // Numbers follow the line index including blank lines, so "a\n\nb" becomes "1. a", ""
            // and "3. b".
            var lines = (textBox.Text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            textBox.Text = string.Join('\n', lines.Select((line, index) =>
                line.Length == 0 ? line : (kind == ListKind.Bulleted ? "• " : $"{index + 1}. ") + line));
            viewModel.SetRibbonStatus("List applied.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        var (first, last) = SelectedParagraphs();
        var document = DocumentBodyEditor.Document;
        // The list is removed only if every selected paragraph already has the requested kind.
        // Asking for numbering on a bulleted paragraph switches it to numbering.
        bool allMatch = Enumerable.Range(first, last - first + 1)
            .All(number => _richText.GetParagraphFormat(document.GetLineByNumber(number)).List == kind);
        var target = allMatch ? ListKind.None : kind;
        ChangeParagraphs(f => f with { List = target },
            target == ListKind.None ? "List removed." : kind == ListKind.Bulleted ? "Bullets applied." : "Numbering applied.", viewModel);
    }

    private void ChangeIndent(object editor, int direction, MainWindowViewModel viewModel)
    {
        if (editor is TextBox textBox)
        {
            var lines = (textBox.Text ?? string.Empty).Split('\n');
            // For a TextBox, indenting adds four spaces. Outdenting removes four leading spaces
            // or, failing that, strips leading tabs.
            textBox.Text = string.Join('\n', lines.Select(line => direction > 0
                ? "    " + line
                : line.StartsWith("    ", StringComparison.Ordinal)
                    ? line[4..] : line.TrimStart('\t')));
            viewModel.SetRibbonStatus(direction > 0 ? "Indent increased." : "Indent decreased.");
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // List levels are clamped to 0..8, and prose indent moves in 36 pt steps. For example, an
        // IndentLeft of 350 plus one step clamps to 360.
        ChangeParagraphs(f =>
        {
            // On a list paragraph the indent moves between list levels.
            if (f.List != ListKind.None)
                return f with { ListLevel = Math.Clamp(f.ListLevel + direction, 0, 8) };
            // On ordinary prose the paragraph indent moves instead, clamped to 0..360pt.
            return f with
            {
                IndentLeft = Math.Clamp(f.IndentLeft + 36 * direction, 0.0, 360.0)
            };
        }, direction > 0 ? "Indent increased." : "Indent decreased.", viewModel);
    }

    private void ApplyParagraphStyle(object editor, string style, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // Applying a style also clears the paragraph's explicit SpaceBefore and SpaceAfter values.
        ChangeParagraphs(f => f with { Style = style, SpaceBefore = null, SpaceAfter = null },
            ParagraphStyles.DisplayName(style) + " style applied.", viewModel);
    }

    private void ApplyNoSpacing(object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // No Spacing is the Normal style with explicit zero spacing before and after and single
        // line spacing.
        ChangeParagraphs(f => f with { Style = "Normal", SpaceBefore = 0, SpaceAfter = 0, LineSpacing = 1.0 },
            "No Spacing style applied.", viewModel);
    }

    /// <summary>
    /// The view model's document line spacing is used when the editor is not the document body or
    /// when the caret's paragraph has no spacing of its own.
    /// </summary>
    private double CurrentLineSpacing(object editor, MainWindowViewModel viewModel) =>
        IsDocumentEditor(editor)
            ? _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset).LineSpacing ?? viewModel.DocumentLineSpacing
            : viewModel.DocumentLineSpacing;
}
