/*
 * Handles the slide side of the main window: moving between slides, snapshot-based undo and redo
 * of the whole deck, slide-list operations such as add, duplicate, delete, move, hide and
 * relayout, and element clipboard and keyboard commands. Deck-changing operations go through
 * ChangeDeck, which commits any open text edit, pushes a deep clone of the deck onto the undo
 * list, runs the change, and then redraws the surface, thumbnails and status. Undo and redo move
 * (label, snapshot, slide index) entries between two lists and copy a snapshot's contents back
 * into the existing deck object. _slideIndex is the shared cursor: change lambdas set it before
 * ShowCurrentSlide reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TriEdit.Avalonia.Presentations;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Presentations;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    void RefreshThumbnails()
    {
        // Thumbnails are found by walking rows (StackPanel) to frames (Border) to their
        // SlideThumbnail child, so a thumbnail nested any other way is not repainted.
        foreach (var thumbnail in SlideThumbnailsPanel.Children.OfType<StackPanel>().SelectMany(row => row.Children.OfType<Border>()).Select(frame => frame.Child).OfType<SlideThumbnail>()) thumbnail.InvalidateVisual();
    }

    void GoToSlide(int index)
    {
        // With no deck or no slides there is nothing to show, and the pending edit is left
        // uncommitted.
        if (Deck is not { } deck || deck.Slides.Count == 0) return;
        // The edit is committed first so that text typed on the old slide is saved before the
        // index moves.
        CommitSlideEdit();
        // Clamping makes out-of-range requests land on an end slide: with 5 slides, 7 gives 4 and
        // -1 gives 0.
        _slideIndex = Math.Clamp(index, 0, deck.Slides.Count - 1);
        ShowCurrentSlide();
    }

    private void SlideSelectionChanged()
    {
        if (DataContext is not MainWindowViewModel model || SlideEditorSurface.Selected is not SlideTextElement textElement || Deck is not { } deck)
        {
            return;
        }

        // The effective format is the theme's default for this element merged with the format of
        // its first TextRun, or with an empty format when it has no runs.
        CharacterFormat text = SlideRenderer.DefaultFormat(deck.Theme, textElement).Merge(textElement.Paragraphs.SelectMany(paragraph => paragraph.Inlines).OfType<TextRun>().FirstOrDefault()?.Format ?? CharacterFormat.Empty);
        // The flag stays true while the view-model font properties are assigned, and the finally
        // block clears it even if an assignment throws.
        _updatingFontPickers = true;
        try
        {
            // A null family or size leaves that picker at its previous value.
            if (text.FontFamily is { } fontFamily)
            {
                model.SelectedDocumentFontFamily = fontFamily;
            }

            if (text.FontSize is { } fontSize)
            {
                model.SelectedDocumentFontSize = fontSize;
            }
        }
        finally
        {
            _updatingFontPickers = false;
        }
    }

    void PushSlideUndo(string label)
    {
        if (Deck is not { } deck) return;
        // A clone is stored so that later edits to the live deck cannot alter the snapshot.
        _slideUndo.Add((label, deck.Clone(), _slideIndex));
        // Past the limit the oldest entry is dropped, so history keeps only the most recent
        // SlideUndoLimit states.
        if (_slideUndo.Count > SlideUndoLimit) _slideUndo.RemoveAt(0);
        // Any new change discards the redo branch.
        _slideRedo.Clear();
    }

    private void RestoreDeck(PresentationDocument snapshot)
    {
        // The live deck object is refilled in place rather than replaced, so everything holding
        // Deck keeps a valid reference; only slides, slide size and ThemeName are copied across.
        if (Deck is not { } deck) return;

        // Cloning again means the live deck never shares slide objects with the snapshot.
        var restored = snapshot.Clone();
        deck.Slides.Clear();
        deck.Slides.AddRange(restored.Slides);
        deck.SlideWidth = restored.SlideWidth;
        deck.SlideHeight = restored.SlideHeight;
        deck.ThemeName = restored.ThemeName;
    }

    void UndoSlide()
    {
        // The open edit is committed before cloning, so the state saved for redo includes it.
        CommitSlideEdit();
        if (_slideUndo.Count == 0 || Deck is not { } deck)
        {
            Status("Nothing to undo.");
            return;
        }

        var (label, snapshot, slideIndex) = _slideUndo[^1];
        _slideUndo.RemoveAt(_slideUndo.Count - 1);
        // The current state and index go onto the redo list, so a redo returns the user to where
        // they were.
        _slideRedo.Add((label, deck.Clone(), _slideIndex));
        RestoreDeck(snapshot);
        _slideIndex = slideIndex;
        // ShowPresentation(false) redisplays the restored deck, and the message uses the plain
        // ribbon status.
        ShowPresentation(false);
        SlideStatusMessage($"Undid {label}.");
    }

    void RedoSlide()
    {
        if (_slideRedo.Count == 0 || Deck is not { } deck)
        {
            Status("Nothing to redo.");
            return;
        }

        var (label, snapshot, slideIndex) = _slideRedo[^1];
        _slideRedo.RemoveAt(_slideRedo.Count - 1);
        // This mirrors UndoSlide: the present state goes back onto the undo list before the
        // snapshot is applied.
        _slideUndo.Add((label, deck.Clone(), _slideIndex));
        RestoreDeck(snapshot);
        _slideIndex = slideIndex;
        ShowPresentation(false);
        SlideStatusMessage($"Redid {label}.");
    }

    void ChangeDeck(string label, Action change, string status, bool rebuildList = false)
    {
        // The order matters: committing first puts the open edit into the snapshot, and
        // snapshotting before change() lets undo return to the pre-change state.
        CommitSlideEdit();
        PushSlideUndo(label);
        change();
        // rebuildList is passed by operations that add, remove, reorder or hide slides, because
        // the thumbnail list itself must change.
        if (rebuildList) RebuildSlideThumbnails();
        ShowCurrentSlide();
        AfterSlideChange(status);
    }

    void AfterSlideChange(string status)
    {
        SlideEditorSurface.InvalidateVisual();
        RefreshThumbnails();
        UpdateSlideStatus();
        // Passing dirty as true makes every deck change mark the presentation as changed.
        SlideStatusMessage(status, true);
    }

    private void SlideStatusMessage(string message, bool dirty = false)
    {
        if (DataContext is not MainWindowViewModel model)
        {
            return;
        }

        // Only dirty messages mark the presentation changed; the rest just set the ribbon text.
        if (dirty)
        {
            model.MarkPresentationChanged(message);
        }
        else
        {
            model.SetRibbonStatus(message);
        }
    }

    /// <summary>
    /// Each menu entry is an (icon, layout name, action) tuple built from the known layouts.
    /// </summary>
    void ShowNewSlideMenu(Control anchor) => ShowSheetMenu(anchor, "New Slide", SlideLayouts.All.Select(layout => (LayoutIcon(layout), layout, (Action)(() => AddSlide(layout)))));

    /// <summary>
    /// Any layout name not listed falls back to the generic list glyph.
    /// </summary>
    static string LayoutIcon(string layout) => layout switch { "Title Slide" => "▣", "Section Header" => "▭", "Two Content" => "◫", "Title Only" => "▔", "Blank" => "□", _ => "☰" };

    void AddSlide(string layout)
    {
        if (Deck is not { } deck) return;
        ChangeDeck("New Slide", () =>
        {
            // The new slide takes the current slide's transition and background, so an added slide
            // matches its neighbour.
            var slide = Slide.Create(layout, deck);
            if (CurrentSlide is { } current)
            {
                slide.Transition = current.Transition;
                slide.Background = current.Background;
            }

            // It goes right after the current slide, and Math.Min keeps the index within bounds:
            // with 3 slides and index 2 it is inserted at 3, and _slideIndex becomes 3.
            deck.Slides.Insert(Math.Min(deck.Slides.Count, _slideIndex + 1), slide);
            _slideIndex = Math.Min(deck.Slides.Count - 1, _slideIndex + 1);
        }, $"{layout} slide added.", true);
    }

    void ChangeLayout(string layout)
    {
        if (Deck is not { } deck || CurrentSlide is not { } slide) return;
        ChangeDeck("Layout", () => ApplyLayout(deck, slide, layout, false), $"Layout changed to {layout}.");
    }

    void ResetSlide(int index)
    {
        if (Deck is not { } deck || deck.Slides.ElementAtOrDefault(index) is not { } slide) return;
        ChangeDeck("Reset Slide", () => ApplyLayout(deck, slide, slide.Layout, true), "Slide reset to its layout.");
    }

    static void ApplyLayout(PresentationDocument deck, Slide slide, string layout, bool resetFormatting)
    {
        // Fresh placeholders come from the layout at the deck's size, and existing placeholder
        // text elements are removed so their content can be poured into them.
        var placeholders = SlideLayouts.Placeholders(layout, deck.SlideWidth, deck.SlideHeight).ToList();
        var texts = slide.Elements.OfType<SlideTextElement>().Where(element => element.Placeholder != PlaceholderKind.None).ToList();
        var title = texts.FirstOrDefault(element => element.IsTitle);
        // Empty non-title placeholders are dropped here, so their text is not carried over.
        var content = texts.Where(element => !element.IsTitle && !element.IsEmpty).ToList();
        foreach (var element in texts) slide.Elements.Remove(element);

        var index = 0;
        foreach (var placeholder in placeholders)
        {
            // The title goes to a title placeholder, and every other placeholder takes the next
            // content element in order.
            var source = placeholder.IsTitle ? title : content.Count > 0 ? content[0] : null;
            if (source is not null && !placeholder.IsTitle) content.RemoveAt(0);
            // An empty or missing source leaves the placeholder with the layout's default text.
            if (source is not null && !source.IsEmpty)
            {
                var format = placeholder.Paragraphs.FirstOrDefault()?.Format ?? ParagraphFormat.Default;
                placeholder.Paragraphs.Clear();
                foreach (var paragraph in source.Paragraphs)
                {
                    // On reset, each paragraph takes the placeholder's first paragraph format but
                    // keeps its own list level. Otherwise the source format is kept, except that
                    // the first paragraph in a Title or Subtitle placeholder is centred.
                    var result = new RichParagraph { Format = resetFormatting ? format with { ListLevel = paragraph.Format.ListLevel } : paragraph.Format with { Alignment = placeholder.Paragraphs.Count == 0 && placeholder.Placeholder is PlaceholderKind.Title or PlaceholderKind.Subtitle ? ParagraphAlignment.Center : paragraph.Format.Alignment } };
                    // Resetting clears the character format of every TextRun; other inline kinds
                    // are copied unchanged.
                    result.Inlines.AddRange(resetFormatting ? paragraph.Inlines.Select(inline => inline is TextRun run ? run with { Format = CharacterFormat.Empty } : inline) : paragraph.Inlines);
                    placeholder.Paragraphs.Add(result);
                }
                placeholder.Animation = source.Animation;
            }
            // Placeholders are inserted at the start of the element list, in layout order, ahead
            // of the slide's free elements.
            slide.Elements.Insert(index++, placeholder);
        }
        // When the new layout has no title placeholder, a non-empty old title is kept as the first
        // leftover element.
        if (title is { IsEmpty: false } && !placeholders.Any(placeholder => placeholder.IsTitle)) content.Insert(0, title);
        foreach (var text in content)
        {
            // Leftover text becomes free elements with no placeholder and is appended after the
            // existing elements.
            text.Placeholder = PlaceholderKind.None;
            slide.Elements.Add(text);
        }

        slide.Layout = layout;
    }

    void DuplicateSlide(int index)
    {
        // The unsigned cast rejects negatives and too-large indexes in one test, since -1 becomes
        // uint.MaxValue.
        if (Deck is not { } deck || (uint)index >= (uint)deck.Slides.Count) return;
        ChangeDeck("Duplicate Slide", () =>
        {
            deck.Slides.Insert(index + 1, deck.Slides[index].Clone());
            _slideIndex = index + 1;
        }, "Slide duplicated.", true);
    }

    void DeleteSlide(int index, string label = "Delete Slide", string status = "Slide deleted.")
    {
        if (Deck is not { } deck || (uint)index >= (uint)deck.Slides.Count) return;
        ChangeDeck(label, () =>
        {
            deck.Slides.RemoveAt(index);
            // A deck is never left empty: deleting the last slide adds a fresh Title and Content
            // slide.
            if (deck.Slides.Count == 0)
                deck.Slides.Add(Slide.Create("Title and Content", deck));
            // The selection goes to the slide that moved into the deleted position, or to the new
            // last slide.
            _slideIndex = Math.Min(index, deck.Slides.Count - 1);
        }, status, true);
    }

    void MoveSlide(int index, int direction)
    {
        if (Deck is not { } deck) return;
        var target = index + direction;
        // A move past either end is ignored, so moving the first slide up does nothing.
        if ((uint)index >= (uint)deck.Slides.Count || (uint)target >= (uint)deck.Slides.Count) return;
        ChangeDeck("Move Slide", () =>
        {
            var slide = deck.Slides[index];
            deck.Slides.RemoveAt(index);
            deck.Slides.Insert(target, slide);
            _slideIndex = target;
        }, "Slide moved.", true);
    }

    void ToggleHidden(int index)
    {
        if (Deck is not { } deck || (uint)index >= (uint)deck.Slides.Count) return;
        // The new state is computed outside the lambda so that the status text matches what the
        // change sets.
        var hide = !deck.Slides[index].Hidden;
        ChangeDeck("Hide Slide", () => deck.Slides[index].Hidden = hide, hide ? "Slide hidden in the slide show." : "Slide shown in the slide show.", true);
    }

    ContextMenu CreateSlideElementMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(CreateContextMenuItem("Cut", "Ctrl+X", () => CopySlideElement(true)));
        menu.Items.Add(CreateContextMenuItem("Copy", "Ctrl+C", () => CopySlideElement(false)));
        menu.Items.Add(CreateContextMenuItem("Paste", "Ctrl+V", () => _ = PasteSlideElementAsync()));
        menu.Items.Add(CreateContextMenuItem("Duplicate", "Ctrl+D", DuplicateSlideElement));
        menu.Items.Add(CreateContextMenuItem("Delete", "Del", DeleteSlideElement));
        menu.Items.Add(new Separator());
        // Extreme values rather than single steps are passed for front and back.
        menu.Items.Add(CreateContextMenuItem("Bring to Front", string.Empty, () => ArrangeElement(int.MaxValue)));
        menu.Items.Add(CreateContextMenuItem("Bring Forward", string.Empty, () => ArrangeElement(1)));
        menu.Items.Add(CreateContextMenuItem("Send Backward", string.Empty, () => ArrangeElement(-1)));
        menu.Items.Add(CreateContextMenuItem("Send to Back", string.Empty, () => ArrangeElement(int.MinValue)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuItem("Edit…", "F2", () => { if (SlideEditorSurface.Selected is { } element) _ = BeginSlideEditAsync(new(element, null, null)); }));
        return menu;
    }

    private void SlideSurface_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not MainWindowViewModel model) return;
        // Keys become command names that RunPresentationCommandAsync dispatches. Delete and Escape
        // apply only when something is selected, and both Ctrl+Shift+Z and Ctrl+Y redo. An
        // unmatched key leaves e.Handled false so it can reach other handlers.
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control); var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift); string? command = (control, shift, e.Key) switch
        {
            (false, false, Key.Back or Key.Delete) when SlideEditorSurface.Selected is not null => "Delete",
            (false, _, Key.Escape) when SlideEditorSurface.Selected is not null => "Deselect",
            (false, _, Key.PageUp) => "Previous Slide",
            (false, _, Key.PageDown) => "Next Slide",
            (false, false, Key.F5) => "From Beginning",
            (false, true, Key.F5) => "From Current Slide",
            (true, _, Key.C) => "Copy",
            (true, _, Key.X) => "Cut",
            (true, _, Key.V) => "Paste",
            (true, _, Key.D) => "Duplicate",
            (true, false, Key.Z) => "Undo",
            (true, true, Key.Z) or (true, _, Key.Y) => "Redo",
            (true, _, Key.B) => "Bold",
            (true, _, Key.I) => "Italic",
            (true, _, Key.U) => "Underline",
            (true, _, Key.M) => "New Slide Now",
            _ => null
        }; if (command is null) return; e.Handled = true;
        _ = RunPresentationCommandAsync(command, SlideEditorSurface, model);
    }

    void InsertSlideElement(SlideElement element, string status, bool edit = false)
    {
        if (CurrentSlide is not { } slide) return;
        ChangeDeck("Insert", () => slide.Elements.Add(element), status);
        // The new element is selected and focused after the change, and with edit set it opens
        // straight into text editing.
        SlideEditorSurface.Select(element); SlideEditorSurface.Focus();
        if (edit) _ = BeginSlideEditAsync(new(element, null, null));
    }

    (double X, double Y) CenteredPosition(double width, double height) => ((Deck!.SlideWidth - width) / 2, (Deck.SlideHeight - height) / 2);

    private void DeleteSlideElement()
    {
        if (CurrentSlide is not { } slide || SlideEditorSurface.Selected is not { } element) return;
        ChangeDeck("Delete", () => slide.Elements.Remove(element), "Deleted.");
        SlideEditorSurface.Select(null);
    }

    private void DuplicateSlideElement()
    {
        if (CurrentSlide is not { } slide || SlideEditorSurface.Selected is not { } element) return;
        SlideElement copy = element.Clone();
        // The copy is nudged by FootnoteSeparatorHeight on both axes so it does not sit exactly
        // over the original.
        copy.X += FootnoteSeparatorHeight;
        copy.Y += FootnoteSeparatorHeight;
        // A duplicate becomes a free element and loses any animation, so layouts and animation
        // order are left alone.
        if (copy is SlideTextElement text) text.Placeholder = PlaceholderKind.None;
        copy.Animation = null;
        ChangeDeck("Duplicate", () => slide.Elements.Add(copy), "Duplicated.");
        SlideEditorSurface.Select(copy);
    }

    private void CopySlideElement(bool cut)
    {
        if (SlideEditorSurface.Selected is not { } element) return;
        // Storing a clone means later edits to the selected element do not change what will be
        // pasted.
        _slideClipboard = element.Clone();
        // Also to the system clipboard, so the selection can be pasted elsewhere.
        if (GetTopLevel(this)?.Clipboard is { } clipboard && element is SlideTextElement text) _ = clipboard.SetTextAsync(text.PlainText);
        // A cut copies first and then deletes through the undoable DeleteSlideElement path.
        if (cut)
            DeleteSlideElement();
        else
            SlideStatusMessage("Copied.");
    }

    private async Task PasteSlideElementAsync()
    {
        if (CurrentSlide is null) return;
        // The internal clipboard takes priority; the system clipboard is read only when it is
        // empty.
        if (_slideClipboard is { } element)
        {
            var paste = element.Clone();
            paste.X += FootnoteSeparatorHeight;
            paste.Y += FootnoteSeparatorHeight;
            if (paste is SlideTextElement text) text.Placeholder = PlaceholderKind.None;
            paste.Animation = null;
            // The stored clone carries the offset, so repeated pastes cascade, each one a further
            // step down and right from the last.
            _slideClipboard = paste.Clone();
            InsertSlideElement(paste, "Pasted.");
        }
        else if (GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            // A bitmap is preferred over text, and it is saved to PNG-style bytes through a stream
            // for InsertPictureBytes.
            if (await clipboard.TryGetBitmapAsync() is { } bitmap)
            {
                using var stream = new MemoryStream();
                bitmap.Save(stream);
                InsertPictureBytes(stream.ToArray(), "Pasted picture");
            }
            else if (await clipboard.TryGetTextAsync() is var paste && !string.IsNullOrWhiteSpace(paste))
            {
                // Pasted text gets a box 60% of the slide wide and 80 high, centred: on a slide
                // 960 wide it is 576 wide at X 192.
                var text = new SlideTextElement { Width = Deck!.SlideWidth * 0.6, Height = 80 };
                (text.X, text.Y) = CenteredPosition(text.Width, text.Height);
                // CRLF is normalised to LF before the text is split into paragraphs.
                text.SetText(paste.Replace("\r\n", "\n", StringComparison.Ordinal));
                InsertSlideElement(text, "Pasted text.");
            }
        }
    }
}
