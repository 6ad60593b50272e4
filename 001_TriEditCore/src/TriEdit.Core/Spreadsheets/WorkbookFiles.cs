/*
 * Opens spreadsheet bytes as a WorkbookDocument, picking the reader from the content rather than
 * the extension: ZIP data goes through ReadXlsx and then has its charts read separately, compound
 * files go through the legacy binary reader, and anything else is parsed as delimited text. Saving
 * writes one sheet as CSV/TSV, or the whole workbook as .xlsx through ClosedXML. When charts are
 * involved, a second pass with the Open XML SDK replaces the package's chart parts with the
 * document's own Charts list. RemoveSheetFiltersOverTables is a separate in-memory rewrite of a
 * package that drops sheet-level autoFilters on sheets that contain tables.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using System.Globalization;
using System.Xml.Linq;
using TriEdit.Core.FileFormats;
using TriEdit.Core.Documents;
using System.IO.Compression;
using System.Text;

namespace TriEdit.Core.Spreadsheets;

public static partial class WorkbookFiles
{
    /// <summary>
    /// SpreadsheetML main namespace, used to find workbook sheets, sheet autoFilter, tableParts,
    /// definedNames and the worksheet drawing element.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Spreadsheet drawing namespace for the anchors inside drawing parts, read by ReadCharts and
    /// written by Anchor.
    /// </summary>
    private static readonly XNamespace Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    /// <summary>
    /// Opening accepts legacy binary and macro-enabled formats, but SaveExtensions is narrower, so
    /// those files must be saved under another extension.
    /// </summary>
    public static IReadOnlyList<string> OpenExtensions { get; } = [".xlsx", ".xlsm", ".xltx", ".xltm", ".xls", ".xlt", ".csv", ".tsv"];

    public static IReadOnlyList<string> SaveExtensions { get; } = [".xlsx", ".csv", ".tsv"];

    /// <summary>
    /// The comparison is case-insensitive because the extension is lowered. A path with no
    /// extension gives an empty string and returns false.
    /// </summary>
    public static bool CanSave(string path) => SaveExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// The extension is only used to add the macro notice and to choose the tab separator. The
    /// content alone decides the format.
    /// </summary>
    public static WorkbookDocument Open(string path) => Open(File.ReadAllBytes(path), Path.GetExtension(path));

    public static WorkbookDocument Open(byte[] bytes, string extension)
    {
        extension = extension.ToLowerInvariant();
        // ZIP packages start with the "PK" signature. A file renamed to .csv that is really an
        // .xlsx is still read as a workbook.
        if (bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K')
        {
            // ReadXlsx takes bytes by ref, so the chart read below sees whatever bytes it left in
            // that variable.
            var workbook = new WorkbookDocument(ReadXlsx(ref bytes, out var removedTable));
            if (removedTable is not null)
            {
                workbook.ImportNotice = removedTable;
            }

            // Formulas saved without cached values would otherwise show no
            // result.
            CalculateMissingResults(workbook.Workbook);

            try
            {
                // Chart reading failures only set a notice. The cell data already loaded is kept.
                workbook.Charts.AddRange(ReadCharts(bytes));
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or System.Xml.XmlException or IOException)
            {
                workbook.ImportNotice = "The charts in this workbook could not be read.";
            }

            if (extension is ".xlsm" or ".xltm")
            {
                workbook.ImportNotice = "Macros in this workbook are not kept. Save it as a .xlsx workbook.";
            }

            return workbook;
        }

        // Non-ZIP data that CompoundFile.IsCompoundFile accepts is taken as a binary workbook.
        if (CompoundFile.IsCompoundFile(bytes))
        {
            return ReadLegacy(bytes);
        }

        // For non-.tsv input the separator is null, which leaves the choice to Csv.Parse.
        return ReadDelimited(TextEncodings.ReadText(bytes), extension == ".tsv" ? '\t' : null);
    }

    /// <summary>
    /// Returns the rewritten package bytes, or null when the package lacks a workbook or its
    /// relationships, when no sheet qualified, or when the ZIP or XML cannot be read. A duplicate
    /// relationship Id makes ToDictionary throw an ArgumentException, which also ends in null.
    /// </summary>
    public static byte[] RemoveSheetFiltersOverTables(byte[] bytes)
    {
        XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        try
        {
            // The bytes are copied into an expandable stream because Update mode rewrites entries
            // in place.
            using var packageStream = new MemoryStream();
            packageStream.Write(bytes);

            var changedSheetIndexes = new List<int>();
            using (var zip = new ZipArchive(packageStream, ZipArchiveMode.Update, leaveOpen: true))
            {
                if (zip.GetEntry("xl/workbook.xml") is null || zip.GetEntry("xl/_rels/workbook.xml.rels") is null)
                {
                    return null;
                }

                var workbook = ReadEntry("xl/workbook.xml", zip);
                // Maps each relationship Id to its Target, so a sheet's r:id can be resolved to a
                // part path. A missing Id or Target becomes an empty string.
                var workbookRelationships = ReadEntry("xl/_rels/workbook.xml.rels", zip)
                    .Root
                    .Elements(PackageRelationships + "Relationship")
                    .ToDictionary(item => (string)item.Attribute("Id") ?? "", item => (string)item.Attribute("Target") ?? "");
                var sheets = workbook.Root.Element(S + "sheets")?.Elements(S + "sheet").ToList() ?? [];

                for (var sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
                {
                    if (!workbookRelationships.TryGetValue((string)sheets[sheetIndex].Attribute(R + "id") ?? "", out var sheetTarget))
                    {
                        continue;
                    }

                    // A target starting with '/' is package-absolute. Otherwise it is relative to
                    // the workbook folder, so "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml".
                    var sheetPath = sheetTarget.StartsWith('/')
                        ? sheetTarget.TrimStart('/')
                        : "xl/" + sheetTarget;
                    if (zip.GetEntry(sheetPath) is null)
                    {
                        continue;
                    }

                    var sheet = ReadEntry(sheetPath, zip);
                    var filter = sheet.Root.Element(S + "autoFilter");
                    var tableParts = sheet.Root.Element(S + "tableParts");
                    // Only sheets that have both an autoFilter and at least one tablePart are
                    // changed. Other sheets are left untouched.
                    if (filter is null || tableParts is null || !tableParts.Elements(S + "tablePart").Any())
                    {
                        continue;
                    }

                    filter.Remove();
                    WriteEntry(sheetPath, sheet, zip);
                    // This stores the position in the sheets list, which is what a definedName's
                    // localSheetId refers to.
                    changedSheetIndexes.Add(sheetIndex);
                }

                if (changedSheetIndexes.Count == 0)
                {
                    return null;
                }

                // Removes the hidden _xlnm._FilterDatabase names scoped to the changed sheets. For
                // example, changing the second sheet removes the name with localSheetId 1.
                var definedNames = workbook.Root.Element(S + "definedNames")?
                    .Elements(S + "definedName")
                    .Where(item => (string)item.Attribute("name") == "_xlnm._FilterDatabase"
                        && int.TryParse((string)item.Attribute("localSheetId"), out var sheetIndex)
                        && changedSheetIndexes.Contains(sheetIndex))
                    .ToList() ?? [];
                if (definedNames.Count > 0)
                {
                    foreach (var item in definedNames)
                    {
                        item.Remove();
                    }

                    // workbook.xml is rewritten only when a name was actually removed.
                    WriteEntry("xl/workbook.xml", workbook, zip);
                }
            }

            // This runs after the ZipArchive has been disposed, which is what flushes the updated
            // entries into packageStream.
            return packageStream.ToArray();
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or System.Xml.XmlException or IOException or ArgumentException)
        {
            return null;
        }
    }

    public static void Save(WorkbookDocument document, string path, string activeSheet = null)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".csv" or ".tsv")
        {
            // Only one sheet can go into a delimited file. It is the named active sheet if it
            // exists, otherwise the first sheet. A workbook with no sheets makes First() throw.
            var sheet = activeSheet is not null && document.Workbook.Worksheets.TryGetWorksheet(activeSheet, out var selected)
                ? selected
                : document.Workbook.Worksheets.First();
            // The BOM lets Excel and editors recognise UTF-8 unambiguously.
            File.WriteAllText(path, WriteDelimited(sheet, extension == ".tsv" ? '\t' : ','), new UTF8Encoding(true));
        }
        else
        {
            // Every extension other than .csv and .tsv gets .xlsx bytes, whatever the path says.
            File.WriteAllBytes(path, SaveXlsx(document));
        }
    }

    /// <summary>Saves cell settings as .xlsx, restoring graphical charts.</summary>
    public static byte[] SaveXlsx(WorkbookDocument document)
    {
        var stream = new MemoryStream();
        // PrepareForSaving runs before SaveAs so that its changes to the ClosedXML workbook are
        // included in the saved stream.
        WorkbookDocument.PrepareForSaving(document.Workbook);
        document.Workbook.SaveAs(stream);
        var saved = stream.ToArray();
        // The Open XML pass is skipped only when neither the document nor the ClosedXML output has
        // charts. If the output has charts but the list is empty, AddCharts removes them, so
        // document.Charts decides which charts are saved.
        return document.Charts.Count == 0 && !HasCharts(saved)
            ? saved
            : AddCharts(saved, document.Charts);
    }

    private static void CalculateMissingResults(XLWorkbook workbook)
    {
        foreach (var sheet in workbook.Worksheets)
        {
            // Only non-array formulas whose cached result is blank are selected. ToList fixes the
            // set before any cell is changed.
            foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.All,
                cell => cell.HasFormula && !cell.HasArrayFormula && cell.CachedValue.IsBlank).ToList())
            {
                try
                {
                    // Assigning the formula back to itself and then reading Value is what makes
                    // ClosedXML evaluate the cell and store a result.
                    var formula = cell.FormulaA1;
                    cell.FormulaA1 = formula;
                    _ = cell.Value;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Keep the saved formula.
                }
            }
        }
    }

    /// <summary>
    /// Builds a single "Sheet1" from the parsed rows. Row and column indexes are zero-based in the
    /// rows and one-based in the sheet.
    /// </summary>
    public static WorkbookDocument ReadDelimited(string text, char? separator = null)
    {
        var rows = Csv.Parse(text, separator);
        var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Sheet1");
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < rows[r].Count; c++)
            {
                var raw = rows[r][c];
                // Empty fields are skipped, so the cell stays blank rather than holding an empty
                // string.
                if (raw.Length == 0)
                {
                    continue;
                }

                var cell = sheet.Cell(r + 1, c + 1);
                // Parsing uses the trimmed text and the invariant culture. A number is stored only
                // when ParseNumber returns a result with a null suffix. Otherwise the untrimmed
                // raw text is kept.
                if (WorkbookDocument.ParseNumber(raw.Trim(), CultureInfo.InvariantCulture) is (var value, var suffix)
                    && suffix is null)
                {
                    cell.Value = value;
                }
                else
                {
                    cell.Value = raw;
                }
            }
        }

        if (rows.Count > 0)
        {
            // Math.Max keeps the column range valid when every row is empty. Widths are fitted
            // from at most the first 200 rows and kept between 6 and 60, so a 10,000-row file only
            // samples rows 1 to 200.
            sheet.Columns(1, Math.Max(1, rows.Max(row => row.Count))).AdjustToContents(1, Math.Min(rows.Count, 200), 6, 60);
        }

        return new WorkbookDocument(workbook);
    }

    public static string WriteDelimited(IXLWorksheet sheet, char separator)
    {
        var used = sheet.RangeUsed();
        if (used is null)
        {
            // A sheet with no used cells produces an empty file with no line break.
            return string.Empty;
        }

        var rows = new List<IReadOnlyList<string>>();
        var lastColumn = used.RangeAddress.LastAddress.ColumnNumber;
        // Rows and columns start at 1, not at the used range's first cell, so leading empty rows
        // and columns are written as empty fields and positions are kept.
        for (var row = 1; row <= used.RangeAddress.LastAddress.RowNumber; row++)
        {
            var values = new List<string>(lastColumn);
            for (var column = 1; column <= lastColumn; column++)
            {
                // The displayed, formatted text is written, not the raw value. A formula cell
                // therefore exports its result as shown.
                values.Add(sheet.Cell(row, column).GetFormattedString());
            }

            // Trailing empty fields are dropped per row, so ["a", "", ""] becomes ["a"] and a
            // fully empty row becomes an empty line.
            while (values.Count > 0 && values[^1].Length == 0)
            {
                values.RemoveAt(values.Count - 1);
            }

            rows.Add(values);
        }

        return Csv.Write(rows, separator, "\r\n");
    }

    private static WorkbookDocument ReadLegacy(byte[] bytes)
    {
        // Encodings are registered before the binary reader is created, because old workbooks can
        // store text in legacy code pages.
        TextEncodings.EnsureRegistered();
        var workbook = new XLWorkbook();
        using var stream = new MemoryStream(bytes);
        using var reader = ExcelReaderFactory.CreateBinaryReader(stream, new ExcelReaderConfiguration { LeaveOpen = true });
        // The reader starts on the first sheet, so a do-while loop handles it before NextResult
        // moves to the next one.
        do
        {
            // A blank name becomes "Sheet" plus the next sheet number. Names are trimmed and cut
            // to Excel's 31-character limit.
            var sheetName = string.IsNullOrWhiteSpace(reader.Name) ? $"Sheet{workbook.Worksheets.Count + 1}" : reader.Name.Trim();
            if (sheetName.Length > 31)
            {
                sheetName = sheetName[..31];
            }

            while (workbook.Worksheets.Contains(sheetName))
            {
                // A duplicate name is cut to 28 characters and gets the current sheet count
                // appended. For example, a second "Data" becomes "Data1".
                sheetName = sheetName[..Math.Min(sheetName.Length, 28)] + workbook.Worksheets.Count;
            }

            var sheet = workbook.AddWorksheet(sheetName);
            var row = 0;
            var maxColumns = 0;
            while (reader.Read())
            {
                row++;
                // The widest row is tracked so that column widths can be read for every column
                // that was seen.
                maxColumns = Math.Max(maxColumns, reader.FieldCount);
                for (var column = 0; column < reader.FieldCount; column++)
                {
                    var value = reader.GetValue(column);
                    if (value is null)
                    {
                        continue;
                    }

                    var cell = sheet.Cell(row, column + 1);
                    // Values of the listed types keep their type. Any other value is stored as its
                    // string form.
                    cell.Value = value switch
                    {
                        double number => number,
                        int number => number,
                        DateTime date => date,
                        TimeSpan time => time,
                        bool flag => flag,
                        _ => value.ToString()
                    };
                    var format = SafeNumberFormat(reader, column);
                    // A non-General number format is copied across. A date with no format gets
                    // yyyy-mm-dd so it does not show as a bare serial number.
                    if (!string.IsNullOrEmpty(format) && !string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
                    {
                        cell.Style.NumberFormat.Format = format;
                    }
                    else if (value is DateTime)
                    {
                        cell.Style.NumberFormat.Format = "yyyy-mm-dd";
                    }
                }

                // A height within half a point of 15 is treated as the default and left unset, so
                // only custom heights are copied.
                if (reader.RowHeight > 0 && Math.Abs(reader.RowHeight - 15) > .5)
                {
                    sheet.Row(row).Height = reader.RowHeight;
                }
            }

            for (var column = 0; column < maxColumns; column++)
            {
                try
                {
                    var width = reader.GetColumnWidth(column);
                    if (width > 0)
                    {
                        sheet.Column(column + 1).Width = width;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
                {
                    // Column widths are optional in the old workbook model.
                }
            }

            // Merge ranges come back zero-based and are shifted by one for ClosedXML.
            foreach (var merged in reader.MergeCells ?? Array.Empty<CellRange>())
            {
                sheet.Range(
                    merged.FromRow + 1,
                    merged.FromColumn + 1,
                    merged.ToRow + 1,
                    merged.ToColumn + 1).Merge();
            }
        }
        while (reader.NextResult());

        // A file with no sheets still yields one empty sheet, so later code such as the delimited
        // Save has a sheet to use.
        if (workbook.Worksheets.Count == 0)
        {
            workbook.AddWorksheet("Sheet1");
        }

        return new WorkbookDocument(workbook)
        {
            ImportNotice = "Opened an Excel 97-2003 workbook. Formulas and formatting were imported as values; it will be saved as .xlsx."
        };
    }

    /// <summary>
    /// Returns null instead of throwing when the reader cannot give a format for the column. The
    /// caller then falls back to the date default or to no format.
    /// </summary>
    private static string? SafeNumberFormat(IExcelDataReader reader, int column)
    {
        try
        {
            return reader.GetNumberFormatString(column);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IndexOutOfRangeException)
        {
            return null;
        }
    }
    /// <summary>
    /// Follows the package relationships from the workbook to each sheet, then to its drawings,
    /// then to the chart parts. Only twoCellAnchor and oneCellAnchor elements are read. Anything
    /// that cannot be resolved or parsed is skipped instead of failing the whole read.
    /// </summary>
    public static List<SpreadsheetChart> ReadCharts(byte[] bytes)
    {
        var charts = new List<SpreadsheetChart>();
        using var package = new OpcPackageReader(new MemoryStream(bytes));
        var workbookPath = package.MainPart("/officeDocument");
        var workbook = package.LoadXml(workbookPath);
        if (workbookPath is null || workbook is null)
        {
            return charts;
        }

        var workbookRelationships = package.Relationships(workbookPath);
        foreach (var sheet in workbook.Descendants(S + "sheet"))
        {
            var name = OpenXmlNames.Attr(sheet, "name");
            var id = OpenXmlNames.Attr(sheet, OpenXmlNames.R + "id");
            if (name is null || id is null || !workbookRelationships.TryGetValue(id, out var workbookRel))
            {
                continue;
            }

            // A sheet can have several drawing parts, and each one whose relationship type ends in
            // "/drawing" is examined.
            var drawingRels = package.Relationships(workbookRel.Target).Values
                .Where(rel => rel.TypeEndsWith("/drawing"));
            foreach (var drawingRel in drawingRels)
            {
                var drawing = package.LoadXml(drawingRel.Target);
                if (drawing?.Root is null)
                {
                    continue;
                }

                var relationships = package.Relationships(drawingRel.Target);
                var anchors = drawing.Root.Elements()
                    .Where(element => element.Name == Xdr + "twoCellAnchor" || element.Name == Xdr + "oneCellAnchor");
                foreach (var anchor in anchors)
                {
                    // Only the first chart reference in an anchor is used. Anchors holding
                    // pictures or shapes have none and are skipped.
                    var chart = anchor.Descendants(OpenXmlNames.C + "chart").FirstOrDefault();
                    var relId = chart is null ? null : OpenXmlNames.Attr(chart, OpenXmlNames.R + "id");
                    if (relId is null || !relationships.TryGetValue(relId, out var chartRel))
                    {
                        continue;
                    }

                    var chartDocument = package.LoadXml(chartRel.Target);
                    var model = chartDocument is null ? null : ChartXml.Read(chartDocument);
                    if (model is null)
                    {
                        continue;
                    }

                    var from = anchor.Element(Xdr + "from");
                    var to = anchor.Element(Xdr + "to");
                    // Drawing coordinates are zero-based and are stored one-based. A missing
                    // "from" position becomes column 1, row 1.
                    var fromColumn = (int.TryParse(from?.Element(Xdr + "col")?.Value, out var c) ? c : 0) + 1;
                    var fromRow = (int.TryParse(from?.Element(Xdr + "row")?.Value, out var r) ? r : 0) + 1;
                    // A oneCellAnchor has no "to" element, so a default size is used: from column
                    // index 2 gives FromColumn 3 and ToColumn 3 + 6 + 1 = 10, and rows span 15
                    // more.
                    var toColumn = (int.TryParse(to?.Element(Xdr + "col")?.Value, out c) ? c : fromColumn + 6) + 1;
                    var toRow = (int.TryParse(to?.Element(Xdr + "row")?.Value, out r) ? r : fromRow + 14) + 1;
                    // The end is clamped to at least one past the start, so every chart covers at
                    // least one cell in each direction.
                    charts.Add(new SpreadsheetChart(name, fromColumn, fromRow, Math.Max(fromColumn + 1, toColumn), Math.Max(fromRow + 1, toRow), model));
                }
            }
        }

        return charts;
    }

    private static byte[] AddCharts(byte[] bytes, IReadOnlyList<SpreadsheetChart> charts)
    {
        // The bytes are copied into a growable stream because SpreadsheetDocument opened for
        // editing must be able to enlarge it. A stream wrapped around the array would be
        // fixed-size.
        using var input = new MemoryStream();
        input.Write(bytes);
        input.Position = 0;
        using (var package = SpreadsheetDocument.Open(input, true))
        {
            var workbookPart = package.WorkbookPart!;
            // All existing charts are removed first, so the result holds exactly the charts in the
            // list, with no duplicates of ones ClosedXML carried over.
            RemoveExistingCharts(workbookPart);
            var workbook = Load(workbookPart);
            // Sheet names are matched case-insensitively. Charts whose sheet or worksheet part
            // cannot be found are dropped.
            foreach (var group in charts.GroupBy(chart => chart.SheetName, StringComparer.OrdinalIgnoreCase))
            {
                var sheetElement = workbook.Descendants(S + "sheet")
                    .FirstOrDefault(element => string.Equals(OpenXmlNames.Attr(element, "name"), group.Key, StringComparison.OrdinalIgnoreCase));
                if (sheetElement is null)
                {
                    continue;
                }

                var relId = OpenXmlNames.Attr(sheetElement, OpenXmlNames.R + "id");
                if (relId is null || workbookPart.GetPartById(relId) is not WorksheetPart worksheetPart)
                {
                    continue;
                }

                var drawingsPart = worksheetPart.DrawingsPart;
                XDocument drawing;
                if (drawingsPart is null)
                {
                    // A sheet without a drawing gets a new drawing part with an empty wsDr root.
                    // The worksheet also needs a drawing element pointing to it, or the drawing
                    // would not be shown.
                    drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();
                    drawing = new XDocument(new XElement(Xdr + "wsDr",
                        new XAttribute(XNamespace.Xmlns + "xdr", Xdr),
                        new XAttribute(XNamespace.Xmlns + "a", OpenXmlNames.A)));
                    var worksheet = Load(worksheetPart);
                    InsertDrawingReference(worksheet, worksheetPart.GetIdOfPart(drawingsPart));
                    Save(worksheetPart, worksheet);
                }
                else
                {
                    drawing = Load(drawingsPart);
                }

                // New shape ids continue after the largest numeric "id" attribute in the drawing,
                // and non-numeric values count as 0. For example, existing ids 2 and 5 give new
                // charts 6 and 7.
                var nextChartId = drawing.Descendants()
                    .Select(element => OpenXmlNames.Attr(element, "id"))
                    .Select(value => int.TryParse(value, out var id) ? id : 0)
                    .DefaultIfEmpty(0)
                    .Max() + 1;
                foreach (var chart in group)
                {
                    var chartPart = drawingsPart.AddNewPart<ChartPart>();
                    using (var chartStream = chartPart.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        ChartXml.Write(chart.Chart).Save(chartStream);
                    }
                    var chartRelId = drawingsPart.GetIdOfPart(chartPart);
                    drawing.Root!.Add(Anchor(chart, chartRelId, nextChartId++));
                }

                // The drawing is saved once per sheet, after all of its anchors have been added.
                Save(drawingsPart, drawing);
            }
        }

        // This runs after the package has been disposed, so the edits have been written to the
        // stream.
        return input.ToArray();
    }

    private static bool HasCharts(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using var package = SpreadsheetDocument.Open(stream, false);
        // True when any worksheet's drawing part owns at least one chart part. A package with no
        // workbook part counts as having none.
        return package.WorkbookPart?.WorksheetParts.Any(sheet => sheet.DrawingsPart?.ChartParts.Any() == true) == true;
    }

    private static void RemoveExistingCharts(WorkbookPart workbookPart)
    {
        foreach (var sheet in workbookPart.WorksheetParts)
        {
            var drawingsPart = sheet.DrawingsPart;
            if (drawingsPart is null)
            {
                continue;
            }

            var drawing = Load(drawingsPart);
            // Only anchors that contain a chart reference are collected. Pictures and shapes in
            // the same drawing stay.
            var chartAnchors = drawing.Root?.Elements().Where(anchor => anchor.Descendants(OpenXmlNames.C + "chart").Any()).ToList() ?? [];
            if (chartAnchors.Count == 0)
            {
                continue;
            }

            foreach (var anchor in chartAnchors)
            {
                foreach (var reference in anchor.Descendants(OpenXmlNames.C + "chart"))
                {
                    var id = reference.Attribute(OpenXmlNames.R + "id")?.Value;
                    // The chart part is deleted through its relationship before the anchor goes,
                    // so no orphaned chart part is left in the package.
                    if (id is not null && drawingsPart.TryGetPartById(id, out var part))
                    {
                        drawingsPart.DeletePart(part);
                    }
                }

                anchor.Remove();
            }

            // The drawing is written back only for sheets where chart anchors were removed.
            Save(drawingsPart, drawing);
        }
    }

    /// <summary>
    /// Builds a twoCellAnchor with one-based chart cells turned back to zero-based. A chart from
    /// column 1, row 1 to column 8, row 16 is anchored from col 0, row 0 to col 7, row 15. Offsets
    /// and the xfrm size are zero because the cell anchor defines the frame, and graphicData's uri
    /// is the chart namespace.
    /// </summary>
    private static XElement Anchor(SpreadsheetChart chart, string relationshipId, int id) => new(Xdr + "twoCellAnchor",
        new XElement(Xdr + "from",
            new XElement(Xdr + "col", chart.FromColumn - 1),
            new XElement(Xdr + "colOff", 0),
            new XElement(Xdr + "row", chart.FromRow - 1),
            new XElement(Xdr + "rowOff", 0)),
        new XElement(Xdr + "to",
            new XElement(Xdr + "col", chart.ToColumn - 1),
            new XElement(Xdr + "colOff", 0),
            new XElement(Xdr + "row", chart.ToRow - 1),
            new XElement(Xdr + "rowOff", 0)),
        new XElement(Xdr + "graphicFrame",
            new XAttribute("macro", string.Empty),
            new XElement(Xdr + "nvGraphicFramePr",
                new XElement(Xdr + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Chart {id}")),
                new XElement(Xdr + "cNvGraphicFramePr")),
            new XElement(Xdr + "xfrm",
                new XElement(OpenXmlNames.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                new XElement(OpenXmlNames.A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0))),
            new XElement(OpenXmlNames.A + "graphic",
                new XElement(OpenXmlNames.A + "graphicData",
                    new XAttribute("uri", OpenXmlNames.C),
                    new XElement(OpenXmlNames.C + "chart", new XAttribute(XNamespace.Xmlns + "c", OpenXmlNames.C), new XAttribute(XNamespace.Xmlns + "r", OpenXmlNames.R), new XAttribute(OpenXmlNames.R + "id", relationshipId))))),
        new XElement(Xdr + "clientData"));

    private static void InsertDrawingReference(XDocument worksheet, string relationshipId)
    {
        var root = worksheet.Root!;
        var drawing = new XElement(S + "drawing",
            new XAttribute(XNamespace.Xmlns + "r", OpenXmlNames.R),
            new XAttribute(OpenXmlNames.R + "id", relationshipId));
        // The worksheet schema expects drawing before any of these elements.
        string[] after = ["legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst"];
        // The drawing goes before the first listed element that is present, for example before
        // tableParts. If none of them is present, it is appended at the end.
        var next = root.Elements().FirstOrDefault(element => after.Contains(element.Name.LocalName));
        if (next is null)
        {
            root.Add(drawing);
        }
        else
        {
            next.AddBeforeSelf(drawing);
        }
    }

    private static XDocument Load(OpenXmlPart part)
    {
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        return XDocument.Load(stream);
    }

    /// <summary>
    /// FileMode.Create truncates the part first, so a shorter document leaves no old bytes behind.
    /// </summary>
    private static void Save(OpenXmlPart part, XDocument xml)
    {
        using var stream = part.GetStream(FileMode.Create, FileAccess.Write);
        xml.Save(stream);
    }

    private static XDocument ReadEntry(string name, ZipArchive zip)
    {
        // The entry must exist. Callers check with GetEntry before calling this.
        using var stream = zip.GetEntry(name)!.Open();
        return XDocument.Load(stream);
    }

    private static void WriteEntry(string name, XDocument xml, ZipArchive zip)
    {
        // The old entry is deleted and a new one is created, so its content is fully replaced.
        // Output is written without added whitespace.
        zip.GetEntry(name)?.Delete();
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        xml.Save(stream, System.Xml.Linq.SaveOptions.DisableFormatting);
    }
}
