/*
 * Builds the Styles gallery rows and the Customize Selection, Find and Select flyouts for the
 * document editor, and keeps the ribbon's checked, enabled and colour-bar state in step with the
 * caret or selection. Style rows read each style's base format from _richText and tint the style
 * name so it stays readable on the current menu theme. Updating a style to match the selection
 * writes a new style override map and strips run formatting that now equals the style from every
 * paragraph using it, then calls UpdateRibbonState. UpdateRibbonState reads the document body
 * editor only when it is the active text editor; otherwise it clears the document toggles and
 * hands off to the sheet ribbon refresh.
 */
using System;
using System.Collections.Generic;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using System.Globalization;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PortAudioSharp;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// The Word-like window shell that owns the ribbon chrome.
/// </summary>
public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Builds one clickable gallery row: an "Aa" specimen, the style name drawn in the style's own
    /// font, and, for the current style, a preview paragraph and a font summary; clicking runs the
    /// given action.
    /// </summary>
    private global::Avalonia.Controls.Button CreateStyleRow(string style, bool isCurrent, System.Action action)
    {
        // The No Spacing style is previewed with Normal's character format.
        var format = _richText.BaseFormat(style == MainWindow.NoSpacingStyle ? "Normal" : style);
        // Keeps the preview size between 11 and 19 before adding 2. A 28 pt Title shows at 21, and
        // a style with no size falls back to 11 and shows at 13.
        double pointSize = Math.Clamp(format.FontSize ?? 11, 11, 19);
        var name = new global::Avalonia.Controls.TextBlock
        {
            Text = StyleDisplayName(style),
            FontFamily = new global::Avalonia.Media.FontFamily(format.FontFamily ?? "Calibri"),
            FontSize = pointSize + 2,
            FontWeight = format.Bold == true ? global::Avalonia.Media.FontWeight.SemiBold : global::Avalonia.Media.FontWeight.Normal,
            FontStyle = format.Italic == true ? global::Avalonia.Media.FontStyle.Italic : global::Avalonia.Media.FontStyle.Normal,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        // Falls back to a light-menu assumption when the DataContext is not the main view model.
        bool darkMenu = this.DataContext is MainWindowViewModel viewModel && viewModel.IsDarkTheme;
        // A style colour that parses is adjusted for the menu background. Otherwise the name takes
        // the theme's menu text resource.
        if (format.Color is { } nameColor && global::Avalonia.Media.Color.TryParse(nameColor, out var parsed))
        {
            name.Foreground = new global::Avalonia.Media.SolidColorBrush(ReadableOnMenu(parsed, darkMenu), 1);
        }
        else
        {
            Themed<global::Avalonia.Controls.TextBlock>(name, global::Avalonia.Controls.TextBlock.ForegroundProperty, "TriEditMenuText");
        }

        var specimen = Themed<global::Avalonia.Controls.TextBlock>(new global::Avalonia.Controls.TextBlock
        {
            Text = "Aa",
            FontSize = 13,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
        }, global::Avalonia.Controls.TextBlock.ForegroundProperty, "TriEditMenuMutedText");

        var column = new global::Avalonia.Controls.StackPanel { Spacing = 3 };
        // A fixed 30-wide first column holds the specimen. The extra lines below use a left margin
        // of 30 so they line up under the name.
        var row = new global::Avalonia.Controls.Grid { ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("30,*") };
        global::Avalonia.Controls.Grid.SetColumn(name, 1);
        row.Children.Add(specimen);
        row.Children.Add(name);
        column.Children.Add(row);

        // Only the current style's row expands with the preview text and the font summary.
        if (isCurrent)
        {
            column.Children.Add(Themed<global::Avalonia.Controls.TextBlock>(new global::Avalonia.Controls.TextBlock
            {
                Text = MainWindow.StylePreviewText,
                FontSize = 10.5,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Margin = new global::Avalonia.Thickness(30, 0, 4, 0),
                MaxHeight = 44
            }, global::Avalonia.Controls.TextBlock.ForegroundProperty, "TriEditMenuMutedText"));
            column.Children.Add(Themed<global::Avalonia.Controls.TextBlock>(new global::Avalonia.Controls.TextBlock
            {
                // The "0.#" format drops a trailing zero, so 11 shows as "11" and 10.5 as "10.5".
                Text = (format.FontFamily ?? "Calibri") + ", " + (format.FontSize ?? 11).ToString("0.#", CultureInfo.CurrentCulture),
                FontSize = 10.5,
                Margin = new global::Avalonia.Thickness(30, 0, 0, 2)
            }, global::Avalonia.Controls.TextBlock.ForegroundProperty, "TriEditMenuMutedText"));
        }

        var rowButton = new global::Avalonia.Controls.Button
        {
            Content = column,
            Background = global::Avalonia.Media.Brushes.Transparent,
            BorderThickness = new global::Avalonia.Thickness(1),
            BorderBrush = global::Avalonia.Media.Brushes.Transparent,
            CornerRadius = new global::Avalonia.CornerRadius(6),
            Padding = new global::Avalonia.Thickness(6, isCurrent ? 6 : 4),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
        };
        // The current row is marked with the theme's chip background and border; other rows stay
        // transparent.
        if (isCurrent)
        {
            Themed<global::Avalonia.Controls.Button>(rowButton, global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "TriEditMenuChipBackground");
            Themed<global::Avalonia.Controls.Button>(rowButton, global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "TriEditMenuChipBorder");
        }
        global::Avalonia.Controls.ToolTip.SetTip(rowButton, "Apply the " + StyleDisplayName(style) + " style");
        rowButton.Click += (_, _) => action();
        return rowButton;
    }

    /// <summary>
    /// Keeps a style colour legible on the menu: lifts dark colours on a dark menu and
    /// darkens light colours on a light menu.
    /// </summary>
    private static global::Avalonia.Media.Color ReadableOnMenu(global::Avalonia.Media.Color color, bool darkMenu)
    {
        // Converts an sRGB byte to linear light with the sRGB transfer curve, as used in
        // relative-luminance calculations.
        static double Channel(byte value)
        {
            double c = value / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // Relative luminance from 0 to 1, weighted toward green as the eye is.
        double luminance = 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        // Dark colours on a dark menu are blended toward white.
        if (darkMenu && luminance < 0.3)
        {
            // The blend fraction grows as the colour gets darker and is clamped to 0.35–0.8. Black
            // (luminance 0) gives 1, clamped to 0.8, so each channel becomes 255 × 0.8 = 204;
            // luminance 0.25 gives about 0.17, raised to 0.35.
            double lift = Math.Clamp((0.3 - luminance) / 0.3, 0.35d, 0.8d);
            return global::Avalonia.Media.Color.FromRgb(
                (byte)(color.R + (255 - color.R) * lift),
                (byte)(color.G + (255 - color.G) * lift),
                (byte)(color.B + (255 - color.B) * lift));
        }

        // Light colours on a light menu are halved per channel. Yellow #FFFF00 (luminance about
        // 0.93) becomes 127, 127, 0.
        if (!darkMenu && luminance > 0.55)
        {
            return global::Avalonia.Media.Color.FromRgb((byte)(color.R * 0.5), (byte)(color.G * 0.5), (byte)(color.B * 0.5));
        }

        // Mid-range colours, dark colours on a light menu and light colours on a dark menu are
        // returned unchanged.
        return color;
    }

    /// <summary>
    /// The Styles flyout commands act on the current paragraph's style: update it to match
    /// the selection's formatting, or open its settings dialog.
    /// </summary>
    private void ShowCustomizeSelectionMenu(global::Avalonia.Controls.Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        // The style is read at the selection start, or at the caret when nothing is selected,
        // matching the probe used by UpdateRibbonState.
        int probe = DocumentBodyEditor.SelectionLength > 0 ? DocumentBodyEditor.SelectionStart : DocumentBodyEditor.CaretOffset;
        // The style is captured when the menu opens, so both style commands act on it even if the
        // caret moves later.
        var style = _richText.GetParagraphFormatAt(probe).Style;
        string name = ParagraphStyles.DisplayName(style);
        var flyout = new global::Avalonia.Controls.Flyout();
        var panel = CreateMenuPanel(290);
        panel.Children.Add(CreateMenuTitle("Customize Selection"));
        panel.Children.Add(CreateMenuButton("Styles", "Update " + name + " to Match Selection", () =>
        {
            flyout.Hide();
            UpdateStyleToMatchSelection(style, viewModel);
        }));
        panel.Children.Add(CreateMenuButton("Settings", "Modify " + name + "…", () =>
        {
            flyout.Hide();
            _ = ManageDefaultStylesAsync(viewModel, style);
        }));
        panel.Children.Add(CreateMenuButton("Clear Formatting", "Clear Formatting of Selection", () =>
        {
            flyout.Hide();
            ClearFormatting(editor!, viewModel);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Updates a style to match the selection's character look — and re-normalizes every
    /// paragraph already using it, because changing a style's base format alone would leave
    /// those paragraphs' overrides baked in.
    /// </summary>
    private void UpdateStyleToMatchSelection(string style, MainWindowViewModel viewModel)
    {
        // With a selection, the look is read at its start. Without one, it is read at the caret.
        var (start, length) = DocumentSelection();
        int probe = length > 0 ? start : DocumentBodyEditor.CaretOffset;
        // With no selection, the typing format at the caret is merged on top, so formatting set
        // for the next typed text is included.
        var applied = EffectiveFormatAt(probe).Merge(length > 0 ? CharacterFormat.Empty : _richText.TypingFormat(probe));
        // Bold and Italic are stored as explicit true or false so the style states them. Underline
        // is stored only when on and left unset otherwise.
        var font = new CharacterFormat
        {
            FontFamily = applied.FontFamily,
            FontSize = applied.FontSize,
            Bold = applied.Bold ?? false,
            Italic = applied.Italic ?? false,
            Underline = applied.Underline == true ? true : null,
            Color = applied.Color
        };
        // Works on a new copy of the map; the editor's overrides change only at SetStyleOverrides
        // after the loop.
        var overrides = new Dictionary<string, StyleDefinition>(_richText.StyleOverrides);
        overrides.TryGetValue(style, out var existing);
        // Keeps the style's existing spacing before and after, or leaves them unset when the style
        // had no override.
        overrides[style] = new StyleDefinition(font, existing?.SpaceBefore, existing?.SpaceAfter);

        var document = DocumentBodyEditor.Document;
        // Groups the per-paragraph formatting edits into one document update.
        using (document.RunUpdate())
        {
            foreach (var line in document.Lines)
            {
                // Only non-empty paragraphs of the updated style are normalized.
                if (_richText.GetParagraphFormat(line).Style != style || line.Length == 0)
                {
                    continue;
                }

                // Any run attribute equal to the new style value is cleared to null so the run
                // inherits from the style; differing values stay as overrides. For example, a bold
                // run in a style that becomes bold loses its own Bold, while an italic run in a
                // non-italic style stays italic. Sizes count as equal within 0.01, and Underline
                // is left as it is.
                _richText.ApplyCharacterFormat(line.Offset, line.Length, format => format with
                {
                    FontFamily = format.FontFamily == font.FontFamily ? null : format.FontFamily,
                    FontSize = format.FontSize is { } fs && font.FontSize is { } fsFont && Math.Abs(fs - fsFont) < 0.01 ? null : format.FontSize,
                    Bold = format.Bold == font.Bold ? null : format.Bold,
                    Italic = format.Italic == font.Italic ? null : format.Italic,
                    Color = format.Color == font.Color ? null : format.Color
                });
            }
        }

        _richText.SetStyleOverrides(overrides);
        // Flags the style change on the view model and refreshes the ribbon so the gallery and
        // style name show the new format.
        viewModel.MarkStylesChanged();
        UpdateRibbonState();
        viewModel.SetRibbonStatus(ParagraphStyles.DisplayName(style) + " now matches the selection.", true);
    }

    private void ShowFindMenu(global::Avalonia.Controls.Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new global::Avalonia.Controls.Flyout();
        var panel = CreateMenuPanel(220);
        panel.Children.Add(CreateMenuButton("Find", "Find…   Ctrl+F", () => { flyout.Hide(); ShowFindReplace(false); }));
        panel.Children.Add(CreateMenuButton("Advanced Find", "Find and Replace…   Ctrl+H", () => { flyout.Hide(); ShowFindReplace(true); }));
        // Go To Page is offered only while the document view is visible.
        if (viewModel.IsDocumentVisible)
        {
            panel.Children.Add(CreateMenuButton("Go To", "Go To Page…   Ctrl+G", () => { flyout.Hide(); _ = GoToPageAsync(viewModel); }));
        }

        ShowMenuFlyout(anchor, panel, flyout);
    }

    private async System.Threading.Tasks.Task GoToPageAsync(MainWindowViewModel viewModel)
    {
        // Checked again because the view can change between opening the menu and choosing the
        // command.
        if (!viewModel.IsDocumentVisible)
        {
            return;
        }

        int pageCount = _documentPageLayout.Pages.Count;
        // The prompt is filled with the current page number. A null answer returns without a
        // status message.
        string? input = await PromptWindow.AskAsync(this, "Go To", "Page number (1 to " + pageCount + ")", viewModel.CurrentPageNumber.ToString(CultureInfo.CurrentCulture), false);
        if (input is null)
        {
            return;
        }

        // Input is trimmed and parsed in the current culture. With 4 pages, "7" or "abc" only
        // shows the range hint, while " 3 " goes to page 3.
        if (!int.TryParse(input.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int page) || page < 1 || page > pageCount)
        {
            viewModel.SetRibbonStatus("Type a page number from 1 to " + pageCount + ".", false);
            return;
        }

        // Page numbers are 1-based and the layout's page list is 0-based, so page 3 is Pages[2];
        // the caret moves to that page's start offset.
        NavigateToOffset(_documentPageLayout.Pages[page - 1].Start);
        viewModel.SetRibbonStatus("Page " + page + ".", true);
    }

    private void ShowSelectMenu(global::Avalonia.Controls.Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new global::Avalonia.Controls.Flyout();
        var panel = CreateMenuPanel(220);
        panel.Children.Add(CreateMenuButton("Select All", "Select All   Ctrl+A", () => { flyout.Hide(); SelectAllText(editor); }));
        // Paragraph and sentence selection are offered only for the document editor.
        if (IsDocumentEditor(editor))
        {
            // Select Paragraph widens the selection to whole paragraphs; Select Sentence
            // selects the sentence at the caret.
            panel.Children.Add(CreateMenuButton("Select Paragraph", "Select Paragraph", () =>
            {
                flyout.Hide();
                var (firstLine, lastLine) = SelectedParagraphs();
                var doc = DocumentBodyEditor.Document;
                // Selects from the start of the first selected paragraph to the end of the last,
                // without the last line's delimiter.
                int from = doc.GetLineByNumber(firstLine).Offset;
                DocumentBodyEditor.Select(from, doc.GetLineByNumber(lastLine).EndOffset - from);
                DocumentBodyEditor.Focus();
            }));
            panel.Children.Add(CreateMenuButton("Select Sentence", "Select Sentence", () => { flyout.Hide(); SelectSentence(); }));
        }

        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>Selects the whole sentence the caret is in.</summary>
    private void SelectSentence()
    {
        var document = DocumentBodyEditor.Document;
        int caret = DocumentBodyEditor.CaretOffset;
        var line = document.GetLineByOffset(caret);
        string text = document.GetText(line.Offset, line.Length);
        int start = caret - line.Offset;
        // Walks back to just after a '.', '!' or '?' that is followed by whitespace, so "3.5" is
        // not a sentence break. In "Hi. Go now." with the caret on the 'n', start stops at index
        // 3.
        while (start > 0 && (!(text[start - 1] is '.' or '!' or '?') || start < text.Length && !char.IsWhiteSpace(text[start])))
        {
            start--;
        }

        // Skips the whitespace after the break; in the example, start moves to 4, at "Go".
        while (start < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        // The search for the end begins at the caret, or at start if start is past it.
        int end = Math.Max(caret - line.Offset, start);
        while (end < text.Length && !(text[end] is '.' or '!' or '?'))
        {
            end++;
        }

        // Includes the terminator in the selection. In the example, end goes from 10 to 11,
        // selecting "Go now.". A sentence with no terminator runs to the end of the line.
        if (end < text.Length)
        {
            end++;
        }

        // Sentences are found within the caret's line only.
        DocumentBodyEditor.Select(line.Offset + start, Math.Max(0, end - start));
        DocumentBodyEditor.Focus();
    }

    private void UpdateRibbonColorBars(MainWindowViewModel viewModel)
    {
        foreach (var button in viewModel.RibbonButtons("Text Highlight"))
        {
            // The Highlight, Font Color and Shading bars show the last colour used for each
            // command.
            button.ColorBar = RichTextResources.Brush(_lastHighlightColor);
        }

        foreach (var button in viewModel.RibbonButtons("Font Color"))
        {
            button.ColorBar = RichTextResources.Brush(_lastFontColor);
        }

        foreach (var button in viewModel.RibbonButtons("Shading"))
        {
            button.ColorBar = RichTextResources.Brush(_lastShadingColor);
        }

        foreach (var button in viewModel.RibbonButtons("Fill Color"))
        {
            // The Fill Color bar is always yellow.
            button.ColorBar = RichTextResources.Brush("#FFFF00");
        }
    }

    private void UpdateUndoButtons(MainWindowViewModel viewModel)
    {
        // When the document view is not visible there is no undo target, and both buttons stay
        // enabled.
        var undoTarget = viewModel.IsDocumentVisible ? (_lastTextEditor ?? DocumentBodyEditor) : null;
        viewModel.SetRibbonEnabled("Undo", undoTarget is null || undoTarget.CanUndo);
        viewModel.SetRibbonEnabled("Redo", undoTarget is null || undoTarget.CanRedo);
    }

    private void UpdateRibbonState()
    {
        // Does nothing until the main view model is the DataContext.
        if (this.DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        UpdateRibbonColorBars(viewModel);
        viewModel.SetRibbonChecked("Show/Hide", _showFormattingMarks);
        viewModel.SetRibbonChecked("Format Painter", _formatPainter is not null || _sheetPainter is not null);
        viewModel.SetRibbonChecked("Ruler", viewModel.IsRulerVisible);
        // Print Layout is always shown checked.
        viewModel.SetRibbonChecked("Print Layout", true);
        UpdateDictationButton(viewModel);
        UpdateUndoButtons(viewModel);

        // When the document isn't visible or another text editor has focus, the document toggles
        // are cleared and the sheet ribbon is refreshed instead.
        if (!viewModel.IsDocumentVisible || _lastTextEditor != DocumentBodyEditor)
        {
            foreach (var name in DocumentToggles)
            {
                viewModel.SetRibbonChecked(name, false);
            }

            UpdateSheetRibbonState();
            return;
        }

        // Same probe as the Customize Selection menu: selection start, or the caret when nothing
        // is selected.
        int probe = DocumentBodyEditor.SelectionLength > 0 ? DocumentBodyEditor.SelectionStart : DocumentBodyEditor.CaretOffset;
        var paragraph = _richText.GetParagraphFormatAt(probe);
        // Character toggles come from SelectionHas; paragraph toggles come from the single
        // paragraph at the probe.
        viewModel.SetRibbonChecked("Bold", SelectionHas(format => format.Bold == true));
        viewModel.SetRibbonChecked("Italic", SelectionHas(format => format.Italic == true));
        viewModel.SetRibbonChecked("Underline", SelectionHas(format => format.Underline == true));
        viewModel.SetRibbonChecked("Strikethrough", SelectionHas(format => format.Strikethrough == true));
        viewModel.SetRibbonChecked("Subscript", SelectionHas(format => format.Baseline == BaselinePosition.Subscript));
        viewModel.SetRibbonChecked("Superscript", SelectionHas(format => format.Baseline == BaselinePosition.Superscript));
        viewModel.SetRibbonChecked("Bullets", paragraph.List == ListKind.Bulleted);
        viewModel.SetRibbonChecked("Numbering", paragraph.List == ListKind.Numbered);
        viewModel.SetRibbonChecked("Align Left", paragraph.Alignment == ParagraphAlignment.Left);
        viewModel.SetRibbonChecked("Center", paragraph.Alignment == ParagraphAlignment.Center);
        viewModel.SetRibbonChecked("Align Right", paragraph.Alignment == ParagraphAlignment.Right);
        viewModel.SetRibbonChecked("Justify", paragraph.Alignment == ParagraphAlignment.Justify);
        viewModel.SetRibbonChecked("Left-to-Right", !paragraph.RightToLeft);
        viewModel.SetRibbonChecked("Right-to-Left", paragraph.RightToLeft);

        string style = StyleAt(probe);
        // The applied look is the paragraph style's base format plus the run format (with a
        // selection) or the typing format (without).
        var applied = _richText.BaseFormat(paragraph.Style).Merge(
            DocumentBodyEditor.SelectionLength > 0 ? _richText.FormatAt(probe) : _richText.TypingFormat(probe));
        // A list paragraph in Normal style is reported as "List Paragraph".
        viewModel.CurrentStyleName = paragraph.List != ListKind.None && style == "Normal"
            ? "List Paragraph"
            : StyleDisplayName(style);
        // Falls back to Calibri 11 when the merged format sets no font or size, as the gallery
        // rows do.
        viewModel.CurrentStyleDetail = (applied.FontFamily ?? "Calibri") + ", " + (applied.FontSize ?? 11).ToString("0.#", CultureInfo.CurrentCulture);
    }
}
