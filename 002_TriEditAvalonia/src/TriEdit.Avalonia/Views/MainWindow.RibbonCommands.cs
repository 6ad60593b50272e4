/*
 * Turns ribbon button names into actions. RunRibbonCommandAsync first handles File commands,
 * whatever editor is open. It then offers the name to the workbook, presentation and
 * document-object handlers in that order, and the first one that returns true ends the search. Any
 * name left over goes to the word-processor switch, and an unknown name only sets a status
 * message. ShowRibbonOptions opens the menu under a split button's arrow and falls back to the
 * button's main command. The file also holds Undo and the Font dialog.
 */
using Avalonia.Controls;
using TriEdit.Avalonia.Appearance;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs the ribbon command of the given name: File commands for every editor, then the
    /// spreadsheet, presentation and document-object switches, then the word processor's own.
    /// </summary>
    private async Task RunRibbonCommandAsync(string name, Control anchor, object editor, MainWindowViewModel viewModel)
    {
        // These cases return at once, so File commands never reach the editor-specific handlers
        // below.
        switch (name)
        {
            case "New": await viewModel.CreateNewForActiveKind(); return;
            case "Open": await OpenFileAsync(); return;
            case "Save": await SaveDocumentAsync(viewModel); return;
            case "Save As": await SaveDocumentAsAsync(viewModel); return;
            case "Print": await PrintActiveDocumentAsync(viewModel); return;
            case "Export PDF": await ExportPdfFromRibbonAsync(viewModel); return;
            case "Add-ins": ShowAddInsMenu(anchor, editor, viewModel); return;
            case "Create Resume": await CreateResumeAsync(viewModel); return;
            case "Help" or "About": await ShowAboutAsync(); return;
            case "Privacy": await AskPrivacyAsync(); return;
        }

        // The || operators stop at the first handler that reports true. The order therefore
        // decides which handler wins a name that more than one of them knows.
        if (await TryRunWorkbookCommandAsync(name, anchor, viewModel)
            || await TryRunPresentationCommandAsync(name, anchor, viewModel)
            || await TryRunDocumentObjectCommandAsync(name, anchor, editor, viewModel))
        {
            return;
        }

        // Only names that no earlier handler took reach this switch.
        switch (name)
        {
            case "Undo": UndoInEditor(editor, viewModel); break;
            case "Redo": RedoInEditor(editor, viewModel); break;
            case "Paste": await PasteIntoEditorAsync(editor, viewModel); break;
            case "Cut": CutFromEditor(editor, viewModel); break;
            case "Copy": CopyFromEditor(editor, viewModel); break;
            case "Format Painter": StartFormatPainter(editor, viewModel); break;
            // Grow and Shrink share one method and pass +1 or −1 as the step.
            case "Grow Font": StepFontSize(editor, 1, viewModel); break;
            case "Shrink Font": StepFontSize(editor, -1, viewModel); break;
            case "Change Case": ShowChangeCaseMenu(anchor, editor, viewModel); break;
            case "Clear Formatting": ClearFormatting(editor, viewModel); break;
            case "Bold": ToggleBold(editor, viewModel); break;
            case "Italic": ToggleItalic(editor, viewModel); break;
            case "Underline": ToggleUnderline(editor, viewModel); break;
            case "Strikethrough": ToggleStrikethrough(editor, viewModel); break;
            case "Subscript": ToggleBaseline(editor, BaselinePosition.Subscript, viewModel); break;
            case "Superscript": ToggleBaseline(editor, BaselinePosition.Superscript, viewModel); break;
            case "Text Effects": ShowTextEffectsMenu(anchor, editor, viewModel); break;
            case "Text Highlight": ShowTextHighlightPicker(anchor, editor, viewModel); break;
            case "Font Color": ShowTextColorPicker(anchor, editor, viewModel); break;
            case "Bullets": ToggleList(editor, ListKind.Bulleted, viewModel); break;
            case "Numbering": ToggleList(editor, ListKind.Numbered, viewModel); break;
            case "Multilevel List": ShowMultilevelListMenu(anchor, editor, viewModel); break;
            case "Decrease Indent": ChangeIndent(editor, -1, viewModel); break;
            case "Increase Indent": ChangeIndent(editor, 1, viewModel); break;
            // The flag is true for right-to-left and false for left-to-right.
            case "Left-to-Right": SetParagraphDirection(editor, false, viewModel); break;
            case "Right-to-Left": SetParagraphDirection(editor, true, viewModel); break;
            case "Show/Hide": ToggleFormattingMarks(viewModel); break;
            case "Align Left": ApplyAlignment(editor, ParagraphAlignment.Left, viewModel); break;
            case "Center": ApplyAlignment(editor, ParagraphAlignment.Center, viewModel); break;
            case "Align Right": ApplyAlignment(editor, ParagraphAlignment.Right, viewModel); break;
            case "Justify": ApplyAlignment(editor, ParagraphAlignment.Justify, viewModel); break;
            case "Line Spacing": ShowLineSpacingMenu(anchor, editor, viewModel); break;
            case "Paragraph Spacing": ShowParagraphSpacingMenu(anchor, editor, viewModel); break;
            // The main Borders and Shading buttons repeat the last choice stored in _lastBorders
            // and _lastShadingColor. The arrow menus in ShowRibbonOptions are where a different
            // choice is made.
            case "Borders": ToggleParagraphBorders(editor, _lastBorders, viewModel); break;
            case "Shading": ApplyShading(editor, _lastShadingColor, viewModel); break;
            case "Styles": ShowStylesMenu(anchor, editor, viewModel); break;
            case "Find": ShowFindReplace(false); break;
            case "Replace": ShowFindReplace(true); break;
            case "Select": ShowSelectMenu(anchor, editor, viewModel); break;
            case "Dictate": await ToggleDictationAsync(viewModel); break;
            case "Editor": await OpenProofingAsync(editor, viewModel); break;
            case "Spelling": await OpenProofingAsync(editor, viewModel, ProofingKind.Spelling); break;
            case "Grammar": await OpenProofingAsync(editor, viewModel, ProofingKind.Grammar); break;
            case "Dictionary": await LookUpWordAsync(); break;
            case "Word Count": ShowWordCount(viewModel); break;
            case "Title Page": InsertTitlePage(viewModel); break;
            case "Blank Page": InsertBlankPageAt(false, viewModel); break;
            case "Page Break": InsertPageBreakAtCaret(editor, viewModel); break;
            case "Header": viewModel.OpenHeaderDesigner(); break;
            case "Footer": viewModel.OpenFooterDesigner(); break;
            case "Page Number": ShowPageNumberMenu(anchor, viewModel); break;
            case "Page Borders": ShowBorderOptionsMenu(anchor, viewModel); break;
            case "Margins": ShowMarginsMenu(anchor, viewModel); break;
            case "Orientation": ShowOrientationMenu(anchor, viewModel); break;
            case "Size": ShowPaperSizeMenu(anchor, viewModel); break;
            // Only sets the Print Layout button's checked state to true; it never unchecks it.
            case "Print Layout": viewModel.SetRibbonChecked("Print Layout", true); break;
            case "Ruler": viewModel.IsRulerVisible = !viewModel.IsRulerVisible; break;
            case "Font Dialog": await ShowFontDialogAsync(editor, viewModel); break;
            case "Paragraph Dialog": await ShowParagraphDialogAsync(editor, viewModel); break;
            case "Manage Default Styles": await ManageDefaultStylesAsync(viewModel); break;
            case "Page Setup": await ShowPageSetupWindowAsync(viewModel); break;
            // Names that nothing above knows end here as a status message, not an error.
            default: viewModel.SetRibbonStatus($"{name} is not available here."); break;
        }
    }

    /// <summary>Opens the options under a split button's arrow.</summary>
    private void ShowRibbonOptions(string name, Button anchor, object editor, MainWindowViewModel viewModel)
    {
        // The sheet menus are tried only while a spreadsheet is visible. If ShowSheetRibbonOptions
        // returns false, the name falls through to the switch below.
        if (viewModel.IsSpreadsheetVisible && ShowSheetRibbonOptions(name, anchor))
        {
            return;
        }

        switch (name)
        {
            case "Paste": ShowPasteMenu(anchor, editor, viewModel); break;
            case "Underline": ShowUnderlineMenu(anchor, editor, viewModel); break;
            case "Text Highlight": ShowTextHighlightPicker(anchor, editor, viewModel); break;
            case "Font Color": ShowTextColorPicker(anchor, editor, viewModel); break;
            case "Bullets": ShowListMenu(anchor, editor, ListKind.Bulleted, viewModel); break;
            case "Numbering": ShowListMenu(anchor, editor, ListKind.Numbered, viewModel); break;
            case "Borders": ShowParagraphBordersMenu(anchor, editor, viewModel); break;
            case "Shading": ShowShadingPicker(anchor, editor, viewModel); break;
            case "Find": ShowFindMenu(anchor, editor, viewModel); break;
            case "Dictate": ShowDictationMenu(anchor, viewModel); break;
            // A button with no arrow menu of its own runs its main command. The method is not
            // async, so the returned task is discarded.
            default: _ = RunRibbonCommandAsync(name, anchor, editor, viewModel); break;
        }
    }

    /// <summary>
    /// Undoes only in a TextBox or an AvaloniaEdit TextEditor whose CanUndo is true. Any other
    /// editor, or one with nothing to undo, gets the "Nothing to undo." status.
    /// </summary>
    private void UndoInEditor(object editor, MainWindowViewModel viewModel)
    {
        switch (editor)
        {
            case TextBox { CanUndo: true } box:
                box.Undo();
                break;
            case AvaloniaEdit.TextEditor { CanUndo: true } editorControl:
                editorControl.Undo();
                // Gives focus back to the text editor after the ribbon click.
                editorControl.Focus();
                break;
            default:
                viewModel.SetRibbonStatus("Nothing to undo.");
                // Returns here so the "Undone." status below is not shown.
                return;
        }

        viewModel.SetRibbonStatus("Undone.", true);
    }

    /// <summary>The Font dialog over the selection; "Set As Default" also makes it the Normal style's font.</summary>
    private async Task ShowFontDialogAsync(object editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // The dialog opens with the format found at the start of the selection.
        var initial = _richText.FormatAt(DocumentSelection().Start);
        // A null result ends the method without changing anything.
        if (await FontDialog.ShowAsync(this, initial, viewModel.DocumentFontFamilies) is not { } result) return;
        // Restores the selection that was tracked before the dialog opened, so the change applies
        // to that text.
        RestoreTrackedSelection(DocumentBodyEditor);
        ChangeCharacters(result.Change, true, "Font applied.", viewModel);
        if (!result.SetAsDefault) return;
        // Works on a copy of the overrides and hands the new dictionary to SetStyleOverrides.
        var overrides = new Dictionary<string, StyleDefinition>(_richText.StyleOverrides);
        // existing is null when Normal has no override yet; its spacing values then become null
        // too.
        overrides.TryGetValue("Normal", out var existing);
        // Replaces Normal's font with the chosen font but keeps any spacing before and after that
        // it already had.
        overrides["Normal"] = new StyleDefinition(result.Font, existing?.SpaceBefore, existing?.SpaceAfter);
        _richText.SetStyleOverrides(overrides);
        // Saves the same overrides through DefaultStyles as well as applying them to this
        // document.
        DefaultStyles.Save(overrides);
        viewModel.MarkStylesChanged();
    }

    private void OnRibbonRebuilt(object? sender, EventArgs e) => UpdateRibbonState();
}
