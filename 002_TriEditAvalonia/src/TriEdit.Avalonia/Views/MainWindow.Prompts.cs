/*
 * Gathers user choices through prompt dialogs and applies them: a highlight rule for the selected
 * cells, a sort of the data block around the active cell, or an edit to an object embedded in a
 * document. Each method stops early when there is nothing to act on or the dialog returns null,
 * which is how a cancel is handled. Answers come back as a string array in the same order as the
 * fields passed in, and the code reads them by position, so field order and answer indexes must
 * change together. The changes themselves are made by other members of the window, such as
 * AddHighlightRule, RunStructureChange and ReplaceDocumentObject.
 */
using System.Globalization;
using Avalonia.Controls;
using ClosedXML.Excel;
using TriEdit.Avalonia.Spreadsheets;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Avalonia.Views;

public partial class MainWindow : Window, IPresentationEditorBridge, IDocumentEditorBridge, IWorkbookEditorBridge
{
    #region Highlight rules, sorting and document objects

    /// <summary>Asks for the values of a highlight rule of the given kind and the look to apply, then adds the rule.</summary>
    private async Task PromptHighlightRuleAsync(string kind)
    {
        if (_activeSheet is null)
            return;

        // The selection is narrowed by ClampToUsedOrSelf before its cells are read, and the result
        // is used only to gather sample numbers for the suggested thresholds.
        CellBlock block = ClampToUsedOrSelf(SheetGrid.Selection);
        string[] looks = HighlightLooks.Select(look => look.Item1).ToArray();
        // Only cells whose value is a number are kept, so text and blank cells drop out and the
        // list can be empty.
        List<double> numbers = CellsIn(_activeSheet, block)
            .Select(WorkbookDocument.SafeValue)
            .Where(value => value.IsNumber)
            .Select(value => value.GetNumber())
            .ToList();
        // The active cell's text becomes the default for the Equal To and Text that Contains
        // fields.
        string activeText = WorkbookDocument.SafeText(_activeSheet.Cell(SheetGrid.Active.Row, SheetGrid.Active.Column));

        // Each kind maps to a title, a prompt and its value fields. Any kind not listed falls
        // through to Below Average. Between suggests thresholds at the 0.25 and 0.75 fractions of
        // the numbers, and the two average kinds ask for no values at all.
        var (title, prompt, fields) = kind switch
        {
            "Greater Than" => ("Greater Than", "Format cells that are GREATER THAN:",
                new PromptField[] { new PromptField("Value", SuggestedThreshold(numbers, 0.5), false, null, "") }),
            "Less Than" => ("Less Than", "Format cells that are LESS THAN:",
                new PromptField[] { new PromptField("Value", SuggestedThreshold(numbers, 0.5), false, null, "") }),
            "Between" => ("Between", "Format cells that are BETWEEN:",
                new PromptField[]
                {
                    new PromptField("From", SuggestedThreshold(numbers, 0.25), false, null, ""),
                    new PromptField("To", SuggestedThreshold(numbers, 0.75), false, null, "")
                }),
            "Equal To" => ("Equal To", "Format cells that are EQUAL TO:",
                new PromptField[] { new PromptField("Value", activeText, false, null, "") }),
            "Text that Contains" => ("Text That Contains", "Format cells that contain the text:",
                new PromptField[] { new PromptField("Text", activeText, false, null, "") }),
            "A Date Occurring" => ("A Date Occurring", "Format cells that contain a date occurring:",
                new PromptField[] { new PromptField("Date", DatePeriods[1], false, DatePeriods, "") }),
            "Duplicate Values" => ("Duplicate Values", "Format cells that contain:",
                new PromptField[] { new PromptField("Values", "Duplicate", false, ["Duplicate", "Unique"], "") }),
            "Top Items" => ("Top 10 Items", "Format cells that rank in the TOP:",
                new PromptField[] { new PromptField("Number of items", "10", false, null, "") }),
            "Top Percent" => ("Top 10%", "Format cells that rank in the TOP (percent):",
                new PromptField[] { new PromptField("Percent", "10", false, null, "") }),
            "Bottom Items" => ("Bottom 10 Items", "Format cells that rank in the BOTTOM:",
                new PromptField[] { new PromptField("Number of items", "10", false, null, "") }),
            "Bottom Percent" => ("Bottom 10%", "Format cells that rank in the BOTTOM (percent):",
                new PromptField[] { new PromptField("Percent", "10", false, null, "") }),
            "Above Average" => ("Above Average", "Format cells that are ABOVE AVERAGE for the selected range.", Array.Empty<PromptField>()),
            _ => ("Below Average", "Format cells that are BELOW AVERAGE for the selected range.", Array.Empty<PromptField>())
        };

        // A "with" field is always appended last, offering the highlight looks and defaulting to
        // the first one.
        string[]? answers = await PromptWindow.ShowAsync(this, title, prompt,
            [.. fields, new PromptField("with", looks[0], false, looks, "")], "OK");
        if (answers is null)
            return;

        // The last answer is the look and the rest are the rule's values. For Between, the answers
        // [from, to, look] split into the values [from, to] and the look.
        AddHighlightRule(kind, answers[..^1], answers[^1]);
    }

    /// <summary>Sorts the block of data around the active cell by one or two of its columns.</summary>
    private async Task SortRegionAsync()
    {
        if (_activeSheet is null)
            return;

        CellBlock region = CurrentRegion();
        // A region of one cell or none is treated as not being a block of data.
        if (region.CellCount <= 1)
        {
            Status("Click inside a block of data to sort it.", false);
            return;
        }

        IXLWorksheet sheet = _activeSheet;
        bool header = HasHeaderRow(region);
        // Column labels are the header row's text when a header is detected, or otherwise the
        // column letter, such as "Column C".
        List<string> columns = Enumerable.Range(region.FirstColumn, region.ColumnCount)
            .Select(column => header
                ? WorkbookDocument.SafeText(sheet.Cell(region.FirstRow, column))
                : $"Column {XLHelper.GetColumnLetterFromNumber(column)}")
            .ToList();
        string[] orders = ["A to Z (smallest to largest)", "Z to A (largest to smallest)"];
        // The active column is clamped into the region to preselect the first sort column. For a
        // region spanning columns 3 to 6 with the active cell in column 8, the clamp gives 6 and
        // the index is 3.
        int activeIndex = Math.Clamp(SheetGrid.Active.Column, region.FirstColumn, region.LastColumn) - region.FirstColumn;

        string[]? answers = await PromptWindow.ShowAsync(this, "Sort", $"Sort {region.Address} by one or two columns.",
            [
                new PromptField("Sort by", columns[activeIndex], false, columns, ""),
                new PromptField("Order", orders[0], false, orders, ""),
                new PromptField("Then by", "(none)", false, ["(none)", .. columns], ""),
                new PromptField("Order", orders[0], false, orders, ""),
                new PromptField("My data has headers", header ? "Yes" : "No", false, ["Yes", "No"], "")
            ], "Sort");
        if (answers is null)
            return;

        // The user's answer overrides the detected header, so the header row is dropped only when
        // they confirm it.
        bool hasHeaders = answers[4] == "Yes";
        // With headers, the data starts one row down. A region on rows 2 to 10 becomes data on
        // rows 3 to 10.
        CellBlock data = hasHeaders ? region with { FirstRow = region.FirstRow + 1 } : region;
        // A region that is only a header row leaves no data to sort.
        if (data.RowCount < 1)
            return;

        // Each key is the column's 1-based position within the range plus its direction. The third
        // column sorted Z to A gives "3 DESC", and keys are joined with ", " into the sort string
        // passed to the range's Sort call.
        List<string> keys =
        [
            (columns.IndexOf(answers[0]) + 1).ToString(CultureInfo.InvariantCulture) + (answers[1] == orders[0] ? " ASC" : " DESC")
        ];
        if (answers[2] != "(none)")
        {
            // The second key is added only when its label is found in the column list.
            int thenIndex = columns.IndexOf(answers[2]);
            if (thenIndex >= 0)
                keys.Add((thenIndex + 1).ToString(CultureInfo.InvariantCulture) + (answers[3] == orders[0] ? " ASC" : " DESC"));
        }

        // The sort goes through RunStructureChange together with a label and a status message that
        // names the second column only when a second key was used.
        RunStructureChange("Sort",
            () => sheet.Range(data.FirstRow, data.FirstColumn, data.LastRow, data.LastColumn).Sort(string.Join(", ", keys)),
            $"Sorted by {answers[0]}{(keys.Count > 1 ? ", then " + answers[2] : string.Empty)}.");
    }

    /// <summary>Opens the editor that fits an object embedded in the document and puts the edited object in its place.</summary>
    private async Task EditDocumentObjectAsync(DocumentObject documentObject)
    {
        // Every branch needs the view model, either for status messages, fonts or the source list.
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        switch (documentObject)
        {
            case ImageObject image:
            {
                string[]? answers = await PromptWindow.ShowAsync(this, "Picture", "Sizes are in points (72 points = 1 inch).",
                    [
                        new PromptField("Width", image.WidthPoints.ToString("0", CultureInfo.CurrentCulture), false, null, ""),
                        new PromptField("Height", image.HeightPoints.ToString("0", CultureInfo.CurrentCulture), false, null, ""),
                        new PromptField("Alt text", image.Description, false, null, "")
                    ], "OK");
                if (answers is null)
                    return;

                // A value that does not parse keeps the current size, and the result is clamped to
                // 4 to 2000 points, so "5000" becomes 2000.
                double width = Math.Clamp(ParseDouble(answers[0], image.WidthPoints), 4d, 2000d);
                double height = Math.Clamp(ParseDouble(answers[1], image.HeightPoints), 4d, 2000d);
                ReplaceDocumentObject(image, image with { WidthPoints = width, HeightPoints = height, Description = answers[2] });
                break;
            }
            case ChartObject chart:
            {
                string[]? answers = await PromptWindow.ShowAsync(this, "Chart Data", "One category per line: name, then a value for each series.",
                    [
                        new PromptField("Chart type", chart.Chart.Kind.ToString(), false, ["Column", "Bar", "Line", "Pie"], ""),
                        new PromptField("Title", chart.Chart.Title, false, null, ""),
                        new PromptField("Data", ChartToText(chart.Chart), true, null, "")
                    ], "OK");
                if (answers is null)
                    return;

                // The chart type comes from a fixed list of four names that Enum.Parse turns into
                // a ChartKind. A null result from ParseChart leaves the chart unchanged and shows
                // a status message.
                ChartModel? model = ParseChart(Enum.Parse<ChartKind>(answers[0]), answers[1], answers[2]);
                if (model is not null)
                    ReplaceDocumentObject(chart, chart with { Chart = model });
                else
                    viewModel.SetRibbonStatus("The chart data needs a header line and at least one row.", false);
                break;
            }
            case ShapeObject shape:
            {
                ShapeModel? edited = await ShapeDialog.ShowAsync(this, shape.Shape, viewModel.DocumentFontFamilies, true);
                // Nothing is replaced when the dialog is cancelled or the shape comes back equal
                // to the current one.
                if (edited is null || edited == shape.Shape)
                    return;

                // The edited shape is wrapped in a new object that carries over the old object's
                // Format.
                ReplaceDocumentObject(shape, new ShapeObject(edited) { Format = shape.Format });
                break;
            }
            case FootnoteObject footnote:
            {
                string? text = await PromptWindow.AskAsync(this, "Footnote", "Footnote text", footnote.NoteText, true);
                if (text is null)
                    return;

                // Clearing the text to blank removes the footnote instead of leaving an empty one.
                if (string.IsNullOrWhiteSpace(text))
                    DeleteDocumentObject(footnote);
                else
                    ReplaceDocumentObject(footnote, footnote with { NoteText = text.Trim() });
                break;
            }
            case CitationObject citation:
            {
                // The citation points to its source by tag, so the source is looked up by that
                // tag.
                CitationSource? existing = viewModel.Sources.FirstOrDefault(source => source.Tag == citation.SourceTag);
                CitationSource? edited = await EditSourceAsync(existing);
                if (edited is null)
                    return;

                // A new source is given the citation's tag so the two stay linked. An existing
                // source is replaced at the same position in the list.
                if (existing is null)
                    viewModel.Sources.Add(edited with { Tag = citation.SourceTag });
                else
                    viewModel.Sources[viewModel.Sources.IndexOf(existing)] = edited;
                // Objects that depend on the sources are refreshed after the change.
                RefreshDynamicObjects();
                viewModel.SetRibbonStatus("Source updated.", true);
                break;
            }
            case BibliographyObject:
                // A bibliography has no single editor of its own, so the full source manager is
                // opened instead.
                await ManageSourcesAsync(viewModel);
                break;
            case ColumnsObject columns:
            {
                string[]? answers = await PromptWindow.ShowAsync(this, "Columns", null,
                    [
                        new PromptField("Number of columns", columns.ColumnCount.ToString(CultureInfo.InvariantCulture), false, ["2", "3", "4"], ""),
                        new PromptField("Text", columns.Text, true, null, "")
                    ], "OK");
                if (answers is null)
                    return;

                // A column count that does not parse falls back to 2, and CRLF line breaks in the
                // text are turned into LF.
                ReplaceDocumentObject(columns, columns with
                {
                    ColumnCount = ParseInt(answers[0], 2),
                    Text = answers[1].Replace("\r\n", "\n", StringComparison.Ordinal)
                });
                break;
            }
        }
    }

    #endregion
}
