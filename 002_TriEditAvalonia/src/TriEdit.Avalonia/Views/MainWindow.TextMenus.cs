/*
 * Ribbon text-formatting commands and the spell-check context menu for the main window. Most
 * ribbon handlers build a flyout of buttons; each button hides the flyout and passes a transform
 * over the character or paragraph format record to ChangeCharacters or ChangeParagraphs. Toggles
 * decide on or off by asking SelectionHas about the current selection first. AttachProofingMenu
 * hooks a menu's Opened and Closed events, which share a generation counter and a list of inserted
 * items, so a build whose awaits finish after the menu changed is thrown away. Border commands
 * share _lastBorders as the fallback look when a paragraph has no borders yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Models;
using TriEdit.Core.Services;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    private void SetTransitionDuration(double seconds)
    {
        // Does nothing when no slide is current.
        if (CurrentSlide is { } slide)
        {
            ChangeDeck("Transition", () => slide.Transition = slide.Transition with { DurationSeconds = seconds }, "Transition duration set.", false);
        }
    }

    /// <summary>
    /// Adds spelling suggestions, ignore, add-to-dictionary and look-up items to the top of the
    /// editor's existing context menu each time it opens.
    /// </summary>
    private void AttachProofingMenu(object editor)
    {
        // Captured by both handlers below, so each attached editor keeps its own counter.
        int generation = 0;
        // Only TextBox and TextEditor carry a usable menu; any other editor, or one without a
        // ContextMenu, gets no proofing items.
        global::Avalonia.Controls.ContextMenu? menu = editor switch { TextBox box => box.ContextMenu, TextEditor textEditor => textEditor.ContextMenu, _ => null };
        if (menu is null)
        {
            return;
        }

        // Holds only the items this code inserted, so the next opening can remove them and leave
        // the menu's static items in place.
        var dynamicItems = new List<object>();
        menu.Closed += (_, _) =>
        {
            generation++; // invalidate any build that is awaiting its suggestions
            // Clears the stored offset so a later opening falls back to the selection start unless
            // the offset is set again.
            _proofingContextOffset = null;
        };
        menu.Opened += async (_, _) =>
        {
            // Snapshot of this build's generation, compared after the awaits below.
            int current = ++generation;
            foreach (object item in dynamicItems)
            {
                menu.Items.Remove(item);
            }

            dynamicItems.Clear();
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            string text = GetEditorText(editor);
            // For the document body a stored context offset takes precedence over the selection
            // start; other editors use the selection start only.
            int start = editor == DocumentBodyEditor ? (_proofingContextOffset ?? GetSelectionStart(editor)) : GetSelectionStart(editor);
            (int Start, int End, string Text)? word = EnglishProofingService.WordAt(text, start);
            if (word is null)
            {
                return;
            }

            try
            {
                // Awaiting the shared dictionary; load failures of the IOException or
                // UnauthorizedAccessException kind land in the catch at the end.
                EnglishProofingService service = await EnglishDictionary.Value;
                // A word the user chose to ignore counts as known; the ignore set is matched on
                // the normalized form.
                bool known = service.IsKnownWord(word.Value.Text) || _ignoredProofingWords.Contains(EnglishProofingService.Normalize(word.Value.Text));
                // Known words skip the suggestion search, which runs on the thread pool and asks
                // for at most six candidates.
                IReadOnlyList<string> suggestions = known ? Array.Empty<string>()
                    : await Task.Run(() => service.Suggest(word.Value.Text, 6, CancellationToken.None));
                // Abandons the build if the menu was closed or reopened meanwhile, or the text
                // changed, since the word offsets would then be stale.
                if (current != generation || !menu.IsOpen || text != GetEditorText(editor))
                {
                    return;
                }

                var issue = new ProofingIssue(word.Value.Start, word.Value.End, word.Value.Text, ProofingKind.Spelling, "Not in dictionary");
                if (!known)
                {
                    if (suggestions.Count == 0)
                    {
                        var placeholder = new global::Avalonia.Controls.MenuItem { Header = "No spelling suggestions", IsEnabled = false };
                        // Inserting at dynamicItems.Count keeps the added items in order at the
                        // top: the first goes to index 0, the next to 1, and so on.
                        menu.Items.Insert(dynamicItems.Count, placeholder);
                        dynamicItems.Add(placeholder);
                    }

                    foreach (string suggestion in suggestions)
                    {
                        object item = CreateContextMenuItem(suggestion, "", () => ReplaceProofingIssue(editor, issue, suggestion, viewModel));
                        menu.Items.Insert(dynamicItems.Count, item);
                        dynamicItems.Add(item);
                    }

                    // Ignoring only adds to the in-memory set, then reruns proofing so the mark
                    // disappears.
                    object ignore = CreateContextMenuItem("Ignore Word", "", () => { _ignoredProofingWords.Add(EnglishProofingService.Normalize(issue.Text)); ScheduleProofing(); });
                    menu.Items.Insert(dynamicItems.Count, ignore);
                    dynamicItems.Add(ignore);
                    // Save failures are reported in the ribbon status rather than thrown out of
                    // the click handler.
                    object add = CreateContextMenuItem("Add to Dictionary", "", async () => { try { await service.AddPersonalWordAsync(issue.Text); ScheduleProofing(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { viewModel.SetRibbonStatus($"Could not save word: {exception.Message}", false); } });
                    menu.Items.Insert(dynamicItems.Count, add);
                    dynamicItems.Add(add);
                }

                // Look Up is offered for known and unknown words alike.
                object look = CreateContextMenuItem($"Look Up \"{word.Value.Text}\"", "", () => OpenDictionaryAsync(editor, viewModel, word.Value.Text));
                menu.Items.Insert(dynamicItems.Count, look); dynamicItems.Add(look);
                // Divides the added items from the menu's static items.
                var separator = new global::Avalonia.Controls.Separator();
                menu.Items.Insert(dynamicItems.Count, separator); dynamicItems.Add(separator);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                viewModel.SetRibbonStatus($"Dictionary unavailable: {exception.Message}", false);
            }
        };
    }

    /// <summary>
    /// Steps the font size up or down from the effective size through NextFontSize.
    /// </summary>
    private void ApplyFontSizeStep(int direction)
    {
        double current = EffectiveFontSize();
        // The size is computed once before the transform, so every selected run gets the same new
        // size.
        ChangeCharacters(format => format with { FontSize = NextFontSize(current, direction) }, true, "Font size updated.", (MainWindowViewModel)DataContext!);
    }

    /// <summary>
    /// Ignored while a slide is current.
    /// </summary>
    private void SetFontSize(double size)
    {
        if (CurrentSlide is null)
        {
            ChangeCharacters(format => format with { FontSize = size }, true, "Font size set.", (MainWindowViewModel)DataContext!);
        }
    }

    /// <summary>
    /// Turns the style on unless the selection already has underline with this same style, in which
    /// case it is removed.
    /// </summary>
    private void ApplyUnderlineStyle(UnderlineStyle style, MainWindowViewModel viewModel)
    {
        bool on = !SelectionHas(format => format.Underline.GetValueOrDefault() && format.UnderlineStyle.GetValueOrDefault() == style);
        // Single underline is stored as Underline true with no style; removal sets both to null so
        // the runs inherit.
        ChangeCharacters(format => format with
        {
            Underline = on ? true : null,
            UnderlineStyle = !on || style == UnderlineStyle.Single ? null : style,
        }, true, on ? "Underline applied." : "Underline removed.", viewModel);
    }

    /// <summary>
    /// Each check state is read when the flyout opens, and clicking flips that state for the whole
    /// selection.
    /// </summary>
    private void ShowTextEffectsMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var (flyout, panel) = BuildRibbonFlyout(10);
        void Add(string label, Func<CharacterFormat, bool> has, Func<CharacterFormat, bool, CharacterFormat> set)
        {
            bool on = SelectionHas(has);
            panel.Children.Add(CreateCheckMenuButton("Text Effects", label, on, () =>
            {
                flyout.Hide();
                ChangeCharacters(format => set(format, !on), true, $"{label} {(on ? "removed" : "applied")}.", viewModel);
            }));
        }

        Add("Outline", f => f.Outline == true, (f, value) => f with { Outline = value });
        Add("Shadow", f => f.Shadow == true, (f, value) => f with { Shadow = value });
        // SMALL CAPS and ALL CAPS exclude each other: turning one on sets the other false, while
        // turning it off leaves the other as it was.
        Add("SMALL CAPS", f => f.SmallCaps == true, (f, value) => f with { SmallCaps = value, AllCaps = value ? false : f.AllCaps });
        Add("ALL CAPS", f => f.AllCaps == true, (f, value) => f with { AllCaps = value, SmallCaps = value ? false : f.SmallCaps });
        // Double strikethrough turns single strikethrough off when applied.
        Add("Double strikethrough", f => f.DoubleStrikethrough == true, (f, value) => f with { DoubleStrikethrough = value, Strikethrough = value ? false : f.Strikethrough });

        panel.Children.Add(CreateMenuButton("Text Effects", "Clear Text Effects", () =>
        {
            flyout.Hide();
            // Clearing sets the effects to null, not false, so they inherit again.
            ChangeCharacters(format => format with
            {
                Outline = null, Shadow = null, SmallCaps = null, AllCaps = null, DoubleStrikethrough = null
            }, true, "Text effects cleared.", viewModel);
        }));
        flyout.ShowAt(anchor);
    }

    private void SelectTextDirection(Control anchor)
    {
        // Direction comes from the anchor's Tag: a tag ending in "RTL" means right-to-left,
        // anything else left-to-right.
        bool rightToLeft = anchor.Tag is string tag && tag.EndsWith("RTL", StringComparison.Ordinal);
        // Alignment is mirrored only when the direction really changes: a left-aligned LTR
        // paragraph switched to RTL becomes right-aligned, while centered or justified ones keep
        // their alignment.
        ChangeParagraphs(format => format with
        {
            RightToLeft = rightToLeft,
            Alignment = format.Alignment switch
            {
                ParagraphAlignment.Left when rightToLeft && !format.RightToLeft => ParagraphAlignment.Right,
                ParagraphAlignment.Right when !rightToLeft && format.RightToLeft => ParagraphAlignment.Left,
                _ => format.Alignment,
            },
        }, rightToLeft ? "Right-to-left direction." : "Left-to-right direction.", (MainWindowViewModel)DataContext!);
    }

    private void ShowBordersMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        (Flyout flyout, StackPanel panel) = BuildRibbonFlyout(10);
        // Side toggles are all shown unchecked; ToggleBorderSide works out the current state
        // itself.
        void AddSide(string icon, string label, string side, bool on)
        {
            panel.Children.Add(CreateCheckMenuButton(icon, label, on, () =>
            {
                flyout.Hide();
                ToggleBorderSide(editor, side, viewModel);
            }));
        }

        void AddPreset(string icon, string label, ParagraphBorders? borders)
        {
            panel.Children.Add(CreateMenuButton(icon, label, () =>
            {
                flyout.Hide();
                if (!RequireDocumentEditor(editor, viewModel))
                {
                    return;
                }
                if (borders is not null)
                {
                    // The None preset removes borders but leaves _lastBorders alone, so later
                    // style or width changes reuse the last applied look.
                    _lastBorders = borders;
                }

                ChangeParagraphs(format => format with { Borders = borders }, borders == null ? "Borders removed." : "Borders applied.", viewModel);
            }));
        }

        AddSide("Borders", "Outside Borders", "outside", false);
        AddSide("BorderTop", "Top", "top", false);
        AddSide("BorderBottom", "Bottom", "bottom", false);
        AddSide("BorderLeft", "Left", "left", false);
        AddSide("BorderRight", "Right", "right", false);
        AddSide("Borders", "All Borders", "all", false);
        // Only the first element of each option is used here.
        foreach ((string value, string _) in BorderStyleOptions)
        {
            panel.Children.Add(CreateMenuButton("LineStyle", value, () =>
            {
                flyout.Hide();
                ChangeBorderLook(editor, value, null, viewModel);
            }));
        }

        // Widths in points, shown with up to two decimals, e.g. "2.25 pt".
        foreach (double width in new[] { 0.5, 1.0, 1.5, 2.25, 3.0, 4.5, 6.0 })
        {
            panel.Children.Add(CreateMenuButton("LineWidth", $"{width:0.##} pt", () =>
            {
                flyout.Hide();
                ChangeBorderLook(editor, null, width, viewModel);
            }));
        }

        panel.Children.Add(CreateMenuButton("Borders", "Borders and Shading...", () =>
        {
            flyout.Hide();
            ShowBorderOptionsMenu(anchor, viewModel);
        }));
        flyout.ShowAt(anchor);
    }

    private void ChangeBorderLook(object editor, string? style, double? width, MainWindowViewModel viewModel, string? color = null)
    {
        if (!RequireDocumentEditor(editor, viewModel))
        {
            return;
        }

        // Starts from the paragraph's own borders, or _lastBorders when it has none, and overrides
        // only the color and width that were given; for width 1.5 with no color, the existing
        // color stays.
        ChangeParagraphs(format => format with { Borders = (format.Borders ?? _lastBorders) with
            {
                Color = color ?? (format.Borders ?? _lastBorders).Color,
                Width = width ?? (format.Borders ?? _lastBorders).Width,
            } }, "Border changed.", viewModel);
    }

    /// <summary>
    /// Returns a transform that nulls each property equal to the given font, so runs inherit it;
    /// sizes within 0.01 count as equal, e.g. 11.005 against 11, and size is nulled only when both
    /// are set.
    /// </summary>
    private static Func<CharacterFormat, CharacterFormat> RemoveStyleDefaults(CharacterFormat font) => format => format with
    {
        FontFamily = format.FontFamily == font.FontFamily ? null : format.FontFamily,
        FontSize = format.FontSize is double size && font.FontSize is double fontSize && Math.Abs(size - fontSize) < 0.01 ? null : format.FontSize,
        Bold = format.Bold == font.Bold ? null : format.Bold,
        Italic = format.Italic == font.Italic ? null : format.Italic,
        Color = format.Color == font.Color ? null : format.Color,
    };

    private void ShowSelectMenu(Control anchor, object editor)
    {
        (Flyout flyout, StackPanel panel) = BuildRibbonFlyout(3);
        panel.Children.Add(CreateMenuButton("Select", "Select All", () =>
        {
            flyout.Hide();
            SelectAllText(editor);
        }));
        panel.Children.Add(CreateMenuButton("Select", "Select Paragraph", () =>
        {
            flyout.Hide();
            (int first, int last) = SelectedParagraphs();
            // Works on the document body editor whatever editor was passed in.
            TextDocument document = DocumentBodyEditor.Document;
            int start = document.GetLineByNumber(first).Offset;
            DocumentBodyEditor.Select(start, document.GetLineByNumber(last).EndOffset - start);
            DocumentBodyEditor.Focus();
        }));
        panel.Children.Add(CreateMenuButton("Select", "Select Sentence", () =>
        {
            flyout.Hide();
            SelectSentence();
        }));
        flyout.ShowAt(anchor);
    }

    private void ToggleUnderline(MainWindowViewModel viewModel)
    {
        // Removal sets Underline to null rather than false, so the run inherits underline again.
        bool on = !SelectionHas(format => format.Underline == true);
        ChangeCharacters(format => format with { Underline = on ? true : null }, true, on ? "Underline applied." : "Underline removed.", viewModel);
    }

    private void ToggleStrikethrough(MainWindowViewModel viewModel)
    {
        // Same toggle pattern as underline: on unless the selection already has it, and removal
        // writes null.
        bool on = !SelectionHas(format => format.Strikethrough == true);
        ChangeCharacters(format => format with { Strikethrough = on ? true : null }, true, on ? "Strikethrough applied." : "Strikethrough removed.", viewModel);
    }
}
