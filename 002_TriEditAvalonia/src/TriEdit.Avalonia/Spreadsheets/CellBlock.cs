namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>A rectangle of cells, from its top-left to its bottom-right cell (1-based, inclusive).</summary>
public readonly record struct CellBlock(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
{
    public int RowCount => LastRow - FirstRow + 1;

    public int ColumnCount => LastColumn - FirstColumn + 1;

    public long CellCount => (long)RowCount * ColumnCount;

    /// <summary>The block in A1 form: "B2" for one cell, else "B2:D5".</summary>
    public string Address => new CellRef(FirstRow, FirstColumn).Address
        + (CellCount == 1 ? string.Empty : ":" + new CellRef(LastRow, LastColumn).Address);

    public bool Contains(int row, int column) =>
        row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
}
