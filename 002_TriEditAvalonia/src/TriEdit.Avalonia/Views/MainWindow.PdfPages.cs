/*
 * Exports the laid-out document pages to a PDF, jumps the worksheet grid to a typed reference, and
 * inserts clipboard or file text into the document body or a worksheet cell. The PDF export waits
 * for pagination to settle, hides on-screen decorations, and records the whole stack of pages once
 * into a Skia picture. It then replays one page-sized window of that picture per PDF page, and a
 * finally block restores the editor state. Go To resolves a reference against the active sheet or
 * the workbook, switches sheets if needed, and then selects and scrolls. The paste and insert
 * paths all take the range from DocumentSelection, normalize newlines, group their remove and
 * insert in one RunUpdate, and go through _richText for formatting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Skia.Helpers;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using ClosedXML.Excel;
using SkiaSharp;
using TriEdit.Avalonia.Controls;
using TriEdit.Avalonia.Documents;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    /// <summary>
    /// Writes the current page layout to a PDF at path and does nothing when DataContext is not a
    /// MainWindowViewModel. The order matters: settle pagination, rebuild the page chrome, hide
    /// decorations, record, replay each page, then restore.
    /// </summary>
    private async Task ConfigureAndRenderDocumentPagesAsync(string path)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        UpdateDocumentPagination();
        // Yields to the dispatcher at Background priority up to six times so a scheduled
        // pagination pass can run, and stops as soon as _paginationScheduled clears. If it is
        // still set after six yields, the export goes ahead with the current layout.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
            if (!_paginationScheduled)
            {
                break;
            }
        }

        // Math.Max(1, …) keeps at least one page even when the layout reports none.
        _pageChromeDirty = true;
        RebuildDocumentPageChrome(Math.Max(1, _documentPageLayout.Pages.Count));
        // The sheets' on-screen shadow would be exported as a picture over each page.
        foreach (var sheet in DocumentPageSheetCanvas.Children.OfType<Border>()) sheet.BoxShadow = default;
        // Page outline rectangles stay in the output only when the print-border option is on.
        foreach (var edge in DocumentPageOutlineCanvas.Children.OfType<global::Avalonia.Controls.Shapes.Rectangle>())
        {
            edge.IsVisible = viewModel.IsPageBorderPrinted;
        }

        // Forces a layout pass so the visual tree matches the rebuilt chrome before it is measured
        // and rendered.
        DocumentPageBorder.UpdateLayout();
        var geometry = _appliedPageGeometry;
        var pageCount = Math.Max(1, _documentPageLayout.Pages.Count);
        var pageWidth = (float)DocumentUnits.PixelsToPoints(geometry.Width);
        var pageHeight = (float)DocumentUnits.PixelsToPoints(geometry.Height);
        // The canvas is scaled by this factor, so drawing measured in pixels lands on pages whose
        // size is given in points.
        var devicePixelsToPdfPoints = (float)DocumentUnits.PixelsToPoints(1);
        // Hide the caret, selection, proofing and find decorations so they
        // do not appear on the exported pages.
        var printSelectionStart = DocumentBodyEditor.SelectionStart;
        // The selection, caret offset, proofing issues and find matches are saved here so the
        // finally block can put them back after the export.
        var printSelectionLength = DocumentBodyEditor.SelectionLength;
        var printCaretOffset = DocumentBodyEditor.CaretOffset;
        var savedProofingIssues = _proofingRenderer.Issues;
        var savedFindMatches = _findHighlightRenderer.Matches;
        var printTextView = DocumentBodyEditor.TextArea.TextView;
        DocumentBodyEditor.TextArea.ClearSelection();
        DocumentBodyEditor.TextArea.Caret.Hide();
        _proofingRenderer.Issues = Array.Empty<ProofingIssue>();
        _findHighlightRenderer.Matches = Array.Empty<FindMatch>();
        // Switches the page-break marker element into its print mode for the recording; the
        // finally block switches it back.
        DocumentPageBreakMarkerElement.PrintMode = true;
        printTextView.InvalidateLayer(KnownLayer.Selection);
        UpdateHeaderFooterFieldDisplay();
        try
        {
            using (var memory = new MemoryStream())
            {
                // Passed to Skia as the PDF encoding quality on a 0–100 scale.
                var quality = 92;
                var metadata = new SKDocumentPdfMetadata
                {
                    Title = Path.GetFileNameWithoutExtension(viewModel.SaveFileName),
                    Creator = "TriEdit",
                    Producer = "TriEdit",
                    Creation = DateTime.Now,
                    Modified = DateTime.Now,
                    EncodingQuality = quality
                };
                // Covers the whole stack of pages in one rectangle. For example, 3 pages with a
                // stride of 1100 and a height of 1056 give a height of 2 × 1100 + 1056 = 3256.
                var pageBounds = new Rect(0, 0, geometry.Width, (pageCount - 1) * geometry.Stride + geometry.Height);
                using (var pictureRecorder = new SKPictureRecorder())
                {
                    // Renders DocumentPageBorder once at 96 DPI into a recorded picture covering
                    // every page, so each PDF page replays this picture instead of rendering the
                    // visual again.
                    await DrawingContextHelper.RenderAsync(
                        pictureRecorder.BeginRecording(new SKRect(0f, 0f, (float)pageBounds.Width, (float)pageBounds.Height)),
                        DocumentPageBorder,
                        pageBounds,
                        new Vector(96, 96));
                    using var picture = pictureRecorder.EndRecording();
                    using (var document = SKDocument.CreatePdf(memory, metadata))
                    {
                        // Scale, then clip to one page in pixel units, then shift up by pageIndex
                        // × stride. For page index 2 with a stride of 1100, the picture moves up
                        // by 2200, so only rows 2200 through 2200 + height show and the gaps
                        // between pages are clipped away.
                        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
                        {
                            var canvas = document.BeginPage(pageWidth, pageHeight);
                            canvas.Scale(devicePixelsToPdfPoints);
                            canvas.ClipRect(new SKRect(0f, 0f, (float)geometry.Width, (float)geometry.Height));
                            canvas.Translate(0, (float)(-pageIndex * geometry.Stride));
                            canvas.DrawPicture(picture);
                            document.EndPage();
                        }

                        // The PDF is finished in memory and written to disk only after the
                        // document is disposed, so a failure while rendering leaves the target
                        // file unwritten.
                        document.Close();
                    }

                    await File.WriteAllBytesAsync(path, memory.ToArray());
                }
            }
        }
        finally
        {
            // Runs even when the export throws: it turns print mode off, rebuilds the page chrome,
            // and puts back the proofing issues and find matches.
            DocumentPageBreakMarkerElement.PrintMode = false;
            RebuildDocumentPageChrome(Math.Max(1, _documentPageLayout.Pages.Count));
            _proofingRenderer.Issues = savedProofingIssues;
            _findHighlightRenderer.Matches = savedFindMatches;
            // The caret and selection are clamped to the current text length. For example, a saved
            // start of 50 and length of 20 with 60 characters of text becomes Select(50, 10).
            var textLength = DocumentBodyEditor.Document.TextLength;
            DocumentBodyEditor.CaretOffset = Math.Clamp(printCaretOffset, 0, textLength);
            var clampedStart = Math.Clamp(printSelectionStart, 0, textLength);
            DocumentBodyEditor.Select(clampedStart, Math.Clamp(printSelectionLength, 0, textLength - clampedStart));
            // The caret is shown again only if the editor still holds keyboard focus.
            if (DocumentBodyEditor.TextArea.IsKeyboardFocusWithin)
            {
                DocumentBodyEditor.TextArea.Caret.Show();
            }
            printTextView.InvalidateLayer(KnownLayer.Selection);
            printTextView.InvalidateVisual();
        }
    }

    // ----- worksheet Go To -----

    private async Task GoToReferenceAsync(string? reference = null)
    {
        // Needs both an active sheet and a loaded book, otherwise it returns.
        if (_activeSheet is null || Book is null)
        {
            return;
        }

        // With no reference passed in, the user is prompted with the active cell's address as the
        // default, and a null or blank answer cancels silently.
        reference ??= await PromptWindow.AskAsync(
            this,
            "Go To",
            "Reference (for example B12, A1:D20, Sheet2!C3 or a name)",
            SheetGrid.Active.Address);
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }

        reference = reference.Trim();
        IXLRange? range;
        try
        {
            // A reference containing '!' is resolved on the workbook; anything else is resolved on
            // the active sheet. Any exception except OutOfMemoryException counts as unresolved.
            range = reference.Contains('!')
                ? Book.Workbook.Range(reference)
                : _activeSheet.Range(reference);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            range = null;
        }

        // Not a simple A1 reference: maybe it is the name of a cell or a
        // range defined in the workbook.
        if (range is null)
        {
            try
            {
                range = Book.Workbook.Range(reference);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                range = null;
            }
        }

        if (range is null)
        {
            Status($"“{reference}” is not a cell, range or name in this workbook.");
            return;
        }

        // The target sheet is shown before selecting, so the selection and scroll apply to the
        // grid that displays that sheet.
        if (!ReferenceEquals(range.Worksheet, _activeSheet))
        {
            ShowSheet(range.Worksheet);
        }

        var address = range.RangeAddress;
        var block = new CellBlock(address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber,
            address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);
        // A single cell goes through Select, and a larger block goes through SelectBlock. Either
        // way the view scrolls to the block's top-left cell.
        if (block.CellCount == 1)
        {
            SheetGrid.Select(new CellRef(block.FirstRow, block.FirstColumn));
        }
        else
        {
            SheetGrid.SelectBlock(block);
        }

        SheetGrid.ScrollIntoView(new CellRef(block.FirstRow, block.FirstColumn));
        SheetGrid.Focus();
        // The sheet-name prefix appears only if the range's worksheet still differs from
        // _activeSheet once ShowSheet has run.
        Status(
            $"Went to {(ReferenceEquals(range.Worksheet, _activeSheet) ? string.Empty : range.Worksheet.Name + "!")}{block.Address}.");
    }

    // ----- inserting clipboard contents / plain text paste -----

    /// <summary>
    /// Pastes the system clipboard into the document body. A copy made
    /// earlier in TriEdit keeps its attribute runs, another application's
    /// RTF copy is imported with its formatting, plain text is inserted as
    /// text, and a clipboard holding only an image inserts it as an image
    /// object.
    /// </summary>
    private async Task PasteTextFromClipboardAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // The target range is captured before any await, so it reflects the selection at the
        // moment the paste started.
        var (insertIndex, removeLength) = DocumentSelection();
        var text = await clipboard.TryGetTextAsync();
        // If the clipboard still holds exactly the text of a TriEdit copy,
        // reuse its attribute runs instead of re-typing with the caret format.
        RichFragment? fragment = null;
        // Both sides are newline-normalized so a change in line endings during the clipboard round
        // trip still matches. A null _clipboardFragmentText compares as empty.
        if (_clipboardFragment is not null && text is not null
            && NormalizeNewLines(text) == NormalizeNewLines(_clipboardFragmentText ?? string.Empty))
        {
            fragment = _clipboardFragment;
        }
        else
        {
            // Another application's rich copy carries the text plus its
            // formatting as RTF. Import it as a fragment, exactly as the
            // in-process clipboard path does.
            try
            {
                // RTF is accepted only when it starts with "{\rtf". Its string is turned into
                // Latin-1 bytes for RtfFormat.Read, and any failure falls back to plain text.
                var rtfText = await clipboard.TryGetValueAsync(
                    DataFormat.CreateStringPlatformFormat(RtfClipboardName));
                if (!string.IsNullOrWhiteSpace(rtfText) && rtfText.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal))
                {
                    var rich = RtfFormat.Read(System.Text.Encoding.Latin1.GetBytes(rtfText));
                    fragment = RichTextState.FragmentFrom(rich);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                fragment = null;
            }
        }

        // The image path is tried only when there is no fragment and the text is null or empty; a
        // successful insert returns early.
        if (fragment is null && string.IsNullOrEmpty(text))
        {
            // No formatted content and no usable text. If the clipboard holds
            // an image, bring it in as a document image object.
            try
            {
                using var bitmap = await clipboard.TryGetBitmapAsync();
                if (bitmap is not null)
                {
                    using var buffer = new MemoryStream();
                    bitmap.Save(buffer);
                    var bytes = buffer.ToArray();
                    // The fit width is the editor width in points minus 2, never below 72. For
                    // example, 500 points gives 498.
                    var fitWidth = Math.Max(72, DocumentUnits.PixelsToPoints(DocumentBodyEditor.Width) - 2);
                    var (width, height) = ImageFiles.NaturalSize(bytes, fitWidth);
                    InsertObjectAtSelection(new ImageObject(bytes, "image/png", width, height));
                    return;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Bitmap decode unsupported here: nothing to insert.
            }
        }

        var textDocument = DocumentBodyEditor.Document;
        // RunUpdate groups the removal and the insertion into one document update.
        using (textDocument.RunUpdate())
        {
            if (removeLength > 0)
            {
                textDocument.Remove(insertIndex, removeLength);
            }

            if (fragment is not null)
            {
                // Re-type the copied attribute runs so the formatting
                // survives the paste intact.
                _richText.InsertFragment(insertIndex, fragment);
                DocumentBodyEditor.CaretOffset = insertIndex + fragment.Text.Length;
            }
            else if (!string.IsNullOrEmpty(text))
            {
                // U+FFFC characters become spaces, so pasted plain text brings no object
                // replacement characters into the body.
                var normalized = NormalizeNewLines(text).Replace('\uFFFC', ' ');
                textDocument.Insert(insertIndex, normalized);
                DocumentBodyEditor.CaretOffset = insertIndex + normalized.Length;
            }
        }

        DocumentBodyEditor.Focus();
    }

    /// <summary>
    /// Inserts the text of a chosen file at the caret of the editor that
    /// currently has focus.
    /// </summary>
    private async Task InsertTextFileAsync(string path, MainWindowViewModel viewModel, object? editor)
    {
        string text;
        try
        {
            // Only I/O and access errors are reported in the ribbon status; any other exception
            // propagates to the caller.
            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            viewModel.SetRibbonStatus($"Could not read {Path.GetFileName(path)}: {ex.Message}");
            return;
        }

        // Trailing newlines are trimmed after normalization, so "a\nb\n\n" is inserted as "a\nb".
        text = NormalizeNewLines(text).TrimEnd('\n').Replace('\uFFFC', ' ');
        // A focused worksheet cell TextBox has its selection replaced. The document body is used
        // only when it is the editor and the document view is visible.
        if (editor is TextBox worksheetCell)
        {
            worksheetCell.SelectedText = text;
        }
        else if (IsDocumentEditor(editor) && viewModel.IsDocumentVisible)
        {
            var (insertIndex, removeLength) = DocumentSelection();
            var textDocument = DocumentBodyEditor.Document;
            using (textDocument.RunUpdate())
            {
                if (removeLength > 0)
                {
                    textDocument.Remove(insertIndex, removeLength);
                }

                // The inserted text takes the format _richText reports for typing at the insert
                // position, not the formatting of any removed selection.
                _richText.SetPendingFormat(insertIndex, _richText.TypingFormat(insertIndex));
                textDocument.Insert(insertIndex, text);
            }

            DocumentBodyEditor.CaretOffset = insertIndex + text.Length;
            DocumentBodyEditor.Focus();
        }
        else
        {
            viewModel.SetRibbonStatus("Click inside an editable area first.");
            return;
        }

        // Only the two insert branches reach this success status.
        viewModel.SetRibbonStatus($"Inserted {Path.GetFileNameWithoutExtension(path)}.", true);
    }

    /// <summary>
    /// Pastes the clipboard with formatting stripped: only its plain text is
    /// inserted, even when the clipboard also carries formatted content.
    /// </summary>
    private async Task PasteTextOnlyFromClipboardAsync(MainWindowViewModel viewModel, object? editor)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // A missing clipboard is treated the same as an empty one.
        var text = clipboard is null ? null : await clipboard.TryGetTextAsync();
        if (string.IsNullOrEmpty(text))
        {
            viewModel.SetRibbonStatus("There is no text on the clipboard.");
        }
        else if (editor is TextBox worksheetCell)
        {
            // A worksheet cell receives the clipboard text unchanged, without newline
            // normalization.
            worksheetCell.SelectedText = text;
            viewModel.SetRibbonStatus("Pasted as text only.", true);
        }
        else if (editor is TextEditor textEditor && textEditor == DocumentBodyEditor)
        {
            var (insertIndex, removeLength) = DocumentSelection();
            var normalized = NormalizeNewLines(text).Replace('\uFFFC', ' ');
            var textDocument = DocumentBodyEditor.Document;
            using (textDocument.RunUpdate())
            {
                if (removeLength > 0)
                {
                    textDocument.Remove(insertIndex, removeLength);
                }

                // As with a file insert, the text takes the typing format at the insert point, so
                // the clipboard's own formatting is ignored.
                _richText.SetPendingFormat(insertIndex, _richText.TypingFormat(insertIndex));
                textDocument.Insert(insertIndex, normalized);
            }

            DocumentBodyEditor.CaretOffset = insertIndex + normalized.Length;
            DocumentBodyEditor.Focus();
            viewModel.SetRibbonStatus("Pasted as text only.", true);
        }
        else
        {
            viewModel.SetRibbonStatus("Click inside an editable area first.");
        }
    }
}
