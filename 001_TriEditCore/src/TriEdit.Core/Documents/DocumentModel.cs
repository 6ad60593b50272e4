/*
 * Holds the plain data for a document's citations, ink strokes and tables. Citations format their
 * own in-text label and reference line from their fields. Tables are rows of string cells that can
 * be built at a fixed size, copied, and padded to an even width.
 */
using System.Collections.Generic;
using System.Linq;

namespace TriEdit.Core.Documents;

public sealed record CitationSource(string Tag, string Author, string Title, string Year)
{
    public string Publisher { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Uses the first author's last name, or the title when the author is blank, and n.d. for a
    /// blank year. For example, Author "Smith, John; Doe, Jane" with no year gives (Smith, n.d.).
    /// </summary>
    public string InTextCitation => $"({(string.IsNullOrWhiteSpace(Author) ? Title : LastName(Author))}, {(string.IsNullOrWhiteSpace(Year) ? "n.d." : Year)})";
    public string Reference
    {
        get
        {
            // Blank fields are skipped except the year, which falls back to n.d. Trailing periods
            // are trimmed so each part ends with exactly one, so "Smith, J.", "2020", "Notes"
            // gives "Smith, J. (2020). Notes."
            List<string> parts = [];
            if (!string.IsNullOrWhiteSpace(Author)) parts.Add(Author.Trim().TrimEnd('.') + ".");
            parts.Add("(" + (string.IsNullOrWhiteSpace(Year) ? "n.d." : Year.Trim()) + ").");
            if (!string.IsNullOrWhiteSpace(Title)) parts.Add(Title.Trim().TrimEnd('.') + ".");
            if (!string.IsNullOrWhiteSpace(Publisher)) parts.Add(Publisher.Trim().TrimEnd('.') + ".");
            if (!string.IsNullOrWhiteSpace(Url)) parts.Add(Url.Trim());
            return string.Join(" ", parts);
        }
    }

    private static string LastName(string author)
    {
        // Keeps only the text before the first ; or &, then takes what precedes a comma ("Smith,
        // John" gives Smith) or else the last word ("John Smith" gives Smith).
        var first = author.Split([';', '&'], System.StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        if (first.Contains(',')) return first[..first.IndexOf(',')].Trim();
        var words = first.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? first : words[^1];
    }
}

public sealed record InkStroke(int PageIndex, IReadOnlyList<InkPoint> Points, string Color, double Thickness, bool IsHighlighter);
public readonly record struct InkPoint(double X, double Y);
public sealed class TableModel
{
    public List<TableRowModel> Rows { get; } = [];
    public bool HeaderRow { get; set; } = true;
    /// <summary>
    /// Rows may differ in length, so this is the widest row's cell count.
    /// </summary>
    public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(row => row.Cells.Count);

    public static TableModel Create(int rows, int columns)
    {
        TableModel table = new();
        for (int r = 0; r < rows; r++)
        {
            TableRowModel row = new();
            for (int c = 0; c < columns; c++) row.Cells.Add(string.Empty);
            table.Rows.Add(row);
        }
        return table;
    }

    public TableModel Clone()
    {
        TableModel copy = new() { HeaderRow = HeaderRow };
        foreach (TableRowModel row in Rows)
        {
            TableRowModel clone = new();
            // Cells are strings, so the copied list can change without affecting the source row.
            clone.Cells.AddRange(row.Cells);
            copy.Rows.Add(clone);
        }
        return copy;
    }

    public void Normalize()
    {
        // An empty table becomes one row with one empty cell; otherwise shorter rows are padded to
        // the widest row.
        int columns = System.Math.Max(1, ColumnCount);
        if (Rows.Count == 0) Rows.Add(new TableRowModel());
        foreach (TableRowModel row in Rows)
            while (row.Cells.Count < columns) row.Cells.Add(string.Empty);
    }
}

public sealed class TableRowModel
{
    public List<string> Cells { get; } = [];
}
