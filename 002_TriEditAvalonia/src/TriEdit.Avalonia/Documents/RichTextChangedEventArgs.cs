using System;

namespace TriEdit.Avalonia.Documents;

/// <summary>
/// The range of characters whose rich text changed.
/// </summary>
internal sealed class RichTextChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both values are stored exactly as passed. The range covers end - start characters, so start
    /// 4 and end 9 mean five changed characters.
    /// </summary>
    public RichTextChangedEventArgs(int start, int end)
    {
        Start = start;
        End = end;
    }

    /// <summary>Offset, relative to the start of the document.</summary>
    public int Start { get; }

    /// <summary>Offset just past the affected range.</summary>
    public int End { get; }
}
