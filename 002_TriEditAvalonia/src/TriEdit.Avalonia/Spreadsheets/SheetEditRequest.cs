namespace TriEdit.Avalonia.Spreadsheets;

/// <summary>Carries the text of a requested edit.</summary>
public sealed class SheetEditRequest(string text) : EventArgs
{
    public string Text { get; } = text;
}

/// <summary>Carries the cell and on-screen bounds of a pressed filter button.</summary>
public sealed class SheetFilterRequest(int row, int column, global::Avalonia.Rect buttonRect) : EventArgs
{
    public int Row { get; } = row;
    public int Column { get; } = column;
    /// <summary>
    /// Rect is a value type, so this holds the bounds at press time; later layout changes won't
    /// alter it.
    /// </summary>
    public global::Avalonia.Rect ButtonRect { get; } = buttonRect;
}
