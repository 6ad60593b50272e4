/*
 * Ribbon editing commands for the main window: redo, paste options, Format Painter, font grow and
 * shrink, change case, underline styles, text effects and the list galleries. Each command
 * receives the editor control as a plain object and branches on it. A TextBox is handled directly,
 * while the rich document goes through _richText and DocumentBodyEditor. Multi-step document edits
 * run inside Document.RunUpdate, so AvaloniaEdit records them as a single undo group. Commands
 * that need a range fall back to the word around the caret when nothing is selected. The Format
 * Painter keeps its state in _formatPainter and _formatPainterStartedAt: StartFormatPainter sets
 * it, ApplyFormatPainter consumes it, and StopFormatPainter clears it.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core;
using TriEdit.Core.Documents;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Redoes only when the control reports CanRedo. Any other control, or one with nothing to
    /// redo, gets a plain status and returns before the success status is set. Only the
    /// AvaloniaEdit path takes focus back.
    /// </summary>
    private void RedoInEditor(object editor, MainWindowViewModel viewModel)
    {
        switch (editor)
        {
            case TextBox { CanRedo: true } box:
                box.Redo();
                break;
            case TextEditor { CanRedo: true } editorControl:
                editorControl.Redo();
                editorControl.Focus();
                break;
            default:
                viewModel.SetRibbonStatus("Nothing to redo.");
                return;
        }

        viewModel.SetRibbonStatus("Redone.", true);
    }

    /// <summary>
    /// Builds the two-option paste flyout. Each button hides the flyout first, then starts its
    /// paste without awaiting it, so the click handler returns at once.
    /// </summary>
    private void ShowPasteMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(250);
        panel.Children.Add(CreateMenuTitle("Paste Options"));
        panel.Children.Add(CreateMenuButton("Keep Source Formatting", "Keep Source Formatting", () =>
        {
            flyout.Hide();
            _ = PasteIntoEditorAsync(editor, viewModel);
        }));
        panel.Children.Add(CreateMenuButton("Keep Text Only", "Keep Text Only", () =>
        {
            flyout.Hide();
            _ = PasteTextOnlyAsync(editor, viewModel);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Acts only when the clipboard reports non-empty text. Empty or missing text ends silently
    /// with no status. Exceptions from the clipboard or the paste are shown as a ribbon error
    /// rather than thrown.
    /// </summary>
    private async Task PasteTextOnlyAsync(object editor, MainWindowViewModel viewModel)
    {
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            viewModel.SetRibbonError("Clipboard is not available.");
            return;
        }

        try
        {
            if (await clipboard.TryGetTextAsync() is { } text && text.Length > 0)
            {
                switch (editor)
                {
                    case TextBox box: box.Paste(); break;
                    case TextEditor editorControl: editorControl.Paste(); break;
                }
                viewModel.SetRibbonStatus("Pasted as text only.", true);
            }
        }
        catch (Exception ex)
        {
            viewModel.SetRibbonError(ex.Message);
        }
    }

    /// <summary>
    /// The button toggles the painter: a first click arms it, and a later click either makes it
    /// sticky or stops it.
    /// </summary>
    private void StartFormatPainter(object editor, MainWindowViewModel viewModel)
    {
        if (_formatPainter is not null)
        {
            // A second click right after the first one keeps the painter sticky (the "double
            // click" path, which delivers two separate Click events instead of a DoubleClick).
            if (!_formatPainter.Sticky
                && DateTime.UtcNow - _formatPainterStartedAt < TimeSpan.FromMilliseconds(600))
            {
                _formatPainter = _formatPainter with { Sticky = true };
                viewModel.SetRibbonStatus("Format Painter stays on: select text to format it. Press Esc to stop.");
                return;
            }
            StopFormatPainter(viewModel, "Format Painter stopped.");
            return;
        }

        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        var (start, length) = DocumentSelection();
        // The sample is taken at the selection start when text is selected, otherwise at the
        // caret. At the caret the typing format is used, because that is what new text would get.
        var sampleOffset = length > 0 ? start : DocumentBodyEditor.CaretOffset;
        var character = length > 0 ? _richText.FormatAt(sampleOffset) : _richText.TypingFormat(sampleOffset);
        var paragraph = _richText.GetParagraphFormatAt(sampleOffset);
        // The `with { }` expression stores a fresh copy of the character format record, so the
        // painter holds its own instance. Painting starts non-sticky.
        _formatPainter = new FormatPainter(character with { }, paragraph, false);
        _formatPainterStartedAt = DateTime.UtcNow;
        // The hand cursor marks painting mode; StopFormatPainter puts the I-beam back.
        DocumentBodyEditor.TextArea.Cursor = new Cursor(StandardCursorType.Hand);
        viewModel.SetRibbonChecked("Format Painter", true);
        viewModel.SetRibbonStatus("Format Painter: select the text to format. Double-click the button to keep it on.");
        DocumentBodyEditor.Focus();
    }

    /// <summary>
    /// Applies the stored formats to the current selection. It does nothing when no painter is
    /// armed or the DataContext is not the view model.
    /// </summary>
    private void ApplyFormatPainter()
    {
        if (_formatPainter is not { } painter || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var (start, length) = DocumentSelection();
        // No selection: apply to the word under the caret, like Word does.
        if (length == 0 && WordAroundCaret() is var (wordStart, wordLength))
        {
            start = wordStart;
            length = wordLength;
        }
        if (length == 0)
        {
            return;
        }

        // One undo step for the whole transfer, like Word.
        using (DocumentBodyEditor.Document.RunUpdate())
        {
            // The lambda ignores the existing format, so the painted run takes the painter's
            // character format wholesale.
            _richText.ApplyCharacterFormat(start, length, _ => painter.Characters);

            var document = DocumentBodyEditor.Document;
            var first = document.GetLineByOffset(start);
            // The last line is found at the selection end. Paragraph formatting is copied only
            // when the selection starts exactly at a line start and reaches the end of its last
            // line. A partial selection inside a paragraph gets character formatting only.
            var last = document.GetLineByOffset(start + length);
            if (start == first.Offset && start + length >= last.EndOffset)
            {
                _richText.ApplyParagraphFormat(first.LineNumber, last.LineNumber, current =>
                    painter.Paragraph with
                    {
                        // Keep the target's own list binding if the painter had none.
                        List = current.List == ListKind.None ? painter.Paragraph.List : current.List
                    });
            }
        }

        // A sticky painter stays armed for the next selection; a one-shot painter switches itself
        // off after a single application.
        if (painter.Sticky)
        {
            viewModel.SetRibbonStatus("Formatting applied. Select more text, or press Esc to stop.", true);
        }
        else
        {
            StopFormatPainter(viewModel, "Formatting applied.");
        }
    }

    private void StopFormatPainter(MainWindowViewModel viewModel, string status)
    {
        _formatPainter = null;
        DocumentBodyEditor.TextArea.Cursor = new Cursor(StandardCursorType.Ibeam);
        viewModel.SetRibbonChecked("Format Painter", false);
        viewModel.SetRibbonStatus(status, true);
    }

    /// <summary>
    /// Returns the next size in FontSizeSteps above or below the given size. The 0.01 tolerance
    /// stops a size equal to a step, give or take floating-point error, from returning that same
    /// step.
    /// </summary>
    private static double NextFontSize(double size, int direction)
    {
        if (direction > 0)
        {
            foreach (var step in FontSizeSteps)
            {
                if (step > size + 0.01)
                {
                    return step;
                }
            }
            // Past the fixed steps, grow evenly up to 1638 pt.
            return Math.Min(1638, (Math.Floor(size / DocumentBodyBottomPadding) * DocumentBodyBottomPadding) + DocumentBodyBottomPadding);
        }

        // Shrinking scans the steps from the end and returns the first one that is smaller than
        // the current size.
        for (var index = FontSizeSteps.Length - 1; index >= 0; index--)
        {
            if (FontSizeSteps[index] < size - 0.01)
            {
                return FontSizeSteps[index];
            }
        }
        // Below every step the size drops by whole points, never below 1. For example, 5.7 becomes
        // 4, and 1.5 becomes max(1, 0), which is 1.
        return Math.Max(1, Math.Floor(size) - 1);
    }

    /// <summary>
    /// A TextBox changes its single font size. The document steps each selected run from its own
    /// size, or the typing size when there is no range.
    /// </summary>
    private void StepFontSize(object editor, int direction, MainWindowViewModel viewModel)
    {
        if (editor is TextBox box)
        {
            // The TextBox stores pixels, so the size is converted to points before stepping.
            var size = DocumentUnits.PixelsToPoints(box.FontSize);
            ApplyFontSize(editor, NextFontSize(size, direction), viewModel);
            return;
        }

        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        // Word's Grow/Shrink Font steps the font size of the SELECTION, each run from its own
        // size. Without a selection it changes the size used for new text.
        var (start, length) = DocumentSelection();
        if (length == 0 && WordAroundCaret() is var (wordStart, wordLength))
        {
            start = wordStart;
            length = wordLength;
        }

        if (length == 0)
        {
            var caret = DocumentBodyEditor.CaretOffset;
            // With no selection and no word, the size is read from the effective format merged
            // with the typing format, falling back to 11 pt. The status shows the new size with
            // one optional decimal, for example "10.5 pt." or "12 pt.".
            var current = EffectiveFormatAt(caret).Merge(_richText.TypingFormat(caret)).FontSize ?? 11;
            ChangeCharacters(
                format => format with { FontSize = NextFontSize(current, direction) },
                false, $"{NextFontSize(current, direction):0.#} pt.", viewModel);
            return;
        }

        using (DocumentBodyEditor.Document.RunUpdate())
        {
            // The span list is copied with ToList before any edit, so the loop is not reading
            // spans that the edits are changing. A run without its own size starts from its
            // paragraph style's base size, then from 11.
            foreach (var span in _richText.SpansIn(start, start + length).ToList())
            {
                var baseSize = _richText.BaseFormat(_richText.GetParagraphFormatAt(span.Start).Style).FontSize ?? 11;
                var size = NextFontSize(span.Format.FontSize ?? baseSize, direction);
                _richText.ApplyCharacterFormat(span.Start, span.Length, format => format with { FontSize = size });
            }
        }
        DocumentBodyEditor.Focus();
        viewModel.SetRibbonStatus(direction > 0 ? "Font made larger." : "Font made smaller.", true);
    }

    /// <summary>
    /// Builds the Change Case menu. The deconstructed foreach variables are fresh on each pass, so
    /// every button keeps its own mode.
    /// </summary>
    private void ShowChangeCaseMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(230);
        panel.Children.Add(CreateMenuTitle("Change Case"));
        (CaseChange Mode, string Title, string Note)[] modes =
        [
            (CaseChange.Sentence, "Change Case", "Sentence case."),
            (CaseChange.Lower, "Lowercase", "lowercase"),
            (CaseChange.Upper, "Uppercase", "UPPERCASE"),
            (CaseChange.Title, "Title Case", "Capitalize Each Word"),
            (CaseChange.Toggle, "Change Case", "tOGGLE cASE")
        ];
        foreach (var (mode, title, note) in modes)
        {
            panel.Children.Add(CreateMenuButton(title, note, () =>
            {
                flyout.Hide();
                ChangeCase(editor, mode, viewModel);
            }));
        }
        ShowMenuFlyout(anchor, panel, flyout);
    }

    // The Change Case gallery row keeps Word's single toggle behavior: apply the next
    // case in the lower -> UPPER -> Title cycle. The menu gives direct access to every mode.
    private void CycleCase(object editor, MainWindowViewModel viewModel)
    {
        // This always reads DocumentSelection, whichever editor was passed in.
        var (start, length) = DocumentSelection();
        if (length == 0 && WordAroundCaret() is var (wordStart, wordLength))
        {
            start = wordStart;
            length = wordLength;
        }

        if (length == 0)
        {
            return;
        }

        var text = DocumentBodyEditor.Document.GetText(start, length);
        // Text whose case cannot change, such as "123", counts as all upper, so it becomes Title
        // case. For example, "hello" goes to "HELLO", then "Hello", and that mixed case goes back
        // to "hello".
        var mode = text == text.ToUpper(System.Globalization.CultureInfo.CurrentCulture)
            ? CaseChange.Title
            : text == text.ToLower(System.Globalization.CultureInfo.CurrentCulture)
                ? CaseChange.Upper
                : CaseChange.Lower;
        ChangeCase(editor, mode, viewModel);
    }

    /// <summary>
    /// Works on the TextBox selection, or on the document selection or the word at the caret. The
    /// character before the range is passed on so Title case knows whether the first letter starts
    /// a word.
    /// </summary>
    private void ChangeCase(object editor, CaseChange mode, MainWindowViewModel viewModel)
    {
        if (editor is TextBox box)
        {
            var current = box.SelectedText ?? "";
            if (current.Length == 0)
            {
                viewModel.SetRibbonStatus("Select the text to change first.");
                return;
            }
            var boxStart = Math.Min(box.SelectionStart, box.SelectionEnd);
            // At the very start of the text, '\n' stands in as the preceding character, so the
            // first letter counts as a word start.
            var before = boxStart > 0 ? box.Text![boxStart - 1] : '\n';
            box.SelectedText = TransformCase(current, mode, before);
            // Case mapping here works one char at a time and keeps the length, so the original
            // selection length still covers the replaced text.
            box.SelectionStart = boxStart;
            box.SelectionEnd = boxStart + current.Length;
            viewModel.SetRibbonStatus("Case changed.", true);
            return;
        }

        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        var (start, length) = DocumentSelection();
        if (length == 0 && WordAroundCaret() is var (wordStart, wordLength))
        {
            start = wordStart;
            length = wordLength;
        }

        if (length == 0)
        {
            viewModel.SetRibbonStatus("Select the text to change first.");
            return;
        }

        var document = DocumentBodyEditor.Document;
        var text = document.GetText(start, length);
        // The whole range is transformed once, so the word and sentence state carries across run
        // boundaries. Each run then takes its own slice, at its offset relative to start.
        var transformed = TransformCase(text, mode, start > 0 ? document.GetCharAt(start - 1) : '\n');
        using (document.RunUpdate())
        {
            // Object chips aren't editable text; only the typed runs change case.
            foreach (var span in _richText.SpansIn(start, start + length).Where(span => span.Object is null).ToList())
            {
                var offset = span.Start - start;
                var replacement = transformed.Substring(offset, span.Length);
                // Only runs whose text actually changed are replaced, which leaves untouched runs
                // out of the undo step.
                if (!string.Equals(replacement, text.Substring(offset, span.Length), StringComparison.Ordinal))
                {
                    document.Replace(span.Start, span.Length, replacement);
                }
            }
        }
        DocumentBodyEditor.Select(start, length);
        DocumentBodyEditor.Focus();
        viewModel.SetRibbonStatus("Case changed.", true);
    }

    /// <summary>
    /// Takes the mode as an int and casts it to CaseChange for callers that do not use the enum.
    /// </summary>
    internal static string TransformCase(string text, int mode, char before) =>
        TransformCase(text, (CaseChange)mode, before);

    /// <summary>
    /// Maps one character at a time, so the output has the same length as the input.
    /// </summary>
    private static string TransformCase(string text, CaseChange mode, char before)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var result = new StringBuilder(text.Length);
        // Word capitalizes every word for Title Case, including one resuming right after
        // a selection that starts mid-word.
        var startsWord = !char.IsLetterOrDigit(before) && before != '\'' && before != '’';
        // Sentence mode always treats the start of the text as a sentence start, whatever the
        // preceding character is.
        var startsSentence = true;
        var prefixBlank = false;
        foreach (var ch in text)
        {
            var transformed = ch;
            switch (mode)
            {
                case CaseChange.Lower: transformed = char.ToLower(ch, culture); break;
                case CaseChange.Upper: transformed = char.ToUpper(ch, culture); break;
                case CaseChange.Toggle: transformed = char.IsUpper(ch) ? char.ToLower(ch, culture) : char.ToUpper(ch, culture); break;
                case CaseChange.Title:
                    transformed = startsWord ? char.ToUpper(ch, culture) : char.ToLower(ch, culture);
                    break;
                case CaseChange.Sentence:
                    // Characters that are not letters pass through unchanged and do not use up the
                    // sentence start, so "(hello" becomes "(Hello".
                    if (char.IsLetter(ch))
                    {
                        transformed = startsSentence ? char.ToUpper(ch, culture) : char.ToLower(ch, culture);
                        startsSentence = false;
                    }
                    break;
            }
            result.Append(transformed);

            startsWord = !char.IsLetterOrDigit(ch) && ch != '\'' && ch != '’';
            // A new sentence needs a terminator followed by whitespace, or a line break. "hi.
            // there" becomes "Hi. There", but in "e.g.x" the 'x' resets the pending flag and stays
            // lower case.
            if (ch is '.' or '!' or '?')
            {
                prefixBlank = true;
            }
            else if (ch is '\n' or '\r')
            {
                startsSentence = true;
            }
            else if (char.IsWhiteSpace(ch) && prefixBlank)
            {
                startsSentence = true;
                prefixBlank = false;
            }
            else if (!char.IsWhiteSpace(ch))
            {
                prefixBlank = false;
            }
        }
        return result.ToString();
    }

    private void ToggleUnderlineStyle(object editor, UnderlineStyle style, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        // Word keys the on/off decision on the split itself: any part lacking this exact style
        // turns it on for everything, and only a fully-uniform selection toggles it off.
        var on = !SelectionHas(format => format.Underline == true && format.UnderlineStyle == style);
        // Turning the underline off sets both Underline and UnderlineStyle to null, not false.
        ChangeCharacters(
            format => on
                ? format with { Underline = true, UnderlineStyle = style }
                : format with { Underline = null, UnderlineStyle = null },
            true, on ? "Underline applied." : "Underline removed.", viewModel);
    }

    private void ShowUnderlineMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        // Outside the document view, the plain Underline ribbon command runs instead, without
        // being awaited.
        if (!viewModel.IsDocumentVisible)
        {
            RunRibbonCommandAsync("Underline", anchor, editor, viewModel);
            return;
        }

        var flyout = new Flyout();
        var panel = CreateMenuPanel(220);
        panel.Children.Add(CreateMenuTitle("Underline"));
        (UnderlineStyle Style, string Title, string Sample)[] styles =
        [
            (UnderlineStyle.Single, "Underline", "Single"),
            (UnderlineStyle.Double, "Double Underline", "Double"),
            (UnderlineStyle.Thick, "Thick Line", "Thick"),
            (UnderlineStyle.Dotted, "Dotted Line", "Dotted"),
            (UnderlineStyle.Dashed, "Dashed Line", "Dashed")
        ];

        foreach (var (style, title, sample) in styles)
        {
            // The check mark follows the last style picked from this menu, not the selection.
            panel.Children.Add(CreateCheckMenuButton(title, sample, style == _lastUnderline, () =>
            {
                flyout.Hide();
                _lastUnderline = style;
                // Choosing a style that is already everywhere does nothing. Here an unset style
                // counts as Single, while ToggleUnderlineStyle itself checks for the exact style.
                if (!SelectionHas(format => format.Underline == true && (format.UnderlineStyle ?? UnderlineStyle.Single) == style))
                {
                    ToggleUnderlineStyle(editor, style, viewModel);
                }
            }));
        }

        panel.Children.Add(CreateMenuSeparator());
        // Clears both underline fields, whatever style they held.
        panel.Children.Add(CreateMenuButton("Border None", "No Underline", () =>
        {
            flyout.Hide();
            if (RequireDocumentEditor(editor, viewModel))
            {
                ChangeCharacters(format => format with { Underline = null, UnderlineStyle = null },
                    true, "Underline removed.", viewModel);
            }
        }));

        ShowMenuFlyout(anchor, panel, flyout);
    }

    private void ShowTextEffectsMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        var flyout = new Flyout();
        var panel = CreateMenuPanel(240);
        panel.Children.Add(CreateMenuTitle("Text Effects"));
        // Each check state is read when the menu opens, then read again at click time to decide on
        // or off. An effect is set to true when turned on and to null when turned off.
        void AddEffect(string label, Func<CharacterFormat, bool> isOn, Func<CharacterFormat, bool, CharacterFormat> set) =>
            panel.Children.Add(CreateCheckMenuButton(label, "Toggle", SelectionHas(isOn), () =>
            {
                var on = !SelectionHas(isOn); // same split rule as underline
                flyout.Hide();
                ChangeCharacters(format => set(format, on), true, on ? $"{label} applied." : $"{label} removed.", viewModel);
            }));
        AddEffect("Outline", format => format.Outline == true, (format, on) => format with { Outline = on ? true : null });
        AddEffect("Shadow", format => format.Shadow == true, (format, on) => format with { Shadow = on ? true : null });
        AddEffect("Small Caps", format => format.SmallCaps == true, (format, on) => format with { SmallCaps = on ? true : null });
        AddEffect("All Caps", format => format.AllCaps == true, (format, on) => format with { AllCaps = on ? true : null });
        AddEffect("Double Strikethrough", format => format.DoubleStrikethrough == true, (format, on) => format with { DoubleStrikethrough = on ? true : null });
        panel.Children.Add(CreateMenuSeparator());
        // Clears all five effects in one ChangeCharacters call.
        panel.Children.Add(CreateMenuButton("Clear Formatting", "Clear Text Effects", () =>
        {
            flyout.Hide();
            ChangeCharacters(format => format with
            {
                Outline = null,
                Shadow = null,
                SmallCaps = null,
                AllCaps = null,
                DoubleStrikethrough = null
            }, true, "Formatting cleared.", viewModel);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Shows the list gallery for the given kind, with a None entry and the level options. Outside
    /// the document view it falls back to the plain list command.
    /// </summary>
    private void ShowListMenu(Control anchor, object editor, ListKind kind, MainWindowViewModel viewModel)
    {
        // The Word editor exposes the full list gallery and an explicit None entry;
        // other formats keep the simple one-click list toggle.
        if (!viewModel.IsDocumentVisible)
        {
            RunRibbonCommandAsync(kind == ListKind.Bulleted ? "Bullets" : "Numbering", anchor, editor, viewModel);
            return;
        }

        var flyout = new Flyout();
        var panel = CreateMenuPanel(250);
        panel.Children.Add(CreateMenuTitle(kind == ListKind.Bulleted ? "Bullet Library" : "Numbering Library"));
        var sample = kind == ListKind.Bulleted ? "•   ◦   ▪   (by level)" : "1.   a.   i.   (by level)";
        panel.Children.Add(CreateMenuButton(kind == ListKind.Bulleted ? "Bullets" : "Numbering", sample, () =>
        {
            flyout.Hide();
            ApplyList(editor, kind, viewModel);
        }));
        panel.Children.Add(CreateMenuButton("Border None", "None", () =>
        {
            flyout.Hide();
            ApplyList(editor, ListKind.None, viewModel);
        }));
        // The level options are added after the kind and None buttons, and AddListLevels receives
        // the same flyout.
        AddListLevels(panel, flyout, editor, viewModel);
        ShowMenuFlyout(anchor, panel, flyout);
    }
}
