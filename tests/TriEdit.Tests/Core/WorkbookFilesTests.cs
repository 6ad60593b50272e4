/*
 * Tests for saving and opening workbooks in several formats. It covers .xlsx round trips of
 * values, formulas, styles, merges and charts, and delimited text that must keep quotes,
 * separators, line breaks, non-ASCII text and its byte-order mark. It also covers import notices
 * for legacy .xls files, macro workbooks and sheet filters that overlap a table. Each test
 * instance gets its own temp folder, which is deleted in Dispose. Two helpers build workbook bytes
 * with ClosedXML, and one edits the package XML directly to inject a filter.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using TriEdit.Core.Documents;
using TriEdit.Core.Spreadsheets;

namespace TriEdit.Tests.Core;

public sealed class WorkbookFilesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("triedit-books").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_workbook_saves_again_after_an_undo_snapshot_and_a_save()
    {
        using var document = WorkbookDocument.CreateBlank();
        document.Workbook.Worksheet("Sheet1").Cell("A1").Value = 1;
        document.Snapshot();
        WorkbookFiles.SaveXlsx(document);
        document.Workbook.Worksheet("Sheet1").Cell("A1").Value = 2;

        using var back = WorkbookDocument.Restore(WorkbookFiles.SaveXlsx(document));
        Assert.Equal(2, back.Worksheet("Sheet1").Cell("A1").GetDouble());
    }

    [Fact]
    public void Xlsx_SavedAndOpenedAgain_KeepsValuesFormulaStyleMergeAndChart()
    {
        var document = WorkbookDocument.CreateBlank();
        var sheet = document.Workbook.Worksheet("Sheet1");
        sheet.Cell("A1").Value = "Quarter";
        sheet.Cell("A2").Value = 2;
        sheet.Cell("A3").Value = 3;
        // A4 is a formula over A2:A3, so the reopened file should keep the formula text and its
        // value 2 + 3 = 5.
        sheet.Cell("A4").FormulaA1 = "SUM(A2:A3)";
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromHtml("#FFC000");
        sheet.Range("C1:D2").Merge();
        var chart = new ChartModel(ChartKind.Column, "Sales", ["Q1", "Q2"], [new ChartSeries("2024", [2, 3])]);
        // The chart is anchored from column 5, row 1 to column 12, row 15 on Sheet1, and the same
        // five numbers must be read back.
        document.Charts.Add(new SpreadsheetChart("Sheet1", 5, 1, 12, 15, chart));
        var path = Path.Combine(_folder, "Sales.xlsx");

        WorkbookFiles.Save(document, path);
        using var opened = WorkbookFiles.Open(path);

        var back = opened.Workbook.Worksheet("Sheet1");
        Assert.Equal("Quarter", back.Cell("A1").GetText());
        Assert.Equal(3, back.Cell("A3").GetDouble());
        Assert.Equal("SUM(A2:A3)", back.Cell("A4").FormulaA1);
        Assert.Equal(5, back.Cell("A4").Value.GetNumber());
        Assert.True(back.Cell("A1").Style.Font.Bold);
        // The colour #FFC000 is expected back as ARGB FFFFC000, with a fully opaque alpha byte
        // added in front.
        Assert.Equal("FFFFC000", back.Cell("A1").Style.Fill.BackgroundColor.Color.ToArgb().ToString("X8"));
        Assert.Equal("C1:D2", Assert.Single(back.MergedRanges).RangeAddress.ToString());
        var read = Assert.Single(opened.Charts);
        Assert.Equal(("Sheet1", 5, 1, 12, 15), (read.SheetName, read.FromColumn, read.FromRow, read.ToColumn, read.ToRow));
        Assert.Equal((ChartKind.Column, "Sales"), (read.Chart.Kind, read.Chart.Title));
        Assert.Equal(["Q1", "Q2"], read.Chart.Categories);
        var series = Assert.Single(read.Chart.Series);
        Assert.Equal("2024", series.Name);
        Assert.Equal([2d, 3d], series.Values);
        // A native .xlsx needs no import notice.
        Assert.Null(opened.ImportNotice);
    }

    [Theory]
    [InlineData(".csv", "Zürich, Genève")]
    [InlineData(".tsv", "Zürich\tGenève")]
    public void DelimitedText_SavedAndOpenedAgain_KeepsQuotesSeparatorsAndNonAsciiText(string extension, string withSeparator)
    {
        var document = WorkbookDocument.CreateBlank();
        var sheet = document.Workbook.Worksheet("Sheet1");
        sheet.Cell("A1").Value = "He said \"hi\"";
        sheet.Cell("B1").Value = withSeparator;
        // The cells hold a quote, the format's own separator and an embedded newline, so the
        // writer must quote and escape them and the reader must undo that. B2 must come back as a
        // number, not text.
        sheet.Cell("A2").Value = "東京\nline two";
        sheet.Cell("B2").Value = 42;
        var path = Path.Combine(_folder, "Cities" + extension);

        WorkbookFiles.Save(document, path);
        using var opened = WorkbookFiles.Open(path);

        // The sheet is taken by position because the sheet name is not stored in delimited text.
        var back = opened.Workbook.Worksheet(1);
        Assert.Equal("He said \"hi\"", back.Cell("A1").GetText());
        Assert.Equal(withSeparator, back.Cell("B1").GetText());
        Assert.Equal("東京\nline two", back.Cell("A2").GetText());
        Assert.Equal(42, back.Cell("B2").GetDouble());
        // Both formats start with the UTF-8 byte-order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path)[..3]);
    }

    /// <summary>Data/Stock.xls was made once with LibreOffice from this CSV:
    /// <c>Item,Qty,Price / Apples,3,1.25 / Pears,5,0.8 / Zürich,2,10</c>.</summary>
    [Fact]
    public void Xls_OpensWithItsValues()
    {
        using var opened = WorkbookFiles.Open(Path.Combine(AppContext.BaseDirectory, "Data", "Stock.xls"));

        var sheet = opened.Workbook.Worksheet(1);
        Assert.Equal(["Item", "Qty", "Price"], Enumerable.Range(1, 3).Select(column => sheet.Cell(1, column).GetText()));
        Assert.Equal("Zürich", sheet.Cell("A4").GetText());
        Assert.Equal(1.25, sheet.Cell("C2").GetDouble());
        Assert.Equal(5, sheet.Cell("B3").GetDouble());
        Assert.Contains("Excel 97-2003", opened.ImportNotice);
    }

    [Fact]
    public void Xlsm_OpensWithNoticeThatMacrosAreDropped()
    {
        var path = Path.Combine(_folder, "Tools.xlsm");
        // The bytes are a plain .xlsx package; only the .xlsm extension makes the import produce
        // the macro notice.
        File.WriteAllBytes(path, SavedBook(sheet => sheet.Cell("A1").Value = "Run"));

        using var opened = WorkbookFiles.Open(path);

        Assert.Equal("Run", opened.Workbook.Worksheet(1).Cell("A1").GetText());
        Assert.Equal("Macros in this workbook are not kept. Save it as a .xlsx workbook.", opened.ImportNotice);
    }

    [Fact]
    public void Xlsx_SheetFilterOverATable_IsRemovedWithANotice()
    {
        var bytes = SavedBook(sheet =>
        {
            sheet.Cell("A1").Value = "Name";
            sheet.Cell("B1").Value = "Qty";
            sheet.Cell("A2").Value = "Pears";
            sheet.Cell("B2").Value = 5;
            sheet.Range("A1:B2").CreateTable("Stock");
        });
        bytes = AddSheetFilter(bytes, "A1:B2");
        // ClosedXML alone refuses this file, so the open below has to repair it. The table and its
        // data stay, and a notice mentioning filters is returned.
        Assert.Throws<InvalidOperationException>(() => new XLWorkbook(new MemoryStream(bytes)));

        using var opened = WorkbookFiles.Open(bytes, ".xlsx");

        var sheet = opened.Workbook.Worksheet(1);
        Assert.Equal("Stock", Assert.Single(sheet.Tables).Name);
        Assert.Equal(5, sheet.Cell("B2").GetDouble());
        Assert.Contains("filters", opened.ImportNotice);
    }

    /// <summary>
    /// Builds a one-sheet workbook named Sheet1 in memory and returns its saved bytes.
    /// </summary>
    private static byte[] SavedBook(Action<IXLWorksheet> fill)
    {
        using var workbook = new XLWorkbook();
        fill(workbook.AddWorksheet("Sheet1"));
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Copies the bytes into a stream and opens it as a zip in update mode. It then adds an
    /// autoFilter over the given range to the first sheet's XML, directly after its cell data.
    /// </summary>
    private static byte[] AddSheetFilter(byte[] bytes, string range)
    {
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var stream = new MemoryStream();
        stream.Write(bytes);
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = zip.GetEntry("xl/worksheets/sheet1.xml")!;
            XDocument sheet;
            using (var read = entry.Open()) sheet = XDocument.Load(read);
            sheet.Root!.Element(s + "sheetData")!.AddAfterSelf(new XElement(s + "autoFilter", new XAttribute("ref", range)));
            // The entry is deleted and created again rather than overwritten, so no trailing bytes
            // of the old XML can remain.
            entry.Delete();
            using var write = zip.CreateEntry(entry.FullName).Open();
            sheet.Save(write);
        }
        // The zip has been disposed by this point, so its central directory is written before the
        // bytes are copied out.
        return stream.ToArray();
    }
}
