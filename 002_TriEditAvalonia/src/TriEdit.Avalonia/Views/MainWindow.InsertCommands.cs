using AvaloniaEdit;
using AvaloniaEdit.Document;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TriEdit.Avalonia.ViewModels;
using TriEdit.Core.Documents;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Models;

namespace TriEdit.Avalonia.Views;

/// <summary>
/// Inserting the Word-specific kinds of object into a document: things Notepad cannot draw at all.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Inserting a picture puts the picture where the insertion point is.
    /// </summary>
    private async Task InsertPictureAsync(MainWindowViewModel viewModel)
    {
        // A cancelled picker gives an empty path and inserts nothing.
        var path = await PickImageFileAsync("Insert picture");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            var (width, height) = ImageFiles.NaturalSize(bytes, BodyWidthPoints);
            InsertObjectAtSelection(new ImageObject(bytes, ImageFiles.ContentType(bytes), width, height) { Description = Path.GetFileNameWithoutExtension(path) });
            viewModel.SetRibbonStatus("Picture inserted. Right-click it for size options.", true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            viewModel.SetRibbonStatus("That picture could not be read: " + exception.Message, false);
        }
    }

    /// <summary>
    /// A table is built by giving it its size - a grid of boxes is never blank so that you have to find the button.
    /// </summary>
    private async Task InsertTableAsync(MainWindowViewModel viewModel)
    {
        var values = await PromptWindow.ShowAsync(this, "Insert Table", null,
        [
            new("Columns", "3"),
            new("Rows", "3"),
            new("Header row", "Yes", Options: ["Yes", "No"])
        ], "Insert");
        if (values is null)
        {
            return;
        }

        // Unparsable counts fall back to 3 and are then clamped to 1–12 columns and 1–100 rows. So
        // "0" gives 1, and "40" columns gives 12.
        var columns = Math.Clamp(ParseInt(values[0], 3), 1, 12);
        var rows = Math.Clamp(ParseInt(values[1], 3), 1, 100);
        var model = TableModel.Create(rows, columns);
        // The header row is on only for the exact option text "Yes".
        model.HeaderRow = values[2] == "Yes";
        InsertParagraphObject(new TableObject(model));
        viewModel.SetRibbonStatus("Table inserted. Click a cell to type; right-click for rows and columns.", true);
    }

    /// <summary>
    /// A chart is shown from numbers by the chart itself, so the user only ever names the series
    /// and the data - one category per line, one value per series after the first.
    /// </summary>
    private async Task InsertChartAsync(MainWindowViewModel viewModel)
    {
        // The sample uses the same comma format ParseChart reads, so it inserts as it stands.
        const string Sample = "Category, Series 1, Series 2\nQ1, 4.3, 2.4\nQ2, 2.5, 4.4\nQ3, 3.5, 1.8\nQ4, 4.5, 2.8";
        var values = await PromptWindow.ShowAsync(this, "Insert Chart", "Type the data with one category per line: name, then a value for each series.",
        [
            new("Chart type", "Column", Options: ["Column", "Bar", "Line", "Pie"]),
            new("Title", "Chart Title"),
            new("Data", Sample, Multiline: true)
        ], "Insert");
        if (values is null)
        {
            return;
        }

        var chart = ParseChart(Enum.Parse<ChartKind>(values[0]), values[1], values[2]);
        if (chart is null)
        {
            viewModel.SetRibbonStatus("The chart data needs a header line and at least one row of numbers.", false);
            return;
        }

        // Width is the body width capped at 432 points. Height is fixed at 252.
        InsertParagraphObject(new ChartObject(chart, Math.Min(BodyWidthPoints, 432), 252));
        viewModel.SetRibbonStatus("Chart inserted. Double-click it to change the data.", true);
    }

    /// <summary>
    /// Reads a header line and one or more data rows, ignoring blank lines. The header's first cell
    /// labels the category column and is dropped. Each remaining cell names a series.
    /// </summary>
    internal static ChartModel? ParseChart(ChartKind kind, string title, string data)
    {
        var lines = DocumentText.SplitLines(data).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (lines.Count < 2)
        {
            return null;
        }

        // The delimiter is chosen from the header alone and used for every row. It is tab if the
        // header has one, semicolon only when the header has no comma, and otherwise comma.
        var delimiter = lines[0].Contains('\t') ? '\t' : lines[0].Contains(';') && !lines[0].Contains(',') ? ';' : ',';
        var names = lines[0].Split(delimiter).Select(cell => cell.Trim()).Skip(1).ToList();
        // A header with only the category cell still yields one series, so the first value of each
        // row is read.
        if (names.Count == 0)
        {
            names.Add("Series 1");
        }

        var categories = new List<string>();
        var values = names.Select(_ => new List<double>()).ToList();
        foreach (var row in lines.Skip(1))
        {
            var cells = row.Split(delimiter).Select(cell => cell.Trim()).ToList();
            // Split always returns at least one cell, so every row gives a category.
            categories.Add(cells[0]);
            for (var index = 0; index < names.Count; index++)
            {
                // Missing cells count as 0, and cells past the last series are ignored. Example:
                // with two series, "Q1, 4.3" records 4.3 and 0.
                var cell = index + 1 < cells.Count ? cells[index + 1] : "0";
                // The user's culture is tried first, then invariant. Anything that fails both
                // becomes 0.
                values[index].Add(double.TryParse(cell, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var number)
                    || double.TryParse(cell, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)
                    ? number : 0);
            }
        }

        return new ChartModel(kind, title.Trim(), categories, names.Select((name, index) => new ChartSeries(name, values[index])).ToList());
    }

    /// <summary>
    /// The data exactly as it is typed into the Insert Chart box, so double-clicking a chart shows
    /// the data rather than making the user work out how to retype a whole table of numbers.
    /// </summary>
    internal static string ChartToText(ChartModel chart)
    {
        // Always written with ", " and invariant numbers, which ParseChart reads back through its
        // invariant fallback.
        var lines = new List<string> { string.Join(", ", new[] { "Category" }.Concat(chart.Series.Select(series => series.Name))) };
        for (var index = 0; index < chart.Categories.Count; index++)
        {
            lines.Add(string.Join(", ", new[] { chart.Categories[index] }.Concat(chart.Series.Select(series =>
                index < series.Values.Count ? series.Values[index].ToString(System.Globalization.CultureInfo.InvariantCulture) : "0"))));
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Each shape is offered at a ready-made size and inserted where the insertion point is.
    /// </summary>
    private void ShowShapesMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 230);
        panel.Children.Add(CreateMenuTitle("Shapes"));
        (string glyph, string label, ShapeKind kind, double width, double height)[] shapes =
        [
            ("▭", "Rectangle", ShapeKind.Rectangle, 90, 54), ("▢", "Rounded rectangle", ShapeKind.RoundedRectangle, 90, 54),
            ("◯", "Oval", ShapeKind.Ellipse, 72, 54), ("△", "Triangle", ShapeKind.Triangle, 66, 56),
            ("➜", "Arrow", ShapeKind.Arrow, 90, 36), ("☆", "Star", ShapeKind.Star, 60, 60), ("╱", "Line", ShapeKind.Line, 108, 2)
        ];
        foreach (var (glyph, label, kind, width, height) in shapes)
        {
            panel.Children.Add(CreateMenuButton(glyph, label, () =>
            {
                flyout.Hide();
                InsertObjectAtSelection(new ShapeObject(new ShapeModel(kind, width, height)));
                viewModel.SetRibbonStatus(label + " inserted. Drag its handles to resize it; double-click it to add text.", true);
            }));
        }

        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// Columns turn the text they are over into columns that fill down one and then start the next, so
    /// the separate thing here is not a button per width but typing the text that is meant to be there.
    /// </summary>
    private async Task InsertColumnsAsync(MainWindowViewModel viewModel)
    {
        var (start, length) = DocumentSelection();
        // The selected text is read before the dialog opens, while the selection is still known.
        var existing = length > 0 ? DocumentBodyEditor.Document.GetText(start, length) : string.Empty;
        var values = await PromptWindow.ShowAsync(this, "Columns", length > 0 ? "The selected text will be set in columns." : "Type the text to set in columns. It flows from one column into the next.",
        [
            new("Number of columns", "2", Options: ["2", "3", "4"]),
            new("Text", existing.Replace('\uFFFC'.ToString(), string.Empty, StringComparison.Ordinal), Multiline: true)
        ], "Apply");
        if (values is null)
        {
            return;
        }

        // Falls back to 2. The value is not clamped beyond the dialog's own options.
        var count = ParseInt(values[0], 2);
        var document = DocumentBodyEditor.Document;
        // A single document update, so removing the selection and inserting the columns undo as
        // one step.
        using (document.RunUpdate())
        {
            if (length > 0)
            {
                document.Remove(start, length);
                // The caret goes to where the selection began, so the columns take its place.
                DocumentBodyEditor.CaretOffset = start;
            }
            InsertParagraphObject(new ColumnsObject(count, values[1].Replace("\r\n", "\n", StringComparison.Ordinal)));
        }

        viewModel.SetRibbonStatus($"{count} columns applied. Double-click them to edit the text.", true);
    }

    /// <summary>
    /// A theme changes the look of the whole document - body text and headings together -
    /// because those move between documents as a set, not one property at a time.
    /// </summary>
    private void ShowThemesMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 260);
        panel.Children.Add(CreateMenuTitle("Themes"));
        foreach (var theme in DocumentThemes.All)
        {
            panel.Children.Add(CreateMenuButton(theme.Name == viewModel.ThemeName ? "✓" : "◐",
                $"{theme.Name}  ({theme.HeadingFont} / {theme.BodyFont})", () =>
                {
                    flyout.Hide();
                    viewModel.SetTheme(theme.Name);
                }));
        }

        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// A set list of colours rather than a colour input.
    /// </summary>
    private void ShowPageColorMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 240);
        panel.Children.Add(CreateMenuTitle("Page Color"));
        var swatches = new WrapPanel();
        (string Name, string Color)[] colors =
        [
            ("Cream", "#FFF8E7"), ("Light yellow", "#FFF2CC"), ("Light green", "#E2EFD9"), ("Light blue", "#DEEBF6"),
            ("Light grey", "#F2F2F2"), ("Lavender", "#E8E2F4"), ("Peach", "#FBE5D5"), ("Mint", "#DFF5EC")
        ];
        foreach (var (name, color) in colors)
        {
            swatches.Children.Add(CreateColorButton(Color.Parse(color), name, () =>
            {
                flyout.Hide();
                viewModel.SetPageColor(color);
            }));
        }

        panel.Children.Add(swatches);
        panel.Children.Add(CreateMenuButton("✕", "No Color", () =>
        {
            flyout.Hide();
            viewModel.SetPageColor(null);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// A watermark is the few common ones to pick from and then any text of the person's own.
    /// </summary>
    private void ShowWatermarkMenu(Control anchor, MainWindowViewModel viewModel)
    {
        var flyout = new Flyout();
        var panel = CreateMenuPanel(width: 240);
        panel.Children.Add(CreateMenuTitle("Watermark"));
        foreach (var text in new[] { "CONFIDENTIAL", "DRAFT", "SAMPLE", "DO NOT COPY", "URGENT" })
        {
            panel.Children.Add(CreateMenuButton(viewModel.Watermark?.Text == text ? "✓" : "◇", text, () =>
            {
                flyout.Hide();
                // Preset watermarks are always light grey and diagonal.
                viewModel.SetWatermark(new Watermark(text, "#C8C8C8", true));
            }));
        }

        panel.Children.Add(CreateMenuButton("✎", "Custom Watermark…", async () =>
        {
            flyout.Hide();
            var values = await PromptWindow.ShowAsync(this, "Custom Watermark", null,
            [
                new("Text", viewModel.Watermark?.Text ?? "CONFIDENTIAL"),
                new("Layout", viewModel.Watermark?.Diagonal == false ? "Horizontal" : "Diagonal", Options: ["Diagonal", "Horizontal"]),
                new("Colour", viewModel.Watermark?.Color ?? "#C8C8C8", Hint: "#RRGGBB")
            ], "OK");
            // Blank text leaves the watermark unchanged rather than clearing it.
            if (values is not null && !string.IsNullOrWhiteSpace(values[0]))
            {
                // A colour that does not normalise falls back to the default grey.
                viewModel.SetWatermark(new Watermark(values[0].Trim(), DocumentUnits.NormalizeColor(values[2]) ?? "#C8C8C8", values[1] == "Diagonal"));
            }
        }));
        panel.Children.Add(CreateMenuSeparator());
        panel.Children.Add(CreateMenuButton("✕", "Remove Watermark", () =>
        {
            flyout.Hide();
            viewModel.SetWatermark(null);
        }));
        ShowMenuFlyout(anchor, panel, flyout);
    }

    /// <summary>
    /// The contents is built from the document's headings, so it goes where the people writing with
    /// headings expect it to be found.
    /// </summary>
    private void InsertTableOfContents(MainWindowViewModel viewModel)
    {
        InsertParagraphObject(new TableOfContentsObject(3));
        // The status depends on whether any heading entries exist yet.
        viewModel.SetRibbonStatus(BuildContentsEntries().Count == 0 ? "Table of contents inserted. Apply Heading styles to your headings to fill it." : "Table of contents inserted. Click an entry to go to that heading.", true);
    }

    /// <summary>
    /// A footnote is text at the foot of its own page, so what is inserted in the text is only a mark
    /// and the writing of it is asked for in one place.
    /// </summary>
    private async Task InsertFootnoteAsync(MainWindowViewModel viewModel)
    {
        var text = await PromptWindow.AskAsync(this, "Insert Footnote", "Footnote text", string.Empty, true);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // A footnote is numbered where it falls; placing it at the end of the selection keeps the
        // selection after it rather than dropping a footnote on top of whatever was selected.
        var at = DocumentBodyEditor.SelectionLength > 0
            ? DocumentBodyEditor.SelectionStart + DocumentBodyEditor.SelectionLength : DocumentBodyEditor.CaretOffset;
        // The selection is collapsed so the inserted mark does not replace selected text.
        DocumentBodyEditor.Select(at, 0);
        InsertObjectAtSelection(new FootnoteObject(text.Trim()));
        viewModel.SetRibbonStatus("Footnote inserted. It is printed at the bottom of its page.", true);
    }

    /// <summary>
    /// A citation names a source from the document's own list; adding one is part of the same step,
    /// so the list fills itself out as sources are cited rather than being managed in a second place
    /// first and remembered to have been managed.
    /// </summary>
    private async Task InsertCitationAsync(MainWindowViewModel viewModel)
    {
        // The first entry is always "Add a new source…", so names[1] is the first real source. It
        // is used only when sources exist.
        var names = new List<string> { "Add a new source…" };
        names.AddRange(viewModel.Sources.Select(source => $"{source.Tag}: {source.Author} — {source.Title}"));

        string? tag = null;
        if (viewModel.Sources.Count > 0)
        {
            var values = await PromptWindow.ShowAsync(this, "Insert Citation", null, [new("Source", names[1], Options: names)], "Insert");
            if (values is null)
            {
                return;
            }
            // The tag is the label text before its first colon, matching how the labels above are
            // built.
            tag = values[0] == "Add a new source…" ? null : values[0][..values[0].IndexOf(':')];
        }

        // With no sources yet, or when the add entry is chosen, a source is created and added to
        // the list before the citation is inserted.
        if (tag is null)
        {
            var source = await EditSourceAsync(null);
            if (source is null)
            {
                return;
            }
            viewModel.Sources.Add(source);
            tag = source.Tag;
        }

        var at = DocumentBodyEditor.SelectionLength > 0
            ? DocumentBodyEditor.SelectionStart + DocumentBodyEditor.SelectionLength : DocumentBodyEditor.CaretOffset;
        // Collapsed to the end of the selection, as for a footnote, so selected text stays in
        // place.
        DocumentBodyEditor.Select(at, 0);
        InsertObjectAtSelection(new CitationObject(tag));
        // Refreshed after both the source list and the text have changed.
        RefreshDynamicObjects();
        viewModel.SetRibbonStatus("Citation inserted.", true);
    }

    /// <summary>
    /// A tag is what the citation refers to it by; it is read off the author and year so that
    /// it means something to whoever reads the text, and it is always made unique.
    /// </summary>
    private async Task<CitationSource?> EditSourceAsync(CitationSource? source)
    {
        var values = await PromptWindow.ShowAsync(this, source is null ? "Create Source" : "Edit Source",
            "Write authors as \"Last, First\"; separate several with \";\".",
        [
            new("Author", source?.Author ?? string.Empty),
            new("Title", source?.Title ?? string.Empty),
            new("Year", source?.Year ?? DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Publisher", source?.Publisher ?? string.Empty),
            new("Web address", source?.Url ?? string.Empty)
        ], "Save");
        // The dialog counts as cancelled when both author and title are blank.
        if (values is null || (string.IsNullOrWhiteSpace(values[0]) && string.IsNullOrWhiteSpace(values[1])))
        {
            return null;
        }

        // An edited source keeps its tag so existing citations still point to it. Only new sources
        // get a generated tag.
        return new CitationSource(source?.Tag ?? MakeSourceTag(values[0], values[1], values[2]), values[0].Trim(), values[1].Trim(), values[2].Trim())
        {
            Publisher = values[3].Trim(),
            Url = values[4].Trim()
        };
    }

    /// <summary>
    /// Takes up to three letters of the author, or of the title when the author is blank, plus the
    /// last two digits of the year. A number is added until no existing tag matches, ignoring case.
    /// Example: author "Abbot, A." and year "2019" give "Abb19", then "Abb191", then "Abb192". No
    /// letters gives "Src", and a single-digit year adds nothing.
    /// </summary>
    private string MakeSourceTag(string author, string title, string year)
    {
        var letters = new string((string.IsNullOrWhiteSpace(author) ? title : author).Where(char.IsLetter).Take(3).ToArray());
        if (letters.Length == 0)
        {
            letters = "Src";
        }
        var digits = new string(year.Where(char.IsDigit).ToArray());
        var tag = letters + (digits.Length >= 2 ? digits[^2..] : string.Empty);
        var existing = DataContext is MainWindowViewModel viewModel ? viewModel.Sources.Select(source => source.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        var candidate = tag;
        for (var suffix = 1; existing.Contains(candidate); suffix++)
        {
            candidate = tag + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return candidate;
    }

    /// <summary>
    /// Repeats until the dialog is cancelled. The list is rebuilt on each pass, so it shows every
    /// change made so far.
    /// </summary>
    private async Task ManageSourcesAsync(MainWindowViewModel viewModel)
    {
        while (true)
        {
            var names = new List<string> { "Add a new source…" };
            names.AddRange(viewModel.Sources.Select(source => $"{source.Tag}: {source.Author} — {source.Title}"));
            var values = await PromptWindow.ShowAsync(this, "Manage Sources", $"{viewModel.Sources.Count} source(s) in this document.",
            [
                new("Source", names[Math.Min(1, names.Count - 1)], Options: names),
                new("Action", "Edit", Options: ["Edit", "Delete"])
            ], "Go");
            if (values is null)
            {
                break;
            }

            if (values[0] == "Add a new source…")
            {
                var created = await EditSourceAsync(null);
                if (created is not null)
                {
                    viewModel.Sources.Add(created);
                }
                continue;
            }

            var tag = values[0][..values[0].IndexOf(':')];
            var source = viewModel.Sources.FirstOrDefault(item => item.Tag == tag);
            // A tag that no longer matches a source just shows the dialog again.
            if (source is null)
            {
                continue;
            }
            var index = viewModel.Sources.IndexOf(source);

            if (values[1] == "Delete")
            {
                viewModel.Sources.RemoveAt(index);
            }
            else
            {
                var changed = await EditSourceAsync(source);
                if (changed is not null)
                {
                    // Replaced at the same index, so the list keeps its order.
                    viewModel.Sources[index] = changed;
                }
            }
        }

        // Dynamic objects are refreshed once, after the dialog is closed, not after each change.
        RefreshDynamicObjects();
        viewModel.SetRibbonStatus("Sources updated.", true);
    }

    /// <summary>
    /// Trims the text and uses the user's culture. Null or unparsable text gives the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : fallback;

    /// <summary>
    /// The user's culture is tried first, then invariant, so "2.5" still parses where the decimal
    /// separator is a comma.
    /// </summary>
    private static double ParseDouble(string? text, double fallback) =>
        double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value)
            || double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            ? value : fallback;

    /// <summary>
    /// A workbook's own commands (number formats, filling, alignment, row and column size) only exist
    /// while a workbook is on screen; on a text document these names return false so the caller falls
    /// back to reporting that the command is unavailable.
    /// </summary>
    private Task<bool> TryRunWorkbookCommandAsync(string name, Control anchor, MainWindowViewModel viewModel) =>
        viewModel.ActiveDocumentKind != DocumentKind.Spreadsheet ? Task.FromResult(false) : RunWorkbookCommandAsync(name, anchor, viewModel);
}
