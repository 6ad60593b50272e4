namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>
/// What part of a spreadsheet view a point lies over - one of its cells, one of the worksheet's
/// headers, or one of the lines between them.
/// </summary>
/// <remarks>
/// Shared so the table's hit test and its selection rectangle agree on what a header is down to the
/// pixel rather than each guessing at a boundary between them: a line being dragged to resize has to
/// count as a border, not as the header beside it.
/// </remarks>
public enum SheetHeaderHit
{
	/// <summary>Off the table altogether.</summary>
	None,

	/// <summary>A hit on an ordinary cell.</summary>
	Cell,

	/// <summary>The row of column letters along the top.</summary>
	ColumnHeader,

	/// <summary>The column of row numbers at the left.</summary>
	RowHeader,

	/// <summary>The top-left corner, over neither of the two.</summary>
	Corner,

	/// <summary>The line between column headers, over a column's right edge.</summary>
	ColumnBorder,

	/// <summary>The line between row headers, over a row's bottom edge.</summary>
	RowBorder,

	/// <summary>The combo-box button a filtered column carries in its header.</summary>
	FilterButton,
}
