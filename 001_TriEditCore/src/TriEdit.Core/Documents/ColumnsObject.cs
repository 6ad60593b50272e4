namespace TriEdit.Core.Documents;

/// <summary>
/// A block-level object representing a section with multiple text columns.
/// </summary>
/// <param name="ColumnCount">Number of columns (2, 3, or 4).</param>
/// <param name="Text">The text content of the column block.</param>
public sealed record ColumnsObject(int ColumnCount, string Text) : DocumentObject
{
    /// <summary>Returns the column text so the editor canvas has something to display.</summary>
    public override string PlainText => Text;
}
