/*
 * Builds the Tools flyout for the main window: a grid of tiles for the built-in tools, then one
 * entry per snippet or template file found in the Add-ins folder. A tile click hides the flyout,
 * then starts its action without awaiting the returned task; several tiles only open a second
 * flyout on the same anchor. Tools that produce text all go through InsertToolText, which picks
 * the target: the highlighted spreadsheet cells, a TextBox, another TextEditor or the document
 * body. The picture tools and text cleanup need the document body editor and work on its
 * selection.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Services;
using static TriEdit.Core.Services.TextCleanup;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Tiles for the QR code, barcode, word cloud, cleanup, contents, dictionary, word count and
    /// dictation appear only while a document is visible; the rest are always shown.
    /// </summary>
    private void ShowAddInsMenu(Control anchor, object editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(318);
        panel.Children.Add(CreateMenuTitle("Tools"));

        // ─── Built-in added-in features ──────────────────────────────────────────
        var tools = new WrapPanel { Width = 306 };
        // A local helper that captures the flyout and the tile panel. It hides the flyout before
        // running the action, so a tool that opens another flyout on the same anchor does not
        // stack menus. The task is discarded, so the click handler returns at once while a
        // dialog-based tool is still running.
        void AddToolTile(string icon, string label, string tip, Func<Task> action) =>
            tools.Children.Add(CreateToolTile(icon, label, tip, () =>
            {
                flyout.Hide();
                _ = action();
            }));
        if (viewModel.IsDocumentVisible)
        {
            // The first argument picks the picture kind: 0 gives a QR code and 1 gives a barcode,
            // as InsertBarcodeAsync checks when it labels the result.
            AddToolTile("QR Code", "QR Code", "A QR code for a link or any text, as a picture", () => InsertBarcodeAsync(0, editor, viewModel));
            AddToolTile("Barcode", "Barcode", "Code 128, Code 39, EAN-13 or UPC-A barcodes", () => InsertBarcodeAsync(1, editor, viewModel));
            AddToolTile("Word Cloud", "Word Cloud", "A picture of the words this document uses most", () => InsertWordCloudAsync(editor, viewModel));
        }
        // Menu-only tools return a completed task because their work is just opening the next
        // flyout.
        AddToolTile("Lorem Ipsum", "Lorem Ipsum", "Placeholder paragraphs for trying out a layout", () => { ShowLoremMenu(anchor, editor, viewModel); return Task.CompletedTask; });
        AddToolTile("Date and Time", "Date & Time", "Today's date or the time, in the format you pick", () => { ShowDateTimeMenu(anchor, editor, viewModel); return Task.CompletedTask; });
        AddToolTile("Symbols", "Symbols", "Symbols and emoji", () => { ShowSymbolsMenu(anchor, editor, viewModel); return Task.CompletedTask; });
        AddToolTile("Unit Converter", "Converter", "Convert lengths, weights, temperatures, volumes and more", () => ConvertUnitsAsync(editor, viewModel));
        if (viewModel.IsDocumentVisible)
        {
            AddToolTile("Text Cleanup", "Clean Up Text", "Fix spaces, empty paragraphs, broken lines and quotes", () => { ShowTextCleanupMenu(anchor, editor, viewModel); return Task.CompletedTask; });
            AddToolTile("Table of Contents", "Contents", "A table of contents from the headings", () => { InsertTableOfContents(viewModel); return Task.CompletedTask; });
            AddToolTile("Dictionary", "Dictionary", "Look up the word at the cursor", LookUpWordAsync);
            AddToolTile("Word Count", "Word Count", "Words, characters and paragraphs", () => { ShowWordCount(viewModel); return Task.CompletedTask; });
            AddToolTile("Dictate", "Dictate", "Type with your voice", () => ToggleDictationAsync(viewModel));
        }
        AddToolTile("Editor", "Spelling", "Spelling and grammar", () => OpenProofingAsync(editor, viewModel));
        AddToolTile("Create Resume", "Resume", "Make a resume or CV in one of five designs", () => CreateResumeAsync(viewModel));
        panel.Children.Add(tools);
        panel.Children.Add(CreateMenuSeparator());

        // ─── Snippets and templates kept in the Add-ins folder ──
        panel.Children.Add(CreateMenuTitle("My Add-ins"));
        // When FindAddIns returns nothing, a note explaining the folder takes the place of the
        // list, but the folder button below is still added.
        var addIns = FindAddIns();
        if (addIns.Count == 0)
            panel.Children.Add(CreateMenuNote("Put text snippets (.txt) or templates (.docx, .dotx) in your Add-ins folder and they appear here."));
        foreach (var path in addIns)
        {
            // The extension is lowered before the lookup, so "Letter.TXT" is checked as ".txt".
            // Any extension not in SnippetExtensions is treated as a template and offered as "New
            // from".
            var isSnippet = SnippetExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
            var name = Path.GetFileNameWithoutExtension(path);
            panel.Children.Add(CreateMenuButton(
                isSnippet ? "Snippet" : "Template",
                isSnippet ? $"Insert “{name}”" : $"New from “{name}”",
                () => { flyout.Hide(); RunAddIn(path, editor, viewModel); }));
        }
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("Folder", "Open Add-ins Folder", () => { flyout.Hide(); OpenAddInsFolder(viewModel); }));

        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>One tile in the added-in grid, with its icon, its name and a one-line description.</summary>
    private Button CreateToolTile(string icon, string label, string tip, Action action)
    {
        var tile = new Button
        {
            Width = 96,
            Height = 66,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    Themed<RibbonIcon>(new RibbonIcon
                    {
                        Key = icon,
                        Large = true,
                        Width = 24,
                        Height = 24,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }, RibbonIcon.ForegroundProperty, "TriEditMenuIcon"),
                    Themed<TextBlock>(new TextBlock
                    {
                        Text = label,
                        FontSize = 11.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }, TextBlock.ForegroundProperty, "TriEditMenuText")
                }
            }
        };
        // The border brush follows the theme resource, so tiles match the other menu options when
        // the theme changes.
        Themed<Button>(tile, TemplatedControl.BorderBrushProperty, "TriEditMenuOptionBorder");
        ToolTip.SetTip(tile, tip);
        // The action runs synchronously on click; AddToolTile has already wrapped it to hide the
        // flyout.
        tile.Click += (_, _) => action();
        return tile;
    }

    /// <summary>Types text at the cursor, or fills the highlighted spreadsheet cells with it.</summary>
    internal void InsertToolText(string text, object? editor, MainWindowViewModel viewModel, string status)
    {
        // Spreadsheet cells win only when a sheet is active and no cell is being edited.
        // PutTextInCells reports its own status, so the method returns before the shared status
        // line below.
        if (viewModel.IsSpreadsheetVisible && !_sheetEditing && _activeSheet is not null)
        {
            PutTextInCells(text, status);
            return;
        }
        if (editor is TextBox box)
        {
            // A TextBox holds a single line, so newlines become spaces. Three Lorem paragraphs
            // joined by '\n' arrive as one line, replacing the selection or landing at the caret.
            box.SelectedText = text.Replace('\n', ' ');
            box.Focus();
        }
        else if (editor is TextEditor textEditor && !ReferenceEquals(textEditor, DocumentBodyEditor))
        {
            textEditor.Document.Replace(textEditor.SelectionStart, textEditor.SelectionLength, text);
            textEditor.Focus();
        }
        else if (viewModel.IsDocumentVisible)
        {
            var document = DocumentBodyEditor.Document;
            // The second value is passed where Replace expects a length, as it is in
            // ApplyTextFixes.
            var (start, end) = DocumentSelection();
            using (document.RunUpdate()) document.Replace(start, end, text);
            // The caret moves to just after the inserted text, clamped to the document length. For
            // example, start 10 with a 5-character text puts it at 15.
            DocumentBodyEditor.CaretOffset = Math.Min(document.TextLength, start + text.Length);
            DocumentBodyEditor.Focus();
        }
        else
        {
            // No place to put the text was found, so nothing is inserted and the status is shown
            // as a failure.
            viewModel.SetRibbonStatus("Click where the text should go first.", false);
            return;
        }
        viewModel.SetRibbonStatus(status, true);
    }

    private void ShowLoremMenu(Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(240);
        panel.Children.Add(CreateMenuTitle("Lorem Ipsum"));
        panel.Children.Add(CreateMenuNote("Placeholder paragraphs, to see how a layout looks before the real text is ready."));
        var counts = new WrapPanel();
        // Each chip joins the requested number of paragraphs with '\n' and inserts them as one
        // edit. The status line switches to a singular wording for 1.
        foreach (var count in new[] { 1, 2, 3, 5, 10 })
        {
            counts.Children.Add(CreateChipButton(count == 1 ? "1 paragraph" : $"{count} paragraphs", () =>
            {
                flyout.Hide();
                InsertToolText(string.Join('\n', LoremIpsum.Paragraphs(count, 5)), editor, viewModel,
                    count == 1 ? "Inserted a placeholder paragraph." : $"Inserted {count} placeholder paragraphs.");
            }));
        }
        panel.Children.Add(counts);
        ShowMenuFlyout(anchor, panel, flyout);
    }

    private void ShowDateTimeMenu(Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(300);
        panel.Children.Add(CreateMenuTitle("Date & Time"));
        // DateTime.Now is read once when the menu opens, so the inserted text is exactly the label
        // that was shown, even if the clock has moved on.
        foreach (var choice in DateTimeChoices(DateTime.Now))
        {
            panel.Children.Add(CreateMenuButton("Date and Time", choice, () =>
            {
                flyout.Hide();
                InsertToolText(choice, editor, viewModel, "Inserted the date.");
            }));
        }
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>The date and time in a few formats, most used first.</summary>
    internal static IReadOnlyList<string> DateTimeChoices(DateTime now)
    {
        // All patterns except the ISO one use the current culture; "yyyy-MM-dd" uses the invariant
        // culture so its digits and separators never change. Distinct drops formats that give the
        // same string in a culture, keeping the first. For example, where the long date pattern is
        // "d MMMM yyyy", "D" and that pattern match and only one entry stays.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        return new[]
        {
            now.ToString("d", culture),
            now.ToString("D", culture),
            now.ToString("d MMMM yyyy", culture),
            now.ToString("MMMM d, yyyy", culture),
            now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            now.ToString("ddd, d MMM yyyy", culture),
            now.ToString("t", culture),
            now.ToString("g", culture),
            now.ToString("dddd, d MMMM yyyy, t", culture)
        }.Distinct().ToList();
    }

    private void ShowSymbolsMenu(Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(330);

        void AddGroup(string title, string characters, double size)
        {
            panel.Children.Add(CreateMenuTitle(title));
            var grid = new WrapPanel();
            // The group string is split on spaces, so each glyph is a string. An emoji made of a
            // surrogate pair stays whole.
            foreach (var glyph in characters.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var button = new Button
                {
                    Width = 33,
                    Height = 34,
                    Margin = new Thickness(0, 0, 4, 4),
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Content = new TextBlock { Text = glyph, FontSize = size }
                };
                // ConvertToUtf32 reads the full code point at index 0, so a surrogate pair gives
                // one value ("😀" shows U+1F600). X4 pads to at least four hex digits ("©" shows
                // U+00A9). A glyph built from several code points shows only its first.
                ToolTip.SetTip(button, $"U+{char.ConvertToUtf32(glyph, 0):X4}");
                // There is no flyout.Hide here, so several symbols can be inserted in a row.
                button.Click += (_, _) => InsertToolText(glyph, editor, viewModel, "Inserted."); // stays open
                grid.Children.Add(button);
            }
            panel.Children.Add(grid);
        }

        AddGroup("Symbols", Symbols, 17);
        AddGroup("Emoji", Emoji, 18);
        panel.Children.Add(CreateMenuNote("Click as many as you like; the menu stays open."));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    private void ShowTextCleanupMenu(Control anchor, object? editor, MainWindowViewModel viewModel)
    {
        // Returns before any menu is built when the document body is not the editor in use.
        if (!RequireDocumentEditor(editor, viewModel)) return;
        var flyout = new Flyout();
        var panel = CreateMenuPanel(320);
        panel.Children.Add(CreateMenuTitle("Clean Up Text"));
        // The note reflects the selection at the moment the menu opens.
        panel.Children.Add(CreateMenuNote(DocumentBodyEditor.SelectionLength > 0
            ? "Works on the selected text."
            : "Works on the whole document (select text to clean up only part of it)."));
        foreach (var fix in Fixes)
        {
            var button = CreateMenuButton("Text Cleanup", fix.Name, () =>
            {
                flyout.Hide();
                // Each button runs only its own fix. The returned count is the number of
                // individual replacements made.
                var changed = ApplyTextFixes(new[] { fix });
                // The count drives both the wording and the success flag: 1 gives "1 change.", 3
                // gives "3 changes." and 0 reports nothing to change.
                viewModel.SetRibbonStatus(changed > 0 ? $"{fix.Name}: {changed} change{(changed == 1 ? "" : "s")}." : $"{fix.Name}: nothing to change.", changed > 0);
            });
            ToolTip.SetTip(button, fix.Description);
            panel.Children.Add(button);
        }
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("Wand", "All of the above except quotes", () =>
        {
            flyout.Hide();
            // Fixes are left out by name: any fix whose Name contains "quotes", ignoring case, is
            // skipped.
            var changed = ApplyTextFixes(Fixes.Where(f => !f.Name.Contains("quotes", StringComparison.OrdinalIgnoreCase)).ToList());
            viewModel.SetRibbonStatus(changed > 0 ? $"Cleaned up the text: {changed} change{(changed == 1 ? "" : "s")}." : "The text is already tidy.", changed > 0);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Applies the fixes in place. With a selection only that part changes and it stays
    /// selected, so fixes can be tried one at a time.
    /// </summary>
    internal int ApplyTextFixes(IReadOnlyList<Fix> fixes)
    {
        var document = DocumentBodyEditor.Document;
        var (regionStart, end) = DocumentSelection();
        var start = regionStart;
        // A zero length means there is no selection, so the region becomes the whole document from
        // offset 0.
        if (end == 0) { end = document.TextLength; start = 0; }
        var total = 0;
        // All fixes run inside one update, so the whole cleanup is a single grouped change to the
        // document.
        using (document.RunUpdate())
        {
            foreach (var fix in fixes)
            {
                // Each fix reads the region as the previous fix left it, so the fixes chain. The
                // positions it returns are relative to the region start.
                var updated = TextCleanup.Changes(fix, document.GetText(start, end));
                foreach (var (position, length, replacement) in updated)
                {
                    document.Replace(start + position, length, replacement);
                    // The region length follows each replacement. Replacing a two-space run with
                    // one space in a 20-character region leaves 19, so later fixes read exactly
                    // the cleaned span.
                    end += replacement.Length - length;
                }
                total += updated.Count;
            }
        }
        // Reselecting the adjusted span keeps the cleaned part highlighted, so the next fix
        // applies to the same text.
        if (DocumentBodyEditor.SelectionLength > 0) DocumentBodyEditor.Select(start, end);
        // Cleanup can change the text length, so page breaks are recomputed after every run.
        UpdateDocumentPagination();
        return total;
    }

    private async Task ConvertUnitsAsync(object? editor, MainWindowViewModel viewModel)
    {
        var text = await UnitConverterWindow.AskAsync(this);
        // A null result means the converter dialog was closed without a value.
        if (text is null) return;
        InsertToolText(text, editor, viewModel, "Inserted the conversion.");
    }

    /// <summary>Makes a QR code or a barcode picture from the selection, or from what you type.</summary>
    private async Task InsertBarcodeAsync(int kind, object? editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        var selected = DocumentBodyEditor.SelectedText;
        // The selection seeds the dialog only when it is non-blank and on one line; it is trimmed
        // first. Otherwise the dialog starts empty.
        var source = string.IsNullOrWhiteSpace(selected) || selected.Contains('\n') ? string.Empty : selected.Trim();
        var picture = await BarcodeWindow.AskAsync(this, kind, source);
        if (picture is null) return;
        // The PNG is inserted with its size in points. Its description is set from the kind.
        InsertObjectAtSelection(new ImageObject(picture.Png, "image/png", picture.WidthPoints, picture.HeightPoints) { Description = kind == 0 ? "QR code" : "Barcode" });
        viewModel.SetRibbonStatus(kind == 0 ? "QR code inserted." : "Barcode inserted.", true);
    }

    /// <summary>The document's most used words, drawn as a picture you can reshape and resize.</summary>
    private async Task InsertWordCloudAsync(object? editor, MainWindowViewModel viewModel)
    {
        if (!RequireDocumentEditor(editor, viewModel)) return;
        // U+FFFC is the object replacement character. It is turned into a space so that embedded
        // objects neither count as words nor join the words on either side.
        var text = (DocumentBodyEditor.SelectionLength > 0 ? DocumentBodyEditor.SelectedText : DocumentBodyEditor.Document.Text).Replace('\uFFFC', ' ');
        // Only the 100 most frequent words are handed to the word cloud dialog.
        var words = WordFrequency.Top(text, 100);
        var picture = await WordCloudWindow.AskAsync(this, words);
        if (picture is null) return;
        // The selection collapses to its end, so the picture goes after the selected text instead
        // of replacing it.
        if (DocumentBodyEditor.SelectionLength > 0)
            DocumentBodyEditor.Select(DocumentBodyEditor.SelectionStart + DocumentBodyEditor.SelectionLength, 0);
        InsertObjectAtSelection(new ImageObject(picture.Png, "image/png", picture.WidthPoints, picture.HeightPoints) { Description = "Word cloud" });
        viewModel.SetRibbonStatus("Word cloud inserted.", true);
    }

    private void AppearanceButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel) return;
        // The sender is used as the flyout anchor when it is a control; otherwise the menu anchors
        // on AppearanceButton.
        ShowAppearanceMenu(sender as Control ?? AppearanceButton, viewModel);
    }
}
