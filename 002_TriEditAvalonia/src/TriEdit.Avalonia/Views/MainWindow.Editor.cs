/*
 * Handles the main window's document, slide-rail and workbook editing. Paragraph and line spacing
 * go through ChangeParagraphs, and pages are added as "--- Page Break ---" marker lines. A key
 * handler manages list levels. Copy puts plain text plus an RTF copy on the system clipboard and
 * keeps the last copied fragment in _clipboardFragment and _clipboardFragmentText, so paste can
 * bring the formatting back even when no RTF is offered. The slide rail gets a context menu that
 * is rebuilt each time it opens, keyboard commands, and a slide clipboard that stores the deck
 * size so pasted elements can be rescaled. ConfigureWorkbook wires the grid, scroll bars, cell
 * editor and formula box together, using the _syncing flags to stop their handlers from echoing
 * into each other.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Avalonia.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Presentations;
using TriEdit.Core.Spreadsheets;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Outside the document editor, the spacing goes to the view model as invariant text plus a
        /// pixel height of 18 per unit. For example, 1.5 gives "1.5" and 27, and 2 gives "2.0" and
        /// 36. Inside the document editor, it is written into the affected paragraphs' formats
        /// instead.
        /// </summary>
        private void SetLineSpacing(object? editor, double spacing, MainWindowViewModel viewModel)
        {
            if (!IsDocumentEditor(editor))
            {
                viewModel.SetDocumentLineSpacing(spacing.ToString(
                    "0.0#",
                    CultureInfo.InvariantCulture),
                    18 * spacing);

                return;
            }

            // The with expression copies each paragraph's format and replaces only LineSpacing, so
            // spacing before and after stay as they were.
            ChangeParagraphs(
                format => format with { LineSpacing = spacing },
                $"Line spacing set to {spacing:0.0#}.",
                viewModel);
        }

        /// <summary>
        /// Both values are written exactly as passed, so a null argument overwrites an existing
        /// SpaceBefore or SpaceAfter rather than keeping it.
        /// </summary>
        private void ChangeParagraphSpacing(
            object? editor,
            double?     before,
            double?     after,
            MainWindowViewModel    viewModel)
        {
            if (!RequireDocumentEditor(editor, viewModel))
            {
                return;
            }

            ChangeParagraphs(
                format => format with
                {
                    SpaceBefore = before,
                    SpaceAfter  = after
                },
                "Paragraph spacing changed.",
                viewModel);
        }

        private void ResetParagraphSpacing(
            object? editor,
            MainWindowViewModel    viewModel)
        {
            if (!RequireDocumentEditor(editor, viewModel))
            {
                return;
            }

            // Nulls all three spacing fields in one paragraph change, which is how
            // ResetParagraphSpacing differs from the two setters above.
            ChangeParagraphs(
                format => format with
                {
                    SpaceBefore = null,
                    SpaceAfter  = null,
                    LineSpacing = null
                },
                "Paragraph spacing reset.",
                viewModel);
        }

        /// <summary>
        /// Succeeds only when the editor is the document editor and the document page is visible.
        /// On failure it posts a status with false. A null editor asks the user to click into an
        /// editable area; any other editor, or a hidden document page, gets the document-page hint.
        /// </summary>
        private bool RequireDocumentEditor(object? editor, MainWindowViewModel viewModel)
        {
            if (IsDocumentEditor(editor) &&
                viewModel.IsDocumentVisible)
            {
                return true;
            }

            viewModel.SetRibbonStatus(
                editor == null
                    ? "Click inside an editable area first."
                    : "This works in the document page.",
                false);

            return false;
        }

        /// <summary>
        /// Does nothing while the document page is hidden. Otherwise it inserts a page-break marker
        /// line at the very start or end and moves the caret to that end.
        /// </summary>
        private void InsertBlankPageAt(bool start, MainWindowViewModel viewModel)
        {
            if (!viewModel.IsDocumentVisible)
            {
                return;
            }

            var document = DocumentBodyEditor.Document;

            if (start)
            {
                document.Insert(0, "--- Page Break ---\n");
                DocumentBodyEditor.CaretOffset = 0;
                viewModel.SetRibbonStatus(
                    "Blank page added at the start.",
                    true);
            }
            else
            {
                // A newline is prepended only when text already exists, so the marker starts its
                // own line. An empty document gets just the marker, while "abc" becomes "abc\n---
                // Page Break ---\n".
                var marker = (document.TextLength > 0 ? "\n" : string.Empty) +
                             "--- Page Break ---\n";

                document.Insert(document.TextLength, marker);
                DocumentBodyEditor.CaretOffset = document.TextLength;
                viewModel.SetRibbonStatus(
                    "Blank page added at the end.",
                    true);
            }

            DocumentBodyEditor.Focus();
        }

        /// <summary>Adds a page at the start holding one Title paragraph, selected so the title can be typed over.</summary>
        private void InsertTitlePage(MainWindowViewModel viewModel)
        {
            // InsertBlankPageAt returns silently when the page is hidden, so this check is also
            // needed to stop the title text being inserted.
            if (!viewModel.IsDocumentVisible)
            {
                return;
            }

            // The break marker goes in at offset 0 first, and "Title\n" is then inserted in front
            // of it, so the title paragraph ends up above the break.
            InsertBlankPageAt(true, viewModel);
            DocumentBodyEditor.Document.Insert(0, "Title\n");
            DocumentBodyEditor.Select(0, "Title".Length);
            ApplyParagraphStyle(DocumentBodyEditor, ParagraphStyles.Title, viewModel);
            viewModel.SetRibbonStatus("Title page added. Type the title.", true);
        }

        /// <summary>
        /// Runs only when the document page is visible and the body editor was the last text editor
        /// used. It pushes the font at the caret or selection into the font pickers.
        /// </summary>
        private void UpdateFormattingIndicators()
        {
            if (DataContext is not MainWindowViewModel viewModel ||
                !viewModel.IsDocumentVisible ||
                !ReferenceEquals(_lastTextEditor, DocumentBodyEditor))
            {
                return;
            }

            // With a selection, the indicators follow its first character; otherwise they follow
            // the caret.
            var index = DocumentBodyEditor.SelectionLength > 0
                ? DocumentBodyEditor.SelectionStart
                : DocumentBodyEditor.CaretOffset;

            var paragraph = _richText.GetParagraphFormatAt(index);
            // The paragraph style's base format is merged with either the actual run format, when
            // text is selected, or the format that typing at the caret would use.
            var format = _richText.BaseFormat(paragraph.Style)
                .Merge(DocumentBodyEditor.SelectionLength > 0
                    ? _richText.FormatAt(index)
                    : _richText.TypingFormat(index));

            // The flag is set only while the pickers are written here, and the finally block
            // clears it even if a setter throws.
            _updatingFontPickers = true;

            try
            {
                var fontFamily = format.FontFamily;

                if (fontFamily != null &&
                    !string.Equals(
                        viewModel.SelectedDocumentFontFamily,
                        fontFamily,
                        StringComparison.Ordinal))
                {
                    viewModel.SelectedDocumentFontFamily = fontFamily;
                }

                // A tolerance of 0.01 avoids rewriting the picker for rounding noise; for example,
                // 11 against 11.004 leaves it untouched.
                if (format.FontSize is { } fontSize &&
                    Math.Abs(viewModel.SelectedDocumentFontSize - fontSize) > 0.01)
                {
                    viewModel.SelectedDocumentFontSize = fontSize;
                }
            }
            finally
            {
                _updatingFontPickers = false;
            }

            UpdateRibbonState();
        }

        /// <summary>
        /// Key presses from inside embedded document objects are left alone. Copy, cut and paste
        /// shortcuts are taken over here so the rich clipboard path is used. The remaining handling
        /// covers only list editing at a plain caret.
        /// </summary>
        private void DocumentEditor_RichKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Source is Visual source && IsInsideDocumentObject(source))
            {
                return;
            }

            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var shortcut = (e.KeyModifiers & KeyModifiers.Control) != 0;
            var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
            var document = DocumentBodyEditor.Document;

            // Ctrl+Insert is handled here as copy before the paste check below can see Insert. The
            // task is started without awaiting, so the key event returns at once.
            if (shortcut &&
                e.Key is Key.C or Key.X or Key.Insert)
            {
                _ = CopyDocumentSelectionAsync(e.Key == Key.X);
                e.Handled = true;
                return;
            }

            // Ctrl+V and Shift+Insert both paste through the rich path.
            if ((shortcut && e.Key == Key.V) ||
                (shift && e.Key == Key.Insert))
            {
                _ = PasteIntoDocumentAsync();
                e.Handled = true;
                return;
            }

            // Any other Ctrl combination, and any key pressed with a selection, falls through to
            // the editor's default handling.
            if (shortcut ||
                DocumentBodyEditor.SelectionLength > 0)
            {
                return;
            }

            var offset = DocumentBodyEditor.CaretOffset;
            var line = document.GetLineByOffset(offset);
            var lineFormat = _richText.GetParagraphFormat(line);

            switch (e.Key)
            {
                // Enter on an empty list line without Shift ends the list for that line and
                // suppresses the new line.
                case Key.Enter when !shift &&
                                   lineFormat.List != ListKind.None &&
                                   line.Length == 0:
                    _richText.ApplyParagraphFormat(
                        line.LineNumber,
                        line.LineNumber,
                        current => current with
                        {
                            List = ListKind.None,
                            ListLevel = 0
                        });
                    e.Handled = true;
                    break;

                // Backspace at the very start of a list line removes the list marker instead of
                // joining the line to the previous one.
                case Key.Back when lineFormat.List != ListKind.None &&
                                   offset == line.Offset:
                    _richText.ApplyParagraphFormat(
                        line.LineNumber,
                        line.LineNumber,
                        current => current with
                        {
                            List = ListKind.None,
                            ListLevel = 0
                        });
                    e.Handled = true;
                    break;

                // Tab at the start of a list line indents and Shift+Tab outdents, clamped to
                // levels 0 to 8. For example, level 8 with Tab stays 8, and level 0 with Shift+Tab
                // stays 0.
                case Key.Tab when lineFormat.List != ListKind.None &&
                                  offset == line.Offset:
                    _richText.ApplyParagraphFormat(
                        line.LineNumber,
                        line.LineNumber,
                        current => current with
                        {
                            ListLevel = Math.Clamp(
                                current.ListLevel + (shift ? -1 : 1),
                                0,
                                8)
                        });
                    e.Handled = true;
                    break;
            }

            // Handled is set only by the three list cases, so the status appears only when a list
            // actually changed.
            if (e.Handled)
            {
                viewModel.SetRibbonStatus("List updated.", true);
            }
        }

        /// <summary>
        /// An empty selection does nothing. The fragment is stored in fields before any clipboard
        /// work, so an in-app paste can still restore formatting when the system clipboard is
        /// missing or fails.
        /// </summary>
        private async Task CopyDocumentSelectionAsync(bool cut)
        {
            var selection = DocumentSelection();
            var start = selection.Start;
            var length = selection.Length;

            if (length == 0)
            {
                return;
            }

            var fragment = _richText.CopyFragment(start, length);
            // U+FFFC, which stands for embedded objects in the editor text, is dropped from the
            // plain-text copy.
            var text = fragment.Text.Replace(
                '\uFFFC'.ToString(),
                string.Empty,
                StringComparison.Ordinal);

            _clipboardFragment = fragment;
            _clipboardFragmentText = text;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard != null)
            {
                try
                {
                    // The RTF copy is built from the fragment split into paragraphs and tagged
                    // with the current theme name. It sits alongside the plain text in one
                    // clipboard item.
                    var document = new RichDocument
                    {
                        ThemeName = _richText.Theme.Name
                    };

                    document.Paragraphs.AddRange(FragmentToDocument(fragment).Paragraphs);

                    var dataTransferItem = new DataTransferItem();
                    dataTransferItem.SetText(text);
                    dataTransferItem.Set(
                        DataFormat.CreateStringPlatformFormat(RtfClipboardName),
                        TriEdit.Core.FileFormats.RtfFormat.Write(document));

                    var dataTransfer = new DataTransfer();
                    dataTransfer.Add(dataTransferItem);

                    await clipboard.SetDataAsync(dataTransfer);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // If the two-format write throws, plain text alone is placed on the clipboard
                    // instead.
                    await clipboard.SetTextAsync(text);
                }
            }

            if (cut)
            {
                // A cut removes the range after the clipboard write, and does so even when no
                // clipboard was available.
                DocumentBodyEditor.Document.Remove(start, length);
            }
        }

        /// <summary>
        /// Tries three sources in order. The first is RTF from the clipboard. The second is the
        /// stored fragment, used when the clipboard text matches what was last copied. The third is
        /// plain text. The pagination is updated after either kind of paste.
        /// </summary>
        private async Task PasteIntoDocumentAsync()
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard == null)
            {
                return;
            }

            var rtf = await clipboard.TryGetValueAsync(
                DataFormat.CreateStringPlatformFormat(RtfClipboardName));

            var text = await clipboard.TryGetTextAsync();
            var pastedRich = false;
            var selection = DocumentSelection();
            // The removed selection and the pasted text undo as one step.
            using var update = DocumentBodyEditor.Document.RunUpdate();

            // The selection is removed only when the clipboard holds something usable, so an empty
            // clipboard leaves the selected text intact.
            if (selection.Length > 0 &&
                (!string.IsNullOrWhiteSpace(rtf) || text != null))
            {
                DocumentBodyEditor.Document.Remove(selection.Start, selection.Length);
            }

            if (!string.IsNullOrWhiteSpace(rtf))
            {
                try
                {
                    // Latin1 maps each char of the RTF string to one byte for the reader. Parse
                    // errors other than out-of-memory are swallowed so the later fallbacks still
                    // run.
                    var fragment = RichTextState.FragmentFrom(RtfFormat.Read(System.Text.Encoding.Latin1.GetBytes(rtf)));

                    if (fragment.Text.Length > 0)
                    {
                        // The selection is read again here because the removal above may have
                        // moved the start.
                        _richText.InsertFragment(
                            DocumentSelection().Start,
                            fragment);
                        pastedRich = true;
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                }
            }

            // Without RTF, a clipboard text equal to the last copied text means the copy came from
            // this editor, so the stored fragment is inserted with its formatting. Newlines are
            // normalized first because the stored text uses \n.
            if (!pastedRich &&
                _clipboardFragment != null &&
                string.Equals(
                    NormalizeNewLines(text ?? ""),
                    _clipboardFragmentText,
                    StringComparison.Ordinal))
            {
                _richText.InsertFragment(
                    DocumentSelection().Start,
                    _clipboardFragment);
                pastedRich = true;
            }

            if (pastedRich)
            {
                viewModel.SetRibbonStatus(
                    "Pasted with preserved formatting.",
                    true);
                UpdateDocumentPagination();

                return;
            }

            if (text == null)
            {
                return;
            }

            DocumentBodyEditor.Document.Insert(
                DocumentSelection().Start,
                NormalizeNewLines(text));

            viewModel.SetRibbonStatus("Pasted.", true);
            UpdateDocumentPagination();
        }

        /// <summary>
        /// CRLF pairs are replaced before lone CRs; the reverse order would turn each CRLF into two
        /// newlines. For example, "a\r\nb\rc" becomes "a\nb\nc".
        /// </summary>
        private static string NormalizeNewLines(string text)
        {
            return text.Replace("\r\n", "\n", StringComparison.Ordinal)
                       .Replace('\r', '\n');
        }

        /// <summary>
        /// Splits the fragment text at each '\n' into paragraphs, taking the paragraph formats by
        /// position and ParagraphFormat.Default when the fragment lists fewer.
        /// </summary>
        private static RichDocument FragmentToDocument(Avalonia.Documents.RichFragment fragment)
        {
            var document = new RichDocument();
            var start = 0;
            var paragraphIndex = 0;

            // The loop runs up to and including Length, so the last line gets a paragraph even
            // without a trailing newline. For example, "ab\ncd" yields [0,2) and [3,5), and a text
            // ending in "\n" yields a final empty paragraph.
            for (var i = 0; i <= fragment.Text.Length; i++)
            {
                if (i < fragment.Text.Length &&
                    fragment.Text[i] != '\n')
                {
                    continue;
                }

                var paragraph = new RichParagraph
                {
                    Format = paragraphIndex < fragment.Paragraphs.Count
                        ? fragment.Paragraphs[paragraphIndex]
                        : ParagraphFormat.Default
                };

                foreach (var span in fragment.Spans)
                {
                    // Each span is clipped to the current paragraph's range, and spans that don't
                    // overlap it are skipped.
                    var spanStart = Math.Max(start, span.Start);
                    var spanEnd = Math.Min(i, span.End);

                    if (spanEnd <= spanStart)
                    {
                        continue;
                    }

                    if (span.Object != null)
                    {
                        paragraph.Inlines.Add(span.Object);
                    }
                    else
                    {
                        paragraph.Inlines.Add(
                            new TextRun(
                                fragment.Text[spanStart..spanEnd],
                                span.Format));
                    }
                }

                var visibleText = fragment.Text[start..i];

                // A marker line becomes a real page-break paragraph, discarding any inlines
                // collected for it.
                if (DocumentPageBreaks.IsMarkerLine(visibleText))
                {
                    paragraph = RichParagraph.PageBreak();
                }

                document.Paragraphs.Add(paragraph);

                // The next paragraph starts past the newline.
                start = i + 1;
                paragraphIndex++;
            }

            return document;
        }

        private void InsertObjectAtSelection(DocumentObject documentObject)
        {
            var document = DocumentBodyEditor.Document;
            var selection = DocumentSelection();
            var offset = selection.Start;
            var length = selection.Length;

            // Removing the selection and inserting the object run inside one update so they undo
            // as a single step.
            using (document.RunUpdate())
            {
                if (length > 0)
                {
                    document.Remove(offset, length);
                }

                _richText.InsertObject(offset, documentObject);
            }

            // The caret is placed just after the one-character object, capped at the text length.
            DocumentBodyEditor.CaretOffset = Math.Min(
                document.TextLength,
                offset + 1);

            DocumentBodyEditor.Focus();
            UpdateDocumentPagination();
        }

        /// <summary>
        /// Redraws one character at each table of contents, bibliography, citation and footnote
        /// object, whose content depends on the rest of the document. The object list is copied
        /// first, and offsets beyond the text are skipped.
        /// </summary>
        private void RefreshDynamicObjects()
        {
            var textView = DocumentBodyEditor.TextArea.TextView;
            var textLength = DocumentBodyEditor.Document.TextLength;

            foreach (var item in _richText.Objects().ToList())
            {
                var offset = item.Item1;
                var documentObject = item.Item2;

                var needsLayout =
                    documentObject is TableOfContentsObject or
                    BibliographyObject or
                    CitationObject or
                    FootnoteObject;

                if (needsLayout && offset < textLength)
                {
                    textView.Redraw(offset, 1);
                }
            }
        }

        // ━━━ Slides ribbon and rail ━━━

        private ContextMenu CreateSlideListMenu(int? index, Control anchor)
        {
            // A null index means the menu was opened away from any slide. Actions then fall back
            // to _slideIndex, and commands that need a specific slide are disabled.
            var menu = new ContextMenu();
            void Build()
            {
                menu.Items.Clear();
                var deck = Deck;
                // A null index becomes -1, so slide is null rather than an exception being thrown.
                var slide = deck?.Slides.ElementAtOrDefault(index ?? -1);
                var presentView = DataContext is MainWindowViewModel vm && vm.PresentationView == "Present";
                menu.Items.Add(Item("New Slide", async (_, _) => InsertNewSlide(index ?? _slideIndex, NextLayout(slide))));
                menu.Items.Add(CreateLayoutMenu("New Slide With Layout", NextLayout(slide), async layout => InsertNewSlide(index ?? _slideIndex, layout)));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Cut Slide", async (_, _) => CopySlide(index ?? _slideIndex, true), index != null));
                menu.Items.Add(Item("Copy Slide", async (_, _) => CopySlide(index ?? _slideIndex, false), index != null));
                menu.Items.Add(Item("Paste", async (_, _) => PasteSlide(index ?? _slideIndex), _slideListClipboard != null));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Duplicate", async (_, _) => DuplicateSlide(index ?? _slideIndex), index != null));
                menu.Items.Add(CreateLayoutMenu("Change Layout", slide?.Layout ?? "", async layout => ChangeSlideLayout(layout, index ?? _slideIndex)));
                menu.Items.Add(DangerItem("Reset Slide", async (_, _) => ResetSlide(index ?? _slideIndex), slide != null));
                menu.Items.Add(Item("Hide Slide", async (_, _) => ToggleHidden(index ?? _slideIndex), slide != null));
                menu.Items.Add(DangerItem("Delete Slide", async (_, _) => DeleteSlide(index ?? _slideIndex), index != null));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Section", async (_, _) =>
                {
                    var sectionIndex = index ?? _slideIndex;
                    if (Deck == null || sectionIndex < 0 || sectionIndex >= Deck.Slides.Count) return;
                    // Cancelling the prompt returns null and changes nothing, while a blank title
                    // clears the section.
                    var title = await PromptWindow.AskAsync(this, "Section title", "", Deck.Slides[sectionIndex].Section);
                    if (title == null) return;
                    ChangeDeck("Section", () => Deck.Slides[sectionIndex].Section = title,
                        string.IsNullOrWhiteSpace(title) ? "Section removed." : "Section added.");
                }, index != null));
                menu.Items.Add(Item("Background", async (_, _) => ShowSlideBackgroundPalette(anchor, index ?? _slideIndex), index != null));
                menu.Items.Add(Item("Speaker Notes", async (_, _) => ToggleNotes(), !presentView));
                menu.Items.Add(Item("Hide Layout Placeholder Objects", async (_, _) =>
                {
                    // The new value is the inverse of the current slide's flag, applied to every
                    // index from RolePickerIndices.
                    var hideExample = CurrentSlide?.HideExample == true;
                    ChangeDeck("Layout placeholders", () =>
                    {
                        foreach (int i in RolePickerIndices())
                            Deck!.Slides[i].HideExample = !hideExample;
                    }, hideExample ? "Layout examples shown." : "Layout examples hidden.");
                }, slide != null, !presentView && slide?.HideExample == true));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Duplicate Selected Objects", async (_, _) => DuplicateSlideElement(), SlideEditorSurface.Selected != null));
            }
            Build();
            // The items are rebuilt on every opening so that enabled states, check marks and
            // clipboard availability match the deck at that moment.
            menu.Opening += (_, e) => Build();
            return menu;
        }

        /// <summary>
        /// Lists every layout, showing a check mark instead of the layout icon for the current one.
        /// </summary>
        private static MenuItem CreateLayoutMenu(string header, string current, Action<string> choose)
        {
            var root = new MenuItem { Header = header };
            foreach (var layout in SlideLayouts.All)
            {
                var item = new MenuItem
                {
                    Header = layout,
                    Icon = new TextBlock
                    {
                        Text = layout == current ? "✓" : LayoutIcon(layout),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                item.Click += (_, _) => choose(layout);
                root.Items.Add(item);
            }
            return root;
        }

        /// <summary>
        /// A new slide repeats the layout of the slide it follows, except after a title slide or
        /// when there is no slide, where it gets "Title and Content".
        /// </summary>
        private static string NextLayout(Slide? after) => after is not null && after.Layout != "Title Slide" ? after.Layout : "Title and Content";

        private void InsertNewSlide(int after, string layout)
        {
            var deck = Deck;
            if (deck == null) return;
            // AddSlide takes no position, so the clamped index is stored in _slideIndex first. For
            // example, with 5 slides, after = 9 becomes 4, and an empty deck gives 0.
            _slideIndex = Math.Clamp(after, 0, Math.Max(0, deck.Slides.Count - 1));
            AddSlide(layout);
        }

        private void CopySlide(int index, bool cut)
        {
            var deck = Deck;
            if (deck == null || deck.Slides.ElementAtOrDefault(index) is not {} slide) return;
            // Pending edits are committed before cloning so that they are included in the copy.
            // The deck size is stored so a paste into a different-sized deck can be rescaled.
            CommitSlideEdit();
            _slideListClipboard = (slide.Clone(), deck.SlideWidth, deck.SlideHeight);
            if (cut) DeleteSlide(index, "Cut Slide", "Slide cut. Paste puts it back where you choose.");
            else SlideStatusMessage("Slide copied.", false);
        }

        private void PasteSlide(int after)
        {
            if (Deck is not {} deck || _slideListClipboard is not {} data) return;
            var copy = data.Slide.Clone();
            // Element positions and sizes are scaled by the ratio of the deck sizes. For example,
            // copying from 960×540 into 1280×720 gives a scale of 1.333 on both axes, so X 96
            // becomes 128; within 0.001 of 1 nothing is scaled.
            var scaleX = deck.SlideWidth / data.Width;
            var scaleY = deck.SlideHeight / data.Height;
            if (Math.Abs(scaleX - 1) > 0.001 || Math.Abs(scaleY - 1) > 0.001)
                foreach (var element in copy.Elements)
                {
                    element.X *= scaleX;
                    element.Width *= scaleX;
                    element.Y *= scaleY;
                    element.Height *= scaleY;
                }
            ChangeDeck("Paste Slide", () =>
            {
                // The copy goes after the given slide, clamped to the end of the list, and becomes
                // the current slide.
                var affected = Math.Clamp(after + 1, 0, deck.Slides.Count);
                deck.Slides.Insert(affected, copy);
                _slideIndex = affected;
            }, "Slide pasted.", true);
        }

        private void ShowSlideBackgroundPalette(Control anchor, int index)
        {
            if (Deck?.Slides.ElementAtOrDefault(index) is not {} slide) return;
            // An anchor that is no longer in a window falls back to SlidesPane for placing the
            // palette. Choosing null restores the theme background.
            ShowSheetPalette(TopLevel.GetTopLevel(anchor) == null ? SlidesPane : anchor, "Theme Background", color =>
                ChangeDeck("Background", () => slide.Background = color,
                    color == null ? "Theme background restored." : "Background colour applied."));
        }

        private void SlideList_KeyDown(object? sender, KeyEventArgs e)
        {
            // Plain Up, Down, Home and End move the selection, while Ctrl+Up and Ctrl+Down move
            // the slide itself. Unmatched keys return without marking the event handled.
            if (e.Handled || Deck is not {} deck) return;
            var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            switch (e.Key)
            {
                case Key.Up or Key.PageUp when !control: GoToSlide(_slideIndex - 1); break;
                case Key.Down or Key.PageDown when !control: GoToSlide(_slideIndex + 1); break;
                case Key.Home when !control: GoToSlide(0); break;
                case Key.End when !control: GoToSlide(deck.Slides.Count - 1); break;
                case Key.Delete or Key.Back when !control: DeleteSlide(_slideIndex, "Delete Slide", "Slide deleted."); break;
                case Key.C when control: CopySlide(_slideIndex, false); break;
                case Key.X when control: CopySlide(_slideIndex, true); break;
                case Key.V when control: PasteSlide(_slideIndex); break;
                case Key.D when control: DuplicateSlide(_slideIndex); break;
                case Key.M when control: InsertNewSlide(_slideIndex, NextLayout(CurrentSlide)); break;
                case Key.Up when control: MoveSlide(_slideIndex, -1); break;
                case Key.Down when control: MoveSlide(_slideIndex, 1); break;
                default: return;
            }
            e.Handled = true;
        }

        public string? ActiveSheetName => _activeSheet?.Name;

        private WorkbookDocument? Book => (DataContext as MainWindowViewModel)?.Workbook;

        /// <summary>
        /// Attaches the workbook handlers. Each call adds another set of handlers.
        /// </summary>
        private void ConfigureWorkbook()
        {
            SheetGrid.SelectionChanged += (_, _) => SheetSelectionChanged();
            SheetGrid.ViewChanged += (_, _) => SheetViewChanged();
            SheetGrid.EditRequested += (_, e) => BeginCellEdit(e.Text);
            SheetGrid.FilterRequested += (_, e) => ShowFilterMenu(e);
            SheetGrid.StructureEditing += (_, _) => BeginStructureChange("Resize");
            SheetGrid.StructureEdited += (_, _) => EndStructureChange("Size changed.");
            SheetGrid.KeyDown += SheetGrid_KeyDown;
            SheetGrid.ContextMenu = CreateSheetContextMenu();
            // Registered with handledEventsToo set to true, so the painter is applied after a
            // left-button release even when the grid has already handled the event.
            SheetGrid.AddHandler(PointerReleasedEvent, (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left)
                    ApplySheetPainter();
            }, RoutingStrategies.Bubble, true);

            // The scroll bars scroll the grid only when their value was not set by code that is
            // syncing them to the grid.
            SheetVerticalScrollBar.ValueChanged += (_, _) =>
            {
                if (!_syncingSheetScrollBars)
                    SheetGrid.ScrollTo(SheetGrid.OffsetX, SheetVerticalScrollBar.Value);
            };
            SheetHorizontalScrollBar.ValueChanged += (_, _) =>
            {
                if (!_syncingSheetScrollBars)
                    SheetGrid.ScrollTo(SheetHorizontalScrollBar.Value, SheetGrid.OffsetY);
            };
            SheetCellEditor.KeyDown += SheetCellEditor_KeyDown;
            // While editing, the cell editor and the formula box mirror each other.
            // _syncingSheetText stops each copy from bouncing back through the other box's
            // handler.
            SheetCellEditor.TextChanged += (_, _) =>
            {
                if (_syncingSheetText || !_sheetEditing) return;
                _syncingSheetText = true;
                FormulaTextBox.Text = SheetCellEditor.Text;
                _syncingSheetText = false;
            };
            // The check is posted to the dispatcher so focus has settled first. The edit commits
            // only if focus has left both the cell editor and the formula box.
            SheetCellEditor.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_sheetEditing && !SheetCellEditor.IsKeyboardFocusWithin &&
                    !FormulaTextBox.IsKeyboardFocusWithin)
                    CommitCellEdit();
            });
            // Focusing the formula box on the spreadsheet page starts a cell edit when none is
            // running.
            FormulaTextBox.GotFocus += (_, _) =>
            {
                if (!_sheetEditing && DataContext is MainWindowViewModel vm && vm.IsSpreadsheetVisible)
                    BeginCellEdit(null, true);
            };
            FormulaTextBox.TextChanged += (_, _) =>
            {
                if (_syncingSheetText || !_sheetEditing) return;
                _syncingSheetText = true;
                SheetCellEditor.Text = FormulaTextBox.Text;
                _syncingSheetText = false;
            };
            FormulaTextBox.KeyDown += FormulaTextBox_KeyDown;
            // Enter in the name box jumps to the typed address, and a null text is passed as an
            // empty string.
            SheetNameBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                GoToAddress(SheetNameBox.Text ?? string.Empty);
                e.Handled = true;
            };
            SheetAddButton.Click += (_, _) => AddSheet();
            SheetInsertFunctionButton.Click += async (_, _) => await InsertFunctionAsync();
        }
        /// <summary>
        /// Exposes the same worksheet as ActiveSheetName, typed as the ClosedXML worksheet
        /// interface.
        /// </summary>
        private ClosedXML.Excel.IXLWorksheet? ActiveSheet => _activeSheet;
    }
}
