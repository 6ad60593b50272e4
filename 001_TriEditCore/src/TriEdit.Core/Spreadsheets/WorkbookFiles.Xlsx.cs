using ClosedXML.Excel;

namespace TriEdit.Core.Spreadsheets;

public static partial class WorkbookFiles
{
    /// <summary>
    /// Loads an .xlsx package. When ClosedXML refuses a sheet filter that overlaps a table, the filter
    /// is taken out and <paramref name="bytes"/> becomes the mended package, so charts are read from it too.
    /// </summary>
    private static XLWorkbook ReadXlsx(ref byte[] bytes, out string? removedTable)
    {
        removedTable = null;
        try
        {
            return new XLWorkbook(new MemoryStream(bytes, writable: false));
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("autofilter", StringComparison.OrdinalIgnoreCase)
            && RemoveSheetFiltersOverTables(bytes) is { } repaired)
        {
            var workbook = new XLWorkbook(new MemoryStream(repaired, writable: false));
            bytes = repaired;
            removedTable = "Sheet filters that overlapped tables were removed; the tables keep their own filters.";
            return workbook;
        }
    }
}
