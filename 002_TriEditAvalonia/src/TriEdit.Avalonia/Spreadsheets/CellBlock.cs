namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>A rectangle of cells, from its top-left to its bottom-right cell (1-based, inclusive).</summary>
public readonly record struct CellBlock(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
{
    public int RowCount => LastRow - FirstRow + 1;

    public int ColumnCount => LastColumn - FirstColumn + 1;

    public long CellCount => (long)RowCount * ColumnCount;

    public bool Contains(int row, int column) =>
        row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
}
