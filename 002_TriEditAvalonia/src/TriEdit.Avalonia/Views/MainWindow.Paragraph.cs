/*
 * Builds the main window's paragraph commands: flyout menus for multilevel lists, paragraph
 * spacing, borders, shading and styles, plus toggles for text direction and formatting marks. Most
 * actions hide their flyout, check through RequireDocumentEditor that the target is the document
 * body, and then pass a ParagraphFormat transform and a status message to ChangeParagraphs.
 * Shading on part of one paragraph goes to ChangeCharacters instead. Menus read the format at the
 * caret through _richText when they open and mark the active choice in bold or as checked. The
 * fields _lastBorders and _lastShadingColor keep the last border look and shading colour between
 * calls, so later menus and new borders start from them.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private void ShowMultilevelListMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        // Returns before any menu is built when the target isn't the document editor, so none of
        // the items below can act on another editor.
        if (!RequireDocumentEditor(editor, viewModel)) return;

        // The flyout is created before the buttons so that each click lambda can capture it and
        // close it before it applies the change.
        var flyout = new Flyout();
        var panel  = CreateMenuPanel(270);

        panel.Children.Add(CreateMenuTitle("Multilevel List"));
        panel.Children.Add(CreateMenuButton("Numbering", "1.  a.  i.  Numbered outline",
            () => { flyout.Hide(); ApplyList(editor, ListKind.Numbered, viewModel); }));
        panel.Children.Add(CreateMenuButton("Bullets", "•  ◦  ▪  Bulleted outline",
            () => { flyout.Hide(); ApplyList(editor, ListKind.Bulleted, viewModel); }));

        panel.Children.Add(CreateMenuSeparator());

        panel.Children.Add(CreateMenuButton("Increase Indent", "Increase List Level (Tab)",
            () => { flyout.Hide(); ChangeIndent(editor, +1, viewModel); }));
        panel.Children.Add(CreateMenuButton("Decrease Indent", "Decrease List Level (Shift+Tab)",
            () => { flyout.Hide(); ChangeIndent(editor, -1, viewModel); }));

        // The level chips are added last, below the indent commands, and reflect the caret's
        // paragraph as it was when the menu opened.
        AddListLevels(panel, flyout, editor, viewModel);
        ShowMenuFlyout(anchor, panel, flyout);
    }
    private void AddListLevels(StackPanel panel, Flyout flyout, object editor, MainWindowViewModel viewModel)
    {
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuTitle("Change List Level"));

        // For any other editor the chips preview and bold against ParagraphFormat.Default instead
        // of the caret's paragraph.
        ParagraphFormat format = IsDocumentEditor(editor)
            ? _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset)
            : ParagraphFormat.Default;

        var grid = new WrapPanel();
        // Nine chips cover the internal levels 0 to 8, labelled 1 to 9.
        for (int level = 0; level < 9; level++)
        {
            // A C# for-loop shares one variable across iterations, so without this copy every
            // chip's lambda would see the final value, 9.
            int chosen = level;
            // A paragraph that is not in a list previews numbered markers, matching what clicking
            // a chip will apply.
            ListKind kind = format.List == ListKind.None ? ListKind.Numbered : format.List;
            var button = CreateChipButton(
                $"{level + 1}  {RichTextState.ListMarker(kind, level, 1)}",
                () =>
                {
                    flyout.Hide();
                    // Checked again because the lambda runs later, when the click happens, not
                    // when the menu is built.
                    if (!RequireDocumentEditor(editor, viewModel)) return;
                    // The existing bullet or number kind is kept and only the level changes. For
                    // example, a bulleted paragraph at level 0 given chip 3 becomes bulleted at
                    // level 2 with the status "List level 3."; a plain paragraph becomes numbered.
                    ChangeParagraphs(f =>
                        f with
                        {
                            List      = f.List == ListKind.None ? ListKind.Numbered : f.List,
                            ListLevel = chosen
                        },
                        $"List level {chosen + 1}.",
                        viewModel);
                });
            // Only a paragraph that is already in a list marks its level in bold. A plain
            // paragraph leaves every chip normal.
            if (format.List != ListKind.None && format.ListLevel == level)
                button.FontWeight = FontWeight.Bold;
            grid.Children.Add(button);
        }
        panel.Children.Add(grid);
    }
    private void ApplyList(object editor, ListKind kind, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // Removing the list resets the level to 0, while switching kind keeps it. A numbered
        // paragraph at level 2 that is given bullets stays at level 2.
        ChangeParagraphs(format => format with
           {
               List = kind,
               ListLevel = kind == ListKind.None ? 0 : format.ListLevel
           },
           kind == ListKind.None ? "List removed." : kind == ListKind.Bulleted ? "Bullets applied." : "Numbering applied.",
           viewModel);
    }
    private void SetParagraphDirection(object editor, bool rightToLeft, MainWindowViewModel viewModel)
    {
        // A TextBox has no per-paragraph format, so the direction is set on the whole control and
        // the method returns before the document-editor check.
        if (editor is TextBox workbookEditor)
        {
            workbookEditor.FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            viewModel.SetRibbonStatus(rightToLeft ? "Right-to-left text." : "Left-to-right text.", true);
            return;
        }
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ChangeParagraphs(format => format with { RightToLeft = rightToLeft },
            rightToLeft ? "Right-to-left text direction." : "Left-to-right text direction.", viewModel);
    }
    private void ToggleFormattingMarks(MainWindowViewModel viewModel)
    {
        // SetFormattingMarks stores the new value in _showFormattingMarks, so the two lines below
        // read the state after the toggle.
        SetFormattingMarks(!_showFormattingMarks);
        viewModel.SetRibbonChecked("Show/Hide", _showFormattingMarks);
        viewModel.SetRibbonStatus(_showFormattingMarks ? "Formatting marks shown." : "Formatting marks hidden.", true);
    }
    private void SetFormattingMarks(bool show)
    {
        _showFormattingMarks = show;
        // The glyphs are reassigned on every call and only the three Show flags depend on the
        // argument. All three line-ending kinds use the same pilcrow.
        var options = DocumentBodyEditor.Options;
        options.ShowSpacesGlyph = "·";
        options.ShowTabsGlyph = "→";
        options.EndOfLineCRLFGlyph = "¶";
        options.EndOfLineLFGlyph = "¶";
        options.EndOfLineCRGlyph = "¶";
        options.ShowSpaces = show;
        options.ShowTabs = show;
        options.ShowEndOfLine = show;
        // Pagination is recomputed after the display options change.
        UpdateDocumentPagination();
    }
    private void ShowParagraphSpacingMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // The caret's format is read once, when the menu opens. Bold marks compare through
        // _richText.SpaceBefore and SpaceAfter, not through the format's raw fields.
        ParagraphFormat format = _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset);
        var flyout = new Flyout();
        var panel = CreateMenuPanel(270);
        panel.Children.Add(CreateMenuTitle("Space Before Paragraph"));
        var before = new WrapPanel();
        foreach (double points in new[] { 0d, 6, 12, 18, 24 })
        {
            var button = CreateChipButton($"{points:0} pt",
                () => { flyout.Hide(); ChangeParagraphSpacing(editor, points, null, viewModel); });
            // A tolerance of 0.1 pt absorbs rounding, so a stored 5.95 pt still bolds the 6 pt
            // chip.
            if (Math.Abs(_richText.SpaceBefore(format) - points) < 0.1) button.FontWeight = FontWeight.Bold;
            before.Children.Add(button);
        }
        panel.Children.Add(before);
        panel.Children.Add(CreateMenuTitle("Space After Paragraph"));
        var after = new WrapPanel();
        foreach (double points in new[] { 0d, 6, 8, 12, 18 })
        {
            var button = CreateChipButton($"{points:0} pt",
                () => { flyout.Hide(); ChangeParagraphSpacing(editor, null, points, viewModel); });
            if (Math.Abs(_richText.SpaceAfter(format) - points) < 0.1) button.FontWeight = FontWeight.Bold;
            after.Children.Add(button);
        }
        panel.Children.Add(after);
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("Paragraph Spacing", "Reset to the Style's Spacing",
            () => { flyout.Hide(); ResetParagraphSpacing(editor, viewModel); }));
        panel.Children.Add(CreateMenuButton("Paragraph Dialog", "Paragraph Settings…",
            () => { flyout.Hide(); _ = ShowParagraphDialogAsync(editor, viewModel); }));
        ShowMenuFlyout(anchor, panel, flyout);
    }
    /// <summary>
    /// Toggles a whole border set: if every selected paragraph already has exactly these borders
    /// (record equality, colour and width included), they are removed, otherwise they are applied
    /// to all. A null set always ends as null.
    /// </summary>
    private void ToggleParagraphBorders(object editor, ParagraphBorders borders, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        var (firstParagraph, lastParagraph) = SelectedParagraphs();
        var document = DocumentBodyEditor.Document;
        bool all = Enumerable.Range(firstParagraph, lastParagraph - firstParagraph + 1)
            .All(number => _richText.GetParagraphFormat(document.GetLineByNumber(number)).Borders == borders);
        ChangeParagraphs(format => format with { Borders = all ? null : borders }, all ? "Borders removed." : "Borders applied.", viewModel);
    }
    private void ToggleBorderSide(object editor, string side, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        ParagraphFormat format = _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset);
        // A caret paragraph without borders starts from all sides off in the remembered colour and
        // width.
        ParagraphBorders current = format.Borders ?? new ParagraphBorders(false, false, false, false, _lastBorders.Color, _lastBorders.Width);
        // The new state is the opposite of the caret paragraph's side. Any unrecognised side
        // string is treated as Right.
        bool on = side switch { "Top" => !current.Top, "Bottom" => !current.Bottom, "Left" => !current.Left, _ => !current.Right };
        // The same on/off value goes to every selected paragraph, so a mixed selection becomes
        // uniform for that side. Each paragraph keeps its other sides and its own colour.
        ChangeParagraphs(paragraph =>
        {
            var borders = paragraph.Borders ?? new ParagraphBorders(false, false, false, false, current.Color, current.Width);
            borders = side switch { "Top" => borders with { Top = on }, "Bottom" => borders with { Bottom = on }, "Left" => borders with { Left = on }, _ => borders with { Right = on } };
            // When Any is false after the change, Borders is cleared to null rather than kept as
            // an all-off record.
            return paragraph with { Borders = borders.Any ? borders : null };
        }, on ? side + " border added." : side + " border removed.", viewModel);
        // The caret paragraph's resulting borders become the remembered look. If they were
        // cleared, the previous look is kept.
        var updated = _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset).Borders;
        if (updated is not null) _lastBorders = updated;
    }
    private void ShowParagraphBordersMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        if (!viewModel.IsDocumentVisible)
        {
            // When no document is visible, the Borders command goes through the general ribbon
            // command path with this anchor and editor.
            _ = RunRibbonCommandAsync("Borders", anchor, editor, viewModel);
            return;
        }
        // For a non-document editor current is null, so all four side entries show unchecked.
        ParagraphBorders? current = IsDocumentEditor(editor) ? _richText.GetParagraphFormatAt(DocumentBodyEditor.CaretOffset).Borders : null;
        var flyout = new Flyout();
        var panel = CreateMenuPanel(260);
        panel.Children.Add(CreateMenuTitle("Borders"));
        void AddSide(string title, string description, string side, bool active)
        {
            panel.Children.Add(CreateCheckMenuButton(title, description, active,
                () => { flyout.Hide(); ToggleBorderSide(editor, side, viewModel); }));
        }
        void AddBorder(string title, string description, ParagraphBorders? borders)
        {
            // "No Border" passes null on purpose, and ToggleParagraphBorders turns a null set into
            // removal.
            var button = CreateMenuButton(title, description, () => { flyout.Hide(); ToggleParagraphBorders(editor, borders!, viewModel); });
            panel.Children.Add(button);
        }
        AddSide("Borders", "Bottom Border", "Bottom", current?.Bottom ?? false);
        AddSide("Border Top", "Top Border", "Top", current?.Top ?? false);
        AddSide("Border Left", "Left Border", "Left", current?.Left ?? false);
        AddSide("Border Right", "Right Border", "Right", current?.Right ?? false);
        AddBorder("Border None", "No Border", null);
        // The preset sets take the colour and width from _lastBorders at the moment the menu
        // opens.
        AddBorder("Border Outside", "Outside Borders", new ParagraphBorders(true, true, true, true, _lastBorders.Color, _lastBorders.Width));
        AddBorder("Border All", "Top and Bottom Borders", new ParagraphBorders(true, true, false, false, _lastBorders.Color, _lastBorders.Width));
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuTitle("Line Colour"));
        var colours = new WrapPanel();
        foreach ((string name, string value) in new[] { ("Black", "#000000"), ("Grey", "#7F7F7F"), ("Blue", "#2F5496"), ("Teal", "#1F8FA8"), ("Red", "#C00000"), ("Green", "#538135") })
            colours.Children.Add(CreateColorButton(Color.Parse(value), name, () => ChangeBorderLook(editor, value, null, viewModel)));
        panel.Children.Add(colours);
        panel.Children.Add(CreateMenuTitle("Line Width"));
        var widths = new WrapPanel();
        foreach (double width in new[] { 0.5, 0.75, 1.5, 2.25, 3 })
            widths.Children.Add(CreateChipButton($"{width:0.##} pt", () => ChangeBorderLook(editor, null, width, viewModel)));
        panel.Children.Add(widths);
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("Page Borders", "Page Borders…", () => { flyout.Hide(); ShowBorderOptionsMenu(anchor, viewModel); }));
        ShowMenuFlyout(anchor, panel, flyout);
    }
    private void ChangeBorderLook(object editor, string? color, double? width, MainWindowViewModel viewModel)
    {
        // The remembered look updates before the editor check, so a pick still shapes later
        // borders even when no paragraph changes.
        _lastBorders = _lastBorders with { Color = color ?? _lastBorders.Color, Width = width ?? _lastBorders.Width };
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // A paragraph with borders keeps its sides and changes only the given property. A
        // paragraph without borders takes the whole updated _lastBorders. For example, width 1.5
        // on a top-only red 0.5 border gives a top-only red 1.5 border.
        ChangeParagraphs(format => format with { Borders = (format.Borders ?? _lastBorders) with { Color = color ?? (format.Borders ?? _lastBorders).Color,
                Width = width ?? (format.Borders ?? _lastBorders).Width } }, "Border changed.", viewModel);
    }
    private void ApplyShading(object editor, string? color, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // Clearing with null leaves the remembered colour in place for the next prompt.
        if (color is not null) _lastShadingColor = color;
        UpdateRibbonColorBars(viewModel);
        var (selectionStart, selectionLength) = DocumentSelection();
        var line = DocumentBodyEditor.Document.GetLineByOffset(selectionStart);
        // Character highlight is used only for a non-empty selection that ends within its first
        // line and does not cover that whole line. For a line at 100–140, 105+10 highlights
        // characters, while 100+40, a bare caret or a multi-line selection shades whole
        // paragraphs.
        bool partOfParagraph = selectionLength > 0
            && selectionStart + selectionLength <= line.EndOffset
            && (selectionStart > line.Offset || selectionStart + selectionLength < line.EndOffset);
        if (partOfParagraph)
            ChangeCharacters(format => format with { Highlight = color }, false,
                color is null ? "Shading removed." : "Shading applied.", viewModel);
        else
            ChangeParagraphs(format => format with { Shading = color },
                color is null ? "Shading removed." : "Shading applied.", viewModel);
    }
    private void ShowShadingPicker(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        if (!viewModel.IsDocumentVisible)
        {
            _ = RunRibbonCommandAsync("Shading", anchor, editor, viewModel);
            return;
        }
        var flyout = new Flyout();
        var panel = CreateMenuPanel(226);
        panel.Children.Add(CreateMenuTitle("Shading"));
        string[] colors =
        {
            "#FFFFFF", "#F2F2F2", "#D9D9D9", "#BFBFBF", "#A6A6A6",
            "#E7E6E6", "#DEEAF6", "#D9E2F3", "#E2EFD9", "#FFF2CC",
            "#FBE5D5", "#EDEDED", "#DEEBF6", "#C5E0B3", "#FFE599",
            "#F7CBAC", "#B4C6E7", "#9DC3E6", "#A8D08D", "#FFD966"
        };
        var grid = new WrapPanel { Width = 210 };
        foreach (var value in colors)
            grid.Children.Add(CreateSwatch(value, 18, () => { flyout.Hide(); ApplyShading(editor, value, viewModel); }));
        panel.Children.Add(grid);
        panel.Children.Add(CreateMenuButton("Border None", "No Colour",
            () => { flyout.Hide(); ApplyShading(editor, null, viewModel); }));
        panel.Children.Add(CreateMenuButton("Shading", "More Colours…", async () =>
        {
            flyout.Hide();
            // The prompt starts from the last shading colour.
            string? value = await PromptWindow.AskAsync(this, "Shading", "Colour as #RRGGBB", _lastShadingColor, false);
            string? color = DocumentUnits.NormalizeColor(value);
            // A null reply does nothing, while text that doesn't normalise to a colour only sets
            // an error status.
            if (color is not null) ApplyShading(editor, color, viewModel);
            else if (value is not null) viewModel.SetRibbonStatus("That is not a colour like #D9E2F3.", false);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    private string StyleAt(int offset)
    {
        // Reports Normal with zero space before and after and a line spacing within 0.01 of 1 as
        // the gallery's No Spacing entry. A null LineSpacing never matches.
        ParagraphFormat format = _richText.GetParagraphFormatAt(offset);
        if (format.Style == "Normal" && format.SpaceBefore == 0 && format.SpaceAfter == 0
            && format.LineSpacing is double spacing && Math.Abs(spacing - 1) < 0.01)
            return NoSpacingStyle;
        return format.Style;
    }

    /// <summary>
    /// No Spacing is a gallery entry built from spacing values, so it needs its own display name
    /// here.
    /// </summary>
    private static string StyleDisplayName(string style) => style == NoSpacingStyle
        ? "No Spacing"
        : ParagraphStyles.DisplayName(style);

    private void ApplyGalleryStyle(object editor, string style, MainWindowViewModel viewModel)
    {
        // The gallery mixes real styles with No Spacing, so the choice is routed to the matching
        // apply method.
        if (style == NoSpacingStyle)
            ApplyNoSpacing(editor, viewModel);
        else
            ApplyParagraphStyle(editor, style, viewModel);
    }

    private void ShowStylesMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // With a selection the style is read at its start, otherwise at the caret.
        string current = StyleAt(DocumentBodyEditor.SelectionLength > 0
            ? DocumentBodyEditor.SelectionStart : DocumentBodyEditor.CaretOffset);

        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        var panel = new StackPanel { Width = 290, Spacing = 2, Margin = new(8) };
        // The row matching the detected style is highlighted, and picking any row closes the
        // flyout before the style is applied.
        foreach (string style in GalleryStyles)
            panel.Children.Add(CreateStyleRow(style, style == current,
                () => { flyout.Hide(); ApplyGalleryStyle(editor, style, viewModel); }));

        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("Settings", "Manage Default Styles",
            () => { flyout.Hide(); _ = ManageDefaultStylesAsync(viewModel, null); }));
        panel.Children.Add(CreateMenuButton("Edit", "Customize Selection",
            () => { flyout.Hide(); ShowCustomizeSelectionMenu(anchor, editor, viewModel); }));
        ShowMenuFlyout(anchor, panel, flyout);
    }
}
